using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Bảng túi đồ: ô trang bị, ba lô 24 ô cố định, chi tiết món đang chọn và ô
/// cắm đá của nó. Mặc, tháo, cắm đá, ghép và vứt bằng kéo thả, bấm hai lần
/// hoặc các nút trong bảng.
/// </summary>
public class SurvivalBagUI : MonoBehaviour
{
    public static SurvivalBagUI Instance;

    [Header("Khung")]
    [SerializeField] GameObject root;
    [SerializeField] Button btnDong;

    [Header("Ba lô")]
    [SerializeField] Transform luoiBaLo;
    [Tooltip("Ô MẪU. Cần object con 'Icon' (Image), 'TxtSo' (TMP), 'Vien' (Image).")]
    [SerializeField] GameObject mauO;

    [Header("Ô trang bị")]
    [Tooltip("Theo thứ tự: vũ khí 1, vũ khí 2, kỹ năng 1, kỹ năng 2, mũ, áo, giày.")]
    [SerializeField] Transform[] oTrangBi = new Transform[7];

    [Header("Chi tiết món đang chọn")]
    [SerializeField] TextMeshProUGUI txtTen;
    [SerializeField] TextMeshProUGUI txtMoTa;
    [SerializeField] Button btnVut;
    [Tooltip("Nút tháo trang bị. Chỉ hiện khi món đang chọn đang được mặc.\n"
        + "Để trống cũng được — vẫn tháo bằng cách kéo thả vào ô ba lô trống.")]
    [SerializeField] Button btnThao;
    [Tooltip("Nút dùng/mặc món đang chọn. Để trống cũng được — bấm hai lần vào ô cũng ăn.")]
    [SerializeField] Button btnDung;
    [SerializeField] TextMeshProUGUI txtNutDung;

    [Header("Ô cắm đá của món đang chọn")]
    [Tooltip("Cha của các ô cắm. Để trống thì ô cắm chỉ hiện bằng chữ như cũ — và "
        + "KHÔNG rút đá ra được, vì không có chỗ nào để thả Búa Tháo Đá vào.")]
    [SerializeField] Transform luoiOCam;

    readonly List<GameObject> oBaLo = new List<GameObject>();
    readonly List<GameObject> oCam = new List<GameObject>();
    int maRiengDangChon = -1;
    int maRiengDangKeo = -1;

    [Header("Kéo thả")]
    [Tooltip("Ảnh bám theo ngón tay lúc kéo.")]
    [SerializeField] Image anhKeo;

    SVTuiMsg tui;

    void Awake()
    {
        // Only the first instance stays. Duplicates are destroyed before they wire buttons or hide
        // the shared root.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        // The template stays hidden so it never shows up as a real cell. Clones are activated one
        // by one.
        if (mauO != null) mauO.SetActive(false);
        if (anhKeo != null) anhKeo.gameObject.SetActive(false);
        if (btnDong != null)
        {
            // Clearing first means a listener already set up in the inspector does not fire twice.
            btnDong.onClick.RemoveAllListeners();
            btnDong.onClick.AddListener(Dong);
        }
        if (btnVut != null)
        {
            btnVut.onClick.RemoveAllListeners();
            btnVut.onClick.AddListener(Vut);
        }
        if (btnThao != null)
        {
            btnThao.onClick.RemoveAllListeners();
            btnThao.onClick.AddListener(Thao);
        }
        if (btnDung != null)
        {
            btnDung.onClick.RemoveAllListeners();
            btnDung.onClick.AddListener(BamDung);
        }

        DungODuoi();
        if (root != null) root.SetActive(false);
    }

    void OnDestroy()
    {
        // Only the registered instance clears the static, so a destroyed duplicate leaves the live
        // panel registered.
        if (Instance == this) Instance = null;
    }

    // =================================================================
    // BẬT/TẮT
    // =================================================================

    public void BatTat()
    {
        if (root == null) return;
        bool batLen = !root.activeSelf;
        root.SetActive(batLen);
        // Opening redraws only when bag data exists. Otherwise the cells keep whatever was last
        // drawn.
        if (batLen && PlayerSurvival.CoDuLieuTui) Ve(PlayerSurvival.TuiCuoi);
    }

    public void Dong()
    {
        if (root != null) root.SetActive(false);
    }

    public bool DangMo => root != null && root.activeSelf;

