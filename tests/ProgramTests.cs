using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Docker.Installer.Tests
{
    /// <summary>
    /// Each action of the program, run through stubs/run as the README starts it; a null user is the
    /// administrator.
    /// </summary>
    public class ProgramTests
    {
        private const string CommonApplicationData = "ProgramData/DockerDesktop";
        private const string Vm = "vms/DockerDesktopVM";
        private const string VmDisk = CommonApplicationData + "/vm-data/DockerDesktop.vhdx";
        private const string PluginsFolder = "ProgramFiles/Docker/cli-plugins";
        private const string UserPluginsFolder = "Users/user/.docker/cli-plugins";
        private const string Resources = "ProgramFiles/Docker/Docker/resources";
        private const string Hosts = "Windows/System32/drivers/etc/hosts";
        private const string HyperVServices = "registry/LocalMachine/software/microsoft/windows nt/currentversion/virtualization/guestcommunicationservices";
        private const string Roaming = "Users/user/AppData/Roaming/Docker";
        private const string WslDataRoot = "custom-wsl";

        [Fact]
        public void NoFlag_LogsTheUsageAndExitsWith2()
        {
            using var sandbox = new Sandbox();
            Assert.Equal(2, sandbox.Run());
            Assert.Contains("Usage: Docker.Installer.exe -[k|p|i|u]", sandbox.Output);
            Assert.Contains(" -l List owned files and directories", sandbox.AdminLog);
        }

        [Fact]
        public void List_PrintsTheNineOwnedPathsInOrder()
        {
            using var sandbox = new Sandbox();
            Assert.Equal(0, sandbox.Run("-l"));
            var expected = new[]
            {
                "ProgramFiles/Docker/Docker", CommonApplicationData, "Users/user/.docker/config.json",
                Roaming + "/settings.json", "Users/user/.docker/daemon.json", "ProgramData/Docker/config/daemon.json",
                Roaming + "/last-start-linux-daemon.json", Roaming + "/last-start-windows-daemon.json", PluginsFolder
            };
            Assert.Equal(expected.Select(p => sandbox[p]), sandbox.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void AdministratorRun_RemovesGlobalWriteFromCommonApplicationData()
        {
            using var sandbox = new Sandbox();
            sandbox.Write(CommonApplicationData + "/shared/file.txt", "x");
            sandbox.Sh($"chmod -R o+w {CommonApplicationData}");
            Assert.Equal(0, sandbox.Run("-l"));
            Assert.Equal(string.Empty, sandbox.Sh($"find {CommonApplicationData} -perm -o+w"));
        }

        [Fact]
        public void Failure_LogsInstallFailedAndExitsWith1()
        {
            using var sandbox = new Sandbox();
            sandbox.Write(PluginsFolder, "a file where prepare creates the plugins folder");
            Assert.Equal(1, sandbox.Run("-p"));
            Assert.Contains("Install failed", sandbox.AdminLog);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("nobody")]
        public void Kill_EndsTheNamedAndShippedProcesses_AndTheAdministratorUnregistersTheDaemon(string user)
        {
            using var sandbox = new Sandbox { User = user };
            sandbox.Write("services/docker", string.Empty);
            string asUser = user == null ? string.Empty : $"setpriv --reuid={user} --regid=$(id -g {user}) --clear-groups";
            sandbox.Sh("mkdir procs; for name in 'Docker Desktop' com.docker.backend dockerd docker-compose docker; do "
                + $"cp /bin/sleep \"procs/$name\"; {asUser} \"$PWD/procs/$name\" 600 >/dev/null 2>&1 & done; sleep 0.5");
            Assert.Equal(5, sandbox.Sh($"pgrep -f {sandbox["procs"]}").Split('\n').Length);
            Assert.Equal(0, sandbox.Run("-k"));
            Assert.Equal(string.Empty, sandbox.Sh($"pgrep -f {sandbox["procs"]}"));
            Assert.Equal(user != null, File.Exists(sandbox["services/docker"]));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("nobody")]
        public void Prepare_UnregistersTheProductsDistro_AndTheAdministratorDestroysTheVm(string user)
        {
            using var sandbox = new Sandbox { User = user };
            sandbox.Write(Vm, "Running");
            sandbox.Write(VmDisk, string.Empty);
            sandbox.Write(PluginsFolder + "/stale.exe", string.Empty);
            sandbox.AddDistro("docker-desktop", 2);
            sandbox.AddDistro("docker-desktop-data", 2);
            sandbox.AddDistro("Ubuntu", 2);
            Assert.Equal(0, sandbox.Run("-p"));
            bool admin = user == null;
            Assert.NotEqual(admin, File.Exists(sandbox[Vm]));
            Assert.NotEqual(admin, Directory.Exists(Path.GetDirectoryName(sandbox[VmDisk])));
            Assert.Equal(new[] { "Ubuntu", "docker-desktop-data" }, Directory.GetDirectories(sandbox["wsl"]).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(admin ? 0 : 1, Directory.GetFiles(sandbox[PluginsFolder]).Length);
            Assert.NotEqual(admin, Directory.Exists(sandbox[UserPluginsFolder]));
        }

        [Fact]
        public void HomeEdition_KeepsTheVm()
        {
            using var sandbox = new Sandbox { Edition = "Core" };
            sandbox.Write(Vm, "Running");
            Assert.Equal(0, sandbox.Run("-p"));
            Assert.True(File.Exists(sandbox[Vm]));
            Assert.Equal(0, sandbox.Run("-u"));
            Assert.True(File.Exists(sandbox[Vm]));
        }

        [Fact]
        public void Msi_SkipsEveryWslStep()
        {
            using var sandbox = new Sandbox();
            FillForUninstall(sandbox);
            Assert.Equal(0, sandbox.Run("-p", "-i", "-u", "--msi"));
            Assert.True(Directory.Exists(sandbox["wsl/docker-desktop"]));
            Assert.True(Directory.Exists(sandbox["wsl/docker-desktop-data"]));
            Assert.Contains("desktop.exe", File.ReadAllText(sandbox["wsl/Ubuntu/home/.docker/config.json"]));
            Assert.NotEmpty(File.ReadAllText(sandbox["wsl/.mounted"]));
        }

        [Fact]
        public void Install_AsAdministrator_LinksThePluginsAndPatchesTheHostsFileOnce()
        {
            using var sandbox = new Sandbox();
            Assert.Equal(0, sandbox.Run("-i"));
            Assert.Equal(0, sandbox.Run("-f"));
            foreach (string plugin in new[] { "docker-compose.exe", "docker-buildx.exe" })
            {
                Assert.True(SameFile(sandbox, $"{Resources}/cli-plugins/{plugin}", $"{PluginsFolder}/{plugin}"));
            }

            Assert.True(SameFile(sandbox, $"{Resources}/cli-plugins/docker-compose.exe", $"{Resources}/bin/docker-compose.exe"));
            string hosts = File.ReadAllText(sandbox[Hosts]);
            var block = Regex.Matches(hosts, @"# Added by Docker Desktop\n(\S+) host\.docker\.internal\n\1 gateway\.docker\.internal\n# End of section");
            Assert.Single(block);
            Assert.Contains(block[0].Groups[1].Value, sandbox.Sh("hostname -I").Split(' '));
            Assert.StartsWith("127.0.0.1 localhost\n", hosts);
        }

        [Fact]
        public void Install_AsUser_LinksThePluginsIntoTheUserFolderAndLeavesTheHostsFile()
        {
            using var sandbox = new Sandbox { User = "nobody" };
            string hosts = File.ReadAllText(sandbox[Hosts]);
            Assert.Equal(0, sandbox.Run("-i"));
            Assert.True(SameFile(sandbox, $"{Resources}/cli-plugins/docker-compose.exe", $"{UserPluginsFolder}/docker-compose.exe"));
            Assert.True(SameFile(sandbox, $"{Resources}/cli-plugins/docker-buildx.exe", $"{UserPluginsFolder}/docker-buildx.exe"));
            Assert.Equal(hosts, File.ReadAllText(sandbox[Hosts]));
        }

        [Fact]
        public void Uninstall_AsAdministrator_RemovesTheProductAndKeepsTheRest()
        {
            using var sandbox = new Sandbox();
            FillForUninstall(sandbox);
            Assert.Equal(0, sandbox.Run("-u"));
            AssertUserPartUninstalled(sandbox);
            Assert.False(File.Exists(sandbox[Vm]));
            Assert.False(Directory.Exists(sandbox["wcow-root"]));
            Assert.False(Directory.Exists(sandbox["ProgramData/Docker"]));
            Assert.Equal(new[] { "{other}" }, Directory.GetDirectories(sandbox[HyperVServices]).Select(Path.GetFileName));
            Assert.Equal(new[] { "install-cli-log-admin.txt", "install-log-admin.txt", "registry.json" },
                Directory.GetFileSystemEntries(sandbox[CommonApplicationData]).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("127.0.0.1 localhost\n10.1.1.1 other.host\n", File.ReadAllText(sandbox[Hosts]));
        }

        [Fact]
        public void Uninstall_AsUser_KeepsTheMachineWideParts()
        {
            using var sandbox = new Sandbox { User = "nobody" };
            FillForUninstall(sandbox);
            Assert.Equal(0, sandbox.Run("-u"));
            AssertUserPartUninstalled(sandbox);
            Assert.True(File.Exists(sandbox[Vm]));
            Assert.True(Directory.Exists(sandbox["wcow-root"]));
            Assert.True(Directory.Exists(sandbox[$"{HyperVServices}/{{product}}"]));
            Assert.True(File.Exists(sandbox[CommonApplicationData + "/other.txt"]));
            Assert.True(File.Exists(sandbox[VmDisk]));
        }

        private static bool SameFile(Sandbox sandbox, string a, string b) => sandbox.Sh($"[ '{a}' -ef '{b}' ] && echo same") == "same";

        private static void FillForUninstall(Sandbox sandbox)
        {
            sandbox.Write(Roaming + "/settings-store.json", $"{{\"customWslDistroDir\": \"{sandbox[WslDataRoot]}\"}}");
            sandbox.Write(Roaming + "/settings.json", "{}");
            sandbox.Write(Roaming + "/extensions/a/b", string.Empty);
            sandbox.Write("Users/user/.docker/config.json", "{}");
            sandbox.Write("Users/user/.docker/daemon.json", "{}");
            sandbox.Write(UserPluginsFolder + "/docker-compose.exe", string.Empty);
            sandbox.Write(UserPluginsFolder + "/mine.exe", string.Empty);
            sandbox.Write(CommonApplicationData + "/install-settings.json", $"{{\"WindowsContainersDefaultDataRoot\": \"{sandbox["wcow-root"]}\"}}");
            sandbox.Write(CommonApplicationData + "/install-log-admin.txt", string.Empty);
            sandbox.Write(CommonApplicationData + "/registry.json", "{}");
            sandbox.Write(CommonApplicationData + "/other.txt", string.Empty);
            sandbox.Write("wcow-root/layers/a", string.Empty);
            sandbox.Write("ProgramData/Docker/config/daemon.json", "{}");
            sandbox.Write(Vm, "Running");
            sandbox.Write(VmDisk, string.Empty);
            sandbox.Write($"{HyperVServices}/{{product}}/values.xml", "<values><value name=\"ElementName\" type=\"string\">Docker Engine</value></values>");
            sandbox.Write($"{HyperVServices}/{{other}}/values.xml", "<values><value name=\"ElementName\" type=\"string\">Other</value></values>");
            sandbox.AddDistro("docker-desktop", 2, "{\"credsStore\": \"desktop.exe\"}");
            sandbox.AddDistro("docker-desktop-data", 2);
            sandbox.AddDistro("Ubuntu", 2, "{\"credsStore\": \"desktop.exe\", \"auths\": {}}");
            sandbox.AddDistro("Debian", 2, "{\"credsStore\": \"desktop.exe\"}");
            sandbox.AddDistro("Alpine", 2, "{\"credsStore\": \"wincred.exe\"}");
            sandbox.AddDistro("Legacy", 1, "{\"credsStore\": \"desktop.exe\"}");
            sandbox.AddDistro("Bare", 2);
            sandbox.Write($"{WslDataRoot}/docker_data.vhdx", string.Empty);
            sandbox.Write("wsl/.mounted", sandbox[$"{WslDataRoot}/docker_data.vhdx"] + "\n");
            sandbox.Write("credentials.json", "{\"https://index.docker.io/v1/\": \"alice\", \"registry.example\": \"bob\"}");
            sandbox.Write(Hosts, "127.0.0.1 localhost\n# Added by Docker Desktop\n10.0.0.5 host.docker.internal\n# End of section\n10.1.1.1 other.host\n");
        }

        /// <summary>What uninstall removes or rewrites whoever runs it.</summary>
        private static void AssertUserPartUninstalled(Sandbox sandbox)
        {
            Assert.Equal(new[] { "Alpine", "Bare", "Debian", "Legacy", "Ubuntu" },
                Directory.GetDirectories(sandbox["wsl"]).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(string.Empty, File.ReadAllText(sandbox["wsl/.mounted"]));
            Assert.False(Directory.Exists(sandbox[WslDataRoot]));
            Assert.Equal("{\"auths\":{}}", Regex.Replace(File.ReadAllText(sandbox["wsl/Ubuntu/home/.docker/config.json"]), @"\s", string.Empty));
            Assert.Equal("{}", Regex.Replace(File.ReadAllText(sandbox["wsl/Debian/home/.docker/config.json"]), @"\s", string.Empty));
            Assert.Contains("wincred.exe", File.ReadAllText(sandbox["wsl/Alpine/home/.docker/config.json"]));
            Assert.Contains("desktop.exe", File.ReadAllText(sandbox["wsl/Legacy/home/.docker/config.json"]));
            Assert.Equal("{}", File.ReadAllText(sandbox["credentials.json"]));
            Assert.Equal(new[] { "mine.exe" }, Directory.GetFiles(sandbox[UserPluginsFolder]).Select(Path.GetFileName));
            Assert.False(Directory.Exists(sandbox[Roaming + "/extensions"]));
            Assert.Empty(Directory.GetFiles(sandbox[Roaming]));
            Assert.False(File.Exists(sandbox["Users/user/.docker/config.json"]));
        }
    }
}
