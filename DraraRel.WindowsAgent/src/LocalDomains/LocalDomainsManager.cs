/*
 * Decides which DNS servers should answer a name that falls under a local domain suffix, for one
 * address family. The factory builds one manager per protocol. Each manager starts with configured
 * and registry-listed suffixes as its global domains, and each AddInterface call feeds an
 * interface's DNS servers and suffixes into it. Interfaces with unique suffixes get their own
 * client and domain set, while every accepted interface adds its suffixes to the global set and
 * replaces the global client. Lookups try the per-interface sets first, in the order added, then
 * fall back to the global client.
 */
using System;
using System.Linq;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using System.Collections.Generic;
using log4net;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Common.Extensions;
using System.Net;
using ARSoft.Tools.Net.Dns;

namespace DraraRel.WindowsAgent.LocalDomains
{
  /// <summary>
  /// Holds the shared dependencies so that each Create call yields an independent manager bound to
  /// one protocol.
  /// </summary>
  public class LocalDomainsManagerFactory : ILocalDomainsManagerFactory
  {
    private readonly ILog _logger;
    private readonly IConfiguration _configuration;
    private readonly IWindowsRegistry _windowsRegistry;
    private readonly IDnsClientFactory _dnsClientFactory;
    private readonly INetworkAdapterProvider _networkAdapterProvider;
    private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;

    public LocalDomainsManagerFactory(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, IDnsClientFactory dnsClientFactory, INetworkAdapterProvider networkAdapterProvider, IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy)
    {
      _logger = logger;
      _configuration = configuration;
      _windowsRegistry = windowsRegistry;
      _dnsClientFactory = dnsClientFactory;
      _networkAdapterProvider = networkAdapterProvider;
      _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;
    }

    public ILocalDomainsManager Create(InterfaceProtocolType protocol)
    {
      return new LocalDomainsManager(protocol, _logger, _configuration, _windowsRegistry, _dnsClientFactory, _networkAdapterProvider, _inconclusiveDNSResolutionStrategy);
    }
  }

  public class LocalDomainsDnsClientWrapper
  {
    public LocalDomainsDnsClientWrapper(IDnsClientFactory dnsClientFactory, IEnumerable<IPAddress> servers, Int32 timeout, Boolean ignoreInconclusiveDNSResolution)
    {
      Client = dnsClientFactory.Create(servers, timeout, true, true, false, ignoreInconclusiveDNSResolution);
      Servers = string.Join(", ", servers.Select(o => o.ToString()));
    }

    /// <summary>
    /// Delegates client creation to the other constructor, then records the fake flag; the other
    /// constructor leaves Fake false.
    /// </summary>
    public LocalDomainsDnsClientWrapper(IDnsClientFactory dnsClientFactory, IEnumerable<IPAddress> servers, Int32 timeout, Boolean fake, Boolean ignoreInconclusiveDNSResolution) : this(dnsClientFactory, servers, timeout, ignoreInconclusiveDNSResolution)
    {
      Fake = fake;
    }

    public IDnsClientBase Client { get; }
    public String Servers { get; }
    public Boolean Fake { get; }
  }

  public class LocalDomainsManager : ILocalDomainsManager
  {
    private readonly ILog _logger;
    private readonly IConfiguration _configuration;
    private readonly IWindowsRegistry _windowsRegistry;
    private readonly IDnsClientFactory _dnsClientFactory;
    private readonly INetworkAdapterProvider _networkAdapterProvider;
    private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;
    private readonly InterfaceProtocolType _protocol;
    /// <summary>
    /// Per-interface suffix sets paired with their clients, kept in insertion order because lookups
    /// take the first match.
    /// </summary>
    private readonly IList<KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>> _perInterface;
    /// <summary>
    /// Null until the first accepted interface; each later accepted interface replaces it, so the
    /// last one wins.
    /// </summary>
    private LocalDomainsDnsClientWrapper _globalClients;

