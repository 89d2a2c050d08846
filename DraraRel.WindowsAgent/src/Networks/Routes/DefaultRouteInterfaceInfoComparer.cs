/*
 * Decides when two default-route entries stand for the same adapter and protocol. The hash uses
 * only index and protocol, so entries that are equal under Equals always hash alike.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    /// <summary>
    /// Same adapter for the same protocol: index, protocol and adapter id match.
    /// </summary>
    public class DefaultRouteInterfaceInfoComparer : IEqualityComparer<DefaultRouteInterfaceInfo>
    {
        public virtual bool Equals(DefaultRouteInterfaceInfo info1, DefaultRouteInterfaceInfo info2)
        {
            if (ReferenceEquals(info1, info2))
                return true;
            if (info1 == null || info2 == null)
                return false;

            return info1.Index == info2.Index &&
                   info1.InterfaceProtocol == info2.InterfaceProtocol &&
                   info1.Guid == info2.Guid;
        }

        public virtual int GetHashCode(DefaultRouteInterfaceInfo obj)
        {
            // Guid is left out of the hash, so entries differing only by Guid share a hash, and
            // Equals still tells them apart.
            return obj == null ? 0 : obj.Index ^ (int)obj.InterfaceProtocol;
        }
    }
}