    // =================================================================
    // VẼ
    // =================================================================

    public void Ve(SVTuiMsg m)
    {
        // Stored even while the panel is closed, because button and drop handlers look items up in
        // the latest bag. Drawing waits until the panel is opened.
        tui = m;
        if (root == null || !root.activeSelf) return;

        // Slot indices are 0–1 weapons, 2–3 skills and 4–6 armour. This matches the inspector
        // order of oTrangBi and the indices MacNhanh sends.
        SVMonMsg[] tb = new SVMonMsg[7];
        for (int i = 0; i < 2; i++) tb[i] = LayAnToan(m.vuKhi, i);
        for (int i = 0; i < 2; i++) tb[2 + i] = LayAnToan(m.kyNang, i);
        for (int i = 0; i < 3; i++) tb[4 + i] = LayAnToan(m.giap, i);

        // Bounded by both lengths, so fewer than seven slots in the inspector is allowed.
        for (int oi = 0; oi < oTrangBi.Length && oi < tb.Length; oi++)
            VeO(oTrangBi[oi], tb[oi], oi);

        // Ba lô có số ô cố định; ô không có món thì hiện trống.
        DungDuOBaLo();
        for (int i = 0; i < oBaLo.Count; i++)
        {
            SVMonMsg m2 = LayAnToan(m.baLo, i);
            VeO(oBaLo[i].transform, m2, -1);
        }

        VeChiTiet();
    }

    static SVMonMsg LayAnToan(SVMonMsg[] ds, int i)
    {
        // A null array or out-of-range index gives the same placeholder as an empty slot, so a bag
        // shorter than the grid draws blank cells instead of throwing.
        if (ds == null || i < 0 || i >= ds.Length) return new SVMonMsg { ma = "" };
        return ds[i];
    }

    void DungDuOBaLo()
    {
        if (luoiBaLo == null || mauO == null) return;
        // Only grows to 24 and never destroys, so repeated redraws reuse the same cells. Without a
        // template or grid, no backpack cells are built and the loop below draws nothing.
        while (oBaLo.Count < 24)
        {
            GameObject o = Instantiate(mauO, luoiBaLo);
            o.SetActive(true);
            o.name = "O_" + oBaLo.Count;
            GanKeoTha(o.transform, -1);
            oBaLo.Add(o);
        }
    }

    /// <summary>Gắn kéo thả cho những ô trang bị đã có sẵn trong scene.</summary>
    void DungODuoi()
    {
        for (int oi = 0; oi < oTrangBi.Length; oi++)
            if (oTrangBi[oi] != null) GanKeoTha(oTrangBi[oi], oi);
    }

    void VeO(Transform o, SVMonMsg m, int oTrangBiIndex, bool laOCam = false)
    {
        if (o == null) return;

        SVO taiVo = o.GetComponent<SVO>();
        if (taiVo == null) taiVo = o.gameObject.AddComponent<SVO>(); // mỗi ô mang món của nó
        // Overwritten on every draw, so a cell's SVO always matches what it shows. Backpack and
        // socket cells get -1, equipment cells get their slot index.
        taiVo.mon = m;
        taiVo.oTrangBi = oTrangBiIndex;
        taiVo.laOCam = laOCam;

        Image icon = Tim<Image>(o, "Icon");
        TextMeshProUGUI so = Tim<TextMeshProUGUI>(o, "TxtSo");
        Image vien = Tim<Image>(o, "Vien");

        if (m.Rong)
        {
            if (icon != null) icon.enabled = false;
            if (so != null) so.text = "";
            if (vien != null) vien.color = new Color(1f, 1f, 1f, 0.12f);
            return;
        }

        Sprite ha = SurvivalIcon.Lay(SurvivalCatalog.Tra(m.ma));
        if (icon != null)
        {
            icon.sprite = ha;
            icon.enabled = true;
            // Món chưa có hình thì vẫn phải tự phân biệt bậc được —
            // nhuộm theo màu bậc, không buộc là trắng.
            icon.color = ha != null ? Color.white : SurvivalConfig.MauCuaBac((SVBac)m.bac);
        }
        // A count of 1 or less shows no number.
        if (so != null) so.text = m.soLuong > 1 ? m.soLuong.ToString() : "";
        if (vien != null) vien.color = SurvivalConfig.MauCuaBac((SVBac)m.bac);
    }

