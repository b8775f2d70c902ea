/*
 * Runs a server-side four-month cycle that picks a farm leader, driven by game calendar events,
 * shows its public state to clients through SyncVars and a SyncList, and stores it through
 * DatabaseManager. TimeManager day and hour events call ReconcileWithCalendar, which moves a cycle
 * forward from donation (1) to voting (2) to term (3). It restarts at 1 when a new cycle begins,
 * and drops to 0 when voting or the term finds no candidates or votes. Client ServerRpcs for
 * donating, voting, tax, buff buying, giveaways and impeachment each check the phase and the
 * caller's PlayerStats before touching the shared budget. Buff timers, buff purchase days and
 * giveaway claims share one JSON blob, written by SaveGiveawayState and read back by
 * RestoreGiveawayState during RestoreElectionState on server start.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// =====================================================
// FARM ELECTION MANAGER — Bầu cử Trưởng Nông Trại
//
// CHU KỲ 4 THÁNG GAME:
//   Tháng 1: Giai đoạn 1 — Tranh cử (góp tiền giữ bí mật, cần cấp 10+)
//   Tháng 2: Giai đoạn 2 — Bầu cử (biểu quyết, thưởng người bỏ phiếu)
//   Tháng 3–4: Giai đoạn 3 — Nhiệm kỳ
//     - Trưởng dùng ngân sách mua buff cho toàn dân
//     - Dân cấp 10+ có thể ký bãi nhiệm
//     - Từ ngày giveawayUnlockDay (mặc định 15) của tháng 4 mở Tán Tài
//
// PHASE CODES: 0=Chờ | 1=Tranh cử | 2=Bầu cử | 3=Nhiệm kỳ
// =====================================================
public class FarmElectionManager : NetworkBehaviour
{
    /// <summary>
    /// Singleton set by the first Awake; any later copy destroys its GameObject.
    /// </summary>
    public static FarmElectionManager Instance;

    // =================== CÔNG KHAI CHO CLIENT ===================
    public readonly SyncVar<int> currentPhase = new SyncVar<int>(0);
    public readonly SyncVar<string> mayorCharName = new SyncVar<string>("");
    public readonly SyncVar<float> currentTaxRate = new SyncVar<float>(0f);
    public readonly SyncVar<long> currentBudget = new SyncVar<long>(0);
    /// <summary>
    /// impeachVotes counts signatures, and mayorVotesAtElection is the base that
    /// CastImpeachVoteServerRpc uses for the impeachment threshold.
    /// </summary>
    public readonly SyncVar<int> impeachVotes = new SyncVar<int>(0);
    public readonly SyncVar<int> mayorVotesAtElection = new SyncVar<int>(0);
    public readonly SyncVar<bool> isImpeached = new SyncVar<bool>(false);
    public readonly SyncVar<bool> giveawayEnabled = new SyncVar<bool>(false);
    public readonly SyncVar<int> giveawayMaxRecipients = new SyncVar<int>(0);
    public readonly SyncVar<int> giveawayClaimed = new SyncVar<int>(0);
    public readonly SyncVar<long> giveawayAmountPerPerson = new SyncVar<long>(0);
    /// <summary>
    /// Month the current cycle starts on, which is 1, 5 or 9 when a year has 12 months.
    /// ReconcileWithCalendar compares it with the start month the calendar gives to detect a new
    /// cycle.
    /// </summary>
    public readonly SyncVar<int> currentSeasonStartMonth = new SyncVar<int>(0);
    public readonly SyncVar<int> currentGameMonth = new SyncVar<int>(0);

    // =================== BUFF STATUS (public để client hiển thị icon) ===================
    // Giờ Vàng đã bật
    public readonly SyncVar<bool> goldenHourActive = new SyncVar<bool>(false);

    // Ngày Học Tập (nhân EXP) đang diễn ra — tự tắt khi hết số giờ game đã mua
    public readonly SyncVar<bool> expBuffActive = new SyncVar<bool>(false);

    // =================== BẢNG XẾP HẠNG (public để client hiển thị) ===================
    public readonly SyncVar<long> taxCollectedTotal = new SyncVar<long>(0);
    public readonly SyncVar<long> budgetContributedTotal = new SyncVar<long>(0);
    public readonly SyncVar<int> buffsPurchasedCount = new SyncVar<int>(0);

    // =================== ỨNG CỬ VIÊN ===================
    public readonly SyncList<CandidateSyncData> candidates = new SyncList<CandidateSyncData>();

    // =============== GIÁ BUFF (Trưởng tự mua bằng Ngân Sách cho toàn dân) ===============
    [Header("Chi phi Buff tu Ngan Sach (xu)")]
    public int buffCostMining = 300000;   // Buff 1: mở lại lượt đào mỏ
    public int buffCostBoss = 1000000;    // Buff 2: gọi boss thế giới
    public int buffCostPardon = 30000;    // Buff 3: +3 lượt minigame
    public int buffCostGoldenHour = 50000; // Buff 4: Giờ Vàng kho báu

    [Tooltip("Buff 4: x1.5 kinh nghiem cho toan dan trong 1 ngay game ke tu luc mua")]
    public int buffCostExpDay = 100000;

    // =============== GIỚI HẠN MUA BUFF: SỐ NGÀY GAME PHẢI CHỜ (lưu vào DB, không mất khi restart) ===============
    [Header("Giới hạn: số NGÀY GAME phải chờ giữa 2 lần mua (0 = không giới hạn)")]
    [Tooltip("2 ngày game = 12 giờ thật = đúng một chu kỳ mỏ tự hồi.")]
    public int buaDaoMoCachNgay = 2;

    [Tooltip("30 ngày game = 1 tháng game = 7,5 ngày thật.")]
    public int buaBossCachNgay = 30;

    public int buaAnXaCachNgay = 1;

    public int buaGioVangCachNgay = 1;

    // =============== BUFF 4: GIỜ VÀNG ===============
    [Header("Bùa Giờ Vàng")]
    [Tooltip("Tối có Giờ Vàng thì rương kho báu ra từ giờ này (giờ thường đặt ở TreasureManager.startHour = 20).")]
    public int gioVangMoTu = 18;

    // =============== BUFF 5: NGÀY HỌC TẬP (nhân EXP) ===============
    [Header("Buff Ngay Hoc Tap")]
    [Tooltip("He so nhan EXP. 1.5 = nhan 150% EXP so voi binh thuong.")]
    public float expBuffMultiplier = 1.5f;

    [Tooltip("Kéo dài bao nhiêu GIỜ GAME kể từ lúc mua. 24 = 1 ngày game = 6 giờ thật.\n\nTrước đây tắt lúc qua nửa đêm game — mua lúc 23 giờ chỉ được vài phút thật.")]
    public int expBuffSoGio = 24;

    // Giờ game (tuyệt đối) mà Ngày Học Tập hết hiệu lực — -1 = đã tắt
    private int expBuffHetGioAbs = -1;

    // Ngày game (tuyệt đối) Giờ Vàng bắt đầu áp dụng. Tự tắt khi qua nửa đêm game.
    // Hôm nay hay hôm sau được quyết định lúc mua tùy theo lúc đó đã qua giờ thường chưa.
    private int gioVangNgayAbs = -1;

    // =============== GIỜ TUYỆT ĐỐI ===============
    // Mốc lần mua/chỉnh cuối theo ngày/giờ game tuyệt đối (tăng đơn điệu, không roll-over).
    private int[] buaLanCuoi = TaoBuaLanCuoi();
    /// <summary>
    /// Absolute day of the last tax change and absolute hour of the last leader donation.
    /// int.MinValue never equals a real value, so the first call always passes. Neither field is in
    /// GiveawayState, so a server restart clears both limits.
    /// </summary>
    private int lastTaxChangeAbsDay = int.MinValue;
    private int lastDonateAbsHour = int.MinValue;

    [Header("Cau hinh Bau Cu")]
    [Tooltip("Ti le ngan sach dung thuong cu tri (0.3 = 30%)")]
    public float voterRewardPercent = 0.3f;

    [Tooltip("Nguong % phieu bau luc dac cu de bai nhiem (0.3 = 30%)")]
    public float impeachThresholdPercent = 0.3f;

    [Tooltip("Tu ngay bao nhieu cua thang cuoi chu ky thi mo Tan Tai")]
    public int giveawayUnlockDay = 15;

    [Tooltip("So nguoi nhan Tan Tai toi thieu")]
    public int minGiveawayRecipients = 20;

    [Tooltip("So chu ky bai nhiem TOI THIEU, du Truong dac cu voi rat it phieu")]
    public int minImpeachSignatures = 5;

    // =================== SERVER STATE ===================
    private int currentElectionId = -1;
    private int lastProcessedMonth = -1;
    private int lastProcessedYear = -1;
    private int electionYear = -1;
    private string mayorUsernameServer = ""; // Server-only
    private readonly List<string> candidateUsernames = new List<string>();
    /// <summary>
    /// Holds account usernames, because CastVoteServerRpc adds accountUsername, compared without
    /// case. Its count is the divisor for voter rewards.
    /// </summary>
    public readonly HashSet<string> votedCharNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds character names (playerName) of impeachment signers, not account usernames.
    /// </summary>
    private readonly HashSet<string> impeachedCharNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Account usernames that claimed in the current giveaway session; cleared when the leader
    /// opens a new session.
    /// </summary>
    private readonly HashSet<string> giveawayClaimedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // =================== UNITY ===================

    [System.Serializable]
    private class StringListWrapper
    {
        /// <summary>
        /// Lists are wrapped in an object because JsonUtility only serializes objects at the top
        /// level, so the stored JSON keeps its entries in this items field.
        /// </summary>
        public List<string> items = new List<string>();
    }

    /// <summary>
    /// The first instance to wake becomes Instance; any later one destroys its whole GameObject and
    /// returns.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
    }

    /// <summary>
    /// Each += here has a matching -= in OnStopServer, so a restarted server doesn't handle each
    /// event twice. Restoring from the DB comes after subscribing.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        global::TimeManager.OnDayChanged += OnGameDayChanged;
        global::TimeManager.OnHourChanged += OnGameHourChanged;
        RestoreElectionState();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        global::TimeManager.OnDayChanged -= OnGameDayChanged;
        global::TimeManager.OnHourChanged -= OnGameHourChanged;
    }

    // Moi gio game: kiem tra 2 bua het hieu luc.
    private void OnGameHourChanged(int gio)
    {
        // The TimeManager events are static, so this guards against work before the server is up.
        // At hour gioVangMoTu it announces the early chest, but only on the day GioVangHomNay
        // matches. After that it ends the EXP buff once its end hour is reached.
        if (!IsServerInitialized) return;

        // Buff 4 (Giờ Vàng): báo khi tới giờ mở sớm
        if (gio == gioVangMoTu && GioVangHomNay())
            BroadcastWorld("GIỜ VÀNG! Rương kho báu ở Khu Vực Rừng đã xuất hiện sớm từ " + gioVangMoTu + " giờ — cảm ơn Trưởng [" + mayorCharName.Value + "]!");

        // Buff 5 (Ngày Học Tập):
        if (!expBuffActive.Value) return;

        // Keeps the buff while the current absolute hour is before the end. Example: bought at
        // absolute hour 10200 with expBuffSoGio 24, the end is 10224, so the event for hour 10224
        // switches it off.
        if (expBuffHetGioAbs >= 0 && AbsGameHour() < expBuffHetGioAbs) return;

        // SaveGiveawayState stores -1 for a stopped buff, so a restart won't switch it back on.
        expBuffActive.Value = false;
        expBuffHetGioAbs = -1;
        SaveGiveawayState();
        BroadcastWorld("Ngày Học Tập đã kết thúc. EXP trở lại bình thường.");
    }

    // KIỂM TRA BUFF 4 (GIỜ VÀNG) CÒN HIỆU LỰC
    public bool GioVangHomNay()
    {
        // True only on the single absolute day stored at purchase, so a buff bought after the
        // normal chest hour waits until the next day.
        return goldenHourActive.Value && gioVangNgayAbs >= 0 && AbsGameDay() == gioVangNgayAbs;
    }

    // =================== PHỤC HỒI SAU KHI RESTART ===================
    private void RestoreElectionState()
    {
        // With no DB or no valid row this returns before any calendar logic; the first day change
        // then finds currentElectionId below 0 and starts a new cycle.
        if (DatabaseManager.Instance == null) return;
        ElectionData data = DatabaseManager.Instance.GetLatestElectionData();
        if (!data.IsValid) { Debug.Log("[FarmElection] Chua co du lieu bau cu nao trong DB."); return; }

        currentElectionId = data.id;
        electionYear = data.seasonYear;
        currentPhase.Value = data.phase;
        mayorCharName.Value = data.mayorCharName ?? "";
        mayorUsernameServer = data.mayorUsername ?? "";

        currentTaxRate.Value = data.taxRate;
        currentBudget.Value = data.budget;
        impeachVotes.Value = data.impeachVotes;
        mayorVotesAtElection.Value = data.mayorVotes;
        isImpeached.Value = data.isImpeached == 1;
        currentSeasonStartMonth.Value = data.seasonMonthStart;

        // Voter and signer lists are stored as wrapped JSON; bad JSON gives an empty list instead
        // of an error.
        votedCharNames.Clear();
        foreach (string name in DeserializeStringList(data.votedUsersJson))
            votedCharNames.Add(name);

        impeachedCharNames.Clear();
        foreach (string name in DeserializeStringList(data.impeachedUsersJson))
            impeachedCharNames.Add(name);

        // Month trackers are seeded from the live calendar, not from the DB.
        if (global::TimeManager.Instance != null)
        {
            lastProcessedMonth = global::TimeManager.Instance.currentMonth.Value;
            lastProcessedYear = global::TimeManager.Instance.currentYear.Value;
            currentGameMonth.Value = lastProcessedMonth;
        }

        // Must run after currentPhase and isImpeached are set, because it only turns buffs back on
        // during an unimpeached term.
        RestoreGiveawayState(data.giveawayJson);

        // Candidates exist only from voting on. During the term they are loaded with byVotes true;
        // during voting they are loaded with byVotes false, as TransitionToVotingPhase picked
        // them. Both cases carry the stored vote counts.
        if (data.phase >= 2)
            LoadCandidatesToSyncList(data.id, data.phase >= 3);

        Debug.Log($"[FarmElection] Phuc hoi: Phase={data.phase}, Truong='{data.mayorCharName}', Ngan sach={data.budget} xu.");

        // Last step: catches up on phases missed while the server was down. This may start a new
        // cycle and reset everything just restored.
        if (global::TimeManager.Instance != null)
            ReconcileWithCalendar(global::TimeManager.Instance.currentMonth.Value, global::TimeManager.Instance.currentYear.Value);
    }

    // =================== CHU KỲ 4 THÁNG ===================

    // DAILY (dùng OnDayChanged): đồng bộ pha theo lịch, kiểm tra mở Tán Tài và báo cáo nhiệm kỳ
    private void OnGameDayChanged(int newDay)
    {
        if (!IsServerInitialized || global::TimeManager.Instance == null) return;

        int month = global::TimeManager.Instance.currentMonth.Value;
        int year = global::TimeManager.Instance.currentYear.Value;

        // Buff 4 (Giờ Vàng): tới nửa đêm game là tắt
        if (goldenHourActive.Value && AbsGameDay() > gioVangNgayAbs)
        {
            // The golden hour ends once the day passes the stored day, so a buff stored for
            // tomorrow survives tonight's day change.
            goldenHourActive.Value = false;
            gioVangNgayAbs = -1;
            SaveGiveawayState();
        }

        lastProcessedMonth = month;
        lastProcessedYear = year;
        currentGameMonth.Value = month;

        // Runs every day, not only on a month change, so a missed transition is caught at the next
        // day change.
        ReconcileWithCalendar(month, year);

        // GĐ3: Mở Tán Tài từ ngày giveawayUnlockDay tháng 4
        if (currentPhase.Value == 3 && !giveawayEnabled.Value && !isImpeached.Value)
        {
            // Month 1 to 4 within the cycle; for example, month 8 gives (7 % 4) + 1 = 4. The
            // giveaway unlocks at the first day change in month 4 whose day is at least
            // giveawayUnlockDay. It unlocks once per term, since giveawayEnabled then stays true.
            int monthInCycle = ((month - 1) % 4) + 1;
            if (monthInCycle == 4 && newDay >= giveawayUnlockDay)
            {
                giveawayEnabled.Value = true;
                SaveGiveawayState();
                BroadcastWorld($"Trưởng Nông Trại có thể kích hoạt Tán Tài từ hôm nay!");
                Debug.Log($"[FarmElection] Tan Tai da duoc mo khoa.");
            }
        }

        // Báo cáo hằng ngày
        if (currentPhase.Value == 3 && !isImpeached.Value && !string.IsNullOrEmpty(mayorCharName.Value))
            BroadcastMayorDailyReport();
    }

    // Suy đúng pha từ (tháng, năm) — hoàn toàn TĂNG DẦN (monotonic).
    // Pha chỉ được phép tiến thêm chứ không bao giờ lùi,
    // nên nếu sự kiện của tháng đã xử lý rồi thì chỉ nhảy tới pha đúng nhất, rồi dừng.
    private void ReconcileWithCalendar(int month, int year)
    {
        // Example: month 7 gives monthInCycle 3 and cursorMonth 5, so this cycle began in month 5.
        int monthInCycle = ((month - 1) % 4) + 1;
        int cursorMonth = month - (monthInCycle - 1);

        // Tháng bắt đầu một chu kỳ mới khác với chu kỳ đang ghi nhớ → chốt lại từ tháng 1.
        if (currentElectionId < 0 || electionYear != year || currentSeasonStartMonth.Value != cursorMonth)
        {
            // Having no election yet, a different year or a different start month always starts at
            // donation, even in the middle of a cycle. In month 1 nothing else follows.
            StartDonationPhase(year, cursorMonth);
            electionYear = year;
            if (monthInCycle == 1) return;
        }

        // Catch-up: a fresh start in month 3 runs voting and then the term in this same call, and
        // each step reads the DB for candidates.
        if (monthInCycle >= 2 && currentPhase.Value < 2)
        {
            Debug.Log($"[FarmElection] Bu pha: sang giai doan Bau Cu (thang {monthInCycle}/4).");
            TransitionToVotingPhase();
        }
        // Phase 0 means voting found no candidates, so the term step is skipped until a new cycle
        // starts.
        if (monthInCycle >= 3 && currentPhase.Value < 3 && currentPhase.Value != 0)
        {
            Debug.Log($"[FarmElection] Bu pha: sang Nhiem Ky (thang {monthInCycle}/4).");
            TransitionToTerm();
        }
    }

    /// <summary>
    /// Maps month-in-cycle to one transition; month 4 maps to nothing, since the term covers months
    /// 3 and 4.
    /// </summary>
    private void ProcessNewMonth(int month, int year)
    {
        int monthInCycle = ((month - 1) % 4) + 1; // 1=tranh cử, 2=bầu cử, 3-4=nhiệm kỳ
        int cycleStartMonth = month - (monthInCycle - 1);

        Debug.Log($"[FarmElection] Thang {month} (Thang {monthInCycle}/4 cua chu ky).");

        switch (monthInCycle)
        {
            case 1: StartDonationPhase(year, cycleStartMonth); break;
            case 2: TransitionToVotingPhase(); break;
            case 3: TransitionToTerm(); break;
        }
    }

    /// <summary>
    /// Without the DB nothing changes, not even the reset.
    /// </summary>
    private void StartDonationPhase(int year, int startMonth)
    {
        if (DatabaseManager.Instance == null) return;

        // Clears everything before the DB call. currentElectionId stays -1 until the new row comes
        // back, so any save in between does nothing.
        ResetAllState();

        ElectionData newElection = DatabaseManager.Instance.GetOrCreateElection(year, startMonth);
        if (!newElection.IsValid)
        {
            Debug.LogError("[FarmElection] Khong the tao bau cu moi trong DB!");
            return;
        }

        currentElectionId = newElection.id;
        electionYear = year;
        currentSeasonStartMonth.Value = startMonth;
        currentPhase.Value = 1;
        currentBudget.Value = 0;
        DatabaseManager.Instance.SetElectionPhase(currentElectionId, 1);

        BroadcastWorld("[BẦU CỬ] Giai đoạn 1: Tranh cử Trưởng Nông Trại bắt đầu! " +
                       "Góp tiền để tranh cử (cần cấp 10+). Số tiền góp được giữ bí mật!");
    }

    private void TransitionToVotingPhase()
    {
        if (DatabaseManager.Instance == null || currentElectionId < 0) return;

        // Up to 5 candidates with byVotes false. With none, the phase drops to 0 in memory and DB,
        // which keeps the catch-up from trying the term step.
        List<CandidateData> topCandidates = DatabaseManager.Instance.GetTopCandidates(currentElectionId, 5, byVotes: false);
        if (topCandidates.Count == 0)
        {
            BroadcastWorld("[BẦU CỬ] Giai đoạn tranh cử kết thúc nhưng chưa có ứng cử viên nào!");
            currentPhase.Value = 0;
            DatabaseManager.Instance.SetElectionPhase(currentElectionId, 0);
            return;
        }

        // Only the announced pool size; the budget isn't touched until TransitionToTerm pays out.
        // Example: budget 1,000,000 with voterRewardPercent 0.3 gives 300,000.
        long totalPool = (long)(currentBudget.Value * voterRewardPercent);

        DatabaseManager.Instance.SetElectionPhase(currentElectionId, 2);
        currentPhase.Value = 2;

        // candidates and candidateUsernames are filled in the same loop, so an index in one
        // matches the other. CastVoteServerRpc relies on this to map a client's index to a
        // username.
        candidates.Clear();
        candidateUsernames.Clear();
        foreach (var c in topCandidates)
        {
            candidates.Add(new CandidateSyncData { charName = c.charName, votes = 0 });
            candidateUsernames.Add(c.username);
        }

        string names = string.Join(", ", topCandidates.ConvertAll(c => $"[{c.charName}]"));
        BroadcastWorld($"[BẦU CỬ] Giai đoạn 2! Top 5 ứng cử viên: {names}. Đi bầu để nhận thưởng từ Quỹ Cử Tri ({totalPool:N0} xu)!");
    }

    private void TransitionToTerm()
    {
        if (DatabaseManager.Instance == null || currentElectionId < 0) return;

        // The winner is the first of the top 5 by votes, so ties follow the order the DB returns.
        List<CandidateData> top5 = DatabaseManager.Instance.GetTopCandidates(currentElectionId, 5, byVotes: true);
        if (top5.Count == 0)
        {
            BroadcastWorld("[BẦU CỬ] Kết thúc bầu cử nhưng không có ai nhận được phiếu bầu!");
            currentPhase.Value = 0;
            return;
        }

        CandidateData winner = top5[0];

        // Voters are paid from the budget. Example: 300,000 to share among 7 voters gives 42,857
        // each; 299,999 is taken, and the remainder of 1 stays in the budget.
        if (votedCharNames.Count > 0 && currentBudget.Value > 0)
        {
            long totalReward = (long)(currentBudget.Value * voterRewardPercent);
            long rewardPerVoter = totalReward / votedCharNames.Count;
            if (rewardPerVoter > 0)
            {
                long distributed = rewardPerVoter * votedCharNames.Count;
                currentBudget.Value -= distributed;
                DatabaseManager.Instance?.SetElectionBudget(currentElectionId, currentBudget.Value);
                DistributeVoterRewards(rewardPerVoter);
            }
        }

        // Phase 3 is set in memory and DB only after any payout. Tax begins at 0 because
        // ResetAllState zeroed it at cycle start.
        mayorUsernameServer = winner.username;
        mayorCharName.Value = winner.charName;
        mayorVotesAtElection.Value = winner.votesReceived;
        currentPhase.Value = 3;

        DatabaseManager.Instance.SetElectionMayor(currentElectionId, winner.username, winner.charName, winner.votesReceived);
        DatabaseManager.Instance.SetElectionPhase(currentElectionId, 3);

        BroadcastWorld($"[{winner.charName}] ĐẮC CỬ Trưởng Nông Trại với {winner.votesReceived} phiếu! " +
                       $"Nhiệm kỳ bắt đầu! Thuế ban đầu: 0%.");
    }

    /// <summary>
    /// Pays voters who are online now straight into their coins; every other voter gets an offline
    /// reward record for the same amount.
    /// </summary>
    private void DistributeVoterRewards(long rewardPerVoter)
    {
        // AddCoins takes an int, so SafeToInt caps a larger share at int.MaxValue; a share of 0
        // pays nobody.
        int rewardInt = SafeToInt(rewardPerVoter);
        if (rewardInt <= 0) return;

        // Records who was paid online, so the offline pass below skips them.
        var paidUserNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (ps == null || !ps.IsServerInitialized) continue;
            if (string.IsNullOrEmpty(ps.accountUsername)) continue;
            // Matches by account username, the key CastVoteServerRpc stored.
            if (!votedCharNames.Contains(ps.accountUsername)) continue;

            ps.AddCoins(rewardInt);
            ps.TargetNotifyClient(ps.Owner, $"Cảm ơn đã đi bầu! Bạn nhận {rewardInt:N0} xu phần thưởng cử tri!");
            paidUserNames.Add(ps.accountUsername);
        }

        // Every name in votedCharNames that wasn't paid online gets a DB reward instead.
        int offlineCount = 0;
        foreach (string username in votedCharNames)
        {
            if (paidUserNames.Contains(username)) continue;
            DatabaseManager.Instance?.AddOfflineProjectReward(username, "Thưởng Cử Tri", "Cảm ơn bạn đã đi bầu Trưởng Nông Trại!", rewardInt);
            offlineCount++;
        }

        Debug.Log($"[FarmElection] Trao thuong cu tri {rewardInt} xu: {paidUserNames.Count} nguoi online, {offlineCount} nguoi offline.");
    }

    /// <summary>
    /// Example: 3,000,000,000 becomes int.MaxValue, and 0 or any negative becomes 0.
    /// </summary>
    private static int SafeToInt(long value)
    {
        if (value <= 0) return 0;
        return value > int.MaxValue ? int.MaxValue : (int)value;
    }

    // =================== ỨNG CỬ VIÊN ===================
    [ServerRpc(RequireOwnership = false)]
    public void DonateForCandidacyServerRpc(int amount, NetworkConnection conn = null)
    {
        // Only in phase 1 with a live election row.
        if (currentPhase.Value != 1 || currentElectionId < 0) { SendNotif(conn, "Hiện không trong giai đoạn tranh cử!"); return; }

        PlayerStats stats = GetStats(conn);
        if (stats == null) return;
        // Needs level 10 or higher and enough coins. An amount of 0 or less is refused, so it
        // can't lower the budget.
        if (stats.currentLevel.Value < 10) { stats.TargetNotifyClient(conn, "Cần cấp 10 trở lên để tham gia tranh cử!"); return; }
        if (amount <= 0 || stats.coins.Value < amount)
        {
            stats.TargetNotifyClient(conn, "Số xu không hợp lệ hoặc không đủ!");
            return;
        }

        // Coins move from the player to the shared budget. The DB records each player's donation,
        // while clients see only the total.
        stats.SpendCoins(amount);
        currentBudget.Value += amount;

        DatabaseManager.Instance?.AddDonationToElection(
            currentElectionId, stats.accountUsername, stats.playerName.Value, amount);
        DatabaseManager.Instance?.SetElectionBudget(currentElectionId, currentBudget.Value);

        stats.TargetNotifyClient(conn, $"Đã góp {amount:N0} xu vào quỹ tranh cử! (Ngân sách chung: {currentBudget.Value:N0} xu)");
    }

    // =================== BẦU CỬ ===================
    [ServerRpc(RequireOwnership = false)]
    public void CastVoteServerRpc(int candidateIndex, NetworkConnection conn = null)
    {
        if (currentPhase.Value != 2) { SendNotif(conn, "Hiện không trong giai đoạn bầu cử!"); return; }

        PlayerStats stats = GetStats(conn);
        if (stats == null) return;
        if (stats.currentLevel.Value < 10) { stats.TargetNotifyClient(conn, "Cần cấp 10 trở lên để bỏ phiếu!"); return; }
        // Candidates, matched by account username, can't vote.
        foreach (var cu in candidateUsernames)
            if (cu.Equals(stats.accountUsername, StringComparison.OrdinalIgnoreCase))
            { stats.TargetNotifyClient(conn, "Ứng cử viên không được phép bỏ phiếu!"); return; }

        string voterUsername = stats.accountUsername;
        if (string.IsNullOrEmpty(voterUsername))
        {
            stats.TargetNotifyClient(conn, "Không xác định được tài khoản của bạn!");
            return;
        }

        // One vote per account. The set is saved to the DB after every vote, so a restart keeps
        // it.
        if (votedCharNames.Contains(voterUsername))
        {
            stats.TargetNotifyClient(conn, "Bạn đã bỏ phiếu rồi! Mỗi người chỉ được bỏ 1 phiếu.");
            return;
        }

        // The index must be valid in both parallel lists.
        if (candidateIndex < 0 || candidateIndex >= candidates.Count || candidateIndex >= candidateUsernames.Count)
        {
            stats.TargetNotifyClient(conn, "Ứng cử viên không hợp lệ!");
            return;
        }

        string candUsername = candidateUsernames[candidateIndex];
        votedCharNames.Add(voterUsername);

        DatabaseManager.Instance?.CastVote(currentElectionId, voterUsername, candUsername);
        DatabaseManager.Instance?.UpdateElectionVoters(currentElectionId, SerializeList(votedCharNames));

        // Reads the entry, increments it and writes it back, so the SyncList sends the change to
        // clients.
        var updated = candidates[candidateIndex];
        updated.votes++;
        candidates[candidateIndex] = updated;

        // Estimate only: the pool divided by the voters so far, this one included, so it shrinks
        // as more people vote. Example: a pool of 300,000 on the 3rd vote shows about 100,000.
        long totalPool = (long)(currentBudget.Value * voterRewardPercent);
        long voteReward = votedCharNames.Count > 0 ? totalPool / votedCharNames.Count : 0;

        stats.TargetNotifyClient(conn, $"Đã bỏ phiếu! Bạn sẽ nhận ~{voteReward:N0} xu thưởng cử tri khi kết thúc bầu cử.");
    }

    // =================== CHÍNH SÁCH THUẾ ===================
    // CHỈNH THUẾ GIỚI HẠN MỖI NGÀY GAME 1 LẦN
    [ServerRpc(RequireOwnership = false)]
    public void SetTaxRateServerRpc(float rate, NetworkConnection conn = null)
    {
        // On failure, IsMayor has already told the caller why.
        if (!IsMayor(conn, out PlayerStats stats)) return;

        int absDay = AbsGameDay();
        // At most one tax change per absolute game day.
        if (lastTaxChangeAbsDay == absDay)
        {
            stats.TargetNotifyClient(conn, "Mỗi ngày game chỉ được đổi Thuế 1 lần! Đợi qua ngày game mới hãy chỉnh lại.");
            return;
        }

        // Range is 1% to 10%: 0.25 becomes 0.10 and 0 becomes 0.01. So this call can't bring the
        // rate back to 0; only impeachment or a new cycle does that.
        rate = Mathf.Clamp(rate, 0.01f, 0.10f);
        currentTaxRate.Value = rate;
        lastTaxChangeAbsDay = absDay;
        DatabaseManager.Instance?.SetElectionTaxRate(currentElectionId, rate);

        int percent = Mathf.RoundToInt(rate * 100f);
        BroadcastWorld($"Trưởng [{mayorCharName.Value}] đặt Thuế Server: {percent}%!");
    }

    // GÓP THẲNG XU CÁ NHÂN VÀO NGÂN SÁCH
    [ServerRpc(RequireOwnership = false)]
    public void MayorDonateServerRpc(int amount, NetworkConnection conn = null)
    {
        if (!IsMayor(conn, out PlayerStats stats)) return;

        if (amount <= 0 || stats.coins.Value < amount)
        {
            stats.TargetNotifyClient(conn, "Số xu không hợp lệ hoặc không đủ!");
            return;
        }

        // At most one donation per absolute game hour, checked after the coin check.
        int absHour = AbsGameHour();
        if (lastDonateAbsHour == absHour)
        {
            stats.TargetNotifyClient(conn, "Mỗi giờ game chỉ được góp Ngân Sách 1 lần! Chờ sang giờ game mới.");
            return;
        }

        // budgetContributedTotal counts only the leader's own gifts and is shown in the daily
        // report.
        stats.SpendCoins(amount);
        currentBudget.Value += amount;
        budgetContributedTotal.Value += amount;
        lastDonateAbsHour = absHour;
        DatabaseManager.Instance?.SetElectionBudget(currentElectionId, currentBudget.Value);

        stats.TargetNotifyClient(conn, $"Đã góp {amount:N0} xu cá nhân vào Ngân Sách! Ngân sách: {currentBudget.Value:N0} xu.");
        BroadcastWorld($"Trưởng [{mayorCharName.Value}] góp {amount:N0} xu cá nhân vào Ngân Sách! Ngân sách: {currentBudget.Value:N0} xu.");
    }

    // MUA BUFF — TRỪ VÀO NGÂN SÁCH, ÁP DỤNG CHO TOÀN DÂN
    // Buff: 0=Đào Mỏ | 1=Boss Thế Giới | 2=Tẩy Tội | 3=Giờ Vàng kho báu | 4=Ngày Học Tập
    [ServerRpc(RequireOwnership = false)]
    public void BuyBuffServerRpc(int buffId, NetworkConnection conn = null)
    {
        if (!IsMayor(conn, out PlayerStats stats)) return;

        // Unknown ids cost 0 and are refused.
        int cost = GetBuffCost(buffId);
        if (cost <= 0) { stats.TargetNotifyClient(conn, "Buff không hợp lệ!"); return; }
        // Buffs 3 and 4 can't be bought while they are active. For buff 4, the hours left come
        // from the stored end, with a floor of 0.
        if (buffId == 3 && goldenHourActive.Value)
        {
            stats.TargetNotifyClient(conn, "Giờ Vàng đã được bật rồi, chờ qua tối đó hãy mua tiếp.");
            return;
        }

        // Buff 5 (Ngày Học Tập): đang diễn ra rồi thì không mua thêm được
        if (buffId == 4 && expBuffActive.Value)
        {
            int gioConLai = Mathf.Max(0, expBuffHetGioAbs - AbsGameHour());
            stats.TargetNotifyClient(conn, $"Ngày Học Tập đang diễn ra (còn khoảng {gioConLai} giờ game). Hết rồi hãy mua tiếp.");
            return;
        }

        // Gọi Boss khi boss đang sống thì vô nghĩa
        if (buffId == 1)
        {
            // Calling the boss needs the boss manager and its data loaded, and no boss alive.
            WorldBossManager wbm = WorldBossManager.Instance;
            if (wbm == null || wbm.bossData == null)
            {
                stats.TargetNotifyClient(conn, "Không gọi được Boss lúc này (máy chủ chưa nạp Boss Thế Giới).");
                return;
            }
            if (wbm.isBossActive.Value)
            {
                stats.TargetNotifyClient(conn, "Boss Thế Giới đang ở Quảng Trường rồi! Đánh xong con này đã.");
                return;
            }
        }

        // Day gap per buff. Example: gap 2, last bought on day 425, today 426: since 426 < 427 the
        // purchase is blocked with 1 day left. int.MinValue means never bought and skips the
        // check.
        int curDayAbs = AbsGameDay();
        int coolDay = SoNgayCachBua(buffId);
        if (coolDay > 0 && buaLanCuoi[buffId] != int.MinValue && curDayAbs < buaLanCuoi[buffId] + coolDay)
        {
            int conLai = (buaLanCuoi[buffId] + coolDay) - curDayAbs;
            stats.TargetNotifyClient(conn, $"Bùa này mỗi {coolDay} ngày game chỉ mua được 1 lần. Còn {conLai} ngày game nữa.");
            return;
        }

        // The budget is checked last, so every earlier refusal costs nothing.
        if (currentBudget.Value < cost)
        {
            stats.TargetNotifyClient(conn, $"Ngân Sách không đủ! Cần {cost:N0} xu, hiện có {currentBudget.Value:N0} xu.");
            return;
        }

        // Budget, count and purchase day change before the buff applies. SaveGiveawayState then
        // stores the new day and any timer ApplyBuff set.
        currentBudget.Value -= cost;
        buffsPurchasedCount.Value++;
        buaLanCuoi[buffId] = curDayAbs;
        DatabaseManager.Instance?.SetElectionBudget(currentElectionId, currentBudget.Value);

        string msg = ApplyBuff(buffId);
        SaveGiveawayState();
        BroadcastWorld($"Trưởng [{mayorCharName.Value}] dùng {cost:N0} xu Ngân Sách {msg} cho toàn dân!");
    }

    // Số ngày game phải chờ giữa 2 lần mua mỗi bùa.
    public int SoNgayCachBua(int buffId)
    {
        // Negative settings count as 0, meaning no gap. Id 4 falls to the default, so its only
        // limit is not buying while it is active.
        switch (buffId)
        {
            case 0: return Mathf.Max(0, buaDaoMoCachNgay);
            case 1: return Mathf.Max(0, buaBossCachNgay);
            case 2: return Mathf.Max(0, buaAnXaCachNgay);
            case 3: return Mathf.Max(0, buaGioVangCachNgay);
            default: return 0;
        }
    }

    // =================== TÁN TÀI ===================
    [ServerRpc(RequireOwnership = false)]
    public void SetGiveawayServerRpc(int recipientCount, NetworkConnection conn = null)
    {
        if (!IsMayor(conn, out PlayerStats stats)) return;
        if (!giveawayEnabled.Value) { stats.TargetNotifyClient(conn, "Chức năng Tán Tài chưa được mở!"); return; }

        // Needs at least minGiveawayRecipients people, and the whole budget is split evenly.
        // Example: 1,000,000 over 30 people gives 33,333 each.
        if (recipientCount < minGiveawayRecipients)
        {
            stats.TargetNotifyClient(conn, $"Số người nhận tối thiểu là {minGiveawayRecipients}!");
            return;
        }

        if (currentBudget.Value <= 0) { stats.TargetNotifyClient(conn, "Ngân Sách đã cạn!"); return; }

        long perPerson = currentBudget.Value / recipientCount;
        if (perPerson <= 0)
        {
            stats.TargetNotifyClient(conn, "Ngân sách quá ít so với số người nhận!");
            return;
        }

        // Mở phiên Tán Tài mới thì xoá danh sách người đã nhận của phiên cũ.
        giveawayMaxRecipients.Value = recipientCount;
        // The share is fixed when the session opens. Later budget changes don't alter it, but each
        // claim checks the budget again.
        giveawayAmountPerPerson.Value = perPerson;
        giveawayClaimed.Value = 0;
        giveawayClaimedNames.Clear();
        SaveGiveawayState();

        BroadcastWorld($"Trưởng [{mayorCharName.Value}] MỞ TÁN TÀI! {recipientCount} người đầu tiên nhận được {perPerson:N0} xu! NHANH CHÂN VÀO NHẬN!");
    }

    [ServerRpc(RequireOwnership = false)]
    public void ClaimGiveawayServerRpc(NetworkConnection conn = null)
    {
        // A session is open only after the unlock and after SetGiveawayServerRpc has set a count
        // and an amount.
        if (!giveawayEnabled.Value || giveawayMaxRecipients.Value <= 0 || giveawayAmountPerPerson.Value <= 0)
        {
            SendNotif(conn, "Tán Tài chưa được kích hoạt!");
            return;
        }

        if (giveawayClaimed.Value >= giveawayMaxRecipients.Value)
        {
            SendNotif(conn, "Đã hết phần thưởng Tán Tài rồi!");
            return;
        }

        PlayerStats stats = GetStats(conn);
        if (stats == null) return;

        // Claims are keyed by account username.
        string charName = stats.accountUsername;
        if (string.IsNullOrEmpty(charName))
        {
            stats.TargetNotifyClient(conn, "Không xác định được tài khoản của bạn!");
            return;
        }

        // One claim per account per session.
        if (giveawayClaimedNames.Contains(charName))
        {
            stats.TargetNotifyClient(conn, "Bạn đã nhận quà Tán Tài rồi!");
            return;
        }

        // If the budget has fallen below one share, for example through buffs bought after
        // opening, the remaining claims fail.
        if (currentBudget.Value < giveawayAmountPerPerson.Value)
        {
            stats.TargetNotifyClient(conn, "Ngân Sách đã cạn!");
            return;
        }

        // Bookkeeping and the save happen before the coins are added.
        giveawayClaimedNames.Add(charName);
        giveawayClaimed.Value++;
        // Math.Max keeps the budget from going below 0.
        currentBudget.Value = Math.Max(0, currentBudget.Value - giveawayAmountPerPerson.Value);
        DatabaseManager.Instance?.SetElectionBudget(currentElectionId, currentBudget.Value);
        SaveGiveawayState();

        // A share above int.MaxValue is capped when paid.
        stats.AddCoins(SafeToInt(giveawayAmountPerPerson.Value));
        stats.TargetNotifyClient(conn, $"Bạn đã nhận {giveawayAmountPerPerson.Value:N0} xu Tán Tài! Còn {giveawayMaxRecipients.Value - giveawayClaimed.Value} phần.");

        if (giveawayClaimed.Value >= giveawayMaxRecipients.Value)
        {
            BroadcastWorld($"Đã hết phần thưởng Tán Tài! Cảm ơn Trưởng [{mayorCharName.Value}] đã hào phóng chia sẻ!");
        }
    }

    // =================== BÃI NHIỆM ===================
    [ServerRpc(RequireOwnership = false)]
    public void CastImpeachVoteServerRpc(NetworkConnection conn = null)
    {
        // Signatures are accepted only during a term that isn't already impeached.
        if (currentPhase.Value != 3 || isImpeached.Value) { SendNotif(conn, "Hiện không thể ký bãi nhiệm!"); return; }

        PlayerStats stats = GetStats(conn);
        if (stats == null) return;
        if (stats.currentLevel.Value < 10) { stats.TargetNotifyClient(conn, "Cần cấp 10 để ký bãi nhiệm!"); return; }
        // The leader can't sign against themselves.
        if (stats.accountUsername.Equals(mayorUsernameServer, StringComparison.OrdinalIgnoreCase))
        { stats.TargetNotifyClient(conn, "Trưởng không thể ký bãi nhiệm chính mình!"); return; }

        // Signers are keyed by character name, while votes and giveaway claims use account
        // username.
        string voterChar = stats.playerName.Value;
        if (impeachedCharNames.Contains(voterChar))
        {
            stats.TargetNotifyClient(conn, "Bạn đã ký bãi nhiệm rồi!");
            return;
        }

        impeachedCharNames.Add(voterChar);
        impeachVotes.Value++;
        DatabaseManager.Instance?.UpdateElectionImpeachers(currentElectionId, SerializeList(impeachedCharNames));
        DatabaseManager.Instance?.UpdateImpeachVoteCount(currentElectionId, impeachVotes.Value);

        // Threshold is the larger of minImpeachSignatures and impeachThresholdPercent of the
        // winner's votes, rounded up. Example at 0.3: 40 votes gives 12; 10 votes gives 3, so 5
        // signatures are needed.
        int impeachThreshold = Mathf.Max(minImpeachSignatures, Mathf.CeilToInt(mayorVotesAtElection.Value * impeachThresholdPercent));
        stats.TargetNotifyClient(conn, $"Đã ký bãi nhiệm! ({impeachVotes.Value}/{impeachThreshold} phiếu cần thiết)");

        if (impeachVotes.Value >= impeachThreshold)
            ExecuteImpeachment();
    }

    private void ExecuteImpeachment()
    {
        // The phase stays 3, but isImpeached makes IsMayor, ApplyTax and new signatures refuse
        // until the next cycle. Active buffs and the giveaway are switched off and saved.
        isImpeached.Value = true;
        currentTaxRate.Value = 0f;
        giveawayEnabled.Value = false;
        goldenHourActive.Value = false;
        expBuffActive.Value = false;
        expBuffHetGioAbs = -1;
        gioVangNgayAbs = -1;

        DatabaseManager.Instance?.SetElectionImpeached(currentElectionId);
        DatabaseManager.Instance?.SetElectionTaxRate(currentElectionId, 0f);
        SaveGiveawayState();

        BroadcastWorld($"ĐẢO CHÍNH THÀNH CÔNG! Trưởng [{mayorCharName.Value}] bị phế truất! Thuế về 0%. Server VÔ CHỦ đến hết chu kỳ!");
    }

    // =================== HỆ THỐNG THUẾ ===================
    // X% THUẾ KHI MUA ĐỒ TRONG SHOP
    public int ApplyTax(int grossAmount, PlayerStats seller)
    {
        // Returns the net amount for the seller and sends the cut to the leader. There is no tax
        // outside an unimpeached term, at rate 0, with no seller, or when the leader sells.
        // Example: 1,000 at 0.05 gives tax 50 and returns 950; 9 at 0.05 rounds 0.45 to 0 and
        // returns 9.
        if (currentPhase.Value != 3 || isImpeached.Value || currentTaxRate.Value <= 0f) return grossAmount;
        if (seller == null) return grossAmount;
        if (seller.accountUsername.Equals(mayorUsernameServer, StringComparison.OrdinalIgnoreCase))
            return grossAmount;

        int tax = Mathf.RoundToInt(grossAmount * currentTaxRate.Value);
        if (tax <= 0) return grossAmount;

        TransferTaxToMayor(tax);
        return grossAmount - tax;
    }

    /// <summary>
    /// Pays the online leader's PlayerStats directly, or stores an offline reward.
    /// taxCollectedTotal counts both cases.
    /// </summary>
    private void TransferTaxToMayor(int amount)
    {
        if (string.IsNullOrEmpty(mayorUsernameServer)) return;

        taxCollectedTotal.Value += amount;

        // Stops at the first PlayerStats with the leader's account.
        foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (ps != null && ps.accountUsername.Equals(mayorUsernameServer, StringComparison.OrdinalIgnoreCase))
            {
                ps.AddCoins(amount);
                return;
            }
        }

        DatabaseManager.Instance?.AddOfflineProjectReward(
            mayorUsernameServer, "Thuế Nông Trại", $"Thu thuế {amount:N0} xu từ giao dịch bán đồ.", amount);
    }

    // =================== ÁP DỤNG BUFF ===================
    private string ApplyBuff(int buffId)
    {
        // Applies the buff and returns the text used in the world broadcast.
        switch (buffId)
        {
            case 0: // Mở lại lượt Đào Mỏ cho toàn dân
            {
                // Only players online at this moment get the mining reset; the same holds for the
                // minigame plays in case 2.
                foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                {
                    if (ps == null) continue;
                    PlayerMiningManager miner = ps.GetComponent<PlayerMiningManager>();
                    if (miner != null) miner.ServerResetMining();
                }
                return "mở lại lượt Đào Mỏ cho toàn dân";
            }
            case 1: // Triệu hồi Boss
            {
                if (WorldBossManager.Instance != null)
                    WorldBossManager.Instance.ForceRespawn(true);
                return "hồi sinh Boss Thế Giới (boss gọi bằng bùa rơi xu và vật phẩm, không rơi kim cương)";
            }
            case 2: // +3 lượt Minigame cho toàn dân
            {
                foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                {
                    if (ps != null) ps.AddBonusMinigamePlays(3);
                }
                return "mở thêm 3 lượt Minigame cho toàn dân";
            }
            case 3: // GIỜ VÀNG: mở sớm rương kho báu ở Khu Vực Rừng
            {
                // Picks which evening gets the early chest: before the normal start hour it is
                // today, otherwise tomorrow. Example: normal start 20 and current hour 19 gives
                // today; hour 21 gives tomorrow's absolute day. Without TreasureManager 20 is
                // used, and without TimeManager the hour counts as 0.
                int giovangThuong = TreasureManager.Instance != null ? TreasureManager.Instance.startHour : 20;
                bool truocGio = (global::TimeManager.Instance != null ? global::TimeManager.Instance.currentHour.Value : 0) < giovangThuong;
                int hieuLucAbs = AbsGameDay() + (truocGio ? 0 : 1);
                gioVangNgayAbs = hieuLucAbs;
                goldenHourActive.Value = true;
                return $"bật GIỜ VÀNG: rương kho báu ở Khu Vực Rừng ra từ {gioVangMoTu} giờ {(truocGio ? "tối nay" : "tối mai")} (thường là {giovangThuong} giờ)";
            }
            case 4: // NGÀY HỌC TẬP: nhân EXP cho toàn dân trong expBuffSoGio giờ game
            {
                expBuffActive.Value = true;
                // The end is an absolute hour, so it crosses midnight. It is at least 1 hour even
                // when expBuffSoGio is 0 or less.
                expBuffHetGioAbs = AbsGameHour() + Mathf.Max(1, expBuffSoGio);
                return $"mở NGÀY HỌC TẬP: toàn dân nhận x{expBuffMultiplier.ToString("0.##")} EXP trong {Mathf.Max(1, expBuffSoGio)} giờ game";
            }
            default:
                return "Buff không xác định";
        }
    }

    // HELPER: HỆ SỐ NHÂN EXP ĐANG CÓ HIỆU LỰC (1.0 nếu buff tắt)
    public float GetExpMultiplier()
    {
        // A multiplier setting of 0 or less is treated as if the buff were off.
        return expBuffActive.Value && expBuffMultiplier > 0f ? expBuffMultiplier : 1f;
    }

    // HELPER: GETBUFFCOST
    public int GetBuffCost(int buffId)
    {
        switch (buffId)
        {
            case 0: return buffCostMining;
            case 1: return buffCostBoss;
            case 2: return buffCostPardon;
            case 3: return buffCostGoldenHour;
            case 4: return buffCostExpDay;
            default: return 0;
        }
    }

    // =================== HELPERS ===================

    private bool IsMayor(NetworkConnection conn, out PlayerStats stats)
    {
        // Passes only in an unimpeached term when the caller's account matches the stored leader
        // account. stats is set whenever a PlayerStats exists, so refusals can be messaged.
        stats = GetStats(conn);
        if (stats == null) return false;
        if (currentPhase.Value != 3 || isImpeached.Value) { stats.TargetNotifyClient(conn, "Hiện không có nhiệm kỳ Trưởng Nông Trại!"); return false; }
        if (!stats.accountUsername.Equals(mayorUsernameServer, StringComparison.OrdinalIgnoreCase)) { stats.TargetNotifyClient(conn, "Bạn không phải Trưởng Nông Trại!"); return false; }
        return true;
    }

    private PlayerStats GetStats(NetworkConnection conn)
    {
        // The caller's first spawned object carries PlayerStats; with none, the request is dropped
        // without a message.
        if (conn == null || conn.FirstObject == null) return null;
        return conn.FirstObject.GetComponent<PlayerStats>();
    }

    /// <summary>
    /// Used for refusals that come before stats are needed; sends nothing if the player object is
    /// missing.
    /// </summary>
    private void SendNotif(NetworkConnection conn, string msg)
    {
        if (conn == null || conn.FirstObject == null) return;
        conn.FirstObject.GetComponent<PlayerStats>()?.TargetNotifyClient(conn, msg);
    }

    /// <summary>
    /// Rebuilds both parallel lists from the DB with their stored vote counts; with no DB both stay
    /// empty.
    /// </summary>
    private void LoadCandidatesToSyncList(int electionId, bool byVotes)
    {
        candidates.Clear();
        candidateUsernames.Clear();

        List<CandidateData> topCandidates = DatabaseManager.Instance?.GetTopCandidates(electionId, 5, byVotes) ?? new List<CandidateData>();
        foreach (var c in topCandidates)
        {
            candidates.Add(new CandidateSyncData { charName = c.charName, votes = c.votesReceived });
            candidateUsernames.Add(c.username);
        }
    }

    private void BroadcastWorld(string message)
    {
        // Sends only while the server is started; otherwise the message is dropped.
        if (InstanceFinder.ServerManager != null && InstanceFinder.ServerManager.Started)
            InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg { senderName = "Nông Trại", message = message }, true);
    }

    // =================== BÁO CÁO NGÀY ===================
    // NGÀY GAME TUYỆT ĐỐI: ((năm-1)*12 + (tháng-1))*30 + ngày. Không roll-over.
    private int AbsGameDay()
    {
        global::TimeManager tm = global::TimeManager.Instance;
        if (tm == null) return 0;
        // Every month counts as 30 days and every year as 12 months. Example: year 2, month 3, day
        // 5 gives ((1*12)+2)*30+5 = 425. Returns 0 without TimeManager.
        return ((tm.currentYear.Value - 1) * 12 + (tm.currentMonth.Value - 1)) * 30 + tm.currentDay.Value;
    }

    private int AbsGameHour()
    {
        global::TimeManager tm = global::TimeManager.Instance;
        if (tm == null) return 0;
        // Example: day 425 at hour 10 gives 425*24+10 = 10,210.
        return AbsGameDay() * 24 + tm.currentHour.Value;
    }

    // int.MinValue = chưa từng mua.
    private static int[] TaoBuaLanCuoi() => new[] { int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue };

    private void BroadcastMayorDailyReport()
    {
        // The rate is shown as a rounded whole percent, for example 0.05 as 5.
        int taxPercent = Mathf.RoundToInt(currentTaxRate.Value * 100f);

        BroadcastWorld(
            $"[BÁO CÁO NHIỆM KỲ] Trưởng [{mayorCharName.Value}] — " +
            $"Thuế: {taxPercent}% | Tán Tài: {giveawayMaxRecipients.Value} người | " +
            $"Thuế thu về bản thân: {taxCollectedTotal.Value:N0} xu | " +
            $"Đã góp Ngân Sách: {budgetContributedTotal.Value:N0} xu | " +
            $"Vé/buff giúp dân: {buffsPurchasedCount.Value} lần | " +
            $"Ngân sách hiện tại: {currentBudget.Value:N0} xu."
        );
    }

    // Persist info

    [System.Serializable]
    private class GiveawayState
    {
        /// <summary>
        /// Serialized with JsonUtility. Besides the giveaway it carries the buff purchase days and
        /// buff timers, so it is saved after any of those change.
        /// </summary>
        public bool enabled;
        public int maxRecipients;
        public int claimed;
        public long amountPerPerson;
        public List<string> claimedUsers = new List<string>();
        public int[] buaLanCuoi; // 5 phần tử, mỗi buff 1 giá trị (đơn vị: ngày game)
        public int expHetGio = -1;  // giờ game tuyệt đối Ngày Học Tập hết hiệu lực
        public int gioVangNgay = -1;// ngày game tuyệt đối có Giờ Vàng
    }

    private void SaveGiveawayState()
    {
        // Nothing is saved without an election row. Timers are written as -1 while their buff is
        // off, so a restore won't switch them back on.
        if (currentElectionId < 0) return;

        GiveawayState state = new GiveawayState
        {
            enabled = giveawayEnabled.Value,
            maxRecipients = giveawayMaxRecipients.Value,
            claimed = giveawayClaimed.Value,
            amountPerPerson = giveawayAmountPerPerson.Value,
            claimedUsers = new List<string>(giveawayClaimedNames),
            buaLanCuoi = (int[])buaLanCuoi.Clone(),
            expHetGio = expBuffActive.Value ? expBuffHetGioAbs : -1,
            gioVangNgay = goldenHourActive.Value ? gioVangNgayAbs : -1
        };

        DatabaseManager.Instance?.UpdateElectionGiveaway(currentElectionId, JsonUtility.ToJson(state));
    }

    /// <summary>
    /// Empty or unreadable JSON clears the claim set and returns, leaving the other giveaway values
    /// and the buff days as they are.
    /// </summary>
    private void RestoreGiveawayState(string json)
    {
        giveawayClaimedNames.Clear();
        if (string.IsNullOrEmpty(json)) return;

        GiveawayState state = null;
        try { state = JsonUtility.FromJson<GiveawayState>(json); } catch { state = null; }
        if (state == null) return;

        giveawayEnabled.Value = state.enabled;
        giveawayMaxRecipients.Value = state.maxRecipients;
        giveawayClaimed.Value = state.claimed;
        giveawayAmountPerPerson.Value = state.amountPerPerson;
        if (state.claimedUsers != null)
            foreach (string u in state.claimedUsers) giveawayClaimedNames.Add(u);

        // Khôi phục mốc mua bùa; phần tử không có trong dữ liệu giữ int.MinValue (= chưa từng mua).
        buaLanCuoi = TaoBuaLanCuoi();
        // Copies only as many entries as both arrays hold; a shorter saved array leaves the rest
        // marked as never bought.
        if (state.buaLanCuoi != null)
            for (int i = 0; i < state.buaLanCuoi.Length && i < buaLanCuoi.Length; i++)
                buaLanCuoi[i] = state.buaLanCuoi[i];

        // Chỉ bật lại hiệu ứng khi đang trong nhiệm kỳ và chưa bị bãi nhiệm.
        if (state.expHetGio >= 0 && currentPhase.Value == 3 && !isImpeached.Value)
        {
            // Timers come back only in an unimpeached term. An EXP end already past is switched
            // off at the next hour event, and a past golden-hour day at the next day change.
            expBuffHetGioAbs = state.expHetGio;
            expBuffActive.Value = true;
        }
        if (state.gioVangNgay >= 0 && currentPhase.Value == 3 && !isImpeached.Value)
        {
            gioVangNgayAbs = state.gioVangNgay;
            goldenHourActive.Value = true;
        }
    }

    // =================== SERIALIZATION ===================
    private List<string> DeserializeStringList(string json)
    {
        // Empty or bad JSON gives an empty list.
        if (string.IsNullOrEmpty(json)) return new List<string>();
        try { return JsonUtility.FromJson<StringListWrapper>(json)?.items ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    private string SerializeList(HashSet<string> set)
    {
        return JsonUtility.ToJson(new StringListWrapper { items = new List<string>(set) });
    }

    /// <summary>
    /// Returns every field to its starting value, including the buff purchase days and the tax and
    /// donation limits, so a new cycle starts with no limits or timers.
    /// </summary>
    private void ResetAllState()
    {
        currentElectionId = -1;
        mayorCharName.Value = "";
        mayorUsernameServer = "";
        currentTaxRate.Value = 0f;
        currentBudget.Value = 0;
        impeachVotes.Value = 0;
        mayorVotesAtElection.Value = 0;
        isImpeached.Value = false;
        giveawayEnabled.Value = false;
        giveawayMaxRecipients.Value = 0;
        giveawayClaimed.Value = 0;
        giveawayAmountPerPerson.Value = 0;

        goldenHourActive.Value = false;
        expBuffActive.Value = false;
        expBuffHetGioAbs = -1;
        gioVangNgayAbs = -1;
        buaLanCuoi = TaoBuaLanCuoi();

        taxCollectedTotal.Value = 0;
        budgetContributedTotal.Value = 0;
        buffsPurchasedCount.Value = 0;
        lastTaxChangeAbsDay = int.MinValue;
        lastDonateAbsHour = int.MinValue;

        // Clearing both candidate lists together keeps the parallel indexes in step.
        votedCharNames.Clear();
        impeachedCharNames.Clear();
        giveawayClaimedNames.Clear();
        candidates.Clear();
        candidateUsernames.Clear();
        mayorUsernameServer = "";
    }

}
