/*
 * Per-player fam component: holds the player's fam id, role, name, contribution and icon in
 * server-written sync vars that reach every client, and turns client requests into server calls on
 * FamManager, FamFarmManager and FootballManager. Action commands first pass a shared cooldown;
 * request commands build JSON on the server and send it back by TargetRpc to the owner's
 * FamPanelUI. The owning client's instance becomes the static Local, and changes to its sync vars
 * raise OnFamStateChanged for the UI. On the server, ServerLoadFam registers the player with
 * FamManager, and OnStopServer removes the player from the fam farm before unregistering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Fam cá nhân (1 người chỉ ở 1 fam, thiết kế dành cho fam nhỏ). Gắn trên player
/// prefab, đứng song song PlayerStats. Giữ id + trạng thái sync (để vẽ tên/icon
/// trên đầu người chơi) và mọi lệnh {Cmd}… để FamManager xử lý trên server.
/// </summary>
public class PlayerFam : NetworkBehaviour
{
    // ===== Sync (auto, mọi client) =====
    public readonly SyncVar<int> famId = new SyncVar<int>(0);
    /// <summary>
    /// SrvApplyMembership writes all five sync vars together, and each change triggers RaiseChanged
    /// on clients through the handlers added in Awake.
    /// </summary>
    public readonly SyncVar<int> famRole = new SyncVar<int>(0);        // 0/1/2
    /// <summary>
    /// Starts as an empty string, and SrvApplyMembership turns a null name into "" so clients never
    /// receive null.
    /// </summary>
    public readonly SyncVar<string> famName = new SyncVar<string>("");
    public readonly SyncVar<long> contribution = new SyncVar<long>(0);
    public readonly SyncVar<string> famIcon = new SyncVar<string>("");

    /// <summary>
    /// Filled lazily by the Stats property rather than in Awake.
    /// </summary>
    private PlayerStats stats;

    // Đã đăng ký với FamManager chưa
    private bool registered;

    // Giới hạn tần suất lệnh Cmd -- chống spam
    private float nextAllowedCmdTime;
    /// <summary>
    /// The cooldown is shared by every command that calls CmdAllowed, so a fast create followed by
    /// a kick within 0.25 s drops the kick.
    /// </summary>
    private const float CMD_COOLDOWN = 0.25f;

    /// <summary>
    /// Unity's bool check on the cached reference re-runs GetComponent when the cache is empty or
    /// destroyed; if no PlayerStats exists, User and CharName fall back to "".
    /// </summary>
    public PlayerStats Stats => stats ? stats : (stats = GetComponent<PlayerStats>());
    /// <summary>Username tài khoản (PlayerStats.accountUsername).</summary>
    public string User => Stats != null ? Stats.accountUsername : "";
    /// <summary>Tên nhân vật (PlayerStats.playerName).</summary>
    public string CharName => Stats != null ? Stats.playerName.Value : "";
    public NetworkConnection Conn => Owner;

    // ===== Instance cục bộ + event (UI đăng ký vào đây) =====
    public static PlayerFam Local { get; private set; }
    /// <summary>
    /// Fired only for the Local instance, so UI listeners never hear about other players' fam
    /// changes.
    /// </summary>
    public static event Action OnFamStateChanged;

    /// <summary>
    /// Every sync var change is hooked to RaiseChanged, and RaiseChanged itself filters out
    /// non-local players.
    /// </summary>
    public override void Awake()
    {
        famId.OnChange += (prev, v, a) => RaiseChanged();
        famRole.OnChange += (prev, v, a) => RaiseChanged();
        famName.OnChange += (prev, v, a) => RaiseChanged();
        contribution.OnChange += (prev, v, a) => RaiseChanged();
        famIcon.OnChange += (prev, v, a) => RaiseChanged();
    }

    private void RaiseChanged()
    {
        // Phát event cho UI khi là Local
        if (Local == this && OnFamStateChanged != null) OnFamStateChanged();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Sync var changes that arrived before Local pointed here raised no event, so one is
        // raised now to give the UI the values already received.
        if (IsOwner)
        {
            Local = this;
            RaiseChanged();
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Cleared only if still this instance, so another instance that has since become Local is
        // not unset.
        if (Local == this) Local = null;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Rời khỏi fam farm TRƯỚC khi thoát
        if (FamFarmManager.Instance != null) FamFarmManager.Instance.ServerForceLeave(this, false);
        if (registered && FamManager.Instance != null)
            FamManager.Instance.ServerUnregister(this);
        // Reset so that a second stop does not unregister again.
        registered = false;
    }

    // ===== Đăng ký fam (server gọi khi vào game) =====
    [Server]
    public void ServerLoadFam()
    {
        // Without a manager the player is not registered, and registered stays false so
        // OnStopServer skips unregistering.
        if (FamManager.Instance == null) return;
        FamManager.Instance.ServerRegister(this);
        registered = true;
        // sau một nhịp, đưa về sân nếu đang thi đấu dở
        StartCoroutine(ThuVaoLaiTranBong());
    }

    // Đợi một nhịp rồi mới thử đưa về sân bóng
    private IEnumerator ThuVaoLaiTranBong()
    {
        // Waits four seconds before trying to return the player to an unfinished football match.
        yield return new WaitForSeconds(4f);
        // The object may have been destroyed or the server stopped during the wait; Unity's null
        // check catches a destroyed object.
        if (this == null || !IsServerInitialized) yield break;
        if (FootballManager.Instance != null)
            FootballManager.Instance.ServerThuVaoLaiTran(GetComponent<PlayerFootball>());
    }

    /// <summary>Server: gọi từ FamManager để nạp dữ liệu vào sync var.</summary>
    [Server]
    public void SrvApplyMembership(int id, int role, string name, long cp, string iconId)
    {
        famId.Value = id;
        famRole.Value = role;
        famName.Value = name ?? "";
        contribution.Value = cp;
        famIcon.Value = iconId ?? "";
    }

    /// <summary>Server: gửi thông báo cho client này.</summary>
    [Server]
    public void SrvNotify(string msg)
    {
        // A missing or inactive connection, or no PlayerStats, makes the notice drop silently.
        if (Owner != null && Owner.IsActive && Stats != null) Stats.TargetNotifyClient(Owner, msg);
    }

    /// <summary>Server: yêu cầu client refresh panel.</summary>
    [Server]
    public void SrvRefreshUI()
    {
        if (Owner != null && Owner.IsActive) TargetRefresh(Owner);
    }

    // ===== TargetRpc: server -> client =====
    [TargetRpc]
    private void TargetRefresh(NetworkConnection conn)
    {
        // The NetworkConnection argument picks which client runs this body; the body itself
        // ignores it.
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.OnServerRefresh();
    }

    /// <summary>
    /// Each Target method hands the server-built JSON to the matching FamPanelUI view, and does
    /// nothing if the panel does not exist on that client.
    /// </summary>
    [TargetRpc]
    private void TargetInfo(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowInfo(json);
    }

    [TargetRpc]
    private void TargetMembers(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowMembers(json);
    }

    [TargetRpc]
    private void TargetApps(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowApplications(json);
    }

    [TargetRpc]
    private void TargetWarehouse(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowWarehouse(json);
    }

    [TargetRpc]
    private void TargetBrowse(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowBrowse(json);
    }

    [TargetRpc]
    private void TargetLeaderboard(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowLeaderboard(json);
    }

    // ===========================================================
    // CLIENT -> SERVER  (lệnh Cmd). Server validate.
    // ===========================================================
    private bool CmdAllowed()
    {
        // Example: an allowed call at Time.time 10.0 sets the next slot to 10.25; a call at 10.1
        // returns false with no notice, and a call at 10.3 passes and moves the slot to 10.55.
        if (Time.time < nextAllowedCmdTime) return false;
        nextAllowedCmdTime = Time.time + CMD_COOLDOWN;
        return true;
    }

    /// <summary>
    /// Read again on each access, so a manager created later is picked up.
    /// </summary>
    private FamManager Mgr => FamManager.Instance;

    [ServerRpc]
    public void CmdCreateFam(string name, string iconId)
    {
        // CmdAllowed runs first, so the cooldown is spent even when the manager is missing. The
        // command commands below follow the same pattern and leave all checks to the matching
        // FamManager method.
        if (CmdAllowed() && Mgr != null) Mgr.TryCreateFam(this, name, iconId);
    }

    [ServerRpc]
    public void CmdChangeIcon(string iconId)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryChangeIcon(this, iconId);
    }

    [ServerRpc]
    public void CmdApply(int id)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryApply(this, id);
    }

    [ServerRpc]
    public void CmdCancelApply(int id)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryCancelApply(this, id);
    }

    [ServerRpc]
    public void CmdAccept(string user)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryAccept(this, user);
    }

    [ServerRpc]
    public void CmdReject(string user)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryReject(this, user);
    }

    [ServerRpc]
    public void CmdKick(string user)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryKick(this, user);
    }

    [ServerRpc]
    public void CmdPromote(string user)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryPromote(this, user);
    }

    [ServerRpc]
    public void CmdDemote(string user)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryDemote(this, user);
    }

    [ServerRpc]
    public void CmdTransfer(string user)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryTransferLeader(this, user);
    }

    [ServerRpc]
    public void CmdLeave()
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryLeave(this);
    }

    [ServerRpc]
    public void CmdDisband()
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryDisband(this);
    }

    [ServerRpc]
    public void CmdSetJoinFee(int fee)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TrySetJoinFee(this, fee);
    }

    [ServerRpc]
    public void CmdSetNotice(string txt)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TrySetNotice(this, txt);
    }

    [ServerRpc]
    public void CmdDonateGold(int amount)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryDonateGold(this, amount);
    }

    [ServerRpc]
    public void CmdDonateDiamond(int amount)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryDonateDiamond(this, amount);
    }

    [ServerRpc]
    public void CmdUpgradeCap()
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryUpgradeMemberCap(this);
    }

    /// <summary>
    /// Gold and xp are forwarded unchanged, for FamManager to judge.
    /// </summary>
    [ServerRpc]
    public void CmdDistribute(string user, int gold, int xp)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryDistribute(this, user, gold, xp);
    }

    [ServerRpc]
    public void CmdWithdraw(string item, int amount)
    {
        if (CmdAllowed() && Mgr != null) Mgr.TryWithdraw(this, item, amount);
    }

    /// <summary>Vào nông trại fam. Lỗi được bắt lại và báo cho người chơi.</summary>
    [ServerRpc]
    public void CmdEnterFamFarm()
    {
        if (!CmdAllowed()) return;
        // Unlike the FamManager commands, a missing farm manager sends the player a notice.
        if (FamFarmManager.Instance == null) { SrvNotify("Nông trại fam chưa sẵn sàng!"); return; }

        // Exceptions from the farm are logged with the username and turned into a player notice,
        // so the RPC does not throw.
        try {
            FamFarmManager.Instance.ServerEnterFarm(this);
        } catch (Exception e) {
            Debug.LogError($"[Fam] Lỗi khi vào nông trại ({User}): {e}");
            SrvNotify("Không vào được nông trại lúc này, thử lại sau vài giây!");
        }
    }

    /// <summary>Thả vật nuôi -- dùng prefab lấy qua FamFarmManager.GetAnimalPrefabForItem.
    /// Lỗi được bắt lại và báo cho người chơi.</summary>
    [ServerRpc]
    public void CmdReleaseFamAnimal(ItemData animalItem)
    {
        if (!CmdAllowed()) return;
        // A null item returns with no notice, after the cooldown has already been used.
        if (animalItem == null) return;
        if (FamFarmManager.Instance == null) { SrvNotify("Nông trại fam chưa sẵn sàng!"); return; }
        if (Stats == null) return;

        try {
            // The prefab is looked up by the item's itemName and passed with the player's
            // PlayerStats into the release call.
            GameObject animalPrefab = FamFarmManager.Instance.GetAnimalPrefabForItem(animalItem.itemName);
            FamFarmManager.Instance.ServerTryReleaseAnimal(Stats, animalItem, animalPrefab);
        } catch (Exception e) {
            Debug.LogError($"[Fam] Lỗi khi thả vật nuôi ({User}): {e}");
            SrvNotify("Không thả được vật nuôi lúc này, thử lại sau!");
        }
    }

    [ServerRpc]
    public void CmdRequestInfo()
    {
        // Request commands skip CmdAllowed, so they do not use or check the shared cooldown; the
        // reply goes only to the owner's connection.
        if (Mgr != null) TargetInfo(Owner, Mgr.BuildInfoJson(this));
    }

    [ServerRpc]
    public void CmdRequestMembers()
    {
        if (Mgr != null) TargetMembers(Owner, Mgr.BuildMembersJson(this));
    }

    [ServerRpc]
    public void CmdRequestApps()
    {
        if (Mgr != null) TargetApps(Owner, Mgr.BuildApplicationsJson(this));
    }

    [ServerRpc]
    public void CmdRequestWarehouse()
    {
        if (Mgr != null) TargetWarehouse(Owner, Mgr.BuildWarehouseJson(this));
    }

    [ServerRpc]
    public void CmdBrowse(string search)
    {
        if (Mgr != null) TargetBrowse(Owner, Mgr.BuildBrowseJson(this, search));
    }

    [ServerRpc]
    public void CmdRequestLeaderboard()
    {
        // Requests the top 20 entries.
        if (Mgr != null) TargetLeaderboard(Owner, Mgr.BuildLeaderboardJson(20));
    }

    // ===== Giải đá bóng fam =====
    private FootballManager Fb => FootballManager.Instance;

    [ServerRpc]
    public void CmdFbRegister(string[] usernames)
    {
        // Follows the farm pattern: cooldown, a notice if the manager is missing, and any
        // exception logged and reported.
        if (!CmdAllowed()) return;
        if (Fb == null) { SrvNotify("Giải đá bóng chưa sẵn sàng!"); return; }
        try
        {
            Fb.TryRegister(this, usernames);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Football] Lỗi khi đăng ký ({User}): {e}");
            SrvNotify("Đăng ký thất bại, thử lại sau!");
        }
    }

    [ServerRpc]
    public void CmdFbUnregister()
    {
        if (!CmdAllowed()) return;
        // If FootballManager is missing, the unregister is dropped without a notice.
        if (Fb != null) Fb.TryUnregister(this);
    }

    [ServerRpc]
    public void CmdFbRequestInfo()
    {
        if (Fb != null) TargetFbInfo(Owner, Fb.BuildInfoJson(this));
    }

    [ServerRpc]
    public void CmdFbRequestSquad()
    {
        if (Fb != null) TargetFbSquad(Owner, Fb.BuildSquadJson(this));
    }

    [ServerRpc]
    public void CmdFbRequestMatches()
    {
        if (Fb != null) TargetFbMatches(Owner, Fb.BuildMatchesJson(this));
    }

    /// <summary>Admin chạy thử một vòng đấu ngay lập tức.</summary>
    [ServerRpc]
    public void CmdFbAdminSimulate()
    {
        if (!CmdAllowed()) return;
        // Any nonzero IsAdmin counts as admin; a missing PlayerStats is refused like a non-admin.
        if (Stats == null || Stats.IsAdmin == 0) { SrvNotify("Lệnh này chỉ dành cho quản trị viên."); return; }
        if (Fb != null) Fb.AdminSimulateRound(this);
    }

    /// <summary>
    /// Football replies go through the same FamPanelUI as the fam views.
    /// </summary>
    [TargetRpc]
    private void TargetFbInfo(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowFbInfo(json);
    }

    [TargetRpc]
    private void TargetFbSquad(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowFbSquad(json);
    }

    [TargetRpc]
    private void TargetFbMatches(NetworkConnection c, string json)
    {
        if (FamPanelUI.Instance != null) FamPanelUI.Instance.ShowFbMatches(json);
    }
}
