/*
 * Declares the per-host coordinator that links the agent and DNS proxy and keeps host info,
 * default-route backups, per-protocol local-domain managers, local DNS clients and local addresses
 * in concurrent dictionaries. Besides the Start/Stop lifecycle it exposes host and user info
 * updates, fail-count resets, restoring of original settings and in-memory backup setup and reset.
 * It is both thread-cancelable and disposable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Clients
{
    public interface ILocalHostManager : IThreadCancelable, IDisposable
    {
        /// <summary>
        /// Both links are settable through the interface, so they can be assigned after the object
        /// exists.
        /// </summary>
        IWindowsAgent WindowsAgent { get; set; }
        IDnsProxy DnsProxy { get; set; }
        string ClientId { get; set; }
        ConcurrentDictionary<EDns0LocalOptionType, object> HostInfo { get; }

        /// <summary>
        /// Int-keyed, with each entry holding a collection of default-route interface records kept
        /// in memory.
        /// </summary>
        ConcurrentDictionary<int, IEnumerable<DefaultRouteInterfaceInfo>> BackupData { get; }
        
        ConcurrentDictionary<InterfaceProtocolType, ILocalDomainsManager> LocalDomainsManagers { get; }
        
        DashboardLocalDomains LocalDomains { get; }
        
        ConcurrentDictionary<InterfaceProtocolType, IDnsClientBase> LocalClients { get; }
        
        /// <summary>
        /// Maps an address string to an int value.
        /// </summary>
        ConcurrentDictionary<string, int> LocalIpAddresses { get;  }
        
        bool IsDnsServerReachable { get; }

        /*
         *  retrieves host info from server
         *  update host configuration
         *  periodically retrieve local domains from server and synchronize them
         */
        void Start();

        /*
         * Call this method to unregister this host from server
         */
        void Stop();

        /// <summary>
        /// force and checkIpVersionChange are two independent flags chosen by the caller.
        /// </summary>
        void UpdateHostInfo(bool force, bool checkIpVersionChange);

        /// <summary>
        /// The session id is nullable here, while IDnsProxy.UpdateUserInfo requires a value.
        /// </summary>
        void UpdateUserInfo(int? sessionId);

        void LogLocalDomains();

        void InitializeHostInfo();

        /// <summary>
        /// Builds a route record from supplied local domains and DNS servers for the given
        /// protocol.
        /// </summary>
        DefaultRouteInterfaceInfo BuildFakeInterfaceInfo(InterfaceProtocolType protocol,
            IEnumerable<string> localDomains, IEnumerable<string> dnsServers);

        void ResetFailCounts();
        
        // try to remove drararel settings and restore the previous ones
        void RestoreOriginalSettings();

        /// <summary>
        /// Paired with ResetInMemoryBackups; both take no arguments and return nothing.
        /// </summary>
        void InitializeInMemoryBackups(); 

        void ResetInMemoryBackups();
    }
}
