/*
 * Describes WSL distros, filters lists of them, and builds such lists by parsing wsl.exe output.
 * WslDistroInfoProvider runs "-l -v" through IWslCommand, turns each line into a WslDistro, and
 * the extension methods then narrow that list.
 */
using Docker.Core;
using Docker.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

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
        /// <summary>
        /// Keeps distros whose version is 2 or higher.
        /// </summary>
        public static IEnumerable<WslDistro> WithWsl2PlusOnly(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.WslVersion >= 2);
        }

        /// <summary>
        /// Drops the two Docker Desktop distros by exact, case-sensitive name.
        /// </summary>
        public static IEnumerable<WslDistro> WithoutDockerDesktopDistros(this IEnumerable<WslDistro> source)
        {
            return source.Where(d => d.Name != "docker-desktop" && d.Name != "docker-desktop-data");
        }

        /// <summary>
        /// First distro marked default, or null when none is.
        /// </summary>
        public static WslDistro? Default(this IEnumerable<WslDistro> source) => source.Where(d => d.IsDefault).Select(d => (WslDistro?)d).FirstOrDefault();
    }

    public interface IWslDistroInfoProvider
    {
        Task<IEnumerable<WslDistro>> GetAllWslDistrosAsync();
    }

    public class WslDistroInfoProvider : IWslDistroInfoProvider
    {
        private readonly IWslCommand _wslCommand;

        private readonly IWindowsOsInfo _windowsOsInfo;

        private readonly ILogger _logger = new Logger("WslDistroInfoProvider");

        public WslDistroInfoProvider(IWslCommand wslCommand, IWindowsOsInfo windowsOsInfo)
        {
            _wslCommand = wslCommand;
            _windowsOsInfo = windowsOsInfo;
        }

        /// <summary>
        /// Parses the NAME, STATE and VERSION table of "wsl -l -v", where "*" marks the default
        /// distro. Gives no distros where WSL2 can't run, or wsl.exe is absent or fails.
        /// </summary>
        public async Task<IEnumerable<WslDistro>> GetAllWslDistrosAsync()
        {
            // Returns empty without starting wsl.exe.
            if (!_windowsOsInfo.CanRunWSL2 || !_wslCommand.ExeAvailable)
            {
                return Enumerable.Empty<WslDistro>();
            }

            try
            {
                var result = await _wslCommand.RunShortLivedAsync("-l -v").ConfigureAwait(false);
                result.LogAndThrowIfUnexpectedExitCode("Listing WSL distros: ", _logger);
                // The header line is skipped and columns are read from the end, so a leading "*"
                // does not shift them: "* Ubuntu Running 2" gives default Ubuntu, Running, version
                // 2, while "Debian Stopped 2" gives IsDefault false. Blank lines are dropped, and
                // one unparsable version fails the whole call into the empty result below.
                return result.Stdout.Split('\n')
                    .Skip(1)
                    .Select(line => line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(columns => columns.Length > 0)
                    .Select(columns => new WslDistro
                    {
                        IsDefault = columns[0] == "*",
                        Name = columns[columns.Length - 3],
                        State = columns[columns.Length - 2],
                        WslVersion = int.Parse(columns[columns.Length - 1])
                    })
                    .ToList();
            }
            catch (Exception e)
            {
                _logger.Warning("Cannot list WSL distros: " + e.Message);
                return Enumerable.Empty<WslDistro>();
            }
        }
    }
}
