// Stand-in for Unity's object model (UnityEngine.CoreModule): Object, Component, Behaviour, MonoBehaviour, ScriptableObject, GameObject. Run by PlayerLoopStandIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = NewInstanceId();
        internal static int NewInstanceId() => Interlocked.Increment(ref s_NextId);
        internal string m_Name;
        internal bool m_Destroyed;

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name ?? "";
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in Unity.
        static bool IsNullish(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNullish(x), yn = IsNullish(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNullish(exists);

        public static void Destroy(Object obj) => PlayerLoopStandIn.QueueDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => PlayerLoopStandIn.QueueDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => PlayerLoopStandIn.DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so the object is destroyed at
        /// once whatever it is. Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => PlayerLoopStandIn.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => SceneManager.KeepOnLoad(target);

        public static Object Instantiate(Object original) => ObjectCloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => ObjectCloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => ObjectCloner.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => ObjectCloner.Instantiate(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)ObjectCloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)ObjectCloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)ObjectCloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)ObjectCloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)ObjectCloner.Instantiate(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)PlayerLoopStandIn.FindFirst(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)PlayerLoopStandIn.FindFirst(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => PlayerLoopStandIn.FindFirst(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => PlayerLoopStandIn.FindFirst(type, includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => PlayerLoopStandIn.FindAll<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => PlayerLoopStandIn.FindAll<T>(includeInactive);
        public static Object[] FindObjectsOfType(Type type) => PlayerLoopStandIn.FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => PlayerLoopStandIn.FindAll(type, includeInactive).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)PlayerLoopStandIn.FindFirst(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)PlayerLoopStandIn.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => (T)PlayerLoopStandIn.FindFirst(typeof(T), false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)PlayerLoopStandIn.FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        /// <summary>
        /// sortMode is ignored in this stub, and in the overload below, so asking for InstanceID
        /// gives the order FindAll returns. Unity sorts the result by instance ID when that mode is
        /// passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => PlayerLoopStandIn.FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => PlayerLoopStandIn.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_EnabledNotified, m_Started, m_StartQueued;
        internal long m_Seq;
        // Hooks for the other stand-ins (FishNet, UI): run around the messages whatever the game's subclasses declare.
        internal virtual void OnStandInAwake() { }
        internal virtual void OnStandInEnable() { }
        internal virtual void OnStandInDisable() { }
        internal virtual void OnStandInDestroy() { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => m_GameObject.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type, false);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => PlayerLoopStandIn.SetEnabled(this, value); }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal Action m_Update, m_FixedUpdate, m_LateUpdate;
        public Coroutine StartCoroutine(IEnumerator routine) => CoroutineRunner.Start(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = MessageTable.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            return CoroutineRunner.Start(this, (IEnumerator)m.Invoke(this, value == null ? null : new[] { value }), methodName);
        }
        public void StopCoroutine(IEnumerator routine) => CoroutineRunner.Stop(this, routine);
        public void StopCoroutine(Coroutine routine) => CoroutineRunner.Stop(this, routine);
        public void StopCoroutine(string methodName) => CoroutineRunner.Stop(this, methodName);
        public void StopAllCoroutines() => CoroutineRunner.StopAll(this);

        public void Invoke(string methodName, float time) => InvokeScheduler.Add(this, methodName, time, -1f);
        /// <summary>
        /// This stub raises any repeatRate at or below 0.00001 to that floor and schedules the call
        /// anyway. Unity rejects such a rate with an error instead.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => InvokeScheduler.Add(this, methodName, time, Math.Max(repeatRate, 0.00001f));
        public void CancelInvoke() => InvokeScheduler.Cancel(this, null);
        public void CancelInvoke(string methodName) => InvokeScheduler.Cancel(this, methodName);
        public bool IsInvoking() => InvokeScheduler.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => InvokeScheduler.IsInvoking(this, methodName);
    }

    public class ScriptableObject : Object
    {
        internal bool m_Awoken, m_EnabledNotified;
        public static ScriptableObject CreateInstance(Type type) => PlayerLoopStandIn.CreateScriptableObject(type, null);
        public static T CreateInstance<T>() where T : ScriptableObject => (T)PlayerLoopStandIn.CreateScriptableObject(typeof(T), null);
    }

    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true, m_ActiveCached;
        internal SceneData m_Scene;          // meaningful on roots; null = an asset (prefab) outside every scene
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool placeInScene)
        {
            m_Name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerLoopStandIn.Register(this);
            if (placeInScene) { SceneManager.TargetSceneForNewObjects().AddRoot(this); PlayerLoopStandIn.RefreshActivation(this); }
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                {
                    var g = t.m_GameObject;
                    if (!g.m_ActiveSelf) return false;
                    if (t.m_Parent == null) return g.m_Scene != null;
                }
                return false;
            }
        }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            PlayerLoopStandIn.RefreshActivation(this);
        }
        /// <summary>
        /// This stub accepts any string as a tag and turns null or empty into Untagged. Unity
        /// accepts only tags defined in the project and reports an error for any other. CompareTag
        /// here likewise just compares strings, with no check that the tag exists.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;
        /// <summary>
        /// The layer is a plain stored int in this stub, with no range check. Unity only allows
        /// layers 0 to 31 and reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        public Scene scene { get { var s = m_Transform.root.m_GameObject.m_Scene; return s == null ? default : new Scene(s.handle); } }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => PlayerLoopStandIn.AddComponent(this, componentType);

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t) results.Add(t); }
        public Component[] GetComponents(Type type) => m_Components.FindAll(type.IsInstanceOfType).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var t = GetComponent<T>();
            if (t != null) return t;
            foreach (var ch in m_Transform.m_Children.ToArray())
            {
                var g = ch.m_GameObject;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                t = g.GetComponentInChildren<T>(includeInactive);
                if (t != null) return t;
            }
            return default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (var c in Descendants(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (var c in Descendants(includeInactive)) if (c is T t) results.Add(t);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            foreach (var c in Descendants(includeInactive)) if (type.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }
        // Depth first: this object's components, then each child's subtree (inactive ones skipped unless asked for).
        internal IEnumerable<Component> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                foreach (var c in g.m_Components.ToArray()) yield return c;
                var ch = g.m_Transform.m_Children;
                for (int i = ch.Count - 1; i >= 0; i--)
                    if (includeInactive || ch[i].m_GameObject.m_ActiveSelf) stack.Push(ch[i].m_GameObject);
            }
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                    foreach (var c in t.m_GameObject.m_Components) if (c is T x) l.Add(x);
            return l.ToArray();
        }

        // Active objects only; a name with '/' is a path from a root object.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.IndexOf('/') >= 0)
            {
                var path = name.TrimStart('/');
                int cut = path.IndexOf('/');
                string first = cut < 0 ? path : path.Substring(0, cut);
                foreach (var g in PlayerLoopStandIn.SceneGameObjects())
                {
                    if (g.m_Transform.m_Parent != null || g.m_Name != first || !g.activeInHierarchy) continue;
                    var t = cut < 0 ? g.m_Transform : g.m_Transform.Find(path.Substring(cut + 1));
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (var g in PlayerLoopStandIn.SceneGameObjects()) if (g.m_Name == name && g.activeInHierarchy) return g;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that was never defined simply finds nothing here, so the result is null. Unity
        /// throws for an undefined tag in this call and in FindGameObjectsWithTag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var g in PlayerLoopStandIn.SceneGameObjects()) if (g.m_Tag == tag && g.activeInHierarchy) return g;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            foreach (var g in PlayerLoopStandIn.SceneGameObjects()) if (g.m_Tag == tag && g.activeInHierarchy) l.Add(g);
            return l.ToArray();
        }
    }
}
