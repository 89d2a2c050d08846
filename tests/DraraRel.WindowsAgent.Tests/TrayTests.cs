/*
 * Drives the tray-side classes, taken from a container built by the tray's own registration,
 * against the agent and fake cloud that the base class and fixture provide. Each test prepares
 * state through the fixture's registry and admin calls, starts the agent where needed, and then
 * checks what the tray reads back: the status title, the listening address, the local-domain list
 * and a diagnostics upload. UI steps go through Pump, which runs the WinForms message loop while
 * polling a condition, so form work can finish on the test thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using DraraRel.WindowsAgent.TrayIcon.Forms;
using DraraRel.WindowsAgent.TrayIcon.TrayIcons;
using Unity;
using Xunit;

namespace DraraRel.WindowsAgent.Tests
{
    /// <summary>
    /// The tray's classes as its own UnityConfig joins them, talking to the agent the tests start.
    /// The diagnostics form needs a display (the test command runs under xvfb-run).
    /// </summary>
    public class TrayTests : AgentTestBase
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own tray
        /// container.
        /// </summary>
        private readonly IUnityContainer _tray = TrayIcon.Configurations.UnityConfig.RegisterComponents();

        public TrayTests(CloudFixture cloud) : base(cloud)
        {
        }

        [Fact]
        public void StatusTitleFollowsTheAgent()
        {
            var resolver = _tray.Resolve<IDnsServerResolver>();
            var statusManager = _tray.Resolve<ITrayIconStatusManager>();
            StartRegistered();

            Assert.Equal("DraraRel Agent: protected, encrypted", statusManager.ResolveStatusTitle(resolver.RetrieveStatusAsync().Result));

            // After the service's OnStop, the resolver's status lookup yields null, and
            // ResolveStatusTitle turns that null into the not-running title.
            Service("OnStop");
            Assert.Null(resolver.RetrieveStatusAsync().Result);
            Assert.Equal("DraraRel Agent: not running", statusManager.ResolveStatusTitle(null));
        }

        /// <summary>
        /// Cases: empty addresses give null; an IPv4 any-address with an IPv6 loopback yields the
        /// IPv6 value; "-3" and "::" give null. A null second argument leaves AddressIPv6 unset.
        /// </summary>
        [Theory]
        [InlineData("", "", null)]
        [InlineData("0.0.0.0", "::1", "::1")]
        [InlineData("-3", null, null)]
        [InlineData("::", null, null)]
        public void ListeningAddressIsTakenOnlyWhenUsable(string address, string addressIpv6, string expected)
        {
            Cloud.SetRegistry("Address", address);
            if (addressIpv6 != null) Cloud.SetRegistry("AddressIPv6", addressIpv6);

            Assert.Equal(expected, _tray.Resolve<IDnsServerResolver>().GetClientListeningAddress());
        }

        [Fact]
        public void MenuLocalDomainsComeFromTheAgent()
        {
            // The fake cloud hands out one local domain and the fixture's local resolver; the
            // expected list also holds "local" next to the configured domain.
            Cloud.Admin("config", new { local_domains = new[] { "corp.standin.test" }, local_resolvers = new[] { CloudFixture.LocalResolver } });
            StartRegistered();
            // The tray asks the agent rather than the cloud, so the test waits until the agent
            // itself holds the domains.
            CloudFixture.WaitUntil(() => Resolve<ILocalHostManager>().LocalDomains?.HasLocalDomains == true);
            var resolver = _tray.Resolve<IDnsServerResolver>();

            var domains = resolver.ParseLocalDomains(resolver.ResolveLocalDomainsAsync().Result);

            // Sorting makes the check independent of the order in which the agent returns the
            // domains.
            Assert.Equal(new[] { "corp.standin.test", "local" }, domains.OrderBy(o => o));
        }

        [Fact]
        public void DiagnosticsFormRunsDiagnosticsAndSharesTheResult()
        {
            // The form is created only after registration, the sharing flag and a diagnostics
            // download are in place.
            Cloud.SetRegistry("NetworkKey", "test-network-key");
            Resolve<IWindowsAgentRegistrator>().Register();
            Cloud.SetRegistry("DiagnosticsSharingEnabled", "true");
            Resolve<IDiagnosticsDownloader>().DownloadDiagnosticsFile(null, null);
            var form = (Form)_tray.Resolve<IDiagnosticsForm>();
            form.Show();
            try
            {
                Click(form, "Run");
                // Share becomes enabled once the run has finished, so the message loop is pumped
                // until then.
                Pump(() => Button(form, "Share").Enabled);
                Click(form, "Share");
                // Success shows up as a label whose text starts with the shared file's name
                // prefix.
                Pump(() => form.Controls.OfType<Label>().Any(o => o.Text.StartsWith("Shared diagnostics-")));
            }
            finally
            {
                ((IDiagnosticsForm)form).DisposeForm();
            }

            // The cloud's state is keyed by the ClientId that registration wrote to the registry,
            // and it must hold exactly one upload whose file ends in .zip.
            var report = Cloud.Admin("state")["reports"][Cloud.GetRegistry("ClientId")];
            Assert.EndsWith(".zip", (string)report["uploads"].Single()["file"]);
        }

        /// <summary>
        /// Buttons sit in FlowLayoutPanels placed directly on the form; Single throws when no
        /// button or more than one button has the text, which fails the test.
        /// </summary>
        private static Button Button(Control form, string text) =>
            form.Controls.OfType<FlowLayoutPanel>().SelectMany(o => o.Controls.OfType<Button>()).Single(o => o.Text == text);

        private static void Click(Control form, string text) => Button(form, text).PerformClick();

        /// <summary>
        /// Application.DoEvents handles pending window messages before each check of the condition;
        /// the wait gives up at the limit of 60 passed to WaitUntil.
        /// </summary>
        private static void Pump(Func<bool> condition)
        {
            CloudFixture.WaitUntil(() =>
            {
                Application.DoEvents();
                return condition();
            }, 60);
        }
    }
}
