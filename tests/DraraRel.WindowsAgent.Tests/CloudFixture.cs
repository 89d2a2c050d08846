/*
 * Starts one cloud server process for the whole agent collection and gives tests helpers to reach
 * it and the machine's state. The constructor finds the repository root and creates a fresh temp
 * state folder. Before anything starts, it points the WMI, msiexec and cmd environment variables
 * into that folder and puts the host programs first on PATH. It then launches the process and
 * blocks until the first output line says it is listening. ResetMachine runs once from the
 * constructor and again from each test's base constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraraRel.WindowsAgent.Tests
{
    /// <summary>
    /// Starts the cloud stand-in (stubs/cloud) on the loopback addresses the test App.config names,
    /// seeds the adapters' original DNS server (127.0.0.62) in the WMI stand-in's state file and
    /// puts the host-program stand-ins on PATH. Tests share it and run one after another.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        /// <summary>
        /// The proxy's listening address, the adapters' original DNS server and the local resolver.
        /// The last two are also passed to the process as --original and --local.
        /// </summary>
        public const string ListeningAddress = "127.0.0.64";
        public const string OriginalDnsServer = "127.0.0.62";
        public const string LocalResolver = "127.0.0.63";
        private const string ApiUrl = "http://127.0.0.60:18080";
        private readonly Process _process;

        public CloudFixture()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until one holds the solution file. TrimEnd('/')
            // makes GetDirectoryName drop the last folder rather than only a trailing slash.
            while (!File.Exists(Path.Combine(Root, "DraraRel.WindowsAgent.sln")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            // A new GUID folder keeps each fixture's state apart; Dispose deletes it.
            StateDir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(StateDir);
            WmiStateFile = Path.Combine(StateDir, "wmi.json");
            MsiexecLog = Path.Combine(StateDir, "msiexec.log");
            Environment.SetEnvironmentVariable("SYSTEM_MANAGEMENT_STATE", WmiStateFile);
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", MsiexecLog);
            Environment.SetEnvironmentVariable("CMD_LOG", Path.Combine(StateDir, "cmd.log"));
            // The host programs folder is prepended with ':' as separator, so its programs win
            // over same-named ones later on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "host") + ":" + Environment.GetEnvironmentVariable("PATH"));
            log4net.Config.XmlConfigurator.Configure();
            ResetMachine();

            _process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Root, "stubs", "cloud", "cloud_standin.py")}\" --state \"{Path.Combine(StateDir, "cloud")}\" " +
                $"--http 127.0.0.60:18080 --upstream 127.0.0.61 --original {OriginalDnsServer} --local {LocalResolver}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadLine blocks until the process writes a line; null means its output ended first.
            var line = _process.StandardOutput.ReadLine();
            Assert.True(line != null && line.Contains("listening"), "cloud stand-in did not start: " + line);
        }

        public string Root { get; }
        public string StateDir { get; }
        public string WmiStateFile { get; }
        public string MsiexecLog { get; }

        /// <summary>
        /// Clears the agent's test registry key and the adapters' DNS settings, and resets the
        /// stand-in's settings and logs.
        /// </summary>
        public void ResetMachine()
        {
            // Passing false means a missing key is no error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DraraRel\WindowsAgentTests", false);
            // Every adapter ('*') starts with the original DNS server as its only DNS server.
            File.WriteAllText(WmiStateFile,
                "{\"Win32_NetworkAdapterConfiguration\":{\"*\":{\"DNSServerSearchOrder\":[\"" + OriginalDnsServer + "\"]}}}");
            // During the constructor's call, _process is still null because the process has not
            // started, so the admin calls are skipped.
            if (_process != null)
            {
                Admin("config", new { reset = true });
                Admin("clear_logs", new { });
            }
        }

        public void SetRegistry(string name, string value)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\DraraRel\WindowsAgentTests", name, value);
        }

        public string GetRegistry(string name)
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\DraraRel\WindowsAgentTests", name, null)?.ToString();
        }

        /// <summary>
        /// Calls one of the stand-in's admin endpoints: POST with a body, GET without.
        /// </summary>
        public JToken Admin(string endpoint, object body = null)
        {
            using (var client = new WebClient())
            {
                var url = $"{ApiUrl}/_admin/{endpoint}";
                var text = body == null
                    ? client.DownloadString(url)
                    : client.UploadString(url, JsonConvert.SerializeObject(body));
                // DateParseHandling.None keeps timestamps such as updated_at as the exact strings
                // sent, so tests can compare them as text.
                return JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
        }

        /// <summary>
        /// The DNS queries the stand-in's servers logged for a name.
        /// </summary>
        public JToken[] DnsLog(string name) => Admin("dns?name=" + name).ToArray();

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            // Polls every 200 ms, so the default 20 seconds allows about 100 checks before the
            // Assert fails the test.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Each cleanup step swallows its own failure so the later steps still run.
            try { _process.Kill(); } catch { }
            try { Directory.Delete(StateDir, true); } catch { }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DraraRel\WindowsAgentTests", false);
        }
    }

    /// <summary>
    /// Every test class in the agent collection shares this one CloudFixture, and xUnit runs them
    /// one after another.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<CloudFixture>
    {
    }
}
