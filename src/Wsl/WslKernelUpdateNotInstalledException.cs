using System;

namespace Docker.InstallerCli.Wsl
{
    /// <summary>
    /// WSL answered that its WSL2 kernel update is not installed.
    /// </summary>
    public class WslKernelUpdateNotInstalledException : Exception
    {
        public WslKernelUpdateNotInstalledException() : base("The WSL2 kernel update is not installed")
        {
        }
    }
}
