/*
 * Declares the local DNS proxy contract: IPv4 and IPv6 listening servers, pinger client lists
 * grouped by client type, and a link to the local host manager. It starts with optional client
 * validation, stops with or without a registry address status, and forwards host, user and
 * fail-count updates. The delegate declared here is the event type raised by the reachability
 * checker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Dns
{
    public delegate void DnsServersReachabilityFailedEventHandler(object sender, EventArgs e);
    
    public interface IDnsProxy : IDisposable
    {
        IWindowsAgent WindowsAgent { get; set; }
        /// <summary>
        /// Write-only, so callers can record the last API sync time but not read it back.
        /// </summary>
        DateTime LastApiSync { set; }
        ListeningDnsServer ListeningDnsServerIpv4 { get; }
        ListeningDnsServer ListeningDnsServerIpv6 { get; }
        bool Ipv6Enabled { get; }
        bool Stopped { get; }
        /// <summary>
        /// Write-only switch for pausing the network-change handler.
        /// </summary>
        bool PauseNetworkChangeEventHandler { set; }
        string UpstreamIpVersion { get; }
        ILocalHostManager LocalHostManager { get; }
        
        
        ConcurrentDictionary<DnsClientType,List<DnsClientWrapper>> DnsServerPingerClients { get; }
        /// <summary>
        /// validateClient defaults to false, so a bare Start() passes false.
        /// </summary>
        void Start(bool validateClient = false);
        void Stop(bool isRestore);
        /// <summary>
        /// Overload adding a registry address status string to the restore flag.
        /// </summary>
        void Stop(string registryAddressStatus, bool isRestore);
        void SetUserRemoteId(int? userId);

        /// <summary>
        /// This method must be called when the service starts
        /// so we can start monitoring DNS related changes such as an interface going up or down
        /// </summary>
        void PingDnsServersForced();
        void InitializeHostInfo();
        /// <summary>
        /// Takes a non-nullable session id, unlike ILocalHostManager.UpdateUserInfo.
        /// </summary>
        void UpdateUserInfo(int sessionId);
        void ResetAllFailCounts();
        void ResetFailCounts();
        void PerformPingDnsServers();
        void DetectIpVersionChange();
    }
}
