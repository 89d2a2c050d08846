/*
 * Null-tolerant helpers for emptiness, overlap and containment checks on sequences. The
 * IEnumerable versions treat a null receiver as empty through OrEmpty. The ICollection overloads
 * are chosen by C# when the receiver, or both arguments, are collections.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class CollectionExtension
    {
        public static bool IsEmpty<T>(this IEnumerable<T> @this)
        {
            return @this == null || !@this.Any();
        }

        public static bool IsNotEmpty<T>(this IEnumerable<T> @this)
        {
            return !@this.IsEmpty();
        }

        public static bool IsIntersect<T>(this IEnumerable<T> @this, IEnumerable<T> enumerable)
        {
            return @this.OrEmpty().Any(o => enumerable.Contains(o));
        }

        public static bool IsNotIntersect<T>(this IEnumerable<T> @this, IEnumerable<T> enumerable)
        {
            return !@this.IsIntersect(enumerable);
        }

        public static bool ContainAllItems<T>(this IEnumerable<T> @this, IEnumerable<T> enumerable)
        {
            // True when no item of the argument is missing from @this, e.g. {1,2} against {1}
            // gives true and {1} against {1,2} gives false.
            return !enumerable.Except(@this.OrEmpty()).Any();
        }

        public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> @this)
        {
            return @this ?? Enumerable.Empty<T>();
        }

        #region ICollection

        /// <summary>
        /// Forwards to the IEnumerable version, so a null collection still counts as empty.
        /// </summary>
        public static bool IsEmpty<T>(this ICollection<T> @this)
        {
            return @this.AsEnumerable().IsEmpty();
        }

        public static bool IsNotEmpty<T>(this ICollection<T> @this)
        {
            return !@this.IsEmpty();
        }

        /// <summary>
        /// Unlike the IEnumerable overload, a null receiver is not replaced by an empty sequence,
        /// so Any throws on it.
        /// </summary>
        public static bool IsIntersect<T>(this ICollection<T> @this, ICollection<T> enumerable)
        {
            return @this.Any(o => enumerable.Contains(o));
        }

        public static bool IsNotIntersect<T>(this ICollection<T> @this, ICollection<T> enumerable)
        {
            return !@this.IsIntersect(enumerable);
        }

        #endregion
    }
}
