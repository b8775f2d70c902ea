using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Quái săn đo. Hai kiểu:
///   ▸ CHÉM — rượt tới đánh gần (mặc định).
///   ▸ BẮN  — giữ khoảng cách, bắn đạn khi trong tầm; bị dí sát thì lùi ra.
///
/// Chỉ số gốc nằm ở inspector; trùm khu nhân lên theo các hệ số.
/// </summary>
public class SurvivalMonster : NetworkBehaviour
{
    [Header("Kiểu quái")]
    [Tooltip("Chém: lao thẳng vào đánh gần.\nBắn: giữ khoảng cách rồi bắn đạn, bị tới sát thì lùi.")]
    public SVKieuQuai kieu = SVKieuQuai.Chem;

    [Header("Riêng quái BẮN")]
    [Label("Tầm bắn")]        public float tamBan = 6f;
    [Label("Cự ly muốn giữ")] public float cuLyGiu = 4.5f;
    [Label("Tốc độ đạn")]     public float tocDan = 7f;

    [Header("Chỉ số quái thường")]
    [Label("Máu")]          public float mauThuong        = 120f;
    [Label("Sát thương")]   public float satThuongThuong  = 8f;
    [Label("Tốc độ")]       public float tocThuong        = 1.4f;
    [Label("Tầm phát hiện")] public float tamPhatHien     = 7f;
    [Label("Tầm đánh")]     public float tamDanh          = 1.3f;
    [Label("Giây mỗi đòn")] public float giayMoiDon       = 1.6f;

    [Header("Chỉ số trùm khu — nhân lên từ chỉ số trên")]
    [Label("Hệ số máu")]       public float heSoMauTrum    = 9f;
    [Label("Hệ số sát thương")] public float heSoDonTrum   = 2.6f;
    [Label("Hệ số tầm")]        public float heSoTamTrum   = 1.5f;

    /// <summary>
    /// This starts at 0, so DaChet reads true until SrvKhoiTao sets it.
    /// </summary>
    public readonly SyncVar<float> mau     = new SyncVar<float>(0f);
    public readonly SyncVar<float> mauToiDa = new SyncVar<float>(1f);
    public readonly SyncVar<bool>  laTrum  = new SyncVar<bool>(false);

    /// <summary>Các quái đang có trên máy khách này.</summary>
    public static readonly List<SurvivalMonster> TrenMayKhach = new List<SurvivalMonster>();

    private Vector2 nha;
    private Vector2 dich;
    private float hanDoiDich;
    /// <summary>Hồi đòn — và cũng là chỗ bắn nghỉ bắn.</summary>
    private float hetHoiDon;
    /// <summary>Bị đóng băng tới lúc này. Server nắm — không tin máy khách.</summary>
    private float hetChoang;
    private string mucTieu = "";
    private float heSoSuc = 1f;
    /// <summary>Bán kính thân — mỗi trùm một cỡ, đo một lần lúc dựng.</summary>
    private float banKinhTrung = 0.55f;
    private SurvivalWorldBar thanhMau;
    private SurvivalMonsterVisual hinhAnh;
    private bool thayDuoc = true;
    private float hanKiemThay;
    private Vector3 viTriTruoc;

    public bool LaTrum => laTrum.Value;
    public bool DaChet => mau.Value <= 0f;

    /// <summary>Sát thương một đòn — trùm nhân hệ số, nhân thêm sức.</summary>
    private float SatThuong => satThuongThuong
        * (laTrum.Value ? heSoDonTrum : 1f) * heSoSuc;

    /// <summary>
    /// Đóng băng QUÁI — không đi, không đánh. Giữ mốc hết lâu hơn.
    /// </summary>
    [Server]
    public void SrvChoang(float giay)
    {
        if (!IsServerInitialized) return;
        // The later end time wins. At time 5 with an end of 9, SrvChoang(2) leaves it at 9. A
        // negative giay counts as 0.
        hetChoang = Mathf.Max(hetChoang, Time.time + Mathf.Max(0f, giay));
    }

