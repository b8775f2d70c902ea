using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Cầu thủ: gắn trên player prefab, song song PlayerStats. Giữ sân và bên đang đá (sync cho mọi máy)
/// và lệnh sút gửi lên FootballManager; server tự kiểm tra khoảng cách, sức khoẻ.
/// </summary>
public class PlayerFootball : NetworkBehaviour
{
    public readonly SyncVar<int> pitchIndex = new SyncVar<int>(-1);   // -1 = không ở trận nào
    public readonly SyncVar<int> side = new SyncVar<int>(-1);         // 0 = đội 1, 1 = đội 2

    private PlayerStats stats;
    private float hanSut;

    public PlayerStats Stats => stats ? stats : (stats = GetComponent<PlayerStats>());
    /// <summary>Username tài khoản (PlayerStats.accountUsername).</summary>
    public string User => Stats != null ? Stats.accountUsername : "";

    public static PlayerFootball Local { get; private set; }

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

    /// <summary>Server: xếp vào sân / bên (-1, -1 = ra khỏi trận).</summary>
    [Server]
    public void SrvDatTrangThai(int san, int ben)
    {
        pitchIndex.Value = san;
        side.Value = ben;
    }

    /// <summary>Server: gửi thông báo cho client này.</summary>
    [Server]
    public void SrvNotify(string msg)
    {
        if (Owner != null && Owner.IsActive && Stats != null) Stats.TargetNotifyClient(Owner, msg);
    }

    /// <summary>Sút bóng với lực đã tích (FootballHudUI).</summary>
    [ServerRpc]
    public void CmdSut(float luc)
    {
        if (Time.time < hanSut) return;
        hanSut = Time.time + FootballConfig.SHOOT_COOLDOWN;
        if (FootballManager.Instance != null) FootballManager.Instance.ServerSutBong(this, luc);
    }

    /// <summary>Hướng nhân vật đang quay, theo hoạt ảnh đồng bộ ("Idle_Up", "Walk_Left"…).</summary>
    public Vector3 HuongDangQuay()
    {
        PlayerController pc = GetComponent<PlayerController>();
        string s = pc != null ? pc.networkAnimState.Value ?? "" : "";
        if (s.EndsWith("Up")) return Vector3.up;
        if (s.EndsWith("Left")) return Vector3.left;
        if (s.EndsWith("Right")) return Vector3.right;
        return Vector3.down;
    }
}
