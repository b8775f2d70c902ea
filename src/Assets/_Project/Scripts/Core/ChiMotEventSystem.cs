using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// Giữ đúng một EventSystem đang chạy. Tự sinh trước khi nạp scene đầu tiên, sống qua
/// DontDestroyOnLoad, dọn bản trùng mỗi khi một scene nạp xong và định kỳ mỗi 2 giây.
/// </summary>
public class ChiMotEventSystem : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void TuSinh()
    {
        // Batch mode has no UI, so no EventSystem is managed.
        if (Application.isBatchMode) return;
        var go = new GameObject("[ChiMotEventSystem]");
        DontDestroyOnLoad(go);
        go.AddComponent<ChiMotEventSystem>();
        // Runs once per start-up, so the handler is added only once. Every scene load triggers a
        // cleanup.
        SceneManager.sceneLoaded += (s, m) => DonDep();
    }

    float han;

    void Update()
    {
        // Unscaled time keeps the check running when timeScale is 0.
        if (Time.unscaledTime < han) return;
        han = Time.unscaledTime + 2f;
        DonDep();
    }

    static void DonDep()
    {
        var all = FindObjectsByType<EventSystem>(FindObjectsSortMode.None);
        if (all.Length == 0) return;

        // Giữ bản trong scene giao diện nếu có, không thì giữ bản đầu tiên.
        EventSystem keep = null;
        foreach (var e in all)
        {
            if (e != null && e.gameObject.scene.name == "UIScene") { keep = e; break; }
        }
        if (keep == null) keep = all[0];
        // The kept one may have been disabled by an earlier pass.
        keep.enabled = true;

        foreach (var e in all)
        {
            if (e == null || e == keep) continue;
            // Object chỉ chứa EventSystem và input module thì gỡ hẳn cả object;
            // còn gắn thêm thứ khác thì chỉ tắt EventSystem.
            var go = e.gameObject;
            var khac = go.GetComponents<Component>();
            bool rieng = true;
            foreach (var k in khac)
            {
                if (k is Transform || k is EventSystem || k is BaseInputModule) continue;
                rieng = false; break;
            }
            // Deactivate first, because Destroy only takes effect at the end of the frame.
            if (rieng) { go.SetActive(false); Destroy(go); }
            else e.enabled = false;
        }
    }
}
