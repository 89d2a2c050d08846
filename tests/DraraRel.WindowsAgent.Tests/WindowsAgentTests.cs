/*
 * Exercises the agent service end to end against the cloud fixture: registration, upstream
 * filtering with EDNS0 options, fallback when the upstream is down, transport choice, the status
 * TXT query, local domains, adapter DNS backup and restore, pause and continue, stopping during a
 * reachability check, and console mode. Each test first sets registry values or cloud
 * configuration, then starts the agent through the base class (usually StartRegistered), and then
 * queries the proxy and inspects the fixture's DNS and request logs. Private members that have no
 * public entry point are reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Windows;
using Xunit;
using ReturnCode = DraraRel.WindowsAgent.Api.Contracts.Responses.ReturnCode;

namespace DraraRel.WindowsAgent.Tests
{
    public class WindowsAgentTests : AgentTestBase
    {
        public WindowsAgentTests(CloudFixture cloud) : base(cloud)
        {
        }

        /// <summary>
        /// Returns the DNS servers currently set on the adapter of the first default route, as the
        /// agent's own route provider reports them.
        /// </summary>
        private string[] AdapterDnsServers() =>
            Resolve<INetworkRoutesProvider>().GetNetDefaultRoutes(false).First().DnsServers.ToArray();

        /// <summary>
        /// Lists the paths of every API request the fake cloud has logged, in order.
        /// </summary>
        private string[] ApiPaths() => Cloud.Admin("requests").Select(o => (string)o["path"]).ToArray();

        [Fact]
        public void StartRegistersAndFiltersQueriesUpstreamWithTheAgentsOptions()
        {
            StartRegistered();

            var clientId = Cloud.GetRegistry("ClientId");
            Assert.True(Guid.TryParse(clientId, out _));
            Assert.Equal("1", Cloud.GetRegistry("Registered"));
            Assert.NotEmpty(Cloud.GetRegistry("OrganizationId"));

            // The answer comes through the agent's proxy, and the fixture logs exactly one
            // upstream query for the name; its options are keyed by option-type number as a
            // string, and the transport is also sent as its enum number.
            Assert.Equal("127.0.0.98", FirstAddress(Query("www.standin.test", RecordType.A)));
            var upstream = Cloud.DnsLog("www.standin.test").Single(o => (string)o["role"] == "upstream");
            var options = upstream["options"];
            Assert.Equal(clientId, (string)options[((int)EDns0LocalOptionType.ClientId).ToString()]);
            Assert.Equal(Environment.MachineName, (string)options[((int)EDns0LocalOptionType.HostName).ToString()]);
            Assert.Equal("1.0.0", (string)options[((int)EDns0LocalOptionType.ClientVersion).ToString()]);
            Assert.Equal(((int)DnsClientType.DnsOverTls).ToString(), (string)options[((int)EDns0LocalOptionType.AvailableDnsClientType).ToString()]);
            Assert.Equal("tls", (string)upstream["proto"]);
        }

        [Fact]
        public void StartWithoutNetworkKeyStopsWithExitCode1010()
        {
            // Without a NetworkKey the service ends with exit code 1010 and never calls the
            // register endpoint.
            Service("OnStart", new object[] { new string[0] });

            CloudFixture.WaitUntil(() => Agent.ExitCode == 1010);
            Assert.DoesNotContain("/v1/user_agents/register", ApiPaths());
        }

        [Fact]
        public void RegistrationRegistersThenValidatesThenReactivates()
        {
            Cloud.SetRegistry("NetworkKey", "test-network-key");
            var registrator = Resolve<IWindowsAgentRegistrator>();

            // The first call registers, and the second finds Registered=1 and validates; once
            // Registered is reset to 0, the third reactivates. Sync calls are left out before the
            // paths are compared.
            Assert.Equal(ReturnCode.SUCCESS, registrator.Register().ReturnCode);
            Assert.Equal(ReturnCode.SUCCESS, registrator.Register().ReturnCode);
            Cloud.SetRegistry("Registered", "0");
            Assert.Equal(ReturnCode.SUCCESS, registrator.Register().ReturnCode);

            Assert.Equal(new[] { "/v1/user_agents/register", "/v1/user_agents/validate", "/v1/user_agents/reactivate" },
                ApiPaths().Where(o => !o.EndsWith("/sync")));
            Assert.Equal("1", Cloud.GetRegistry("Registered"));
        }

        [Fact]
        public void UnreachableUpstreamFallsBackToTheAdaptersOriginalServersAndRestartsTheProxy()
        {
            StartRegistered();
            var proxy = Resolve<IDnsProxy>();
            // Marks the fake upstream as down, so the forced ping fails; the agent then advertises
            // client type Local and sends queries to the adapter's original servers.
            Cloud.Admin("config", new { dns_down = true });

            proxy.PingDnsServersForced();

            Assert.Equal(DnsClientType.Local, Resolve<ILocalHostManager>().HostInfo[EDns0LocalOptionType.AvailableDnsClientType]);
            Assert.Equal("127.0.0.97", FirstAddress(Query("fallback.standin.test", RecordType.A)));
            Assert.All(Cloud.DnsLog("fallback.standin.test"), o => Assert.Equal("original", (string)o["role"]));

            // The second failed check reaches PingDnsServersFailuresLimit (2): the agent restarts
            // the proxy.
            proxy.PingDnsServersForced();
            // The restart is seen as a stop followed by a start, and each is awaited with a limit
            // of 10.
            CloudFixture.WaitUntil(() => proxy.Stopped, 10);
            CloudFixture.WaitUntil(() => !proxy.Stopped, 10);
        }

        [Theory]
        [InlineData("udp", DnsClientType.Udp)]
        [InlineData("tcp", DnsClientType.Tcp)]
        [InlineData(null, DnsClientType.DnsOverTls)]
        public void ReachabilityPicksTheFirstAnsweringTransportOfTheProtocolOrder(string upstreamOrder, DnsClientType expected)
        {
            // Without UpstreamOrder the agent picks DNS over TLS; a single-protocol order picks
            // that transport.
            if (upstreamOrder != null) Cloud.SetRegistry("UpstreamOrder", upstreamOrder);

            StartRegistered();

            Assert.Equal(expected, Resolve<ILocalHostManager>().HostInfo[EDns0LocalOptionType.AvailableDnsClientType]);
        }

        [Fact]
        public void TrayStatusQueryIsAnsweredWithTheStatusJson()
        {
            StartRegistered();

            // The status name is answered inside the agent: the JSON arrives as a single TXT
            // record, and the cloud's DNS log has no entry for it.
            var status = Query("status.agent.local", RecordType.Txt).AnswerRecords.OfType<TxtRecord>().Single().TextData;

            Assert.Contains("\"IsRunning\":true", status);
            Assert.Contains("\"IsEncrypted\":true", status);
            Assert.Empty(Cloud.DnsLog("status.agent.local"));
        }

        [Fact]
        public void DashboardLocalDomainsAreResolvedByTheLocalResolverOnly()
        {
            Cloud.Admin("config", new { local_domains = new[] { "corp.standin.test" }, local_resolvers = new[] { CloudFixture.LocalResolver } });

            StartRegistered();
            CloudFixture.WaitUntil(() => Resolve<ILocalHostManager>().LocalDomains?.HasLocalDomains == true);

            // The name under the configured domain resolves through the fixture's local resolver,
            // and every logged query for it has the role local.
            Assert.Equal("127.0.0.96", FirstAddress(Query("host.corp.standin.test", RecordType.A)));
            Assert.All(Cloud.DnsLog("host.corp.standin.test"), o => Assert.Equal("local", (string)o["role"]));
        }

        [Fact]
        public void AdaptersPointAtTheProxyWhileRunningAndGetTheirServersBackOnStopAndAtTheNextStart()
        {
            StartRegistered();
            // While the agent runs, the adapter lists only the proxy's listening address, and
            // InterfaceInfo in the registry is not empty.
            Assert.Equal(new[] { CloudFixture.ListeningAddress }, AdapterDnsServers());
            Assert.NotEmpty(Cloud.GetRegistry("InterfaceInfo"));

            Service("OnStop");
            Assert.Equal(new[] { CloudFixture.OriginalDnsServer }, AdapterDnsServers());
            Assert.Equal("0", Cloud.GetRegistry("Running"));

            // A run that ends without a stop leaves its backup in the registry; the next start
            // restores from it.
            var crashed = Configurations.UnityConfig.RegisterComponents();
            Others.Add(crashed);
            // Calls the private StartDnsProxy on a second container and never stops it, so the
            // adapter stays pointed at the proxy; that container is added to Others.
            typeof(WindowsAgent).GetMethod("StartDnsProxy", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(crashed.Resolve(typeof(IWindowsAgent), null), null);
            Assert.Equal(new[] { CloudFixture.ListeningAddress }, AdapterDnsServers());
            var next = Configurations.UnityConfig.RegisterComponents().Resolve(typeof(IWindowsAgent), null);
            // The private RestoreNetworkSettings of a fresh agent puts the original server back
            // from the registry.
            typeof(WindowsAgent).GetMethod("RestoreNetworkSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(next, null);
            Assert.Equal(new[] { CloudFixture.OriginalDnsServer }, AdapterDnsServers());
        }

        [Fact]
        public void PauseStopsTheProxyAndContinueStartsItAgain()
        {
            StartRegistered();
            var proxy = Resolve<IDnsProxy>();

            Service("OnPause");
            Assert.True(proxy.Stopped);
            // With the proxy stopped, the query gets no answer and Query returns null.
            Assert.Null(Query("www.standin.test", RecordType.A));

            Service("OnContinue");
            // Continue counts as done once Address again holds the listening address.
            CloudFixture.WaitUntil(() => Cloud.GetRegistry("Address") == CloudFixture.ListeningAddress);
            Assert.Equal("127.0.0.98", FirstAddress(Query("www.standin.test", RecordType.A)));

            // The event log's standby entries are handled again after continue.
            var eventLogger = Resolve<IEventLogger>();
            ((EventRaisedEventHandler)typeof(EventLogger).GetField("EventRaised", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(eventLogger))?.Invoke(eventLogger, new EventRaisedEventArgs(EventId.EnterStandBy, null));
            Assert.True(Configurations.Configuration._systemIsSleeping);
        }

        [Fact]
        public void StopWaitsForARunningReachabilityCheck()
        {
            StartRegistered();
            var checker = Resolve<IDnsServersReachabilityChecker>();
            Cloud.Admin("config", new { dns_down = true });

            // The check runs on another thread while the upstream is down; Stop comes half a
            // second later, and once the check returns, the timer read by reflection must be
            // disabled.
            var check = System.Threading.Tasks.Task.Run(() => checker.CheckDnsServersReachability(true));
            System.Threading.Thread.Sleep(500);
            checker.Stop();
            check.Wait();

            var timer = (System.Timers.Timer)typeof(DnsServersReachabilityChecker)
                .GetField("_dnsServersReachabilityCheckTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(checker);
            Assert.False(timer.Enabled);
        }

        [Fact]
        public void ConsoleModeServesUntilEnter()
        {
            string answer = null;
            // LineAfter replaces stdin: when RunAsConsole reads a line, ReadLine first waits for
            // Running=1, runs a query through the proxy and then returns an empty line.
            var input = new LineAfter(() =>
            {
                CloudFixture.WaitUntil(() => Cloud.GetRegistry("Running") == "1");
                answer = FirstAddress(Query("www.standin.test", RecordType.A));
            });
            var stdin = Console.In;
            Console.SetIn(input);
            try
            {
                // Blocks until ReadLine returns; by then the query has been answered, and the
                // proxy ends stopped.
                Agent.RunAsConsole(new string[0]);
            }
            finally
            {
                // The original reader is put back even if the run throws.
                Console.SetIn(stdin);
            }

            Assert.Equal("127.0.0.98", answer);
            Assert.True(Resolve<IDnsProxy>().Stopped);
        }

        /// <summary>
        /// A TextReader whose ReadLine runs the given action before returning an empty line.
        /// </summary>
        private class LineAfter : TextReader
        {
            private readonly Action _before;
            public LineAfter(Action before) => _before = before;
            public override string ReadLine()
            {
                _before();
                return string.Empty;
            }
        }
    }
}
