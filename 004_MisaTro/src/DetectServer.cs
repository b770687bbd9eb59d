/*
 * Keeps one external detection server process running from a script. It launches the process when
 * none is known to be alive and kills it on shutdown. Only the process id is stored. CheckAlive
 * probes that id, relaunches when the probe fails, and forwards the child's stdout and stderr
 * lines to the log. Shutdown, also reached through Dispose, kills the whole process tree and
 * clears the id, so the next CheckAlive starts a fresh one.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MisaTro;

public class DetectServer(string scriptPath, string modelFileName) : IDisposable
{
    private string _scriptPath = scriptPath;
    private string _modelFileName = modelFileName;
    /// <summary>
    /// -1 means no launched process is known. Both CheckAlive and Shutdown reset it to this value.
    /// </summary>
    private int _server_pid = -1;

    public void Dispose()
    {
        Shutdown();
    }

    public void CheckAlive()
    {
        // An empty script path turns the whole check into a no-op, so nothing is ever launched.
        if (string.IsNullOrEmpty(_scriptPath))
        {
            return;
        }

        try
        {
            // GetProcessById throws when no process has this id. That lands in the catch and marks
            // the server as gone.
            if (_server_pid != -1) Process.GetProcessById(_server_pid);
        }
        catch (Exception)
        {
            Util.Log.Warn("DetectServer process has been killed!!");
            _server_pid = -1;
        }

        if (_server_pid == -1)
        {
            var script_path = "";
            var arguments = "";
            // With the variable unset, the combine yields just the file name, resolved against the
            // child's working directory.
            var model_path = Path.Combine(Environment.GetEnvironmentVariable("DETECT_SERVER_MODEL_DIR") ?? "", _modelFileName);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                script_path = _scriptPath;
                arguments = "";
            }
            else
            {
                // Outside Windows the script is handed to bash as its argument rather than
                // executed directly.
                script_path = "/bin/bash";
                arguments = _scriptPath;
            }
            var psi = new ProcessStartInfo
            {
                FileName = script_path,
                Arguments = arguments,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            var envs = new Dictionary<string, string> {
                { "DETECT_MODEL_FILE_PATH", model_path },
            };
            foreach (var env in envs)
            {
                // The start info's environment starts as a copy of this process's, so the child
                // inherits everything else and gets the model path added.
                psi.Environment[env.Key] = env.Value;
            }

            // EnableRaisingEvents is required for the Exited handler below to fire.
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.OutputDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    Util.Log.Info(e.Data);
                }
            };
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    Util.Log.Error(e.Data);
                }
            };
            process.Exited += (s, e) =>
            {
                Util.Log.Warn($"[DetectServer] Exit. (ExitCode={process.ExitCode})");
                // Only the pid is kept, so the process object is released here once its output has been read.
                process.WaitForExit();
                process.Dispose();
            };
            process.Start();
            // Asynchronous reads can only begin after Start. With both streams redirected, they
            // keep the child from stalling on full pipe buffers.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Util.Log.Info($"Launch DetectServer (ID={process.Id})!");
            _server_pid = process.Id;
        }
    }

    public void Shutdown()
    {
        try
        {
            // Kill(true) also kills descendants, such as the process the bash wrapper started.
            if (_server_pid != -1) Process.GetProcessById(_server_pid).Kill(true);
        }
        catch (Exception e)
        {
            Util.Log.Error(e);
        }
        finally
        {
            // Cleared even on failure, so a failed kill still lets the next CheckAlive launch a
            // new server.
            _server_pid = -1;
        }
    }
}
