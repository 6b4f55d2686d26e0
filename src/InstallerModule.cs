/*
 * Binds IFeatures to NoopFeatures when a container loads this module.
 */
using Docker.Core.Di;
using Docker.Core.Features;

namespace Docker.InstallerCli
{
    internal class InstallerModule : Module
    {
        protected override void Configure()
        {
            Bind<IFeatures, NoopFeatures>();
        }
    }
}
