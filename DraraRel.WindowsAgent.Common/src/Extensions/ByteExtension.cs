/*
 * Classifies one byte as a line end (CR or LF) or as whitespace, which also includes tab and
 * space.
 */
namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class ByteExtension
    {
        public static bool IsLineEnd(this byte @this)
        {
            return @this == '\r' || @this == '\n';
        }

        public static bool IsWhiteSpace(this byte @this)
        {
            return @this.IsLineEnd() || @this == '\t' || @this  == ' ';
        }
    }
}
