// Stand-in for Unity's player loop (UnityEngine.CoreModule): PlayerLoopStandIn is what the host and the tests call to run frames; it also keeps the
// registry of live objects and runs the Awake/OnEnable/Start/Update/OnDisable/OnDestroy messages, found by reflection as Unity does.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoopStandIn
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();   // awoken, in (execution order, creation) order
        static List<Component> s_PendingStarts = new List<Component>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> s_DelayedDestroys = new List<KeyValuePair<Object, double>>();
        static readonly List<GameObject> s_Deferred = new List<GameObject>();
        static int s_DeferDepth;
        static long s_Seq;
        static bool s_QuitPending;

        // True while RunFrame is running.
        public static bool InFrame { get; private set; }
        // Set once Application.Quit (or Quit) has run: the host's loop should stop.
        public static bool QuitRequested { get; private set; }

        // One frame: time advances, pending Starts, FixedUpdate steps, Update, coroutines, LateUpdate, Invoke/InvokeRepeating,
        // WaitForEndOfFrame, end-of-frame destroys, then scene loads and a pending quit.
        public static void RunFrame(float deltaTime)
        {
            if (InFrame) throw new InvalidOperationException("RunFrame called from inside a frame");
            InFrame = true;
            try
            {
                if (deltaTime < 0f) deltaTime = 0f;
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.unscaledTimeD += deltaTime;
                Time.timeD += Time.deltaTime;

                RunPendingStarts();
                float frameDelta = Time.deltaTime, fdt = Time.fixedDeltaTime;
                // Unity clamps Time.deltaTime itself to Time.maximumDeltaTime, a third of a second
                // by default. Here deltaTime and Time.time take the full step and only the fixed
                // steps are capped. For example, with fixedDeltaTime 0.02 the cap is ceil(16.665)
                // = 17, so a 1-second frame runs at most 17 FixedUpdates and fixedTime then jumps
                // to time, skipping the rest.
                int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(0.3333 / fdt));
                while (Time.fixedTimeD + fdt <= Time.timeD + 1e-7)
                {
                    if (steps++ >= maxSteps) { Time.fixedTimeD = Time.timeD; break; }
                    Time.fixedTimeD += fdt;
                    Time.deltaTime = fdt; Time.inFixedTimeStep = true;
                    RunMessage(2);
                    Physics2D.Simulate(fdt);
                    CoroutineRunner.Resume(CoroutineRunner.Phase.Fixed);
                    Time.deltaTime = frameDelta; Time.inFixedTimeStep = false;
                }
                RunPendingStarts();
                RunMessage(1);
                CoroutineRunner.Resume(CoroutineRunner.Phase.Frame);
                RunMessage(3);
                InvokeScheduler.Run();
                CoroutineRunner.Resume(CoroutineRunner.Phase.EndOfFrame);
                ProcessDestroys();
                SceneManager.ProcessPending();
                ProcessDestroys();
                if (s_QuitPending) DoQuit();
            }
            finally { InFrame = false; }
        }

        // Runs the [RuntimeInitializeOnLoadMethod] methods of an assembly, load type by load type
        // (SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad, AfterSceneLoad); only the given load types if any are given.
        public static void RunRuntimeInitializeMethods(Assembly assembly, params RuntimeInitializeLoadType[] only)
        {
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var methods = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(a.loadType, m));
                }
            foreach (var lt in order)
            {
                if (only != null && only.Length > 0 && Array.IndexOf(only, lt) < 0) continue;
                foreach (var kv in methods) if (kv.Key == lt) Call(null, kv.Value);
            }
        }

        // Runs `build` with Awake/OnEnable held back, then runs them for everything it made, in execution order; as when Unity loads a scene,
        // fields set during `build` are in place before any Awake. Scene builders run this way.
        public static void Build(Action build)
        {
            s_DeferDepth++;
            try { build(); }
            finally { if (--s_DeferDepth == 0) FlushDeferred(); }
        }

        // A prefab asset: a GameObject outside every scene. Its components get no messages and Find* does not see it; Instantiate makes live copies.
        // Parent children to it before adding their components.
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var go = new GameObject(name, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        // Calls the named method (no parameter, or one taking `value`) on every MonoBehaviour of the object, enabled or not, as GameObject.SendMessage does
        // (e.g. OnTriggerEnter2D). Returns whether one was found.
        public static bool SendMessage(GameObject go, string methodName, object value = null)
        {
            bool found = false;
            if (go == null) return false;
            // This calls the method whether or not the object is active, unlike
            // GameObject.SendMessage, which sends nothing to an inactive object. When nothing
            // receives the message it only returns false, where Unity's default RequireReceiver
            // option logs an error.
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                var m = MessageTable.FindMethod(c.GetType(), methodName, 1) ?? MessageTable.FindMethod(c.GetType(), methodName, 0);
                if (m == null) continue;
                found = true;
                Call(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            }
            return found;
        }

        // OnApplicationQuit on the active scripts, Application.quitting, PlayerPrefs saved, then every object is destroyed (OnDisable, OnDestroy).
        // Inside a frame this happens at the frame's end.
        public static void Quit() { if (InFrame) s_QuitPending = true; else DoQuit(); }
        static void DoQuit()
        {
            s_QuitPending = false;
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (var mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_GameObject != null && mb.m_GameObject.m_ActiveCached) Call(mb, MessageTable.Get(mb.GetType()).OnApplicationQuit);
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.SaveIfLoaded();
            DestroyAll();
        }

        // Sends OnApplicationPause / OnApplicationFocus to the active scripts.
        public static void SendApplicationPause(bool paused) => Broadcast(t => t.OnApplicationPause, paused);
        public static void SendApplicationFocus(bool focused) => Broadcast(t => t.OnApplicationFocus, focused);
        static void Broadcast(Func<MessageTable, MethodInfo> pick, bool arg)
        {
            foreach (var mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_GameObject != null && mb.m_GameObject.m_ActiveCached) Call(mb, pick(MessageTable.Get(mb.GetType())), new object[] { arg });
        }

        // Between tests: destroys every object (with OnDisable/OnDestroy), unloads the scenes, stops coroutines and invokes, resets Time,
        // clears the Resources cache and the SceneManager/Application events. Registered scene builders stay.
        public static void Reset()
        {
            if (InFrame) throw new InvalidOperationException("Reset called from inside a frame");
            DestroyAll();
            s_GameObjects.Clear(); s_ScriptableObjects.Clear(); s_Behaviours.Clear(); s_PendingStarts.Clear();
            s_DestroyQueue.Clear(); s_DelayedDestroys.Clear(); s_Deferred.Clear(); s_DeferDepth = 0;
            CoroutineRunner.Clear(); InvokeScheduler.Clear();
            SceneManager.ResetAll(); Resources.ClearCache(); PlayerPrefs.Unload(); Application.ResetEvents(); Time.Reset();
            QuitRequested = false; s_QuitPending = false;
        }

        static void DestroyAll()
        {
            // An OnDisable/OnDestroy may create objects (a notice, a singleton): they go too, a few passes at most.
            for (int pass = 0; pass < 5 && s_GameObjects.Exists(g => !g.m_Destroyed); pass++)
                foreach (var go in s_GameObjects.ToArray()) if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyNow(go);
            // Assets (ScriptableObjects) are left alive, as in one Unity process: the game's static caches (ItemData, PetRegistry...) keep them.
            Compact();
        }

        // ---- registry ----
        internal static void Register(GameObject go) => s_GameObjects.Add(go);
        internal static IEnumerable<GameObject> SceneGameObjects()
        {
            foreach (var g in s_GameObjects.ToArray())
                if (!g.m_Destroyed && g.m_Transform.root.m_GameObject.m_Scene != null) yield return g;
        }
        internal static List<GameObject> RootSiblings(Transform t) => t.m_GameObject.m_Scene?.roots ?? new List<GameObject>();

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            var l = FindAll(type, includeInactive, true);
            return l.Count > 0 ? l[0] : null;
        }
        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var l = FindAll(typeof(T), includeInactive, false);
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)l[i];
            return a;
        }
        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly = false)
        {
            var l = new List<Object>();
            if (type == typeof(GameObject) || type.IsAssignableFrom(typeof(GameObject)))
                foreach (var g in SceneGameObjects())
                    if (includeInactive || g.activeInHierarchy) { l.Add(g); if (firstOnly) return l; }
            if (type != typeof(GameObject) && !typeof(ScriptableObject).IsAssignableFrom(type))
                foreach (var g in SceneGameObjects())
                {
                    if (!includeInactive && !g.activeInHierarchy) continue;
                    foreach (var c in g.m_Components)
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) { l.Add(c); if (firstOnly) return l; }
                }
            if (type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type))
                foreach (var so in s_ScriptableObjects)
                    if (!so.m_Destroyed && type.IsInstanceOfType(so)) { l.Add(so); if (firstOnly) return l; }
            return l;
        }
        // Everything alive of that type, prefab assets and inactive objects included (Resources.FindObjectsOfTypeAll).
        internal static List<Object> FindAllIncludingAssets(Type type)
        {
            var l = new List<Object>();
            foreach (var g in s_GameObjects.ToArray())
            {
                if (g.m_Destroyed) continue;
                if (type.IsInstanceOfType(g)) l.Add(g);
                foreach (var c in g.m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) l.Add(c);
            }
            foreach (var so in s_ScriptableObjects) if (!so.m_Destroyed && type.IsInstanceOfType(so)) l.Add(so);
            return l;
        }
        internal static Object FindByInstanceId(int id)
        {
            foreach (var g in s_GameObjects)
            {
                if (g.m_Destroyed) continue;
                if (g.m_InstanceID == id) return g;
                foreach (var c in g.m_Components) if (c.m_InstanceID == id) return c;
            }
            foreach (var so in s_ScriptableObjects) if (so.m_InstanceID == id && !so.m_Destroyed) return so;
            return null;
        }

        // ---- components and activation ----
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go is null || go.m_Destroyed) throw new NullReferenceException("AddComponent on a destroyed GameObject");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(go, type);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && typeof(Component).IsAssignableFrom(rt) && !rt.IsAbstract && go.GetComponent(rt) == null) AddComponent(go, rt);
            var c = NewComponent(type, go);
            go.m_Components.Add(c);
            if (s_DeferDepth > 0) s_Deferred.Add(go);
            else if (go.m_ActiveCached) Activate(c);
            return c;
        }
        // The component exists with gameObject set before its constructor runs.
        internal static Component NewComponent(Type type, GameObject go)
        {
            var c = (Component)RuntimeHelpers.GetUninitializedObject(type);
            c.m_GameObject = go;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { ctor?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            c.m_GameObject = go;
            c.m_Seq = ++s_Seq;
            return c;
        }
        // A RectTransform (or other Transform subclass) added to an object takes the place of its Transform, as in Unity.
        static Component ReplaceTransform(GameObject go, Type type)
        {
            var old = go.m_Transform;
            if (old.GetType() == type) return old;
            var nt = (Transform)NewComponent(type, go);
            nt.m_Parent = old.m_Parent;
            nt.m_LocalPosition = old.m_LocalPosition; nt.m_LocalRotation = old.m_LocalRotation; nt.m_LocalScale = old.m_LocalScale;
            nt.m_Children.AddRange(old.m_Children);
            foreach (var ch in nt.m_Children) ch.m_Parent = nt;
            if (old.m_Parent != null) { var sib = old.m_Parent.m_Children; sib[sib.IndexOf(old)] = nt; }
            go.m_Components[go.m_Components.IndexOf(old)] = nt;
            go.m_Transform = nt;
            old.m_Children.Clear(); old.m_Parent = null; old.m_Destroyed = true;
            return nt;
        }

        internal static void Reparent(Transform t, Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(t.m_Parent, p)) return;
            if (p != null && p.IsChildOf(t)) { Debug.LogError("Cannot make '" + t.name + "' a child of itself or of its own child."); return; }
            var go = t.m_GameObject;
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = t.position; wr = t.rotation; ws = t.lossyScale; }
            var oldScene = t.root.m_GameObject.m_Scene;
            if (t.m_Parent == null) oldScene?.roots.Remove(go); else t.m_Parent.m_Children.Remove(t);
            t.m_Parent = p;
            if (p != null) { p.m_Children.Add(t); go.m_Scene = null; }
            else if (oldScene != null) oldScene.AddRoot(go);
            if (worldPositionStays)
            {
                t.rotation = wr; t.position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                t.localScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            t.hasChanged = true;
            RefreshActivation(go);
        }

        internal static void SetEnabled(Behaviour b, bool value)
        {
            if (b.m_Enabled == value) return;
            b.m_Enabled = value;
            var go = b.m_GameObject;
            if (b.m_Destroyed || go == null || !go.m_ActiveCached || !b.m_Awoken) return;
            if (value && !b.m_EnabledNotified) EnableNow(b);
            else if (!value && b.m_EnabledNotified) DisableNow(b);
        }

        // Brings the messages of `go` and its children in line with activeInHierarchy (Awake/OnEnable or OnDisable).
        internal static void RefreshActivation(GameObject go)
        {
            if (s_DeferDepth > 0) { s_Deferred.Add(go); return; }
            var en = new List<Component>(); var dis = new List<Component>();
            Collect(go, go.activeInHierarchy, en, dis);
            Apply(en, dis);
        }
        static void FlushDeferred()
        {
            var en = new List<Component>(); var dis = new List<Component>();
            while (s_Deferred.Count > 0)
            {
                var list = s_Deferred.ToArray(); s_Deferred.Clear();
                foreach (var go in list) if (!go.m_Destroyed) Collect(go, go.activeInHierarchy, en, dis);
            }
            Apply(en, dis);
        }
        static void Collect(GameObject go, bool now, List<Component> en, List<Component> dis)
        {
            if (go.m_Destroyed) return;
            if (now != go.m_ActiveCached)
            {
                go.m_ActiveCached = now;
                (now ? en : dis).AddRange(go.m_Components);
            }
            else if (now)
                foreach (var c in go.m_Components)
                    if (!c.m_Awoken || (c is Behaviour b && b.m_Enabled && !b.m_EnabledNotified)) en.Add(c);
            foreach (var ch in go.m_Transform.m_Children.ToArray()) Collect(ch.m_GameObject, now && ch.m_GameObject.m_ActiveSelf, en, dis);
        }
        static void Apply(List<Component> en, List<Component> dis)
        {
            foreach (var c in dis) Deactivate(c);
            if (en.Count == 0) return;
            foreach (var c in en.OrderBy(c => c is MonoBehaviour ? MessageTable.Get(c.GetType()).Order : 0)) Activate(c);
        }
        static void Activate(Component c)
        {
            var go = c.m_GameObject;
            if (c.m_Destroyed || go == null || go.m_Destroyed || !go.m_ActiveCached) return;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                c.OnStandInAwake();
                if (c is MonoBehaviour mb) { AddBehaviour(mb); Call(mb, MessageTable.Get(mb.GetType()).Awake); }
            }
            if (c.m_Destroyed || !go.m_ActiveCached) return;
            if (c is Behaviour b && b.m_Enabled && !b.m_EnabledNotified) EnableNow(b);
        }
        static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.m_EnabledNotified) DisableNow(b);
            if (c is MonoBehaviour mb) CoroutineRunner.StopAll(mb);
        }
        static void EnableNow(Behaviour b)
        {
            b.m_EnabledNotified = true;
            b.OnStandInEnable();
            if (b is MonoBehaviour mb)
            {
                Call(mb, MessageTable.Get(mb.GetType()).OnEnable);
                if (!mb.m_Started && !mb.m_StartQueued) { mb.m_StartQueued = true; s_PendingStarts.Add(mb); }
            }
        }
        static void DisableNow(Behaviour b)
        {
            b.m_EnabledNotified = false;
            if (b is MonoBehaviour mb) Call(mb, MessageTable.Get(mb.GetType()).OnDisable);
            b.OnStandInDisable();
        }
        static void AddBehaviour(MonoBehaviour mb)
        {
            var t = MessageTable.Get(mb.GetType());
            mb.m_Update = Bind(mb, t.Update); mb.m_FixedUpdate = Bind(mb, t.FixedUpdate); mb.m_LateUpdate = Bind(mb, t.LateUpdate);
            int order = t.Order, i = s_Behaviours.Count;
            while (i > 0 && MessageTable.Get(s_Behaviours[i - 1].GetType()).Order > order) i--;
            s_Behaviours.Insert(i, mb);
        }
        static Action Bind(MonoBehaviour mb, MethodInfo m) => m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), mb, m);

        static void RunPendingStarts()
        {
            if (s_PendingStarts.Count == 0) return;
            var list = s_PendingStarts.OrderBy(c => MessageTable.Get(c.GetType()).Order).ToList();
            s_PendingStarts = new List<Component>();
            foreach (var c in list)
            {
                c.m_StartQueued = false;
                if (c.m_Destroyed || c.m_Started || !c.m_EnabledNotified) continue;
                c.m_Started = true;
                if (c is MonoBehaviour mb && Call(mb, MessageTable.Get(mb.GetType()).Start) is IEnumerator e && !mb.m_Destroyed && mb.m_GameObject.m_ActiveCached)
                    mb.StartCoroutine(e);
            }
        }
        // 1 Update, 2 FixedUpdate, 3 LateUpdate
        static void RunMessage(int which)
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                var a = which == 1 ? mb.m_Update : which == 2 ? mb.m_FixedUpdate : mb.m_LateUpdate;
                if (a == null || mb.m_Destroyed || !mb.m_EnabledNotified || !mb.m_Started) continue;
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static object Call(Object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        // ---- ScriptableObjects ----
        internal static ScriptableObject CreateScriptableObject(Type type, Action<ScriptableObject> beforeAwake)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("CreateInstance: '" + type + "' is not a ScriptableObject type that can be created.");
                return null;
            }
            ScriptableObject so;
            try { so = (ScriptableObject)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); so = (ScriptableObject)RuntimeHelpers.GetUninitializedObject(type); }
            beforeAwake?.Invoke(so);
            s_ScriptableObjects.Add(so);
            var t = MessageTable.Get(type);
            so.m_Awoken = true; Call(so, t.Awake);
            if (!so.m_Destroyed) { so.m_EnabledNotified = true; Call(so, t.OnEnable); }
            return so;
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            if (obj is Transform tr && tr.m_GameObject != null) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (t > 0f) s_DelayedDestroys.Add(new KeyValuePair<Object, double>(obj, Time.timeD + t));
            else if (!s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
        }
        static void ProcessDestroys()
        {
            for (int i = s_DelayedDestroys.Count - 1; i >= 0; i--)
                if (s_DelayedDestroys[i].Value <= Time.timeD) { var o = s_DelayedDestroys[i].Key; s_DelayedDestroys.RemoveAt(i); if (!s_DestroyQueue.Contains(o)) s_DestroyQueue.Add(o); }
            int guard = 0;
            while (s_DestroyQueue.Count > 0 && guard++ < 100)
            {
                var list = s_DestroyQueue.ToArray(); s_DestroyQueue.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            Compact();
        }
        static void Compact()
        {
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_ScriptableObjects.RemoveAll(s => s.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform tr when tr.m_GameObject != null:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    {
                        var t = MessageTable.Get(so.GetType());
                        if (so.m_EnabledNotified) { so.m_EnabledNotified = false; Call(so, t.OnDisable); }
                        if (so.m_Awoken) Call(so, t.OnDestroy);
                        so.m_Destroyed = true;
                        break;
                    }
                default: obj.m_Destroyed = true; break;
            }
        }
        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            void Walk(GameObject g) { all.Add(g); foreach (var ch in g.m_Transform.m_Children.ToArray()) Walk(ch.m_GameObject); }
            Walk(go);
            // OnDisable for the whole hierarchy first, then OnDestroy, as Unity does.
            foreach (var g in all)
                if (g.m_ActiveCached) { g.m_ActiveCached = false; foreach (var c in g.m_Components.ToArray()) Deactivate(c); }
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray()) EndComponent(c);
                g.m_Destroyed = true;
            }
            var tr = go.m_Transform;
            if (tr.m_Parent != null) { tr.m_Parent.m_Children.Remove(tr); tr.m_Parent = null; }
            else go.m_Scene?.roots.Remove(go);
        }
        static void DestroyComponent(Component c)
        {
            Deactivate(c);
            EndComponent(c);
            c.m_GameObject?.m_Components.Remove(c);
        }
        static void EndComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_Awoken) c.OnStandInDestroy();
            if (c is MonoBehaviour mb)
            {
                if (mb.m_Awoken) Call(mb, MessageTable.Get(mb.GetType()).OnDestroy);
                CoroutineRunner.StopAll(mb);
                InvokeScheduler.Cancel(mb, null);
            }
            c.m_Destroyed = true;
        }
    }

    // Where the messages of a script type are, found once per type (private ones and those of base classes too; the most derived wins).
    internal sealed class MessageTable
    {
        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationPause, OnApplicationFocus;
        public int Order;
        static readonly ConcurrentDictionary<Type, MessageTable> s_Cache = new ConcurrentDictionary<Type, MessageTable>();

        public static MessageTable Get(Type t) => s_Cache.GetOrAdd(t, Build);
        static MessageTable Build(Type t) => new MessageTable
        {
            Awake = FindMethod(t, "Awake", 0), OnEnable = FindMethod(t, "OnEnable", 0), Start = FindMethod(t, "Start", 0),
            FixedUpdate = Void(FindMethod(t, "FixedUpdate", 0)), Update = Void(FindMethod(t, "Update", 0)), LateUpdate = Void(FindMethod(t, "LateUpdate", 0)),
            OnDisable = FindMethod(t, "OnDisable", 0), OnDestroy = FindMethod(t, "OnDestroy", 0), OnApplicationQuit = FindMethod(t, "OnApplicationQuit", 0),
            OnApplicationPause = FindMethod(t, "OnApplicationPause", 1), OnApplicationFocus = FindMethod(t, "OnApplicationFocus", 1),
            Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
        };
        /// <summary>
        /// An Update, FixedUpdate or LateUpdate that returns a value is silently never called here,
        /// while Unity logs a script error saying the method cannot be a coroutine.
        /// </summary>
        static MethodInfo Void(MethodInfo m) => m != null && m.ReturnType == typeof(void) ? m : null;

        public static MethodInfo FindMethod(Type t, string name, int paramCount)
        {
            for (var x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject) && x != typeof(Object); x = x.BaseType)
                foreach (var m in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && !m.ContainsGenericParameters && m.GetParameters().Length == paramCount) return m;
            return null;
        }
    }
}
