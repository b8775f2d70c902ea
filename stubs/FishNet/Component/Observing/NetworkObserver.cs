// Stand-in for FishNet's FishNet.Component.Observing.NetworkObserver (FishNet runtime): every authenticated client observes every spawned object here.
using UnityEngine;

namespace FishNet.Component.Observing
{
    public class NetworkObserver : MonoBehaviour { }
}
