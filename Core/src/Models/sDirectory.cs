namespace Core.Models
{
    public class sDirectory
    {
        /// <summary>
        ///     This property contains a Directory name.
        /// </summary>
        public string NameDirectory { get; set; }

        /// <summary>
        ///     This property contains a File Name.
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Nothing derives FullName from NameDirectory and File; callers set all three separately.
        /// </summary>
        public string FullName { get; set; }
    }
}
