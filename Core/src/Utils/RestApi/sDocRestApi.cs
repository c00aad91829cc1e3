/*
 * Talks to the key server over REST through one shared RestClient. Lookups by email send a hash of
 * the lowercased address as a URL segment, while status lookups send a key UID; each returns the
 * deserialized response body. SetPublicKey posts a DocKey's UID, email and public key as JSON.
 */
using RestSharp;
using System.Threading.Tasks;

namespace Core.Utils.RestApi
{
    public static class sDocRestApi
    {
        // The key server's address; SDOC_KEYSERVER points it elsewhere, e.g. at the stand-in on 127.0.0.1.
        static RestClient s_Client = new RestClient(System.Environment.GetEnvironmentVariable("SDOC_KEYSERVER") ?? "https://webapi.example/api");

        /// <summary>
        /// Lowercasing before hashing makes addresses that differ only in letter case map to the
        /// same path segment.
        /// </summary>
        public static string GetEmailHash(string email)
        {
            var helper = new cSupport();
            var hashedEmail = helper.createHash(email.ToLowerInvariant());

            return hashedEmail;
        }

        public static async Task<GetKeyResponse> GetPublicKey(string email)
        {
            var request = new RestRequest("GetKey/{hash}", Method.GET);
            request.AddUrlSegment("hash", GetEmailHash(email));
            var response = await s_Client.ExecuteTaskAsync<GetKeyResponse>(request);

            return await Task.FromResult(response.Data);
        }

        /// <summary>
        /// Any ID other than -1 counts as a stored key.
        /// </summary>
        public static async Task<bool> HasPublicKey(string email)
        {
            var response = await GetPublicKey(email);
            return response.ID != -1;
        }

        public static async Task<GetStatusResponse> GetPublicKeyStatus(string UID)
        {
            var request = new RestRequest("GetStatus/{uid}", Method.GET);
            request.AddUrlSegment("uid", UID);
            var response = await s_Client.ExecuteTaskAsync<GetStatusResponse>(request);

            return await Task.FromResult(response.Data);
        }

        public static async Task<CheckKeyResponse> CheckPublicKey(string email)
        {
            var request = new RestRequest("CheckKey/{hash}", Method.GET);
            request.AddUrlSegment("hash", GetEmailHash(email));
            var response = await s_Client.ExecuteTaskAsync<CheckKeyResponse>(request);

            return await Task.FromResult(response.Data);
        }

        public static async Task<DeactivateResponse> DeactivatePublicKey(string email)
        {
            // Unlike the other email lookups, this sends the address itself in the URL, not its
            // hash.
            var request = new RestRequest("deactivate/{email}/{validate}", Method.GET);
            request.AddUrlSegment("email", email);
            request.AddUrlSegment("validate", "YOUR_VALIDATION_KEY");
            var response = await s_Client.ExecuteTaskAsync<DeactivateResponse>(request);

            return await Task.FromResult(response.Data);
        }

        /// <summary>
        /// Uploads only the public half through DocKey.PublicKey; the server's reply is not read.
        /// </summary>
        public static async Task SetPublicKey(DocKey key)
        {
            var newkey = new PublicKey
            {
                Client = "YOUR_CLIENT_ID",
                UID = key.UID,
                Email = key.EMail,
                Key = key.PublicKey
            };

            var request = new RestRequest("Key", Method.POST);
            request.AddJsonBody(newkey);
            await s_Client.ExecuteTaskAsync(request);
        }
    }
}
