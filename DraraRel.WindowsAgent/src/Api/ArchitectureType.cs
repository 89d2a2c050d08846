namespace DraraRel.WindowsAgent.Api
{
    /// <summary>
    ///     https://msdn.microsoft.com/en-us/library/aa394373(v=vs.85).aspx
    /// </summary>
    public class ArchitectureType
    {
        /// <summary>
        ///     arm64
        /// </summary>
        public const string ARM64 = "arm64";

        /// <summary>
        ///     x86_64
        /// </summary>
        public const string x64 = "x86_64";
    }
}
