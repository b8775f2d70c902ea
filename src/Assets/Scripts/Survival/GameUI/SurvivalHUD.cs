using FishNet.Object;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD sinh tồn: đồng hồ, số người sống, sương, điểm, thanh máu/nội lực,
/// nút đánh, hai nút kỹ năng, ô nhanh và các nút hành động.
/// </summary>
public class SurvivalHUD : MonoBehaviour
{
    public static SurvivalHUD Instance;

    public static Vector2 HuongNhin { get; private set; } = Vector2.down;

    /// <summary>
    /// True only while the HUD root is shown in the hierarchy.
    /// </summary>
    public static bool DangTrongTran =>
        Instance != null && Instance.root != null && Instance.root.activeInHierarchy;

    #region Inspector
    [Header("Khung")]
    [SerializeField] private GameObject    root;

    [Header("Trên")]
    [SerializeField] private TextMeshProUGUI txtDongHo;
    [SerializeField] private TextMeshProUGUI txtConSong;
    [SerializeField] private TextMeshProUGUI txtDiem;
    [SerializeField] private TextMeshProUGUI txtBaoSuong;

    [Header("Thanh máu / nội lực")]
    [SerializeField] private Image         thanhMau;
    [SerializeField] private Image         thanhNoi;
    [SerializeField] private TextMeshProUGUI txtMau;

    [Header("Điều khiển")]
    [SerializeField] private SVCanDiChuyen can;
    [SerializeField] private SVNutNham     nutDanh;
    // Hai nút kỹ năng, mỗi nút có lớp phủ hồi chiêu riêng.
    [SerializeField] private Button        btnKyNang1;
    [SerializeField] private Button        btnKyNang2;
    [SerializeField] private Image         moKyNang1;
    [SerializeField] private Image         moKyNang2;

    [Header("Icon trên nút — để trống thì tự tìm object con tên 'Icon'")]
    [SerializeField] private Image iconKyNang1;
    [SerializeField] private Image iconKyNang2;
    [SerializeField] private Image iconVuKhi;
    [SerializeField] private TextMeshProUGUI txtTenVuKhi;

    [Header("Ô nhanh")]
    [Tooltip("Cha của 10 ô nhanh.")]
    [SerializeField] private Transform   luoiONhanh;
    [Tooltip("Ô MẪU. Cần object con tên 'Icon' (Image) và 'TxtSo' (TMP), và có Button.")]
    [SerializeField] private GameObject  mauONhanh;

    [Header("Nút hành động")]
    [SerializeField] private Button      btnBaLo;
    [SerializeField] private Button      btnNhat;
    [SerializeField] private Button      btnMoRuong;
    [SerializeField] private Button      btnDoiVuKhi;
    [SerializeField] private TextMeshProUGUI txtNhat;

    [Header("Hồn")]
    [SerializeField] private GameObject  khungHon;
    [SerializeField] private Button      btnDatBom;
    [SerializeField] private Image       moBom;
    #endregion

    private readonly List<GameObject> oNhanh = new List<GameObject>();
    private SVTuiMsg   tui;
    private SVTranMsg  tran;
    private SVDoRoiMsg[] doRoiGan = new SVDoRoiMsg[0];

    /// <summary>
    /// -1 means nothing is in reach.
    /// </summary>
    private int   idDoDangNgam = -1;
    private int   chiSoRuongGan = -1;

    // Cỡ camera cũ, trả lại khi đóng HUD.
    private float coCameraCu = -1f;

    private float   hetGuiHuong;
    private Vector2 huongCu;
    private SurvivalTuyetKyUI tkUI;
    private SVNutKyNang nutKn1;
    private SVNutKyNang nutKn2;
    private SurvivalSkillIndicator chiBaoKn;

    // Hồi chiêu vũ khí: tính từ nhịp đánh, giảm theo đá NHANH
    // mà vũ khí đang mang.
    private float    hetHoiVuKhi;
    private float    daiHoiVuKhi;
    private float    hetHoiBom;
    //  0 = kỹ năng 1, 1 = kỹ năng 2.
    private readonly float[] hetHoiKyNang   = new float[2];
    private readonly float[] daiHoiKyNang   = new float[2];

