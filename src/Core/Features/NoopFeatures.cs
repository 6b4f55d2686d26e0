namespace Docker.Core.Features
{
    /// <summary>
    /// Feature flags with none enabled.
    /// </summary>
    public class NoopFeatures : IFeatures
    {
    }
}
