// Stand-in for Unity's serialization rules and Object.Instantiate (UnityEngine.CoreModule): which fields Unity keeps, and the deep copy of an
// object hierarchy with references into the original remapped to the copy.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class UnitySerialization
    {
        static readonly Assembly s_Stubs = typeof(Object).Assembly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        static bool IsCoreType(Type x) => x == typeof(Object) || x == typeof(Component) || x == typeof(Behaviour) || x == typeof(MonoBehaviour)
            || x == typeof(ScriptableObject) || x == typeof(Transform) || x == typeof(GameObject) || x == typeof(object) || x == typeof(ValueType);

        // The fields kept by the serializer, base class fields first. Game types follow Unity's rules (public or [SerializeField], not static,
        // readonly, const or [NonSerialized], of a serializable type); a stand-in type (this assembly) keeps every instance field except
        // [NonSerialized] ones and delegates, so that a stand-in component's state is copied by Instantiate.
        public static FieldInfo[] Fields(Type t) => s_Fields.GetOrAdd(t, BuildFields);
        static FieldInfo[] BuildFields(Type t)
        {
            var chain = new List<Type>();
            for (var x = t; x != null && !IsCoreType(x); x = x.BaseType) chain.Insert(0, x);
            var l = new List<FieldInfo>();
            foreach (var x in chain)
                foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (x.Assembly == s_Stubs ? IsStandInField(f) : IsSerializedField(f)) l.Add(f);
            return l.ToArray();
        }
        static bool IsStandInField(FieldInfo f)
        {
            if (f.IsNotSerialized || f.IsLiteral) return false;
            var ft = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(ft)) return false;
            var et = ElementType(ft);
            return et == null || !typeof(Delegate).IsAssignableFrom(et);
        }
        public static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }
        public static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            var et = ElementType(t);
            if (et != null) return allowCollection && IsSerializableType(et, false);
            if (t.IsAbstract || t.IsInterface || t.IsPointer || t.IsByRef || typeof(Delegate).IsAssignableFrom(t) || t.ContainsGenericParameters) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            if (t.Assembly == s_Stubs && t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
        // Element type of a one-dimensional array or a List<T>; null otherwise.
        public static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        public static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) return Activator.CreateInstance(t, true); }
            catch (TargetInvocationException) { }
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        public static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in Fields(src.GetType()))
            {
                try { f.SetValue(dst, DeepCopy(f.GetValue(src), map, depth)); }
                catch (Exception) { }
            }
        }
        public static object DeepCopy(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null stays null here, whereas Unity's serializer gives a null field of a plain
            // serializable class a new default instance in the copy.
            if (value == null) return null;
            if (value is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate || value is Type) return value;
            if (depth > 10) return t.IsValueType ? value : null;
            if (value is Array a)
            {
                if (t.GetArrayRank() != 1) return a.Clone();
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(DeepCopy(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)value) r.Add(DeepCopy(e, map, depth + 1));
                return r;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                var r = Activator.CreateInstance(t);
                if (value is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)r)[DeepCopy(e.Key, map, depth + 1)] = DeepCopy(e.Value, map, depth + 1);
                else t.GetMethod("UnionWith").Invoke(r, new[] { value });
                return r;
            }
            if (t.IsValueType)
            {
                object copy = RuntimeHelpers.GetObjectValue(value);
                foreach (var f in Fields(t)) if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum) f.SetValue(copy, DeepCopy(f.GetValue(value), map, depth + 1));
                return copy;
            }
            if (IsSerializableType(t, false))
            {
                // The copy takes the value's runtime type, so a derived object held in a
                // base-typed field stays derived. Unity, without [SerializeReference], serializes
                // such a field as its declared type and drops the derived part.
                var r = NewInstance(t);
                CopyFields(value, r, map, depth + 1);
                return r;
            }
            return value;
        }
    }

    internal static class ObjectCloner
    {
        public static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go: return CloneHierarchy(go, parent, worldSpace, position, rotation, out _);
                case Component c:
                    {
                        CloneHierarchy(c.m_GameObject, parent, worldSpace, position, rotation, out var map);
                        return map[c];
                    }
                case ScriptableObject so:
                    return PlayerLoopStandIn.CreateScriptableObject(so.GetType(), n => { UnitySerialization.CopyFields(so, n, null, 0); n.m_Name = so.name + "(Clone)"; n.hideFlags = so.hideFlags; });
                default:
                    {
                        var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                        UnitySerialization.CopyFields(original, copy, null, 0);
                        copy.m_InstanceID = Object.NewInstanceId();
                        copy.m_Name = original.name + "(Clone)";
                        copy.hideFlags = original.hideFlags;
                        return copy;
                    }
            }
        }

        static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            var m = map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject Make(GameObject src)
            {
                var g = new GameObject(src.m_Name, false) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
                g.m_ActiveSelf = src.m_ActiveSelf;
                m[src] = g;
                var st = src.m_Transform;
                if (st.GetType() != typeof(Transform)) g.AddComponent(st.GetType());
                var dt = g.m_Transform;
                dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
                m[st] = dt;
                pairs.Add(new KeyValuePair<Component, Component>(st, dt));
                foreach (var c in src.m_Components)
                {
                    if (c is Transform || c.m_Destroyed) continue;
                    var n = PlayerLoopStandIn.NewComponent(c.GetType(), g);
                    if (c is Behaviour b) ((Behaviour)n).m_Enabled = b.m_Enabled;
                    g.m_Components.Add(n);
                    m[c] = n;
                    pairs.Add(new KeyValuePair<Component, Component>(c, n));
                }
                foreach (var ch in st.m_Children)
                {
                    var cg = Make(ch.m_GameObject);
                    cg.m_Transform.m_Parent = dt;
                    dt.m_Children.Add(cg.m_Transform);
                }
                return g;
            }
            var root = Make(original);
            foreach (var p in pairs) UnitySerialization.CopyFields(p.Key, p.Value, m, 0);
            root.m_Name = original.m_Name + "(Clone)";

            var ot = original.m_Transform;
            var rt = root.m_Transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                if (position.HasValue) { rt.rotation = rotation ?? Quaternion.identity; rt.position = position.Value; }
                else if (worldSpace)
                {
                    rt.rotation = ot.rotation; rt.position = ot.position;
                    Vector3 ws = ot.lossyScale, ps = parent.lossyScale;
                    rt.localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
                }
            }
            else
            {
                SceneManager.TargetSceneForNewObjects().AddRoot(root);
                rt.rotation = rotation ?? ot.rotation;
                rt.position = position ?? ot.position;
            }
            PlayerLoopStandIn.RefreshActivation(root);
            return root;
        }
    }
}
