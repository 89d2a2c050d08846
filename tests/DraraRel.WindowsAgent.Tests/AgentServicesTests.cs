/*
 * Runs the agent's side tasks end to end against the cloud process that CloudFixture starts. Each
 * test sets registry values or the cloud's admin config, then calls one component resolved from
 * the container, or a protected service callback. It then checks the cloud's admin state, request
 * counts, DNS log or files on disk. Request counts are always compared with a value read before
 * the action rather than assumed to start at zero.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.LocalDomains;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraraRel.WindowsAgent.Tests
{
    /// <summary>
    /// The agent's tasks that run beside the proxy: heartbeat, remote diagnostics, auto update,
    /// diagnostics script download and user login sync.
    /// </summary>
    public class AgentServicesTests : AgentTestBase
    {
        public AgentServicesTests(CloudFixture cloud) : base(cloud)
        {
        }

        /// <summary>
        /// Counts the requests the cloud logged for one path.
        /// </summary>
        private int Requests(string path) => Cloud.Admin("requests?path=" + path).Count();

        /// <summary>
        /// For a report id the cloud has not filed yet, the indexer yields null, which is why the
        /// waits below use ?. and == true.
        /// </summary>
        private JObject Report(string id) => (JObject)Cloud.Admin("state")["reports"][id];

        /// <summary>
        /// Takes the EDNS options of the newest logged query for the name that the cloud's DNS log
        /// marks with the upstream role; Last throws if there is none.
        /// </summary>
        private JToken UpstreamOptions(string name) =>
            Cloud.DnsLog(name).Last(o => (string)o["role"] == "upstream")["options"];

        [Fact]
        public void HeartbeatWithNewUpdatedAtRefreshesDashboardLocalDomainsOnce()
        {
            // The first SyncProcess sees the new updated_at from the config call, stores it, adds
            // the domain and causes exactly one /validate request. The second sees the same
            // timestamp, so the count stays at validations + 1.
            StartRegistered();
            var synchronizer = Resolve<ILocalDomainsSynchronizer>();
            var updatedAt = (string)Cloud.Admin("config", new { local_domains = new[] { "corp.standin.test" }, local_resolvers = new[] { CloudFixture.LocalResolver } })["updated_at"];
            var validations = Requests("/validate");

            // Called directly with null sender and event arguments.
            synchronizer.SyncProcess(null, null);

            Assert.Equal(updatedAt, synchronizer.LastUpdatedTimestamp);
            Assert.Contains("corp.standin.test", Resolve<ILocalHostManager>().LocalDomains.Domains);
            Assert.Equal(validations + 1, Requests("/validate"));

            synchronizer.SyncProcess(null, null);
            Assert.Equal(validations + 1, Requests("/validate"));
        }

        [Fact]
        public void HeartbeatDiagnosticsRequestRunsDiagnosticsReportsEachStatusAndUploadsTheZip()
        {
            // With both permissions on, the run is expected to pass received, started and
            // completed and to upload a zip.
            Cloud.SetRegistry("RemoteDiagnosticsEnabled", "true");
            Cloud.SetRegistry("DiagnosticsSharingEnabled", "true");
            StartRegistered();
            // The config reply names the report id whose history the test then watches.
            var reportId = (string)Cloud.Admin("config", new { request_diagnostic = true })["diagnostic_report_id"];

            Resolve<ILocalDomainsSynchronizer>().SyncProcess(null, null);

            // The run finishes later than SyncProcess returns, so the test polls for up to 60
            // seconds for a completed status.
            CloudFixture.WaitUntil(() => Report(reportId)?["history"].Any(o => (string)o["status"] == "completed") == true, 60);
            Assert.Equal(new[] { "received", "started", "completed" }, Report(reportId)["history"].Select(o => (string)o["status"]));
            Assert.Null((string)Report(reportId)["history"].Last()["error_message"]);
            // The upload is filed under the ClientId written at registration, not under the report
            // id. Single also asserts that exactly one upload exists.
            var upload = (string)Report(Cloud.GetRegistry("ClientId"))["uploads"].Single()["file"];
            using (var zip = ZipFile.OpenRead(upload))
                Assert.Contains(zip.Entries, o => o.Name == "diagnostics_info.json");
        }

        [Theory]
        [InlineData("false", "true", new[] { "received" })]
        [InlineData("true", "false", new[] { "received", "started", "completed" })]
        public void RemoteDiagnosticsFollowsTheRegistryPermissions(string remoteEnabled, string sharingEnabled, string[] statuses)
        {
            // With remote diagnostics off, only received is recorded. With sharing off, the run
            // still completes, but no upload report appears under the ClientId.
            Cloud.SetRegistry("RemoteDiagnosticsEnabled", remoteEnabled);
            Cloud.SetRegistry("DiagnosticsSharingEnabled", sharingEnabled);
            Cloud.SetRegistry("ClientId", Guid.NewGuid().ToString());

            // Run takes the report id directly, without a heartbeat; 7 is the key the cloud files
            // the history under.
            Resolve<IRemoteDiagnosticsRunner>().Run(7);

            CloudFixture.WaitUntil(() => Report("7")?["history"].Count() == statuses.Length, 60);
            // The wait stops as soon as the count matches, so the extra second gives a late status
            // or upload time to appear and fail the asserts.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(statuses, Report("7")["history"].Select(o => (string)o["status"]));
            Assert.Null(Cloud.Admin("state")["reports"][Cloud.GetRegistry("ClientId")]);
        }

        [Fact]
        public void FailedUploadReportsCompletedWithTheError()
        {
            Cloud.SetRegistry("RemoteDiagnosticsEnabled", "true");
            Cloud.SetRegistry("DiagnosticsSharingEnabled", "true");
            Cloud.SetRegistry("ClientId", Guid.NewGuid().ToString());
            // The cloud answers the upload path with HTTP 500, so the history still ends in
            // completed, but with an error message.
            Cloud.Admin("config", new { fail = new JObject { ["/diagnostics/upload"] = 500 } });

            Resolve<IRemoteDiagnosticsRunner>().Run(8);

            CloudFixture.WaitUntil(() => Report("8")?["history"].Any(o => (string)o["status"] == "completed") == true, 60);
            Assert.NotNull((string)Report("8")["history"].Last()["error_message"]);
        }

        /// <summary>
        /// Registers with a network key but, unlike StartRegistered, starts no proxy.
        /// </summary>
        private void Register()
        {
            Cloud.SetRegistry("NetworkKey", "test-network-key");
            Resolve<IWindowsAgentRegistrator>().Register();
        }

        [Fact]
        public void AutoUpdateVerifiesTheDownloadAndRunsMsiexec()
        {
            Register();
            // Deleting the log first makes its appearance prove that this run called msiexec.
            File.Delete(Cloud.MsiexecLog);
            Cloud.Admin("config", new { update = true });

            Resolve<IAutoUpdateRunner>().AutoUpdateProcess(null, null);

            CloudFixture.WaitUntil(() => File.Exists(Cloud.MsiexecLog));
            var call = File.ReadAllLines(Cloud.MsiexecLog).Single();
            // Expected call: a quiet install of the downloaded .msi, with a verbose log in the
            // logs folder beside the test binaries.
            Assert.StartsWith("/qn /i ", call);
            Assert.EndsWith(".msi /L*vx " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "AutoUpdate.log"), call);
        }

        [Theory]
        [InlineData("update.msi", "signature", 3)]
        [InlineData("update.msi", "checksum", 3)]
        [InlineData("update-untrusted.msi", null, 1)]
        public void AutoUpdateRefusesBadSignatureChecksumOrSigner(string file, string tamper, int downloads)
        {
            // A tampered signature or checksum, or an installer from an untrusted signer, must
            // stop the install. downloads is the expected number of .sha256sum.asc fetches: three
            // for the tampered cases and one for the untrusted signer.
            Register();
            File.Delete(Cloud.MsiexecLog);
            Cloud.Admin("config", new { update = true, update_url = "http://127.0.0.60:18080/downloads/" + file, tamper = new JObject { [file] = tamper } });

            Resolve<IAutoUpdateRunner>().AutoUpdateProcess(null, null);

            Assert.False(File.Exists(Cloud.MsiexecLog));
            Assert.Equal(downloads, Requests(file + ".sha256sum.asc"));
        }

        [Fact]
        public void DiagnosticsScriptIsDownloadedVerifiedAndCopiedBesideTheAgent()
        {
            // While the script is held open with FileShare.None, the copy fails and the
            // download-and-verify call is expected to return an empty result. After the lock is
            // released, the downloader's copy must match the served file byte for byte.
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostics.bat");
            File.Delete(script);

            // A copy that fails on a locked script is no installed file.
            using (new FileStream(script, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                var configuration = Resolve<Configurations.IConfiguration>();
                Assert.Empty(Resolve<IClient>().DownloadAndVerifyDiagnosticsFileAsync(configuration.DiagnosticsFileUrl, configuration.DiagnosticsFileName).Result);
            }

            Resolve<IDiagnosticsDownloader>().DownloadDiagnosticsFile(null, null);

            Assert.Equal(File.ReadAllBytes(Path.Combine(Cloud.Root, "stubs", "cloud", "files", "diagnostics.bat")), File.ReadAllBytes(script));
        }

        [Fact]
        public void SessionLogonSyncsTheUserIntoTheQueryOptionsAndLogoffClearsIt()
        {
            // WTS_SESSIONS replaces the logged-in sessions with a single session, id 1 for user
            // root. The finally block unsets it so that later tests see real logins again.
            Environment.SetEnvironmentVariable("WTS_SESSIONS", "1:root");
            try
            {
                StartRegistered();

                Service("OnSessionChange", Session(SessionChangeReason.SessionLogon, 1));
                Assert.EndsWith("\\root", Cloud.GetRegistry("Username"));
                Query("www.standin.test", RecordType.A);
                // The user id travels as an EDNS local option, keyed in the DNS log by the enum's
                // number written as text.
                var userId = (string)UpstreamOptions("www.standin.test")[((int)EDns0LocalOptionType.UserId).ToString()];
                Assert.False(string.IsNullOrEmpty(userId));

                Service("OnSessionChange", Session(SessionChangeReason.SessionLogoff, 1));
                Query("filtered.standin.test", RecordType.A);
                // After logoff, the same option key must be absent from the upstream query.
                Assert.Null(UpstreamOptions("filtered.standin.test")[((int)EDns0LocalOptionType.UserId).ToString()]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WTS_SESSIONS", null);
            }
        }

        /// <summary>
        /// The constructor taking the reason and session id is non-public, so it is invoked through
        /// reflection.
        /// </summary>
        private static SessionChangeDescription Session(SessionChangeReason reason, int id) =>
            (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { reason, id }, null);
    }
}