    static T Tim<T>(Transform cha, string ten) where T : Component
    {
        Transform c = cha.Find(ten);
        return c != null ? c.GetComponent<T>() : null;
    }

    // =================================================================
    // CHI TIẾT
    // =================================================================

    void VeChiTiet()
    {
        if (txtTen == null && txtMoTa == null) return;

        SVMonMsg m = TimTheoMaRieng(maRiengDangChon);
        if (m.Rong)
        {
            if (txtTen != null) txtTen.text = "";
            if (txtMoTa != null)
                txtMoTa.text = "Chạm một món để xem chi tiết. <b>Bấm hai lần để dùng hoặc mặc luôn.</b>\n\n"
                    + "<b>Mặc đồ:</b> kéo món thả vào ô trang bị (ô đang có đồ cũng được — món cũ tự về ba lô)\n"
                    + "<b>Tháo ra:</b> kéo món đang mặc thả vào ô ba lô trống\n"
                    + "<b>Cắm đá:</b> kéo viên đá thả vào vũ khí hoặc giáp\n"
                    + "<b>Rút đá ra:</b> kéo Búa Tháo Đá thả vào viên đá đang cắm\n"
                    + "<b>Ghép lên bậc:</b> kéo hai món giống hệt nhau chồng lên nhau (đá cần ba viên)";
            if (btnVut != null) btnVut.gameObject.SetActive(false);
            if (btnThao != null) btnThao.gameObject.SetActive(false);
            return;
        }

        SVMon g = SurvivalCatalog.Tra(m.ma);
        if (g == null) return;

        if (txtTen != null)
        {
            string tenBac = SurvivalConfig.TenBac((SVBac)m.bac);
            txtTen.text = g.ten + "  <size=75%>[" + tenBac + "]</size>";
            txtTen.color = SurvivalConfig.MauCuaBac((SVBac)m.bac);
        }

        if (txtMoTa == null) return;
        StringBuilder sb = new StringBuilder();
        sb.Append(g.MoTaNgan());
        // Socket cells are redrawn together with the text, because the socket count changes with
        // the item.
        VeOCam(m);

        // Tiến độ luyện và các dòng Thức Tỉnh (lấy từ SurvivalThucTinh).
        if (SurvivalThucTinh.Co(g.ma))
        {
            SVBac bacNay = (SVBac)m.bac;
            float nguong = SurvivalConfig.NguongLuyen(g, bacNay);
            // A positive threshold means the item can still train toward the next tier. Otherwise
            // it is shown as awakened.
            if (nguong > 0f)
                sb.Append($"\n\n<b>Luyện:</b> {m.luyen:0}/{nguong:0} → {SurvivalConfig.TenBac(bacNay + 1)}"
                    + (g.loai == SVLoai.KyNang ? " <size=80%>(dùng trong giao tranh)</size>" : " <size=80%>(gây sát thương)</size>"));
            else
                sb.Append("\n\n<b>Luyện:</b> <color=#F0A050>đã Thức Tỉnh</color>");

            // Liệt kê theo đúng thứ tự bậc; bậc đã chạm thì sáng màu, chưa chạm thì xám.
            string moTaKha = SurvivalThucTinh.MoTaKha(g.ma);
            SurvivalThucTinh.Dang hiem = SurvivalThucTinh.DangHiem(g.ma);
            SurvivalThucTinh.Dang co = SurvivalThucTinh.DangCo(g.ma);

            // Kỹ năng được giảm hồi chiêu theo bậc.
            if (g.loai == SVLoai.KyNang)
            {
                float hc = SurvivalConfig.GiamHoiChieuBac(bacNay);
                if (hc > 0f)
                    sb.Append($"\n<color=#9FD0FF>Hồi chiêu −{hc * 100f:0}% theo bậc</color>");
            }

            if (!string.IsNullOrEmpty(moTaKha))
                sb.Append(SongMoKhoa("Khá", moTaKha, bacNay >= SVBac.Kha));
            sb.Append(SongMoKhoa("Hiếm · " + hiem.ten, hiem.moTa, bacNay >= SVBac.Hiem));
            sb.Append(SongMoKhoa("Cổ · " + co.ten, co.moTa, bacNay >= SVBac.Co));
        }

        if (m.da != null && m.da.Length > 0)
        {
            // Liệt kê đá đang cắm theo từng ô — cùng viên có thể trùng loại, nên
            // lặp lại theo số ô, không gộp.
            sb.Append($"\n\n<b>Ô cắm: {m.da.Length}</b>");
            for (int i = 0; i < m.da.Length; i++)
            {
                if (string.IsNullOrEmpty(m.da[i].ma)) { sb.Append("\n· (trống)"); continue; }
                SVMon dg = SurvivalCatalog.Tra(m.da[i].ma);
                if (dg != null) sb.Append("\n· " + dg.ten + " [" + SurvivalConfig.TenBac((SVBac)m.da[i].bac) + "]");
            }
        }
        else if (g.loai == SVLoai.KyNang)
        {
            sb.Append("\n\n<color=#888888>Kỹ năng không cắm đá — mạnh lên theo bậc (luyện hoặc ghép).</color>");
        }
        else if (g.loai == SVLoai.VuKhi || g.loai == SVLoai.Giap)
        {
            sb.Append("\n\n<color=#888888>Bậc này không có ô cắm. Ghép lên bậc cao hơn để có ô.</color>");
        }

        if (g.loai == SVLoai.TieuHao && g.tacDung == SVTieuHao.BiKip)
            sb.Append("\n\nTuyệt Kỹ chưa dùng: đổi sang thẻ khác. "
                + "Đã dùng: được dùng thêm một lần (nạp đầy Nộ lại).");

        bool macTren = DangMacTrenMay(m.maRieng);
        if (macTren) sb.Append("\n\n<color=#7FFFD4>Đang mặc. Bấm \"Tháo ra\", hoặc kéo thả vào một ô ba lô trống.</color>");
        else if (g.loai == SVLoai.DaChiSo || g.loai == SVLoai.DaBienHoa)
            sb.Append("\n\n<color=#7FFFD4>Kéo viên đá này thả vào vũ khí hoặc giáp để cắm.</color>");
        else if (g.loai == SVLoai.VuKhi || g.loai == SVLoai.KyNang || g.loai == SVLoai.Giap)
            sb.Append("\n\n<color=#7FFFD4>Kéo thả vào ô trang bị để mặc.</color>");

        txtMoTa.text = sb.ToString();

        if (btnVut != null) btnVut.gameObject.SetActive(true);
        if (btnThao != null) btnThao.gameObject.SetActive(macTren);
        if (btnDung != null)
        {
            // Hidden for worn items, since for them the double-click path unequips rather than
            // uses.
            bool dung = !macTren && (g.loai == SVLoai.TieuHao
                || g.loai == SVLoai.VuKhi || g.loai == SVLoai.KyNang || g.loai == SVLoai.Giap);
            btnDung.gameObject.SetActive(dung);
            if (txtNutDung != null) txtNutDung.text = g.loai == SVLoai.TieuHao ? "DÙNG" : "MẶC VÀO";
        }
    }

