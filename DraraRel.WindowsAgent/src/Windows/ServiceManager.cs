/*
 * Numeric codes for service exit errors, event log IDs and service control messages. The error and
 * command values equal the Win32 constants their names spell.
 */
using log4net;

namespace DraraRel.WindowsAgent.Windows
{
    public enum ExitErrorCode
    {
        ERROR_UNEXP_NET_ERR = 59,
        ERROR_BADKEY = 1010
    }

    public enum EventId
    {
        EnterStandBy = 506,
        ExitStandBy = 507,
        Error = 1000
    }

    public enum ServiceCommand
    {
        Stop = 0x00000001,
        Preshutdown = 0x0000000F,
        /// <summary>
        /// This is a flag for accepted controls rather than a control code, unlike the two entries
        /// above.
        /// </summary>
        AcceptPreshutdown = 0x00000100
    }
}
