using System.IO.Compression;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    /// <summary>
    /// Defines a zip provider.
    /// </summary>
    public interface IZipProvider
    {
        /// <summary>
        /// Compress a given folder as a zip file.
        /// </summary>
        /// <param name="sourceFolder">Source folder to comppress.</param>
        /// <param name="targetFile">Target file as zip.</param>
        /// <seealso cref="ZipFile.CreateFromDirectory(string, string)" />
        /// <seealso cref="ZipFile.CreateFromDirectory(string, string, CompressionLevel, bool)"/>
        Task Compress(string sourceFolder, string targetFile);
    }
}