    /// <summary>
    /// Nhân sức quái lên — sát thương và máu tối đa, giữ tỉ lệ máu đang có.
    /// </summary>
    [Server]
    public void SrvTangSuc(float he)
    {
        if (!IsServerInitialized) return;
        heSoSuc = Mathf.Max(0.1f, he);
        // Nhân MÁU cũng — không thì mạnh lên mà vẫn gục một đòn.
        float ti = mauToiDa.Value > 0f ? mau.Value / mauToiDa.Value : 1f;
        mauToiDa.Value *= heSoSuc;
        mau.Value = mauToiDa.Value * ti;
    }

    /// <summary>
    /// Bosses move at 75% speed, so 1.4 becomes 1.05.
    /// </summary>
    private float Toc => tocThuong * (laTrum.Value ? 0.75f : 1f);
    private float TamThay => tamPhatHien * (laTrum.Value ? heSoTamTrum : 1f);

    /// <summary>Dựng quái: chỉ số, cỡ thân, bán kính trúng đo từ ví thân.</summary>
    [Server]
    public void SrvKhoiTao(bool trum, Vector2 viTriNha)
    {
        if (!IsServerInitialized) return;
        laTrum.Value = trum;
        nha = viTriNha;
        heSoSuc = 1f;
        hetChoang = 0f;

        // A boss shooter gets 120 × 9 × 0.7 = 756.
        mauToiDa.Value = mauThuong
            * (trum ? heSoMauTrum : 1f)
            * (kieu == SVKieuQuai.Ban ? 0.7f : 1f);
        mau.Value = mauToiDa.Value;

        float scale = trum ? 1.15f : 0.75f;
        transform.localScale = Vector3.one * scale;
        SurvivalQuaiThan.Than than;
        // Body data is looked up by ObjectId, the same seed the visual uses to pick its set.
        SurvivalQuaiThan.Lay(ObjectId, out than);
        banKinhTrung = SurvivalQuaiThan.BanKinhTrung(than, scale);
        dich = nha;
    }

    public float BanKinhTrung => banKinhTrung;

    /// <summary>
    /// Bán kính thân đo trên máy khách — cỡ theo laTrum đã đồng bộ.
    /// </summary>
    public float BanKinhThanKhach()
    {
        SurvivalQuaiThan.Than than;
        SurvivalQuaiThan.Lay(ObjectId, out than);
        // These scales must match the 1.15 and 0.75 in SrvKhoiTao, or the client and server radii
        // differ.
        return SurvivalQuaiThan.BanKinhTrung(than, laTrum.Value ? 1.15f : 0.75f);
    }

    /// <summary>Hồi sinh trùm — gọi khi ván mới. Máu đầy, về nhà.</summary>
    [Server]
    public void SrvHoiSinh()
    {
        if (!IsServerInitialized) return;
        // Only bosses respawn; a regular monster returns here unchanged.
        if (!laTrum.Value) return;
        mau.Value = mauToiDa.Value;
        transform.position = nha;
        mucTieu = "";
    }

    /// <summary>Ăn một đòn — trừ máu, báo ra đòn này có giết hay không.</summary>
    [Server]
    public void SrvAnDon(float satThuong, out bool chet)
    {
        chet = false;
        if (!IsServerInitialized) return;
        // A monster that is already dead, or a hit of zero or less, leaves chet false, so a kill
        // is reported only once.
        if (DaChet || satThuong <= 0f) return;
        mau.Value = Mathf.Max(0f, mau.Value - satThuong);
        chet = mau.Value <= 0f;
    }

    [ObserversRpc]
    public void RpcHieuUng(string ten, Vector2 tu, Vector2 den, float banKinh, float tre)
    {
        SurvivalFx.Choi(ten, tu, den, banKinh, tre, transform.position, transform, false);
    }

    /// <summary>
    /// Cỡ và chỗ đặt bình máu trên đầu quái — to trên trùm.
    /// </summary>
    private void VeCoThanh()
    {
        if (thanhMau == null) return;
        // Bề rộng theo CỠ THÂN — trùm rộng hơn, bình máu cũng vậy.
        SurvivalQuaiThan.Than than;
        SurvivalQuaiThan.Lay(ObjectId, out than);
        // For example, nuaRong 0.5 gives a width of 1.0 for a regular monster and the floor of 1.4
        // for a boss.
        float rong = laTrum.Value
            ? Mathf.Max(1.4f, than.nuaRong * 2.4f)
            : Mathf.Max(0.85f, than.nuaRong * 2f);
        thanhMau.DatBeRong(rong);
        thanhMau.transform.localPosition =
            new Vector3(0f, than.nuaCao + 0.2f, 0f);
    }

