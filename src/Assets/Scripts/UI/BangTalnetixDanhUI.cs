/*
 * Builds and runs a single full-screen leaderboard window made entirely in code. Lay creates it on
 * first use and calls Dung once to build the canvas, frame, tab row, scroll list, empty-list text
 * and footer, all hidden. The static entry points all act on that one instance. HienDangTai and
 * Hien open it through Mo and fill in the text and rows. DatTab, DatNutPhu and DatDemNguoc change
 * the tabs, footer button and countdown without closing it. Update plays the opening animation,
 * closes on Escape and refreshes the countdown, and Dong hides the window and raises OnDong.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cửa sổ bảng xếp hạng TOÀN CẢNH.
///
/// Dựng bằng code. Theo chế độ giao diện của GiaoDienChung (GiaoDienChung.CoC)
/// thì dùng tranh vẽ lấy từ GiaoDienChung.Lay(); nếu không thì vẽ bằng khối màu.
///
/// Một MonoBehaviour dùng chung cho cả bảng đơn lẫn bảng có tab:
///   BangTalnetixDanhUI.HienDangTai(...)   — mở ngay, hiện "Đang tải...".
///   BangTalnetixDanhUI.Hien(...)          — đổ dữ liệu, cuộn về đầu.
///   BangTalnetixDanhUI.DatTab(tabs, chon, cb) — hàng tab; tabs null để tắt.
///   BangTalnetixDanhUI.DatNutPhu(nhan,bat,cb) — nút phụ ở chân bảng
///                                         (vd. ĐỔI VỀ TỔNG).
///   BangTalnetixDanhUI.DatDemNguoc(mau,giay)  — đếm ngược trên dòng phụ đề.
///   BangTalnetixDanhUI.Dong()            — đóng bảng, phát OnDong.
/// </summary>
public class BangTalnetixDanhUI : MonoBehaviour
{
    /// <summary>
    /// Frame size in reference pixels; every 1260-wide region below equals W minus an LE margin on
    /// each side (1320 − 2×30).
    /// </summary>
    const float W = 1320f;
    const float H = 830f;
    const float LE = 30f;

    /// <summary>
    /// The one instance, created lazily by Lay; the instance fields below are only filled once Dung
    /// has run on it.
    /// </summary>
    static BangTalnetixDanhUI inst;

    GameObject goc;
    RectTransform khung;
    TextMeshProUGUI txtTieuDe;
    TextMeshProUGUI txtPhuDe;
    TextMeshProUGUI txtCuoi;
    TextMeshProUGUI txtTrong;
    TextMeshProUGUI txtNutPhu;
    RectTransform hangTab;
    RectTransform noiDung;
    ScrollRect cuon;
    Button nutPhu;
    Action khiBamNutPhu;
    Action<int> khiChonTab;
    TMP_FontAsset fDam;
    TMP_FontAsset fThuong;
    /// <summary>
    /// Unscaled time at which the countdown reaches zero; 0 means no countdown, and Hien sets it to
    /// 0 to stop one.
    /// </summary>
    float demNguocDen;
    /// <summary>
    /// Next unscaled time at which Update may redraw the countdown text.
    /// </summary>
    float hanVeDem;
    /// <summary>
    /// Background images of the current tab buttons in tab order, so ToTab can highlight by index;
    /// DatTab clears and refills it.
    /// </summary>
    readonly List<Image> nenTab = new List<Image>();
    /// <summary>
    /// Opening animation progress from 0 to 1; 1 means finished, and Mo resets it to 0.
    /// </summary>
    float hieuUng = 1f;
    string mauDemNguoc = "";

    public static event Action OnDong;
    /// <summary>
    /// Reads false before first use without creating the instance, and true only while the window's
    /// root is active.
    /// </summary>
    public static bool DangMo => inst != null && inst.goc != null && inst.goc.activeSelf;

    /// <summary>
    /// First call makes a GameObject kept across scene loads, adds this component and builds the
    /// hidden UI via Dung; later calls return the same instance.
    /// </summary>
    static BangTalnetixDanhUI Lay()
    {
        if (inst != null) return inst;
        var o = new GameObject("[BangTalnetixDanhUI]");
        UnityEngine.Object.DontDestroyOnLoad(o);
        inst = o.AddComponent<BangTalnetixDanhUI>();
        inst.Dung();
        return inst;
    }

    // ============================================================
    // API
    // ============================================================
    public static void HienDangTai(string tieuDe)
    {
        var b = Lay();
        b.Mo();
        b.txtTieuDe.text = tieuDe;
        b.txtPhuDe.text = "";
        b.txtCuoi.text = "";
        // Calls the same row drawer as Hien, but with no list and zero width, while the loading
        // text is shown.
        TheTalnetixDanh.Ve(b.noiDung, null, 0f);
        b.txtTrong.text = L.T("Đang tải bảng xếp hạng...");
        b.txtTrong.gameObject.SetActive(true);
    }

    /// Đổ dữ liệu và cuộn về đầu danh sách.
    public static void Hien(string tieuDe, string phuDe,
                            IList<DongTalnetixDanh> ds, string dongCuoi,
                            string chuTrong = null)
    {
        var b = Lay();
        b.Mo();
        // Clearing the countdown stops Update from overwriting the subtitle, so a caller wanting a
        // countdown must call DatDemNguoc after Hien, not before.
        b.demNguocDen = 0f;
        b.txtTieuDe.text = tieuDe;
        b.txtPhuDe.text = phuDe ?? "";
        b.txtCuoi.text = dongCuoi ?? "";
        // A null list and an empty list both count as empty; the empty text is shown only then,
        // and a null chuTrong falls back to the default message.
        bool rong = ds == null || ds.Count == 0;
        b.txtTrong.text = chuTrong ?? L.T("Chưa có ai trên bảng — hãy là người đầu tiên!");
        b.txtTrong.gameObject.SetActive(rong);
        // 1260 matches the width of the scroll area.
        TheTalnetixDanh.Ve(b.noiDung, ds, 1260f);
        // In ScrollRect a vertical normalized position of 1 is the top, so each new set of data
        // starts at the first row.
        b.cuon.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Single-table form: removes any tabs, which also restores the scroll area to full height, and
    /// hides the footer button before filling, so nothing is left over from a tabbed view.
    /// </summary>
    public static void HienDon(string tieuDe, string phuDe,
                               IList<DongTalnetixDanh> ds, string dongCuoi,
                               string chuTrong = null)
    {
        DatTab(null, 0, null);
        DatNutPhu(null, false, null);
        Hien(tieuDe, phuDe, ds, dongCuoi, chuTrong);
    }

    /// Tạo nút mở bảng ở đầu danhSach. danhSach null thì không tạo gì.
    public static Button TaoNutMo(Transform danhSach, Action khiBam)
    {
        if (danhSach == null) return null;
        TMP_FontAsset fontDam, fontThuong;
        TheTalnetixDanh.LayFont(out fontDam, out fontThuong);

        var go = new GameObject("NutXemTalnetixDanh",
                                typeof(RectTransform));
        // Copies the parent's layer so the button sits on the same layer as the list it joins.
        go.layer = danhSach.gameObject.layer;
        go.transform.SetParent(danhSach, false);
        // Moving it to first in the child order puts it at the top when the parent arranges its
        // children in order.
        go.transform.SetAsFirstSibling();
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(320f, 50f);
        // Fixing both preferred and minimum height at 50 keeps a parent layout group from
        // squashing it.
        var le = go.AddComponent<LayoutElement>();
        le.preferredHeight = 50f;
        le.minHeight = 50f;

        var anhNen = TheTalnetixDanh.TaoNen(rt, new Color(0.95f, 0.74f, 0.25f));
        GiaoDienChung.LamNut(anhNen, new Color(0.95f, 0.74f, 0.25f));
        // The background must accept raycasts for the Button to receive clicks.
        anhNen.raycastTarget = true;
        var nut = go.AddComponent<Button>();
        nut.targetGraphic = anhNen;

        var chu = TheTalnetixDanh.TaoChu(rt, L.T("XEM BẢNG TALNETIX DANH"), 22f,
            GiaoDienChung.CoC ? GiaoDienChung.C_CHU
                              : new Color(0.25f, 0.13f, 0.03f),
            TextAlignmentOptions.Center, fontDam, true);
        TheTalnetixDanh.Phu(chu.rectTransform);
        chu.enableAutoSizing = true;
        chu.fontSizeMin = 12f; chu.fontSizeMax = 22f;
        // The listener checks khiBam at click time, so a null callback makes the click do nothing.
        nut.onClick.AddListener(() => { khiBam?.Invoke(); });
        return nut;
    }

    // ============================================================
    // HẠNG CỦA MÌNH
    // ------------------------------------------------------------
    // Trả về chuỗi hạng của người chơi (dòng laMinh) để đặt vào
    // dòng phụ đề; không có thì trả về khiKhongCo.
    // ============================================================
    public static string DongHangCuaMinh(IList<DongTalnetixDanh> ds, string khiKhongCo)
    {
        // Scans in list order, skips null entries and formats the first entry flagged laMinh, with
        // the highlight colour chosen by GiaoDienChung.CoC; for hang 7 and diem 1200 the rank
        // reads "#7 · 1200". A null list or no flagged entry returns khiKhongCo unchanged.
        if (ds != null)
            foreach (var d in ds)
                if (d != null && d.laMinh)
                    return L.F(GiaoDienChung.CoC
                        ? "Hạng của bạn: <color=#C84F78><b>#{0}</b></color> · {1}"
                        : "Hạng của bạn: <color=#FFD24A><b>#{0}</b></color> · {1}",
                        d.hang, d.diem);
        return khiKhongCo;
    }

    /// Gắn/đổi tab mà không đóng cửa sổ. tabs null hoặc rỗng để tắt.
    /// khiChon được gọi khi bấm vào một tab.
    public static void DatTab(string[] tabs, int chon, Action<int> khiChon)
    {
        var b = Lay();
        // The tab listeners read khiChonTab when clicked, so storing it here makes every tab use
        // the latest callback.
        b.khiChonTab = khiChon;
        // Destroys all old tab buttons and clears nenTab, so indices in nenTab match the new
        // buttons.
        for (int i = b.hangTab.childCount - 1; i >= 0; i--)
            Destroy(b.hangTab.GetChild(i).gameObject);
        b.nenTab.Clear();
        b.hangTab.gameObject.SetActive(tabs != null && tabs.Length > 0);
        if (tabs == null || tabs.Length == 0)
        {
            // With no tabs, the scroll area moves back up to y 110 at full height.
            b.CanChinhNoiDung(false);
            return;
        }

        const float bn = 8f;
        // Each tab gets an equal share of 1260 after 8-px gaps, capped at 200, and x0 centres the
        // row. For 3 tabs, (1260 − 16) / 3 ≈ 414.7 is capped to 200, and x0 = (1260 − 616) / 2 =
        // 322. For 8 tabs, wt = 150.5 and x0 = 0.
        float wt = Mathf.Min(200f, (1260f - (tabs.Length - 1) * bn) / tabs.Length);
        float x0 = (1260f - (tabs.Length * wt + (tabs.Length - 1) * bn)) / 2f;
        for (int i = 0; i < tabs.Length; i++)
        {
            // Copies the index, because a lambda inside a for loop would otherwise capture the
            // single shared loop variable.
            int so = i;
            var nut = b.TaoNut(b.hangTab, tabs[i], x0 + i * (wt + bn), 0f,
                               wt, 46f, 20f, new Color(0.35f, 0.24f, 0.1f));
            nut.onClick.AddListener(() =>
            {
                // The tab is highlighted locally before the callback runs, so the row updates even
                // when khiChon is null.
                b.ToTab(so);
                b.khiChonTab?.Invoke(so);
            });
            b.nenTab.Add(nut.image);
        }
        // A chon outside 0..tabs.Length−1 highlights no tab, because ToTab only compares indices.
        b.ToTab(chon);
        b.CanChinhNoiDung(true);
    }

    /// Nút phụ ở chân bảng (vd. ĐỔI VỀ TỔNG). nhan null
    /// hoặc rỗng để ẩn.
    public static void DatNutPhu(string nhan, bool bat, Action khiBam)
    {
        var b = Lay();
        // The listener created in Dung reads khiBamNutPhu at click time, so replacing it here
        // takes effect at once.
        b.khiBamNutPhu = khiBam;
        // A null or empty label hides the button; bat only controls whether a visible button can
        // be pressed.
        b.nutPhu.gameObject.SetActive(!string.IsNullOrEmpty(nhan));
        if (b.txtNutPhu != null) b.txtNutPhu.text = nhan ?? "";
        b.nutPhu.interactable = bat;
    }

    /// Đồng hồ đếm ngược trên dòng phụ đề.
    ///    mau: chuỗi định dạng có {0}, vd. "Chốt bảng sau: {0}".
    public static void DatDemNguoc(string mau, float giayConLai)
    {
        var b = Lay();
        // A null template becomes "{0}", so just the time is shown.
        b.mauDemNguoc = mau ?? "{0}";
        // Negative seconds clamp to 0, so the closing message appears at the next redraw. Unscaled
        // time keeps the countdown running when the time scale is changed.
        b.demNguocDen = Time.unscaledTime + Mathf.Max(0f, giayConLai);
        // Zero forces a redraw on the next Update instead of waiting up to half a second.
        b.hanVeDem = 0f;
    }

    /// "23:41" dưới một giờ, hơn thế thì "5 giờ 12 phút" / "2 ngày 3 giờ".
    public static string ChuThoiGian(float giay)
    {
        // Rounds up to whole seconds, with negatives becoming 0, then splits the total. 90061.2 s
        // becomes 90062, which is 1 day and 1 hour, giving "1 ngày 1 giờ". 3599.5 s becomes 3600,
        // giving "1 giờ 00 phút". 59 s gives "00:59".
        int con = Mathf.Max(0, Mathf.CeilToInt(giay));
        int ngay = con / 86400, gio = (con % 86400) / 3600,
            phut = (con % 3600) / 60, giay2 = con % 60;
        if (ngay > 0) return L.F("{0} ngày {1} giờ", ngay, gio);
        if (gio > 0) return L.F("{0} giờ {1:00} phút", gio, phut);
        // Under one hour only digits are shown, as two-digit minutes and seconds.
        return string.Format("{0:00}:{1:00}", phut, giay2);
    }

    public static void Dong()
    {
        // Returns early if the window was never opened or is already hidden, so the close sound
        // and OnDong fire once per close.
        if (inst == null || inst.goc == null || !inst.goc.activeSelf) return;
        inst.goc.SetActive(false);
        GameAudioManager.Play("ui_close", 1f, 1f);
        OnDong?.Invoke();
    }

    void Mo()
    {
        // Only a hidden-to-shown change plays the sound and restarts the animation; calling this
        // while open just lets the caller refill content.
        if (!goc.activeSelf)
        {
            goc.SetActive(true);
            GameAudioManager.Play("ui_open", 1f, 1f);
            hieuUng = 0f;
        }
    }

    void Update()
    {
        if (hieuUng < 1f && khung != null)
        {
            // The animation lasts 0.18 s of unscaled time, with ease-out t = 1 − (1 − p)² and a
            // scale from 0.92 to 1. For p = 0.5, t = 0.75 and the scale is 0.98.
            hieuUng = Mathf.Min(1f,
                hieuUng + Time.unscaledDeltaTime / 0.18f);
            float t = 1f - (1f - hieuUng) * (1f - hieuUng);
            float s = Mathf.Lerp(0.92f, 1f, t);
            khung.localScale = new Vector3(s, s, 1f);
        }
        // Escape closes the window only while it is shown.
        if (goc != null && goc.activeSelf && Input.GetKeyDown(KeyCode.Escape))
            Dong();
        // Đồng hồ đếm ngược cập nhật mỗi nửa giây, khỏi dựng lại chuỗi
        // phụ đề mỗi khung hình.
        if (demNguocDen > 0f && goc != null && goc.activeSelf
            && Time.unscaledTime >= hanVeDem)
        {
            hanVeDem = Time.unscaledTime + 0.5f;
            // Once the remaining time passes zero, the subtitle switches to the closing message
            // and is redrawn every half second until Hien or DatDemNguoc resets demNguocDen.
            float con = demNguocDen - Time.unscaledTime;
            txtPhuDe.text = con > 0f
                ? string.Format(mauDemNguoc, ChuThoiGian(con))
                : L.T("Đang chốt bảng... mở lại sau ít phút để xem tháng mới.");
        }
    }

    // ============================================================
    // DỰNG GIAO DIỆN
    // ============================================================
    void Dung()
    {
        // Fonts are fetched once and kept in fields so that TaoNut can reuse them.
        TheTalnetixDanh.LayFont(out fDam, out fThuong);

        goc = new GameObject("CanvasTalnetixDanh", typeof(RectTransform));
        goc.transform.SetParent(transform, false);
        var canvas = goc.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Overlay order 1500 draws above overlay canvases with a lower order. The scaler scales
        // from a 1920×1080 reference, weighting width and height equally.
        canvas.sortingOrder = 1500;
        var scaler = goc.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        goc.AddComponent<GraphicRaycaster>();

        // Nền mờ chặn thao tác sau lưng
        var nen = new GameObject("NenMo", typeof(RectTransform));
        nen.transform.SetParent(goc.transform, false);
        TheTalnetixDanh.Phu((RectTransform)nen.transform);
        nen.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
        // The dim backdrop is a button that calls Dong, so a click outside the frame closes the
        // window.
        nen.AddComponent<Button>().onClick.AddListener(Dong);

        // Khung chính: đúng 1320×830, neo giữa màn hình
        var goKhung = new GameObject("Khung", typeof(RectTransform));
        goKhung.transform.SetParent(goc.transform, false);
        khung = (RectTransform)goKhung.transform;
        khung.anchorMin = khung.anchorMax = new Vector2(0.5f, 0.5f);
        khung.pivot = new Vector2(0.5f, 0.5f);
        khung.sizeDelta = new Vector2(W, H);

        var style = GiaoDienChung.Lay();
        // The drawn style is used only when CoC is on and a khungBang image exists; otherwise the
        // flat colour style is built.
        bool coC = GiaoDienChung.CoC && style.khungBang != null;
        Image anhKhung;
        if (coC)
        {
            anhKhung = TheTalnetixDanh.TaoAnh(khung, style.khungBang, true);
            // Dải tên bảng.
            float w2 = Mathf.Min(620f, 1100f);
            var dai = TheTalnetixDanh.TaoKhung(khung, "DaiTieuDe",
                (W - w2) / 2f, 2f, w2, 64f);
            if (style.bangTen != null)
                TheTalnetixDanh.TaoAnh(dai, style.bangTen, true);
        }
        else
        {
            anhKhung = TheTalnetixDanh.TaoNen(khung,
                new Color(0.95f, 0.74f, 0.25f));
            // The dark inner panel is inset 5 px on every side (5 + 1310 + 5 = 1320, 5 + 820 + 5 =
            // 830), leaving the gold background as a border.
            TheTalnetixDanh.TaoNen(TheTalnetixDanh.TaoKhung(khung, "Long", 5f, 5f,
                                                    1310f, 820f),
                               new Color(0.16f, 0.1f, 0.05f, 0.98f));
            TheTalnetixDanh.TaoNen(TheTalnetixDanh.TaoKhung(khung, "DaiTieuDe", 5f, 5f,
                                                    1310f, 96f),
                               new Color(0.30f, 0.18f, 0.06f, 1f));
        }
        // Chặn cú bấm rơi xuyên qua khung về nền mờ đóng bảng.
        anhKhung.raycastTarget = true;

        // Tiêu đề và phụ đề.
        txtTieuDe = TheTalnetixDanh.TaoChu(khung, "", coC ? 34f : 40f,
            coC ? GiaoDienChung.C_CHU : new Color(1f, 0.84f, 0.3f),
            TextAlignmentOptions.Center, fDam, true);
        TheTalnetixDanh.DatTL(txtTieuDe.rectTransform, 80f,
                          coC ? -1 : 10, 1160f, coC ? 48 : 52);
        txtPhuDe = TheTalnetixDanh.TaoChu(khung, "", 19f,
            coC ? GiaoDienChung.C_PHU : new Color(0.93f, 0.84f, 0.62f),
            TextAlignmentOptions.Center, fThuong, false);
        TheTalnetixDanh.DatTL(txtPhuDe.rectTransform, 60f,
                          coC ? 68 : 62, 1200f, 30f);

        // Nút đóng ở góc trên-phải.
        Button xBang;
        if (coC && style.nutDong != null)
        {
            var nutX = TheTalnetixDanh.TaoKhung(khung, "X", 1238f, 14f, 64f, 64f);
            var anhX = TheTalnetixDanh.TaoAnh(nutX, style.nutDong, false);
            anhX.raycastTarget = true;
            xBang = nutX.gameObject.AddComponent<Button>();
            xBang.targetGraphic = anhX;
        }
        else
            xBang = TaoNut(khung, "X", 1246f, 18f, 56f, 56f, 30f,
                           new Color(0.75f, 0.2f, 0.16f));
        xBang.onClick.AddListener(Dong);

        // Hàng tab — ẩn sẵn.
        hangTab = TheTalnetixDanh.TaoKhung(khung, "HangTab", LE, 110f, 1260f, 46f);
        hangTab.gameObject.SetActive(false);

        // Vùng cuộn danh sách.
        var khungCuon = TheTalnetixDanh.TaoKhung(khung, "Cuon", LE, 110f, 1260f, 644f);
        cuon = khungCuon.gameObject.AddComponent<ScrollRect>();
        cuon.horizontal = false;
        // Clamped stops the list at its ends without any elastic overshoot.
        cuon.movementType = ScrollRect.MovementType.Clamped;
        cuon.scrollSensitivity = 40f;

        // Viewport cần có đồ họa để nhận cuộn chuột
        var viewport = TheTalnetixDanh.TaoKhung(khungCuon, "Viewport", 0f, 0f, 0f, 0f);
        TheTalnetixDanh.Phu(viewport);
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        // RectMask2D clips rows that lie outside the viewport.
        viewport.gameObject.AddComponent<RectMask2D>();

        noiDung = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        noiDung.SetParent(viewport, false);
        // The content is anchored to the top edge and stretched to full width with its pivot at
        // the top, so it grows downward. The layout group stacks rows 14 px apart, and the size
        // fitter sets the content height to the stacked total so the ScrollRect knows how far it
        // can scroll.
        noiDung.anchorMin = new Vector2(0, 1);
        noiDung.anchorMax = new Vector2(1, 1);
        noiDung.pivot = new Vector2(0.5f, 1);
        noiDung.sizeDelta = Vector2.zero;
        var vlg = noiDung.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = 14f;
        vlg.padding = new RectOffset(0, 0, 8, 12);
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        var rs = noiDung.gameObject.AddComponent<ContentSizeFitter>();
        rs.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        cuon.viewport = viewport;
        cuon.content = noiDung;

        // Chữ hiện khi danh sách trống
        txtTrong = TheTalnetixDanh.TaoChu(khung, "", 24f,
            coC ? GiaoDienChung.C_CHU : new Color(1f, 0.96f, 0.85f),
            TextAlignmentOptions.Center, fThuong, false);
        // The empty-list text is placed on the frame, not inside the content, at about the middle
        // of the list area.
        TheTalnetixDanh.DatTL(txtTrong.rectTransform, LE, 375f, 1260f, 90f);
        txtTrong.enableWordWrapping = true;

        // Chân bảng.
        var chan = coC ? TheTalnetixDanh.TaoKhung(khung, "Chan", 22f, 746f, 1276f, 66f)
                       : TheTalnetixDanh.TaoKhung(khung, "Chan", 5f, 760f, 1310f, 65f);
        if (coC && style.theC != null)
            TheTalnetixDanh.TaoAnh(chan, style.theC, true);
        else
            TheTalnetixDanh.TaoNen(chan, new Color(0.30f, 0.18f, 0.06f, 1f));

        // Dòng cuối bên trái, nút phụ bên phải.
        txtCuoi = TheTalnetixDanh.TaoChu(chan, "", 21f,
            coC ? GiaoDienChung.C_CHU : new Color(1f, 0.96f, 0.85f),
            TextAlignmentOptions.MidlineLeft, fThuong, false);
        TheTalnetixDanh.DatTL(txtCuoi.rectTransform, 24f, 0f, 990f, 65f);

        nutPhu = TaoNut(chan, "", 1020f, 10f, 270f, 46f, 21f,
                        new Color(0.25f, 0.55f, 0.25f));
        // Keeps the label created by TaoNut so that DatNutPhu can change it later.
        txtNutPhu = nutPhu.GetComponentInChildren<TextMeshProUGUI>();
        nutPhu.onClick.AddListener(() => khiBamNutPhu?.Invoke());
        // Stays hidden until DatNutPhu is given a non-empty label.
        nutPhu.gameObject.SetActive(false);

        // Everything is built hidden; Mo shows the root.
        goc.SetActive(false);
    }

    /// Vùng cuộn bắt đầu dưới hàng tab nếu có tab.
    void CanChinhNoiDung(bool coTab)
    {
        var rt = (RectTransform)cuon.transform;
        float y0 = coTab ? 166f : 110f;
        // The height leaves 76 px for the footer: 830 − 166 − 76 = 588 with tabs, and 644 without.
        TheTalnetixDanh.DatTL(rt, LE, y0, 1260f, H - y0 - 76f);
    }

    void ToTab(int chon)
    {
        // Styles each tab through GiaoDienChung.ToNut according to whether its index equals chon.
        for (int i = 0; i < nenTab.Count; i++)
            GiaoDienChung.ToNut(nenTab[i], i == chon,
                new Color(0.95f, 0.74f, 0.25f),
                new Color(0.35f, 0.24f, 0.10f));
    }

    /// Nút nền màu có chữ; màu chữ theo chế độ giao diện.
    Button TaoNut(Transform cha, string nhan, float x, float y,
                  float w, float h, float co, Color mau)
    {
        // Builds the frame with a coloured background as the click target and a centred bold
        // label. The label auto-sizes between 10 and co.
        var khungNut = TheTalnetixDanh.TaoKhung(cha, "Nut", x, y, w, h);
        var anhNut = TheTalnetixDanh.TaoNen(khungNut, mau);
        GiaoDienChung.LamNut(anhNut, mau);
        anhNut.raycastTarget = true;
        var nut = khungNut.gameObject.AddComponent<Button>();
        nut.targetGraphic = anhNut;
        var chu = TheTalnetixDanh.TaoChu(khungNut, nhan, co,
            GiaoDienChung.CoC ? GiaoDienChung.C_CHU : Color.white,
            TextAlignmentOptions.Center, fDam, true);
        TheTalnetixDanh.Phu(chu.rectTransform);
        chu.enableAutoSizing = true;
        chu.fontSizeMin = 10f; chu.fontSizeMax = co;
        return nut;
    }
}
