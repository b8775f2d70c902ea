/*
 * A networked character figure with two halves. The server half moves the figure each frame: a
 * pull, a push or walking, in that order. It copies the matching player record from
 * SurvivalMatchManager into SyncVars and passes client commands on to the match manager, keyed by
 * the account in taiKhoan. The client half reads those SyncVars every frame to drive the body
 * animation, the held weapon, the health bar and visibility, and plays effects sent by RPC.
 * SrvKhoiTao must run first: until taiKhoan is set and registered, NhipServer finds no record and
 * does nothing.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Hình nhân vật trong trận Sương Quên (prefab nhanVatPrefab, của người chơi).
/// Server đi lại, bị đẩy, bị kéo và nhận lệnh; mọi luật nằm ở SurvivalMatchManager.
/// Máy khách vẽ hoạt ảnh, vũ khí cầm tay và hiệu ứng server gửi xuống.
/// </summary>
public class SurvivalFighter : NetworkBehaviour
{
    /// <summary>Nhân vật của người chơi trên máy này.</summary>
    public static SurvivalFighter Local { get; private set; }
    /// <summary>Các nhân vật đang có trên máy khách này.</summary>
    public static readonly List<SurvivalFighter> TrenMayKhach = new List<SurvivalFighter>();

    [Header("Hình")]
    [Tooltip("Ảnh thân. Để trống thì lấy SpriteRenderer trên chính object.")]
    public SpriteRenderer anhThan;
    [Tooltip("Chữ tên trên đầu.")]
    public TMPro.TextMeshPro chuTen;

    /// <summary>
    /// Account key for Tran.Lay and for every call into the match manager; empty until SrvKhoiTao
    /// sets it.
    /// </summary>
    public readonly SyncVar<string> taiKhoan = new SyncVar<string>("");
    public readonly SyncVar<string> tenHienThi = new SyncVar<string>("");
    public readonly SyncVar<byte> mauNhanVat = new SyncVar<byte>(1);
    public readonly SyncVar<bool> laHon = new SyncVar<bool>(false);
    public readonly SyncVar<bool> tangHinh = new SyncVar<bool>(false);
    public readonly SyncVar<string> vuKhiCam = new SyncVar<string>("");
    public readonly SyncVar<byte> bacCam = new SyncVar<byte>(0);
    /// <summary>
    /// Base pose code plus a facing value of 0–3 from Huong4, built in TrangThaiServer.
    /// </summary>
    public readonly SyncVar<byte> trangThai = new SyncVar<byte>(SurvivalVisual.DUNG);
    /// <summary>
    /// Health as a fraction from 0 to 1, shown by the health bar.
    /// </summary>
    public readonly SyncVar<float> mau01 = new SyncVar<float>(1f);

    // Server
    private Vector2 huongDi;
    private Vector2 huongNhin = Vector2.down;
    /// <summary>
    /// Push distance still owed. A push of 3.2 queues 3.2 / 1.6 = 2 units of travel.
    /// </summary>
    private Vector2 dayCon;                 // quãng bị đẩy còn lại
    private bool dangKeo;
    private Vector2 keoDen;
    /// <summary>
    /// keoBatDau is the Time.time at which the pull starts moving.
    /// </summary>
    private float keoToc, keoBatDau;
    private byte kieuDien;
    /// <summary>
    /// End times for the attack pose and the hit pose, and the next time the nearby-drops list is
    /// sent.
    /// </summary>
    private float hetDien, hetTrung, hanGuiDoRoi;

    // Máy khách
    private SurvivalVisual hinhAnh;
    private SurvivalVuKhiCam tay;
    private SurvivalWorldBar thanhMau;

    private const float HE_DAY = 1.6f;      // lực đẩy 1.6 = một mét
    /// <summary>
    /// Body radius passed to SurvivalVaCham.Truot when sliding along walls.
    /// </summary>
    private const float BAN_KINH_THAN = 0.34f;

    private SurvivalMatchManager Tran => SurvivalMatchManager.Instance;

    #region Server

    /// Dựng hình cho một người vừa vào trận và báo trận biết hình này là của ai.
    [Server]
    public void SrvKhoiTao(string tk, string ten, int mauNv, float mau, float mauToiDa)
    {
        taiKhoan.Value = tk ?? "";
        tenHienThi.Value = ten ?? "";
        // The clamp runs before the byte cast, so 9 becomes 5 and 0 becomes 1.
        mauNhanVat.Value = (byte)Mathf.Clamp(mauNv, 1, 5);
        // A zero max health shows a full bar; 30 of 120 gives 0.25.
        mau01.Value = mauToiDa > 0f ? Mathf.Clamp01(mau / mauToiDa) : 1f;
        laHon.Value = false;
        Tran?.DangKyHinh(tk, this);
    }

    [Server]
    public void SrvDay(Vector2 luc)
    {
        // A new push adds to any distance still owed instead of replacing it.
        dayCon += luc / HE_DAY;
    }

    /// Kéo tới điểm den với tốc toc, sau tre giây (thời gian móc bay).
    [Server]
    public void SrvKeoToi(Vector2 den, float toc, float tre)
    {
        dangKeo = true;
        keoDen = den;
        // A speed floor of 0.1 keeps a zero or negative speed from leaving the pull stuck.
        keoToc = Mathf.Max(0.1f, toc);
        keoBatDau = Time.time + Mathf.Max(0f, tre);
        // Any pending push is dropped, since NhipServer checks the pull before the push anyway.
        dayCon = Vector2.zero;
    }

    /// Thôi mọi cú đẩy/kéo đang dở (trước khi dịch chuyển hẳn).
    [Server]
    public void SrvThoiKeo()
    {
        dangKeo = false;
        dayCon = Vector2.zero;
    }

    [Server]
    public void SrvDienDon(byte kieu, float giay)
    {
        kieuDien = kieu;
        // The pose always lasts between 0.12 and 0.6 seconds.
        hetDien = Time.time + Mathf.Clamp(giay, 0.12f, 0.6f);
    }

    [Server]
    public void SrvDienTrung()
    {
        hetTrung = Time.time + 0.2f;
    }

    [Server]
    public void SrvHoaHon()
    {
        laHon.Value = true;
        tangHinh.Value = false;
        // Clearing the walk direction keeps old input from carrying the ghost onward.
        SrvThoiKeo();
        huongDi = Vector2.zero;
        trangThai.Value = SurvivalVisual.HON;
    }

    private void Update()
    {
        if (IsServerInitialized) NhipServer(Time.deltaTime);
    }

    private void NhipServer(float buoc)
    {
        // With no record (not registered, or no match), the figure neither moves nor syncs.
        var n = Tran != null ? Tran.Lay(taiKhoan.Value) : null;
        if (n == null) return;
        Vector2 tu = transform.position;
        Vector2 den = tu;
        // Ghosts and DangBongMa skip wall sliding and land exactly on the target point.
        bool xuyen = n.laHon || n.DangBongMa;
        bool diChuyen = false;
        // Only one motion runs per frame. While a pull waits out its delay, den stays at tu, so
        // push and walking are ignored too.
        if (dangKeo)
        {
            if (Time.time >= keoBatDau)
            {
                den = Vector2.MoveTowards(tu, keoDen, keoToc * buoc);
            }
        }
        else if (dayCon.sqrMagnitude > 1e-4f)
        {
            // Each frame takes the fraction 1 − e^(−12·dt) of the push still owed, about 18% at 60
            // fps, so the push eases out and its full distance is still covered.
            var buocDay = dayCon * (1f - Mathf.Exp(-12f * buoc));
            dayCon -= buocDay;
            den = tu + buocDay;
        }
        else if (huongDi.sqrMagnitude > 1e-4f && !n.DangTroi && !n.DangChoang && Time.time >= n.hetGong)
        {
            float toc = n.laHon ? SurvivalConfig.HON_TOC_BAY : n.TocChay();
            // huongDi has length at most 1, so partial input means slower walking.
            den = tu + huongDi * toc * buoc;
            diChuyen = true;
        }
        if (den != tu) transform.position = xuyen ? den : SurvivalVaCham.Truot(tu, den, BAN_KINH_THAN);
        if (dangKeo && Time.time >= keoBatDau)
        {
            Vector2 thuc = transform.position;
            // The pull ends on reaching keoDen, or when the wall slide stopped short of this
            // frame's step, meaning the figure is blocked.
            if ((thuc - keoDen).sqrMagnitude < 1e-4f || (thuc - den).sqrMagnitude > 1e-4f) dangKeo = false;
        }

        // Đồng bộ những gì máy khách cần vẽ
        if (laHon.Value != n.laHon) laHon.Value = n.laHon;
        if (tangHinh.Value != n.DangTangHinh) tangHinh.Value = n.DangTangHinh;
        var vk = n.VuKhiDangCam();
        string ma = vk != null ? vk.ma : "";
        if (vuKhiCam.Value != ma) vuKhiCam.Value = ma;
        byte bac = vk != null ? (byte)vk.bac : (byte)0;
        if (bacCam.Value != bac) bacCam.Value = bac;
        float ti = n.mauToiDa > 0f ? Mathf.Clamp01(n.mau / n.mauToiDa) : 0f;
        // Changes under 0.005 are not resent.
        if (Mathf.Abs(mau01.Value - ti) > 0.005f) mau01.Value = ti;
        byte tt = TrangThaiServer(n, diChuyen);
        if (trangThai.Value != tt) trangThai.Value = tt;

        // Every 0.25 seconds the owner alone receives the list of nearby drops.
        if (Owner != null && Owner.IsValid && Time.time >= hanGuiDoRoi)
        {
            hanGuiDoRoi = Time.time + 0.25f;
            TargetDoRoi(Owner, Tran.DoRoiGan(transform.position).ToArray());
        }
    }

    private byte TrangThaiServer(SVNguoiChoi n, bool diChuyen)
    {
        // Priority order: ghost, then attack pose, then hit, then moving or standing, each with a
        // shield variant.
        if (n.laHon) return SurvivalVisual.HON;
        byte h = Huong4(huongNhin);
        if (Time.time < hetDien) return (byte)(kieuDien + h);
        if (Time.time < hetTrung) return (byte)(SurvivalVisual.TRUNG + h);
        // The shield counts only while khien is positive and hetKhien has not passed.
        bool khien = n.khien > 0f && Time.time < n.hetKhien;
        if (diChuyen) return (byte)((khien ? SurvivalVisual.KHIEN_DI : SurvivalVisual.DI) + h);
        return (byte)((khien ? SurvivalVisual.KHIEN_DUNG : SurvivalVisual.DUNG) + h);
    }

    /// <summary>Bốn hướng: 0 xuống, 1 lên, 2 trái, 3 phải.</summary>
    private static byte Huong4(Vector2 h)
    {
        // Ties go vertical: (1, 1) gives 1 (up), and a zero vector gives 0 (down).
        if (Mathf.Abs(h.x) > Mathf.Abs(h.y)) return h.x < 0f ? (byte)2 : (byte)3;
        return h.y > 0f ? (byte)1 : (byte)0;
    }

    private void NhinVe(Vector2 h)
    {
        // Near-zero vectors are ignored, so the figure keeps facing its last direction.
        if (h.sqrMagnitude > 1e-4f) huongNhin = h.normalized;
    }

    private void Bao(string cau)
    {
        // Sends a server result string to this account's PlayerSurvival.
        PlayerSurvival.Tim(taiKhoan.Value)?.ServerBao(cau);
    }

    #endregion

    #region Lệnh từ máy khách

    [ServerRpc]
    public void CmdDiChuyen(Vector2 h)
    {
        // Input longer than 1 is cut down, so (3, 4) becomes (0.6, 0.8).
        huongDi = Vector2.ClampMagnitude(h, 1f);
        NhinVe(huongDi);
    }

    [ServerRpc]
    public void CmdDanh(Vector2 huong)
    {
        NhinVe(huong);
        Tran?.ServerDanh(taiKhoan.Value, huong);
    }

    [ServerRpc]
    public void CmdKyNang(int o, Vector2 huong)
    {
        NhinVe(huong);
        Tran?.ServerDungKyNang(taiKhoan.Value, o, huong);
    }

    [ServerRpc]
    public void CmdTuyetKy(Vector2 huong)
    {
        NhinVe(huong);
        Tran?.ServerTuyetKy(taiKhoan.Value, huong);
    }

    [ServerRpc]
    public void CmdNhat(int idDo)
    {
        // Each inventory command shows the match manager's reply to the player through Bao.
        if (Tran != null) Bao(Tran.ServerNhat(taiKhoan.Value, idDo));
    }

    [ServerRpc]
    public void CmdMoRuong(int chiSo)
    {
        if (Tran != null) Bao(Tran.ServerMoRuong(taiKhoan.Value, chiSo));
    }

    [ServerRpc]
    public void CmdDung(int maRieng)
    {
        if (Tran != null) Bao(Tran.ServerDungTieuHao(taiKhoan.Value, maRieng));
    }

    [ServerRpc]
    public void CmdVut(int maRieng)
    {
        if (Tran != null) Bao(Tran.ServerVut(taiKhoan.Value, maRieng));
    }

    [ServerRpc]
    public void CmdThaoRa(int maRieng)
    {
        if (Tran != null) Bao(Tran.ServerThaoRa(taiKhoan.Value, maRieng));
    }

    [ServerRpc]
    public void CmdKeoTha(int maNguon, int maDich, int oDich)
    {
        if (Tran != null) Bao(Tran.ServerKeoTha(taiKhoan.Value, maNguon, maDich, oDich));
    }

    /// Đổi tay cầm sang ô vũ khí o (0 hoặc 1).
    [ServerRpc]
    public void CmdDoiVuKhi(int o)
    {
        var n = Tran != null ? Tran.Lay(taiKhoan.Value) : null;
        if (n == null || n.daChet) return;
        // The slot is clamped to the weapon array, then stats are recomputed and the bag is
        // resent.
        n.oVuKhiDangCam = Mathf.Clamp(o, 0, n.vuKhi.Length - 1);
        n.TinhLaiChiSo();
        Tran.GuiTui(taiKhoan.Value);
    }

    [ServerRpc]
    public void CmdHonDatBom(Vector2 viTri)
    {
        Tran?.ServerHonDatBom(taiKhoan.Value, viTri);
    }

    #endregion

    #region Máy khách

    public override void OnStartClient()
    {
        base.OnStartClient();
        // The Contains check keeps the list free of duplicates.
        if (!TrenMayKhach.Contains(this)) TrenMayKhach.Add(this);
        if (anhThan == null) anhThan = GetComponent<SpriteRenderer>();
        hinhAnh = GetComponent<SurvivalVisual>();
        if (hinhAnh != null) hinhAnh.DatMau(mauNhanVat.Value);
        tay = SurvivalVuKhiCam.Gan(gameObject, anhThan);
        thanhMau = SurvivalWorldBar.Gan(transform, 0.95f, 1.05f, 700);
        thanhMau.Dat(mau01.Value);
        // These handlers keep the bar, colour and name in step with later SyncVar changes; the
        // lines around them apply the current values once.
        mau01.OnChange += (cu, moi, s) => { if (thanhMau != null) thanhMau.Dat(moi); };
        mauNhanVat.OnChange += (cu, moi, s) => { if (hinhAnh != null) hinhAnh.DatMau(moi); };
        tenHienThi.OnChange += (cu, moi, s) => { if (chuTen != null) chuTen.text = moi; };
        if (chuTen != null) chuTen.text = tenHienThi.Value;
        // Only the owner's copy becomes Local and the camera target.
        if (!IsOwner) return;
        Local = this;
        FindFirstObjectByType<CameraFollow>()?.SetTarget(transform);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        TrenMayKhach.Remove(this);
        if (Local != this) return;
        Local = null;
        // The camera goes back to the player's own PlayerSurvival object, if there is one.
        if (PlayerSurvival.Local != null) FindFirstObjectByType<CameraFollow>()?.SetTarget(PlayerSurvival.Local.transform);
    }

    private void LateUpdate()
    {
        if (!IsClientInitialized) return;
        byte tt = trangThai.Value;
        if (hinhAnh != null) hinhAnh.Dien(tt);
        if (tay != null)
        {
            tay.DatTrangThai(tt);
            tay.DatVuKhi(vuKhiCam.Value);
            tay.DatBac(bacCam.Value);
        }
        // Tàng hình: mình thấy mờ, người khác không thấy. Hồn thì mờ với mọi người.
        bool thay = IsOwner || (!tangHinh.Value && SurvivalDarkness.TrongTamNhin(transform.position));
        if (anhThan != null)
        {
            var c = anhThan.color;
            // Alpha is 0.45 for a ghost for everyone; an invisible figure is 0.35 to its owner and
            // 0 to others; otherwise 1.
            c.a = laHon.Value ? 0.45f : tangHinh.Value ? (IsOwner ? 0.35f : 0f) : 1f;
            anhThan.color = c;
        }
        // Ghosts and unseen figures hide their health bar.
        if (thanhMau != null) thanhMau.Hien(thay && !laHon.Value);
        if (chuTen != null) chuTen.enabled = thay;
    }

    [TargetRpc]
    private void TargetDoRoi(NetworkConnection c, SVDoRoiMsg[] ds)
    {
        SurvivalHUD.Instance?.CapNhatDoRoi(ds);
    }

    [ObserversRpc]
    public void RpcHieuUng(string ten, Vector2 tu, Vector2 den, float banKinh = 0f, float tre = 0f)
    {
        SurvivalFx.Choi(ten, tu, den, banKinh, tre, transform.position, transform, IsOwner);
    }

    [ObserversRpc]
    public void RpcRaDon(Vector2 huong, float giay, byte kieu, float treLao, string dienRieng)
    {
        // The swing pose is built from the RPC's own direction and shown at once, instead of
        // waiting for trangThai.
        if (hinhAnh != null) hinhAnh.DienLai((byte)(kieu + Huong4(huong)));
        if (tay != null) tay.Vung(huong, giay, treLao, dienRieng);
    }

    [ObserversRpc]
    public void RpcVung(string kieu, Vector2 tam, Vector2 vanToc, float banKinh, float giay, float tre, bool bamChu, Vector2 huongNon)
    {
        // When bamChu is set, the transform is passed so the zone follows the figure.
        SurvivalSkillFx.VeVung(kieu, tam, vanToc, banKinh, giay, tre, bamChu ? transform : null, transform, huongNon, IsOwner);
    }

    [ObserversRpc]
    public void RpcTrieuHoi(SVTrieuHoiMsg[] goi)
    {
        SurvivalTrieuHoiView.CapNhat(this, goi);
    }

    [ObserversRpc]
    public void RpcTrieuHoiXoa(int id, bool tan)
    {
        SurvivalTrieuHoiView.Xoa(id, tan);
    }

    [ObserversRpc]
    public void RpcSoSatThuong(float st, bool chiMang)
    {
        GameAudioManager.PlayAt("hit", transform.position, gameObject, 9f);
        // The owner sees their own damage numbers in red, others in white.
        SurvivalDamageText.Hien(transform.position, st, chiMang, IsOwner ? new Color(1f, 0.4f, 0.35f) : Color.white);
        SurvivalHitFeel.Trung(anhThan, GetComponent<Animator>(), chiMang ? 0.7f : 0.4f);
        SurvivalHaoRaldavexBua.KhiTrungDon(transform);
    }

    [ObserversRpc]
    public void RpcDongBang(float giay)
    {
        HieuUngNhanVat hieu = HieuUngNhanVat.Cua(gameObject, false);
        if (hieu != null) hieu.DatTrangThai(HieuUngNhanVat.TrangThai.DongBang, giay);
    }

    /// Bóng mờ kéo theo khi lướt.
    [ObserversRpc]
    public void RpcBongMo(float giay)
    {
        SurvivalAfterImage.Bat(anhThan, giay, new Color(0.6f, 0.85f, 1f, 0.6f));
    }

    /// Người đánh trúng: rung màn hình theo độ mạnh của đòn.
    [TargetRpc]
    public void TargetDanhTrung(NetworkConnection c, float manh, bool chiMang)
    {
        // A critical hit shakes at least 0.6; other hits shake at half strength, so 0.4 gives 0.6
        // critical and 0.2 normal.
        SurvivalHitFeel.Rung(chiMang ? Mathf.Max(manh, 0.6f) : manh * 0.5f);
    }

    #endregion
}
