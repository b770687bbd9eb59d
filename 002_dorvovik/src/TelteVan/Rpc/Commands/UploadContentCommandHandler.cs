/*
 * Uploads content to S3 on request, either the latest in-memory frame when filepath is
 * "live_frame" or a file from disk. Requests missing a bucket or key are logged and dropped. Disk
 * paths are uploaded only when IsUnderPath places them inside the contents directory given at
 * construction.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using dorvovik.Util;
using System;
using System.IO;
using System.Threading.Tasks;

namespace dorvovik.TelteVan.Rpc.Commands;

public class UploadContentCommandHandler : IRpcCommandHandler<UploadContentCommand>, IDisposable
{
    string _contents_path = string.Empty;

    public byte[]? CurrentFrame { get; set; }
    public bool IsRecording { get; set; } = false;

    private readonly AmazonS3Client _s3Client = new AmazonS3Client(EllefenSignInManager.Credentials, EllefenSignInManager.Region);

    public UploadContentCommandHandler(string? contents_path)
    {
        _contents_path = contents_path ?? string.Empty;
    }

    public void Dispose()
    {
    }

    private bool IsUnderPath(string targetPath)
    {
        // With no contents directory configured, every disk path is rejected.
        if (string.IsNullOrEmpty(_contents_path))
            return false;

        string fullBase = Path.GetFullPath(_contents_path);
        string fullTarget = Path.GetFullPath(targetPath);
        // Example: base /data and target /data/cam1/a.mp4 give cam1/a.mp4 and pass, while
        // /data/../etc/x resolves to /etc/x, giving ../etc/x, which fails; a target on another
        // root comes back rooted and also fails.
        string relative = Path.GetRelativePath(fullBase, fullTarget);

        // Determine that it doesn't attempt to climb up to the upper level (..) using relative paths (to prevent path traversal).
        return relative == "." || (!Path.IsPathRooted(relative) && !relative.StartsWith(".." + Path.DirectorySeparatorChar) &&
            !relative.StartsWith(".." + Path.AltDirectorySeparatorChar) && relative != "..");
    }

    public async Task HandleAsync(UploadContentCommand command)
    {
        if (string.IsNullOrEmpty(command.parameters.bucket_name) || string.IsNullOrEmpty(command.parameters.key))
        {
            Log.Error("Invalit argments!");
            return;
        }

        var transfer = new TransferUtility(_s3Client);

        // live_frame is a reserved value checked before the path test, so it never reaches the
        // disk upload.
        if (command.parameters.filepath == "live_frame")
        {
            if (CurrentFrame is null)
            {
                Log.Error($"Recv upload live frame command. But current frame is null.");
            }
            else
            {
                // The stream must stay open until UploadAsync finishes, which the using
                // declaration ensures by disposing it only at the end of this block.
                using var ms = new MemoryStream(CurrentFrame);
                var request = new TransferUtilityUploadRequest
                {
                    InputStream = ms,
                    BucketName = command.parameters.bucket_name,
                    Key = command.parameters.key,
                };
                request.Metadata.Add("is-recording", IsRecording ? "1" : "0");
                await transfer.UploadAsync(request);
            }
        }
        // Movies can only be uploaded under RecordingStorage.path
        else if (!this.IsUnderPath(command.parameters.filepath))
        {
            Log.Error("Invalit filepath! [" + command.parameters.filepath + "]");
        }
        else
        {
            await transfer.UploadAsync(command.parameters.filepath, command.parameters.bucket_name, command.parameters.key);
        }
    }
}
