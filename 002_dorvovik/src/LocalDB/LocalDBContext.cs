using Microsoft.EntityFrameworkCore;

namespace dorvovik.LocalDB
{
    /// <summary>
    /// The database context contains collections for each of your entities.
    /// </summary>
    public partial class LocalDBContext : DbContext
    {
        private readonly string _dataSourcePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalDBContext"/> class and 
        /// stores the database source file path.
        /// </summary>
        /// <param name="dataSourcePath">Disk path to the local database file.</param>
        public LocalDBContext(string dataSourcePath)
        {
            _dataSourcePath = dataSourcePath;
        }

        /// <summary>
        /// Gets or sets the <see cref="MovieInfo"/> entity set mapped to the MovieInfos table.
        /// </summary>
        public DbSet<MovieInfo> MovieInfos { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="AiDetectionEvent"/> entity set mapped to the AiDetectionEvents table.
        /// </summary>
        public DbSet<AiDetectionEvent> AiDetectionEvents { get; set; }

        /// <summary>
        /// Configures the SQLite database connection used by this context.
        /// </summary>
        /// <param name="options">The builder for configuring database options.</param>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={_dataSourcePath}", o => o.CommandTimeout(30));

        /// <summary>
        /// Configures primary keys and indexes for the local database model.
        /// </summary>
        /// <param name="modelBuilder">The builder used to configure the EF Core model.</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // This model must match the hand-written schema in InitializeAsync. A column, key or
            // index changed in one place must also be changed in the other.
            modelBuilder.Entity<MovieInfo>().HasKey(x => x.Id);
            modelBuilder.Entity<MovieInfo>().HasIndex(x => new { x.CameraNo, x.StartTime });
            // Stores true as 1 and false as 0, which satisfies the CHECK (Discontinuity IN (0, 1))
            // constraint on the column.
            modelBuilder.Entity<MovieInfo>()
                .Property(x => x.Discontinuity)
                .HasConversion<int>();

            modelBuilder.Entity<AiDetectionEvent>().HasKey(x => x.EventId);
            modelBuilder.Entity<AiDetectionEvent>().HasIndex(x => new { x.CameraNo, x.EventTime });
            // Matches DEFAULT '{}' in the table definition. The entity initializes Parameters to
            // an empty string rather than null, so EF inserts that value instead of leaving it to
            // the column default.
            modelBuilder.Entity<AiDetectionEvent>().Property(x => x.Parameters).HasDefaultValue("{}");
        }

