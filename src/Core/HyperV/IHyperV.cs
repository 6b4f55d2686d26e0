using System.Threading.Tasks;

namespace Docker.Core.HyperV
{
    public interface IHyperV
    {
        Task DestroyAsync(bool deleteDataRoot, string dataRoot);
    }
}
