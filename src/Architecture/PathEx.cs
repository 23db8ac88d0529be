using System.IO;

namespace Architecture
{
    public static class PathEx
    {
        /// <summary>
        /// Path.Combine, joined with '/', the separator that Unity's own paths use on every
        /// platform.
        /// </summary>
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths).Replace('\\', '/');
        }
    }
}
