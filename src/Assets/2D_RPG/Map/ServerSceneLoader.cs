/*
 * Once the FishNet server has started and its scene manager exists, loads each listed scene on the
 * server one at a time and keeps it loaded, neither replacing other scenes nor unloading it
 * automatically. A single coroutine started from Start runs the whole sequence. For each entry it
 * skips blank names and scenes that are already loaded, then asks FishNet to load the scene. It
 * then checks Unity's scene list every frame until the scene appears or the timeout passes, and on
 * failure logs an error and moves on to the next name.
 */
using UnityEngine;
using UnityEngine.SceneManagement;  
using FishNet;                      
using FishNet.Managing.Scened;      
using System.Collections;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

public class ServerSceneLoader : MonoBehaviour
{
    [Header("Danh sách các Scene muốn Server chạy 24/7")]
    [Tooltip("Ví dụ: City, VuonCay, BossMap")]
    public string[] scenesToLoadOnServer;

    [Header("Cài đặt")]
    [Tooltip("Chờ tối đa bao nhiêu giây cho một scene nạp xong rồi mới bỏ qua sang scene kế")]
    public float loadTimeoutSeconds = 60f;
    private void Start()
    {
        StartCoroutine(WaitAndLoadScenes());
    }

    private IEnumerator WaitAndLoadScenes()
    {
        // Checked once per frame. Nothing loads until the server reports started, so the coroutine
        // waits indefinitely if the server never starts.
        while (InstanceFinder.ServerManager == null || !InstanceFinder.IsServerStarted)
        {
            yield return null; 
        }

        while (InstanceFinder.SceneManager == null)
        {
            yield return null;
        }

        Debug.Log("[ServerSceneLoader] Server đã khởi động. Bắt đầu load ngầm các Scene...");

        if (scenesToLoadOnServer == null) yield break;

        foreach (string sceneName in scenesToLoadOnServer)
        {
            if (string.IsNullOrWhiteSpace(sceneName)) continue;

            Scene loaded = SceneManager.GetSceneByName(sceneName);
            // Checking Unity's own scene list first means FishNet is not asked to load a scene
            // that is already open.
            if (loaded.IsValid() && loaded.isLoaded)
            {
                Debug.Log($"[ServerSceneLoader] Scene {sceneName} đã được load từ trước.");
                continue;
            }

            Debug.Log($"[ServerSceneLoader] Đang load Scene: {sceneName}...");

            SceneLoadData sceneLoadData = new SceneLoadData(sceneName);

            // ReplaceOption.None keeps the scenes already loaded, so each entry adds a scene
            // instead of swapping out the one before it.
            sceneLoadData.ReplaceScenes = FishNet.Managing.Scened.ReplaceOption.None;

            // QUAN TRỌNG NHẤT: Tắt chế độ tự động Unload để Server giữ vĩnh viễn Scene này
            sceneLoadData.Options.AutomaticallyUnload = false;

            InstanceFinder.SceneManager.LoadConnectionScenes(sceneLoadData);

            // The timeout is never under 5 seconds. A setting of 2 gives Time.time + 5, and the
            // default of 60 gives Time.time + 60.
            float deadline = Time.time + Mathf.Max(5f, loadTimeoutSeconds);
            while (Time.time < deadline)
            {
                Scene s = SceneManager.GetSceneByName(sceneName);
                if (s.IsValid() && s.isLoaded) break;
                yield return null;
            }

            Scene finalScene = SceneManager.GetSceneByName(sceneName);
            if (!finalScene.IsValid() || !finalScene.isLoaded)
            {
                Debug.LogError($"[ServerSceneLoader] KHÔNG nạp được Scene '{sceneName}'. Kiểm tra tên scene có đúng không và đã thêm vào File > Build Settings chưa.");
                continue;
            }

            yield return null;
            yield return null;
        }

        Debug.Log("[ServerSceneLoader] Hoàn thành load tất cả Scene.");
    }
}
