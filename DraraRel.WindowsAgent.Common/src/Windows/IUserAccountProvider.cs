/*
 * Gets nullable Windows user account info, either by default or for a given session id.
 */
namespace DraraRel.WindowsAgent.Common.Windows;

public interface IUserAccountProvider
{
    Win32UserAccount? GetUserInfo();
    Win32UserAccount? GetUserInfo(int sessionId);
}
