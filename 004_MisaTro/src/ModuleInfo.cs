/*
 * Holds a single constant version string for the module.
 */
namespace MisaTro
{
	public class ModuleInfo
	{
		public const string Version = "20260909_0";
	}
}
