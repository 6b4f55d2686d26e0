/*
 * Gives each test its own temporary folder and runs bash on the nearest stubs/run script found
 * above the test binaries, passing the folder, the binary directory, the Windows edition and the
 * user through environment variables. The constructor calls Run once with "-l" before a test
 * touches the sandbox, and Dispose deletes the whole folder. Sh runs shell commands inside the
 * folder, while Write and AddDistro lay out files there. Test parallelization is off for the
 * assembly because the WSL tests set process-wide environment variables to one sandbox at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Docker.Installer.Tests
{
    /// <summary>
    /// A sandbox of Windows folders in a temporary folder, in which stubs/run starts the built
    /// program as the README does.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Resolved once, on first use of the class; if no script is found, the
        /// FileNotFoundException surfaces as a TypeInitializationException and every later Sandbox
        /// fails the same way.
        /// </summary>
        private static readonly string _stubsRun = FindStubsRun();

        public Sandbox()
        {
            // Root's initializer has already run here, so the script sees the new folder path; the
            // exit code is ignored, and only Output keeps what it printed.
            Run("-l");
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so concurrent or leftover sandboxes
        /// never share a folder.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>The user that runs the program, such as nobody; null runs it as administrator.</summary>
        public string User { get; set; }

        public string Edition { get; set; } = "Professional";

        public string Output { get; private set; }

        public string AdminLog => File.ReadAllText(this["ProgramData/DockerDesktop/install-cli-log-admin.txt"]);

        public string this[string relative] => Path.Combine(Root, relative);

        public int Run(params string[] args)
        {
            // Arguments are joined with single spaces and no quoting, so an argument that contains
            // spaces reaches the script as several words; only the script path is quoted.
            var startInfo = new ProcessStartInfo("bash", $"\"{_stubsRun}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["SANDBOX"] = Root;
            startInfo.EnvironmentVariables["INSTALLER_BIN"] = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.EnvironmentVariables["WINDOWS_EDITION"] = Edition;
            // A null User is passed as an empty RUN_AS.
            startInfo.EnvironmentVariables["RUN_AS"] = User ?? string.Empty;
            using (var p = Process.Start(startInfo))
            {
                // Reading stderr asynchronously while stdout is read to the end keeps the child
                // from blocking on a full stderr pipe; Output is all of stdout followed by all of
                // stderr, not interleaved.
                var error = p.StandardError.ReadToEndAsync();
                Output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>Runs a shell command in the sandbox folder and returns what it printed.</summary>
        public string Sh(string command)
        {
            // With -s, bash reads the script from standard input; stderr is not redirected, so
            // errors do not appear in the returned text.
            var startInfo = new ProcessStartInfo("bash", "-s")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Root
            };
            using (var p = Process.Start(startInfo))
            {
                p.StandardInput.Write(command);
                // Closing stdin ends the script; without it, bash waits for more input and
                // ReadToEnd never returns.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Trimming drops the trailing newline, so a command that prints "x" returns "x".
                return output.Trim();
            }
        }

        public void Write(string relative, string content)
        {
            // Creates any missing parent folders first, so a path such as "a/b/c.txt" works in an
            // empty sandbox.
            Directory.CreateDirectory(Path.GetDirectoryName(this[relative]));
            File.WriteAllText(this[relative], content);
        }

        /// <summary>A WSL distro of the wsl.exe stand-in, with its CLI config when one is given.</summary>
        public void AddDistro(string name, int version, string cliConfig = null)
        {
            // Each distro starts as Stopped; callers overwrite the state file to change it.
            Write($"wsl/{name}/version", version.ToString());
            Write($"wsl/{name}/state", "Stopped");
            Directory.CreateDirectory(this[$"wsl/{name}/home"]);
            if (cliConfig != null)
            {
                Write($"wsl/{name}/home/.docker/config.json", cliConfig);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, recursive: true);
        }

        private static string FindStubsRun()
        {
            // Walks from the binary directory up to the file system root and returns the first
            // match, so the nearest stubs/run wins.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string run = Path.Combine(dir.FullName, "stubs", "run");
                if (File.Exists(run))
                {
                    return run;
                }
            }

            throw new FileNotFoundException("stubs/run not found above the test folder");
        }
    }
}
