using System.Collections.Generic;

namespace Docker.InstallerCli.Credentials
{
    public interface ICredentialManager
    {
        Dictionary<string, string> List();

        void Erase(string server);
    }
}
