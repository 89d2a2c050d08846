using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using Unity;
using Xunit;

namespace DraraRel.WindowsAgent.Tests
{
    /// <summary>
    /// Each test gets the agent as its own UnityConfig joins it, on a clean test registry key and
    /// adapter state; the proxy is disposed afterwards so the next test can bind its address.
    /// </summary>
    [Collection("agent")]
    public abstract class AgentTestBase : IDisposable
    {
        protected readonly CloudFixture Cloud;
        protected readonly IUnityContainer Container;
        protected readonly WindowsAgent Agent;
        protected readonly System.Collections.Generic.List<IUnityContainer> Others = new System.Collections.Generic.List<IUnityContainer>();

        protected AgentTestBase(CloudFixture cloud)
        {
            Cloud = cloud;
            cloud.ResetMachine();
            Configuration._systemIsSleeping = false;
            Container = UnityConfig.RegisterComponents();
            Agent = (WindowsAgent)Container.Resolve<IWindowsAgent>();
        }

        protected T Resolve<T>() => Container.Resolve<T>();

        /// <summary>
        /// Calls one of the service's protected callbacks (OnStart, OnStop, OnPause, ...).
        /// </summary>
        protected void Service(string callback, params object[] args)
        {
            typeof(WindowsAgent).GetMethod(callback, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Agent, args);
        }

        /// <summary>
        /// Registers through the stand-in and starts the proxy, as OnStart does.
        /// </summary>
        protected void StartRegistered()
        {
            Cloud.SetRegistry("NetworkKey", "test-network-key");
            Service("OnStart", new object[] { new string[0] });
            CloudFixture.WaitUntil(() => Cloud.GetRegistry("Running") == "1" && Cloud.GetRegistry("Address") == CloudFixture.ListeningAddress);
        }

        protected static DnsMessage Query(string name, RecordType type)
        {
            var client = new DnsClient(IPAddress.Parse(CloudFixture.ListeningAddress), 5000, 53, null, true);
            return client.Resolve(DomainName.Parse(name), type);
        }

        protected static string FirstAddress(DnsMessage answer) =>
            answer?.AnswerRecords.OfType<ARecord>().FirstOrDefault()?.Address.ToString();

        public void Dispose()
        {
            foreach (var container in Others.Concat(new[] { Container }))
                container.Resolve<IDnsProxy>().Dispose();
        }
    }
}
