using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet.Managing.Scened;

/// <summary>
/// Gắn trên player prefab. Cầu nối giữa server (SurvivalMatchManager) và client (HUD/World view).
/// Server xử lý trận và chỉ gửi về client những gì người đó cần thấy.
/// </summary>
public class PlayerSurvival : NetworkBehaviour
{
    public static PlayerSurvival Local { get; private set; }
    static readonly Dictionary<string, PlayerSurvival> dangOnline = new Dictionary<string, PlayerSurvival>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Tìm người chơi đang online theo username.</summary>
    public static PlayerSurvival Tim(string taiKhoan)
    {
        if (string.IsNullOrEmpty(taiKhoan)) return null;
        PlayerSurvival ps;
        return dangOnline.TryGetValue(taiKhoan, out ps) ? ps : null;
    }

    PlayerStats stats;
    Vector3 viTriCu;                 // vị trí lúc còn ở làng — để về đúng chỗ khi rời trận.
    SurvivalFighter hinhTrongTran;    // hình nhân vật trong trận (null nếu không có).
    string sceneCu = "";

    // Sinh hình trong trận có thể phải chờ scene SinhTon load xong (async), nên thử lại tối đa từng này lần.
    int lanThuSinhHinh;
    const int SO_LAN_THU_SINH_HINH = 10;

    public static Action<float, float, float, float> OnSuc;
    public static Action<float> OnNo;

    public string TenTaiKhoan   => stats != null ? stats.accountUsername : "";
    public string TenNhanVat    => stats != null ? stats.playerName.Value : "";
    public float  MauNongTrai    => stats != null ? stats.maxHealth : 100f;
    public bool   DuSucKhoeVaoTran => stats != null && stats.CurrentHealth > 20f;

    /// <summary>Trừ sức khoẻ phí vào trận.</summary>
    [Server]
    public bool ServerTruPhiVaoTran()
    {
        return stats != null && stats.ServerTruSucKhoe(20f);
    }

    public override void Awake()
    {
        stats = GetComponent<PlayerStats>();
    }

