using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Docker.Core.DNS
{
    /// <summary>
    /// Keeps one block of the hosts file, between two marker lines, that maps the product's host
    /// names to this machine's current IPv4 address.
    /// </summary>
    public class DnsUpdater : IDnsUpdater
    {
        private const string BlockStart = "# Added by Docker Desktop";

        private const string BlockEnd = "# End of section";

        private static readonly string[] _hostNames = { "host.docker.internal", "gateway.docker.internal" };

        public void UpdateHosts()
        {
            string address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Address.ToString();
            var block = new List<string> { BlockStart };
            block.AddRange(_hostNames.Select(name => $"{address} {name}"));
            block.Add(BlockEnd);
            File.WriteAllLines(Paths.HostsFile, LinesOutsideBlock().Concat(block));
        }

        public void RevertHosts()
        {
            File.WriteAllLines(Paths.HostsFile, LinesOutsideBlock());
        }

        private static IEnumerable<string> LinesOutsideBlock()
        {
            bool inBlock = false;
            var lines = new List<string>();
            foreach (string line in File.ReadAllLines(Paths.HostsFile))
            {
                if (line.Trim() == BlockStart)
                {
                    inBlock = true;
                }
                else if (inBlock && line.Trim() == BlockEnd)
                {
                    inBlock = false;
                }
                else if (!inBlock)
                {
                    lines.Add(line);
                }
            }

            return lines;
        }
    }
}
