using System.IO;
using System.Threading.Tasks;

namespace Docker.Core.HyperV
{
    /// <summary>
    /// The product's Hyper-V VM, handled through PowerShell's Hyper-V cmdlets.
    /// </summary>
    public class HyperV : IHyperV
    {
        private const string VmName = "DockerDesktopVM";

        private readonly Cmd _cmd = new Cmd();

        /// <summary>
        /// Turns the VM off and removes it, then deletes the data root when asked, else only the
        /// VM's disk files in it.
        /// </summary>
        public Task DestroyAsync(bool deleteDataRoot, string dataRoot) => Task.Run(() =>
        {
            _cmd.Run(Paths.PowerShellExe, "-NoProfile -NonInteractive -Command \"Get-VM -Name " + VmName
                + " -ErrorAction SilentlyContinue | Stop-VM -TurnOff -Force -Passthru | Remove-VM -Force\"");
            if (!Directory.Exists(dataRoot))
            {
                return;
            }

            if (deleteDataRoot)
            {
                Directory.Delete(dataRoot, recursive: true);
                return;
            }

            foreach (string disk in Directory.GetFiles(dataRoot, "*.vhdx"))
            {
                File.Delete(disk);
            }
        });
    }
}
