using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Docker.Core
{
    /// <summary>
    /// Runs a program to its end and returns what it printed.
    /// </summary>
    public class Cmd
    {
        /// <summary>
        /// Throws with the program's stderr when it exits with a non-zero code. The optional stdin
        /// text is written to the program and its input closed.
        /// </summary>
        public string Run(string fileName, string arguments, string stdin = null)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = stdin != null,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            using (var p = Process.Start(startInfo))
            {
                Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                Task<string> errTask = p.StandardError.ReadToEndAsync();
                if (stdin != null)
                {
                    p.StandardInput.Write(stdin);
                    p.StandardInput.Close();
                }

                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception($"{fileName} {arguments} exited with code {p.ExitCode}: {errTask.Result}");
                }

                return outTask.Result;
            }
        }
    }
}
