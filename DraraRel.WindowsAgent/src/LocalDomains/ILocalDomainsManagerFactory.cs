/*
 * Factory returning an ILocalDomainsManager for the InterfaceProtocolType passed to Create.
 */
using DraraRel.WindowsAgent.Common.Network.Interfaces;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public interface ILocalDomainsManagerFactory
    {
        ILocalDomainsManager Create(InterfaceProtocolType protocol);
    }
}
