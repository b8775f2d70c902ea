/*
 * Runs on the server only. It keeps one CloneSaveData per owner account in hoSo and, once a
 * second, decides for each record whether a puppet should exist, where it should be and whether
 * work hours accrue. An online owner (registered through ServerChuVaoGame) gets a puppet beside
 * them. An offline owner's clone with a job is spawned at that job's work spot and handed to
 * CloneJobRunner, which then calls the Server* job methods to pace actions, spend health and add
 * loot. Every change marks the account in canGhi, and the marked accounts are written every few
 * seconds. Writes for online owners go through their PlayerClone, and writes for offline owners go
 * straight to the database as JSON.
 */
using System;
using System.Collections.Generic;
using FishNet;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Quản lý Phân Thân trên máy chủ (DontDestroyOnLoad).
///
///  • Giữ hồ sơ (CloneSaveData) của mọi phân thân đang sống, theo tài khoản chủ.
///  • Chủ online: hình Phân Thân đi theo chủ (nếu bật theoChu).
///  • Chủ offline: hình ra mốc làm việc của nghề (CloneWorkSpot) và CloneJobRunner dắt đi làm.
///    Server mở lại thì nạp mọi phân thân đang có việc (DatabaseManager.LoadAllActiveClones).
///  • Mọi thứ làm ra dồn vào kho phân thân; chủ bấm "Thu hoạch" mới về ba lô.
///  • Ghi MySQL qua PlayerClone (chủ online) hoặc thẳng DatabaseManager.SaveClone (chủ offline).
/// </summary>
public class CloneManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so other code sees null before this object wakes or
    /// after it is destroyed.
    /// </summary>
    public static CloneManager Instance { get; private set; }

    [Header("Prefab")]
    [Tooltip("Hình Phân Thân: NetworkObject + ClonePuppet + CloneJobRunner.")]
    public GameObject phanThanPrefab;

    [Header("Đồ làm ra (tỉ lệ theo trọng số)")]
    [Tooltip("Quặng khi đào mỏ.")]
    public List<MiningLoot> quangMo = new List<MiningLoot>();
    [Tooltip("Cá khi thả bẫy thường.")]
    public List<MiningLoot> caBayThuong = new List<MiningLoot>();
    [Tooltip("Cá khi thả bẫy VIP.")]
    public List<MiningLoot> caBayVip = new List<MiningLoot>();
    [Tooltip("Đồ đào được khi đào kho báu.")]
    public List<MiningLoot> khoBau = new List<MiningLoot>();

    /// <summary>
    /// Mine cells are numbered 1..30. Once all 30 are dug, mining waits for the cycle to end.
    /// </summary>
    private const int SO_O_MO = 30;
    /// <summary>
    /// Cycle length in game days; ServerDaoMotOMo converts it to real UTC ticks through TimeManager
    /// and CloneConfig timing constants.
    /// </summary>
    private const int NGAY_GAME_CHU_KY_MO = 2;
    private const int KIM_CUONG_MOI_LAN_RUA = 5;
    /// <summary>
    /// Seconds between batched writes of the accounts marked in canGhi.
    /// </summary>
    private const float GIAY_GHI = 5f;

    /// <summary>
    /// All four collections compare account names ignoring case, so "Abc" and "abc" share one
    /// record, one owner entry and one puppet.
    /// </summary>
    private readonly Dictionary<string, CloneSaveData> hoSo = new Dictionary<string, CloneSaveData>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Whether an account has an entry here decides between the follow-the-owner path and the
    /// go-to-work path, and also where its saves are sent.
    /// </summary>
    private readonly Dictionary<string, PlayerClone> chuOnline = new Dictionary<string, PlayerClone>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// At most one puppet per account. Its Count is what DungHinh compares with the cap on visible
    /// puppets.
    /// </summary>
    private readonly Dictionary<string, ClonePuppet> hinh = new Dictionary<string, ClonePuppet>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Accounts waiting to be written. Being a set, repeated marks between flushes cause only one
    /// write.
    /// </summary>
    private readonly HashSet<string> canGhi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused snapshot buffer, so the loops below can change hoSo or canGhi without breaking
    /// enumeration.
    /// </summary>
    private readonly List<string> tmp = new List<string>();
    /// <summary>
    /// One-shot flag. It is set before loading starts, so a load that fails partway is not retried.
    /// </summary>
    private bool daNapVangChu;
    /// <summary>
    /// Deadlines in Time.time. Both start at 0, so the first server Update runs the check and the
    /// flush at once.
    /// </summary>
    private float hanGhi, hanXet;

    private void Awake()
    {
        // A second copy destroys itself and keeps the existing Instance.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // DontDestroyOnLoad works only on root objects, so the object is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void OnApplicationQuit()
    {
        // Writes any pending marks on shutdown, so up to GIAY_GHI seconds of changes are not left
        // unsaved.
        GhiHet();
    }

    #region Vòng lặp

    private void Update()
    {
        if (!InstanceFinder.IsServerStarted) return;
        // Waits until a DatabaseManager exists, then loads once because of daNapVangChu.
        if (!daNapVangChu && DatabaseManager.Instance != null) NapPhanThanVangChu();
        if (Time.time >= hanXet)
        {
            hanXet = Time.time + 1f;
            tmp.Clear();
            tmp.AddRange(hoSo.Keys);
            foreach (var tk in tmp) XetMotPhanThan(tk, hoSo[tk]);
        }
        if (Time.time >= hanGhi)
        {
            hanGhi = Time.time + GIAY_GHI;
            GhiHet();
        }
    }

    /// Server mở: những phân thân đang có việc mà chủ chưa online thì ra làm luôn.
    private void NapPhanThanVangChu()
    {
        daNapVangChu = true;
        // Each pair is an account name with its JSON. Accounts already in hoSo, such as an owner
        // who logged in first, keep their live record.
        foreach (var kv in DatabaseManager.Instance.LoadAllActiveClones())
        {
            if (hoSo.ContainsKey(kv.Key)) continue;
            CloneSaveData d = null;
            // Unreadable JSON and records without a clone are skipped without any log.
            try { d = JsonUtility.FromJson<CloneSaveData>(kv.Value); } catch { d = null; }
            if (d == null || !d.coPhanThan) continue;
            // Records without khoDo get an empty list, so later Find and Add calls never hit null.
            if (d.khoDo == null) d.khoDo = new List<CloneSlot>();
            hoSo[kv.Key] = d;
        }
    }

    /// Mỗi giây: dựng hình còn thiếu, theo chủ sang scene mới, hao máu theo giờ, tính giờ làm.
    private void XetMotPhanThan(string tk, CloneSaveData d)
    {
        chuOnline.TryGetValue(tk, out var pc);
        bool online = pc != null;
        hinh.TryGetValue(tk, out var p);
        // A record that no longer has a clone loses its puppet and does nothing else.
        if (!d.coPhanThan) { if (p != null) XoaHinh(tk); return; }

        if (online)
        {
            bool nenTheo = d.theoChu && CloneConfig.ChoDiTheo(pc.gameObject.scene.name);
            // A puppet that should stop following, or that is in another scene, is removed.
            // Example: the owner moves from scene A to B; on the next check the puppet in A is
            // despawned and a new one spawns in B, one unit to the owner's left.
            if (p != null && (!nenTheo || p.gameObject.scene != pc.gameObject.scene)) { XoaHinh(tk); p = null; }
            if (p == null && nenTheo) DungHinh(tk, d, pc.gameObject.scene, pc.transform.position + new Vector3(-1f, 0f, 0f), pc.transform);
            return;
        }

        // Chủ offline: đi làm
        if (d.Nghe == CloneJob.Ranh || d.mau <= 0f) { if (p != null) XoaHinh(tk); return; }
        if (p == null)
        {
            var moc = CloneWorkSpot.MocCuaNghe(d.Nghe);
            // No work spot for the job, or a failed spawn, returns here; the next check a second
            // later tries again.
            if (moc != null) p = DungHinh(tk, d, moc.gameObject.scene, moc.transform.position, null);
            if (p == null) return;
            // The runner is started only for a newly spawned puppet, not on every check.
            p.GetComponent<CloneJobRunner>()?.SrvBatDau(p, tk, d.Nghe);
        }
        // Work hours accrue only while an offline owner's working puppet exists.
        TinhGioLam(tk, d);
    }

    /// Mỗi giờ game làm việc: cộng giờ làm, nghề hao theo giờ thì trừ máu.
    private void TinhGioLam(string tk, CloneSaveData d)
    {
        long bayGio = DateTime.UtcNow.Ticks;
        // One work hour in real ticks is PHUT_MOI_GIO game minutes times GIAY_MOI_NHIP real
        // seconds per game minute.
        long moiGio = (long)(TimeManager.PHUT_MOI_GIO * CloneConfig.GIAY_MOI_NHIP * TimeSpan.TicksPerSecond);
        // An unset or future timestamp is reset to now without counting an hour.
        if (d.mocTinhCong <= 0 || d.mocTinhCong > bayGio) { d.mocTinhCong = bayGio; return; }
        if (bayGio - d.mocTinhCong < moiGio) return;
        // The timestamp moves forward by exactly one hour, not to now, so a backlog is counted one
        // hour per check. Example: a timestamp 3.5 hours old counts hours on three one-second
        // checks and leaves half an hour pending.
        d.mocTinhCong += moiGio;
        d.tongGioDaLam++;
        float hao = CloneJobInfo.MauMoiGio(d.Nghe);
        // Hourly health loss goes through TruMau, which may trigger auto-healing.
        if (hao > 0f) TruMau(tk, d, hao);
        canGhi.Add(tk);
    }

    private ClonePuppet DungHinh(string tk, CloneSaveData d, Scene scene, Vector3 viTri, Transform theo)
    {
        // Returns null when there is no prefab, the scene is not loaded, or the visible cap is
        // reached; callers retry on a later check.
        if (phanThanPrefab == null || !scene.IsValid() || !scene.isLoaded) return null;
        if (hinh.Count >= CloneConfig.SO_PHAN_THAN_HIEN_HINH_TOI_DA) return null;
        var go = Instantiate(phanThanPrefab, viTri, Quaternion.identity);
        // The object is moved into the target scene before Spawn, so it is spawned already in that
        // scene.
        SceneManager.MoveGameObjectToScene(go, scene);
        InstanceFinder.ServerManager.Spawn(go);
        var p = go.GetComponent<ClonePuppet>();
        if (p == null)
        {
            Debug.LogError("[Clone] Prefab Phân Thân thiếu ClonePuppet.");
            InstanceFinder.ServerManager.Despawn(go);
            return null;
        }
        p.SrvKhoiTao(tk, d);
        // Working puppets pass a null target, so they follow no one.
        p.SrvTheo(theo);
        hinh[tk] = p;
        return p;
    }

    private void XoaHinh(string tk)
    {
        if (!hinh.TryGetValue(tk, out var p)) return;
        // The entry is removed even if the puppet object is already gone, so a stale entry cannot
        // block a respawn.
        hinh.Remove(tk);
        if (p != null && p.NetworkObject != null && p.NetworkObject.IsSpawned)
            InstanceFinder.ServerManager.Despawn(p.NetworkObject);
    }

    #endregion

    #region Hồ sơ & lưu

    public CloneSaveData LayHoSo(string tk)
    {
        return !string.IsNullOrEmpty(tk) && hoSo.TryGetValue(tk, out var d) ? d : null;
    }

    /// Đánh dấu hồ sơ cần ghi; ghi gom mỗi vài giây.
    public void ServerGhiHoSo(string tk)
    {
        if (string.IsNullOrEmpty(tk)) return;
        // For an online owner the save is left to PlayerClone, and the account is not queued here.
        if (chuOnline.TryGetValue(tk, out var pc) && pc != null) { pc.Luu(); return; }   // chủ online: PlayerClone gom rồi tự lưu
        canGhi.Add(tk);
    }

    private void GhiHet()
    {
        if (canGhi.Count == 0) return;
        tmp.Clear();
        // Takes a snapshot and clears the set before writing, so accounts marked during the writes
        // stay queued for the next flush.
        tmp.AddRange(canGhi);
        canGhi.Clear();
        foreach (var tk in tmp) GhiNgay(tk);
    }

    private bool GhiNgay(string tk)
    {
        // While the owner is online, PlayerClone writes the shared record.
        if (chuOnline.TryGetValue(tk, out var pc) && pc != null) return pc.LuuNgay();
        if (!hoSo.TryGetValue(tk, out var d) || DatabaseManager.Instance == null) return false;
        return DatabaseManager.Instance.SaveClone(tk, JsonUtility.ToJson(d));
    }

    /// Chủ vào game: dùng chung một hồ sơ giữa PlayerClone và Manager; phân thân thôi làm, về theo chủ.
    public void ServerChuVaoGame(string tk, PlayerClone pc)
    {
        if (string.IsNullOrEmpty(tk) || pc == null) return;
        chuOnline[tk] = pc;
        // An existing record, for example one whose clone was working offline, is handed to
        // PlayerClone so both hold the same object. Otherwise PlayerClone's own record is adopted.
        // The job is kept; only the puppet is replaced by a follower.
        if (hoSo.TryGetValue(tk, out var d)) pc.SrvDungChungHoSo(d);
        else hoSo[tk] = d = pc.HoSo;
        if (pc.Stats != null && string.IsNullOrEmpty(d.tenChu)) d.tenChu = pc.Stats.playerName.Value;
        XoaHinh(tk);
        XetMotPhanThan(tk, d);
    }

    /// Chủ thoát game: ghi hồ sơ, phân thân ra đi làm (nếu có việc).
    public void ServerChuThoatGame(string tk, PlayerClone pc)
    {
        if (string.IsNullOrEmpty(tk)) return;
        // Unregisters only when the leaving PlayerClone is the registered one, so a late logout
        // from an older session does not drop a newer session.
        if (chuOnline.TryGetValue(tk, out var cu) && cu == pc) chuOnline.Remove(tk);
        XoaHinh(tk);
        if (!hoSo.TryGetValue(tk, out var d)) return;
        // An account without a clone is forgotten from memory instead of being saved.
        if (!d.coPhanThan) { hoSo.Remove(tk); return; }
        // The work clock restarts at logout, so offline hours count from now and not from any
        // older timestamp.
        d.mocTinhCong = DateTime.UtcNow.Ticks;
        // Written at once rather than batched, since the owner's PlayerClone is no longer the save
        // path.
        GhiNgay(tk);
        XetMotPhanThan(tk, d);
    }

    private CloneSaveData HoSoCuaChu(PlayerClone pc)
    {
        // Refuses until the owner's PlayerClone has loaded, so a record is never built from empty
        // data.
        if (pc == null || pc.Stats == null || !pc.DaNap) return null;
        string tk = pc.TenTaiKhoan;
        if (string.IsNullOrEmpty(tk)) return null;
        // Registers the owner lazily if no login registration has happened yet.
        if (!hoSo.ContainsKey(tk)) ServerChuVaoGame(tk, pc);
        return hoSo[tk];
    }

    private static void Bao(PlayerClone pc, string cau)
    {
        if (pc != null && pc.Stats != null) pc.Stats.TargetNotifyClient(pc.Owner, cau);
    }

    #endregion

    #region Lệnh của chủ

    /// Ghép Phân Thân: đủ 5 viên ngọc cấp 2 khác màu, tiêu hết, 50% thành.
    public void ServerGhepPhanThan(PlayerClone pc)
    {
        var d = HoSoCuaChu(pc);
        if (d == null) { Bao(pc, "Máy chủ chưa đọc được dữ liệu Phân Thân của bạn, thử lại sau."); return; }
        if (d.coPhanThan) { Bao(pc, "Bạn đã có Phân Thân rồi."); return; }
        var st = pc.Stats;
        // Every gem is checked before any is taken, so a missing gem costs nothing.
        foreach (var ngoc in CloneConfig.NGOC_CAN_CO)
            if (st.ServerCountItem(ngoc) < 1) { Bao(pc, "Cần đủ 5 viên ngọc cấp 2 khác màu (thiếu " + ngoc + ")."); return; }
        foreach (var ngoc in CloneConfig.NGOC_CAN_CO)
        {
            st.ServerTryConsumeItem(ngoc, 1);
            st.TargetRemoveItemFromBackpack(pc.Owner, ngoc, 1);
        }
        // Gems are saved as spent before the roll, so a failed roll still loses them.
        st.SaveToDatabase();
        // Fails when the roll is at or above the rate. Example: with a rate of 50, a roll of 73.2
        // fails and 12.5 succeeds.
        if (UnityEngine.Random.Range(0f, 100f) >= CloneConfig.TI_LE_GHEP_THANH_CONG)
        {
            Bao(pc, "Ghép thất bại — năm viên ngọc đã vỡ. Thử lại lần sau nhé.");
            return;
        }
        d.coPhanThan = true;
        d.Nghe = CloneJob.Ranh;
        // Max health copies the owner's maxHealth at fusing time, with a minimum of 1.
        d.mauToiDa = Mathf.Max(1f, st.maxHealth);
        d.mau = d.mauToiDa;
        d.tenChu = st.playerName.Value;
        d.theoChu = true;
        d.kimCuongMoiLanHoi = CloneConfig.KIM_CUONG_HOI_MAU_MAC_DINH;
        if (d.khoDo == null) d.khoDo = new List<CloneSlot>();
        ServerGhiHoSo(pc.TenTaiKhoan);
        XetMotPhanThan(pc.TenTaiKhoan, d);
        Bao(pc, "Ghép thành công! Bạn đã có Phân Thân " + CloneConfig.TIEN_TO_TEN + d.tenChu + ".");
    }

    public void ServerGiaoViec(PlayerClone pc, CloneJob job)
    {
        var d = HoSoCuaChu(pc);
        if (d == null || !d.coPhanThan) { Bao(pc, "Bạn chưa có Phân Thân."); return; }
        // Jobs rejected by ConDung are dropped with no message to the owner.
        if (!CloneJobInfo.ConDung(job)) return;
        if (job != CloneJob.Ranh && d.mau < CloneConfig.MAU_TOI_THIEU_NHAN_VIEC)
        {
            Bao(pc, "Phân Thân quá yếu để nhận việc. Cho nó ăn trước đã.");
            return;
        }
        // Without a TimeManager the season check is skipped.
        if (job == CloneJob.SanBossMuaDong && TimeManager.Instance != null && TimeManager.Instance.GetCurrentSeason() != "Đông")
        {
            Bao(pc, "Săn boss mùa đông chỉ làm được trong mùa đông.");
            return;
        }
        d.Nghe = job;
        // Setting the last-action time to 0 makes the first ServerToiNhip under the new job return
        // true immediately.
        d.mocHanhDongCuoi = 0;
        ServerGhiHoSo(pc.TenTaiKhoan);
        Bao(pc, job == CloneJob.Ranh
            ? "Phân Thân đã nghỉ việc."
            : "Đã giao việc: " + CloneJobInfo.Lay(job).ten + ". Phân Thân sẽ đi làm khi bạn thoát game.");
    }

    public void ServerBatTatTheoChu(PlayerClone pc)
    {
        var d = HoSoCuaChu(pc);
        if (d == null || !d.coPhanThan) return;
        d.theoChu = !d.theoChu;
        ServerGhiHoSo(pc.TenTaiKhoan);
        XetMotPhanThan(pc.TenTaiKhoan, d);
        Bao(pc, d.theoChu ? "Phân Thân sẽ đi theo bạn." : "Phân Thân thôi đi theo bạn.");
    }

    /// Cho phân thân ăn món trong kho của nó.
    public void ServerChoAn(PlayerClone pc, string tenMon, int soLuong)
    {
        var d = HoSoCuaChu(pc);
        if (d == null || !d.coPhanThan || soLuong <= 0) return;
        // Uses the first stack with this name that still has items; other stacks with the same
        // name are not touched.
        var o = d.khoDo.Find(x => x != null && x.itemName == tenMon && x.amount > 0);
        ItemData it = o != null ? ItemData.FindItem(o.itemName) : null;
        if (it == null || it.healthRestoreAmount <= 0f) { Bao(pc, "Món này không ăn được."); return; }
        if (d.mau >= d.mauToiDa) { Bao(pc, "Phân Thân đang no máu."); return; }
        int an = 0;
        // Stops at the requested count, at an empty stack or at full health. Example: health
        // 40/100, restore 25, 5 asked: eats 3 (65, 90, 100) and leaves the other 2.
        while (an < soLuong && o.amount > 0 && d.mau < d.mauToiDa)
        {
            o.amount--;
            an++;
            d.mau = Mathf.Min(d.mauToiDa, d.mau + it.healthRestoreAmount);
        }
        if (o.amount <= 0) d.khoDo.Remove(o);
        ServerGhiHoSo(pc.TenTaiKhoan);
        Bao(pc, string.Format("Phân Thân ăn {0} {1}, máu {2:0}/{3:0}.", an, it.itemName, d.mau, d.mauToiDa));
    }

    public void ServerDatTranHoiMau(PlayerClone pc, int soKimCuong)
    {
        var d = HoSoCuaChu(pc);
        if (d == null || !d.coPhanThan) return;
        // Negative values become 0, and 0 turns off diamond healing in TuHoiMau.
        d.kimCuongMoiLanHoi = Mathf.Max(0, soKimCuong);
        ServerGhiHoSo(pc.TenTaiKhoan);
        Bao(pc, d.kimCuongMoiLanHoi > 0
            ? "Phân Thân được dùng tối đa " + d.kimCuongMoiLanHoi + " kim cương mỗi lần tự hồi máu."
            : "Phân Thân chỉ ăn đồ trong kho, không dùng kim cương.");
    }

    /// Thu hoạch: vàng, kinh nghiệm và đồ làm ra về chủ; đồ tiếp tế (hồi máu, bẫy cá, máy đào) ở lại kho.
    public void ServerThuHoach(PlayerClone pc)
    {
        var d = HoSoCuaChu(pc);
        if (d == null || !d.coPhanThan) return;
        var st = pc.Stats;
        // Amounts are captured before the store is zeroed, so the message reports them.
        long vang = d.khoVang, xp = d.khoXp;
        int soMon = 0;
        // The long gold total is cut down to int range when passed to AddCoins.
        if (vang > 0) st.AddCoins((int)Mathf.Min(vang, int.MaxValue));
        if (xp > 0) st.AddXP(xp);
        d.khoVang = 0;
        d.khoXp = 0;
        // Walks backwards so RemoveAt does not skip entries. Supply items and unknown names stay
        // in the store, and whatever ServerAddItem could not fit also stays.
        for (int i = d.khoDo.Count - 1; i >= 0; i--)
        {
            var o = d.khoDo[i];
            ItemData it = o != null ? ItemData.FindItem(o.itemName) : null;
            if (it == null || LaDoTiepTe(it)) continue;
            int nhan = st.ServerAddItem(it, o.amount);
            soMon += nhan;
            o.amount -= nhan;
            if (o.amount <= 0) d.khoDo.RemoveAt(i);
        }
        // The inventory is resent to the client only when some items actually moved.
        if (soMon > 0) st.TargetLoadInventory(pc.Owner, st.serverInventoryJson);
        st.SaveToDatabase();
        ServerGhiHoSo(pc.TenTaiKhoan);
        Bao(pc, vang <= 0 && xp <= 0 && soMon == 0
            ? "Kho Phân Thân chưa có gì để thu."
            : string.Format("Thu hoạch: {0:N0} vàng, {1:N0} kinh nghiệm, {2} món đồ.", vang, xp, soMon));
    }

    /// Chụp bộ đồ chủ đang mặc cho phân thân.
    public void ServerCapNhatNgoaiHinh(PlayerClone pc)
    {
        var d = HoSoCuaChu(pc);
        if (d == null || !d.coPhanThan) return;
        var st = pc.Stats;
        // Null equipment ids are stored as empty strings.
        d.ttCanh = st.equippedWingId.Value ?? "";
        d.ttTrangPhuc = st.equippedOutfitId.Value ?? "";
        d.ttHaoRaldavex = st.equippedAuraId.Value ?? "";
        // A puppet that is already spawned gets the new look immediately.
        if (hinh.TryGetValue(pc.TenTaiKhoan, out var p) && p != null) p.SrvDatNgoaiHinh(d);
        ServerGhiHoSo(pc.TenTaiKhoan);
        Bao(pc, "Phân Thân đã mặc bộ đồ hiện tại của bạn.");
    }

    private static bool LaDoTiepTe(ItemData it)
    {
        // Healing food, digging machines and fish traps count as supplies; these are kept for the
        // clone's own use.
        return it.healthRestoreAmount > 0f || it.laMayDao
            || it.category == ItemData.ItemCategory.FishTrap_Normal
            || it.category == ItemData.ItemCategory.FishTrap_VIP;
    }

    #endregion

    #region Phân thân đi làm (CloneJobRunner gọi)

    /// Tới nhịp làm một việc chưa (nhịp tính bằng phút game của nghề).
    public bool ServerToiNhip(string tk)
    {
        var d = LayHoSo(tk);
        if (d == null) return false;
        int nhip = d.NhipHienTai;
        // A step of 0 or less means the current job has no action timer.
        if (nhip <= 0) return false;
        long bayGio = DateTime.UtcNow.Ticks;
        // The interval is the step in game minutes times GIAY_MOI_NHIP seconds. The timestamp is
        // then set to now rather than advanced, so missed intervals do not pile up.
        if (bayGio - d.mocHanhDongCuoi < (long)(nhip * CloneConfig.GIAY_MOI_NHIP * TimeSpan.TicksPerSecond)) return false;
        d.mocHanhDongCuoi = bayGio;
        return true;
    }

    /// Trừ máu cho so việc của nghề hiện tại. false = không đủ máu, phải dừng.
    public bool ServerTruMauHanhDong(string tk, int so)
    {
        var d = LayHoSo(tk);
        if (d == null || !d.coPhanThan) return false;
        // Cost per action times the action count, with a count of at least 1.
        float hao = CloneJobInfo.MauMoiHanhDong(d.Nghe) * Mathf.Max(1, so);
        // Tries one auto-heal before refusing the action.
        if (d.mau < hao) TuHoiMau(tk, d);
        if (d.mau < hao) return false;
        TruMau(tk, d, hao);
        // Experience grows by the action count, capped at KHO_XP_TOI_DA.
        d.khoXp = Math.Min(CloneConfig.KHO_XP_TOI_DA, d.khoXp + Mathf.Max(1, so));
        canGhi.Add(tk);
        return true;
    }

    private void TruMau(string tk, CloneSaveData d, float hao)
    {
        d.mau = Mathf.Max(0f, d.mau - hao);
        // Falling below the NGUONG_TU_HOI_MAU fraction of max health triggers auto-healing.
        if (d.mau < d.mauToiDa * CloneConfig.NGUONG_TU_HOI_MAU) TuHoiMau(tk, d);
    }

    /// Máu thấp: ăn đồ trong kho trước, chưa đủ thì dùng kim cương trong kho (theo trần mỗi lần).
    private void TuHoiMau(string tk, CloneSaveData d)
    {
        int an = 0;
        // Food is eaten only until health reaches the threshold, and at most SO_MON_AN_MOI_LAN_HOI
        // items per heal.
        while (d.mau < d.mauToiDa * CloneConfig.NGUONG_TU_HOI_MAU && an < CloneConfig.SO_MON_AN_MOI_LAN_HOI)
        {
            float hoi = AnMotMon(d);
            if (hoi <= 0f) break;
            d.mau = Mathf.Min(d.mauToiDa, d.mau + hoi);
            an++;
        }
        if (d.mau >= d.mauToiDa * CloneConfig.NGUONG_TU_HOI_MAU || d.kimCuongMoiLanHoi <= 0 || d.khoKimCuong <= 0) return;
        // Diamonds aim at full health, not at the threshold. Example: max 100, health 20, 30
        // health per diamond gives ceil(80/30) = 3 needed; with a cap of 2 and 10 in store, 2 are
        // spent and health becomes 80.
        int canKc = Mathf.CeilToInt((d.mauToiDa - d.mau) / CloneConfig.MAU_MOI_KIM_CUONG);
        int kc = (int)Math.Min(Math.Min(d.kimCuongMoiLanHoi, d.khoKimCuong), canKc);
        if (kc <= 0) return;
        d.khoKimCuong -= kc;
        d.mau = Mathf.Min(d.mauToiDa, d.mau + kc * CloneConfig.MAU_MOI_KIM_CUONG);
        canGhi.Add(tk);
    }

    private static float AnMotMon(CloneSaveData d)
    {
        // Eats from the first edible stack in list order. It returns right after any RemoveAt, so
        // the index shift does not matter.
        for (int i = 0; i < d.khoDo.Count; i++)
        {
            var o = d.khoDo[i];
            ItemData it = o != null && o.amount > 0 ? ItemData.FindItem(o.itemName) : null;
            if (it == null || it.healthRestoreAmount <= 0f) continue;
            o.amount--;
            if (o.amount <= 0) d.khoDo.RemoveAt(i);
            return it.healthRestoreAmount;
        }
        return 0f;
    }

    /// Ăn một món trong kho giữa trận đấu trường; trả lượng máu hồi (0 = hết đồ ăn).
    public float ServerPhanThanAnMotMon(string tk)
    {
        var d = LayHoSo(tk);
        if (d == null) return 0f;
        float hoi = AnMotMon(d);
        if (hoi > 0f) canGhi.Add(tk);
        return hoi;
    }

    /// Đồ phân thân làm ra: dồn vào kho (chồng theo tên, tối đa 30 ô).
    public void ServerNhanDoLamViec(string tk, string tenMon, int so)
    {
        var d = LayHoSo(tk);
        if (d == null || string.IsNullOrEmpty(tenMon) || so <= 0) return;
        // Items stack by exact name. A new stack opens only while there are fewer than SO_O_KHO
        // stacks; otherwise the item is dropped and nothing is marked for saving.
        var o = d.khoDo.Find(x => x != null && x.itemName == tenMon);
        if (o != null) o.amount += so;
        else if (d.khoDo.Count < CloneConfig.SO_O_KHO) d.khoDo.Add(new CloneSlot { itemName = tenMon, amount = so });
        else return;
        canGhi.Add(tk);
    }

    /// Còn ô mỏ để đào trong chu kỳ này không (30 ô, hết thì chờ 2 ngày game).
    public bool ServerConOMo(string tk)
    {
        var d = LayHoSo(tk);
        if (d == null) return false;
        if (d.oMoDaDao == null) d.oMoDaDao = new List<int>();
        if (d.oMoDaDao.Count < SO_O_MO) return true;
        // After all 30 cells are dug, returns false until hetChuKyMo passes, then empties the list
        // and starts a new cycle.
        if (DateTime.UtcNow.Ticks < d.hetChuKyMo) return false;
        d.oMoDaDao.Clear();
        d.hetChuKyMo = 0;
        return true;
    }

    public bool ServerDaoMotOMo(string tk, out string tenRaldavex, out int luong)
    {
        tenRaldavex = "";
        luong = 0;
        if (!ServerConOMo(tk)) return false;
        var d = LayHoSo(tk);
        // The first dig of a cycle starts the cycle timer, so the wait runs from that first dig
        // and not from the last.
        if (d.oMoDaDao.Count == 0)
            d.hetChuKyMo = DateTime.UtcNow.Ticks + (long)(NGAY_GAME_CHU_KY_MO * TimeManager.GIO_MOI_NGAY * TimeManager.PHUT_MOI_GIO
                * CloneConfig.GIAY_MOI_NHIP * TimeSpan.TicksPerSecond);
        var trong = new List<int>();
        // Picks a random cell not yet dug. The cell number only counts progress and does not
        // change the loot.
        for (int i = 1; i <= SO_O_MO; i++) if (!d.oMoDaDao.Contains(i)) trong.Add(i);
        d.oMoDaDao.Add(trong[UnityEngine.Random.Range(0, trong.Count)]);
        canGhi.Add(tk);
        // A cell is used up even when the loot table returns nothing.
        ItemData it = Boc(quangMo);
        if (it == null) return true;
        ServerNhanDoLamViec(tk, it.itemName, 1);
        tenRaldavex = it.itemName;
        luong = 1;
        return true;
    }

    /// Đào kho báu một lượt: ăn một độ bền máy đào (hết thì lắp máy đào trong kho).
    public void ServerDaoMotLuotKhoBau(string tk)
    {
        var d = LayHoSo(tk);
        if (d == null) return;
        if (d.doBenMayDao <= 0)
        {
            // The first stack whose item is a digging machine is used up to restore durability.
            var may = d.khoDo.Find(x => x != null && x.amount > 0 && ItemData.FindItem(x.itemName) is ItemData it && it.laMayDao);
            if (may == null) return;
            if (--may.amount <= 0) d.khoDo.Remove(may);
            // New durability comes from DigQuestManager, or 100 when there is none.
            d.doBenMayDao = DigQuestManager.Instance != null ? DigQuestManager.Instance.doBenMay : 100;
        }
        // Every call uses one durability point, whether or not loot comes out.
        d.doBenMayDao--;
        canGhi.Add(tk);
        ItemData duoc = Boc(khoBau);
        if (duoc == null) return;
        ServerNhanDoLamViec(tk, duoc.itemName, 1);
        if (hinh.TryGetValue(tk, out var p) && p != null) p.RpcHieuUngNhanDo(duoc.itemName);
    }

    /// Thả một mẻ bẫy cá (bẫy VIP trước); false = hết bẫy.
    public bool ServerCauMotMe(string tk, out string tenCa)
    {
        tenCa = "";
        var d = LayHoSo(tk);
        if (d == null) return false;
        // VIP traps are used first; normal traps only once no VIP trap is left.
        CloneSlot bay = TimBay(d, ItemData.ItemCategory.FishTrap_VIP);
        bool vip = bay != null;
        if (!vip) bay = TimBay(d, ItemData.ItemCategory.FishTrap_Normal);
        if (bay == null) return false;
        // Each haul uses one trap even when the fish table returns nothing.
        if (--bay.amount <= 0) d.khoDo.Remove(bay);
        canGhi.Add(tk);
        ItemData ca = Boc(vip ? caBayVip : caBayThuong);
        if (ca == null) return true;
        ServerNhanDoLamViec(tk, ca.itemName, 1);
        tenCa = ca.itemName;
        return true;
    }

    private static CloneSlot TimBay(CloneSaveData d, ItemData.ItemCategory loai)
    {
        return d.khoDo.Find(x => x != null && x.amount > 0 && ItemData.FindItem(x.itemName) is ItemData it && it.category == loai);
    }

    /// Xin một lượt đăng ký đấu trường rùa: còn lượt trong ngày game và đủ 5 kim cương trong kho.
    public bool ServerXinDangKyRua(string tk)
    {
        var d = LayHoSo(tk);
        // A limit of 0 or less means this clone may never enter.
        if (d == null || d.gioiHanVaoRua <= 0) return false;
        long ngay = NgayGame();
        // The daily counter resets when the game day key changes.
        if (d.ngayGameDemRua != ngay)
        {
            d.ngayGameDemRua = ngay;
            d.soLanVaoRuaHomNay = 0;
        }
        // Diamonds are spent only after both the count check and the stock check pass.
        if (d.soLanVaoRuaHomNay >= d.gioiHanVaoRua || d.khoKimCuong < KIM_CUONG_MOI_LAN_RUA) return false;
        d.khoKimCuong -= KIM_CUONG_MOI_LAN_RUA;
        d.soLanVaoRuaHomNay++;
        canGhi.Add(tk);
        return true;
    }

    /// Phân thân bị bắn hạ ở đấu trường: ra khỏi trận, thả rùa đang dắt.
    public void ServerPhanThanGucODau(ClonePuppet p)
    {
        if (p == null) return;
        p.SrvRoiDau();
        p.GetComponent<CloneJobRunner>()?.SrvBiHaODau();
        ServerGhiHoSo(p.ChuTaiKhoan);
    }

    public void ServerPhanThanNhanCongRua(string tk, int vang)
    {
        var d = LayHoSo(tk);
        if (d == null || vang <= 0) return;
        // Arena gold in the store is capped at KHO_VANG_TOI_DA.
        d.khoVang = Math.Min(CloneConfig.KHO_VANG_TOI_DA, d.khoVang + vang);
        canGhi.Add(tk);
    }

    private static long NgayGame()
    {
        var t = TimeManager.Instance;
        // Without a TimeManager the key falls back to the UTC day count; it is only compared for
        // equality, so switching sources just resets the daily counter.
        if (t == null) return DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay;
        return ((long)t.currentYear.Value * TimeManager.THANG_MOI_NAM + t.currentMonth.Value) * TimeManager.NGAY_MOI_THANG + t.currentDay.Value;
    }

    /// Bốc một món theo trọng số.
    private static ItemData Boc(List<MiningLoot> bang)
    {
        // Adds up the weights of entries with items, treating negative weights as 0; a zero total
        // returns null.
        float tong = 0f;
        foreach (var l in bang) if (l.item != null) tong += Mathf.Max(0f, l.dropWeight);
        if (tong <= 0f) return null;
        // Subtracts weights in list order until the remainder is at or below 0. Example: weights 1
        // and 3, a roll of 2.5 goes to 1.5 after the first and -1.5 after the second, so the
        // second item is chosen.
        float r = UnityEngine.Random.Range(0f, tong);
        foreach (var l in bang)
        {
            if (l.item == null) continue;
            r -= Mathf.Max(0f, l.dropWeight);
            if (r <= 0f) return l.item;
        }
        return null;
    }

    #endregion
}
