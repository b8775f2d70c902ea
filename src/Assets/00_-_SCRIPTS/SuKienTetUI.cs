/*
 * Builds and drives a single persistent window for the Tết event, with four tabs for wrapping
 * cakes, contributing and exchanging points, the mai tree with its leaderboard, and a guide, plus
 * a separate admin panel. The static entry points work through one instance, inst, which Lay
 * creates on first use and subscribes to SuKienTetClient.DoiDuLieu so that client data changes
 * redraw the open window. Each redraw destroys and rebuilds the content area, reading fresh values
 * from SuKienTetClient, SuKienTetConfig, InventoryManager and PlayerStats. Buttons only change
 * local selection counters; all real actions are CmdSk* calls on PlayerStats, and the window is
 * refreshed later by the data event or KhiGoiXong. Ending or cancelling the event from the admin
 * panel needs two presses of the same button within five seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lễ hội Ông Đồ:
///  • Gói bánh: Bánh Chưng / Bánh Dày.
///  • Góp Ông Đồ lấy điểm → đổi quà ở quầy.
///  • Cây mai: treo lì xì lấy lộc + bảng top.
///  • Bảng admin: bật / gia hạn / kết thúc / huỷ sự kiện.
/// </summary>
public class SuKienTetUI : MonoBehaviour
{
    const int THU_TU = 960;
    /// <summary>
    /// The one shared instance. DongNeuMo, KhiGoiXong and HienAdmin only read it and never create
    /// it, so they do nothing, or fall back to a notice, before Mo or MoAdmin has run.
    /// </summary>
    static SuKienTetUI inst;

    /// <summary>
    /// Returns the existing instance, or builds a new GameObject kept across scene loads. The
    /// DoiDuLieu subscription is added only on this creation path, not on each call.
    /// </summary>
    static SuKienTetUI Lay()
    {
        if (inst != null) return inst;
        var go = new GameObject("[SuKienTetUI]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<SuKienTetUI>();
        // The handler redraws only while the main window exists (bang non-null), so data events
        // that arrive while the window is closed do nothing.
        SuKienTetClient.DoiDuLieu += () =>
        {
            if (inst != null && inst.bang != null) inst.VeNoiDung();
        };
        return inst;
    }

    /// <summary>
    /// Opens the window on tab theMo, or refuses with a warning when the event is not running. A
    /// negative theMo means the tab is picked automatically: the guide (3) the first time for this
    /// event round, tab 0 afterwards. Any other value is clamped, so 7 opens tab 3.
    /// </summary>
    public static void Mo(int theMo)
    {
        if (!SuKienTetClient.DangChay)
        {
            GameNotice.Show(L.T("Sự kiện Tết chưa diễn ra."), GameNotice.Kind.Warn);
            return;
        }
        var ui = Lay();
        // The key includes SuKienTetClient.Dot, so the guide opens automatically once for each
        // event round rather than once ever.
        string khoaHoSo = "sk_tet_hd_" + SuKienTetClient.Dot;
        if (theMo < 0)
        {
            bool daXem = false;
            // If reading PlayerPrefs throws, daXem stays false and the guide is shown.
            try { daXem = PlayerPrefs.GetInt(khoaHoSo, 0) == 1; } catch { }
            theMo = daXem ? 0 : 3;          // lần đầu vào: mở thẻ Hướng dẫn
            // The flag is stored as soon as the window opens, so closing it at once still counts
            // as having seen the guide.
            try { PlayerPrefs.SetInt(khoaHoSo, 1); } catch { }
        }
        ui.the = Mathf.Clamp(theMo, 0, 3);
        // DungBang closes any open copy first, so calling Mo again rebuilds the window instead of
        // stacking a second one.
        ui.DungBang();
        // Sent after the window is built; it is skipped silently when there is no PlayerStats
        // instance.
        PlayerStats.Instance?.CmdSkXin(true);
    }

    /// <summary>Đóng cửa sổ Ông Đồ nếu đang mở.</summary>
    public static void DongNeuMo()
    {
        // Does not create the instance when none exists yet.
        if (inst != null) inst.Dong();
    }

    /// <summary>
    /// The ok flag is not used; the window is redrawn whenever it is open, so item and currency
    /// counts update after a wrap request.
    /// </summary>
    public static void KhiGoiXong(bool ok)
    {
        if (inst != null && inst.bang != null) inst.VeNoiDung();
    }

    /// <summary>
    /// One label per tab. The index here is the value stored in the field the, and VeNoiDung maps 0
    /// to 2 to their tabs and everything else to the guide.
    /// </summary>
    static readonly string[] TEN_THE = { "Gói bánh", "Góp & Đổi", "Cây mai", "Hướng dẫn" };
    /// <summary>
    /// XANH marks an amount that meets what is needed, DO one that falls short.
    /// </summary>
    static readonly Color XANH = new Color32(120, 225, 120, 255);
    static readonly Color DO = new Color32(255, 120, 110, 255);

    /// <summary>
    /// bang is the root of the main window and is null while it is closed; noiDung is the content
    /// area that every redraw destroys and replaces.
    /// </summary>
    GameObject bang;
    RectTransform khung, noiDung;
    TextMeshProUGUI dongTren;
    /// <summary>
    /// Holds the tab button images in the same order as TEN_THE, used to highlight the selected
    /// tab.
    /// </summary>
    readonly List<Image> nutThe = new List<Image>();
    int the;
    /// <summary>
    /// Unscaled time after which Update may refresh the header line again.
    /// </summary>
    float henDem;

    GameObject bangAdmin;
    TextMeshProUGUI chuAdmin, chuSoNgay;
    /// <summary>
    /// Day count sent with the start and extend admin commands; DoiNgay keeps it within 1 to 120,
    /// and MoAdmin resets it to the configured default.
    /// </summary>
    int soNgayAdmin = 30;
    /// <summary>
    /// xacNhanDen is the deadline for the second press; lenhXacNhan is the command waiting for that
    /// press, 0 when none is armed.
    /// </summary>
    float xacNhanDen;
    int lenhXacNhan;

    // ════════════════════════════════════════════════  MỞ / ĐÓNG
    void Dong() { if (bang != null) Destroy(bang); bang = null; }

    /// <summary>
    /// Builds the frame, one button per tab and the header line, then draws the current tab.
    /// </summary>
    void DungBang()
    {
        Dong();
        float w = 1260f, h = 820f;
        khung = GiaoDienChung.DungBang(transform, "BangOngDo", L.T("Ông Đồ · Tết Nguyên Đán"), new Vector2(w, h), THU_TU, Dong, out bang);
        nutThe.Clear();
        // The tab buttons sit at x = -420 + i*280, which gives -420, -140, 140 and 420 for the
        // four tabs.
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // idx is a fresh copy for each iteration, so each click handler keeps its own tab
            // index instead of sharing the loop variable.
            int idx = i;
            var nut = GiaoDienChung.NutVang(khung, "The" + i, L.T(TEN_THE[i]), new Vector2(-420f + i * 280f, 300f), new Vector2(260f, 62f), 26f, out var chu);
            nut.onClick.AddListener(() => { the = idx; VeNoiDung(); GameAudioManager.Play("ui_click"); });
            nutThe.Add(nut.GetComponent<Image>());
        }
        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0f, 238f), new Vector2(w - 100f, 40f), 24f, GiaoDienChung.C_CHU);
        VeNoiDung();
    }

    /// <summary>
    /// Refreshes only the header text, once a second. It uses unscaled time, so it keeps ticking
    /// when timeScale is 0. The tab content is redrawn only by events and clicks.
    /// </summary>
    void Update()
    {
        if (bang == null || Time.unscaledTime < henDem) return;
        henDem = Time.unscaledTime + 1f;
        if (dongTren != null) dongTren.text = DongTrenChu();
    }

    string DongTrenChu()
    {
        return L.F("Tết Nguyên Đán · {0} · Điểm: <b>{1}</b> · Lộc đã treo: <b>{2}</b>",
            SuKienTetClient.ChuConLai(), SuKienTetClient.Diem, SuKienTetClient.Loc);
    }

    /// <summary>
    /// Returns early when the frame has not been built. Otherwise it highlights the selected tab,
    /// updates the header, and replaces the whole content area before drawing the selected tab into
    /// it.
    /// </summary>
    void VeNoiDung()
    {
        if (khung == null) return;
        for (int i = 0; i < nutThe.Count; i++) if (nutThe[i] != null) GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null) dongTren.text = DongTrenChu();
        // The old content is destroyed before a new container with the same name is made, so tab
        // contents never pile up.
        if (noiDung != null) UnityEngine.Object.Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0f, -70f), new Vector2(1180f, 580f));

        switch (the)
        {
            case 0: VeGoi(); break;
            case 1: VeGopDoi(); break;
            case 2: VeMai(); break;
            default: VeHuongDan(); break;
        }
    }

    /// <summary>
    /// Mon looks an item up by key; TenMon falls back to the raw key when no item is found, and Dem
    /// returns 0 when there is no inventory manager.
    /// </summary>
    static ItemData Mon(string file) => ItemData.FindItem(file);
    static string TenMon(string file) { var m = Mon(file); return m != null ? L.T(m.itemName) : file; }
    static int Dem(string file) => InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(file) : 0;

    /// <summary>
    /// Draws an item icon with aspect kept, and an empty sprite when the item is unknown. Raycasts
    /// are off, so the icon never catches clicks meant for nearby buttons.
    /// </summary>
    static Image Icon(Transform cha, string ten, string file, Vector2 tam, float co)
    {
        var m = Mon(file);
        var img = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co), m != null ? m.icon : null);
        img.preserveAspect = true;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>Nút vàng + tiếng bấm.</summary>
    static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, Action bam, float coChu = 22f)
    {
        var nut = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out _);
        nut.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return nut;
    }

    // ════════════════════════════════════════════════  THẺ 1: GÓI BÁNH
    readonly int[] soGoi = { 1, 1 };          // [0]=Bánh Chưng, [1]=Bánh Dày

    /// <summary>
    /// Draws two columns, Bánh Chưng (type 0, paid in diamonds) and Bánh Dày (type 1, paid in
    /// coins). Each shows its recipe with held/needed counts, the fee, quantity controls, and the
    /// most that can be wrapped now. That maximum is the smallest of the ingredient limit, the
    /// money limit and cf.toiDaMotLan.
    /// </summary>
    void VeGoi()
    {
        var cf = SuKienTetConfig.Lay();
        for (int loai = 0; loai < 2; loai++)
        {
            bool chung = loai == 0;
            int l = loai;
            var cot = GiaoDienChung.Khung(noiDung, "Banh" + loai, new Vector2(chung ? -295f : 295f, 0f), new Vector2(560f, 570f));
            string fileBanh = chung ? "TET_banh_chung" : "TET_banh_day";

            Icon(cot, "Icon", fileBanh, new Vector2(-170f, 205f), 110f);
            GiaoDienChung.Chu(cot, "Ten", TenMon(fileBanh), new Vector2(60f, 225f), new Vector2(330f, 50f), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
            GiaoDienChung.Chu(cot, "Diem", chung ? L.F("Góp: {0} điểm · Mở: 1 món, 25% thêm món 2", cf.diemBanhChung) : L.F("Góp: {0} điểm · Mở: 1 món", cf.diemBanhDay),
                new Vector2(60f, 180f), new Vector2(330f, 50f), 19f, GiaoDienChung.KEM, TextAlignmentOptions.Left);

            var congThuc = chung ? cf.congThucChung : cf.congThucDay;
            // Guards against a stored quantity below 1; every need and fee below is scaled by this
            // g.
            int g = Mathf.Max(1, soGoi[loai]);
            // Starts at int.MaxValue so that an empty recipe leaves only the money and per-batch
            // limits in force.
            int toiDaNguyenLieu = int.MaxValue;
            float y = 110f;
            foreach (var nl in congThuc)
            {
                int co = Dem(nl.ten), can = nl.so * g;
                // Each ingredient limits the batch to held / per-unit. For example, needing 3 and
                // 2 of two items while holding 10 and 5 gives min(3, 2) = 2.
                toiDaNguyenLieu = Mathf.Min(toiDaNguyenLieu, co / Mathf.Max(1, nl.so));
                Icon(cot, "I" + nl.ten, nl.ten, new Vector2(-220f, y), 44f);
                GiaoDienChung.Chu(cot, "C" + nl.ten, string.Format("{0} ×{1}", TenMon(nl.ten), nl.so), new Vector2(-50f, y), new Vector2(280f, 40f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
                GiaoDienChung.Chu(cot, "S" + nl.ten, string.Format("{0}/{1}", co, can), new Vector2(190f, y), new Vector2(140f, 40f), 22f, co >= can ? XANH : DO, TextAlignmentOptions.Right);
                y -= 48f;
            }
            var pl = PlayerStats.Instance;
            // The price is widened to long before it is multiplied by g, so a large quantity
            // cannot overflow int.
            long phi = chung ? (long)cf.kcBanhChung * g : (long)cf.xuBanhDay * g;
            long tien = pl == null ? 0 : (chung ? pl.diamonds.Value : pl.coins.Value);
            // Math.Max(1, price) avoids dividing by zero when the price is 0. For example, 50
            // diamonds at 20 each gives 2.
            int toiDaTien = (int)Mathf.Min(int.MaxValue, tien / Math.Max(1, (chung ? cf.kcBanhChung : cf.xuBanhDay)));
            // Never negative and never above cf.toiDaMotLan. With 2 from ingredients, 5 from money
            // and a limit of 10, the result is 2.
            int toiDa = Mathf.Clamp(Mathf.Min(toiDaNguyenLieu, toiDaTien), 0, cf.toiDaMotLan);
            string tienTen = chung ? L.F("{0} Kim Cương", phi)
                                   : L.F("{0:N0} xu", phi);
            GiaoDienChung.Chu(cot, "Tien", L.F("Phí gói: {0}", tienTen), new Vector2(-50f, y), new Vector2(380f, 40f), 22f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            GiaoDienChung.Chu(cot, "TienCo", string.Format("{0:N0}", tien), new Vector2(190f, y), new Vector2(140f, 40f), 22f, tien >= phi ? XANH : DO, TextAlignmentOptions.Right);

            // Chỉnh số muốn gói: −10, −1, ô số, +1, +10 + nút "Tối đa".
            float yDieuKhien = -150f;
            // The minus buttons stop at 1, so pressing −10 at 4 gives 1. The plus buttons stop at
            // cf.toiDaMotLan, not at what is affordable, so the chosen number can exceed toiDa and
            // the "Gói được" line then turns red.
            Nut(cot, "Tru10", "−10", new Vector2(-215f, yDieuKhien), new Vector2(80f, 54f), () => { soGoi[l] = Mathf.Max(1, soGoi[l] - 10); VeNoiDung(); });
            Nut(cot, "Tru1", "−1", new Vector2(-130f, yDieuKhien), new Vector2(70f, 54f), () => { soGoi[l] = Mathf.Max(1, soGoi[l] - 1); VeNoiDung(); });
            GiaoDienChung.Chu(cot, "So", g.ToString(), new Vector2(-40f, yDieuKhien), new Vector2(100f, 54f), 32f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            Nut(cot, "Cong1", "+1", new Vector2(50f, yDieuKhien), new Vector2(70f, 54f), () => { soGoi[l] = Mathf.Min(cf.toiDaMotLan, soGoi[l] + 1); VeNoiDung(); });
            Nut(cot, "Cong10", "+10", new Vector2(135f, yDieuKhien), new Vector2(80f, 54f), () => { soGoi[l] = Mathf.Min(cf.toiDaMotLan, soGoi[l] + 10); VeNoiDung(); });
            // The maximum is copied for the closure. Max(1, td) means that when nothing is
            // affordable, pressing Tối đa sets the quantity to 1, not 0.
            int td = toiDa;
            Nut(cot, "ToiDa", L.T("Tối đa"), new Vector2(228f, yDieuKhien), new Vector2(96f, 54f), () => { soGoi[l] = Mathf.Max(1, td); VeNoiDung(); }, 19f);

            GiaoDienChung.Chu(cot, "GoiDuoc", L.F("Gói được tối đa: {0}", toiDa), new Vector2(0f, yDieuKhien - 50f), new Vector2(500f, 34f), 20f, toiDa >= g ? XANH : DO);

            // The label shows g from draw time, but the click reads soGoi[l] again when pressed.
            // The request goes to the server with type l and a quantity of at least 1.
            Nut(cot, "Goi", L.F("Gói {0} {1}", g, TenMon(fileBanh)), new Vector2(0f, -245f), new Vector2(330f, 62f),
                () => PlayerStats.Instance?.CmdSkGoi(l, Mathf.Max(1, soGoi[l])), 24f);
        }
    }

    // ════════════════════════════════════════════════  THẺ 2: GÓP & ĐỔI
    void VeGopDoi()
    {
        // Draws a points strip with contribute buttons for both cake types, then a scrolling grid
        // of counter items priced in points.
        var cf = SuKienTetConfig.Lay();
            var gop = GiaoDienChung.Khung(noiDung, "Gop", new Vector2(0f, 215f), new Vector2(1170f, 140f));
        GiaoDienChung.Chu(gop, "Diem", L.F("Điểm của bạn: <b>{0}</b>", SuKienTetClient.Diem), new Vector2(-400f, 30f), new Vector2(340f, 50f), 30f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(gop, "GhiChu", L.T("Góp bánh lấy điểm. Điểm mất khi hết sự kiện, đồ đổi về giữ mãi."),
            new Vector2(-400f, -25f), new Vector2(340f, 60f), 17f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
        for (int loai = 0; loai < 2; loai++)
        {
            bool chung = loai == 0;
            int l = loai;
            string fileBanh = chung ? "TET_banh_chung" : "TET_banh_day";
            // co is read at draw time. "Góp hết" sends that count and sends nothing when it was 0;
            // a redraw after the server replies picks up the new count.
            int co = Dem(fileBanh);
            float x = chung ? -10f : 350f;
            Icon(gop, "I" + loai, fileBanh, new Vector2(x - 120f, 20f), 60f);
            GiaoDienChung.Chu(gop, "C" + loai, L.F("{0}: {1} (+{2} điểm/cái)", TenMon(fileBanh), co, chung ? cf.diemBanhChung : cf.diemBanhDay), new Vector2(x + 50f, 32f), new Vector2(260f, 40f), 18f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            Nut(gop, "Gop1" + loai, L.T("Góp 1"), new Vector2(x - 20f, -28f), new Vector2(120f, 48f), () => PlayerStats.Instance?.CmdSkGop(l, 1), 19f);
            Nut(gop, "GopHet" + loai, L.F("Góp hết ({0})", co), new Vector2(x + 120f, -28f), new Vector2(150f, 48f),
                () => { if (co > 0) PlayerStats.Instance?.CmdSkGop(l, co); }, 19f);
        }

        // Vùng cuộn có khung nền chứa các món ở quầy.
        var khungQuay = GiaoDienChung.Khung(noiDung, "Quay", new Vector2(0f, -78f), new Vector2(1170f, 414f));
        var viewport = TaoCuon(khungQuay, 16f, 34f, 12f, 12f);
        // Five cards take 4*216 + 206 = 1070 wide, so this side margin works out to (1114 - 1070)
        // / 2 = 22.
        float toaDo = (1114f - 1070f) / 2f;
        // Rounds the row count up, for example 12 items give (12 + 4) / 5 = 3 rows; 0 items give 0
        // rows.
        int soDongCan = (cf.quay.Count + 5 - 1) / 5;                         // 5 thẻ cạnh nhau
        // Content height is rows*232 plus a 10 gap between rows plus 4, so 3 rows give 696 + 20 +
        // 4 = 720. The scroll range depends on this because TaoCuon leaves the content height at
        // zero.
        viewport.sizeDelta = new Vector2(0f, soDongCan * 232f + Mathf.Max(0, soDongCan - 1) * 10f + 4f);

        for (int i = 0; i < cf.quay.Count; i++)
        {
            SuKienTetConfig.MonQuay mon = cf.quay[i];
            int l = i;
            // Card i goes in column i % 5 and row i / 5, with a 216 horizontal step and a 242
            // vertical step (232 height plus a 10 gap).
            var the = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(viewport, "O" + i,
                                          toaDo + (i % 5) * 216f, 2f + (i / 5) * 242f, 206f, 232f), "Quay" + i, Vector2.zero, new Vector2(206f, 232f));
            Icon(the, "Icon", mon.ten, new Vector2(0f, 60f), 80f);
            var ten = GiaoDienChung.Chu(the, "Ten", TenMon(mon.ten), new Vector2(0f, 0f), new Vector2(182f, 44f), 18f, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            ten.enableAutoSizing = true; ten.fontSizeMin = 12f; ten.fontSizeMax = 18f;
            var gia = GiaoDienChung.Chu(the, "Gia", mon.laThuCuoi ? L.F("{0} điểm · chỉ số ngẫu nhiên", mon.diem) : L.F("{0} điểm / món", mon.diem),
                new Vector2(0f, -36f), new Vector2(182f, 30f), 15f, GiaoDienChung.TD, TextAlignmentOptions.Center);
            gia.enableAutoSizing = true; gia.fontSizeMin = 11f; gia.fontSizeMax = 15f;
            // For items where laThuCuoi is set, only a single exchange is offered. Other items
            // offer ×1 and ×10, and ×10 is enabled only when points cover ten times the price. The
            // server still receives counter index l and the count.
            bool duDiem = SuKienTetClient.Diem >= mon.diem;
            if (mon.laThuCuoi)
            {
                var doi = Nut(the, "Doi", L.T("Đổi"), new Vector2(0f, -84f), new Vector2(150f, 48f),
                              () => PlayerStats.Instance?.CmdSkDoi(l, 1), 20f);
                doi.interactable = duDiem;
            }
            else
            {
                var m1 = Nut(the, "Doi1", "×1", new Vector2(-46f, -84f), new Vector2(84f, 48f), () => PlayerStats.Instance?.CmdSkDoi(l, 1), 20f);
                m1.interactable = duDiem;
                var m10 = Nut(the, "Doi10", "×10", new Vector2(46f, -84f), new Vector2(84f, 48f), () => PlayerStats.Instance?.CmdSkDoi(l, 10), 20f);
                m10.interactable = SuKienTetClient.Diem >= mon.diem * 10;
            }
        }
    }

    // ════════════════════════════════════════════════  THẺ 3: CÂY MAI
    void VeMai()
    {
        // Draws the tree with its stage image, village and personal totals, and hang buttons for
        // both lì xì types, then draws the leaderboard on the right.
        var cf = SuKienTetConfig.Lay();
        var mai = GiaoDienChung.Khung(noiDung, "Mai", new Vector2(-300f, 0f), new Vector2(560f, 570f));

        // Cây mai đúng giai đoạn theo lộc
        int gd = SuKienTet.DangMai(SuKienTetClient.TongLoc);
        var sp = Resources.Load<Sprite>("SuKienTet/mai_" + gd);
        var anh = GiaoDienChung.Anh(mai, "AnhMai", new Vector2(0f, 120f), new Vector2(230f, 230f), sp);
        anh.preserveAspect = true;
        anh.raycastTarget = false;

        GiaoDienChung.Chu(mai, "Tong", L.F("Cả làng đã treo <b>{0:N0}</b> lộc", SuKienTetClient.TongLoc), new Vector2(0f, -10f), new Vector2(520f, 40f), 22f, GiaoDienChung.TD);
        // The rank is shown only when SuKienTetClient.Hang is above 0.
        GiaoDienChung.Chu(mai, "Cua", SuKienTetClient.Hang > 0 ? L.F("Bạn: {0} lộc · hạng {1}", SuKienTetClient.Loc, SuKienTetClient.Hang) : L.F("Bạn: {0} lộc", SuKienTetClient.Loc),
            new Vector2(0f, -50f), new Vector2(520f, 36f), 22f, GiaoDienChung.KEM);
        GiaoDienChung.Chu(mai, "Gia", L.F("Lì Xì Vàng = {0} lộc · Lì Xì Đỏ = {1} lộc. Treo rồi thì không mở được nữa.", cf.locVang, cf.locDo),
            new Vector2(0f, -90f), new Vector2(520f, 50f), 17f, GiaoDienChung.KEM);

        for (int loai = 0; loai < 2; loai++)
        {
            // The display order and the command index are reversed: row 0 shows the gold lì xì but
            // sends type 1, and row 1 shows the red one and sends type 0.
            int l = loai == 0 ? 1 : 0;
            string fileLx = loai == 0 ? "TET_li_xi_vang" : "TET_li_xi_do";
            int co = Dem(fileLx);
            float y = -150f - loai * 70f;
            Icon(mai, "I" + loai, fileLx, new Vector2(-220f, y), 50f);
            GiaoDienChung.Chu(mai, "C" + loai, string.Format("{0}: {1}", TenMon(fileLx), co), new Vector2(-90f, y), new Vector2(200f, 40f), 20f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            var t1 = Nut(mai, "T1" + loai, L.T("Treo 1"), new Vector2(80f, y), new Vector2(110f, 50f), () => PlayerStats.Instance?.CmdSkTreo(l, 1), 18f);
            // Both hang buttons are disabled when none are held. "Treo hết" sends the count
            // captured at draw time.
            t1.interactable = co > 0;
            var th = Nut(mai, "TH" + loai, L.T("Treo hết"), new Vector2(200f, y), new Vector2(120f, 50f),
                () => { if (co > 0) PlayerStats.Instance?.CmdSkTreo(l, co); }, 18f);
            th.interactable = co > 0;
        }

        VeTopMai();
    }

    /// <summary>
    /// Builds one row for each name in SuKienTetClient.TopTen, with rank badge, character portrait,
    /// name and lộc total. Portrait requests are gathered into nguoi and sent once after the loop.
    /// </summary>
    void VeTopMai()
    {
        var khungTop = GiaoDienChung.Khung(noiDung, "Top", new Vector2(290f, 0f), new Vector2(600f, 570f));
        GiaoDienChung.Chu(khungTop, "TieuDe", L.T("Top cây mai"), new Vector2(0f, 248f), new Vector2(560f, 44f), 28f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        var ten = SuKienTetClient.TopTen;
        var loc = SuKienTetClient.TopLoc;

        // With no entries, a placeholder message is shown and no scroll area is created.
        if (ten.Length == 0)
        {
            GiaoDienChung.Chu(khungTop, "Trong", L.T("Chưa ai treo lộc. Hãy là người đầu tiên!"),
                new Vector2(0f, 0f), new Vector2(520f, 80f), 22f, GiaoDienChung.KEM);
            return;
        }

        // The 66 top margin leaves room for the title above the list.
        var viewport = TaoCuon(khungTop, 14f, 32f, 66f, 14f);
        const float X = 548f;
        // Rows are 80 tall and spaced 86 apart, so n names need n*86 of content height.
        viewport.sizeDelta = new Vector2(0f, ten.Length * 86f);

        string tenMinh = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        var nguoi = new List<string>();
        for (int i = 0; i < ten.Length; i++)
        {
            int hang = i + 1;
            // A row is marked as the player's own only on an exact name match, and never when the
            // player's name is empty.
            bool chinhMinh = !string.IsNullOrEmpty(tenMinh) && ten[i] == tenMinh;
            var dong = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(viewport, "Hang" + hang, 0f, i * 86f, X, 80f),
                                           "Dong", Vector2.zero, new Vector2(X, 80f));
            // Half the row width minus 6 gives -271, the left edge. The badge sits at -237, the
            // name centre at -9, the lộc icon at 135 and the lộc text at 209.
            float trai = -(X - 6f) / 2f;

            var huy = TheTalnetixDanh.HuyChuong(hang);
            // When HuyChuong gives no sprite, a plain "#rank" text coloured by MauHang is used
            // instead. Ranks 1 to 3 get a square badge with the bare number; other ranks get a
            // wider badge with "#".
            if (huy != null)
            {
                bool ngoiSao = hang <= 3;
                var ha = GiaoDienChung.Anh(dong, "Huy", new Vector2(trai + 34f, 0f),
                    ngoiSao ? new Vector2(50f, 50f) : new Vector2(54f, 32f), huy);
                ha.preserveAspect = true;
                GiaoDienChung.Chu(ha.transform, "So", ngoiSao ? hang.ToString() : "#" + hang,
                    ngoiSao ? new Vector2(0f, -4f) : Vector2.zero,
                    new Vector2(54f, 32f), ngoiSao ? 19f : 16f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, true).color = GiaoDienChung.C_CHU;
            }
            else
            {
                GiaoDienChung.Chu(dong, "So", "#" + hang, new Vector2(trai + 34f, 0f), new Vector2(60f, 40f), 24f, TheTalnetixDanh.MauHang(hang), TextAlignmentOptions.Center, true);
            }

            var oHinh = TheTalnetixDanh.TaoKhung(dong, "Hinh", 66f, 2f, 66f, 70f);
            // RectMask2D clips the character image to its 66x70 slot.
            oHinh.gameObject.AddComponent<RectMask2D>();
            var hinh = oHinh.gameObject.AddComponent<HinhNhanVatUI>();
            hinh.KhoiTao(30f, new Vector2(0f, 34.5f));
            TheTalnetixDanh.GanTheoTen(hinh, ten[i], nguoi);

            var mauTen = chinhMinh ? GiaoDienChung.TD : GiaoDienChung.KEM;
            var tenNV = GiaoDienChung.Chu(dong, "Ten", chinhMinh ? L.F("{0} (bạn)", ten[i]) : ten[i],
                new Vector2(trai + 142f + 120f, 0f), new Vector2(240f, 40f), 23f, mauTen, TextAlignmentOptions.Left, true);
            tenNV.enableAutoSizing = true; tenNV.fontSizeMin = 14f; tenNV.fontSizeMax = 23f;
            tenNV.textWrappingMode = TextWrappingModes.NoWrap; tenNV.overflowMode = TextOverflowModes.Ellipsis;

            Icon(dong, "IconLoc", "TET_li_xi_vang", new Vector2(-trai - 136f, 0f), 34f);
            // TopLoc may be shorter than TopTen; ranks with no matching value show 0.
            var so = GiaoDienChung.Chu(dong, "Loc", L.F("{0:N0} lộc", hang <= loc.Length ? loc[hang - 1] : 0),
                new Vector2(-trai - 62f, 0f), new Vector2(110f, 40f), 22f, hang <= 3 ? TheTalnetixDanh.MauHang(hang) : GiaoDienChung.TD, TextAlignmentOptions.Right, true);
            so.enableAutoSizing = true; so.fontSizeMin = 14f; so.fontSizeMax = 22f;
        }

        TheTalnetixDanh.XinNgoaiHinhCho(nguoi);
    }

    /// <summary>
    /// Turns khung into a vertical scroll view. The viewport is inset by the four margins; a
    /// scrollbar is placed in the right margin; and the ScrollRect is added to khung itself. The
    /// returned content is anchored to the top with zero height, so the caller must set sizeDelta.y
    /// to the real content height or nothing will scroll.
    /// </summary>
    internal static RectTransform TaoCuon(RectTransform khung, float trai, float phai, float tren, float duoi)
    {
        var vung = new GameObject("VungNhin", typeof(RectTransform), typeof(Image), typeof(RectMask2D)).GetComponent<RectTransform>();
        vung.SetParent(khung, false);
        vung.anchorMin = Vector2.zero; vung.anchorMax = Vector2.one;
        vung.offsetMin = new Vector2(trai, duoi);
        vung.offsetMax = new Vector2(-phai, -tren);
        var nenVung = vung.GetComponent<Image>();
        // The alpha is zero, but raycasts stay on so drags over empty space still reach the
        // ScrollRect.
        nenVung.color = new Color(0f, 0f, 0f, 0f);        // vô hình, chỉ để cắt nội dung + bắt kéo
        nenVung.raycastTarget = true;

        var noiDung = new GameObject("NoiDungCuon", typeof(RectTransform)).GetComponent<RectTransform>();
        noiDung.SetParent(vung, false);
        noiDung.anchorMin = new Vector2(0f, 1f); noiDung.anchorMax = new Vector2(1f, 1f);
        noiDung.pivot = new Vector2(0.5f, 1f);
        noiDung.anchoredPosition = Vector2.zero;
        noiDung.sizeDelta = Vector2.zero;

        var thanh = new GameObject("ThanhCuon", typeof(RectTransform), typeof(Image), typeof(Scrollbar)).GetComponent<RectTransform>();
        thanh.SetParent(khung, false);
        thanh.anchorMin = new Vector2(1f, 0f); thanh.anchorMax = new Vector2(1f, 1f);
        thanh.pivot = new Vector2(0.5f, 0.5f);
        // The bar is centred in the right margin at x = -phai/2. Shifting y by (duoi - tren)/2 and
        // shrinking the height by tren + duoi lines it up with the viewport; with margins 66 and
        // 14, it moves down 26 and is 80 shorter.
        thanh.anchoredPosition = new Vector2(-phai / 2f, (duoi - tren) / 2f);
        thanh.sizeDelta = new Vector2(12f, -(tren + duoi));
        var nenThanh = thanh.GetComponent<Image>();
        nenThanh.sprite = UISpriteFactory.RoundedBackground();
        nenThanh.type = Image.Type.Sliced;
        nenThanh.color = new Color(0f, 0f, 0f, 0.22f);
        var vungThanh = new GameObject("Vung", typeof(RectTransform)).GetComponent<RectTransform>();
        vungThanh.SetParent(thanh, false);
        vungThanh.anchorMin = Vector2.zero; vungThanh.anchorMax = Vector2.one;
        vungThanh.offsetMin = vungThanh.offsetMax = Vector2.zero;
        var tay = new GameObject("Tay", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        tay.SetParent(vungThanh, false);
        // The handle starts with zero offsets; the Scrollbar sets its anchors from the scroll
        // position.
        tay.offsetMin = tay.offsetMax = Vector2.zero;
        var nenTay = tay.GetComponent<Image>();
        nenTay.sprite = UISpriteFactory.RoundedBackground();
        nenTay.type = Image.Type.Sliced;
        nenTay.color = GiaoDienChung.CoC ? GiaoDienChung.C_NHAN : GiaoDienChung.VANG;

        var scrollbar = thanh.GetComponent<Scrollbar>();
        scrollbar.handleRect = tay;
        scrollbar.targetGraphic = nenTay;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        var cuon = khung.gameObject.AddComponent<ScrollRect>();
        cuon.horizontal = false;
        cuon.vertical = true;
        cuon.viewport = vung;
        cuon.content = noiDung;
        cuon.movementType = ScrollRect.MovementType.Clamped;
        cuon.scrollSensitivity = 40f;
        cuon.verticalScrollbar = scrollbar;
        // AutoHide hides the bar whenever the content fits inside the viewport.
        cuon.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return noiDung;
    }

    // ════════════════════════════════════════════════  HƯỚNG DẪN
    void VeHuongDan()
    {
        // Lays out the guide text as one block in a scroll view.
        var vung = TaoCuon(GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1170f, 570f)), 34f, 38f, 24f, 24f);
        var chu = GiaoDienChung.Chu(vung, "Chu", ChuHuongDan(), Vector2.zero, new Vector2(100f, 100f), 19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        chu.lineSpacing = 6f;
        var rt = chu.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = Vector2.zero;
        // A placeholder height of 100 is set first so the text has a width before it is measured.
        rt.sizeDelta = new Vector2(-8f, 100f);
        float rong = 1170f - 34f - 38f - 14f;
        // The preferred height is measured at width 1170 - 34 - 38 - 14 = 1084, then 16 is added
        // as padding. Both the text and the scroll content get this height, so the scroll range
        // matches the text.
        float cao = chu.GetPreferredValues(chu.text, rong, 0f).y + 16f;
        rt.sizeDelta = new Vector2(-8f, cao);
        vung.sizeDelta = new Vector2(0f, cao);
    }

    /// <summary>
    /// Builds rich text that fills the guide's numbers from the current config, so the rates,
    /// prices and rewards shown follow the configuration.
    /// </summary>
    static string ChuHuongDan()
    {
        // Tieu formats a section heading and ends it with a newline, so the body text starts on
        // the next line.
        string Tieu(string s) => "<size=23><color=#FFD24A><b>" + s + "</b></color></size>\n";
        var cf = SuKienTetConfig.Lay();
        var sb = new StringBuilder();
        sb.Append(Tieu(L.T("1. Hái lộc đào"))).Append(L.T("Mỗi ngày (đổi ngày lúc 0 giờ) chạm cây đào nhận 1 Lì Xì Vàng.")).Append("\n\n");
        sb.Append(Tieu(L.T("2. Nhặt nguyên liệu"))).Append(L.F(
            "Tự tay thu hoạch ruộng ở mọi nông trại sẽ rơi Gạo Nếp, Đậu Xanh, Lá Dong, Lá Chuối, Thịt Heo. " +
            "Cây mọc dưới {0} phút: tỉ lệ = số phút ÷ {0}; từ {0} phút chắc chắn 1 món; từ {1} phút được 2 món. " +
            "Hái trộm ruộng người khác cũng rơi; thợ thuê, phân thân không rơi.", cf.phutChacChan, cf.phutRoiHai)).Append("\n\n");

        sb.Append(Tieu(L.T("3. Gói bánh")));
        sb.Append(L.T("Bánh Chưng")).Append(": ").Append(CongThuc(cf.congThucChung)).Append(L.F(" + {0} Kim Cương", cf.kcBanhChung)).Append('\n');
        sb.Append(L.T("Bánh Dày")).Append(": ").Append(CongThuc(cf.congThucDay)).Append(L.F(" + {0:N0} xu", cf.xuBanhDay)).Append("\n\n");

        sb.Append(Tieu(L.T("4. Mở hay góp"))).Append(L.F(
            "Bấm Dùng bánh trong ba lô để mở ra quà ngẫu nhiên, hoặc góp cho Ông Đồ: Bánh Chưng {0} điểm, Bánh Dày {1} điểm.",
            cf.diemBanhChung, cf.diemBanhDay)).Append('\n');

        sb.Append(L.F("<b>Bánh Chưng</b> (ra 1 món, {0}% ra thêm món thứ 2):", cf.tiLeMonHaiChung)).Append('\n').Append(Ruot(cf.ruotChung));
        sb.Append(L.T("<b>Bánh Dày</b> (ra 1 món):")).Append('\n').Append(Ruot(cf.ruotDay)).Append('\n');
        sb.Append(L.T("<b>Lì Xì Đỏ</b> (chỉ có trong bánh chưng):")).Append('\n').Append(LiXi(cf.liXiDo));
        sb.Append(L.T("<b>Lì Xì Vàng</b> (chỉ từ cây đào):")).Append('\n').Append(LiXi(cf.liXiVang)).Append('\n');

        sb.Append(Tieu(L.T("5. Đổi quà ở quầy")));
        foreach (var mon in cf.quay)
            sb.Append("• ").Append(TenMon(mon.ten)).Append(L.F(": {0} điểm", mon.diem)).Append(mon.laThuCuoi ? L.T(" (chỉ số ngẫu nhiên lúc nhận)") : "").Append('\n');
        sb.Append('\n');

        sb.Append(Tieu(L.T("6. Treo lộc cây mai · Quà đua top"))).Append(L.F(
            "Lì Xì Vàng = {0} lộc, Lì Xì Đỏ = {1} lộc. Treo rồi thì không mở được nữa. Bảng xếp hạng xem ở thẻ Cây mai.",
            cf.locVang, cf.locDo)).Append('\n');
        sb.Append(L.T("<b>Quà top (gửi qua thư khi hết sự kiện):</b>")).Append('\n');
        // A tier whose start and end ranks are equal is shown as a single rank; otherwise it is
        // shown as a range.
        foreach (var hang in cf.top)
            sb.Append("   • ").Append(hang.tu == hang.den ? L.F("Hạng {0}", hang.tu) : L.F("Hạng {0}–{1}", hang.tu, hang.den))
              .Append(L.F(": <color=#FFD24A>{0} Kim Cương</color> + {1:N0} xu (cần ít nhất {2} lộc để nhận phần Kim Cương)", hang.kc, hang.xu, hang.locToiThieu)).Append('\n');
        sb.Append(L.F("   • Ngoài top 100, từ {0} lộc: {1:N0} xu", cf.locAnUi, cf.xuAnUi)).Append("\n\n");

        sb.Append(Tieu(L.T("Lưu ý"))).Append(L.T("Nguyên liệu, bánh, lì xì và điểm sẽ biến mất khi hết sự kiện. Mọi thứ mở ra từ bánh, lì xì và đồ đổi ở quầy được giữ vĩnh viễn. Đồ Tết không tặng, không cất rương được."));
        return sb.ToString();
    }

    /// <summary>
    /// Gives "count name" pairs joined by " + ", and an empty string for an empty recipe.
    /// </summary>
    static string CongThuc(List<SuKienTetConfig.NguyenLieu> ct)
    {
        var a = new List<string>();
        foreach (var n in ct) a.Add(string.Format("{0} {1}", n.so, TenMon(n.ten)));
        return string.Join(" + ", a);
    }
    /// <summary>
    /// Maps a reward group code to a display label; an unknown code is shown as the raw code.
    /// </summary>
    static string TenNhom(SuKienTetConfig.NhomRuot n)
    {
        switch (n.ma)
        {
            case "hoa": return L.F("Hoa ×{0} (1 trong {1} loài)", n.soLuong, n.mon.Count);
            case "goi_tiep": return L.T("Nguyên liệu gói tiếp: ") + CongThuc(n.goiTiep);
            case "li_xi_do": return L.T("Lì Xì Đỏ");
            case "nhuom": return L.T("Thuốc Nhuộm Thú (8 màu)");
            case "day": return L.T("Cuộn Dây Màu (Cầu Vồng hiếm hơn)");
            case "vat_nuoi": return L.F("Sản phẩm vật nuôi ×{0}", n.soLuong);
            case "do_mo": return L.F("Đồ mỏ ×{0}", n.soLuong);
            case "keo": return L.T("Kẹo thú cưỡi");
            case "suu_tam": return L.T("Đồ sưu tầm Tết (7 loại)");
            case "da": return L.T("Đá Thăng Sao");
            case "ve": return L.T("Vé Giảm Tội Ác / Vé Dịch Chuyển");
            default: return n.ma;
        }
    }
    /// <summary>
    /// One bullet line per group, with the chance formatted "0.##", so 12.5 shows as 12.5 and 10 as
    /// 10.
    /// </summary>
    static string Ruot(List<SuKienTetConfig.NhomRuot> bang)
    {
        var sb = new StringBuilder();
        foreach (var n in bang) sb.Append("   • ").Append(TenNhom(n)).Append(": ").Append(n.tiLe.ToString("0.##")).Append("%\n");
        return sb.ToString();
    }
    /// <summary>
    /// Each tier shows diamonds when kc is above 0, otherwise coins, followed by its chance. All
    /// tiers share one indented line.
    /// </summary>
    static string LiXi(List<SuKienTetConfig.MocLiXi> bang)
    {
        var a = new List<string>();
        foreach (var m in bang) a.Add((m.kc > 0 ? L.F("{0} KC", m.kc) : L.F("{0:N0} xu", m.xu)) + " " + m.tiLe.ToString("0.##") + "%");
        return "   " + string.Join(" · ", a) + "\n";
    }

    // ════════════════════════════════════════════════  BẢNG ADMIN
    public static void MoAdmin()
    {
        // Unlike Mo, this does not check that the event is running. It replaces any open admin
        // panel and resets the day count to the configured default each time.
        var ui = Lay();
        if (ui.bangAdmin != null) Destroy(ui.bangAdmin);
        ui.soNgayAdmin = SuKienTetConfig.Lay().soNgayMacDinh;

        // The close callback destroys only the admin panel; the main window stays open.
        var khung = GiaoDienChung.DungBang(ui.transform, "BangAdminTet", "Admin · Sự Kiện Tết", new Vector2(900f, 600f), 980, () =>
        {
            if (ui.bangAdmin != null) Destroy(ui.bangAdmin);
        }, out ui.bangAdmin);

        ui.chuAdmin = GiaoDienChung.Chu(khung, "TrangThai", "Đang hỏi máy chủ…", new Vector2(0f, 140f), new Vector2(820f, 130f), 22f, GiaoDienChung.C_CHU);
        GiaoDienChung.Chu(khung, "NhanNgay", "Số ngày:", new Vector2(-300f, 40f), new Vector2(160f, 50f), 24f, GiaoDienChung.C_CHU, TextAlignmentOptions.Right);
        Nut(khung, "Tru10", "−10", new Vector2(-170f, 40f), new Vector2(80f, 52f), () => ui.DoiNgay(-10), 22f);
        Nut(khung, "Tru1", "−1", new Vector2(-90f, 40f), new Vector2(70f, 52f), () => ui.DoiNgay(-1), 22f);
        ui.chuSoNgay = GiaoDienChung.Chu(khung, "SoNgay", ui.soNgayAdmin.ToString(), new Vector2(0f, 40f), new Vector2(100f, 52f), 30f, GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Center, true);
        Nut(khung, "Cong1", "+1", new Vector2(90f, 40f), new Vector2(70f, 52f), () => ui.DoiNgay(+1), 22f);
        Nut(khung, "Cong10", "+10", new Vector2(170f, 40f), new Vector2(80f, 52f), () => ui.DoiNgay(+10), 22f);

        // Codes 1 and 2 send the current day count; code 0 asks for status. The reply is expected
        // through HienAdmin.
        Nut(khung, "Bat", "Bật sự kiện", new Vector2(-300f, -60f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdSkAdmin(1, ui.soNgayAdmin, ""), 22f);
        Nut(khung, "GiaHan", "Gia hạn số ngày", new Vector2(0f, -60f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdSkAdmin(2, ui.soNgayAdmin, ""), 22f);
        Nut(khung, "XemLai", "Xem trạng thái", new Vector2(300f, -60f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdSkAdmin(0, 0, ""), 22f);

        // The end and cancel buttons only arm a confirmation; XacNhan sends the command on the
        // second press.
        Nut(khung, "KetThuc", "Kết thúc + phát quà", new Vector2(-170f, -150f), new Vector2(300f, 60f), () => ui.XacNhan(3), 22f);
        Nut(khung, "Huy", "Huỷ (không phát quà)", new Vector2(170f, -150f), new Vector2(300f, 60f), () => ui.XacNhan(4), 22f);

        GiaoDienChung.Chu(khung, "Luu", "Kết thúc / Huỷ phải bấm 2 lần trong 5 giây.", new Vector2(0f, -215f), new Vector2(820f, 36f), 18f, GiaoDienChung.C_PHU);

        // Asks for status as soon as the panel opens, which replaces the "Đang hỏi máy chủ…" text
        // when the reply arrives.
        PlayerStats.Instance?.CmdSkAdmin(0, 0, "");
    }

    void DoiNgay(int d)
    {
        // Keeps the count within 1 to 120; for example, 115 plus 10 gives 120.
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>
    /// The first press of a command arms it for 5 unscaled seconds and shows a warning. A second
    /// press of the same command before the deadline sends it and disarms it. Pressing the other
    /// command instead re-arms for that one.
    /// </summary>
    void XacNhan(int lenh)
    {
        if (lenhXacNhan == lenh && Time.unscaledTime < xacNhanDen)
        {
            lenhXacNhan = 0;
            // Code 4 is sent with the extra argument "HUY"; code 3 is sent with an empty string.
            PlayerStats.Instance?.CmdSkAdmin(lenh, 0, lenh == 4 ? "HUY" : "");
            return;
        }
        lenhXacNhan = lenh;
        xacNhanDen = Time.unscaledTime + 5f;
        if (chuAdmin != null) chuAdmin.text = lenh == 3
            ? "Bấm lần nữa để KẾT THÚC và gửi quà top cây mai."
            : "Bấm lần nữa để HUỶ sự kiện (KHÔNG phát quà).";
    }

    /// <summary>
    /// After the admin panel is destroyed, Unity's null check on chuAdmin returns true, so replies
    /// then appear as an info notice instead.
    /// </summary>
    public static void HienAdmin(string cau)
    {
        if (inst != null && inst.chuAdmin != null) inst.chuAdmin.text = cau;
        else GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
