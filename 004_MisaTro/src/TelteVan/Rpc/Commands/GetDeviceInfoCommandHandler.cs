/*
 * Answers a get_device_info command by taking the device name and capture list from Config and
 * serializing them as JSON. The result is uploaded, gzip-compressed by default, to the S3 bucket
 * and key named in the command parameters. Config must be assigned before HandleAsync runs;
 * otherwise the values of a new Config are reported.
 */
using Amazon.S3;
using Amazon.S3.Model;
using MisaTro.Models;
using MisaTro.TelteVan.Rpc;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;

namespace MisaTro.TelteVan.Rpc.Commands
{
    public class GetDeviceInfoCommandHandler : IRpcCommandHandler<GetDeviceInfoCommand>
    {
        public Config Config { get; set; } = new Config();

        /// <summary>
        /// Built when the handler is constructed, so EllefenSignInManager's Credentials and Region
        /// are read at that moment.
        /// </summary>
        private readonly AmazonS3Client _s3Client = new AmazonS3Client(EllefenSignInManager.Credentials, EllefenSignInManager.Region);

        public GetDeviceInfoCommandHandler()
        {
        }

        private async Task UploadAsync<T>(T item, string bucketName, string key, bool gzip = true)
        {
            using var ms = new MemoryStream();

            JsonSerializer.Serialize(ms, item);
            // Rewinds so both the copy into the gzip stream and the plain upload read the JSON
            // from its start.
            ms.Position = 0;
            if (gzip)
            {
                using var gzipMs = new MemoryStream();
                // leaveOpen keeps gzipMs usable after this block, and closing the GZipStream here
                // writes the last compressed data before the upload reads gzipMs.
                using (var gzip_stream = new GZipStream(gzipMs, CompressionLevel.Optimal, leaveOpen: true))
                {
                    ms.CopyTo(gzip_stream);
                }
                gzipMs.Position = 0;
                await _s3Client.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = key,
                    InputStream = gzipMs,
                    ContentType = "application/x-ndjson",
                    Headers = { ContentEncoding = "gzip" },
                });
            }
            else
            {
                await _s3Client.PutObjectAsync(new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = key,
                    InputStream = ms,
                    ContentType = "application/json",
                });
            }
        }

        public async Task HandleAsync(GetDeviceInfoCommand command)
        {
            var response = new DeviceInfoResponse
            {
                device_name = Config.name,
                cap = Config.cap,
            };
            // Uses the default gzip = true, so the object is stored with Content-Encoding gzip.
            await UploadAsync(response, command.parameters.result_bucket_name, command.parameters.result_key);
        }

        private class DeviceInfoResponse
        {
            public string device_name { get; set; } = string.Empty;
            public List<CapInfo> cap { get; set; } = new();
        }
    }
}
