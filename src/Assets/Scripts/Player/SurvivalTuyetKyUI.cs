using FishNet.Object;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Giao diện Tuyệt Kỹ, tự dựng lấy trong khung HUD:
///   * Nút Tuyệt Kỹ — nhân bản nút Kỹ năng 2, dời sang phải
///   * Viền Nộ       — vòng tròn quanh nút, đầy là rực lên
///   * Bảng chọn thẻ — lật lần lượt các thẻ được trao
///   * Bảo Tuyệt Kỹ  — chữ to, cả bàn đều thấy
/// Bấm nút = tung. Phím R cũng tung.
/// Tất cả đọc từ PlayerSurvival.
/// </summary>
public class SurvivalTuyetKyUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. Cleared on destroy only if it still points at this component, so a newer
    /// instance is not unset.
    /// </summary>
    public static SurvivalTuyetKyUI Instance { get; private set; }

    /// <summary>
    /// Rage needed to cast. Rage ratios throughout are no / MucNo.
    /// </summary>
    const float MucNo = 100f;
    const int TkNut = 99;

    // ================================================================
    //  KHUNG
    // ================================================================

    Transform khung;
    SVNutNham nutDanh;
    Button kn1, kn2;

    RectTransform nutTK;
    Image iconTK;
    Image vongNo;
    Image phuNo;
    TextMeshProUGUI chuTK;
    SVNutKyNang keoTK;
    SurvivalSkillIndicator chiBao;
    float no;

    Image luyenVk;
    Image luyenKn1;
    Image luyenKn2;

    RectTransform bangThe;
    string[] theDangChon;
    bool daChon;
    readonly List<RectTransform> the = new List<RectTransform>();

    TextMeshProUGUI chuBaoLon;
    TextMeshProUGUI chuBaoNho;
    TextMeshProUGUI chuBienCo;
    float hetBaoLon;
    float hetBaoNho;
    byte bienCoDaBao = 255;

    bool daDung;

    /// <summary>
    /// Reuses the component already on khung, so repeated calls neither duplicate it nor rebuild
    /// it.
    /// </summary>
    public static SurvivalTuyetKyUI Dung(Transform khung, SVNutNham nutDanh, Button kn1, Button kn2)
    {
        if (khung == null)
        {
            return null;
        }
        SurvivalTuyetKyUI ui = khung.GetComponent<SurvivalTuyetKyUI>();
        if (ui == null)
        {
            ui = khung.gameObject.AddComponent<SurvivalTuyetKyUI>();
        }
        ui.khung = khung;
        ui.nutDanh = nutDanh;
        ui.kn1 = kn1;
        ui.kn2 = kn2;
        ui.DungMoi();
        // AddComponent runs Awake and OnEnable before the fields above are set, so the NhanTK call
        // from OnEnable finds no button and returns. This call shows the button once it has been
        // built.
        ui.NhanTK(PlayerSurvival.TuyetKyCuoi, PlayerSurvival.TkDaDungCuoi);
        return ui;
    }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    void OnEnable()
    {
        PlayerSurvival.OnNo += NhanNo;
        PlayerSurvival.OnTheTK += NhanThe;
        PlayerSurvival.OnTK += NhanTK;
        PlayerSurvival.OnLenBac += NhanLenBac;
        PlayerSurvival.OnTran += NhanTran;
        // Events raised while this component was disabled were missed, so re-read the cached
        // values each time it is enabled.
        NhanTK(PlayerSurvival.TuyetKyCuoi, PlayerSurvival.TkDaDungCuoi);
        NhanNo(PlayerSurvival.NoCuoi);
    }

    void OnDisable()
    {
        PlayerSurvival.OnNo -= NhanNo;
        PlayerSurvival.OnTheTK -= NhanThe;
        PlayerSurvival.OnTK -= NhanTK;
        PlayerSurvival.OnLenBac -= NhanLenBac;
        PlayerSurvival.OnTran -= NhanTran;
        // Closing the card panel and hiding the aim indicator keeps neither left on screen while
        // disabled.
        DongThe();
        chiBao?.An();
    }

    /// <summary>
    /// Dựng đầy đủ một lần — an toàn dù gọi nhiều lần.
    /// </summary>
    void DungMoi()
    {
        if (daDung)
        {
            return;
        }
        daDung = true;
        DungNutTK();
        luyenVk = VongLuyen(nutDanh != null ? nutDanh.transform : null);
        luyenKn1 = VongLuyen(kn1 != null ? kn1.transform : null);
        luyenKn2 = VongLuyen(kn2 != null ? kn2.transform : null);
        chuBaoLon = Chu(khung, "TK_BaoLon", "", new Vector2(0.5f, 0.70f),
            new Vector2(1100f, 90f), 52f, GiaoDienChung.TD, tieuDe: true);
        chuBaoNho = Chu(khung, "TK_BaoNho", "", new Vector2(0.5f, 0.62f),
            new Vector2(900f, 60f), 34f, GiaoDienChung.KEM, tieuDe: true);
        chuBienCo = Chu(khung, "TK_BienCo", "", new Vector2(0.5f, 1.0f),
            new Vector2(620f, 40f), 22f, new Color(1.00f, 0.60f, 0.40f));
        chuBienCo.rectTransform.anchoredPosition = new Vector2(0f, -150f);
        // Chữ báo ẩn cho tới khi có gì để báo.
        chuBaoLon.enabled = chuBaoNho.enabled = false;
    }

    /// <summary>
    /// Nút Tuyệt Kỹ = nhân bản nút Kỹ năng 2, dời sang phải — cùng kiểu với các nút kỹ năng.
    /// </summary>
    void DungNutTK()
    {
        if (kn2 == null)
        {
            return;
        }

        // worldPositionStays false keeps the clone's local layout under the same parent as skill
        // 2.
        GameObject go = Instantiate(kn2.gameObject, kn2.transform.parent, false);
        go.name = "BtnTuyetKy";
        nutTK = (RectTransform)go.transform;

        // Sang phía bên phải, phía trên kỹ năng 2.
        nutTK.anchorMin = nutTK.anchorMax = new Vector2(1f, 0f);
        nutTK.pivot = new Vector2(0.5f, 0.5f);
        nutTK.sizeDelta = new Vector2(124f, 124f);
        nutTK.anchoredPosition = new Vector2(-104f, 362f);

        // Bỏ thành phần kéo nhắm của kỹ năng — sẽ gắn cái riêng bên dưới.
        foreach (SVNutKyNang n in go.GetComponents<SVNutKyNang>())
        {
            // Destroy is deferred to the end of the frame, so the old component still exists when
            // the new one is added below. keoTK always refers to the new one.
            Destroy(n);
        }
        Button nut = go.GetComponent<Button>();
        if (nut != null)
        {
            // RemoveAllListeners drops only listeners added at runtime, not persistent ones set in
            // the inspector. Skill 2's runtime click handler does not carry over to this button.
            nut.onClick.RemoveAllListeners();
        }

        Transform icon = go.transform.Find("Icon");
        iconTK = icon != null ? icon.GetComponent<Image>() : null;

        Transform nhan = go.transform.Find("Label");
        chuTK = nhan != null ? nhan.GetComponent<TextMeshProUGUI>() : null;
        if (chuTK != null)
        {
            chuTK.text = "TUYỆT KỸ";
            chuTK.fontSize = 18f;
        }

        // Dùng lại nền tối của kỹ năng 2 — che theo phần Nộ còn thiếu.
        Transform nen = go.transform.Find("MoKyNang2");
        phuNo = nen != null ? nen.GetComponent<Image>() : null;
        if (phuNo != null)
        {
            // Che từ trên xuống.
            phuNo.type = Image.Type.Filled;
            phuNo.fillMethod = Image.FillMethod.Vertical;
            phuNo.fillOrigin = (int)Image.OriginVertical.Top;
            phuNo.raycastTarget = false;
            phuNo.enabled = true;
        }

        // Không dùng lượt dùng.
        foreach (Transform t in go.transform)
        {
            if (t.name == "SoHoi")
            {
                // Destroy is deferred, so destroying children while iterating the transform does
                // not disturb the loop.
                Destroy(t.gameObject);
            }
        }

        // Viền Nộ — vòng tròn quanh nút.
        vongNo = VongLuyen(go.transform, 10f);
        if (vongNo != null)
        {
            vongNo.color = new Color(1.00f, 0.45f, 0.20f, 1f);
        }

        // The release callback ignores the slot number. A drag shorter than 0.01 falls back to the
        // facing direction in BamTK.
        keoTK = go.AddComponent<SVNutKyNang>();
        keoTK.o = TkNut;
        keoTK.KhiNha = (o, keo) => BamTK(keo);

        // Stays hidden until NhanTK finds an assigned skill.
        go.SetActive(false);
    }

    /// <summary>
    /// Bấm hoặc nhả tuyệt kỹ. Keo rỗng = đánh về hướng đang nhìn.
    /// </summary>
    void BamTK(Vector2 keo)
    {
        SurvivalFighter sf = SurvivalFighter.Local;
        // Does nothing with no assigned skill, once it has been used this match, or with no local
        // fighter.
        if (sf == null || string.IsNullOrEmpty(PlayerSurvival.TuyetKyCuoi) || PlayerSurvival.TkDaDungCuoi)
        {
            return;
        }

        // Chưa đầy — từ chối tại chỗ, không gửi.
        if (no < MucNo - 0.01f)
        {
            GameNotice.Show(
                string.Format("Nộ chưa đầy ({0:0}/{1:0}) — đánh nhau để nạp!", no, MucNo),
                GameNotice.Kind.Info);
            return;
        }

        // A drag below 0.01 in length counts as a tap.
        Vector2 huong = keo.sqrMagnitude < 1e-4f ? HuongMacDinh() : keo;
        sf.CmdTuyetKy(huong);
    }

    static Vector2 HuongMacDinh()
    {
        // Hướng đang nhìn trên HUD; không có thì đánh xuống dưới.
        Vector2 nhin = SurvivalHUD.HuongNhin;
        // Facing vectors shorter than 0.1 count as no facing.
        return nhin.sqrMagnitude > 1e-2f ? nhin.normalized : Vector2.down;
    }

    // ================================================================
    //  PHÍM TẮT
    // ================================================================

    public void PhimTat()
    {
        // GetKeyDown is true only on the press frame, so holding R casts once. The zero vector
        // selects the facing direction.
        if (Input.GetKeyDown(KeyCode.R))
        {
            BamTK(Vector2.zero);
        }
    }

    // ================================================================
    //  NỘ & NÚT TUYỆT KỸ
    // ================================================================

    void NhanNo(float n)
    {
        no = n;
    }

    void NhanTK(string ma, bool dungRoi)
    {
        if (nutTK == null)
        {
            return;
        }

        // Chưa trao tuyệt kỹ thì không hiện nút.
        SVTuyetKy tk = SurvivalTuyetKy.Tra(ma);
        // Without a matching skill for ma, the button is hidden.
        nutTK.gameObject.SetActive(tk != null);
        if (tk == null)
        {
            return;
        }

        if (iconTK != null)
        {
            Sprite icon = SurvivalTuyetKy.Icon(ma);
            iconTK.sprite = icon;
            iconTK.enabled = icon != null;
            // Đã dùng trong trận: xám lại — không phải ẩn biến mất.
            iconTK.color = dungRoi ? new Color(0.45f, 0.45f, 0.45f, 1f) : Color.white;
        }

        if (chuTK != null)
        {
            chuTK.text = dungRoi ? "ĐÃ DÙNG" : tk.ten.ToUpper();
        }

        // Đang chọn thẻ mà tuyệt kỹ đã được trao thì thu bảng lại.
        if (bangThe != null && bangThe.gameObject.activeSelf && !daChon)
        {
            daChon = true;
            StartCoroutine(DongTheSau(0.6f));
        }
    }

    void Update()
    {
        // ---- nút: viền Nộ đầy rồi thì rực lên ----
        if (nutTK != null && nutTK.gameObject.activeSelf)
        {
            SurvivalFighter sf = SurvivalFighter.Local;
            bool laHon = sf != null && sf.laHon.Value;
            bool dungRoi = PlayerSurvival.TkDaDungCuoi;

            float ti = Mathf.Clamp01(no / MucNo);
            // Ready only when unused, at least 99.9% full and not laHon. Anything else keeps the
            // cover on and stops the pulse.
            bool ready = !dungRoi && ti >= 0.999f && !laHon;

            // Nền tối che khi chưa sẵn sàng / phủ kín khi đã dùng.
            if (phuNo != null)
            {
                phuNo.enabled = !ready;
                // The cover hides the missing share from the top down. At 40 Rage it covers 0.6 of
                // the button; once used it covers all of it.
                phuNo.fillAmount = dungRoi ? 1f : 1f - ti;
            }

            // Viền Nộ nối thêm theo chiều kim đồng hồ từ 12 giờ.
            if (vongNo != null)
            {
                vongNo.fillAmount = dungRoi ? 0f : ti;
                // Sin at 8 rad/s swings between the two oranges about every 0.79 s.
                Color c = ready
                    ? Color.Lerp(new Color(1f, 0.55f, 0.15f), new Color(1f, 0.95f, 0.50f), 0.5f + 0.5f * Mathf.Sin(Time.time * 8f))
                    : new Color(1f, 0.45f, 0.20f, 0.9f);
                vongNo.color = c;
            }

            // Đầy rồi thì thở nhẹ — để biết nên bấm.
            float s = ready ? 1f + 0.05f * Mathf.Sin(Time.time * 7f) : 1f;
            nutTK.localScale = new Vector3(s, s, 1f);

            VeChiBao();
        }

        // ---- bảo lớn dần mờ ----
        if (chuBaoLon != null && chuBaoLon.enabled)
        {
            float con = hetBaoLon - Time.time;
            if (con <= 0f)
            {
                chuBaoLon.enabled = false;
            }
            else
            {
                Color c = chuBaoLon.color;
                // Opacity stays full until the last 0.5 s, then fades linearly. With 0.25 s left,
                // alpha is 0.5. This uses scaled Time.time, unlike the unscaled coroutines.
                c.a = Mathf.Clamp01(con / 0.5f);
                chuBaoLon.color = c;
            }
        }
        if (chuBaoNho != null && chuBaoNho.enabled)
        {
            float con = hetBaoNho - Time.time;
            if (con <= 0f)
            {
                chuBaoNho.enabled = false;
            }
            else
            {
                Color c = chuBaoNho.color;
                c.a = Mathf.Clamp01(con / 0.5f);
                chuBaoNho.color = c;
            }
        }
    }

    // ================================================================
    //  CHỈ BÁO NHẮM — chỉ hiện khi đang giữ nút
    // ================================================================

    void VeChiBao()
    {
        if (keoTK == null || !keoTK.DangNham || SurvivalFighter.Local == null)
        {
            chiBao?.An();
            return;
        }
        SVTuyetKy tk = SurvivalTuyetKy.Tra(PlayerSurvival.TuyetKyCuoi);
        if (tk == null)
        {
            chiBao?.An();
            return;
        }

        // NhamDiem and NhamHuong aim explicitly. Any other skill with a radius above zero draws
        // around the caster. With neither, nothing is drawn.
        SurvivalSkillIndicator.Kieu kieu = tk.nham == SVNhamTK.NhamDiem
            ? SurvivalSkillIndicator.Kieu.NhamDiem
            : tk.nham == SVNhamTK.NhamHuong
                ? SurvivalSkillIndicator.Kieu.NhamHuong
                : tk.tam > 0f
                    ? SurvivalSkillIndicator.Kieu.TuThan
                    : SurvivalSkillIndicator.Kieu.Khong;
        if (kieu == SurvivalSkillIndicator.Kieu.Khong)
        {
            chiBao?.An();
            return;
        }

        if (chiBao == null)
        {
            chiBao = new GameObject("SV_ChiBaoTuyetKy").AddComponent<SurvivalSkillIndicator>();
        }
        Vector2 kh = keoTK.HuongNham;
        Vector2 huong = kh.sqrMagnitude < 1e-4f ? HuongMacDinh() : kh.normalized;
        // Chiều dài chỉ báo theo độ kéo stick.
        float xa = kh.sqrMagnitude < 1e-4f ? 1f : Mathf.Clamp01(kh.magnitude);
        Vector2 chan = SurvivalFighter.Local.transform.position;
        // The radius is at least 1, so a zero radius still draws something.
        chiBao.Ve(kieu, chan, huong, xa, Mathf.Max(1f, tk.tam));
    }

    /// <summary>
    /// Vòng bao quanh nút: rìa nở ra ngoài nút, tô theo chiều kim đồng hồ từ 12 giờ.
    /// </summary>
    Image VongLuyen(Transform nut, float noiRa = 6f)
    {
        if (nut == null)
        {
            return null;
        }
        Transform goc = nut.Find("VanhTron");
        GameObject go;

        if (goc != null)
        {
            go = Instantiate(goc.gameObject, nut, false);   // copy vành có sẵn
        }
        else
        {
            // Chưa có vành: dựng tạm
            go = new GameObject("VongLuyen", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(nut, false);
        }

        go.name = "VongLuyen";
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // The ring extends noiRa past each edge: a 124 px button with noiRa 10 gets a 144 px ring.
        rt.offsetMin = new Vector2(-noiRa, -noiRa);
        rt.offsetMax = new Vector2(noiRa, noiRa);

        Image v = go.GetComponent<Image>();
        v.type = Image.Type.Filled;
        v.fillMethod = Image.FillMethod.Radial360;
        v.fillOrigin = (int)Image.Origin360.Top;
        v.fillClockwise = true;
        v.fillAmount = 0f;
        v.raycastTarget = false;
        // Moved to the end so the ring draws over the button's other children.
        go.transform.SetAsLastSibling();
        return v;
    }

    /// <summary>Vẽ lại các vòng luyện khi đồ đổi — lên bậc, đổi vũ khí, đổi kỹ năng.</summary>
    public void CapNhatTui(SVTuiMsg tui)
    {
        // Clamps the held-weapon index into the array, so a stale index still points at a real
        // weapon.
        int o = tui.vuKhi != null && tui.vuKhi.Length > 0
            ? Mathf.Clamp(tui.oVuKhiDangCam, 0, tui.vuKhi.Length - 1)
            : 0;
        VeLuyen(luyenVk, tui.vuKhi != null && tui.vuKhi.Length > o ? tui.vuKhi[o] : new SVMonMsg { ma = "" });
        VeLuyen(luyenKn1, tui.kyNang != null && tui.kyNang.Length > 0 ? tui.kyNang[0] : new SVMonMsg { ma = "" });
        VeLuyen(luyenKn2, tui.kyNang != null && tui.kyNang.Length > 1 ? tui.kyNang[1] : new SVMonMsg { ma = "" });
    }

    /// <summary>
    /// Điền một vòng luyện: tới trần thì vòng đầy; còn lại tô theo tiến độ, mang màu bậc sau.
    /// </summary>
    static void VeLuyen(Image vong, SVMonMsg m)
    {
        if (vong == null)
        {
            return;
        }
        if (m.Rong)
        {
            vong.enabled = false;
            return;
        }
        SVMon g = SurvivalCatalog.Tra(m.ma);
        // The next tier is computed as bac + 1.
        SVBac da = (SVBac)m.bac;
        float nguong = SurvivalConfig.NguongLuyen(g, da);
        if (nguong <= 0f)
        {
            // Không còn luyện được — vòng đầy, chỉ hiện từ bậc Tiên trở lên.
            vong.enabled = (int)da >= (int)SVBac.Co;
            vong.fillAmount = 1f;
            vong.color = new Color(SurvivalConfig.MauCuaBac(SVBac.Co).r, SurvivalConfig.MauCuaBac(SVBac.Co).g, SurvivalConfig.MauCuaBac(SVBac.Co).b, 0.55f);
            return;
        }
        vong.enabled = true;
        // Progress toward the next tier: 30 of 120 fills a quarter of the ring, in the next tier's
        // colour.
        vong.fillAmount = Mathf.Clamp01(m.luyen / nguong);
        vong.color = SurvivalConfig.MauCuaBac((SVBac)(m.bac + 1)); // tiến vào màu bậc sau
    }

    /// <summary>
    /// Bảo lớn khi món đồ lên bậc — kèm mô tả thuộc tính mới nếu có.
    /// </summary>
    void NhanLenBac(string ma, byte bac)
    {
        SVMon g = SurvivalCatalog.Tra(ma);
        if (g == null)
        {
            return;
        }
        SVBac b = (SVBac)bac;
        string ten = SurvivalThucTinh.TenDangHienTai(ma, b);

        // "Thức tỉnh" là biến hình — bảo đúng vậy, đừng giả vờ như vừa "lên bậc".
        string bao = bac >= (byte)SVBac.Co
            ? g.ten.ToUpper() + " — THỨC TỈNH!"
            : bac >= (byte)SVBac.Hiem
                ? g.ten.ToUpper() + " — BIẾN CHIÊU!"
                : g.ten + " lên bậc " + SurvivalConfig.TenBac(b);
        BaoLon(bao, SurvivalConfig.MauCuaBac(b), 2.2f);
        if (!string.IsNullOrEmpty(ten))
        {
            // Thức tỉnh / biến chiêu đều thêm thuộc tính mới — nói ra giá trị, đừng tên suông.
            string moTa = MoTaDang(ma, b);
            BaoNho(ten + " — " + moTa, 3f);
        }
        GameAudioManager.Play(bac >= (byte)SVBac.Hiem ? "level_up" : "upgrade_success", 1f, 1f);

        // Icon của chính nó phát ánh sáng — vũ khí hay kỹ năng đều được.
        Image icon = TimIconCua(ma, g);
        if (icon != null)
        {
            StartCoroutine(IconLoe(icon, SurvivalThucTinh.BoAnhLoe(ma), b));
        }
    }

    /// <summary>
    /// Mô tả thuộc tính mới đạt được — dưới bậc Tiên lấy dạng hiếm, từ bậc Tiên lấy dạng cổ.
    /// </summary>
    static string MoTaDang(string ma, SVBac bac)
    {
        SurvivalThucTinh.Dang d = (int)bac < (int)SVBac.Co
            ? SurvivalThucTinh.DangHiem(ma)
            : SurvivalThucTinh.DangCo(ma);
        // Falls back to an empty description when the form has none.
        return d.moTa ?? "";
    }

    /// <summary>Icon trong nút — vũ khí thì ở nút đánh, kỹ năng ở kn1/kn2.</summary>
    Image TimIconCua(string ma, SVMon g)
    {
        if (g.loai == SVLoai.VuKhi && nutDanh != null)
        {
            return TimCon(nutDanh.transform, "Icon");
        }
        SVTuiMsg tui = PlayerSurvival.TuiCuoi;
        if (tui.kyNang != null)
        {
            if (tui.kyNang.Length > 0 && tui.kyNang[0].ma == ma && kn1 != null)
            {
                return TimCon(kn1.transform, "Icon");
            }
            if (tui.kyNang.Length > 1 && tui.kyNang[1].ma == ma && kn2 != null)
            {
                return TimCon(kn2.transform, "Icon");
            }
        }
        // Null when the item is in none of the buttons' slots, so no flash is played.
        return null;
    }

    static Image TimCon(Transform t, string ten)
    {
        Transform c = t.Find(ten);
        return c != null ? c.GetComponent<Image>() : null;
    }

    /// <summary>
    /// Icon phát ánh sáng đúng bậc: phồng lên, chạy bộ ảnh loé (hoặc nhuộm màu bậc), rồi trả lại như cũ.
    /// </summary>
    static IEnumerator IconLoe(Image icon, string boLoe, SVBac bac)
    {
        Sprite goc = icon.sprite;
        Sprite[] khung = string.IsNullOrEmpty(boLoe) ? null : SurvivalSpriteFx.Bo(boLoe);
        Vector3 coGoc = icon.rectTransform.localScale;
        float t0 = Time.unscaledTime;
        while (icon != null && Time.unscaledTime - t0 < 1.1f)
        {
            float tien = (Time.unscaledTime - t0) / 1.1f;
            // Phồng lên rồi về cỡ cũ — một cái hích, không rung.
            float mo = 1f + 0.35f * Mathf.Sin(Mathf.Clamp01(tien * 2f) * Mathf.PI);
            icon.rectTransform.localScale = coGoc * mo;
            if (khung != null)
            {
                // Frame index follows progress, capped at the last frame. With 8 frames at the
                // halfway point it shows frame 4.
                icon.sprite = khung[Mathf.Min(khung.Length - 1, Mathf.FloorToInt(tien * khung.Length))];
            }
            else
            {
                icon.color = Color.Lerp(SurvivalConfig.MauCuaBac(bac), Color.white, tien);
            }
            yield return null;
        }
        // If the icon was destroyed mid-run, nothing is restored.
        if (icon == null)
        {
            yield break;
        }
        icon.rectTransform.localScale = coGoc;
        // Colour is reset to white, not to the colour the icon had before.
        icon.color = Color.white;
        icon.sprite = goc;
    }

    // ================================================================
    //  BẢO  TUYỆT KỸ  &  BẢO LỚN
    // ================================================================

    /// <summary>Báo Tuyệt Kỹ vừa tung — truyền thuyết thì chữ to cả bàn đều thấy.</summary>
    public static void BaoTuyetKy(string nguoi, string ma, SVDoHiemTK doHiem, bool laCuaToi)
    {
        SurvivalTuyetKyUI ui = Instance;
        // Static entry point. It is a no-op while no instance exists.
        if (ui == null)
        {
            return;
        }
        SVTuyetKy tk = SurvivalTuyetKy.Tra(ma);
        if (tk == null)
        {
            return;
        }

        // Legendary skills are announced large to every player. Other rarities are announced
        // small, and only to their caster.
        if (doHiem == SVDoHiemTK.TruyenThuyet)
        {
            ui.BaoLon(
                laCuaToi
                    ? tk.ten.ToUpper() + "!"
                    : nguoi + " dùng " + tk.ten.ToUpper() + "!",
                SurvivalTuyetKy.MauDoHiem(doHiem),
                2.6f);
            GameAudioManager.Play("gong", 1f, 1f);
        }
        else if (laCuaToi)
        {
            // Kỹ thường không cướp sân khấu của người khác.
            ui.BaoNho("Tuyệt Kỹ: " + tk.ten + "!", 2f);
            GameAudioManager.Play("sparkle", 1f, 1f);
        }
    }

    void BaoLon(string chu, Color mau, float giay)
    {
        if (chuBaoLon == null)
        {
            return;
        }
        chuBaoLon.text = chu;
        // Forces full opacity, since the fade in Update may have left alpha low.
        mau.a = 1f;
        chuBaoLon.color = mau;
        chuBaoLon.enabled = true;
        hetBaoLon = Time.time + giay;
        StartCoroutine(NayChu(chuBaoLon.rectTransform));
    }

    void BaoNho(string chu, float giay)
    {
        if (chuBaoNho == null)
        {
            return;
        }
        chuBaoNho.text = chu;
        chuBaoNho.color = GiaoDienChung.KEM;
        chuBaoNho.enabled = true;
        hetBaoNho = Time.time + giay;
    }

    static IEnumerator NayChu(RectTransform rt)
    {
        float t0 = Time.unscaledTime;
        while (rt != null && Time.unscaledTime - t0 < 0.3f)
        {
            float tien = (Time.unscaledTime - t0) / 0.3f;
            // Ease-out from 1.6× to 1× over 0.3 s. Halfway through, the scale is 1.15.
            float muc = Mathf.Lerp(1.6f, 1f, 1f - (1f - tien) * (1f - tien));
            rt.localScale = new Vector3(muc, muc, 1f);
            yield return null;
        }
        if (rt != null)
        {
            rt.localScale = Vector3.one;
        }
    }

    // ================================================================
    //  BIẾN CỐ TRẬN
    // ================================================================

    void NhanTran(SVTranMsg m)
    {
        // Starts at 255 so the first match message always updates the text. Repeats of the same
        // event are ignored.
        if (chuBienCo == null || m.bienCo == bienCoDaBao)
        {
            return;
        }
        bienCoDaBao = m.bienCo;
        SVBienCo b = (SVBienCo)m.bienCo;
        // Khong clears the line instead of hiding it.
        chuBienCo.text = b == SVBienCo.Khong
            ? ""
            : "⚡ " + SurvivalTuyetKy.TenBienCo(b) + ": " + SurvivalTuyetKy.MoTaBienCo(b);
    }

    // ================================================================
    //  PHẦN THƯỞNG THẺ
    // ================================================================

    void NhanThe(string[] ma)
    {
        // An empty or null offer leaves any current panel as it is.
        if (ma == null || ma.Length == 0)
        {
            return;
        }
        theDangChon = ma;
        daChon = false;
        DungBangThe();
        StartCoroutine(LatThe());
    }

    void DungBangThe()
    {
        // A new card offer replaces any panel still open.
        DongThe();

        RectTransform nen = Hop(khung, "TK_BangThe", Vector2.zero, Vector2.zero);
        nen.anchorMin = Vector2.zero;
        nen.anchorMax = Vector2.one;
        nen.offsetMin = nen.offsetMax = Vector2.zero;
        Image phu = nen.gameObject.AddComponent<Image>();
        phu.color = new Color(0f, 0f, 0f, 0.55f);
        phu.raycastTarget = false;
        bangThe = nen;

        GiaoDienChung.Chu(nen, "TieuDe", "CHỌN TUYỆT KỸ CHO TRẬN NÀY",
            new Vector2(0f, 300f), new Vector2(1100f, 80f), 46f, GiaoDienChung.TD,
            TextAlignmentOptions.Center, tieuDe: true);
        GiaoDienChung.Chu(nen, "Phu", "Dùng được MỘT lần — đánh nhau để nạp đầy Nộ rồi bấm nút Tuyệt Kỹ (phím R)",
            new Vector2(0f, 240f), new Vector2(1100f, 50f), 24f, GiaoDienChung.KEM,
            TextAlignmentOptions.Center);

        the.Clear();
        for (int i = 0; i < theDangChon.Length; i++)
        {
            // Các thẻ xếp ngang, cách đều quanh giữa màn hình.
            float x = (i - (theDangChon.Length - 1) * 0.5f) * 330f;
            the.Add(DungMotThe(nen, i, theDangChon[i], new Vector2(x, -20f)));
        }
    }

    RectTransform DungMotThe(Transform cha, int i, string ma, Vector2 tam)
    {
        SVTuyetKy tk = SurvivalTuyetKy.Tra(ma);
        RectTransform the = Hop(cha, "The_" + i, tam, new Vector2(280f, 400f));

        // Ảnh khung thẻ — úp mặt lưng (the_sau) trước, lật ra mới lộ nội dung.
        Image khungAnh = the.gameObject.AddComponent<Image>();
        khungAnh.sprite = Resources.Load<Sprite>("SurvivalTuyetKy/the_sau");
        khungAnh.preserveAspect = true;
        khungAnh.raycastTarget = true;

        Button nut = the.gameObject.AddComponent<Button>();
        // Copy the loop index: a lambda that captured i would see the loop's final value, so every
        // card would report the wrong choice.
        int chiSo = i;
        nut.onClick.AddListener(() => ChonThe(chiSo));

        // Mặt trước — icon, tên, độ hiếm, mô tả.
        RectTransform truoc = Hop(the, "MatTruoc", Vector2.zero, new Vector2(280f, 400f));
        Image anh = GiaoDienChung.Anh(truoc, "Icon", new Vector2(0f, 48f), new Vector2(150f, 150f),
            SurvivalTuyetKy.Icon(ma), Color.white);
        anh.preserveAspect = true;
        Color mau = tk != null ? SurvivalTuyetKy.MauDoHiem(tk.doHiem) : Color.white;
        GiaoDienChung.Chu(truoc, "Ten", tk != null ? tk.ten : ma,
            new Vector2(0f, -54f), new Vector2(230f, 44f), 28f, mau, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(truoc, "DoHiem", tk != null ? SurvivalTuyetKy.TenDoHiem(tk.doHiem) : "",
            new Vector2(0f, -88f), new Vector2(230f, 28f), 18f, mau, TextAlignmentOptions.Center);
        TextMeshProUGUI moTa = GiaoDienChung.Chu(truoc, "MoTa", tk != null ? tk.moTa : "",
            new Vector2(0f, -250f), new Vector2(300f, 150f), 18f, GiaoDienChung.KEM,
            TextAlignmentOptions.Top);
        moTa.enableAutoSizing = true;
        moTa.fontSizeMin = 12f;
        moTa.fontSizeMax = 18f;
        truoc.gameObject.SetActive(false);     // lộ ra lúc lật thẻ

        return the;
    }

    /// <summary>Lật lần lượt: thu hẹp → đổi khung theo độ hiếm, hiện mặt trước → phóng ra.</summary>
    IEnumerator LatThe()
    {
        // Realtime waits keep the flip running while timeScale is 0. Each card takes 0.14 s to
        // shrink, 0.14 s to grow and then pauses 0.18 s. Three cards finish about 1.73 s after the
        // first delay.
        yield return new WaitForSecondsRealtime(0.35f);
        for (int i = 0; i < the.Count; i++)
        {
            RectTransform th = the[i];
            if (th == null)
            {
                // The panel was closed, so stop flipping the remaining cards.
                yield break;
            }
            SVTuyetKy tk = SurvivalTuyetKy.Tra(theDangChon[i]);
            string khungTen = tk == null
                ? "the_pt"
                : tk.doHiem == SVDoHiemTK.TruyenThuyet ? "the_tt"
                : tk.doHiem == SVDoHiemTK.Hiem ? "the_hiem" : "the_pt";

            float t0 = Time.unscaledTime;
            while (th != null && Time.unscaledTime - t0 < 0.14f)
            {
                th.localScale = new Vector3(1f - (Time.unscaledTime - t0) / 0.14f, 1f, 1f);
                yield return null;
            }
            if (th == null)
            {
                yield break;
            }

            // Đúng giữa lúc gầy nhất thì đổi — mắt người không kịp nhận khung trước.
            th.GetComponent<Image>().sprite = Resources.Load<Sprite>("SurvivalTuyetKy/" + khungTen);
            Transform truoc = th.Find("MatTruoc");
            if (truoc != null)
            {
                truoc.gameObject.SetActive(true);
            }

            t0 = Time.unscaledTime;
            while (th != null && Time.unscaledTime - t0 < 0.14f)
            {
                th.localScale = new Vector3((Time.unscaledTime - t0) / 0.14f, 1f, 1f);
                yield return null;
            }
            if (th != null)
            {
                th.localScale = Vector3.one;
            }
            GameAudioManager.Play(tk != null && tk.doHiem == SVDoHiemTK.TruyenThuyet ? "sparkle" : "card_flip", 1f, 1f);
            yield return new WaitForSecondsRealtime(0.18f);
        }
    }

    void ChonThe(int i)
    {
        // Only one pick is sent per offer, even if the player clicks again during the close delay.
        if (daChon || theDangChon == null)
        {
            return;
        }
        daChon = true;
        // Sends the card's index in the current offer, not its skill code.
        PlayerSurvival.Local?.CmdChonTK(i);

        // Thẻ được chọn nổi lên, các thẻ kia mờ bớt.
        for (int k = 0; k < the.Count; k++)
        {
            if (the[k] == null)
            {
                continue;
            }
            the[k].localScale = k == i ? new Vector3(1.12f, 1.12f, 1f) : new Vector3(0.9f, 0.9f, 1f);
            foreach (Graphic g in the[k].GetComponentsInChildren<Graphic>())
            {
                Color c = g.color;
                c.a = k == i ? 1f : 0.35f;
                g.color = c;
            }
        }
        StartCoroutine(DongTheSau(0.8f));
    }

    IEnumerator DongTheSau(float giay)
    {
        yield return new WaitForSecondsRealtime(giay);
        DongThe();
    }

    void DongThe()
    {
        if (bangThe != null)
        {
            Destroy(bangThe.gameObject);
        }
        // The field is cleared at once although Destroy is deferred, so DangChonThe turns false
        // immediately.
        bangThe = null;
        the.Clear();
    }

    /// <summary>Đang trong bảng chọn thẻ — nút đánh thường phải khoá lại kẻo nhầm.</summary>
    public bool DangChonThe => bangThe != null;

    // ================================================================
    //  DỰNG UI
    // ================================================================

    static RectTransform Hop(Transform cha, string ten, Vector2 tam, Vector2 co)
    {
        return GiaoDienChung.Hop(cha, ten, tam, co);
    }

    static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 neo,
        Vector2 co, float coChu, Color mau, bool tieuDe = false)
    {
        TextMeshProUGUI t = GiaoDienChung.Chu(cha, ten, chu, Vector2.zero, co, coChu, mau,
            TextAlignmentOptions.Center, tieuDe);
        RectTransform rt = t.rectTransform;
        // Overrides the helper's placement: anchors go to neo with zero offset, so callers
        // position the text by anchor.
        rt.anchorMin = rt.anchorMax = neo;
        rt.anchoredPosition = Vector2.zero;
        t.outlineWidth = 0.18f;
        t.outlineColor = new Color(0f, 0f, 0f, 0.85f);
        return t;
    }
}