    // Lớp phủ hồi chiêu của nút đánh. Để trống thì Awake() tự tìm
    // hoặc tự dựng một lớp tối bán trong suốt trên nút đánh.
    [Header("Lớp phủ hồi chiêu của nút đánh — để trống thì tự dựng")]
    [SerializeField] private Image moVuKhi;
    private TextMeshProUGUI soHoi1, soHoi2, soHoiVuKhi, soHoiBom;
    #region Vòng đời
    private void Awake()
    {
        // The second HUD destroys itself and returns before wiring any buttons, so the listeners
        // stay with the first instance.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        if (mauONhanh) mauONhanh.SetActive(false);
        if (nutDanh) nutDanh.KhiNha = Danh;

        Gan(btnBaLo,       () => SurvivalBagUI.Instance?.BatTat());
        Gan(btnNhat,       Nhat);
        Gan(btnMoRuong,    MoRuong);
        Gan(btnDoiVuKhi,   DoiVuKhi);
        nutKn1 = GanNutKyNang(btnKyNang1, 0);
        nutKn2 = GanNutKyNang(btnKyNang2, 1);
        Gan(btnDatBom,     DatBom);

        // The overlay is built before EpKieuPhu runs, so a generated overlay gets the same fill
        // style.
        if (moVuKhi == null && nutDanh != null)
            moVuKhi = TaoLopPhu(nutDanh.transform);
        EpKieuPhu(moKyNang1);
        EpKieuPhu(moKyNang2);
        EpKieuPhu(moVuKhi);
        EpKieuPhu(moBom);
        // The skill card UI is built under root while root is still active. Root is hidden only
        // afterwards.
        if (root) tkUI = SurvivalTuyetKyUI.Dung(root.transform, nutDanh, btnKyNang1, btnKyNang2);

        if (root) root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps the static events from calling a
        // disabled or destroyed HUD.
        PlayerSurvival.OnTran += NhanTran;
        PlayerSurvival.OnTui  += NhanTui;
        PlayerSurvival.OnSuc  += NhanSuc;
    }

    private void OnDisable()
    {
        PlayerSurvival.OnTran -= NhanTran;
        PlayerSurvival.OnTui  -= NhanTui;
        PlayerSurvival.OnSuc  -= NhanSuc;
    }

    // Cập nhật riêng máu và nội lực.
    private void NhanSuc(float mau, float mauToiDa, float mp, float mpToiDa)
    {
        // The max > 0 guards skip the bar when the maximum is zero, which avoids dividing by zero.
        if (thanhMau && mauToiDa > 0f) thanhMau.fillAmount = Mathf.Clamp01(mau / mauToiDa);
        if (thanhNoi && mpToiDa  > 0f) thanhNoi.fillAmount = Mathf.Clamp01(mp  / mpToiDa);
        if (txtMau) txtMau.text = $"{mau:0}/{mauToiDa:0}";
    }

    // Gắn một hàm duy nhất vào nút, gỡ các hàm cũ trước.
    private static void Gan(Button b, UnityEngine.Events.UnityAction a)
    {
        if (b == null) return;
        // RemoveAllListeners clears only listeners added from code. Listeners set in the Inspector
        // still fire.
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(a);
    }
    #endregion

    // ══ Đóng/mở panel ════════════════════════════════════════════

    public void MoHUD()
    {
        if (root) root.SetActive(true);
        SurvivalUIHider.Cat();
        KhoaCamera();
    }

    public void DongHUD()
    {
        if (root) root.SetActive(false);
        SurvivalBagUI.Instance?.Dong();
        SurvivalWorldView.Instance?.Don();
        SurvivalUIHider.TraLai();
        MoKhoaCamera();
    }

    private void KhoaCamera()
    {
        Camera cam = Camera.main;
        if (cam == null || !cam.orthographic) return;
        // Saves only while nothing is saved yet, so a second MoHUD cannot overwrite the original
        // size with the HUD size.
        if (coCameraCu < 0f) coCameraCu = cam.orthographicSize;
        cam.orthographicSize = SurvivalLookAsset.Lay().coCamera;
    }

    private void MoKhoaCamera()
    {
        Camera cam = Camera.main;
        if (cam == null || !cam.orthographic || coCameraCu < 0f) return;
        cam.orthographicSize = coCameraCu;
        // -1 marks that nothing is saved. A later MoKhoaCamera without a MoHUD then leaves the
        // camera alone.
        coCameraCu = -1f;
    }
    #region Cập nhật từ server

    private void NhanTran(SVTranMsg m)
    {
        tran = m;
        if (txtDongHo)
        {
            // Clamped at zero so an overrun shows 00:00. For example, 125.4 s rounds to 125 and
            // shows "02:05".
            int s = Mathf.Max(0, Mathf.RoundToInt(m.giayConLai));
            txtDongHo.text = $"{s / 60:00}:{s % 60:00}";
        }
        if (txtConSong)   txtConSong.text   = $"Còn sống: {m.soNguoiSong}";
        if (txtBaoSuong)  txtBaoSuong.text  = m.vongSuong > 0 ? $"Sương vòng {m.vongSuong}" : "Chưa có sương";
    }

