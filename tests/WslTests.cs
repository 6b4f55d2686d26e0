/*
 * Exercises the WSL helpers in this process against a fresh sandbox per test instance. The
 * constructor points this process's SystemRoot and SANDBOX at the sandbox, where the tests expect
 * wsl.exe under Windows/System32. It then registers Ubuntu as version 2, default and Running, and
 * Legacy as version 1 and Stopped. The tests read distro lists through WslDistroInfoProvider,
 * check which exception a failed exit code raises, and run short-lived and long-lived commands
 * through WslCommand. Since the environment variables are process-wide, they hold only because the
 * assembly runs tests one at a time.
 */
using Docker.Core;
using Docker.Core.Logging;
using Docker.InstallerCli.Wsl;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Docker.Installer.Tests
{
    /// <summary>
    /// The WSL parts that uninstall rests on, run in this process against the wsl.exe of a sandbox.
    /// </summary>
    public sealed class WslTests : IDisposable
    {
        private readonly Sandbox _sandbox = new Sandbox();

        public WslTests()
        {
            Environment.SetEnvironmentVariable("SystemRoot", _sandbox["Windows"]);
            Environment.SetEnvironmentVariable("SANDBOX", _sandbox.Root);
            _sandbox.AddDistro("Ubuntu", 2);
            // The empty default file is what makes Ubuntu come back as the default distro in the
            // listing test.
            _sandbox.Write("wsl/Ubuntu/default", string.Empty);
            // Overrides the Stopped state that AddDistro wrote.
            _sandbox.Write("wsl/Ubuntu/state", "Running");
            _sandbox.AddDistro("Legacy", 1);
        }

        public void Dispose() => _sandbox.Dispose();

        [Fact]
        public async Task DistroInfoProvider_ReadsNameStateVersionAndDefault()
        {
            var distros = (await new WslDistroInfoProvider(new WslCommand(), new OsInfo { CanRunWSL2 = true })
                .GetAllWslDistrosAsync()).OrderBy(d => d.Name).ToList();
            Assert.Equal(new[] { "Legacy", "Ubuntu" }, distros.Select(d => d.Name));
            Assert.Equal(new[] { 1, 2 }, distros.Select(d => d.WslVersion));
            Assert.Equal(new[] { "Stopped", "Running" }, distros.Select(d => d.State));
            Assert.Equal("Ubuntu", distros.Default()?.Name);
        }

        [Theory]
        [InlineData("no WSL2")]
        [InlineData("absent")]
        [InlineData("failing")]
        public async Task DistroInfoProvider_GivesNoDistros_WhenWslCannotAnswer(string wsl)
        {
            string exe = _sandbox["Windows/System32/wsl.exe"];
            // Three failure modes: WSL2 reported unavailable with a working exe, the exe deleted,
            // or the exe replaced by a script that prints and exits 1; each must yield an empty
            // list, not an exception.
            if (wsl == "absent")
            {
                File.Delete(exe);
            }
            else if (wsl == "failing")
            {
                File.WriteAllText(exe, "#!/bin/sh\necho broken; exit 1\n");
            }

            var provider = new WslDistroInfoProvider(new WslCommand(), new OsInfo { CanRunWSL2 = wsl != "no WSL2" });
            Assert.Empty(await provider.GetAllWslDistrosAsync());
        }

        [Theory]
        [InlineData("see https://aka.ms/wsl2kernel", "Starting: ", typeof(WslKernelUpdateNotInstalledException))]
        [InlineData("access denied", "Failed to deploy distro docker-desktop", typeof(Exception))]
        [InlineData("access denied", "Starting: ", typeof(InvalidOperationException))]
        public void LogAndThrowIfUnexpectedExitCode_ThrowsByWhatWslSaid(string stdout, string prefix, Type expected)
        {
            var result = new WslShortLivedCommandResult { ExitCode = 1, Stdout = stdout, Stderr = string.Empty };
            // With expectedExitCode 1 the exit code matches and nothing is thrown; the next call
            // omits it, so the same result must throw.
            result.LogAndThrowIfUnexpectedExitCode(prefix, new NullLogger(), expectedExitCode: 1);
            // Assert.Throws with a Type requires that exact type: the kernel link text gives
            // WslKernelUpdateNotInstalledException, the deploy prefix gives a plain Exception, and
            // anything else gives InvalidOperationException.
            var e = Assert.Throws(expected, () => result.LogAndThrowIfUnexpectedExitCode(prefix, new NullLogger()));
            // The reboot hint appears exactly when the prefix starts with "Failed to deploy", and
            // in no other case.
            Assert.Equal(prefix.StartsWith("Failed to deploy"), e.Message.Contains("try to reboot"));
        }

        [Fact]
        public async Task RunShortLived_DecodesUtf16AndUtf8Output()
        {
            _sandbox.Write("wsl/Ubuntu/home/note.txt", "héllo");
            var command = new WslCommand();
            // A listing that starts with "  NAME " shows that the "-l -v" output was decoded
            // correctly, with no stray bytes between characters.
            Assert.StartsWith("  NAME ", (await command.RunShortLivedAsync("-l -v")).Stdout);
            // The first command prints the UTF-8 text with "é" to stdout; the second fails, so
            // stderr names the file and the exit code is 1.
            var result = await command.RunShortLivedAsync("-d Ubuntu cat note.txt; cat missing");
            Assert.Equal("héllo", result.Stdout);
            Assert.Contains("missing", result.Stderr);
            Assert.Equal(1, result.ExitCode);
            // A 300 ms timeout against a 30 second sleep must give a nonzero exit code and no
            // stdout.
            var timedOut = await command.RunShortLivedAsync("-d Ubuntu sleep 30", null, TimeSpan.FromMilliseconds(300));
            Assert.NotEqual(0, timedOut.ExitCode);
            Assert.Null(timedOut.Stdout);
        }

        [Fact]
        public async Task RunLongLived_CopiesBothStreamsAndReturnsTheExitCode()
        {
            var output = new MemoryStream();
            var error = new MemoryStream();
            // The exit code 3 comes back unchanged, and each stream receives its raw bytes,
            // including the trailing newline.
            int exitCode = await new WslCommand().RunLongLivedAsync("-d Ubuntu echo out; echo err >&2; exit 3", output, error);
            Assert.Equal(3, exitCode);
            Assert.Equal("out\n", Encoding.UTF8.GetString(output.ToArray()));
            Assert.Equal("err\n", Encoding.UTF8.GetString(error.ToArray()));
        }

        /// <summary>
        /// IsHome is always false, and each test sets CanRunWSL2 for the case it covers.
        /// </summary>
        private class OsInfo : IWindowsOsInfo
        {
            public bool IsHome => false;

            public bool CanRunWSL2 { get; set; }
        }
    }
}
