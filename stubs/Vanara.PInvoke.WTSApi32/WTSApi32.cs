// Stand-in for Vanara.PInvoke.WTSApi32 (P/Invoke to Windows' Terminal Services API, wtsapi32.dll),
// which is not served here. The sessions are this machine's logins:
// - normally each line of `who` is a session: its id is the terminal's number (tty1 -> 1,
//   pts/0 -> 1, a taken id moves to the next free one), its state WTSActive, its last input time
//   the login time;
// - the environment variable WTS_SESSIONS, when set, replaces that list (CI has nobody logged
//   in): comma-separated "id:user[:state]", e.g. "1:alice,2:bob:Disconnected" (state names of
//   WTS_CONNECTSTATE_CLASS with or without "WTS", default Active). Their last input times fall in
//   list order, so the first listed is the most recent. An empty value means no session.
// The domain of every session is the machine name (at most 15 characters, as NetBIOS).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Vanara.PInvoke
{
    public static class WTSApi32
    {
        static readonly DateTime _started = DateTime.Now;

        public struct HWTSSERVER
        {
            readonly IntPtr _handle;

            public static HWTSSERVER WTS_CURRENT_SERVER_HANDLE => default;
        }

        /// <summary>Memory the API hands back; freed on Dispose.</summary>
        public class SafeWTSMemoryHandle : SafeHandle
        {
            internal SafeWTSMemoryHandle(object structure) : base(IntPtr.Zero, true)
            {
                Size = (uint)Marshal.SizeOf(structure);
                SetHandle(Marshal.AllocHGlobal((int)Size));
                Marshal.StructureToPtr(structure, handle, false);
            }

            internal uint Size { get; }

            public override bool IsInvalid => handle == IntPtr.Zero;

            public T ToStructure<T>(uint allocatedBytes)
            {
                if (allocatedBytes < Marshal.SizeOf(typeof(T)) || allocatedBytes > Size)
                {
                    throw new ArgumentOutOfRangeException(nameof(allocatedBytes));
                }
                return (T)Marshal.PtrToStructure(handle, typeof(T));
            }

            protected override bool ReleaseHandle()
            {
                Marshal.FreeHGlobal(handle);
                return true;
            }
        }

        public enum WTS_INFO_CLASS
        {
            WTSSessionInfo = 24,
        }

        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        public struct WTS_SESSION_INFO_1
        {
            public WTS_CONNECTSTATE_CLASS State;
            public uint SessionId;
            public string pSessionName;
            public string pUserName;
            public string pDomainName;
        }

        /// <summary>Times are FILETIMEs (100 ns since 1601, UTC), as in the Windows structure.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTSINFO
        {
            public WTS_CONNECTSTATE_CLASS State;
            public uint SessionId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string Domain;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string UserName;
            public long LastInputTime;
            public long LogonTime;
        }

        public static bool WTSEnumerateSessionsEx(HWTSSERVER hServer, out WTS_SESSION_INFO_1[] ppSessionInfo)
        {
            ppSessionInfo = Sessions().Select(s => new WTS_SESSION_INFO_1
            {
                State = s.State,
                SessionId = s.SessionId,
                pSessionName = s.WinStationName,
                pUserName = s.UserName,
                pDomainName = s.Domain,
            }).ToArray();
            return true;
        }

        /// <summary>
        /// Hands back the session's WTSINFO in allocated memory; false for an unknown session.
        /// </summary>
        public static bool WTSQuerySessionInformation(HWTSSERVER hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, out SafeWTSMemoryHandle ppBuffer, out uint pBytesReturned)
        {
            var found = Sessions().Where(s => s.SessionId == SessionId).ToList();
            if (WTSInfoClass != WTS_INFO_CLASS.WTSSessionInfo || found.Count == 0)
            {
                ppBuffer = null;
                pBytesReturned = 0;
                return false;
            }
            ppBuffer = new SafeWTSMemoryHandle(found[0]);
            pBytesReturned = ppBuffer.Size;
            return true;
        }

        static List<WTSINFO> Sessions()
        {
            var domain = Environment.MachineName.Length > 15 ? Environment.MachineName.Substring(0, 15) : Environment.MachineName;
            var sessions = new List<WTSINFO>();
            var configured = Environment.GetEnvironmentVariable("WTS_SESSIONS");
            if (configured != null)
            {
                foreach (var fields in configured.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim().Split(':')))
                {
                    var state = fields.Length > 2 ? (fields[2].StartsWith("WTS") ? fields[2] : "WTS" + fields[2]) : "WTSActive";
                    var time = _started.AddSeconds(-sessions.Count).ToFileTimeUtc();
                    sessions.Add(new WTSINFO
                    {
                        State = (WTS_CONNECTSTATE_CLASS)Enum.Parse(typeof(WTS_CONNECTSTATE_CLASS), state, true),
                        SessionId = uint.Parse(fields[0], CultureInfo.InvariantCulture),
                        WinStationName = "Console",
                        Domain = domain,
                        UserName = fields[1],
                        LastInputTime = time,
                        LogonTime = time,
                    });
                }
                return sessions;
            }

            foreach (Match login in Regex.Matches(Who(), @"^(\S+)\s+(\S+)\s+(\d{4}-\d\d-\d\d \d\d:\d\d|[A-Z][a-z]{2} +\d+ \d\d:\d\d)", RegexOptions.Multiline))
            {
                var line = login.Groups[2].Value;
                var number = Regex.Match(line, @"\d+$");
                uint id = number.Success ? uint.Parse(number.Value) + (line.StartsWith("pts/") ? 1u : 0u) : 1;
                while (id == 0 || sessions.Any(s => s.SessionId == id))
                {
                    id++;
                }
                var text = Regex.Replace(login.Groups[3].Value, " +", " ");
                if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-dd HH:mm", "MMM d HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var loggedIn))
                {
                    loggedIn = _started;
                }
                if (loggedIn > DateTime.Now.AddDays(1))
                {
                    loggedIn = loggedIn.AddYears(-1); // "MMM d" has no year: that day was last year
                }
                sessions.Add(new WTSINFO
                {
                    State = WTS_CONNECTSTATE_CLASS.WTSActive,
                    SessionId = id,
                    WinStationName = line,
                    Domain = domain,
                    UserName = login.Groups[1].Value,
                    LastInputTime = loggedIn.ToFileTimeUtc(),
                    LogonTime = loggedIn.ToFileTimeUtc(),
                });
            }
            return sessions;
        }

        static string Who()
        {
            try
            {
                var start = new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["LC_ALL"] = "C";
                using (var who = Process.Start(start))
                {
                    var output = who.StandardOutput.ReadToEnd();
                    who.WaitForExit();
                    return output;
                }
            }
            catch (Exception)
            {
                return ""; // no `who` on this machine: nobody is logged in
            }
        }
    }
}