    public LocalDomainsManager(InterfaceProtocolType protocol, ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry, IDnsClientFactory dnsClientFactory, INetworkAdapterProvider networkAdapterProvider, IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy)
    {
      _protocol = protocol;
      _logger = logger;
      _configuration = configuration;
      _windowsRegistry = windowsRegistry;
      _dnsClientFactory = dnsClientFactory;
      _networkAdapterProvider = networkAdapterProvider;
      _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;

      // The registry value is a comma-separated suffix list; it is merged with the configured
      // local domains for this protocol to seed the global set.
      var domains = _windowsRegistry.GetKeyValue(WindowsRegistryKey.DNSDomainSuffixList, false).ToList(',');
      var locals = _configuration.LocalDomains(protocol).Concat(domains);  //and dnsSearchList (DNSDomainSuffixList)

      GlobalDomains = new LocalDomain(locals);
      OtherDomains = new Dictionary<String, LocalDomain>();
      _perInterface = new List<KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>>();
    }

    public LocalDomain GlobalDomains { get; }
    public IDictionary<String, LocalDomain> OtherDomains { get; }

    public void AddInterface(DefaultRouteInterfaceInfo interfaceInfo)
    {
      try
      {
        // Interfaces of the other family, or with no DNS servers, leave the manager unchanged.
        if (interfaceInfo.InterfaceProtocol != _protocol || interfaceInfo.DnsServers.IsEmpty())
        {
          return;
        }

        // Blank and duplicate entries are dropped, and strings that don't parse as IP addresses
        // are silently skipped.
        var servers = interfaceInfo.DnsServers.Where(o => o.IsNotEmpty())
                                              .Distinct()
                                              .Select(o =>
                                                      {
                                                        if (!IPAddress.TryParse(o, out IPAddress address))
                                                        {
                                                          return null;
                                                        }

                                                        return address;
                                                      }).Where(o => o != null);

        // Only servers of this manager's address family get a client, per interface or global.
        var ips = servers.Where(o => (Int32)o.AddressFamily == (Int32)_protocol);
        // The cast above compares raw enum values, so it relies on InterfaceProtocolType using the
        // same numbers as AddressFamily. A non-empty ips also guarantees the per-server timeout
        // divisions below never divide by zero.
        if (ips.IsNotEmpty())
        {
          SetSettingsPerInterface(interfaceInfo, ips);
          SetGlobalSettings(interfaceInfo, ips);
        }
      }
      catch (Exception e)
      {
        // Any failure is logged at debug level and swallowed, so one bad interface does not stop
        // later ones from being added.
        _logger.Debug("Add interface to the local domains manager", e);
      }
    }

    /// <summary>
    /// Only interfaces reporting unique suffixes get a dedicated client. Its timeout is the
    /// cumulative timeout split by integer division, e.g. 5000 across 2 servers gives 2500 each.
    /// </summary>
    private void SetSettingsPerInterface(DefaultRouteInterfaceInfo interfaceInfo, IEnumerable<IPAddress> ips)
    {
      if (interfaceInfo.UniqueDnsSuffixes.IsNotEmpty())
      {
        var domain = new LocalDomain();
        domain.AddDomains(interfaceInfo.UniqueDnsSuffixes);

        var client = new LocalDomainsDnsClientWrapper(_dnsClientFactory, ips, _configuration.ResolveDnsServersCumulativeTimeout / ips.Count(), interfaceInfo.Fake, _inconclusiveDNSResolutionStrategy.Ignore);
        _perInterface.Add(new KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>(domain, client));

        // Suffixes of fake interfaces are also collected under the interface name, merging
        // repeated additions for the same name.
        if (interfaceInfo.Fake)
        {
          if (!OtherDomains.ContainsKey(interfaceInfo.Name))
          {
            OtherDomains.Add(interfaceInfo.Name, new LocalDomain());
          }

          OtherDomains[interfaceInfo.Name].AddDomains(interfaceInfo.UniqueDnsSuffixes);
        }
      }
    }

