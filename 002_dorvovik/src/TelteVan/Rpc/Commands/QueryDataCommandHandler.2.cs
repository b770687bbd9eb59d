using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using dorvovik.LocalDB;
using dorvovik.Util;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace dorvovik.TelteVan.Rpc.Commands;

/// <summary>
/// Answers data queries for one camera from the local database and uploads the rows as JSON Lines.
/// </summary>
public class QueryDataCommandHandler : IRpcCommandHandler<QueryDataCommand>
{
    int _camera_no;
    string _local_db_file_path;
    private readonly AmazonS3Client _s3Client = new AmazonS3Client();

    public QueryDataCommandHandler(int camera_no, string local_db_file_path)
    {
        _camera_no = camera_no;
        _local_db_file_path = local_db_file_path;
    }

    /// <summary>
    /// Gzip is the default; the object is then marked with Content-Encoding gzip so clients
    /// decompress it transparently.
    /// </summary>
    private async Task UploadAsync<T>(IEnumerable<T> items, string bucketName, string key, bool gzip = true)
    {
        using var ms = JsonLinesExporter.WriteToMemoryStream(items);
            
        if (gzip)
        {
            using var gzipMs = new MemoryStream();
            // The gzip stream must be disposed before upload so its final block is flushed;
            // leaveOpen keeps gzipMs usable.
            using (var gzipStream = new GZipStream(gzipMs, CompressionLevel.Optimal, leaveOpen: true))
            {
                // Copies from the current position of ms, so the exporter's stream is read from
                // where it leaves it.
                ms.CopyTo(gzipStream);
            }
            // Rewound so the upload sends the compressed bytes from the start.
            gzipMs.Position = 0;

            await _s3Client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = bucketName,
                Key = key,
                InputStream = gzipMs,
                ContentType = "application/x-ndjson",
                Headers = { ContentEncoding = "gzip" }
            });
        }
        else
        {
            await _s3Client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = bucketName,
                Key = key,
                InputStream = ms,
                ContentType = "application/x-ndjson"
            });
        }
    }

    public async Task HandleAsync(QueryDataCommand command)
    {
        // A new context per command keeps each query on its own connection.
        using var db = new LocalDBContext(_local_db_file_path);

        // movie_info一覧のクエリ
        if(command.parameters.command == "query_movie_info")
        {
            // Only segments starting inside the range are returned; one that began before
            // start_time is left out even if it overlaps.
            var movieInfos = await db.MovieInfos
                .Where(m => m.CameraNo == _camera_no
                    && m.StartTime >= command.parameters.start_time
                    && m.StartTime <= command.parameters.end_time)
                .OrderBy(m => m.StartTime)
                .ToListAsync();

            await this.UploadAsync(movieInfos, command.parameters.result_bucket_name, command.parameters.result_key);
        }
        else if (command.parameters.command == "query_ai_detect_event")
        {
            var events = await db.AiDetectionEvents
                .Where(m => m.CameraNo == _camera_no
                    && m.EventTime >= command.parameters.start_time
                    && m.EventTime <= command.parameters.end_time)
                .OrderBy(m => m.EventTime)
                .ToListAsync();

            await this.UploadAsync(events, command.parameters.result_bucket_name, command.parameters.result_key);
        }
        else if (command.parameters.command == "query_movie_group")
        {
            // Segments separated by 60 seconds or more are reported as separate videos.
            var videos = await MovieInfoQueryService.GetContinuousVideosAsync(
                db, _camera_no,
                command.parameters.start_time,
                command.parameters.end_time,
                gapThresholdSeconds: 60);

            // An unknown command uploads nothing and logs nothing.
            await this.UploadAsync(videos, command.parameters.result_bucket_name, command.parameters.result_key);
        }
    }
}