    private void VeThanhMau()
    {
        if (thanhMau == null) return;
        // Ẩn khi chết hoặc khi quái nằm ngoài tầm nhìn.
        thanhMau.Hien(!DaChet && thayDuoc);
        if (DaChet) return;
        thanhMau.Dat(mauToiDa.Value > 0f ? mau.Value / mauToiDa.Value : 0f);
    }

    /// <summary>Kiểm tầm nhìn mỗi 0,125 giây — đổi thì vẽ lại bình máu.</summary>
    private void KiemTamNhin()
    {
        if (Time.time < hanKiemThay) return;
        // Visibility is polled at most every 0.125 s, and the bar is redrawn only when it changes.
        hanKiemThay = Time.time + 0.125f;
        bool trong = SurvivalDarkness.TrongTamNhin(transform.position);
        if (trong == thayDuoc) return;
        thayDuoc = trong;
        VeThanhMau();
    }

    [ObserversRpc]
    public void RpcDongBang(float giay)
    {
        HieuUngNhanVat hieu = HieuUngNhanVat.Cua(gameObject, false);
        if (hieu != null) hieu.DatTrangThai(HieuUngNhanVat.TrangThai.DongBang, giay);
    }

    [ObserversRpc]
    public void RpcSoSatThuong(float st, bool chiMang)
    {
        GameAudioManager.PlayAt("hit", transform.position, gameObject, 9f);
        SurvivalDamageText.Hien(transform.position, st, chiMang, Color.white);
        // Giật theo cỡ phát — đòn to giật to, đòn vụn gần như không.
        float mien = mauToiDa.Value > 0f
            ? Mathf.Clamp01(st / (mauToiDa.Value * 0.25f)) : 0.5f;
        if (chiMang) mien = Mathf.Max(mien, 0.7f);
        SurvivalHitFeel.Trung(
            GetComponent<SpriteRenderer>(), GetComponent<Animator>(), mien);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // The Contains check keeps the list free of duplicates.
        if (!TrenMayKhach.Contains(this)) TrenMayKhach.Add(this);
        hinhAnh = GetComponent<SurvivalMonsterVisual>();
        thanhMau = SurvivalWorldBar.Gan(transform, 0.62f, 0.85f, 700);
        VeCoThanh();
        VeThanhMau();
        mau.OnChange += (cu, moi, m) => VeThanhMau();
        mauToiDa.OnChange += (cu, moi, m) => VeThanhMau();
        laTrum.OnChange += (cu, moi, m) => { VeCoThanh(); VeThanhMau(); };
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        TrenMayKhach.Remove(this);
    }

    /// <summary>Máy khách: kiểm tầm nhìn, báo hoạt ảnh quái đã đi bao xa.</summary>
    private void LateUpdate()
    {
        if (!IsClientInitialized) return;
        KiemTamNhin();
        if (hinhAnh == null) return;
        Vector3 hien = transform.position;
        hinhAnh.CapNhat(hien - viTriTruoc, DaChet);
        viTriTruoc = hien;
    }

    [Server]
    public void SrvNhip(float buoc, SurvivalMatchManager bo)
    {
        if (!IsServerInitialized) return;
        if (DaChet || bo == null) return;

        // Bị đóng băng — đứng nguyên, đợi hết giờ. Cả dí lẫn bắn đều dừng.
        if (Time.time < hetChoang) return;

        SurvivalFighter gan = null;
        float kc = float.MaxValue;
        foreach (SVNguoiChoi nguoi in bo.MoiNguoi())
        {
            if (nguoi.daChet) continue;
            SurvivalFighter hinh = bo.LayHinh(nguoi.taiKhoan);
            if (hinh == null) continue;
            if (nguoi.DangTangHinh) continue;
            float d = Vector2.Distance(transform.position, hinh.transform.position);
            // Boss sight is scaled, for example 7 × 1.5 = 10.5.
            if (d > TamThay) continue;
            if (d < kc) { kc = d; gan = hinh; mucTieu = nguoi.taiKhoan; }
        }

        // Vách chắn là không thấy — quái không xuyên tường, bắn qua tường là không công bằng.
        if (gan != null &&
            SurvivalVaCham.BiChe(transform.position, gan.transform.position)) gan = null;

        if (gan == null)
        {
            mucTieu = "";
            LangThang(buoc);
            return;
        }

        if (kieu == SVKieuQuai.Ban) NhipBan(buoc, bo, gan, kc);
        else NhipChem(buoc, bo, gan, kc);
    }

