/*
 * Rendering preference with two choices; Auto is the zero default value.
 */
namespace lc4.Views.Controls
{
    public enum GpuPreference
    {
        Auto,
        ForceSoftware,
    }
}
