using UnityEngine;
using UnityEngine.UI; 
using TMPro;         
using FishNet;

/// <summary>
/// Quản lý bảng Cài đặt (Settings Panel).
/// </summary>
public partial class SettingsUIManager : MonoBehaviour
{
    [Header("UI Panels")]
    public GameObject panelSettings; // Kéo object Panel_Settings vào đây

    [Header("UI Buttons")]
    public Button btnOpenSettings;   // Nút bánh răng mở bảng cài đặt
    public Button btnCloseSettings;  // Nút X đóng bảng cài đặt
    public Button btnLogout;         // Nút Đăng xuất trong bảng cài đặt

    [Header("Camera Zoom Settings")]
    public Slider sliderCameraZoom; // Thanh trượt để người chơi tự chỉnh độ Zoom Camera
    public float minCamSize = 4f;   // Mức thu phóng tối thiểu (phóng to sát mặt)
    public float maxCamSize = 12f;  // Mức thu phóng tối đa (lùi ra xa)

    private static readonly Rect THE_DIEU_KHIEN = new Rect(80, 375, 1120, 145);
    private static readonly Rect THE_TRAI = new Rect(80, 532, 470, 128);
    private static readonly Rect THE_PHAI = new Rect(730, 532, 470, 128);

    [Header("Kiểu điều khiển (4 nút chọn)")]
    public Button btnModeDefault;
    public Button btnModeTouch;
    public Button btnModeFourButton;
    public Button btnModeAnalog;

    [Tooltip("Màu nút đang chọn.")] public Color modeSelectedColor = new Color(0.2f, 0.55f, 0.32f);
    [Tooltip("Màu nút không chọn.")] public Color modeNormalColor = new Color(0.24f, 0.26f, 0.32f);

    [Header("Công tắc hiệu ứng (máy yếu)")]
    [Tooltip("Nếu bạn có sẵn một Toggle thì gán vào đây; để trống thì hệ thống TỰ TẠO một ô tick trong bảng cài đặt.")]
    public UnityEngine.UI.Toggle toggleEffects;

    [Header("Âm thanh")]
        public Button btnSfx;
        private TextMeshProUGUI chuSfx;
    private TextMeshProUGUI chuNhac;
    private Image longSfx;
    private Image longNhac;

    private void SetupAudioButton()
    {
        // On a server process or without a panel, no audio buttons are built and OnChanged is
        // never subscribed.
        if (panelSettings == null || GameAudioManager.IsServerProcess) return;

        // Một ngăn riêng trong panel Cài đặt, xếp hai nút âm thanh đôi bên.
        // Panel có sẵn một ngăn cũ thì ưu tiên nó; không có thì dựng khung riêng.
        RectTransform ngan;
        // Find searches direct children of the panel by name only.
        Transform choCu = panelSettings.transform.Find("ChoAmThanh");
        // The cast throws if that child has a plain Transform instead of a RectTransform.
        if (choCu != null) ngan = (RectTransform)choCu;
        else ngan = GiaoDienChung.Hop(panelSettings.transform, "ChoAmThanh_TuDung",
            new Vector2(0f, 40f), new Vector2(495f, 66f));

        // Nút Hiệu ứng đã có sẵn thì dùng lại, không bày hai cái cùng việc.
        if (btnSfx == null) btnSfx = TaoNutAmThanh(ngan, "BtnHieuUng", 0f, 0.5f, out chuSfx, out longSfx);
        else chuSfx = btnSfx.GetComponentInChildren<TextMeshProUGUI>(true);
        // longSfx stays unassigned when an Inspector button is reused, so only the music fill
        // follows the state.
        Button btnNhac = TaoNutAmThanh(ngan, "BtnNhacNen", 0.5f, 1f, out chuNhac, out longNhac);

        btnSfx.onClick.AddListener(ToggleSound);
        btnNhac.onClick.AddListener(ToggleMusic);
        // Removed again in OnDestroy, so a destroyed manager is not called back.
        AudioSettings.OnChanged += RefreshSoundLabel;
        RefreshSoundLabel();
    }

