/*
 * Zips the contents of a folder into a new archive on a pool thread, without adding the folder
 * itself as a root entry.
 */
using System;
using System.IO.Compression;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ZipProvider : IZipProvider
    {
        public async Task Compress(string sourceFolder, string targetFile)
        {
            await Task.Run(() => ZipFile.CreateFromDirectory(sourceFolder, targetFile, CompressionLevel.Optimal, false));
        }
    }
}
