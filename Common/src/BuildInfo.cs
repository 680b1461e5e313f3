/*
 * Holds compile-time constants giving the build configuration and assembly version strings.
 */
namespace Common
{
    public class BuildInfo
    {
        public const string Configuration = "RELEASE";
        public const string AssemblyVersion = "1.0.95.0";
        public const string AssemblyFileVersion = "1.0.95.0";
    }
}
