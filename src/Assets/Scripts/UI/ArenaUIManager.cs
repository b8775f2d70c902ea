/*
 * Drives a four-tab pet arena panel. Opening the panel blanks its labels, requests arena data for
 * the current in-game month, and shows the register tab. When the reply reaches
 * OnReceiveArenaData, the player flags are cached and all four tabs are rebuilt at once, so
 * switching tabs only toggles their content objects. Register and claim buttons send commands to
 * PetArenaManager, and whether they are clickable depends on the in-game day and the cached flags.
 * The standings tab also opens a shared leaderboard popup built from the last standings received.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// UI Đấu Trường Pet — 4 tab: đăng ký, lịch đấu, bảng điểm, nhận thưởng.
/// Nút tất cả đều là Unity Button thuần, không phụ thuộc @onclick string.
/// </summary>
public class ArenaUIManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance in Awake; any later copy destroys its own GameObject.
    /// </summary>
    public static ArenaUIManager Instance;

    [Header("Panel chinh")]
    public GameObject arenaPanel;

    [Header("Cac tab buttons")]
    public Button btnTabRegister;
    public Button btnTabSchedule;
    public Button btnTabStandings;
    public Button btnTabReward;

    [Header("Cac noi dung tab")]
    public GameObject tabRegisterContent;
    public GameObject tabScheduleContent;
    public GameObject tabStandingsContent;
    public GameObject tabRewardContent;

    [Header("Nut dong")]
    public Button btnClose;

    // ============================================================
    // TAB 1: DANG KY
    // ============================================================
    [Header("Tab Dang Ky")]
    public TextMeshProUGUI txtRegistrationStatus;
    public TextMeshProUGUI txtMyPetInfo;
    public TextMeshProUGUI txtRegistrationFee;
    public TextMeshProUGUI txtAlreadyRegistered;
    public Button btnRegister;
    public GameObject prevMonthRankingContainer;
    public TextMeshProUGUI txtPrevMonthTitle;
    public Transform prevMonthRankingList;
    public GameObject rankingRowPrefab;

    [Header("Prefabs moi cho List dep hon")]
    public GameObject matchItemPrefab;
    public GameObject standingItemPrefab;

    // ============================================================
    // TAB 2: LICH THI DAU
    // ============================================================
    [Header("Tab Lich Thi Dau")]
    public TextMeshProUGUI txtCurrentRoundLabel;
    public Transform matchListParent;
    public GameObject matchRowPrefab;

    // ============================================================
    // TAB 3: BANG DIEM
    // ============================================================
    [Header("Tab Bang Diem")]
    public Transform standingsListParent;
    public GameObject standingRowPrefab;

    // ============================================================
    // TAB 4: NHAN THUONG
    // ============================================================
    [Header("Tab Nhan Thuong")]
    public TextMeshProUGUI txtRewardStatus;
    public TextMeshProUGUI txtMyRankResult;
    public TextMeshProUGUI txtMyRewardDetail;
    public Button btnClaimReward;

    // ============================================================
    // BIEN NOI BO
    // ============================================================
    private int _cachedMonth;
    private int _cachedYear;
    /// <summary>
    /// Copied from the latest payload; the register and reward tabs read these flags instead of the
    /// payload when choosing texts and button states.
    /// </summary>
    private bool _isRegistered;
    private int _myRank;
    private bool _hasClaimed;

    /// <summary>
    /// Last standings list and its month, kept so ShowTab and the leaderboard button can rebuild
    /// the popup without a new request. Null until the first payload reaches RefreshTabStandings.
    /// </summary>
    private List<DatabaseManager.ArenaStandingData> bangDiemCuoi;
    private int thangCuoi;

    void Awake()
    {
        // A duplicate returns before touching arenaPanel, so only the surviving instance hides the
        // panel.
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        if (arenaPanel != null) arenaPanel.SetActive(false);
    }

    void Start()
    {
        if (btnClose != null) btnClose.onClick.AddListener(CloseArenaUI);

        // Each lambda captures a fixed index, so ShowTab gets 0 to 3 in the order register,
        // schedule, standings, reward.
        if (btnTabRegister != null) btnTabRegister.onClick.AddListener(() => ShowTab(0));
        if (btnTabSchedule != null) btnTabSchedule.onClick.AddListener(() => ShowTab(1));
        if (btnTabStandings != null) btnTabStandings.onClick.AddListener(() => ShowTab(2));
        if (btnTabReward != null) btnTabReward.onClick.AddListener(() => ShowTab(3));

        if (btnRegister != null) btnRegister.onClick.AddListener(OnClickRegister);
        if (btnClaimReward != null) btnClaimReward.onClick.AddListener(OnClickClaimReward);
    }

    // ============================================================
    // MO / DONG UI
    // ============================================================

    public void OpenArenaUI()
    {
        if (arenaPanel == null) return;
        arenaPanel.SetActive(true);

        // Xóa chuỗi mặc định cứng trong Scene TRƯỚC khi nạp dữ liệu mới,
        // tránh mọi nhãn bị khóa giá trị ban đầu ngay cả khi payload không ghi đè.
        XoaChuMacDinh();

        // Without a TimeManager, month 1 of year 1 is requested.
        int m = TimeManager.Instance != null ? TimeManager.Instance.currentMonth.Value : 1;
        int y = TimeManager.Instance != null ? TimeManager.Instance.currentYear.Value : 1;

        // RefreshUI only sends a request. The tabs fill in later, when OnReceiveArenaData runs, so
        // the loading placeholders stay visible until then.
        RefreshUI(m, y);
        ShowTab(0);
    }

    public void CloseArenaUI()
    {
        if (arenaPanel != null)
            arenaPanel.SetActive(false);
    }

    private void XoaChuMacDinh()
    {
        DatChu(txtRegistrationStatus, "Đang tải...");
        DatChu(txtMyPetInfo, "");
        DatChu(txtRegistrationFee, "");
        DatChu(txtCurrentRoundLabel, "Đang tải...");
        DatChu(txtRewardStatus, "Đang tải...");
        DatChu(txtMyRankResult, "");
        DatChu(txtMyRewardDetail, "");
        // The already-registered note stays hidden until a payload marks the player as registered.
        if (txtAlreadyRegistered != null) txtAlreadyRegistered.gameObject.SetActive(false);
    }

    private static void DatChu(TextMeshProUGUI t, string s) { if (t != null) t.text = s; }

    /// <summary>
    /// Loads the pet asset from Resources under Pets/ by id and returns its petName passed through
    /// L.T. An empty id gives "?", and a missing asset falls back to the raw id.
    /// </summary>
    private static string TenPet(string petBaseId)
    {
        if (string.IsNullOrEmpty(petBaseId)) return "?";
        PetBaseData d = Resources.Load<PetBaseData>("Pets/" + petBaseId);
        return d != null ? L.T(d.petName) : petBaseId;
    }

    // ============================================================
    // LAY DU LIEU & REFRESH
    // ============================================================

    public void RefreshUI(int month, int year)
    {
        // Goes through the local PlayerStats when it exists, otherwise straight to
        // ArenaNetworkManager with a null third argument. If neither exists, only an error is
        // logged and the labels keep their loading text.
        if (PlayerStats.Instance != null)
        {
            PlayerStats.Instance.CmdRequestArenaData(month, year);
        }
        else
        {
            var net = ArenaNetworkManager.Instance;
            if (net != null) net.CmdRequestArenaData(month, year, null);
            else Debug.LogError("[ArenaUI] Chưa có dữ liệu.");
        }
    }

    /// <summary>
    /// The flags are cached before any tab is built because the builders read _isRegistered,
    /// _myRank and _hasClaimed rather than the payload fields.
    /// </summary>
    public void OnReceiveArenaData(ArenaUIDataPayload payload)
    {
        _cachedMonth    = payload.month;
        _cachedYear     = payload.year;
        _isRegistered   = payload.isRegistered;
        _myRank         = payload.myRank;
        _hasClaimed     = payload.hasClaimed;

        // The own registration is found by comparing owner names with this value. When PlayerStats
        // is missing the name is empty, so no row matches.
        string playerName = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";

        RefreshTabRegister(payload, playerName);
        RefreshTabSchedule(payload);
        RefreshTabStandings(payload);
        RefreshTabReward(payload, playerName);
    }

    // ============================================================
    // TAB 1: DANG KY
    // ============================================================

    private void RefreshTabRegister(ArenaUIDataPayload payload, string playerName)
    {
        int month = payload.month;
        int year  = payload.year;
        // Registration is open on days 1 to 5 inclusive. With no TimeManager the day is 0, so
        // registration shows as closed.
        int day   = TimeManager.Instance != null ? TimeManager.Instance.currentDay.Value : 0;
        bool canRegister = day >= 1 && day <= 5;
        int count = payload.allRegs != null ? payload.allRegs.Count : 0;

        if (txtRegistrationStatus != null)
            txtRegistrationStatus.text = canRegister
                ? $"<color=#00FF88>Đấu trường đã mở (Tháng {month}/{year})</color>"
                : "<color=#FF6666>Đấu trường hiện chưa mở đăng ký.</color>";
        // The registration count is appended after the open or closed line, so it shows in both
        // states.
        if (txtRegistrationStatus != null && count > 0)
            txtRegistrationStatus.text += $"\n<size=85%>Đã có <b>{count}</b> người đăng ký — xem danh sách ở tab Lịch Đấu.</size>";

        if (txtMyPetInfo != null && PlayerStats.Instance != null)
        {
            PlayerPetManager pm = PlayerStats.Instance.GetComponent<PlayerPetManager>();
            if (pm != null && pm.petSystemData != null && !string.IsNullOrEmpty(pm.petSystemData.activePetId))
            {
                // The active pet is found by its instance id in the pet list and then named
                // through its base pet id.
                GameSave.PlayerPetData p = pm.petSystemData.pets.Find(x => x.id == pm.petSystemData.activePetId);
                if (p != null)
                    txtMyPetInfo.text = $"Pet đang theo: {TenPet(p.petId)} · Cấp {p.currentLevel} · {p.starLevel} Sao";
                else
                    txtMyPetInfo.text = "Không tìm thấy Pet!";
            }
            else
                txtMyPetInfo.text = "Chưa có Pet đang theo.";
        }

        // The fee of 50 is only a display fallback for when PetArenaManager is absent.
        int fee = PetArenaManager.Instance != null ? PetArenaManager.Instance.registrationFee : 50;
        if (txtRegistrationFee != null) txtRegistrationFee.text = $"Phí đăng ký: {fee} Kim Cương";

        if (txtAlreadyRegistered != null)
        {
            txtAlreadyRegistered.gameObject.SetActive(_isRegistered);
            if (_isRegistered)
            {
                string msgReg = "<color=#8FE3A8><b>Bạn đã đăng ký tháng này!</b></color>";
                if (payload.allRegs != null)
                    foreach (var r in payload.allRegs)
                        if (r.ownerName == playerName)
                        {
                            msgReg += $"\nPet thi đấu: <b>{TenPet(r.petBaseId)}</b> · Cấp {r.petLevel} · {r.petStar} Sao"
                                    + $"\n<size=85%>{r.petHp} máu · {r.petAtk} công · {r.petDef} thủ</size>";
                            break;
                        }
                txtAlreadyRegistered.text = msgReg;
                // Noi dung nhieu dong: noi rong vung chu xuong duoi, giu nguyen mep tren.
                RectTransform rt = txtAlreadyRegistered.rectTransform;
                // Runs only once, because after the first pass the height is 130 and later
                // refreshes skip the block. The computed value is the top edge. For example, with
                // pivot y 0.5, height 40 and y 0, the top is 0 + 40 × 0.5 = 20. The pivot then
                // moves to 1 with y set to 20, so the top stays at 20 while the box grows down to
                // 130.
                if (rt.sizeDelta.y < 100f)
                {
                    float bottom = rt.anchoredPosition.y + rt.sizeDelta.y * (1f - rt.pivot.y);
                    rt.pivot = new Vector2(rt.pivot.x, 1f);
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, 130f);
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, bottom);
                    txtAlreadyRegistered.verticalAlignment = VerticalAlignmentOptions.Top;
                }
            }
        }

        // Registration stays disabled outside days 1 to 5 and once the player is registered.
        if (btnRegister != null) btnRegister.interactable = canRegister && !_isRegistered;

        // The previous month wraps into the previous year; month 1 of year 5 gives 12/4.
        int prevMonth = month > 1 ? month - 1 : 12;
        int prevYear  = month > 1 ? year : year - 1;
        List<DatabaseManager.ArenaStandingData> standings = payload.prevStandings;

        // The previous-month block shows only when previous standings exist.
        if (prevMonthRankingContainer != null) prevMonthRankingContainer.SetActive(standings.Count > 0);
        if (txtPrevMonthTitle != null) txtPrevMonthTitle.text = $"Top tháng {prevMonth}/{prevYear}:";
        if (prevMonthRankingList != null)
        {
            ClearChildren(prevMonthRankingList);
            // Shows at most five rows, with rank i + 1. In text mode the first place is yellow.
            int topN = Mathf.Min(standings.Count, 5);
            for (int i = 0; i < topN; i++)
            {
                DatabaseManager.ArenaStandingData s = standings[i];
                if (standingItemPrefab != null)
                {
                    var go = Instantiate(standingItemPrefab, prevMonthRankingList);
                    var item = go.GetComponent<ArenaStandingUIItem>();
                    if (item != null) item.Setup(i+1, s.ownerName, s.petBaseId, s.points, s.wins, s.draws, s.losses);
                }
                else
                {
                    SpawnTextRow(prevMonthRankingList, $"#{i+1}  {s.ownerName}  ({s.petBaseId})  {s.points} điểm", i == 0 ? Color.yellow : Color.white);
                }
            }
        }
    }

    private void RefreshTabSchedule(ArenaUIDataPayload payload)
    {
        // 999 is shown as a finished tournament and a positive value as the current round. Zero or
        // below, or no PetArenaManager, shows no schedule.
        int curRound = PetArenaManager.Instance != null ? PetArenaManager.Instance.currentRound.Value : 0;
        if (txtCurrentRoundLabel != null)
        {
            if (curRound == 999)
                txtCurrentRoundLabel.text = "Giải đấu tháng này đã kết thúc!";
            else if (curRound > 0)
                txtCurrentRoundLabel.text = $"Vòng hiện tại: {curRound}";
            else
                txtCurrentRoundLabel.text = "Chưa có lịch thi đấu.";
        }

        if (matchListParent == null) return;
        ClearChildren(matchListParent);

        List<DatabaseManager.ArenaMatchData> matches = payload.allMatches;
        List<DatabaseManager.ArenaRegistrationData> regs = payload.allRegs;

        // Registrations are indexed by id so each match can look up its owner and pet. A repeated
        // id overwrites the earlier entry, and an id not in the map shows "?" with an empty pet.
        Dictionary<int, DatabaseManager.ArenaRegistrationData> regMap = new Dictionary<int, DatabaseManager.ArenaRegistrationData>();
        if (regs != null) foreach (var r in regs) regMap[r.id] = r;

        // Every round from 1 up to the highest round number gets a header. Matches in rounds 1 and
        // 3 give headers for 1, 2 and 3, with round 2 left empty.
        int maxRound = 0;
        foreach (var m in matches) if (m.roundNumber > maxRound) maxRound = m.roundNumber;

        for (int rn = 1; rn <= maxRound; rn++)
        {
            SpawnTextRow(matchListParent, $"--- Vòng {rn} ---", new Color(1f, 0.8f, 0.2f));
            foreach (var m in matches)
            {
                if (m.roundNumber != rn) continue;
                string f1 = regMap.ContainsKey(m.regId1) ? regMap[m.regId1].ownerName : "?";
                string f2 = regMap.ContainsKey(m.regId2) ? regMap[m.regId2].ownerName : "?";
                string s1 = regMap.ContainsKey(m.regId1) ? regMap[m.regId1].petBaseId : "";
                string s2 = regMap.ContainsKey(m.regId2) ? regMap[m.regId2].petBaseId : "";
                string result;
                // An unsimulated match shows "vs". A simulated one shows a draw or the winner's
                // owner name, looked up through regMap.
                if (!m.simulated) result = "vs";
                else if (m.isDraw) result = "HÒA";
                else
                {
                    string w = regMap.ContainsKey(m.winnerRegId) ? regMap[m.winnerRegId].ownerName : "?";
                    result = "→ " + w + " thắng";
                }
                if (matchItemPrefab != null)
                {
                    var go   = Instantiate(matchItemPrefab, matchListParent);
                    var item = go.GetComponent<ArenaMatchUIItem>();
                    if (item != null)
                    {
                        // White before simulation, yellow for a draw, green for a decided match.
                        Color rc = m.simulated
                            ? (m.isDraw ? Color.yellow : Color.green)
                            : Color.white;
                        item.Setup(f1, f2, result, rc, s1, s2);
                    }
                }
                else
                {
                    string row = $"  {f1}  {result}  {f2}";
                    SpawnTextRow(matchListParent, row, Color.white);
                }
            }
        }

        // With no matches at all, the tab lists registrations instead, and the player's own row is
        // highlighted green by name match.
        if (maxRound == 0)
        {
            SpawnTextRow(matchListParent, "Chưa có lịch thi đấu. Hãy chờ đến Ngày 6.", Color.gray);
            string playerName = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
            int regCount = regs != null ? regs.Count : 0;
            SpawnTextRow(matchListParent, $"--- Người đã đăng ký ({regCount}) ---", new Color(1f, 0.8f, 0.2f));
            if (regCount == 0)
                SpawnTextRow(matchListParent, "  Chưa có ai đăng ký.", Color.gray);
            for (int i = 0; i < regCount; i++)
            {
                var r = regs[i];
                bool mine = r.ownerName == playerName;
                string pet = $"  {i + 1}. {r.ownerName}{(mine ? " (bạn)" : "")} — {TenPet(r.petBaseId)} · Cấp {r.petLevel} · {r.petStar} Sao";
                SpawnTextRow(matchListParent, pet, mine ? new Color(0.56f, 0.89f, 0.66f) : Color.white);
            }
        }
    }

    private void RefreshTabStandings(ArenaUIDataPayload payload)
    {
        if (standingsListParent == null) return;
        ClearChildren(standingsListParent);

        List<DatabaseManager.ArenaStandingData> standings = payload.standings;
        // Cached before the empty check, so an empty list also becomes the popup's data.
        bangDiemCuoi = standings;
        thangCuoi = payload.month;

        if (standings.Count == 0)
        {
            SpawnTextRow(standingsListParent, "Chưa có dữ liệu bảng điểm.", Color.gray);
            return;
        }

        // Header
        if (standingItemPrefab == null)
            SpawnTextRow(standingsListParent, "  Hạng  |  Người Chơi  |  Pet  |  Điểm  |  T/H/T",
                         new Color(1f, 0.8f, 0.2f));
        

        for (int i = 0; i < standings.Count; i++)
        {
            DatabaseManager.ArenaStandingData s = standings[i];

            if (standingItemPrefab != null)
            {
                var go = Instantiate(standingItemPrefab, standingsListParent);
                var item = go.GetComponent<ArenaStandingUIItem>();
                if (item != null) item.Setup(i+1, s.ownerName, s.petBaseId, s.points, s.wins, s.draws, s.losses);
            }
            else
            {
                string row = $"  #{i+1}  {s.ownerName}  ({s.petBaseId})  {s.points}  ({s.wins}/{s.draws}/{s.losses})";
                // Rank 1 is yellow and ranks 2 and 3 are orange.
                Color c    = i == 0 ? Color.yellow :
                             i < 3  ? new Color(1f,0.6f,0f) : Color.white;
                SpawnTextRow(standingsListParent, row, c);
            }
        }

        // Adds an opener under the list with MoTalnetixDanh as its callback, after bangDiemCuoi
        // has been set above.
        BangTalnetixDanhUI.TaoNutMo(standingsListParent, MoTalnetixDanh);
    }

    private void RefreshTabReward(ArenaUIDataPayload payload, string playerName)
    {
        int day = TimeManager.Instance != null ? TimeManager.Instance.currentDay.Value : 0;
        // The reward phase starts on day 26. With no TimeManager the day is 0, so claiming stays
        // off.
        bool canClaim = day >= 26;

        if (txtRewardStatus != null)
            txtRewardStatus.text = canClaim
                ? "<color=#00FF88>Đấu Trường kết thúc! Hãy nhận thưởng!</color>"
                : "<color=#FF6666>Giai đoạn nhận thưởng chưa bắt đầu (ngày 26–30).</color>";

        if (txtMyRankResult != null)
        {
            // A positive rank is shown directly; a registered player without a rank sees a pending
            // message.
            if (_myRank > 0)
                txtMyRankResult.text = $"Hạng của bạn tháng này: #{_myRank}";
            else if (_isRegistered)
                txtMyRankResult.text = "Đang tính hạng...";
            else
                txtMyRankResult.text = "Bạn không tham gia tháng này.";
        }

        // Eligibility means PetArenaManager's TimMoc returns a reward tier for the cached rank. A
        // rank of 0 goes through the same lookup.
        bool eligible = PetArenaManager.Instance != null && PetArenaManager.Instance.TimMoc(_myRank) != null;
        if (txtMyRewardDetail != null && eligible)
        {
            int diamond = PetArenaManager.Instance.GetDiamondReward(_myRank);
            int coins = PetArenaManager.Instance.GetCoinReward(_myRank);
            int itemCount = PetArenaManager.Instance.GetItemRewardCount(_myRank);
            // Coins are formatted with thousands separators, and the item count is appended only
            // when it is positive.
            string reward = $"Phần thưởng: {diamond} Kim Cương  +  {coins:N0} Xu";
            if (itemCount > 0) reward += $"  +  {itemCount} Vật Phẩm";
            txtMyRewardDetail.text = reward;
        }
        else if (txtMyRewardDetail != null)
        {
            // A rank of 1 or more without a tier gets an explanation; no rank leaves the line
            // empty.
            txtMyRewardDetail.text = _myRank >= 1 ? "Hạng của bạn chưa có mốc thưởng nào." : "";
        }

        if (btnClaimReward != null)
            btnClaimReward.interactable = canClaim && _isRegistered && eligible && !_hasClaimed;
    }

    // ============================================================
    // SU KIEN NUT BAM
    // ============================================================

    private void OnClickRegister()
    {
        // Nothing on the panel changes here. Button states update only when a new payload passes
        // through OnReceiveArenaData.
        if (PetArenaManager.Instance != null)
            PetArenaManager.Instance.CmdRegisterForArena(null);
    }

    private void OnClickClaimReward()
    {
        if (PetArenaManager.Instance != null)
            PetArenaManager.Instance.CmdClaimArenaReward(null);
    }

    // ============================================================
    // QUAN LY TABS
    // ============================================================

    private void ShowTab(int tabIndex)
    {
        // Exactly one content object is active for indexes 0 to 3; any other index hides all four.
        if (tabRegisterContent  != null) tabRegisterContent.SetActive(tabIndex  == 0);
        if (tabScheduleContent  != null) tabScheduleContent.SetActive(tabIndex  == 1);
        if (tabStandingsContent != null) tabStandingsContent.SetActive(tabIndex == 2);
        if (tabRewardContent    != null) tabRewardContent.SetActive(tabIndex    == 3);

        // Tab bang diem mo bang talnetix danh khi da co du lieu.
        if (tabIndex == 2 && bangDiemCuoi != null) MoTalnetixDanh();
    }

    /// <summary>
    /// Builds one popup row per standing with a 1-based rank, the pet name from Resources or the
    /// raw id, colored win, draw and loss counts, and points. The row whose owner matches the local
    /// player name is marked as the player's own. The callers only reach this after bangDiemCuoi
    /// has been set.
    /// </summary>
    private void MoTalnetixDanh()
    {
        string toi = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        var hang = new List<DongTalnetixDanh>();
        for (int i = 0; i < bangDiemCuoi.Count; i++)
        {
            DatabaseManager.ArenaStandingData s = bangDiemCuoi[i];
            PetBaseData d = string.IsNullOrEmpty(s.petBaseId) ? null : Resources.Load<PetBaseData>("Pets/" + s.petBaseId);
            hang.Add(new DongTalnetixDanh
            {
                hang = i + 1,
                ten = s.ownerName,
                laMinh = s.ownerName == toi,
                petId = s.petBaseId,
                dong1 = d != null ? L.T(d.petName) : s.petBaseId,
                dong2 = GiaoDienChung.DoiMauRich(L.F("<color=#7CFF9A>{0}T</color> · "
                    + "<color=#FFD24A>{1}H</color> · "
                    + "<color=#FF8A7A>{2}B</color>", s.wins, s.draws, s.losses)),
                diem = L.F("{0:N0} điểm", s.points)
            });
        }
        BangTalnetixDanhUI.HienDon(
            L.F("ĐẤU TRƯỜNG PET — THÁNG {0}", thangCuoi),
            L.T("Thắng 3 điểm · hoà 1 điểm · thua 0 điểm. T = thắng · H = hoà · B = bại."),
            hang,
            BangTalnetixDanhUI.DongHangCuaMinh(hang, L.T("Bạn chưa có pet trên bảng điểm tháng này.")),
            L.T("Chưa có dữ liệu bảng điểm."));
    }

    // ============================================================
    // HELPERS
    // ============================================================

    private void ClearChildren(Transform parent)
    {
        // Walks from the last child down so the indexes stay valid. Destroy takes effect at the
        // end of the frame, so the old rows still count as children until then.
        for (int i = parent.childCount - 1; i >= 0; i--)
            Destroy(parent.GetChild(i).gameObject);
    }

    private void SpawnTextRow(Transform parent, string text, Color color)
    {
        GameObject go;
        // A configured row prefab takes priority over building a bare text object.
        if (rankingRowPrefab != null)
        {
            go = Instantiate(rankingRowPrefab, parent);
        }
        else
        {
            // Fallback row: a plain TextMeshProUGUI at size 16. It returns early because the text
            // and color are already set.
            go = new GameObject("Row");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var t = go.AddComponent<TextMeshProUGUI>();
            t.fontSize = 16;
            t.text = text;
            t.color = color;
            return;
        }

        // The label may sit deeper in the prefab, so the first TextMeshProUGUI found in its
        // hierarchy gets the text and color. A prefab without one stays blank.
        var tmp = go.GetComponentInChildren<TextMeshProUGUI>();
        if (tmp != null) { tmp.text = text; tmp.color = color; }
    }
}
