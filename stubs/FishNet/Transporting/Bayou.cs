// Stand-in for FishNet's Bayou WebSocket transport (FishNet.Transporting.Bayou) and the `Bayou` namespace src/ imports: keeps its settings, no sockets.
namespace FishNet.Transporting.Bayou
{
    public class Bayou : Transport { }
}

namespace Bayou
{
    // src/ has `using Bayou;` and uses nothing from it; a namespace only exists in the assembly with a type in it.
    internal static class BayouNamespace { }
}