    private void NhanTui(SVTuiMsg m)
    {
        tui = m;

        if (thanhMau && m.mauToiDa > 0f) thanhMau.fillAmount = Mathf.Clamp01(m.mau / m.mauToiDa);
        if (thanhNoi && m.mpToiDa  > 0f) thanhNoi.fillAmount = Mathf.Clamp01(m.mp  / m.mpToiDa);
        if (txtMau) txtMau.text = $"{m.mau:0}/{m.mauToiDa:0}";
        if (txtDiem) txtDiem.text = $"Điểm: {m.diem}";

        VeONhanh();
        CapNhatKieuChiBao();
        VeNutTrangBi();
        tkUI?.CapNhatTui(m);
        // Nếu bảng đang mở thì vẽ lại — không thì túi đổi mà
        // bảng vẫn hiển thị hàng cũ.
        SurvivalBagUI.Instance?.Ve(m);
    }

    // Ảnh kỹ năng/vũ khí đang trang bị hiện thẳng trên HUD để
    // người chơi nhận ra mình đang dùng món nào.
    private void VeNutTrangBi()
    {
        VeIconNut(TimIcon(ref iconKyNang1, btnKyNang1), LayMon(tui.kyNang, 0));
        VeIconNut(TimIcon(ref iconKyNang2, btnKyNang2), LayMon(tui.kyNang, 1));

        // The equipped slot index is clamped into the weapon array. The label below shows it as 1
        // or 2.
        int o = tui.vuKhi != null ? Mathf.Clamp(tui.oVuKhiDangCam, 0, tui.vuKhi.Length - 1) : 0;
        SVMonMsg vk = LayMon(tui.vuKhi, o);
        if (iconVuKhi == null && nutDanh != null)
        {
            //  Tự tìm icon của nút đánh nếu Inspector chưa kéo vào.
            Transform c = nutDanh.transform.Find("Icon");
            if (c != null) iconVuKhi = c.GetComponent<Image>();
        }
        VeIconNut(iconVuKhi, vk);

        if (txtTenVuKhi != null)
        {
            SVMon d = vk.Rong ? null : SurvivalCatalog.Tra(vk.ma);
            txtTenVuKhi.text = d == null ? "Tay không" : d.ten + "  <size=70%>(" + (o + 1) + "/2)</size>";
            txtTenVuKhi.color = vk.Rong ? Color.gray : SurvivalConfig.MauCuaBac((SVBac)vk.bac);
        }
    }

    private static Image TimIcon(ref Image icon, Button nut)
    {
        if (icon != null || nut == null) return icon;
        Transform c = nut.transform.Find("Icon");
        if (c != null) icon = c.GetComponent<Image>();
        return icon;
    }

    private static SVMonMsg LayMon(SVMonMsg[] ds, int i)
    {
        // An out-of-range or null list yields an empty item with ma = "", so callers test Rong
        // instead of null.
        return ds != null && i >= 0 && i < ds.Length ? ds[i] : new SVMonMsg { ma = "" };
    }

    private static void VeIconNut(Image img, SVMonMsg m)
    {
        if (img == null) return;
        if (m.Rong) { img.enabled = false; return; }
        var def = SurvivalCatalog.Tra(m.ma);
        Sprite icon = SurvivalIcon.Lay(def);
        img.enabled = true;
        img.sprite = icon;
        img.color = icon != null ? Color.white : SurvivalConfig.MauCuaBac((SVBac)m.bac);
    }
    #endregion

    #region Ô NHANH — 10 ô, không cuộn

    public void CapNhatDoRoi(SVDoRoiMsg[] ds)
    {
        // Null becomes an empty array, so CapNhatNutNhat can loop without a null check.
        doRoiGan = ds ?? new SVDoRoiMsg[0];
        // Vẽ xuống thế giới NGAY khi server gửi, không chờ tới khi
        // túi đổi.
        SurvivalWorldView.Instance?.VeDoRoi(doRoiGan);
    }

