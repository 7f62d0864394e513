// Stand-in of the Plugin.Media package: only Initialize, which always succeeds.
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        Task<bool> Initialize();
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new MachineMedia();
    }

    class MachineMedia : IMedia
    {
        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }
    }
}
