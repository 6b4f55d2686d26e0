using Microsoft.Win32;

namespace Docker.Core.HyperV
{
    /// <summary>
    /// The product's Hyper-V socket services, the keys whose ElementName names the product.
    /// </summary>
    public class HyperVGuids : IHyperVGuids
    {
        private const string ServicesKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization\GuestCommunicationServices";

        public void Remove()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey, writable: true))
            {
                if (services == null)
                {
                    return;
                }

                foreach (string guid in services.GetSubKeyNames())
                {
                    using (var service = services.OpenSubKey(guid))
                    {
                        if (!(service.GetValue("ElementName") as string ?? string.Empty).StartsWith("Docker"))
                        {
                            continue;
                        }
                    }

                    services.DeleteSubKeyTree(guid);
                }
            }
        }
    }
}
