/*
 * Runs the server-side family (fam) system as a scene-independent singleton. It keeps every fam,
 * member, pending application and warehouse stock in memory, and writes each change through
 * DatabaseManager as it happens. After the server starts it loads everything once and sets
 * IsLoaded; the player actions refuse to run until then. Each Try method follows the same path:
 * validate the caller through Ready/RequireMember/RequireRole, mutate the in-memory records,
 * persist them, and then push state to online players through SyncMembership, SrvNotify and
 * SrvRefreshUI. PlayerFam objects must register on spawn and unregister on despawn so that online
 * lookups and currency delivery route correctly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using UnityEngine;

/// <summary>
/// The first instance to wake becomes Instance and survives scene loads; the in-memory dictionaries
/// below are the live source of truth, and the database only mirrors them.
/// </summary>
public class FamManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only when it still points at this object.
    /// </summary>
    public static FamManager Instance { get; private set; }
    /// <summary>
    /// Becomes true only after LoadAllFromDatabase finishes; Ready rejects every player action
    /// before that.
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Fam records keyed by fam id; the per-fam collections below get an entry whenever a fam is
    /// added here and lose it when the fam is disbanded.
    /// </summary>
    private readonly Dictionary<int, FamRecord> fams = new Dictionary<int, FamRecord>();
    /// <summary>
    /// One membership per username, so a user belongs to at most one fam; a later insert for the
    /// same user replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, FamMemberRec> memberByUser = new Dictionary<string, FamMemberRec>();
    /// <summary>
    /// Same member objects as memberByUser, grouped per fam, so a change to a record through either
    /// index is seen through both.
    /// </summary>
    private readonly Dictionary<int, List<FamMemberRec>> membersByFam = new Dictionary<int, List<FamMemberRec>>();
    /// <summary>
    /// Pending join applications per fam; a user may have applications in several fams at once, up
    /// to MAX_PENDING_APPLICATIONS.
    /// </summary>
    private readonly Dictionary<int, List<FamAppRec>> appsByFam = new Dictionary<int, List<FamAppRec>>();
    /// <summary>
    /// Per-fam item stock, mapping item name to count.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, int>> warehouse = new Dictionary<int, Dictionary<string, int>>();
    /// <summary>
    /// PlayerFam components of currently spawned players, keyed by username; it is not rebuilt by
    /// LoadAllFromDatabase and is filled only through ServerRegister.
    /// </summary>
    private readonly Dictionary<string, PlayerFam> online = new Dictionary<string, PlayerFam>();

    /// <summary>
    /// Counted across all fams together by CountPendingApplications, not per fam.
    /// </summary>
    private const int MAX_PENDING_APPLICATIONS = 3;

    void Awake()
    {
        // A second copy, for example from reloading a scene that contains the manager, destroys
        // itself so the existing Instance and its loaded data stay in charge.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // Manager có thể sinh ra ở scene con (nếu đã đặt thẳng), move ra gốc trước.
        if (transform.parent != null) transform.SetParent(null);
        // Unity applies DontDestroyOnLoad only to root objects, which is why the object is
        // unparented just before this call.
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        StartCoroutine(WaitServerThenLoad());
    }

    /// <summary>
    /// Polls once per frame until FishNet reports the server started and DatabaseManager exists;
    /// loading before then would have no database to read.
    /// </summary>
    IEnumerator WaitServerThenLoad()
    {
        while (InstanceFinder.ServerManager == null || !InstanceFinder.IsServerStarted)
            yield return null;
        while (DatabaseManager.Instance == null)
            yield return null;
        LoadAllFromDatabase();
    }

    // ===================================================================
    // NẠP DỮ LIỆU
    // ===================================================================
    void LoadAllFromDatabase()
    {
        // The second null check covers the instance disappearing between the wait loop and this
        // call.
        DatabaseManager db = DatabaseManager.Instance;
        if (db == null) return;

        // The online map is kept, so players who registered earlier remain reachable after a
        // reload.
        fams.Clear(); memberByUser.Clear(); membersByFam.Clear(); appsByFam.Clear(); warehouse.Clear();

        // Fams load first because the member, application and warehouse passes below drop any row
        // whose fam id is not already present.
        foreach (FamRecord f in db.LoadAllFams())
        {
            fams[f.famId] = f;
            membersByFam[f.famId] = new List<FamMemberRec>();
            appsByFam[f.famId] = new List<FamAppRec>();
            warehouse[f.famId] = new Dictionary<string, int>();
        }
        foreach (FamMemberRec m in db.LoadAllFamMembers())
        {
            // Members pointing at a missing fam are skipped and end up in neither index, so
            // GetMember treats them as fam-less.
            if (!fams.ContainsKey(m.famId)) continue;
            memberByUser[m.username] = m;
            membersByFam[m.famId].Add(m);
        }
        foreach (FamAppRec a in db.LoadAllFamApplications())
        {
            if (fams.ContainsKey(a.famId)) appsByFam[a.famId].Add(a);
        }
        // Each warehouse row is a fam id paired with an item name and a count; a repeated item for
        // the same fam keeps the last count read.
        foreach (KeyValuePair<int, KeyValuePair<string, int>> w in db.LoadAllFamWarehouse())
        {
            if (fams.ContainsKey(w.Key)) warehouse[w.Key][w.Value.Key] = w.Value.Value;
        }

        IsLoaded = true;
        Debug.Log($"[Fam] Đã nạp {fams.Count} fam, {memberByUser.Count} thành viên từ database.");
    }

    // ===================================================================
    // TRUY VẤN
    // ===================================================================
    public FamRecord GetFam(int famId) => fams.TryGetValue(famId, out var f) ? f : null;

    public FamMemberRec GetMember(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;
        return memberByUser.TryGetValue(username, out var m) ? m : null;
    }

    /// <summary>
    /// When the fam has no entry, this returns a fresh empty list that is not stored, so anything
    /// added to it is lost; callers add only for fams that exist, whose lists were registered at
    /// load or creation.
    /// </summary>
    public List<FamMemberRec> GetMembers(int famId)
        => membersByFam.TryGetValue(famId, out var l) ? l : new List<FamMemberRec>();

    /// <summary>
    /// Same rule as GetMembers: a missing fam yields a throwaway empty list.
    /// </summary>
    List<FamAppRec> GetApps(int famId)
        => appsByFam.TryGetValue(famId, out var l) ? l : new List<FamAppRec>();

    /// <summary>
    /// Unlike GetMembers and GetApps, a missing entry is created and stored here, so writes through
    /// the returned dictionary are always kept.
    /// </summary>
    Dictionary<string, int> GetWarehouse(int famId)
    {
        if (!warehouse.TryGetValue(famId, out var w))
        {
            w = new Dictionary<string, int>();
            warehouse[famId] = w;
        }
        return w;
    }

    public int MemberCount(int famId) => GetMembers(famId).Count;

    /// <summary>Zone (vùng đất farm) mà fam đang thuê. -1 = chưa thuê.</summary>
    public int GetFarmZone(int famId)
    {
        FamRecord f = GetFam(famId);
        return f == null ? -1 : f.farmZone;
    }

    /// <summary>
    /// Returns null for offline users; most callers treat null as "skip the live update" and rely
    /// on the database for persistence.
    /// </summary>
    public PlayerFam GetOnline(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;
        return online.TryGetValue(username, out var p) ? p : null;
    }

    // ===================================================================
    // PlayerFam gọi khi player spawn / despawn
    // ===================================================================
    public void ServerRegister(PlayerFam pf)
    {
        if (pf == null || string.IsNullOrEmpty(pf.User)) return;
        // Overwrites any older entry for the same user, so the newest spawn wins.
        online[pf.User] = pf;
        FamMemberRec me = GetMember(pf.User);
        if (me != null)
        {
            FamRecord f = GetFam(me.famId);
            if (f != null)
            {
                // Đồng bộ charName mới nhất (đổi char không đổi tên fam)
                if (!string.IsNullOrEmpty(pf.CharName) && me.charName != pf.CharName)
                {
                    me.charName = pf.CharName;
                    DatabaseManager.Instance?.UpsertFamMember(me);
                }
                pf.SrvApplyMembership(f.famId, me.role, f.famName, me.contribution, f.iconId);
                return;
            }
        }
        pf.SrvApplyMembership(0, 0, "", 0, "");
    }

    /// <summary>
    /// Removes the user only if the registered object is this exact instance, so a late despawn of
    /// an old object cannot unregister a newer spawn of the same user.
    /// </summary>
    public void ServerUnregister(PlayerFam pf)
    {
        if (pf == null || string.IsNullOrEmpty(pf.User)) return;
        if (online.TryGetValue(pf.User, out PlayerFam cur) && cur == pf)
            online.Remove(pf.User);
    }

    // ===================================================================
    // PERSIST & BROADCAST
    // ===================================================================
    void SaveFam(FamRecord f)
    {
        DatabaseManager.Instance?.SaveFam(f);
    }

    void SaveMember(FamMemberRec m)
    {
        DatabaseManager.Instance?.UpsertFamMember(m);
    }

    /// <summary>
    /// Asks every online member of the fam to redraw its fam UI; offline members are skipped.
    /// </summary>
    void RefreshFam(int famId)
    {
        foreach (FamMemberRec m in GetMembers(famId))
        {
            PlayerFam p = GetOnline(m.username);
            if (p != null) p.SrvRefreshUI();
        }
    }

    /// <summary>
    /// exceptUser lets the subject of an event, such as a new joiner who gets their own message, be
    /// left out of the broadcast.
    /// </summary>
    void NotifyFam(int famId, string msg, string exceptUser = null)
    {
        foreach (FamMemberRec m in GetMembers(famId))
        {
            if (exceptUser != null && m.username == exceptUser) continue;
            PlayerFam p = GetOnline(m.username);
            if (p != null) p.SrvNotify(msg);
        }
    }

    /// <summary>Đồng bộ SyncVar Fam cho 1 player (buff/bảng tên đọc vào).</summary>
    void SyncMembership(string username)
    {
        PlayerFam p = GetOnline(username);
        if (p == null) return;
        FamMemberRec m = GetMember(username);
        if (m == null) { p.SrvApplyMembership(0, 0, "", 0, ""); return; }
        FamRecord f = GetFam(m.famId);
        if (f == null) { p.SrvApplyMembership(0, 0, "", 0, ""); return; }
        p.SrvApplyMembership(f.famId, m.role, f.famName, m.contribution, f.iconId);
    }

    // ===================================================================
    // CỐNG HIẾN / CẤP FAM (D)
    // grantGuildXp=false: chỉ cộng điểm cống hiến cá nhân, KHÔNG tăng cấp fam
    // ===================================================================
    void AddContribution(FamRecord f, FamMemberRec m, long cp, bool grantGuildXp, long guildXp = -1)
    {
        if (f == null || m == null || cp <= 0) return;
        // The level is read before the XP is added so that a level-up can be detected by comparing
        // against it afterwards.
        int oldLvl = f.Level;
        m.contribution += cp;
        m.totalContribution += cp;
        if (grantGuildXp) f.guildXp += (guildXp >= 0 ? guildXp : cp);
        SaveMember(m);
        SaveFam(f);
        SyncMembership(m.username);
        if (grantGuildXp)
        {
            int newLvl = f.Level;
            if (newLvl > oldLvl)
                NotifyFam(f.famId, $"🎉 Fam [{f.famName}] đã lên cấp {newLvl}!");
        }
    }

    /// <summary>Trừ vàng từ QUỸ CHUNG của fam: ưu tiên Cống Nạp, thiếu thì Nông Trại.
    /// Không đủ thì false.</summary>
    bool TrySpendUpgradeGold(FamRecord f, long need, out string err)
    {
        err = "";
        if (need <= 0) return true;
        long total = f.donaGold + f.farmGold;
        if (total < need)
        {
            err = $"Hai quỹ cộng lại chỉ có {total:N0} vàng, cần {need:N0} vàng.";
            return false;
        }
        long fromDona = System.Math.Min(f.donaGold, need);
        f.donaGold -= fromDona;
        f.farmGold -= (need - fromDona);
        return true;
    }

    /// <summary>Cộng vàng/kim cương: online thì vào thẳng, offline thì ghi vào database.</summary>
    void GiveCurrency(string username, int coins, int diamonds, string reasonForMail)
    {
        if (string.IsNullOrEmpty(username)) return;
        // A call with nothing positive to give is ignored, so refunds of zero fees pass through
        // harmlessly.
        if (coins <= 0 && diamonds <= 0) return;
        PlayerFam p = GetOnline(username);
        if (p != null && p.Stats != null)
        {
            if (coins > 0) p.Stats.AddCoins(coins);
            if (diamonds > 0) p.Stats.AddDiamonds(diamonds);
            p.SrvNotify(reasonForMail);
        }
        else
        {
            DatabaseManager.Instance?.AddOfflineCurrency(username, coins, diamonds);
        }
    }

    // ===================================================================
    // API CHO CÁC SYSTEM KHÁC (DailyReward/Guess/Rank)
    // ===================================================================

    /// <summary>Cộng trực tiếp vào quỹ chung của fam (thưởng xếp hạng fam...).</summary>
    public void ServerAddPrize(int famId, long gold, long diamond)
    {
        FamRecord f = GetFam(famId);
        if (f == null) return;
        if (gold > 0) f.farmGold += gold;
        if (diamond > 0) f.donaDiamond += diamond;
        SaveFam(f);
        RefreshFam(famId);
    }

    /// <summary>Thưởng cho đúng 1 user (không phân biệt trong/ngoài fam). Online thì cộng thẳng,
    /// offline thì ghi vào database.</summary>
    public void ServerGiveCurrencyTo(string username, int coins, int diamonds, string lyDo)
    {
        GiveCurrency(username, coins, diamonds, lyDo);
    }

    /// <summary>Trong ngày thi đấu giải đá bóng: khoá hẳn hành động rời/đuổi/chuyển chủ/giải tán.</summary>
    bool BiKhoaViNgayThiDau(PlayerFam pf)
    {
        if (!FootballConfig.IsTournamentDayNow()) return false;
        if (pf != null) pf.SrvNotify("Hôm nay là NGÀY THI ĐẤU giải đá bóng — không thể rời/đuổi/chuyển chủ/giải tán fam. Hãy chờ sang ngày mai.");
        return true;
    }

    // ===================================================================
    // ĐƠN XIN VÀO (D+E)
    // ===================================================================
    void RefundApplication(FamAppRec a, string reason)
    {
        if (a == null) return;
        GetApps(a.famId).Remove(a);
        DatabaseManager.Instance?.DeleteFamApplication(a.famId, a.username);
        if (a.paidFee > 0)
            GiveCurrency(a.username, 0, a.paidFee, $"Đã hoàn {a.paidFee} kim cương phí xin vào fam ({reason}).");
    }

    /// <summary>
    /// Matching applications are collected first and refunded afterwards, because RefundApplication
    /// removes items from the lists being scanned.
    /// </summary>
    void RefundAllApplicationsOf(string username, string reason)
    {
        var toRefund = new List<FamAppRec>();
        foreach (KeyValuePair<int, List<FamAppRec>> kv in appsByFam)
            foreach (FamAppRec a in kv.Value)
                if (a.username == username) toRefund.Add(a);
        foreach (FamAppRec a in toRefund)
            RefundApplication(a, reason);
    }

    /// <summary>
    /// Scans every fam's list, so the count covers the user's applications across all fams;
    /// TryApply compares it with MAX_PENDING_APPLICATIONS.
    /// </summary>
    int CountPendingApplications(string username)
    {
        int c = 0;
        foreach (KeyValuePair<int, List<FamAppRec>> kv in appsByFam)
            foreach (FamAppRec a in kv.Value)
                if (a.username == username) c++;
        return c;
    }

    FamAppRec FindApplication(int famId, string username)
    {
        foreach (FamAppRec a in GetApps(famId))
            if (a.username == username) return a;
        return null;
    }

    /// <summary>
    /// TryPromote compares this count with FamConfig.MAX_DEPUTIES.
    /// </summary>
    int CountDeputies(int famId)
    {
        int c = 0;
        foreach (FamMemberRec m in GetMembers(famId))
            if (m.role == FamConfig.ROLE_DEPUTY) c++;
        return c;
    }

    // ===================================================================
    // HÀNH ĐỘNG — LẬP / XIN VÀO
    // ===================================================================
    public void TryCreateFam(PlayerFam pf, string rawName, string rawIconId)
    {
        if (!Ready(pf)) return;
        if (GetMember(pf.User) != null) { pf.SrvNotify("Bạn đang ở trong một fam rồi!"); return; }
        // A null name is treated as empty and then checked by FamConfig.ValidateName, which
        // returns an error message or null.
        string name = (rawName ?? "").Trim();
        string err = FamConfig.ValidateName(name);
        if (err != null) { pf.SrvNotify(err); return; }
        string icon = NormalizeIconId(rawIconId);
        if (pf.Stats == null) return;
        if (pf.Stats.diamonds.Value < 1000)
        { pf.SrvNotify($"Lập fam cần {1000} kim cương!"); return; }

        // CreateFam returns -1 when the name is taken and another value of 0 or less on other
        // failures; in both cases no diamonds are spent.
        int newId = DatabaseManager.Instance.CreateFam(name, pf.User, pf.CharName,
            1, icon);
        if (newId == -1) { pf.SrvNotify("Tên fam này đã có người dùng, hãy chọn tên khác!"); return; }
        if (newId <= 0) { pf.SrvNotify("Lỗi hệ thống khi tạo fam, thử lại sau!"); return; }

        pf.Stats.SpendDiamonds(1000);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var fam = new FamRecord
        {
            famId = newId, famName = name, leaderUser = pf.User,
            iconId = icon,
            joinFee = 1,
            memberCap = 5, farmRows = 1, farmZone = -1,
            createdTime = now
        };
        // All four per-fam collections are registered together so later GetMembers/GetApps
        // additions on this id are kept.
        fams[newId] = fam;
        membersByFam[newId] = new List<FamMemberRec>();
        appsByFam[newId] = new List<FamAppRec>();
        warehouse[newId] = new Dictionary<string, int>();

        var me = new FamMemberRec { username = pf.User, charName = pf.CharName, famId = newId, role = FamConfig.ROLE_LEADER, joinTime = now };
        memberByUser[pf.User] = me;
        membersByFam[newId].Add(me);

        // Applications the creator had sent to other fams are refunded, since a fam member cannot
        // also be an applicant.
        RefundAllApplicationsOf(pf.User, "bạn đã lập fam riêng");
        SyncMembership(pf.User);
        pf.SrvNotify("Chúc mừng! Fam [" + name + "] đã được thành lập.");
        pf.SrvRefreshUI();
        BroadcastWorld($"🏰 Fam [{name}] vừa được {pf.CharName} thành lập!");
    }

    /// <summary>
    /// The fee is taken immediately and kept on the application as paidFee. It becomes fam donation
    /// diamonds if the application is accepted, and is refunded in every other outcome.
    /// </summary>
    public void TryApply(PlayerFam pf, int famId)
    {
        if (!Ready(pf)) return;
        if (GetMember(pf.User) != null) { pf.SrvNotify("Bạn đang ở trong một fam rồi!"); return; }
        FamRecord fam = GetFam(famId);
        if (fam == null) { pf.SrvNotify("Fam này không còn tồn tại!"); return; }
        if (FindApplication(famId, pf.User) != null)
        { pf.SrvNotify("Bạn đã nộp đơn vào fam này rồi, hãy chờ duyệt!"); return; }
        // Capacity is checked here and again in TryAccept, because the fam can fill up while the
        // application is pending.
        if (MemberCount(famId) >= fam.memberCap) { pf.SrvNotify("Fam này đã đầy chỗ!"); return; }
        if (CountPendingApplications(pf.User) >= MAX_PENDING_APPLICATIONS)
        { pf.SrvNotify($"Bạn đang chờ duyệt ở {MAX_PENDING_APPLICATIONS} fam rồi. Hãy huỷ bớt đơn cũ!"); return; }

        // The stored joinFee is clamped again here, so an out-of-range value in the database
        // cannot charge outside JOIN_FEE_MIN..JOIN_FEE_MAX.
        int fee = Mathf.Clamp(fam.joinFee, FamConfig.JOIN_FEE_MIN, FamConfig.JOIN_FEE_MAX);
        if (pf.Stats == null) return;
        if (pf.Stats.diamonds.Value < fee)
        { pf.SrvNotify($"Xin vào fam này cần {fee} kim cương!"); return; }

        pf.Stats.SpendDiamonds(fee);
        var app = new FamAppRec
        {
            famId = famId, username = pf.User, charName = pf.CharName,
            paidFee = fee, applyTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        GetApps(famId).Add(app);
        DatabaseManager.Instance?.InsertFamApplication(app);

        pf.SrvNotify($"Đã nộp đơn vào fam [{fam.famName}] (giam {fee} kim cương, được hoàn nếu không vào được).");
        pf.SrvRefreshUI();
        // Báo riêng cho lãnh đạo đang online của fam
        foreach (FamMemberRec m in GetMembers(famId))
        {
            // Only members whose role is at least ROLE_DEPUTY are alerted, matching who can accept
            // or reject.
            if (m.role < FamConfig.ROLE_DEPUTY) continue;
            PlayerFam lp = GetOnline(m.username);
            if (lp != null) { lp.SrvNotify($"📩 {pf.CharName} vừa xin vào fam!"); lp.SrvRefreshUI(); }
        }
    }

    public void TryCancelApply(PlayerFam pf, int famId)
    {
        if (!Ready(pf)) return;
        FamAppRec app = FindApplication(famId, pf.User);
        if (app == null) { pf.SrvNotify("Bạn không có đơn nào ở fam này."); return; }
        RefundApplication(app, "bạn tự huỷ đơn");
        pf.SrvRefreshUI();
    }

    /// <summary>
    /// Deputy or leader only. If the applicant already joined another fam, the application is
    /// refunded and closed. If the fam is full, it stays pending and nothing is charged or
    /// refunded.
    /// </summary>
    public void TryAccept(PlayerFam pf, string targetUser)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_DEPUTY, out fam, out me)) return;
        FamAppRec app = FindApplication(fam.famId, targetUser);
        if (app == null) { pf.SrvNotify("Đơn này không còn nữa."); return; }
        if (GetMember(targetUser) != null)
        {
            RefundApplication(app, "người này đã vào fam khác");
            pf.SrvNotify($"{app.charName} đã gia nhập fam khác, đơn được huỷ và hoàn phí.");
            pf.SrvRefreshUI();
            return;
        }
        if (MemberCount(fam.famId) >= fam.memberCap)
        { pf.SrvNotify("Fam đã đầy chỗ! Hãy nâng sức chứa hoặc để lần sau."); return; }

        // The escrowed fee moves into the donation fund instead of being refunded.
        fam.donaDiamond += app.paidFee; // phí xin vào nhập Quỹ Cống Nạp
        var m = new FamMemberRec
        {
            username = app.username, charName = app.charName, famId = fam.famId,
            role = FamConfig.ROLE_MEMBER, joinTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        memberByUser[app.username] = m;
        // Safe to add through GetMembers because RequireRole proved the fam exists, so its stored
        // list is returned.
        GetMembers(fam.famId).Add(m);
        SaveMember(m);
        SaveFam(fam);
        GetApps(fam.famId).Remove(app);
        DatabaseManager.Instance?.DeleteFamApplication(fam.famId, app.username);
        // Runs after this application is removed, so only applications to other fams are refunded.
        RefundAllApplicationsOf(app.username, "bạn đã vào fam khác");

        SyncMembership(app.username);
        PlayerFam newMeOnline = GetOnline(app.username);
        if (newMeOnline != null)
        {
            newMeOnline.SrvNotify($"🎉 Bạn đã được nhận vào fam [{fam.famName}]!");
            newMeOnline.SrvRefreshUI();
        }
        // The new member is excluded here because they already received a personal welcome above.
        NotifyFam(fam.famId, $"👋 {app.charName} vừa gia nhập fam!", app.username);
        RefreshFam(fam.famId);
    }

    public void TryReject(PlayerFam pf, string targetUser)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_DEPUTY, out fam, out me)) return;
        FamAppRec app = FindApplication(fam.famId, targetUser);
        if (app == null) { pf.SrvNotify("Đơn này không còn nữa."); return; }
        // The name is copied before the refund removes the application from its fam's list.
        string charName = app.charName;
        RefundApplication(app, "đơn bị từ chối");
        PlayerFam online = GetOnline(targetUser);
        if (online != null) online.SrvRefreshUI();
        pf.SrvNotify($"Đã từ chối đơn của {charName} và hoàn phí cho họ.");
        pf.SrvRefreshUI();
    }

    /// <summary>
    /// A deputy may kick only members below deputy rank; no one may kick the leader or themselves,
    /// and tournament days block kicking entirely.
    /// </summary>
    public void TryKick(PlayerFam pf, string targetUser)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_DEPUTY, out fam, out me)) return;
        if (BiKhoaViNgayThiDau(pf)) return;
        if (targetUser == pf.User) { pf.SrvNotify("Bạn không thể tự đuổi chính mình!"); return; }
        FamMemberRec target = GetMember(targetUser);
        if (target == null || target.famId != fam.famId)
        { pf.SrvNotify("Người này không ở trong fam của bạn."); return; }
        if (me.role == FamConfig.ROLE_DEPUTY && target.role >= FamConfig.ROLE_DEPUTY)
        { pf.SrvNotify("Phó fam chỉ được đuổi thành viên thường!"); return; }
        if (target.role == FamConfig.ROLE_LEADER) { pf.SrvNotify("Không thể đuổi chủ fam!"); return; }

        string charName = target.charName;
        RemoveMemberInternal(fam, target, $"Bạn đã bị đuổi khỏi fam [{fam.famName}].");
        NotifyFam(fam.famId, $"🚪 {charName} đã bị đưa ra khỏi fam.", null);
        pf.SrvRefreshUI();
    }

    /// <summary>
    /// Leaders must transfer leadership or disband first, so a fam is never left without its leader
    /// through this path; contribution is not refunded.
    /// </summary>
    public void TryLeave(PlayerFam pf)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireMember(pf, out fam, out me)) return;
        if (BiKhoaViNgayThiDau(pf)) return;
        if (me.role == FamConfig.ROLE_LEADER)
        { pf.SrvNotify("Chủ fam phải chuyển quyền cho người khác hoặc giải tán fam trước khi rời!"); return; }
        string charName = me.charName;
        int famId = fam.famId;
        RemoveMemberInternal(fam, me, null);
        pf.SrvNotify($"Bạn đã rời fam [{fam.famName}]. Toàn bộ điểm cống hiến và phần đã góp không được hoàn lại.");
        NotifyFam(famId, $"🚪 {charName} đã rời fam.", null);
    }

    /// <summary>
    /// Deletes the membership in memory and in the database. If the target is online, it also
    /// forces them out of the fam farm, clears their synced fam fields and refreshes their UI. The
    /// remaining members are refreshed last.
    /// </summary>
    void RemoveMemberInternal(FamRecord f, FamMemberRec m, string noticeToTarget)
    {
        GetMembers(f.famId).Remove(m);
        memberByUser.Remove(m.username);
        DatabaseManager.Instance?.DeleteFamMember(m.username);
        PlayerFam online = GetOnline(m.username);
        if (online != null)
        {
            if (FamFarmManager.Instance != null)
                FamFarmManager.Instance.ServerForceLeave(online, true);
            online.SrvApplyMembership(0, 0, "", 0, "");
            if (!string.IsNullOrEmpty(noticeToTarget)) online.SrvNotify(noticeToTarget);
            online.SrvRefreshUI();
        }
        RefreshFam(f.famId);
    }

    public void TryPromote(PlayerFam pf, string targetUser)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        FamMemberRec m = GetMember(targetUser);
        if (m == null || m.famId != fam.famId) { pf.SrvNotify("Người này không ở trong fam của bạn."); return; }
        // Only members whose role is exactly 0 can be promoted.
        if (m.role != 0) { pf.SrvNotify("Người này đã có chức vụ rồi."); return; }
        if (CountDeputies(fam.famId) >= FamConfig.MAX_DEPUTIES)
        { pf.SrvNotify($"Fam chỉ được có {1} phó fam. Hãy miễn nhiệm người cũ trước!"); return; }
        m.role = FamConfig.ROLE_DEPUTY;
        SaveMember(m);
        SyncMembership(m.username);
        NotifyFam(fam.famId, $"⭐ {m.charName} được bổ nhiệm làm PHÓ FAM!", null);
        RefreshFam(fam.famId);
    }

    public void TryDemote(PlayerFam pf, string targetUser)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        FamMemberRec m = GetMember(targetUser);
        if (m == null || m.famId != fam.famId) { pf.SrvNotify("Người này không ở trong fam của bạn."); return; }
        // Only a member whose role is exactly 1 can be demoted, and they return to ROLE_MEMBER.
        if (m.role != 1) { pf.SrvNotify("Người này không phải phó fam."); return; }
        m.role = FamConfig.ROLE_MEMBER;
        SaveMember(m);
        SyncMembership(m.username);
        NotifyFam(fam.famId, $"{m.charName} đã thôi giữ chức phó fam.", null);
        RefreshFam(fam.famId);
    }

    /// <summary>
    /// The old leader drops to ROLE_MEMBER rather than deputy, and the target takes ROLE_LEADER
    /// whatever their previous role was. Both records and the fam's leaderUser are saved before
    /// anyone is notified.
    /// </summary>
    public void TryTransferLeader(PlayerFam pf, string targetUser)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        if (BiKhoaViNgayThiDau(pf)) return;
        if (targetUser == pf.User) { pf.SrvNotify("Bạn đang là chủ fam rồi!"); return; }
        FamMemberRec target = GetMember(targetUser);
        if (target == null || target.famId != fam.famId) { pf.SrvNotify("Người này không ở trong fam của bạn."); return; }

        me.role = FamConfig.ROLE_MEMBER;
        target.role = FamConfig.ROLE_LEADER;
        fam.leaderUser = target.username;
        SaveMember(me);
        SaveMember(target);
        SaveFam(fam);
        SyncMembership(me.username);
        SyncMembership(target.username);
        NotifyFam(fam.famId, $"👑 {target.charName} đã trở thành CHỦ FAM mới của [{fam.famName}]!", null);
        RefreshFam(fam.famId);
    }

    /// <summary>
    /// Allowed only when the leader is the last member (count at most 1). Funds, warehouse and
    /// contribution are deleted along with the fam.
    /// </summary>
    public void TryDisband(PlayerFam pf)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        if (BiKhoaViNgayThiDau(pf)) return;
        if (MemberCount(fam.famId) > 1)
        { pf.SrvNotify("Phải đưa hết thành viên ra khỏi fam trước khi giải tán!"); return; }

        int famId = fam.famId;
        string famName = fam.famName;
        // Hoàn tiền mọi đơn còn treo, dọn database
        foreach (FamAppRec a in new List<FamAppRec>(GetApps(famId)))
            RefundApplication(a, "fam đã giải tán");
        // Trả vùng đất nếu fam đang thuê farm
        if (FamFarmManager.Instance != null)
            FamFarmManager.Instance.ServerOnFamDisbanded(famId);
        memberByUser.Remove(me.username);
        membersByFam.Remove(famId);
        appsByFam.Remove(famId);
        warehouse.Remove(famId);
        fams.Remove(famId);
        DatabaseManager.Instance?.DeleteFam(famId);

        pf.SrvApplyMembership(0, 0, "", 0, "");
        pf.SrvNotify($"Fam [{famName}] đã giải tán. Toàn bộ quỹ, kho đồ và điểm cống hiến đã mất.");
        pf.SrvRefreshUI();
    }

    /// <summary>
    /// Leader only; the requested fee is clamped to JOIN_FEE_MIN..JOIN_FEE_MAX before saving.
    /// </summary>
    public void TrySetJoinFee(PlayerFam pf, int fee)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        fam.joinFee = Mathf.Clamp(fee, FamConfig.JOIN_FEE_MIN, FamConfig.JOIN_FEE_MAX);
        SaveFam(fam);
        pf.SrvNotify($"Đã đặt phí gia nhập: {fam.joinFee} kim cương.");
        RefreshFam(fam.famId);
    }

    /// <summary>Icon hợp lệ nếu có trong FamIconLibrary (do Editor quét).
    /// rawIconId rỗng (bot/logic) hoặc id không tồn tại → icon gốc.</summary>
    string NormalizeIconId(string rawIconId)
    {
        string id = (rawIconId ?? "").Trim();
        if (id.Length > 50) id = id.Substring(0, 50);
        if (FamIconLibrary.IsValid(id)) return id;
        return FamIconLibrary.DefaultId;
    }

    /// <summary>
    /// Unlike creation, an unknown icon is rejected instead of replaced by the default. The 500
    /// diamonds come from the leader's own balance, and every member is re-synced because the icon
    /// is part of their synced fam fields.
    /// </summary>
    public void TryChangeIcon(PlayerFam pf, string rawIconId)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        if (pf.Stats == null) return;
        string icon = (rawIconId ?? "").Trim();
        if (!FamIconLibrary.IsValid(icon)) { pf.SrvNotify("Icon này không còn tồn tại, hãy chọn cái khác!"); return; }
        if (icon == fam.iconId) { pf.SrvNotify("Fam đang dùng đúng icon này rồi!"); return; }
        int cost = 500;
        if (pf.Stats.diamonds.Value < cost)
        { pf.SrvNotify($"Đổi icon fam cần {cost} kim cương (của riêng bạn, không lấy từ quỹ fam)."); return; }
        pf.Stats.SpendDiamonds(cost);
        fam.iconId = icon;
        SaveFam(fam);
        foreach (FamMemberRec m in GetMembers(fam.famId)) SyncMembership(m.username);
        NotifyFam(fam.famId, "🎨 Fam đã đổi icon mới!", null);
        RefreshFam(fam.famId);
    }

    public void TrySetNotice(PlayerFam pf, string notice)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        // Length and content limits are left to FamConfig.ClampNotice.
        fam.notice = FamConfig.ClampNotice(notice);
        SaveFam(fam);
        pf.SrvNotify("Đã cập nhật thông báo fam.");
        RefreshFam(fam.famId);
    }

    // ===================================================================
    // ĐÓNG GÓP QUỸ (E)
    // ===================================================================
    public void TryDonateGold(PlayerFam pf, int amount)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireMember(pf, out fam, out me)) return;
        if (pf.Stats == null) return;
        amount = Mathf.Clamp(amount, 0, FamConfig.DONATE_GOLD_MAX);
        if (amount <= 0) { pf.SrvNotify("Số vàng góp phải lớn hơn 0!"); return; }
        if (pf.Stats.coins.Value < amount) { pf.SrvNotify("Bạn không đủ vàng!"); return; }

        pf.Stats.SpendCoins(amount);
        fam.donaGold += amount;
        SaveFam(fam);
        long cp = FamConfig.CpForGold(amount);
        AddContribution(fam, me, cp, grantGuildXp: false); // góp tiền KHÔNG tăng cấp fam
        pf.SrvNotify(cp > 0
            ? $"Đã góp {amount:N0} vàng vào Quỹ Cống Nạp (+{cp} điểm cống hiến)."
            : $"Đã góp {amount:N0} vàng. (Cần góp đủ {FamConfig.GOLD_PER_CP:N0} vàng mới được 1 điểm cống hiến)");
        RefreshFam(fam.famId);
    }

    /// <summary>
    /// Same flow as gold donations, using DONATE_DIAMOND_MAX and CpForDiamond; the diamonds go to
    /// the donation fund.
    /// </summary>
    public void TryDonateDiamond(PlayerFam pf, int amount)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireMember(pf, out fam, out me)) return;
        if (pf.Stats == null) return;
        amount = Mathf.Clamp(amount, 0, FamConfig.DONATE_DIAMOND_MAX);
        if (amount <= 0) { pf.SrvNotify("Số kim cương góp phải lớn hơn 0!"); return; }
        if (pf.Stats.diamonds.Value < amount) { pf.SrvNotify("Bạn không đủ kim cương!"); return; }

        pf.Stats.SpendDiamonds(amount);
        fam.donaDiamond += amount;
        SaveFam(fam);
        long cp = FamConfig.CpForDiamond(amount);
        AddContribution(fam, me, cp, grantGuildXp: false); // góp tiền KHÔNG tăng cấp fam
        pf.SrvNotify($"Đã góp {amount:N0} kim cương vào Quỹ Cống Nạp (+{cp} điểm cống hiến).");
        RefreshFam(fam.famId);
    }

    /// <summary>
    /// Needs the fam level required for the next step, diamonds from the donation fund only, and
    /// gold from both funds combined. The step index comes from the current cap.
    /// </summary>
    public void TryUpgradeMemberCap(PlayerFam pf)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        if (fam.memberCap >= FamConfig.CAP_MAX) { pf.SrvNotify("Sức chứa đã đạt tối đa!"); return; }
        int idx = FamConfig.CapRaiseIndex(fam.memberCap);
        int reqLvl = FamConfig.CapRequiredLevel(idx);
        if (fam.Level < reqLvl)
        { pf.SrvNotify($"Fam phải đạt cấp {reqLvl} mới nâng được sức chứa lần này (đang cấp {fam.Level})."); return; }
        long goldNeed = FamConfig.CapRaiseGold(idx);
        long diaNeed = FamConfig.CapRaiseDiamond(idx);
        // Diamonds and gold are both checked before anything is deducted, so a shortfall in either
        // leaves both funds untouched.
        if (fam.donaDiamond < diaNeed) { pf.SrvNotify($"Cần {diaNeed:N0} kim cương trong Quỹ Cống Nạp (đang có {fam.donaDiamond:N0})."); return; }
        long total = fam.donaGold + fam.farmGold;
        if (total < goldNeed) { pf.SrvNotify($"Cần {goldNeed:N0} vàng. Hai quỹ cộng lại mới có {total:N0} " +
            $"(Cống Nạp {fam.donaGold:N0} + Nông Trại {fam.farmGold:N0})."); return; }
        fam.donaDiamond -= diaNeed;
        // The combined-gold check just above means the spend cannot come up short here.
        string spendErr; TrySpendUpgradeGold(fam, goldNeed, out spendErr);
        // The cap grows by CAP_STEP but never past CAP_MAX.
        fam.memberCap = Mathf.Min(FamConfig.CAP_MAX, fam.memberCap + FamConfig.CAP_STEP);
        SaveFam(fam);
        NotifyFam(fam.famId, $"🏗️ Fam đã mở rộng lên {fam.memberCap} chỗ!", null);
        RefreshFam(fam.famId);
    }

    /// <summary>
    /// Leader only. It pays out from the farm fund, with gold and XP each clamped to
    /// 0..DISTRIBUTE_MAX. Gold can reach offline members through GiveCurrency, but XP needs the
    /// target online.
    /// </summary>
    public void TryDistribute(PlayerFam pf, string targetUser, int gold, int xp)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireRole(pf, FamConfig.ROLE_LEADER, out fam, out me)) return;
        FamMemberRec m = GetMember(targetUser);
        if (m == null || m.famId != fam.famId) { pf.SrvNotify("Người này không ở trong fam của bạn."); return; }
        gold = Mathf.Clamp(gold, 0, FamConfig.DISTRIBUTE_MAX);
        xp = Mathf.Clamp(xp, 0, FamConfig.DISTRIBUTE_MAX);
        if (gold <= 0 && xp <= 0) { pf.SrvNotify("Hãy nhập số vàng hoặc XP muốn phát!"); return; }
        if (gold > fam.farmGold) { pf.SrvNotify($"Quỹ Nông Trại chỉ còn {fam.farmGold:N0} vàng!"); return; }
        if (xp > fam.farmXp) { pf.SrvNotify($"Quỹ Nông Trại chỉ còn {fam.farmXp:N0} XP!"); return; }
        PlayerFam targetOnline = GetOnline(targetUser);
        if (xp > 0 && targetOnline == null)
        { pf.SrvNotify($"{m.charName} đang offline nên chỉ phát được vàng, XP thì phải chờ họ online."); xp = 0; if (gold <= 0) return; }

        if (gold > 0)
        {
            fam.farmGold -= gold;
            GiveCurrency(targetUser, gold, 0, $"Chủ fam đã phát cho bạn {gold:N0} vàng từ quỹ nông trại.");
        }
        if (xp > 0 && targetOnline != null && targetOnline.Stats != null)
        {
            fam.farmXp -= xp;
            targetOnline.Stats.AddXP(xp);
            targetOnline.SrvNotify($"Chủ fam đã phát cho bạn {xp:N0} XP từ quỹ nông trại.");
        }
        SaveFam(fam);
        pf.SrvNotify($"Đã phát cho {m.charName}: {gold:N0} vàng, {xp:N0} XP.");
        RefreshFam(fam.famId);
    }

    // ===================================================================
    // KHO ĐỒ FAM (D)
    // ===================================================================
    public void ServerAddWarehouse(int famId, string itemName, int amount)
    {
        if (amount <= 0 || string.IsNullOrEmpty(itemName)) return;
        FamRecord fam = GetFam(famId);
        if (fam == null) return;
        var w = GetWarehouse(famId);
        int cur; w.TryGetValue(itemName, out cur);
        cur += amount;
        w[itemName] = cur;
        DatabaseManager.Instance?.SaveFamWarehouseItem(famId, itemName, cur);
    }

    /// <summary>Rút vật phẩm khỏi kho fam — PHẢI trả điểm cống hiến theo giá trị hàng (D câu 9).
    /// Đủ điểm mới rút; rút được bao nhiêu thì trừ tương ứng và báo lại số thực tế đã rút.</summary>
    public void TryWithdraw(PlayerFam pf, string itemName, int amount)
    {
        FamRecord fam; FamMemberRec me;
        if (!RequireMember(pf, out fam, out me)) return;
        if (pf.Stats == null) return;
        amount = Mathf.Clamp(amount, 1, 9999);
        var w = GetWarehouse(fam.famId);
        int have;
        if (!w.TryGetValue(itemName, out have) || have <= 0)
        { pf.SrvNotify("Kho fam không còn vật phẩm này!"); return; }
        if (have < amount) amount = have;
        ItemData item = ItemData.FindItem(itemName);
        if (item == null) { pf.SrvNotify("Vật phẩm này không còn tồn tại trong game!"); return; }

        int unitCp = FamConfig.WithdrawCpCost(item);
        // A unit cost of 0 or less is divided as 1 here, yet still charged at its own value below,
        // so such items cost nothing.
        long affordable = me.contribution / Mathf.Max(1, unitCp);
        int actualAmount = (int)Math.Min((long)amount, affordable);
        if (actualAmount <= 0)
        { pf.SrvNotify($"Cần {unitCp} điểm cống hiến để rút 1 {itemName} (bạn có {me.contribution})."); return; }

        // Stock and contribution are reduced by the amount actually accepted into the backpack,
        // not by the amount requested.
        int added = pf.Stats.ServerAddItem(item, actualAmount);
        if (added <= 0) { pf.SrvNotify("Balo của bạn đã đầy!"); return; }

        w[itemName] = have - added;
        // The reduced count is written to the database before an empty entry is removed from
        // memory.
        DatabaseManager.Instance?.SaveFamWarehouseItem(fam.famId, itemName, w[itemName]);
        if (w[itemName] <= 0) w.Remove(itemName);

        long cost = (long)unitCp * added;
        me.contribution = Math.Max(0, me.contribution - cost);
        SaveMember(me);
        SyncMembership(me.username);
        // Tells the owning client to show the added items, since ServerAddItem alone updates only
        // the server side.
        pf.Stats.TargetAddItemToBackpack(pf.Conn, item, added);
        pf.SrvNotify($"Đã rút {added} {itemName} (tốn {cost} điểm cống hiến).");
        pf.SrvRefreshUI();
    }

    // ===================================================================
    // HOOKS TỪ FAMFARM / FISHFARM: thu hoạch => quỹ chung (D câu 5: KHÔNG chia cá nhân)
    // ===================================================================
    public void ServerOnCropHarvest(int famId, ItemData harvestItem, int yield, PlayerFam harvester)
    {
        FamRecord fam = GetFam(famId);
        if (fam == null || harvestItem == null || yield <= 0) return;
        long sell = (long)harvestItem.GetCurrentSellPrice() * yield;
        long xp = FamConfig.FarmXpFromGold(sell);
        fam.farmGold += sell;
        fam.farmXp += xp;
        SaveFam(fam);
        FamMemberRec m = harvester != null ? GetMember(harvester.User) : null;
        // Harvesters from another fam, or none at all, still fill the fund but earn no
        // contribution.
        if (m != null && m.famId == famId)
        {
            long cp = FamConfig.HarvestCp(sell);
            AddContribution(fam, m, cp, grantGuildXp: true, guildXp: 10);
            harvester.SrvNotify($"+{10} XP bang · Quỹ Nông Trại +{sell:N0} vàng, +{xp:N0} XP quỹ · +{cp:N0} cống hiến.");
        }
    }

    /// <summary>
    /// Each call stores exactly one product in the fam warehouse and adds farm XP based on its
    /// current sell price; no gold goes to the fund. A harvester from the same fam gets
    /// contribution points and a fixed 15 guild XP.
    /// </summary>
    public void ServerOnAnimalHarvest(int famId, ItemData product, PlayerFam harvester)
    {
        FamRecord fam = GetFam(famId);
        if (fam == null || product == null) return;
        ServerAddWarehouse(famId, product.itemName, 1);
        long xp = FamConfig.FarmXpFromGold(product.GetCurrentSellPrice());
        fam.farmXp += xp;
        SaveFam(fam);
        FamMemberRec m = harvester != null ? GetMember(harvester.User) : null;
        if (m != null && m.famId == famId)
        {
            long cp = FamConfig.HarvestCp(product.sellPrice);
            AddContribution(fam, m, cp, grantGuildXp: true, guildXp: 15);
            harvester.SrvNotify($"Đã cất {product.itemName} vào kho fam · +{15} XP bang, +{xp:N0} XP quỹ, +{cp:N0} cống hiến.");
        }
    }

    /// <summary>Mở rộng số hàng đất của nông trại fam dùng chung, tới hàng thứ 8.
    /// Trả về true nếu mở được.</summary>
    public bool ServerTryPayFarmRow(int famId, out string message)
    {
        message = "";
        FamRecord fam = GetFam(famId);
        if (fam == null) { message = "Fam không tồn tại!"; return false; }
        if (fam.farmRows >= 8) { message = "Nông trại đã mở hết số hàng tối đa!"; return false; }
        long need = FamConfig.FarmRowGold(fam.farmRows);
        string spendErr;
        if (!TrySpendUpgradeGold(fam, need, out spendErr))
        { message = $"Mở hàng đất kế tiếp cần {need:N0} vàng. {spendErr}"; return false; }
        fam.farmRows++;
        SaveFam(fam);
        NotifyFam(famId, $"🌱 Nông trại fam đã mở rộng lên {fam.farmRows} hàng đất!", null);
        RefreshFam(famId);
        message = $"Đã mở hàng đất thứ {fam.farmRows} (tốn {need:N0} vàng).";
        return true;
    }

    /// <summary>FamFarmManager gọi mỗi khi fam thuê / đổi / trả vùng đất.</summary>
    public void ServerSetFarmZone(int famId, int zoneIndex)
    {
        FamRecord fam = GetFam(famId);
        if (fam == null || fam.farmZone == zoneIndex) return;
        fam.farmZone = zoneIndex;
        SaveFam(fam);
    }

    /// <summary>Số hàng đất mà fam đã mở (1..8).</summary>
    public int GetFarmRows(int famId)
    {
        FamRecord fam = GetFam(famId);
        return fam == null ? 1 : Mathf.Clamp(fam.farmRows, 1, 8);
    }

    /// <summary>
    /// Returns only fams with a rented zone, meaning farmZone is 0 or more.
    /// </summary>
    public List<FamRecord> GetFamsWithZone()
    {
        var list = new List<FamRecord>();
        foreach (KeyValuePair<int, FamRecord> kv in fams)
            if (kv.Value.farmZone >= 0) list.Add(kv.Value);
        return list;
    }

    // ===================================================================
    // BUILD JSON CHO RING/SCREEN (E) — tất cả server build rồi gửi
    // ===================================================================
    public string BuildInfoJson(PlayerFam pf)
    {
        FamMemberRec me = GetMember(pf.User);
        if (me == null) return "";
        FamRecord fam = GetFam(me.famId);
        if (fam == null) return "";
        int lvl = fam.Level;
        int capIdx = FamConfig.CapRaiseIndex(fam.memberCap);
        FamMemberRec leader = null;
        foreach (FamMemberRec m in GetMembers(fam.famId))
            if (m.role == FamConfig.ROLE_LEADER) { leader = m; break; }

        var data = new FamInfoData
        {
            famId = fam.famId, famName = fam.famName, leaderName = leader != null ? leader.charName : "?",
            notice = fam.notice, iconId = fam.iconId,
            level = lvl, guildXp = fam.guildXp,
            xpCurLevel = FamConfig.GuildXpForLevel(lvl), xpNextLevel = FamConfig.GuildXpForLevel(lvl + 1),
            memberCap = fam.memberCap, memberCount = MemberCount(fam.famId),
            joinFee = fam.joinFee,
            appCount = GetApps(fam.famId).Count,
            farmRows = fam.farmRows,
            farmGold = fam.farmGold, farmXp = fam.farmXp,
            donaGold = fam.donaGold, donaDiamond = fam.donaDiamond,
            myRole = me.role, myCp = me.contribution,
            capGold = FamConfig.CapRaiseGold(capIdx),
            capDiamond = FamConfig.CapRaiseDiamond(capIdx),
            capReqLevel = FamConfig.CapRequiredLevel(capIdx),
            capMaxed = fam.memberCap >= FamConfig.CAP_MAX,
            rowGold = FamConfig.FarmRowGold(fam.farmRows),
            rowMaxed = fam.farmRows >= 8
        };
        return JsonUtility.ToJson(data);
    }

    /// <summary>
    /// Sorted by role, highest first, then by lifetime contribution, highest first, so the leader
    /// heads the list.
    /// </summary>
    public string BuildMembersJson(PlayerFam pf)
    {
        FamMemberRec me = GetMember(pf.User);
        if (me == null) return "";
        List<FamMemberRec> list = GetMembers(me.famId)
            .OrderByDescending(m => m.role)
            .ThenByDescending(m => m.totalContribution)
            .ToList();
        var rows = new FamMemberRow[list.Count];
        for (int i = 0; i < list.Count; i++)
            rows[i] = new FamMemberRow
            {
                user = list[i].username, name = list[i].charName, role = list[i].role,
                cp = list[i].contribution, totalCp = list[i].totalContribution,
                online = GetOnline(list[i].username) != null,
                isMe = list[i].username == pf.User
            };
        return JsonUtility.ToJson(new FamMemberList { rows = rows });
    }

    /// <summary>
    /// Deputies and leaders only; everyone else gets an empty string.
    /// </summary>
    public string BuildApplicationsJson(PlayerFam pf)
    {
        FamMemberRec me = GetMember(pf.User);
        if (me == null || me.role < FamConfig.ROLE_DEPUTY) return "";
        List<FamAppRec> list = GetApps(me.famId);
        var rows = new FamAppRow[list.Count];
        for (int i = 0; i < list.Count; i++)
            rows[i] = new FamAppRow { user = list[i].username, name = list[i].charName, fee = list[i].paidFee };
        return JsonUtility.ToJson(new FamAppList { rows = rows });
    }

    /// <summary>
    /// Skips entries with zero or negative stock and sorts by item name with ordinal comparison, so
    /// the order does not depend on dictionary order or culture.
    /// </summary>
    public string BuildWarehouseJson(PlayerFam pf)
    {
        FamMemberRec me = GetMember(pf.User);
        if (me == null) return "";
        var w = GetWarehouse(me.famId);
        var list = new List<FamItemRow>();
        foreach (KeyValuePair<string, int> kv in w)
        {
            if (kv.Value <= 0) continue;
            ItemData d = ItemData.FindItem(kv.Key);
            list.Add(new FamItemRow { item = kv.Key, amount = kv.Value, cp = FamConfig.WithdrawCpCost(d) });
        }
        list.Sort((a, b) => string.Compare(a.item, b.item, StringComparison.Ordinal));
        return JsonUtility.ToJson(new FamWarehouseList { rows = list.ToArray(), myCp = me.contribution });
    }

    // ===================================================================
    // DUYỆT FAM — xin vào nhanh ngay trong RingFam
    // "Vào nhanh" = ĐƠN XIN VÀO, KHÔNG phải vào thẳng (cần lãnh đạo duyệt).
    // ===================================================================
    public string BuildBrowseJson(PlayerFam pf, string search)
    {
        // Matching is a case-insensitive substring test on the fam name; an empty search keeps all
        // fams.
        search = (search ?? "").Trim().ToLower();
        var list = new List<FamRecord>();
        foreach (KeyValuePair<int, FamRecord> kv in fams)
        {
            if (search.Length > 0 && !kv.Value.famName.ToLower().Contains(search)) continue;
            list.Add(kv.Value);
        }
        // Xếp theo cấp fam (guildXp), không theo tiền.
        list = list.OrderByDescending(f => f.guildXp).Take(50).ToList();

        var rows = new FamBrowseRow[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            FamRecord f = list[i];
            FamMemberRec leader = null;
            foreach (FamMemberRec m in GetMembers(f.famId))
                if (m.role == 2) { leader = m; break; }
            rows[i] = new FamBrowseRow
            {
                famId = f.famId, famName = f.famName, iconId = f.iconId,
                leaderName = leader != null ? leader.charName : "?",
                level = f.Level,
                memberCount = MemberCount(f.famId), memberCap = f.memberCap,
                joinFee = f.joinFee,
                applied = FindApplication(f.famId, pf.User) != null
            };
        }
        return JsonUtility.ToJson(new FamBrowseList { rows = rows });
    }

    /// <summary>Top fam theo Cấp Fam (guildXp) — TÁCH BIỆT hoàn toàn với tiền farm.</summary>
    public string BuildLeaderboardJson(int top)
    {
        List<FamRecord> list = fams.Values
            .OrderByDescending(f => f.guildXp)
            .ThenBy(f => f.createdTime)
            .Take(Mathf.Clamp(top, 1, 50))
            .ToList();
        var rows = new FamLbRow[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            FamRecord f = list[i];
            FamMemberRec leader = null;
            foreach (FamMemberRec m in GetMembers(f.famId))
                if (m.role == 2) { leader = m; break; }
            rows[i] = new FamLbRow
            {
                famName = f.famName, iconId = f.iconId,
                leaderName = leader != null ? leader.charName : "?",
                level = f.Level, guildXp = f.guildXp,
                memberCount = MemberCount(f.famId), farmRows = f.farmRows
            };
        }
        return JsonUtility.ToJson(new FamLbList { rows = rows });
    }

    // ===================================================================
    // HELPERS
    // ===================================================================
    bool Ready(PlayerFam pf)
    {
        if (pf == null) return false;
        if (!IsLoaded) { pf.SrvNotify("Hệ thống fam đang khởi động, thử lại sau vài giây!"); return false; }
        if (string.IsNullOrEmpty(pf.User)) { pf.SrvNotify("Dữ liệu tài khoản chưa sẵn sàng!"); return false; }
        return true;
    }

    /// <summary>
    /// Both out values start as null, and the caller must stop when this returns false. True
    /// guarantees that the member and their fam both exist.
    /// </summary>
    bool RequireMember(PlayerFam pf, out FamRecord f, out FamMemberRec me)
    {
        f = null; me = null;
        if (!Ready(pf)) return false;
        me = GetMember(pf.User);
        if (me == null) { pf.SrvNotify("Bạn chưa ở trong fam nào!"); return false; }
        f = GetFam(me.famId);
        if (f == null) { pf.SrvNotify("Fam của bạn không còn tồn tại!"); return false; }
        return true;
    }

    /// <summary>
    /// Roles are compared as numeric ranks, so a minimum of ROLE_DEPUTY also admits the leader.
    /// </summary>
    bool RequireRole(PlayerFam pf, int minRole, out FamRecord f, out FamMemberRec me)
    {
        if (!RequireMember(pf, out f, out me)) return false;
        if (me.role < minRole)
        {
            pf.SrvNotify(minRole >= FamConfig.ROLE_LEADER ? "Chỉ chủ fam mới làm được việc này!" : "Chỉ chủ fam hoặc phó fam mới làm được việc này!");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sends a system chat message to all clients through FishNet; the true argument limits it to
    /// authenticated clients, and it uses the reliable channel. It does nothing when there is no
    /// ServerManager.
    /// </summary>
    void BroadcastWorld(string msg)
    {
        if (InstanceFinder.ServerManager == null) return;
        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Hệ Thống",
            message = msg
        }, true, FishNet.Transporting.Channel.Reliable);
    }
}
