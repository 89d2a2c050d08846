/*
 * Fills the public properties of an object from a WMI object by matching property names.
 */
using System.Management;
using System.Reflection;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class ObjectExtension
    {
        public static void SetPropertyValues<T>(this T @this, ManagementBaseObject mo)
        {
            if (mo == null)
            {
                return;
            }

            // GetType returns the runtime type, so properties declared on a derived class are
            // filled too.
            foreach (var property in @this.GetType().GetProperties())
            
            {
                // Each property is set on its own. Any exception from reading or setting is
                // swallowed, so that property keeps its prior value and the loop goes on.
                try
                {
                    // DateTime properties are parsed from WMI's DMTF date strings by the
                    // converter.
                    if (property.PropertyType == typeof(System.DateTime))
                    {
                         property.SetValue(@this, ManagementDateTimeConverter.ToDateTime(mo[property.Name]?.ToString()));
                    }
                    else
                    {
                        property.SetValue(@this, mo[property.Name]);
                    }
                }
                catch { }
            }
        }
    }
}
