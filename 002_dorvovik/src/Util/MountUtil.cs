using dorvovik.Models;
using System.Diagnostics;

namespace dorvovik.Util
{
    /// <summary>
    /// Mounts the recording storage at MountRootPath (MOUNT_ROOT_PATH/{camera no}): an external
    /// drive (ext_drive.device_path) or an SMB share (smb.unc_path). A storage that names neither,
    /// or a root that is already a mount point, is used as the plain folder it is.
    /// </summary>
    public static class MountUtil
    {
        public static string MountRootPath { get; set; } = "";

        public static bool IsMounted(string path)
        {
            if (!File.Exists("/proc/mounts")) return false;
            string full = Path.GetFullPath(path).TrimEnd('/');
            // Fields: device mountpoint type options ... ; spaces in names are written as \040.
            return File.ReadAllLines("/proc/mounts")
                .Select(l => l.Split(' '))
                .Any(f => f.Length > 1 && f[1].Replace("\\040", " ") == full);
        }

        public static async Task MountAsync(RecordingStorage storage, string mountPath)
        {
            Directory.CreateDirectory(mountPath);
            if (!OperatingSystem.IsLinux() || IsMounted(mountPath)) return;

            string? args = null;
            if (storage.type == "ext_drive" && !string.IsNullOrEmpty(storage.ext_drive?.device_path))
            {
                args = $"\"{storage.ext_drive.device_path}\" \"{mountPath}\"";
            }
            else if (storage.type == "smb" && !string.IsNullOrEmpty(storage.smb?.unc_path))
            {
                string unc = storage.smb.unc_path.Replace('\\', '/');
                args = $"-t cifs \"{unc}\" \"{mountPath}\" -o \"username={storage.smb.user},password={storage.smb.pass},file_mode=0666,dir_mode=0777\"";
            }
            if (args == null) return;

            var psi = new ProcessStartInfo("mount", args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi)!;
            string err = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                throw new IOException($"Fail to mount {storage.type} on {mountPath}: {err.Trim()}");
            }
        }
    }
}
