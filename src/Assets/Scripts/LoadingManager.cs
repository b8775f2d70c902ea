using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Quản lý màn hình chờ chuyển map — mỗi lần vào một map mới hiện một ảnh NGẪU NHIÊN
/// và tên map đang tới.
///
/// Cách dùng:
///   * Gọi LoadingManager.Instance.ShowLoading() TRƯỚC khi teleport/đổi scene,
///     rồi HideLoading() khi map mới đã sẵn sàng.
///   * Hoặc gọi LoadSceneWithLoading(tenScene) để vừa hiện màn chờ vừa load scene.
/// </summary>
public class LoadingManager : MonoBehaviour
{
    /// <summary>
    /// Survives scene loads. A copy created when its scene loads again destroys itself in Awake.
    /// </summary>
    public static LoadingManager Instance;

    [Header("UI References")]
    [Tooltip("CanvasGroup of the loading panel to control alpha fading.")]
    public CanvasGroup loadingPanel;
    [Tooltip("Ô ảnh nền của màn hình chờ (object 'Image' trong LoadingPanel). Mỗi lần chuyển map sẽ bốc ngẫu nhiên một ảnh trong danh sách dưới.")]
    public Image anhNen;
    [Tooltip("Ô chữ của màn hình chờ (object 'Text (TMP)' trong LoadingPanel).")]
    public TextMeshProUGUI txtChu;

    [Header("Ảnh nền — kéo thả bao nhiêu cũng được")]
    [Tooltip("Mỗi lần chuyển map bốc ngẫu nhiên một ảnh. Để trống thì giữ nguyên ảnh có sẵn.")]
    public Sprite[] anhNgauNhien;
    [Tooltip("Không bốc lại đúng ảnh vừa dùng lần trước — đỡ cảm giác 'lặp'.")]
    public bool khongLapAnhLienTiep = true;
    private int anhLanTruoc = -1;

    [Header("Settings")]
    [Tooltip("Duration in seconds for the loading screen to fade out.")]
    public float fadeDuration = 0.5f;

