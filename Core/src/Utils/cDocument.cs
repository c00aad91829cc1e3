/*
 * Holds one file entry of a document set: path, display name, source and target folder, remark,
 * size, modification time, permissions and encryption kind. cSDocBase identifies entries by
 * Fullname, fills Filesize when adding them, and compares LastModificationDate with the file on
 * disk to detect changes.
 */
using System;

namespace Core.Utils
{
    public class cDocument
    {


        private cPermission _perm;
        private long _size;
        private CryptType _ctype;
        private bool _update;
        private string _rm;
        private bool _bol_altView;

        public string Fullname
        {
            get { return _Fullname; }
            set { _Fullname = value; }
        }

        public string DisplayName
        {
            get { return _DisplayName; }
            set { _DisplayName = value; }
        }

        public string SourceDir
        {
            get { return _SourceDir; }
            set { _SourceDir = value; }
        }

        public string Remark
        {
            get { return _rm; }
            set
            {
                _rm = value;
                // A single space is stored as an empty string; other whitespace is kept as given.
                if (_rm == " ") { _rm = ""; }
            }

        }
        /// <summary>
        /// Neither constructor sets this, so it stays null until assigned.
        /// </summary>
        public cPermission Permission
        {
            get { return _perm; }
            set { _perm = value; }
        }

        public string Folder
        {
            get { return _Folder; }
            set { _Folder = value; }
        }

        /// <summary>
        /// Written by cSDocBase.AddDocument from the file on disk and used there to keep TotalSize
        /// in step.
        /// </summary>
        public long Filesize
        {
            get { return _size; }
            set { _size = value; }
        } 
        public CryptType Typ
        {
            get { return _ctype; }
            set { _ctype = value; }
        }

        public enum CryptType
        {
            pwd,
            key,
            cert,
            none
        }
        public DateTime LastModificationDate
        {
            get { return _LastModificationDate; }
            set { _LastModificationDate = value; }
        }

        public bool Update
        {
            get { return _update; }
            set { _update = value; }
        }

        public bool AlternativView
        {
            get { return _bol_altView; }
            set { _bol_altView = value; }
        }


        /// <summary>
        /// Leerer Konstruktor
        /// </summary>
        public cDocument()
        {
            // Both constructors start with no encryption and no pending update.
            _ctype = CryptType.none;
            _update = false;
        }

        /// <summary>
        /// KonstruktorMit Optionen
        /// </summary>
        public cDocument(string Fullname, string Displayname, string Sourcedir, string Remark, string Folder, DateTime ModifyDate)
        {
            _ctype = CryptType.none;
            _update = false;
            this.Fullname = Fullname;
            DisplayName = Displayname;
            SourceDir = Sourcedir;
            // Goes through the property setter, so the single-space rule for Remark applies here
            // as well.
            this.Remark = Remark;
            this.Folder = Folder;
            LastModificationDate = ModifyDate;
        }
        private string _Fullname;
        private string _DisplayName;
        private string _SourceDir;
        private string _Folder;
        private System.DateTime _LastModificationDate;


    }
}
