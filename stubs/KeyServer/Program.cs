// Stand-in for the key server that sDocRestApi (Core/src/Utils/RestApi) talks to, which can't be
// reached here. It serves exactly the calls the client makes, in the JSON that RestSharp writes and
// reads, and keeps the keys in memory:
//   POST Key, GET GetKey/{hash}, GET GetStatus/{uid}, GET CheckKey/{hash},
//   GET deactivate/{email}/{validate}, and the activation link the real server mails: GET activate/{uid}.
// Usage: mono KeyServer.exe http://127.0.0.1:5080/api/ VALIDATION_KEY
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace KeyServer
{
    public static class Program
    {
        private class StoredKey
        {
            public int ID;
            public string UID;
            public string Key;
            public int Status; // 0 waiting for activation, 1 activated, 2 deactivated
        }

        private static readonly Dictionary<string, StoredKey> Keys = new Dictionary<string, StoredKey>();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("key server listening on " + args[0]);
            var basePath = new Uri(args[0]).AbsolutePath;

            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath.Substring(basePath.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
                var body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                object answer = Answer(context.Request.HttpMethod, path, body, args[1]);
                var bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                context.Response.ContentType = "application/json";
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static object Answer(string method, string[] path, string body, string validationKey)
        {
            StoredKey key;
            switch (method + " " + path[0].ToLowerInvariant())
            {
                case "POST key":
                    var posted = Json.Deserialize<Dictionary<string, string>>(body);
                    Keys[Hash(posted["Email"])] = new StoredKey { ID = Keys.Count + 1, UID = posted["UID"], Key = posted["Key"] };
                    return new { Result = 1 };
                case "GET getkey":
                    return Keys.TryGetValue(path[1], out key) ? new { key.ID, key.Key, key.UID } : new { ID = -1, Key = "", UID = "" };
                case "GET getstatus":
                    key = Keys.Values.FirstOrDefault(k => k.UID == path[1]);
                    return new { Result = key?.Status ?? -1 };
                case "GET checkkey":
                    return new { Result = Keys.TryGetValue(path[1], out key) && key.Status == 1 ? key.ID : -1 };
                case "GET deactivate":
                    if (!Regex.IsMatch(path[1], @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                        return new { Result = -3 };
                    if (path[2] != validationKey)
                        return new { Result = -1 };
                    if (!Keys.TryGetValue(Hash(path[1]), out key))
                        return new { Result = 0 };
                    key.Status = 2;
                    return new { Result = 1 };
                case "GET activate":
                    key = Keys.Values.FirstOrDefault(k => k.UID == path[1]);
                    if (key != null)
                        key.Status = 1;
                    return new { Result = key == null ? -1 : 1 };
            }
            return null;
        }

        /// <summary>The SHA-1 of the lower-cased e-mail, as the client's GetEmailHash makes it.</summary>
        private static string Hash(string email) =>
            string.Concat(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes(email.ToLowerInvariant())).Select(b => b.ToString("X2")));
    }
}
