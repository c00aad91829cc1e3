/*
 * Creates, stores and reloads RSA key pairs in an XML file whose Keys root holds one Item element
 * per key. createKey generates a pair, gives it a fresh UID and the next free ID, and for the disk
 * store appends an Item through createDocument; AddKey appends an Item for a key string it is
 * given. Each Item holds a PIN hash, the private key XML and email encrypted with the PIN plus a
 * number derived from the email, and the email encrypted with the PIN alone. LoadKey checks the
 * PIN hash, finds the Item by UID and restores key and email; Delete removes an Item by UID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace Core.Utils
{
    public class DocKey
    {
        public enum creatingMode
        {
            NewKey,
            AddKey
        }

        public enum Store
        {
            Disk,
            Database
        }

        public enum CheckKeyResult
        {
            none,
            ok,
            exists,
            servererror
        }

        #region members

        /// <summary>
        /// Key pair behind PublicKey and Key; it stays null until createKey, createKeyHenry,
        /// LoadKey or the two-argument RSA constructor sets it, so reading those properties earlier
        /// throws a NullReferenceException.
        /// </summary>
        private RSACryptoServiceProvider _rsa;
        private CspParameters _keyInfo;
        /// <summary>
        /// Plain PIN kept for the object's lifetime; createDocument and LoadFromDisk hash it for
        /// comparison and use it, alone or followed by createNumber, as the encryption passphrase.
        /// </summary>
        private string _pin = "";
        /// <summary>
        /// Private key XML that createDocument encrypts into the Key attribute; createKey,
        /// createKeyHenry or AddKey fill it.
        /// </summary>
        private string _str;
        private string _str_con;
        private Stream _RemoteFile;
        /// <summary>
        /// Path of the XML key file that GetDocument reads and SaveToDisk and Delete write.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Left at its default, Disk, by the parameterless and RSA constructors.
        /// </summary>
        private Store _store;
        private string _Username;
        private string _mail;
        private int _typ;
        private string _recover;
        /// <summary>
        /// ID written into the new Item; it stays 0 unless createKey or createKeyHenry assigns it.
        /// </summary>
        private int _id;
        private bool _public = true;

        #endregion

        #region constructor

        public DocKey()
        {
        }

        /// <summary>
        /// The mail value is kept exactly as passed, with no lowercasing, so EMail and SetPublicKey
        /// carry it unchanged.
        /// </summary>
        public DocKey(string MailHash, RSACryptoServiceProvider RSA)
        {
            _mail = MailHash;
            _rsa = RSA;
        }

        public DocKey(string ConnectionString, string Username, int Typ)
        {
            _str_con = ConnectionString;
            _store = Store.Database;
            _Username = Username;
            _typ = Typ;
        }

        public DocKey(string FileName, Stream RemoteFile)
        {
            _fileName = FileName;
            _RemoteFile = RemoteFile;
            _store = Store.Disk;
        }

        #endregion

        #region properties

        /// <summary>
        /// Public parameters only, which is what sDocRestApi.SetPublicKey uploads.
        /// </summary>
        public string PublicKey => _rsa.ToXmlString(false);

        public string EMail => _mail;

        public string RecoverText
        {
            set { _recover = value; }
        }

        /// <summary>
        /// Includes the private parameters.
        /// </summary>
        public string Key => _rsa.ToXmlString(true);

        public bool PublicAdress
        {
            get { return _public; }
            set { _public = value; }
        }

        public string MailAdress { get; set; }

        public string UID { get; set; }

        public short Active { get; set; }

        public int Typ
        {
            get { return _typ; }
            set { _typ = value; }
        }

        #endregion

        #region methodes

        /// <summary>
        /// _fileName must already be set, because GetMaxID reads that file to choose the next ID;
        /// UID and _id are assigned before SaveToDisk since createDocument writes both into the new
        /// Item.
        /// </summary>
        public void createKey(string EMail, string PIN)
        {
            _pin = PIN;
            _keyInfo = new CspParameters();
            // Lowercasing here keeps createNumber identical to the value LoadFromDisk later
            // derives from the stored X500 email, which was also written lowercased.
            _mail = EMail.ToLowerInvariant();
            // A dashless GUID gives each generated pair its own key container name.
            _keyInfo.KeyContainerName = Guid.NewGuid().ToString().Replace("-", "");
            _rsa = new RSACryptoServiceProvider(_keyInfo);
            _rsa.PersistKeyInCsp = true;
            _str = _rsa.ToXmlString(true);

            UID = Guid.NewGuid().ToString();
            _id = GetMaxID();

            switch (_store)
            {
                case Store.Disk:
                    SaveToDisk();
                    break;
                case Store.Database:
                    break;
            }
            _rsa.PersistKeyInCsp = false;
        }

        /// <summary>
        /// Generates a pair the same way as createKey, but sets the ID to 1 and writes nothing to
        /// any file.
        /// </summary>
        public void createKeyHenry(string EMail, string PIN)
        {
            _pin = PIN;
            _keyInfo = new CspParameters();
            _mail = EMail.ToLowerInvariant();
            _keyInfo.KeyContainerName = Guid.NewGuid().ToString().Replace("-", "");
            _rsa = new RSACryptoServiceProvider(_keyInfo);
            _rsa.PersistKeyInCsp = true;
            _str = _rsa.ToXmlString(true);

            UID = Guid.NewGuid().ToString();
            _id = 1;
            _rsa.PersistKeyInCsp = false;
        }

        /// <summary>
        /// Returns false when the PIN hash does not match the first Item or when no Item carries
        /// the given UID.
        /// </summary>
        public bool LoadKey(string File, string PIN, string UID)
        {
            _fileName = File;
            _pin = PIN;

            return LoadFromDisk(UID);
        }

        /// <summary>
        /// _id is not assigned here, so the Item gets the object's current ID, 0 on a fresh
        /// instance, and createDocument adds nothing if an Item with that ID already exists.
        /// </summary>
        public void AddKey(string File, string EMail, string PIN, string Key)
        {
            _pin = PIN;
            _mail = EMail.ToLower();
            _str = Key;
            _fileName = File;

            SaveToDisk();
        }

        /// <summary>
        /// Removes only the first Item whose UID matches this object's UID; with no match, or no
        /// file, the file is still written, holding just the Keys root in the latter case.
        /// </summary>
        public void Delete()
        {
            var document = GetDocument();
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.Attributes["UID"].Value == UID)
                {
                    document.DocumentElement.RemoveChild(node);
                    break;
                }
            }
            document.Save(_fileName);
        }

        /// <summary>
        /// Only the first Item's File attribute, where createDocument stores the PIN hash, is
        /// compared, so the check covers the file rather than any particular key.
        /// </summary>
        public bool CheckPIN(string PIN, string KeyFile)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(KeyFile);
            var pinNode = xmlDocument.DocumentElement.SelectSingleNode("Item");
            var rs = new cSupport().createHash(PIN) == pinNode.Attributes["File"].Value;

            return rs;
        }

        private bool LoadFromDisk(string UID)
        {
            var xmlDocument = new XmlDocument();
            var helper = new cSupport();
            _rsa = new RSACryptoServiceProvider();
            var hashPIN = helper.createHash(_pin);

            xmlDocument.Load(_fileName);
            // As in CheckPIN, the PIN is verified against the first Item only, before any UID
            // matching.
            var pinNode = xmlDocument.DocumentElement.SelectSingleNode("Item");
            if (hashPIN != pinNode.Attributes["File"].Value)
                return false;

            var decrypter = new cDecrypt();
            var blnResult = false;
            string key;

            foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
            {
                if (UID != node.Attributes["UID"].Value)
                    continue;

                // The email must be recovered first: createNumber reads _mail, and Key and EMail
                // were encrypted with the PIN followed by that number, e.g. PIN "1234" and mail
                // "ab" give "12349798".
                _mail = decrypter.DecryptString128Bit(node.Attributes["X500"].Value, _pin);
                key = node.Attributes["Key"].Value;
                key = decrypter.DecryptString(key, _pin + createNumber());
                _rsa.FromXmlString(key);
                PublicAdress = Convert.ToBoolean(node.Attributes["public"].Value);
                MailAdress = decrypter.DecryptString(node.Attributes["EMail"].Value, _pin + createNumber());
                this.UID = node.Attributes["UID"].Value;
                Active = Convert.ToInt16(node.Attributes["Active"].Value);
                // MailAdress is set again from X500, the same value as _mail; a missing or
                // non-numeric Typ attribute is swallowed, keeping the earlier Typ, and the Item
                // still counts as loaded.
                try
                {
                    MailAdress = decrypter.DecryptString128Bit(node.Attributes["X500"].Value, _pin);
                    Typ = Convert.ToInt32(node.Attributes["Typ"].Value);
                }
                catch (Exception)
                {
                }

                blnResult = true;
                break;
            }

            return blnResult;
        }

        private void SaveToDisk()
        {
            createDocument().Save(_fileName);
        }

        /// <summary>
        /// Concatenates the decimal code of each character of _mail, e.g. "ab" gives "97" + "98" =
        /// "9798"; an empty mail gives an empty string.
        /// </summary>
        private string createNumber()
        {
            var sNumber = "";
            var sMail = _mail;
            foreach (var ch in sMail)
            {
                sNumber += Convert.ToInt32(ch);
            }

            return sNumber;
        }

        /// <summary>
        /// Returns the current file contents with one new Item appended, or unchanged when an Item
        /// already has this ID; saving is left to the caller.
        /// </summary>
        private XmlDocument createDocument()
        {
            var helper = new cEncrypt();
            var support = new cSupport();
            var hashPIN = support.createHash(_pin);
            var idList = new List<int>();
            var document = GetDocument();

            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                idList.Add(Convert.ToInt32(node.Attributes["ID"].Value));
            }
            if (idList.Contains(_id))
                return document;
            // Lets add a sub element
            var xmlNode = document.CreateElement("Item");
            // Attribute for the element
            var attribute = document.CreateAttribute("ID");
            attribute.Value = Convert.ToString(_id);
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("Mail");
            // Mail holds a hash of the lowercased email, not the address itself.
            attribute.Value = support.createHash(_mail.ToLower());
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("Recover");
            attribute.Value = _recover;
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("Key");
            attribute.Value = helper.EncryptString(_str, _pin + createNumber());
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("File");
            // The PIN hash is stored under the name File, which CheckPIN and LoadFromDisk compare
            // against.
            attribute.Value = hashPIN;
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("public");
            attribute.Value = Convert.ToString(_public);
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("EMail");
            attribute.Value = helper.EncryptString(_mail.ToLower(), _pin + createNumber());
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("X500");
            // Encrypted with the PIN alone so that LoadFromDisk can recover the email before it
            // can compute createNumber.
            attribute.Value = helper.EncryptString128Bit(_mail.ToLower(), _pin);
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("UID");
            attribute.Value = UID;
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("Active");
            attribute.Value = Convert.ToString(Active);
            xmlNode.Attributes.Append(attribute);
            attribute = document.CreateAttribute("Typ");
            attribute.Value = Convert.ToString(Typ);
            xmlNode.Attributes.Append(attribute);
            // Add the node the the document
            document.DocumentElement.AppendChild(xmlNode);

            return document;
        }

        /// <summary>
        /// A missing file gives an in-memory document with an empty Keys root, so the first save
        /// creates the file; nothing is written here.
        /// </summary>
        private XmlDocument GetDocument()
        {
            var xmlDocument = new XmlDocument();

            if (!File.Exists(_fileName))
            {
                XmlNode node = xmlDocument.CreateElement("Keys");
                xmlDocument.AppendChild(node);
            }
            else
                xmlDocument.Load(_fileName);

            return xmlDocument;
        }

        /// <summary>
        /// Returns one more than the largest ID in the file: IDs 3 and 7 give 8, and a missing or
        /// empty file gives 1.
        /// </summary>
        private int GetMaxID()
        {
            var maxCount = 0;
            var document = GetDocument();

            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (Convert.ToInt32(node.Attributes["ID"].Value) > maxCount)
                    maxCount = Convert.ToInt32(node.Attributes["ID"].Value);
            }
            maxCount++;
            return maxCount;
        }

        #endregion
    }
}
