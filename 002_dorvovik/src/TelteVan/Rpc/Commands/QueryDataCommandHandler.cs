/*
 * Answers a query_data command for one camera by reading the local SQLite database and uploading
 * the result as JSON Lines to the S3 bucket and key named in the command. The inner command name
 * picks one of three queries: raw movie rows, AI detection events, or movies grouped into
 * half-hour slots by MovieInfoQueryService. Uploads are gzip-compressed by default. An
 * unrecognised command name does nothing and uploads nothing.
 */
using Amazon.S3;
using Amazon.S3.Model;
using dorvovik.LocalDB;
using dorvovik.Util;
using Microsoft.EntityFrameworkCore;

namespace dorvovik.TelteVan.Rpc.Commands
{
    /// <summary>
    /// Command: "query_data"
    /// </summary>
    public class QueryDataCommandHandler : IRpcCommandHandler<QueryDataCommand>
    {
        int _camera_no;
        string _local_db_file_path;

        /// <summary>
        /// Built once per handler when it is constructed, so the sign-in manager's credentials and
        /// region must already be set by then.
        /// </summary>
        private readonly AmazonS3Client _s3Client = new AmazonS3Client(EllefenSignInManager.Credentials, EllefenSignInManager.Region);

        public QueryDataCommandHandler(int camera_no, string local_db_file_path)
        {
            _camera_no = camera_no;
            _local_db_file_path = local_db_file_path;
        }

        /// <summary>
        /// The object keeps the ndjson content type and adds a gzip content encoding, so HTTP
        /// clients can decompress it transparently.
        /// </summary>
        private async Task UploadAsync<T>(IEnumerable<T> items, string bucketName, string key, bool gzip = true)
        {
            using var ms = JsonLinesExporter.WriteToMemoryStream(items);

            if (gzip)
            {
                using var gzipMs = new MemoryStream();
                // leaveOpen keeps gzipMs usable after this block disposes the GZip stream, and
                // disposing is what writes the gzip footer.
                using (var gzip_stream = new System.IO.Compression.GZipStream(gzipMs, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                {
                    ms.CopyTo(gzip_stream);
                }
                // Rewind so the upload reads the compressed bytes from the start.
                gzipMs.Position = 0;

                var gzip_request = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = key,
                    InputStream = gzipMs,
                    ContentType = "application/x-ndjson",
                };
                gzip_request.Headers.ContentEncoding = "gzip";

                await _s3Client.PutObjectAsync(gzip_request);
            }
            else
            {
                var request = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = key,
                    InputStream = ms,
                    ContentType = "application/x-ndjson",
                };
                await _s3Client.PutObjectAsync(request);
            }
        }

        public async Task HandleAsync(QueryDataCommand command)
        {
            // A new context is opened for each command and disposed when it finishes.
            using var db = new LocalDBContext(_local_db_file_path);

            if (command.parameters.command == "query_movie_info")
            {
                // Both bounds are inclusive and apply to StartTime only, so a movie that started
                // before start_time is left out even if it overlaps the range.
                var movies = await db.MovieInfos
                    .Where(m => m.CameraNo == _camera_no
                                && m.StartTime >= command.parameters.start_time
                                && m.StartTime <= command.parameters.end_time)
                    .OrderBy(m => m.StartTime)
                    .ToListAsync();

                await UploadAsync(movies, command.parameters.result_bucket_name, command.parameters.result_key);
            }
            else if (command.parameters.command == "query_ai_detect_event")
            {
                var events = await db.AiDetectionEvents
                    .Where(m => m.CameraNo == _camera_no && m.EventTime >= command.parameters.start_time && m.EventTime <= command.parameters.end_time)
                    .OrderBy(m => m.EventTime)
                    .ToListAsync();

                await UploadAsync(events, command.parameters.result_bucket_name, command.parameters.result_key);
            }
            else if (command.parameters.command == "query_movie_group")
            {
                // With a 60-second gap, a segment starting at 1059 after one ending at 1000 stays
                // in the same clip, while one starting at 1060 begins a new clip.
                var halfHourSlots = await MovieInfoQueryService.GetHalfHourSlotsAsync(
                    db,
                    _camera_no,
                    command.parameters.start_time,
                    command.parameters.end_time,
                    gapThresholdSeconds: 60);

                await UploadAsync(halfHourSlots, command.parameters.result_bucket_name, command.parameters.result_key);
            }
        }
    }
}
