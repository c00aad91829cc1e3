namespace Core.Models
{
    /// <summary>
    /// Plain data holder; nothing checks that FileName matches FilePath.
    /// </summary>
    public class OpenFile
    {
        /// <summary>
        ///     This property contains a File full path
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        ///     This property contains a File name (without extension).
        /// </summary>
        public string FileName { get; set; }
    }
}
