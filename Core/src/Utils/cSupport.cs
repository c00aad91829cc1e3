using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Xml;

namespace Core.Utils
{
    public class cSupport
    {
        /// <summary>
        /// Gets or sets the last opend documents
        /// </summary>
        /// <value>
        /// The recent.
        /// </value>
        public List<string> Recent
        {
            get { return _lst_recent; }
            set { _lst_recent = value; }
        }
        /// <summary>
        /// Gets or sets added files from the last opend documents
        /// </summary>
        /// <value>
        /// The recent added.
        /// </value>
        public List<string> RecentAdded
        {
            get { return _lst_added_files; }
            set { _lst_added_files = value; }
        }
        /// <summary>
        /// Gets the program key from the settings file.
        /// </summary>
        /// <value>
        /// The recover.
        /// </value>
        public string Recover
        {
            get { return readRecovertext(); }
        }
        /// <summary>
        /// Gets the user id (UID).
        /// </summary>
        /// <returns></returns>
        public List<string> GetUIDList()
        {
            return getUIDs();
        }
        /// <summary>
        /// Gets or sets the update item.
        /// </summary>
        /// <value>
        /// The update.
        /// </value>
        public UpdateItem Update
        {
            get { return _updateItem; }
            set { _updateItem = value; }
        }

        private UpdateItem _updateItem;
        private List<string> _lst_recent = new List<string>();
        private List<string> _lst_added_files = new List<string>();

        /// <summary>
        /// Creates the SHA1 hash.
        /// </summary>
        /// <param name="DataIn">The data in.</param>
        /// <returns>a hash string</returns>
        public string createHash(string DataIn)
        {
            byte[] dataForHash = ASCIIEncoding.ASCII.GetBytes(DataIn);
            byte[] hashBytes = new SHA1CryptoServiceProvider().ComputeHash(dataForHash);

            return ByteArrayToString(hashBytes);
        }
        /// <summary>
        /// Compare a hash with an own generated hash
        /// </summary>
        /// <param name="DataIn"></param>
        /// <param name="DataCompare"></param>
        /// <returns></returns>
        public bool compareHash(string DataIn, string DataCompare)
        {
            byte[] data;
            byte[] hash1;
            byte[] hash2;
            int i = 0;

            data = ASCIIEncoding.ASCII.GetBytes(DataIn);
            hash1 = new SHA1CryptoServiceProvider().ComputeHash(data);

            data = ASCIIEncoding.ASCII.GetBytes(DataCompare);
            bool ok = false;

            hash2 = new SHA1CryptoServiceProvider().ComputeHash(data);

            if (hash2.Length == hash1.Length)
            {
                while ((i < hash2.Length) && (hash2[i] == hash1[i]))
                {
                    i += 1;
                }
                if (i == hash2.Length)
                {
                    ok = true;
                }
            }

            return ok;
        }
        /// <summary>
        /// Saves the settings.
        /// </summary>
        /// <param name="Max">The maximum entries that should be saved</param>
        public void SaveSettings(int Max)
        {
            int i = 0;

            FolderExists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc");
            StreamWriter w = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc\recent.lst", false);
            if (_lst_recent.Count > 0)
            {
                for (i = 0; i <= Max - 1; i++)
                {
                    if (i > _lst_recent.Count - 1)
                    {
                        break;
                    }
                    w.WriteLine(_lst_recent[i]);
                }
            }
            w.Close();

            StreamWriter b = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc\recent_added.lst", false);
            if (_lst_added_files.Count > 0)
            {
                for (i = 0; i <= Max - 1; i++)
                {
                    if (i > _lst_added_files.Count - 1)
                    {
                        break;
                    }
                    b.WriteLine(_lst_added_files[i]);
                }
            }
            b.Close();
        }

        /// <summary>
        /// Converts the byte array to a readable string
        /// </summary>
        /// <param name="arrInput">the byte array</param>
        /// <returns></returns>
        private string ByteArrayToString(byte[] arrInput)
        {
            int i;
            StringBuilder sOutput = new StringBuilder(arrInput.Length);
            for (i = 0; i <= arrInput.Length - 1; i++)
            {
                sOutput.Append(arrInput[i].ToString("X2"));
            }

            return sOutput.ToString();
        }
        /// <summary>
        /// Check folder for existence and create the folder, if it is  not exists.
        /// </summary>
        /// <param name="Name">The folder name including the path</param>
        private void FolderExists(string Name)
        {
            DirectoryInfo oDir;
            oDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc");
            if (oDir.Exists == false)
            {
                oDir.Create();
            }
            oDir = null;
        }
        /// <summary>
        /// Reads the recover text from the settings file
        /// </summary>
        /// <returns></returns>
        private string readRecovertext()
        {
            string result = "";
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc\key.pkf";
            XmlDocument x = new XmlDocument();
            x.XmlResolver = null;
            XmlNode n;

            x.Load(path);

            n = x.DocumentElement.ChildNodes[0];

            if (n != null)
            {
                result = n.Attributes["Recover"].Value;
            }

            return result;
        }

        /// <summary>
        /// Gets user ids from the settings file
        /// </summary>
        /// <returns></returns>
        private List<string> getUIDs()
        {
            XmlDocument x = new XmlDocument();
            x.XmlResolver = null;
            List<string> all = new List<string>();
            x.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\sdoc\key.pkf");

            foreach (XmlNode n in x.DocumentElement.ChildNodes)
            {
                all.Add(n.Attributes["UID"].Value);
            }

            return all;
        }

        #region WIN32API
        private struct REMOTE_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpConnectionName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpRemainingPath;
        }
        private enum INFO_LEVEL : int
        {
            UNIVERSAL_NAME_INFO_LEVEL = 1,
            REMOTE_NAME_INFO_LEVEL = 2,
        }
        #endregion

        public struct UpdateItem
        {
            public DateTime Datum;
            public string Version;
            public string Beschreibung;
            public string Download;
            public string Edition;
        }
    }
}
