// Stand-in for FishNet's FishNet.Managing.Scened load/unload descriptions (FishNet runtime): SceneLoadData, SceneUnloadData, SceneLookupData, options.
using FishNet.Object;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Scened
{
    public enum ReplaceOption : byte { None = 0, OnlineOnly = 1, All = 2 }

    public class SceneLookupData
    {
        public int Handle;
        public string Name = string.Empty;

        public SceneLookupData() { }
        public SceneLookupData(string name) => Name = name;
        public SceneLookupData(Scene scene) { Handle = scene.handle; Name = scene.name; }
        public SceneLookupData(int handle, string name) { Handle = handle; Name = name; }

        // By handle when one is given, else the first loaded scene with the name.
        public Scene GetScene(out bool foundByHandle)
        {
            foundByHandle = false;
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            {
                Scene s = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (Handle != 0 && s.handle == Handle) { foundByHandle = true; return s; }
            }
            return string.IsNullOrEmpty(Name) ? default : UnityEngine.SceneManagement.SceneManager.GetSceneByName(Name);
        }

        public override string ToString() => $"Name {Name}, Handle {Handle}";
    }

    public class PreferredScene
    {
        public SceneLookupData Client;
        public SceneLookupData Server;

        public PreferredScene(SceneLookupData lookupData) { Client = lookupData; Server = lookupData; }
        public PreferredScene(SceneLookupData client, SceneLookupData server) { Client = client; Server = server; }
    }

    public class LoadOptions
    {
        public bool AutomaticallyUnload = true;
        public bool AllowStacking;
    }

    public class UnloadOptions
    {
        public enum ServerUnloadMode : byte { UnloadUnused = 0, KeepUnused = 1 }
        public ServerUnloadMode Mode = ServerUnloadMode.UnloadUnused;
    }

    public class SceneLoadData
    {
        public PreferredScene PreferredActiveScene;
        public SceneLookupData[] SceneLookupDatas = new SceneLookupData[0];
        public NetworkObject[] MovedNetworkObjects = new NetworkObject[0];
        public ReplaceOption ReplaceScenes = ReplaceOption.None;
        public LoadOptions Options = new LoadOptions();

        public SceneLoadData() { }
        public SceneLoadData(string sceneName) : this(new SceneLookupData(sceneName)) { }
        public SceneLoadData(Scene scene) : this(new SceneLookupData(scene)) { }
        public SceneLoadData(SceneLookupData sceneLookupData) => SceneLookupDatas = new[] { sceneLookupData };
        public SceneLoadData(string[] sceneNames)
        {
            SceneLookupDatas = new SceneLookupData[sceneNames.Length];
            for (int i = 0; i < sceneNames.Length; i++) SceneLookupDatas[i] = new SceneLookupData(sceneNames[i]);
        }
    }

    public class SceneUnloadData
    {
        public SceneLookupData[] SceneLookupDatas = new SceneLookupData[0];
        public UnloadOptions Options = new UnloadOptions();

        public SceneUnloadData() { }
        public SceneUnloadData(string sceneName) : this(new SceneLookupData(sceneName)) { }
        public SceneUnloadData(Scene scene) : this(new SceneLookupData(scene)) { }
        public SceneUnloadData(SceneLookupData sceneLookupData) => SceneLookupDatas = new[] { sceneLookupData };
        public SceneUnloadData(string[] sceneNames)
        {
            SceneLookupDatas = new SceneLookupData[sceneNames.Length];
            for (int i = 0; i < sceneNames.Length; i++) SceneLookupDatas[i] = new SceneLookupData(sceneNames[i]);
        }
    }
}
