/*
 * Resolves the Windows account of the current or a given session into a Win32UserAccount. Win32Api
 * first supplies the session's username and domain. Those are then looked up both in WMI and in
 * the registry's logon session data. The WMI result wins when it passes IsValid, and the registry
 * result is the fallback. Every stage catches and logs its own exceptions and returns null, so
 * callers see null rather than an exception.
 */
using System;

using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

using log4net;

namespace DraraRel.WindowsAgent.Common.Windows
{
  public class UserAccountProvider : IUserAccountProvider
  {
    readonly ILog _logger;
    readonly IWin32Api _win32Api;
    readonly IManagementObjectProvider _managementObjectProvider;
    readonly IWindowsRegistry _windowsRegistry;

    public UserAccountProvider(
        ILog logger,
        IWin32Api win32Api,
        IManagementObjectProvider managementObjectProvider,
        IWindowsRegistry windowsRegistry
    )
    {
      _logger = logger;
      _win32Api = win32Api;
      _managementObjectProvider = managementObjectProvider;
      _windowsRegistry = windowsRegistry;
    }
    /// <summary>
    /// Uses the session Win32Api picks as most recently used among active or connected ones.
    /// </summary>
    public Win32UserAccount GetUserInfo()
    {
      _logger.Debug("Getting current user account info");

      try
      {
        var userAccount = _win32Api.GetUserAccount();
        // The null-conditional plus "== true" sends both a null account and an empty username to
        // the not-found path.
        if (userAccount?.Username.IsNotEmpty() == true)
        {
          _logger.Debug("Found current user account info => Username " + userAccount.Username + " and Domain " + userAccount.Domain);
          return GetUserInfo(userAccount);
        }

        _logger.Debug("Not found current user account info");
      }
      catch (Exception e)
      {
        _logger.Error("Failed to get current user account info", e);
      }
      return null;
    }

    /// <summary>
    /// Same flow as the parameterless overload, but for a caller-chosen session id.
    /// </summary>
    public Win32UserAccount GetUserInfo(int sessionId)
    {
      _logger.Debug($"Getting user account info by session {sessionId}");

      try
      {
        var userAccount = _win32Api.GetUserAccount(sessionId);
        if (userAccount?.Username.IsNotEmpty() == true)
        {
          _logger.Debug($"Found user account info by session {sessionId} => Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}");
          return GetUserInfo(userAccount);
        }
        _logger.Debug($"Not found user account info by session {sessionId}");
      }
      catch (Exception e)
      {
        _logger.Error($"Failed to get user account info by session {sessionId}", e);
      }
      return null;

    }

    /// <summary>
    /// Both sources are queried before either is checked, so the registry is read even when WMI
    /// already succeeded. IsValid is called with its default, so each source must have a SID, a
    /// Caption, and a FullName or Name.
    /// </summary>
    private Win32UserAccount GetUserInfo(UserAccount userAccount)
    {
      var wmi = GetUserInfoFromWmi(userAccount);
      var registry = GetUserInfoFromRegistry(userAccount);
      if (wmi != null && wmi.IsValid())
      {
        _logger.Debug("Using account info from WMI");
        return wmi;
      }
      if (registry != null && registry.IsValid())
      {
        _logger.Debug("Using account info from Registry");
        return registry;
      }

      _logger.Debug("Valid user account info not found in either Registry or WMI");
      return null;
    }

    private Win32UserAccount GetUserInfoFromWmi(UserAccount userAccount)
    {
      _logger.Debug("Getting user account info from WMI by account using Username " + userAccount.Username + " and Domain " + userAccount.Domain);
      try
      {
        // The domain filter is added only when a domain is known. For example, user "user1" in
        // domain "DOMAIN1" gives "SELECT * FROM Win32_UserAccount WHERE Domain='DOMAIN1' AND
        // Name='user1'". With no domain, the query matches the name in any domain.
        string query = userAccount.Domain.IsNotEmpty()
            ? "SELECT * FROM Win32_UserAccount WHERE Domain='" + EscapeWql(userAccount.Domain) + "' AND Name='" + EscapeWql(userAccount.Username) + "'"
            : "SELECT * FROM Win32_UserAccount WHERE Name='" + EscapeWql(userAccount.Username) + "'";
        _logger.Debug("==> Using WMI query: " + query);

        // The first returned object with a non-empty SID is taken. Objects without a SID are
        // skipped.
        foreach (var mo in _managementObjectProvider.FindManagementObjects(query))
        {
          var userInfo = new Win32UserAccount(mo);
          if (userInfo.SID.IsNotEmpty())
          {
            _logger.Debug("Found user account info from WMI by account" + userInfo);
            return userInfo;
          }
        }
        _logger.Debug("Failed to find user account info from WMI by account using Username " + userAccount.Username + " and Domain " + userAccount.Domain);
      }
      catch (Exception e)
      {
        _logger.Error("Failed to get user account info from WMI by account using Username " + userAccount.Username + " and Domain " + userAccount.Domain, e);
      }
      return null;
    }

    private static string EscapeWql(string value)
    {
      // Backslashes are doubled before quotes are prefixed, so the backslash added for a quote is
      // not doubled again. For example, O'Neil becomes O\'Neil and a\b becomes a\\b. A null value
      // stays null.
      return value?.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    private Win32UserAccount GetUserInfoFromRegistry(UserAccount userAccount)
    {
      _logger.Debug($"Getting user account info from registry by account using Session {userAccount.SessionId} and Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}");
      try
      {

        // When the session has no registry data, the registry returns an empty account with no
        // SID, which lands on the not-found path below.
        var userInfo = _windowsRegistry.GetUserInfo(userAccount);
        if (userInfo?.SID.IsNotEmpty() == true)
        {
          _logger.Debug("Found user account info from registry: " + userInfo);
          return userInfo;
        }
        _logger.Debug($"Failed to find user account info from registry by account => Session {userAccount.SessionId} and Username {userAccount.Username} and Domain {userAccount.Domain ?? ""}");

      }
      catch (Exception e)
      {
        _logger.Error("Failed to get user account info from registry", e);
      }
      return null;
    }
  }
}
