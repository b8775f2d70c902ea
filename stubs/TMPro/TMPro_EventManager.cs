// Stand-in for TextMeshPro's TMPro_EventManager and its FastAction: the event raised when a text changes.
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction<A>
    {
        readonly List<Action<A>> ds = new List<Action<A>>();
        public void Add(Action<A> d) { ds.Add(d); }
        public void Remove(Action<A> d) { ds.Remove(d); }
        public void Call(A a) { foreach (var d in ds.ToArray()) d(a); }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }
}
