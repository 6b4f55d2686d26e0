using Docker.Core;
using Docker.Core.Logging;
using System.Collections.Generic;
using System.Linq;

namespace Docker.InstallerCli.Wsl
{
    public struct WslDistro
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public int WslVersion { get; set; }

        public string State { get; set; }
    }

    public static class WslDistroExtensions
    {
        public static IEnumerable<WslDistro> WithWsl2PlusOnly(this IEnumerable<WslDistro> source)
        {
            // Version 2 and any later version pass the filter.
            return source.Where(d => d.WslVersion >= 2);
        }

        public static IEnumerable<WslDistro> WithoutDockerDesktopDistros(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.Name != "docker-desktop" && d.Name != "docker-desktop-data");
        }

        /// <summary>
        /// Returns null when no distro is marked as the default, so callers can tell that apart
        /// from a default-valued struct.
        /// </summary>
        public static WslDistro? Default(this IEnumerable<WslDistro> source) => source.Where(d => d.IsDefault).Select(d => (WslDistro?)d).FirstOrDefault();
    }
}
