/*
 * Collects cDocument entries keyed by Fullname and keeps TotalSize as the sum of their Filesize
 * values. AddDocument reads each size from disk, while RemoveDocument and ReplaceFile adjust the
 * total by the sizes stored on the entries. NeedsUpdates compares each existing file's last write
 * time with its entry's LastModificationDate.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Core.Utils
{
    public class cSDocBase
    {
        private DocumentStatus _status;
        private long _size;
        private List<cDocument> _lst_docs = new List<cDocument>();

        private bool _bol_showmessage;


        public DocumentStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public List<cDocument> Documents
        {
            get { return _lst_docs; }
            set { _lst_docs = value; }
        }

        public string Author { get; set; }
        public string sDocFilename { get; set; }

        public long TotalSize
        {
            get { return _size; }
        }

        public bool ShowMesaage
        {
            get { return _bol_showmessage; }
        }

        public enum DocumentStatus
        {
            NoneEncrypted = 0,
            Encrypted = 1
        }

        /// <summary>
        /// Returns false and changes nothing for a Fullname already in the list. If the file can't
        /// be read, the exception is swallowed and the entry is still added, with neither TotalSize
        /// nor its Filesize updated.
        /// </summary>
        public bool AddDocument(cDocument File)
        {
            bool bol_r = true;
            if (ContainsDocument(File.Fullname))
            {
                bol_r = false;
                return bol_r;
            }
            try
            {
                var fi = new FileInfo(File.Fullname);
                _size = _size + fi.Length;
                File.Filesize = fi.Length;
                fi = null;
            }
            catch (Exception E)
            {

            }

            _lst_docs.Add(File);
            return bol_r;
        }
        public void RemoveDocument(string Filename)
        {
            // The break right after Remove is required, because continuing a foreach over a
            // modified List throws InvalidOperationException. Only the first match is removed, and
            // an unknown name changes nothing.
            foreach (var doc in _lst_docs)
            {
                if (doc.Fullname == Filename)
                {
                    _size = _size - doc.Filesize;
                    _lst_docs.Remove(doc);
                    break;
                }
            }

        }

        /// <summary>
        /// Never returns null: an unknown name yields a new empty cDocument whose Fullname is null.
        /// </summary>
        public cDocument GetDocument(string Filename)
        {
            cDocument doc = new cDocument();
            foreach (cDocument document in _lst_docs)
            {
                if (document.Fullname == Filename)
                {
                    doc = document;
                    break;
                }
            }
            return doc;
        }
        public bool NeedsUpdates()
        {
            return FindUpdated();
        }
        /// <summary>
        /// The total uses File.Filesize as given instead of reading the file, so the caller must
        /// set it. The method returns false when no entry has the same Fullname.
        /// </summary>
        public bool ReplaceFile(cDocument File, string Folder)
        {
            var index = _lst_docs.FindIndex(d => d.Fullname == File.Fullname);
            if (index < 0)
                return false;

            File.Folder = Folder;
            _size = _size - _lst_docs[index].Filesize + File.Filesize;
            _lst_docs[index] = File;
            return true;
        }
        private bool ContainsDocument(string Fullname)
        {
            return _lst_docs.Exists(d => d.Fullname == Fullname);
        }

        private bool FindUpdated()
        {
            // Files that no longer exist are skipped rather than reported as changed.
            return _lst_docs.Exists(d => System.IO.File.Exists(d.Fullname) && System.IO.File.GetLastWriteTime(d.Fullname) > d.LastModificationDate);
        }
    }
}
