using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Hình Phân Thân ngoài đời (prefab của CloneManager, cần NetworkObject + CloneJobRunner).
/// Chủ online thì đi theo chủ; chủ offline thì CloneJobRunner dắt nó đi làm.
/// Ở đấu trường rùa nó có máu riêng, bị bắn hạ thì CloneManager lo phần còn lại.
/// </summary>
public class ClonePuppet : NetworkBehaviour
{
    [Header("Hình")]
    public SpriteRenderer anhThan;
    [Tooltip("Chữ tên trên đầu.")]
    public TMPro.TextMeshPro chuTen;
    [Tooltip("Màu viền để nhận ra đây là Phân Thân.")]
    public Color mauVien = new Color(0.55f, 0.85f, 1f, 0.7f);
    [Tooltip("Tốc độ đi theo chủ.")]
    public float tocTheoChu = 3.5f;

    public readonly SyncVar<string> chuTaiKhoan = new SyncVar<string>("");
    public readonly SyncVar<string> tenHienThi = new SyncVar<string>("");
    public readonly SyncVar<string> canh = new SyncVar<string>("");
    public readonly SyncVar<string> trangPhuc = new SyncVar<string>("");
    public readonly SyncVar<string> haoRaldavex = new SyncVar<string>("");
    public readonly SyncVar<bool> dangThiDau = new SyncVar<bool>(false);
    public readonly SyncVar<float> mauDau = new SyncVar<float>(0f);
    public readonly SyncVar<float> mauDauToiDa = new SyncVar<float>(1f);

    private Transform theo;

    public string ChuTaiKhoan => chuTaiKhoan.Value;
    public bool DangThiDau => dangThiDau.Value;
    public float TiLeMauDau => mauDauToiDa.Value > 0f ? mauDau.Value / mauDauToiDa.Value : 0f;

    [Server]
    public void SrvKhoiTao(string tk, CloneSaveData d)
    {
        chuTaiKhoan.Value = tk ?? "";
        tenHienThi.Value = CloneConfig.TIEN_TO_TEN + (d != null && !string.IsNullOrEmpty(d.tenChu) ? d.tenChu : tk);
        SrvDatNgoaiHinh(d);
    }

    [Server]
    public void SrvDatNgoaiHinh(CloneSaveData d)
    {
        if (d == null) return;
        canh.Value = d.ttCanh ?? "";
        trangPhuc.Value = d.ttTrangPhuc ?? "";
        haoRaldavex.Value = d.ttHaoRaldavex ?? "";
    }

    /// Đi theo chủ (null = thôi theo).
    [Server]
    public void SrvTheo(Transform chu)
    {
        theo = chu;
    }

    #region Đấu trường rùa

    [Server]
    public void SrvVaoDau(float mau)
    {
        mauDauToiDa.Value = Mathf.Max(1f, mau);
        mauDau.Value = mauDauToiDa.Value;
        dangThiDau.Value = true;
    }

    [Server]
    public void SrvRoiDau()
    {
        dangThiDau.Value = false;
        mauDau.Value = 0f;
    }

    [Server]
    public void SrvHoiMauDau(float mau)
    {
        if (!dangThiDau.Value || mau <= 0f) return;
        mauDau.Value = Mathf.Min(mauDauToiDa.Value, mauDau.Value + mau);
    }

    /// Ăn một phát bắn. true = vừa bị hạ.
    [Server]
    public bool SrvAnDon(float satThuong)
    {
        if (!dangThiDau.Value || satThuong <= 0f) return false;
        mauDau.Value = Mathf.Max(0f, mauDau.Value - satThuong);
        if (mauDau.Value > 0f) return false;
        dangThiDau.Value = false;
        return true;
    }

    #endregion

    private void Update()
    {
        if (!IsServerInitialized || theo == null) return;
        if (theo.gameObject.scene != gameObject.scene) return;
        Vector2 den = theo.position;
        if (Vector2.Distance(transform.position, den) <= 1.2f) return;
        transform.position = Vector3.MoveTowards(transform.position, den, tocTheoChu * Time.deltaTime);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (anhThan == null) anhThan = GetComponent<SpriteRenderer>();
        VienBanSao.Gan(anhThan, mauVien);
        if (chuTen != null) chuTen.text = tenHienThi.Value;
        tenHienThi.OnChange += (cu, moi, s) => { if (chuTen != null) chuTen.text = moi; };
    }

    /// Bấm vào Phân Thân: hỏi server xem có phải của mình không.
    private void OnMouseDown()
    {
        if (PlayerClone.Local != null) PlayerClone.Local.CmdBamVaoPhanThan(NetworkObject);
    }

    /// Vừa làm ra một món: icon món đó bay vào người.
    [ObserversRpc]
    public void RpcHieuUngNhanDo(string tenDo)
    {
        BayIcon(tenDo);
    }

    /// Vừa câu được cá.
    [ObserversRpc]
    public void RpcHieuUngCa(string tenCa)
    {
        GameAudioManager.PlayAt("splash", transform.position, gameObject);
        BayIcon(tenCa);
    }

    private void BayIcon(string tenDo)
    {
        ItemData it = ItemData.FindItem(tenDo);
        if (it != null) HieuUngNho.BayVeNguoi(it.icon, transform.position + Vector3.up * 0.8f, transform, 0);
    }
}
