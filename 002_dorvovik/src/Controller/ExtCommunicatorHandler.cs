namespace dorvovik.Controller
{
    /// <summary>
    /// Reply types of the pipe requests (the shapes MisaTro's DORVOVIKComunicator reads).
    /// </summary>
    public static class ExtCommunicatorHandler
    {
        public static class GetStatusHandler
        {
            public class Response : ExtCommunicator.Response
            {
                public string status { get; set; } = "";
            }
        }

        public static class GetVersionHandler
        {
            public class Response : ExtCommunicator.Response
            {
                public string version { get; set; } = "";
            }
        }

        public static class GetVideoFrameHandler
        {
            /// <summary>
            /// The JPEG (size bytes) follows the JSON header and its blank line.
            /// </summary>
            public class Response : ExtCommunicator.Response
            {
                public long timestamp { get; set; }
                public int size { get; set; }
            }
        }
    }
}
