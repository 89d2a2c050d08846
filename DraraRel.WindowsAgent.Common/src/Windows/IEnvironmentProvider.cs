using System;

namespace DraraRel.WindowsAgent.Common.Windows;

/// <summary>
/// <see cref="Environment"/> abstraction simple contract.
/// </summary>
public interface IEnvironmentProvider
{
    /// <summary>
    /// This abstracts Environment, so tests can supply machine, OS and directory values without
    /// touching the real system.
    /// </summary>
    OperatingSystem OSVersion { get; }
    string MachineName { get; }
    bool IsARM64CPU { get; }
    string SystemDirectory { get; }
    string NewLine { get; }

    /// <summary>
    /// Exit environment.
    /// </summary>
    /// <param name="exitCode"></param>
    /// <seealso cref="Environment"></seealso>
    void Exit(int exitCode);

    /// <summary>
    /// Gets user downloads directory
    /// </summary>
    string DownloadsDirectory { get; }

    /// <summary>
    /// Gets OS temporary directory
    /// </summary>
    string TemporaryDirectory { get; }
}
