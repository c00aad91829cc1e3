/*
 * Keeps a set of files encrypted inside one XML container, read from a stream or a file path. Each
 * constructor calls readXMLDoc or leaves the read to the Files getter. The read sets the crypt
 * type from the header's version and decrypts names and metadata with _k. It also checks an
 * integrity hash and fills the document list. Decrypt finds an Item by its encrypted name and
 * decrypts its content according to the crypt type. AddNewFile, RemoveFile and FindUpdateableFiles
 * only change pending state; Encrypt or UpdateFiles pass it to writeXMLDoc, which rewrites the
 * whole container to _file if set, else to _filename.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;
using Core.Utils;

namespace Core.Utils
{
    public class DocGen
    {
        /// <summary>
        /// Gets the encrypted files. [settings version below 1.1]
        /// </summary>
        /// <value>
        /// The files.
        /// </value>
        public List<cDocument> Files
        {
            set { _lst_docs = value; }
            // The list is loaded lazily: an empty list triggers a fresh read. It stays empty after
            // an outdated header, a failed version check or an integrity mismatch, so each such
            // access reads the source again.
            get
            {
                if (_lst_docs.Count == 0)
                {
                    // A null _file means the instance was built from a path, so the path overload
                    // is used.
                    if (_file == null)
                    {
                        readXMLDoc(_filename);
                    }
                    else
                    {
                        readXMLDoc(_file);
                    }
                }
                return _lst_docs;
            }
        }
        /// <summary>
        /// Gets or sets the author name.
        /// </summary>
        /// <value>
        /// The author.
        /// </value>
        public string Author
        {
            get { return _author; }
            set { _author = value; }
        }
        /// <summary>
        /// Gets the valid to date.
        /// </summary>
        /// <value>
        /// The valid to.
        /// </value>
        public Int64 ValidTo
        {
            // Ticks of the header's "date" attribute, or the 1.1.1969 ticks set by the
            // constructors when no header has been read.
            get { return _int_to; }
        }
        /// <summary>
        /// Gets the type of the sdoc file.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public CrypType Type
        {
            // Set by the version check when a header is read; the password and certificate
            // constructors set it first.
            get { return _ctype; }
        }
        /// <summary>
        /// Gets the target e.mail [version 1.1] that can be encrypted
        /// </summary>
        /// <value>
        /// To mail.
        /// </value>
        public string ToMail
        {
            // _email is filled from the "FileHash" attribute only when the header version is 1.1
            // (key type).
            get { return _email; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether the encrypted file(s) are updateable.
        /// </summary>
        /// <value>
        /// <c>true</c> if updateable; otherwise, <c>false</c>.
        /// </value>
        public bool Updateable
        {
            // readXMLDoc sets this to true when any item carries the AllowFileUpdate permission;
            // reading never sets it back to false.
            get { return _updateable; }
            set { _updateable = value; }
        }

        public string SenderMail
        {
            // Returns the same field as ToMail.
            get { return _email; }
        }
        /// <summary>
        /// Gets or sets the user ID from the creator [settings version 1.1 oder 1.2].
        /// </summary>
        /// <value>
        /// The UID.
        /// </value>
        public string UID
        {
            get { return _UID; }
            set { _UID = value; }
        }

        /// <summary>
        /// Gets a value indicating whether encrypted files are outdated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if outdateded; otherwise, <c>false</c>.
        /// </value>
        public bool Outdateded
        {
            // Set by readXMLDoc when the header date is before today and differs from 1.1.1969;
            // the item list is then not loaded.
            get { return _bol_outdated; }
        }
        /// <summary>
        /// Gets the new files list.
        /// </summary>
        /// <value>
        /// The new files.
        /// </value>
        public List<cDocument> NewFiles
        {
            get { return _lst_new; }
        }
        /// <summary>
        /// Gets a value indicating whether the encrypted file needs updateing.
        /// </summary>
        /// <value>
        ///   <c>true</c> if needs updateing; otherwise, <c>false</c>.
        /// </value>
        public bool NeedsUpdate
        {
            // Set by FindUpdateableFiles or AddNewFile, and cleared only at the end of
            // UpdateFiles.
            get { return _bol_needsupdate; }
        }
        /// <summary>
        /// Gets a value indicating whether the header and wellformedness of the encrypted file is ok.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [file ok]; otherwise, <c>false</c>.
        /// </value>
        public bool FileOK
        {
            // Becomes false when the version check finds no known version; the read then stops
            // with an empty list.
            get { return _bol_ok; }
        }
        /// <summary>
        /// Key for every EncryptString128Bit and DecryptString128Bit call on names, creator,
        /// remarks, the "F" hash and the version 1.0 "FileHash". Changing it makes existing
        /// containers unreadable and breaks Decrypt's name lookups.
        /// </summary>
        private string _k = "YOUR-ENCRYPTION-KEY";
        /// <summary>
        /// Stays empty for instances built from a stream; the path-based read and write paths use
        /// it.
        /// </summary>
        private string _filename = "";
        /// <summary>
        /// Initializes a new instance of the <see cref="DocGen" /> class and read the given input stream.
        /// </summary>
        /// <param name="File">The file input stream.</param>
        public DocGen(Stream File) 
        {
            _lst_docs = new List<cDocument>();
            // readXMLDoc skips the expiry check for this value; ValidTo reports it until a header
            // date is read.
            _int_to = new DateTime(1969, 1, 1).Ticks;
            _str_h = "";
            _updateable = false;
            _lst_new = new List<cDocument>();
            _dic_del = new Dictionary<string, cDocument>();
            _bol_outdated = false;
            _bol_needsupdate = false;
            // Starts true and is set false only by a failed version check inside readXMLDoc.
            _bol_ok = true;

            _file = File;
            // Reads the header and items at once; the stream must hold a container whose "docs"
            // element has a version from 1.0 to 1.3.
            readXMLDoc(_file);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DocGen" /> class and read the given file name.
        /// </summary>
        /// <param name="Filename">Name of the file.</param>
        public DocGen(string Filename)
        {
            _lst_docs = new List<cDocument>();
            _int_to = new DateTime(1969, 1, 1).Ticks;
            _str_h = "";
            _updateable = false;
            _lst_new = new List<cDocument>();
            _dic_del = new Dictionary<string, cDocument>();
            _bol_outdated = false;
            _bol_needsupdate = false;
            _bol_ok = true;

            _filename = Filename;
            // Reads the file by path; later writes go back to the same path because _file stays
            // null.
            readXMLDoc(Filename);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DocGen" /> class with password.
        /// </summary>
        /// <param name="File">The file.</param>
        /// <param name="Pwd">The password.</param>
        public DocGen(Stream File, string Pwd)
        {
            _lst_docs = new List<cDocument>();
            _int_to = new DateTime(1969, 1, 1).Ticks;
            _str_h = "";
            _updateable = false;
            _lst_new = new List<cDocument>();
            _dic_del = new Dictionary<string, cDocument>();
            _bol_outdated = false;
            _bol_needsupdate = false;
            _bol_ok = true;

            // This constructor does not read the stream. The first Files access does, and that
            // read replaces _ctype with the type from the header's version. Validate and the
            // password decryptions depend on the _pwd stored here.
            _file = File;
            _lst_docs = new List<cDocument>();
            _pwd = Pwd;
            _ctype = CrypType.pwd;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DocGen" /> class with user key (userID key).
        /// </summary>
        /// <param name="File">The file.</param>
        /// <param name="Key">The key.</param>
        public DocGen(Stream File, DocKey Key)
        {
            _lst_docs = new List<cDocument>();
            _int_to = new DateTime(1969, 1, 1).Ticks;
            _str_h = "";
            _updateable = false;
            _lst_new = new List<cDocument>();
            _dic_del = new Dictionary<string, cDocument>();
            _bol_outdated = false;
            _bol_needsupdate = false;
            _bol_ok = true;

            _file = File;
            // Key.Key is the RSA key as an XML string, loaded with FromXmlString whenever the key
            // type decrypts or encrypts.
            _key = Key.Key;
            readXMLDoc(_file);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DocGen" /> class with public key (userID key) from the given file name.
        /// </summary>
        /// <param name="Filename">Name of the file.</param>
        /// <param name="Key">The key class.</param>
        public DocGen(string Filename, DocKey Key)
        {
            _lst_docs = new List<cDocument>();
            _int_to = new DateTime(1969, 1, 1).Ticks;
            _str_h = "";
            _updateable = false;
            _lst_new = new List<cDocument>();
            _dic_del = new Dictionary<string, cDocument>();
            _bol_outdated = false;
            _bol_needsupdate = false;
            _bol_ok = true;

            _filename = Filename;
            _key = Key.Key;
            readXMLDoc(_filename);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DocGen" /> class using x509 certificate.
        /// </summary>
        /// <param name="File">The file.</param>
        /// <param name="Certificate">The certificate.</param>
        public DocGen(Stream File, System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate)
        {
            _lst_docs = new List<cDocument>();
            _int_to = new DateTime(1969, 1, 1).Ticks;
            _str_h = "";
            _updateable = false;
            _lst_new = new List<cDocument>();
            _dic_del = new Dictionary<string, cDocument>();
            _bol_outdated = false;
            _bol_needsupdate = false;
            _bol_ok = true;

            _file = File;
            _cert = Certificate;
            // The read that follows takes _ctype again from the header's version, so the header
            // decides the type; _cert is used only for the cert type.
            _ctype = CrypType.cert;
            readXMLDoc(_file);
        }
        /// <summary>
        /// Validates the file using a password and the belonging hash of the file header (version 1.0). Therefore, password must be set.
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            cSupport cs = new cSupport();
            bool bol_ok;
            cDecrypt crypT = new cDecrypt();
            // SHA1 of the password as 40 uppercase hex characters (20 bytes, two hex digits each),
            // the same form that writeXMLDoc stores encrypted in "FileHash" for the password type.
            string str_hash = cs.createHash(_pwd);
            string str_lastdate = "";
            string str_hashFile;
            Int64 lng_date = -1;

            // The header is read from the start, and closing the reader leaves the stream open.
            _file.Seek(0, SeekOrigin.Begin);
            XmlReader xread = XmlReader.Create(_file, new XmlReaderSettings { XmlResolver = null });
            xread.ReadToFollowing("docs");
            // Convert.ToInt64 of a missing attribute gives 0, and that value is kept out of
            // _int_to further down.
            lng_date = Convert.ToInt64(xread.GetAttribute("date"));
            str_hashFile = xread.GetAttribute("FileHash");
            // Decrypts the stored "FileHash" with _k back to the hash text so it can be compared
            // with the hash of the given password.
            str_lastdate = crypT.DecryptString128Bit(str_hashFile, _k);

            xread.Close();
            // The hashes match only if _pwd equals the password used when the container was
            // written; a different password returns false.
            if (str_hash != str_lastdate)
            {
                bol_ok = false;
            }
            else
            {
                bol_ok = true;
            }
            // A 0 date means the attribute was absent, so ValidTo keeps its previous value.
            if (lng_date != 0)
            {
                _int_to = lng_date;
            }


            return bol_ok;
        }
        /// <summary>
        /// Encrypts the files (Files and NewFiles, less the removed ones) into the document's stream, else into its file name.
        /// </summary>
        /// <returns></returns>
        public bool Encrypt()
        {
            // An empty map means no Item can reuse its old cipher text, so every file is read from
            // disk and encrypted again. A file that no longer exists makes File.ReadAllBytes
            // throw.
            writeXMLDoc(new Dictionary<string, string>());

            // Returns true whenever writeXMLDoc completes; its exceptions reach the caller.
            return true;
        }
        /// <summary>
        /// Decrypts a file.
        /// </summary>
        /// <param name="Filename">The filename.</param>
        /// <param name="UseAlternativView">if set to <c>true</c> [use alternative view].</param>
        /// <returns>Byte array from decrypted file</returns>
        public byte[] Decrypt(string Filename, bool UseAlternativView)
        {

            // Reads the container at _filename; the Filename parameter is the name of the Item to
            // find, not a path to open.
            XmlReader xr = new XmlTextReader(_filename) { XmlResolver = null };
            cDecrypt crypT = new cDecrypt();
            cEncrypt crypt = new cEncrypt();

            // Items store their names encrypted with _k, so the given name is encrypted and
            // compared in encrypted form. A match needs the same full name that writeXMLDoc
            // encrypted.
            string str_hd = crypt.EncryptString128Bit(Filename, _k);
            cSupport cs = new cSupport();

            // If there is no Item at all, the reader reaches EOF, the loop is skipped and null is
            // returned.
            xr.ReadToFollowing("Item");
            byte[] buf = null;

            // Walks node by node after the first Item; nodes without a Filename attribute return
            // null and never match.
            while (!xr.EOF)
            {
                if (xr.GetAttribute("Filename") == str_hd)
                {

                    string str_x = "";

                    // The decryption method follows _ctype as set by the last header read, so a
                    // type set by a constructor alone is not used here.
                    switch (_ctype)
                    {
                        case CrypType.pwd:

                            if (UseAlternativView)
                            {
                                // The password type's key is the password followed by the
                                // 40-hex-character SHA1 of the password plus "%", the same key
                                // writeXMLDoc uses when it encrypts.
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("Alt"), _pwd + cs.createHash(_pwd + "%"), null);
                            }
                            if (!UseAlternativView)
                            {
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("CF"), _pwd + cs.createHash(_pwd + "%"), null);
                            }
                            break;
                        case CrypType.key:

                            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                            // Rebuilds the RSA provider from the stored XML key on each call.
                            rsa.FromXmlString(_key);
                            if (UseAlternativView)
                            {
                                str_x = xr.GetAttribute("Alt");
                            }
                            if (!UseAlternativView)
                            {
                                str_x = xr.GetAttribute("CF");
                            }
                            buf = crypT.Decrypt(rsa, ref str_x);

                            break;
                        case CrypType.cert:

                            if (UseAlternativView)
                            {
                                str_x = xr.GetAttribute("Alt");
                            }
                            if (!UseAlternativView)
                            {
                                str_x = xr.GetAttribute("CF");
                            }
                            buf = crypT.Decrypt(_cert, ref str_x);


                            break;
                        case CrypType.sDocInit:

                            if (UseAlternativView)
                            {
                                // For sDocInit, _pwd already ends with the encrypted creator
                                // appended by the stream read.
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("Alt"), _pwd, null);
                            }
                            if (!UseAlternativView)
                            {
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("CF"), _pwd, null);
                            }
                            break;
                    }
                    // Stops at the first matching Item, so a second Item with the same encrypted
                    // name is never read.
                    break;
                }
                if (!xr.Read())
                {
                    break;
                }
            }
            xr.Close();
            // Null when no Item matched.
            return buf;
        }
        /// <summary>
        /// Decrypts a file.
        /// </summary>
        /// <param name="File">The file.</param>
        /// <param name="Filename">The filename.</param>
        /// <param name="UseAlternativView">if set to <c>true</c> [use alternative view].</param>
        /// <returns>Byte array from decrypted file</returns>
        public byte[] Decrypt(System.IO.Stream File, string Filename, bool UseAlternativView)
        {
            // Rewinds first because earlier reads or writes may have left the stream elsewhere.
            // The lookup and decryption are the same as in the path overload.
            File.Seek(0, SeekOrigin.Begin);

            // Closing the reader leaves the caller's stream open for the next file.
            XmlReader xr = XmlReader.Create(File, new XmlReaderSettings { XmlResolver = null });
            cDecrypt crypT = new cDecrypt();
            cEncrypt crypt = new cEncrypt();

            // Encrypted lookup key, compared with each Item's Filename attribute.
            string str_hd = crypt.EncryptString128Bit(Filename, _k);
            cSupport cs = new cSupport();

            xr.ReadToFollowing("Item");
            byte[] buf = null;

            while (!xr.EOF)
            {
                if (xr.GetAttribute("Filename") == str_hd)
                {

                    string str_x = "";

                    switch (_ctype)
                    {
                        case CrypType.pwd:

                            if (UseAlternativView)
                            {
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("Alt"), _pwd + cs.createHash(_pwd + "%"), null);
                            }
                            if (!UseAlternativView)
                            {
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("CF"), _pwd + cs.createHash(_pwd + "%"), null);
                            }
                            break;
                        case CrypType.key:

                            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                            rsa.FromXmlString(_key);
                            if (UseAlternativView)
                            {
                                str_x = xr.GetAttribute("Alt");
                            }
                            if (!UseAlternativView)
                            {
                                str_x = xr.GetAttribute("CF");
                            }
                            buf = crypT.Decrypt(rsa, ref str_x);

                            break;
                        case CrypType.cert:

                            if (UseAlternativView)
                            {
                                str_x = xr.GetAttribute("Alt");
                            }
                            if (!UseAlternativView)
                            {
                                str_x = xr.GetAttribute("CF");
                            }
                            buf = crypT.Decrypt(_cert, ref str_x);


                            break;
                        case CrypType.sDocInit:

                            if (UseAlternativView)
                            {
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("Alt"), _pwd, null);
                            }
                            if (!UseAlternativView)
                            {
                                buf = crypT.DecryptString128Bit(xr.GetAttribute("CF"), _pwd, null);
                            }
                            break;
                    }
                    // Leaves the scan after the first match.
                    break;
                }

                if (!xr.Read())
                {
                    break;
                }
            }
            xr.Close();
            // Null when no Item carried the requested name.
            return buf;
        }
        /// <summary>
        /// Find updateable files. 
        /// </summary>
        public void FindUpdateableFiles()
        {
            // Compares each loaded document with its file on disk; documents in the pending new
            // list are not checked.
            foreach (cDocument d in _lst_docs)
            {
                FileInfo fi = new FileInfo(d.Fullname);

                if (fi.Exists)
                {
                    // A file written later than the time stored in the container is marked for
                    // re-encryption. For example, a stored time of 10:00 and a disk time of 10:05
                    // gives a positive result and sets Update.
                    if (DateTime.Compare(fi.LastWriteTime, d.LastModificationDate) > 0)
                    {
                        d.Update = true;
                        // Set only to true here, so one changed file keeps NeedsUpdate true until
                        // UpdateFiles runs.
                        _bol_needsupdate = true;
                    }
                    else
                    {
                        d.Update = false;
                    }
                }
                else
                {
                    // A missing file is not marked, so UpdateFiles will not try to read it and
                    // keeps its old cipher text.
                    d.Update = false;
                }
            }
        }
        /// <summary>
        /// Updates the files.
        /// </summary>
        public void UpdateFiles()
        {
            // Without a flag from FindUpdateableFiles or AddNewFile, nothing is rewritten.
            if (!_bol_needsupdate)
            {
                return;
            }

            // Files that are not marked keep their encrypted content.
            cEncrypt me = new cEncrypt();
            var dic_cf = new Dictionary<string, string>();
            // Opens the path only when the instance has no stream; CloseInput then closes that
            // file stream along with the reader, while a caller's stream stays open.
            Stream input = _file ?? new FileStream(_filename, FileMode.Open, FileAccess.Read);
            input.Seek(0, SeekOrigin.Begin);
            XmlReader xr = XmlReader.Create(input, new XmlReaderSettings { XmlResolver = null, CloseInput = _file == null });
            // Gathers each Item's encrypted name and its current "CF" cipher text before
            // writeXMLDoc truncates the source.
            while (xr.ReadToFollowing("Item"))
            {
                // The indexer overwrites, so of two Items with the same encrypted name the later
                // one's CF is kept.
                dic_cf[xr.GetAttribute("Filename")] = xr.GetAttribute("CF");
            }
            xr.Close();

            foreach (cDocument d in _lst_docs)
            {
                if (d.Update)
                {
                    // Dropping the entry makes writeXMLDoc read and encrypt this file again; the
                    // key is the encrypted full name, as in the Filename attribute.
                    dic_cf.Remove(me.EncryptString128Bit(d.Fullname, _k));
                    // Stores the disk time that was just encrypted, so a following
                    // FindUpdateableFiles sees no change.
                    d.LastModificationDate = new FileInfo(d.Fullname).LastWriteTime;
                    d.Update = false;
                }
            }
            // Documents still in the map keep their old cipher text; new files added by AddNewFile
            // are not in it and get encrypted.
            writeXMLDoc(dic_cf);
            _bol_needsupdate = false;
        }
        /// <summary>
        /// Adds a new file that will be added by next encrypting.
        /// </summary>
        /// <param name="Document">The document.</param>
        public void AddNewFile(cDocument Document)
        {
            // The document waits in the new list until the next writeXMLDoc adds it to the
            // container.
            _lst_new.Add(Document);
            // Lets UpdateFiles proceed even if no existing file has changed.
            _bol_needsupdate = true;
        }
        /// <summary>
        /// Removes the file.
        /// </summary>
        /// <param name="Document">The document.</param>
        public void RemoveFile(cDocument Document)
        {
            // A file that is only pending is taken out of the new list. The loop returns right
            // after Remove, so the changed list is not enumerated further.
            foreach (cDocument d in _lst_new)
            {
                if (d.Fullname == Document.Fullname)
                {
                    _lst_new.Remove(d);
                    return;
                }
            }
            // Otherwise the full name is queued so writeXMLDoc leaves it out. Dictionary.Add
            // throws an ArgumentException if the same full name is queued twice before a write.
            _dic_del.Add(Document.Fullname, Document);
        }

        /// <summary>
        /// Documents read from the container; after a write it holds the combined list that was
        /// written.
        /// </summary>
        private List<cDocument> _lst_docs;
        private XmlDocument _doc;
        private XmlWriter _wrt;
        /// <summary>
        /// When set, it is both the source and the write target; when null, _filename plays both
        /// roles.
        /// </summary>
        private Stream _file;
        private string _pwd;
        private string _author;
        /// <summary>
        /// Header date in ticks, written back unchanged as the "date" attribute.
        /// </summary>
        private Int64 _int_to;
        /// <summary>
        /// Integrity text: decrypted creator, then date ticks, then each item's permission string,
        /// in that order.
        /// </summary>
        private string _str_h;
        /// <summary>
        /// The numeric order of CrypType matters here, because writeXMLDoc maps it to a version
        /// string by index.
        /// </summary>
        private CrypType _ctype;
        /// <summary>
        /// RSA key as an XML string, used only by the key type.
        /// </summary>
        private string _key;
        /// <summary>
        /// Holds the version 1.1 "FileHash" attribute, which writeXMLDoc writes back unchanged for
        /// the key type.
        /// </summary>
        private string _email;
        private DocKey _DocKey;
        private System.Security.Cryptography.X509Certificates.X509Certificate2 _cert;
        private bool _updateable;
        private List<cDocument> _lst_new;//List with new files to add by updating files
        private Dictionary<string, cDocument> _dic_del = new Dictionary<string, cDocument>();   //List with deleted files to remove by updating files
        private bool _bol_outdated;
        private bool _bol_needsupdate;
        private bool _bol_ok;
        private string _UID;

        /// <summary>
        /// Path-based read. It validates the version, decrypts the header, checks the expiry date,
        /// loads all Items and then checks the "F" integrity hash.
        /// </summary>
        private void readXMLDoc(string FileName)
        {
            XmlReader xr = new XmlTextReader(FileName) { XmlResolver = null };
            string str_h = "";
            cSupport cs = new cSupport();
            cEncrypt me = new cEncrypt();
            cDecrypt myD = new cDecrypt();

            // The version check sets _ctype and UID; an unknown version marks FileOK false and
            // leaves the list as it was.
            if (CheckVersion(FileName) == false)
            {
                _bol_ok = false;
                return;
            }

            _str_h = "";

            xr.ReadToFollowing("docs");

            string ver = xr.GetAttribute("version");

            // No branch here handles version 1.3, so that version keeps the sDocInit type set by
            // the version check.
            if (ver == "1.0")
            {
                _ctype = CrypType.pwd;
            }
            else if (ver == "1.1")
            {
                _ctype = CrypType.key;
                UID = xr.GetAttribute("UID");
            }
            else if (ver == "1.2")
            {
                _ctype = CrypType.cert;
                UID = xr.GetAttribute("UID");
            }

            // The creator is stored encrypted with _k and also starts the integrity text.
            _author = myD.DecryptString128Bit(xr.GetAttribute("creator"), _k);

            _str_h = _author;

            // A missing date gives 0; that is not the 1.1.1969 value, so it counts as earlier than
            // today and marks the file outdated.
            Int64 idate = Convert.ToInt64(xr.GetAttribute("date"));

            _str_h += idate.ToString();

            _int_to = idate;

            // Only a header date equal to 1.1.1969 skips the expiry check.
            if (_int_to != DateTime.Parse("1.1.1969").Ticks)
            {
                // Compared with midnight of the current day, so a date earlier today still counts
                // as valid.
                if (idate < DateTime.Today.Ticks)
                {
                    _bol_outdated = true;
                    return;
                }
            }

            if (_ctype == CrypType.key)
            {
                _email = xr.GetAttribute("FileHash");
            }

            // "F" holds the encrypted SHA1 of the integrity text and is checked after all Items
            // are read.
            str_h = xr.GetAttribute("F");

            // If no Item exists, the reader reaches EOF and the check below covers only creator
            // and date.
            xr.ReadToFollowing("Item");

            _lst_docs = new List<cDocument>();

            // Each pass reads one Item and moves to its next sibling Item, so only Items at the
            // same depth are read.
            while (!xr.EOF)
            {
                cDocument cd = new cDocument();

                // Full name, display name and remark are stored encrypted; Sourcedir, Perms,
                // FileInfo and folder are stored in plain text.
                cd.Fullname = myD.DecryptString128Bit(xr.GetAttribute("Filename"), _k);
                cd.DisplayName = myD.DecryptString128Bit(xr.GetAttribute("Displayname"), _k);
                cd.SourceDir = xr.GetAttribute("Sourcedir");
                cd.Remark = myD.DecryptString128Bit(xr.GetAttribute("remark"), _k);
                cd.Permission = new cPermission(xr.GetAttribute("Perms"));
                // "FileInfo" holds the last write time in ticks, which FindUpdateableFiles
                // compares with the disk.
                cd.LastModificationDate = new DateTime(Convert.ToInt64(xr.GetAttribute("FileInfo")));
                // The cast keeps the numeric value, so cDocument.CryptType is matched to CrypType
                // by position.
                cd.Typ = (cDocument.CryptType)_ctype;
                // Appending in file order makes the hash depend on item order. For example,
                // creator "A", date "0" and permission texts P1 and P2 give "A0P1P2".
                _str_h += cd.Permission.ToString();
                cd.Folder = xr.GetAttribute("folder");
                // "AltView" is "0" or "1" as written by writeXMLDoc; any nonzero number reads as
                // true.
                cd.AlternativView = Convert.ToBoolean(Convert.ToInt16(xr.GetAttribute("AltView")));

                _lst_docs.Add(cd);

                if (cd.Permission.Contains(cPermission.Permission.AllowFileUpdate) == true)
                {
                    _updateable = true;
                }

                if (xr.ReadToNextSibling("Item") == false)
                {
                    break;
                }
            }

            // Hashes the integrity text with SHA1, encrypts it with _k and compares it with "F".
            // On a mismatch the whole list is cleared, so callers see no documents and Files reads
            // the source again.
            if (me.EncryptString128Bit(cs.createHash(_str_h), _k) != str_h)
            {
                _lst_docs.Clear();
            }

            xr.Close();
        }
        /// <summary>
        /// Stream-based read. It works like the path overload, also handles version 1.3 (sDocInit)
        /// and reads the Items with a second reader from the start of the stream.
        /// </summary>
        private void readXMLDoc(Stream FileStream)
        {
            FileStream.Seek(0, SeekOrigin.Begin);
            XmlReader xr = new XmlTextReader(FileStream) { XmlResolver = null };
            string str_h = "";
            cSupport cs = new cSupport();
            cEncrypt me = new cEncrypt();
            cDecrypt myD = new cDecrypt();

            // The version check rewinds _file before and after reading, and sets _ctype and UID.
            if (CheckVersion() == false)
            {
                _bol_ok = false;
                return;
            }

            // Resets the position again before the header is read.
            _file.Position = 0;

            _str_h = "";

            xr.ReadToFollowing("docs");

            string ver = xr.GetAttribute("version");

            if (ver == "1.0")
            {
                _ctype = CrypType.pwd;
            }
            else if (ver == "1.1")
            {
                _ctype = CrypType.key;
                UID = xr.GetAttribute("UID");
            }
            else if (ver == "1.2")
            {
                _ctype = CrypType.cert;
                UID = xr.GetAttribute("UID");
            }
            else if (ver == "1.3")
            {
                _ctype = CrypType.sDocInit;
                UID = xr.GetAttribute("UID");
            }

            _author = myD.DecryptString128Bit(xr.GetAttribute("creator"), _k);

            _str_h = _author;

            Int64 idate = Convert.ToInt64(xr.GetAttribute("date"));

            _str_h += idate.ToString();

            _int_to = idate;

            // Same expiry rule as the path overload: only a 1.1.1969 date is exempt, and an
            // earlier date stops the read before any Item.
            if (_int_to != DateTime.Parse("1.1.1969").Ticks)
            {
                if (idate < DateTime.Today.Ticks)
                {
                    _bol_outdated = true;
                    return;
                }
            }

            if (_ctype == CrypType.key)
            {
                _email = xr.GetAttribute("FileHash");
            }
            else if (_ctype == CrypType.sDocInit)
            {
                // The creator's part is added once, also when the list is read again.
                string str_c = me.EncryptString128Bit(_author, _k);
                if (_pwd == null || !_pwd.EndsWith(str_c))
                {
                    _pwd += str_c;
                }
            }

            // Expected integrity hash, checked after the Items are read.
            str_h = xr.GetAttribute("F");

            _file.Seek(0, SeekOrigin.Begin);
            // A fresh reader from position 0 reads the Items, so this pass does not depend on
            // where the header reader stopped.
            xr = new XmlTextReader(FileStream) { XmlResolver = null };

            xr.ReadToFollowing("Item");

            _lst_docs = new List<cDocument>();

            while (!xr.EOF)
            {
                cDocument cd = new cDocument();

                cd.Fullname = myD.DecryptString128Bit(xr.GetAttribute("Filename"), _k);
                cd.DisplayName = myD.DecryptString128Bit(xr.GetAttribute("Displayname"), _k);
                cd.SourceDir = xr.GetAttribute("Sourcedir");
                cd.Remark = myD.DecryptString128Bit(xr.GetAttribute("remark"), _k);
                cd.Permission = new cPermission(xr.GetAttribute("Perms"));
                cd.LastModificationDate = new DateTime(Convert.ToInt64(xr.GetAttribute("FileInfo")));
                cd.Typ = (cDocument.CryptType)_ctype;
                _str_h += cd.Permission.ToString();
                cd.Folder = xr.GetAttribute("folder");
                cd.AlternativView = Convert.ToBoolean(Convert.ToInt16(xr.GetAttribute("AltView")));

                _lst_docs.Add(cd);

                if (cd.Permission.Contains(cPermission.Permission.AllowFileUpdate) == true)
                {
                    _updateable = true;
                }

                if (xr.ReadToNextSibling("Item") == false)
                {
                    break;
                }
            }

            // On a mismatch the list is emptied, as in the path overload.
            if (me.EncryptString128Bit(cs.createHash(_str_h), _k) != str_h)
            {
                _lst_docs.Clear();
            }
        }
        /// <summary>
        /// Rewrites the whole container. The map holds reusable cipher text keyed by encrypted file
        /// name, and any file not in it is read from disk and encrypted.
        /// </summary>
        private void writeXMLDoc(Dictionary<string, string> EncryptedFiles)
        {
            cSupport cs = new cSupport();
            cEncrypt me = new cEncrypt();
            List<cDocument> lst_all = new List<cDocument>();
            // An empty creator is written as a single space. It decrypts back to " ", so the
            // integrity text starts the same way when read and when written.
            string str_author = string.IsNullOrEmpty(_author) ? " " : _author;

            lst_all.AddRange(_lst_docs);
            lst_all.AddRange(_lst_new);
            // Removals match by full name, so a file queued for deletion is dropped whether it
            // came from the container or from the new list.
            lst_all.RemoveAll(d => _dic_del.ContainsKey(d.Fullname));

            // Rebuilds the integrity text in the same order that readXMLDoc checks: creator, date
            // ticks, then permissions in list order.
            _str_h = str_author + _int_to.ToString();
            foreach (cDocument d in lst_all)
            {
                // A null permission becomes a new cPermission object, so the hash and the "Perms"
                // attribute below use the same text.
                d.Permission = d.Permission ?? new cPermission();
                _str_h += d.Permission.ToString();
            }

            // The document is built in memory first, so the target is not touched until the
            // complete XML exists.
            MemoryStream ms = new MemoryStream();
            XmlWriter xw = XmlWriter.Create(ms, new XmlWriterSettings { Indent = true });
            xw.WriteStartElement("docs");
            // The version of each CrypType, in the enum's order (pwd, key, cert, none, sDocInit).
            xw.WriteAttributeString("version", new[] { "1.0", "1.1", "1.2", "", "1.3" }[(int)_ctype]);
            if (_UID != null)
            {
                xw.WriteAttributeString("UID", _UID);
            }
            xw.WriteAttributeString("creator", me.EncryptString128Bit(str_author, _k));
            xw.WriteAttributeString("date", _int_to.ToString());
            // The password type stores the encrypted SHA1 of the password, which Validate
            // compares. The key type writes back the value read from "FileHash".
            if (_ctype == CrypType.pwd)
            {
                xw.WriteAttributeString("FileHash", me.EncryptString128Bit(cs.createHash(_pwd), _k));
            }
            else if (_ctype == CrypType.key)
            {
                xw.WriteAttributeString("FileHash", _email);
            }
            xw.WriteAttributeString("F", me.EncryptString128Bit(cs.createHash(_str_h), _k));

            foreach (cDocument d in lst_all)
            {
                string str_name = me.EncryptString128Bit(d.Fullname, _k);
                string str_cf;

                // A hit reuses the existing cipher text without reading the file; a miss requires
                // the file to exist at its full name.
                if (!EncryptedFiles.TryGetValue(str_name, out str_cf))
                {
                    byte[] buf = File.ReadAllBytes(d.Fullname);
                    MemoryStream content = new MemoryStream(buf);

                    switch (_ctype)
                    {
                        case CrypType.pwd:
                            // The same password-derived key that Decrypt uses for the password
                            // type.
                            str_cf = me.EncryptString128Bit(buf, _pwd + cs.createHash(_pwd + "%"));
                            break;
                        case CrypType.key:
                            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                            rsa.FromXmlString(_key);
                            // The RSA provider is rebuilt from the XML key, and the file content
                            // is passed as a memory stream.
                            str_cf = me.Encrypt(rsa, ref content);
                            break;
                        case CrypType.cert:
                            str_cf = me.Encrypt(ref _cert, ref content);
                            break;
                        case CrypType.sDocInit:
                            // For sDocInit the key is _pwd, which the stream read extended with
                            // the encrypted creator.
                            str_cf = me.EncryptString128Bit(buf, _pwd);
                            break;
                    }
                }

                xw.WriteStartElement("Item");
                xw.WriteAttributeString("Filename", str_name);
                xw.WriteAttributeString("Displayname", me.EncryptString128Bit(d.DisplayName, _k));
                xw.WriteAttributeString("Sourcedir", d.SourceDir);
                // A null or empty remark is written as a single space, so a later read decrypts it
                // to " ".
                xw.WriteAttributeString("remark", me.EncryptString128Bit(string.IsNullOrEmpty(d.Remark) ? " " : d.Remark, _k));
                xw.WriteAttributeString("Perms", d.Permission.ToString());
                xw.WriteAttributeString("FileInfo", d.LastModificationDate.Ticks.ToString());
                xw.WriteAttributeString("folder", d.Folder);
                xw.WriteAttributeString("AltView", d.AlternativView ? "1" : "0");
                xw.WriteAttributeString("CF", str_cf);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
            xw.Close();

            if (_file != null)
            {
                // Truncating first leaves no trailing bytes of the old content when the new XML is
                // shorter.
                _file.SetLength(0);
                _file.Write(ms.ToArray(), 0, (int)ms.Length);
                _file.Flush();
                // Rewinds so the next read of the shared stream starts at the beginning.
                _file.Seek(0, SeekOrigin.Begin);
            }
            else
            {
                // Without a stream, the file at _filename is replaced completely.
                File.WriteAllBytes(_filename, ms.ToArray());
            }

            // The written set becomes the loaded list, and the pending lists are emptied, so a
            // repeated Encrypt writes the same files again.
            _lst_docs = lst_all;
            _lst_new.Clear();
            _dic_del.Clear();
        }
        private string GetEMail()
        {
            string str_t = "";

            foreach (string s in _cert.Subject.Split(','))
            {
                if (s.Contains("@"))
                {
                    str_t = s.ToLower().Replace("e=", "");
                    break;
                }
            }
            // Empty when no part of the subject contains "@".
            return str_t;
        }
        /// <summary>
        /// Tries to open the file for read and write; any exception, including a missing file,
        /// counts as open.
        /// </summary>
        private bool CheckFileOpen(string Filename)
        {
            bool isOpen = false;

            try
            {
                using (FileStream sr = new FileStream(Filename, FileMode.Open, FileAccess.ReadWrite))
                {
                    isOpen = false;
                    sr.Close();
                }
            }
            catch (Exception)
            {
                isOpen = true;
            }
            return isOpen;
        }
        /// <summary>
        /// Reads only the version and UID of the container stream and maps the version to _ctype.
        /// </summary>
        private bool CheckVersion()
        {
            // Rewinds before reading and again after closing, so the caller reads from position 0.
            _file.Seek(0, SeekOrigin.Begin);
            XmlReader xr = XmlReader.Create(_file);
            xr.ReadToFollowing("docs");
            string ver = xr.GetAttribute("version");
            // Starts from none, so a missing "docs" element or version attribute, or any version
            // other than 1.0 to 1.3, returns false.
            _ctype = CrypType.none;

            switch (ver)
            {
                case "1.0":
                    _ctype = CrypType.pwd;

                    break;

                case "1.1":
                    _ctype = CrypType.key;
                    UID = xr.GetAttribute("UID");

                    break;
                case "1.2":
                    _ctype = CrypType.cert;
                    UID = xr.GetAttribute("UID");

                    break;
                case "1.3":
                    _ctype = CrypType.sDocInit;
                    UID = xr.GetAttribute("UID");

                    break;
            }

            xr.Close();
            _file.Seek(0, SeekOrigin.Begin);

            if (_ctype == CrypType.none)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Same mapping as the stream overload, but it opens the file by path with its own reader.
        /// </summary>
        private bool CheckVersion(string Filename)
        {
            XmlReader xr = new XmlTextReader(Filename) { XmlResolver = null };
            xr.ReadToFollowing("docs");
            string ver = xr.GetAttribute("version");
            _ctype = CrypType.none;

            switch (ver)
            {
                case "1.0":
                    _ctype = CrypType.pwd;

                    break;

                case "1.1":
                    _ctype = CrypType.key;
                    UID = xr.GetAttribute("UID");

                    break;
                case "1.2":
                    _ctype = CrypType.cert;
                    UID = xr.GetAttribute("UID");

                    break;
                case "1.3":
                    _ctype = CrypType.sDocInit;
                    UID = xr.GetAttribute("UID");

                    break;
            }

            xr.Close();

            if (_ctype == CrypType.none)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The order of the values is part of the format. writeXMLDoc picks the version string by
        /// the numeric value, and readXMLDoc casts it to cDocument.CryptType, so inserting or
        /// reordering values changes the versions that get written.
        /// </summary>
        public enum CrypType
        {
            pwd,
            key,
            cert,
            none,
            sDocInit
        }
    }
}
