using Microsoft.Win32;

namespace Docker.Core
{
    /// <summary>
    /// The edition and build that Windows records in its registry.
    /// </summary>
    public class WindowsOsInfo : IWindowsOsInfo
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>The first Windows build that runs WSL2.</summary>
        private const int FirstWsl2Build = 18362;

        public bool IsHome => ReadCurrentVersion("EditionID").StartsWith("Core");

        public bool CanRunWSL2 => int.TryParse(ReadCurrentVersion("CurrentBuild"), out int build) && build >= FirstWsl2Build;

        private static string ReadCurrentVersion(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                return key?.GetValue(name) as string ?? string.Empty;
            }
        }
    }
}
