/*
 * Builds the Unity dependency-injection container that maps each tray-icon interface to a concrete
 * class: tray icon and menu, registry access, DNS resolution, configuration, JSON, process and
 * file helpers, and the diagnostics runner, form, zip and upload types. Callers resolve their
 * entry types from the returned container, and Unity fills constructor arguments from these
 * mappings. Each interface a registered constructor asks for must therefore be mapped here; for
 * example, DnsServerResolver needs IConfiguration, IWindowsRegistry, IDnsClientFactory and
 * IJsonSerializer, all listed below.
 */
using DraraRel.WindowsAgent.Common.Diagnostics;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using DraraRel.WindowsAgent.TrayIcon.Forms;
using DraraRel.WindowsAgent.TrayIcon.TrayIcons;
using DraraRel.WindowsAgent.TrayIcon.WindowsRegistries;
using log4net;

namespace DraraRel.WindowsAgent.TrayIcon.Configurations
{
    public static class UnityConfig
    {
        public static Unity.IUnityContainer RegisterComponents()
        {
            var container = new Unity.UnityContainer();
            // No lifetime manager is passed, so Unity's default transient lifetime applies: every
            // Resolve and every injected argument gets a new instance, and state such as
            // DnsServerResolver's client cache is not shared between resolutions.
            container.RegisterType<IApplicationRunner, ApplicationRunner>();
            container.RegisterType<ITrayIconChecker, TrayIconChecker>();
            container.RegisterType<ITrayIconContext, TrayIconContext>();
            container.RegisterType<ITrayIconApplication, TrayIconApplication>();
            container.RegisterType<ITrayIconContextMenu, TrayIconContextMenu>();
            container.RegisterType<IWindowsRegistry, WindowsRegistry>();
            container.RegisterType<IDnsServerResolver, DnsServerResolver>();
            // Any class that takes an ILog receives a DummyLogger from this container.
            container.RegisterType<ILog, DummyLogger>();
            container.RegisterType<IDnsClientFactory, DnsClientFactory>();
            container.RegisterType<ITrayIconStatusManager, TrayIconStatusManager>();
            container.RegisterType<IConfiguration, Configuration>();
            container.RegisterType<IJsonSerializer, JsonSerializer>();
            container.RegisterType<IEnvironmentProvider, EnvironmentProvider>();
            container.RegisterType<IProcessExecuter, ProcessExecuter>();
            container.RegisterType<IFileManager, FileManager>();
            container.RegisterType<IDiagnosticsRunner, DiagnosticsRunner>();
            container.RegisterType<IDiagnosticsForm, DiagnosticsForm>();
            container.RegisterType<IZipProvider, ZipProvider>();
            container.RegisterType<IDiagnosticsUploader, DiagnosticsUploader>();
            return container;
        }
    }
}
