namespace Docker.Core
{
    public class DynamicPaths : IDynamicPaths
    {
        public string GetWindowsDaemon() => Paths.InResourcesDir("dockerd.exe");
    }
}
