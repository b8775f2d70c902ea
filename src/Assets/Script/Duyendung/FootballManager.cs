using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// TRỌNG TÀI GIẢI ĐÁ BÓNG — chỉ chạy trên Server.
///
///  * Giải mở lúc 0h ngày 10 / 20 / 30.
///  * Các fam đăng ký từ 1–5 cầu thủ (bảng Fam → thẻ Đá bóng).
///  * Khi game tính giờ tới 12h thì bảng đấu mới chính thức.
///  * Mỗi trận chuẩn bị 90 giây rồi đá một hiệp 5 phút. Hết giờ bằng nhau → hiệp phụ 3 phút, bàn thắng vàng.
///  * Vẫn hoà → thắng bằng số lần chạm bóng.
///  * Các sân chạy song song, mỗi sân một trận.
/// </summary>
public class FootballManager : MonoBehaviour
{
    public static FootballManager Instance { get; private set; }

    /// <summary>
    /// True khi trong scene có ít nhất một sân bóng. Trọng tài không tự xếp trận nếu cờ này
    /// bằng false, để bảng đấu không bị ghi "đang diễn ra" trong khi không ai đá được.
    /// </summary>
    public bool SanSangDauBong { get; private set; }

    // ---------- cấu hình ----------
    [Header("Đưa cầu thủ về đâu khi hết trận")]
    public string exitSceneName = "SampleScene";  // scene nhà chủ nhân
    public Vector3 exitPosition = Vector3.zero;

    // ---------- state ----------
    private readonly List<FootballPitch> pitches = new List<FootballPitch>();

    /// <summary>
    /// Trạng thái cục bộ của TỪNG sân, để các sân đá song song. Để trong RAM, không ghi DB.
    /// </summary>
    private class PitchRun
    {
        public FootballPitch pitch;          // sân vật lý được gắn
        public int state;                    // 0 trống, 1 chuẩn bị, 2 đá, 3 hiệp phụ, 4 tạm dừng, 5 hết giờ
        public float timer;
        public FbMatch match;
        public FbTeam team1, team2;
        public int score1, score2;
        public int touch1, touch2;
        public float thoiGianConLaiSauBan;
        public bool dangHiepPhu;
        public string lastToucher = "";
        public int lastSide = -1;
        public int giayHienThi = -1;         // giây đang hiển thị — chỉ đổi khi SỐ GIÂY đổi,
                                             // không đẩy lên mạng mỗi 0,1 giây
    }

    private PitchRun[] runs;

    private FbTournament tour;               // giải diễn ra hôm nay (null nếu không có)
    private readonly List<FbTeam> teams = new List<FbTeam>();
    private readonly List<FbMatch> matches = new List<FbMatch>();
    private int gioBocTham = FootballConfig.HOUR_DRAW;             // mặc định 12h; mở sau 12h thì bốc thăm sau 2 tiếng
    private float lanDoSanKe;                // giới hạn tần suất dò lại sân trong scene
    private bool daKeuThieuSan;              // để chỉ cảnh báo một lần, không spam log

