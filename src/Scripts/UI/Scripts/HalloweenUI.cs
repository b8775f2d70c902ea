/*
 * Builds and drives the client's Halloween event screens on one persistent object created on
 * demand by Lay: a tabbed main panel, a small give-candy panel, a timed result banner, a haunting
 * countdown HUD and an admin panel. Each tab is drawn from HalloweenConfig and HalloweenClient
 * values, and user actions become CmdHw* requests on PlayerStats.Instance. A redraw happens when
 * the tab changes and whenever HalloweenClient raises DoiDuLieu while the main panel is open.
 * Update refreshes the header each second, asks for fresh data every 20 seconds while the panel is
 * open, keeps the HUD in step and fades out the banner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Màn sự kiện Halloween với các tab: Mua bán, Quầy đổi, Xếp hạng, Hướng dẫn.
public class HalloweenUI : MonoBehaviour
{
    /// <summary>
    /// Sorting order of the main panel. The give-candy panel uses 965 and the admin panel 980, so
    /// both draw above it. The result banner uses 990 and sits on top of everything.
    /// </summary>
    private const int THU_TU = 960;
    /// <summary>
    /// Single shared instance. Every public static entry point reaches it through Lay, except
    /// DongNeuMo and HienAdmin, which do nothing or fall back when it is null.
    /// </summary>
    private static HalloweenUI inst;
    private GameObject bang;
    private GameObject bangNho;
    private GameObject hud;
    private GameObject banner;
    private RectTransform khung, noiDung;
    private TextMeshProUGUI dongTren, chuHud, chuBanner;
    /// <summary>
    /// Index of the selected tab. 0 to 2 pick buy, exchange and ranking, and any other value draws
    /// the guide. It persists between openings, so Mo(-1) reopens the last tab.
    /// </summary>
    private int the;
    /// <summary>
    /// Deadlines in Time.unscaledTime, so they keep running when timeScale is zero. They start at
    /// 0, so the first Update after the panel opens refreshes at once.
    /// </summary>
    private float henDem, henXin, hetBanner;
    private GameObject bangAdmin;
    private TextMeshProUGUI chuAdmin;
    private TextMeshProUGUI chuSoNgay;
    /// <summary>
    /// End of the five-second window in which a second press of the admin end button takes effect.
    /// 0 means no press is pending.
    /// </summary>
    private float xacNhanDen;
    /// <summary>
    /// Image of each tab button in TEN_THE order, so VeNoiDung can highlight the one whose index
    /// equals the.
    /// </summary>
    private readonly List<Image> nutThe = new List<Image>();

    private static readonly string[] TEN_THE = { "Mua bán", "Quầy đổi", "Xếp hạng", "Hướng dẫn" };

    /// <summary>
    /// Lazily creates the instance on a GameObject kept across scene loads. It also subscribes a
    /// redraw to HalloweenClient.DoiDuLieu at that moment. The handler redraws only while the main
    /// panel exists, so data arriving with the panel closed costs nothing.
    /// </summary>
    private static HalloweenUI Lay()
    {
        if (inst != null) return inst;
        GameObject go = new GameObject("[HalloweenUI]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<HalloweenUI>();
        HalloweenClient.DoiDuLieu += () =>
        {
            if (inst != null && inst.bang != null) inst.VeNoiDung();
        };
        return inst;
    }

    public static void DamBaoHud()
    {
        // In batch mode no instance is made, so no HUD or Update runs there.
        if (!Application.isBatchMode) Lay();
    }

    /// <summary>
    /// theMo below zero keeps the previously selected tab. The panel is always rebuilt and a data
    /// request follows, flagged true only when the ranking tab (2) is shown.
    /// </summary>
    public static void Mo(int theMo = -1)
    {
        if (!HalloweenClient.DangChay)
        {
            // Nothing is created when the event is not running; only a warning is shown.
            GameNotice.Show(L.T("Sự kiện Halloween chưa diễn ra."), GameNotice.Kind.Warn);
            return;
        }
        HalloweenUI u = Lay();
        if (theMo >= 0) u.the = theMo;
        u.DungBang();
        PlayerStats.Instance?.CmdHwXin(u.the == 2);
    }

    /// <summary>
    /// Closes the main and give-candy panels if present, and leaves the HUD, banner and admin panel
    /// alone.
    /// </summary>
    public static void DongNeuMo()
    {
        if (inst == null) return;
        if (inst.bang != null) { Destroy(inst.bang); inst.bang = null; }
        if (inst.bangNho != null) { Destroy(inst.bangNho); inst.bangNho = null; }
    }

    // ------------------------------------------------------------- Bảng chính
    private void DungBang()
    {
        // Rebuilding replaces any existing panel. The close callback passed below also clears
        // bang, which VeNoiDung's redraw guard and Update rely on.
        if (bang != null) Destroy(bang);
        khung = GiaoDienChung.DungBang(transform, "BangBaPhuThuy",
            L.T("Bà Phù Thủy · Halloween"), new Vector2(1180, 800), THU_TU,
            () => { if (bang != null) Destroy(bang); bang = null; }, out bang);

        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // Per-iteration copy so each click handler keeps its own tab index instead of the loop
            // variable's final value.
            int ii = i;
            TextMeshProUGUI chu;
            // Tab buttons are spaced 280 apart starting at -420, giving x = -420, -140, 140, 420
            // for the four entries.
            Button nut = GiaoDienChung.NutVang(khung, "The" + i, L.T(TEN_THE[i]),
                new Vector2(-420 + i * 280, 290), new Vector2(260, 62), 24, out chu);
            // Selecting the ranking tab also asks for data with the ranking flag, since its list
            // may not have been fetched for another tab.
            nut.onClick.AddListener(() => { the = ii; VeNoiDung(); GameAudioManager.Play("ui_click"); if (ii == 2) PlayerStats.Instance?.CmdHwXin(true); });
            nutThe.Add(nut.GetComponent<Image>());
        }
        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0, 228), new Vector2(1080, 40), 24f);
        VeNoiDung();
        GameAudioManager.Play("ui_open");
    }

    /// <summary>
    /// Runs every frame for the lifetime of the instance, so the HUD and banner work even when the
    /// main panel is closed.
    /// </summary>
    private void Update()
    {
        // The header is refreshed once per second, mainly for the remaining-time text from
        // HalloweenClient.ChuConLai.
        if (bang != null && Time.unscaledTime >= henDem)
        {
            henDem = Time.unscaledTime + 1f;
            if (dongTren != null) dongTren.text = DongTren();
        }
        // Xin lại dữ liệu mỗi 20 giây khi bảng đang mở (kèm bảng xếp hạng nếu đang ở tab Hạng).
        if (bang != null && Time.unscaledTime >= henXin)
        {
            henXin = Time.unscaledTime + 20f;
            PlayerStats.Instance?.CmdHwXin(the == 2);
        }
        // The HUD is checked every frame, independent of whether the main panel is open.
        CapNhatHud();
        // The banner is destroyed once its deadline passes. Until then its alpha is the remaining
        // time divided by 0.6, clamped to 0..1. With the 2.8 s life set in HienKetQua it stays
        // opaque for 2.2 s, and at 0.3 s left alpha is 0.5.
        if (banner != null && Time.unscaledTime >= hetBanner)
        {
            Destroy(banner);
            banner = null;
        }
        else if (banner != null && chuBanner != null)
        {
            chuBanner.alpha = Mathf.Clamp01((hetBanner - Time.unscaledTime) / 0.6f);
        }
    }

    /// <summary>
    /// Header text: remaining time, HW_keo_ma count, spendable points and total. The rank part is
    /// appended only when Hang is above zero.
    /// </summary>
    private static string DongTren()
    {
        return L.F("Halloween · {0} · Kẹo Ma: <b>{1}</b> · Điểm: <b>{2}</b> · Tổng: {3}",
            HalloweenClient.ChuConLai(), HalloweenClient.Dem("HW_keo_ma"),
            HalloweenClient.Diem, HalloweenClient.Tong)
            + (HalloweenClient.Hang > 0 ? L.F(" · Hạng {0}", HalloweenClient.Hang) : "");
    }

    /// <summary>
    /// Full redraw of the current tab. It highlights the tab buttons and refreshes the header, then
    /// destroys the previous content box and builds a fresh one. Every Ve* method therefore starts
    /// from an empty noiDung. It returns early when the panel was never built.
    /// </summary>
    private void VeNoiDung()
    {
        if (khung == null) return;
        for (int i = 0; i < nutThe.Count; i++)
        {
            if (nutThe[i] == null) continue;
            GiaoDienChung.DatNut(nutThe[i], i == the);
        }
        if (dongTren != null) dongTren.text = DongTren();
        if (noiDung != null) Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0, -85), new Vector2(1100, 580));

        switch (the)
        {
            case 0: VeMuaBan(); break;
            case 1: VeQuay(); break;
            case 2: VeHang(); break;
            // Default covers tab 3 and any out-of-range index.
            default: VeHuongDan(); break;
        }
    }

    // -------------------------------------------------------- Dựng dùng chung
    private static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        Action bam, float coChu = 22)
    {
        Button nut = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out TextMeshProUGUI nhan);
        nut.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return nut;
    }

    /// <summary>
    /// Text with auto sizing between min(12, coChu) and coChu. For example, 18 shrinks down to 12
    /// when it does not fit, while 10 stays fixed at 10.
    /// </summary>
    private static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam,
        Vector2 co, float coChu, Color mau, TextAlignmentOptions canh = TextAlignmentOptions.Center,
        bool dam = false)
    {
        var t = GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, dam);
        t.enableAutoSizing = true;
        t.fontSizeMin = Mathf.Min(12f, coChu);
        t.fontSizeMax = coChu;
        return t;
    }

    /// <summary>
    /// Item icon looked up by item key. The image is disabled when the item or its icon is missing,
    /// so an unknown key leaves an invisible slot instead of a white square. It ignores raycasts so
    /// clicks reach the controls beneath.
    /// </summary>
    private static Image Icon(Transform cha, string ten, string file, Vector2 tam, float co)
    {
        ItemData d = ItemData.FindItem(file);
        Image img = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co),
            d != null ? d.icon : null, Color.white);
        img.preserveAspect = true;
        img.raycastTarget = false;
        img.enabled = d != null && d.icon != null;
        return img;
    }

    /// <summary>
    /// Display name of an item key. It falls back to the raw key when no item is found.
    /// </summary>
    private static string TenMon(string f)
    {
        ItemData d = ItemData.FindItem(f);
        return d != null ? L.T(d.itemName) : f;
    }

    // ------------------------------------------------------------- Tab 1: Mua bán
    private void VeMuaBan()
    {
        HalloweenConfig h = HalloweenConfig.Lay();

        // ---- Kẹo Ma
        RectTransform keo = GiaoDienChung.Khung(noiDung, "Keo", new Vector2(-280, 0), new Vector2(530, 570));
        Icon(keo, "IconKeo", "HW_keo_ma", new Vector2(0, 175), 120);
        Chu(keo, "Ten", L.F("Kẹo Ma · {0:N0} xu / viên", h.xuMoiKeo), new Vector2(0, 90),
            new Vector2(480, 40), 24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        Chu(keo, "Co", L.F("Trong ba lô: <b>{0}</b>", HalloweenClient.Dem("HW_keo_ma")), new Vector2(0, 45),
            new Vector2(480, 36), 21, GiaoDienChung.KEM, TextAlignmentOptions.Center);
        // The buttons only send a request with the quantity. No local check of coins is made here.
        Nut(keo, "Mua1", L.T("Mua 1"), new Vector2(-150, -20), new Vector2(140, 58), () => PlayerStats.Instance?.CmdHwMuaKeo(1), 21);
        Nut(keo, "Mua10", L.T("Mua 10"), new Vector2(0, -20), new Vector2(140, 58), () => PlayerStats.Instance?.CmdHwMuaKeo(10), 21);
        Nut(keo, "Mua50", L.T("Mua 50"), new Vector2(150, -20), new Vector2(140, 58), () => PlayerStats.Instance?.CmdHwMuaKeo(50), 21);
        Chu(keo, "Ghi", L.F(
            "Chạm người đội bí ngô → cho 1 kẹo để giải trừ (−{0:0} sức khoẻ). Kẹo cũng tự ăn được: +{1:0} sức khoẻ / viên, giữ mãi sau sự kiện.",
            SucKhoeSuKienConfig.Lay().hwChoKeo, h.mauMoiKeo),
            new Vector2(0, -140), new Vector2(470, 120), 18f, GiaoDienChung.C_PHU);

        // ---- Bộ đầu bí ngô
        RectTransform bo = GiaoDienChung.Khung(noiDung, "BoDo", new Vector2(280, 0), new Vector2(530, 570));
        Icon(bo, "IconBo", "HW_bo_bi_ngo", new Vector2(0, 175), 120);
        // Ownership is taken from the backpack count, and whether it is worn from
        // HalloweenClient.TuMac. The buy button is disabled once one is owned.
        bool boDaCo = HalloweenClient.Dem("HW_bo_bi_ngo") > 0;
        Chu(bo, "Ten", L.F("Bộ Đầu Bí Ngô · {0} KC", h.kcBoDo), new Vector2(0, 90),
            new Vector2(480, 40), 24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        Chu(bo, "TT", boDaCo ? (HalloweenClient.TuMac ? L.T("Đang mặc") : L.T("Đã có — bấm Dùng trong ba lô để mặc")) : L.T("Chưa có"),
            new Vector2(0, 45), new Vector2(480, 36), 20, HalloweenClient.TuMac ? GiaoDienChung.C_NHAN : GiaoDienChung.KEM);
        Nut(bo, "Mua", boDaCo ? L.T("Đã có bộ đồ") : L.F("Mua ({0} KC)", h.kcBoDo),
            new Vector2(0, -20), new Vector2(300, 58), () => PlayerStats.Instance?.CmdHwMuaBoDo(), 21).interactable = !boDaCo;
        Chu(bo, "Lua", L.F("Lừa được hôm nay: {0}/{1}", HalloweenClient.LuaHomNay, h.luaToiDaNgay),
            new Vector2(0, -78), new Vector2(480, 32), 18, GiaoDienChung.C_NHAN);
        Chu(bo, "Ghi", L.F(
            "Đội vào: giấu tên + mọi đồ khác, chỉ còn đầu bí ngô với khói độc. Ai cho bạn kẹo là bị lừa: bạn được +{0} điểm, +{1:N0} xu, {2:0}% ra Rương Bí Ngô. Chỉ dùng trong sự kiện — hết sự kiện bị thu lại.",
            h.diemLua, h.xuLua, h.phanTramRuongLua),
            new Vector2(0, -170), new Vector2(470, 140), 17f, GiaoDienChung.C_PHU);
    }

    // ------------------------------------------------------------- Tab 2: Quầy đổi
    private void VeQuay()
    {
        HalloweenConfig h = HalloweenConfig.Lay();
        RectTransform khungQuay = GiaoDienChung.Khung(noiDung, "Quay", Vector2.zero, new Vector2(1090, 570));
        Chu(khungQuay, "Diem", L.F("Điểm đang có: <b>{0}</b> (đổi quà không trừ điểm top)", HalloweenClient.Diem),
            new Vector2(0, 250), new Vector2(1000, 44), 24f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        RectTransform cuon = SuKienTetUI.TaoCuon(khungQuay, 16f, 34f, 62f, 12f);
        // Left margin centering 5 cells of 206 (196 wide plus 10 gap, last gap excluded) inside
        // 1034, giving 7.
        float le = (1034f - 1020f) / 2f;
        // Ceiling division. For example, 12 items give (12 + 4) / 5 = 3 rows.
        int dong = (h.quay.Count + 5 - 1) / 5;
        // Content height: 232 per row plus 10 between rows plus 4. Three rows give 696 + 20 + 4 =
        // 720, and zero items give 4.
        cuon.sizeDelta = new Vector2(0, dong * 232f + Mathf.Max(0, dong - 1) * 10f + 4f);
        for (int i = 0; i < h.quay.Count; i++)
        {
            HalloweenConfig.MonQuay mon = h.quay[i];
            int ii = i;
            // Cell i sits at column i % 5 and row i / 5. Rows step by 242, which is the 232 cell
            // plus a 10 gap.
            RectTransform thanh = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(cuon, "O" + i,
                le + (i % 5) * 206f, 2 + (i / 5) * 242f, 196f, 232f),
                "Quay" + i, Vector2.zero, new Vector2(196, 232));
            Icon(thanh, "Icon", mon.ten, new Vector2(0, 60), 80);
            Chu(thanh, "Ten", TenMon(mon.ten), new Vector2(0, 0), new Vector2(172, 44), 18f,
                GiaoDienChung.KEM, TextAlignmentOptions.Center);
            // kieu 0 shows a random-stats note, 1 a plain price, and any other value a per-piece
            // price. Only kind 2 gets separate ×1 and ×10 buttons.
            string giaChu = mon.kieu == 0 ? L.F("{0} điểm · chỉ số ngẫu nhiên", mon.diem)
                : mon.kieu == 1 ? L.F("{0} điểm", mon.diem) : L.F("{0} điểm / món", mon.diem);
            Chu(thanh, "Gia", giaChu, new Vector2(0, -36), new Vector2(172, 30), 15f, GiaoDienChung.TD);
            bool du = HalloweenClient.Diem >= mon.diem;
            if (mon.kieu != 2)
                Nut(thanh, "Doi", L.T("Đổi"), new Vector2(0, -84), new Vector2(150, 48),
                    () => PlayerStats.Instance?.CmdHwDoi(ii, 1), 20).interactable = du;
            else
            {
                Nut(thanh, "Doi1", "×1", new Vector2(-46, -84), new Vector2(84, 48),
                    () => PlayerStats.Instance?.CmdHwDoi(ii, 1), 20).interactable = du;
                Nut(thanh, "Doi10", "×10", new Vector2(46, -84), new Vector2(84, 48),
                    () => PlayerStats.Instance?.CmdHwDoi(ii, 10), 20).interactable = HalloweenClient.Diem >= mon.diem * 10;
            }
        }
    }

    // ------------------------------------------------------------- Tab 3: Xếp hạng
    private void VeHang()
    {
        HalloweenConfig h = HalloweenConfig.Lay();
        List<string> anh = new List<string>();
        string ten = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        RectTransform cot = GiaoDienChung.Khung(noiDung, "Cot", Vector2.zero, new Vector2(1090, 570));
        Chu(cot, "TieuDe", L.T("Top tổng điểm cả sự kiện · quà gửi thư khi kết thúc"), new Vector2(0, 248),
            new Vector2(1000, 44), 24f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        string[] ten1 = HalloweenClient.TopTen;
        int[] diem1 = HalloweenClient.TopSo;
        // With no entries, CoSoLieu decides between the "nobody has points yet" text and the
        // loading text.
        if (ten1.Length == 0)
        {
            Chu(cot, "Trong", HalloweenClient.CoSoLieu ? L.T("Chưa ai có điểm — đi tìm Bí Ngô thôi!")
                : L.T("Đang tải…"), Vector2.zero, new Vector2(800, 80), 22, GiaoDienChung.KEM);
            return;
        }
        RectTransform cuon = SuKienTetUI.TaoCuon(cot, 14f, 32f, 66f, 14f);
        float rong = 1038f;
        // Rows are placed every 80 units and are 74 tall, so the content height is the entry count
        // times 80.
        cuon.sizeDelta = new Vector2(0, ten1.Length * 80f);
        for (int i = 0; i < ten1.Length; i++)
        {
            int hang = i + 1;
            // The viewer's own row is matched by exact name and is never matched when the local
            // name is empty.
            bool toi = !string.IsNullOrEmpty(ten) && ten1[i] == ten;
            RectTransform hang1 = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(cuon, "Hang" + hang, 0, i * 80, rong, 74), "Dong",
                Vector2.zero, new Vector2(rong, 74));
            // Left edge offset of a row. With width 1038 it is -516, putting the medal centre at
            // -484 and the name centre at -234.
            float half = -(rong - 6f) / 2f;
            Sprite huyChuong = TheTalnetixDanh.HuyChuong(hang);
            if (huyChuong != null)
            {
                // The first three ranks get a square medal with the number nudged down 4. Later
                // ranks get a wider 50×30 badge showing "#" plus the rank.
                bool top3 = hang <= 3;
                Image huy = GiaoDienChung.Anh(hang1, "Huy", new Vector2(half + 32, 0),
                    top3 ? new Vector2(46, 46) : new Vector2(50, 30), huyChuong, Color.white);
                huy.preserveAspect = true;
                GiaoDienChung.Chu(huy.transform, "So", top3 ? hang.ToString() : "#" + hang,
                    top3 ? new Vector2(0, -4) : Vector2.zero, new Vector2(50, 30), top3 ? 18f : 15f, GiaoDienChung.C_CHU,
                    TextAlignmentOptions.Center, true).color = GiaoDienChung.C_CHU;
            }
            else
                Chu(hang1, "So", "#" + hang, new Vector2(half + 32, 0), new Vector2(56, 40), 22,
                    TheTalnetixDanh.MauHang(hang), TextAlignmentOptions.Center, true);

            RectTransform khungHinh = TheTalnetixDanh.TaoKhung(hang1, "Hinh", 62, 2, 60f, 64f);
            khungHinh.gameObject.AddComponent<RectMask2D>();
            HinhNhanVatUI hinh = khungHinh.gameObject.AddComponent<HinhNhanVatUI>();
            // The picture is masked by RectMask2D to its 60×64 frame.
            hinh.KhoiTao(28f, new Vector2(0, 32.4f));
            // anh collects the names used here and is passed once to XinNgoaiHinhCho after the
            // loop instead of one request per row.
            TheTalnetixDanh.GanTheoTen(hinh, ten1[i], anh, false);
            TextMeshProUGUI tenHang = GiaoDienChung.Chu(hang1, "Ten", toi ? L.F("{0} (bạn)", ten1[i]) : ten1[i],
                new Vector2(half + 132 + 150f, 0), new Vector2(300, 40), 23, toi ? GiaoDienChung.TD : GiaoDienChung.KEM,
                TextAlignmentOptions.Left, true);
            tenHang.enableAutoSizing = true;
            tenHang.fontSizeMin = 13f;
            tenHang.fontSizeMax = 23f;
            // Long names stay on one line and end in an ellipsis after shrinking down to size 13.
            tenHang.textWrappingMode = TextWrappingModes.NoWrap;
            tenHang.overflowMode = TextOverflowModes.Ellipsis;
            SuKienTetConfig.HangTop q = h.HangCua(hang);
            // The prize text is left empty when HangCua has no band covering this rank.
            Chu(hang1, "Qua", q != null ? L.F("{0} KC + {1:N0} xu", q.kc, q.xu) : "", new Vector2(130, 0), new Vector2(300, 34), 18, GiaoDienChung.C_NHAN, TextAlignmentOptions.Left);
            // When TopSo is shorter than TopTen, the missing scores show as 0 instead of throwing.
            Chu(hang1, "Diem", L.F("{0:N0} điểm", i < diem1.Length ? diem1[i] : 0), new Vector2(-half - 80, 0),
                new Vector2(150, 40), 23, hang <= 3 ? TheTalnetixDanh.MauHang(hang) : GiaoDienChung.TD,
                TextAlignmentOptions.Right, true);
        }
        TheTalnetixDanh.XinNgoaiHinhCho(anh);
    }

    // ----------------------------------------------------------- Tab 4: Hướng dẫn
    private void VeHuongDan()
    {
        RectTransform shell = GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1090, 570));
        RectTransform cuon = SuKienTetUI.TaoCuon(shell, 34f, 38f, 24f, 24f);
        TextMeshProUGUI text = GiaoDienChung.Chu(cuon, "Chu", ChuHuongDan(), Vector2.zero,
            new Vector2(100, 100), 19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        text.lineSpacing = 6f;
        RectTransform phanTu = text.rectTransform;
        // Top-stretch anchors with a top pivot make the text hang from the top of the scroll
        // content and follow its width.
        phanTu.anchorMin = new Vector2(0, 1);
        phanTu.anchorMax = new Vector2(1, 1);
        phanTu.pivot = new Vector2(0.5f, 1);
        phanTu.anchoredPosition = Vector2.zero;
        // Height is measured for a 1004-wide layout plus 16 padding. The same value is given to
        // the scroll content so the scroll range matches the text.
        float cao = text.GetPreferredValues(text.text, 1004f, 0).y + 16f;
        phanTu.sizeDelta = new Vector2(-8f, cao);
        cuon.sizeDelta = new Vector2(0, cao);
    }

    /// <summary>
    /// Label for a chest content group chosen by its code. Some labels include soLuong or the
    /// number of items, and an unknown code is shown as is.
    /// </summary>
    private static string TenNhom(SuKienTetConfig.NhomRuot n)
    {
        switch (n.ma)
        {
            case "nhuom": return L.T("Thuốc Nhuộm Thú (8 màu)");
            case "day": return L.T("Cuộn Dây Màu");
            case "vat_nuoi": return L.F("Sản phẩm vật nuôi ×{0}", n.soLuong);
            case "do_mo": return L.F("Đồ mỏ ×{0}", n.soLuong);
            case "ve": return L.T("Vé Giảm Tội Ác / Vé Dịch Chuyển");
            case "hop": return L.T("Hộp quà");
            case "keo": return L.T("Kẹo thú cưỡi");
            case "suu_tam": return L.F("Đồ sưu tầm Halloween ({0} loại)", n.mon.Count);
            case "da": return L.T("Đá Thăng Sao");
            default: return n.ma;
        }
    }

    /// <summary>
    /// Assembles the guide from HalloweenConfig values, so changes to prices, rates or prizes show
    /// up without editing text.
    /// </summary>
    private static string ChuHuongDan()
    {
        // Heading helper: colour and bold, followed by a newline.
        string H(string x) { return "<color=#C84F78><b>" + x + "</b></color>\n"; }
        HalloweenConfig hw = HalloweenConfig.Lay();
        StringBuilder sb = new StringBuilder();
        sb.Append(H(L.T("1. Bí Ngô thật hay giả")))
            .Append(L.F("Mỗi giờ, vào những lúc bất ngờ, Bà Phù Thủy ám vài người chơi: họ hoá thành Bí Ngô {0:0} phút (tên và mọi đồ khác bị giấu). Mỗi Bí Ngô bị ám là THẬT hoặc GIẢ — chính họ cũng không biết.",
                hw.phutAm)).Append("\n\n");
        sb.Append(H(L.T("2. Giải trừ bằng Kẹo Ma")))
            .Append(L.F("Chạm vào Bí Ngô rồi cho 1 Kẹo Ma (−{0:0} sức khoẻ). Ai cho trước người đó ăn:", SucKhoeSuKienConfig.Lay().hwChoKeo)).Append('\n')
            .Append(L.F("   • Bí Ngô THẬT: bạn nhận {0} Rương Bí Ngô + {1} điểm.", hw.ruongThat, hw.diemThat)).Append('\n')
            .Append(L.T("   • Bí Ngô GIẢ: mất kẹo, không được gì.")).Append('\n')
            .Append(L.T("   • Kẻ ĐỘI LỐT (người tự mua bộ bí ngô): bạn bị lừa, mất kẹo.")).Append('\n')
            .Append(L.F(
            "Người bị ám được giải thì nhận {0} Kẹo Ma. Kết quả chỉ người cho kẹo biết — người đứng xem chỉ thấy kẹo bung tung toé.",
            hw.keoAnUi)).Append("\n\n");
        sb.Append(H(L.T("3. Tự đội bí ngô đi lừa")))
            .Append(L.F("Mua Bộ Đầu Bí Ngô ({0} KC), bấm Dùng trong ba lô để mặc / cởi. Ai cho bạn kẹo: +{1} điểm, +{2:N0} xu, {3:0}% ra Rương Bí Ngô. Mỗi người chỉ lừa được bạn 1 lần/ngày, mỗi ngày tính tối đa {4} lần. Đang đội bí ngô thì không cưỡi thú, không cầm bóng bay. Người tự mặc vẫn có thể bị Bà Phù Thủy ám thật sự! Bộ đồ chỉ dùng trong sự kiện, hết sự kiện bị thu lại.",
                hw.kcBoDo, hw.diemLua, hw.xuLua, hw.phanTramRuongLua, hw.luaToiDaNgay)).Append("\n\n");
        sb.Append(H(L.T("4. Rương Bí Ngô (giữ mãi, mở được cả sau sự kiện)")));
        // Chest percentages are each group's tiLe over the sum of non-negative weights. Weights 2,
        // 1 and 1 show 50%, 25% and 25%, and 1 out of 3 shows 33.3 with the "0.#" format. The
        // 0.001 floor avoids dividing by zero when every weight is zero.
        float tong = 0f;
        foreach (SuKienTetConfig.NhomRuot n in hw.ruotRuong) tong += Mathf.Max(0f, n.tiLe);
        foreach (SuKienTetConfig.NhomRuot n in hw.ruotRuong)
            sb.Append("   • ").Append(TenNhom(n)).Append(": ").Append((n.tiLe / Mathf.Max(0.001f, tong) * 100f).ToString("0.#")).Append("%\n");
        sb.Append('\n').Append(H(L.T("5. Điểm và quà top"))).Append(L.T("Điểm đổi thú cưỡi, bóng bay, đồ sưu tầm ở Quầy đổi. Đổi quà không làm mất tổng điểm — top xếp theo tổng điểm, quà gửi thư khi kết thúc:")).Append('\n');
        foreach (SuKienTetConfig.HangTop h in hw.top)
            sb.Append("   • ").Append(h.tu == h.den ? L.F("Hạng {0}", h.tu) : L.F("Hạng {0}–{1}", h.tu, h.den))
                .Append(": ").Append(L.F("{0} KC + {1:N0} xu", h.kc, h.xu)).Append('\n');
        return sb.ToString();
    }

    // ------------------------------------------------ Giải trừ / kết quả
    /// <summary>Chạm bí ngô — hỏi có cho kẹo không. Thiếu kẹo thì chỉ báo.</summary>
    public static void MoGiaiTru(PlayerStats nguoiMac)
    {
        if (nguoiMac == null) return;
        if (!HalloweenClient.DangChay) { return; }
        HalloweenUI u = Lay();
        HalloweenConfig hw = HalloweenConfig.Lay();
        if (u.bangNho != null) Destroy(u.bangNho);
        RectTransform b = GiaoDienChung.DungBang(u.transform, "BangGiaiTru", L.T("Giải Trừ Bí Ngô"),
            new Vector2(760, 540), 965, () => { if (u.bangNho != null) Destroy(u.bangNho); u.bangNho = null; }, out u.bangNho);
        Icon(b, "BiNgo", "HW_bo_bi_ngo", new Vector2(0, 120), 130);
        Chu(b, "Hoi", L.T("Bí Ngô bí ẩn… Thật, Giả hay kẻ đội lốt?"), new Vector2(0, 25), new Vector2(660, 44), 25, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        int co = HalloweenClient.Dem("HW_keo_ma");
        Nut(b, "Cho", L.F("Cho 1 Kẹo Ma (−{0:0} sức khoẻ)", SucKhoeSuKienConfig.Lay().hwChoKeo), new Vector2(0, -60), new Vector2(420, 66),
            () =>
            {
                if (nguoiMac != null) PlayerStats.Instance?.CmdHwChoKeo(nguoiMac.ObjectId);
                if (u.bangNho != null) Destroy(u.bangNho); u.bangNho = null;
            }, 22).interactable = co > 0;
        Chu(b, "Co", co > 0 ? L.F("Kẹo Ma trong ba lô: {0}", co) : L.T("Chưa có Kẹo Ma — mua ở Bà Phù Thủy."),
            new Vector2(0, -130), new Vector2(660, 34), 18, GiaoDienChung.C_PHU);
        GameAudioManager.Play("ui_open");
    }

    /// <summary>Banner kết quả giữa màn hình. <paramref name="kq"/>: 1 thật, 0 giả, -1 kẻ đội lốt.</summary>
    public static void HienKetQua(int kq, int diem, int ruong)
    {
        HalloweenUI u = Lay();
        if (u.banner != null) Destroy(u.banner);
        // The banner has its own overlay canvas so it shows even when no panel is open. It uses a
        // 1920×1080 reference scaled mostly by width (match 0.3).
        u.banner = new GameObject("HwKetQua", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        u.banner.transform.SetParent(u.transform, false);
        Canvas c = u.banner.GetComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 990;
        CanvasScaler s = u.banner.GetComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1920, 1080);
        s.matchWidthOrHeight = 0.3f;
        string dong = kq > 0
            ? "<color=#8CFF6A>" + L.T("BÍ NGÔ THẬT!") + "</color>\n<size=60%>" + L.F("+{0} Rương Bí Ngô · +{1} điểm", ruong, diem) + "</size>"
            : kq == 0
                ? "<color=#C9B8E8>" + L.T("Bí Ngô Giả…") + "</color>\n<size=60%>" + L.T("Mất 1 Kẹo Ma, không được gì") + "</size>"
                : "<color=#FF6A5A>" + L.T("BỊ LỪA RỒI!") + "</color>\n<size=60%>" + L.T("Đó là kẻ đội lốt bí ngô đi lừa kẹo") + "</size>";
        u.chuBanner = GiaoDienChung.Chu(u.banner.transform, "Chu", dong, new Vector2(0, 160),
            new Vector2(1100, 200), 64f, Color.white, TextAlignmentOptions.Center, true);
        u.chuBanner.outlineWidth = 0.25f;
        u.chuBanner.outlineColor = new Color32(30, 10, 40, 255);
        u.chuBanner.raycastTarget = false;
        u.hetBanner = Time.unscaledTime + 2.8f;
        GameAudioManager.Play(kq > 0 ? "coin" : "hit");
    }

    // --------------------------------------------------------------- HUD ám
    private void CapNhatHud()
    {
        bool polled = HalloweenClient.DangChay && HalloweenClient.BiAm && HalloweenClient.HetAm > Time.unscaledTime
            && PlayerStats.Instance != null && PlayerStats.Instance.hwBiNgo.Value;
        if (!polled)
        {
            if (hud != null && hud.activeSelf) hud.SetActive(false);
            return;
        }
        // Built once on first need and then only toggled. Its sort order 850 keeps it under the
        // event panels.
        if (hud == null)
        {
            hud = new GameObject("HwHud", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            hud.transform.SetParent(transform, false);
            Canvas c = hud.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 850;
            CanvasScaler s = hud.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 0.3f;
            RectTransform hop = GiaoDienChung.Khung(hud.transform, "Hop", Vector2.zero, new Vector2(620, 84));
            // Anchored to the top centre and 150 units down.
            hop.anchorMin = hop.anchorMax = new Vector2(0.5f, 1);
            hop.pivot = new Vector2(0.5f, 1);
            hop.anchoredPosition = new Vector2(0, -150);
            chuHud = GiaoDienChung.Chu(hop, "Chu", "", Vector2.zero, new Vector2(590, 70), 20f,
                GiaoDienChung.KEM, TextAlignmentOptions.Center);
            chuHud.enableAutoSizing = true;
            chuHud.fontSizeMin = 12f;
            chuHud.fontSizeMax = 20f;
            chuHud.raycastTarget = false;
        }
        if (!hud.activeSelf) hud.SetActive(true);
        // Remaining whole seconds rounded up, shown as minutes and seconds. For example, 125.3 s
        // becomes 126, shown as 2:06, and a past end time shows 0:00.
        int con = Mathf.Max(0, Mathf.CeilToInt(HalloweenClient.HetAm - Time.unscaledTime));
        chuHud.text = L.F("<color=#FFA040>Bạn đang bị Bí Ngô ám</color> · còn {0}:{1:00}\nAi cho bạn Kẹo Ma sẽ giải trừ",
            con / 60, con % 60);
    }

    // ---------------------------------------------------------- Bảng admin
    public static void MoAdmin()
    {
        HalloweenUI u = Lay();
        if (u.bangAdmin != null) Destroy(u.bangAdmin);
        u.soNgayAdmin = HalloweenConfig.Lay().soNgayMacDinh;
        RectTransform b = GiaoDienChung.DungBang(u.transform, "BangAdminHalloween",
            "Admin · Sự Kiện Halloween",
            new Vector2(900, 620), 980, () => { if (u.bangAdmin != null) Destroy(u.bangAdmin); }, out u.bangAdmin);
        u.chuAdmin = GiaoDienChung.Chu(b, "TrangThai", "Đang hỏi máy chủ…", new Vector2(0, 165),
            new Vector2(820, 140), 20, GiaoDienChung.C_CHU);
        GiaoDienChung.Chu(b, "NhanNgay", "Số ngày:", new Vector2(-300, 45), new Vector2(160, 50), 24f,
            GiaoDienChung.C_CHU, TextAlignmentOptions.Right, false);
        Nut(b, "Tru5", "−5", new Vector2(-170, 45), new Vector2(80, 52), () => u.DoiNgay(-5), 22);
        Nut(b, "Tru1", "−1", new Vector2(-90, 45), new Vector2(70, 52), () => u.DoiNgay(-1), 22);
        u.chuSoNgay = GiaoDienChung.Chu(b, "SoNgay", u.soNgayAdmin.ToString(), new Vector2(0, 45),
            new Vector2(100, 52), 30f, GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Center, true);
        Nut(b, "Cong1", "+1", new Vector2(90, 45), new Vector2(70, 52), () => u.DoiNgay(1), 22);
        Nut(b, "Cong5", "+5", new Vector2(170, 45), new Vector2(80, 52), () => u.DoiNgay(5), 22);
        Nut(b, "Bat", "Bật sự kiện", new Vector2(-280, -50), new Vector2(250, 60),
            () => PlayerStats.Instance?.CmdHwAdmin(1, u.soNgayAdmin), 22);
        Nut(b, "GiaHan", "Gia hạn số ngày", new Vector2(0, -50), new Vector2(250, 60),
            () => PlayerStats.Instance?.CmdHwAdmin(2, u.soNgayAdmin), 22);
        Nut(b, "XemLai", "Xem trạng thái", new Vector2(280, -50), new Vector2(250, 60),
            () => PlayerStats.Instance?.CmdHwAdmin(0, 0), 22);
        Nut(b, "AmNgay", "Ám 1 người ngay (thử)", new Vector2(-170, -135), new Vector2(320, 60),
            () => PlayerStats.Instance?.CmdHwAdmin(4, 1), 22);
        Nut(b, "KetThuc", "Kết thúc sự kiện", new Vector2(190, -135), new Vector2(300, 60),
            () =>
            {
                if (Time.unscaledTime < u.xacNhanDen)
                {
                    u.xacNhanDen = 0f;
                    PlayerStats.Instance?.CmdHwAdmin(3, 0);
                }
                else
                {
                    u.xacNhanDen = Time.unscaledTime + 5f;
                    if (u.chuAdmin != null)
                        u.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC Halloween (gửi quà top, thu bộ bí ngô, điểm mất).";
                }
            }, 22);
        GiaoDienChung.Chu(b, "Ghi",
            "Giá kẹo / bộ đồ, số lần ám, tỉ lệ thật, quà… sửa ở HalloweenConfig. 1 người online thì \"Ám ngay\" ám chính bạn.",
            new Vector2(0, -215), new Vector2(820, 40), 17f, GiaoDienChung.C_PHU);
        PlayerStats.Instance?.CmdHwAdmin(0, 0);
    }

    /// <summary>
    /// Initial value only; MoAdmin overwrites it from the config on each opening.
    /// </summary>
    private int soNgayAdmin = 15;

    /// <summary>
    /// Keeps the day count between 1 and 120. For example, 118 plus 5 gives 120, and 3 minus 5
    /// gives 1.
    /// </summary>
    private void DoiNgay(int d)
    {
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>
    /// Writes a status message into the admin panel when its text still exists. Once the panel is
    /// destroyed, Unity makes that text compare equal to null, so the message appears as an info
    /// notice instead.
    /// </summary>
    public static void HienAdmin(string cau)
    {
        if (inst != null && inst.chuAdmin != null) inst.chuAdmin.text = cau;
        else GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
