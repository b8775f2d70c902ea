/*
 * Server side, it loads the account's JSON check-in save from the database, restarts claims when
 * the month changes, and sends a state message to the owning client. The owning client stores the
 * latest message in statics and raises OnTrangThai for the panel. Claims go through CmdNhanMoc,
 * which rate-limits, checks the next milestone and today's date, and persists the claim before
 * granting gifts.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Điểm danh 7 ngày — nửa mạng trên prefab người chơi. Server giữ dòng login7_player của tài khoản,
/// gửi trạng thái xuống; client giữ gói tin cuối cho LoginRewardPanelUI.
/// </summary>
public class PlayerLoginReward : NetworkBehaviour
{
    public static PlayerLoginReward Local { get; private set; }
    public static bool CoDuLieu { get; private set; }
    public static LoginRewardStateMsg TrangThaiCuoi { get; private set; }
    /// <summary>(gói tin, vừa vào game).</summary>
    public static event Action<LoginRewardStateMsg, bool> OnTrangThai;

    PlayerStats st;
    LoginRewardSave luu;
    float henNhan;

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Only the owning client registers itself. CoDuLieu is reset so the UI waits for a fresh
        // state.
        if (IsOwner) { Local = this; CoDuLieu = false; }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // The guard keeps another object's stop from clearing the local player's reference.
        if (Local == this) { Local = null; CoDuLieu = false; }
    }

    PlayerStats St => st != null ? st : (st = GetComponent<PlayerStats>());

    /// <summary>[SERVER] Nạp dòng điểm danh lúc đăng nhập rồi gửi trạng thái (lần vào game).</summary>
    public void ServerNapDiemDanh()
    {
        var db = DatabaseManager.Instance;
        // If the load fails, luu stays null. CmdXemBang then retries the load, and CmdNhanMoc
        // refuses claims.
        if (db == null || St == null || !db.TryLoadLoginReward(St.accountUsername, out string json)) return;
        luu = null;
        // Unparsable JSON leaves luu null, and SangThangMoi then starts an empty save.
        if (!string.IsNullOrEmpty(json)) { try { luu = JsonUtility.FromJson<LoginRewardSave>(json); } catch { luu = null; } }
        SangThangMoi();
        GuiTrangThai(true);
    }

    /// <summary>Sang tháng mới thì bảng 7 ngày làm lại từ đầu.</summary>
    void SangThangMoi()
    {
        if (luu == null) luu = new LoginRewardSave();
        if (luu.daNhan == null) luu.daNhan = new System.Collections.Generic.List<int>();
        string thang = LoginRewardManager.ThangNay();
        // A save whose month differs from ThangNay has its claimed days cleared, so the week
        // restarts at the first milestone.
        if (luu.thang != thang) { luu.thang = thang; luu.daNhan.Clear(); }
    }

    void GuiTrangThai(bool vuaVaoGame)
    {
        // Nothing is sent when the manager is missing or the owner's connection is no longer
        // valid.
        if (LoginRewardManager.Instance == null || Owner == null || !Owner.IsValid) return;
        TargetTrangThai(Owner, LoginRewardManager.Instance.DungGoiTin(luu), vuaVaoGame);
    }

    [ServerRpc]
    public void CmdXemBang()
    {
        // A first request with nothing loaded does a full load, which sends its state with
        // vuaVaoGame true.
        if (luu == null) { ServerNapDiemDanh(); return; }
        SangThangMoi();
        GuiTrangThai(false);
    }

    [ServerRpc]
    public void CmdNhanMoc(int ngay)
    {
        try
        {
            var ql = LoginRewardManager.Instance;
            if (ql == null || luu == null || St == null) return;
            if (Time.time < henNhan) return;
            // The cooldown is set before validation, so even rejected requests limit the player to
            // one attempt per second.
            henNhan = Time.time + 1f;
            SangThangMoi();
            string homNay = LoginRewardManager.NgayNay();
            // Any day other than the next milestone, or a day not allowed today, is refused. The
            // current state is resent so the client corrects itself.
            if (ngay != luu.MocKeTiep() || !luu.CoTheNhanNgay(homNay)) { GuiTrangThai(false); return; }
            var qua = ql.QuaCuaNgay(ngay);
            string vuong = ql.VuongMac(St, qua);
            // A non-empty result is the reason the gift cannot be given, and it is shown to the
            // player.
            if (vuong.Length > 0) { St.TargetNotifyClient(Owner, vuong); GuiTrangThai(false); return; }

            // Ghi mốc trước rồi mới trao, để lỗi giữa chừng không nhận được hai lần.
            luu.daNhan.Add(ngay);
            luu.ngayNhanCuoi = homNay;
            if (!DatabaseManager.Instance.SaveLoginReward(St.accountUsername, JsonUtility.ToJson(luu)))
            {
                // The in-memory claim is rolled back to match the database, and nothing has been
                // granted yet.
                luu.daNhan.Remove(ngay);
                St.TargetNotifyClient(Owner, "Chưa lưu được điểm danh, thử lại sau nhé!");
                return;
            }
            string msg = ql.ServerTrao(St, qua, out bool hong);
            St.SaveToDatabase();
            // A partial grant is only logged; the claim stays recorded.
            if (hong) Debug.LogError($"[DiemDanh] {St.accountUsername} ngày {ngay}: chưa trao đủ quà ({qua?.TenHienThi()}).");
            if (!string.IsNullOrEmpty(msg)) St.TargetNotifyClient(Owner, msg);
            GuiTrangThai(false);
        }
        catch (Exception e) { Debug.LogError("[DiemDanh] Nhận mốc: " + e); }
    }

    [TargetRpc]
    void TargetTrangThai(NetworkConnection conn, LoginRewardStateMsg m, bool vuaVaoGame)
    {
        // Stored in statics so a panel opened later can show the last state without asking the
        // server.
        TrangThaiCuoi = m;
        CoDuLieu = true;
        OnTrangThai?.Invoke(m, vuaVaoGame);
    }
}
