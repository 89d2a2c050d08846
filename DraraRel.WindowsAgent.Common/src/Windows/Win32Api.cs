/*
 * Reads Remote Desktop Services session data on the local server through the Vanara P/Invoke
 * wrappers and returns a session id, username and domain. The parameterless overload scans
 * sessions to find the most recently used one. The other overload queries one known session.
 * Either one returns null when the native query fails.
 */
using System.Collections.Generic;
using System.Linq;

using DraraRel.WindowsAgent.Common.Extensions;

using Vanara.PInvoke;

namespace DraraRel.WindowsAgent.Common.Windows
{
  public class Win32Api : IWin32Api
  {
    public UserAccount GetUserAccount()
    {
      var serverHandle = WTSApi32.HWTSSERVER.WTS_CURRENT_SERVER_HANDLE;
      var wtsInfoClass = WTSApi32.WTS_INFO_CLASS.WTSSessionInfo;
      // Enumerates every session on the local server. A false result skips straight to the null
      // return.
      if (WTSApi32.WTSEnumerateSessionsEx(serverHandle, out WTSApi32.WTS_SESSION_INFO_1[] sessions))
      {
        var sessionInfos = new List<WTSApi32.WTSINFO>();
        // Only active or connected sessions are considered. Disconnected and idle ones are
        // ignored.
        foreach (var session in sessions.Where(o =>
            o.State == WTSApi32.WTS_CONNECTSTATE_CLASS.WTSActive ||
            o.State == WTSApi32.WTS_CONNECTSTATE_CLASS.WTSConnected))
        {
          if (WTSApi32.WTSQuerySessionInformation(serverHandle, session.SessionId, wtsInfoClass, out var ptr, out var bytes))
          {
            // Disposing the handle frees the buffer the native call allocated, after ToStructure
            // has copied it into a managed struct.
            using (ptr)
            {
              var info = ptr.ToStructure<WTSApi32.WTSINFO>(bytes);
              // Stamps the enumerated session id onto the copied struct, so the chosen entry below
              // carries that id.
              info.SessionId = session.SessionId;
              sessionInfos.Add(info);
            }
          }
        }

        if (sessionInfos.IsNotEmpty())
        {
          // The session with the latest LastInputTime wins. OrderByDescending is stable, so on a
          // tie the session enumerated first is kept.
          var mostRecent = sessionInfos.OrderByDescending(o => o.LastInputTime).First();
          return new UserAccount
          {
            SessionId = (int)mostRecent.SessionId,
            Username = mostRecent.UserName,
            Domain = mostRecent.Domain
          };
        }
      }
      return null;
    }

    public UserAccount GetUserAccount(int sessionId)
    {
      var serverHandle = WTSApi32.HWTSSERVER.WTS_CURRENT_SERVER_HANDLE;
      var wtsInfoClass = WTSApi32.WTS_INFO_CLASS.WTSSessionInfo;
      // The session id is cast to uint for the native call. The username may come back empty for a
      // session with no signed-in user, which UserAccountProvider treats as not found.
      if (WTSApi32.WTSQuerySessionInformation(serverHandle, (uint)sessionId, wtsInfoClass, out var ptr, out var bytes))
      {
        using (ptr)
        {
          var info = ptr.ToStructure<WTSApi32.WTSINFO>(bytes);
          return new UserAccount
          {
            SessionId = sessionId,
            Username = info.UserName,
            Domain = info.Domain
          };
        }
      }
      return null;
    }
  }
  /// <summary>
  /// Plain carrier of a session id with that session's username and domain, passed from Win32Api to
  /// UserAccountProvider and the registry lookup.
  /// </summary>
  public class UserAccount
  {
    public int SessionId { get; set; }

    public string Username { get; set; }

    public string Domain { get; set; }
  }
}