    private Coroutine fadeCoroutine;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        // Ensure panel is completely hidden at start
        if (loadingPanel != null)
        {
            loadingPanel.alpha = 0f;
            loadingPanel.blocksRaycasts = false;
            loadingPanel.gameObject.SetActive(false);
        }
        else
        {
            Debug.LogWarning("[LoadingManager] loadingPanel (CanvasGroup) chưa được kéo thả gán trong Inspector!");
        }
    }

    /// <summary>
    /// Bật màn hình chờ ngay lập tức, bốc ngẫu nhiên ảnh và đặt sẵn tên map đang tới.
    /// tenSceneDich: tên scene đích — đổi thành tên map người chơi đọc được.
    /// Để trống thì hiện dòng "Đang tải...".
    /// </summary>
    public void ShowLoading(string tenSceneDich = null)
    {
        if (loadingPanel == null)
        {
            return;
        }

        // A fade still running would otherwise keep lowering the alpha and then deactivate the
        // panel just shown.
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        // Đóng hết các panel đang mở trước khi chuyển map.
        DongPanelKhiQuaMap.DongHet();
        BocAnhNgauNhien();
        DatChu(tenSceneDich);

        loadingPanel.gameObject.SetActive(true);
        loadingPanel.alpha = 1f;
        loadingPanel.blocksRaycasts = true;
    }

    /// <summary>
    /// Mỗi lần hiện màn hình chờ là một dịp chuyển map — bốc đại một ảnh trong bộ sưu tập.
    /// Danh sách trống thì giữ nguyên ảnh đang có trên panel.
    /// </summary>
    private void BocAnhNgauNhien()
    {
        if (anhNen == null || anhNgauNhien == null || anhNgauNhien.Length == 0)
        {
            return;
        }

        int viTri;
        // Pick from the whole array when there is only one sprite, repeats are allowed, or nothing
        // has been shown yet.
        if (anhNgauNhien.Length == 1 || !khongLapAnhLienTiep || anhLanTruoc < 0)
        {
            viTri = Random.Range(0, anhNgauNhien.Length);
        }
        else
        {
            // Bốc trong "n-1" ô còn lại rồi dịch qua chỗ ô vừa dùng — khỏi lặp lại ngay.
            viTri = Random.Range(0, anhNgauNhien.Length - 1);
            if (viTri >= anhLanTruoc)
            {
                viTri++;
            }
        }

        // A null entry keeps the current image and leaves the remembered index unchanged.
        if (anhNgauNhien[viTri] == null)
        {
            return;
        }

        anhNen.sprite = anhNgauNhien[viTri];
        anhLanTruoc = viTri;

        // Cập nhật tỉ lệ của AspectRatioFitter theo kích thước gốc của sprite mới.
        AspectRatioFitter tySuaTiLe = anhNen.GetComponent<AspectRatioFitter>();
        Rect kichThuoc = anhNen.sprite.rect;
        // The height check avoids dividing by zero.
        if (tySuaTiLe != null && kichThuoc.height > 0f)
        {
            tySuaTiLe.aspectRatio = kichThuoc.width / kichThuoc.height;
        }
    }

    private void DatChu(string tenSceneDich)
    {
        if (txtChu == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(tenSceneDich))
        {
            txtChu.text = "Đang tải...";
            return;
        }

        string ten = TenMap.Hien(tenSceneDich);
        string moTa = TenMap.MoTa(tenSceneDich);

        // Tên map to, dòng mô tả nhỏ và tối hơn bên dưới.
        txtChu.text = string.IsNullOrEmpty(moTa)
            ? "Đang tới <b>" + ten + "</b>..."
            : "Đang tới <b>" + ten + "</b>...\n<size=70%><color=#B8C0CC>" + moTa + "</color></size>";
    }

    /// <summary>
    /// Shows the loading screen, loads the scene asynchronously, waits until it is done,
    /// then waits one more frame and fades out the loading screen.
    /// </summary>
    /// <param name="sceneName">The name of the scene to load.</param>
    public void LoadSceneWithLoading(string sceneName)
    {
        StartCoroutine(LoadSceneRoutine(sceneName));
    }

    private IEnumerator LoadSceneRoutine(string sceneName)
    {
        // The panel appears at full alpha straight away, with no fade-in.
        ShowLoading(sceneName);

        // Wait exactly one frame to let the panel render on screen
        yield return null;

        AsyncOperation asyncOp = SceneManager.LoadSceneAsync(sceneName);

        // Wait for the scene to load 100%
        while (asyncOp != null && !asyncOp.isDone)
        {
            yield return null;
        }

        // Wait for one frame to allow InSceneSetup scripts to auto-assign their UI references
        yield return null;

        // When loading by other means, callers must call HideLoading themselves.
        HideLoading();
    }

    /// <summary>
    /// Fades out the loading panel over "fadeDuration" seconds and disables its GameObject.
    /// </summary>
    public void HideLoading()
    {
        if (loadingPanel == null)
        {
            return;
        }

        // Chạy hiệu ứng hiện nhân vật vào lại map mới trước khi màn chờ mờ đi.
        if (PlayerStats.Instance != null)
        {
            HieuUngNhanVat hieuUng = PlayerStats.Instance.GetComponent<HieuUngNhanVat>();
            if (hieuUng != null)
            {
                // The character effect starts before the fade, so it plays while the panel clears.
                hieuUng.HoaTanVao();
            }
        }

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
        fadeCoroutine = StartCoroutine(FadeOutLoadingPanel());
    }

    private IEnumerator FadeOutLoadingPanel()
    {
        float elapsed = 0f;
        // Starting from the current alpha avoids a jump if hiding begins while the panel is partly
        // faded.
        float startAlpha = loadingPanel.alpha;

        // Stop blocking raycasts right away so the new scene can be used while the panel fades
        loadingPanel.blocksRaycasts = false;

        // With fadeDuration 0 or below the loop never runs, so there is no division by zero. The
        // lines after it finish the hide.
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            loadingPanel.alpha = Mathf.Lerp(startAlpha, 0f, elapsed / fadeDuration);
            yield return null;
        }

        // Set exactly 0 and deactivate the panel, covering the case where the loop was skipped.
        loadingPanel.alpha = 0f;
        loadingPanel.gameObject.SetActive(false);
        fadeCoroutine = null;
    }
}
