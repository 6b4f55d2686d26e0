/*
 * Runs wsl.exe as a child process in two ways. RunLongLivedAsync streams the raw output to
 * caller-supplied streams and finishes when the process exits; RunShortLivedAsync buffers output
 * in memory, can feed stdin and enforce a timeout, and returns a WslShortLivedCommandResult.
 * Buffered output is decoded as UTF-16 when either of its first two bytes is zero, otherwise as
 * UTF-8. Callers pass the result to LogAndThrowIfUnexpectedExitCode to turn a wrong exit code into
 * an exception.
 */
using Docker.Core;
using Docker.Core.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.InstallerCli.Wsl
{
    /// <summary>
    /// Stdout and Stderr stay null when RunShortLivedAsync killed the command on timeout.
    /// </summary>
    public class WslShortLivedCommandResult
    {
        public int ExitCode { get; set; }

        public string Stdout { get; set; }

        public string Stderr { get; set; }

        /// <summary>
        /// Checks run in a fixed order: a matching exit code returns; the kernel-update link in
        /// either stream throws a dedicated exception without logging; otherwise the failure is
        /// logged and then thrown. The prefix is joined directly to "exit code", so callers end it
        /// with ": ", giving for example "Listing WSL distros: exit code: 1".
        /// </summary>
        public void LogAndThrowIfUnexpectedExitCode(string prefix, ILogger log, int expectedExitCode = 0)
        {
            if (ExitCode == expectedExitCode)
            {
                return;
            }

            if (Stdout.Contains("https://aka.ms/wsl2kernel") || Stderr.Contains("https://aka.ms/wsl2kernel"))
            {
                throw new WslKernelUpdateNotInstalledException();
            }

            string message = $"{prefix}exit code: {ExitCode}\n stdout: {Stdout}\n stderr: {Stderr}";
            log.Error(message);
            // Only prefixes starting with this text get the longer advisory exception; all others
            // end in InvalidOperationException.
            if (prefix.StartsWith("Failed to deploy distro"))
            {
                // Tell user that the host access rights are not set correctly and that they can try to re-boot / un-
                // and reinstall WSL / Docker Desktop

                string additionalInfo =
                    "Some WSL system related access rights are not set correctly. This sometimes happens" +
                    " after waking the computer or not being connected to your domain/active directory. " +
                    "Please try to reboot the computer. If not sufficient, WSL may need to be reinstalled fully. " +
                    "As a last resort, try to uninstall/reinstall Docker Desktop.";

                throw new Exception($"{prefix}: {Stdout}{Environment.NewLine}{Environment.NewLine}{additionalInfo}");
            }

            throw new InvalidOperationException(message);
        }
    }

    public class WslCommand : IWslCommand
    {
        public async Task<int> RunLongLivedAsync(string args, Stream outStream, Stream errStream)
        {
            // Raw bytes are copied from the base streams below.
            var startInfo = new ProcessStartInfo
            {
                FileName = Paths.WslExe,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            };

            using var p = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            var tcs = new TaskCompletionSource<int>();

            // Hooked before Start and backed by EnableRaisingEvents, so the exit cannot be missed
            // and the awaited task always gets the exit code.
            p.Exited += (s, a) =>
            {
                tcs.SetResult(p.ExitCode);
            };

            p.Start();

            // Both pipes are drained while the process runs so it can't block on a full pipe, and
            // they are awaited after exit so all output reaches the caller's streams before
            // returning.
            Task outTask = p.StandardOutput.BaseStream.CopyToAsync(outStream);
            Task errTask = p.StandardError.BaseStream.CopyToAsync(errStream);
            int exitCode = await tcs.Task.ConfigureAwait(false);
            await outTask.ConfigureAwait(false);
            await errTask.ConfigureAwait(false);
            return exitCode;
        }

        public async Task<WslShortLivedCommandResult> RunShortLivedAsync(
            string args, Stream stdin = null, TimeSpan? timeout = default)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Paths.WslExe,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            // Stdin is redirected only when the caller supplies data; otherwise the child does not
            // get a redirected stdin.
            if (stdin != null)
            {
                startInfo.RedirectStandardInput = true;
            }

            using (var p = Process.Start(startInfo))
            {

                var outStream = new MemoryStream();
                var errStream = new MemoryStream();
                // Draining starts before stdin is written and before waiting, so a command with
                // large output can't stall on a full pipe.
                Task outTask = p.StandardOutput.BaseStream.CopyToAsync(outStream);
                Task errTask = p.StandardError.BaseStream.CopyToAsync(errStream);

                if (stdin != null)
                {
                    await stdin.CopyToAsync(p.StandardInput.BaseStream);
                    // Closing signals end of input, which commands such as "cat -" need in order
                    // to finish.
                    p.StandardInput.Close();
                }

                // No timeout means Timeout.Infinite, so WaitForExit blocks until exit; 30 seconds
                // becomes 30000 ms.
                double timeoutMs = timeout.HasValue ? timeout.Value.TotalMilliseconds : Timeout.Infinite;
                bool hasExited = p.WaitForExit((int)timeoutMs);

                // On timeout the process is killed and waited for, and only the exit code is
                // returned.
                if (!hasExited)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // probably killed from elsewhere, ignore
                    }
                    // Kill only starts the termination; ExitCode throws until the process has exited.
                    p.WaitForExit();
                    // no need to wait for outTask / errTask because we don't collect any output if the command didn't exit
                    return new WslShortLivedCommandResult { ExitCode = p.ExitCode };
                }
                // Awaited so the memory streams hold all output before they are copied out.
                await outTask;
                await errTask;
                byte[] err = errStream.ToArray();
                byte[] stdout = outStream.ToArray();
                return new WslShortLivedCommandResult()
                {
                    ExitCode = p.ExitCode,
                    Stderr = DecodeUTF8OrUnicode(err),
                    Stdout = DecodeUTF8OrUnicode(stdout),
                };
            }
        }

        /// <summary>
        /// True only when the wsl.exe path exists; WslDistroInfoProvider checks it before running
        /// any command.
        /// </summary>
        public bool ExeAvailable { get { return File.Exists(Paths.WslExe); } }

        /// <summary>
        /// Empty or null input gives an empty string and a single byte is read as UTF-8. Example:
        /// bytes 41 00 42 00 have a zero second byte and decode as UTF-16 to "AB".
        /// </summary>
        private string DecodeUTF8OrUnicode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }
            else if (data.Length == 1)
            {
                return Encoding.UTF8.GetString(data);
            }
            else if (data[0] == 0 || data[1] == 0)
            {
                return Encoding.Unicode.GetString(data);
            }
            else
            {
                return Encoding.UTF8.GetString(data);
            }
        }
    }
}
