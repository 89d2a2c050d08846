using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    /// <summary>
    /// File manager simple contract.
    /// </summary>
    public interface IFileManager
    {
        /// <summary>
        /// Downloads a file from a given <paramref name="fileUrl">URL</paramref>.
        /// </summary>
        /// <param name="fileUrl">File source URL.</param>
        /// <param name="filePath">File path</param>
        Task DownloadAsync(string fileUrl, string filePath);

        /// <summary>
        /// Gets a file checksum.
        /// </summary>
        Task<string> ChecksumAsync(string filePath);

        /// <summary>
        /// Indicates if a path exists.
        /// </summary>
        Task<bool> ExistsAsync(string path);

        /// <summary>
        /// Reads all the content of a given file as an array of bytes.
        /// </summary>
        Task<byte[]> ReadAllBytesAsync(string filePath);

        /// <summary>
        /// Deletes a directory asynchronously.
        /// </summary>
        /// <param name="path">Directory path.</param>
        Task DeleteDirectoryAsync(string path);

        /// <summary>
        /// Deletes a file physically asynchronously.
        /// </summary>
        /// <param name="path">File path to delete.</param>
        Task DeleteFileAsync(string path);

        /// <summary>
        /// Copy a file asynchronously.
        /// </summary>
        /// <param name="sourceFilePath">Source file path.</param>
        /// <param name="targetFilePath">Target file path.</param>
        Task CopyAsync(string sourceFilePath, string targetFilePath);

        /// <summary>
        /// Reads all content file path.
        /// </summary>
        Task<string> ReadAllTextAsync(string filePath);

        /// <summary>
        /// Writes to a file all content.
        /// </summary>
        Task WriteAllTextAsync(string filePath, string content);

        /// <summary>
        /// Creates a directory under a given path.
        /// </summary>
        Task<DirectoryInfo> CreateDirectoryAsync(string path);

        /// <summary>
        /// Gets all files from a directory.
        /// </summary>
        Task<IEnumerable<string>> DirectoryFilesAsync(string path);

        /// <summary>
        /// Opens a directory asynchronously.
        /// </summary>
        Task OpenDirectoryAsync(string path);

        /// <summary>
        /// Gets a file size physically. 
        /// </summary>
        long FileSize(string filePath);
    }
}
