namespace lc4.Models
{
    /// Version.json のバージョン取得情報。
    public class VersionInfo
    {
        /// 最新バージョン(例: "r3")。
        public string latest_version { get; set; } = string.Empty;

        /// 日本語版の案内ページURL。
        public string url_ja { get; set; } = string.Empty;

        /// 英語版の案内ページURL。
        public string url_en { get; set; } = string.Empty;
    }
}
