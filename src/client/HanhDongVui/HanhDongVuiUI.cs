/*
 * Shows a single lazily created panel for aiming a fun action at a named player. Mo makes the
 * hidden host object on first use, then MoBang builds the panel once through Dung, refreshes the
 * header and the locked state of permanent buttons through VeKhoa, and shows it. Dung lays out one
 * titled grid per Nhom, with only actions whose config entry is enabled, and records
 * permanent-action buttons in nutTalnetixVien so each open can restyle them. A click runs Chon,
 * which checks the unlock and the balance locally before sending CmdHanhDongVui and closing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// B27 · Bảng chọn để "thả/bắn" vật phẩm vui lên một người xác định. Bấm người → bấm Thả/Bắn →
/// hiện danh sách, giá ghi thẳng trên nút (ăn theo HanhDongVuiConfig) → chọn là server làm.
/// Dùng xu hoặc kim cương.
/// </summary>
public class HanhDongVuiUI : MonoBehaviour
{
    /// <summary>
    /// Draw order handed to GiaoDienChung.DungBang when the panel is built.
    /// </summary>
    const int THU_TU_VE = 3060;
    /// <summary>
    /// The one instance; stays null until the first Mo call.
    /// </summary>
    static HanhDongVuiUI may;
    GameObject bang;
    TextMeshProUGUI chuVoi;
    string tenDich = "";

    /// <summary>
    /// False before the first open and after Dong hides the panel.
    /// </summary>
    public static bool DangMo => may != null && may.bang != null && may.bang.activeSelf;

    /// <summary>Áp khoá nút vĩnh viễn (loại → (khung nút, ô giá)) — giữ sẵn để mỗi lần mở
    /// không phải tra lại từ đầu.</summary>
    readonly Dictionary<HanhDongVui, (Image nut, TextMeshProUGUI giaChu)> nutTalnetixVien = new Dictionary<HanhDongVui, (Image, TextMeshProUGUI)>();

    public static void Mo(string ten)
    {
        // An empty or null target name does nothing, so no panel is created for it.
        if (string.IsNullOrEmpty(ten)) return;
        if (may == null)
        {
            var go = new GameObject("[HanhDongVuiUI]");
            // The host object is kept across scene loads.
            DontDestroyOnLoad(go);
            may = go.AddComponent<HanhDongVuiUI>();
        }
        may.MoBang(ten);
    }

    public static void Dong()
    {
        if (may != null && may.bang != null) may.bang.SetActive(false);
    }

    void MoBang(string ten)
    {
        tenDich = ten;
        // The panel is built only once, so its button set comes from the config as it was at first
        // open; later changes to bat do not rebuild it.
        if (bang == null) Dung();
        chuVoi.text = L.F("Chọn hành động với <b>{0}</b> — mọi người quanh đó đều thấy", ten);
        if (PlayerStats.Instance != null && PlayerStats.Instance.kdNguoiAy.Value == ten)
            chuVoi.text += $"\n{L.T("Nắm tay, cõng, ôm, hôn gió miễn phí: bấm nút Kết Duyên")}";
        // Runs before showing, so permanent buttons reflect the player's current unlocks on every
        // open.
        VeKhoa();
        bang.SetActive(true);
        GameAudioManager.Play("ui_open");
    }

    void Dung()
    {
        var bangT = GiaoDienChung.DungBang(transform, "BangHanhDongVui", L.T("Hành Động"),
            new Vector2(1160f, 1090f), THU_TU_VE, Dong, out bang);
        TuDongC.Gan(bang);
        chuVoi = GiaoDienChung.Chu(bangT, "Voi", "", new Vector2(0f, 433f), new Vector2(1000f, 40f),
            26f, GiaoDienChung.C_CHU);

        // Mỗi nhóm một hàng, rõ chữ
        var nhoms = new[] {
            (HanhDongVuiConfig.Nhom.DeThuong,   "Dễ thương"),
            (HanhDongVuiConfig.Nhom.HoanhTrang, "Hoành tráng"),
            (HanhDongVuiConfig.Nhom.Treu,       "Trêu nhau"),
            (HanhDongVuiConfig.Nhom.TalnetixVien,   "Vĩnh viễn · mở bằng Bí Kíp sự kiện Hoa"),
        };
        // Vertical cursor, moved downward past each group's header and rows.
        float y = 387f;
        var cac = HanhDongVuiConfig.Lay();
        foreach (var moi in nhoms)
        {
            var nhomO = moi.Item1;
            string chuTen = moi.Item2;
            var trong = new List<HanhDongVuiConfig.ThongTin>();
            foreach (var cg in HanhDongVuiConfig.BANG)
                if (cg.nhom == nhomO && cac.Tim(cg.loai) != null && cac.Tim(cg.loai).bat) trong.Add(cg);
            // A group with no enabled actions gets no header and takes no space.
            if (trong.Count == 0) continue;
            GiaoDienChung.Chu(bangT, $"Nhom{nhomO}", L.T(chuTen), new Vector2(0f, y - 16f),
                new Vector2(1000f, 34f), 28f, GiaoDienChung.C_TIEUDE, TextAlignmentOptions.Left, true);
            y -= 44f;
            const int COT = 4, CAO = 86;
            // Rounds up: 7 buttons give (7+3)/4 = 2 rows.
            int hang = (trong.Count + COT - 1) / COT;
            const float COT0 = -375f;
            for (int i = 0; i < trong.Count; i++)
            {
                // Example: i = 5 falls in column 1 and row 1, so x = -375 + 250 = -125 and tY = y
                // - 38 - 86.
                float x = COT0 + (i % COT) * 250f;
                float tY = y - 38f - (i / COT) * CAO;
                TaoNut(bangT, trong[i], cac.Tim(trong[i].loai), new Vector2(x, tY), new Vector2(240f, 76f));
            }
            // Two rows move the cursor down by 2*86 + 10 = 182.
            y -= (hang * CAO) + 10f;
        }
        GiaoDienChung.Chu(bangT, "GhiChu", L.F("Không hoàn tiền · chờ {0:0} giây giữa hai lần · trêu cùng một người cách {1:0} giây",
            cac.choChung, cac.choTreuCungNguoi), new Vector2(0f, -479f),
            new Vector2(1040f, 30f), 20f, GiaoDienChung.C_PHU);
    }

    /// <summary>Nút Vĩnh viễn: chưa mở thì xám và ghi đang khoá, đã mở thì ghi miễn phí.</summary>
    void VeKhoa()
    {
        // Without PlayerStats, an empty unlock string is checked, so the buttons show as locked.
        string danh = PlayerStats.Instance != null ? PlayerStats.Instance.moTalnetixVienClient : "";
        foreach (var cg in nutTalnetixVien)
        {
            bool daMo = SuKienHoaConfig.DaMo(danh, SuKienHoaConfig.MaHanhDong(cg.Key));
            if (cg.Value.giaChu != null)
            {
                cg.Value.giaChu.text = daMo ? L.T("Miễn phí · vĩnh viễn") : L.T("Đang khoá · cần Bí Kíp");
                cg.Value.giaChu.color = daMo ? (Color)new Color32(46, 139, 110, 255) : GiaoDienChung.C_PHU;
            }
            if (cg.Value.nut != null) cg.Value.nut.color = daMo ? Color.white : new Color(1f, 1f, 1f, 0.55f);
        }
    }

    void TaoNut(Transform cha, HanhDongVuiConfig.ThongTin tt, HanhDongVuiConfig.Muc muc,
        Vector2 tam, Vector2 co)
    {
        var cg = GiaoDienChung.Lay();
        // Uses the nutKem sprite, or else theBoGoc. The tint is white only when nutKem exists.
        var nut = GiaoDienChung.Anh(cha, $"Nut{tt.loai}", tam, co,
            cg != null ? (cg.nutKem != null ? cg.nutKem : cg.theBoGoc) : null, cg != null && cg.nutKem != null ? Color.white : GiaoDienChung.LONG);
        nut.raycastTarget = true;
        var butt = nut.gameObject.AddComponent<Button>();
        GiaoDienChung.Chu(nut.transform, "Ten", L.T(tt.ten), new Vector2(0f, 12f),
            new Vector2(co.x - 30f, 34f), 26f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, true);
        // Diamond prices are shown as plain numbers; coin prices use thousands separators.
        string gia = muc.traKC ? L.F("{0} KC", muc.gia) : L.F("{0:N0} xu", muc.gia);
        Color mau = muc.traKC ? new Color32(47, 127, 168, 255) : new Color32(176, 122, 16, 255);
        // Permanent buttons start with the locked text; VeKhoa rewrites it on each open.
        if (tt.talnetixVien) { gia = L.T("Đang khoá · cần Bí Kíp"); mau = GiaoDienChung.C_PHU; }
        var giaChu = GiaoDienChung.Chu(nut.transform, "Gia", gia, new Vector2(0f, -20f),
            new Vector2(co.x - 30f, 28f), 22f, mau);
        if (tt.talnetixVien)
        {
            giaChu.enableAutoSizing = true; // chữ khoá dài → tự co cho khỏi tràn
            giaChu.fontSizeMin = 14f; giaChu.fontSizeMax = 20f;
            nutTalnetixVien[tt.loai] = (nut, giaChu);
        }
        // Copied to a local so the click handler keeps this button's action.
        var loai = tt.loai;
        butt.onClick.AddListener(() => Chon(loai));
    }

    void Chon(HanhDongVui loai)
    {
        GameAudioManager.Play("ui_click");
        var ps = PlayerStats.Instance;
        // With no stats or no target, the panel just closes without sending anything.
        if (ps == null || string.IsNullOrEmpty(tenDich)) { Dong(); return; }
        // Vĩnh viễn: xám khoá, xài thoải mái khi đã mở — server vẫn là người quyết.
        var loaiTh = HanhDongVuiConfig.Thong(loai);
        // This is only a local check; the server still decides.
        if (loaiTh != null && loaiTh.talnetixVien && !SuKienHoaConfig.DaMo(ps.moTalnetixVienClient, SuKienHoaConfig.MaHanhDong(loai)))
        { GameNotice.Show(L.T("Hành động này đang khoá — tặng hoa ở sự kiện 8/3 · 20/10 để có Bí Kíp mở vĩnh viễn."), GameNotice.Kind.Warn); return; }
        var cac = HanhDongVuiConfig.Lay().Tim(loai);
        if (cac != null)
        {
            // Permanent actions pass these checks because Tim gives them a price of 0 in coins.
            if (cac.traKC && ps.diamonds.Value < cac.gia) { GameNotice.Show(L.F("Không đủ kim cương! Cần {0} KC.", cac.gia), GameNotice.Kind.Warn); return; }
            if (!cac.traKC && ps.coins.Value < cac.gia) { GameNotice.Show(L.F("Không đủ xu! Cần {0:N0} xu.", cac.gia), GameNotice.Kind.Warn); return; }
        }
        // The action is sent as its byte value together with the target name.
        ps.CmdHanhDongVui((byte)loai, tenDich);
        // Closes right after sending, without waiting for the server's reply.
        Dong();
    }
}
