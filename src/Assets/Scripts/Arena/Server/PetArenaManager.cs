/*
 * Runs a monthly pet arena on the server, driven by TimeManager's day-change event. The
 * registration RPC snapshots the active pet's stats into the database and charges diamonds. Each
 * new day, KhiSangNgay plays every round that is due: DauVong shuffles the registrations into
 * pairs, simulates or compares the fights, stores the results, and rebuilds the standings. The
 * claim RPC then pays out by rank tier. currentRound is synced to clients as the arena's progress.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Đấu Trường Thú Cưng hằng tháng (server). Lịch theo ngày game:
///  - Ngày 1–5: đăng ký (phí kim cương), chụp chỉ số pet đang theo.
///  - Ngày 6–25: mỗi ngày một vòng — ghép cặp ngẫu nhiên, đấu mô phỏng (PetCombatManager), thắng 3 · hoà 1 điểm.
///  - Ngày 26: chốt hạng; ngày 26–30: nhận thưởng theo mốc hạng.
/// currentRound: 0 = chưa có lịch, 1.. = vòng đã đấu, 999 = giải tháng đã kết thúc.
/// </summary>
public class PetArenaManager : NetworkBehaviour
{
    /// <summary>
    /// Set in OnStartNetwork, so it is assigned on the server and on clients alike.
    /// </summary>
    public static PetArenaManager Instance;

    public const int NGAY_DANG_KY_CUOI = 5;
    public const int NGAY_VONG_DAU = 6;
    public const int NGAY_KET_THUC = 26;
    public const int DA_KET_THUC = 999;

    [Serializable]
    public class MocThuong
    {
        [Tooltip("Áp dụng cho hạng 1..hangToiDa (mốc đầu tiên khớp thắng).")]
        public int hangToiDa;
        public int kimCuong;
        public int xu;
        public List<ItemData> vatPham = new List<ItemData>();
    }

    [Header("Đăng ký")]
    public int registrationFee = 50;

    /// <summary>
    /// TimMoc returns the first tier whose hangToiDa is at least the rank, so tiers must be listed
    /// in ascending hangToiDa. With the defaults, rank 2 gets the second tier (300 diamonds, 300000
    /// coins), and rank 51 gets nothing.
    /// </summary>
    [Header("Thưởng theo hạng (xếp từ hạng cao xuống)")]
    public List<MocThuong> mocThuong = new List<MocThuong>
    {
        new MocThuong { hangToiDa = 1, kimCuong = 500, xu = 500000 },
        new MocThuong { hangToiDa = 3, kimCuong = 300, xu = 300000 },
        new MocThuong { hangToiDa = 10, kimCuong = 150, xu = 150000 },
        new MocThuong { hangToiDa = 50, kimCuong = 50, xu = 50000 },
    };

    public readonly SyncVar<int> currentRound = new SyncVar<int>(0);

    public override void OnStartNetwork()
    {
        base.OnStartNetwork();
        Instance = this;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // The handler also runs once right away for the current day, so a server that starts
        // mid-month catches up without waiting for the next day change.
        global::TimeManager.OnDayChanged += KhiSangNgay;
        if (global::TimeManager.Instance != null) KhiSangNgay(global::TimeManager.Instance.currentDay.Value);
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        global::TimeManager.OnDayChanged -= KhiSangNgay;
    }

    // ==================== THƯỞNG ====================

    public MocThuong TimMoc(int hang)
    {
        // Ranks below 1 get no tier.
        if (hang < 1) return null;
        foreach (MocThuong m in mocThuong)
            if (m != null && hang <= m.hangToiDa) return m;
        return null;
    }

    public int GetDiamondReward(int hang) => TimMoc(hang)?.kimCuong ?? 0;
    public int GetCoinReward(int hang) => TimMoc(hang)?.xu ?? 0;
    public int GetItemRewardCount(int hang) => TimMoc(hang)?.vatPham?.Count ?? 0;

    // ==================== ĐĂNG KÝ / NHẬN THƯỞNG ====================

    [ServerRpc(RequireOwnership = false)]
    public void CmdRegisterForArena(NetworkConnection conn = null)
    {
        PlayerStats ps = NguoiChoi(conn);
        global::TimeManager tm = global::TimeManager.Instance;
        if (ps == null || tm == null || DatabaseManager.Instance == null) return;
        int ngay = tm.currentDay.Value, thang = tm.currentMonth.Value, nam = tm.currentYear.Value;
        // Checks run in order: registration window, not already registered, an active pet whose
        // base data loads from Resources/Pets, then enough diamonds.
        if (ngay < 1 || ngay > NGAY_DANG_KY_CUOI) { Bao(ps, "Đấu trường chỉ mở đăng ký từ ngày 1 đến ngày 5."); return; }
        if (DatabaseManager.Instance.IsRegisteredForArena(thang, nam, ps.playerName.Value)) { Bao(ps, "Bạn đã đăng ký tháng này rồi!"); return; }

        PlayerPetManager pm = ps.GetComponent<PlayerPetManager>();
        GameSave.PlayerPetData pet = pm != null && pm.petSystemData != null && !string.IsNullOrEmpty(pm.petSystemData.activePetId)
            ? pm.petSystemData.pets.Find(x => x.id == pm.petSystemData.activePetId) : null;
        PetBaseData goc = pet != null ? Resources.Load<PetBaseData>("Pets/" + pet.petId) : null;
        if (goc == null) { Bao(ps, "Hãy cho một thú cưng đi theo trước khi đăng ký!"); return; }
        if (ps.diamonds.Value < registrationFee) { Bao(ps, $"Không đủ kim cương! Phí đăng ký {registrationFee} kim cương."); return; }

        PetConfig.ChiSo cs = PetConfig.TinhChiSo(goc, pet);
        // These stats are stored now, so later matches use this snapshot rather than the pet's
        // live stats.
        int regId = DatabaseManager.Instance.RegisterPetForArena(thang, nam, ps.playerName.Value, pet.id, pet.petId,
            pet.currentLevel, pet.starLevel, cs.hp, cs.atk, cs.def, 0f, goc.requiredSkillCharge, pet.totalWins, pet.totalMatches);
        if (regId < 0) { Bao(ps, "Lỗi hệ thống, chưa đăng ký được. Thử lại sau!"); return; }
        // Diamonds are spent only after the database returns a valid registration id.
        ps.SpendDiamonds(registrationFee);
        Bao(ps, $"Đăng ký Đấu Trường thành công! Pet {goc.petName} sẽ thi đấu từ ngày {NGAY_VONG_DAU}.");
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdClaimArenaReward(NetworkConnection conn = null)
    {
        PlayerStats ps = NguoiChoi(conn);
        global::TimeManager tm = global::TimeManager.Instance;
        DatabaseManager db = DatabaseManager.Instance;
        if (ps == null || tm == null || db == null) return;
        int thang = tm.currentMonth.Value, nam = tm.currentYear.Value;
        // Only the lower bound of the claim window is checked here.
        if (tm.currentDay.Value < NGAY_KET_THUC) { Bao(ps, "Chưa tới giai đoạn nhận thưởng (ngày 26–30)."); return; }

        string ten = ps.playerName.Value;
        foreach (DatabaseManager.ArenaRegistrationData r in db.GetArenaRegistrations(thang, nam))
            if (r.ownerName == ten && r.hasClaimedReward) { Bao(ps, "Bạn đã nhận thưởng tháng này rồi!"); return; }
        int hang = db.GetPlayerArenaRank(thang, nam, ten);
        MocThuong moc = TimMoc(hang);
        if (moc == null) { Bao(ps, "Hạng của bạn chưa có mốc thưởng nào."); return; }

        // The claim is recorded before any currency or items are granted.
        db.MarkArenaRewardClaimed(thang, nam, ten);
        ps.AddDiamonds(moc.kimCuong);
        ps.AddCoins(moc.xu);
        foreach (ItemData it in moc.vatPham)
        {
            if (it == null) continue;
            // ServerAddItem returns how many were actually added. Only that count is mirrored to
            // the client backpack, and nothing is sent when it is 0.
            int da = ps.ServerAddItem(it, 1);
            if (da > 0) ps.TargetAddItemToBackpack(ps.Owner, it, da);
        }
        Bao(ps, $"Nhận thưởng hạng #{hang}: {moc.kimCuong} kim cương + {moc.xu:N0} xu!");
    }

    // ==================== LỊCH ĐẤU ====================

    private void KhiSangNgay(int ngay)
    {
        global::TimeManager tm = global::TimeManager.Instance;
        DatabaseManager db = DatabaseManager.Instance;
        if (!IsServerInitialized || tm == null || db == null) return;
        int thang = tm.currentMonth.Value, nam = tm.currentYear.Value;

        // Any day before 6 resets the round counter to 0, ready for the new month.
        if (ngay < NGAY_VONG_DAU) { currentRound.Value = 0; return; }
        // Rounds are due up to today, capped at day 25. Day 6 gives 1, day 10 gives 5, and day 26
        // or later gives 20.
        int vong = Mathf.Min(ngay, NGAY_KET_THUC - 1) - NGAY_VONG_DAU + 1;
        // Example: a server restarting on day 10 has currentRound 0, so rounds 1 to 5 are
        // attempted, and DauVong skips any round already stored. Once the value is 999, the start
        // is past the end, so no rounds run.
        int tu = currentRound.Value == DA_KET_THUC ? vong + 1 : currentRound.Value + 1;   // bù các vòng lỡ khi server tắt
        for (int v = Mathf.Max(1, tu); v <= vong; v++) DauVong(db, thang, nam, v);
        if (ngay >= NGAY_KET_THUC)
        {
            // Rankings are finalized only when currentRound is not yet 999.
            if (currentRound.Value != DA_KET_THUC) db.FinalizeArenaRankings(thang, nam);
            currentRound.Value = DA_KET_THUC;
        }
        else currentRound.Value = vong;
    }

    /// <summary>Một vòng: ghép cặp ngẫu nhiên (lẻ một người thì người đó nghỉ), đấu, ghi kết quả và bảng điểm.</summary>
    private void DauVong(DatabaseManager db, int thang, int nam, int vong)
    {
        // A round that already has stored matches is not replayed.
        if (db.GetArenaMatches(thang, nam, vong).Count > 0) return;   // vòng này đã đấu (server khởi động lại)
        List<DatabaseManager.ArenaRegistrationData> ds = db.GetArenaRegistrations(thang, nam);
        // With fewer than 2 registrations, no matches are made and the standings are left
        // untouched.
        if (ds.Count < 2) return;
        // Fisher–Yates shuffle. Range's int upper bound is exclusive, so j falls in 0..i.
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (ds[i], ds[j]) = (ds[j], ds[i]);
        }
        // Consecutive entries are paired. With 5 registrations the pairs are (0,1) and (2,3), and
        // entry 4 sits out.
        for (int i = 0; i + 1 < ds.Count; i += 2) db.SaveArenaMatch(thang, nam, vong, ds[i].id, ds[i + 1].id);

        // Matches are read back from the database so each result can be written against its stored
        // match id.
        foreach (DatabaseManager.ArenaMatchData m in db.GetArenaMatches(thang, nam, vong))
        {
            DatabaseManager.ArenaRegistrationData a = ds.Find(r => r.id == m.regId1), b = ds.Find(r => r.id == m.regId2);
            int thang1 = KetQua(a, b);   // 1: a thắng, 2: b thắng, 0: hoà
            // A draw stores 0 as the winner id.
            db.UpdateArenaMatchResult(m.id, thang1 == 1 ? a.id : thang1 == 2 ? b.id : 0, thang1 == 0);
        }
        CapNhatBangDiem(db, thang, nam, ds);
    }

    private static int KetQua(DatabaseManager.ArenaRegistrationData a, DatabaseManager.ArenaRegistrationData b)
    {
        PetBaseData ga = Resources.Load<PetBaseData>("Pets/" + a.petBaseId), gb = Resources.Load<PetBaseData>("Pets/" + b.petBaseId);
        // Without the combat manager or either pet's base data, the summed snapshot stats decide.
        // Example: 30+20+100 = 150 against 140 means a wins and the result is 1.
        if (PetCombatManager.Instance == null || ga == null || gb == null)
            return a.petAtk + a.petDef + a.petHp == b.petAtk + b.petDef + b.petHp ? 0
                 : a.petAtk + a.petDef + a.petHp > b.petAtk + b.petDef + b.petHp ? 1 : 2;
        // The suffixes keep the two ids distinct, so winnerPetId matches exactly one side. Only
        // level and star go into the simulation.
        var pa = new GameSave.PlayerPetData { id = a.petUid + "#1", petId = a.petBaseId, currentLevel = a.petLevel, starLevel = a.petStar };
        var pb = new GameSave.PlayerPetData { id = b.petUid + "#2", petId = b.petBaseId, currentLevel = b.petLevel, starLevel = b.petStar };
        PetCombatManager.CombatResult kq = PetCombatManager.Instance.SimulateCombat(pa, ga, pb, gb);
        return kq.winnerPetId == pa.id ? 1 : kq.winnerPetId == pb.id ? 2 : 0;
    }

    private static void CapNhatBangDiem(DatabaseManager db, int thang, int nam, List<DatabaseManager.ArenaRegistrationData> ds)
    {
        // The round argument is -1, and the tally below counts every simulated match returned that
        // involves each registration.
        List<DatabaseManager.ArenaMatchData> tran = db.GetArenaMatches(thang, nam, -1);
        foreach (DatabaseManager.ArenaRegistrationData r in ds)
        {
            int thangTran = 0, hoa = 0, thua = 0;
            foreach (DatabaseManager.ArenaMatchData m in tran)
            {
                if (!m.simulated || (m.regId1 != r.id && m.regId2 != r.id)) continue;
                if (m.isDraw) hoa++;
                else if (m.winnerRegId == r.id) thangTran++;
                else thua++;
            }
            // Points are 3 per win plus 1 per draw, so 4 wins, 2 draws and 1 loss give 14. Each
            // entry is recounted from all matches and then upserted, so repeated calls do not add
            // up twice.
            db.UpsertArenaStanding(thang, nam, r.id, r.ownerName, r.petBaseId, thangTran * 3 + hoa, thangTran, hoa, thua);
        }
    }

    // ==================== TIỆN ÍCH ====================

    private static PlayerStats NguoiChoi(NetworkConnection conn)
    {
        // The player is taken from the connection's first object.
        return conn != null && conn.FirstObject != null ? conn.FirstObject.GetComponent<PlayerStats>() : null;
    }

    private static void Bao(PlayerStats ps, string chu)
    {
        // A message is sent only while the player's owner connection is valid.
        if (ps != null && ps.Owner != null && ps.Owner.IsValid) ps.TargetNotifyClient(ps.Owner, chu);
    }
}