    [Server]
    private void NhipChem(float buoc, SurvivalMatchManager bo, SurvivalFighter gan, float kc)
    {
        if (!IsServerInitialized) return;
        if (kc > tamDanh)
        {
            DiToi(gan.transform.position, Toc * buoc);
            return;
        }
        if (!ToiLuot()) return;

        GayDon(bo, gan);
        gan.RpcHieuUng("quai_danh", transform.position, gan.transform.position, 0f, 0f);
    }

    [Server]
    private void NhipBan(float buoc, SurvivalMatchManager bo, SurvivalFighter gan, float kc)
    {
        if (!IsServerInitialized) return;
        Vector2 tu = transform.position;
        Vector2 den = gan.transform.position;

        // Giữ khoảng cách — xa thì tới, gần quá thì lùi. Chỉ lùi khi còn gần nhà.
        if (kc > tamBan)
            DiToi(den, Toc * buoc);
        else if (kc < cuLyGiu * 0.75f)
        {
            // The retreat point is 2 units straight away from the target. It is taken only while
            // within 14 of home, so the monster isn't pushed far from home.
            Vector2 lui = tu + (tu - den).normalized * 2f;
            if (Vector2.Distance(lui, nha) < 14f) DiToi(lui, Toc * 0.9f * buoc);
        }

        // A shot can go out on the same tick as moving in or backing off.
        if (kc > tamBan || SurvivalVaCham.BiChe(tu, den)) return;
        if (!ToiLuot()) return;

        GayDon(bo, gan);
        // Báo máy khách thời gian bay của đạn.
        float tre = Mathf.Clamp(kc / Mathf.Max(1f, tocDan), 0f, 0.6f);
        gan.RpcHieuUng("quai_ban", tu, den, 0f, tre);
    }

    private bool ToiLuot()
    {
        if (Time.time < hetHoiDon) return false;
        // The cooldown is stamped only when an attack goes through, so out-of-range or blocked
        // ticks don't delay the next one.
        hetHoiDon = Time.time + giayMoiDon;
        return true;
    }

    private void DiToi(Vector2 dichToi, float buocDi)
    {
        Vector2 dich = (Vector2)Vector3.MoveTowards(transform.position, dichToi, buocDi);
        transform.position = SurvivalVaCham.Truot(transform.position, dich, 0.34f);
    }

    /// <summary>
    /// Trừ máu người đang bị nhắm — qua giáp trước.
    /// </summary>
    [Server]
    private void GayDon(SurvivalMatchManager bo, SurvivalFighter gan)
    {
        if (!IsServerInitialized) return;
        // Damage goes to the player stored in mucTieu, looked up by account; gan only decides
        // range and cover.
        SVNguoiChoi nguoi = bo.Lay(mucTieu);
        if (nguoi == null) return;
        string goc = kieu == SVKieuQuai.Ban ? "quai_ban" : "quai";
        float thucChat = SurvivalConfig.SauGiap(SatThuong, nguoi.tongGiap);
        bo.TruMau(nguoi, thucChat, null, goc, false);
    }

    private void LangThang(float buoc)
    {
        if (Vector2.Distance(transform.position, dich) < 0.2f)
        {
            if (Time.time < hanDoiDich) return;
            // Bosses wander within 3 units of home and others within 7. Each new point follows a
            // 1.5 to 4 second wait.
            float ban = laTrum.Value ? 3f : 7f;
            dich = nha + Random.insideUnitCircle * ban;
            hanDoiDich = Time.time + Random.Range(1.5f, 4f);
        }
        else
        {
            Vector2 truoc = transform.position;
            DiToi(dich, Toc * 0.6f * buoc);
            // Vướng vật cản thì coi như tới nơi, lát sau chọn đích khác.
            if ((Vector2)transform.position == truoc) dich = truoc;
        }
    }
}
