/*
 * Pairs a DNS client with the server it targets and a reachability flag.
 */
using ARSoft.Tools.Net.Dns;

namespace DraraRel.WindowsAgent.Common.Dns
{
    public class DnsClientWrapper
    {
        /// <summary>
        /// Volatile, so a flag written on one thread is seen by readers on other threads without
        /// locking.
        /// </summary>
        private volatile bool _isReachable;

        public DnsClientWrapper(IDnsClientBase client, string server)
        {
            Client = client;
            Server = server;
        }

        public IDnsClientBase Client { get; set; }

        public string Server { get; set; }

        public bool Reachable { get => _isReachable; set => _isReachable = value; }
    }
}
