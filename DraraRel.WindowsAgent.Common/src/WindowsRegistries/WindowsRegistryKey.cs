/*
 * Collects registry value names as shared string constants, so code reading and writing the same
 * setting uses one spelling. Each constant's text is the value name stored in the registry.
 * Windows compares registry value names without regard to case.
 */
namespace DraraRel.WindowsAgent.Common.WindowsRegistries
{
  public class WindowsRegistryKey
  {
    public const string Hostname = "Hostname";
    public const string Username = "Username";
    public const string Address = "Address";
    public const string TrayIcon = "TrayIcon";
    public const string TrayIconUpdateStatusInterval = "TrayIconUpdateStatusInterval";
    public const string Version = "Version";
    public const string LastApiSync = "LastApiSync";
    public const string NetworkKey = "NetworkKey";
    public const string ClientId = "ClientId";
    public const string OrganizationId = "OrganizationId";
    public const string OrganizationSeed = "OrganizationSeed";
    public const string Status = "Status";
    /// <summary>
    /// The stored name is the string "AddressIPv6", whatever the constant's own casing.
    /// </summary>
    public const string AddressIpv6 = "AddressIPv6";
    public const string UpstreamOrder = "UpstreamOrder";
    /// <summary>
    /// Declared as a static field rather than a const, so it can't be used where a constant is
    /// required and can be reassigned at runtime.
    /// </summary>
    public static string UseDhcpFallbackWhenRestoring = "UseDhcpFallbackWhenRestoring";
    public const string DNSDomainSuffixList = "DNSDomainSuffixList";
    public const string Registered = "Registered";
    public const string Tags = "Tags";
    public const string InstallARPSystemComponent = "InstallARPSystemComponent";
    public const string IgnoreVpnInterfaces = "IgnoreVpnInterfaces";
    public const string IgnoreVpnInterfacesServerValue = "IgnoreVpnInterfacesServerValue";
    public const string IgnoreVpnInterfacesNames = "IgnoreVpnInterfacesNames";
    public const string IgnoreVpnInterfacesDescriptions = "IgnoreVpnInterfacesDescriptions";
    public const string InterfaceInfo = "InterfaceInfo";
    public const string CumulativeInterfaceInfo = "CumulativeInterfaceInfo";
    public const string UpstreamIpVersion = "UpstreamIpVersion";
    public const string IgnoreInconclusiveDNSResolution = "IgnoreInconclusiveDNSResolution";
    public const string DiagnosticsSharingEnabled = "DiagnosticsSharingEnabled";
    public const string RemoteDiagnosticsEnabled = "RemoteDiagnosticsEnabled";
    public const string IncludeLocalResolversEdnsRecords = "IncludeLocalResolversEdnsRecords";
    public const string EnableHyperVSupport = "EnableHyperVSupport";
    public const string LastRemoteDiagnosticsRequest = "LastRemoteDiagnosticsRequest";
    /// <summary>
    /// Each name here is only a string. The value kind written for it depends on the type handed to
    /// SetKeyValue.
    /// </summary>
    public const string Running = "Running";
  }
}
