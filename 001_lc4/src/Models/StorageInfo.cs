/*
 * Byte counts for a storage volume, stored as plain settable longs with no checks that used plus
 * free adds up to total.
 */
namespace lc4.Models
{
    public class StorageInfo
    {
        /// <summary>全体容量(bytes)</summary>
        public long total { get; set; }
        /// <summary>使用容量(bytes)</summary>
        public long used { get; set; }
        /// <summary>使用可能容量(bytes)</summary>
        public long free { get; set; }
        /// <summary>録画データ使用量(bytes)</summary>
        public long recorded { get; set; }
    }
}