    // =================================================================
    // DÒNG MỞ KHÓA
    // =================================================================

    static string SongMoKhoa(string tieuDe, string moTa, bool daMo)
    {
        // An empty description adds no line at all. A locked line is greyed as a whole, title
        // included.
        if (string.IsNullOrEmpty(moTa)) return "";
        return daMo
            ? "\n<color=#FFD24A><b>" + tieuDe + ":</b></color> " + moTa
            : "\n<color=#7A7A7A><b>" + tieuDe + ":</b> " + moTa + "</color>";
    }

    /// <summary>Nút Dùng — tra món đang chọn theo <c>maRieng</c>, để không
    /// nhầm khi hai món cùng loại nằm cạnh nhau.</summary>
    void BamDung()
    {
        // Looked up by unique id, so the matching item is found even after the bag has been
        // reordered.
        if (maRiengDangChon < 0) return;
        SVMonMsg m = TimTheoMaRieng(maRiengDangChon);
        if (m.Rong) return;
        DungNhanh(m);
    }

    // =================================================================
    // Ô CẮM ĐÁ — vẽ lại mỗi lần hiện món khác, vì số ô thay đổi theo món
    // =================================================================

    void VeOCam(SVMonMsg m)
    {
        if (luoiOCam == null || mauO == null) return;

        // The cell pool only grows. Extra cells are hidden, e.g. a 3-socket item shown after a
        // 5-socket one leaves cells 3 and 4 inactive.
        int canh = m.Rong || m.da == null ? 0 : m.da.Length;
        while (oCam.Count < canh)
        {
            GameObject o = Instantiate(mauO, luoiOCam);
            o.SetActive(true);
            o.name = "OCam_" + oCam.Count;
            GanKeoTha(o.transform, -1);
            oCam.Add(o);
        }

        for (int i = 0; i < oCam.Count; i++)
        {
            if (i >= canh) { oCam[i].SetActive(false); continue; }
            oCam[i].SetActive(true);
            SVDaMsg d = m.da[i];
            SVMonMsg gio = string.IsNullOrEmpty(d.ma)
                ? new SVMonMsg { ma = "" }
                : new SVMonMsg { ma = d.ma, bac = d.bac, maRieng = d.maRieng, soLuong = 1 };
            VeO(oCam[i].transform, gio, -1, laOCam: true);
        }
    }

