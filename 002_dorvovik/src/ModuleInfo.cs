/*
 * Declares one constant version string and nothing else.
 */
namespace dorvovik
{
    public class ModuleInfo
    {
        public const string Version = "20260903_0";
    }
}
