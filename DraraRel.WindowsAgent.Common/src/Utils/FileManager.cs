/*
 * Wraps file, directory and download operations behind IFileManager so callers can await them.
 * Each synchronous System.IO call runs on the thread pool through Task.Run, which keeps the
 * caller's thread free. DownloadAsync is the one call that is natively asynchronous, through
 * WebClient. FileSize is the only synchronous member.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
  public class FileManager : IFileManager
  {
    public async Task DownloadAsync(string fileUrl, string filePath)
    {
      using (WebClient webClient = new WebClient())
      {
        webClient.Encoding = Encoding.UTF8;
        await webClient.DownloadFileTaskAsync(fileUrl, filePath);
      }
    }

    /// <summary>
    /// Produces the SHA-256 of the file as 64 lowercase hex characters. For example, a hash byte
    /// 0xAB is formatted as "AB" by X2 and lowered to "ab". The value is assigned inside the lambda
    /// and is read only after the await, so the awaited task finishes before it is returned. A
    /// missing file throws from File.OpenRead through the awaited task.
    /// </summary>
    public async Task<string> ChecksumAsync(string filePath)
    {
      string checksum = string.Empty;
      await Task.Run(() =>
      {
        using (var stream = File.OpenRead(filePath))
        {
          using (BufferedStream bufferedStream = new BufferedStream(stream))
          {
            using (var crypt = new SHA256Managed())
            {
              var hash = crypt.ComputeHash(bufferedStream);
              StringBuilder formatted = new StringBuilder();
              foreach (byte databyte in hash)
              {
                formatted.AppendFormat("{0:X2}", databyte);
              }
              checksum = formatted.ToString().ToLowerInvariant();
            }
          }
        }
      });
      return checksum;
    }

    public async Task<bool> ExistsAsync(string path)
    {
      // Returns true when the path names either a file or a directory, so callers can't tell which
      // kind exists.
      return await Task.Run(() => File.Exists(path) || Directory.Exists(path));
    }

    public async Task<byte[]> ReadAllBytesAsync(string filePath)
    {
      return await Task.Run(() => File.ReadAllBytes(filePath));
    }

    public async Task DeleteDirectoryAsync(string path)
    {
      // Directory.Delete without the recursive flag removes only an empty directory and throws if
      // entries remain.
      await Task.Run(() => Directory.Delete(path));
    }

    public async Task DeleteFileAsync(string path)
    {
      await Task.Run(() => File.Delete(path));
    }

    public async Task CopyAsync(string sourceFilePath, string targetFilePath)
    {
      // The true argument overwrites an existing target instead of throwing.
      await Task.Run(() => File.Copy(sourceFilePath, targetFilePath, true));
    }

    public async Task<string> ReadAllTextAsync(string filePath)
    {
      return await Task.Run(() => File.ReadAllText(filePath));
    }

    public async Task WriteAllTextAsync(string filePath, string content)
    {
      await Task.Run(() => File.WriteAllText(filePath, content));
    }

    public async Task<DirectoryInfo> CreateDirectoryAsync(string path)
    {
      return await Task.Run(() => Directory.CreateDirectory(path));
    }

    public async Task<IEnumerable<string>> DirectoryFilesAsync(string path)
    {
      // Lists files and subdirectories of this directory only, without recursing. The listing is
      // read lazily as the caller iterates, not all inside the Task.Run.
      return await Task.Run(() => Directory.EnumerateFileSystemEntries(path));
    }

    public async Task OpenDirectoryAsync(string path)
    {
      // Process.Start hands the path to the shell. The returned Process, which may be null, is
      // disposed at once, so nothing waits on or tracks the opened window.
      using (await Task.Run(() => Process.Start(path)))
      {
      }
    }

    public long FileSize(string filePath)
    {
      // FileInfo.Length throws FileNotFoundException when the file is absent.
      FileInfo fileInfo = new FileInfo(filePath);
      return fileInfo.Length;
    }
  }
}
