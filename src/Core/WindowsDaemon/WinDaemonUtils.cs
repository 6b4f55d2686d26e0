using System.IO;

namespace Docker.Core.WindowsDaemon
{
    public static class WinDaemonUtils
    {
        /// <summary>
        /// Deletes the Windows daemon's data root when it exists.
        /// </summary>
        public static void DeleteDataRoot(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
    }
}
