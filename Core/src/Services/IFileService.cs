/*
 * Declares platform file operations: building a local path in a special folder (Documents by
 * default), writing bytes, resolving a PDF path and opening a file.
 */
using System;
using System.Threading.Tasks;

namespace Core.Services
{
    public interface IFileService
    {
        string GetLocalFilePath(string fileName, Environment.SpecialFolder type = Environment.SpecialFolder.MyDocuments);
        string WriteFile(string fileName, byte[] array);
        string GetPdfPath(string filePath);
        Task OpenFile(string filePath, byte[] array);
    }
}
