namespace Core.Models
{
    public class sFile
    {
        /// <summary>
        ///     This property contains a file name with the extension
        /// </summary>
        public string Name => OriginalName + (IsDirectory ? "/" : string.Empty);

        /// <summary>
        /// Raw name without the directory slash; set this, since Name is read-only.
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        ///     This property contains an icon name
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        ///     This property contains an icon color as a Html format (F56 or FF5599)
        /// </summary>
        public string IconColor { get; set; }

        /// <summary>
        ///     This property indicates id the given object is a directory
        /// </summary>
        public bool IsDirectory { get; set; }

        public int Index { get; set; }

        /// <summary>
        ///     This property contains the File full path.
        /// </summary>
        public string FullName { get; set; }

        public byte[] Content { get; set; }
    }
}
