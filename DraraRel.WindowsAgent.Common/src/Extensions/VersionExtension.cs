using System;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class VersionExtension
    {
        public static bool Equal(this Version @this, Version version)
        {
            var rev1 = @this.Revision != -1 ? @this.Revision : 0;
            var rev2 = version.Revision != -1 ? version.Revision : 0;

            return @this.Major == version.Major
                && @this.Minor == version.Minor
                && @this.Build == version.Build
                && rev1 == rev2;
        }

        /// <summary>
        /// A missing revision (-1) counts as 0. Build is compared as it is, so an undefined build
        /// of -1 sorts below 0.
        /// </summary>
        public static bool Greater(this Version @this, Version version)
        {
            var rev1 = @this.Revision != -1 ? @this.Revision : 0;
            var rev2 = version.Revision != -1 ? version.Revision : 0;

            // For 2.0 against 1.9.9, Major 2 > 1 decides it at once; Minor and Build are never
            // reached.
            if (@this.Major > version.Major 
                || (@this.Major == version.Major && @this.Minor > version.Minor)
                || (@this.Major == version.Major && @this.Minor == version.Minor && @this.Build > version.Build))
            {
                return true;
            }

            if (@this.Major == version.Major && @this.Minor == version.Minor && @this.Build == version.Build && rev1 > rev2)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Mirrors Greater with every comparison reversed; a version is never both Less and Greater
        /// than another.
        /// </summary>
        public static bool Less(this Version @this, Version version)
        {
            var rev1 = @this.Revision != -1 ? @this.Revision : 0;
            var rev2 = version.Revision != -1 ? version.Revision : 0;

            if (@this.Major < version.Major 
                || (@this.Major == version.Major && @this.Minor < version.Minor)
                || (@this.Major == version.Major && @this.Minor == version.Minor && @this.Build < version.Build))
            {
                return true;
            }

            if (@this.Major == version.Major && @this.Minor == version.Minor && @this.Build == version.Build && rev1 < rev2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Equal is tried first, so Greater runs only when the versions differ.
        /// </summary>
        public static bool EqualOrGreater(this Version @this, Version version)
        {
            return @this.Equal(version) || @this.Greater(version);
        }

        public static bool EqualOrLess(this Version @this, Version version)
        {
            return @this.Equal(version) || @this.Less(version);
        }
    }
}
