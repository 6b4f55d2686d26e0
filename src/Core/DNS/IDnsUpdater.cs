namespace Docker.Core.DNS
{
    public interface IDnsUpdater
    {
        void UpdateHosts();

        void RevertHosts();
    }
}