    // =================================================================
    // MẶC / THÁO / VỨT
    // =================================================================

    bool DangMacTrenMay(int maRieng)
    {
        // Only the top-level equipped items count. A gem socketed in a worn item is not reported
        // as worn.
        return CoTrong(tui.vuKhi, maRieng) || CoTrong(tui.kyNang, maRieng) || CoTrong(tui.giap, maRieng);
    }

    static bool CoTrong(SVMonMsg[] ds, int maRieng)
    {
        if (ds == null) return false;
        foreach (var x in ds) if (!x.Rong && x.maRieng == maRieng) return true;
        return false;
    }

    void Thao()
    {
        if (SurvivalFighter.Local == null || maRiengDangChon < 0) return;
        SurvivalFighter.Local.CmdThaoRa(maRiengDangChon);
    }

    /// <summary>Món có mã riêng này có phải viên đá không.</summary>
    bool LaDa(int maRieng)
    {
        SVMonMsg m = TimTheoMaRieng(maRieng);
        if (m.Rong) return false;
        SVMon g = SurvivalCatalog.Tra(m.ma);
        return g != null && (g.loai == SVLoai.DaChiSo || g.loai == SVLoai.DaBienHoa);
    }

    /// <summary>Bấm hai lần vào một ô: dùng món tiêu hao, tháo món đang mặc,
    /// hoặc mặc món vào ô trang bị trống phù hợp.</summary>
    public void DungNhanh(SVO o)
    {
        if (o != null) DungNhanh(o.mon);
    }

    public void DungNhanh(SVMonMsg m)
    {
        if (m.Rong || SurvivalFighter.Local == null) return;
        SVMon g = SurvivalCatalog.Tra(m.ma);
        if (g == null) return;

        if (g.loai == SVLoai.TieuHao)
        {
            SurvivalFighter.Local.CmdDung(m.maRieng);
            return;
        }

        // Đang mặc thì bấm hai lần là tháo ra.
        if (DangMacTrenMay(m.maRieng))
        {
            SurvivalFighter.Local.CmdThaoRa(m.maRieng);
            return;
        }
        // Only weapons, skills and armour get a target slot in MacNhanh; other types send nothing.
        MacNhanh(g, m.maRieng);
    }

    /// <summary>Chọn ô trang bị đích theo loại món: vũ khí và kỹ năng vào ô
    /// trống đầu tiên của nhóm mình, giáp vào đúng ô của bộ phận đó.</summary>
    void MacNhanh(SVMon g, int maRieng)
    {
        int oDich = -1;
        switch (g.loai)
        {
            case SVLoai.VuKhi:  oDich = OTrongTrong(tui.vuKhi, 0); break;
            case SVLoai.KyNang: oDich = OTrongTrong(tui.kyNang, 2); break;
            // Armour goes to its fixed part slot, e.g. oGiap 1 gives slot 5. Weapons and skills
            // take the first empty slot of their group.
            case SVLoai.Giap:   oDich = 4 + (int)g.oGiap; break;
        }
        if (oDich < 0) return;

        SurvivalFighter.Local.CmdKeoTha(maRieng, -1, oDich);
    }

    static int OTrongTrong(SVMonMsg[] ds, int oDau)
    {
        if (ds == null || ds.Length == 0) return oDau;
        // Example: weapons [filled, empty] with oDau 0 returns 1. With skills [empty, …] and oDau
        // 2 it returns 2.
        for (int i = 0; i < ds.Length; i++) if (ds[i].Rong) return oDau + i;
        return oDau; // không còn ô trống — vẫn gửi lên, server tự xử lý
    }

