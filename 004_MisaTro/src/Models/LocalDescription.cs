/*
 * Plain data holder for a video description and an optional audio one.
 */
namespace MisaTro.Models
{
    public class LocalDescription
    {
        public string video { get; set; } = string.Empty;
        public string? audio { get; set; }
    }
}
