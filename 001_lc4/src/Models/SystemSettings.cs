/*
 * Settings are stored as JSON in a file in the user data folder. Load returns defaults when the
 * file is missing, when the JSON is the literal null, or when reading or parsing throws. Save logs
 * any write failure and swallows it, so callers never see an exception.
 */
using Serilog;
using System.IO;
using System.Text.Json;

namespace lc4.Models
{
    /// 永続化されるシステム設定。
    public class SystemSettings
    {
        /// true: 説明ガイド(ヒント)を表示する / false: 非表示(既定は表示)
        public bool ShowGuide { get; set; } = true;

        /// true: 起動時に Version.json を取得して更新通知する / false: 行わない(既定は行う)
        public bool EnableVersionCheck { get; set; } = true;

        /// 最新バージョン情報(Version.json)の取得先。空なら確認しない。
        public string VersionCheckUrl { get; set; } = "https://lc4.vendor.example/Version.json";

        /// <summary>
        /// The path is computed once, when the type is first initialized, from
        /// App.UserDataFolderPath.
        /// </summary>
        private static readonly string FilePath = Path.Combine(App.UserDataFolderPath, "system_settings.json");

        /// ファイルへ保存する。
        public void Save()
        {
            try
            {
                // All public properties are serialized, so VersionCheckUrl is saved along with the
                // two flags.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SystemSettings.Save failed.");
            }
        }

        /// ファイルから読み込む。無ければ既定値(ShowGuide=true)。
        public static SystemSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // Properties missing from the JSON keep their initializer defaults, because
                    // deserialization starts from a new instance.
                    return JsonSerializer.Deserialize<SystemSettings>(File.ReadAllText(FilePath)) ?? new SystemSettings();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SystemSettings.Load failed.");
            }
            return new SystemSettings();
        }
    }
}
