using System;
using System.IO;
using System.Reflection;

namespace Docker.Core
{
    /// <summary>
    /// Machine and user folders, built from Windows' own environment variables on each read, and
    /// the install folder, which is the folder of the running exe.
    /// </summary>
    public static class Paths
    {
        public static string ExecutableDir => Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        public static string ResourcesPath => Path.Combine(ExecutableDir, "resources");

        public static string CommonApplicationData => Path.Combine(Env("ProgramData"), "DockerDesktop");

        public static string InstallCliLogFilename => Identity.IsAdministrator
            ? Path.Combine(CommonApplicationData, "install-cli-log-admin.txt")
            : Path.Combine(LocalApplicationData, "install-cli-log.txt");

        public static string InstallSettingsJson => Path.Combine(CommonApplicationData, "install-settings.json");

        private static string RoamingApplicationData => Path.Combine(Env("APPDATA"), "Docker");

        private static string LocalApplicationData => Path.Combine(Env("LOCALAPPDATA"), "Docker");

        public static string SettingsJson => Path.Combine(RoamingApplicationData, "settings.json");

        public static string SettingsStoreJson => Path.Combine(RoamingApplicationData, "settings-store.json");

        public static string LastStartLinuxDaemonConfigFile => Path.Combine(RoamingApplicationData, "last-start-linux-daemon.json");

        public static string LastStartWindowsDaemonConfigFile => Path.Combine(RoamingApplicationData, "last-start-windows-daemon.json");

        public static string ExtensionsApplicationData => Path.Combine(RoamingApplicationData, "extensions");

        private static string DockerClientConfigDir => Path.Combine(Env("USERPROFILE"), ".docker");

        public static string DockerClientConfigFile => Path.Combine(DockerClientConfigDir, "config.json");

        public static string LinuxDaemonConfigFile => Path.Combine(DockerClientConfigDir, "daemon.json");

        public static string UserCliPluginsFolder => Path.Combine(DockerClientConfigDir, "cli-plugins");

        public static string DefaultWindowsDaemonDataRoot => Path.Combine(Env("ProgramData"), "Docker");

        public static string WindowsDaemonConfigFile => Path.Combine(DefaultWindowsDaemonDataRoot, "config", "daemon.json");

        public static string DockerCliPluginsFolder => Path.Combine(Env("ProgramFiles"), "Docker", "cli-plugins");

        public static string DefaultHyperVDataRoot => Path.Combine(CommonApplicationData, "vm-data");

        public static string DefaultWslDistroDir => Path.Combine(LocalApplicationData, "wsl");

        /// <summary>The data disk, in the WSL distro folder.</summary>
        public static string WslMonodistroDiskFileRelPath => "docker_data.vhdx";

        private static string System32 => Path.Combine(Env("SystemRoot"), "System32");

        public static string WslExe => Path.Combine(System32, "wsl.exe");

        public static string PowerShellExe => Path.Combine(System32, "WindowsPowerShell", "v1.0", "powershell.exe");

        public static string HostsFile => Path.Combine(System32, "drivers", "etc", "hosts");

        public static string InResourcesDir(string name) => Path.Combine(ResourcesPath, name);

        private static string Env(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"Environment variable {name} is not set");
    }
}
