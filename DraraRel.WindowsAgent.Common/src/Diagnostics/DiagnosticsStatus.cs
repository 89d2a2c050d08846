namespace DraraRel.WindowsAgent.Common.Diagnostics;

/// <summary>
/// Represents a possible final results.
/// </summary>
public enum DiagnosticsStatus : int
{
    /// <summary>
    /// There is no zero member, so a default value of this enum matches none of the named results.
    /// </summary>
    Success = 1,
    Cancel = 2,
    Error = 3
}
