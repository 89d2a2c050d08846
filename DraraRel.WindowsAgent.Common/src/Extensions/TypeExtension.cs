/*
 * Conversion helpers. To and TryTo use Convert.ChangeType, and CastAny copies a value into another
 * type through a JSON round trip. The ToList overloads split a string and convert each piece. The
 * Try forms return the type's default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class TypeExtension
    {
        public static T To<T>(this object @this)
        {
            return (T) Convert.ChangeType(@this, typeof(T));
        }

        public static T TryTo<T>(this object @this)
        {
            try
            {
                return @this.To<T>();
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Works between unrelated types whose JSON shapes match, for example an anonymous object
        /// into a class with the same property names.
        /// </summary>
        public static T CastAny<T>(this object @this)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(@this));
        }

        public static T TryCastAny<T>(this object @this)
        {
            try
            {
                return @this.CastAny<T>();
            }
            catch
            {
                return default;
            }
        }

        public static IEnumerable<string> ToList(this string @this, char delimiter)
        {
            return @this.ToList<string>(delimiter);
        }

        public static IEnumerable<T> ToList<T>(this string @this, char delimiter)
        {
            return @this.ToList<T>(new[] {delimiter});
        }

        public static IEnumerable<string> ToList(this string @this, char[] delimiters)
        {
            return @this.ToList<string>(delimiters);
        }

        /// <summary>
        /// Empty or whitespace input gives an empty sequence. The Select is lazy, so pieces are
        /// converted on each enumeration. A piece that fails to convert becomes default, so "1,x"
        /// read as int gives 1, 0.
        /// </summary>
        public static IEnumerable<T> ToList<T>(this string @this, char[] delimiters)
        {
            var result = Enumerable.Empty<T>();

            if (@this.IsNotEmpty())
            {
                result = @this.Split(delimiters).Select(o => o.TryTo<T>());
            }
            return result;
        }
    }
}