    /// <summary>
    /// Non-empty, distinct suffixes join the global set. The global client is then rebuilt from
    /// this interface's servers alone.
    /// </summary>
    private void SetGlobalSettings(DefaultRouteInterfaceInfo interfaceInfo, IEnumerable<IPAddress> ips)
    {
      var dnsSuffixes = interfaceInfo.DnsSuffixes.IsNotEmpty() ? interfaceInfo.DnsSuffixes.Where(o => o.IsNotEmpty()).Distinct() : Enumerable.Empty<String>();
      if (dnsSuffixes.IsNotEmpty())
      {
        GlobalDomains.AddDomains(dnsSuffixes);
      }

      // Internal addresses sort ahead of the others, and OrderBy is stable, so [public A, internal
      // B, public C] becomes [B, A, C].
      var orderedIps = ips.OrderBy(ip => _networkAdapterProvider.IsInternalIpAddress(ip) ? 0 : 1);
      _globalClients = new LocalDomainsDnsClientWrapper(_dnsClientFactory, orderedIps, _configuration.ResolveDnsServersCumulativeTimeout / orderedIps.Count(), _inconclusiveDNSResolutionStrategy.Ignore);
    }

    public Boolean IsLocalDomain(String domain)
    {
      // Checks the per-interface sets and then the global set; an empty name is never local.
      return domain.IsNotEmpty() && (_perInterface.Any(o => o.Key.IsLocalDomain(domain)) || GlobalDomains.IsLocalDomain(domain));
    }

    public LocalDomainsDnsClientWrapper GetLocalDomainClients(String domain)
    {
      if (domain.IsNotEmpty())
      {
        // Per-interface matches win over global ones, and among them the earliest added interface
        // wins.
        if (_perInterface.Any(o => o.Key.IsLocalDomain(domain)))
        {
          return _perInterface.First(o => o.Key.IsLocalDomain(domain)).Value;
        }

        // If the name is global but no interface has been accepted yet, this returns the
        // still-null global client.
        if (GlobalDomains.IsLocalDomain(domain))
        {
          return _globalClients;
        }
      }

      // Null tells the caller the name is not local.
      return null;
    }
  }

  public class LocalDomain
  {
    /// <summary>
    /// Starts null and grows as a lazily concatenated sequence. Entries are cleaned, dot-prefixed
    /// and unique, and kept in insertion order.
    /// </summary>
    private IEnumerable<String> _domains;

    public LocalDomain()
    {
    }

    public LocalDomain(IEnumerable<String> domains)
    {
      AddDomains(domains);
    }

    public void AddDomains(IEnumerable<String> domains)
    {
      if (domains.IsEmpty())
      {
        return;
      }

      foreach (var domain in domains)
      {
        AddDomain(domain);
      }
    }

    public void AddDomain(String domain)
    {
      // Each suffix is stored as "." plus its cleaned form, e.g. a cleaned "corp.local" becomes
      // ".corp.local". Names that clean to empty are ignored, and duplicates are not re-added.
      var cleanDomain = domain.CleanDomain();
      if (cleanDomain.IsNotEmpty())
      {
        var newDomain = "." + cleanDomain;
        if (_domains.IsEmpty() || !_domains.Contains(newDomain))
        {
          _domains = (_domains ?? Enumerable.Empty<String>()).Concat(new String[] { newDomain });
        }
      }
    }

    public Boolean IsLocalDomain(String domain)
    {
      if (!domain.IsNotEmpty() || !_domains.IsNotEmpty())
      {
        return false;
      }

      // The query gets a leading dot and is lowercased before a suffix test. "host.corp.local" and
      // "corp.local" both match ".corp.local", but "mycorp.local" does not, since ".mycorp.local"
      // doesn't end with it. Stored entries are compared as stored.
      return _domains.Any(o => ("." + domain).ToLowerInvariant().EndsWith(o));
    }

    public IEnumerable<String> GetSortedDomains()
    {
      if (!_domains.IsNotEmpty())
      {
        return Enumerable.Empty<String>();
      }

      // Shortest suffix first, with ties ordered alphabetically, e.g. ".lan" before ".corp.lan"
      // before ".home.local".
      return _domains.OrderBy(o => o.Length).ThenBy(o => o);
    }
  }
}
