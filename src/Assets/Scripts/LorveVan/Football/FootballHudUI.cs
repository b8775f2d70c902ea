/*
 * Shows a scoreboard, a clock, an announcement line and a hold-to-charge shot button while the
 * local player is in the stadium scene. Awake keeps a single instance, builds the UI in code
 * unless it was already built, wires the button's pointer events and hides everything. Each Update
 * picks the pitch being viewed, shows or hides the HUD, copies that pitch's synced name, score,
 * time, state and message values into text, then runs the button. Pressing starts a charge that
 * grows from 0 to 1 over CHARGE_TIME, and releasing or leaving the button sends the charge once
 * through PlayerFootball.Local.CmdSut.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// FootballHudUI.cs — HUD sân bóng: bảng điểm + trạng thái sân + nút SÚT.
///
/// Chỉ hiện khi đang ở trong scene sân bóng; dùng `Instance` riêng của chính class này.
///
/// NÚT SÚT: GIỮ để tích lực, thả = sút (lực theo thời gian giữ, tới tối đa FootballConfig.CHARGE_TIME).
/// </summary>
public class FootballHudUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake, and cleared in OnDestroy only by that same instance.
    /// </summary>
    public static FootballHudUI Instance;

    [Header("Vị trí nút sút (chỉ dùng lúc DỰNG MỚI)")]
    [Tooltip("Đã dựng sẵn ra scene rồi thì sửa thẳng trên object NutSut, hai ô này không còn tác " +
             "dụng.")]
    public Vector2 viTriNutSut = new Vector2(-150f, 150f);
    /// <summary>
    /// Used as the size of both the button and its label in BuildUI.
    /// </summary>
    public Vector2 coNutSut = new Vector2(160f, 160f);

    /// <summary>
    /// If this is already assigned, BuildUI keeps the existing hierarchy and the serialized
    /// references below are used as they are.
    /// </summary>
    [SerializeField] private GameObject root;
    [SerializeField] private TextMeshProUGUI txtTiSo;
    [SerializeField] private TextMeshProUGUI txtDongHo;
    [SerializeField] private TextMeshProUGUI txtThongBao;
    [SerializeField] private GameObject nutSutRoot;
    [SerializeField] private Image thanhLucFill;
    [SerializeField] private RectTransform thanhLucRect;
    [SerializeField] private TextMeshProUGUI txtNutSut;

    private FootballPitch sanDangXem;       // null = không đang ở trong sân
    private bool dangGiuNut;
    private float lucHienTai;               // 0..1 lực tích (giữ càng lâu càng tăng)
    // Cache danh sách sân, quét lại mỗi 2 giây thay vì FindObjectsByType mỗi frame.
    private FootballPitch[] dsSan;
    private float lanQuetSan;

    private void Awake()
    {
        // The return matters: without it, a duplicate would build and wire a second HUD before
        // being destroyed.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        // Must run before WireEvents, which needs nutSutRoot to exist.
        BuildUI();
        WireEvents();
        if (root != null) root.SetActive(false);
        if (nutSutRoot != null) nutSutRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Recomputed every frame. With no pitch found, the charge is reset so a press held while
        // leaving cannot fire later.
        sanDangXem = TimSanDangXem();
        bool coSan = sanDangXem != null;
        if (root != null && root.activeSelf != coSan) root.SetActive(coSan);
        if (!coSan)
        {
            dangGiuNut = false;
            lucHienTai = 0f;
            return;
        }
        CapNhatBangDiem();
        CapNhatNutSut();
    }

    // ---------- Nguồn trạng thái trận ----------

    /// <summary>
    /// Sân đang xem: ưu tiên sân của PlayerFootball.Local.pitchIndex, không thì sân
    /// GẦN NHẤT trong scene.
    /// </summary>
    private FootballPitch TimSanDangXem()
    {
        if (PlayerStats.Instance == null) return null;
        // Chỉ hiện khi đang THỰC SỰ ở trong scene sân bóng.
        if (PlayerStats.Instance.gameObject.scene.name != FootballConfig.STADIUM_SCENE_NAME) return null;
        // Unscaled time keeps the rescan going when timeScale is 0. A pitch spawned after a scan
        // can take up to 2 seconds to be found.
        if (dsSan == null || Time.unscaledTime - lanQuetSan > 2f)
        {
            dsSan = FindObjectsByType<FootballPitch>(FindObjectsSortMode.None);
            lanQuetSan = Time.unscaledTime;
        }
        FootballPitch[] H = dsSan;
        if (H == null || H.Length == 0) return null;

        PlayerFootball pf = PlayerFootball.Local;
        // A pitchIndex of 0 or more means the player is assigned to a pitch; that pitch wins over
        // the nearest one.
        if (pf != null && pf.pitchIndex.Value >= 0)
        {
            for (int i = 0; i < H.Length; i++)
            {
                if (H[i] != null && H[i].pitchIndex == pf.pitchIndex.Value) return H[i];
            }
        }

        // Distance uses only x and y. If every cached entry is null, the method returns null and
        // the HUD hides.
        FootballPitch gan = null;
        float dGan = float.MaxValue;
        Vector3 viPlayer = PlayerStats.Instance.transform.position;
        for (int i = 0; i < H.Length; i++)
        {
            if (H[i] == null) continue;
            float d = Vector2.Distance(viPlayer, H[i].transform.position);
            if (d < dGan) { dGan = d; gan = H[i]; }
        }
        return gan;
    }

    // ---------- Hiển thị ----------

    private void CapNhatBangDiem()
    {
        string ten1 = string.IsNullOrEmpty(sanDangXem.tenDoi1.Value) ? "—" : sanDangXem.tenDoi1.Value;
        string ten2 = string.IsNullOrEmpty(sanDangXem.tenDoi2.Value) ? "—" : sanDangXem.tenDoi2.Value;
        if (txtTiSo != null)
        {
            txtTiSo.text =
                $"<color=#FFD98A>{ten1}</color>  " +
                $"<b>{sanDangXem.tiSo1.Value} - {sanDangXem.tiSo2.Value}</b>  " +
                $"<color=#9ED8FF>{ten2}</color>";
        }
        if (txtDongHo != null)
        {
            // Negative times are clamped to 0. For example, 125 gives 2 minutes and 5 seconds,
            // shown as 2:05.
            int giay = Mathf.Max(0, sanDangXem.giayConLai.Value);
            int phut = giay / 60;
            int s = giay % 60;
            txtDongHo.text =
                $"{FootballConfig.PitchStateName(sanDangXem.trangThai.Value)}   <b>{phut:0}:{s:00}</b>";
        }
        if (txtThongBao != null) txtThongBao.text = sanDangXem.thongBao.Value;
    }

    private void CapNhatNutSut()
    {
        PlayerFootball pf = PlayerFootball.Local;
        // The button appears only for a local player assigned to the pitch being viewed, and only
        // in the playing or extra-time states.
        bool duocCam = pf != null && pf.pitchIndex.Value >= 0 && pf.pitchIndex.Value == sanDangXem.pitchIndex;
        int tt = sanDangXem.trangThai.Value;
        // Đang thi đấu hoặc hiệp phụ → cho sút được.
        bool coTheSut = tt == FootballConfig.PITCH_PLAYING || tt == FootballConfig.PITCH_EXTRA;
        bool hien = duocCam && coTheSut;
        if (nutSutRoot != null && nutSutRoot.activeSelf != hien) nutSutRoot.SetActive(hien);
        // While the button is hidden, the charge and bar stay at zero, so an old charge cannot be
        // sent when it reappears.
        if (!hien)
        {
            dangGiuNut = false;
            lucHienTai = 0f;
            DatMucLuc(0f);
            return;
        }

        if (dangGiuNut)
        {
            // Each frame adds deltaTime / 1.2. Holding for 0.6 s gives 0.5, and the charge reaches
            // its cap of 1 after 1.2 s. It only grows while the button is shown.
            lucHienTai = Mathf.Min(1f, lucHienTai + Time.deltaTime / FootballConfig.CHARGE_TIME);
        }
        DatMucLuc(lucHienTai);
        if (txtNutSut != null)
            txtNutSut.text = dangGiuNut ? $"SÚT\n{Mathf.RoundToInt(lucHienTai * 100)}%" : "SÚT";
    }

    private void DatMucLuc(float muc)
    {
        if (thanhLucRect == null) return;
        // Neo đáy, dãn dọc theo `muc` — không phụ thuộc kích thước tuyệt đối của nút.
        thanhLucRect.anchorMax = new Vector2(1f, Mathf.Clamp01(muc));
        thanhLucRect.offsetMin = thanhLucRect.offsetMax = Vector2.zero;
        if (thanhLucFill != null)
        {
            // Shifts from yellow-orange at 0 to red at 1.
            thanhLucFill.color = Color.Lerp(new Color(1f, 0.85f, 0.4f), new Color(1f, 0.35f, 0.25f), muc);
        }
    }

    // ---------- Giữ nút sút ----------

    private void BatDauGiu() { dangGiuNut = true; lucHienTai = 0f; }

    /// <summary>
    /// Bound to both PointerUp and PointerExit. The dangGiuNut check makes sure only the first of
    /// these sends a shot for each press.
    /// </summary>
    private void ThaNut()
    {
        if (!dangGiuNut) return;
        dangGiuNut = false;
        PlayerFootball pf = PlayerFootball.Local;
        // Sends the 0..1 charge. In FootballBall.ServerSut, a fraction like this is clamped and
        // lerped between SHOOT_MIN_SPEED and SHOOT_MAX_SPEED, so 0.5 would give 9.5.
        if (pf != null) pf.CmdSut(lucHienTai);
        lucHienTai = 0f;
    }

    private void WireEvents()
    {
        if (nutSutRoot == null) return;
        // Xoá trigger cũ trên nút (nếu có) trước khi gắn, tránh gọi trùng mỗi lần nhấn.
        EventTrigger oldTrigger = nutSutRoot.GetComponent<EventTrigger>();
        if (oldTrigger != null) oldTrigger.triggers.Clear();
        PvpUiUtil.AddTrigger(nutSutRoot, EventTriggerType.PointerDown, BatDauGiu);
        PvpUiUtil.AddTrigger(nutSutRoot, EventTriggerType.PointerUp, ThaNut);
        PvpUiUtil.AddTrigger(nutSutRoot, EventTriggerType.PointerExit, ThaNut);
    }

    // ---------- Dựng UI ----------

    public void BuildUI()
    {
        // Once root is set, later calls do nothing. viTriNutSut and coNutSut therefore affect only
        // a fresh build.
        if (root != null) return;
        Transform parent = PvpUiUtil.ResolveUIParent(this);

        root = new GameObject("FootballHUD", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        RectTransform rtRoot = root.GetComponent<RectTransform>();
        rtRoot.anchorMin = Vector2.zero;
        rtRoot.anchorMax = Vector2.one;
        rtRoot.offsetMin = rtRoot.offsetMax = Vector2.zero;

        // ---- Bảng tỉ số + thời gian (cố định giữa đỉnh) ----
        GameObject boBang = new GameObject("BangDiem", typeof(RectTransform));
        boBang.transform.SetParent(root.transform, false);
        RectTransform rtBang = boBang.GetComponent<RectTransform>();
        // Top-centre anchor and pivot place the panel 8 units below the top edge of the screen.
        rtBang.anchorMax = rtBang.anchorMin = new Vector2(0.5f, 1f);
        rtBang.pivot = new Vector2(0.5f, 1f);
        rtBang.sizeDelta = new Vector2(520f, 76f);
        rtBang.anchoredPosition = new Vector2(0f, -8f);
        Image nenBang = boBang.AddComponent<Image>();
        nenBang.color = new Color(0.06f, 0.07f, 0.1f, 0.82f);
        // Backgrounds and the bar ignore raycasts. The button's own Image keeps its raycast
        // target, so its EventTrigger receives pointer events.
        nenBang.raycastTarget = false;
        txtTiSo = PvpUiUtil.Label(boBang.transform, "", 20f, Color.white,
            new Vector2(0.5f, 1f), new Vector2(0, -6f), new Vector2(500f, 32f),
            TextAlignmentOptions.Center, true);
        txtTiSo.name = "TiSo";
        txtDongHo = PvpUiUtil.Label(boBang.transform, "", 15f, new Color(0.85f, 0.9f, 1f),
            new Vector2(0.5f, 1f), new Vector2(0, -40f), new Vector2(500f, 26f),
            TextAlignmentOptions.Center, false);
        txtDongHo.name = "DongHo";

        // ---- Thông báo giữa sân (vào bóng...) ----
        txtThongBao = PvpUiUtil.Label(root.transform, "", 34f, new Color(1f, 0.9f, 0.5f),
            new Vector2(0.5f, 0.62f), Vector2.zero, new Vector2(900f, 60f),
            TextAlignmentOptions.Center, true);
        txtThongBao.name = "ThongBao";

        // ---- Nút SÚT (góc phải dưới, giữ để tích lực) ----
        nutSutRoot = new GameObject("NutSut", typeof(RectTransform));
        nutSutRoot.transform.SetParent(root.transform, false);
        RectTransform rtNut = nutSutRoot.GetComponent<RectTransform>();
        // Bottom-right anchor and pivot. The default viTriNutSut of (-150,150) puts the button's
        // corner 150 units left of and 150 units above the screen corner.
        rtNut.anchorMax = rtNut.anchorMin = new Vector2(1f, 0f);
        rtNut.pivot = new Vector2(1f, 0f);
        rtNut.sizeDelta = coNutSut;
        rtNut.anchoredPosition = viTriNutSut;
        Image nenNut = nutSutRoot.AddComponent<Image>();
        nenNut.color = new Color(0.18f, 0.34f, 0.24f, 0.95f);

        GameObject thanhLuc = new GameObject("Luc", typeof(RectTransform));
        thanhLuc.transform.SetParent(nutSutRoot.transform, false);
        RectTransform rtLuc = thanhLuc.GetComponent<RectTransform>();
        // The bar starts at zero height at the bottom of the button. DatMucLuc raises anchorMax.y
        // as the charge grows.
        rtLuc.anchorMin = new Vector2(0f, 0f);
        rtLuc.anchorMax = new Vector2(1f, 0f);
        rtLuc.pivot = new Vector2(0.5f, 0f);
        rtLuc.offsetMin = rtLuc.offsetMax = Vector2.zero;
        thanhLucFill = thanhLuc.AddComponent<Image>();
        thanhLucFill.color = new Color(1f, 0.85f, 0.4f);
        thanhLucFill.raycastTarget = false;
        thanhLucRect = rtLuc;

        txtNutSut = PvpUiUtil.Label(nutSutRoot.transform, "SÚT", 26f, Color.white,
            new Vector2(0.5f, 0.5f), Vector2.zero, coNutSut,
            TextAlignmentOptions.Center, true);
        txtNutSut.name = "ChuNutSut";

        // Starts hidden; Update shows the HUD and button only when a pitch and a playable state
        // are found.
        nutSutRoot.SetActive(false);
        root.SetActive(false);
    }
}
