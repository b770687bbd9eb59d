/*
 * Program entry point that reads its settings from environment variables and stops with a logged
 * error when a required one is absent. It then runs a MisaTro watcher until Ctrl+C cancels the
 * shared token. On the way it creates or loads a persistent box id, sets up WiFi and launches the
 * updater only on Linux, and passes the license settings to LicenseManager. The box id is settled
 * before both LicenseManager and the watcher receive it.
 */
using System.Runtime.InteropServices;
using MisaTro;
using MisaTro.Util;
using MisaTro.License;

class Program
{
    private static async Task Main(string[] args)
    {
        var cancelTokenSource = new CancellationTokenSource();

        // Ctrl+C cancels the token that is later passed to RunAsync.
        Console.CancelKeyPress += (s, e) => cancelTokenSource?.Cancel();

        // DEBUG_LOG changes Log.EnableDebug only when it is set. Any value other than "true", in
        // any letter case, turns debug logging off.
        if ((Environment.GetEnvironmentVariable("DEBUG_LOG") ?? null) is var env_debug_log && env_debug_log != null)
        {
            Log.EnableDebug = env_debug_log.ToLower() == "true";
        }
        var dorvovik_module_path = Environment.GetEnvironmentVariable("DORVOVIK_MODULE_PATH");
        // Only an unset variable stops startup here. An empty value passes, while
        // DORVOVIK_LAUNCH_CONFIG_PATH also rejects empty.
        if (dorvovik_module_path == null)
        {
            Log.Error("Invalid enviroments! [ DORVOVIK_MODULE_PATH]");
            return;
        }

        var config_path = Environment.GetEnvironmentVariable("DORVOVIK_LAUNCH_CONFIG_PATH");
        if (config_path == null || config_path.Length == 0)
        {
            Log.Error("Invalid enviroments! [ DORVOVIK_LAUNCH_CONFIG_PATH");
            return;
        }

        var boxid_file_path = Environment.GetEnvironmentVariable("BOXID_FILE_PATH");
        // Only an unset variable stops startup here, as with DORVOVIK_MODULE_PATH.
        if (boxid_file_path == null)
        {
            Log.Error("Invalid enviroments! [BOXID_FILE_PATH]");
            return;
        }

        string box_id = string.Empty;
        // On first boot a new id, "lc4-" followed by a random GUID, is written to the file so
        // later starts reuse it. Otherwise the stored id is read with surrounding whitespace
        // trimmed.
        if (File.Exists(boxid_file_path) == false)
        {
            box_id = $"lc4-{Guid.NewGuid()}";
            File.WriteAllText(boxid_file_path, box_id);
        }
        else
        {
            box_id = File.ReadAllText(boxid_file_path).Trim();
        }

        var localdb_filepath = Environment.GetEnvironmentVariable("LOCALDB_FILEPATH");
        if (localdb_filepath == null)
        {
            Log.Error("Invalid enviroments! [LOCALDB_FILEPATH]");
            return;
        }

        // Loopback-only is the default when ALLOW_ONLY_LOOPBACK is unset. A set value other than
        // "true", in any case, turns it off.
        bool allow_only_loopback = true;
        var env_allow_only_loopback = Environment.GetEnvironmentVariable("ALLOW_ONLY_LOOPBACK");
        if (env_allow_only_loopback != null)
        {
            allow_only_loopback = env_allow_only_loopback.ToLower() == "true";
        }

        //wifi監視用のINIT
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var env_wifi_backup_dir = Environment.GetEnvironmentVariable("WIFI_BACKUP_DIR");
            if (env_wifi_backup_dir != null)
            {
                WiFiManager.BackupDir = env_wifi_backup_dir;
            }

            var env_nm_connections_dir = Environment.GetEnvironmentVariable("NM_CONNECTIONS_DIR");
            if (env_nm_connections_dir != null)
            {
                WiFiManager.NMConnnectionsDir = env_nm_connections_dir;
            }
            // The directory overrides are assigned before InitializeOnBootAsync runs, so the
            // initialization sees them.
            await WiFiManager.InitializeOnBootAsync();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            //起動時にUpdater を起動する
            SystemCommand.LaunchUpdater();
        }

        if ((Environment.GetEnvironmentVariable("FFMPEG_PATH") ?? null) is var env_ffmpeg_path && env_ffmpeg_path != null)
        {
            FFMpegConfig.ModulePath = env_ffmpeg_path;
        }

        var env_activate_device_endpoint = Environment.GetEnvironmentVariable("ACTIVATE_DEVICE_ENDPOINT");
        var env_license_file_path = Environment.GetEnvironmentVariable("LICENSE_FILE_PATH");
        var env_license_public_key = Environment.GetEnvironmentVariable("LICENSE_PUBLIC_KEY");
        // All three license variables must be present. Empty values pass this check.
        if (env_activate_device_endpoint == null || env_license_file_path == null || env_license_public_key == null)
        {
            Log.Error("Invalid enviroments! [ACTIVATE_DEVICE_ENDPOINT/LICENSE_FILE_PATH/LICENSE_PUBLIC_KEY]");
            return;
        }

        LicenseManager.BoxId = box_id;
        LicenseManager.ActivationEndpoint = env_activate_device_endpoint;
        LicenseManager.LicenseFilePath = env_license_file_path;
        LicenseManager.LicensePublicKeyBase64 = env_license_public_key;

        // Both settings are optional. A missing script path becomes empty, and the AI camera stays
        // off unless the value is "true".
        var env_detect_server_script_path = Environment.GetEnvironmentVariable("DETECT_SERVER_SCRIPT_PATH") ?? "";
        var env_enable_ai_camera = Environment.GetEnvironmentVariable("ENABLE_AICAMERA") ?? "false";

        var watcher = new MisaTro.MisaTro
        {
            BoxId = box_id,
            CapModulePath = dorvovik_module_path,
            ConfigFilePath = config_path,
            IsLoopbackOnly = allow_only_loopback,
            DetectServerScriptPath = env_detect_server_script_path,
            IsEnableAICamera = env_enable_ai_camera.ToLower() == "true",
            LicenseFilePath = env_license_file_path,
            IsEnableTelteVan = false, //TelteVanは廃止とする
            LocalDBFilePath = localdb_filepath
        };


        // Main returns once RunAsync completes, which is expected after the token is cancelled.
        await watcher.RunAsync(cancelTokenSource.Token);
    }
}
