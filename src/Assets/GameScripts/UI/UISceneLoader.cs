using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

/// <summary>
/// Nạp scene giao diện UIScene cộng thêm vào scene đang chơi.
///
/// CÁCH CẤU HÌNH: chỉ cần đặt file này ở BẤT KỲ đâu trong dự án —
/// không cần thêm script vào bất cứ GameObject nào. Chỉ cần UIScene
/// có trong Build Settings.
///
/// Bảo đảm:
///  - Giao diện chỉ nạp đúng MỘT lần cho cả phiên chơi kể từ khi mở game.
///  - Đổi sang scene khác → giao diện KHÔNG nạp lại.
///  - Quay về scene cũ → giao diện cũng KHÔNG nạp lại (vì vẫn còn đó,
///    ngay sau lần nạp đầu tiên đã được giữ sống bằng DontDestroyOnLoad).
/// </summary>
public static class UISceneLoader
{
    public const string UI_SCENE_NAME = "UIScene";

    private static bool isLoading = false;
    private static readonly List<GameObject> uiRoots = new List<GameObject>();

    // Giao diện chỉ được coi là còn sống khi đã giữ lại ít nhất một object gốc
    // và không object gốc nào đã bị phá.
    private static bool UIAlive
    {
        get
        {
            // An empty list means not alive, so the first request always loads.
            if (uiRoots.Count == 0) return false;
            foreach (GameObject root in uiRoots)
            {
                // A destroyed Unity object compares equal to null, so losing any one root marks
                // the whole UI as gone.
                if (root == null) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Đăng ký nghe sự kiện "một scene vừa được nạp xong" MỘT lần duy nhất,
    /// để nạp lại giao diện nếu nó đã bị mất khi chuyển scene.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void HookSceneChanged()
    {
        // Gỡ rồi mới đăng ký lại — tránh việc sự kiện bị đăng ký nhiều lần
        SceneManager.sceneLoaded -= OnAnySceneLoaded;
        SceneManager.sceneLoaded += OnAnySceneLoaded;
    }

    // Scene này KHÔNG cần UIScene nên bỏ qua việc nạp giao diện.
    private static bool LaSceneKhongCanUI(Scene s)
    {
        return s.name == "SuongQuen_PhongThu";
    }

    private static void OnAnySceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Bỏ qua chính bản thân scene UI vừa được nạp thêm vào
        if (scene.name == UI_SCENE_NAME) return;

        // Scene không cần UIScene thì bỏ qua (xem LaSceneKhongCanUI bên trên).
        if (LaSceneKhongCanUI(scene)) return;

        // Nếu đang nạp UIScene thì bỏ qua
        if (isLoading) return;

        // Nếu giao diện đã bị mất từ trước thì nạp lại — phòng hờ, nhờ
        // MarkRootsPersistent bên dưới thì hầu như không xảy ra nữa.
        if (!UIAlive)
        {
            Debug.LogWarning("[UISceneLoader] Phat hien giao dien khong con ton tai. Dang nap lai UIScene...");
            LoadUISceneOnce();
        }
    }

    /// <summary>
    /// Gọi đúng một lần cho cả phiên chơi — mở game lúc đầu ở đâu cũng được.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void LoadUISceneOnce()
    {
        if (isLoading) return;

        // Nếu giao diện vẫn còn sống thì bỏ qua, tránh nạp 2 bản giao diện chồng nhau
        if (UIAlive)
        {
            return;
        }

        // Scene hiện tại không cần UIScene → khỏi nạp giao diện.
        Scene hienTai = SceneManager.GetActiveScene();
        if (LaSceneKhongCanUI(hienTai))
            return;

        // Set before any load so calls that re-enter return early. Every exit below clears it
        // again.
        isLoading = true;

        // Nếu UIScene đã lỡ được nạp từ trước (hiếm) thì chỉ cần bảo
        // đảm nó sống qua scene và kết thúc, không nạp thêm bản thứ hai
        Scene scene = SceneManager.GetSceneByName(UI_SCENE_NAME);
        // This covers UIScene already open alongside the active scene, for example in the editor.
        if (scene.IsValid() && scene.isLoaded)
        {
            Debug.Log("[UISceneLoader] UIScene da duoc nap tu truoc, bo qua.");
            MarkRootsPersistent(scene);
            isLoading = false;
            return;
        }

        // Kiểm tra xem scene đã được đưa vào Build Settings chưa.
        // Nếu chưa thì nạp sẽ thất bại → toàn bộ giao diện không hiện gì.
        if (!Application.CanStreamedLevelBeLoaded(UI_SCENE_NAME))
        {
            Debug.LogError("[UISceneLoader] ==================================================");
            Debug.LogError("[UISceneLoader] KHONG TIM THAY SCENE 'UIScene'!");
            Debug.LogError("[UISceneLoader] Hay vao File > Build Settings va them UIScene vao danh sach.");
            Debug.LogError("[UISceneLoader] Chua co no thi toan bo giao dien se khong hien ra.");
            Debug.LogError("[UISceneLoader] ==================================================");
            // Cleared so a later scene change can try again.
            isLoading = false;
            return;
        }

        // Chờ nạp xong mới giữ lại được đúng object gốc
        // (nếu giữ lại ngay lúc gọi LoadScene, scene lúc đó còn trống nên
        // sẽ bỏ sót toàn bộ object đang được nạp cùng lúc)
        SceneManager.sceneLoaded += OnSceneLoaded;

        // Nạp Additive: cộng thêm vào gameplay scene đang có
        SceneManager.LoadScene(UI_SCENE_NAME, LoadSceneMode.Additive);

        Debug.Log("[UISceneLoader] Da yeu cau nap 'UIScene' (chi mot lan duy nhat cho ca phien choi).");
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != UI_SCENE_NAME) return;

        // Unsubscribed after the first UIScene load, so later loads of it do not re-mark roots.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        MarkRootsPersistent(scene);
    }

    private static void MarkRootsPersistent(Scene scene)
    {
        GameObject[] roots = scene.GetRootGameObjects();
        // The list is replaced, so it only ever holds roots of the most recent UIScene.
        uiRoots.Clear();
        foreach (GameObject root in roots)
        {
            // Roots moved to the DontDestroyOnLoad scene survive later single-mode scene loads.
            Object.DontDestroyOnLoad(root);
            uiRoots.Add(root);
        }
        isLoading = false;
        Debug.Log($"[UISceneLoader] Da giu lai {roots.Length} object goc cua giao dien xuyen suot phien choi.");
    }
}
