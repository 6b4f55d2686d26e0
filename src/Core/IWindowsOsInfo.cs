namespace Docker.Core
{
    public interface IWindowsOsInfo
    {
        bool IsHome { get; }

        bool CanRunWSL2 { get; }
    }
}
