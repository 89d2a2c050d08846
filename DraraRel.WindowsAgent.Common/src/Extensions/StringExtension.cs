/*
 * String helpers in which "empty" means null, empty or whitespace only, plus UTF-8 Base64
 * conversion and byte encoding.
 */
using System.Text;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class StringExtension
    {
        public static bool IsEmpty(this string @this)
        {
            return string.IsNullOrWhiteSpace(@this);
        }

        public static bool IsNotEmpty(this string @this)
        {
            return !@this.IsEmpty();
        }

        /// <summary>
        /// Empty input, including whitespace only, comes back unchanged. Otherwise, input that is
        /// not valid Base64 throws FormatException.
        /// </summary>
        public static string FromBase64(this string @this)
        {
            if (!@this.IsNotEmpty())
            {
                return @this;
            }

            var bytes = System.Convert.FromBase64String(@this);

            return Encoding.UTF8.GetString(bytes);
        }

        public static string ToBase64(this string @this)
        {
            if (!@this.IsNotEmpty())
            {
                return @this;
            }

            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(@this));
        }

        /// <summary>
        /// Unlike the Base64 methods, empty input gives null here rather than the input itself.
        /// </summary>
        public static byte[] ToBytes(this string @this)
        {
            return @this.IsNotEmpty() ? Encoding.UTF8.GetBytes(@this) : null;
        }
    }
}
