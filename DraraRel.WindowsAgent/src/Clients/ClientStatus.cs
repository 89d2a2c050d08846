/*
 * Fixed string codes for client status values, each describing an uninstall stage or how an
 * uninstall was started.
 */
namespace DraraRel.WindowsAgent.Clients
{
    public class ClientStatus
    {
        public const string Uninstalled = "uninstalled";
        public const string UninstallQueued = "uninstall_queued";
        public const string Uninstalling = "uninstalling";
        public const string UninstalledViaDashboard = "uninstalled_via_dashboard";
        public const string UninstalledFromClient = "uninstalled_from_client";
    }
}