    /// <summary>Tra món theo mã riêng trong MỌI món hiển thị thật (ba lô, ô
    /// trang bị, ô cắm) — cần cho nút Tháo Ra hoạt động được từ cả ô ba lô.</summary>
    SVMonMsg TimTheoMaRieng(int maRieng)
    {
        if (maRieng < 0) return new SVMonMsg { ma = "" };
        // Searched in this order and the first match wins: backpack, weapons, skills, armour. Gems
        // socketed in any of them are included.
        SVMonMsg tim = TimTrong(tui.baLo, maRieng);
        if (!tim.Rong) return tim;
        tim = TimTrong(tui.vuKhi, maRieng);
        if (!tim.Rong) return tim;
        tim = TimTrong(tui.kyNang, maRieng);
        if (!tim.Rong) return tim;
        tim = TimTrong(tui.giap, maRieng);
        if (!tim.Rong) return tim;
        return new SVMonMsg { ma = "" };
    }

    /// <summary>Tìm trong danh sách: chính món có mã riêng đó, hoặc viên đá
    /// đang cắm trong một món — khi đó trả về viên đá như một món riêng.</summary>
    static SVMonMsg TimTrong(SVMonMsg[] ds, int maRieng)
    {
        if (ds == null) return new SVMonMsg { ma = "" };
        foreach (var x in ds)
        {
            if (!x.Rong && x.maRieng == maRieng) return x;
            if (x.da != null)
                for (int i = 0; i < x.da.Length; i++)
                    if (!string.IsNullOrEmpty(x.da[i].ma) && x.da[i].maRieng == maRieng)
                        return new SVMonMsg { ma = x.da[i].ma, bac = x.da[i].bac, soLuong = 1, maRieng = x.da[i].maRieng, da = new SVDaMsg[0] };
        }
        return new SVMonMsg { ma = "" };
    }

    void GanKeoTha(Transform o, int oTrangBiIndex)
    {
        SVKeoTha s = o.GetComponent<SVKeoTha>();
        if (s == null) s = o.gameObject.AddComponent<SVKeoTha>();
        // Routes this cell's pointer events to the panel.
        s.bang = this;
    }

    /// <summary>Bắt đầu kéo: nhớ món đang kéo, chọn món đó để hiện chi tiết
    /// nếu chưa chọn món nào, rồi bật ảnh bám theo ngón tay.</summary>
    public void BatDauKeo(SVO o)
    {
        if (o == null || o.mon.Rong) return;
        maRiengDangKeo = o.mon.maRieng;

        // Selecting only when nothing is selected keeps the shown item, and so its sockets, in
        // place while a gem is dragged onto them.
        if (maRiengDangChon < 0) ChonMon(o);

        if (anhKeo == null) return;
        Sprite ha = SurvivalIcon.Lay(o.mon);
        anhKeo.sprite = ha;
        anhKeo.color = ha != null ? Color.white : SurvivalConfig.MauCuaBac((SVBac)o.mon.bac);
        anhKeo.gameObject.SetActive(true);
    }

    public void DangKeo(Vector2 viTriManHinh)
    {
        if (anhKeo != null) anhKeo.rectTransform.position = viTriManHinh;
    }

