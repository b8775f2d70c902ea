/*
 * Singleton HUD panel listing dig points from PlayerDigging's static events, with a local dig
 * countdown. Awake builds it in code, hides it and subscribes, and a state message shows it only
 * while some point is undone. The first Hien adds a collapse button and a side tab, and DatThuGon
 * swaps between them, saving the choice in PlayerPrefs. CapNhatHienThi applies visibility and
 * refreshes the statics other code reads.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Bảng NHIỆM VỤ ĐÀO — hiện các điểm cần đào, điểm nào đã xong, có bản đồ đời mấy.</summary>
public class DigQuestUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys its own GameObject in Awake.
    /// </summary>
    public static DigQuestUI Instance;
    #region PhienBan
    // Tăng mỗi lần đoạn dựng UI đổi.
    public const int PHIEN_BAN = 1;
    /// <summary>
    /// Stamped with PHIEN_BAN at build and serialized, so CanDungLai can flag a panel built under
    /// an older value.
    /// </summary>
    [SerializeField, HideInInspector] private int phienBanDaDung;

    [HeaderAttribute("Vị trí bảng")]
    [TooltipAttribute("Neo góc màn hình. (0,1) = góc trên bên trái.")]
    public Vector2 neo = new Vector2(0f, 1f);
    /// <summary>
    /// Offset from the anchor: with neo (0,1) and (180,-150), the panel's top-left sits 180 right
    /// and 150 down from the parent's top-left.
    /// </summary>
    public Vector2 lech = new Vector2(180f, -150f);

    [SerializeField] private GameObject goc;
    [SerializeField] private TextMeshProUGUI txtTieuDe;
    [SerializeField] private TextMeshProUGUI txtDanhSach;
    [SerializeField] private TextMeshProUGUI txtDangDao;

    private float giayDaoConLai;
    private const string KHOA_THU_GON = "DigQuest_ThuGon";
    private bool dangCoNhiemVu, thuGon;
    private PlayerDigging nguoiCuaBang;
    private GameObject tabThuGon;

    private void Awake()
    {
        // A duplicate returns before subscribing; its OnDestroy then removes handlers that were
        // never added, which is a no-op.
        if (Instance == null) Instance = this; else { Destroy(gameObject); return; }
        BuildUI();
        TuDongC.Gan(goc);
        An();
        PlayerDigging.OnTrangThai += KhiCoTrangThai;
        PlayerDigging.OnBatDauDao += KhiBatDauDao;
        PlayerDigging.OnKetQua += KhiCoKetQua;
    }

    /// <summary>
    /// The events are static, so without this the delegates would keep calling into a destroyed
    /// panel.
    /// </summary>
    private void OnDestroy()
    {
        PlayerDigging.OnTrangThai -= KhiCoTrangThai;
        PlayerDigging.OnBatDauDao -= KhiBatDauDao;
        PlayerDigging.OnKetQua -= KhiCoKetQua;
    }

    /// <summary>
    /// True when nothing is built or the stamp differs from PHIEN_BAN; BuildUI checks only goc, so
    /// a mismatch alone does not rebuild.
    /// </summary>
    public bool CanDungLai() => goc == null || phienBanDaDung != PHIEN_BAN;
    #endregion
    public void BuildUI()
    {
        if (goc != null) return;
        phienBanDaDung = PHIEN_BAN;
        Transform cha = PvpUiUtil.ResolveUIParent(this);

        goc = new GameObject("QuestHud", typeof(RectTransform));
        goc.transform.SetParent(cha, false);
        RectTransform rt = goc.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = neo;
        rt.sizeDelta = new Vector2(330, 190);
        rt.anchoredPosition = lech;
        var nen = goc.AddComponent<Image>();
        nen.color = new Color(0.07f, 0.09f, 0.12f, 0.9f);
        // Off at build; DamBaoNutThuGon switches it on when it attaches DigQuestKeoTha.
        nen.raycastTarget = false;

        txtTieuDe = PvpUiUtil.Label(goc.transform, "⛏ NHIỆM VỤ ĐÀO", 15f,
            new Color(1f, 0.82f, 0.40f), new Vector2(0.5f, 1f), new Vector2(0, -12), new Vector2(310, 22),
            TextAlignmentOptions.Center, true);
        txtDanhSach = PvpUiUtil.Label(goc.transform, "", 13f,
            new Color(0.88f, 0.92f, 0.98f), new Vector2(0f, 1f), new Vector2(14, -40), new Vector2(305, 120),
            TextAlignmentOptions.TopLeft, false);
        txtDangDao = PvpUiUtil.Label(goc.transform, "", 14f,
            new Color(1f, 0.75f, 0.35f), new Vector2(0.5f, 0f), new Vector2(0, 14), new Vector2(310, 24),
            TextAlignmentOptions.Center, true);
        // danh sách map dài → thu nhỏ chữ tự động, không tràn khỏi bảng
        txtDanhSach.enableAutoSizing = true;
        txtDanhSach.fontSizeMin = 9f; txtDanhSach.fontSizeMax = 13f;
        txtDangDao.enableAutoSizing = true;
        txtDangDao.fontSizeMin = 9f; txtDangDao.fontSizeMax = 14f;
        txtDangDao.textWrappingMode = TextWrappingModes.NoWrap;
        txtDangDao.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// <summary>
    /// Records the current local player as the panel's owner; Update hides the panel once
    /// PlayerDigging.Local stops matching it.
    /// </summary>
    private void Hien() { dangCoNhiemVu = true; nguoiCuaBang = PlayerDigging.Local; DamBaoNutThuGon(); CapNhatHienThi(); }
    private void An() { dangCoNhiemVu = false; CapNhatHienThi(); }

    public static bool TabThuGonDangHien { get; private set; }

    public static RectTransform BangDangHien { get; private set; }
    /// <summary>
    /// Panel and tab get opposite states here, and neither shows without an active quest; the
    /// statics are recomputed on every call.
    /// </summary>
    private void CapNhatHienThi()
    {
        if (goc) goc.SetActive(dangCoNhiemVu && !thuGon);
        if (tabThuGon) tabThuGon.SetActive(dangCoNhiemVu && thuGon);
        TabThuGonDangHien = tabThuGon != null && tabThuGon.activeSelf;
        BangDangHien = (goc != null && goc.activeInHierarchy) ? (RectTransform)goc.transform : null;
    }
    private void OnDisable() { TabThuGonDangHien = false; BangDangHien = null; }

    private void DatThuGon(bool co)
    {
        thuGon = co;
        // A failing PlayerPrefs write is ignored; the in-memory state still applies.
        try { PlayerPrefs.SetInt(KHOA_THU_GON, co ? 1 : 0); } catch { }
        CapNhatHienThi();
    }

    private void DamBaoNutThuGon()
    {
        // Runs once, in play mode after BuildUI; it reloads the saved collapse state, defaulting
        // to expanded.
        if (!Application.isPlaying || goc == null || tabThuGon != null) return;
        try { thuGon = PlayerPrefs.GetInt(KHOA_THU_GON, 0) == 1; } catch { thuGon = false; }

        var nenBang = goc.GetComponent<Image>();
        if (nenBang != null) nenBang.raycastTarget = true;
        var keo = goc.GetComponent<DigQuestKeoTha>();
        if (keo == null) keo = goc.AddComponent<DigQuestKeoTha>();
        // The panel's handler uses direction -1 to collapse; the tab's handler below uses +1 with
        // threshold 30 to expand.
        keo.huong = -1;
        keo.khiVuot = () => DatThuGon(true);

        var nut = new GameObject("NutThuGon", typeof(RectTransform));
        nut.transform.SetParent(goc.transform, false);
        var rt = (RectTransform)nut.transform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(-4f, -4f);
        rt.sizeDelta = new Vector2(40f, 40f);
        var nen = nut.AddComponent<Image>();
        // Alpha 0.01 keeps the hit area practically invisible while the Image still catches the
        // button's clicks.
        nen.color = new Color(0f, 0f, 0f, 0.01f);
        nut.AddComponent<Button>().onClick.AddListener(() => DatThuGon(true));
        TaoChu(nut.transform, "«", 30f, new Color(1f, 0.82f, 0.29f));

        Canvas canvas = goc.GetComponentInParent<Canvas>();
        // Parented to the root canvas rather than goc, so the tab stays visible while the panel is
        // inactive.
        Transform tabCha = canvas != null ? canvas.rootCanvas.transform : goc.transform.parent;
        tabThuGon = new GameObject("TabNhiemVuDao", typeof(RectTransform));
        tabThuGon.transform.SetParent(tabCha, false);
        var rtTab = (RectTransform)tabThuGon.transform;
        rtTab.pivot = rtTab.anchorMin = rtTab.anchorMax = new Vector2(0f, 0.5f);
        rtTab.anchoredPosition = Vector2.zero;
        rtTab.sizeDelta = new Vector2(74f, 176f);
        var nenTab = tabThuGon.AddComponent<Image>();
        if (nenBang != null) { nenTab.sprite = nenBang.sprite; nenTab.type = nenBang.type; nenTab.color = nenBang.color; }
        else nenTab.color = new Color(0.91f, 0.71f, 0.25f);

        // Found by name; BuildUI makes no child called NenThe, so the inner layer is only added
        // when one exists.
        Transform nenBangThe = goc.transform.Find("NenThe");
        var imgThe = nenBangThe != null ? nenBangThe.GetComponent<Image>() : null;
        if (imgThe != null)
        {
            var goLong = new GameObject("Long", typeof(RectTransform));
            goLong.transform.SetParent(tabThuGon.transform, false);
            var rtLong = (RectTransform)goLong.transform;
            rtLong.anchorMin = Vector2.zero; rtLong.anchorMax = Vector2.one;
            rtLong.offsetMin = new Vector2(3f, 3f); rtLong.offsetMax = new Vector2(-3f, -3f);
            var imgLong = goLong.AddComponent<Image>();
            imgLong.sprite = imgThe.sprite; imgLong.type = imgThe.type; imgLong.color = imgThe.color;
            imgLong.raycastTarget = false;
        }
        tabThuGon.AddComponent<Button>().onClick.AddListener(() => DatThuGon(false));

        var keoTab = tabThuGon.AddComponent<DigQuestKeoTha>();
        keoTab.huong = +1;
        keoTab.nguong = 30f;
        keoTab.khiVuot = () => DatThuGon(false);

        TaoChu(tabThuGon.transform, "»\n⛏\nĐào", 20f, new Color(1f, 0.82f, 0.29f));
        tabThuGon.SetActive(false);
    }

    /// <summary>
    /// Adds a label filling its parent, borrowing the title's font when present; raycasts are off
    /// so clicks reach the Button beneath.
    /// </summary>
    private void TaoChu(Transform cha, string chu, float co, Color mau)
    {
        var go = new GameObject("Chu", typeof(RectTransform));
        go.transform.SetParent(cha, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var t = go.AddComponent<TextMeshProUGUI>();
        if (txtTieuDe != null) { t.font = txtTieuDe.font; t.fontSharedMaterial = txtTieuDe.fontSharedMaterial; }
        t.text = chu; t.fontSize = co; t.color = mau;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
    }

    private void KhiCoTrangThai(DigStateMsg m)
    {
        // Server báo không còn điểm nào → coi như không có nhiệm vụ, ẩn hẳn cho đỡ chật màn.
        if (m.diem == null || m.diem.Length == 0) { An(); return; }
        // toàn bộ điểm đã đào hết → không còn "nhiệm vụ đang hoạt động"
        bool conDang = false;
        // Stops at the first undone point; all points done counts as no quest.
        foreach (var p in m.diem) if (!p.daDao) { conDang = true; break; }
        if (!conDang) { An(); return; }
        Hien();
        // Empty when there is no local player, so normally no row is marked as current.
        string map = PlayerDigging.Local != null ? PlayerDigging.Local.gameObject.scene.name : "";
        var sb = new System.Text.StringBuilder();
        // Numbered from 1 in server order: done rows grey, the player's current scene green,
        // others plain.
        for (int i = 0; i < m.diem.Length; i++)
        {
            var d = m.diem[i];
            if (d.daDao)
                sb.AppendLine($"<color=#9AA3AD>{i + 1}. {TenMap.Hien(d.tenScene)} — xong</color>");
            else if (d.tenScene == map)
                sb.AppendLine($"<color=#7CFF9A>{i + 1}. {TenMap.Hien(d.tenScene)} ← ĐANG Ở ĐÂY</color>");
            else
                sb.AppendLine($"{i + 1}. {TenMap.Hien(d.tenScene)}");
        }
        if (m.doiBanDo > 0)
            sb.AppendLine($"<color=#FFD24A>Bản đồ đời {m.doiBanDo} — tỉ lệ ra thẻ cao hơn</color>");
        // The title then shows the remaining count when doBenConLai is above 0, otherwise a red
        // broken label.
        if (txtDanhSach != null) txtDanhSach.text = sb.ToString();
        // còn máy hỏng thì hiện rõ ngay dòng tiêu đề
        if (txtTieuDe != null) txtTieuDe.text = m.doBenConLai > 0
            ? $"⛏ NHIỆM VỤ ĐÀO   <size=70%>(máy còn {m.doBenConLai})</size>"
            : "⛏ NHIỆM VỤ ĐÀO   <size=70%><color=#FF8080>(máy hỏng)</color></size>";
    }

    /// <summary>
    /// Sets the countdown and shows the panel even before any state message.
    /// </summary>
    private void KhiBatDauDao(float giay) { GameAudioManager.Play("dig"); giayDaoConLai = giay; Hien(); }
    private void KhiCoKetQua(DigResultMsg m) { giayDaoConLai = 0; if (txtDangDao != null) txtDangDao.text = ""; }

    private void Update()
    {
        // An owner-less panel adopts the local player when one appears; a changed or missing local
        // player clears the countdown and hides the panel.
        if (dangCoNhiemVu && nguoiCuaBang == null && PlayerDigging.Local != null) nguoiCuaBang = PlayerDigging.Local;
        else if (dangCoNhiemVu && nguoiCuaBang != null && PlayerDigging.Local != nguoiCuaBang)
        {
            giayDaoConLai = 0;
            if (txtDangDao != null) txtDangDao.text = "";
            An();
        }
        // Leftover text is cleared only when non-empty, so idle frames do not reassign it.
        if (giayDaoConLai <= 0) { if (txtDangDao != null && txtDangDao.text.Length > 0) txtDangDao.text = ""; return; }
        // Đếm ngược cho HIỂN THỊ trước — server vẫn là người quyết xong chưa.
        giayDaoConLai -= Time.deltaTime;
        // Display only: a 5 s dig after 0.3 s shows 4.7 as '5s'; Max shows '0s' on the last
        // negative frame before the next frame clears it.
        if (txtDangDao != null) txtDangDao.text = $"Đang đào... {Mathf.Max(0, giayDaoConLai):F0}s — đứng yên!";
    }
}
