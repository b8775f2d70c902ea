// Stand-in for FishNet's FishNet.Broadcast.IBroadcast (FishNet runtime).
namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}
