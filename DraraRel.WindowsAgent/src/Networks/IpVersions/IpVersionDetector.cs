/*
 * Decides which IP version upstream traffic should use and publishes it in DetectedIpVersion.
 * Detect takes the wanted mode from a valid registry override, or else from configuration. Unless
 * the system is sleeping, it then checks that mode by pinging the configured IPv4 or IPv6 DNS
 * servers in parallel under one overall timeout. In dual-stack mode IPv6 wins only if it is
 * reachable and some interface has IPv6 DNS servers; otherwise IPv4 is used if reachable. An empty
 * result means no network was reachable. Each server is pinged through IAddressPinger with retries
 * and a doubling back-off.
 */
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Networks.IpVersions
{
    public class IpVersionDetector : IIpVersionDetector
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly INetworkRoutesProvider _networkRoutesProvider;
        private readonly IEnvironmentProvider _environmentProvider;
        private readonly IAddressPinger _addressPinger;

        public IpVersionDetector(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            INetworkRoutesProvider networkRoutesProvider, IEnvironmentProvider environmentProvider, IAddressPinger addressPinger)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _networkRoutesProvider = networkRoutesProvider;
            _environmentProvider = environmentProvider;
            _addressPinger = addressPinger;
        }

        /// <summary>
        /// Holds the last decided mode: "ipv4", "ipv6", an unknown mode passed through unprobed, or
        /// empty when nothing answered.
        /// </summary>
        public string DetectedIpVersion { get; private set; }

        public void Detect()
        {
            string ipVersion = GetIpVersion();
            // Modes other than the two IPv6 ones are published before the sleep check, so they
            // still take effect while sleeping; the IPv6 modes keep the earlier result until
            // probing finishes.
            if (!string.Equals(ipVersion, "ipv6-ipv4", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(ipVersion, "ipv6", StringComparison.OrdinalIgnoreCase))
            {
                DetectedIpVersion = ipVersion;
            }

            if (Configuration._systemIsSleeping)
            {
                _logger.Debug("System is sleeping, skipping changing protocol type....");
                return;
            }

            // Handle dual-stack mode (ipv6-ipv4)
            if (string.Equals(ipVersion, "ipv6-ipv4", StringComparison.OrdinalIgnoreCase))
            {
                // Both versions are probed before choosing, so dual-stack detection always runs
                // two blocking probe rounds, even when IPv6 wins.
                bool isIpv6Reachable = IsIpv6Reachable();
                bool isIpv4Reachable = IsIpv4Reachable();
                // Reachability alone is not enough for IPv6: if no interface has IPv6 DNS servers,
                // IPv4 is preferred when reachable.
                if (isIpv6Reachable && IsIpv6InterfaceDnsPresent())
                {
                    _logger.Debug("IPv6 is reachable, and has DNS configuration on at least one interface - using IPv6");
                    ipVersion = "ipv6";
                }
                else if (isIpv4Reachable)
                {
                    _logger.Debug("IPv4 is reachable, using IPv4");
                    ipVersion = "ipv4";
                }
                else
                {
                    _logger.Warn("No reachable DNS servers found for IPv4 or IPv6 - no network available");
                    ipVersion = string.Empty;
                }
            }
            // Handle IPv6-only mode
            else if (string.Equals(ipVersion, "ipv6", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsIpv6Reachable())
                {
                    _logger.Warn("IPv6 is not reachable in IPv6-only mode - no network available");
                    ipVersion = string.Empty;
                }
            }
            // Handle IPv4-only mode
            else if (string.Equals(ipVersion, "ipv4", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsIpv4Reachable())
                {
                    _logger.Warn("IPv4 is not reachable in IPv4-only mode - no network available");
                    ipVersion = string.Empty;
                }
            }

            // A mode that matches none of the three known values reaches this line unchanged and
            // without a probe.
            DetectedIpVersion = ipVersion;
        }

        private string GetIpVersion()
        {
            // The registry value replaces the configured one only when IsValidIpVersion accepts
            // it, and only that value is lowercased; a configured value keeps its case, which is
            // why Detect compares ignoring case.
            var ipVersion = _configuration.UpstreamIpVersion;

            var keyValue = _windowsRegistry.GetKeyValue(WindowsRegistryKey.UpstreamIpVersion, false);
            if (keyValue.IsValidIpVersion())
            {
                ipVersion = keyValue.ToLower();
                _logger.Debug($"Custom UpstreamIpVersion found in registry, processing value: {keyValue}");
            }
            else
            {
                _logger.Debug($"Configured UpstreamIpVersion value: {ipVersion}");
            }

            return ipVersion;
        }

        /// <summary>
        /// Returns true when at least one DNS server answers a ping before the overall timeout. A
        /// null or empty server list, the timeout, or any exception gives false.
        /// </summary>
        private bool IsIpVersionReachable(IEnumerable<IPAddress> dnsServers, string ipVersion)
        {
            if (dnsServers == null || !dnsServers.Any())
            {
                _logger.Debug($"No {ipVersion} DNS servers configured to check reachability");
                return false;
            }

            try
            {
                var validateTasks = dnsServers.Select(ValidateAddressAsync).ToArray();
                // The overall limit is twice the per-ping timeout times the retry count; e.g. a
                // 1000 ms timeout with 3 retries gives 6000 ms. Three full-length pings plus the
                // 100 and 200 ms back-offs take 3300 ms, which fits inside it.
                var timeoutTask = Task.Delay(_configuration.PingIpAddressTimeout * _configuration.PingIpAddressRetries * 2);
                // Each server's wait ends when that server answers, or else once every server is
                // done, so the first to end means one answered or none did.
                var serverWaits = validateTasks.Select(async t => { if (!await t) await Task.WhenAll(validateTasks); });
                // Detect runs synchronously, so .Result blocks the calling thread until one of
                // these waits ends.
                var completedTask = Task.WhenAny(serverWaits.Concat(new[] { timeoutTask })).Result;
                if (completedTask == timeoutTask)
                {
                    _logger.Debug($"Timed out waiting for {ipVersion} address validation");
                    return false;
                }

                // Only tasks that finished without fault and returned true count, so servers still
                // pinging when another answered are ignored.
                var anyReachable = validateTasks.Any(t => t.IsCompleted && !t.IsFaulted && t.Result);
                _logger.Debug($"{ipVersion} is {(anyReachable ? "reachable" : "not reachable")}");
                return anyReachable;
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to validate {ipVersion} reachability", ex);
                return false;
            }
        }

        private bool IsIpv6InterfaceDnsPresent()
        {
            return _networkRoutesProvider.InterfacesHaveDnsServersForProtocol(InterfaceProtocolType.Ipv6);
        }

        private bool IsIpv6Reachable()
        {
            return IsIpVersionReachable(_configuration.IPv6DnsServers, "IPv6");
        }

        private bool IsIpv4InterfaceDNSPresent()
        {
            return _networkRoutesProvider.InterfacesHaveDnsServersForProtocol(InterfaceProtocolType.Ipv4);
        }

        private bool IsIpv4Reachable()
        {
            return IsIpVersionReachable(_configuration.IPv4DnsServers, "IPv4");
        }

        /// <summary>
        /// Makes up to PingIpAddressRetries attempts, each with a new Ping disposed afterwards. It
        /// returns true on the first Success reply; a null reply or any other status counts as a
        /// failed attempt. With zero or fewer retries it returns false without pinging.
        /// </summary>
        private async Task<bool> ValidateAddressAsync(IPAddress address)
        {
            // The wait after each failed attempt doubles, 100, 200, 400 ms and so on, with no wait
            // after the last attempt.
            int retryDelayMs = 100;
            for (int attempt = 1; attempt <= _configuration.PingIpAddressRetries; attempt++)
            {
                try
                {
                    using (var ping = new Ping())
                    {
                        var reply = await _addressPinger.PingAddress(ping, address, _configuration.PingIpAddressTimeout);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            _logger.Debug($"Successfully reached address {address} (attempt {attempt})");
                            return true;
                        }
                        if (attempt < _configuration.PingIpAddressRetries)
                        {
                            await Task.Delay(retryDelayMs);
                            retryDelayMs *= 2;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A thrown exception ends only that attempt: the loop moves straight on
                    // without the back-off wait, and the error is logged only on the final
                    // attempt.
                    if (attempt == _configuration.PingIpAddressRetries)
                    {
                        _logger.Debug($"Error pinging address {address}: {ex.Message}");
                    }
                }
            }

            _logger.Debug($"Failed to reach address {address} after {_configuration.PingIpAddressRetries} attempts");
            return false;
        }
    }
}