    private void VeONhanh()
    {
        if (luoiONhanh == null || mauONhanh == null) return;

        // Dựng đủ 10 ô một lần từ ô mẫu — không cuộn.
        while (oNhanh.Count < 10)
        {
            GameObject o = Instantiate(mauONhanh, luoiONhanh);
            o.SetActive(true);
            o.name = "ONhanh_" + oNhanh.Count;
            int chiSo = oNhanh.Count;
            Button b = o.GetComponent<Button>();
            // The handler captures the local chiSo, which is fixed for this slot. Capturing
            // oNhanh.Count instead would read the list size at click time, and every slot would
            // report 10.
            if (b) { b.onClick.RemoveAllListeners(); b.onClick.AddListener(() => BamONhanh(chiSo)); }
            oNhanh.Add(o);
        }

        for (int i = 0; i < oNhanh.Count; i++)
        {
            // Slots past the end of the backpack are drawn as empty.
            SVMonMsg m = tui.baLo != null && i < tui.baLo.Length ? tui.baLo[i] : new SVMonMsg { ma = "" };
            VeMotO(oNhanh[i], m);
        }
    }

    /// <summary>
    /// Mỗi ô sprite nên có object con tên "Icon" (Image) và "TxtSo" (TMP).
    /// Thiếu cái nào thì phần đó không chạy — không lỗi.
    /// Ảnh vật phẩm khi có sẽ thay màu bậc: bậc hiện bằng cạnh ô.
    /// </summary>
    private static void VeMotO(GameObject o, SVMonMsg m)
    {
        Transform tIcon = o.transform.Find("Icon");
        var icon = tIcon ? tIcon.GetComponent<Image>() : null;
        Transform tSo = o.transform.Find("TxtSo");
        var so = tSo ? tSo.GetComponent<TextMeshProUGUI>() : null;

        if (m.Rong)
        {
            if (icon) icon.enabled = false;
            if (so)   so.text = "";
            return;
        }

        var def = SurvivalCatalog.Tra(m.ma);
        if (icon)
        {
            Sprite anh = SurvivalIcon.Lay(def);
            icon.sprite = anh;
            icon.enabled = true;
            // Hình có màu gốc riêng thì giữ NGUYÊN, bậc hiện bằng
            // cạnh ô. Không có hình thì mới tô theo màu bậc để nhìn ra hạng.
            icon.color = anh != null ? Color.white : SurvivalConfig.MauCuaBac((SVBac)m.bac);
        }
        // A count is shown only for stacks above 1.
        if (so) so.text = m.soLuong > 1 ? m.soLuong.ToString() : "";
    }

    /// <summary>
    /// Bấm vào ô: tiêu hao thì dùng luôn, còn lại mở bảng để trang bị.
    /// </summary>
    private void BamONhanh(int chiSo)
    {
        // There are always ten slots, while the backpack may be shorter, so the index is checked
        // against the current bag.
        if (tui.baLo == null || chiSo >= tui.baLo.Length) return;
        SVMonMsg m = tui.baLo[chiSo];
        if (m.Rong) return;
        if (SurvivalFighter.Local == null) return;

        var def = SurvivalCatalog.Tra(m.ma);
        if (def == null) return;

        if (def.loai == SVLoai.TieuHao)
        {
            SurvivalFighter.Local.CmdDung(m.maRieng);
            return;
        }

        SurvivalBagUI.Instance?.BatTat();
    }
    #endregion

    #region Điều khiển nhân vật

    private Vector2 HuongNhinHoacMacDinh()
    {
        Vector2 h = HuongNhin;
        // Falls back to the last sent move direction, then to down, so normalized never gets a
        // zero vector.
        if (h.sqrMagnitude < 0.01f)
            h = huongCu.sqrMagnitude > 0.01f ? huongCu : Vector2.down;
        return h.normalized;
    }

    private void Danh(Vector2 huong)
    {
        if (SurvivalFighter.Local == null) return;
        // A tap without a drag gives a near-zero vector and auto-aims instead.
        if (huong.sqrMagnitude < 0.01f) huong = HuongTuNham();
        SurvivalFighter.Local.CmdDanh(huong);
        BatDauHoiVuKhi();
    }

    /// <summary>
    /// Hướng tới đối thủ gần nhất còn thấy được (không phải hồn,
    /// không tàng hình). Không có ai thì dùng hướng đi cũ.
    /// </summary>
    private Vector2 HuongTuNham()
    {
        Transform ban = SurvivalFighter.Local.transform;
        SurvivalFighter ganNhat = null;
        float khoangCach = float.MaxValue;

        foreach (SurvivalFighter f in FindObjectsByType<SurvivalFighter>(FindObjectsSortMode.None))
        {
            // Skips yourself, ghosts and invisible fighters.
            if (f == SurvivalFighter.Local || f.laHon.Value || f.tangHinh.Value) continue;
            float d = Vector2.Distance(ban.position, f.transform.position);
            // The strict comparison keeps the first fighter found when distances tie.
            if (d >= khoangCach) continue;
            khoangCach = d;
            ganNhat = f;
        }

        if (ganNhat != null) return ((Vector2)(ganNhat.transform.position - ban.position)).normalized;
        return huongCu.sqrMagnitude > 0.01f ? huongCu : Vector2.down;
    }

