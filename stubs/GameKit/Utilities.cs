// Stand-in for FishNet's GameKit.Dependencies.Utilities namespace (GameKit, shipped with FishNet): src/ imports it and uses nothing from it.
namespace GameKit.Dependencies.Utilities
{
    // A namespace only exists in the assembly with a type in it.
    internal static class GameKitNamespace { }
}
