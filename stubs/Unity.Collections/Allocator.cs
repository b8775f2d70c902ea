// Stand-in for Unity's Unity.Collections namespace (UnityEngine.CoreModule): src/ only imports it, so it holds just Allocator.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
