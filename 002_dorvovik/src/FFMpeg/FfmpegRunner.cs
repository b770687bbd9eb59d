using dorvovik.Util;
using System.Buffers.Binary;
using System.Diagnostics;

namespace dorvovik.FFMpeg
{
    /// <summary>
    /// What Video2MpegTs and FrameGrabber share: starting ffmpeg (FFMpegConfig.ModulePath) with
    /// its stderr sent to the log, and cutting an MJPEG byte stream into JPEG frames.
    /// </summary>
    public static class FfmpegRunner
    {
        /// <summary>
        /// Stdin is not redirected; the callers pass -nostdin.
        /// </summary>
        public static Process Start(string arguments)
        {
            var psi = new ProcessStartInfo
            {
                FileName = FFMpegConfig.ModulePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Log.Debug($"{psi.FileName} {psi.Arguments}");
            var process = new Process { StartInfo = psi };
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) Log.Warn("[ffmpeg] " + e.Data);
            };
            process.Start();
            // Drains stderr into the log so ffmpeg never blocks on a full pipe.
            process.BeginErrorReadLine();
            return process;
        }

        public static void Kill(Process? process)
        {
            if (process == null) return;
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                    // Waits up to 3 seconds for the exit before disposing.
                    process.WaitForExit(3000);
                }
            }
            catch (Exception ex) { Log.Error(ex); }
            process.Dispose();
        }

        /// <summary>
        /// Reads an MJPEG stream to its end and calls onFrame for each JPEG (SOI FFD8 .. EOI FFD9)
        /// with its width and height.
        /// </summary>
        public static async Task ReadJpegFramesAsync(Stream stream, Action<byte[], int, int> onFrame, CancellationToken ct)
        {
            var buf = new byte[1 << 16];
            var acc = new MemoryStream();
            // Offset into acc; rebased after each trim.
            int scanFrom = 0;   // where the EOI search resumes
            int n;
            while ((n = await stream.ReadAsync(buf, ct)) > 0)
            {
                acc.Write(buf, 0, n);
                var data = acc.GetBuffer();
                int len = (int)acc.Length;
                int start = 0;
                while (true)
                {
                    int soi = IndexOfMarker(data, start, len, 0xD8);
                    // With no SOI, only the last byte is kept, since it may be the 0xFF of a
                    // marker split across reads; e.g. len 100 keeps byte 99.
                    if (soi < 0) { start = Math.Max(start, len - 1); scanFrom = start; break; }
                    // The EOI search starts past the SOI's two bytes and past bytes already
                    // scanned.
                    int eoi = IndexOfMarker(data, Math.Max(soi + 2, scanFrom), len, 0xD9);
                    // Keeps the partial frame from its SOI; the search resumes at len - 1 so that
                    // a trailing 0xFF is checked again.
                    if (eoi < 0) { start = soi; scanFrom = Math.Max(soi + 2, len - 1); break; }
                    // The frame includes the two EOI bytes.
                    var frame = data.AsSpan(soi, eoi + 2 - soi).ToArray();
                    var (w, h) = GetJpegSize(frame);
                    onFrame(frame, w, h);
                    start = eoi + 2;
                    scanFrom = start;
                }
                // Keeps only the unfinished tail.
                var rest = data.AsSpan(start, len - start).ToArray();
                acc.SetLength(0);
                acc.Write(rest);
                // E.g. start 40 and scanFrom 99 gives 59 in the trimmed buffer.
                scanFrom -= start;
            }
        }

        private static int IndexOfMarker(byte[] data, int from, int len, byte marker)
        {
            // i + 1 < len keeps the byte pair in bounds.
            for (int i = from; i + 1 < len; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == marker) return i;
            }
            return -1;
        }

        /// <summary>
        /// Width and height from the JPEG's SOF marker, (0, 0) when there is none.
        /// </summary>
        public static (int width, int height) GetJpegSize(byte[] jpeg)
        {
            // Skips the SOI.
            int i = 2;
            while (i + 8 < jpeg.Length)
            {
                if (jpeg[i] != 0xFF) { i++; continue; }
                byte m = jpeg[i + 1];
                // SOF markers are C0-CF except C4 (DHT), C8 (JPG) and CC (DAC).
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    // SOF layout: FF Cx, length (2), precision (1), height (2), width (2); i + 8 <
                    // Length keeps all of it in bounds.
                    int h = BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(i + 5, 2));
                    int w = BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(i + 7, 2));
                    return (w, h);
                }
                // 0xFF fill, TEM, RST0-7 and SOI carry no length field.
                if (m == 0xFF || m == 0x01 || (m >= 0xD0 && m <= 0xD8)) { i += 2; continue; }
                // The length counts its own two bytes, so this skips the marker plus its segment.
                i += 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(i + 2, 2));
            }
            return (0, 0);
        }
    }
}
