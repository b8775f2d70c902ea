/*
 * Builds the client's Christmas event panel, with three tabs (snow building, exchange counter,
 * guide), and a separate admin panel. Lay creates one host object lazily, keeps it across scene
 * loads, and shares it as inst. Mo opens the panel only while GiangSinhClient.DangChay is true and
 * asks the server for data with CmdGsXin. VeNoiDung rebuilds the content of the current tab from
 * scratch on every tab click and on every GiangSinhClient.DoiDuLieu event while the panel is open.
 * While the panel is open, Update refreshes the header line each second and re-requests data every
 * 20 seconds. The admin panel sends CmdGsAdmin codes, and HienAdmin displays the server's replies.
 */
using System.Collections.Generic;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Bảng Sự kiện Giáng Sinh — 3 THẺ: Đắp tuyết · Quầy đổi · Hướng dẫn.</summary>
public class GiangSinhUI : MonoBehaviour
{
    /// <summary>
    /// Tab labels. An index into this array is what `the` stores, and VeNoiDung draws tab 0, tab 1,
    /// or the guide for any other value.
    /// </summary>
    static readonly string[] TEN_THE = { "Đắp tuyết", "Quầy đổi", "Hướng dẫn" };
    /// <summary>
    /// Sort order passed to DungBang for the player panel. The admin panel uses 980.
    /// </summary>
    private const int THU_TU = 960;

    /// <summary>
    /// The one shared instance, created by Lay and read by the static entry points.
    /// </summary>
    static GiangSinhUI inst;
    /// <summary>
    /// Background images of the tab buttons, in tab order, refilled on every DungBang so that
    /// highlighting stays in step with `the`.
    /// </summary>
    List<Image> nutThe = new List<Image>();
    /// <summary>
    /// Root of the player panel. Null means closed, which stops the Update timers and the DoiDuLieu
    /// redraw.
    /// </summary>
    GameObject bang;
    RectTransform khung, noiDung;
    TextMeshProUGUI dongTren;
    /// <summary>
    /// Current tab. It persists between openings because Mo only overrides it when given a
    /// non-negative index.
    /// </summary>
    int the;
    /// <summary>
    /// Unscaled-time deadlines for the next header refresh and the next data request. Both start at
    /// zero and are not reset when the panel opens.
    /// </summary>
    float henDem;
    float henXin;

    GameObject bangAdmin;
    TextMeshProUGUI chuAdmin, chuSoNgay;
    /// <summary>
    /// Day count for the admin enable and extend actions. MoAdmin overwrites this default with the
    /// config value.
    /// </summary>
    int soNgayAdmin = 15;
    /// <summary>
    /// Until this time, a second press on the end-event button confirms it.
    /// </summary>
    float xacNhanDen;

