namespace dorvovik.Util
{
    public static class PathNormalizer
    {
        /// <summary>
        /// Full path with "." and ".." resolved and every separator turned into the platform's own.
        /// </summary>
        public static string Normalize(string path)
        {
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
