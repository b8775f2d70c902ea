/*
 * Builds and redraws an in-game event panel with four tabs, plus a separate admin panel, on one
 * lazily created instance that persists across scene loads. Mo creates the instance if needed,
 * builds the frame and tab buttons in DungBang, and asks the server for data. VeNoiDung then
 * destroys and rebuilds the content box for the tab stored in the. Displayed numbers are read from
 * static GioToClient and GioToConfig state, and each redraw is triggered by the DoiDuLieu event, a
 * tab click or a faction confirmation. Buttons only send PlayerStats commands; their results
 * return through data events or HienAdmin, and Update refreshes the header each second and
 * re-requests data every 15 seconds while the panel is open.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Bảng Cụ Thủ Từ — bốn thẻ: phe & dâng lễ, rương & đổi, hạng hôm nay, hướng dẫn.
///
/// Mọi dữ liệu về bằng rpc, bảng chỉ vẽ lại khi DoiDuLieu bắn.</summary>
public class GioToUI : MonoBehaviour
{
    /// <summary>
    /// The single instance, created by Lay on first use. Every static entry point (Mo, DongNeuMo,
    /// MoAdmin, HienAdmin) reaches the panels through it.
    /// </summary>
    private static GioToUI inst;

    /// <summary>
    /// Passed to GiaoDienChung.DungBang next to the panel size. The admin panel passes 980 in the
    /// same position.
    /// </summary>
    private const int THU_TU = 960;

    /// <summary>
    /// Root of the open panel, or null while it is closed. Update and the DoiDuLieu handler test it
    /// so no UI work happens while the panel is closed.
    /// </summary>
    private GameObject bang;
    /// <summary>
    /// Frame returned by DungBang. Tab buttons, the header line and each content box are parented
    /// to it.
    /// </summary>
    private RectTransform khung;
    /// <summary>
    /// Content box for the current tab. Each VeNoiDung destroys it and creates a new one, so every
    /// Ve* method draws into an empty box.
    /// </summary>
    private RectTransform noiDung;

    /// <summary>
    /// Background images of the tab buttons, in the same order as TEN_THE, so index i is
    /// highlighted when the equals i.
    /// </summary>
    private readonly List<Image> nutThe = new List<Image>();
    /// <summary>
    /// The order of these labels fixes the tab indices 0–3 used by the switch in VeNoiDung and by
    /// the theMo argument of Mo.
    /// </summary>
    private static readonly string[] TEN_THE = { "Phe & Dâng lễ", "Rương & Đổi", "Hạng hôm nay", "Hướng dẫn" };

    private TextMeshProUGUI dongTren;
    /// <summary>
    /// Index of the current tab. It survives closing because Mo only overwrites it when theMo is 0
    /// or more; its initial value is 0.
    /// </summary>
    private int the;
    /// <summary>
    /// Unscaled time of the next header refresh in Update.
    /// </summary>
    private float henDem;
    /// <summary>
    /// Unscaled time of the next periodic data request. It starts at 0, so the first Update with an
    /// open panel sends a request.
    /// </summary>
    private float henXin;
    /// <summary>
    /// Faction (1 or 2) waiting for a second press on its choose button, or 0 for none. It is valid
    /// only while the unscaled time is below xacNhanPheDen.
    /// </summary>
    private int pheXacNhan;
    private float xacNhanPheDen;

    // ===== Khung sự kiện ngoài thế giới =====
    private GameObject bangAdmin;
    /// <summary>
    /// Status text of the admin panel. HienAdmin writes server replies here, and the end-event
    /// button writes its warning here.
    /// </summary>
    private TextMeshProUGUI chuAdmin;
    /// <summary>
    /// Label showing soNgayAdmin, updated by DoiNgay.
    /// </summary>
    private TextMeshProUGUI chuSoNgay;
    /// <summary>
    /// Day count sent with the start and extend admin commands. MoAdmin resets it from config on
    /// every opening, and DoiNgay keeps it between 1 and 120.
    /// </summary>
    private int soNgayAdmin = 15;
    /// <summary>
    /// Deadline for the second press on the end-event button. 0 means nothing is armed.
    /// </summary>
    private float xacNhanDen;

    /// <summary>
    /// Colour of the warning text shown while a faction choice is waiting for confirmation.
    /// </summary>
    private static readonly Color MAU_THIEU = new Color32(216, 69, 85, 255);

    /// <summary>
    /// Returns the instance, creating a persistent GameObject with this component the first time.
    /// </summary>
    private static GioToUI Lay()
    {
        if (inst != null) return inst;
        var go = new GameObject("[GioToUI]");
        // Keeps the panels and the subscription below alive across scene loads.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<GioToUI>();
        // This runs only in the branch that creates the instance, so the handler is added once per
        // instance. The bang check, which uses Unity's destroyed-object null test, stops data
        // arriving while the panel is closed from building any UI.
        GioToClient.DoiDuLieu += () => { if (inst != null && inst.bang != null) inst.VeNoiDung(); };
        return inst;
    }

    /// <summary>Mở bảng Cụ Thủ Từ. theMo: 0 phe & dâng, 1 rương & đổi, 2 hạng hôm nay,
    /// 3 hướng dẫn; -1 = thẻ vừa xem.</summary>
    public static void Mo(int theMo = -1)
    {
        // When the event is not running, a warning is shown and nothing is created or requested.
        if (!GioToClient.DangChay) { GameNotice.Show(L.T("Hội Giỗ Tổ chưa diễn ra."), GameNotice.Kind.Warn); return; }
        var u = Lay();
        // A negative theMo, the default, reopens the tab that was viewed last.
        if (theMo >= 0) u.the = theMo;
        // The whole panel is rebuilt even if it is already open; DungBang destroys the old one
        // first.
        u.DungBang();
        // The panel is drawn first from the cached client data and is redrawn when DoiDuLieu
        // fires. Mo always passes true, whereas Update passes true only while tab 2 is shown.
        PlayerStats.Instance?.CmdGtXin(true);
    }

    /// <summary>
    /// Closes the main panel if one exists and does nothing otherwise. The admin panel is left
    /// alone.
    /// </summary>
    public static void DongNeuMo()
    {
        if (inst != null && inst.bang != null) { Destroy(inst.bang); inst.bang = null; }
    }

    private void DungBang()
    {
        // Destroying the old root first keeps reopening from stacking two panels.
        if (bang != null) Destroy(bang);
        // The lambda given to DungBang destroys the panel and nulls bang, so closing from the
        // frame leaves the same state as DongNeuMo.
        khung = GiaoDienChung.DungBang(transform, "BangCuThuTu", L.T("Cụ Thủ Từ · Giỗ Tổ Hùng Vương"),
            new Vector2(1260, 820), THU_TU, () => { if (bang != null) Destroy(bang); bang = null; }, out bang);

        // The old button images went away with the old panel, so the list is refilled from
        // scratch.
        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // A for loop shares one variable i across iterations. Without this copy every listener
            // would read i after the loop, which is 4, and no case would match that index.
            int idx = i;
            // The x positions -435 + i·290 give -435, -145, 145 and 435, four buttons symmetric
            // about the centre.
            var btn = GiaoDienChung.NutVang(khung, "The" + i, L.T(TEN_THE[i]),
                new Vector2(-435f + i * 290f, 300f), new Vector2(270, 62), 24f, out _);
            btn.onClick.AddListener(() =>
            {
                the = idx; VeNoiDung();
                GameAudioManager.Play("ui_click", 1f, 1f);
                // Opening the ranking tab asks for fresh data at once instead of waiting up to 15
                // seconds for Update.
                if (idx == 2) PlayerStats.Instance?.CmdGtXin(true);
            });
            nutThe.Add(btn.GetComponent<Image>());
        }

        // Starts empty; VeNoiDung fills it right away and Update rewrites it every second.
        dongTren = GiaoDienChung.Chu(khung, "DongTren", "", new Vector2(0f, 238f),
            new Vector2(1160, 40), 24f, GiaoDienChung.C_CHU);

        VeNoiDung();
        GameAudioManager.Play("ui_open", 1f, 1f);
    }

    private void Update()
    {
        // While closed, no timer advances. On reopening both deadlines are already past, so the
        // header refreshes and a request is sent on the first frame.
        if (bang == null) return;
        // Unscaled time keeps the countdown and the polling running when the time scale is 0.
        if (Time.unscaledTime >= henDem)
        {
            henDem = Time.unscaledTime + 1f;
            if (dongTren != null) dongTren.text = DongTren();
        }
        if (Time.unscaledTime >= henXin)
        {
            henXin = Time.unscaledTime + 15f;
            // The flag is true only while tab 2 is displayed.
            PlayerStats.Instance?.CmdGtXin(the == 2);
        }
    }

    /// <summary>Countdown trân giỗ.</summary>
    private static string DongTren()
    {
        // Phe is 0 until a faction is chosen, so any positive value names the chosen faction.
        string phe = GioToClient.Phe > 0
            ? L.F("Bạn theo phe <b>{0}</b>", L.T(GioToConfig.TenPhe(GioToClient.Phe)))
            : L.T("Bạn chưa chọn phe");
        // Combines the remaining-time text from GioToClient.ChuConLai, the faction phrase and the
        // player's points.
        return L.F("Giỗ Tổ Hùng Vương · {0} · {1} · Điểm: {2}", GioToClient.ChuConLai(), phe, GioToClient.Diem);
    }

    private void VeNoiDung()
    {
        // khung is null until DungBang has run once, so a data event before the first opening does
        // nothing.
        if (khung == null) return;
        for (int i = 0; i < nutThe.Count; i++)
            if (nutThe[i] != null) GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null) dongTren.text = DongTren();

        // Unity's Destroy takes effect at the end of the frame, so for that frame the old box
        // still exists beside the new one.
        if (noiDung != null) Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0f, -70f), new Vector2(1180, 580));

        switch (the)
        {
            // Tab 0 has two views: choosing a faction while Phe is 0, and the offering view once a
            // faction is set.
            case 0: if (GioToClient.Phe == 0) VeChonPhe(); else VeDang(); break;
            case 1: VeGopDoi(); break;
            case 2: VeHang(); break;
            // The default covers tab 3 and any out-of-range value of the.
            default: VeHuongDan(); break;
        }
    }

    // ===== Mảnh dùng chung, đúng idiom GiaoDienChung ==================

    private static ItemData Mon(string file) => ItemData.FindItem(file);

    /// <summary>
    /// Falls back to the raw file key when ItemData.FindItem finds no item, so a missing item still
    /// shows a label.
    /// </summary>
    private static string TenMon(string file)
    {
        var m = Mon(file);
        return m != null ? L.T(m.itemName) : file;
    }

    /// <summary>
    /// Counts by the item's itemName, not by the file key. It returns 0 when the item is unknown or
    /// there is no InventoryManager.
    /// </summary>
    private static int Dem(string file)
    {
        var m = Mon(file);
        return m != null && InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(m.itemName) : 0;
    }

    /// <summary>Icon món từ ItemData.</summary>
    private static Image Icon(Transform cha, string ten, string file, Vector2 tam, float co)
    {
        // The image is always created, even without an icon, and is just disabled below.
        // Neighbouring layout therefore never depends on whether the sprite exists.
        var m = Mon(file);
        var a = GiaoDienChung.Anh(cha, ten, tam, new Vector2(co, co), m != null ? m.icon : null, Color.white, false);
        a.preserveAspect = true;
        // Decorative images do not take raycasts, so they never block clicks on the buttons around
        // them.
        a.raycastTarget = false;
        a.enabled = m != null && m.icon != null;
        return a;
    }

    /// <summary>Minh hoạ phe: sprite rời trong Resources/GioTo.</summary>
    private static Image AnhPhe(Transform cha, int phe, Vector2 tam, float co)
    {
        // Faction 1 loads "GioTo/nui"; any other value loads "GioTo/song".
        var sp = Resources.Load<Sprite>(phe == 1 ? "GioTo/nui" : "GioTo/song");
        var a = GiaoDienChung.Anh(cha, "AnhPhe", tam, new Vector2(co, co), sp, Color.white, false);
        a.preserveAspect = true;
        a.raycastTarget = false;
        a.enabled = sp != null;
        return a;
    }

    private static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
                              System.Action bam, float coChu = 22f)
    {
        // The label's text object from NutVang is discarded; callers only need the Button.
        var btn = GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out _);
        // The caller's action runs before the click sound, and a null action still plays the
        // sound.
        btn.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click", 1f, 1f); });
        return btn;
    }

    /// <summary>Chữ tự co: cỡ chữ từ min(12, coChu) tới coChu.</summary>
    private static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
                                       float coChu, Color mau,
                                       TextAlignmentOptions canh = TextAlignmentOptions.Center, bool dam = false)
    {
        // The auto-size minimum is min(12, coChu), so the range is never inverted. Size 20 gives
        // 12–20, while size 10 gives a fixed 10–10.
        var t = GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, dam);
        t.enableAutoSizing = true;
        t.fontSizeMin = Mathf.Min(12f, coChu);
        t.fontSizeMax = coChu;
        return t;
    }

    // ===== Thẻ 1: chọn phe ============================================

    private void VeChonPhe()
    {
        var cfg = GioToConfig.Lay();
        // Draws two side-by-side cards for faction numbers 1 and 2, the same numbers used to index
        // the GioToClient arrays.
        for (int p = 1; p <= 2; p++)
        {
            // Copied for the button closure, for the same reason as idx in DungBang.
            int phe = p;
            bool trai = p == 1;
            // The cards are 560 wide and centred at ±295, leaving a 30-unit gap between them.
            var o = GiaoDienChung.Khung(noiDung, "Phe" + p, new Vector2(trai ? -295f : 295f, 0f), new Vector2(560, 570));

            AnhPhe(o, p, new Vector2(0f, 175f), 170f);
            Chu(o, "Ten", L.F("Phe {0}", L.T(GioToConfig.TenPhe(p))), new Vector2(0f, 62f), new Vector2(500, 50),
                34f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

            // Cách kiếm khác nhau giữa hai phe; phe Sơn Tinh không mua gì, phe Thủy Tinh mua bẫy từ Cụ.
            string cach = trai
                ? L.F("Nhặt <b>{0}</b> khi thu hoạch ruộng và đào mỏ. Không cần mua gì.", TenMon("GTO_da_nui"))
                : L.F("Nhặt <b>{0}</b> khi câu cá. Mua bẫy ngay ở Cụ Thủ Từ: thường {1:N0} xu ({2}% ra lễ vật), VIP {3} Kim Cương (chắc chắn ra).",
                      TenMon("GTO_ngoc_song"), cfg.giaBayThuongXu, cfg.phanTramBayThuong, cfg.giaBayVipKc);
            Chu(o, "Cach", cach, new Vector2(0f, -10f), new Vector2(500, 90), 20f, GiaoDienChung.KEM);

            // SoNguoi is indexed directly by faction number, so it needs at least three entries.
            Chu(o, "SoNguoi", L.F("Đang có {0} người theo", GioToClient.SoNguoi[p]),
                new Vector2(0f, -85f), new Vector2(500, 36), 22f, GiaoDienChung.C_NHAN);

            // Phe ít người được cộng tỉ lệ rơi.
            float heSo = GioToClient.HeSoRoi(p);
            // The bonus line appears only when the multiplier is above 1.001, so a multiplier of
            // exactly 1 shows nothing. For example, heSo 1.15 gives RoundToInt(15), shown as
            // "+15%".
            if (heSo > 1.001f)
                Chu(o, "Cong", L.F("Phe ít người: tỉ lệ rơi lễ vật +{0}%", Mathf.RoundToInt((heSo - 1f) * 100f)),
                    new Vector2(0f, -122f), new Vector2(500, 34), 20f, GiaoDienChung.C_NHAN);

            // Không đổi phe được → bấm hai lần.
            bool xacNhan = pheXacNhan == p && Time.unscaledTime < xacNhanPheDen;
            Chu(o, "Khoa", xacNhan ? L.T("Bấm lần nữa để chọn — chọn rồi KHÔNG đổi được!")
                                   : L.T("Phe khoá cả sự kiện, chọn kỹ nhé."),
                new Vector2(0f, -160f), new Vector2(500, 34), 19f, xacNhan ? MAU_THIEU : GiaoDienChung.C_PHU);

            Nut(o, "Chon", xacNhan ? L.T("Chắc chắn!") : L.F("Theo phe {0}", L.T(GioToConfig.TenPhe(p))),
                new Vector2(0f, -222f), new Vector2(320, 62), () =>
                {
                    // A second press on the same faction within 5 seconds sends the choice. A
                    // press on the other card arms that faction instead. Nothing is redrawn here;
                    // tab 0 switches to VeDang the next time VeNoiDung runs with Phe non-zero.
                    if (pheXacNhan == phe && Time.unscaledTime < xacNhanPheDen)
                    {
                        pheXacNhan = 0;
                        PlayerStats.Instance?.CmdGtChonPhe(phe);
                    }
                    else
                    {
                        pheXacNhan = phe;
                        // Opens a 5-second window for the confirming press.
                        xacNhanPheDen = Time.unscaledTime + 5f;
                        // Redraws so this card shows the warning text and the "confirm" button
                        // label.
                        VeNoiDung();
                    }
                }, 24f);
        }
    }

    // ===== Thẻ 1: lễ vật của phe & thanh kéo co =======================

    private void VeDang()
    {
        var cfg = GioToConfig.Lay();
        // Only reached when Phe is not 0, so phe is the chosen faction.
        int phe = GioToClient.Phe;

        // Thanh kéo co theo TRUNG BÌNH, không phải số lượng.
        var tb = GiaoDienChung.Khung(noiDung, "KeoCo", new Vector2(0f, 190f), new Vector2(1170, 190));
        float tbSon = GioToClient.TrungBinh(1), tbThuy = GioToClient.TrungBinh(2);
        // Share of the first faction in the two averages. With averages 30 and 10, ti = 30 / 40 =
        // 0.75; when both are 0 the bar splits evenly at 0.5.
        float ti = tbSon + tbThuy > 0f ? tbSon / (tbSon + tbThuy) : 0.5f;
        // Full width of the tug-of-war bar; the first faction's part overlays it from the left
        // edge.
        const float RONG = 760f;

        var thuoc = GiaoDienChung.Anh(tb, "Thuoc", new Vector2(0f, 2f), new Vector2(RONG, 30f),
            UISpriteFactory.RoundedBackground(), new Color32(70, 130, 200, 255), false);
        thuoc.type = Image.Type.Sliced;
        thuoc.raycastTarget = false;
        // Centring at -RONG/2 + RONG·ti/2 keeps the left edge at -380. With ti 0.75 the width is
        // 570, the centre is -95 and the part spans -380 to 190. The 8-unit minimum keeps a sliver
        // visible when ti is 0.
        var thuocSon = GiaoDienChung.Anh(tb, "ThuocSon", new Vector2(-RONG / 2f + RONG * ti / 2f, 2f),
            new Vector2(Mathf.Max(8f, RONG * ti), 30f), UISpriteFactory.RoundedBackground(), new Color32(110, 160, 80, 255), false);
        thuocSon.type = Image.Type.Sliced;
        thuocSon.raycastTarget = false;
        // Vạch ranh hai phe.
        GiaoDienChung.Anh(tb, "Vach", new Vector2(-RONG / 2f + RONG * ti, 2f), new Vector2(6f, 44f), null,
            new Color32(255, 240, 200, 255), false).raycastTarget = false;

        AnhPhe(tb, 1, new Vector2(-500f, 10f), 120f);
        AnhPhe(tb, 2, new Vector2(500f, 10f), 120f);

        for (int p = 1; p <= 2; p++)
        {
            // The first faction's texts are left-aligned on the left side and the second's
            // right-aligned on the right, mirroring the bar.
            var canh = p == 1 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right;
            float x = p == 1 ? -190f : 190f;
            // The player's own faction gets the suffix and the other colour.
            Chu(tb, "TenPhe" + p, L.T(GioToConfig.TenPhe(p)) + (p == phe ? L.T(" (phe bạn)") : ""),
                new Vector2(x, 58f), new Vector2(370, 40), 26f, p == phe ? GiaoDienChung.TD : GiaoDienChung.KEM, canh, true);
            Chu(tb, "So" + p, L.F("TB {0:0.#}/người · {1} người dâng · {2:N0} lễ vật",
                GioToClient.TrungBinh(p), GioToClient.NguoiDang[p], GioToClient.Tong[p]),
                new Vector2(x, -40f), new Vector2(370, 32), 17f, GiaoDienChung.C_PHU, canh);
        }

        // KetQuaTruoc 1 or 2 names the previous winner and 3 means a draw. Any other value, such
        // as 0, gives an empty string and no prefix.
        string truoc = GioToClient.KetQuaTruoc == 1 || GioToClient.KetQuaTruoc == 2
            ? L.F("Trận trước: phe {0} thắng.", L.T(GioToConfig.TenPhe(GioToClient.KetQuaTruoc)))
            : GioToClient.KetQuaTruoc == 3 ? L.T("Trận trước: hai phe hoà.") : "";
        // The " · " separator is added only when there is a previous result to show.
        Chu(tb, "Chot", (truoc.Length > 0 ? truoc + " · " : "") +
            L.T("Chốt trận lúc 0 giờ mỗi ngày — phe có trung bình cao hơn thắng."),
            new Vector2(0f, -76f), new Vector2(1100f, 30), 17f, GiaoDienChung.C_NHAN);

        // ----- Cột trái: phe mình, dâng lễ. Cột phải: cách kiếm lễ vật (phe Thủy Tinh mua bẫy) -----
        string item = GioToConfig.LeVatCua(phe);
        // Snapshot of the backpack count at draw time. The three offer buttons and the "offer all"
        // amount use this value until the tab is redrawn.
        int co = Dem(item);

        var dang = GiaoDienChung.Khung(noiDung, "Dang", new Vector2(-295f, -100f), new Vector2(560, 370));
        Icon(dang, "Icon", item, new Vector2(-190f, 105f), 96f);
        Chu(dang, "Ten", TenMon(item), new Vector2(50f, 130f), new Vector2(360, 44), 28f, GiaoDienChung.TD,
            TextAlignmentOptions.Left, true);
        Chu(dang, "Co", L.F("Trong ba lô: <b>{0}</b>", co), new Vector2(50f, 85f), new Vector2(360, 34), 22f,
            GiaoDienChung.KEM, TextAlignmentOptions.Left);

        // Tự nói mình có được tính rương hôm nay không.
        int homNay = GioToClient.HomNay;
        // Three cases. Nothing offered today shows a warning. A positive Hang shows that rank and
        // cfg.SoRuong of it. Any other rank shows cfg.ruongConLai. The text mentions a top 100,
        // but the code only tests Hang > 0.
        string nhacNgay = homNay <= 0
            ? L.T("Hôm nay bạn chưa dâng — chưa được tính rương.")
            : GioToClient.Hang > 0
                ? L.F("Hôm nay đã dâng {0} · hạng {1} trong phe → {2} rương", homNay, GioToClient.Hang, cfg.SoRuong(GioToClient.Hang))
                : L.F("Hôm nay đã dâng {0} · ngoài top 100 → {1} rương", homNay, cfg.ruongConLai);
        Chu(dang, "HomNay", nhacNgay, new Vector2(0f, 20f), new Vector2(510, 60), 20f,
            homNay > 0 ? GiaoDienChung.C_NHAN : GiaoDienChung.C_PHU);

        Chu(dang, "GhiChu", L.T("Phe thắng nhận Rương Thắng Trận, phe thua nhận Rương An Ủi — hạng càng cao càng nhiều rương."),
            new Vector2(0f, -45f), new Vector2(510, 56), 17f, GiaoDienChung.C_PHU);

        // Each offer button is enabled only when the snapshot covers its amount: 1, 10, or at
        // least 1 for "offer all".
        Nut(dang, "D1", L.T("Dâng 1"), new Vector2(-170f, -130f), new Vector2(150, 60),
            () => PlayerStats.Instance?.CmdGtDang(1)).interactable = co >= 1;
        Nut(dang, "D10", L.T("Dâng 10"), new Vector2(0f, -130f), new Vector2(150, 60),
            () => PlayerStats.Instance?.CmdGtDang(10)).interactable = co >= 10;
        // Sends the full snapshot count in one command, for example 37 when 37 were counted at
        // draw time.
        Nut(dang, "DH", L.F("Dâng hết ({0})", co), new Vector2(175f, -130f), new Vector2(180, 60),
            () => { if (co > 0) PlayerStats.Instance?.CmdGtDang(co); }).interactable = co >= 1;

        // Right column of the lower half; its contents depend on the faction below.
        var ap = GiaoDienChung.Khung(noiDung, "Phai", new Vector2(295f, -100f), new Vector2(560, 370));

        // Tỉ lệ rơi được cộng khi phe mình ít người.
        float heSo = GioToClient.HeSoRoi(phe);
        // Empty when there is no bonus. The branches below test its length and skip the line in
        // that case.
        string congTxt = heSo > 1.001f
            ? L.F("Phe bạn ít người: tỉ lệ rơi +{0}%", Mathf.RoundToInt((heSo - 1f) * 100f))
            : "";

        // Faction 2 gets a trap shop in the right column. Every other non-zero faction gets the
        // collection guide built from config.
        if (phe == 2)
        {
            // Phe Thủy Tinh: cột phải là nơi KIẾM lễ vật (mua bẫy), không phải dâng.
            Chu(ap, "TieuDe", L.T("Quầy bẫy cá"), new Vector2(0f, 145f), new Vector2(500, 44),
                28f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // k 0 is the normal trap at y 75 and k 1 the VIP trap at y -15; the file key and price
            // text follow from the same flag.
            for (int k = 0; k < 2; k++)
            {
                bool vip = k == 1;
                float y = vip ? -15f : 75f;
                string file = vip ? "BayCaVIP" : "BayCa";
                Icon(ap, "IB" + k, file, new Vector2(-215f, y), 64f);
                Chu(ap, "TB" + k, TenMon(file), new Vector2(-50f, y + 16f), new Vector2(230, 34), 21f,
                    GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
                Chu(ap, "GB" + k, vip
                        ? L.F("{0} Kim Cương · chắc chắn ra lễ vật", cfg.giaBayVipKc)
                        : L.F("{0:N0} xu · {1}% ra lễ vật", cfg.giaBayThuongXu, cfg.phanTramBayThuong),
                    new Vector2(-50f, y - 16f), new Vector2(230, 30), 16f, GiaoDienChung.C_PHU, TextAlignmentOptions.Left);
                // Buy buttons are always enabled; no affordability check is done here before
                // sending the count.
                Nut(ap, "M1" + k, L.T("Mua 1"), new Vector2(122f, y), new Vector2(92, 54),
                    () => PlayerStats.Instance?.CmdGtMuaBay(vip, 1), 19f);
                Nut(ap, "M10" + k, L.T("Mua 10"), new Vector2(220f, y), new Vector2(92, 54),
                    () => PlayerStats.Instance?.CmdGtMuaBay(vip, 10), 19f);
            }
            Chu(ap, "Ghi", L.T("Đứng cạnh mặt nước, dùng bẫy trong ba lô để câu. Mỗi con cá câu được có thể ra Ngọc Sóng."),
                new Vector2(0f, -95f), new Vector2(510, 56), 17f, GiaoDienChung.C_PHU);
            if (congTxt.Length > 0) Chu(ap, "Cong", congTxt, new Vector2(0f, -145f), new Vector2(510, 32), 19f, GiaoDienChung.C_NHAN);
        }
        else
        {
            Chu(ap, "TieuDe", L.T("Cách nhặt Đá Núi Tản"), new Vector2(0f, 145f), new Vector2(500, 44),
                28f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // Every number in the guide comes from cfg, so changing the config changes this text.
            string cach = L.F("• Tự tay thu hoạch ruộng (mọi nông trại): cây mọc dưới {0:0} phút có tỉ lệ = số phút ÷ {0:0}; từ {0:0} phút chắc chắn 1 cái; từ {1:0} phút được 2 cái.", cfg.phutChacChan, cfg.phutRoiHai) + "\n" + L.F("• Mỗi nhát đào mỏ: {0:0.#} cái.", cfg.daMoiNhatDao) + "\n" + L.T("• Thợ thuê, phân thân không nhặt được.");
            Chu(ap, "Cach", cach, new Vector2(0f, 10f), new Vector2(500, 200), 19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
            if (congTxt.Length > 0) Chu(ap, "Cong", congTxt, new Vector2(0f, -145f), new Vector2(510, 32), 19f, GiaoDienChung.C_NHAN);
        }
    }

    // ===== Thẻ 2: góp rương, đổi điểm ================================

    private void VeGopDoi()
    {
        // Draws the chest contribution strip at the top and a scrolling grid of point rewards
        // below.
        var cfg = GioToConfig.Lay();

        // Khung điểm của mình + góp rương
        var goc = GiaoDienChung.Khung(noiDung, "Gop", new Vector2(0f, 215f), new Vector2(1170, 140));
        Chu(goc, "Diem", L.F("Điểm của bạn: <b>{0}</b>", GioToClient.Diem), new Vector2(-400f, 30f), new Vector2(340, 50),
            30f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        Chu(goc, "GhiChu", L.T("Góp rương lấy điểm (hoặc mở rương trong ba lô). Điểm mất khi hết sự kiện, rương thì giữ."),
            new Vector2(-400f, -25f), new Vector2(340, 60), 16f, GiaoDienChung.KEM, TextAlignmentOptions.Left);

        for (int k = 0; k < 2; k++)
        {
            // Copied for the closures; 0 stands for the win chest and 1 for the consolation chest,
            // as the item keys on the next line show.
            int kind = k; // 0 thắng, 1 an ủi
            string item = k == 0 ? "GTR_ruong_thang" : "GTR_ruong_an_ui";
            int co = Dem(item);
            // The two chest groups are centred at x -10 and 350, to the right of the points text.
            float x = k == 0 ? -10f : 350f;
            Icon(goc, "I" + k, item, new Vector2(x - 120f, 20f), 60f);
            Chu(goc, "C" + k, L.F("{0}: {1} (+{2} điểm/cái)", TenMon(item), co, k == 0 ? cfg.diemRuongThang : cfg.diemRuongAnUi),
                new Vector2(x + 50f, 32f), new Vector2(260, 40), 18f, GiaoDienChung.KEM, TextAlignmentOptions.Left);
            // Contribution buttons use the count taken at draw time, like the offer buttons in
            // VeDang.
            Nut(goc, "Gop1" + k, L.T("Góp 1"), new Vector2(x - 20f, -28f), new Vector2(120, 48),
                () => PlayerStats.Instance?.CmdGtGop(kind, 1), 19f).interactable = co >= 1;
            Nut(goc, "GopHet" + k, L.F("Góp hết ({0})", co), new Vector2(x + 120f, -28f), new Vector2(150, 48),
                () => { if (co > 0) PlayerStats.Instance?.CmdGtGop(kind, co); }, 19f).interactable = co >= 1;
        }

        // Cửa hàng điểm — cuộn như thẻ Hạng
        var khungQuay = GiaoDienChung.Khung(noiDung, "Quay", new Vector2(0f, -78f), new Vector2(1170, 414));
        // TaoCuon returns the scroll content transform; its height is set below from the row
        // count.
        var quay = SuKienTetUI.TaoCuon(khungQuay, 16f, 34f, 12f, 12f);

        // Grid step of 216 across 5 columns; each card is 10 narrower than the step, leaving a
        // 10-unit gap.
        const float BEN = 216f;                                   // bước lưới 5 cột
        const float TTHE = BEN - 10f;                             // thân thẻ 206px
        // Centres the grid within 1114: five steps minus the last gap give 1070, so the left
        // margin is (1114 − 1070) / 2 = 22.
        float leThe = (1114f - (BEN * 5 - 10f)) / 2f;
        // Rounded-up division by 5. Twelve rewards give 16 / 5 = 3 rows; an empty list gives 0.
        int soDong = (cfg.quay.Count + 5 - 1) / 5;
        // Rows of 232 plus 10-unit gaps between them plus 4. Three rows give 696 + 20 + 4 = 720,
        // matching the 242 row step used for positions.
        quay.sizeDelta = new Vector2(0f, soDong * 232f + Mathf.Max(0, soDong - 1) * 10f + 4f); // +4f đỡ cè đáy

        for (int i = 0; i < cfg.quay.Count; i++)
        {
            var m = cfg.quay[i];
            int idx = i;
            // The column is i % 5 and the row i / 5. Reward 7 lands in column 2, row 1, at x 22 +
            // 432 = 454 and y 2 + 242 = 244.
            var khung = TheTalnetixDanh.TaoKhung(quay, "O" + i, leThe + (i % 5) * BEN, 2f + (i / 5) * 242f, TTHE, 232f);
            var o = GiaoDienChung.Khung(khung, "Quay" + i, Vector2.zero, new Vector2(TTHE, 232f));
            Icon(o, "Icon", m.ten, new Vector2(0f, 60f), 80f);
            Chu(o, "Ten", TenMon(m.ten), new Vector2(0f, 0f), new Vector2(182, 44), 18f, GiaoDienChung.KEM);
            // kieu 0 and 1 show a single price with different wording; any other kieu shows a
            // per-item price.
            Chu(o, "Gia", m.kieu == 0
                    ? L.F("{0} điểm · chỉ số ngẫu nhiên", m.diem)
                    : m.kieu == 1 ? L.F("{0} điểm", m.diem) : L.F("{0} điểm / món", m.diem),
                new Vector2(0f, -36f), new Vector2(182, 30), 15f, GiaoDienChung.TD);

            // du enables the single exchange; the ×10 button needs ten times the price.
            bool du = GioToClient.Diem >= m.diem;
            // Only kieu 2 gets the ×1/×10 pair; every other kind gets one exchange button.
            if (m.kieu != 2)
                Nut(o, "Doi", L.T("Đổi"), new Vector2(0f, -84f), new Vector2(150, 48),
                    () => PlayerStats.Instance?.CmdGtDoi(idx, 1), 20f).interactable = du;
            else
            {
                Nut(o, "Doi1", "×1", new Vector2(-46f, -84f), new Vector2(84, 48),
                    () => PlayerStats.Instance?.CmdGtDoi(idx, 1), 20f).interactable = du;
                Nut(o, "Doi10", "×10", new Vector2(46f, -84f), new Vector2(84, 48),
                    () => PlayerStats.Instance?.CmdGtDoi(idx, 10), 20f).interactable = GioToClient.Diem >= m.diem * 10;
            }
        }
    }

    // ===== Thẻ 3: hai cột xếp hạng hôm nay =============================

    private void VeHang()
    {
        // Draws one daily ranking column per faction.
        var cfg = GioToConfig.Lay();
        // Gom tên cần ngoại hình để xin một lần ở cuối (XinNgoaiHinhCho).
        var cho = new List<string>();
        // The player's own name, or empty when there is no PlayerStats; used to mark the player's
        // own row.
        string minh = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        for (int p = 1; p <= 2; p++)
        {
            var o = GiaoDienChung.Khung(noiDung, "Cot" + p, new Vector2(p == 1 ? -295f : 295f, 0f),
                new Vector2(570, 570));
            Chu(o, "TieuDe", L.F("Phe {0} · hôm nay", L.T(GioToConfig.TenPhe(p))),
                new Vector2(0f, 248f), new Vector2(530, 44), 26f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

            // TopTen and TopSo are indexed by faction number and hold parallel name and amount
            // lists.
            string[] ten = GioToClient.TopTen[p];
            int[] so = GioToClient.TopSo[p];
            // An empty list shows one of two messages: CoSoLieu tells "no data received yet" apart
            // from "nobody offered today".
            if (ten.Length == 0)
            {
                Chu(o, "Trong", GioToClient.CoSoLieu ? L.T("Hôm nay chưa ai dâng lễ.") : L.T("Đang tải…"),
                    Vector2.zero, new Vector2(500, 80), 22f, GiaoDienChung.KEM);
            }
            else
            {
                var cuon = SuKienTetUI.TaoCuon(o, 14f, 32f, 66f, 14f);
                const float LAR = 518f;
                // Rows step by 80 while each row is 74 tall, leaving a 6-unit gap.
                cuon.sizeDelta = new Vector2(0f, ten.Length * 80f);

                string itemPhe = GioToConfig.LeVatCua(p);
                for (int i = 0; i < ten.Length; i++)
                {
                    int hang = i + 1;
                    // The empty-name check keeps an empty entry in the list from being marked as
                    // the player's row.
                    bool tenMinh = !string.IsNullOrEmpty(minh) && ten[i] == minh;
                    var khung = TheTalnetixDanh.TaoKhung(cuon, "Hang" + hang, 0f, i * 80f, LAR, 74f);
                    var hop = GiaoDienChung.Khung(khung, "Dong", Vector2.zero, new Vector2(LAR, 74f));

                    // Mép trái của hàng (pivot giữa).
                    float mepTrai = -(LAR - 6f) / 2f;

                    // Hạng: huy chương nếu có, không thì số
                    var huyChuong = TheTalnetixDanh.HuyChuong(hang);
                    // A rank with a medal sprite shows its number on the sprite: the top 3 get a
                    // 46×46 medal with the bare number, and other ranks a 50×30 badge with a "#"
                    // prefix. Ranks without a sprite get plain coloured text.
                    if (huyChuong != null)
                    {
                        bool top3 = hang <= 3;
                        var hinh = GiaoDienChung.Anh(hop, "Huy", new Vector2(mepTrai + 32f, 0f),
                            top3 ? new Vector2(46, 46) : new Vector2(50, 30), huyChuong, Color.white, false);
                        hinh.preserveAspect = true;
                        // The colour is set again on the returned text after creation.
                        GiaoDienChung.Chu(hinh.transform, "So", top3 ? hang.ToString() : "#" + hang, top3 ? new Vector2(0f, -4f) : Vector2.zero,
                            new Vector2(50, 30), top3 ? 18f : 15f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, true).color = GiaoDienChung.C_CHU;
                    }
                    else
                    {
                        Chu(hop, "So", "#" + hang, new Vector2(mepTrai + 32f, 0f), new Vector2(56, 40),
                            22f, TheTalnetixDanh.MauHang(hang), TextAlignmentOptions.Center, true);
                    }

                    // Hình nhân vật, cắt theo khung.
                    var hinhGoc = TheTalnetixDanh.TaoKhung(hop, "Hinh", 62f, 2f, 60f, 64f);
                    // Clips the character figure to its 60×64 box so it cannot spill into
                    // neighbouring rows.
                    hinhGoc.gameObject.AddComponent<RectMask2D>();
                    var phanHinh = hinhGoc.gameObject.AddComponent<HinhNhanVatUI>();
                    phanHinh.KhoiTao(28f, new Vector2(0f, 32.4f));
                    // Adds the name to cho when its appearance still has to be fetched by the
                    // single request at the end.
                    TheTalnetixDanh.GanTheoTen(phanHinh, ten[i], cho, false);

                    // Tên: một dòng, co tới 13px, dài quá thì cắt bằng dấu ba chấm.
                    var chuTen = GiaoDienChung.Chu(hop, "Ten", tenMinh ? L.F("{0} (bạn)", ten[i]) : ten[i],
                        new Vector2(mepTrai + 132f + 95f, 9f), new Vector2(190, 34), 21f,
                        tenMinh ? GiaoDienChung.TD : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
                    // Auto-size from 21 down to 13 on a single line; longer names end in an
                    // ellipsis instead of wrapping.
                    chuTen.enableAutoSizing = true;
                    chuTen.fontSizeMin = 13f;
                    chuTen.fontSizeMax = 21f;
                    chuTen.textWrappingMode = TextWrappingModes.NoWrap;
                    chuTen.overflowMode = TextOverflowModes.Ellipsis;

                    // Chest count for this rank, from the same config table used in the offering
                    // tab.
                    Chu(hop, "Ruong", L.F("→ {0} rương", cfg.SoRuong(hang)), new Vector2(mepTrai + 132f + 95f, -18f),
                        new Vector2(190, 26), 15f, GiaoDienChung.C_PHU, TextAlignmentOptions.Left);

                    // Lễ vật + số lượng bám mép phải.
                    Icon(hop, "IconLv", itemPhe, new Vector2(-mepTrai - 120f, 0f), 32f);
                    // If the amounts list is shorter than the names list, the missing amount shows
                    // as 0 instead of throwing.
                    Chu(hop, "SoLv", (i < so.Length ? so[i] : 0).ToString("N0"), new Vector2(-mepTrai - 52f, 0f), new Vector2(100, 40),
                        22f, hang <= 3 ? TheTalnetixDanh.MauHang(hang) : GiaoDienChung.TD, TextAlignmentOptions.Right, true);
                }
            }
        }
        // One request covers the names from both columns.
        TheTalnetixDanh.XinNgoaiHinhCho(cho);
    }

    // ===== Thẻ 4: hướng dẫn ===========================================

    private void VeHuongDan()
    {
        // Builds a scroll area whose content height is measured from the guide text.
        var hd = SuKienTetUI.TaoCuon(GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1170, 570)), 34f, 38f, 24f, 24f);
        var chu = GiaoDienChung.Chu(hd, "Chu", ChuHuongDan(), Vector2.zero, new Vector2(100, 100),
            19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        chu.lineSpacing = 6f;
        var rt = chu.rectTransform;
        // Anchors the text to the top edge and stretches it horizontally, so its height can be set
        // independently of its width.
        rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = Vector2.zero;
        // Measures the preferred height at a width of 1084 and adds 16. Both the text rectangle
        // and the scroll content get that height, so the scroll range covers the whole guide.
        float cao = chu.GetPreferredValues(chu.text, 1084f, 0f).y + 16f;
        // With stretched anchors an x of -8 makes the text 8 units narrower than its parent.
        rt.sizeDelta = new Vector2(-8f, cao);
        hd.sizeDelta = new Vector2(0f, cao);
    }

    /// <summary>
    /// Maps known reward-group codes to readable labels; an unknown code is returned as is.
    /// </summary>
    private static string TenNhom(SuKienTetConfig.NhomRuot n)
    {
        switch (n.ma)
        {
            case "hoa": return L.F("Hoa ×{0} (1 trong {1} loài)", n.soLuong, n.mon.Count);
            case "nhuom": return L.T("Thuốc Nhuộm Thú (8 màu)");
            case "day": return L.T("Cuộn Dây Màu (Cầu Vồng hiếm hơn)");
            case "vat_nuoi": return L.F("Sản phẩm vật nuôi ×{0}", n.soLuong);
            case "do_mo": return L.F("Đồ mỏ ×{0}", n.soLuong);
            case "hop": return L.T("Hộp quà (xem bảng dưới)");
            case "keo": return L.T("Kẹo thú cưỡi");
            case "suu_tam": return L.F("Đồ sưu tầm Giỗ Tổ ({0} loại)", n.mon.Count);
            case "da": return L.T("Đá Thăng Sao");
            case "ve": return L.T("Vé Giảm Tội Ác / Vé Dịch Chuyển");
            default: return n.ma;
        }
    }

    /// <summary>
    /// Writes one bullet line per group with its rate in the "0.##" format, so 12.5 prints "12.5"
    /// and 3 prints "3".
    /// </summary>
    private static string Ruot(List<SuKienTetConfig.NhomRuot> bang)
    {
        var sb = new StringBuilder();
        foreach (var n in bang)
            sb.Append("   • ").Append(TenNhom(n)).Append(": ").Append(n.tiLe.ToString("0.##")).Append("%\n");
        return sb.ToString();
    }

    /// <summary>Hướng dẫn sự kiện. Mọi số lấy từ GioToConfig để sửa config là sửa hướng dẫn.</summary>
    private static string ChuHuongDan()
    {
        // Local helper for a coloured, bold heading line followed by a newline.
        string H(string t) => "<color=#C84F78><b>" + t + "</b></color>\n";
        var c = GioToConfig.Lay();
        var sb = new StringBuilder();

        sb.Append(H(L.T("1. Chọn phe"))).Append(L.T("Lần đầu gặp Cụ Thủ Từ, chọn phe Sơn Tinh hoặc Thủy Tinh. Phe khoá cả sự kiện, không đổi được.")).Append('\n');
        // Config stores the thresholds and bonuses as fractions, so they are multiplied by 100 and
        // rounded. For example, 0.4 prints as 40.
        sb.Append(L.F("Phe ít người hơn được cộng tỉ lệ rơi lễ vật: dưới {0:0}% số người +{1:0}%, dưới {2:0}% +{3:0}%.",
            c.tiLePheIt1 * 100f, c.congPheIt1 * 100f, c.tiLePheIt2 * 100f, c.congPheIt2 * 100f)).Append("\n\n");

        sb.Append(H(L.T("2. Nhặt lễ vật")));
        sb.Append(L.F("<b>Sơn Tinh — {0}</b>: tự tay thu hoạch ruộng (cây mọc dưới {1:0} phút có tỉ lệ = số phút ÷ {1:0}; từ {1:0} phút chắc chắn 1 cái; từ {2:0} phút được 2 cái) và mỗi nhát đào mỏ {3:0.#} cái.", TenMon("GTO_da_nui"), c.phutChacChan, c.phutRoiHai, c.daMoiNhatDao)).Append('\n');
        sb.Append(L.F("<b>Thủy Tinh — {0}</b>: mỗi con cá câu được, bẫy thường {1:0}% ra 1 cái, bẫy VIP {2:0}%. Cụ Thủ Từ bán bẫy cho phe Thủy Tinh: thường {3:N0} xu, VIP {4} Kim Cương.", TenMon("GTO_ngoc_song"), c.phanTramBayThuong, c.phanTramBayVip, c.giaBayThuongXu, c.giaBayVipKc)).Append('\n');
        sb.Append(L.T("Thợ thuê, phân thân không nhặt được. Lễ vật không tặng, không cất rương được và biến mất khi hết sự kiện.")).Append("\n\n");

        sb.Append(H(L.T("3. Dâng lễ và chốt trận")));
        sb.Append(L.T("Mang lễ vật tới Cụ Thủ Từ dâng. 0 giờ mỗi ngày chốt trận: phe có TRUNG BÌNH lễ vật mỗi người (chỉ tính người có dâng) cao hơn thắng. Ai không dâng hôm đó thì không tính.")).Append('\n');
        sb.Append(L.T("Xếp hạng trong phe theo số dâng của ngày. Phe thắng nhận Rương Thắng Trận, phe thua nhận Rương An Ủi, gửi qua thư:")).Append('\n');
        // A bangRuong entry whose first and last ranks are equal prints as a single rank;
        // otherwise it prints as a range.
        foreach (var h in c.bangRuong)
            sb.Append("   • ").Append(h.tu == h.den ? L.F("Hạng {0}", h.tu) : L.F("Hạng {0}–{1}", h.tu, h.den))
              .Append(": ").Append(L.F("{0} rương", h.soRuong)).Append('\n');
        sb.Append("   • ").Append(L.F("Còn lại (đã dâng): {0} rương", c.ruongConLai)).Append("\n\n");

        sb.Append(H(L.T("4. Rương: mở hoặc góp")));
        sb.Append(L.F("Góp ở Cụ Thủ Từ lấy điểm: Rương Thắng Trận {0} điểm, Rương An Ủi {1} điểm. Điểm đổi thú cưỡi, diều, đồ sưu tầm ở thẻ Rương & Đổi.", c.diemRuongThang, c.diemRuongAnUi)).Append('\n');
        sb.Append(L.T("Hoặc bấm Dùng rương trong ba lô để mở ra quà. Rương giữ mãi, hết sự kiện vẫn mở được.")).Append('\n');
        sb.Append(L.F("<b>Rương Thắng Trận</b> (thêm món thứ 2: {0:0.#}%)", c.tiLeMonHaiThang)).Append('\n').Append(Ruot(c.ruotThang));
        sb.Append(L.T("<b>Rương An Ủi</b>")).Append('\n').Append(Ruot(c.ruotAnUi));
        // For each "hop" group of the win chest, converts item weights to percentages. Weights 3
        // and 1 give 75% and 25%. The 0.001 floor avoids dividing by zero and shows 0% when all
        // weights are 0.
        foreach (var n in c.ruotThang)
            if (n.ma == "hop")
            {
                float tong = 0f;
                foreach (var m in n.mon) tong += m.trongSo;
                sb.Append(L.T("<b>Trong nhóm hộp quà</b>")).Append('\n');
                foreach (var m in n.mon)
                    sb.Append("   • ").Append(TenMon(m.ten)).Append(": ").Append((m.trongSo / Mathf.Max(0.001f, tong) * 100f).ToString("0.#")).Append("%\n");
            }
        sb.Append('\n');

        sb.Append(H(L.T("Lưu ý"))).Append(L.T("Hết sự kiện: lễ vật và điểm mất; rương và đồ đã đổi giữ mãi."));
        return sb.ToString();
    }

    // ===== Admin: mở/đóng sự kiện ======================================

    /// <summary>Bảng admin của Cụ Thủ Từ: bật, gia hạn, xem trạng thái, kết thúc sự kiện.</summary>
    public static void MoAdmin()
    {
        // Uses Lay directly, so unlike Mo it opens even when the event is not running.
        var u = Lay();
        // Replaces any open admin panel instead of stacking a second one.
        if (u.bangAdmin != null) Destroy(u.bangAdmin);
        // The day count goes back to the configured default on each opening and is not kept from
        // the last session.
        u.soNgayAdmin = GioToConfig.Lay().soNgayMacDinh;

        var khung = GiaoDienChung.DungBang(u.transform, "BangAdminGioTo", "Admin · Sự Kiện Giỗ Tổ",
            new Vector2(900, 560), 980, () => { if (u.bangAdmin != null) Destroy(u.bangAdmin); }, out u.bangAdmin);

        // Placeholder until the status reply arrives through HienAdmin.
        u.chuAdmin = GiaoDienChung.Chu(khung, "TrangThai", "Đang hỏi máy chủ…", new Vector2(0f, 140f),
            new Vector2(820, 130), 21f, GiaoDienChung.C_CHU);

        GiaoDienChung.Chu(khung, "NhanNgay", "Số ngày:", new Vector2(-300f, 20f), new Vector2(160, 50),
            24f, GiaoDienChung.C_CHU, TextAlignmentOptions.Right);
        // The -5, -1, +1 and +5 buttons all route through DoiNgay, which clamps and refreshes the
        // label.
        Nut(khung, "Tru5", "−5", new Vector2(-170f, 20f), new Vector2(80, 52), () => u.DoiNgay(-5));
        Nut(khung, "Tru1", "−1", new Vector2(-90f, 20f), new Vector2(70, 52), () => u.DoiNgay(-1));
        u.chuSoNgay = GiaoDienChung.Chu(khung, "SoNgay", u.soNgayAdmin.ToString(), new Vector2(0f, 20f),
            new Vector2(100, 52), 30f, GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Center, true);
        Nut(khung, "Cong1", "+1", new Vector2(90f, 20f), new Vector2(70, 52), () => u.DoiNgay(1));
        Nut(khung, "Cong5", "+5", new Vector2(170f, 20f), new Vector2(80, 52), () => u.DoiNgay(5));

        // The first CmdGtAdmin argument selects the action as wired here: 1 for start, 2 for
        // extend, 0 for status and 3 for end. Only start and extend send the day count.
        Nut(khung, "Bat", "Bật sự kiện", new Vector2(-280f, -80f), new Vector2(250, 60),
            () => PlayerStats.Instance?.CmdGtAdmin(1, u.soNgayAdmin));
        Nut(khung, "GiaHan", "Gia hạn số ngày", new Vector2(0f, -80f), new Vector2(250, 60),
            () => PlayerStats.Instance?.CmdGtAdmin(2, u.soNgayAdmin));
        Nut(khung, "XemLai", "Xem trạng thái", new Vector2(280f, -80f), new Vector2(250, 60),
            () => PlayerStats.Instance?.CmdGtAdmin(0, 0));
        // Kết thúc: bấm hai lần trong 5 giây.
        Nut(khung, "KetThuc", "Kết thúc sự kiện", new Vector2(0f, -165f), new Vector2(320, 60), () =>
        {
            // xacNhanDen starts at 0, so the first press always arms the button and only writes
            // the warning.
            if (Time.unscaledTime >= u.xacNhanDen)
            {
                u.xacNhanDen = Time.unscaledTime + 5f;
                if (u.chuAdmin != null)
                    u.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC Giỗ Tổ (chốt trận hôm nay, gửi rương, lễ vật còn lại biến mất).";
                return;
            }
            // Disarms after sending, so another end command needs two fresh presses.
            u.xacNhanDen = 0f;
            PlayerStats.Instance?.CmdGtAdmin(3, 0);
        });

        // Asks for the current status once the panel is built, so the placeholder gets replaced.
        PlayerStats.Instance?.CmdGtAdmin(0, 0); // lần đầu kéo trạng thái
    }

    private void DoiNgay(int d)
    {
        // Clamped to 1–120. 118 + 5 gives 120, and 3 − 5 gives 1.
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null) chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>Bảng admin có thể đã bị đóng nhưng rpc vẫn về:
    /// khi đó kết quả hiện bằng thông báo thay vì nuốt mất.</summary>
    public static void HienAdmin(string cau)
    {
        // Once the admin panel is destroyed, Unity's null check on chuAdmin is false, so the reply
        // falls back to a notice.
        if (inst != null && inst.chuAdmin != null) inst.chuAdmin.text = cau;
        else GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
