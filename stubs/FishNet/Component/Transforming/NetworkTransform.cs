// Stand-in for FishNet's FishNet.Component.Transforming.NetworkTransform (FishNet runtime): in one process the transform is already shared; nothing to synchronize.
using FishNet.Object;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>
        /// Does nothing here; FishNet's Teleport cancels interpolation toward the transform's
        /// current values.
        /// </summary>
        public void Teleport() { }
    }
}
