// Stand-in for FishNet's FishNet.Authenticating.Authenticator (FishNet runtime): no authenticator is used; clients are authenticated on connecting.
using UnityEngine;

namespace FishNet.Authenticating
{
    public abstract class Authenticator : MonoBehaviour { }
}
