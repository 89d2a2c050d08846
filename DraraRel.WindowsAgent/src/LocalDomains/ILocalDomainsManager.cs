/*
 * Local-domain lookup contract: a global LocalDomain, other domains keyed by name, registration of
 * default-route interfaces, a check for whether a domain is local, and retrieval of its DNS
 * clients.
 */
using System.Collections.Generic;
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Networks.Routes;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public interface ILocalDomainsManager
    {
        LocalDomain GlobalDomains { get; }

        IDictionary<string, LocalDomain> OtherDomains { get; }

        void AddInterface(DefaultRouteInterfaceInfo interfaceInfo);

        bool IsLocalDomain(string domain);

        LocalDomainsDnsClientWrapper GetLocalDomainClients(string domain);
    }
}
