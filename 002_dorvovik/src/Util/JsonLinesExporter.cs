using System.Text.Json;

namespace dorvovik.Util
{
    public static class JsonLinesExporter
    {
        /// <summary>
        /// Writes one JSON object per line (UTF-8, "\n" after each) and returns the stream rewound
        /// to position 0. The caller disposes it.
        /// </summary>
        public static MemoryStream WriteToMemoryStream<T>(IEnumerable<T> items)
        {
            var ms = new MemoryStream();
            foreach (var item in items)
            {
                JsonSerializer.Serialize(ms, item);
                ms.WriteByte((byte)'\n');
            }
            ms.Position = 0;
            return ms;
        }
    }
}
