/*
 * Declares the checker that probes upstream DNS servers through client wrappers grouped by client
 * type and signals failure through the DnsServersReachabilityFailed event. It is started and
 * stopped, cancelable and disposable, and linked to the agent and host manager through settable
 * properties. It can also resolve a host name asynchronously.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Windows;
using System;

namespace DraraRel.WindowsAgent.Dns
{
    public interface IDnsServersReachabilityChecker : IThreadCancelable, IDisposable
    {
        /// <summary>
        /// When DNS servers are determinated as not reachable - raise ServerNotReachableEvent
        /// </summary>
        event DnsServersReachabilityFailedEventHandler DnsServersReachabilityFailed;
        
        IWindowsAgent WindowsAgent { get; set; }
        ILocalHostManager LocalHostManager { get; set; }
        ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> Clients { get; }
        
        void InitializeClients();
        
        /// <summary>
        /// Returns a bool; checkCancellation is a caller-chosen flag.
        /// </summary>
        bool CheckDnsServersReachability(bool checkCancellation);
        void Start();
        void Stop();
        /// <summary>
        /// Yields an IPHostEntry, the System.Net record of a host's names and addresses.
        /// </summary>
        Task<IPHostEntry> ResolveHost(string host);
        void ResetFailCounts();
    }
}
