// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) with SceneBuilders, where the host registers what each scene holds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    // The scenes of the build, in build-index order. A builder is called (inside PlayerLoopStandIn.Build, so Awake runs after it) when its scene loads,
    // with the new scene as the place where new GameObjects go.
    public static class SceneBuilders
    {
        static readonly List<KeyValuePair<string, Action<Scene>>> s_Scenes = new List<KeyValuePair<string, Action<Scene>>>();
        public static void Register(string sceneName, Action<Scene> build)
        {
            int i = IndexOf(sceneName);
            if (i >= 0) s_Scenes[i] = new KeyValuePair<string, Action<Scene>>(sceneName, build);
            else s_Scenes.Add(new KeyValuePair<string, Action<Scene>>(sceneName, build));
        }
        public static void Clear() => s_Scenes.Clear();
        public static int Count => s_Scenes.Count;
        public static bool IsRegistered(string sceneName) => IndexOf(sceneName) >= 0;
        public static int IndexOf(string sceneName) => s_Scenes.FindIndex(kv => kv.Key == sceneName || System.IO.Path.GetFileNameWithoutExtension(sceneName ?? "") == kv.Key);
        internal static string NameAt(int index) => index >= 0 && index < s_Scenes.Count ? s_Scenes[index].Key : null;
        internal static Action<Scene> BuilderAt(int index) => index >= 0 && index < s_Scenes.Count ? s_Scenes[index].Value : null;
    }

    internal sealed class SceneData
    {
        public int handle, buildIndex;
        public string name;
        public bool isLoaded;
        public readonly List<GameObject> roots = new List<GameObject>();
        public void AddRoot(GameObject go) { go.m_Scene = this; roots.Add(go); }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => SceneManager.Lookup(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        /// <summary>
        /// The path is always built from the scene name under Assets/Scenes, whatever was
        /// registered; in Unity it is the scene asset's real project path.
        /// </summary>
        public string path => Data == null ? null : "Assets/Scenes/" + Data.name + ".unity";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.isLoaded;
        public int rootCount => Data?.roots.Count ?? 0;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data?.roots.Where(g => !g.m_Destroyed).ToArray() ?? new GameObject[0];
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static SceneData s_Active, s_DontDestroy, s_BuildTarget;
        static int s_NextHandle;
        static readonly List<Action> s_Pending = new List<Action>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData Lookup(int handle)
        {
            if (handle == 0) return null;
            if (s_DontDestroy != null && s_DontDestroy.handle == handle) return s_DontDestroy;
            foreach (var s in s_Loaded) if (s.handle == handle) return s;
            return null;
        }
        // The scene that starts loaded before the host loads its first one: empty, untitled.
        static SceneData Active()
        {
            if (s_Active == null) { s_Active = NewScene("", -1); s_Loaded.Add(s_Active); }
            return s_Active;
        }
        static SceneData NewScene(string name, int buildIndex) => new SceneData { handle = ++s_NextHandle, name = name, buildIndex = buildIndex, isLoaded = true };
        internal static SceneData TargetSceneForNewObjects() => s_BuildTarget ?? Active();

        public static int sceneCount { get { Active(); return s_Loaded.Count; } }
        /// <summary>
        /// It is the same count as sceneCount here, because every scene in the list is already
        /// loaded; in Unity, loadedSceneCount leaves out scenes that are still loading.
        /// </summary>
        public static int loadedSceneCount => sceneCount;
        public static int sceneCountInBuildSettings => SceneBuilders.Count;
        public static Scene GetActiveScene() => new Scene(Active().handle);
        public static bool SetActiveScene(Scene scene)
        {
            var d = scene.Data;
            if (d == null || d == s_DontDestroy || !d.isLoaded) return false;
            var old = Active();
            if (old == d) return true;
            s_Active = d;
            Raise(() => activeSceneChanged?.Invoke(new Scene(old.handle), scene));
            return true;
        }
        public static Scene GetSceneAt(int index)
        {
            Active();
            if (index < 0 || index >= s_Loaded.Count) throw new ArgumentException("The scene index " + index + " is out of range.");
            return new Scene(s_Loaded[index].handle);
        }
        public static Scene GetSceneByName(string name)
        {
            Active();
            foreach (var s in s_Loaded) if (s.name == name || ("Assets/Scenes/" + s.name + ".unity") == name) return new Scene(s.handle);
            return default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            Active();
            foreach (var s in s_Loaded) if (s.buildIndex == buildIndex && buildIndex >= 0) return new Scene(s.handle);
            return default;
        }

        // From the game (inside a frame) the load happens at the end of the frame, as Unity loads it "in the next frame";
        // from the host (outside a frame) at once.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        /// <summary>
        /// A build index with no registered scene still loads, as an empty scene named Scene
        /// followed by the index; Unity logs an error and loads nothing for an index outside the
        /// build settings.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(SceneBuilders.NameAt(sceneBuildIndex) ?? ("Scene" + sceneBuildIndex), mode);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (PlayerLoopStandIn.InFrame) s_Pending.Add(() => Load(sceneName, mode));
            else Load(sceneName, mode);
        }
        // Done at the end of the frame in which it is asked for (at the end of the next frame when asked between frames);
        // while allowSceneActivation is false it waits at progress 0.9.
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(SceneBuilders.NameAt(sceneBuildIndex) ?? ("Scene" + sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(SceneBuilders.NameAt(sceneBuildIndex) ?? ("Scene" + sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            void Try()
            {
                if (!op.allowSceneActivation) { op.progress = 0.9f; s_Pending.Add(Try); return; }
                Load(sceneName, mode);
                op.Complete();
            }
            s_Pending.Add(Try);
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = scene.Data;
            if (d == null || d == s_DontDestroy || s_Loaded.Count <= 1) { Debug.LogError("Unloading the last loaded scene or an invalid scene is not supported."); return null; }
            var op = new AsyncOperation();
            s_Pending.Add(() => { if (s_Loaded.Contains(d)) Unload(d); op.Complete(); });
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var d = scene.Data;
            if (go == null || d == null) { Debug.LogError("MoveGameObjectToScene: invalid GameObject or scene."); return; }
            if (go.m_Transform.m_Parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            if (go.m_Scene == d) return;
            go.m_Scene?.roots.Remove(go);
            bool wasAsset = go.m_Scene == null;
            d.AddRoot(go);
            if (wasAsset) PlayerLoopStandIn.RefreshActivation(go);
        }

        // Object.DontDestroyOnLoad: root objects only (a warning otherwise), as in Unity.
        internal static void KeepOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go is null || go.m_Destroyed) return;
            if (go.m_Transform.m_Parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            if (s_DontDestroy == null) s_DontDestroy = new SceneData { handle = ++s_NextHandle, name = "DontDestroyOnLoad", buildIndex = -1, isLoaded = true };
            if (go.m_Scene == s_DontDestroy || go.m_Scene == null) return;
            go.m_Scene.roots.Remove(go);
            s_DontDestroy.AddRoot(go);
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            int index = SceneBuilders.IndexOf(sceneName);
            // A name that matches no registered scene still loads, as an empty scene with build
            // index -1 named after the file name of the given string; Unity logs an error and
            // loads nothing for a scene not in the build settings.
            string name = index >= 0 ? SceneBuilders.NameAt(index) : System.IO.Path.GetFileNameWithoutExtension(sceneName ?? "");
            var d = NewScene(name, index);
            if (mode == LoadSceneMode.Single)
            {
                var old = Active();
                foreach (var s in s_Loaded.ToArray()) Unload(s, true);
                s_Loaded.Add(d);
                s_Active = d;
                Time.levelLoadTimeD = Time.timeD;
                Raise(() => activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(d.handle)));
            }
            else s_Loaded.Add(d);
            var build = index >= 0 ? SceneBuilders.BuilderAt(index) : null;
            var scene = new Scene(d.handle);
            var prevTarget = s_BuildTarget;
            s_BuildTarget = d;
            try { PlayerLoopStandIn.Build(() => build?.Invoke(scene)); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_BuildTarget = prevTarget; }
            Raise(() => sceneLoaded?.Invoke(scene, mode));
        }
        // For a single-mode load the active scene stays the old one until the new one takes its place.
        static void Unload(SceneData d, bool forSingleLoad = false)
        {
            foreach (var go in d.roots.ToArray()) PlayerLoopStandIn.DestroyNow(go);
            d.roots.Clear();
            d.isLoaded = false;
            var scene = new Scene(d.handle);
            Raise(() => sceneUnloaded?.Invoke(scene));
            s_Loaded.Remove(d);
            if (s_Active == d && !forSingleLoad)
            {
                s_Active = s_Loaded.FirstOrDefault();
                if (s_Active != null) Raise(() => activeSceneChanged?.Invoke(scene, new Scene(s_Active.handle)));
            }
        }
        static void Raise(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0) return;
            var list = s_Pending.ToArray(); s_Pending.Clear();
            foreach (var a in list) a();
        }
        internal static void ResetAll()
        {
            s_Loaded.Clear(); s_Active = null; s_DontDestroy = null; s_BuildTarget = null; s_Pending.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        }
    }
    // Unity's typed scene handle: converts to and from the int handle.
    public readonly struct SceneHandle
    {
        readonly int v;
        SceneHandle(int v) { this.v = v; }
        public static explicit operator SceneHandle(int v) => new SceneHandle(v);
        public static implicit operator int(SceneHandle h) => h.v;
    }
}