    /// <summary>
    /// Dùng kỹ năng bằng phím: bắn theo hướng đang nhìn.
    /// </summary>
    private void DungKyNang(int o)
    {
        NhaNutKyNang(o, Vector2.zero);
    }

    private void NhaNutKyNang(int o, Vector2 keo)
    {
        if (SurvivalFighter.Local == null) return;
        // Below the 0.0001 threshold the press counts as a tap and fires along the facing
        // direction.
        Vector2 h = keo.sqrMagnitude < 0.0001f ? HuongNhinHoacMacDinh() : keo;
        SurvivalFighter.Local.CmdKyNang(o, h);
        BatDauHoiChieu(o);
    }

    private SVNutKyNang GanNutKyNang(Button nut, int o)
    {
        if (nut == null) return null;
        // Clicks are cleared because the skill fires through SVNutKyNang.KhiNha on release.
        nut.onClick.RemoveAllListeners();
        SVNutKyNang n = nut.GetComponent<SVNutKyNang>();
        // The component is added when the button has none, so a plain Button still works.
        if (n == null) n = nut.gameObject.AddComponent<SVNutKyNang>();
        n.o = o;
        n.KhiNha = NhaNutKyNang;
        return n;
    }

    private void VeChiBaoKyNang()
    {
        // If both skill buttons report aiming, skill 1 is shown.
        SVNutKyNang dang = nutKn1 != null && nutKn1.DangNham ? nutKn1 :
                           nutKn2 != null && nutKn2.DangNham ? nutKn2 : null;
        if (dang == null) { chiBaoKn?.An(); return; }
        if (chiBaoKn == null)
            chiBaoKn = new GameObject("SV_ChiBaoKyNang").AddComponent<SurvivalSkillIndicator>();

        SVMonMsg m = LayMon(tui.kyNang, dang.o);
        if (m.Rong) { chiBaoKn.An(); return; }
        var def = SurvivalCatalog.Tra(m.ma);
        var kieu = SurvivalSkillIndicator.KieuCua(def, out float tam);
        if (kieu == SurvivalSkillIndicator.Kieu.Khong) { chiBaoKn.An(); return; }

        Vector2 keo = dang.HuongNham;
        Vector2 huong = keo.sqrMagnitude < 0.0001f ? HuongNhinHoacMacDinh() : keo.normalized;
        // Kéo càng xa thì hình càng hiện rộng hơn tới tầm tối đa —
        // người chơi thấy trước kỹ năng sẽ phủ tới đâu.
        float ty = keo.sqrMagnitude < 0.0001f ? 1f : Mathf.Clamp01(keo.magnitude);
        chiBaoKn.Ve(kieu, SurvivalFighter.Local.transform.position, huong, ty, tam);
    }

    // ── Hồi chiêu vũ khí ────────────────────────────────────────

    private void BatDauHoiVuKhi()
    {
        if (tui.vuKhi == null) return;
        int o = Mathf.Clamp(tui.oVuKhiDangCam, 0, tui.vuKhi.Length - 1);
        SVMonMsg m = tui.vuKhi[o];
        if (m.Rong) { daiHoiVuKhi = 0f; return; }

        SVMon def = SurvivalCatalog.Tra(m.ma);
        if (def == null || def.nhipDanh <= 0f) { daiHoiVuKhi = 0f; return; }

        // Đá nhanh cộng dồn giảm thời gian hồi, trần 60%.
        float dn = TongDaNhanh(m);
        // Cooldown is one attack interval, shortened by the summed speed gems, with the reduction
        // capped at 60%. For example, nhipDanh 2 gives a 0.5 s base; gems totalling 0.3 give 0.35
        // s; gems totalling 0.9 are capped at 0.6 and give 0.2 s.
        float hoi = (1f / def.nhipDanh) * (1f - Mathf.Clamp(dn, 0f, 0.6f));
        daiHoiVuKhi = hoi;
        hetHoiVuKhi = Time.time + hoi;
    }

