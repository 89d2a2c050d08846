/*
 * Contract for a disposable synchronizer that is started and stopped and keeps a last-updated
 * timestamp as a string. It raises events when local-domain configuration changes or remote
 * diagnostics are requested.
 */
using System;
using System.Timers;
using DraraRel.WindowsAgent.Dns.LocalDomains;
using DraraRel.WindowsAgent.Diagnostics;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public delegate void ConfigurationChangedEventHandler(object sender, LocalDomainsConfigEventArgs e);
    public delegate void RemoteDiagnosticsRequestedEventHandler(object sender, RemoteDiagnosticsRequestedEventArgs e);

    public interface ILocalDomainsSynchronizer : IDisposable
    {
        event ConfigurationChangedEventHandler ConfigurationChanged;
        event RemoteDiagnosticsRequestedEventHandler RemoteDiagnosticsRequested;

        void Stop();
        void Start();
        string LastUpdatedTimestamp { get; set; }
        /// <summary>
        /// Its signature matches System.Timers.Timer.Elapsed, so it can be attached directly as a
        /// timer handler.
        /// </summary>
        void SyncProcess(Object sender, ElapsedEventArgs e);
    }
}
