/*
 * Event data carrying the local domains configuration's Updated_At value as a string.
 */
using System;

namespace DraraRel.WindowsAgent.Dns.LocalDomains
{
    public class LocalDomainsConfigEventArgs : EventArgs
    {
        public string Updated_At { get; }
        public LocalDomainsConfigEventArgs(string updated_at)
        {
            Updated_At = updated_at;
        }
    }
}
