/*
 * Defines the kinds of DNS client, the handler type for a failed-ping notification, and the
 * contract of a pinger that groups client wrappers by kind, checks server reachability and
 * resolves host names. The agent, local host manager and fail-open manager are attached to the
 * pinger through settable properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;

namespace DraraRel.WindowsAgent.Dns
{
    public enum DnsClientType
    {
        /// <summary>
        /// Zero value, so an unassigned DnsClientType field or a default(DnsClientType) reads as
        /// None.
        /// </summary>
        None = 0,
        DnsOverTls,
        Udp,
        Tcp,
        Local,
        LocalIpv6
    }

    public delegate void PingDnsServersFailedEventHandler(object sender, EventArgs e);

    public interface IDnsServersPinger : Windows.IThreadCancelable, IDisposable
    {
        event PingDnsServersFailedEventHandler PingDnsServersFailed;
        IWindowsAgent WindowsAgent { get; set; }
        ILocalHostManager LocalHostManager { get; set; }
        IFailOpenManager FailOpenManager { get; set; }
        ConcurrentDictionary<DnsClientType, List<DnsClientWrapper>> Clients { get; }
        void InitializeClients(string ipVersion);
        bool PingDnsServersReachability(bool checkCancellation);
        void Start();
        void Stop();
        Task<IPHostEntry> ResolveHost(string host);
        void ResetFailCounts();
    }
}
