/*
 * Copies a WMI result collection into a new array, or into a list built from that array. A null or
 * empty collection gives an empty array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class ManagementObjectCollectionExtension
    {
        public static IEnumerable<ManagementObject> ToList(this ManagementObjectCollection @this)
        {
            return @this.ToArray().ToList();
        }

        public static ManagementObject[] ToArray(this ManagementObjectCollection @this)
        {
            if (@this != null && @this.Count > 0)
            {
                // Sized from Count so that CopyTo, starting at index 0, fills every slot.
                var result = new ManagementObject[@this.Count];

                @this.CopyTo(result, 0);

                return result;
            }
            return new ManagementObject[0];
        }
    }
}
