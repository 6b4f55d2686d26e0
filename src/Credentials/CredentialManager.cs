using Docker.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace Docker.InstallerCli.Credentials
{
    /// <summary>
    /// Stored credentials, reached through the credential helper shipped in resources/bin.
    /// </summary>
    public class CredentialManager : ICredentialManager
    {
        private static readonly string _helper = Path.Combine(Paths.InResourcesDir("bin"), "docker-credential-wincred.exe");

        private readonly Cmd _cmd;

        public CredentialManager(Cmd cmd)
        {
            _cmd = cmd;
        }

        /// <summary>
        /// Server -> user name of every stored credential.
        /// </summary>
        public Dictionary<string, string> List() =>
            JsonConvert.DeserializeObject<Dictionary<string, string>>(_cmd.Run(_helper, "list"));

        public void Erase(string server) => _cmd.Run(_helper, "erase", server);
    }
}
