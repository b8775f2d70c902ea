/*
 * Builds and refreshes the client-side Trung Thu event screens: a tabbed main panel, one small
 * popup slot shared by the rabbit-leading and rabbit-contest popups, and an admin panel. Every
 * static entry point goes through Lay, which lazily creates one persistent instance that owns all
 * the panel roots. Each panel reads its state from TrungThuClient and TrungThuConfig, and its
 * buttons send PlayerStats commands. While the main panel exists, Update refreshes its top line
 * every second and re-requests data every 20 seconds. A DoiDuLieu subscription redraws the
 * selected tab by rebuilding its content box from scratch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>BẢNG SỰ KIỆN TRUNG THU (Chị Hằng): 4 thẻ (Làm bánh / Thỏ Ngọc / Quầy đổi / Xếp hạng) + Hướng dẫn.
/// Khi bảng mở thì tự gọi CmdTtXin mỗi 20s, còn dòng trên (bánh/điểm/thỏ) cập nhật mỗi giây.
/// Ngoài ra có bảng dắt thỏ, bảng tranh thỏ và bảng admin.</summary>
public class TrungThuUI : MonoBehaviour
{
    /// <summary>
    /// Passed to GiaoDienChung.DungBang with the main panel. The popups pass 965 and the admin
    /// panel passes 980, so this is the smallest of the three values.
    /// </summary>
    const int THU_TU = 960;
    /// <summary>
    /// The array index is the tab index stored in `the`. VeNoiDung maps 0–3 to their builders and
    /// sends 4 (or any other value) to the guide. Index 3 also asks the server for ranking data.
    /// Buttons are placed at x = -448 + i*224, so five tabs span -448 to 448.
    /// </summary>
    static readonly string[] TEN_THE = { "Làm bánh", "Thỏ Ngọc", "Quầy đổi", "Xếp hạng", "Hướng dẫn" };

    /// <summary>
    /// Set only by Lay. The static methods reach fields and panels through it.
    /// </summary>
    static TrungThuUI inst;
    /// <summary>
    /// Image of each tab button, in TEN_THE order, so VeNoiDung can highlight the one whose index
    /// equals `the`.
    /// </summary>
    readonly List<Image> nutThe = new List<Image>();

    /// <summary>
    /// bang is the main panel root. bangNho is the root of whichever small popup is open; MoDat and
    /// MoTranh both use it, so opening one destroys the other.
    /// </summary>
    GameObject bang, bangNho;
    /// <summary>
    /// khung is the main panel frame that tab buttons and the top line hang from. noiDung is the
    /// content box that VeNoiDung destroys and recreates on every redraw.
    /// </summary>
    RectTransform khung, noiDung;
    TextMeshProUGUI dongTren;

    /// <summary>
    /// `the` survives closing the panel, so Mo without an argument reopens the last tab unless the
    /// player is leading a rabbit.
    /// </summary>
    int the;
    /// <summary>
    /// Unscaled-time deadlines for the next top-line refresh and the next data request. They start
    /// at 0, so the first Update with a panel open fires both at once.
    /// </summary>
    float henDem, henXin;

    GameObject bangAdmin;
    TextMeshProUGUI chuAdmin, chuSoNgay;
    /// <summary>
    /// Reset to the config default every time MoAdmin runs, and kept within 1..120 by DoiNgay.
    /// </summary>
    int soNgayAdmin = 15;

    public static void Mo(int theMo = -1)
    {
        // Unlike MoDat and MoTranh, which return silently, this shows a warning when the event is
        // not running.
        if (!TrungThuClient.DangChay) { GameNotice.Show(L.T("Sự kiện Trung Thu chưa diễn ra."), GameNotice.Kind.Warn); return; }
        var ui = Lay();
        // An explicit tab wins. Otherwise a player who is leading a rabbit lands on tab 1, and
        // everyone else keeps the previous tab (0 the first time). Example: Mo() while leading a
        // rabbit sets tab 1 and sends CmdTtXin(false).
        if (theMo >= 0) ui.the = theMo;
        else if (PlayerStats.Instance != null && TrungThuClient.CoTho(PlayerStats.Instance.ttTho.Value)) ui.the = 1;
        // The panel exists before the request goes out, so the DoiDuLieu handler added in Lay sees
        // bang non-null and redraws it when new data arrives.
        ui.DungBang();
        // Ranking data is requested only when the opening tab is 3.
        PlayerStats.Instance?.CmdTtXin(ui.the == 3);
    }

    public static void DongNeuMo()
    {
        // Does nothing before the first Lay call. The admin panel is left open.
        if (inst == null) return;
        if (inst.bang != null) { Destroy(inst.bang); inst.bang = null; }
        if (inst.bangNho != null) { Destroy(inst.bangNho); inst.bangNho = null; }
    }

    /// <summary>Bảng dắt Thỏ Ngọc: xem độ tham ăn rồi cho 1 bánh để dắt.</summary>
    public static void MoDat(int id, int tham)
    {
        // Returns without any message when the event is not running.
        if (!TrungThuClient.DangChay) return;
        var ui = Lay();
        var cf = TrungThuConfig.Lay();
        // Replaces any open popup, including a contest popup, because both use bangNho.
        if (ui.bangNho != null) Destroy(ui.bangNho);
        // The close callback destroys and clears bangNho. The new root is written straight into
        // ui.bangNho through the out parameter.
        var khungN = GiaoDienChung.DungBang(ui.transform, "BangDatTho", L.T("Thỏ Ngọc"), new Vector2(760, 520), 965,
            () => { if (ui.bangNho != null) Destroy(ui.bangNho); ui.bangNho = null; }, out ui.bangNho);
        var anh = GiaoDienChung.Anh(khungN, "Anh", new Vector2(0, 110), new Vector2(130, 130), ThoAnh.Ngoi, Color.white);
        anh.preserveAspect = true;
        anh.raycastTarget = false;
        // Hidden when ThoAnh.Ngoi has no sprite, so a Unity Image does not draw a plain white
        // square.
        anh.enabled = anh.sprite != null;
        // Tier looked up from the greed value, meaning the tier reached if the rabbit is fed
        // fully. When no tier matches, an empty name is shown.
        var bac = cf.BacCuaTho(tham);
        Chu(khungN, "Sao", L.F("Độ tham ăn: <color=#FFD24A>{0}</color> ({1} bánh)", TrungThuConfig.Sao(tham), tham),
            new Vector2(0, 20), new Vector2(660, 40), 24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        Chu(khungN, "Bac", L.F("Cho ăn đủ thì quà bậc <b>{0}</b>", bac != null ? L.T(bac.ten) : ""),
            new Vector2(0, -25), new Vector2(660, 36), 20, GiaoDienChung.KEM, TextAlignmentOptions.Center);
        bool dangDat = PlayerStats.Instance != null && TrungThuClient.CoTho(PlayerStats.Instance.ttTho.Value);
        int banh = TrungThuClient.Banh();
        // The label switches when the player already leads a rabbit. The button is enabled only
        // when they don't and hold at least one cake. A click sends the rabbit id and closes the
        // popup without waiting for the server's answer.
        Nut(khungN, "Dat", dangDat ? L.T("Bạn đang dắt một con rồi") : L.T("Cho 1 bánh & dắt"),
            new Vector2(0, -100), new Vector2(380, 64), () =>
            {
                PlayerStats.Instance?.CmdTtDat(id);
                if (ui.bangNho != null) Destroy(ui.bangNho);
                ui.bangNho = null;
            }, 22).interactable = !dangDat && banh > 0;
        Chu(khungN, "Co", banh > 0 ? L.F("Bánh trong ba lô: {0}", banh) : L.T("Chưa có bánh — đổi nông sản lấy bánh ở Chị Hằng."),
            new Vector2(0, -165), new Vector2(660, 34), 18, GiaoDienChung.C_PHU, TextAlignmentOptions.Center);
        GameAudioManager.Play("ui_open");
    }

    public static void MoTranh(PlayerStats chu)
    {
        // Returns when the event is off, no owner is given, or the owner's ttTho value does not
        // count as a rabbit under CoTho.
        if (!TrungThuClient.DangChay || chu == null) return;
        var ui = Lay();
        var cf = TrungThuConfig.Lay();
        // One int from the owner's state; TrungThuClient derives greed, eaten count, rest and
        // contest flags from it.
        int dd = chu.ttTho.Value;
        if (!TrungThuClient.CoTho(dd)) return;
        if (ui.bangNho != null) Destroy(ui.bangNho);
        var khungN = GiaoDienChung.DungBang(ui.transform, "BangTranhThoHoi", L.T("Tranh Thỏ Ngọc"), new Vector2(780, 540),
            965, () => { if (ui.bangNho != null) Destroy(ui.bangNho); ui.bangNho = null; }, out ui.bangNho);
        int tham = TrungThuClient.Tham(dd), daAn = TrungThuClient.DaAn(dd);
        Chu(khungN, "Chu", L.F("Thỏ Ngọc của <b>{0}</b>", chu.playerName.Value), new Vector2(0, 150), new Vector2(680, 44), 25, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        Chu(khungN, "Sao", L.F("Tham ăn <color=#FFD24A>{0}</color> · đã ăn {1}/{2} bánh", TrungThuConfig.Sao(tham), daAn, tham),
            new Vector2(0, 95), new Vector2(680, 40), 22, GiaoDienChung.KEM);
        Chu(khungN, "Luat", L.F("Tranh mất {0} bánh (dù thắng hay thua). Hai bên oẳn tù xì — thắng thì thỏ thuộc về bạn, giữ nguyên số bánh thỏ đã ăn.", cf.banhTranh),
            new Vector2(0, 20), new Vector2(680, 80), 19, GiaoDienChung.C_PHU);
        bool yen = TrungThuClient.DangYen(dd), dangTranh = TrungThuClient.DangTranh(dd);
        bool dangDat = PlayerStats.Instance != null && TrungThuClient.CoTho(PlayerStats.Instance.ttTho.Value);
        int banh = TrungThuClient.Banh();
        // Label priority: a contest already running, then the post-handover rest, then the player
        // already leading a rabbit, and finally the cake cost.
        string chuNut = dangTranh ? L.T("Đang có người tranh")
            : yen ? L.T("Thỏ vừa đổi chủ, chờ chút")
            : dangDat ? L.T("Bạn đang dắt thỏ rồi")
            : L.F("Tranh! (−{0} bánh)", cf.banhTranh);
        // Enabled only when none of those three blocks applies and the bag holds at least
        // banhTranh cakes. Example: banhTranh 3 with 2 cakes shows the cost label but stays
        // disabled.
        Nut(khungN, "Tranh", chuNut, new Vector2(0, -80), new Vector2(400, 66), () =>
        {
            // The owner's ObjectId identifies the target. The popup closes immediately after
            // sending.
            PlayerStats.Instance?.CmdTtTranh(chu.ObjectId);
            if (ui.bangNho != null) Destroy(ui.bangNho);
            ui.bangNho = null;
        }, 22).interactable = !yen && !dangTranh && !dangDat && banh >= cf.banhTranh;
        Chu(khungN, "Co", L.F("Bánh trong ba lô: {0}", banh), new Vector2(0, -150), new Vector2(680, 34), 18, GiaoDienChung.C_PHU, TextAlignmentOptions.Center);
        GameAudioManager.Play("ui_open");
    }

    /// <summary>BẢNG ADMIN: tuỳ số ngày, bật / gia hạn, xem trạng thái, thả thỏ thử, kết thúc sự kiện.</summary>
    public static void MoAdmin()
    {
        // There is no DangChay check here, unlike Mo, so this panel opens whether or not the event
        // is running.
        var ui = Lay();
        if (ui.bangAdmin != null) Destroy(ui.bangAdmin);
        // Each opening starts from TrungThuConfig's soNgayMacDinh, discarding any value adjusted
        // earlier.
        ui.soNgayAdmin = TrungThuConfig.Lay().soNgayMacDinh;
        var khungA = GiaoDienChung.DungBang(ui.transform, "BangAdminTrungThu", "Admin · Sự Kiện Trung Thu", new Vector2(900, 620), 980,
            () => { if (ui.bangAdmin != null) Destroy(ui.bangAdmin); }, out ui.bangAdmin);
        // Holds the server's status text, written later by HienAdmin.
        ui.chuAdmin = GiaoDienChung.Chu(khungA, "TrangThai", "Đang hỏi máy chủ…", new Vector2(0, 165), new Vector2(820, 140), 20, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, false);
        GiaoDienChung.Chu(khungA, "NhanNgay", "Số ngày:", new Vector2(-300, 45), new Vector2(160, 50), 24, GiaoDienChung.C_CHU, TextAlignmentOptions.Right, false);
        Nut(khungA, "Tru5", "−5", new Vector2(-170, 45), new Vector2(80, 52), () => ui.DoiNgay(-5), 22);
        Nut(khungA, "Tru1", "−1", new Vector2(-90, 45), new Vector2(70, 52), () => ui.DoiNgay(-1), 22);
        ui.chuSoNgay = GiaoDienChung.Chu(khungA, "SoNgay", ui.soNgayAdmin.ToString(), new Vector2(0, 45), new Vector2(100, 52), 30, GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Center, true);
        Nut(khungA, "Cong1", "+1", new Vector2(90, 45), new Vector2(70, 52), () => ui.DoiNgay(1), 22);
        Nut(khungA, "Cong5", "+5", new Vector2(170, 45), new Vector2(80, 52), () => ui.DoiNgay(5), 22);
        // The first CmdTtAdmin argument selects the action, as the button labels show: 0 status, 1
        // enable, 2 extend, 3 end, 4 release rabbits. The second carries the day count or, for
        // code 4, the number 5.
        Nut(khungA, "Bat", "Bật sự kiện", new Vector2(-280, -50), new Vector2(250, 60), () => PlayerStats.Instance?.CmdTtAdmin(1, ui.soNgayAdmin), 22);
        Nut(khungA, "GiaHan", "Gia hạn số ngày", new Vector2(0, -50), new Vector2(250, 60), () => PlayerStats.Instance?.CmdTtAdmin(2, ui.soNgayAdmin), 22);
        Nut(khungA, "XemLai", "Xem trạng thái", new Vector2(280, -50), new Vector2(250, 60), () => PlayerStats.Instance?.CmdTtAdmin(0, 0), 22);
        Nut(khungA, "ThaTho", "Thả 5 thỏ ngay (thử)", new Vector2(-170, -135), new Vector2(320, 60), () => PlayerStats.Instance?.CmdTtAdmin(4, 5), 22);
        Nut(khungA, "KetThuc", "Kết thúc sự kiện", new Vector2(190, -135), new Vector2(300, 60), () =>
        {
            // Two-press confirmation. The first press arms a 5-second window and shows a warning
            // in chuAdmin. A second press inside that window sends code 3 and disarms. Example: a
            // press at t=100 arms until 105, a press at 103 ends the event, and a press at 106
            // re-arms instead.
            if (Time.unscaledTime < ui.xacNhanDen) { ui.xacNhanDen = 0; PlayerStats.Instance?.CmdTtAdmin(3, 0); }
            else
            {
                ui.xacNhanDen = Time.unscaledTime + 5f;
                if (ui.chuAdmin != null) ui.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC Trung Thu (gửi quà top, thỏ về trăng, điểm mất).";
            }
        }, 22);
        GiaoDienChung.Chu(khungA, "Ghi", "Công thức bánh, số thỏ, hạn dắt, quà… sửa ở TrungThuConfig.",
            new Vector2(0, -215), new Vector2(820, 40), 17, GiaoDienChung.C_PHU, TextAlignmentOptions.Center, false);
        PlayerStats.Instance?.CmdTtAdmin(0, 0);   // tải trạng thái để admin biết tình hình trước khi thao tác
    }
    /// <summary>
    /// Unscaled-time deadline for the end-event confirmation. Its initial 0 means the first press
    /// always arms rather than ends.
    /// </summary>
    float xacNhanDen;

    void DoiNgay(int d)
    {
        // Example: 118 + 5 gives 120, and 3 − 5 gives 1. The label updates only if the admin text
        // exists.
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>Server trả trạng thái → hiện trên bảng admin (không có bảng thì hiện thông báo).</summary>
    public static void HienAdmin(string cau)
    {
        // After the admin panel is destroyed, Unity's overloaded == makes the stale chuAdmin
        // compare equal to null, so the reply falls back to a GameNotice.
        if (inst != null && inst.chuAdmin != null) inst.chuAdmin.text = cau;
        else GameNotice.Show(cau, GameNotice.Kind.Info);
    }

    static TrungThuUI Lay()
    {
        // Returns the existing instance. Otherwise it creates a GameObject that DontDestroyOnLoad
        // keeps across scene loads.
        if (inst != null) return inst;
        var go = new GameObject("[TrungThuUI]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<TrungThuUI>();
        // Subscribed once, when the instance is created. The handler redraws only the main panel,
        // and only while it exists; open popups and the admin panel are not refreshed by it.
        TrungThuClient.DoiDuLieu += () => { if (inst != null && inst.bang != null) inst.VeNoiDung(); };
        return inst;
    }

    // =================================================================== BẢNG CHÍNH

    void DungBang()
    {
        // Reopening destroys the old panel first, so there is never more than one main panel.
        if (bang != null) Destroy(bang);
        khung = GiaoDienChung.DungBang(transform, "BangChiHang", L.T("Chị Hằng · Trung Thu"), new Vector2(1180, 800), THU_TU,
            () => { if (bang != null) Destroy(bang); bang = null; }, out bang);
        // The old tab images belonged to the destroyed panel, so the list is rebuilt alongside the
        // new buttons.
        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // A per-iteration copy. C# for-loop variables are shared across iterations, so
            // capturing `i` would make every tab's click see 5.
            int ii = i;
            var nut = GiaoDienChung.NutVang(khung, "The" + i, L.T(TEN_THE[i]), new Vector2(-448 + i * 224, 290), new Vector2(212, 62), 23, out _);
            nut.onClick.AddListener(() =>
            {
                the = ii;
                VeNoiDung();
                GameAudioManager.Play("ui_click");
                // The ranking tab requests fresh data immediately rather than waiting for the
                // 20-second cycle.
                if (ii == 3) PlayerStats.Instance?.CmdTtXin(true);
            });
            nutThe.Add(nut.GetComponent<Image>());
        }
        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0, 228), new Vector2(1080, 40), 24,
            GiaoDienChung.C_CHU, TextAlignmentOptions.Center, false);
        VeNoiDung();
        GameAudioManager.Play("ui_open");
    }

    void Update()
    {
        // Both timers use unscaled time, so they keep running when Time.timeScale is 0. Neither
        // does anything while the main panel is closed.
        if (bang != null && Time.unscaledTime >= henDem)
        {
            henDem = Time.unscaledTime + 1f;
            if (dongTren != null) dongTren.text = DongTren();
        }
        if (bang != null && Time.unscaledTime >= henXin)
        {
            henXin = Time.unscaledTime + 20f;
            // Each periodic request asks for ranking data only if the ranking tab is selected at
            // that moment.
            PlayerStats.Instance?.CmdTtXin(the == 3);
        }
    }

    static string DongTren()
    {
        string s = L.F("Trung Thu · {0} · Bánh: <b>{1}</b> · Điểm quầy: <b>{2}</b> · Thỏ đã dắt: {3}",
            TrungThuClient.ChuConLai(), TrungThuClient.Banh(), TrungThuClient.Diem, TrungThuClient.SoTho);
        // The rank is appended only when it is positive.
        if (TrungThuClient.Hang > 0) s += L.F(" · Hạng {0}", TrungThuClient.Hang);
        return s;
    }

    void VeNoiDung()
    {
        // Returns before DungBang has built a frame.
        if (khung == null) return;
        // Highlights only the tab whose index equals `the`. Buttons already destroyed are skipped.
        for (int i = 0; i < nutThe.Count; i++) if (nutThe[i] != null) GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null) dongTren.text = DongTren();
        // Destroying the previous box removes every element of the previous tab, so each builder
        // can start from an empty noiDung.
        if (noiDung != null) Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0, -85), new Vector2(1100, 580));
        switch (the)
        {
            case 0: VeLamBanh(); break;
            case 1: VeTho(); break;
            case 2: VeQuay(); break;
            case 3: VeHang(); break;
            // Covers index 4 and any out-of-range value.
            default: VeHuongDan(); break;
        }
    }

    // =================================================================== HELPERS CHUNG

    static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, Action bam, float coChu = 22)
    {
        // Every button built through here plays the click sound after its action runs. A null
        // action only plays the sound.
        var nut = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out _);
        nut.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return nut;
    }

    /// <summary>Chữ tự co nhỏ dần nếu quá dài (không bị LẤP sang ô bên) — dùng cho dòng có thể dài.</summary>
    static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, float coChu,
        Color mau, TextAlignmentOptions canh = TextAlignmentOptions.Center, bool dam = false)
    {
        var t = GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, dam);
        t.enableAutoSizing = true;
        // Auto-sizing shrinks long text down to 12 at most. Example: coChu 17 gives a range of
        // 12..17, while coChu 10 gives 10..10, so small text never grows.
        t.fontSizeMin = Mathf.Min(12f, coChu);
        t.fontSizeMax = coChu;
        return t;
    }

    /// <summary>Icon theo mã vật phẩm.</summary>
    static Image Icon(Transform cha, string ten, string file, Vector2 tam, float co)
    {
        // `file` is an item code. The image stays hidden when no item is found or the item has no
        // icon.
        var def = ItemData.FindItem(file);
        var anh = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co), def != null ? def.icon : null, Color.white);
        anh.preserveAspect = true;
        anh.raycastTarget = false;
        anh.enabled = def != null && def.icon != null;
        return anh;
    }

    /// <summary>
    /// Shows the raw code when the item lookup fails.
    /// </summary>
    static string TenMon(string f) { var d = ItemData.FindItem(f); return d != null ? L.T(d.itemName) : f; }

    // =================================================================== THẺ LÀM BÁNH

    void VeLamBanh()
    {
        var cf = TrungThuConfig.Lay();
        // Recipes depend on the current Dot and today's date. At most three are drawn even if more
        // are returned.
        var cts = cf.CongThucNgay(TrungThuClient.Dot, TrungThuConfig.HomNay());
        Chu(noiDung, "Ghi", L.T("Công thức HÔM NAY (mai đổi món khác) · mỗi công thức ra 1 Bánh Trung Thu"),
            new Vector2(0, 262), new Vector2(1000, 36), 20, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        float rongTe = 350;
        for (int c = 0; c < cts.Length && c < 3; c++)
        {
            int kk = c;
            var te = GiaoDienChung.Khung(noiDung, "CT" + c, new Vector2(-365 + c * 365, 60), new Vector2(rongTe, 350));
            Chu(te, "Ten", L.F("Công thức {0}", c + 1), new Vector2(0, 148), new Vector2(300, 36), 22, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // Starts at MaxValue so the first ingredient sets it. Each ingredient then lowers it
            // to owned / needed, with the divisor kept at least 1. Example: 12 of 5 gives 2 and 4
            // of 3 gives 1, so 1 cake can be made.
            int duocLam = int.MaxValue;
            for (int i = 0; i < cts[c].Count; i++)
            {
                var nl = cts[c][i];
                int co = TrungThuClient.DemTrongBaLo(nl.ten);
                duocLam = Mathf.Min(duocLam, co / Mathf.Max(1, nl.so));
                float y = 85 - i * 72;
                Icon(te, "I" + i, nl.ten, new Vector2(-120, y), 58);
                Chu(te, "N" + i, TenMon(nl.ten), new Vector2(10, y + 12), new Vector2(200, 30), 18, GiaoDienChung.KEM, TextAlignmentOptions.Left);
                // Green when the bag covers that ingredient, reddish otherwise.
                Chu(te, "S" + i, L.F("{0} / {1}", co, nl.so), new Vector2(10, y - 16), new Vector2(200, 28), 17,
                    co >= nl.so ? GiaoDienChung.C_NHAN : new Color(1f, 0.5f, 0.45f), TextAlignmentOptions.Left, true);
            }
            // A recipe with no ingredients would leave MaxValue, so it is shown as zero makeable.
            if (duocLam == int.MaxValue) duocLam = 0;
            Nut(te, "Lam1", L.T("Làm 1"), new Vector2(-80, -140), new Vector2(140, 54), () => PlayerStats.Instance?.CmdTtLamBanh(kk, 1), 20).interactable = duocLam >= 1;
            // Capped by toiDaMotLan. Example: 7 makeable with a cap of 5 labels the button "Làm 5"
            // and sends 5. The value is captured at draw time and refreshed by the next redraw.
            int toiDa = Mathf.Min(duocLam, cf.toiDaMotLan);
            // Enabled only when at least two cakes can be made; single cakes go through "Làm 1".
            Nut(te, "LamHet", toiDa > 1 ? L.F("Làm {0}", toiDa) : L.T("Làm hết"), new Vector2(80, -140), new Vector2(140, 54), () => PlayerStats.Instance?.CmdTtLamBanh(kk, toiDa), 20).interactable = duocLam >= 2;
        }

        var doi = GiaoDienChung.Khung(noiDung, "DoiDiem", new Vector2(0, -205), new Vector2(1090, 150));
        int banh = TrungThuClient.Banh();
        Icon(doi, "Banh", "TT_banh_trung_thu", new Vector2(-470, 0), 80);
        Chu(doi, "Co", L.F("Bánh trong ba lô: <b>{0}</b>\nĐổi 1 bánh = {1} điểm quầy (thú cưỡi, bóng, diều, sưu tầm)", banh, cf.diemMoiBanh),
            new Vector2(-170, 0), new Vector2(500, 110), 19, GiaoDienChung.KEM, TextAlignmentOptions.Left);
        // Buttons are enabled from the cake count read at draw time: 1 for Đổi 1 and Đổi hết, 10
        // for Đổi 10.
        Nut(doi, "Doi1", L.T("Đổi 1"), new Vector2(200, 0), new Vector2(130, 56), () => PlayerStats.Instance?.CmdTtDoiDiem(1), 20).interactable = banh >= 1;
        Nut(doi, "Doi10", L.T("Đổi 10"), new Vector2(340, 0), new Vector2(130, 56), () => PlayerStats.Instance?.CmdTtDoiDiem(10), 20).interactable = banh >= 10;
        // Sends the smaller of the drawn cake count and toiDaMotLan. Example: 40 cakes with a cap
        // of 20 sends 20.
        Nut(doi, "DoiHet", L.T("Đổi hết"), new Vector2(475, 0), new Vector2(120, 56), () => PlayerStats.Instance?.CmdTtDoiDiem(Mathf.Min(banh, cf.toiDaMotLan)), 20).interactable = banh >= 1;
    }

    // =================================================================== THẺ THỎ NGỌC

    void VeTho()
    {
        var cf = TrungThuConfig.Lay();
        var ps = PlayerStats.Instance;
        // Without a local PlayerStats the value is 0, and CoTho(0) decides which branch is drawn.
        int dd = ps != null ? ps.ttTho.Value : 0;

        // cột trái: trạng thái thỏ
        var te = GiaoDienChung.Khung(noiDung, "Tho", new Vector2(-280, 0), new Vector2(530, 570));
        var anh = GiaoDienChung.Anh(te, "Anh", new Vector2(0, 175), new Vector2(150, 150), ThoAnh.Ngoi, Color.white);
        anh.preserveAspect = true;
        anh.raycastTarget = false;
        anh.enabled = anh.sprite != null;
        if (TrungThuClient.CoTho(dd))
        {
            int tham = TrungThuClient.Tham(dd), daAn = TrungThuClient.DaAn(dd);
            // bacHT is the tier for the cakes already eaten. bacDat is the tier for the full
            // greed, so the line shows both current and reachable rewards.
            var bacHT = cf.BacCuaTho(daAn);
            var bacDat = cf.BacCuaTho(tham);
            Chu(te, "Sao", L.F("Đang dắt: Thỏ Ngọc <color=#FFD24A>{0}</color>", TrungThuConfig.Sao(tham)), new Vector2(0, 75), new Vector2(480, 40), 24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            Chu(te, "An", L.F("Đã ăn {0}/{1} bánh · bậc hiện tại: <b>{2}</b> · ăn đủ: <b>{3}</b>", daAn, tham,
                bacHT != null ? L.T(bacHT.ten) : "", bacDat != null ? L.T(bacDat.ten) : ""), new Vector2(0, 30), new Vector2(480, 40), 19, GiaoDienChung.KEM);
            // Nearness is checked against SuKienTetConfig: the same scene as sceneDat, and within
            // tamVoi + 2.5 of viTriGoc + viTriOngDo. Both submit buttons require it.
            bool gan = ps != null && ps.gameObject.scene.name == SuKienTetConfig.Lay().sceneDat
                       && Vector2.Distance(ps.transform.position, SuKienTetConfig.Lay().viTriGoc + SuKienTetConfig.Lay().viTriOngDo) <= SuKienTetConfig.Lay().tamVoi + 2.5f;
            int conThieu = tham - daAn;
            int banh = TrungThuClient.Banh();
            if (conThieu > 0)
            {
                // Example: greed 5, eaten 2 and 1 cake gives the label 1. The button sends
                // CmdTtNop(true). It is enabled only when near, holding a cake, and not in a
                // contest.
                int cho = Mathf.Min(conThieu, banh);
                Nut(te, "AnNot", L.F("Cho ăn nốt {0} bánh rồi nộp", cho), new Vector2(0, -45), new Vector2(420, 60), () => PlayerStats.Instance?.CmdTtNop(true), 21).interactable = gan && banh > 0 && !TrungThuClient.DangTranh(dd);
            }
            // Sends CmdTtNop(false) and submits without feeding. The label changes when the rabbit
            // is still hungry.
            Nut(te, "Nop", conThieu > 0 ? L.T("Nộp luôn") : L.T("Nộp thỏ cho Chị Hằng"), new Vector2(0, -120), new Vector2(420, 60), () => PlayerStats.Instance?.CmdTtNop(false), 21).interactable = gan && !TrungThuClient.DangTranh(dd);
            Chu(te, "Gan", gan ? L.T("Quà vào thẳng ba lô, không cần mở.") : L.F("Dắt thỏ về Chị Hằng ở {0} để nộp.", SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat)),
                new Vector2(0, -180), new Vector2(480, 34), 17, GiaoDienChung.C_PHU);
            // The release button is always enabled while a rabbit is led.
            Nut(te, "Tha", L.T("Thả thỏ về trăng"), new Vector2(0, -240), new Vector2(260, 48), () => PlayerStats.Instance?.CmdTtTha(), 18);
        }
        else
        {
            Chu(te, "Chua", L.T("Bạn chưa dắt Thỏ Ngọc nào."), new Vector2(0, 75), new Vector2(480, 40), 23, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            var map = new List<string>();
            // Map names come from cf.cacMap through TrungThu.TenMap, in config order.
            foreach (var m in cf.cacMap) map.Add(L.T(TrungThu.TenMap(m)));
            Chu(te, "Cach", L.F("Thỏ lạc xuống <b>{0}</b>. Tìm thỏ, chạm vào xem độ tham ăn rồi cho 1 bánh để dắt. Dắt qua cổng về đây nộp cho Chị Hằng.", string.Join(", ", map)),
                new Vector2(0, -40), new Vector2(470, 170), 19, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        }

        // cột phải: bậc quà nộp thỏ
        var bac = GiaoDienChung.Khung(noiDung, "Bac", new Vector2(280, 0), new Vector2(530, 570));
        Chu(bac, "TieuDe", L.T("Quà nộp thỏ (theo số bánh thỏ đã ăn)"), new Vector2(0, 245), new Vector2(490, 40), 21, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        var sb = new StringBuilder();
        sb.Append(L.F("• {0:N0} xu cho mỗi bánh thỏ đã ăn", cf.xuMoiBanh)).Append('\n');
        sb.Append(L.T("• Mỗi bánh 1 lượt bốc cá — bậc càng cao cá càng quý:")).Append('\n');
        foreach (var b in cf.bacTho)
        {
            float[] ti = b.tiLeCa;
            // A tier whose `den` is 99 or more is written as open-ended "tu+" instead of a range.
            sb.Append("   <b>").Append(L.T(b.ten)).Append("</b> (").Append(b.den >= 99 ? L.F("{0}+ bánh", b.tu) : L.F("{0}–{1} bánh", b.tu, b.den)).Append("): ");
            // Odds are printed only when tiLeCa has at least five entries. Otherwise the tier line
            // carries only its name, range and extra-item note.
            if (ti != null && ti.Length >= 5) sb.Append(L.F("rẻ {0}% · thường {1}% · khá {2}% · quý {3}% · huyền thoại {4}%", ti[0], ti[1], ti[2], ti[3], ti[4]));
            if (b.coMonPhu) sb.Append(L.T(" + 1 món phụ"));
            sb.Append('\n');
        }
        sb.Append(L.T("• +1 điểm thỏ mỗi con → xếp hạng top (KC + xu)."));
        Chu(bac, "Bang", sb.ToString(), new Vector2(0, -20), new Vector2(480, 470), 17, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
    }

    // =================================================================== THẺ QUẦY ĐỔI

    void VeQuay()
    {
        var cf = TrungThuConfig.Lay();
        var te = GiaoDienChung.Khung(noiDung, "Quay", Vector2.zero, new Vector2(1090, 570));
        Chu(te, "Diem", L.F("Điểm quầy đang có: <b>{0}</b> (đổi bánh lấy điểm ở thẻ Làm bánh)", TrungThuClient.Diem), new Vector2(0, 250), new Vector2(1000, 44), 24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        // TaoCuon returns the scroll content rect. Its height is set by hand below to fit the
        // grid.
        var cuon = SuKienTetUI.TaoCuon(te, 16f, 34f, 62f, 12f);
        float rong = 1034f;
        // Centres five 196-wide cells with four 10-wide gaps in 1034: (1034 − 1020) / 2 = 7.
        float leTrai = (rong - (196 * 5 + 10 * 4)) / 2f;
        // Ceiling division by five columns. Example: 12 items gives 3 rows and a height of 3*232 +
        // 2*10 + 4 = 720.
        int soHang = (cf.quay.Count + 5 - 1) / 5;
        cuon.sizeDelta = new Vector2(0, soHang * 232 + Mathf.Max(0, soHang - 1) * 10 + 4);
        for (int i = 0; i < cf.quay.Count; i++)
        {
            var ft = cf.quay[i];
            int ii = i;
            int cot = i % 5, hang = i / 5;
            // Column step 206 and row step 242 are the cell size plus the 10-unit gap, matching
            // the height computed above.
            var o = TheTalnetixDanh.TaoKhung(cuon, "O" + i, leTrai + cot * 206, 2 + hang * 242, 196, 232);
            var ot = GiaoDienChung.Khung(o, "Quay" + i, Vector2.zero, new Vector2(196, 232));
            Icon(ot, "Icon", ft.ten, new Vector2(0, 60), 80);
            Chu(ot, "Ten", TenMon(ft.ten), new Vector2(0, 0), new Vector2(172, 44), 18, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            // kieu 0 and 1 have their own price labels. Any other kieu is priced per item.
            Chu(ot, "Gia", ft.kieu == 0 ? L.F("{0} điểm · chỉ số ngẫu nhiên", ft.diem) : ft.kieu == 1 ? L.F("{0} điểm", ft.diem) : L.F("{0} điểm / món", ft.diem), new Vector2(0, -36), new Vector2(172, 30), 15, GiaoDienChung.TD, TextAlignmentOptions.Center);
            bool duDoi = TrungThuClient.Diem >= ft.diem;
            // Only kieu 2 gets the ×1 and ×10 pair. ×10 needs ten times the price, for example 300
            // points for a price of 30.
            if (ft.kieu != 2)
            {
                Nut(ot, "Doi", L.T("Đổi"), new Vector2(0, -84), new Vector2(150, 48), () => PlayerStats.Instance?.CmdTtDoi(ii, 1), 20).interactable = duDoi;
            }
            else
            {
                Nut(ot, "Doi1", "×1", new Vector2(-46, -84), new Vector2(84, 48), () => PlayerStats.Instance?.CmdTtDoi(ii, 1), 20).interactable = duDoi;
                Nut(ot, "Doi10", "×10", new Vector2(46, -84), new Vector2(84, 48), () => PlayerStats.Instance?.CmdTtDoi(ii, 10), 20).interactable = TrungThuClient.Diem >= ft.diem * 10;
            }
        }
    }

    // =================================================================== THẺ HẠNG

    void VeHang()
    {
        var cf = TrungThuConfig.Lay();
        var nd = new List<string>();
        // The player's own row is marked by exact name match. An empty name marks no row.
        string ten = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        var te = GiaoDienChung.Khung(noiDung, "Cot", Vector2.zero, new Vector2(1090, 570));
        Chu(te, "TieuDe", L.T("Top số Thỏ Ngọc đã dắt về · quà gửi thư khi kết thúc"), new Vector2(0, 248), new Vector2(1000, 44), 24, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        var top = TrungThuClient.TopTen;
        // Names and counts are parallel arrays. A row without a matching count shows 0.
        var soTop = TrungThuClient.TopSo;
        if (top.Length == 0)
        {
            // CoSoLieu separates "data arrived but nobody has a rabbit" from "still loading".
            Chu(te, "Trong", TrungThuClient.CoSoLieu ? L.T("Chưa ai dắt được thỏ nào — đi tìm Thỏ Ngọc thôi!") : L.T("Đang tải…"),
                Vector2.zero, new Vector2(800, 80), 22, GiaoDienChung.KEM, TextAlignmentOptions.Center);
            return;
        }

        const float cao = 74f, rowRong = 1038f;
        var cuon = SuKienTetUI.TaoCuon(te, 14f, 32f, 66f, 14f);
        // Each row takes 74 plus a 6-unit gap, so 10 entries need 800.
        cuon.sizeDelta = new Vector2(0, top.Length * (cao + 6f));
        for (int i = 0; i < top.Length; i++)
        {
            int hang = i + 1;
            bool toi = !string.IsNullOrEmpty(ten) && top[i] == ten;
            var row = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(cuon, "Hang" + hang, 0, i * (cao + 6f), rowRong, cao), "Dong", Vector2.zero, new Vector2(rowRong, cao));
            // The row's left edge relative to its centre: -(1038 − 6) / 2 = -516. The medal and
            // name are positioned from it.
            float traiRow = -(rowRong - 6) / 2f;

            var huy = TheTalnetixDanh.HuyChuong(hang);
            // When HuyChuong gives no medal, a coloured "#n" text takes its place. Ranks 1–3 get a
            // square medal showing the plain number; later ranks get a wider one with "#n".
            if (huy != null)
            {
                bool topBa = hang <= 3;
                var huyAnh = GiaoDienChung.Anh(row, "Huy", new Vector2(traiRow + 32, 0), topBa ? new Vector2(46f, 46f) : new Vector2(50f, 30f), huy, Color.white);
                huyAnh.preserveAspect = true;
                GiaoDienChung.Chu(huyAnh.transform, "So", topBa ? hang.ToString() : "#" + hang, topBa ? new Vector2(0, -4) : Vector2.zero,
                    new Vector2(50, 30), topBa ? 18 : 15, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, true).color = GiaoDienChung.C_CHU;
            }
            else Chu(row, "So", "#" + hang, new Vector2(traiRow + 32, 0), new Vector2(56, 40), 22, TheTalnetixDanh.MauHang(hang), TextAlignmentOptions.Center, true);

            var h = TheTalnetixDanh.TaoKhung(row, "Hinh", 62f, 2f, 60f, 64f);
            // RectMask2D clips the character portrait to its 60×64 box.
            h.gameObject.AddComponent<RectMask2D>();
            var hinh = h.gameObject.AddComponent<HinhNhanVatUI>();
            hinh.KhoiTao(28f, new Vector2(0f, 32.4f));
            // Each call adds to nd, which is passed once to XinNgoaiHinhCho after the loop rather
            // than once per row.
            TheTalnetixDanh.GanTheoTen(hinh, top[i], nd, false);

            var tenText = GiaoDienChung.Chu(row, "Ten", toi ? L.F("{0} (bạn)", top[i]) : top[i], new Vector2(traiRow + 282, 0), new Vector2(300, 40), 23, toi ? GiaoDienChung.TD : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            tenText.enableAutoSizing = true;
            tenText.fontSizeMin = 13;
            tenText.fontSizeMax = 23;
            tenText.textWrappingMode = TextWrappingModes.NoWrap;
            // Long names shrink to 13 and are then cut with an ellipsis on a single line.
            tenText.overflowMode = TextOverflowModes.Ellipsis;

            // Ranks with no configured reward show an empty reward column.
            var moc = cf.HangCua(hang);
            Chu(row, "Qua", moc != null ? L.F("{0} KC + {1:N0} xu", moc.kc, moc.xu) : "", new Vector2(130, 0), new Vector2(300, 34), 18, GiaoDienChung.C_NHAN, TextAlignmentOptions.Left, false);
            Chu(row, "Diem", L.F("{0:N0} thỏ", i < soTop.Length ? soTop[i] : 0), new Vector2(-traiRow - 80, 0), new Vector2(150, 40), 23, hang <= 3 ? TheTalnetixDanh.MauHang(hang) : GiaoDienChung.TD, TextAlignmentOptions.Right, true);
        }
        TheTalnetixDanh.XinNgoaiHinhCho(nd);
    }

    // =================================================================== THẺ HƯỚNG DẪN

    void VeHuongDan()
    {
        // A scroll view wrapped around a single text block sized to its content.
        var cuon = SuKienTetUI.TaoCuon(GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1090, 570)), 34f, 38f, 24, 24);
        var txt = GiaoDienChung.Chu(cuon, "Chu", ChuHuongDan(), Vector2.zero, new Vector2(100, 100), 19,
            GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        txt.lineSpacing = 6;
        var rect = txt.rectTransform;
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = Vector2.zero;
        // Measures the text at a width of 1004 and adds 16 padding. The same height is given to
        // the text and to the scroll content, so scrolling ends exactly at the last line.
        float cao = txt.GetPreferredValues(txt.text, 1004, 0).y + 16f;
        rect.sizeDelta = new Vector2(-8, cao);
        cuon.sizeDelta = new Vector2(0, cao);
    }

    static string ChuHuongDan()
    {
        // Each heading is coloured, bold and ends with its own line break.
        string H(string x) => "<color=#C84F78><b>" + x + "</b></color>\n";
        // Every number in the guide comes from the config, so the text follows any change to those
        // values.
        var cf = TrungThuConfig.Lay();
        var sb = new StringBuilder();
        sb.Append(H(L.T("1. Làm Bánh Trung Thu")))
          .Append(L.F("Mỗi ngày Chị Hằng có {0} công thức, mỗi công thức gồm 1 nông sản trồng nhanh + 1 trồng vừa + 1 cây lâu năm (vườn cây). Có bao nhiêu nguyên liệu làm bấy nhiêu bánh. Sang ngày công thức đổi món khác.", cf.soCongThuc)).Append("\n\n");
        sb.Append(H(L.T("2. Dùng bánh")))
          .Append(L.F("• Ăn (bấm Dùng trong ba lô): ra đồ ngẫu nhiên. Bánh giữ mãi, hết sự kiện vẫn ăn được.\n• Đổi điểm: 1 bánh = {0} điểm quầy → thú cưỡi, bóng / diều, đồ sưu tầm.\n• Cho Thỏ Ngọc ăn để dắt thỏ.", cf.diemMoiBanh)).Append("\n\n");
        sb.Append(H(L.T("3. Dắt Thỏ Ngọc")))
          .Append(L.F("Thỏ lạc xuống các map ngoài nông trại chung. Chạm thỏ xem độ tham ăn (1–{0} sao), cho 1 bánh là thỏ đi theo. Dọc đường cứ {1:0}–{2:0} giây thỏ đòi ăn 1 bánh (tới khi đủ độ tham) — để đói quá {3:0} giây là thỏ bỏ đi. Về tới Chị Hằng mà thỏ chưa ăn đủ thì có thể cho ăn nốt rồi nộp.", cf.ThamToiDa, cf.giayDoiIt, cf.giayDoiNhieu, cf.giayChoAnToiDa)).Append('\n');
        sb.Append(L.F("Luật chống giữ thỏ: dắt tối đa {0:0} phút; cứ {1:0} giây phải đi xa chỗ cũ ít nhất {2:0} ô (sang map khác tính là đã đi); bị bắt vào tù hay thoát game thì thỏ chạy mất. Đang dắt thỏ không dùng được Vé Dịch Chuyển.", cf.phutHanDat, cf.giayKiemDi, cf.oKiemDi)).Append("\n\n");
        sb.Append(H(L.T("4. Tranh thỏ")))
          .Append(L.F("Chạm thỏ người khác đang dắt → Tranh (mất {0} bánh). Hai bên BẮT BUỘC oẳn tù xì, mỗi ván {1:0} giây (không chọn thì máy chọn hộ). Người tranh thắng thì thỏ về tay mình, giữ nguyên số bánh thỏ đã ăn (bánh tranh không tính). Mỗi lần đổi chủ thỏ được yên {2:0} giây. Trong {3:0} ô quanh Chị Hằng không ai được tranh.", cf.banhTranh, cf.giayChonTay, cf.giayYen, cf.vungCamTranh)).Append("\n\n");
        sb.Append(H(L.T("5. Nộp thỏ")))
          .Append(L.F("Quà vào thẳng ba lô: {0:N0} xu mỗi bánh thỏ đã ăn + mỗi bánh 1 lượt bốc cá (bậc thỏ càng cao cá càng quý), thỏ Vàng trở lên thêm 1 món phụ. Mỗi thỏ +1 điểm thỏ để xếp hạng.", cf.xuMoiBanh)).Append("\n\n");
        sb.Append(H(L.T("6. Ăn bánh ra gì"))).Append(Ruot(cf.ruotBanh)).Append('\n');
        sb.Append(H(L.T("7. Quà top (số thỏ đã dắt về, gửi thư khi kết thúc)")));
        // A range whose `tu` equals its `den` is printed as a single rank.
        foreach (var h in cf.top) sb.Append("   • ").Append(h.tu == h.den ? L.F("Hạng {0}", h.tu) : L.F("Hạng {0}–{1}", h.tu, h.den)).Append(": ")
            .Append(L.F("{0} KC + {1:N0} xu", h.kc, h.xu)).Append('\n');
        return sb.ToString();
    }

    internal static string TenNhom(SuKienTetConfig.NhomRuot n)
    {
        // Maps a group code to its display label. Codes not listed are shown raw.
        switch (n.ma)
        {
            case "ca_re": return L.F("Cá loại rẻ ×{0}", n.soLuong);
            case "nhuom": return L.T("Thuốc Nhuộm Thú (8 màu)");
            case "day": return L.T("Cuộn Dây Màu");
            case "vat_nuoi": return L.F("Sản phẩm vật nuôi ×{0}", n.soLuong);
            case "do_mo": return L.F("Đồ mỏ ×{0}", n.soLuong);
            case "ve": return L.T("Vé Giảm Tội Ác / Vé Dịch Chuyển");
            case "hop": return L.T("Hộp quà");
            case "keo": return L.T("Kẹo thú cưỡi");
            case "suu_tam": return L.F("Đồ sưu tầm Trung Thu ({0} loại)", n.mon.Count);
            case "da": return L.T("Đá Thăng Sao");
            default: return n.ma;
        }
    }
    static string Ruot(List<SuKienTetConfig.NhomRuot> bang)
    {
        var sb = new StringBuilder();
        float tong = 0;
        // Only non-negative weights count toward the total.
        foreach (var n in bang) tong += Mathf.Max(0, n.tiLe);
        // Each weight is divided by that total, with the divisor kept at least 0.001, and printed
        // with at most one decimal. Example: weights 3 and 1 print 75% and 25%, and 1 of 3 equal
        // weights prints 33.3%.
        foreach (var n in bang) sb.Append("   • ").Append(TenNhom(n)).Append(": ").Append((n.tiLe / Mathf.Max(0.001f, tong) * 100f).ToString("0.#")).Append("%\n");
        return sb.ToString();
    }
}
