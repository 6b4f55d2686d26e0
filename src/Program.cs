/*
 * Command-line helper for installing, upgrading and uninstalling, driven entirely by flags. Main
 * fixes the culture, starts logging, builds a dependency container from InstallerModule, resolves
 * Program and hands the arguments to Run, which checks each flag in a fixed order so several can
 * be combined in one call. Most steps are best-effort: they catch, log and swallow their own
 * exceptions so later steps still run, and the process exits with 1 only when an exception escapes
 * Run. Administrator rights gate the machine-wide work, and the static _isMsi flag, set once in
 * Run, keeps Prepare and Uninstall away from WSL distros.
 */
using Docker.Core;
using Docker.Core.DNS;
using Docker.Core.HyperV;
using Docker.Core.Logging;
using Docker.Core.WindowsDaemon;
using Docker.InstallerCli.Credentials;
using Docker.InstallerCli.Wsl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.InstallerCli
{
    internal class Program
    {
        /// <summary>
        /// Shipped CLI binaries; their executable names, together with those in the plugins folder,
        /// make up CliProcessesToKill.
        /// </summary>
        private static readonly string _shippedCliDir = Paths.InResourcesDir("bin");

        /// <summary>
        /// Shipped CLI plugins; besides feeding CliProcessesToKill, UninstallCliPlugins uses the
        /// file names here to decide which user plugins to delete.
        /// </summary>
        private static readonly string _shippedCliPluginsDir = Paths.InResourcesDir("cli-plugins");

        private readonly IWslDistroInfoProvider _distroInfoProvider;

        private readonly IDnsUpdater _dnsUpdater;

        private readonly IDynamicPaths _dynamicPaths;

        private readonly IHyperV _hyperV;

        private readonly IHyperVGuids _hyperVGuids;

        private readonly IWindowsOsInfo _windowsOsInfo;

        private readonly IWslCommand _wslCommand;

        private readonly ICredentialManager _credentialManager;

        /// <summary>
        /// Union runs on full paths before the extension is stripped, so the same name in both
        /// folders appears twice and is simply killed twice. Example: "…\bin\docker.exe" becomes
        /// "docker", the form Process.GetProcessesByName expects. A missing folder contributes
        /// nothing.
        /// </summary>
        private IEnumerable<string> CliProcessesToKill => GetDirectoryExesOrEmpty(_shippedCliDir)
            .Union(GetDirectoryExesOrEmpty(_shippedCliPluginsDir))
            .Select(p => Path.GetFileNameWithoutExtension(p));

        /// <summary>
        /// Static so the static helpers can log too; it stays null until Main creates it, which is
        /// why the catch in Main uses ?.
        /// </summary>
        private static Logger _logger;
        /// <summary>
        /// Read by Prepare and Uninstall, so Run must set it before dispatching any of -p, -u, -f
        /// or -i.
        /// </summary>
        private static bool _isMsi;

        /// <summary>
        /// Resolved through the Singletons container; the WSL command runner, distro lister and
        /// credential manager are built here directly rather than injected.
        /// </summary>
        public Program(IDynamicPaths dynamicPaths, IDnsUpdater dnsUpdater, IHyperV hyperV, IHyperVGuids hyperVGuids,
            IWindowsOsInfo windowsOsInfo)
        {
            _dynamicPaths = dynamicPaths;
            _dnsUpdater = dnsUpdater;
            _hyperV = hyperV;
            _hyperVGuids = hyperVGuids;
            _windowsOsInfo = windowsOsInfo;
            _wslCommand = new WslCommand();
            _distroInfoProvider = new WslDistroInfoProvider(_wslCommand, _windowsOsInfo);
            _credentialManager = new CredentialManager(new Cmd());
        }

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Makes culture-sensitive formatting and parsing in this process follow en-US
                // whatever the machine locale is.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                // Must come before any Logger instance is created, so the order of these two lines
                // matters.
                Logger.Initialize(Paths.InstallCliLogFilename);
                _logger = new Logger("Installer");
                // The using declaration disposes the container when the try block is left, before
                // either Environment.Exit call runs.
                using var singletons = new Singletons(new InstallerModule());
                var p = singletons.Get<Program>();
                p.Run(args);
            }
            catch (Exception e)
            {
                // _logger is still null if Logger.Initialize or the Logger constructor itself
                // threw, so nothing is logged then.
                _logger?.Error("Install failed " + e.Message);
                Environment.Exit(1);
            }
            // Reached even when steps logged errors, because those steps swallowed their
            // exceptions.
            Environment.Exit(0);
        }

        private void Run(IReadOnlyCollection<string> args)
        {
            // With no flags the usage goes to the log rather than the console, and Exit(2) ends
            // the process at once without touching anything.
            if (args.Count == 0)
            {
                _logger.Info("Usage: Docker.Installer.exe -[k|p|i|u]");
                _logger.Info(" -k Kill processes");
                _logger.Info(" -p Prepare upgrade");
                _logger.Info(" -i Install");
                _logger.Info(" -u Uninstall");
                _logger.Info(" -l List owned files and directories");

                Environment.Exit(2);
            }

            // Runs before any flag handling and uses a logger that discards messages, unlike
            // FixPermissions, which logs the same operation.
            if (Identity.IsAdministrator)
            {
                PermissionUtils.RemoveGlobalWrite(new NullLogger(), Paths.CommonApplicationData);
            }

            // Arguments are matched as whole strings, so "--msi" counts only as a separate
            // argument.
            if (args.Contains("--msi"))
            {
                _isMsi = true;
            }

            // Each flag has its own if, so the handlers always run in this order whatever order
            // the arguments came in; for example "-i -k" still kills processes before installing.
            if (args.Contains("-k"))
            {
                KillProcesses();
            }

            // Upgrade preparation does everything the install path does except Install itself.
            if (args.Contains("-p"))
            {
                Prepare();
                // Must follow Prepare and precede any plugin install, since InstallCliPlugins
                // writes into the folder created here.
                RecreateCliPluginsDirectory();

                FixPermissions();
            }

            if (args.Contains("-u"))
            {
                Uninstall();
            }

            // "-f" behaves exactly like "-i"; if "-p" was also passed, Prepare and the plugin
            // folder reset run a second time.
            if (args.Contains("-f") || args.Contains("-i"))
            {
                Prepare();
                RecreateCliPluginsDirectory();
                Install();

                FixPermissions();
            }

            // Unlike every other flag, this one writes to the console, one path per line, so its
            // output can be consumed by another process.
            if (args.Contains("-l"))
            {
                foreach (string s in GetOwnedFilesAndDirectories())
                {
                    Console.WriteLine(s);
                }
            }
        }

        /// <summary>
        /// Lazily yields a fixed list of paths and deletes nothing; Run only prints it.
        /// </summary>
        private IEnumerable<string> GetOwnedFilesAndDirectories()
        {
            yield return Paths.ExecutableDir;
            yield return Paths.CommonApplicationData;
            yield return Paths.DockerClientConfigFile;
            yield return Paths.SettingsJson;
            yield return Paths.LinuxDaemonConfigFile;
            yield return Paths.WindowsDaemonConfigFile;
            yield return Paths.LastStartLinuxDaemonConfigFile;
            yield return Paths.LastStartWindowsDaemonConfigFile;
            yield return Paths.DockerCliPluginsFolder;
        }

        /// <summary>
        /// Plugins are installed for every user, but the hosts file is patched only with
        /// administrator rights.
        /// </summary>
        private void Install()
        {
            InstallCliPlugins();

            if (Identity.IsAdministrator)
            {
                PatchHostsFile();
            }
        }

        /// <summary>
        /// A failure is logged and not rethrown, so install still reaches FixPermissions.
        /// </summary>
        private void PatchHostsFile()
        {
            try
            {
                _dnsUpdater.UpdateHosts();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to patch hosts file: " + e.Message);
            }
        }

        /// <summary>
        /// Administrators get the shared plugin folder wiped and recreated so stale links vanish;
        /// other users only get their own folder created, and anything already there is kept.
        /// </summary>
        private void RecreateCliPluginsDirectory()
        {
            _logger.Info("Recreating Docker CLI plugins directory");
            if (Identity.IsAdministrator)
            {
                TryToDeleteDirectory(Paths.DockerCliPluginsFolder);
                Directory.CreateDirectory(Paths.DockerCliPluginsFolder);
            }
            else
            {
                Directory.CreateDirectory(Paths.UserCliPluginsFolder);
            }
        }

        /// <summary>
        /// Chooses the same target folder as RecreateCliPluginsDirectory, so the two must agree on
        /// the administrator check.
        /// </summary>
        private static void InstallCliPlugins()
        {
            try
            {
                string cliPluginsFolder = Paths.UserCliPluginsFolder;
                if (Identity.IsAdministrator)
                {
                    cliPluginsFolder = Paths.DockerCliPluginsFolder;
                }

                _logger.Info("Installing Docker CLI plugins");
                // Links every shipped plugin from the resources folder into the chosen plugin
                // folder.
                SymlinkUtils.CreateHardLinksForCliPlugins(Path.Combine(Paths.ResourcesPath, "cli-plugins"), cliPluginsFolder);

                // Workaround for compose to be found even if the bin folder is set on top of the path
                // Relinking the plugin to the actual binary file to make sure it's considered the most up to date binary to use
                _logger.Info("Re-linking docker-compose.exe");
                var dockerComposeBinary = Path.Combine(Paths.ResourcesPath, "cli-plugins", "docker-compose.exe");
                var dockerComposeBinaryLinkPath = Path.Combine(Paths.ResourcesPath, "bin", "docker-compose.exe");
                // Any existing file at the link path is removed first so that the new hard link
                // takes its place.
                if (File.Exists(dockerComposeBinaryLinkPath))
                {
                    File.Delete(dockerComposeBinaryLinkPath);
                }

                SymlinkUtils.CreateHardLink(dockerComposeBinary, dockerComposeBinaryLinkPath);
            }
            catch (Exception e)
            {
                _logger.Error("Failed to install Docker CLI plugins: " + e.Message);
            }
        }

        /// <summary>
        /// Touches only the per-user plugin folder, and only files whose names match a shipped
        /// plugin, so plugins installed by other tools remain. The shared folder is removed later
        /// by CleanupAppDirectories. A single failed delete is logged as a warning and the loop
        /// continues.
        /// </summary>
        private static void UninstallCliPlugins()
        {
            try
            {
                _logger.Info("Uninstall user Docker CLI plugins");
                var names = GetDirectoryExesOrEmpty(_shippedCliPluginsDir)
                    .Select(p => Path.GetFileName(p));
                foreach (string file in names)
                {
                    string path = Path.Combine(Paths.UserCliPluginsFolder, file);
                    if (File.Exists(path))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception e)
                        {
                            _logger.Warning($"Failed to delete CLI plugin {path}: {e.Message}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to uninstall Docker CLI plugins: " + e.Message);
            }
        }

        /// <summary>
        /// Asks the Windows daemon binary to unregister its service named docker; called only for
        /// administrators from KillProcesses, after the processes are gone.
        /// </summary>
        private void RemoveWindowsDaemonService()
        {
            _logger.Info("Removing Windows daemon service");
            try
            {
                new Cmd().Run(_dynamicPaths.GetWindowsDaemon(), "--unregister-service --service-name docker");
            }
            catch (Exception e)
            {
                _logger.Error("Failed to remove Windows daemon service: " + e.Message);
            }
        }

        /// <summary>
        /// Only a missing folder is turned into an empty sequence; other errors, such as denied
        /// access, reach the caller. Subfolders are not searched.
        /// </summary>
        private static IEnumerable<string> GetDirectoryExesOrEmpty(string dir)
        {
            try
            {
                return Directory.GetFiles(dir, "*.exe");
            }
            catch (DirectoryNotFoundException)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Kills the fixed set of desktop processes first and then every shipped CLI binary, so
        /// nothing holds the files open while they are replaced or removed.
        /// </summary>
        private void KillProcesses()
        {
            _logger.Info("Killing processes...");
            KillProcesses(new[]
            {
                "Docker Desktop",
                "com.docker.backend", "com.docker.build", "com.docker.proxy",
                "com.docker.service", "dockerd"
            });
            KillProcesses(CliProcessesToKill);
            if (Identity.IsAdministrator)
            {
                RemoveWindowsDaemonService();
            }
        }

        /// <summary>
        /// Every running instance of each name is handled separately. An instance that already
        /// exited is logged and skipped; otherwise it is killed and given up to 5000 ms to exit,
        /// after which it only gets a warning. Any exception for one instance is logged and the
        /// loop goes on.
        /// </summary>
        private static void KillProcesses(IEnumerable<string> processNames)
        {
            foreach (string name in processNames)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        if (process.HasExited)
                        {
                            _logger.Info($"Process {process.ProcessName} with PID {process.Id} has exited already");
                            continue;
                        }

                        _logger.Info($"Killing existing {process.ProcessName} process with PID {process.Id}");
                        process.Kill();
                        if (!process.WaitForExit(5000))
                        {
                            _logger.Warning($"Process {process.ProcessName} with PID {process.Id} didn't exit");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warning("Failed to kill " + name + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the settings store file and falls back to the older settings file; if
        /// constructing either throws, default settings are returned, so callers always get an
        /// object.
        /// </summary>
        private Settings GetSettings()
        {
            try
            {
                if (File.Exists(Paths.SettingsStoreJson))
                {
                    return new Settings(Paths.SettingsStoreJson);
                }

                return new Settings(Paths.SettingsJson);
            }
            catch
            {
                return new Settings();
            }
        }

        /// <summary>
        /// A missing file, unreadable JSON or any other error all give an InstallSettings whose
        /// properties are null; only a missing file is logged as info, the rest as warnings.
        /// </summary>
        private InstallSettings ReadInstallSettings()
        {
            try
            {
                if (!File.Exists(Paths.InstallSettingsJson))
                {
                    _logger.Info("Install settings file not found");
                    return new InstallSettings();
                }

                using (var file = File.OpenText(Paths.InstallSettingsJson))
                {
                    var serializer = new JsonSerializer();
                    return (InstallSettings)serializer.Deserialize(file, typeof(InstallSettings));
                }
            }
            catch (Exception e)
            {
                _logger.Warning("Reading install settings: " + e.Message);
            }

            return new InstallSettings();
        }

        /// <summary>
        /// Keeps the data root, unlike Prepare. Both calls share one try, so the GUIDs are not
        /// removed when destroying the VM throws.
        /// </summary>
        private void RemoveHyperVComponents(string dataFolder)
        {
            _logger.Info("Removing Hyper-V components");
            try
            {
                _hyperV.DestroyAsync(deleteDataRoot: false, dataFolder).GetAwaiter().GetResult();
                _hyperVGuids.Remove();
            }
            catch (Exception e)
            {
                _logger.Warning("Failed to uninstall HyperV VM: " + e.Message);
            }
        }

        /// <summary>
        /// The default data root is always attempted and the configured one only when it is set. If
        /// deleting the default throws, the configured root is not attempted.
        /// </summary>
        private void RemoveWindowsContainersComponents(string wcowDataRoot)
        {
            try
            {
                _logger.Info("Removing Windows Containers components");
                WinDaemonUtils.DeleteDataRoot(Paths.DefaultWindowsDaemonDataRoot);
                if (!string.IsNullOrEmpty(wcowDataRoot))
                {
                    WinDaemonUtils.DeleteDataRoot(wcowDataRoot);
                }
            }
            catch (Exception e)
            {
                _logger.Warning("Failed to cleanup Windows daemon: " + e.Message);
            }
        }

        /// <summary>
        /// Settings and daemon config files go for every user. With administrator rights the shared
        /// app data folder is emptied apart from kept files, the shared plugin folder is removed
        /// and the Hyper-V data root is deleted only if already empty. The WSL disk file is deleted
        /// before its folder so the folder can then count as empty.
        /// </summary>
        private void CleanupAppDirectories(string hyperVDataRoot, string wslDataRoot)
        {
            _logger.Info("Cleaning up application files and folders");
            TryToDeleteFile(Paths.SettingsStoreJson);
            TryToDeleteFile(Paths.SettingsJson);
            TryToDeleteFile(Paths.LinuxDaemonConfigFile);
            TryToDeleteFile(Paths.WindowsDaemonConfigFile);
            TryToDeleteFile(Paths.LastStartLinuxDaemonConfigFile);
            TryToDeleteFile(Paths.LastStartWindowsDaemonConfigFile);
            if (Identity.IsAdministrator)
            {
                // Kept names are substring matches, so a file named "install-log-admin.txt"
                // survives, while every subfolder is deleted whatever its name.
                TryToDeleteDirectoryContents(Paths.CommonApplicationData, "install-log-admin.", "install-cli-log-admin.", "registry.json");
                TryToDeleteDirectory(Paths.DockerCliPluginsFolder);
                TryToDeleteEmptyDirectory(hyperVDataRoot);
            }

            TryToDeleteDirectory(Paths.ExtensionsApplicationData);
            TryToDeleteFile(Paths.DockerClientConfigFile);
            TryToDeleteFile(Path.Combine(wslDataRoot, Paths.WslMonodistroDiskFileRelPath));
            TryToDeleteEmptyDirectory(wslDataRoot);
        }

        /// <summary>
        /// Kills every dockerd instance without waiting for it to exit, unlike KillProcesses;
        /// failures only produce a warning.
        /// </summary>
        private void KillDockerdProcesses()
        {
            foreach (Process process in Process.GetProcessesByName("dockerd"))
            {
                _logger.Info($"Killing existing dockerd process with PID {process.Id}");
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    _logger.Warning("Failed to kill dockerd: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Settings are read before CleanupAppDirectories deletes the settings files, because the
        /// data folder and WSL folder they name are needed for cleanup. Windows containers and
        /// Hyper-V are handled only by administrators on non-Home editions, WSL only where WSL2 can
        /// run and not under MSI; credentials, app directories and the hosts file are handled in
        /// every case.
        /// </summary>
        private void Uninstall()
        {
            _logger.Info("Uninstalling...");
            UninstallCliPlugins();

            // Both reads must happen here, before the files they come from are deleted at the end
            // of this method.
            var installSettings = ReadInstallSettings();
            Settings settings = GetSettings();
            // Home editions skip this block entirely.
            if (Identity.IsAdministrator && !_windowsOsInfo.IsHome)
            {
                RemoveWindowsContainersComponents(installSettings.WindowsContainersDefaultDataRoot);
                KillDockerdProcesses();
                RemoveHyperVComponents(settings.DataFolder);
            }

            if (_windowsOsInfo.CanRunWSL2 && !_isMsi)
            {
                TryToUnregisterWslDistro("docker-desktop");
                TryToUnregisterWslDistro("docker-desktop-data");
                // The data disk sits in the custom WSL folder from settings, so the settings must
                // already have been read.
                TryToUnmountDataDisk(settings.CustomWslDistroDir);
                // Awaited, so every distro config is rewritten before uninstall goes on and the
                // process exits.
                UnregisterDesktopCredstoreForAllDistros().GetAwaiter().GetResult();
            }

            // Runs for every user, with or without MSI.
            TryToDeleteCredentials();

            CleanupAppDirectories(settings.DataFolder, settings.CustomWslDistroDir);

            try
            {
                // A failed revert is logged as an error, yet the completion message below is still
                // written.
                _dnsUpdater.RevertHosts();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to revert hosts file: " + e.Message);
            }

            _logger.Info("Uninstall completed successfully");
        }

        /// <summary>
        /// Deletes only a folder that exists and has no entries; otherwise it logs why and leaves
        /// it. A null path counts as missing because Directory.Exists returns false for it.
        /// </summary>
        private void TryToDeleteEmptyDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                _logger.Info($"Directory {dir} does not exist");
                return;
            }

            if (Directory.EnumerateFileSystemEntries(dir).Any())
            {
                _logger.Info($"Directory {dir} is not empty");
                return;
            }

            TryToDeleteDirectory(dir);
        }

        /// <summary>
        /// A missing file, including a null path, is logged as info; a failed delete is logged as
        /// an error and not rethrown.
        /// </summary>
        private void TryToDeleteFile(string file)
        {
            if (!File.Exists(file))
            {
                _logger.Info($"File {file} does not exist");
                return;
            }

            try
            {
                _logger.Info($"Deleting file {file}");
                File.Delete(file);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to delete {file} : {e.Message}");
            }
        }

        /// <summary>
        /// Deletes recursively, so everything inside goes too; errors are logged, not rethrown.
        /// </summary>
        private void TryToDeleteDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                _logger.Info($"Directory {dir} does not exist");
                return;
            }

            try
            {
                _logger.Info($"Deleting directory {dir}");
                Directory.Delete(dir, recursive: true);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to delete {dir} : {e.Message}");
            }
        }

        /// <summary>
        /// Only top-level files are checked against filesKept; subfolders are always deleted
        /// recursively. Each file and folder has its own try, so one failure does not stop the
        /// rest.
        /// </summary>
        private void TryToDeleteDirectoryContents(string path, params string[] filesKept)
        {
            var directory = new DirectoryInfo(path);

            foreach (var file in directory.GetFiles())
            {
                try
                {
                    bool deleteFile = true;
                    foreach (string fileKept in filesKept)
                    {
                        // Case-sensitive substring test on the file name; the first match is
                        // enough to keep the file.
                        if (file.Name.Contains(fileKept))
                        {
                            _logger.Info($"Keeping file {file}");
                            deleteFile = false;
                            break;
                        }
                    }
                    if (deleteFile)
                    {
                        _logger.Info($"Deleting file {file}");
                        file.Delete();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to delete {file} : {e.Message}");
                }
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                try
                {
                    _logger.Info($"Deleting directory {subDirectory}");
                    subDirectory.Delete(recursive: true);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to delete {subDirectory} : {e.Message}");
                }
            }
        }

        /// <summary>
        /// If listing fails nothing is erased; if erasing one server fails, the remaining servers
        /// are still tried.
        /// </summary>
        private void TryToDeleteCredentials()
        {
            _logger.Info("Deleting stored credentials");
            Dictionary<string, string> credentials;
            try
            {
                credentials = _credentialManager.List();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to list stored credentials: " + e.Message);
                return;
            }

            foreach (var server in credentials.Keys)
            {
                try
                {
                    _credentialManager.Erase(server);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to erase credentials for {server}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Upgrade preparation: destroys the Hyper-V VM together with its data root, whereas
        /// Uninstall keeps the data root. Failure only warns.
        /// </summary>
        private void Prepare()
        {
            _logger.Info("Preparing...");
            Settings settings = GetSettings();
            if (Identity.IsAdministrator && !_windowsOsInfo.IsHome)
            {
                try
                {
                    _hyperV.DestroyAsync(deleteDataRoot: true, settings.DataFolder).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _logger.Warning("Failed to uninstall HyperV VM: " + e.Message);
                }
            }

            if (_windowsOsInfo.CanRunWSL2 && !_isMsi)
            {
                // for wsl2, only delete docker-desktop, data distro does not update
                TryToUnregisterWslDistro("docker-desktop");
            }
            _logger.Info("Prepare completed successfully");
        }

        /// <summary>
        /// Does nothing without administrator rights; errors are logged with the full exception
        /// text.
        /// </summary>
        private void FixPermissions()
        {
            if (!Identity.IsAdministrator) return;

            _logger.Info("Setting permissions");

            try
            {
                PermissionUtils.RemoveGlobalWrite(_logger, Paths.CommonApplicationData);
                _logger.Info("Permissions updated");
            }
            catch (Exception e)
            {
                _logger.Error($"Error changing permissions: {e}");
            }
        }

        /// <summary>
        /// A non-zero exit is turned into an exception carrying stdout, so a WSL error and a thrown
        /// one are handled by the same catch; a message containing WSL_E_DISTRO_NOT_FOUND is
        /// treated as nothing to do and logged as info, not a warning.
        /// </summary>
        private void TryToUnregisterWslDistro(string name)
        {
            try
            {
                var result = _wslCommand.RunShortLivedAsync($"--unregister {name}", null, TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
                if (result.ExitCode != 0)
                {
                    throw new Exception(result.Stdout);
                }
            }
            catch (Exception e)
            {
                if (e.Message.Contains("WSL_E_DISTRO_NOT_FOUND"))
                {
                    _logger.Info($"distro {name} not found, skipping unregister");
                }
                else
                {
                    _logger.Warning($"could not unregister distro {name}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The disk path is relative, and wsl.exe inherits this process's current directory, so the
        /// directory is switched to dataDir for the call and restored in finally even on failure. A
        /// missing dataDir makes SetCurrentDirectory throw, which only produces a warning.
        /// </summary>
        private void TryToUnmountDataDisk(string dataDir)
        {
            string currentDir = Directory.GetCurrentDirectory();
            string dataDiskPath = Paths.WslMonodistroDiskFileRelPath;
            try
            {
                Directory.SetCurrentDirectory(dataDir);
                var result = _wslCommand.RunShortLivedAsync($"--unmount {dataDiskPath}", null, TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
                if (result.ExitCode != 0)
                {
                    throw new Exception(result.Stdout);
                }
            }
            catch (Exception e)
            {
                _logger.Warning($"could not unmount {dataDiskPath}: {e.Message}");
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDir);
            }
        }

        // Removes the deprecated "credsStore":"desktop.exe" entry from the CLI config of each distro
        private async Task UnregisterDesktopCredstoreForAllDistros()
        {
            // Empty when WSL2 can't run or listing fails; the two docker-desktop distros and WSL1
            // distros are dropped before rewriting.
            var distros = await _distroInfoProvider.GetAllWslDistrosAsync()
                .ConfigureAwait(false);

            var names = distros.WithoutDockerDesktopDistros()
                .WithWsl2PlusOnly()
                .Select(d => d.Name);

            // Distros are handled one at a time.
            foreach (var name in names)
            {
                await UnregisterDesktopCredstoreAsync(name);
            }
        }

        /// <summary>
        /// Reads the config inside the distro, where the shell expands "~". A non-zero exit, such
        /// as when the file is absent, is logged as info and the distro is left alone.
        /// </summary>
        private async Task UnregisterDesktopCredstoreAsync(string distro)
        {
            // Don't rely on $HOME env var here, it's not guaranteed to be available
            WslShortLivedCommandResult result = await _wslCommand.RunShortLivedAsync($"-d {distro} cat ~/.docker/config.json");
            if (result.ExitCode != 0)
            {
                _logger.Info($"{distro}: unable to read docker CLI config file: {result.Stdout}, stderr: {result.Stderr}");
                return;
            }
            try
            {
                var config = JObject.Parse(result.Stdout);
                // Only a credsStore value of exactly "desktop.exe" is removed; every other key is
                // kept and the JSON is written back formatted by JObject.ToString.
                if (config.TryGetValue("credsStore", out var credsStore) && credsStore.Value<string>() == "desktop.exe")
                {
                    _logger.Info($"{distro}: found credsStore with desktop.exe, rewriting");
                    config.Remove("credsStore");
                    // The new JSON is fed on stdin to "cat -", whose redirection overwrites the
                    // file inside the distro; a non-zero exit becomes an exception caught below.
                    byte[] content = System.Text.Encoding.UTF8.GetBytes(config.ToString());
                    (await _wslCommand.RunShortLivedAsync($"-d {distro} cat - > ~/.docker/config.json", new MemoryStream(content)))
                        .LogAndThrowIfUnexpectedExitCode("Rewriting CLI config file", _logger);
                }
            }
            catch (Exception e)
            {
                // Parse errors and failed rewrites for one distro are only warned about.
                _logger.Warning($"Can't rewrite ~/.docker/config in distro {distro}: {e}");
            }
        }

        /// <summary>
        /// Shape of the install settings JSON; Newtonsoft matches property names
        /// case-insensitively, and only WindowsContainersDefaultDataRoot is read here.
        /// </summary>
        private class InstallSettings
        {
             public string HyperVDefaultDataRoot { get; set; }
             public string WindowsContainersDefaultDataRoot { get; set; }
             public string WSLDefaultDataRoot { get; set; }
        }
    }
}
