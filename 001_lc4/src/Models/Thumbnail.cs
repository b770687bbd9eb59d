/*
 * Pairs a thumbnail image path with its start time.
 */
namespace lc4.Models
{
    public class Thumbnail
    {
        public long start_time { get; set; }
        public string path { get; set; } = string.Empty;
    }
}
