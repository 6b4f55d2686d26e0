namespace Docker.Core.Features
{
    public interface IFeatures
    {
    }
}