    /// <summary>
    /// The DoiDuLieu subscription is added only in the creation branch, so one handler serves the
    /// instance. It does nothing while the panel is closed.
    /// </summary>
    static GiangSinhUI Lay()
    {
        if (inst != null) return inst;
        GameObject go = new GameObject("[GiangSinhUI]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<GiangSinhUI>();
        GiangSinhClient.DoiDuLieu += () =>
        {
            if (inst != null && inst.bang != null) inst.VeNoiDung();
        };
        return inst;
    }

    public static void Mo(int theMo = -1)
    {
        if (!GiangSinhClient.DangChay)
        {
            GameNotice.Show(L.T("Sự kiện Giáng Sinh chưa diễn ra."), GameNotice.Kind.Warn);
            return;
        }
        var ui = Lay();
        // A negative argument keeps whichever tab was last shown.
        if (theMo >= 0) ui.the = theMo;
        ui.DungBang();
        // The panel is drawn first from cached client data. This request is not awaited; a later
        // data change redraws through DoiDuLieu.
        PlayerStats.Instance?.CmdGsXin();
    }

    public static void DongNeuMo()
    {
        // Nulling bang after destroying it matters because Update and the DoiDuLieu handler test
        // bang, not the destroyed object.
        if (inst != null && inst.bang != null) { Destroy(inst.bang); inst.bang = null; }
    }

    void DungBang()
    {
        // Rebuilds the whole frame. The close callback passed to DungBang also nulls bang, so
        // closing by the frame's own button behaves like DongNeuMo.
        if (bang != null) Destroy(bang);
        khung = GiaoDienChung.DungBang(transform, "BangOngNoel",
            L.T("Ông Già Noel · Giáng Sinh"), new Vector2(1180f, 800f), THU_TU,
            () => { if (bang != null) Destroy(bang); bang = null; }, out bang);

        // 3 thẻ (segment).
        nutThe.Clear();
        // Places three buttons at x = -300, 0 and 300 along y = 290.
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // Copies the loop index so each listener captures its own tab number. Without the
            // copy, every button would read the final value, 3.
            int b = i;
            Button nut = GiaoDienChung.NutVang(khung, "The" + i,
                L.T(TEN_THE[i]), new Vector2(-300f + i * 300f, 290f), new Vector2(280f, 62f), 24f, out _);
            nut.onClick.AddListener(() => { the = b; VeNoiDung(); GameAudioManager.Play("ui_click"); });
            nutThe.Add(nut.GetComponent<Image>());
        }

        // The header starts empty and is filled by VeNoiDung and Update.
        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0, 228f),
            new Vector2(1080, 40), 24, GiaoDienChung.C_CHU, TextAlignmentOptions.Center);

        VeNoiDung();
        GameAudioManager.Play("ui_open");
    }

    void Update()
    {
        // Because henDem starts at zero, the first frame after opening refreshes immediately.
        // After that it refreshes once per second of unscaled time, so a paused timeScale does not
        // stop it.
        if (bang != null && Time.unscaledTime >= henDem)
        {
            henDem = Time.unscaledTime + 1f;
            if (dongTren != null) dongTren.text = DongTren();
        }
        if (bang != null && Time.unscaledTime >= henXin)
        {
            // The deadline is not reset in Mo, so the first open can send a second CmdGsXin on the
            // next frame, right after the one in Mo.
            henXin = Time.unscaledTime + 20f;
            PlayerStats.Instance?.CmdGsXin();
        }
    }

    /// <summary>
    /// Shows 0 coins when no local PlayerStats exists yet.
    /// </summary>
    static string DongTren()
    {
        return L.F("Giáng Sinh · {0} · Điểm: <b>{1}</b> · Xu: {2:N0}",
            GiangSinhClient.ChuConLai(), GiangSinhClient.Diem,
            PlayerStats.Instance != null ? PlayerStats.Instance.coins.Value : 0);
    }

    // ================= NỘI DUNG =================
    void VeNoiDung()
    {
        // Before the first DungBang there is no frame to draw into.
        if (khung == null) return;
        // Highlights only the button whose index equals the current tab.
        for (int i = 0; i < nutThe.Count; i++) if (nutThe[i] != null) GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null) dongTren.text = DongTren();
        // The old tab's content is destroyed before a new container is made, so switching tabs
        // never stacks content.
        if (noiDung != null) Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0, -85f), new Vector2(1100, 580));
        if (the == 0) VeDap();
        else if (the == 1) VeQuay();
        else VeHuongDan();
    }

    /// <summary>Nút dùng chung.</summary>
    static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        System.Action bam, float coChu = 22f)
    {
        Button nut = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out _);
        nut.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return nut;
    }

    /// <summary>
    /// Wraps the shared text helper with auto-sizing that shrinks text down to the smaller of 12
    /// and the requested size. For example, size 18 may shrink from 18 to 12, while size 10 stays
    /// fixed at 10.
    /// </summary>
    static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        float coChu, Color mau, TextAlignmentOptions canh = TextAlignmentOptions.Center, bool dam = false)
    {
        TextMeshProUGUI t = GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, dam);
        t.enableAutoSizing = true;
        t.fontSizeMin = Mathf.Min(12f, coChu);
        t.fontSizeMax = coChu;
        return t;
    }

    /// <summary>
    /// Looks up the item by the given id and hides the image when the item or its icon is missing.
    /// It never blocks clicks.
    /// </summary>
    static Image Icon(Transform cha, string ten, string file, Vector2 tam, float co)
    {
        ItemData mon = ItemData.FindItem(file);
        Image img = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co),
            mon != null ? mon.icon : null, Color.white);
        img.preserveAspect = true;
        img.raycastTarget = false;
        img.enabled = mon != null && mon.icon != null;
        return img;
    }

    /// <summary>
    /// Falls back to the raw id when no item matches.
    /// </summary>
    static string TenMon(string f)
    {
        ItemData mon = ItemData.FindItem(f);
        return mon != null ? L.T(mon.itemName) : f;
    }

    // ----------------------------------------------------------------- Đắp tuyết
    void VeDap()
    {
        // Lays out two 530×570 frames at x = ±280: the player's own actions on the left and shared
        // counters on the right.
        GiangSinhConfig cfg = GiangSinhConfig.Lay();

        RectTransform trai = GiaoDienChung.Khung(noiDung, "Tuyet", new Vector2(-280f, 0), new Vector2(530, 570));
        var nv = GiaoDienChung.Anh(trai, "NguoiTuyet", new Vector2(0, 165f), new Vector2(150, 150),
            Resources.Load<Sprite>("GiangSinh/nguoi_tuyet"), Color.white);
        nv.preserveAspect = true;
        nv.raycastTarget = false;
        // Hidden when the sprite is missing from Resources.
        nv.enabled = nv.sprite != null;

        // The button is disabled while carrying snow, since only one lump can be held at a time.
        // The state shown is from draw time and updates only on the next redraw.
        bool dangCam = GiangSinhClient.ToiCamTuyet;
        Chu(trai, "TT", dangCam ? L.T("Đang cầm 1 cục tuyết — đi tìm đống tuyết để đắp!") : L.T("Chưa cầm tuyết"),
            new Vector2(0, 60f), new Vector2(480, 40), 21, dangCam ? GiaoDienChung.C_NHAN : GiaoDienChung.TD, dam: true);
        Button nutLay = Nut(trai, "Lay", dangCam ? L.T("Đang cầm tuyết") : L.T("Lấy 1 cục tuyết"),
            new Vector2(0, -5f), new Vector2(320, 62), () => PlayerStats.Instance?.CmdGsLayTuyet());
        nutLay.interactable = !dangCam;
        Chu(trai, "Ghi",
            L.F("Mỗi lần đắp −{0:0} sức khoẻ, +{1} điểm, có thể nhặt được Chiếc Tất (mở ra 1–10 KC). Ai đắp cục CUỐI thành người tuyết: +{2} điểm + Túi Quà Noel. Không ai biết đống nào còn bao nhiêu cục!",
                SucKhoeSuKienConfig.Lay().gsDap, cfg.diemMoiCuc, cfg.diemHoanThanh),
            new Vector2(0, -120f), new Vector2(470, 150), 18, GiaoDienChung.C_PHU);

        RectTransform phai = GiaoDienChung.Khung(noiDung, "SoLieu", new Vector2(280f, 0), new Vector2(530, 570));
        Chu(phai, "Diem", L.F("Điểm đang có: <b>{0}</b>", GiangSinhClient.Diem), new Vector2(0, 200f), new Vector2(480, 40), 24, GiaoDienChung.TD, dam: true);
        Chu(phai, "Tat", L.F("Chiếc Tất nhặt hôm nay: {0}/{1}", GiangSinhClient.TatHomNay, cfg.tatToiDaNgay),
            new Vector2(0, 150f), new Vector2(480, 36), 20, GiaoDienChung.KEM);
        Chu(phai, "Xe", L.F("Cả server đã đắp <b>{0}/{1}</b> người tuyết", GiangSinhClient.DemNguoiTuyet, cfg.mocNguoiTuyet),
            new Vector2(0, 60f), new Vector2(480, 40), 22, GiaoDienChung.C_NHAN, dam: true);
        Chu(phai, "XeGhi",
            L.F("Đủ {0} người tuyết thì Ông Noel cưỡi xe tuần lộc bay ngang Thành Phố, thả Hộp Quà Mùa Đông dọc đường bay — chạm để nhặt (−{1:0} sức khoẻ / hộp, tối đa {2} hộp mỗi lượt).",
                cfg.mocNguoiTuyet, SucKhoeSuKienConfig.Lay().gsNhatQua, cfg.nhatToiDa),
            new Vector2(0, -40f), new Vector2(470, 150), 18, GiaoDienChung.C_PHU);
    }

    // ----------------------------------------------------------------- Quầy
    void VeQuay()
    {
        // Draws a four-column scrolling grid of the exchange entries in cfg.quay.
        GiangSinhConfig cfg = GiangSinhConfig.Lay();
        RectTransform bai = GiaoDienChung.Khung(noiDung, "Quay", Vector2.zero, new Vector2(1090, 570));
        int xu = PlayerStats.Instance != null ? PlayerStats.Instance.coins.Value : 0;
        Chu(bai, "Diem", L.F("Đang có: <b>{0}</b> điểm · {1:N0} xu", GiangSinhClient.Diem, xu),
            new Vector2(0, 250f), new Vector2(1000, 44), 24, GiaoDienChung.TD, dam: true);
        // Cuộn dọc.
        RectTransform cuon = SuKienTetUI.TaoCuon(bai, 16f, 34f, 62f, 12f);
        // Evaluates to 10. This left offset centres four 246-wide cells at a 256 pitch (span 1014)
        // inside 1034.
        float xBatDau = (1034f - 1014f) / 2f;
        // Uses ceiling division by four. For example, 9 entries gives 3 rows and a content height
        // of 3×232 + 2×10 + 4 = 720.
        int soHang = (cfg.quay.Count + 4 - 1) / 4;
        cuon.sizeDelta = new Vector2(0, soHang * 232f + Mathf.Max(0, soHang - 1) * 10f + 4f);
        for (int i = 0; i < cfg.quay.Count; i++)
        {
            GiangSinhConfig.MonQuay m = cfg.quay[i];
            int chiSo = i;
            // The cell for entry i sits at x = 10 + (i%4)×256 and y = 2 + (i/4)×242. That leaves a
            // 10-unit gap between cells, matching the height formula above.
            RectTransform o = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(cuon, "O" + i, xBatDau + (i % 4) * 256f,
                     2f + (i / 4) * 242f, 246, 232), "Quay" + i, Vector2.zero, new Vector2(246, 232));
            Icon(o, "Icon", m.ten, new Vector2(0, 60f), 80);
            Chu(o, "Ten", TenMon(m.ten), new Vector2(0, 0), new Vector2(222, 44), 18, GiaoDienChung.KEM);
            // Entries with kieu 0 get an extra note that stats are random.
            Chu(o, "Gia", L.F("{0} điểm + {1:N0} xu", m.diem, m.xu) + (m.kieu == 0 ? L.T(" · chỉ số ngẫu nhiên") : ""),
                new Vector2(0, -36f), new Vector2(226, 30), 15, GiaoDienChung.TD);
            // The button is enabled only when both points and coins cover the price at draw time.
            // The server still receives the request through CmdGsDoi.
            bool du = GiangSinhClient.Diem >= m.diem && xu >= m.xu;
            // Sends the captured entry index with a quantity of 1.
            Button nut = Nut(o, "Doi", L.T("Đổi"), new Vector2(0, -84f), new Vector2(150, 48),
                () => PlayerStats.Instance?.CmdGsDoi(chiSo, 1), 20f);
            nut.interactable = du;
        }
    }

    // ----------------------------------------------------------------- Hướng dẫn
    void VeHuongDan()
    {
        // Builds the guide as one rich-text string and then sizes the scroll area to fit it.
        const string Mau = "#C84F78";
        string Dau(string x) => "<color=" + Mau + "><b>" + x + "</b></color>\n";
        GiangSinhConfig cfg = GiangSinhConfig.Lay();
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(Dau(L.T("1. Lấy tuyết"))).Append(L.T("Tới Ông Già Noel lấy 1 cục tuyết (cầm trên tay, mỗi lần chỉ 1 cục). Đắp xong quay lại lấy cục mới.")).Append("\n\n");
        sb.Append(Dau(L.T("2. Đắp người tuyết"))).Append(L.F("Đống tuyết mọc rải rác khắp các map và lớn dần thành người tuyết. Chạm đống tuyết khi đang cầm tuyết để đắp: −{0:0} sức khoẻ, +{1} điểm, có thể nhặt được Chiếc Tất (mỗi ngày tối đa {2} chiếc). Mỗi đống cần một số cục BÍ MẬT — ai cũng đắp chung được, người đắp cục CUỐI nhận +{3} điểm và 1 Túi Quà Noel.",
            SucKhoeSuKienConfig.Lay().gsDap, cfg.diemMoiCuc, cfg.tatToiDaNgay, cfg.diemHoanThanh)).Append("\n\n");
        sb.Append(Dau(L.T("3. Chiếc Tất Noel"))).Append(L.T("Bấm Dùng để mở, ra Kim Cương hên xui:")).Append('\n');
        // Normalises weights to percentages. Weights 3 and 1 show as 75% and 25%. Max(0.01) avoids
        // dividing by zero when the list is empty or all weights are zero.
        float tong = 0; foreach (var m in cfg.kcTat) tong += m.tiLe;
        foreach (var m in cfg.kcTat) sb.Append("   • ").Append(L.F("{0} KC: {1:0.#}%", m.kc, m.tiLe / Mathf.Max(0.01f, tong) * 100f)).Append('\n');
        sb.Append('\n').Append(Dau(L.T("4. Túi Quà Noel"))).Append(L.T("Mở ra quà ngẫu nhiên như rương các sự kiện trước:")).Append('\n');
        float tong2 = 0; foreach (var n in cfg.ruotTui) tong2 += n.tiLe;
        foreach (var n in cfg.ruotTui) sb.Append("   • ").Append(TenNhomGs(n)).Append(": ").Append((n.tiLe / Mathf.Max(0.01f, tong2) * 100f).ToString("0.#")).Append("%\n");
        sb.Append('\n').Append(Dau(L.T("5. Xe tuần lộc"))).Append(L.F("Cả server đắp đủ {0} người tuyết (dồn nhiều giờ) thì Ông Noel cưỡi xe tuần lộc bay ngang Thành Phố, Hộp Quà Mùa Đông rơi dọc đường bay. Chạm để nhặt: −{1:0} sức khoẻ / hộp, mỗi người tối đa {2} hộp mỗi lượt thả.",
            cfg.mocNguoiTuyet, SucKhoeSuKienConfig.Lay().gsNhatQua, cfg.nhatToiDa)).Append("\n\n");
        sb.Append(Dau(L.T("6. Quầy đổi"))).Append(L.T("Điểm + xu đổi thú cưỡi, bóng bay, đồ sưu tầm. Sự kiện này không có bảng xếp hạng. Hết sự kiện điểm sẽ mất; Tất và Túi Quà thì giữ mãi."));

        RectTransform bai = GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1090, 570));
        RectTransform cuon = SuKienTetUI.TaoCuon(bai, 34f, 38f, 24f, 24f);
        TextMeshProUGUI chu = GiaoDienChung.Chu(cuon, "Chu", sb.ToString(), Vector2.zero, new Vector2(100, 100),
            19, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        chu.lineSpacing = 6;
        RectTransform rc = chu.rectTransform;
        rc.anchorMin = new Vector2(0, 1); rc.anchorMax = new Vector2(1, 1);
        rc.pivot = new Vector2(0.5f, 1); rc.anchoredPosition = Vector2.zero;
        // Measures the text at width 1004 and adds 16 of padding. Both the text and the scroll
        // content take this height, so scrolling reaches the last line.
        float cao = chu.GetPreferredValues(chu.text, 1004, 0).y + 16f;
        rc.sizeDelta = new Vector2(-8f, cao);
        cuon.sizeDelta = new Vector2(0, cao);
    }

    /// <summary>
    /// Maps a reward group code to a display label. Unknown codes are shown as is.
    /// </summary>
    static string TenNhomGs(SuKienTetConfig.NhomRuot n)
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
            // The count is the number of items listed in the group.
            case "suu_tam": return L.F("Đồ sưu tầm Giáng Sinh ({0} loại)", n.mon.Count);
            case "da": return L.T("Đá Thăng Sao");
            default: return n.ma;
        }
    }

    // ------------------------------------------------------------------ Admin
    public static void MoAdmin()
    {
        // The admin panel is independent of bang and can be open at the same time. Reopening it
        // replaces the old one and resets the day count from config.
        var ui = Lay();
        if (ui.bangAdmin != null) Destroy(ui.bangAdmin);
        ui.soNgayAdmin = GiangSinhConfig.Lay().soNgayMacDinh;
        RectTransform khungAdmin = GiaoDienChung.DungBang(ui.transform, "BangAdminGiangSinh",
            "Admin · Sự Kiện Giáng Sinh", new Vector2(900, 660), 980, () => { if (ui.bangAdmin != null) Destroy(ui.bangAdmin); }, out ui.bangAdmin);
        ui.chuAdmin = GiaoDienChung.Chu(khungAdmin, "TrangThai", "Đang hỏi máy chủ…",
            new Vector2(0, 185f), new Vector2(820, 140), 20, GiaoDienChung.C_CHU);
        GiaoDienChung.Chu(khungAdmin, "NhanNgay", "Số ngày:", new Vector2(-300f, 65f),
            new Vector2(160, 50), 24, GiaoDienChung.C_CHU, TextAlignmentOptions.Right);
        Nut(khungAdmin, "Tru5", "−5", new Vector2(-170f, 65f), new Vector2(80, 52), () => ui.DoiNgay(-5), 22);
        Nut(khungAdmin, "Tru1", "−1", new Vector2(-90f, 65f), new Vector2(70, 52), () => ui.DoiNgay(-1), 22);
        ui.chuSoNgay = GiaoDienChung.Chu(khungAdmin, "SoNgay", ui.soNgayAdmin.ToString(),
            new Vector2(0, 65f), new Vector2(100, 52), 30, GiaoDienChung.C_TIEUDE, tieuDe: true);
        Nut(khungAdmin, "Cong1", "+1", new Vector2(90f, 65f), new Vector2(70, 52), () => ui.DoiNgay(1), 22);
        Nut(khungAdmin, "Cong5", "+5", new Vector2(170f, 65f), new Vector2(80, 52), () => ui.DoiNgay(5), 22);
        // Action codes sent to the server: 1 and 2 carry the day count, 0 requests status, 4
        // carries 5, and 5 and 3 carry 0, as the button labels show.
        Nut(khungAdmin, "Bat", "Bật sự kiện", new Vector2(-280f, -30f), new Vector2(250, 60), () => PlayerStats.Instance?.CmdGsAdmin(1, ui.soNgayAdmin), 22);
        Nut(khungAdmin, "GiaHan", "Gia hạn số ngày", new Vector2(0f, -30f), new Vector2(250, 60), () => PlayerStats.Instance?.CmdGsAdmin(2, ui.soNgayAdmin), 22);
        Nut(khungAdmin, "XemLai", "Xem trạng thái", new Vector2(280f, -30f), new Vector2(250, 60), () => PlayerStats.Instance?.CmdGsAdmin(0, 0), 22);
        Nut(khungAdmin, "Rai", "Rải 5 đống tuyết (thử)", new Vector2(-280f, -110f), new Vector2(250, 60), () => PlayerStats.Instance?.CmdGsAdmin(4, 5), 19);
        Nut(khungAdmin, "Xe", "Gọi xe tuần lộc (thử)", new Vector2(0f, -110f), new Vector2(250, 60), () => PlayerStats.Instance?.CmdGsAdmin(5, 0), 19);
        Nut(khungAdmin, "KetThuc", "Kết thúc sự kiện", new Vector2(280f, -110f), new Vector2(250, 60), () =>
        {
            // Two-step confirmation: the first press arms a five-second window and shows a
            // warning, and only a press inside that window sends code 3.
            if (Time.unscaledTime < ui.xacNhanDen) { ui.xacNhanDen = 0; PlayerStats.Instance?.CmdGsAdmin(3, 0); }
            else
            {
                ui.xacNhanDen = Time.unscaledTime + 5f;
                if (ui.chuAdmin != null) ui.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC Giáng Sinh (đống tuyết + hộp trên đất biến mất, điểm mất).";
            }
        }, 20);
        GiaoDienChung.Chu(khungAdmin, "Ghi", "Số đống / giờ, số cục bí mật, tỉ lệ tất, mốc xe tuần lộc, giá quầy… sửa ở GiangSinhConfig.",
            new Vector2(0, -200f), new Vector2(820, 40), 17, GiaoDienChung.C_PHU);
        // Requests the initial status, which replaces the placeholder text through HienAdmin.
        PlayerStats.Instance?.CmdGsAdmin(0, 0);
    }

    void DoiNgay(int d)
    {
        // Keeps the count between 1 and 120. For example, 118 + 5 becomes 120 and 3 − 5 becomes 1.
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>Chữ trả về lệnh admin Giáng Sinh.</summary>
    public static void HienAdmin(string cau)
    {
        // Once the admin panel has been destroyed, Unity's overloaded null check treats chuAdmin
        // as null, so replies fall back to an info notice.
        if (inst != null && inst.chuAdmin != null) inst.chuAdmin.text = cau;
        else GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
