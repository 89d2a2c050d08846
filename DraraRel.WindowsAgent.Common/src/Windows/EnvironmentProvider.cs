using System;
using System.IO;
using System.Net;

using DraraRel.WindowsAgent.Common.Extensions;

using Environment = System.Environment;

namespace DraraRel.WindowsAgent.Common.Windows
{
  public class EnvironmentProvider : IEnvironmentProvider
  {
    public OperatingSystem OSVersion => Environment.OSVersion;

    public string MachineName
    {
      get
      {
        // Prefers the DNS host name and falls back to the NetBIOS machine name only when the host
        // name is empty.
        var hostName = System.Net.Dns.GetHostName();
        return hostName.IsNotEmpty() ? hostName : Environment.MachineName;
      }
    }

    public bool IsARM64CPU => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.Equals(System.Runtime.InteropServices.Architecture.Arm64);

    public string SystemDirectory => Environment.SystemDirectory;

    public string NewLine => Environment.NewLine;

    public void Exit(int exitCode)
    {
      Environment.Exit(exitCode);
    }

    /// <summary>
    /// Built from the profile of the account running the process, so under a service account this
    /// is not the signed-in user's folder.
    /// </summary>
    public string DownloadsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// Reads the user-level Temp variable; where it is not set at that level (hosts without
    /// user-level variables) the process temp path is used.
    /// </summary>
    public string TemporaryDirectory => Environment.GetEnvironmentVariable("Temp", EnvironmentVariableTarget.User) ?? Path.GetTempPath();
  }
}
