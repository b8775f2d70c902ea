// Stand-in for FishNet's FishNet.Serializing.Helping.Comparers (FishNet runtime): the equality test SyncVar uses to see a change.
using System.Collections.Generic;

namespace FishNet.Serializing.Helping
{
    public static class Comparers
    {
        public static bool EqualityCompare<T>(T a, T b) => EqualityComparer<T>.Default.Equals(a, b);
    }
}
