using dorvovik.Util;
using Amazon.S3;
using Amazon.S3.Model;

namespace dorvovik.TelteVan.Rpc.Commands
{
    public class UploadContentCommand : RpcCommand
    {
        public UploadContentParameters parameters { get; set; } = new UploadContentParameters();

        public class UploadContentParameters
        {
            public string bucket_name { get; set; } = string.Empty;
            public string key { get; set; } = string.Empty;
            public string filepath { get; set; } = string.Empty;
        }
    }

    public class UploadContentCommandHandler : IRpcCommandHandler<UploadContentCommand>, IDisposable
    {
        string _contents_path = null;
        public byte[]? CurrentFrame { get; set; } = null;
        public bool IsRecording { get; set; } = false;

        private readonly AmazonS3Client _s3Client = new AmazonS3Client(EllefenSignInManager.Credentials, EllefenSignInManager.Region);

        public UploadContentCommandHandler(string contents_path)
        {
            _contents_path = contents_path;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// An empty base path rejects every target. Relative paths are resolved against the current
        /// working directory.
        /// </summary>
        private bool IsUnderPath(string targetPath)
        {
            if (string.IsNullOrEmpty(_contents_path))
                return false;

            // 1. Get the relative path from the base directory to the target path
            // We use GetFullPath to normalize both paths (resolving "." and "..")
            string baseFullPath = Path.GetFullPath(_contents_path);
            string targetFullPath = Path.GetFullPath(targetPath);
            // Base /data with target /data/a/b.mp4 gives "a/b.mp4", which is accepted. Target
            // /data/../etc gives "../etc", which is rejected. A name like "..x" is still accepted,
            // because only ".." alone or followed by a separator is rejected.
            string relativePath = Path.GetRelativePath(baseFullPath, targetFullPath);

            // 2. Check if the relative path is actually pointing outside the base
            // The base itself is accepted. A valid child path is not rooted (another drive),
            // will not start with ".." + Path.DirectorySeparatorChar
            // and will not be just ".." (the parent folder itself).
            return relativePath == "." ||
                   (!Path.IsPathRooted(relativePath) &&
                    !relativePath.StartsWith(".." + Path.DirectorySeparatorChar) &&
                    !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar) &&
                    relativePath != "..");
        }

        public async Task HandleAsync(UploadContentCommand command)
        {
            // Both bucket and key are required for either kind of upload. filepath is checked
            // later.
            if(string.IsNullOrEmpty(command.parameters.bucket_name) || string.IsNullOrEmpty(command.parameters.key))
            {
                Log.Error("Invalit argments!");
                return;
            }

            // Create a Transfer Utility to handle the upload efficiently
            var fileTransferUtility = new Amazon.S3.Transfer.TransferUtility(_s3Client);

            // The literal "live_frame" is tested before any path check, so it always means the
            // in-memory frame and never a file of that name.
            if(command.parameters.filepath == "live_frame")
            {
                if (CurrentFrame == null)
                {
                    Log.Error("Recv upload live frame command. But current frame is null.");
                    return;
                }

                // Wraps the current frame array. Assigning a new CurrentFrame later does not
                // change the bytes being uploaded.
                using var ms = new MemoryStream(CurrentFrame);
                var request = new Amazon.S3.Transfer.TransferUtilityUploadRequest
                {
                    InputStream = ms,
                    BucketName = command.parameters.bucket_name,
                    Key = command.parameters.key,
                };
                // S3 stores this as user metadata (x-amz-meta-is-recording): "1" while recording,
                // "0" otherwise.
                request.Metadata.Add("is-recording", this.IsRecording ? "1" : "0");
                await fileTransferUtility.UploadAsync(request);
                return;
            }

            // Only paths at or below the contents path reach the file upload.
            if (!IsUnderPath(command.parameters.filepath))
            {
                Log.Error("Invalit filepath! [" + command.parameters.filepath + "]");
                return;
            }

            await fileTransferUtility.UploadAsync(command.parameters.filepath, command.parameters.bucket_name, command.parameters.key);
        }
    }
}
