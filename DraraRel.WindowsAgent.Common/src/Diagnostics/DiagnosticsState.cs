namespace DraraRel.WindowsAgent.Common.Diagnostics;

/// <summary>
/// Represents diagnostic current states
/// </summary>
public enum DiagnosticsState : int
{
    /// <summary>
    /// None is the zero default, so an unset state reads as None before any stage starts.
    /// </summary>
    None = 0,
    PrepareCollect = 1,
    CollectData = 2,
    CollectInfo = 3,
    PrepareUpload = 4,
    Upload = 5,
    Finish = 6
}
