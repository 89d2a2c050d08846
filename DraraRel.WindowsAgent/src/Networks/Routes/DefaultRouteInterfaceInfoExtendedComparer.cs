/*
 * Extends the base comparison of default-route interface entries, so that two entries match only
 * when the base comparer agrees and both their IPv4 and IPv6 addresses are equal; the hash adds
 * those same addresses to the base hash.
 */
using System;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public class DefaultRouteInterfaceInfoExtendedComparer : DefaultRouteInterfaceInfoComparer
    {
        public override bool Equals(DefaultRouteInterfaceInfo info1, DefaultRouteInterfaceInfo info2)
        {
            // The address checks run only after the base comparison succeeds, because && stops at
            // the first false.
            return base.Equals(info1, info2) && 
                   info1.IpV4Address == info2.IpV4Address &&
                   info1.IpV6Address == info2.IpV6Address;
        }

        public override int GetHashCode(DefaultRouteInterfaceInfo obj)
        {
            // A null entry, like a missing address, hashes to zero.
            if (obj == null)
                return 0;

            return 
                base.GetHashCode(obj) ^
                (obj.IpV4Address?.GetHashCode() ?? 0) ^
                (obj.IpV6Address?.GetHashCode() ?? 0);
        }
    }
}
