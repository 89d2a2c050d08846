/*
 * Builds the agent's Unity container. RegisterComponents maps each interface the agent resolves to
 * one implementation, and for each mapping chooses whether the container keeps one shared instance
 * or builds a new one on every resolve. It then hands the filled container to the caller. Nothing
 * is constructed here: Unity creates each object when it is first resolved and fills its
 * constructor arguments from these same mappings, so the order of the lines below does not matter.
 */
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Api.Builders;
using DraraRel.WindowsAgent.Api.ErrorHandlers;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Diagnostics;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Dns.Queries;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Security;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Windows;
using DraraRel.WindowsAgent.WindowsRegistries;
using log4net;
using Unity;

namespace DraraRel.WindowsAgent.Configurations
{
    public static class UnityConfig
    {
        /// <summary>
        /// Classes that keep state or hold back-references to each other are singletons, so every
        /// part of the agent works on the same proxy, host manager, checker and client. The rest
        /// are built anew for each resolve. ILog resolves to the agent's log4net logger.
        /// </summary>
        public static Unity.IUnityContainer RegisterComponents()
        {
            // The caller owns the returned container and the singletons it will create. Each call
            // to RegisterComponents makes a separate container, so resolving from two of them
            // would give two proxies, two clients and two host managers.
            var container = new Unity.UnityContainer();
            // The factory runs when ILog is resolved and names the logger after the WindowsAgent
            // type, so every class that takes an ILog logs under that one logger name, whichever
            // class it is.
            container.RegisterFactory<ILog>(c => LogManager.GetLogger(typeof(WindowsAgent)));
            container.RegisterSingleton<IWindowsAgent, WindowsAgent>();
            container.RegisterSingleton<IConfiguration, Configuration>();
            container.RegisterSingleton<IWindowsRegistry, WindowsRegistry>();
            container.RegisterSingleton<IEventLogger, EventLogger>();
            // DnsProxy, LocalHostManager, QueryProcessor and DnsServersReachabilityChecker have to
            // stay singletons together. The proxy's constructor writes back-references into the
            // host manager, query processor and checker it receives, and those links reach the
            // rest of the agent only when every class resolves those same instances.
            container.RegisterSingleton<IDnsProxy, DnsProxy>();
            container.RegisterSingleton<ILocalHostManager, LocalHostManager>();
            container.RegisterSingleton<IQueryProcessor, QueryProcessor>();
            container.RegisterSingleton<IEdns0OptionsProvider, Edns0OptionsProvider>();
            container.RegisterSingleton<IDnsServersReachabilityChecker, DnsServersReachabilityChecker>();
            container.RegisterSingleton<IIpVersionDetector, IpVersionDetector>();
            container.RegisterSingleton<ILocalDomainsSynchronizer, LocalDomainsSynchronizer>();
            container.RegisterSingleton<IRemoteDiagnosticsRunner, RemoteDiagnosticsRunner>();
            container.RegisterSingleton<IDiagnosticsRunner, DiagnosticsRunner>();
            container.RegisterSingleton<IClient, Client>();
            container.RegisterSingleton<IWindowsAgentRegistrator, WindowsAgentRegistrator>();
            container.RegisterSingleton<IAutoUpdateRunner, AutoUpdateRunner>();
            container.RegisterSingleton<IDiagnosticsDownloader, DiagnosticsDownloader>();
            // From here on each resolve builds a new instance. Two classes that ask for the same
            // interface get separate objects, and anything stored on one of them is not seen
            // through the other.
            container.RegisterType<IApiAgent, ApiAgent>();
            container.RegisterType<IApiRequestor, ApiRequestor>();
            container.RegisterType<IApiRequestBuilder, ApiRequestBuilder>();
            container.RegisterType<IApiErrorHandler, ApiErrorHandler>();
            container.RegisterType<IUniqueMachineIdentifier, UniqueMachineIdentifier>();
            container.RegisterType<IManagementInstrumentation, ManagementInstrumentation>();
            container.RegisterType<IManagementObjectProvider, ManagementObjectProvider>();
            container.RegisterType<INetworkAdapterProvider, NetworkAdapterProvider>();
            container.RegisterType<INetworkListenersProvider, NetworkListenersProvider>();
            container.RegisterType<INetworkRoutesProvider, NetworkRoutesProvider>();
            container.RegisterType<INetworkInterfaceProvider, NetworkInterfaceProvider>();
            container.RegisterType<IRouteInterfaceInfoBuilder, RouteInterfaceInfoBuilder>();
            container.RegisterType<IRouteInterfaceInfoSerializer, RouteInterfaceInfoSerializer>();
            container.RegisterType<IRouteInterfaceInfoStorage, RouteInterfaceInfoStorage>();
            container.RegisterType<IDnsServersManager, DnsServersManager>();
            container.RegisterType<IDnsSettingsManager, DnsSettingsManager>();
            container.RegisterType<IDnsRegistryCleaner, DnsRegistryCleaner>();
            container.RegisterType<IAddressPinger, AddressPinger>();
            container.RegisterType<IDnsClientFactory, DnsClientFactory>();
            container.RegisterType<IInconclusiveDNSResolutionStrategy, InconclusiveDNSResolutionStrategy>();
            container.RegisterType<ILocalDomainsManagerFactory, LocalDomainsManagerFactory>();
            container.RegisterType<IEnvironmentProvider, EnvironmentProvider>();
            container.RegisterType<IUserAccountProvider, UserAccountProvider>();
            container.RegisterType<IWin32Api, Win32Api>();
            container.RegisterType<IPgpEncryptor, PgpEncryptor>();
            container.RegisterType<ICertificateValidator, CertificateValidator>();
            container.RegisterType<IProcessExecuter, ProcessExecuter>();
            container.RegisterType<IFileManager, FileManager>();
            container.RegisterType<IJsonSerializer, JsonSerializer>();
            container.RegisterType<IZipProvider, ZipProvider>();
            container.RegisterType<IDiagnosticsUploader, DiagnosticsUploader>();
            // The container is returned without resolving anything, so a mapping whose
            // implementation cannot be built fails only at the first resolve that needs it.
            return container;
        }
    }
}