    /// <summary>Thả tại một ô; <c>dich == null</c> nghĩa là thả ra ngoài.</summary>
    public void ThaVao(SVO dich)
    {
        if (anhKeo != null) anhKeo.gameObject.SetActive(false);

        // Cleared before any early return, so a drag that ends with no local fighter cannot be
        // replayed by a later drop. The end-drag handler may also reach this method after a cell's
        // drop has already run; the -1 then makes that second call do nothing.
        int maRieng = maRiengDangKeo;
        maRiengDangKeo = -1;
        if (maRieng < 0 || SurvivalFighter.Local == null) return;

        // Releasing outside every cell discards the item.
        if (dich == null) { SurvivalFighter.Local.CmdVut(maRieng); return; }

        // Ô TRANG BỊ: viên đá thả lên món đang mặc thì cắm vào món đó,
        // còn lại thì mặc vào đúng ô này.
        if (dich.oTrangBi >= 0)
        {
            // Only a gem dropped on an occupied equipment slot is socketed into the worn item.
            // Anything else, including a gem on an empty slot, is sent as an equip into this slot
            // index.
            if (!dich.mon.Rong && LaDa(maRieng))
            {
                SurvivalFighter.Local.CmdKeoTha(maRieng, dich.mon.maRieng, -1);
                return;
            }
            SurvivalFighter.Local.CmdKeoTha(maRieng, -1, dich.oTrangBi);
            return;
        }

        // At this point the target is not an equipment slot. A filled target is addressed by its
        // unique id.
        int oTb = dich.mon.Rong ? dich.oTrangBi : -1;
        int maDich = dich.mon.Rong ? -1 : dich.mon.maRieng;

        // Ô CẮM ĐÁ: ô trống thì thả vào món đang chọn, ô có đá thì thả vào
        // viên đá đó.
        if (dich.laOCam)
        {
            if (dich.mon.Rong)
            {
                // An empty socket belongs to the selected item, so the gem goes there. Dropping
                // the selected item onto its own socket is ignored.
                if (maRiengDangChon >= 0 && maRiengDangChon != maRieng)
                    SurvivalFighter.Local.CmdKeoTha(maRieng, maRiengDangChon, -1);
                return;
            }
            if (maRieng != dich.mon.maRieng)
                SurvivalFighter.Local.CmdKeoTha(maRieng, dich.mon.maRieng, -1);
            return;
        }

        // Ô ba lô trống: tháo ra.
        if (dich.mon.Rong && dich.oTrangBi < 0)
        {
            SurvivalFighter.Local.CmdThaoRa(maRieng);
            return;
        }

        // Thả lại đúng chỗ cũ thì thôi.
        if (oTb < 0 && maDich < 0) return;
        // Dropping an item onto itself sends nothing.
        if (maRieng == maDich) return;

        // Any other filled cell receives the dragged item, such as two identical items stacked to
        // merge.
        SurvivalFighter.Local.CmdKeoTha(maRieng, maDich, oTb);
    }

    // =================================================================
    // THAO TÁC PHỤ
    // =================================================================

    public void ChonMon(SVO o)
    {
        maRiengDangChon = o != null && !o.mon.Rong ? o.mon.maRieng : -1;
        VeChiTiet();
    }

    void Vut()
    {
        if (SurvivalFighter.Local == null || maRiengDangChon < 0) return;
        SurvivalFighter.Local.CmdVut(maRiengDangChon);
        // The detail text is not redrawn here; it updates on the next Ve.
        maRiengDangChon = -1;
    }
}

/// <summary>
/// Gắn vào một ô của bảng túi đồ, giữ món đang hiện trong ô đó.
/// </summary>
public class SVO : MonoBehaviour
{
    public SVMonMsg mon;

    /// <summary>Ô này là một ô cắm đá của món đang chọn.</summary>
    public bool laOCam;

    /// <summary>Ô trang bị số mấy (theo thứ tự ô trang bị của bảng túi đồ),
    /// <c>−1</c> nếu không phải ô trang bị.</summary>
    public int oTrangBi = -1;
}

public class SVKeoTha : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IPointerClickHandler
{
    [HideInInspector] public SurvivalBagUI bang;

    SVO _O() => GetComponent<SVO>();

    public void OnBeginDrag(PointerEventData e) { bang?.BatDauKeo(_O()); }

    public void OnDrag(PointerEventData e) { bang?.DangKeo(e.position); }

    public void OnEndDrag(PointerEventData e)
    {
        // Thả trúng một ô thì OnDrop của ô đó lo; chỉ khi thả ra ngoài mọi ô
        // mới báo là thả ra ngoài.
        var muc = e.pointerCurrentRaycast.gameObject;
        var dichConHop = muc != null ? muc.GetComponentInParent<SVO>() : null;
        if (dichConHop == null) bang?.ThaVao(null);
    }

    public void OnDrop(PointerEventData e) { bang?.ThaVao(_O()); }

    public void OnPointerClick(PointerEventData e)
    {
        SVO o = _O();
        // The first click of a double click has already selected the item, so the detail shows
        // what is being used.
        if (e.clickCount >= 2) bang?.DungNhanh(o);
        else bang?.ChonMon(o);
    }
}
