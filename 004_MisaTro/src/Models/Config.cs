using System.Text.Json;
using dorvovik.Models;

namespace MisaTro.Models
{
    /// <summary>
    /// MisaTro の設定ファイル (DORVOVIK_LAUNCH_CONFIG_PATH)。lc4 も api_server_port などを読む。
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Property names are the JSON keys as they stand, since no naming policy is set. Renaming
        /// one changes the file that lc4 reads.
        /// </summary>
        public string name { get; set; } = "";
        public int api_server_port { get; set; } = 50000;
        public int ext_communication_port { get; set; } = 50050;
        public int frame_server_port_base { get; set; } = 60000;
        public int ai_frame_server_port_base { get; set; } = 60100;
        public string ai_model_type { get; set; } = "yolox_s";
        public RecordingStorage? recording_storage { get; set; }
        public List<CapInfo> cap { get; set; } = new();

        /// <summary>ファイルがなければ null。</summary>
        public static async Task<Config?> LoadFromFileAsync(string path)
        {
            // A file holding JSON null also gives null, and malformed JSON throws JsonException.
            if (!File.Exists(path)) return null;
            await using var fs = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<Config>(fs);
        }

        public async Task SaveToFileAsync(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            Directory.CreateDirectory(dir);
            // The text is written to a .tmp sibling and then moved over the target, so a failed
            // write leaves the previous file whole.
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
        }

        /// <summary>DETECT_SERVER_MODEL_DIR 内のモデルファイル名。</summary>
        public string GetAIModelFileName() => $"{ai_model_type}.onnx";
    }
}
