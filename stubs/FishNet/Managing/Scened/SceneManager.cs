// Stand-in for FishNet's FishNet.Managing.Scened.SceneManager (FishNet runtime): connection scenes on the in-process server.
// Loading loads the scene additively (once) through Unity's SceneManager, spawns its network objects and records it in the connections' Scenes
// (from inside a frame Unity's load, and so the rest, completes at the frame's end);
// a scene this manager loaded with AutomaticallyUnload is unloaded when its last connection leaves, unless the unload says KeepUnused.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace FishNet.Managing.Scened
{
    public sealed class SceneManager
    {
        private readonly Dictionary<Scene, bool> _loadedByManager = new Dictionary<Scene, bool>();
        private readonly Dictionary<string, PendingLoad> _pending = new Dictionary<string, PendingLoad>();

        internal SceneManager(NetworkManager manager) => NetworkManager = manager;

        public NetworkManager NetworkManager { get; }
        public Dictionary<Scene, HashSet<NetworkConnection>> SceneConnections { get; } = new Dictionary<Scene, HashSet<NetworkConnection>>();

        // Loads the scenes on the server only.
        public void LoadConnectionScenes(SceneLoadData sceneLoadData) => Load(new NetworkConnection[0], sceneLoadData);
        public void LoadConnectionScenes(NetworkConnection conn, SceneLoadData sceneLoadData) => Load(new[] { conn }, sceneLoadData);
        public void LoadConnectionScenes(NetworkConnection[] conns, SceneLoadData sceneLoadData) => Load(conns, sceneLoadData);

        public void UnloadConnectionScenes(NetworkConnection conn, SceneUnloadData sceneUnloadData) => Unload(new[] { conn }, sceneUnloadData);
        public void UnloadConnectionScenes(NetworkConnection[] conns, SceneUnloadData sceneUnloadData) => Unload(conns, sceneUnloadData);

        public void AddConnectionToScene(NetworkConnection conn, Scene scene)
        {
            if (conn == null || !conn.IsValid || !scene.IsValid()) return;
            if (!SceneConnections.TryGetValue(scene, out HashSet<NetworkConnection> set)) SceneConnections[scene] = set = new HashSet<NetworkConnection>();
            set.Add(conn);
            conn.Scenes.Add(scene);
        }

        private void Load(NetworkConnection[] conns, SceneLoadData data)
        {
            if (data == null) return;
            if (!NetworkManager.IsServerStarted) { Debug.LogWarning("Scenes cannot be loaded because the server is not active."); return; }
            var scenes = new List<Scene>();
            int waiting = 1;
            void Arrived(Scene s) { scenes.Add(s); if (--waiting == 0) FinishLoad(conns, data, scenes); }
            foreach (SceneLookupData lookup in data.SceneLookupDatas)
            {
                if (lookup == null) continue;
                Scene scene = lookup.GetScene(out _);
                if (scene.IsValid() && scene.isLoaded && !data.Options.AllowStacking)
                {
                    SpawnSceneObjects(scene, false);   // loaded before, perhaps outside FishNet
                    scenes.Add(scene);
                    continue;
                }
                if (string.IsNullOrEmpty(lookup.Name)) continue;
                waiting++;
                RequestLoad(lookup.Name, data.Options.AutomaticallyUnload, Arrived);
            }
            if (--waiting == 0) FinishLoad(conns, data, scenes);
        }

        // Unity loads the scene additively (at once from outside a frame, at the frame's end from inside one); one load per name at a time.
        private void RequestLoad(string sceneName, bool automaticallyUnload, Action<Scene> arrived)
        {
            if (_pending.TryGetValue(sceneName, out PendingLoad pending)) { pending.Arrived += arrived; return; }
            _pending[sceneName] = new PendingLoad { AutomaticallyUnload = automaticallyUnload, Arrived = arrived };
            UnitySceneManager.sceneLoaded -= OnUnitySceneLoaded;
            UnitySceneManager.sceneLoaded += OnUnitySceneLoaded;
            UnitySceneManager.LoadScene(sceneName, LoadSceneMode.Additive);
        }

        private void OnUnitySceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == null || !_pending.TryGetValue(scene.name, out PendingLoad pending)) return;
            _pending.Remove(scene.name);
            if (_pending.Count == 0) UnitySceneManager.sceneLoaded -= OnUnitySceneLoaded;
            if (!NetworkManager.IsServerStarted) return;
            _loadedByManager[scene] = pending.AutomaticallyUnload;
            SpawnSceneObjects(scene, true);
            pending.Arrived(scene);
        }

        private void SpawnSceneObjects(Scene scene, bool includeDespawned)
        {
            var found = new List<NetworkObject>();
            foreach (GameObject root in scene.GetRootGameObjects()) found.AddRange(root.GetComponentsInChildren<NetworkObject>(true));
            NetworkManager.ServerManager.SpawnSceneObjects(found, includeDespawned);
        }

        // The scenes are loaded: the connections join them (leaving their others when replacing), the moved objects go to the first.
        private void FinishLoad(NetworkConnection[] conns, SceneLoadData data, List<Scene> scenes)
        {
            if (scenes.Count == 0 || !NetworkManager.IsServerStarted) return;
            foreach (NetworkConnection conn in conns)
            {
                if (conn == null || !conn.IsActive) continue;
                if (data.ReplaceScenes != ReplaceOption.None)
                    foreach (Scene old in new List<Scene>(conn.Scenes))
                        if (!scenes.Contains(old)) RemoveFromScene(conn, old, true, true);
                foreach (Scene scene in scenes) AddConnectionToScene(conn, scene);
            }
            foreach (NetworkObject nob in data.MovedNetworkObjects)
                if (nob != null && nob.transform.parent == null) UnitySceneManager.MoveGameObjectToScene(nob.gameObject, scenes[0]);
        }

        private sealed class PendingLoad
        {
            public bool AutomaticallyUnload;
            public Action<Scene> Arrived;
        }

        private void Unload(NetworkConnection[] conns, SceneUnloadData data)
        {
            if (data == null) return;
            if (!NetworkManager.IsServerStarted) { Debug.LogWarning("Scenes cannot be unloaded because the server is not active."); return; }
            bool unloadUnused = data.Options.Mode == UnloadOptions.ServerUnloadMode.UnloadUnused;
            foreach (SceneLookupData lookup in data.SceneLookupDatas)
            {
                Scene scene = lookup == null ? default : lookup.GetScene(out _);
                if (!scene.IsValid()) continue;
                foreach (NetworkConnection conn in conns)
                    if (conn != null) RemoveFromScene(conn, scene, unloadUnused, false);
            }
        }

        // A client left: it leaves every scene.
        internal void RemoveConnection(NetworkConnection conn)
        {
            foreach (Scene scene in new List<Scene>(conn.Scenes)) RemoveFromScene(conn, scene, true, true);
        }

        // An unused scene is unloaded only when this manager loaded it (with AutomaticallyUnload, when the removal is automatic).
        private void RemoveFromScene(NetworkConnection conn, Scene scene, bool unloadUnused, bool automatic)
        {
            conn.Scenes.Remove(scene);
            if (!SceneConnections.TryGetValue(scene, out HashSet<NetworkConnection> set)) return;
            set.Remove(conn);
            if (set.Count > 0) return;
            SceneConnections.Remove(scene);
            if (unloadUnused && _loadedByManager.TryGetValue(scene, out bool auto) && (auto || !automatic)) UnloadScene(scene);
        }

        // Despawns the scene's network objects, then unloads it.
        private void UnloadScene(Scene scene)
        {
            _loadedByManager.Remove(scene);
            if (!scene.IsValid() || !scene.isLoaded) return;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (NetworkObject nob in root.GetComponentsInChildren<NetworkObject>(true))
                    if (nob.IsSpawned && !nob.IsDeinitializing) nob.Deinitialize();
            UnitySceneManager.UnloadSceneAsync(scene);
        }
    }
}
