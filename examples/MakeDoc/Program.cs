using System;
using System.Collections.Generic;
using System.IO;
using Core.Utils;

namespace MakeDoc
{
    /// <summary>
    /// Writes a password document (version 1.0) from the files on the command line, then opens it
    /// again with the password and prints its list.
    /// Usage: MakeDoc.exe document.sdoc password file[@folder] ...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: MakeDoc.exe document.sdoc password file[@folder] ...");
                return 2;
            }

            var files = new List<cDocument>();
            for (var i = 2; i < args.Length; i++)
            {
                var parts = args[i].Split(new[] { '@' }, 2);
                var path = Path.GetFullPath(parts[0]);
                files.Add(new cDocument(path, Path.GetFileName(path), Path.GetDirectoryName(path), "",
                    parts.Length > 1 ? parts[1] : "", File.GetLastWriteTime(path)));
            }

            using (var stream = new FileStream(args[0], FileMode.Create, FileAccess.ReadWrite))
            {
                var doc = new DocGen(stream, args[1]) { Files = files, Author = Environment.UserName };
                doc.Encrypt();
            }

            using (var stream = File.OpenRead(args[0]))
            {
                var doc = new DocGen(stream, args[1]);
                foreach (var d in doc.Files)
                    Console.WriteLine($"{d.Folder}/{d.DisplayName}");
            }
            return 0;
        }
    }
}