    // =================== SERVER ===================
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (IsOwner) Local = this;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        if (Local == this) Local = null;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        string acc = TenTaiKhoan;
        if (string.IsNullOrEmpty(acc)) return;
        // Rời game khi còn xếp hàng → tự rút khỏi hàng chờ.
        SurvivalMatchManager.Instance?.ServerHuyDangKy(acc);
        dangOnline.Remove(acc);
        // Đang trong trận mà rớt mạng/out game thì xử lý thoát giữa trận.
        SurvivalMatchManager.Instance?.ServerThoatGiuaTran(acc);
    }

    /// <summary>Ghi danh người chơi đang online sau khi đăng nhập.</summary>
    public void ServerGhiDanh()
    {
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;
        dangOnline[stats.accountUsername] = this;
        // Trả Xu đang chờ nhận.
        SurvivalLeaderboard.Instance?.ServerTraXuChoNhan(stats.accountUsername, stats);
    }

    /// <summary>Đăng ký vào trận đấu kế tiếp. Server kiểm tra và trả câu thông báo cho người chơi.</summary>
    [ServerRpc]
    public void CmdDangKy()
    {
        if (SurvivalMatchManager.Instance == null)
        {
            ServerBao("Chế độ Sương Quên chưa sẵn sàng. Báo quản trị viên.");
            return;
        }
        if (!SurvivalMatchManager.Instance.DangCho(TenTaiKhoan) && !DuSucKhoeVaoTran)
        {
            ServerBao($"Bạn quá mệt! Mỗi ván tốn {20f:0} sức khoẻ — " +
                      $"cần còn trên {20f:0} mới đăng ký được. Ăn gì đó rồi quay lại nhé.");
            return;
        }
        string cau = SurvivalMatchManager.Instance.ServerDangKy(TenTaiKhoan);
        TargetDangCho(Owner, SurvivalMatchManager.Instance.DangCho(TenTaiKhoan));
        ServerBao(cau);
    }

    /// <summary>Rút khỏi hàng chờ.</summary>
    [ServerRpc]
    public void CmdHuyDangKy()
    {
        if (SurvivalMatchManager.Instance == null) return;
        string cau = SurvivalMatchManager.Instance.ServerHuyDangKy(TenTaiKhoan);
        TargetDangCho(Owner, false);
        ServerBao(cau);
    }

    /// <summary>Xin bảng talnetix danh hôm nay.</summary>
    [ServerRpc]
    public void CmdXinBangNgay()
    {
        if (SurvivalLeaderboard.Instance != null)
            SurvivalLeaderboard.Instance.ServerGuiBang(this);
    }

    /// <summary>Cho player này vào trận: nạp scene SinhTon cho connection của họ,
    /// rồi sinh hình trong trận khi scene đã sẵn sàng. Xem SurvivalMatchManager.
    /// </summary>
    [Server]
    public void ServerVaoTran(int soTran, int hatGiong)
    {
        sceneCu  = gameObject.scene.name;   // ví dụ "SampleScene" (ở làng)
        viTriCu  = transform.position;      // nhớ lại vị trí ở làng

        var tham = new SceneLoadData("SinhTon") { Options = { AutomaticallyUnload = false } };
        FishNet.InstanceFinder.SceneManager.LoadConnectionScenes(Owner, tham);

        TargetVaoTran(Owner, hatGiong);

        // Sinh hình sau khi scene trận nạp xong (có thử lại).
        lanThuSinhHinh = 0;
        Invoke(nameof(SinhHinhChienDau), 1.2f);
    }

    void SinhHinhChienDau()
    {
        lanThuSinhHinh++;
        var quanLy = SurvivalMatchManager.Instance;
        if (quanLy == null || quanLy.nhanVatPrefab == null)
        {
            Debug.LogError("[SinhTon] Chưa gán 'Nhan Vat Prefab' trên SurvivalMatchManager.");
            return;
        }
        var nv = quanLy.Lay(TenTaiKhoan);
        if (nv == null)
        {
            Debug.LogError($"[SinhTon] Không tìm thấy hồ sơ đấu của '{TenTaiKhoan}' — " +
                           "người này sẽ không có hình trong trận.");
            return;
        }
        // Phải sinh vào ĐÚNG scene trận. Scene chưa load xong thì RÀ TIẾP chứ không sinh bừa.
        var sceneTran = UnityEngine.SceneManagement.SceneManager.GetSceneByName("SinhTon");
        if (!sceneTran.IsValid() || !sceneTran.isLoaded)
        {
            if (lanThuSinhHinh < SO_LAN_THU_SINH_HINH)
            {
                Invoke(nameof(SinhHinhChienDau), 0.5f);
                return;
            }
            Debug.LogError(
                $"[SinhTon] Scene 'SinhTon' vẫn chưa nạp sau " +
                $"{SO_LAN_THU_SINH_HINH} lần thử. Kiểm tra scene đã có trong " +
                $"Build Settings và trong 'Scenes To Load On Server' chưa.");
            return;
        }
        // Vị trí ngẫu nhiên trên vòng tròn quanh tâm bản đồ, rồi đẩy ra khỏi vật cản.
        float baCu = 40.800003f;
        float h    = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
        Vector2 mc = SurvivalConfig.TAM_BAN_DO;
        Vector2 dich = new Vector2(mc.x + Mathf.Cos(h) * baCu, mc.y + Mathf.Sin(h) * baCu);
        dich = SurvivalVaCham.GoKet(dich, 0.34f);
        Vector3 viTriSinh = new Vector3(dich.x, dich.y, 0f);
        GameObject vua = UnityEngine.Object.Instantiate(quanLy.nhanVatPrefab,
            viTriSinh, Quaternion.identity);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(vua, sceneTran);
        FishNet.InstanceFinder.ServerManager.Spawn(vua, Owner);
        hinhTrongTran = vua.GetComponent<SurvivalFighter>();
        if (hinhTrongTran == null)
        {
            Debug.LogError("[SinhTon] Prefab nhân vật thiếu component SurvivalFighter.");
            FishNet.InstanceFinder.ServerManager.Despawn(vua);
            return;
        }
        hinhTrongTran.SrvKhoiTao(TenTaiKhoan, TenNhanVat, nv.mauNhanVat,
            nv.mau, nv.mauToiDa);
        quanLy.GuiTui(TenTaiKhoan);
    }

    /// <summary>Cho player về làng. Server tự xoá hình trận để khỏi tồn đọng.</summary>
    [Server]
    public void ServerRoiTran()
    {
        if (hinhTrongTran != null
            && hinhTrongTran.NetworkObject != null
            && hinhTrongTran.NetworkObject.IsSpawned)
        {
            FishNet.InstanceFinder.ServerManager.Despawn(hinhTrongTran.NetworkObject);
        }
        hinhTrongTran = null;

        string scene = string.IsNullOrEmpty(sceneCu) ? "SampleScene" : sceneCu;
        var tham = new SceneLoadData(scene) { Options = { AutomaticallyUnload = false } };
        FishNet.InstanceFinder.SceneManager.LoadConnectionScenes(Owner, tham);

        // Gỡ SinhTon khỏi connection này nhưng giữ scene trên server.
        var uld = new SceneUnloadData("SinhTon");
        uld.Options.Mode = UnloadOptions.ServerUnloadMode.KeepUnused;
        FishNet.InstanceFinder.SceneManager.UnloadConnectionScenes(Owner, uld);

        transform.position = viTriCu;
        TargetRoiTran(Owner, viTriCu, scene);
    }

    [Server]
    public void ServerBao(string cau)
    {
        if (string.IsNullOrEmpty(cau)) return;
        TargetBao(Owner, cau);
    }

    [Server]
    public void ServerGuiTran(SVTranMsg m) => TargetTran(Owner, m);

    [Server]
    public void ServerBaoDangCho(bool dangCho) => TargetDangCho(Owner, dangCho);

    [Server]
    public void ServerBaoRuongMo(int chiSo)
    {
        TargetRuongMo(Owner, chiSo);
    }

    [TargetRpc]
    void TargetRuongMo(NetworkConnection c, int chiSo)
    {
        GameAudioManager.Play("chest_open");
        SurvivalWorldView.Instance?.DanhDauDaMo(chiSo);
    }

    [Server]
    public void ServerGuiTui(SVTuiMsg m) => TargetTui(Owner, m);
    [Server]
    public void ServerGuiKetQua(SVKetQuaMsg m) => TargetKetQua(Owner, m);
    [Server]
    public void ServerGuiBang(SVDongDiemMsg[] b) => TargetBangNgay(Owner, b);

    public static event Action<SVTranMsg> OnTran;
    public static event Action<SVTuiMsg> OnTui;
    public static event Action<SVKetQuaMsg> OnKetQua;
    public static event Action<SVDongDiemMsg[]> OnBangNgay;

    public static SVTranMsg TranCuoi { get; private set; }
    public static SVTuiMsg TuiCuoi { get; private set; }
    public static bool CoDuLieuTui { get; private set; }

    [TargetRpc]
    private void TargetBao(NetworkConnection c, string cau)
    {
        GameNotice.Show(cau, GameNotice.Kind.Info);
    }

    /// <summary>Server báo người này còn trong hàng chờ hay không — nút của bảng đăng ký theo đó.</summary>
    [TargetRpc]
    private void TargetDangCho(NetworkConnection c, bool dangCho)
    {
        SurvivalNpcUI.Instance?.NhanDangKy(dangCho);
    }

    [TargetRpc]
    private void TargetTran(NetworkConnection c, SVTranMsg m)
    {
        TranCuoi = m;
        OnTran?.Invoke(m);
    }

    [TargetRpc]
    private void TargetTui(NetworkConnection c, SVTuiMsg m)
    {
        TuiCuoi = m;
        CoDuLieuTui = true;
        OnTui?.Invoke(m);
    }

    [TargetRpc]
    private void TargetKetQua(NetworkConnection c, SVKetQuaMsg m)
    {
        OnKetQua?.Invoke(m);
    }

    [TargetRpc]
    private void TargetBangNgay(NetworkConnection c, SVDongDiemMsg[] b)
    {
        OnBangNgay?.Invoke(b);
    }

    public static float NoCuoi { get; private set; }

    /// <summary>Server gửi HP/mana/no mỗi nhịp. Client hiển thị bar.</summary>
    [Server]
    public void ServerGuiSuc(float mau, float mauToiDa, float mp, float mpToiDa, float no)
        => TargetSuc(Owner, mau, mauToiDa, mp, mpToiDa, no);

    [TargetRpc]
    void TargetSuc(NetworkConnection c, float mau, float mauToiDa, float mp, float mpToiDa, float no)
    {
        OnSuc?.Invoke(mau, mauToiDa, mp, mpToiDa);
        NoCuoi = no;
        OnNo?.Invoke(no);
    }

    #region Đồ thần (trên thẻ)
    public static event Action<string[]> OnTheTK;
    public static event Action<string, bool> OnTK;
    public static event Action<string, byte> OnLenBac;

    public static string TuyetKyCuoi { get; private set; } = "";
    public static bool TkDaDungCuoi { get; private set; }

    [Server]
    public void ServerGuiTheTK(string[] ma) => TargetTheTK(Owner, ma);
    [Server]
    public void ServerGuiTK(string ma, bool daDung) => TargetTK(Owner, ma ?? "", daDung);
    [Server]
    public void ServerBaoLenBac(string ma, byte bac) => TargetLenBac(Owner, ma ?? "", bac);
    [Server]
    public void ServerTamNhin(float heSo, float giay) => TargetTamNhin(Owner, heSo, giay);
    [Server]
    public void ServerMatThan(Vector2[] ds, float giay) => TargetMatThan(Owner, ds, giay);
    [ServerRpc]
    public void CmdChonTK(int i)
    {
        SurvivalMatchManager.Instance?.ServerChonTK(TenTaiKhoan, i);
    }

    [TargetRpc]
    void TargetTheTK(NetworkConnection c, string[] ma) { OnTheTK?.Invoke(ma); }
    [TargetRpc]
    void TargetTK(NetworkConnection c, string ma, bool daDung)
    {
        TuyetKyCuoi = ma;
        TkDaDungCuoi = daDung;
        OnTK?.Invoke(ma, daDung);
    }
    [TargetRpc]
    void TargetLenBac(NetworkConnection c, string ma, byte bac) { OnLenBac?.Invoke(ma, bac); }
    [TargetRpc]
    void TargetTamNhin(NetworkConnection c, float heSo, float giay) { SurvivalDarkness.DatTamNhin(heSo, giay); }
    [TargetRpc]
    void TargetMatThan(NetworkConnection c, Vector2[] ds, float giay) { SurvivalMiniMap.HienNguoi(ds, giay); }
    #endregion

    /// <summary>Đèn soi.</summary>
    [Server]
    public void ServerBatDenSoi(float giay) => TargetDenSoi(Owner, giay);
    [TargetRpc]
    void TargetDenSoi(NetworkConnection c, float giay)
    {
        GameAudioManager.Play("sparkle");
        if (SurvivalDarkness.Instance != null) SurvivalDarkness.Instance.BatDenSoi(giay);
    }

    [TargetRpc]
    void TargetVaoTran(NetworkConnection c, int hatGiong)
    {
        GameAudioManager.Play("gong");
        // Client không tự dựng map — chỉ nhận hạt giống và mở HUD.
        SurvivalWorldView.HatGiong = hatGiong;
        SurvivalNpcUI.Instance?.NhanDangKy(false);   // vào trận là rời hàng chờ
        TuyetKyCuoi = "";
        TkDaDungCuoi = false;
        NoCuoi = 0f;
        if (SurvivalHUD.Instance != null) SurvivalHUD.Instance.MoHUD();
    }

    [TargetRpc]
    void TargetRoiTran(NetworkConnection c, Vector3 ve, string scene)
    {
        // Trận xong.
        CoDuLieuTui = false;
        TuyetKyCuoi = "";
        TkDaDungCuoi = false;
        NoCuoi = 0f;
        if (SurvivalHUD.Instance != null) SurvivalHUD.Instance.DongHUD();
    }
}