    /// <summary>
    /// Lớp phủ hồi chiêu của một nút: dùng object con "MoHoi" có sẵn
    /// trong prefab, không có thì tự dựng một lớp tối bán trong suốt.
    /// </summary>
    private Image TaoLopPhu(Transform cha)
    {
        if (cha == null) return null;

        // Ưu tiên dùng nguyên mẫu trong prefab.
        Transform moSan = cha.Find("MoHoi");
        // A "MoHoi" child already in the prefab is used as it is, without building a new overlay.
        if (moSan != null) return moSan.GetComponent<Image>();

        GameObject go = new GameObject("MoHoi", typeof(RectTransform));
        go.transform.SetParent(cha, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        // Anchors and offsets stretch the overlay to cover the whole parent.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        Image img = go.AddComponent<Image>();
        // Che cả ô: nhìn là biết đang bị khoá.
        img.color = new Color(0f, 0f, 0f, 0.6f);
        return img;
    }

    private void BatDauHoiChieu(int o)
    {
        if (o < 0 || o >= hetHoiKyNang.Length) return;
        SVMonMsg m = LayMon(tui.kyNang, o);
        if (m.Rong) return;
        var def = SurvivalCatalog.Tra(m.ma);
        if (def == null || def.hoiChieu <= 0f) return;
        // The tier reduction is a fraction of the base cooldown. For example, hoiChieu 10 with a
        // 0.2 reduction gives 8 s.
        float hoi = def.hoiChieu * (1f - SurvivalConfig.GiamHoiChieuBac((SVBac)m.bac));
        daiHoiKyNang[o] = hoi;
        hetHoiKyNang[o] = Time.time + hoi;
    }

    private static float TongDaNhanh(SVMonMsg m)
    {
        if (m.da == null) return 0f;
        float tong = 0f;
        foreach (var d in m.da)
        {
            if (string.IsNullOrEmpty(d.ma)) continue;
            var dda = SurvivalCatalog.Tra(d.ma);
            if (dda == null || dda.loai != SVLoai.DaChiSo || dda.chiSo != SVChiSo.Nhanh) continue;
            tong += SurvivalConfig.GiaTriDa(dda, (SVBac)d.bac);
        }
        return tong;
    }

    /// <summary>
    /// Đặt lớp phủ về kiểu tô dọc từ trên xuống và không chặn chạm.
    /// </summary>
    private static void EpKieuPhu(Image mo)
    {
        if (mo == null) return;
        mo.type = Image.Type.Filled;
        // The fill drains from the top, so the covered part shrinks as the cooldown ends.
        mo.fillMethod = Image.FillMethod.Vertical;
        mo.fillOrigin = (int)Image.OriginVertical.Top;
        // With raycastTarget off, the overlay never swallows presses meant for the button under
        // it.
        mo.raycastTarget = false;
    }

    private void CapNhatHoiChieu()
    {
        VeMotLopPhu(moKyNang1, hetHoiKyNang[0], daiHoiKyNang[0], ref soHoi1, btnKyNang1);
        VeMotLopPhu(moKyNang2, hetHoiKyNang[1], daiHoiKyNang[1], ref soHoi2, btnKyNang2);
        VeMotLopPhu(moVuKhi, hetHoiVuKhi, daiHoiVuKhi, ref soHoiVuKhi, null,
                    nutDanh != null ? nutDanh.transform : null);
        // The bomb cooldown length is fixed here and must equal the 12 s set in DatBom. Otherwise
        // the fill starts above or below full.
        VeMotLopPhu(moBom, hetHoiBom, 12f, ref soHoiBom, btnDatBom);
    }

    private void VeMotLopPhu(Image mo, float hetLuc, float dai, ref TextMeshProUGUI so, Button nut,
                             Transform cha = null)
    {
        // Lớp phủ và số đếm giây chỉ hiện khi đang hồi.
        Transform muctieu = cha != null ? cha : (nut != null ? nut.transform : null);
        float con = hetLuc - Time.time;
        // The dai > 0 check also keeps the fill division below from dividing by zero.
        bool hienPhu = con > 0f && dai > 0f;
        if (mo != null)
        {
            mo.enabled = hienPhu;
            if (hienPhu) mo.fillAmount = Mathf.Clamp01(con / dai);
        }

        if (muctieu == null) return;
        // The label is cached through ref. TaoSoHoi also reuses an existing "SoHoi" child, so no
        // duplicate is made each frame.
        if (so == null) so = TaoSoHoi(muctieu);
        if (so == null) return;
        so.enabled = hienPhu;
        if (hienPhu)
            so.text = con >= 1f ? Mathf.CeilToInt(con).ToString() : con.ToString("0.0");
    }

    // Tự dựng số đếm khi prefab chưa có sẵn.
    private TextMeshProUGUI TaoSoHoi(Transform cha)
    {
        TMP_FontAsset font = txtDiem != null ? txtDiem.font : (txtDongHo != null ? txtDongHo.font : null);
        // Without a font it returns null and is retried next frame.
        if (font == null) return null;

        // Tìm lại nếu đã lỡ tạo rồi (do gọi lại mỗi nhịp).
        Transform c = cha.Find("SoHoi");
        if (c != null)
        {
            TextMeshProUGUI cu = c.GetComponent<TextMeshProUGUI>();
            if (cu != null) return cu;
        }

        GameObject go = new GameObject("SoHoi", typeof(RectTransform));
        go.transform.SetParent(cha, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.font = font;
        t.fontSize = 30;
        t.alignment = TextAlignmentOptions.Center;
        t.color = Color.white;
        t.fontStyle = FontStyles.Bold;
        t.raycastTarget = false;
        return t;
    }
    #endregion

    #region Hành động

    private void Nhat()
    {
        if (SurvivalFighter.Local == null || idDoDangNgam < 0) return;
        SurvivalFighter.Local.CmdNhat(idDoDangNgam);
    }

    private void MoRuong()
    {
        if (SurvivalFighter.Local == null || chiSoRuongGan < 0) return;
        SurvivalFighter.Local.CmdMoRuong(chiSoRuongGan);
    }

    private void DoiVuKhi()
    {
        if (SurvivalFighter.Local == null) return;
        // Toggles between weapon slots 0 and 1.
        SurvivalFighter.Local.CmdDoiVuKhi(tui.oVuKhiDangCam == 0 ? 1 : 0);
    }

    private void DatBom()
    {
        if (SurvivalFighter.Local == null) return;
        SurvivalFighter.Local.CmdHonDatBom(SurvivalFighter.Local.transform.position);
        // Keep this in step with the fixed 12 s length passed to the overlay in CapNhatHoiChieu.
        hetHoiBom = Time.time + 12f;
    }
    #endregion

    #region Vòng cập nhật

    private void Update()
    {
        // This checks activeSelf, while DangTrongTran checks activeInHierarchy.
        if (root == null || !root.activeSelf) return;
        if (SurvivalFighter.Local == null) return;

        CapNhatHuongNhin();
        GuiHuongDi();
        CapNhatNutNhat();
        CapNhatHon();

        CapNhatHoiChieu();
        VeChiBaoKyNang();
        PhimTat();
    }

    /// <summary>
    /// Phím tắt: Tab/B ba lô · Space đánh · J/1 & K/2 kỹ năng · Q đổi vũ khí · E/F nhặt/mở rương.
    /// </summary>
    private void PhimTat()
    {
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.B))
        {
            SurvivalBagUI.Instance?.BatTat();

            // Returns right after toggling, so the other keys do nothing in the same frame.
            return;
        }

        // Bảng đang mở thì dừng ở đây. Không thì mở ba lô ra mà J/K
        // vẫn kích kỹ năng hoặc Q đổi vũ khí.
        if (SurvivalBagUI.Instance != null && SurvivalBagUI.Instance.DangMo) return;
        if (tkUI != null && tkUI.DangChonThe) return;
        tkUI?.PhimTat();

        if (Input.GetKeyDown(KeyCode.Space)) Danh(HuongTuNham());

        if (Input.GetKeyDown(KeyCode.J) || Input.GetKeyDown(KeyCode.Alpha1))
            DungKyNang(0);

        if (Input.GetKeyDown(KeyCode.K) || Input.GetKeyDown(KeyCode.Alpha2))
            DungKyNang(1);

        if (Input.GetKeyDown(KeyCode.Q)) DoiVuKhi();

        if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.F))
        {
            // An item in reach is picked up before a nearby chest is opened.
            if (idDoDangNgam >= 0) Nhat();
            else if (chiSoRuongGan >= 0) MoRuong();
        }
    }

    /// <summary>
    /// Ưu tiên hướng của nút đánh đang nhắm → cần di chuyển → giữ hướng cũ.
    /// </summary>
    private void CapNhatHuongNhin()
    {
        // The attack button's aim takes priority over the stick while it is held.
        if (nutDanh != null && nutDanh.DangNham)
        {
            Vector2 h = nutDanh.HuongNham;
            if (h.sqrMagnitude > 0.01f)
            {
                HuongNhin = h.normalized;
                return;
            }
        }

        Vector2 v = can ? can.Huong : Vector2.zero;
        // A stick near zero keeps the previous facing, so releasing it does not reset the
        // direction.
        if (v.sqrMagnitude > 0.01f) HuongNhin = v.normalized;
    }
    #endregion

    #region Điều khiển nhân vật
    private void GuiHuongDi()
    {
        Vector2 h = can ? can.Huong : Vector2.zero;
        // Sends only when the stick has moved more than 0.08 from the last sent value, so holding
        // it still does not flood CmdDiChuyen. Releasing to zero is also a change, so the stop is
        // sent too.
        bool doiHuong = Vector2.Distance(h, huongCu) > 0.08f;
        if (!doiHuong && Time.time < hetGuiHuong) return;
        if (!doiHuong) return;

        huongCu = h;
        hetGuiHuong = Time.time + 0.10f;
        SurvivalFighter.Local.CmdDiChuyen(h);
    }

    /// <summary>
    /// Chọn món GẦN NHẤT trong tầm tay (≤1,8m) mà SERVER đã gửi,
    /// và rương gần nhất trong cùng tầm.
    /// </summary>
    private void CapNhatNutNhat()
    {
        Vector2 viDan = SurvivalFighter.Local.transform.position;
        // Reset every frame, so the button hides once the item is gone or out of reach.
        idDoDangNgam = -1;
        // Starts at the 1.8 m reach, so only items within it are chosen. Equal distances let the
        // later item win.
        float best = 1.8f;
        string ten = "";

        for (int i = 0; i < doRoiGan.Length; i++)
        {
            float d = Vector2.Distance(viDan, doRoiGan[i].viTri);
            if (d > best) continue;
            best = d;
            idDoDangNgam = doRoiGan[i].id;
            var m = SurvivalCatalog.Tra(doRoiGan[i].mon.ma);
            ten = m != null ? m.ten : "";
        }

        if (btnNhat) btnNhat.gameObject.SetActive(idDoDangNgam >= 0);
        if (txtNhat) txtNhat.text = string.IsNullOrEmpty(ten) ? "Nhặt" : "Nhặt " + ten;

        // Chests use the same 1.8 m reach as items.
        chiSoRuongGan = SurvivalWorldView.Instance != null
            ? SurvivalWorldView.Instance.RuongGanNhat(viDan, 1.8f) : -1;
        if (btnMoRuong) btnMoRuong.gameObject.SetActive(chiSoRuongGan >= 0);
    }

    private void CapNhatHon()
    {
        bool laHon = SurvivalFighter.Local.laHon.Value;
        if (khungHon) khungHon.SetActive(laHon);
        if (nutDanh)  nutDanh.gameObject.SetActive(!laHon);
    }

    /// <summary>
    /// Hình ảnh chỉ báo đánh đổi theo ĐÚNG món trên nút.
    /// </summary>
    private void CapNhatKieuChiBao()
    {
        if (nutDanh == null || tui.vuKhi == null) return;
        int o = Mathf.Clamp(tui.oVuKhiDangCam, 0, tui.vuKhi.Length - 1);
        SVMonMsg m = tui.vuKhi[o];
        // Bare hands always get a fixed fan indicator.
        if (m.Rong) { nutDanh.DatKieu(SVNutNham.KieuChiBao.HinhQuat, 1.2f, 70f); return; }

        var def = SurvivalCatalog.Tra(m.ma);
        if (def == null) return;
        float tam = def.tam;
        float he = SurvivalConfig.HeSoBac((SVBac)m.bac);

        switch (def.ho)
        {
            case SVHo.Can:  nutDanh.DatKieu(SVNutNham.KieuChiBao.HinhQuat, tam, def.gocQuet); break;
            // vk_bom gets a fixed 0.5 range in place of def.tam.
            case SVHo.No:   nutDanh.DatKieu(SVNutNham.KieuChiBao.VongTron, def.ma == "vk_bom" ? 0.5f : tam, 0f, def.banKinhNo); break;
            // A spell with a sweep angle shows a fan; without one it shows a line.
            case SVHo.Phep: nutDanh.DatKieu(def.gocQuet > 0 ? SVNutNham.KieuChiBao.HinhQuat
                                                            : SVNutNham.KieuChiBao.DuongThang, tam, def.gocQuet); break;
            default: nutDanh.DatKieu(SVNutNham.KieuChiBao.DuongThang, tam, 0f); break;
        }
    }
    #endregion
}
