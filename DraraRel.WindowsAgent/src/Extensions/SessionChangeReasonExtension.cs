/*
 * Gives short display names to Windows service session-change reasons.
 */
using System.ServiceProcess;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class SessionChangeReasonExtension
    {
        public static string ToName(this SessionChangeReason @this)
        {
            // Only logon, unlock and logoff are renamed; others keep their enum name, e.g.
            // SessionLock gives "SessionLock".
            switch (@this)
            {
                case SessionChangeReason.SessionLogon:
                    return "Logon";
                case SessionChangeReason.SessionUnlock:
                    return "Unlock";
                case SessionChangeReason.SessionLogoff:
                    return "Logoff";
                default:
                    return @this.ToString();
            }
        }
    }
}
