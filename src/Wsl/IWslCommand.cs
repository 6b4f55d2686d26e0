using System;
using System.IO;
using System.Threading.Tasks;

namespace Docker.InstallerCli.Wsl
{
    public interface IWslCommand
    {
        Task<int> RunLongLivedAsync(string args, Stream outStream, Stream errStream);

        Task<WslShortLivedCommandResult> RunShortLivedAsync(string args, Stream stdin = null, TimeSpan? timeout = default);

        bool ExeAvailable { get; }
    }
}
