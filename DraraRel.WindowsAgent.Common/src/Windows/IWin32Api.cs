namespace DraraRel.WindowsAgent.Common.Windows;

/// <summary>
/// Win32 api simple contract.
/// </summary>
public interface IWin32Api
{
    /// <summary>
    /// Gets a Win32 account active in the current OS session.
    /// </summary> 
    UserAccount GetUserAccount();
    /// <summary>
    /// This overload looks up the account for a given session id instead of the active session.
    /// </summary>
    UserAccount GetUserAccount(int sessionId);
}
