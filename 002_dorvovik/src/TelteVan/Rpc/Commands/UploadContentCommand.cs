/*
 * Payload of the upload-content RPC command: bucket_name, key and filepath under parameters, all
 * defaulting to empty strings, which UploadContentCommandHandler checks before uploading.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using dorvovik.Util;

namespace dorvovik.TelteVan.Rpc.Commands;

public class UploadContentCommand : RpcCommand
{
    public class UploadContentParameters
    {
        public string bucket_name { get; set; } = string.Empty;
        public string key { get; set; } = string.Empty;
        public string filepath { get; set; } = string.Empty;
    }

    public UploadContentParameters parameters { get; set; } = new UploadContentParameters();
}
