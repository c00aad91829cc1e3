/*
 * Builds the test inputs: unique temporary folders, plain files wrapped as cDocument entries,
 * password documents written by DocGen.Encrypt, and headers for other document versions made by
 * rewriting a password document's XML. Run executes a command-line tool and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Core.Utils;

namespace Tests
{
    /// <summary>Makes the files and documents that the tests open.</summary>
    public static class DocHelper
    {
        public static string NewFolder()
        {
            // A unique folder under the system temp path; nothing here deletes it.
            var dir = Path.Combine(Path.GetTempPath(), "sdoc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static cDocument NewFile(string dir, string name, string text, string folder = "")
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            // The file's write time becomes the recorded date that update checks compare against.
            return new cDocument(path, name, dir, "", folder, File.GetLastWriteTime(path));
        }

        /// <summary>A password document written by DocGen.Encrypt.</summary>
        public static byte[] PasswordDocument(string password, params cDocument[] files)
        {
            var stream = new MemoryStream();
            // Encrypt writes the whole document into the memory stream.
            new DocGen(stream, password) { Files = new List<cDocument>(files), Author = "Tester" }.Encrypt();
            return stream.ToArray();
        }

        /// <summary>An empty document of the given version, as a header the creator's tool writes.</summary>
        public static MemoryStream Header(string version, string uid, string mailHash = "")
        {
            // Starts from the XML of an empty password document.
            var xml = Encoding.UTF8.GetString(PasswordDocument("header"));
            // E.g. Header("1.1", "u") turns <docs version="1.0" into <docs version="1.1" UID="u".
            xml = xml.Replace("<docs version=\"1.0\"", $"<docs version=\"{version}\" UID=\"{uid}\"")
                     .Replace("FileHash=\"", $"FileHash=\"{mailHash}\" Old=\"");
            var stream = new MemoryStream();
            var bytes = Encoding.UTF8.GetBytes(xml);
            // The stream is left positioned at its end.
            stream.Write(bytes, 0, bytes.Length);
            return stream;
        }

        public static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        public static void Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr before waiting keeps a full pipe from stalling the tool; its text and
            // exit code are not checked.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }
    }
}
