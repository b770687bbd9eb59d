using Microsoft.EntityFrameworkCore;

namespace dorvovik.LocalDB
{
    public partial class LocalDBContext
    {
        /// <summary>
        /// 録画・イベントに使われたことのないカメラ番号 (最大の CameraNo + 1、最小 1)。
        /// </summary>
        public async Task<int> GetNextCameraNoAsync()
        {
            // The cast to int? makes MaxAsync give null on an empty table instead of throwing. For
            // example, maxima 3 and 5 give 6, and two empty tables give 1.
            var movie = await MovieInfos.Select(x => (int?)x.CameraNo).MaxAsync() ?? 0;
            var ev = await AiDetectionEvents.Select(x => (int?)x.CameraNo).MaxAsync() ?? 0;
            return Math.Max(movie, ev) + 1;
        }
    }
}
