/*
 * Builds and runs a four-tab window inside the panel supplied by WandererUI. The existing quest
 * panel stays as tab 0, while the achievement list, leaderboard and prestige-ring tabs are built
 * in code once, hidden, and then only toggled by ChonThe. Data arrives through three static
 * PlayerStats events that KhoiTao subscribes and OnDestroy removes, and each tab asks for fresh
 * data through a PlayerStats command whenever it is opened. The latest achievement packet is
 * cached, so chip filtering and sorting can redraw the prebuilt rows without another request. The
 * ring tab keeps eight cell records that NhanVien updates and LateUpdate animates each frame.
 * KhoiTao must run first, because it fills the fonts, the sprite and the widget references that
 * every later method reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cửa sổ Thương Huyện Lão: bốn thẻ Nhiệm Vụ, Thành Tựu, Bảng Vàng và Viền Danh Vọng.
/// </summary>
public class ThanhTuuUI : MonoBehaviour
{
    /// <summary>
    /// Tab buttons start at x 72, y 118 and are 196×66, stacked every 80 units, so the fourth sits
    /// at y 118 + 3·80 = 358. VUNG_* is the content rect shared by the three built tabs, and DONG_H
    /// is the fixed height of one achievement row.
    /// </summary>
    const float THE_X = 72f;
    const float THE_Y = 118f;
    const float THE_W = 196f;
    const float THE_H = 66f;
    const float THE_CACH = 80f;
    const float VUNG_X = 285f;
    const float VUNG_Y = 100f;
    const float VUNG_W = 930f;
    const float VUNG_H = 580f;
    const float DONG_H = 100f;

    /// <summary>
    /// Owner UI, read only in KhoiTao for its panels, fonts and button sprite.
    /// </summary>
    WandererUI chu;
    GameObject questPanel;        // Tab 1: Nhiệm Vụ
    TextMeshProUGUI tieuDeHeader; // đổi tiêu đề "Thương Huyện Lão" theo tab
    /// <summary>
    /// Header text captured at start and restored for tab 0, whose TIEU_DE_THE entry is null.
    /// </summary>
    string tieuDeGoc;
    /// <summary>
    /// Fonts and sprite are borrowed from the quest widgets in KhoiTao so the built tabs match
    /// them. They fall back to GameFont.Font, the bold font, or null when those widgets are
    /// missing.
    /// </summary>
    TMP_FontAsset fontDam, fontThuong, fontNut;
    Sprite spriteNut;

    GameObject huyHieu;            // chấm đỏ ở góc nút Thành Tựu
    TextMeshProUGUI chuHuyHieu;

    GameObject vungThanhTuu;       // Tab 2
    GameObject vungBangVang;       // Tab 3
    GameObject vungVien;           // Tab 4
    int theDangMo;                 // 0 = nhiệm vụ, 1 = thành tựu, 2 = bảng vàng, 3 = viền
    /// <summary>
    /// Button images indexed like TEN_THE, recoloured by ChonThe to mark the selected tab.
    /// </summary>
    readonly Image[] nenThe = new Image[4];

    TextMeshProUGUI txtDiem;
    TextMeshProUGUI txtNhanHet;
    Button btnNhanHet;

    /// <summary>
    /// Scroll content of the achievement list; every row made by TaoDong is parented here.
    /// </summary>
    RectTransform dsNoiDung;
    ScrollRect dsCuon;
    TextMeshProUGUI txtDangTaiTT;   // dòng "đang mở sổ" — ẩn khi có dữ liệu
    /// <summary>
    /// Chip images in build order: index 0 is "all" and index k is group k − 1, which matches the i
    /// - 1 == nhomLoc test in VeLaiThanhTuu.
    /// </summary>
    readonly List<Image> nenChip = new List<Image>();
    /// <summary>
    /// Selected group filter; -1 shows every group.
    /// </summary>
    int nhomLoc = -1;

    ThanhTuuGoiTin goiCuoi;         // gói mới nhất — để dựng lại khi đổi lọc
    /// <summary>
    /// One prebuilt row per configured definition, kept in config order; that order is the
    /// tie-break when sorting.
    /// </summary>
    readonly List<Dong> dong = new List<Dong>();

    // ---- bảng vàng ----
    RectTransform bvNoiDung;
    TextMeshProUGUI txtBvCuaToi;
    TextMeshProUGUI txtBvTrangThai;
    ScrollRect bvCuon;

    // ---- viền danh vọng ----
    TextMeshProUGUI txtAo;
    TextMeshProUGUI txtVienTrangThai;
    Button nutAo;
    TextMeshProUGUI chuNutAo;
    /// <summary>
    /// Last on/off state reported by NhanVien; the toggle button sends its negation.
    /// </summary>
    bool aoDangBat;

    // Màu: nền sẫm, chữ vàng nhạt.
    static Color CHU_SANG => GiaoDienChung.CoC ? GiaoDienChung.C_CHU  : new Color(1f, 0.96f, 0.85f);
    /// <summary>
    /// Like CHU_SANG, these are properties, so they are re-evaluated on every read and follow
    /// GiaoDienChung.CoC at that moment, unlike the readonly colours below.
    /// </summary>
    static Color CHU_MO => GiaoDienChung.CoC ? GiaoDienChung.C_PHU  : new Color(0.93f, 0.84f, 0.62f);
    static Color VANG => GiaoDienChung.CoC ? GiaoDienChung.C_TIEUDE : new Color(1f, 0.83f, 0.25f);
    /// <summary>
    /// NEN_TOI and NEN_VUA also act as markers: TaoNen compares a colour against them to decide
    /// whether to swap in the shared card sprite.
    /// </summary>
    static readonly Color NEN_TOI = new Color(0.20f, 0.12f, 0.05f, 0.92f); // khung chính
    static readonly Color NEN_VUA = new Color(0.30f, 0.19f, 0.08f, 0.95f); // thẻ + dòng
    static readonly Color XAM = new Color(0.35f, 0.33f, 0.30f);            // ô/huy hiệu chưa đạt
    static Color MO_CHUA_CHON => GiaoDienChung.CoC ? new Color(0.80f, 0.85f, 0.83f) : new Color(0.62f, 0.62f, 0.62f);

    /// <summary>
    /// Both arrays are indexed by tab number 0–3; a null title keeps the original header text.
    /// </summary>
    static readonly string[] TEN_THE = { "Nhiệm Vụ", "Thành Tựu", "Bảng Vàng", "Viền Danh Vọng" };
    static readonly string[] TIEU_DE_THE = { null, "Sổ Thành Tựu", "Bảng Vàng", "Viền Danh Vọng" };

    /// <summary>
    /// Tab 1 giữ nguyên nhiệm vụ. Tab 2, 3 và 4 dựng ngay từ lúc này,
    /// ẩn sẵn — bấm mở chỉ là bật lên.
    /// </summary>
    public void KhoiTao(WandererUI w)
    {
        // Without the main panel there is nowhere to build, so the component disables itself and
        // subscribes to nothing. Removing handlers that were never added in OnDestroy is then a
        // no-op.
        chu = w;
        if (chu == null || chu.mainPanel == null)
        {
            enabled = false;
            return;
        }
        questPanel = chu.questPanel;

        // The header title is optional; when it is missing, ChonThe skips retitling.
        Transform tt = chu.mainPanel.transform.Find("Header/Title");
        tieuDeHeader = tt != null ? tt.GetComponent<TextMeshProUGUI>() : null;
        tieuDeGoc = tieuDeHeader != null ? tieuDeHeader.text : "";

        // Each font falls back in turn: the bold font comes from the quest title or GameFont.Font,
        // and the regular and button fonts fall back to the bold one.
        fontDam     = chu.txtQuestTitle  != null ? chu.txtQuestTitle.font  : GameFont.Font;
        fontThuong  = chu.txtQuestDetail != null ? chu.txtQuestDetail.font : fontDam;
        TextMeshProUGUI chuNut = chu.btnAccept != null ? chu.btnAccept.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        fontNut = chuNut != null ? chuNut.font : fontDam;
        spriteNut = chu.btnAccept != null && chu.btnAccept.image != null ? chu.btnAccept.image.sprite : null;

        // Build order matters: TaoNut inside these builders reads fontNut and spriteNut, which are
        // set above.
        Transform goc = chu.mainPanel.transform;
        DungThe(goc);
        vungThanhTuu = DungVungThanhTuu(goc);
        vungBangVang = DungVungBangVang(goc);
        vungVien     = DungVungVien(goc);

        // Handlers are subscribed only after the tabs exist, because they write straight into
        // those widgets. ChonThe(0) then shows the quest tab and restores the header.
        PlayerStats.OnThanhTuu  += NhanThanhTuu;
        PlayerStats.OnBangVang  += NhanBangVang;
        PlayerStats.OnVienDanhVong += NhanVien;
        ChonThe(0);
    }

    void OnDestroy()
    {
        // These static events outlive this object, so the handlers must be removed here; otherwise
        // the events would keep calling methods on a destroyed component.
        PlayerStats.OnThanhTuu  -= NhanThanhTuu;
        PlayerStats.OnBangVang  -= NhanBangVang;
        PlayerStats.OnVienDanhVong -= NhanVien;
    }

    /// <summary>
    /// Gọi khi mở bảng: về thẻ Nhiệm Vụ và xin số liệu thành tựu mới
    /// để chấm đỏ trên nút Thành Tựu luôn đúng.
    /// </summary>
    public void KhiMoBang()
    {
        // Requesting the achievement packet even while tab 0 is shown lets NhanThanhTuu refresh
        // the red badge count on the Thành Tựu button.
        ChonThe(0);
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdXinThanhTuu();
    }

    /// <summary>Bốn nút thẻ xếp dọc bên trái.</summary>
    void DungThe(Transform goc)
    {
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // The loop index is copied so each listener captures its own tab number rather than
            // the final value of i.
            int so = i;
            Button nut = TaoNut(goc, "The_" + i, TEN_THE[i],
                               THE_X, THE_Y + i * THE_CACH, THE_W, THE_H, 24);
            nenThe[i] = nut.image;
            nut.onClick.AddListener(() => ChonThe(so));

            // ---- nút Thành Tựu có chấm đỏ ở góc phải trên ----
            // Ẩn sẵn; bật/tắt theo số quà chờ nhận.
            if (i == 1)
            {
                // The badge is anchored to the button's top-right corner, centred 8 units inward
                // and sized 34×34. raycastTarget is off so clicks still reach the button.
                huyHieu = new GameObject("ChamDo", typeof(RectTransform));
                huyHieu.transform.SetParent(nut.transform, false);
                RectTransform hrt = (RectTransform)huyHieu.transform;
                hrt.anchorMin = hrt.anchorMax = new Vector2(1f, 1f);
                hrt.pivot     = new Vector2(0.5f, 0.5f);
                hrt.anchoredPosition = new Vector2(-8f, -8f);
                hrt.sizeDelta        = new Vector2(34f, 34f);

                Image img = huyHieu.AddComponent<Image>();
                img.sprite = UISpriteFactory.RoundedBackground();
                img.type   = Image.Type.Sliced;
                img.color  = new Color(0.90f, 0.15f, 0.12f);
                img.raycastTarget = false;

                chuHuyHieu = TaoChu(huyHieu.transform, "0", 18f, Color.white,
                                    TextAlignmentOptions.Center, fontDam, true);
                Phu(chuHuyHieu.rectTransform);
                // Stays hidden until VeLaiThanhTuu finds at least one unclaimed tier.
                huyHieu.SetActive(false);
            }
        }
    }

    /// <summary>Bật/tắt nội dung theo thẻ đang chọn.</summary>
    void ChonThe(int so)
    {
        theDangMo = so;
        // The selected tab is tinted white and every other tab MO_CHUA_CHON.
        for (int i = 0; i < nenThe.Length; i++)
            if (nenThe[i] != null) GiaoDienChung.ToNut(nenThe[i], i == so, new Color(1f, 1f, 1f, 1f), MO_CHUA_CHON);
        // Exactly one content area is active for so 0–3. so must stay in that range because it
        // also indexes TIEU_DE_THE.
        if (questPanel != null) questPanel.SetActive(so == 0);
        if (vungThanhTuu != null) vungThanhTuu.SetActive(so == 1);
        if (vungBangVang != null) vungBangVang.SetActive(so == 2);
        if (vungVien     != null) vungVien.SetActive(so == 3);
        if (tieuDeHeader  != null) tieuDeHeader.text = TIEU_DE_THE[so] ?? tieuDeGoc;

        PlayerStats ps = PlayerStats.Instance;
        // Each tab requests fresh data every time it is opened; replies come back through the
        // handlers subscribed in KhoiTao.
        if (so == 1)
        {
            // Chưa có gói nào thì hiện dòng đang tải.
            if (goiCuoi == null && txtDangTaiTT != null) txtDangTaiTT.gameObject.SetActive(true);
            if (ps != null) ps.CmdXinThanhTuu();
        }
        else if (so == 2)
        {
            // Làm mới mỗi lần mở
            if (txtBvTrangThai != null) { txtBvTrangThai.text = "Đang tải Bảng Vàng..."; txtBvTrangThai.gameObject.SetActive(true); }
            // The status text goes back to loading on every open. Only NhanBangVang hides it
            // again, and only when the list is not empty.
            if (ps != null) ps.CmdXinBangVang();
        }
        else if (so == 3 && ps != null)
            ps.CmdXemVien();
    }

    // =====================================================================
    //  Vùng thành tựu (Tab 2)
    // =====================================================================

    GameObject DungVungThanhTuu(Transform goc)
    {
        // All three built tabs share the same rect to the right of the tab column.
        RectTransform vung = TaoKhung(goc, "SoThanhTuu", VUNG_X, VUNG_Y, VUNG_W, VUNG_H);

        // ---- thanh trên: điểm + nhận tất cả ----
        RectTransform thanhTren = TaoKhung(vung, "ThanhTren", 0, 0, VUNG_W, 48f);
        TaoNen(thanhTren, NEN_TOI);
        txtDiem = TaoChu(thanhTren, "Điểm thành tựu: 0", 24f, VANG,
                         TextAlignmentOptions.MidlineLeft, fontDam, true);
        DatTL(txtDiem.rectTransform, 16f, 0, 600f, 48f);

        // Claim-all sends -1, unlike the row buttons, which send their own type. VeLaiThanhTuu
        // disables it while nothing is pending.
        btnNhanHet = TaoNut(thanhTren, "NhanHet", "Nhận tất cả", 680f, 5f, 240f, NUT_H, 19);
        txtNhanHet = btnNhanHet.GetComponentInChildren<TextMeshProUGUI>();
        btnNhanHet.onClick.AddListener(() => PlayerStats.Instance?.CmdNhanThanhTuu(-1));
        // ---- chọn nhóm: chip ngang ----
        int nChip = 7;
        // Seven chips fill 930 units with six 6-unit gaps, so each is (930 − 36) / 7 ≈ 127.7 wide.
        // Chip i sits at (i + 1)·(width + 6), so i = −1 starts at 0 and i = 5 ends at 930.
        float chipW = (VUNG_W - (nChip - 1) * 6f) / nChip;
        // The loop covers -1 for "all" and then group indexes 0–5 cast to NhomThanhTuu.
        for (int i = -1; i < 6; i++)
        {
            int nhom = i;
            string ten = i < 0 ? "Tất cả" : ThanhTuuConfig.TenNhom((NhomThanhTuu)i);
            Button chip = TaoNut(vung, "Chip_" + i, ten, (i + 1) * (chipW + 6f), 54f, chipW, 40f, 16);
            // Changing the filter redraws from the cached packet and sends no request.
            chip.onClick.AddListener(() => { nhomLoc = nhom; VeLaiThanhTuu(); });
            nenChip.Add(chip.image);
        }

        // ---- danh sách ----
        dsCuon = TaoCuon(vung, "DanhSach", 0f, 102f, VUNG_W, 478f, out dsNoiDung);
        // The layout group stacks rows 8 units apart, and the size fitter grows the content to
        // their preferred heights, so the scroll range follows how many rows are visible.
        VerticalLayoutGroup lg = dsNoiDung.gameObject.AddComponent<VerticalLayoutGroup>();
        lg.spacing = 8f;
        lg.padding = new RectOffset(4, 4, 4, 4);
        lg.childControlWidth = lg.childControlHeight = true;
        lg.childForceExpandWidth = true;
        lg.childForceExpandHeight = false;
        ContentSizeFitter fit = dsNoiDung.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Các dòng dựng sẵn một lần; lọc chỉ bật/tắt.
        foreach (ThanhTuuDinhNghia dn in ThanhTuuConfig.Lay().danhSach)
            if (dn != null) dong.Add(TaoDong(dn));

        // Chữ báo căn giữa vùng.
        txtDangTaiTT = TaoChu(vung, "Đang mở sổ...", 22, CHU_SANG,
                              TextAlignmentOptions.Center, fontThuong, false);
        DatTL(txtDangTaiTT.rectTransform, 0f, 260f, VUNG_W, 40f);

        // Built hidden; ChonThe activates it.
        vung.gameObject.SetActive(false);
        return vung.gameObject;
    }

    /// <summary>
    /// Dựng sẵn một dòng: huy chương bên trái, tên + mô tả + thanh tiến độ,
    /// năm ô bậc, quà và nút nhận.
    /// </summary>
    ThanhTuuUI.Dong TaoDong(ThanhTuuDinhNghia dn)
    {
        // Builds one row in fixed positions and stores every widget that VeDong will later rewrite
        // in the returned Dong.
        Dong d = new Dong { dn = dn };

        GameObject go = new GameObject("TT_" + dn.loai, typeof(RectTransform));
        go.transform.SetParent(dsNoiDung, false);
        d.go = go;
        LayoutElement le = go.AddComponent<LayoutElement>();
        le.preferredHeight = DONG_H;              // 100 px mỗi dòng, không co

        // nền từng dòng
        TaoNen(go.transform as RectTransform, NEN_TOI);

        Transform t = go.transform;
        // A 72×72 medal box at the row's left. Without themed sprites it is a coloured rounded box
        // with the "bac/5" text inside it.
        RectTransform huy = TaoKhung(t, "HuyChuong", 14f, 14f, 72f, 72f);
        d.huyChuong = TaoNen(huy, XAM);
        d.txtHuy = TaoChu(huy, "0/5", 22f, Color.white, TextAlignmentOptions.Center, fontDam, true);
        Phu(d.txtHuy.rectTransform);

        // ---- có ảnh huy chương: dùng ảnh khóa, chữ bậc chuyển xuống dưới ----
        if (CoHuy)
        {
            // Themed path: the medal image shrinks to 64×64, and its text is reparented to the row
            // and placed underneath at y 70.
            DatTL(huy, 18f, 4f, 64f, 64f);
            d.huyChuong.sprite = GD.huyKhoa;
            d.huyChuong.type = Image.Type.Simple;
            d.huyChuong.preserveAspect = true;
            d.huyChuong.color = Color.white;   // ảnh tự có màu
            d.txtHuy.transform.SetParent(t, false);
            DatTL(d.txtHuy.rectTransform, 10f, 70f, 80f, 24f);
            d.txtHuy.fontSize = 17f;
            d.txtHuy.color = GiaoDienChung.C_CHU;
        }

        d.txtTen = TaoChu(t, dn.ten, 23, CHU_SANG, TextAlignmentOptions.MidlineLeft, fontDam, true);
        DatTL(d.txtTen.rectTransform, 100f, 6f, 430f, 30f);
        d.txtMoTa = TaoChu(t, dn.moTa, 15, CHU_MO, TextAlignmentOptions.MidlineLeft, fontThuong, false);
        DatTL(d.txtMoTa.rectTransform, 100f, 36f, 430f, 24f);

        // Progress bar: a dark track with a fill child stretched over it by Phu. When themed, the
        // fill is then inset by 4 on every side.
        RectTransform ct = TaoKhung(t, "Thanh", 100f, 66f, 430f, 24f);
        Image nenThanh = TaoNen(ct, new Color(0f, 0f, 0f, 0.55f));
        RectTransform ft = TaoKhung(ct, "Fill", 0, 0, 430f, 24f);
        Phu(ft);
        d.fill = ft.gameObject.AddComponent<Image>();
        d.fill.sprite = UISpriteFactory.RoundedBackground();
        // --- thanh tiến độ có ảnh: ray làm nền, ruột làm phần lấp ---
        if (CoHuy && GD.ray != null && GD.rayRuot != null)
        {
            GiaoDienChung.DatAnh(nenThanh, GD.ray, true);

            ft.offsetMin = new Vector2(4f, 4f);    // lòng nhỏ hơn khung
            ft.offsetMax = new Vector2(-4f, -4f);
            d.fill.sprite = GD.rayRuot;
        }
        // A horizontal Filled image lets VeDong show progress by setting fillAmount alone, without
        // resizing anything.
        d.fill.type = Image.Type.Filled;
        d.fill.fillMethod = Image.FillMethod.Horizontal;
        d.fill.raycastTarget = false;
        d.txtThanh = TaoChu(ct, "", 15, CoHuy ? GiaoDienChung.C_CHU : Color.white, TextAlignmentOptions.Center, fontDam, true);
        Phu(d.txtThanh.rectTransform);

        // ---- năm ô bậc ----
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // Five tier pips, each 26 wide and spaced every 30 units from x 548, so the last one ends
        // at 548 + 4·30 + 26 = 694.
        for (int b = 0; b < 5; b++)
        {
            RectTransform bt = TaoKhung(t, "Bac_" + b, 548f + b * 30f, 20f, 26f, 26f);
            d.pip[b] = TaoNen(bt, XAM);
            if (CoHuy)
            {
                // Themed pips use one sprite per tier; CoHuy guarantees at least five entries.
                d.pip[b].sprite = GD.huyThanhTuu[b];
                d.pip[b].type = Image.Type.Simple;
                d.pip[b].preserveAspect = true;
            }
            d.chuPip[b] = TaoChu(bt, "", 15, Color.white, TextAlignmentOptions.Center, fontDam, true);
            Phu(d.chuPip[b].rectTransform);
        }
        // Nhãn tên các bậc dưới hàng ô
        TextMeshProUGUI ca = TaoChu(t, "Đồng · Bạc · Vàng · BK · KC", 11, CHU_MO,
                                    TextAlignmentOptions.Center, fontThuong, false);
        DatTL(ca.rectTransform, 540f, 50f, 160f, 20f);

        // Reward text wraps and ends with an ellipsis inside 208×50.
        d.txtQua = TaoChu(t, "", 14, CHU_MO, TextAlignmentOptions.TopLeft, fontThuong, false);
        d.txtQua.enableWordWrapping = true;
        d.txtQua.overflowMode = TextOverflowModes.Ellipsis;
        DatTL(d.txtQua.rectTransform, 712f, 6f, 208f, 50f);

        d.nut = TaoNut(t, "Nhan", "Nhận", 730f, 58f, 176f, 36f, 18);
        d.txtNut = d.nut.GetComponentInChildren<TextMeshProUGUI>(true);
        // The type is copied into a local so this row's listener sends this row's type.
        LoaiThanhTuu loai = dn.loai;
        d.nut.onClick.AddListener(() => PlayerStats.Instance?.CmdNhanThanhTuu((int)loai));

        return d;
    }

    /// <summary>Gói mới về: giữ lại, ẩn chữ đang tải, vẽ lại theo gói đó.</summary>
    void NhanThanhTuu(ThanhTuuGoiTin g)
    {
        // The packet is cached before redrawing so later filter changes can reuse it.
        goiCuoi = g;
        if (txtDangTaiTT != null) txtDangTaiTT.gameObject.SetActive(false);
        VeLaiThanhTuu();
    }

    void VeLaiThanhTuu()
    {
        // Highlights the chip whose group equals nhomLoc; chip 0 matches -1.
        for (int i = 0; i < nenChip.Count; i++)
            if (nenChip[i] != null)
                GiaoDienChung.ToNut(nenChip[i], i - 1 == nhomLoc, new Color(1f, 1f, 1f, 1f), MO_CHUA_CHON);

        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // The pending count covers the whole packet, regardless of filter, and drives both the
        // badge and claim-all. For example, 120 pending shows "99+".
        int cho = goiCuoi != null ? goiCuoi.SoQuaCho(cfg) : 0;
        if (huyHieu != null)
        {
            huyHieu.SetActive(cho > 0);
            if (chuHuyHieu != null) chuHuyHieu.text = cho > 99 ? "99+" : cho.ToString();
        }
        // Before the first packet, only the badge and chips are touched; rows keep their
        // build-time text.
        if (goiCuoi == null) return;   // chưa có số liệu

        if (txtDiem != null) txtDiem.text = string.Format("Điểm thành tựu: {0:N0}", goiCuoi.diem);
        if (btnNhanHet != null) btnNhanHet.interactable = cho > 0;
        if (txtNhanHet != null) txtNhanHet.text = cho > 0 ? string.Format("Nhận tất cả ({0})", cho) : "Nhận tất cả";

        // ---- dòng có quà chờ lên trên, thứ tự trong nhóm giữ nguyên ----
        List<Dong> theo = new List<Dong>(dong);
        theo.Sort((a, b) =>
        {
            int ha = ChoNhan(a) > 0 ? 0 : 1, hb = ChoNhan(b) > 0 ? 0 : 1;
            if (ha != hb) return ha.CompareTo(hb);
            return dong.IndexOf(a).CompareTo(dong.IndexOf(b));
        });

        for (int i = 0; i < theo.Count; i++)
        {
            Dong d = theo[i];
            // Sibling index sets the layout order, so rows with pending rewards rise to the top.
            // Inactive rows are skipped by the layout group.
            d.go.transform.SetSiblingIndex(i);
            bool hien = nhomLoc < 0 || (int)d.dn.nhom == nhomLoc;
            d.go.SetActive(hien);
            // Only visible rows are redrawn; a hidden row is refreshed when a later filter change
            // shows it.
            if (hien) VeDong(d, cfg);
        }
    }

    /// <summary>Số bậc đã đạt mà chưa nhận quà trên dòng.</summary>
    int ChoNhan(Dong d)
    {
        // Tiers reached minus tiers claimed, floored at 0; for example, 3 reached and 1 claimed
        // gives 2.
        if (goiCuoi == null) return 0;
        return Mathf.Max(0, d.dn.BacDat(goiCuoi.Dem(d.dn.loai)) - goiCuoi.DaNhan(d.dn.loai));
    }

    /// <summary>Vẽ một dòng theo gói mới nhất.</summary>
    void VeDong(Dong d, ThanhTuuConfig cfg)
    {
        long dem = goiCuoi.Dem(d.dn.loai);
        int daNhan = goiCuoi.DaNhan(d.dn.loai);
        int bac = d.dn.BacDat(dem);
        // Pending count is stored on the row. The medal then shows tier sprite min(bac, length) −
        // 1, or the locked sprite at tier 0, or the tier colour when unthemed.
        d.choNhan = Mathf.Max(0, bac - daNhan);

        // ---- Huy chương: ảnh khóa khi chưa đạt, mỗi bậc một ảnh ----
        if (CoHuy)
            d.huyChuong.sprite = bac > 0
                ? GD.huyThanhTuu[Mathf.Min(bac, GD.huyThanhTuu.Length) - 1]
                : GD.huyKhoa;
        else
            d.huyChuong.color = bac > 0 ? cfg.MauBac(bac - 1) : XAM;
        // Tiers reached out of a fixed five.
        d.txtHuy.text = string.Format("{0}/{1}", bac, 5);

        // Tên kèm bậc đã đạt
        d.txtTen.text = bac > 0
            ? d.dn.ten + "  <size=16><color=#" + ColorUtility.ToHtmlStringRGB(cfg.MauBac(bac - 1)) + ">• "
              + cfg.TenBac(bac - 1) + "</color></size>"
            : d.dn.ten;

        // ---- Thanh: tiến độ từ mốc bậc trước tới mốc bậc kế ----
        if (bac >= 5)
        {
            // All five tiers reached: the bar is full in the last tier colour, with the raw count
            // shortened by SoGon.
            d.fill.fillAmount = 1f;
            d.fill.color = MauRuot(cfg.MauBac(4));
            d.txtThanh.text = "HOÀN THÀNH · " + SoGon(dem);
        }
        else
        {
            // The bar spans from the previous tier threshold to the next one. If those were 10 and
            // 50 with a count of 30, fill = (30 − 10) / 40 = 0.5. Equal thresholds give 0 instead
            // of dividing by zero.
            long moNho = bac > 0 ? d.dn.Moc(bac - 1) : 0;
            long moLon = d.dn.Moc(bac);
            d.fill.fillAmount = moLon > moNho
                ? Mathf.Clamp01((float)(dem - moNho) / (moLon - moNho)) : 0f;
            d.fill.color = MauRuot(cfg.MauBac(bac));
            d.txtThanh.text = string.Format("{0:N0} / {1:N0}  ({2})", dem, moLon, cfg.TenBac(bac));
        }

        // ---- Ô bậc: đạt thì sáng, đạt mà chưa nhận thì có '!' và phóng to ----
        for (int i = 0; i < 5; i++)
        {
            // A pip is reached when its index is below bac and claimed when it is below daNhan.
            bool dat   = i < bac;
            bool nhanO = i < daNhan;
            if (CoHuy)
                d.pip[i].color = dat ? Color.white : new Color(1f, 1f, 1f, 0.30f);
            else
                d.pip[i].color = dat ? cfg.MauBac(i) : XAM;
            // "!" marks tiers that are reached but unclaimed, and those pips also grow to 1.15×.
            // For example, bac 3 with daNhan 1 flags pips 1 and 2.
            d.chuPip[i].text = dat ? (nhanO ? "" : "!") : "";
            d.pip[i].transform.localScale = (dat && !nhanO) ? Vector3.one * 1.15f : Vector3.one;
        }

        // ---- Quà + nút ----
        if (d.choNhan > 0)
        {
            // Shows the reward of the next unclaimed tier (index daNhan). With 3 pending, the
            // title adds "(+2 bậc)" and the button reads "Nhận (3)".
            d.txtQua.text = "<color=#FFD24A>Quà bậc " + cfg.TenBac(daNhan)
                          + (d.choNhan > 1 ? string.Format(" (+{0} bậc)", d.choNhan - 1) : "") + ":</color>\n"
                          + MoTaQua(d.dn.Qua(daNhan));
            d.nut.interactable = true;
            d.txtNut.text = d.choNhan > 1 ? string.Format("Nhận ({0})", d.choNhan) : "Nhận quà";
        }
        else if (bac < 5)
        {
            // Nothing pending and not finished: previews the reward of the next tier to reach,
            // with the button disabled.
            d.txtQua.text = "Bậc " + cfg.TenBac(bac) + ":\n" + MoTaQua(d.dn.Qua(bac));
            d.nut.interactable = false;
            d.txtNut.text = "Chưa đạt";
        }
        else
        {
            // All five tiers are reached and none is pending.
            d.txtQua.text = "<color=#FFD24A>Đã nhận đủ 5 bậc!</color>";
            d.nut.interactable = false;
            d.txtNut.text = "Xong";
        }
    }

    static string MoTaQua(QuaBacThanhTuu q)
    {
        // A null reward and a reward that adds nothing both give the same placeholder text.
        if (q == null) return "(chưa đặt quà)";
        StringBuilder sb = new StringBuilder();
        // Parts are joined with " · " only between non-empty parts. Null item entries are skipped,
        // and a count of 1 omits the number.
        if (q.xu > 0)       sb.Append(SoGon(q.xu) + " xu");
        if (q.kimCuong > 0) { if (sb.Length > 0) sb.Append(" · "); sb.Append(q.kimCuong + " KC"); }
        if (q.vatPham != null)
            foreach (QuaVatPham v in q.vatPham)
            {
                if (v == null || v.item == null) continue;
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(v.soLuong > 1 ? v.soLuong + " " + v.item.itemName : v.item.itemName);
            }
        return sb.Length > 0 ? sb.ToString() : "(chưa đặt quà)";
    }

    // =====================================================================
    //  Vùng bảng vàng (Tab 3)
    // =====================================================================

    GameObject DungVungBangVang(Transform goc)
    {
        // Same rect as the other tabs, with a title bar on top and a scroll list below it.
        RectTransform vung = TaoKhung(goc, "BangVang", VUNG_X, VUNG_Y, VUNG_W, VUNG_H);

        RectTransform thanhTren = TaoKhung(vung, "ThanhTren", 0, 0, VUNG_W, 48f);
        TaoNen(thanhTren, NEN_TOI);
        TextMeshProUGUI t = TaoChu(thanhTren, "BẢNG VÀNG THÀNH TỰU", 24, VANG,
                                   TextAlignmentOptions.MidlineLeft, fontDam, true);
        DatTL(t.rectTransform, 16f, 0, 420f, 48f);

        // Vị trí của mình luôn ghi ở thanh trên.
        txtBvCuaToi = TaoChu(thanhTren, "", 19, CHU_SANG,
                             TextAlignmentOptions.MidlineRight, fontThuong, false);
        // The right part of the top bar, x 430 to 914, holds the player's own rank line.
        DatTL(txtBvCuaToi.rectTransform, 430, 0, 484, 48);

        // The scroll starts at 56, just under the bar, and runs 524 units to the bottom of the
        // area.
        bvCuon = TaoCuon(vung, "Cuon", 0f, 56f, VUNG_W, 524f, out bvNoiDung);
        VerticalLayoutGroup lg = bvNoiDung.gameObject.AddComponent<VerticalLayoutGroup>();
        lg.spacing = 14f;
        lg.padding = new RectOffset(0, 0, 6, 10);
        lg.childControlWidth = lg.childControlHeight = true;
        lg.childForceExpandWidth = true;
        lg.childForceExpandHeight = false;
        ContentSizeFitter fit = bvNoiDung.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Chữ báo căn giữa vùng.
        txtBvTrangThai = TaoChu(vung, "Đang tải Bảng Vàng...", 22, CHU_SANG,
                                TextAlignmentOptions.Center, fontThuong, false);
        // Status text centred in the area and allowed to wrap for the two-line empty message.
        DatTL(txtBvTrangThai.rectTransform, 0f, 260f, VUNG_W, 80f);
        txtBvTrangThai.enableWordWrapping = true;

        vung.gameObject.SetActive(false);
        return vung.gameObject;
    }

    void NhanBangVang(BangVangDong[] ds, int hangCuaToi, int diemCuaToi)
    {
        // Does nothing if the tab was never built.
        if (bvNoiDung == null) return;

        // A rank of 0 or below is shown as not being in the top list.
        if (txtBvCuaToi != null)
            txtBvCuaToi.text = hangCuaToi > 0
                ? L.F("Hạng của bạn: <color=#FFD24A><b>#{0}</b></color> · {1:N0} điểm", hangCuaToi, diemCuaToi)
                : L.F("Bạn chưa vào top · {0:N0} điểm", diemCuaToi);

        // Null and empty lists are handled the same way: the empty message is shown and no entries
        // are added.
        bool rong = ds == null || ds.Length == 0;
        if (txtBvTrangThai != null)
        {
            txtBvTrangThai.gameObject.SetActive(rong);
            txtBvTrangThai.text = L.T("Bảng Vàng còn trống.\nHãy là người đầu tiên ghi tên mình lên đây!");
        }

        List<DongTalnetixDanh> dsDong = new List<DongTalnetixDanh>();
        // The own row is recognised by comparing each entry's name with the local player's name,
        // or with an empty string when there is no local instance.
        string tenMinh = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";

        if (!rong)
            foreach (BangVangDong v in ds)
                dsDong.Add(new DongTalnetixDanh
                {
                    hang = v.hang,
                    ten = v.ten,
                    laMinh = v.ten == tenMinh,
                    dong1 = L.F("Cấp {0}", v.capDo),
                    dong2 = GiaoDienChung.DoiMauRich(
                        "<color=#FFD24A>" + SoGon(v.xu) + " " + L.T("xu") + "</color>" +
                        "  ·  <color=#8FE3FF>" + SoGon(v.kimCuong) + " KC</color>"),
                    diem = L.F("{0:N0} điểm", v.diem),
                    ngoaiHinh = new NgoaiHinhDong
                    {
                        ten = v.ten, gioiTinh = v.gioiTinh, danhHieu = v.danhHieu,
                        canh = v.canh, haoRaldavex = v.haoRaldavex, trangPhuc = v.trangPhuc,
                    },
                });

        // The entry list goes to TheTalnetixDanh.Ve with the area width, even when it is empty.
        // The scroll then returns to the top, since 1 is the top in ScrollRect's normalised
        // position.
        TheTalnetixDanh.Ve(bvNoiDung, dsDong, VUNG_W);
        if (bvCuon != null) bvCuon.verticalNormalizedPosition = 1f;
    }

    // =====================================================================
    //  Viền Danh Vọng (Tab 4)
    // =====================================================================

    const float OV_W = 459f;
    /// <summary>
    /// A cell is 459×98. With columns at x 0 and 471 and rows every 108 units, there is a 12-unit
    /// gap across and a 10-unit gap down.
    /// </summary>
    const float OV_H = 98f;
    const float OV_CACH = 10f;
    const float NUT_W = 104f;                        // nút chọn viền
    const float NUT_H = 38f;
    const float OV_Y0 = 64f;                         // dòng ô đầu tiên
    /// <summary>
    /// Ring diameter inside a cell.
    /// </summary>
    const float VONG_CO = 86f;

    /// <summary>
    /// Vertical-only, clamped scroll area. A transparent Image on the viewport lets its empty space
    /// take drag input, and RectMask2D clips the content.
    /// </summary>
    static UnityEngine.UI.ScrollRect TaoCuon(Transform cha, string ten, float x, float y,
                                             float w, float h, out RectTransform noiDung)
    {
        RectTransform khung = TaoKhung(cha, ten, x, y, w, h);
        ScrollRect cuon = khung.gameObject.AddComponent<ScrollRect>();
        cuon.horizontal = false;
        cuon.vertical = true;
        cuon.movementType = ScrollRect.MovementType.Clamped;
        cuon.scrollSensitivity = 40f;

        RectTransform view = TaoKhung(khung, "Viewport", 0, 0, w, h);
        Phu(view);
        view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
        view.gameObject.AddComponent<RectMask2D>();
        
        // Content is anchored to the top edge with zero height so a size fitter can grow it
        // downward from the top.
        noiDung = new GameObject("Content", typeof(RectTransform))
                      .GetComponent<RectTransform>();
        noiDung.SetParent(view, false);
        noiDung.anchorMin = new Vector2(0, 1);
        noiDung.anchorMax = new Vector2(1, 1);
        noiDung.pivot = new Vector2(0.5f, 1);
        noiDung.anchoredPosition = Vector2.zero;
        noiDung.sizeDelta = Vector2.zero;

        cuon.viewport = view;
        cuon.content = noiDung;
        return cuon;
    }

    /// <summary>
    /// Destroys every child of t, working from the last child to the first; a null transform does
    /// nothing.
    /// </summary>
    static void XoaCon(Transform t)
    {
        if (t == null) return;
        for (int i = t.childCount - 1; i >= 0; i--)
            Destroy(t.GetChild(i).gameObject);
    }

    /// <summary>Số gọn: k, tr, tỷ.</summary>
    static string SoGon(long v)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Below 100 000 the full number is kept, with group separators from the current culture.
        // Larger values use invariant formatting with "." swapped for ",": 250 000 → "250k", 1 234
        // 567 → "1,23tr", 2 500 000 000 → "2,5 tỷ".
        if (v < 100000)    return v.ToString("N0");          // dưới 100 nghìn: giữ nguyên
        if (v < 1000000)   return (v / 1000f).ToString("0.#", inv).Replace('.', ',') + "k";
        if (v < 1000000000) return (v / 1000000f).ToString("0.##", inv).Replace('.', ',') + "tr";
        return (v / 1000000000f).ToString("0.##", inv).Replace('.', ',') + " tỷ";
    }

    /// <summary>Số sau dấu '_' cuối trong tên ảnh; không đọc được thì 999.</summary>
    static int SoCuoi(string ten)
    {
        // For example, "name_3" gives 3. A name with no "_" or a non-numeric tail returns 999,
        // which sorts it after the numbered sprites.
        int g = ten.LastIndexOf('_');
        return g >= 0 && int.TryParse(ten.Substring(g + 1), out int s) ? s : 999;
    }

    /// <summary>Ảnh vòng 0–7 — nạp một lần, sắp theo số cuối tên.</summary>
    static Sprite[] anhVongVien;
    static Sprite AnhVong(int so)
    {
        // Loaded once into a static cache shared by every instance, then sorted by trailing number
        // so the array index matches the ring number.
        if (anhVongVien == null)
        {
            List<Sprite> ds = new List<Sprite>(
                Resources.LoadAll<Sprite>("ThanhTuu/VongVienDanhVong"));
            ds.Sort((a, b) => SoCuoi(a.name).CompareTo(SoCuoi(b.name)));
            anhVongVien = ds.ToArray();
        }
        // An out-of-range index returns null, and DungOVien replaces null with a plain rounded
        // sprite.
        return so >= 0 && so < anhVongVien.Length ? anhVongVien[so] : null;
    }

    /// <summary>
    /// Style lists per cell: group cells 1–6 offer styles 0–3, while cell 7 offers only 0, 2 and 3.
    /// Cell 0 gets a single remove button instead.
    /// </summary>
    static readonly int[] KIEU_NHOM = { 0, 1, 2, 3 };
    static readonly int[] KIEU_CAU_VONG = { 0, 2, 3 };

    /// <summary>Một ô viền: vòng, ảnh người chơi, tên, tiến độ và các nút chọn kiểu.</summary>
    class OVien
    {
        public int so;                    // 0..7
        public RectTransform vong;
        public Image nen, anhVong, anhNguoi, fill;
        public TextMeshProUGUI txtTen, txtTienDo;
        public int[] kieu;                // các kiểu chọn được của ô
        public Button[] nut;
        public TextMeshProUGUI[] chuNut;
        /// <summary>
        /// Set by NhanVien and read every frame by LateUpdate for tint and pulse.
        /// </summary>
        public bool dangDeo, daMo;
    }

    /// <summary>Một dòng thành tựu đã dựng sẵn.</summary>
    class Dong
    {
        public ThanhTuuDinhNghia dn;
        public GameObject go;
        public Image huyChuong;
        public TextMeshProUGUI txtHuy, txtTen, txtMoTa, txtThanh, txtQua, txtNut;
        public Image fill;
        public Button nut;
        /// <summary>
        /// Pending tiers from the last VeDong call.
        /// </summary>
        public int choNhan;
        public Image[] pip = new Image[5];
        public TextMeshProUGUI[] chuPip = new TextMeshProUGUI[5];
    }

    /// <summary>
    /// Eight ring cells, indexed by ring number.
    /// </summary>
    readonly OVien[] oVien = new OVien[8];

    /// <summary>Mốc phần trăm mở một kiểu viền.</summary>
    static int Moc(ThanhTuuConfig c, int kieu)
    {
        // Without config, the threshold is 40 + 20·style, giving 40, 60, 80 and 100 for styles
        // 0–3.
        return c != null ? c.MocKieu(kieu) : 40 + kieu * 20;
    }

    GameObject DungVungVien(Transform goc)
    {
        RectTransform vung = TaoKhung(goc, "VienDanhVong", VUNG_X, VUNG_Y, VUNG_W, VUNG_H);

        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // The intro's percentages are read once at build time, from config when it exists.
        TextMeshProUGUI gioi = TaoChu(vung,
            string.Format("Viền quanh nhân vật cho MỌI NGƯỜI thấy. Tiến độ nhóm đạt <color=#FFD54A>{0}%</color> mở viền, ", Moc(cfg, 0)) +
            string.Format("<color=#FFD54A>{0}%</color> bản Sáng, <color=#FFD54A>{1}%</color> Chấm chạy, ", Moc(cfg, 1), Moc(cfg, 2)) +
            string.Format("<color=#FFD54A>{0}%</color> Hạt bay. Cả 6 nhóm cùng đạt mốc thì mở kiểu đó của <color=#FF8AE0>Cầu Vồng</color>.", Moc(cfg, 3)),
            17f, CHU_MO, TextAlignmentOptions.TopLeft, fontThuong, false);
        gioi.enableWordWrapping = true;
        DatTL(gioi.rectTransform, 6f, 4f, 918f, 56f);

        // 8 ô: hai cột
        for (int i = 0; i < 8; i++)
        {
            // Two columns and four rows: cell 5 is column 1, row 2, at (471, 64 + 2·108 = 280).
            int cot = i % 2, dong = i / 2;
            oVien[i] = DungOVien(vung, i, cot * 471f, OV_Y0 + dong * 108f);
        }

        // ---- Áo Cầu Vồng ----
        RectTransform dong8 = TaoKhung(vung, "AoCauVong", 0, 498f, VUNG_W, 64f);
        TaoNen(dong8, NEN_TOI);
        txtAo = TaoChu(dong8, "Áo Cầu Vồng: đang tải...", 19, CHU_SANG,
                       TextAlignmentOptions.MidlineLeft, fontDam, true);
        txtAo.enableWordWrapping = true;
        DatTL(txtAo.rectTransform, 16f, 0, 710f, 64f);

        // Nút Bật/Tắt áo (chỉ hiện khi có áo)
        nutAo = TaoNut(dong8, "BatAo", "Bật", 734f, 12f, 180f, 40f, 19);
        chuNutAo = nutAo.GetComponentInChildren<TextMeshProUGUI>();
        // Sends the opposite of the last reported state. The label only changes when NhanVien
        // receives the new state.
        nutAo.onClick.AddListener(() => PlayerStats.Instance?.CmdBatAoCauVong(!aoDangBat));
        // Shown by NhanVien only when coAo is true.
        nutAo.gameObject.SetActive(false);

        // Hidden by the first NhanVien call.
        txtVienTrangThai = TaoChu(vung, "Đang tải...", 22f, CHU_MO, TextAlignmentOptions.Center, fontDam, true);
        DatTL(txtVienTrangThai.rectTransform, 0f, 270f, VUNG_W, 40f);

        vung.gameObject.SetActive(false);
        return vung.gameObject;
    }

    /// <summary>Dựng một ô viền.</summary>
    ThanhTuuUI.OVien DungOVien(RectTransform cha, int so, float x, float y)
    {
        // Builds one cell and returns the record that NhanVien and LateUpdate update.
        OVien o = new OVien { so = so };
        RectTransform khung = TaoKhung(cha, "Vien_" + so, x, y, OV_W, OV_H);

        o.nen = TaoNen(khung, NEN_VUA);

        // ---- vòng viền, tâm ở giữa để phóng to quanh tâm ----
        o.vong = TaoKhung(khung, "Vong", 6f, 6f, VONG_CO, VONG_CO);
        // Changing the pivot to the centre shifts the rect up-left by half its size, and adding
        // (43, −43) moves it back. The ring keeps its top-left at (6, 6) but now scales around its
        // centre.
        o.vong.pivot = new Vector2(0.5f, 0.5f);
        o.vong.anchoredPosition += new Vector2(43f, -43f);

        // Ảnh người chơi giữa vòng
        RectTransform nguoi = TaoKhung(o.vong, "Nguoi", 18.92f, 17.2f, 48.16f, 48.16f);
        o.anhNguoi = nguoi.gameObject.AddComponent<Image>();
        o.anhNguoi.preserveAspect = true;
        o.anhNguoi.raycastTarget = false;
        o.anhNguoi.enabled = false;                  // lấy ảnh ở LateUpdate

        // Ảnh vòng phủ lên trên
        RectTransform ruot = TaoKhung(o.vong, "AnhVong", 0, 0, VONG_CO, VONG_CO);
        o.anhVong = ruot.gameObject.AddComponent<Image>();
        // A missing sprite falls back to a sliced rounded box.
        o.anhVong.sprite = AnhVong(so);
        o.anhVong.preserveAspect = true;
        o.anhVong.raycastTarget = false;
        if (o.anhVong.sprite == null) { o.anhVong.sprite = UISpriteFactory.RoundedBackground(); o.anhVong.type = Image.Type.Sliced; }

        // ---- tên và tiến độ ----
        o.txtTen = TaoChu(khung, VienDanhVong.TEN[so], 20, CHU_SANG, TextAlignmentOptions.MidlineLeft, fontDam, true);
        o.txtTen.enableAutoSizing = true;         // tên dài tự thu
        o.txtTen.fontSizeMin = 13f; o.txtTen.fontSizeMax = 20f;
        DatTL(o.txtTen.rectTransform, 100f, 10f, 134f, 28f);

        o.txtTienDo = TaoChu(khung, "", 15, CHU_MO, TextAlignmentOptions.MidlineLeft, fontThuong, false);
        o.txtTienDo.enableWordWrapping = true;
        // Group cells 1–6 get a one-line progress text above a bar; cells 0 and 7 get a taller
        // two-line text area instead.
        DatTL(o.txtTienDo.rectTransform, 100f, 38f, 134f, so >= 1 && so <= 6 ? 24 : 50);

        // Thanh tiến độ cho 6 nhóm
        if (so >= 1 && so <= 6)
        {
            RectTransform rayRong = TaoKhung(khung, "Thanh", 100f, 68f, 134f, 12f);
            TaoNen(rayRong, new Color(0f, 0f, 0f, 0.45f));
            // The fill starts at zero width and grows rightward from its top-left anchor when
            // NhanVien sets its width.
            RectTransform lenh = TaoKhung(rayRong, "Fill", 0, 0, 0, 12f);
            o.fill = TaoNen(lenh, VienDanhVong.Mau((byte)so));
        }

        o.kieu = so == 0 ? new int[] { 0 } : (so == 7 ? KIEU_CAU_VONG : KIEU_NHOM);

        // Nút xếp hai cột
        o.nut = new Button[o.kieu.Length];
        o.chuNut = new TextMeshProUGUI[o.kieu.Length];
        float ngang = 237f;
        for (int k = 0; k < o.kieu.Length; k++)
        {
            // Cell 0 has one button at (289, 30). The other cells lay buttons out two per row at x
            // 237 and 347, with rows at y 9 and 51.
            float xNut = so == 0 ? ngang + 52f : ngang + (k % 2) * 110f;
            float yNut = so == 0 ? 30f : 9f + (k / 2) * 42f;
            string ten = so == 0 ? "Bỏ viền" : VienDanhVong.TEN_KIEU[o.kieu[k]];

            o.nut[k] = TaoNut(khung, "Nut" + k, ten, xNut, yNut, NUT_W, NUT_H, 17);
            o.chuNut[k] = o.nut[k].GetComponentInChildren<TextMeshProUGUI>(true);

            // Each button carries its ring code: 0 for cell 0, otherwise VienDanhVong.Ma of the
            // cell and style.
            byte ma = so == 0 ? (byte)0 : VienDanhVong.Ma(so, o.kieu[k]);
            o.nut[k].onClick.AddListener(() => PlayerStats.Instance?.CmdChonVien(ma));
        }
        return o;
    }

    /// <summary>
    /// Lấy ảnh nhân vật của người chơi cho mọi ô mỗi khung hình; ô đang đeo thì nhịp to nhỏ.
    /// </summary>
    void LateUpdate()
    {
        // Skips all work while the ring tab is hidden or not yet built.
        if (vungVien == null || !vungVien.activeInHierarchy) return;
        SpriteRenderer thanCu = PlayerStats.Instance != null
            ? PlayerStats.Instance.GetComponent<SpriteRenderer>() : null;
        Sprite anh = thanCu != null ? thanCu.sprite : null;
        // The scale swings between 0.965 and 1.035 on unscaled time, one cycle about every 1.57 s,
        // so it keeps running when timeScale is 0.
        float banDu = 1f + 0.035f * Mathf.Sin(Time.unscaledTime * 4f);
        foreach (OVien o in oVien)
        {
            if (o == null) continue;
            o.anhNguoi.enabled = anh != null;
            o.anhNguoi.sprite = anh;
            // Locked cells show the player image in grey.
            o.anhNguoi.color = o.daMo ? Color.white : new Color(0.35f, 0.33f, 0.32f, 1f);
            o.vong.localScale = o.dangDeo ? new Vector3(banDu, banDu, 1f) : Vector3.one;
        }
    }

    /// <summary>
    /// Server gửi trạng thái viền: cập nhật nút, tiến độ và khung của từng ô,
    /// cùng dòng Áo Cầu Vồng.
    /// </summary>
    void NhanVien(uint moKhoa, byte[] pt, byte dangDeo, bool coAo, bool batAo)
    {
        // The first reply hides the loading text and every reply rebuilds each cell's state from
        // scratch.
        if (txtVienTrangThai != null) txtVienTrangThai.gameObject.SetActive(false);
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // A worn code whose cell is 7 and style 1, a style with no button in cell 7, is replaced
        // with the byte 7 before it is compared with button codes.
        if (VienDanhVong.So(dangDeo) == 7 && VienDanhVong.Kieu(dangDeo) == 1)
            dangDeo = 7;

        foreach (OVien o in oVien)
        {
            if (o == null) continue;
            // Every cell is reset first. Cell 0 always counts as unlocked, and the others become
            // unlocked if any of their codes is.
            o.dangDeo = false; o.daMo = o.so == 0;     // ô 0 luôn mở
            for (int k = 0; k < o.kieu.Length; k++)
            {
                byte ma = o.so == 0 ? (byte)0 : VienDanhVong.Ma(o.so, o.kieu[k]);
                // Unlock state comes from the bit set through PlayerStats.DaMoVien.
                bool duNh = PlayerStats.DaMoVien(moKhoa, ma);
                bool dang = dangDeo == ma;
                o.daMo |= duNh; o.dangDeo |= dang;
                // A button is clickable only when its style is unlocked and not already worn.
                o.nut[k].interactable = duNh && !dang;   // đang đeo thì không bấm nữa
                string ten = o.so == 0 ? "Bỏ viền" : VienDanhVong.TEN_KIEU[o.kieu[k]];
                // Worn shows a status label, unlocked shows the style name, and locked shows the
                // name with its threshold, such as "name 60%".
                o.chuNut[k].text = dang ? (o.so == 0 ? "Đang để trống" : "Đang đeo")
                                 : duNh ? ten : string.Format("{0} {1}%", ten, Moc(cfg, o.kieu[k]));
            }

            // ---- Tiến độ ----
            if (o.so >= 1 && o.so <= 6)
            {
                // Percentages are read from pt[so − 1]; a missing or too-short array counts as 0.
                int pct = pt != null && pt.Length >= o.so ? pt[o.so - 1] : 0;
                o.txtTienDo.text = string.Format("Tiến độ <b>{0}%</b>", pct);
                // The bar width is proportional, so 50% gives 134·50/100 = 67 units.
                if (o.fill != null) o.fill.rectTransform.sizeDelta = new Vector2(134f * pct / 100f, 12f);
            }
            else if (o.so == 7)
                o.txtTienDo.text = o.daMo ? "Đổi màu chạy vòng, luôn sáng" : "Cả 6 nhóm đạt mốc mới mở";
            else
                o.txtTienDo.text = "Tháo viền đang đeo";

            // Khung ô đang đeo khác màu
            if (GiaoDienChung.CoC)
                GiaoDienChung.DatAnh(o.nen, o.dangDeo ? GiaoDienChung.Lay().theMinh : GiaoDienChung.Lay().theC, true);
            else
                o.nen.color = o.dangDeo ? new Color(0.55f, 0.38f, 0.10f, 0.98f) : NEN_VUA;
            // The background set above swaps to a highlight card or colour for the worn cell, and
            // locked cells dim the ring image here.
            o.anhVong.color = o.daMo ? Color.white : new Color(0.42f, 0.40f, 0.38f, 1f);
        }

        // Stored so the toggle button's next click sends the opposite state.
        aoDangBat = batAo;
        if (txtAo != null)
            txtAo.text = coAo
                ? "<color=#FF8AE0>Áo Cầu Vồng</color>: tóc và áo đổi màu chạy dọc người · đang <b>"
                  + (batAo ? "BẬT" : "TẮT") + "</b>"
                : "<color=#FF8AE0>Áo Cầu Vồng</color>: phần thưởng đặc biệt, chỉ có khi được admin phát <b>Bùa Áo Cầu Vồng</b>.";
        if (nutAo != null)
        {
            // The toggle appears only when the player owns the item, and its label names the
            // action that a click would take.
            nutAo.gameObject.SetActive(coAo);
            if (chuNutAo != null) chuNutAo.text = batAo ? "Tắt" : "Bật";
        }
    }

    /// <summary>
    /// Creates an empty UI object under cha and positions it with DatTL.
    /// </summary>
    static RectTransform TaoKhung(Transform cha, string ten, float x, float y, float w, float h)
    {
        GameObject go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(cha, false);
        RectTransform rt = (RectTransform)go.transform;
        DatTL(rt, x, y, w, h);
        return rt;
    }

    /// <summary>x,y tính từ GÓC TRÊN TRÁI của cha — trục y ngược chiều Unity.</summary>
    static void DatTL(RectTransform rt, float x, float y, float w, float h)
    {
        // Top-left anchor and pivot with y negated: x 16, y 54 becomes anchoredPosition (16, −54),
        // 54 units below the parent's top edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>Lấp hết cha.</summary>
    static void Phu(RectTransform rt)
    {
        // Stretches to fill the parent exactly, with zero offsets.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Shorthand for the shared UI theme, looked up on each access.
    /// </summary>
    static GiaoDienChung GD => GiaoDienChung.Lay();
    /// <summary>
    /// True only with the shared theme active, at least five tier sprites and a locked sprite.
    /// Every themed branch relies on this, for example when indexing huyThanhTuu[0..4].
    /// </summary>
    static bool CoHuy => GiaoDienChung.CoC && GD.huyThanhTuu != null
                         && GD.huyThanhTuu.Length >= 5 && GD.huyKhoa != null;
    // Có ảnh thì màu ruột thanh sáng hơn một chút.
    static Color MauRuot(Color c) => CoHuy ? Color.Lerp(c, Color.white, 0.3f) : c;
    static Image TaoNen(RectTransform rt, Color mau)
    {
        // Adds a non-clickable rounded background in the given colour and returns it so callers
        // can recolour it later.
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = UISpriteFactory.RoundedBackground();
        img.type = Image.Type.Sliced;
        img.color = mau;
        img.raycastTarget = false;
        // The card swap happens only when the colour exactly equals one of the two background
        // constants.
        if (GiaoDienChung.CoC)
        {
            // Nền khung/thẻ dùng ảnh thẻ của giao diện chung.
            if (mau == NEN_TOI || mau == NEN_VUA)
                GiaoDienChung.DatAnh(img, GiaoDienChung.Lay().theC, true);
        }
        return img;
    }

    static TextMeshProUGUI TaoChu(Transform cha, string noiDung, float co, Color mau,
                                  TextAlignmentOptions canh, TMP_FontAsset font, bool dam)
    {
        // New text starts non-wrapping with an ellipsis, rich text on and clicks passing through.
        // Callers turn on wrapping or auto-size where they need it.
        GameObject go = new GameObject("Chu", typeof(RectTransform));
        go.transform.SetParent(cha, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font; else GameFont.ApDung(t);
        t.text = noiDung;
        t.fontSize = co;
        t.color = mau;
        t.alignment = canh;
        t.fontStyle = dam ? FontStyles.Bold : FontStyles.Normal;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        t.richText = true;
        return t;
    }

    Button TaoNut(Transform cha, string ten, string nhan, float x, float y,
                  float w, float h, float co)
    {
        // The button sprite comes from the shared theme, otherwise from the copied quest button
        // sprite, otherwise a green rounded box.
        RectTransform rt = TaoKhung(cha, ten, x, y, w, h);
        Image img = rt.gameObject.AddComponent<Image>();
        if (GiaoDienChung.CoC)
            GiaoDienChung.DatAnh(img, GiaoDienChung.Lay().nutKem, true);
        else if (spriteNut != null) img.sprite = spriteNut;
        else
        {
            img.sprite = UISpriteFactory.RoundedBackground();
            img.type = Image.Type.Sliced;
            img.color = new Color(0.35f, 0.60f, 0.25f);
        }

        Button nut = rt.gameObject.AddComponent<Button>();
        nut.targetGraphic = img;

        TextMeshProUGUI chu = TaoChu(rt, nhan, co,
                                     GiaoDienChung.CoC ? GiaoDienChung.C_CHU : Color.white,
                                     TextAlignmentOptions.Center, fontNut, true);
        Phu(chu.rectTransform);
        float bID = GiaoDienChung.CoC ? 18f : 6f;   // nút có ảnh thì lề chữ rộng hơn
        chu.rectTransform.offsetMin = new Vector2(bID, 2f);
        chu.rectTransform.offsetMax = new Vector2(-bID, -2f);
        // The label shrinks from size co down to 10 to fit inside its side margins.
        chu.enableAutoSizing = true;
        chu.fontSizeMin = 10f; chu.fontSizeMax = co;
        return nut;
    }
}
