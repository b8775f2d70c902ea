/*
 * Builds three panels for the crab event entirely in code, all parented under one hidden,
 * scene-persistent instance: a tabbed main panel, a rock-paper-scissors panel aimed at the crab,
 * and an admin panel. Lay creates that instance lazily. It also subscribes once to
 * CuaKenhClient.DoiDuLieu and CuaKenhVe.DoiCua, so incoming data redraws the open main tab and
 * refreshes the game panel. Every value shown is read from the static CuaKenhClient, CuaKenhVe and
 * CuaKenhConfig, and every player action is sent as a PlayerStats command. The only client value
 * written here is the local cooldown CuaKenhClient.HanChoi. Update polls timers: it refreshes the
 * header each second, re-requests data every 20 seconds while a panel is open, and drives the game
 * panel's cooldown text and automatic closing.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Hè Cua Kềnh: bảng Cô Bán Kem (kem · quầy đổi · hạng · cách chơi), bảng Oẳn Tù Xì chiếu cua,
/// và bảng Admin (bắt đầu / kết thúc sự kiện, thử gọi cua). Tất cả dựng code, không cần prefab.</summary>
public class CuaKenhUI : MonoBehaviour
{
    /// <summary>
    /// Ordering value handed to GiaoDienChung.DungBang for the main panel; the game and admin
    /// panels pass 965 and 980 in the same argument slot.
    /// </summary>
    const int THU_TU = 960;
    /// <summary>
    /// The single instance, set only by Lay; the static event handlers and static entry points
    /// check it for null before touching any panel.
    /// </summary>
    static CuaKenhUI inst;

    // bảng chính
    GameObject bang;
    /// <summary>
    /// Frame returned by DungBang for the main panel; VeNoiDung does nothing while it is null, i.e.
    /// before the panel has ever been built.
    /// </summary>
    RectTransform khung;
    /// <summary>
    /// Content box that VeNoiDung destroys and recreates on every redraw, so each tab draws into an
    /// empty container.
    /// </summary>
    RectTransform noiDung;
    /// <summary>
    /// Frame of the game panel, the parent for every widget DungChoi creates.
    /// </summary>
    RectTransform khungChoi;
    /// <summary>
    /// Header line under the tabs, rewritten by VeNoiDung and once per second by Update.
    /// </summary>
    TextMeshProUGUI dongTren;
    /// <summary>
    /// Image of each tab button, index-matched to TEN_THE so VeNoiDung can highlight the one equal
    /// to the selected tab.
    /// </summary>
    readonly List<Image> nutThe = new List<Image>();
    /// <summary>
    /// Tab labels; position in this array is the value stored in the selected-tab field and
    /// switched on in VeNoiDung.
    /// </summary>
    static readonly string[] TEN_THE = { "Kem & Cua", "Quầy đổi", "Xếp hạng", "Hướng dẫn" };
    /// <summary>
    /// Selected tab, 0 to 3; any other value falls to the guide tab in VeNoiDung. It lives on the
    /// persistent instance, so reopening with the default argument returns to the last tab.
    /// </summary>
    int the;
    /// <summary>
    /// Unscaled time at which Update next rewrites the header text.
    /// </summary>
    float henDem;
    /// <summary>
    /// Unscaled time at which Update next sends a data request while either panel is open.
    /// </summary>
    float henXin;

    // bảng oẳn tù xì
    GameObject bangChoi;
    /// <summary>
    /// Game panel widgets, assigned in DungChoi and refreshed by CapNhatChoi; each use is
    /// null-checked because CapNhatChoi can run from events at any time.
    /// </summary>
    Image choiCua, choiThanh, anhTayToi, anhTayCua;
    TextMeshProUGUI choiMau, choiKem, choiKq, choiDem, choiHoi;
    Button nutAn;
    /// <summary>
    /// The three hand buttons in the same order as the hand sprites, so Update can enable or
    /// disable them together.
    /// </summary>
    readonly Button[] nutTay = new Button[3];
    static Sprite[] anhTay;  // index 0 KÉO, 1 BÚA, 2 BAO

    // bảng admin
    GameObject bangAdmin;
    TextMeshProUGUI chuAdmin, chuSoNgay;
    /// <summary>
    /// Day count sent with the start and extend admin commands; MoAdmin resets it from config and
    /// DoiNgay keeps it within 1 to 120.
    /// </summary>
    int soNgayAdmin = 15;
    /// <summary>
    /// Deadline for the second click that confirms ending the event; 0 means no confirmation is
    /// pending.
    /// </summary>
    float xacNhanDen;

    /// <summary>
    /// Returns the instance, creating it on first use. The handlers it registers read the static
    /// field rather than a captured reference and return early when it is null.
    /// </summary>
    static CuaKenhUI Lay()
    {
        if (inst != null) return inst;
        var o = new GameObject("[CuaKenhUI]");
        // Keeps the host object across scene loads; DongNeuMo is the explicit way to close the
        // panels when play exits.
        DontDestroyOnLoad(o);
        inst = o.AddComponent<CuaKenhUI>();
        // Data change: redraw the main panel only if it is open; CapNhatChoi returns by itself
        // when the game panel is closed.
        CuaKenhClient.DoiDuLieu += () =>
        {
            if (inst == null) return;
            if (inst.bang != null) inst.VeNoiDung();
            inst.CapNhatChoi();
        };
        // Crab state change only affects the game panel.
        CuaKenhVe.DoiCua += () => { if (inst != null) inst.CapNhatChoi(); };
        return inst;
    }

    /// <summary>Mở bảng Cô Bán Kem. theMo: 0 kem, 1 quầy đổi, 2 hạng, 3 hướng dẫn (-1 giữ nguyên thẻ cũ).</summary>
    public static void Mo(int theMo = -1)
    {
        // Nothing is built while the event is not running; the player only gets a warning notice.
        if (!CuaKenhClient.DangChay) { GameNotice.Show(L.T("Sự kiện Cua Kềnh chưa diễn ra."), GameNotice.Kind.Warn); return; }
        var ui = Lay();
        // A negative argument keeps whatever tab was selected last time.
        if (theMo >= 0) ui.the = theMo;
        // DungBang destroys any existing main panel first, so calling Mo while it is open rebuilds
        // it instead of stacking a second copy.
        ui.DungBang();
        // Xin dữ liệu mới nhất; bảng tự vẽ khi đáp về.
        PlayerStats.Instance?.CmdCkXin(true);
    }

    /// <summary>Đóng các bảng khi màn chơi thoát.</summary>
    public static void DongNeuMo()
    {
        // Closes only the main and game panels; the admin panel is left as it is.
        if (inst == null) return;
        if (inst.bang != null) { Destroy(inst.bang); inst.bang = null; }
        if (inst.bangChoi != null) { Destroy(inst.bangChoi); inst.bangChoi = null; }
    }

    /// <summary>
    /// Loads the three hand sprites on the first call and caches them statically. An index outside
    /// 0 to 2, for example -1 or 3, returns null, and callers then disable the image.
    /// </summary>
    static Sprite AnhTay(int t)
    {
        if (anhTay == null)
            anhTay = new[]
            {
                Resources.Load<Sprite>("CuaKenh/tay_keo"),
                Resources.Load<Sprite>("CuaKenh/tay_bua"),
                Resources.Load<Sprite>("CuaKenh/tay_bao"),
            };
        return t >= 0 && t < 3 ? anhTay[t] : null;
    }

    /// <summary>
    /// Name of a hand, taken from CuaKenhConfig.TenTay and passed through L.T.
    /// </summary>
    static string TenTay(int t) => L.T(CuaKenhConfig.TenTay(t));

    // ================= BẢNG CHÍNH =================

    void DungBang()
    {
        // Replaces any previous main panel instead of opening a second one.
        if (bang != null) Destroy(bang);
        // The close callback destroys the root and clears the field, which stops Update's timers
        // and the data-change redraw for this panel.
        khung = GiaoDienChung.DungBang(transform, "BangCoBanKem", L.T("Cô Bán Kem · Cua Kềnh Say Nắng"), new Vector2(1180f, 800f),
            THU_TU, () => { if (bang != null) Destroy(bang); bang = null; }, out bang);
        // The old tab Images were destroyed with the previous panel, so the list must be refilled
        // from scratch.
        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // Copy of the loop index so each click handler captures its own tab number rather than
            // the shared loop variable.
            int ii = i;
            // Four 260-wide buttons spaced 280 apart, centred at x = -420, -140, 140 and 420.
            var nut = GiaoDienChung.NutVang(khung, "The" + i, L.T(TEN_THE[i]), new Vector2(-420f + i * 280f, 290f),
                new Vector2(260f, 62f), 24f, out _);
            nut.onClick.AddListener(() =>
            {
                the = ii;
                VeNoiDung();
                GameAudioManager.Play("ui_click", 1f, 1f);
                // Switching to the ranking tab asks for fresh data with the flag set to true, the
                // same flag Update sends only while ranking is shown.
                if (ii == 2) PlayerStats.Instance?.CmdCkXin(true);
            });
            nutThe.Add(nut.GetComponent<Image>());
        }
        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0f, 228f), new Vector2(1080f, 40f), 24f, GiaoDienChung.C_CHU,
            TextAlignmentOptions.Center, false);
        // Draws the current tab and header immediately; the server reply requested in Mo triggers
        // another redraw through DoiDuLieu.
        VeNoiDung();
        GameAudioManager.Play("ui_open", 1f, 1f);
    }

    /// <summary>
    /// Uses unscaled time throughout, so timers keep running while the game's time scale is 0.
    /// </summary>
    void Update()
    {
        // Header refresh at most once per second, which keeps the remaining-time text in DongTren
        // current.
        if (bang != null && Time.unscaledTime >= henDem)
        {
            henDem = Time.unscaledTime + 1f;
            if (dongTren != null) dongTren.text = DongTren();
        }
        // Periodic request every 20 seconds while either panel is open; the first one fires on the
        // first frame because the deadline starts at 0.
        if ((bang != null || bangChoi != null) && Time.unscaledTime >= henXin)
        {
            henXin = Time.unscaledTime + 20f;
            // The flag is true only when the main panel is open on the ranking tab.
            PlayerStats.Instance?.CmdCkXin(bang != null && the == 2);
        }
        // Đồng hồ mời tay của bảng oẳn tù xì
        if (bangChoi != null)
        {
            // Seconds left on the local cooldown. For example, with giayMoiVan 5 and a click at t
            // = 100, HanChoi is 105, so at t = 102.5 this is 2.5 and the prompt shows 2.5 seconds.
            float con = CuaKenhClient.HanChoi - Time.unscaledTime;
            bool cho = con > 0f;
            // Hand buttons are usable only when the cooldown has expired and the crab is still
            // alive.
            foreach (var b in nutTay)
                if (b != null) b.interactable = !cho && CuaKenhVe.Song;
            if (choiHoi != null)
                choiHoi.text = cho ? L.F("Ván sau sau {0:0.0} giây", con)
                                   : (CuaKenhVe.Song ? L.T("Chọn Kéo, Búa hoặc Bao!") : "");
            // Cua đã thôi nổi giận → thu bảng sau khi xem kết quả một lúc
            if (!CuaKenhVe.Song && Time.unscaledTime - CuaKenhClient.LucKetQua > 3f) { Destroy(bangChoi); bangChoi = null; }
        }
    }

    /// <summary>
    /// Header text: time left, current points and event total, with the rank appended only when
    /// Hang is above 0.
    /// </summary>
    static string DongTren() =>
        L.F("Hè Cua Kềnh · {0} · Điểm: <b>{1}</b> · Tổng: {2}",
            CuaKenhClient.ChuConLai(), CuaKenhClient.Diem, CuaKenhClient.Tong)
        + (CuaKenhClient.Hang > 0 ? L.F(" · Hạng {0}", CuaKenhClient.Hang) : "");

    /// <summary>
    /// Redraws the selected tab. This path runs on tab clicks and on every data change while the
    /// main panel is open.
    /// </summary>
    void VeNoiDung()
    {
        // Data events can arrive before the panel exists; in that case there is nothing to draw
        // into.
        if (khung == null) return;
        // Marks only the button whose index equals the selected tab.
        for (int i = 0; i < nutThe.Count; i++)
            if (nutThe[i] != null) GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null) dongTren.text = DongTren();
        // Removes the previous tab's widgets so tabs never overlap.
        if (noiDung != null) Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0f, -85f), new Vector2(1100f, 580f));
        switch (the)
        {
            case 0: VeKem(); break;
            case 1: VeQuay(); break;
            case 2: VeHang(); break;
            default: VeHuongDan(); break;
        }
    }

    // ---------------- thẻ 1: Kem & Cua ----------------

    static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, System.Action bam, float coChu = 22f)
    {
        // Wraps NutVang: the click runs the given action (null is allowed) and then plays the
        // click sound.
        var b = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out var t);
        b.onClick.AddListener(() =>
        {
            bam?.Invoke();
            GameAudioManager.Play("ui_click", 1f, 1f);
        });
        return b;
    }

    /// <summary>Chữ trong khung, tự co cỡ nếu dài.</summary>
    static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, float coChu,
                               Color mau, TextAlignmentOptions canh = TextAlignmentOptions.Center, bool dam = false)
    {
        // Enables auto-sizing between min(12, coChu) and coChu. For example, coChu 17 lets text
        // shrink from 17 down to 12, while coChu 10 fixes it at 10.
        var c = GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, dam);
        c.enableAutoSizing = true;
        c.fontSizeMin = Mathf.Min(12f, coChu);
        c.fontSizeMax = coChu;
        return c;
    }

    // Icon của vật phẩm tìm theo tên file
    static Image Icon(Transform cha, string ten, string file, Vector2 tam, float co)
    {
        // Looks up the item by its file name; when the item or its icon is missing, the image is
        // disabled instead of drawing an empty Image.
        var mon = ItemData.FindItem(file);
        var im = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co), mon != null ? mon.icon : null, Color.white, false);
        im.preserveAspect = true;
        im.raycastTarget = false;
        im.enabled = mon != null && mon.icon != null;
        return im;
    }

    /// <summary>
    /// Shows the item's name through L.T, or the raw file name when no item is found.
    /// </summary>
    static string TenMon(string f)
    {
        var mon = ItemData.FindItem(f);
        return mon != null ? L.T(mon.itemName) : f;
    }

    /// <summary>
    /// Ice-cream tab: the left column covers the player's ice cream and the daily claim, and the
    /// right column covers the crab schedule, today's counters and the rules, all from config.
    /// </summary>
    void VeKem()
    {
        var cf = CuaKenhConfig.Lay();
        var trai = GiaoDienChung.Khung(noiDung, "Kem", new Vector2(-280f, 0f), new Vector2(530f, 570f));
        Icon(trai, "IconKem", "HE_kem_que", new Vector2(0f, 175f), 120f);
        Chu(trai, "Co", L.F("Kem Que trong ba lô: <b>{0}</b>", CuaKenhClient.KemTrongBaLo()),
            new Vector2(0f, 85f), new Vector2(480f, 40f), 24f, GiaoDienChung.TD, dam: true);
        // The label and interactable state both follow DaNhanKem. The click only sends the
        // command; the button changes after new data arrives and redraws the tab.
        Nut(trai, "Nhan", CuaKenhClient.DaNhanKem
                ? L.T("Hôm nay đã nhận")
                : L.F("Nhận {0} kem hôm nay", cf.kemMienPhi),
            new Vector2(0f, 20f), new Vector2(340f, 64f), () => PlayerStats.Instance?.CmdCkNhanKem(), 23f)
            .interactable = !CuaKenhClient.DaNhanKem;
        // Today's drops from harvesting and fishing, shown against their daily caps in config.
        Chu(trai, "Roi", L.F("Kem rơi hôm nay: thu hoạch {0}/{1} · câu cá {2}/{3}",
                CuaKenhClient.KemTH, cf.tranKemThuHoach, CuaKenhClient.KemCa, cf.tranKemCauCa),
            new Vector2(0f, -55f), new Vector2(480f, 34f), 18f, GiaoDienChung.KEM);
        Chu(trai, "Ghi", L.F("Tự tay thu hoạch ({0:0}%) và câu cá ({1:0}%) có thể rơi kem." +
                             " Kem tự ăn được: +{2:0} máu / que. Kem không bán, hết sự kiện sẽ tan chảy.",
                cf.phanTramKemThuHoach, cf.phanTramKemCauCa, cf.mauMoiKem),
            new Vector2(0f, -140f), new Vector2(480f, 110f), 17f, GiaoDienChung.C_PHU);

        var phai = GiaoDienChung.Khung(noiDung, "Cua", new Vector2(280f, 0f), new Vector2(530f, 570f));
        // Crab picture for state 0, disabled when that sprite is missing.
        var anhCua = GiaoDienChung.Anh(phai, "AnhCua", new Vector2(0f, 170f), new Vector2(200f, 150f), CuaKenhVe.AnhCua(0), Color.white, false);
        anhCua.preserveAspect = true;
        anhCua.raycastTarget = false;
        anhCua.enabled = anhCua.sprite != null;
        Chu(phai, "Gio", L.F("Cua Kềnh bò lên <b>quảng trường Thành Phố</b> lúc {0}",
                CuaKenhClient.ChuKhungGio()),
            new Vector2(0f, 70f), new Vector2(480f, 60f), 20f, GiaoDienChung.TD);
        Chu(phai, "Dem", L.F("Hôm nay: cho ăn {0}/{1} · oẳn tù xì {2}/{3}",
                CuaKenhClient.An, cf.anToiDaNgay, CuaKenhClient.Choi, cf.choiToiDaNgay),
            new Vector2(0f, 15f), new Vector2(480f, 34f), 19f, GiaoDienChung.C_NHAN);
        Chu(phai, "Cach", L.F("• Cho ăn {0} kem: cua −{1} giận, +{2} điểm, cua thôi kẹp bạn.\n" +
                              "• Oẳn tù xì: thắng cua −{3} giận, +{4} điểm · thua −{5:0} máu.\n" +
                              "• Ra đòn cuối bằng oẳn tù xì: Rương Cua Vàng!",
                cf.kemMoiLan, cf.giamGianAn, cf.diemAn, cf.giamGianThang, cf.diemThang, cf.matMauThua),
            new Vector2(0f, -110f), new Vector2(480f, 160f), 17f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
    }

    // ---------------- thẻ 2: Quầy đổi ----------------

    void VeQuay()
    {
        // Exchange tab: a scrolling grid of the config's exchange items with five cells per row.
        var cf = CuaKenhConfig.Lay();
        var khung0 = GiaoDienChung.Khung(noiDung, "Quay", Vector2.zero, new Vector2(1090f, 570f));
        Chu(khung0, "Diem", L.F("Điểm đang có: <b>{0}</b> (đổi quà không trừ điểm top)", CuaKenhClient.Diem),
            new Vector2(0f, 250f), new Vector2(1000f, 44f), 24f, GiaoDienChung.TD, dam: true);

        // 5 món mỗi hàng; lưới xếp dưới dòng điểm, nếu nhiều hàng thì cuộn.
        var dsQuay = cf.quay;
        // Scroll content whose height must be set by hand below, since the cells are placed at
        // absolute offsets.
        var cuon = SuKienTetUI.TaoCuon(khung0, 16f, 34f, 62f, 12f);
        // A row is 5 × 196 + 4 × 10 = 1020 wide, so an offset of (1034 − 1020) / 2 = 7 centres it.
        float x0 = (1034f - 1020f) / 2f;
        // Ceiling division: 12 items give (12 + 4) / 5 = 3 rows, and 0 items give 0.
        int soHang = (dsQuay.Count + 5 - 1) / 5;
        // Three rows give 3 × 232 + 2 × 10 + 4 = 720; the last row starts at 2 + 2 × 242 = 486 and
        // ends at 718, inside that height. With no rows the height is 4.
        cuon.sizeDelta = new Vector2(0f, soHang * 232f + Mathf.Max(0, soHang - 1) * 10f + 4f);
        for (int i = 0; i < dsQuay.Count; i++)
        {
            var mon = dsQuay[i];
            int ii = i;
            // Cell placement: item 7 lands in column 2 at x = 7 + 412 = 419 and row 1 at y = 2 +
            // 242 = 244.
            var o = TheTalnetixDanh.TaoKhung(cuon, "O" + i, x0 + (i % 5) * 206f, 2f + (i / 5) * 242f, 196f, 232f);
            var khungO = GiaoDienChung.Khung(o, "Quay" + i, Vector2.zero, new Vector2(196f, 232f));
            Icon(khungO, "Icon", mon.ten, new Vector2(0f, 60f), 80f);
            Chu(khungO, "Ten", TenMon(mon.ten), new Vector2(0f, 0f), new Vector2(172f, 44f), 18f, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            // Price label by kind: 0 adds the random-stats note, 1 is a plain price, and any other
            // kind is priced per item.
            string gia = mon.kieu == 0 ? L.F("{0} điểm · chỉ số ngẫu nhiên", mon.diem)
                      : mon.kieu == 1 ? L.F("{0} điểm", mon.diem)
                                      : L.F("{0} điểm / món", mon.diem);
            Chu(khungO, "Gia", gia, new Vector2(0f, -36f), new Vector2(172f, 30f), 15f, GiaoDienChung.TD);
            // Affordability here only sets whether the button can be clicked; the command carries
            // the item index and quantity.
            bool du = CuaKenhClient.Diem >= mon.diem;
            // Kinds other than 2 get one button; kind 2 gets ×1 and ×10 buttons, and ×10 needs ten
            // times the price, so a price of 30 needs 300 points.
            if (mon.kieu != 2)
            {
                Nut(khungO, "Doi", L.T("Đổi"), new Vector2(0f, -84f), new Vector2(150f, 48f),
                    () => PlayerStats.Instance?.CmdCkDoi(ii, 1), 20f).interactable = du;
            }
            else
            {
                Nut(khungO, "Doi1", "×1", new Vector2(-46f, -84f), new Vector2(84f, 48f),
                    () => PlayerStats.Instance?.CmdCkDoi(ii, 1), 20f).interactable = du;
                Nut(khungO, "Doi10", "×10", new Vector2(46f, -84f), new Vector2(84f, 48f),
                    () => PlayerStats.Instance?.CmdCkDoi(ii, 10), 20f).interactable = CuaKenhClient.Diem >= mon.diem * 10;
            }
        }
    }

    // ---------------- thẻ 3: Xếp hạng (có hình + hạng) ----------------

    void VeHang()
    {
        // Ranking tab: one row per name in TopTen, with a medal or rank number, character preview,
        // name, reward for that rank and score.
        var cf = CuaKenhConfig.Lay();
        // Danh sách tên cần xin ngoại hình.
        var chips = new List<string>();
        // Empty when there is no local player, which makes the own-row check below false for every
        // row.
        string tenMinh = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";

        var khung0 = GiaoDienChung.Khung(noiDung, "Cot", Vector2.zero, new Vector2(1090f, 570f));
        Chu(khung0, "TieuDe", L.T("Top tổng điểm cả sự kiện · quà gửi thư khi kết thúc"),
            new Vector2(0f, 248f), new Vector2(1000f, 44f), 24f, GiaoDienChung.TD, dam: true);

        var ten = CuaKenhClient.TopTen;
        var so = CuaKenhClient.TopSo;
        // An empty list means either no data yet or nobody has scored; CoSoLieu picks which
        // message to show.
        if (ten.Length == 0)
        {
            Chu(khung0, "Trong", CuaKenhClient.CoSoLieu
                ? L.T("Chưa ai có điểm — hạ hỏa Cua Kềnh đi nào!")
                : L.T("Đang tải…"),
                Vector2.zero, new Vector2(800f, 80f), 22f, GiaoDienChung.KEM);
            return;
        }
        var cuon = SuKienTetUI.TaoCuon(khung0, 14f, 32f, 66f, 14f);
        // Row width is the frame width minus 52, i.e. 1038.
        const float RONG_HANG = 1090f - 52f;
        // Each row takes 80: a 74-high row plus a 6 gap.
        cuon.sizeDelta = new Vector2(0f, ten.Length * 80f);
        for (int i = 0; i < ten.Length; i++)
        {
            int hang = i + 1;
            // Own row: gets the "(bạn)" suffix and a different colour.
            bool la = !string.IsNullOrEmpty(tenMinh) && ten[i] == tenMinh;
            var o = TheTalnetixDanh.TaoKhung(cuon, "Hang" + hang, 0f, i * 80f, RONG_HANG, 74f);
            var khungO = GiaoDienChung.Khung(o, "Dong", Vector2.zero, new Vector2(RONG_HANG, 74f));
            // Inner edges at ±516 relative to the row centre, used to pin the rank on the left and
            // the score on the right.
            float bienTrai = -(RONG_HANG - 6f) / 2f;
            float bienPhai = (RONG_HANG - 6f) / 2f;

            // When a medal sprite exists for the rank, the number is drawn on it; otherwise a
            // coloured "#rank" text is shown.
            var huyChuong = TheTalnetixDanh.HuyChuong(hang);
            if (huyChuong != null)
            {
                // Ranks 1 to 3 get a 46×46 medal with a plain number; other ranks get a 50×30
                // badge with a "#" prefix.
                bool to = hang <= 3;
                var h = GiaoDienChung.Anh(khungO, "Huy", new Vector2(bienTrai + 32f, 0f),
                    to ? new Vector2(46f, 46f) : new Vector2(50f, 30f), huyChuong, Color.white, false);
                h.preserveAspect = true;
                GiaoDienChung.Chu(h.transform, "So", to ? hang.ToString() : "#" + hang, to ? new Vector2(0f, -4f) : Vector2.zero,
                    new Vector2(50f, 30f), to ? 18f : 15f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, true).color = GiaoDienChung.C_CHU;
            }
            else
            {
                Chu(khungO, "So", "#" + hang, new Vector2(bienTrai + 32f, 0f), new Vector2(56f, 40f), 22f,
                    TheTalnetixDanh.MauHang(hang), dam: true);
            }

            // Hình nhân vật
            var p = TheTalnetixDanh.TaoKhung(khungO, "Hinh", 62f, 2f, 60f, 64f);
            // Clips the character preview to its 60×64 cell.
            p.gameObject.AddComponent<RectMask2D>();
            var bong = p.gameObject.AddComponent<HinhNhanVatUI>();
            bong.KhoiTao(28f, new Vector2(0f, 32.4f));
            // Attaches the named player's appearance to the preview and records the name in the
            // request list.
            TheTalnetixDanh.GanTheoTen(bong, ten[i], chips, false);

            // Tên người chơi, căn trái.
            var chuTen = GiaoDienChung.Chu(khungO, "Ten", la ? L.F("{0} (bạn)", ten[i]) : ten[i], new Vector2(bienTrai + 132f + 150f, 0f),
                new Vector2(300f, 40f), 23f,
                la ? GiaoDienChung.TD : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            // Long names shrink from 23 down to 13 and are then cut with an ellipsis on a single
            // line.
            chuTen.enableAutoSizing = true;
            chuTen.fontSizeMin = 13f;
            chuTen.fontSizeMax = 23f;
            chuTen.textWrappingMode = TextWrappingModes.NoWrap;
            chuTen.overflowMode = TextOverflowModes.Ellipsis;
            // Reward for this rank from config; no matching entry leaves the reward text empty.
            var hv = cf.HangCua(hang);
            Chu(khungO, "Qua", hv != null ? L.F("{0} KC + {1:N0} xu", hv.kc, hv.xu) : "", new Vector2(130f, 0f),
                new Vector2(300f, 34f), 18f, GiaoDienChung.C_NHAN, TextAlignmentOptions.Left);
            // Điểm nằm sát mép phải
            Chu(khungO, "Diem", L.F("{0:N0} điểm", i < so.Length ? so[i] : 0),
                new Vector2(bienPhai - 80f, 0f), new Vector2(150f, 40f), 23f, hang <= 3 ? TheTalnetixDanh.MauHang(hang) : GiaoDienChung.TD,
                TextAlignmentOptions.Right, true);
        }

        // One request for all collected names, sent after every row exists.
        TheTalnetixDanh.XinNgoaiHinhCho(chips);
    }

    // ---------------- thẻ 4: Hướng dẫn ----------------

    void VeHuongDan()
    {
        // Guide tab: a single text block inside a scroll area, sized to its measured height.
        var cuon = SuKienTetUI.TaoCuon(GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1090f, 570f)), 34f, 38f, 24f, 24f);
        var hd = GiaoDienChung.Chu(cuon, "Chu", ChuHuongDan(), Vector2.zero, new Vector2(100f, 100f), 19f, GiaoDienChung.KEM,
            TextAlignmentOptions.TopLeft, false);
        hd.lineSpacing = 6f;
        var r = hd.rectTransform;
        // Top-stretch anchoring so the text grows downward from the top of the scroll content.
        r.anchorMin = new Vector2(0, 1);
        r.anchorMax = new Vector2(1, 1);
        r.pivot = new Vector2(0.5f, 1f);
        r.anchoredPosition = Vector2.zero;
        // Measures the wrapped height at width 1090 − 86 = 1004 and adds 16 of margin; the content
        // is given the same height so scrolling reaches the end.
        float cao = hd.GetPreferredValues(hd.text, 1090f - 86f, 0).y + 16f;
        r.sizeDelta = new Vector2(-8f, cao);
        cuon.sizeDelta = new Vector2(0f, cao);
    }

    /// <summary>
    /// Label for a reward group code; unknown codes are shown as the raw code.
    /// </summary>
    static string TenNhom(SuKienTetConfig.NhomRuot n)
    {
        switch (n.ma)
        {
            case "kem": return L.F("Kem Que ×{0}", n.soLuong);
            case "nhuom": return L.T("Thuốc Nhuộm Thú (8 màu)");
            case "day": return L.T("Cuộn Dây Màu");
            case "vat_nuoi": return L.F("Sản phẩm vật nuôi ×{0}", n.soLuong);
            case "do_mo": return L.F("Đồ mỏ ×{0}", n.soLuong);
            case "ve": return L.T("Vé Giảm Tội Ác / Vé Dịch Chuyển");
            case "hop": return L.T("Hộp quà");
            case "keo": return L.T("Kẹo thú cưỡi");
            // The collectibles label counts the entries in the group's item list, not its
            // quantity.
            case "suu_tam": return L.F("Đồ sưu tầm Hè ({0} loại)", n.mon.Count);
            case "da": return L.T("Đá Thăng Sao");
            default: return n.ma;
        }
    }

    /// <summary>
    /// One bullet line per group, each weight shown as a percentage of the sum of positive weights.
    /// Weights 3 and 1 give 75% and 25%, and 1 of 3 prints as 33.3.
    /// </summary>
    static string Ruot(List<SuKienTetConfig.NhomRuot> bang)
    {
        var sb = new System.Text.StringBuilder();
        float tong = 0;
        // The 0.001 floor in the division avoids dividing by zero for an empty list or an all-zero
        // table; all-zero weights then print 0%.
        foreach (var n in bang) tong += Mathf.Max(0f, n.tiLe);
        foreach (var n in bang)
            sb.Append("   • ").Append(TenNhom(n)).Append(": ").Append((n.tiLe / Mathf.Max(0.001f, tong) * 100f).ToString("0.#")).Append("%\n");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the guide from config in six numbered sections, each heading wrapped by H in a bold
    /// colour tag with a trailing newline.
    /// </summary>
    static string ChuHuongDan()
    {
        // Đề mục màu hồng dâu.
        string H(string x) => "<color=#C84F78><b>" + x + "</b></color>\n";
        var cf = CuaKenhConfig.Lay();
        var sb = new System.Text.StringBuilder();
        sb.Append(H(L.T("1. Kem Que"))).Append(L.F(
            "Mỗi ngày nhận {0} kem miễn phí ở Cô Bán Kem. Tự tay thu hoạch ({1:0}%, tối đa {2}/ngày)" +
            " và câu cá ({3:0}%, tối đa {4}/ngày) cũng rơi kem. Kem tự ăn được: +{5:0} máu / que." +
            " Kem không bán bằng xu, không tặng, không cất rương; hết sự kiện kem tan chảy.",
            cf.kemMienPhi, cf.phanTramKemThuHoach, cf.tranKemThuHoach, cf.phanTramKemCauCa,
            cf.tranKemCauCa, cf.mauMoiKem)).Append("\n\n");
        // The crab's respawn delay is shown in minutes by dividing giayHoiSinh by 60.
        sb.Append(H(L.T("2. Cua Kềnh"))).Append(L.F(
            "Cua bò lên quảng trường Thành Phố lúc {0}. Thanh giận chung cả server." +
            " Còn giận thì cứ {1:0} giây kẹp người đứng gần −{2:0} máu (không kẹp người dưới {3:0} máu)." +
            " Ai đã cho cua ăn thì cua thôi kẹp tới lượt sau. Hạ xong, {4} phút sau con mới bò ra (nếu còn trong khung giờ).",
            CuaKenhClient.ChuKhungGio(), cf.giayMoiLanKep, cf.matMauKep, cf.khongKepDuoi, cf.giayHoiSinh / 60)).Append("\n\n");
        sb.Append(H(L.T("3. Cho ăn hoặc oẳn tù xì"))).Append(L.F(
            "Cho ăn: đút đủ {0} kem → cua −{1} giận, +{2} điểm (tối đa {3} lần/ngày).",
            cf.kemMoiLan, cf.giamGianAn, cf.diemAn, cf.anToiDaNgay)).Append('\n').Append(L.F(
            "Oẳn tù xì: miễn phí, mỗi {0:0} giây một ván, tối đa {1} ván/ngày." +
            " Thắng → cua −{2} giận, +{3} điểm. Hoà → không gì. Thua → bạn −{4:0} máu." +
            " Dưới {5:0} máu thì phải ăn hồi máu trước.",
            cf.giayMoiVan, cf.choiToiDaNgay, cf.giamGianThang, cf.diemThang, cf.matMauThua, cf.mauToiThieuChoi)).Append('\n').Append(L.T(
            "Mẹo: mỗi lượt cua có một TẬT. Giơ càng cao = hay ra Kéo · nắm chặt càng = hay ra Búa · xoè càng = hay ra Bao." +
            " Nhìn kỹ dáng cua mà ra tay!")).Append("\n\n");
        sb.Append(H(L.T("4. Hạ hỏa cua"))).Append(L.F(
            "Ra đòn cuối bằng oẳn tù xì → Rương Cua Vàng (có thêm xu / Kim Cương)." +
            " Đòn cuối bằng kem → Rương Cua. Ai góp từ {0} giận trở lên trong lượt đó cũng nhận 1 Rương Cua." +
            " Sau đó {1}–{2} Cua Con chạy tán loạn {3:0} giây — chạm được là có quà nhỏ.",
            cf.gopToiThieu, cf.cuaConIt, cf.cuaConNhieu, cf.giayCuaCon)).Append("\n\n");
        // Chest contents for both chest types, rendered as percentage lines by Ruot.
        sb.Append(H(L.T("5. Rương (giữ mãi, mở được cả sau sự kiện)"))).Append(L.T("<b>Rương Cua</b>")).Append('\n')
          .Append(Ruot(cf.ruotCua));
        sb.Append(L.T("<b>Rương Cua Vàng</b> (thêm 1 lần xu / Kim Cương)")).Append('\n').Append(Ruot(cf.ruotCuaVang)).Append('\n');
        sb.Append(H(L.T("6. Điểm và quà top"))).Append(L.T("Điểm đổi thú cưỡi, bóng / diều, đồ sưu tầm ở Quầy đổi. Đổi quà không làm mất tổng điểm — top xếp theo tổng điểm cả sự kiện, quà gửi thư khi kết thúc:")).Append('\n');
        // A top reward band shows a single rank when tu equals den, otherwise a range.
        foreach (var hv in cf.top) { sb.Append("   • ").Append(hv.tu == hv.den ? L.F("Hạng {0}", hv.tu) : L.F("Hạng {0}–{1}", hv.tu, hv.den)).Append(": ").Append(L.F("{0} KC + {1:N0} xu", hv.kc, hv.xu)).Append('\n'); }
        return sb.ToString();
    }

    // ================= BẢNG OẲN TÙ XÌ =================

    /// <summary>Mở thẳng bảng oẳn tù xì (không qua bảng chính).</summary>
    public static void MoChoi()
    {
        // Opens only while the event is running and the crab is alive; otherwise the call does
        // nothing.
        if (!CuaKenhClient.DangChay || !CuaKenhVe.Song) return;
        Lay().DungChoi();
        PlayerStats.Instance?.CmdCkXin(false);
    }

    /// <summary>
    /// Builds the game panel: crab picture and anger bar, ice cream and feed button, three hand
    /// buttons, a prompt, and a result row.
    /// </summary>
    void DungChoi()
    {
        if (bangChoi != null) Destroy(bangChoi);
        var cf = CuaKenhConfig.Lay();
        // The close callback destroys and clears the root, which stops Update's handling and makes
        // CapNhatChoi return early.
        khungChoi = GiaoDienChung.DungBang(transform, "BangOanTuXi", L.T("Cua Kềnh đang nổi giận!"), new Vector2(980f, 700f),
            965, () => { if (bangChoi != null) Destroy(bangChoi); bangChoi = null; }, out bangChoi);

        // Cua + thanh giận
        choiCua = GiaoDienChung.Anh(khungChoi, "Cua", new Vector2(-300f, 140f), new Vector2(260f, 200f), CuaKenhVe.AnhCua(CuaKenhVe.Tat), Color.white, false);
        choiCua.preserveAspect = true;
        choiCua.raycastTarget = false;
        // Dark 520×34 background behind a 510×24 fill bar, both sliced rounded sprites.
        var nenThanh = GiaoDienChung.Anh(khungChoi, "ThanhNen", new Vector2(130f, 190f), new Vector2(520f, 34f),
            UISpriteFactory.RoundedBackground(), new Color32(70, 40, 30, 255), false);
        nenThanh.type = Image.Type.Sliced;
        nenThanh.raycastTarget = false;
        choiThanh = GiaoDienChung.Anh(khungChoi, "ThanhMau", new Vector2(130f, 190f), new Vector2(510f, 24f),
            UISpriteFactory.RoundedBackground(), new Color32(255, 110, 60, 255), false);
        choiThanh.type = Image.Type.Sliced;
        choiThanh.raycastTarget = false;
        // Thanh teo từ phải: cố định mép trái
        choiThanh.rectTransform.pivot = new Vector2(0f, 0.5f);
        // With the pivot at the left edge, x = -125 equals the fill's original left edge (130 −
        // 510 / 2), so CapNhatChoi can shrink the width while the bar empties from the right.
        choiThanh.rectTransform.anchoredPosition = new Vector2(-125f, 190f);
        choiMau = Chu(khungChoi, "Mau", "", new Vector2(130f, 145f), new Vector2(520f, 36f), 22f, GiaoDienChung.TD, dam: true);
        Chu(khungChoi, "Meo", L.T("Nhìn dáng càng cua để đoán tật: giơ cao = Kéo · nắm chặt = Búa · xoè ra = Bao"),
            new Vector2(130f, 95f), new Vector2(560f, 50f), 17f, GiaoDienChung.C_PHU);

        // Bên trái: ba lô + cho ăn
        Icon(khungChoi, "IconKem", "HE_kem_que", new Vector2(-380f, -40f), 64f);
        choiKem = Chu(khungChoi, "Kem", "", new Vector2(-230f, -25f), new Vector2(240f, 34f), 20f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
        // Feeds the crab; CapNhatChoi keeps this button's interactable state current.
        nutAn = Nut(khungChoi, "ChoAn", L.F("Cho ăn ({0} kem)", cf.kemMoiLan), new Vector2(-250f, -75f),
            new Vector2(280f, 58f), () => PlayerStats.Instance?.CmdCkChoAn(), 21f);

        // Ba nút tay + ảnh tay
        for (int i = 0; i < 3; i++)
        {
            int tay = i;
            // Three 136×136 buttons centred at x = 60, 210 and 360; index i is the hand sent to
            // the server.
            var nut = GiaoDienChung.NutVang(khungChoi, "Tay" + i, "", new Vector2(60f + i * 150f, -50f), new Vector2(136f, 136f), 20f, out _);
            var anh = GiaoDienChung.Anh(nut.transform, "Anh", new Vector2(0f, 12f), new Vector2(84f, 84f), AnhTay(i), Color.white, false);
            anh.preserveAspect = true;
            anh.raycastTarget = false;
            // The hand image is hidden if its sprite failed to load, leaving only the name.
            anh.enabled = anh.sprite != null;
            GiaoDienChung.Chu(nut.transform, "Ten", TenTay(i), new Vector2(0f, -46f), new Vector2(130f, 30f), 20f, GiaoDienChung.C_CHU,
                TextAlignmentOptions.Center, true);
            // The cooldown is checked again at click time and restarted from config before the
            // command is sent, so repeat clicks inside the window are ignored.
            nut.onClick.AddListener(() =>
            {
                if (Time.unscaledTime < CuaKenhClient.HanChoi) return;
                CuaKenhClient.HanChoi = Time.unscaledTime + CuaKenhConfig.Lay().giayMoiVan;
                GameAudioManager.Play("ui_click", 1f, 1f);
                PlayerStats.Instance?.CmdCkOanTuXi(tay);
            });
            // Stored so Update can toggle all three buttons.
            nutTay[i] = nut;
        }
        choiHoi = Chu(khungChoi, "Hoi", "", new Vector2(210f, -140f), new Vector2(460f, 30f), 18f, GiaoDienChung.C_PHU);

        // Kết quả: tay ta - tay cua
        anhTayToi = GiaoDienChung.Anh(khungChoi, "TayToi", new Vector2(-330f, -215f), new Vector2(72f, 72f), null, Color.white, false);
        anhTayCua = GiaoDienChung.Anh(khungChoi, "TayCua", new Vector2(330f, -215f), new Vector2(72f, 72f), null, Color.white, false);
        // Result images start empty; CapNhatChoi assigns the two hand sprites.
        anhTayToi.preserveAspect = anhTayCua.preserveAspect = true;
        anhTayToi.raycastTarget = anhTayCua.raycastTarget = false;
        choiKq = Chu(khungChoi, "Kq", "", new Vector2(0f, -205f), new Vector2(560f, 60f), 24f, GiaoDienChung.TD, dam: true);
        choiDem = Chu(khungChoi, "Dem", "", new Vector2(0f, -268f), new Vector2(880f, 30f), 17f, GiaoDienChung.C_PHU);

        // Fills every dynamic field immediately rather than waiting for the next data event.
        CapNhatChoi();
        GameAudioManager.Play("ui_open", 1f, 1f);
    }

    /// <summary>
    /// Refreshes the game panel from current state; safe to call at any time because it returns
    /// when the panel is closed and checks each widget.
    /// </summary>
    void CapNhatChoi()
    {
        if (bangChoi == null) return;
        var cf = CuaKenhConfig.Lay();
        if (choiCua != null)
        {
            choiCua.sprite = CuaKenhVe.AnhCua(CuaKenhVe.Tat);
            choiCua.enabled = choiCua.sprite != null;
        }
        // Anger fraction: Mau 300 of MauMax 1000 gives 0.3 and a width of 153. The Max(1, …)
        // avoids dividing by zero, and Clamp01 keeps overflow inside the bar.
        float ti = Mathf.Clamp01((float)CuaKenhVe.Mau / Mathf.Max(1, CuaKenhVe.MauMax));
        // Width never drops below 6, so the sliced bar remains visible when it is nearly empty.
        if (choiThanh != null) choiThanh.rectTransform.sizeDelta = new Vector2(Mathf.Max(6f, 510f * ti), 24f);
        if (choiMau != null) choiMau.text = CuaKenhVe.Song ? L.F("Giận: {0} / {1}", CuaKenhVe.Mau, CuaKenhVe.MauMax) : L.T("Cua đã hạ hỏa!");
        int kem = CuaKenhClient.KemTrongBaLo();
        if (choiKem != null) choiKem.text = L.F("Kem trong ba lô: <b>{0}</b>", kem);
        // Feeding is allowed only with the crab alive, enough ice cream for one feed, and today's
        // feed count below its cap.
        if (nutAn != null) nutAn.interactable = CuaKenhVe.Song && kem >= cf.kemMoiLan && CuaKenhClient.An < cf.anToiDaNgay;
        if (choiDem != null) choiDem.text = L.F("Hôm nay: cho ăn {0}/{1} · oẳn tù xì {2}/{3} · điểm {4}",
            CuaKenhClient.An, cf.anToiDaNgay, CuaKenhClient.Choi, cf.choiToiDaNgay, CuaKenhClient.Diem);
        // Result code: 2 fed, 1 win, 0 draw, any other value a loss.
        int kq = CuaKenhClient.KetQua;
        bool coDu = Time.unscaledTime - CuaKenhClient.LucKetQua < 30f;  // kết quả cũ hơn 30 giây thì thôi hiện
        // Both hand images are hidden once the result is stale or the hand index is out of range.
        if (anhTayToi != null) { anhTayToi.sprite = coDu ? AnhTay(CuaKenhClient.TayToi) : null; anhTayToi.enabled = anhTayToi.sprite != null; }
        if (anhTayCua != null) { anhTayCua.sprite = coDu ? AnhTay(CuaKenhClient.TayCua) : null; anhTayCua.enabled = anhTayCua.sprite != null; }
        if (choiKq != null)
        {
            // A stale result clears the text; this is the last block, so returning skips nothing
            // else.
            if (!coDu) { choiKq.text = ""; return; }
            if (kq == 2) choiKq.text = L.F("Cua ăn kem ngon lành! −{0} giận · +{1} điểm", cf.giamGianAn, CuaKenhClient.DiemVan);
            else
            {
                string dong = L.F("Bạn ra {0} · Cua ra {1}", TenTay(CuaKenhClient.TayToi), TenTay(CuaKenhClient.TayCua));
                choiKq.text = dong + "\n" + (kq == 1
                    ? L.F("<color=#3E8E3E>THẮNG!</color> Cua −{0} giận · +{1} điểm", cf.giamGianThang, CuaKenhClient.DiemVan)
                    : kq == 0 ? L.T("HOÀ — chơi lại nào!")
                              : L.F("<color=#C0392B>THUA!</color> Cua kẹp bạn −{0:0} máu", cf.matMauThua));
            }
        }
    }

    // ================= BẢNG ADMIN =================

    /// <summary>Bảng admin: bật/kết thúc Cua Kềnh, gia hạn số ngày chạy, gọi cua ra ngay để thử.</summary>
    public static void MoAdmin()
    {
        // Rebuilds the admin panel, discarding any open copy, and then asks the server for status.
        var ui = Lay();
        if (ui.bangAdmin != null) Destroy(ui.bangAdmin);
        // The day count returns to the config default every time the panel opens, discarding
        // earlier adjustments.
        ui.soNgayAdmin = CuaKenhConfig.Lay().soNgayMacDinh;
        var khungAdmin = GiaoDienChung.DungBang(ui.transform, "BangAdminCuaKenh", "Admin · Sự Kiện Hè Cua Kềnh",
            new Vector2(900f, 620f), 980, () => { if (ui.bangAdmin != null) Destroy(ui.bangAdmin); }, out ui.bangAdmin);
        // Placeholder status, replaced when HienAdmin receives the server's reply.
        ui.chuAdmin = GiaoDienChung.Chu(khungAdmin, "TrangThai", "Đang hỏi máy chủ…", new Vector2(0f, 165f),
            new Vector2(820f, 140f), 20f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, false);

        // Hàng chỉnh số ngày: − / + và ô hiển thị.
        GiaoDienChung.Chu(khungAdmin, "NhanNgay", "Số ngày:", new Vector2(-300f, 45f), new Vector2(160f, 50f),
            24f, GiaoDienChung.C_CHU, TextAlignmentOptions.Right, false);
        // Adjusts the day count by ±1 or ±5 through DoiNgay.
        Nut(khungAdmin, "Tru5", "−5", new Vector2(-170f, 45f), new Vector2(80f, 52f), () => ui.DoiNgay(-5));
        Nut(khungAdmin, "Tru1", "−1", new Vector2(-90f, 45f), new Vector2(70f, 52f), () => ui.DoiNgay(-1));
        ui.chuSoNgay = GiaoDienChung.Chu(khungAdmin, "SoNgay", ui.soNgayAdmin.ToString(), new Vector2(0f, 45f), new Vector2(100f, 52f), 30f,
            GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Center, true);
        Nut(khungAdmin, "Cong1", "+1", new Vector2(90f, 45f), new Vector2(70f, 52f), () => ui.DoiNgay(1));
        Nut(khungAdmin, "Cong5", "+5", new Vector2(170f, 45f), new Vector2(80f, 52f), () => ui.DoiNgay(5));

        // Action codes sent with CmdCkAdmin: 1 start with the day count, 2 extend by it, 0 status,
        // 4 summon the crab, 3 end.
        Nut(khungAdmin, "Bat", "Bật sự kiện", new Vector2(-280f, -50f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdCkAdmin(1, ui.soNgayAdmin));
        Nut(khungAdmin, "GiaHan", "Gia hạn số ngày", new Vector2(0f, -50f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdCkAdmin(2, ui.soNgayAdmin));
        Nut(khungAdmin, "XemLai", "Xem trạng thái", new Vector2(280f, -50f), new Vector2(250f, 60f),
            () => PlayerStats.Instance?.CmdCkAdmin(0, 0));
        Nut(khungAdmin, "GoiCua", "Gọi cua ra ngay (thử)", new Vector2(-170f, -135f), new Vector2(320f, 60f),
            () => PlayerStats.Instance?.CmdCkAdmin(4, 0));
        Nut(khungAdmin, "KetThuc", "Kết thúc sự kiện", new Vector2(190f, -135f), new Vector2(300f, 60f), () =>
        {
            // Ending takes two clicks: the first arms a 5-second window and shows a warning, and a
            // second click inside it sends the command.
            if (Time.unscaledTime < ui.xacNhanDen)   // bấm lần hai trong 5 giây mới kết thúc
            {
                // Disarms the window so a later click starts a new confirmation.
                ui.xacNhanDen = 0f;
                PlayerStats.Instance?.CmdCkAdmin(3, 0);
            }
            else
            {
                ui.xacNhanDen = Time.unscaledTime + 5f;
                if (ui.chuAdmin != null) ui.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC Cua Kềnh (gửi quà top, kem tan, cua về biển).";
            }
        });
        GiaoDienChung.Chu(khungAdmin, "Ghi", "Khung giờ cua ra, máu cua, số kem… sửa ở CuaKenhConfig.",
            new Vector2(0f, -215f), new Vector2(820f, 40f), 17f, GiaoDienChung.C_PHU, TextAlignmentOptions.Center, false);
        // Status request so the placeholder text is replaced without a manual click.
        PlayerStats.Instance?.CmdCkAdmin(0, 0);
    }

    void DoiNgay(int d)
    {
        // Kept within 1 to 120: 118 + 5 gives 120, and 3 − 5 gives 1.
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>Đưa trạng thái từ máy chủ lên bảng admin, hoặc báo thông thường nếu bảng đã đóng.</summary>
    public static void HienAdmin(string cau)
    {
        // After the panel is destroyed, its label compares equal to null under Unity's object
        // equality, so messages fall back to a notice.
        if (inst != null && inst.chuAdmin != null) inst.chuAdmin.text = cau;
        else GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
