/*
 * Exercises the core library in-process: DocGen writing and reading documents in its password,
 * key, certificate and init types, DocKey key files, the cSDocBase document set, cPermission
 * numbers, cSupport hashing and settings, and cEncrypt/cDecrypt string round trips. Documents are
 * built with DocHelper, mostly from fresh bytes, and decrypted by passing a stream plus a file's
 * full name. Each test instance works in its own temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Core.Utils;
using Xunit;
using static Tests.DocHelper;

namespace Tests
{
    public class DocGenTests
    {
        /// <summary>
        /// A new temporary folder for each test, since xUnit creates a new instance per test.
        /// </summary>
        private readonly string _dir = NewFolder();

        [Fact]
        public void PasswordDocumentIsWrittenValidatedAndDecrypted()
        {
            var a = NewFile(_dir, "a.txt", "first file", "Notes");
            var b = NewFile(_dir, "b.pdf", "%PDF second", "Reports/2026");
            // Both files are encrypted into one document with author "Tester".
            var bytes = PasswordDocument("secret", a, b);

            // Validate is true only with the password the document was written with.
            Assert.True(new DocGen(new MemoryStream(bytes), "secret").Validate());
            Assert.False(new DocGen(new MemoryStream(bytes), "wrong").Validate());

            var doc = new DocGen(new MemoryStream(bytes), "secret");
            Assert.Equal(DocGen.CrypType.pwd, doc.Type);
            // Folders come back in the order the files were added.
            Assert.Equal(new[] { "Notes", "Reports/2026" }, doc.Files.Select(f => f.Folder));
            Assert.Equal("Tester", doc.Author);
            Assert.Equal("b.pdf", doc.Files[1].DisplayName);
            // NewFile passes empty strings for all but the folder.
            Assert.Equal("", doc.Files[0].Remark);
            // Decrypt takes a stream of the whole document and a file's full name and returns that
            // file's bytes.
            Assert.Equal("first file", Text(doc.Decrypt(new MemoryStream(bytes), a.Fullname, false)));
            Assert.Equal("%PDF second", Text(doc.Decrypt(new MemoryStream(bytes), b.Fullname, false)));

            // One stream serves the list, the check and each file in turn.
            var stream = new MemoryStream(bytes);
            // Here the constructor, Validate and both Decrypt calls all read from this one stream.
            var again = new DocGen(stream, "secret");
            Assert.Equal(2, again.Files.Count);
            Assert.True(again.Validate());
            Assert.Equal("first file", Text(again.Decrypt(stream, a.Fullname, false)));
            Assert.Equal("%PDF second", Text(again.Decrypt(stream, b.Fullname, false)));

            // A non-ASCII password round-trips.
            var umlauts = PasswordDocument("Grüße", a);
            Assert.Equal("first file", Text(new DocGen(new MemoryStream(umlauts), "Grüße").Decrypt(new MemoryStream(umlauts), a.Fullname, false)));
        }

        [Fact]
        public void KeyDocumentIsDecryptedWithTheUsersKey()
        {
            var key = new DocKey();
            key.createKeyHenry("reader@mail.example", "1234");
            var a = NewFile(_dir, "a.txt", "for the key");

            // The header carries the key's UID and the mail hash that ToMail reads back.
            var stream = Header("1.1", key.UID, MailHash);
            var writer = new DocGen(stream, key) { Files = new List<cDocument> { a } };
            writer.Encrypt();

            // Reads from a copy of the written bytes, so the writer stream's position does not
            // matter.
            var doc = new DocGen(new MemoryStream(stream.ToArray()), key);
            Assert.Equal(DocGen.CrypType.key, doc.Type);
            Assert.Equal(key.UID, doc.UID);
            Assert.Equal(MailHash, doc.ToMail);
            Assert.Single(doc.Files);
            Assert.Equal("for the key", Text(doc.Decrypt(new MemoryStream(stream.ToArray()), a.Fullname, false)));
        }

        /// <summary>
        /// Hash of the reader's mail, the value a key document is addressed to.
        /// </summary>
        private static readonly string MailHash = new cSupport().createHash("reader@mail.example");

        [Fact]
        public void CertificateDocumentIsDecryptedWithTheCertificate()
        {
            // A self-signed certificate and key, valid for two days; Run waits and discards
            // stderr.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Tester -keyout {_dir}/k.pem -out {_dir}/c.pem");
            // Packs both into a PKCS#12 file with the PBE-SHA1-3DES and sha1 MAC options and
            // password "x", which the next line opens.
            Run("openssl", $"pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:x -inkey {_dir}/k.pem -in {_dir}/c.pem -out {_dir}/c.pfx");
            // Exportable lets the private key be read out for decryption.
            var cert = new X509Certificate2(Path.Combine(_dir, "c.pfx"), "x", X509KeyStorageFlags.Exportable);
            var a = NewFile(_dir, "a.txt", "for the certificate");

            var stream = Header("1.2", "cert-uid");
            new DocGen(stream, cert) { Files = new List<cDocument> { a } }.Encrypt();

            var doc = new DocGen(new MemoryStream(stream.ToArray()), cert);
            Assert.Equal(DocGen.CrypType.cert, doc.Type);
            Assert.Equal("cert-uid", doc.UID);
            Assert.Equal("for the certificate", Text(doc.Decrypt(new MemoryStream(stream.ToArray()), a.Fullname, false)));
        }

        [Fact]
        public void InitDocumentIsDecryptedWithPasswordAndCreator()
        {
            var a = NewFile(_dir, "a.txt", "initial");
            var stream = Header("1.3", "init-uid");
            var writer = new DocGen(stream, "pw");
            // A 1.3 header written by Header holds no files until some are set.
            Assert.Empty(writer.Files);
            writer.Files = new List<cDocument> { a };
            writer.Encrypt();

            var doc = new DocGen(new MemoryStream(stream.ToArray()), "pw");
            Assert.Single(doc.Files);
            Assert.Equal(DocGen.CrypType.sDocInit, doc.Type);
            Assert.Equal("initial", Text(doc.Decrypt(new MemoryStream(stream.ToArray()), a.Fullname, false)));
            // A wrong password surfaces as a CryptographicException from Decrypt rather than a
            // false result.
            Assert.ThrowsAny<CryptographicException>(() => new DocGen(new MemoryStream(stream.ToArray()), "other").Decrypt(new MemoryStream(stream.ToArray()), a.Fullname, false));
        }

        [Fact]
        public void ExpiredOrChangedDocumentListsNothing()
        {
            var xml = Text(PasswordDocument("pw", NewFile(_dir, "a.txt", "x")));

            // With the larger date the files list is empty and Outdateded is true.
            var expired = new DocGen(new MemoryStream(Encoding.UTF8.GetBytes(xml.Replace("date=\"621040608000000000\"", "date=\"630000000000000000\""))), "pw");
            Assert.Empty(expired.Files);
            Assert.True(expired.Outdateded);

            // Changing only the Perms attribute also empties the list, but the document does not
            // count as expired.
            var changed = new DocGen(new MemoryStream(Encoding.UTF8.GetBytes(xml.Replace("Perms=\"589\"", "Perms=\"591\""))), "pw");
            Assert.Empty(changed.Files);
            Assert.False(changed.Outdateded);

            // An unknown version makes FileOK false, even without a password.
            Assert.False(new DocGen(new MemoryStream(Encoding.UTF8.GetBytes(xml.Replace("<docs version=\"1.0\"", "<docs version=\"9\"")))).FileOK);

            var path = Path.Combine(_dir, "empty.sdoc");
            File.WriteAllBytes(path, PasswordDocument("pw"));
            // A document written with no files opens from a path with an empty list.
            Assert.Empty(new DocGen(path).Files);
        }

        [Fact]
        public void UpdateFilesTakesChangedNewAndRemovedFiles()
        {
            var a = NewFile(_dir, "a.txt", "old a");
            var b = NewFile(_dir, "b.txt", "old b");
            var path = Path.Combine(_dir, "doc.sdoc");
            File.WriteAllBytes(path, PasswordDocument("pw", a, b));

            // Both files change on disk, but only a's write time is pushed a minute past its
            // recorded date.
            File.WriteAllText(a.Fullname, "new a");
            File.WriteAllText(b.Fullname, "new b, not marked");
            File.SetLastWriteTime(a.Fullname, DateTime.Now.AddMinutes(1));
            var c = NewFile(_dir, "c.txt", "c");
            // ReadWrite because UpdateFiles writes the new document back into this stream.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                var doc = new DocGen(stream, "pw");
                var files = doc.Files;
                // b's recorded date is set past its write time, so b is not taken as changed.
                files[1].LastModificationDate = DateTime.Now.AddMinutes(2);
                doc.FindUpdateableFiles();
                doc.AddNewFile(c);
                doc.RemoveFile(files[1]);
                var d = NewFile(_dir, "d.txt", "d");
                doc.AddNewFile(d);
                // A new cDocument with d's full name removes d, so removal matches by full name.
                doc.RemoveFile(new cDocument(d.Fullname, "d.txt", _dir, "", "", DateTime.Now));
                Assert.True(doc.NeedsUpdate);
                doc.UpdateFiles();
                Assert.False(doc.NeedsUpdate);
            }

            var bytes = File.ReadAllBytes(path);
            var read = new DocGen(new MemoryStream(bytes), "pw");
            // b and d are removed while a and the added c remain, in that order.
            Assert.Equal(new[] { "a.txt", "c.txt" }, read.Files.Select(f => f.DisplayName));
            // a was updated, so its new content is what decrypts.
            Assert.Equal("new a", Text(read.Decrypt(new MemoryStream(bytes), a.Fullname, false)));
        }

        [Fact]
        public void UnchangedFilesKeepTheirContent()
        {
            var a = NewFile(_dir, "a.txt", "kept");
            var path = Path.Combine(_dir, "doc.sdoc");
            File.WriteAllBytes(path, PasswordDocument("pw", a));
            File.WriteAllText(a.Fullname, "changed but older");
            // The changed file's write time is two days old, older than its recorded date.
            File.SetLastWriteTime(a.Fullname, DateTime.Now.AddDays(-2));

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                var doc = new DocGen(stream, "pw");
                Assert.Single(doc.Files);
                doc.FindUpdateableFiles();
                doc.AddNewFile(NewFile(_dir, "b.txt", "b"));
                // Adding b still rewrites the document, yet a is not taken as changed.
                doc.UpdateFiles();
            }
            var bytes = File.ReadAllBytes(path);
            // The older-dated change is ignored and a keeps its first content.
            Assert.Equal("kept", Text(new DocGen(new MemoryStream(bytes), "pw").Decrypt(new MemoryStream(bytes), a.Fullname, false)));
        }
    }

    public class DocKeyTests
    {
        private readonly string _dir = NewFolder();

        [Fact]
        public void SavedKeyLoadsOnlyWithItsPin()
        {
            var path = Path.Combine(_dir, "key.pkf");
            // The path given here is where createKey saves; both keys go into the same file.
            var created = new DocKey(path, (Stream)null);
            created.createKey("Reader@Mail.example", "1234");
            var second = new DocKey(path, (Stream)null);
            second.createKey("other@mail.example", "1234");

            var key = new DocKey();
            // Loading needs the file, the PIN and the UID of the wanted key.
            Assert.True(key.LoadKey(path, "1234", created.UID));
            Assert.Equal(created.Key, key.Key);
            // The mail is stored lower-cased.
            Assert.Equal("reader@mail.example", key.MailAdress);
            Assert.True(key.PublicAdress);
            Assert.True(new DocKey().LoadKey(path, "1234", second.UID));
            // A wrong PIN or an unknown UID makes LoadKey return false.
            Assert.False(new DocKey().LoadKey(path, "4321", created.UID));
            Assert.False(new DocKey().LoadKey(path, "1234", "another-uid"));
            // CheckPIN reads the same file to test a PIN.
            Assert.True(key.CheckPIN("1234", path));
            Assert.False(key.CheckPIN("0000", path));
        }

        [Fact]
        public void AddedKeyLoadsAndIsDeleted()
        {
            var path = Path.Combine(_dir, "key.pkf");
            var key = new DocKey();
            key.createKeyHenry("reader@mail.example", "1234");
            // Set before AddKey so the stored flag can be checked after loading.
            key.PublicAdress = false;
            key.AddKey(path, "reader@mail.example", "1234", key.Key);

            var loaded = new DocKey();
            Assert.True(loaded.LoadKey(path, "1234", key.UID));
            Assert.False(loaded.PublicAdress);
            Assert.Equal(key.PublicKey, loaded.PublicKey);

            // Delete takes no path, yet the Item with this UID is gone from the file AddKey wrote.
            key.Delete();
            var doc = new XmlDocument();
            doc.Load(path);
            Assert.Null(doc.SelectSingleNode($"/Keys/Item[@UID='{key.UID}']"));
        }
    }

    public class DocumentSetTests
    {
        private readonly string _dir = NewFolder();

        [Fact]
        public void DocumentsAreListedOnceReplacedAndSeenChanged()
        {
            var set = new cSDocBase();
            var a = NewFile(_dir, "a.txt", "12345");
            // AddDocument returns false for a full name already in the set, whatever the other
            // fields.
            Assert.True(set.AddDocument(a));
            Assert.False(set.AddDocument(new cDocument(a.Fullname, "a.txt", _dir, "", "", DateTime.Now)));
            // Five bytes of "12345".
            Assert.Equal(5, set.TotalSize);
            Assert.False(set.NeedsUpdates());

            // Pushing the recorded date a day before the file's write time makes the set need
            // updates.
            a.LastModificationDate = DateTime.Now.AddDays(-1);
            Assert.True(set.NeedsUpdates());

            var replacement = new cDocument(a.Fullname, "renamed", _dir, "", "", DateTime.Now);
            // ReplaceFile finds the entry by full name and moves it to the given folder.
            Assert.True(set.ReplaceFile(replacement, "Archive"));
            Assert.Equal("Archive", set.GetDocument(a.Fullname).Folder);
            // No entry with that full name, so nothing is replaced.
            Assert.False(set.ReplaceFile(new cDocument(Path.Combine(_dir, "none"), "x", _dir, "", "", DateTime.Now), "Archive"));

            set.RemoveDocument(a.Fullname);
            Assert.Empty(set.Documents);
        }
    }

    public class SupportTests
    {
        [Fact]
        public void PermissionsGoToTheirNumberAndBack()
        {
            var perm = new cPermission();
            perm.Add(cPermission.Permission.Print);
            perm.Add(cPermission.Permission.AllowFileUpdate);
            // Adding Print twice counts once.
            perm.Add(cPermission.Permission.Print);
            Assert.Equal("719", perm.ToString());
            // String interpolation gives the same number as ToString.
            Assert.Equal("719", $"{perm}");

            // The string constructor reads the number back into the same permissions.
            var read = new cPermission(perm.ToString());
            Assert.True(read.Contains(cPermission.Permission.AllowFileUpdate));
            Assert.True(read.Contains(cPermission.Permission.Print));
            Assert.False(read.Contains(cPermission.Permission.Export));
            read.Remove(cPermission.Permission.Print);
            // Removing Print changes the number from 719 to 717.
            Assert.Equal("717", read.ToString());
        }

        [Fact]
        public void HashesAreSha1()
        {
            var support = new cSupport();
            // Upper-case hexadecimal digest.
            Assert.Equal("A94A8FE5CCB19BA61C4C0873D391E987982FBBD3", support.createHash("test"));
            Assert.True(support.compareHash("test", "test"));
            // The comparison is case-sensitive.
            Assert.False(support.compareHash("test", "Test"));
        }

        [Fact]
        public void StringsComeBackWholeAndAWrongKeyIsRefused()
        {
            var enc = new cEncrypt();
            var dec = new cDecrypt();
            // An empty string round-trips.
            Assert.Equal("", dec.DecryptString128Bit(enc.EncryptString128Bit("", "key"), "key"));
            // The 128-bit pair drops an embedded NUL character: "a\0b" comes back as "ab".
            Assert.Equal("ab", dec.DecryptString128Bit(enc.EncryptString128Bit("a\0b", "key"), "key"));
            Assert.Equal("Grüße", dec.DecryptString(enc.EncryptString("Grüße", "key"), "key"));
            // Non-ASCII text and keys round-trip.
            Assert.Equal("text", dec.DecryptString128Bit(enc.EncryptString128Bit("text", "Schlüssel"), "Schlüssel"));
            // Decrypting with another key throws rather than returning garbled text.
            Assert.ThrowsAny<CryptographicException>(() => dec.DecryptString128Bit(enc.EncryptString128Bit("text", "key"), "other"));
            Assert.ThrowsAny<CryptographicException>(() => dec.DecryptString(enc.EncryptString("text", "key"), "other"));
        }

        [Fact]
        public void SettingsKeyFileAndRecentListsAreRead()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc";
            // Removes any earlier key file so GetUIDList sees only the key added below.
            File.Delete(folder + @"\key.pkf");
            var support = new cSupport { Recent = new List<string> { "one", "two", "three" }, RecentAdded = new List<string> { "added" } };
            // SaveSettings(2) writes only the first two recent entries; the added list is written
            // whole.
            support.SaveSettings(2);
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(folder + @"\recent.lst"));
            Assert.Equal(new[] { "added" }, File.ReadAllLines(folder + @"\recent_added.lst"));

            var key = new DocKey { RecoverText = "recover me" };
            key.createKeyHenry("reader@mail.example", "1234");
            key.AddKey(folder + @"\key.pkf", "reader@mail.example", "1234", key.Key);
            // The recover text set on the key is read back from the key file.
            Assert.Equal("recover me", support.Recover);
            Assert.Equal(new List<string> { key.UID }, support.GetUIDList());
        }
    }
}