    // -------------------------------------------------------------------
    // VÒNG ĐỜI
    // -------------------------------------------------------------------
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // DontDestroyOnLoad only works on root objects, so the object is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        // The events are static and would keep calling a destroyed instance.
        TimeManager.OnDayChanged -= OnDayChanged;
        TimeManager.OnHourChanged -= OnHourChanged;
        if (Instance == this) Instance = null;
    }

    public bool IsLoaded { get; private set; }

    void Start()
    {
        StartCoroutine(WaitServerThenLoad());
    }

    IEnumerator WaitServerThenLoad()
    {
        while (InstanceFinder.ServerManager == null || !InstanceFinder.IsServerStarted)
            yield return null;

        while (DatabaseManager.Instance == null)
            yield return null;

        while (TimeManager.Instance == null)
            yield return null;

        // Đợi FamManager / ServerSceneLoader khởi tạo xong
        yield return new WaitForSeconds(2f);

        // The event handlers are attached only after the server, database and time managers exist,
        // because LoadTodayTournament uses all three.
        TimeManager.OnDayChanged += OnDayChanged;
        TimeManager.OnHourChanged += OnHourChanged;
        LoadTodayTournament();
        IsLoaded = true;

        StartCoroutine(NhipDieuKhienTran());
    }

    // -------------------------------------------------------------------
    // NẠP SÂN
    // -------------------------------------------------------------------
    /// <summary>
    /// Dò lại các sân trong scene, tối đa mỗi 3 giây một lần.
    /// </summary>
    bool ThuGomLaiSan()
    {
        // Scans run at most every 3 seconds, even while no pitch is found.
        if (Time.time < lanDoSanKe) return false;
        lanDoSanKe = Time.time + 3f;

        GomDanhSachSan();

        if (pitches.Count == 0)
        {
            // The warning is logged once per pitch loss. Finding pitches again resets the flag.
            if (!daKeuThieuSan)
            {
                daKeuThieuSan = true;
                Debug.LogWarning("[Football] Chưa thấy sân nào trong scene 'SanBong'. " +
                                 "Giải vẫn bốc thăm được nhưng KHÔNG đá được.\n" +
                                 "Hai nguyên nhân thường gặp:\n" +
                                 "  (1) scene 'SanBong' chưa có trong ServerSceneLoader — mở SampleScene rồi chạy 'NongTrai Tools > Đá Bóng (Fam) > 1. Cài Server';\n" +
                                 "  (2) trong scene chưa có object nào gắn FootballPitch.\n" +
                                 "Sẽ tự dò lại mỗi 3 giây, hễ sân xuất hiện là chạy tiếp ngay.");
            }
            SanSangDauBong = false;
            return false;
        }

        daKeuThieuSan = false;
        // The ready message logs only when the state changes from not ready to ready.
        if (!SanSangDauBong)
            Debug.Log($"[Football] Sẵn sàng {pitches.Count} sân bóng.");
        SanSangDauBong = true;
        return true;
    }

    /// <summary>
    /// Còn dùng được hay không. Khi chuyển scene FishNet tắt sân cũ đi (coi như bị huỷ),
    /// nên khi quay lại scene gốc phải NẠP LẠI.
    /// </summary>
    bool SanConSong()
    {
        // One destroyed pitch makes all runs count as stale and starts a full rescan.
        if (runs == null || runs.Length == 0) return false;
        foreach (var r in runs)
            if (r == null || r.pitch == null) return false;   // FootballPitch đã bị tắt/huỷ
        return true;
    }

    void GomDanhSachSan()
    {
        pitches.Clear();
        foreach (var p in FindObjectsByType<FootballPitch>(FindObjectsSortMode.None))
            if (p != null) pitches.Add(p);
        // Runs are sorted by pitchIndex, so their order does not depend on FindObjectsByType.
        pitches.Sort((a, b) => a.pitchIndex.CompareTo(b.pitchIndex));

        runs = new PitchRun[pitches.Count];
        for (int i = 0; i < pitches.Count; i++)
        {
            runs[i] = new PitchRun { pitch = pitches[i] };
            // Balls start locked and are unlocked only at kickoff.
            if (pitches[i].ball != null) pitches[i].ball.ServerChoLan(false);
        }
    }

    public FootballPitch LaySan(int index)
    {
        foreach (var p in pitches)
            if (p != null && p.pitchIndex == index) return p;
        return null;
    }

    PitchRun LayRun(int pitchIndex)
    {
        if (runs == null) return null;
        foreach (var r in runs)
            if (r != null && r.pitch != null && r.pitch.pitchIndex == pitchIndex) return r;
        return null;
    }

    // -------------------------------------------------------------------
    // NẠP GIẢI CỦA NGÀY HÔM NAY
    // -------------------------------------------------------------------
    void OnDayChanged(int day)  { LoadTodayTournament(); }
    void OnHourChanged(int hour)
    {
        if (tour == null || tour.state != 0) return;
        // The check is >= instead of equality, so an hour event after gioBocTham still runs the
        // draw. The state check above makes it run once.
        if (hour < gioBocTham) return;
        DongDangKyVaBocTham();
    }

    void LoadTodayTournament()
    {
        // Pitches are cleared before the lists reset, because runs still hold matches and teams
        // from the previous tournament.
        DonToanBoSan();
        tour = null;
        teams.Clear();
        matches.Clear();
        gioBocTham = FootballConfig.HOUR_DRAW;

        var tm = TimeManager.Instance;
        var db = DatabaseManager.Instance;
        if (tm == null || db == null) return;

        int day = tm.currentDay.Value;
        int month = tm.currentMonth.Value;
        int year = tm.currentYear.Value;

        if (!FootballConfig.IsTournamentDay(day)) return;

        int hour = tm.currentHour.Value;
        bool coChinhSuaDong = false;

        tour = db.LoadTournament(day, month, year);
        if (tour == null)
        {
            // Mở đăng ký từ sáng. Kỳ đã bốc thăm thì thôi — dù máy khởi động lại giữa
            // chừng cũng không bốc lại từ đầu.
            if (hour >= FootballConfig.GIO_CUOI_MO_MUON)
            {
                Debug.Log($"[Football] Đã {hour}h, không kịp mở kỳ giải ngày {day}/{month}/{year} nữa.");
                return;
            }
            var idGiai = db.CreateTournament(day, month, year);
            if (idGiai <= 0) return;
            tour = db.LoadTournament(day, month, year);
            if (tour == null) return;
            coChinhSuaDong = true;
        }
        else if (tour.state == FootballConfig.TOUR_CANCELLED && hour < FootballConfig.HOUR_DRAW)
        {
            // Mở lại đăng ký cho kỳ đã huỷ.
            tour.state = FootballConfig.TOUR_REGISTERING;
            db.SaveTournament(tour);
            coChinhSuaDong = true;
        }

        teams.AddRange(db.LoadTeams(tour.tourId));
        matches.AddRange(db.LoadMatches(tour.tourId));

        if (coChinhSuaDong)
        {
            // Only a tournament created at or after HOUR_DRAW is drawn later: at 13h the draw is
            // at 13 + GIO_MO_MUON. gioBocTham is kept in memory only.
            if (hour >= FootballConfig.HOUR_DRAW) gioBocTham = hour + FootballConfig.GIO_MO_MUON;
            Debug.Log($"[Football] Đã mở kỳ giải ngày {day}/{month}/{year}. " +
                      $"Đăng ký tới {gioBocTham}h.");
            BroadcastWorld("⚽ GIẢI ĐÁ BÓNG GIỮA CÁC FAM đã mở đăng ký! " +
                           "Chủ fam vào bảng Fam → thẻ Đá bóng " +
                           $"để chọn {FootballConfig.SquadRangeText()}. " +
                           $"Bốc thăm lúc {gioBocTham}h.");
            // A tournament just opened or reopened is still registering. OnHourChanged runs its
            // draw once gioBocTham is reached.
            return;
        }

        // Kỳ đã tồn tại từ trước (vd: server lên sau 12h vì crash / deploy)
        if (tour.state == FootballConfig.TOUR_REGISTERING && hour >= FootballConfig.HOUR_DRAW)
        {
            DongDangKyVaBocTham();
        }
    }

    // -------------------------------------------------------------------
    // ĐĂNG KÝ ĐỘI HÌNH (fam menu)
    // -------------------------------------------------------------------
    public void TryRegister(PlayerFam pf, string[] usernames)
    {
        if (pf == null) return;
        if (FamManager.Instance == null) return;

        if (tour == null)
        {
            pf.SrvNotify("Hôm nay không có giải đá bóng. Giải chỉ diễn ra vào ngày 10, 20 và 30.");
            return;
        }
        if (tour.state != 0)
        {
            pf.SrvNotify("Đã hết giờ đăng ký, bảng đấu đã bốc thăm xong rồi!");
            return;
        }

        var me = FamManager.Instance.GetMember(pf.User);
        if (me == null) { pf.SrvNotify("Bạn chưa ở trong fam nào!"); return; }
        // role 2 or higher counts as fam owner, here and in BuildInfoJson.
        if (me.role < 2) { pf.SrvNotify("Chỉ chủ fam mới đăng ký được đội hình!"); return; }

        var famRec = FamManager.Instance.GetFam(me.famId);
        if (famRec == null) { pf.SrvNotify("Fam của bạn không còn tồn tại!"); return; }
        // Eliminated teams still count, so a fam registers only once per tournament.
        if (TimDoiCuaFam(me.famId) != null)
        { pf.SrvNotify("Fam bạn đã đăng ký kỳ giải này rồi!"); return; }

        if (teams.Count >= FootballConfig.MAX_TEAMS)
        { pf.SrvNotify($"Kỳ giải đã đủ {FootballConfig.MAX_TEAMS} fam, không nhận thêm!"); return; }

        // Chỉ nhận tên cầu thủ THẬT SỰ trong fam, tối đa 5 người, không trùng
        var chon = new List<string>();
        if (usernames != null)
            foreach (var u in usernames)
            {
                if (string.IsNullOrEmpty(u) || chon.Contains(u)) continue;
                var m = FamManager.Instance.GetMember(u);
                if (m == null || m.famId != me.famId) continue;
                chon.Add(u);
                if (chon.Count >= 5) break;
            }

        if (chon.Count < 1)
        {
            pf.SrvNotify($"Phải chọn ít nhất {1} cầu thủ trong fam " +
                         $"(đang chọn hợp lệ {chon.Count}).");
            return;
        }

        var team = new FbTeam
        {
            tourId    = tour.tourId,
            famId     = famRec.famId,
            famName   = famRec.famName,
            famIcon   = famRec.iconId,
            players   = chon.ToArray(),
            seed      = 0,
        };

        // The team joins the in-memory list only after the insert returns an id greater than 0.
        var id = DatabaseManager.Instance.InsertTeam(team);
        if (id <= 0)
        {
            pf.SrvNotify("Đăng ký thất bại, thử lại sau!");
            return;
        }
        team.teamId = id;
        teams.Add(team);

        pf.SrvNotify($"Đã đăng ký đội hình {chon.Count} người cho giải đá bóng!");
        NotifyFam(famRec.famId, $"⚽ Fam đã đăng ký giải đá bóng ngày {tour.day}!");
        RefreshFam(famRec.famId);

        BroadcastWorld($"⚽ Fam [{famRec.famName}] vừa đăng ký giải đá bóng! " +
                       $"({teams.Count}/{FootballConfig.MAX_TEAMS} đội)");
    }

    public void TryUnregister(PlayerFam pf)
    {
        if (pf == null || FamManager.Instance == null) return;

        if (tour == null || tour.state != 0)
        { pf.SrvNotify("Đã bốc thăm xong, không rút được nữa!"); return; }

        var me = FamManager.Instance.GetMember(pf.User);
        if (me == null || me.role < 2)
        { pf.SrvNotify("Chỉ chủ fam mới rút được đăng ký!"); return; }

        var team = TimDoiCuaFam(me.famId);
        if (team == null) { pf.SrvNotify("Fam bạn chưa đăng ký."); return; }

        // The team leaves memory whatever the database delete returns.
        teams.Remove(team);
        DatabaseManager.Instance.DeleteTeam(tour.tourId, me.famId);
        pf.SrvNotify("Đã rút đăng ký giải đá bóng.");
        RefreshFam(me.famId);
    }

    // -------------------------------------------------------------------
    // BỐC THĂM
    // -------------------------------------------------------------------
    void DongDangKyVaBocTham()
    {
        if (tour == null || tour.state != 0) return;

        if (teams.Count < FootballConfig.MIN_TEAMS)
        {
            tour.state = FootballConfig.TOUR_CANCELLED;
            DatabaseManager.Instance.SaveTournament(tour);
            BroadcastWorld($"⚽ Giải đá bóng ngày {tour.day} đã huỷ vì chỉ có {teams.Count} fam đăng ký.");
            Debug.Log("[Football] Huỷ kỳ giải: không đủ đội.");
            return;
        }

        // Xáo trộn
        for (int i = teams.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            var tmp = teams[i]; teams[i] = teams[j]; teams[j] = tmp;
        }
        for (int i = 0; i < teams.Count; i++)
        {
            // seed is the shuffled position, and it sets the round-1 pairing order.
            teams[i].seed = i;
            DatabaseManager.Instance.SaveTeamSeedAndState(teams[i]);
        }

        // At the draw no team is eliminated yet, so every registered team is paired.
        TaoVongDau(round: 1, teamIds: LayDanhSachIdDoi());

        tour.state = FootballConfig.TOUR_RUNNING;
        DatabaseManager.Instance.SaveTournament(tour);

        BroadcastWorld($"⚽ ĐÃ BỐC THĂM! {teams.Count} fam tranh tài. Vào sân bóng xem ngay!");
        Debug.Log($"[Football] Bốc thăm xong: {teams.Count} đội, {matches.Count} trận vòng 1.");

        // This must run after tour.state becomes TOUR_RUNNING. KiemTraXongVong returns at once
        // unless the state is 1, so an all-bye round would never be closed.
        XuLyCacTranMienDau();
    }

    List<int> LayDanhSachIdDoi()
    {
        var ids = new List<int>();
        foreach (var t in teams)
            if (!t.eliminated) ids.Add(t.teamId);
        return ids;
    }

    /// <summary>
    /// Ghép đôi lần lượt toàn bộ các đội còn lại.
    /// Nếu số lẻ, đội cuối cùng sẽ được BYE (đi tiếp luôn).
    /// </summary>
    void TaoVongDau(int round, List<int> teamIds)
    {
        int slot = 0;
        for (int i = 0; i < teamIds.Count; i += 2)
        {
            var m = new FbMatch
            {
                tourId  = tour.tourId,
                round   = round,
                slot    = slot,
                pitch   = slot % 2,  // Gán luân phiên 0, 1, 0, 1...
                team1Id = teamIds[i],
                team2Id = (i + 1 < teamIds.Count) ? teamIds[i + 1] : -1,
                state   = 0,
            };
            m.matchId = DatabaseManager.Instance.InsertMatch(m);
            // A failed insert drops that pairing, but slot still advances. The two teams then have
            // no match and are not among that round's winners.
            if (m.matchId > 0) matches.Add(m);  // Chỉ thêm vào list nếu INSERT thành công
            slot++;
        }
    }

    void XuLyCacTranMienDau()
    {
        bool coBye = false;
        foreach (var m in matches)
        {
            if (m.state == FootballConfig.MATCH_PENDING && m.IsBye)
            {
                // team1Id is never -1 in TaoVongDau, so the first slot always gives the winner.
                m.winnerTeamId = (m.team1Id != -1) ? m.team1Id : m.team2Id;
                m.state = FootballConfig.MATCH_DONE;
                DatabaseManager.Instance.SaveMatch(m);
                coBye = true;
                var t = TimDoi(m.winnerTeamId);
                if (t != null)
                    Debug.Log($"[Football] Vòng {m.round}: [{t.famName}] được miễn đấu.");
            }
        }
        // Byes are settled as soon as their round is created. The round is already complete here
        // only when every match in it was a bye.
        if (coBye) KiemTraXongVong();
    }

    // -------------------------------------------------------------------
    // KẾT QUẢ TRẬN
    // -------------------------------------------------------------------
    public void ServerFinishMatch(int matchId, int score1, int score2)
    {
        var m = TimTran(matchId);
        // Results for matches already marked done are ignored. A pitch that finishes a match
        // AdminSimulateRound already settled changes nothing, and the round is never closed twice.
        if (m == null || m.state == FootballConfig.MATCH_DONE) return;

        m.score1 = Mathf.Max(0, score1);
        m.score2 = Mathf.Max(0, score2);
        if (m.score1 > m.score2)        m.winnerTeamId = m.team1Id;
        else if (m.score2 > m.score1)   m.winnerTeamId = m.team2Id;
        else                            m.winnerTeamId = m.team1Id;  // hoà tới cuối vẫn phải có người thắng

        m.state = FootballConfig.MATCH_DONE;
        DatabaseManager.Instance.SaveMatch(m);

        // For a bye team2Id is -1. TimDoi returns null, so no one is eliminated or announced.
        int loserId = (m.winnerTeamId == m.team1Id) ? m.team2Id : m.team1Id;
        var loser = TimDoi(loserId);
        if (loser != null)
        {
            loser.eliminated = true;
            DatabaseManager.Instance.SaveTeamSeedAndState(loser);
        }

        var winner = TimDoi(m.winnerTeamId);
        if (winner != null && loser != null)
            BroadcastWorld($"⚽ [{winner.famName}] {m.score1}-{m.score2} [{loser.famName}] — {winner.famName} đi tiếp!");

        KiemTraXongVong();
    }

    void KiemTraXongVong()
    {
        if (tour == null || tour.state != 1) return;

        int maxRound = 0;
        foreach (var m in matches) if (m.round > maxRound) maxRound = m.round;
        if (maxRound == 0) return;

        var winnersVongNay = new List<int>();
        foreach (var m in matches)
        {
            if (m.round != maxRound) continue;
            // One unfinished match in the latest round stops the whole check. The next round is
            // built only by the result that completes the round.
            if (m.state != 2) return;  // chưa xong vòng
            if (m.winnerTeamId != -1) winnersVongNay.Add(m.winnerTeamId);
        }

        // One winner is the champion. No winner ends the tournament with championFamId 0 and no
        // team prize.
        if (winnersVongNay.Count <= 1)
        {
            KetThucGiai(winnersVongNay.Count == 1 ? winnersVongNay[0] : -1);
            return;
        }

        // Winners keep the previous round's match order. Slot 0's winner meets slot 1's winner,
        // and so on. An odd count gives the last winner a bye: 5 winners make 3 matches, and the
        // third is a bye.
        TaoVongDau(round: maxRound + 1, teamIds: winnersVongNay);
        Debug.Log($"[Football] Sang vòng {maxRound + 1} với {winnersVongNay.Count} đội.");
        BroadcastWorld($"⚽ {FootballConfig.RoundName(winnersVongNay.Count)} bắt đầu — còn {winnersVongNay.Count} fam!");

        XuLyCacTranMienDau();
    }

    void KetThucGiai(int championTeamId)
    {
        if (tour == null) return;

        var champ = TimDoi(championTeamId);
        tour.championFamId = champ != null ? champ.famId : 0;

        // Vua phá lưới — tổng hợp từ điểm
        FbScorer top = null;
        foreach (var s in DatabaseManager.Instance.LoadScorers(tour.tourId))
        {
            if (s.goals <= 0) continue;
            if (top == null || s.goals > top.goals) top = s;
        }
        tour.topScorerUser = top != null ? top.username : "";

        tour.state = FootballConfig.TOUR_FINISHED;
        DatabaseManager.Instance.SaveTournament(tour);

        PhatThuong(champ, top);
    }

    void PhatThuong(FbTeam champ, FbScorer top)
    {
        if (champ != null && FamManager.Instance != null)
        {
            FamManager.Instance.ServerAddPrize(
                champ.famId, FootballConfig.CHAMPION_GOLD, FootballConfig.CHAMPION_DIAMOND);
            BroadcastWorld($"🏆 [{champ.famName}] VÔ ĐỊCH giải đá bóng! " +
                           $"Nhận {FootballConfig.CHAMPION_GOLD:N0} vàng + {FootballConfig.CHAMPION_DIAMOND} kim cương.");
        }

        if (top != null && FamManager.Instance != null)
        {
            FamManager.Instance.ServerGiveCurrencyTo(
                top.username, FootballConfig.TOP_SCORER_GOLD, FootballConfig.TOP_SCORER_DIAMOND,
                $"Vua phá lưới giải đá bóng ({top.goals} bàn)!");
            BroadcastWorld($"👟 VUA PHÁ LƯỚI: {top.charName} với {top.goals} bàn — nhận " +
                           $"{FootballConfig.TOP_SCORER_GOLD:N0} vàng + {FootballConfig.TOP_SCORER_DIAMOND} kim cương.");
        }

        Debug.Log("[Football] Giải kết thúc, đã phát thưởng.");
    }

    // -------------------------------------------------------------------
    // TRỌNG TÀI THỜI GIAN THỰC — mỗi sân một nhịp riêng
    // -------------------------------------------------------------------
    IEnumerator NhipDieuKhienTran()
    {
        // 0,1 giây mỗi nhịp
        var cho = new WaitForSeconds(0.1f);
        // Every timer loses a fixed 0.1 per tick. WaitForSeconds waits at least 0.1 s, so match
        // clocks count ticks and run slow when frames are late.
        while (true)
        {
            yield return cho;
            // A rebuild only happens when a pitch has gone, and at most every 3 seconds.
            // GomDanhSachSan replaces every PitchRun, so scores and timers on the other pitches
            // are lost. A match left PLAYING is no longer held by a run, so it is picked up again
            // from 0-0.
            if (!SanConSong() && !ThuGomLaiSan()) continue;

            // Chạy đồng thời: sân 2 không phải đợi sân 1 xong trận
            foreach (var r in runs)
            {
                if (r == null || r.pitch == null) continue;
                // Lỗi ở một sân không làm dừng nhịp của các sân khác
                try { TickSan(r, 0.1f); }
                catch (System.Exception e)
                {
                    Debug.LogError($"[Football] Lỗi nhịp sân {r.pitch.pitchIndex}: {e}");
                }
            }
        }
    }

    /// <summary>
    /// Chạy một bước điều khiển cho một sân.
    /// </summary>
    void TickSan(PitchRun r, float dt)
    {
        switch (r.state)
        {
            case 0: ThuBatDauTranMoi(r); break;

            case 1:                         // Đang chuẩn bị — đếm ngược vào trận
            {
                r.timer -= dt;
                // CeilToInt keeps the display at 1 until the timer reaches zero, e.g. 0.05 s left
                // shows 1.
                DayDongHo(r, Mathf.CeilToInt(r.timer));
                if (r.timer <= 0f) VaoTran(r);
                break;
            }

            case 2: case 3:                 // Đá thường / đá phụ
            {
                r.timer -= dt;
                DayDongHo(r, Mathf.CeilToInt(r.timer));
                if (r.timer <= 0f) HetGio(r);
                break;
            }

            case 4:                         // Đã ghi bàn — dừng vài giây ăn mừng
            {
                r.timer -= dt;
                if (r.timer <= 0f) GiaoBongLai(r);
                break;
            }

            case 5:                         // Hết giờ — dọn sân
            {
                r.timer -= dt;
                DayDongHo(r, Mathf.CeilToInt(r.timer));
                if (r.timer <= 0f) DonSan(r);
                break;
            }
        }
    }

    /// <summary>
    /// A networked write happens only when the whole-second value changes. Callers set giayHienThi
    /// to -1 first to force a write when a new countdown may start on the same number.
    /// </summary>
    void DayDongHo(PitchRun r, int giay)
    {
        if (giay < 0) giay = 0;
        if (giay == r.giayHienThi) return;   // cùng giây → không ghi, không đồng bộ gì cả
        r.giayHienThi = giay;
        r.pitch.giayConLai.Value = giay;
    }

    void DatTrangThaiSan(PitchRun r, int state, string thongBao)
    {
        r.state = state;
        // The run state and the networked trangThai are written together, so clients see the same
        // state numbers. A null message is sent as "".
        r.pitch.trangThai.Value = state;
        r.pitch.thongBao.Value = thongBao ?? "";
    }

    // -------------------------------------------------------------------
    // SÂN KẾ TIẾP — TỰ TÌM VIỆC CHO TỪNG SÂN
    // -------------------------------------------------------------------
    /// <summary>
    /// Tìm trận phù hợp cho đúng sân này: trận được gán cho sân này, hoặc trận gán cho
    /// một sân không tồn tại. Không lấy trận đang đá ở sân khác.
    /// </summary>
    void ThuBatDauTranMoi(PitchRun r)
    {
        if (tour == null || tour.state != 1) return;

        int round = 0;
        foreach (var m in matches) if (m.round > round) round = m.round;
        if (round == 0) return;  // chưa bốc thăm

        FbMatch tran = null;
        foreach (var m in matches)
        {
            if (m.round != round || m.state == FootballConfig.MATCH_DONE || m.IsBye) continue;
            if (m.pitch == r.pitch.pitchIndex || LaySan(m.pitch) == null)
            {
                // Trận của sân này: bắt. HOẶC trận gán cho sân không có: nhận luôn.
                if (m.state == FootballConfig.MATCH_PLAYING && CoSanDangDa(m.matchId)) continue;
                tran = m;
                break;
            }
        }
        if (tran == null) return;

        var t1 = TimDoi(tran.team1Id);
        var t2 = TimDoi(tran.team2Id);
        // A missing team leaves the run idle, and it tries again on the next tick.
        if (t1 == null || t2 == null) return;

        r.match = tran; r.team1 = t1; r.team2 = t2;
        r.score1 = r.score2 = 0;
        r.touch1 = r.touch2 = 0;
        r.lastToucher = ""; r.lastSide = -1;

        // State is saved as PLAYING before the pitch is set up, so after a restart the match is
        // found again by the check above.
        tran.state = FootballConfig.MATCH_PLAYING;
        DatabaseManager.Instance.SaveMatch(tran);

        r.pitch.tenDoi1.Value = t1.famName;
        r.pitch.tenDoi2.Value = t2.famName;
        r.pitch.tiSo1.Value   = 0;
        r.pitch.tiSo2.Value   = 0;

        if (r.pitch.ball != null)
        {
            r.pitch.ball.ServerDatLai(r.pitch.ViTriTamSan);
            r.pitch.ball.ServerChoLan(false);
        }

        r.timer = FootballConfig.KICKOFF_WAIT_SECONDS;
        r.giayHienThi = -1;
        DatTrangThaiSan(r, FootballConfig.PITCH_WAITING, "Chuẩn bị vào sân");
        GoiCauThuVaoSan(r);

        BroadcastWorld($"⚽ Sân {r.pitch.pitchIndex + 1}: [{t1.famName}] gặp [{t2.famName}] — " +
                       $"bóng lăn sau {90} giây!");
    }

    void GoiCauThuVaoSan(PitchRun r)
    {
        DuaDoiVao(r, r.team1, 0);
        DuaDoiVao(r, r.team2, 1);
    }

    void DuaDoiVao(PitchRun r, FbTeam team, int side)
    {
        if (team == null || FamManager.Instance == null) return;

        foreach (var u in team.players)
        {
            var pf = FamManager.Instance.GetOnline(u);
            if (pf == null) continue;

            var pfb = pf.GetComponent<PlayerFootball>();
            var pt  = pf.GetComponent<PlayerTeleport>();
            if (pfb == null || pt == null) continue;

            pfb.SrvDatTrangThai(r.pitch.pitchIndex, side);
            pt.ServerTeleportTo("SanBong", r.pitch.ViTriVao(side));
            pfb.SrvNotify($"Vào sân {r.pitch.pitchIndex + 1}! Bạn đá cho [{(side == 0 ? r.team1.famName : r.team2.famName)}].");
        }
    }

    void VaoTran(PitchRun r)
    {
        // Cả hai đội phải có ít nhất 1 người trong sân mới được đếm giờ
        int n1 = DemCauThuCoMat(r, 0), n2 = DemCauThuCoMat(r, 1);
        // Counting uses the pitch/side set by DuaDoiVao and the scene name. A player still
        // teleporting when preparation ends counts as absent. The absent side loses 0-3; both
        // absent is 0-0, which ServerFinishMatch gives to team1.
        if (n1 == 0 || n2 == 0)
        {
            string ly;
            if (n1 == 0 && n2 == 0) { r.score1 = 0;   r.score2 = 0;   ly = "Cả hai đội đều vắng mặt"; }
            else if (n1 == 0)       { r.score1 = 0;   r.score2 = 3;   ly = $"[{r.team1.famName}] vắng mặt"; }
            else                    { r.score1 = 3;   r.score2 = 0;   ly = $"[{r.team2.famName}] vắng mặt"; }

            BroadcastWorld($"⚽ Sân {r.pitch.pitchIndex + 1}: {ly} — xử thua.");
            KetThucTran(r, ly);
            return;
        }

        r.timer = FootballConfig.MATCH_SECONDS;
        r.giayHienThi = -1;   // ép gửi lại giây thật của lượt đếm ngược mới, dù trùng số
        r.dangHiepPhu = false;
        DatTrangThaiSan(r, FootballConfig.PITCH_PLAYING, "Bóng lăn!");

        if (r.pitch.ball != null)
        {
            r.pitch.ball.ServerDatLai(r.pitch.ViTriTamSan);
            r.pitch.ball.ServerChoLan(true);
        }
    }

    /// <summary>
    /// Đếm số cầu thủ của một bên đang thực sự có mặt trong scene sân bóng, ở đúng sân của trận.
    /// </summary>
    int DemCauThuCoMat(PitchRun r, int side)
    {
        var alls = FindObjectsByType<PlayerFootball>(FindObjectsSortMode.None);
        int dem = 0;
        foreach (var p in alls)
        {
            if (p == null || p.pitchIndex.Value != r.pitch.pitchIndex) continue;
            if (p.side.Value != side) continue;
            if (p.gameObject.scene.name != "SanBong") continue;
            dem++;
        }
        return dem;
    }

    void HetGio(PitchRun r)
    {
        if (r.state == FootballConfig.PITCH_PLAYING)   // Hết hiệp thường
        {
            if (r.score1 != r.score2) { KetThucTran(r, "Hết giờ"); return; }

            r.timer = FootballConfig.EXTRA_TIME_SECONDS;
            r.giayHienThi = -1;
            r.dangHiepPhu = true;
            DatTrangThaiSan(r, FootballConfig.PITCH_EXTRA, "HIỆP PHỤ — bàn thắng vàng");
            if (r.pitch.ball != null)
            {
                r.pitch.ball.ServerDatLai(r.pitch.ViTriTamSan);
                r.pitch.ball.ServerChoLan(true);
            }
        }
        else  // Hết hiệp phụ vẫn hoà → phân định bằng số lần chạm bóng
        {
            // Extra time ended level, so the side with more touches gets one extra goal. Equal
            // touches go to team1, so 1-1 with 12-12 touches ends 2-1 for team1.
            if (r.touch1 >= r.touch2) r.score1++; else r.score2++;
            KetThucTran(r, $"Phân định bằng số lần chạm bóng ({r.touch1} - {r.touch2})");
        }
    }

    void KetThucTran(PitchRun r, string lyDo)
    {
        // The ball is locked, and the state change below moves the pitch out of PLAYING/EXTRA.
        // ServerBaoBanThang then ignores any further goal report.
        if (r.pitch.ball != null) r.pitch.ball.ServerChoLan(false);

        r.pitch.tiSo1.Value = r.score1;
        r.pitch.tiSo2.Value = r.score2;

        string thang = r.score1 > r.score2 ? r.team1.famName :
                       (r.score2 > r.score1 ? r.team2.famName : r.team1.famName);
        // Level scores name team1, the same way ServerFinishMatch picks the winner.
        DatTrangThaiSan(r, FootballConfig.PITCH_ENDED, $"Hết trận — {thang} thắng! ({lyDo})");

        r.timer = FootballConfig.BREAK_SECONDS;
        r.giayHienThi = -1;

        // Ghi kết quả vào giải ngay khi hết trận
        if (r.match != null)
            ServerFinishMatch(r.match.matchId, r.score1, r.score2);
    }

    /// <summary>Dọn mọi sân đang dùng về trạng thái chờ khi nạp lại giải.</summary>
    void DonToanBoSan()
    {
        if (runs == null) return;
        foreach (var r in runs)
        {
            // Idle pitches are left alone. DonSan teleports only players still marked on this
            // pitch and in SanBong.
            if (r == null || r.pitch == null || r.state == FootballConfig.PITCH_IDLE) continue;
            if (r.pitch.ball != null)
            {
                r.pitch.ball.ServerChoLan(false);
                r.pitch.ball.ServerDatLai(r.pitch.ViTriTamSan);
            }
            DonSan(r);
        }
    }

    void DonSan(PitchRun r)
    {
        // Đưa mọi người ở sân này về nhà chủ nhân
        var alls = FindObjectsByType<PlayerFootball>(FindObjectsSortMode.None);
        for (int i = 0; i < alls.Length; i++)
        {
            var p = alls[i];
            if (p == null || p.pitchIndex.Value != r.pitch.pitchIndex) continue;
            p.SrvDatTrangThai(-1, -1);
            var pt = p.GetComponent<PlayerTeleport>();
            // Players outside SanBong have only their pitch/side cleared.
            if (pt != null && p.gameObject.scene.name == "SanBong")
                pt.ServerTeleportTo(exitSceneName, PlayerTeleport.ScatterAround(exitPosition, 0.7f));
        }

        r.match = null; r.team1 = null; r.team2 = null;
        r.score1 = r.score2 = r.touch1 = r.touch2 = 0;
        r.lastToucher = ""; r.lastSide = -1;
        r.dangHiepPhu = false;

        // Xoá bảng điểm giữa hai trận
        r.pitch.tenDoi1.Value = "";
        r.pitch.tenDoi2.Value = "";
        r.pitch.tiSo1.Value   = 0;
        r.pitch.tiSo2.Value   = 0;
        r.giayHienThi = -1;                 // ép gửi 0 thật dù trước đó đã là 0
        DayDongHo(r, 0);
        DatTrangThaiSan(r, FootballConfig.PITCH_IDLE, "");  // Về lại trạng thái chờ
    }

    void GiaoBongLai(PitchRun r)
    {
        if (r.pitch.ball != null)
        {
            r.pitch.ball.ServerDatLai(r.pitch.ViTriTamSan);
            r.pitch.ball.ServerChoLan(true);
        }
        r.timer = r.thoiGianConLaiSauBan;
        r.giayHienThi = -1;   // ép đẩy số thật trên lần xử lý này
        DatTrangThaiSan(r, r.dangHiepPhu ? FootballConfig.PITCH_EXTRA : FootballConfig.PITCH_PLAYING, "");
    }

    // -------------------------------------------------------------------
    // BÁO CÁO TỪ PlayerFootball
    // -------------------------------------------------------------------
    public void ServerBaoBanThang(int pitchIndex, int doiGhiBan)
    {
        var r = LayRun(pitchIndex);
        if (r == null) return;
        if (r.state != FootballConfig.PITCH_PLAYING && r.state != FootballConfig.PITCH_EXTRA) return;  // chỉ ghi bàn khi đang đá

        bool pn = r.state == FootballConfig.PITCH_EXTRA;
        // doiGhiBan is the side credited with the goal. If the last touch came from the other
        // side, it is an own goal and no scorer is credited.
        bool phanLuoi = (r.lastSide >= 0 && r.lastSide != doiGhiBan);

        if (doiGhiBan == 0) r.score1++; else r.score2++;
        r.pitch.tiSo1.Value = r.score1;
        r.pitch.tiSo2.Value = r.score2;
        // Phản lưới thì người chạm cuối là của bên kia — không tính bàn cho vua phá lưới
        string nguoiGhi = phanLuoi ? "" : r.lastToucher;

        if (!string.IsNullOrEmpty(nguoiGhi) && tour != null)
        {
            var fm = FamManager.Instance != null ? FamManager.Instance.GetMember(nguoiGhi) : null;
            var doiGhi = (doiGhiBan == 0) ? r.team1 : r.team2;
            DatabaseManager.Instance.AddScorerGoal(tour.tourId, nguoiGhi,
                fm != null ? fm.charName : nguoiGhi, doiGhi != null ? doiGhi.famId : 0, 1);
        }

        if (r.pitch.ball != null) r.pitch.ball.ServerChoLan(false);

        string tenDoiGhi = (doiGhiBan == 0) ? r.team1.famName : r.team2.famName;
        BroadcastWorld(phanLuoi
            ? $"⚽ PHẢN LƯỚI NHÀ! [{tenDoiGhi}] được hưởng bàn — sân {pitchIndex + 1}: {r.score1}-{r.score2}"
            : $"⚽ VÀOOO! [{tenDoiGhi}] ghi bàn — sân {pitchIndex + 1}: {r.score1}-{r.score2}");

        // In extra time any goal ends the match at once, own goals included.
        if (pn)
        {
            KetThucTran(r, phanLuoi ? "Phản lưới nhà ở hiệp phụ" : "Bàn thắng vàng");
            return;
        }

        // The remaining clock must be saved before timer is reused for the pause. GiaoBongLai
        // restores it, so the celebration does not use up match time. The pause state does not
        // update the display, so the shown clock freezes.
        r.thoiGianConLaiSauBan = r.timer;
        DatTrangThaiSan(r, FootballConfig.PITCH_GOAL, phanLuoi ? "PHẢN LƯỚI NHÀ!" : "VÀOOO!");
        r.timer = FootballConfig.GOAL_PAUSE_SECONDS;
    }

    /// <summary>
    /// Touches count in any state. Any side other than 0 counts for team2.
    /// </summary>
    public void ServerBaoChamBong(int pitchIndex, string username, int side)
    {
        var r = LayRun(pitchIndex);
        if (r == null) return;
        r.lastToucher = username;
        r.lastSide    = side;
        if (side == 0) r.touch1++; else r.touch2++;
    }

    /// <summary>Xử lý cú sút từ PlayerFootball — Server tự kiểm tra khoảng cách và sức khoẻ.</summary>
    public void ServerSutBong(PlayerFootball p, float luc)
    {
        if (p == null) return;
        var r = LayRun(p.pitchIndex.Value);
        if (r == null) return;
        // Kicks count only in state 2 (normal play) or 3 (extra time).
        if (r.state != 2 && r.state != 3) return;  // chỉ sút khi đang đá
        if (r.pitch.ball == null) return;

        // Kiểm tra khoảng cách server-side — không tin client
        if (Vector2.Distance(p.transform.position, r.pitch.ball.ViTri) > 1f)
            return;

        // Trừ sức khoẻ khi sút
        const float tonKem = 2f;
        var stats = p.Stats;
        if (stats != null)
        {
            // At least 2 health is needed, and exactly 2 is accepted, which can leave the player
            // at 0.
            if (stats.CurrentHealth < tonKem)
            {
                p.SrvNotify($"Không đủ sức khoẻ! Mỗi cú sút tốn {tonKem:0} máu.");
                return;
            }
            stats.TakeDamage(tonKem);
        }

        // The touch is recorded before the kick, so the kicker becomes the last toucher used for
        // own-goal checks and scorer credit.
        ServerBaoChamBong(p.pitchIndex.Value, p.User, p.side.Value);
        r.pitch.ball.ServerSut(p.HuongDangQuay(), luc, p.User);
    }

    /// <summary>Dùng khi cầu thủ rời sân giữa chừng.</summary>
    public void ServerRoiSan(PlayerFootball p)
    {
        if (p == null) return;
        // Only the pitch/side marks are cleared. Touches, score and the last toucher stay.
        p.SrvDatTrangThai(-1, -1);
        // Không teleport ở đây — để hàm gọi quyết định.
    }

    /// <summary>
    /// Kéo cầu thủ có trận đang dở dang về lại đúng sân và đúng bên của họ.
    /// Bỏ qua nếu trận đó đã kết thúc hoặc đang dọn sân.
    /// </summary>
    public void ServerThuVaoLaiTran(PlayerFootball p)
    {
        if (p == null || runs == null) return;
        if (tour == null || tour.state != 1) return;

        string u = p.User;
        if (string.IsNullOrEmpty(u)) return;

        foreach (var rd in runs)
        {
            if (rd == null || rd.pitch == null) continue;
            // Chỉ kéo về nếu trận ĐANG DIỄN RA (chuẩn bị/đá/đá phụ/tạm dừng).
            if (rd.state != 1 && rd.state != 2 && rd.state != 3 && rd.state != 4) continue;

            int side = -1;
            if (CoTen(rd.team1, u))       side = 0;
            else if (CoTen(rd.team2, u))  side = 1;
            if (side < 0) continue;

            var pt = p.GetComponent<PlayerTeleport>();
            // With no teleport component the search stops instead of trying other pitches.
            if (pt == null) return;

            p.SrvDatTrangThai(rd.pitch.pitchIndex, side);
            pt.ServerTeleportTo("SanBong", rd.pitch.ViTriVao(side));
            p.SrvNotify($"Bạn đang có trận dở dang ở sân {rd.pitch.pitchIndex + 1} — vào sân tiếp nào!");
            return;
        }
    }

    static bool CoTen(FbTeam t, string username)
    {
        if (t == null || t.players == null) return false;
        // Names are compared exactly, including case.
        foreach (var name in t.players)
            if (name == username) return true;
        return false;
    }

    // -------------------------------------------------------------------
    // TIỆN ÍCH
    // -------------------------------------------------------------------
    FbTeam   TimDoi(int teamId) { if (teamId == -1) return null; foreach (var t in teams)   if (t.teamId == teamId) return t; return null; }
    FbTeam   TimDoiCuaFam(int famId){ foreach (var t in teams) if (t.famId == famId) return t; return null; }
    FbMatch  TimTran(int matchId){ foreach (var m in matches) if (m.matchId == matchId) return m; return null; }

    bool CoSanDangDa(int matchId)
    {
        if (runs == null) return false;
        foreach (var r in runs)
            if (r != null && r.match != null && r.match.matchId == matchId) return true;
        return false;
    }

    /// <summary>true nếu có giải đang mở đăng ký hoặc đang đá.</summary>
    public bool CoGiaiDangDienRa =>
        tour != null && (tour.state == FootballConfig.TOUR_REGISTERING || tour.state == FootballConfig.TOUR_RUNNING);

    // -------------------------------------------------------------------
    // DỮ LIỆU CHO UI
    // -------------------------------------------------------------------
    /// <summary>Dữ liệu hiển thị cho cửa sổ "Đá bóng" trong bảng Fam.</summary>
    public string BuildInfoJson(PlayerFam pf)
    {
        var data = new FbInfoData
        {
            soDoiToiDa   = FootballConfig.MAX_TEAMS,
            coGiai       = tour != null,
        };

        // pf must not be null; pf.User is read without a check.
        var famRec = FamManager.Instance != null ? FamManager.Instance.GetMember(pf.User) : null;
        data.toiLaChuFam = famRec != null && famRec.role >= 2;
        data.laAdmin     = pf.Stats != null && pf.Stats.IsAdmin != 0;

        if (tour == null)
        {
            data.trangThai = "Hôm nay không có giải";
            data.ghiChu    = "Giải đá bóng giữa các fam diễn ra vào ngày 10, 20 và 30 mỗi tháng.\n" +
                             $"Mở đăng ký từ 0h, bốc thăm lúc {FootballConfig.HOUR_DRAW}h.";
            return JsonUtility.ToJson(data);
        }

        data.state        = tour.state;
        data.trangThai    = FootballConfig.TourStateName(tour.state);
        data.soDoiDaDangKy= teams.Count;
        data.dangMoDangKy = tour.state == FootballConfig.TOUR_REGISTERING;

        var famTeam = famRec != null ? TimDoiCuaFam(famRec.famId) : null;
        data.famDaDangKy = famTeam != null;
        if (famTeam != null)
        {
            var names = new List<string>();
            foreach (var u in famTeam.players)
            {
                var m = FamManager.Instance != null ? FamManager.Instance.GetMember(u) : null;
                names.Add(m != null ? m.charName : u);
            }
            data.doiHinh = names.ToArray();
        }

        if (data.dangMoDangKy)
        {
            if (data.famDaDangKy)
                data.ghiChu = $"Fam bạn đã có tên trong danh sách. Bốc thăm lúc {gioBocTham}h.";
            else if (data.toiLaChuFam)
                data.ghiChu = $"Chọn {FootballConfig.SquadRangeText()} rồi bấm Đăng ký. Bốc thăm lúc {gioBocTham}h.";
            else
                data.ghiChu = "Chỉ chủ fam mới đăng ký được đội hình.";
        }
        else if (tour.state == FootballConfig.TOUR_RUNNING)
        {
            data.ghiChu = "Bảng đấu đã bốc thăm. Xem lịch thi đấu bên dưới.";
        }
        else if (tour.state == FootballConfig.TOUR_CANCELLED)
        {
            data.ghiChu = $"Kỳ này huỷ vì chưa đủ {2} fam đăng ký.";
        }

        // The pitch warning is added after the state note, for any tournament state.
        if (!SanSangDauBong && data.coGiai)
            data.ghiChu += "\n⚠ Sân vận động chưa sẵn sàng — báo quản trị viên kiểm tra map sân bóng.";

        return JsonUtility.ToJson(data);
    }

    /// <summary>Danh sách cầu thủ trong fam + ai đã được chọn.</summary>
    public string BuildSquadJson(PlayerFam pf)
    {
        var list = new FbSquadList
        {
            canChon = 5,
            canChonToiThieu = 1,
            rows    = new FbSquadRow[0],
        };
        if (FamManager.Instance == null) return JsonUtility.ToJson(list);

        var me = FamManager.Instance.GetMember(pf.User);
        if (me == null) return JsonUtility.ToJson(list);

        var team = TimDoiCuaFam(me.famId);
        var mems = FamManager.Instance.GetMembers(me.famId);

        var rows = new FbSquadRow[mems.Count];
        for (int i = 0; i < mems.Count; i++)
        {
            bool chon = false;
            if (team != null)
                foreach (var u in team.players)
                    if (u == mems[i].username) { chon = true; break; }

            rows[i] = new FbSquadRow
            {
                user   = mems[i].username,
                name   = mems[i].charName,
                chon   = chon,
                online = FamManager.Instance.GetOnline(mems[i].username) != null,
            };
        }
        list.rows = rows;
        return JsonUtility.ToJson(list);
    }

    /// <summary>Lịch thi đấu và kết quả.</summary>
    public string BuildMatchesJson(PlayerFam pf)
    {
        var list = new FbMatchList { rows = new FbMatchRow[0] };
        if (tour == null) return JsonUtility.ToJson(list);

        var me = FamManager.Instance != null ? FamManager.Instance.GetMember(pf.User) : null;
        int famIdOfMine = me != null ? me.famId : 0;

        // Tổng số đội theo từng vòng — để gọi tên "Tứ kết" chính xác
        var teamCountInRound = new Dictionary<int, int>();
        foreach (var m in matches)
        {
            // Each round counts its non-empty team slots, and a bye counts as one. 5 teams give 3
            // matches and a count of 5, which RoundName uses.
            int team = (m.team1Id != -1 ? 1 : 0) + (m.team2Id != -1 ? 1 : 0);
            if (teamCountInRound.ContainsKey(m.round))
                teamCountInRound[m.round] += team;
            else
                teamCountInRound[m.round] = team;
        }

        var rows = new List<FbMatchRow>();
        foreach (var m in matches)
        {
            var t1 = TimDoi(m.team1Id);
            var t2 = TimDoi(m.team2Id);
            rows.Add(new FbMatchRow
            {
                round   = m.round,
                tenVong = FootballConfig.RoundName(teamCountInRound.TryGetValue(m.round, out var n) ? n : 0),
                doi1    = t1 != null ? t1.famName : "—",
                doi2    = t2 != null ? t2.famName : "(miễn đấu)",
                ti1     = m.score1,
                ti2     = m.score2,
                state   = m.state,
                laFamToi= famIdOfMine != 0 && ((t1 != null && t1.famId == famIdOfMine) ||
                                               (t2 != null && t2.famId == famIdOfMine)),
            });
        }
        list.rows = rows.ToArray();
        return JsonUtility.ToJson(list);
    }

    // -------------------------------------------------------------------
    // GỬI THÔNG BÁO
    // -------------------------------------------------------------------
    void NotifyFam(int famId, string msg)
    {
        if (FamManager.Instance == null) return;
        foreach (var m in FamManager.Instance.GetMembers(famId))
        {
            var pf = FamManager.Instance.GetOnline(m.username);
            if (pf != null) pf.SrvNotify(msg);
        }
    }

    void RefreshFam(int famId)
    {
        if (FamManager.Instance == null) return;
        foreach (var m in FamManager.Instance.GetMembers(famId))
        {
            var pf = FamManager.Instance.GetOnline(m.username);
            if (pf != null) pf.SrvRefreshUI();
        }
    }

    void BroadcastWorld(string msg)
    {
        if (InstanceFinder.ServerManager == null) return;
        // The second argument limits the broadcast to authenticated clients.
        InstanceFinder.ServerManager.Broadcast(
            new WorldChatBroadcastMsg { senderName = "Hệ Thống", message = msg }, true);
    }

    // -------------------------------------------------------------------
    // ADMIN TEST
    // -------------------------------------------------------------------
    /// <summary>
    /// Giả lập kết quả cho TẤT CẢ trận chưa xong ở vòng hiện tại (chỉ Admin dùng).
    /// </summary>
    public void AdminSimulateRound(PlayerFam pf)
    {
        if (tour == null || tour.state != 1)
        {
            if (pf != null) pf.SrvNotify("Không có vòng đấu nào đang chạy.");
            return;
        }

        int maxRound = 0;
        foreach (var m in matches) if (m.round > maxRound) maxRound = m.round;

        var pending = new List<FbMatch>();
        foreach (var m in matches)
            if (m.round == maxRound && m.state != 2)
                pending.Add(m);

        if (pending.Count == 0)
        {
            if (pf != null) pf.SrvNotify("Vòng này đã đá xong hết rồi.");
            return;
        }

        foreach (var m in pending)
        {
            int s1 = Random.Range(0, 4);
            int s2 = Random.Range(0, 4);
            // Ties are broken by adding one to team1, so 2-2 becomes 3-2 and s1 can reach 4.
            // Matches being played on a pitch are settled here too.
            if (s1 == s2) s1++;  // đảm bảo không hoà
            ServerFinishMatch(m.matchId, s1, s2);
        }

        if (pf != null) pf.SrvNotify($"[Admin] Đã xử {pending.Count} trận của vòng {maxRound}.");
    }
}
