namespace Docker.Core.HyperV
{
    public interface IHyperVGuids
    {
        void Remove();
    }
}
