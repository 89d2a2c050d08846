/*
 * Checks single rules of the agent, each test using its own container: configuration defaults and
 * precedence, API error mapping, local domain matching, small shared helpers, registry access, IP
 * version detection and user lookup. Most tests resolve one component and assert on its answers.
 * The API test makes the cloud fail the register path first. The user test switches sessions
 * through the WTS_SESSIONS variable, which WTSApi32's session list reads on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Utils;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;
using ReturnCode = DraraRel.WindowsAgent.Api.Contracts.Responses.ReturnCode;

namespace DraraRel.WindowsAgent.Tests
{
    /// <summary>
    /// Rules the agent and the tray rest on: settings defaults and precedence, API error mapping,
    /// local domain matching and user lookup.
    /// </summary>
    public class RulesTests : AgentTestBase
    {
        public RulesTests(CloudFixture cloud) : base(cloud)
        {
        }

        [Fact]
        public void SettingsFallBackToDefaultsForMissingOrBadValues()
        {
            // Each expected number is the default; the trailing comment names the value configured
            // for that setting, which is bad or missing.
            var configuration = Resolve<IConfiguration>();

            Assert.Equal(60, configuration.RestoreSettingsRetries);   // -3
            Assert.Equal(10, configuration.UdpListenersCount);        // "many"
            Assert.Equal(5, configuration.RestoreSettingsRetriesInterval); // missing
            Assert.Equal("ipv4", configuration.UpstreamIpVersion);    // "IPv4"
        }

        [Theory]
        [InlineData("udp,bogus", "Udp")]
        [InlineData("bogus", "DnsOverTls,Udp")]
        public void ProtocolOrderComesFromTheRegistryThenTheSettings(string registry, string expected)
        {
            // Unknown names in the registry list are dropped, and case does not matter ("udp"
            // gives Udp). When no known name is left, the order from the settings is used.
            Cloud.SetRegistry("UpstreamOrder", registry);

            Assert.Equal(expected, string.Join(",", Resolve<IConfiguration>().ProtocolOrder));
        }

        [Theory]
        [InlineData(400, ReturnCode.RETRY, "Invalid data in registration request")]
        [InlineData(404, ReturnCode.RETRY, "Invalid site secret key")]
        [InlineData(422, ReturnCode.INVALID, "Forced HTTP error 422")]
        [InlineData(429, ReturnCode.RETRY, "Too Many Requests")]
        [InlineData(524, ReturnCode.RETRY, "Cloudflare Request Timeout")]
        [InlineData(500, ReturnCode.EXCEPTION, "Unknown error")]
        [InlineData(0, ReturnCode.RETRY, "Retriable Web Exception: ")]
        public void ApiErrorsMapToReturnCodes(int status, ReturnCode expected, string error)
        {
            // The path fails with the given status; the status 0 case is expected to surface as a
            // retriable web exception.
            Cloud.Admin("config", new { fail = new JObject { ["/v1/user_agents/register"] = new JArray(status, 0) } });

            var response = Resolve<IApiAgent>().RegisterClientAsync("machine", "key", null, "os", "host", false).Result;
            // The failure is cleared before the asserts, so a failing assert does not leave it in
            // place.
            Cloud.Admin("config", new { fail = new JObject { ["/v1/user_agents/register"] = null } });

            Assert.False(response.Success);
            Assert.Equal(expected, response.ErrorCode);
            // StartsWith is used because a message may carry more text after the expected prefix.
            Assert.StartsWith(error, response.Errors.Single());
        }

        [Fact]
        public void InterfaceSuffixesGoToThatInterfacesServersBeforeGlobalOnes()
        {
            // registry.test becomes a local suffix that belongs to no interface.
            Cloud.SetRegistry("DNSDomainSuffixList", "registry.test");
            var manager = Resolve<ILocalDomainsManagerFactory>().Create(InterfaceProtocolType.Ipv4);
            var hostManager = Resolve<ILocalHostManager>();

            // The first interface claims corp.test with server 127.0.0.63. eth9 also lists
            // corp.test, plus lan.test, with 127.0.0.62.
            manager.AddInterface(hostManager.BuildFakeInterfaceInfo(InterfaceProtocolType.Ipv4, new[] { "corp.test" }, new[] { "127.0.0.63" }));
            manager.AddInterface(new Networks.Routes.DefaultRouteInterfaceInfo
            {
                Name = "eth9",
                InterfaceProtocol = InterfaceProtocolType.Ipv4,
                DnsServers = new[] { "127.0.0.62" },
                DnsSuffixes = new[] { "corp.test", "lan.test" },
                UniqueDnsSuffixes = new string[0]
            });

            // a.CORP.test matches corp.test despite its case and goes to the first interface's
            // server. a.lan.test and printer.local go to eth9's server.
            Assert.Equal("127.0.0.63", manager.GetLocalDomainClients("a.CORP.test").Servers);
            Assert.Equal("127.0.0.62", manager.GetLocalDomainClients("a.lan.test").Servers);
            Assert.Equal("127.0.0.62", manager.GetLocalDomainClients("printer.local").Servers);
            Assert.True(manager.IsLocalDomain("x.registry.test"));
            // xcorp.test only shares a string ending with corp.test and is not a subdomain, so it
            // is not local; a public name gets no local clients.
            Assert.False(manager.IsLocalDomain("xcorp.test"));
            Assert.Null(manager.GetLocalDomainClients("www.standin.test"));
            // The dashboard's list stores suffixes with a leading dot.
            Assert.Contains(".corp.test", manager.OtherDomains["Dashboard"].GetSortedDomains());
        }

        [Fact]
        public void SharedRulesCompareVersionsCollectionsAndLeakPlugs()
        {
            Assert.False(new Version(1, 2, 3, 4).EqualOrLess(new Version(1, 2, 3, 0)));
            // Item order does not matter to ContainAllItems.
            Assert.True(new[] { 1, 2 }.ContainAllItems(new[] { 2, 1 }));
            Assert.False(new[] { 1 }.ContainAllItems(new[] { 2 }));
            Assert.True(new[] { "0.0.0.0" }.ContainsDNSLeakPlug(InterfaceProtocolType.Ipv4));
        }

        [Fact]
        public void RegistryReadsStoredFlagsAndRaisesWhenAsked()
        {
            var registry = Resolve<IWindowsRegistry>();
            registry.SetBool(registry.DefaultWindowsRegistryKey, "Flag", true);

            Assert.True(registry.GetBool(registry.DefaultWindowsRegistryKey, "Flag", false, false));
            // An unknown root key name makes GetKeyValue throw ArgumentException when its second
            // argument is true.
            Assert.Throws<ArgumentException>(() => new WindowsRegistryBase { DefaultWindowsRegistryKey = "bogus" }.GetKeyValue("Flag", true));
        }

        [Fact]
        public void IpVersionIsReachableWhenAnyServerAnswersAndKeptWhileSleeping()
        {
            // A separate container lets the pinger be replaced without touching the base class's
            // container.
            var container = UnityConfig.RegisterComponents();
            var pinger = new LoopbackPinger();
            container.RegisterInstance<IAddressPinger>(pinger);
            var configuration = (Configuration)container.Resolve<IConfiguration>();
            configuration.Environments[configuration.Environment, configuration.IsWhiteLabel].IPv4DnsServers =
                new[] { IPAddress.Parse("127.0.0.99"), IPAddress.Parse("127.0.0.61") };
            var detector = container.Resolve<IIpVersionDetector>();

            detector.Detect();
            Assert.Equal("ipv4", detector.DetectedIpVersion);

            // With the system marked as sleeping and every ping failing, the detected version must
            // stay ipv4. The base constructor clears the flag for the next test.
            Configuration._systemIsSleeping = true;
            pinger.Down = true;
            detector.Detect();
            Assert.Equal("ipv4", detector.DetectedIpVersion);
        }

        /// <summary>
        /// Pings servers for real, a little late; 127.0.0.99 (and every server when Down) fails at
        /// once.
        /// </summary>
        private class LoopbackPinger : IAddressPinger
        {
            public bool Down { get; set; }

            /// <summary>
            /// Parses the text and uses the IPAddress overload.
            /// </summary>
            public Task<PingReply> PingAddress(Ping ping, string address, int timeout) =>
                PingAddress(ping, IPAddress.Parse(address), timeout);

            public async Task<PingReply> PingAddress(Ping ping, IPAddress address, int timeout)
            {
                // Null stands for no reply, returned without any delay.
                if (Down || address.ToString() == "127.0.0.99") return null;
                // The 50 ms delay means failing servers always report before answering ones.
                await Task.Delay(50);
                return await ping.SendPingAsync(address, timeout);
            }
        }

        [Fact]
        public void UserIsFoundThroughTheSessionThenWmiThenTheRegistrysSessionData()
        {
            var provider = Resolve<IUserAccountProvider>();
            try
            {
                // Session 1 of user root must resolve to this SID through the session lookup.
                Environment.SetEnvironmentVariable("WTS_SESSIONS", "1:root");
                Assert.Equal("S-1-5-21-1000-1000-1000-0", provider.GetUserInfo().SID);

                Environment.SetEnvironmentVariable("WTS_SESSIONS", "2:ghost");
                // ghost resolves through neither the session nor WMI, so session 2 gives null
                // until LogonUI's session data for session 2 names a SID, user and display name.
                Assert.Null(provider.GetUserInfo(2));
                var sessionData = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData\2";
                Microsoft.Win32.Registry.SetValue(sessionData, "LoggedOnUserSID", "S-1-5-21-9-9-9-1001");
                Microsoft.Win32.Registry.SetValue(sessionData, "LoggedOnSAMUser", @"vm\ghost");
                Microsoft.Win32.Registry.SetValue(sessionData, "LoggedOnDisplayName", "Ghost");
                Assert.Equal("S-1-5-21-9-9-9-1001", provider.GetUserInfo(2).SID);

                // An empty value means no session at all, so GetUserInfo finds no user.
                Environment.SetEnvironmentVariable("WTS_SESSIONS", "");
                Assert.Null(provider.GetUserInfo());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WTS_SESSIONS", null);
                // Unsets the variable so session lists come from real logins again, and removes
                // the whole SessionData tree this test wrote.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData", false);
            }
        }
    }
}
