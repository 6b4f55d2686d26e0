namespace Docker.Core
{
    public interface IDynamicPaths
    {
        string GetWindowsDaemon();
    }
}