        /// <summary>
        /// Ensures the local database schema and WAL settings exist for file-backed storage.
        /// </summary>
        public async Task InitializeAsync()
        {
            var conn = (Microsoft.Data.Sqlite.SqliteConnection)Database.GetDbConnection();
            await conn.OpenAsync();

            try
            {
                // WAL mode is set first and is stored in the database file, so later connections
                // use it without setting it again. IF NOT EXISTS lets this run against an existing
                // file, but an existing table is never altered.
                string[] sqls = new string[]
                {
                    "PRAGMA journal_mode=WAL;",
                    """
                    CREATE TABLE IF NOT EXISTS MovieInfos (
                        Id             TEXT    PRIMARY KEY,
                        CameraNo       INTEGER NOT NULL,
                        StartTime      INTEGER NOT NULL,
                        EndTime        INTEGER NOT NULL,
                        Duration       REAL    NOT NULL,
                        Width          INTEGER NOT NULL,
                        Height         INTEGER NOT NULL,
                        Codec          TEXT    NOT NULL,
                        MoviePath      TEXT    NOT NULL,
                        ThumbnailPath  TEXT    NOT NULL,
                        MovieSize      INTEGER NOT NULL,
                        ThumbnailSize  INTEGER NOT NULL,
                        Discontinuity  INTEGER NOT NULL CHECK (Discontinuity IN (0, 1))
                    );
                    """,
                    "CREATE INDEX IF NOT EXISTS idx_movieinfos_camera_time ON MovieInfos(CameraNo, StartTime);",
                    """
                    CREATE TABLE IF NOT EXISTS AiDetectionEvents (
                        EventId        TEXT    PRIMARY KEY,
                        CameraNo       INTEGER NOT NULL,
                        EventTime      INTEGER NOT NULL,
                        ImagePath      TEXT    NOT NULL,
                        ImageSize      INTEGER NOT NULL,
                        Parameters     TEXT    NOT NULL DEFAULT '{}'
                    );
                    """,
                    "CREATE INDEX IF NOT EXISTS idx_events_camera_time ON AiDetectionEvents(CameraNo, EventTime);",
                };

                foreach (var sql in sqls)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = sql;
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                // Closing in finally releases the connection even if a statement fails partway.
                // Statements that already ran stay applied.
                await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Creates a new file-backed local database and initializes its schema.
        /// </summary>
        /// <param name="dbFilePath">File path where the SQLite database should be created.</param>
        public static async Task CreateDBAsync(string dbFilePath)
        {
            // SQLite creates the file when the connection opens, so it exists before its mode is
            // changed below.
            using var db = new LocalDBContext(dbFilePath);
            await db.InitializeAsync();
            // Mode 0660 on the database file lets the owner's and its group's processes (MisaTro,
            // dorvovik, the API server) open it for writing, and no other user.
            if(OperatingSystem.IsLinux())
            {
                // Set read/write permission for owner and group
                File.SetUnixFileMode(
                    dbFilePath,
                    UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
                    UnixFileMode.UserWrite | UnixFileMode.UserRead
                );
                // In WAL mode, writers and readers also need write access to the -wal and -shm
                // side files. Only files present at this point are changed; ones created later get
                // the creating process's default mode.
                string[] wals = [ "-wal", "-shm" ];
                foreach(var wal in wals)
                {
                    string fp = dbFilePath + wal;
                    if(File.Exists(fp))
                    {
                        File.SetUnixFileMode(
                            fp,
                            UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
                            UnixFileMode.UserWrite | UnixFileMode.UserRead
                        );
                    }
                }
            }
        }

        /// <summary>
        /// MovieInfo entity.
        /// </summary>
        public class MovieInfo
        {
            /// <summary>
            /// Gets or sets the unique identifier for this movie metadata entry.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();

            /// <summary>
            /// Gets or sets the camera number that owns this movie.
            /// </summary>
            public int CameraNo { get; set; }
            /// <summary>
            /// Gets or sets the movie start time as a Unix timestamp in seconds.
            /// </summary>
            public long StartTime { get; set; }
            /// <summary>
            /// Gets or sets the movie end time as a Unix timestamp in seconds.
            /// </summary>
            public long EndTime { get; set; }
            /// <summary>
            /// Gets or sets the movie duration in seconds.
            /// </summary>
            public double Duration { get; set; }
            /// <summary>
            /// Gets or sets the video frame width in pixels.
            /// </summary>
            public int Width { get; set; }
            /// <summary>
            /// Gets or sets the video frame height in pixels.
            /// </summary>
            public int Height { get; set; }
            /// <summary>
            /// Gets or sets the video codec name.
            /// </summary>
            public string Codec { get; set; } = string.Empty;
            /// <summary>
            /// Gets or sets the disk path to the movie file.
            /// </summary>
            public string MoviePath { get; set; } = string.Empty;
            /// <summary>
            /// Gets or sets the disk path to the movie thumbnail.
            /// </summary>
            public string ThumbnailPath { get; set; } = string.Empty;
            /// <summary>
            /// Gets or sets the movie file size in bytes.
            /// </summary>
            public long MovieSize { get; set; }
            /// <summary>
            /// Gets or sets the thumbnail file size in bytes.
            /// </summary>
            public long ThumbnailSize { get; set; }
            /// <summary>
            /// Gets or sets a value indicating whether this movie starts a discontinuity.
            /// </summary>
            public bool Discontinuity { get; set; } = false;  // Stored as an integer column
        }

        /// <summary>
        /// AiDetection record.
        /// </summary>
        public class AiDetectionEvent
        {
            /// <summary>
            /// Gets or sets the unique identifier for this AI detection event.
            /// </summary>
            public string EventId { get; set; } = Guid.NewGuid().ToString();
            /// <summary>
            /// Gets or sets the camera number where the AI detection occurred.
            /// </summary>
            public int CameraNo { get; set; }
            /// <summary>
            /// Gets or sets the AI detection timestamp as a Unix timestamp in seconds.
            /// </summary>
            public long EventTime { get; set; }
            /// <summary>
            /// Gets or sets the disk path to the detection image.
            /// </summary>
            public string ImagePath { get; set; } = string.Empty;
            /// <summary>
            /// Gets or sets the detection image file size in bytes.
            /// </summary>
            public int ImageSize { get; set; }
            /// <summary>
            /// Gets or sets the JSON parameters associated with this detection event.
            /// </summary>
            public string Parameters { get; set; } = string.Empty;
        };
    }
}