    /// Nút âm thanh: khung viền vàng, một lòng ở giữa và chữ bên trong.
    private Button TaoNutAmThanh(RectTransform cha, string ten, float x0, float x1,
        out TextMeshProUGUI chu, out Image long_)
    {
        Image nut = GiaoDienChung.Anh(cha, ten, Vector2.zero, Vector2.zero,
            TcUi.The, GiaoDienChung.VANG, raycast: true);
        RectTransform rt = nut.rectTransform;
        rt.anchorMin = new Vector2(x0, 0f);
        rt.anchorMax = new Vector2(x1, 1f);
        rt.offsetMin = new Vector2(x0 > 0f ? 6f : 0f, 2f);
        rt.offsetMax = new Vector2(x1 < 1f ? -6f : 0f, -2f);
        nut.raycastTarget = true;
        // Uses the panel's layer so layer-based culling treats the button like the panel.
        nut.gameObject.layer = panelSettings.layer;

        long_ = GiaoDienChung.Anh(nut.transform, "Long", Vector2.zero, Vector2.zero,
            TcUi.The, TcUi.NAU_NUT, raycast: true);
        RectTransform rl = long_.rectTransform;
        rl.anchorMin = Vector2.zero;
        rl.anchorMax = Vector2.one;
        rl.offsetMin = new Vector2(3f, 3f);
        rl.offsetMax = new Vector2(-3f, -3f);

        chu = GiaoDienChung.Chu(long_.transform, "Chu", "", Vector2.zero, Vector2.zero,
            22f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        RectTransform rc = chu.rectTransform;
        rc.anchorMin = Vector2.zero;
        rc.anchorMax = Vector2.one;
        rc.offsetMin = new Vector2(8f, 2f);
        rc.offsetMax = new Vector2(-8f, -2f);
        chu.enableAutoSizing = true;
        chu.fontSizeMin = 14f;
        chu.fontSizeMax = 22f;
        chu.textWrappingMode = TextWrappingModes.NoWrap;

        Button btn = nut.gameObject.AddComponent<Button>();
        // Tints go to the inner fill, not the gold frame.
        btn.targetGraphic = long_;
        ColorBlock cb = btn.colors;
        // Button tints multiply the fill colour: hover raises it, and press scales it to 75%.
        cb.highlightedColor = new Color(1.25f, 1.15f, 1f);
        cb.pressedColor = new Color(0.75f, 0.75f, 0.75f);
        btn.colors = cb;
        return btn;
    }
    private void ToggleSound()
    {
        AudioSettings.SetSfxEnabled(!AudioSettings.SfxEnabled);
        // The click plays only after sound is turned on, so switching it off stays silent.
        if (AudioSettings.SfxEnabled) GameAudioManager.Play("ui_click");
    }

    private void ToggleMusic()
    {
        AudioSettings.SetMusicEnabled(!AudioSettings.MusicEnabled);
        GameAudioManager.Play("ui_click");
    }

    /// Cả chữ lẫn lòng đều nói trạng thái — nhìn lướt cũng hiểu.
    private void RefreshSoundLabel()
    {
        bool sfx = AudioSettings.SfxEnabled;
        bool nhac = AudioSettings.MusicEnabled;

        string dungmau = GiaoDienChung.CoC ? "#2E8B6E" : "#8FE3A8";
        string tatmau = GiaoDienChung.CoC ? "#738780" : "#C9B895";
        if (chuSfx != null)
            chuSfx.text = L.T("Hiệu ứng") + ": " + (sfx ? "<color=" + dungmau + ">" + L.T("BẬT") : "<color=" + tatmau + ">" + L.T("TẮT")) + "</color>";
        if (chuNhac != null)
            chuNhac.text = L.T("Nhạc nền") + ": " + (nhac ? "<color=" + dungmau + ">" + L.T("BẬT") : "<color=" + tatmau + ">" + L.T("TẮT")) + "</color>";

        // Lòng nút đổi theo trạng thái, nên nhìn vào nút là biết nó đang bật hay tắt, không cần đọc chữ
        GiaoDienChung.ToNut(longSfx, sfx, TcUi.NAU_NUT, TcUi.NAU_SAM);
        GiaoDienChung.ToNut(longNhac, nhac, TcUi.NAU_NUT, TcUi.NAU_SAM);
    }

    private void OnDestroy()
    {
        AudioSettings.OnChanged -= RefreshSoundLabel;
        if (btnSfx != null) btnSfx.onClick.RemoveListener(ToggleSound);
    }



    void Start()
    {
        // 1. Khởi tạo trạng thái ẩn của bảng cài đặt
        if (panelSettings != null)
        {
            // The panel always starts hidden, whatever state it was saved in.
            panelSettings.SetActive(false);
        }

        // 2. Đăng ký sự kiện mở / đóng bảng cài đặt
        if (btnOpenSettings != null)
        {
            btnOpenSettings.onClick.AddListener(OpenSettings);
        }
        if (btnCloseSettings != null)
        {
            btnCloseSettings.onClick.AddListener(CloseSettings);
        }

        // 3. Đăng ký sự kiện Đăng xuất
        if (btnLogout != null)
        {
            btnLogout.onClick.AddListener(DisconnectAndSave);
        }

        // 4. Sự kiện cho 4 nút chọn kiểu điều khiển
        if (btnModeDefault != null) btnModeDefault.onClick.AddListener(() => SetControlMode(PlayerInput.ControlMode.Default));
        if (btnModeTouch != null) btnModeTouch.onClick.AddListener(() => SetControlMode(PlayerInput.ControlMode.Touch));
        if (btnModeFourButton != null) btnModeFourButton.onClick.AddListener(() => SetControlMode(PlayerInput.ControlMode.FourButton));
        if (btnModeAnalog != null) btnModeAnalog.onClick.AddListener(() => SetControlMode(PlayerInput.ControlMode.Analog));
        // Colours the buttons before any click. With no PlayerInput instance, Default is shown as
        // selected.
        RefreshModeButtons();

        // 4b. Công tắc hiệu ứng ("hiệu ứng làm giật máy"): dùng Toggle có sẵn — null thì tự tạo một cái.
        SetupEffectsToggle();

        SetupAudioButton();
        // If the social card fails to build, only a warning is logged and the camera slider below
        // is still set up.
        try { DungMangXaHoi(); }
        catch (System.Exception e) { Debug.LogWarning("[SettingsUIManager] Dựng thẻ mạng xã hội: " + e.Message); }

        // 5. Khởi tạo thanh trượt thu phóng camera
        if (sliderCameraZoom != null)
        {
            // Without a main camera, the slider keeps its own range and gets no listener.
            if (Camera.main != null)
            {
                // The range is set before the value because Slider clamps the value to min and
                // max. A camera size outside 4–12 is shown clamped while the camera keeps its
                // size.
                sliderCameraZoom.minValue = minCamSize;
                sliderCameraZoom.maxValue = maxCamSize;
                
                // Thiết lập giá trị slider hiện tại đúng bằng kích cỡ orthographicSize của camera
                sliderCameraZoom.value = Camera.main.orthographicSize;
                
                // Lắng nghe sự kiện kéo thanh trượt
                sliderCameraZoom.onValueChanged.AddListener(OnCameraZoomChanged);
            }
            else
            {
                Debug.LogWarning("[SettingsUIManager] Không tìm thấy Camera.main để thiết lập thu phóng.");
            }
        }
    }

    /// <summary>
    /// Công tắc hiệu ứng: ngay trên bảng cài đặt. Nếu Inspector chưa cắm sẵn Toggle thì
    /// tự dựng một hàng "[☐ / ☑] Hiệu ứng (tắt cho máy yếu)" gần đáy giữa panelSettings.
    /// </summary>
    private void SetupEffectsToggle()
    {
        // An Inspector toggle wins. A built toggle exists only when panelSettings is set.
        UnityEngine.UI.Toggle effectsToggle = toggleEffects != null ? toggleEffects : BuildEffectsToggle();
        if (effectsToggle == null) return;
        // isOn is set before the listener is added, so loading the current value does not write
        // EffectsSettings back.
        effectsToggle.isOn = EffectsSettings.Enabled;
        effectsToggle.onValueChanged.AddListener(v => EffectsSettings.Enabled = v);
    }

    /// <summary>
    /// Dựng thủ công Toggle.
    /// </summary>
    private UnityEngine.UI.Toggle BuildEffectsToggle()
    {
        if (panelSettings == null) return null;
        Font fnt = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        GameObject t = new GameObject("ToggleHieuUng", typeof(RectTransform));
        t.transform.SetParent(panelSettings.transform, false);
        RectTransform rt = t.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0f); rt.anchorMax = new Vector2(0.5f, 0f); rt.pivot = new Vector2(0.5f, 0f);
        // Bottom-centre of the panel, 70 px up, 360×44 px.
        rt.anchoredPosition = new Vector2(0, 70); rt.sizeDelta = new Vector2(360, 44);

        GameObject lbl = new GameObject("Label", typeof(RectTransform), typeof(Text));
        lbl.transform.SetParent(t.transform, false);
        UnityEngine.UI.Text txt = lbl.GetComponent<UnityEngine.UI.Text>();
        txt.text = "Hiệu ứng (tắt cho máy yếu)"; txt.font = fnt; txt.fontSize = 20; txt.color = Color.white; txt.alignment = TextAnchor.MiddleLeft;
        RectTransform lr = txt.rectTransform;
        // The label leaves 54 px on the right: 40 for the box and a 14 px gap.
        lr.anchorMin = new Vector2(0f, 0f); lr.anchorMax = new Vector2(1f, 1f); lr.offsetMin = new Vector2(0, 0); lr.offsetMax = new Vector2(-54, 0);

        GameObject tgo = new GameObject("Toggle", typeof(RectTransform), typeof(UnityEngine.UI.Toggle));
        tgo.transform.SetParent(t.transform, false);
        RectTransform tr = tgo.GetComponent<RectTransform>();
        tr.anchorMin = new Vector2(1f, 0.5f); tr.anchorMax = new Vector2(1f, 0.5f); tr.pivot = new Vector2(1f, 0.5f);
        tr.anchoredPosition = Vector2.zero; tr.sizeDelta = new Vector2(40, 40);
        UnityEngine.UI.Toggle tog = tgo.GetComponent<UnityEngine.UI.Toggle>();

        GameObject bg = new GameObject("Background", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        bg.transform.SetParent(tgo.transform, false);
        UnityEngine.UI.Image bgImg = bg.GetComponent<UnityEngine.UI.Image>(); bgImg.color = new Color(0.85f, 0.85f, 0.85f, 1f);
        RectTransform br = bg.GetComponent<RectTransform>(); br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one; br.offsetMin = Vector2.zero; br.offsetMax = Vector2.zero;

        GameObject ck = new GameObject("Checkmark", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        ck.transform.SetParent(bg.transform, false);
        UnityEngine.UI.Image ckImg = ck.GetComponent<UnityEngine.UI.Image>(); ckImg.color = new Color(0.2f, 0.65f, 0.3f, 1f);
        RectTransform cr = ck.GetComponent<RectTransform>();
        cr.anchorMin = new Vector2(0.15f, 0.15f); cr.anchorMax = new Vector2(0.85f, 0.85f); cr.offsetMin = Vector2.zero; cr.offsetMax = Vector2.zero;

        // The background takes the tints, and the checkmark is what isOn shows or hides.
        tog.targetGraphic = bgImg; tog.graphic = ckImg;
        return tog;
    }

    private void OpenSettings()
    {
        // The sound plays only when the panel was hidden, so opening it again does not replay it.
        if (panelSettings != null && !panelSettings.activeSelf) GameAudioManager.Play("ui_open");
        if (panelSettings != null) panelSettings.SetActive(true);
        ChonNgonNguUI.DamBao(panelSettings, btnModeDefault, modeSelectedColor, modeNormalColor);
    }

    private void CloseSettings()
    {
        if (panelSettings != null && panelSettings.activeSelf) GameAudioManager.Play("ui_close");
        if (panelSettings != null) panelSettings.SetActive(false);
    }



    private void OnCameraZoomChanged(float value)
    {
        if (Camera.main != null)
        {
            // A larger orthographicSize shows more of the world.
            Camera.main.orthographicSize = value;
        }
    }

    /// <summary>Đổi kiểu điều khiển rồi tô lại các nút chọn kiểu.</summary>
    private void SetControlMode(PlayerInput.ControlMode mode)
    {
        if (PlayerInput.Instance != null) PlayerInput.Instance.SetMode(mode);
        RefreshModeButtons();
    }

    /// <summary>Nút đang chọn giữ màu sáng, còn lại tối, để thấy kiểu nào là kiểu đang bật.</summary>
    private void RefreshModeButtons()
    {
        PlayerInput.ControlMode m = PlayerInput.Instance != null ? PlayerInput.Instance.Mode : PlayerInput.ControlMode.Default;
        Tint(btnModeDefault, m == PlayerInput.ControlMode.Default);
        Tint(btnModeTouch, m == PlayerInput.ControlMode.Touch);
        Tint(btnModeFourButton, m == PlayerInput.ControlMode.FourButton);
        Tint(btnModeAnalog, m == PlayerInput.ControlMode.Analog);
    }

    private void Tint(Button b, bool selected)
    {
        // Unassigned mode buttons are skipped.
        if (b == null) return;
        Image img = b.GetComponent<Image>();
        if (img != null) img.color = selected ? modeSelectedColor : modeNormalColor;
    }

    private void DisconnectAndSave()
    {
        Debug.Log("[SettingsUIManager] Tiến hành ngắt kết nối và tự động lưu dữ liệu nhân vật...");

        // These two run before the network stops, and also when neither a server nor a client is
        // running.
        KetNoiLai.QuenPhien();
        PlayerFriendManager.XoaLichSuChat(); // đăng xuất là xóa, không để lại đầu máy chung

        if (InstanceFinder.ServerManager != null && InstanceFinder.ServerManager.Started)
        {
            // On a host, the server stops first. The true argument sends disconnect messages to
            // clients.
            InstanceFinder.ServerManager.StopConnection(true);
        }

        if (InstanceFinder.ClientManager != null && InstanceFinder.ClientManager.Started)
        {
            InstanceFinder.ClientManager.StopConnection();
        }

        // Runs last. It plays ui_close only if the panel was open.
        CloseSettings();
    }
}
