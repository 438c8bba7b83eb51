/*
 * Path helpers: the running assembly's folder, and trimming trailing separators.
 */
using System.IO;
using System.Reflection;

namespace Agent.Util
{
    public static class PathUtils
    {
        public static string CurrentAssemblyDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string RemoveTrailSlashInPath(string path)
        {
            // Removes every trailing \ and /: "C:\App\\" becomes "C:\App", and "C:\" becomes "C:".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
