/*
 * Runs a single-player bomb-passing game against an NPC for a bet, and reports the result to the
 * warden NPC that started it. StartGame resets the state and hands the first turn to the player.
 * Each turn then goes through ProcessAction, whether it comes from a button, from the Update
 * timeout or from the NPC coroutine. ProcessAction updates the bomb value and the history, then
 * either explodes or switches turns and refreshes the UI. The result is reported once: either from
 * Explode or from ForceQuitGame, with quitReported blocking a second claim.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BombGameManager : MonoBehaviour
{
    /// <summary>
    /// Singleton reference set in Awake; only the first instance keeps it.
    /// </summary>
    public static BombGameManager Instance;

    [Header("UI References")]
    public GameObject bombGamePanel;
    public Button btnPlus1;
    public Button btnPlus2;
    public Button btnPlus3;
    public Button btnPass;
    public Button btnCloseGame;
    public TextMeshProUGUI txtTimer;
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtLog;
    public TextMeshProUGUI txtPlayerStats;

    [Header("Bom (Animator)")]
    [Tooltip("Animator của quả bom. Bạn đã làm 2 state: đang cháy & gần nổ. Nhập ĐÚNG tên state ở dưới.")]
    public Animator bombAnimator;
    [Tooltip("Tên state animation ĐANG CHÁY (lúc bình thường).")]
    public string burningStateName = "DangChay";
    [Tooltip("Tên state animation GẦN NỔ (khi bom sắp nổ).")]
    public string nearExplodeStateName = "GanNo";

    [Header("Ảnh Chuyển Lượt (3 ảnh mỗi bên, mất dần)")]
    [Tooltip("3 ảnh Pass của NGƯỜI CHƠI. Mỗi lần bạn Chuyển Lượt mất 1 ảnh.")]
    public Image[] playerPassIcons = new Image[3];
    [Tooltip("3 ảnh Pass của NPC. Mỗi lần NPC Chuyển Lượt mất 1 ảnh.")]
    public Image[] npcPassIcons = new Image[3];

    [Header("Settings")]
    public float turnTimeLimit = 10f;
    [Tooltip("Bom còn cách ngưỡng nổ bao nhiêu điểm thì đổi sang animation GẦN NỔ.")]
    public int nearExplodeMargin = 5;
    [Tooltip("Độ mạnh rung panel khi nổ (pixel).")]
    public float explodeShakeMagnitude = 18f;
    [Tooltip("Thời gian rung panel khi nổ (giây).")]
    public float explodeShakeDuration = 0.5f;

    // Logic 
    private string currentBombAnim = "";
    /// <summary>
    /// Secret value the bomb must reach to explode; it is shown only in the final log.
    /// </summary>
    private int hiddenThreshold; 
    private int currentBombValue;
    /// <summary>
    /// Sum of the player's own additions; passes and NPC moves do not count toward it.
    /// </summary>
    private int playerTotalAdded;
    private int playerPassesLeft;
    private int npcPassesLeft;
    
    private bool isPlayerTurn;
    private bool isGameActive;
    private float timer;

    private int currentBetAmount;
    private PrisonWardenNPC currentWarden;
    /// <summary>
    /// Set once a result has been sent to the warden, so that closing the panel afterwards does not
    /// send a losing claim as well.
    /// </summary>
    private bool quitReported;

    // Lưu lịch sử để In ra cuối
    private struct LogEntry {
        public bool isPlayer;
        public int amount; // -1 là pass
        public int bombTotalAfter;
    }
    /// <summary>
    /// Every action of both sides in order; it feeds the on-screen log and the NPC's estimate of
    /// how long the match has run.
    /// </summary>
    private List<LogEntry> matchHistory = new List<LogEntry>();

    private void Awake()
    {
        // Any later instance destroys its GameObject, but the rest of Awake still runs for it.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
        // The panel stays hidden until StartGame opens it.
        bombGamePanel.SetActive(false);

        btnPlus1.onClick.AddListener(() => OnPlayerAction(1));
        btnPlus2.onClick.AddListener(() => OnPlayerAction(2));
        btnPlus3.onClick.AddListener(() => OnPlayerAction(3));
        btnPass.onClick.AddListener(() => OnPlayerAction(-1)); // -1 là Pass
        btnCloseGame.onClick.AddListener(ForceQuitGame);
    }

    private void Update()
    {
        if (!isGameActive) return;

        // The countdown runs only while a match is active; when it reaches zero, the side whose
        // turn it is gets a forced +3.
        timer -= Time.deltaTime;
        if (txtTimer != null)
        {
            txtTimer.text = Mathf.CeilToInt(Mathf.Max(0, timer)) + "s";
            if (timer <= 3f) txtTimer.color = Color.red; else txtTimer.color = Color.white;
        }

        if (timer <= 0f)
        {
            HandleTimeout();
        }
    }

    public void StartGame(int betAmount, PrisonWardenNPC warden)
    {
        currentBetAmount = betAmount;
        currentWarden = warden;
        quitReported = false;
        bombGamePanel.SetActive(true);
        btnCloseGame.gameObject.SetActive(true); // Bấm X khi chưa xong thì bị tính là thua

        // Unity's integer Random.Range excludes its upper bound, so the threshold falls between 20
        // and 35.
        hiddenThreshold = Random.Range(20, 36); // Bí mật ngưỡng nổ từ 20-35
        currentBombValue = 0;
        playerTotalAdded = 0;
        playerPassesLeft = 3;
        npcPassesLeft = 3;
        matchHistory.Clear();
        
        isPlayerTurn = true;
        isGameActive = true;
        currentBombAnim = ""; // reset => buộc gọi lại animation
        ResetTimer();
        UpdateUI(false);
        txtStatus.text = "Lượt của BẠN! Nhanh tay châm ngòi!";
    }

    private void ResetTimer()
    {
        timer = turnTimeLimit;
    }

    private void HandleTimeout()
    {
        string playerLabel = isPlayerTurn ? "BẠN" : "NPC";
        txtStatus.text = $"Hết giờ! {playerLabel} bị ép cộng +3 vào bom!";
        // A timeout also hits the NPC if the timer runs out while its coroutine is still waiting.
        ProcessAction(3, isPlayerTurn);
    }

    private void OnPlayerAction(int amount)
    {
        if (!isPlayerTurn || !isGameActive) return;
        // A pass with none left is refused here, before any turn state changes.
        if (amount == -1 && playerPassesLeft <= 0) {
            txtStatus.text = "Bạn đã hết quyền Chuyển Lượt!";
            return;
        }
        ProcessAction(amount, true);
    }

    private void ProcessAction(int amount, bool byPlayer)
    {
        GameAudioManager.Play("bomb_tick");
        if (amount == -1)
        {
            // Chuyển lượt
            if (byPlayer) playerPassesLeft--; else npcPassesLeft--;
            // A pass cools the bomb by 1, never below 0. Because it only lowers the value, a pass
            // can never trigger the explosion.
            currentBombValue = Mathf.Max(0, currentBombValue - 1);
            matchHistory.Add(new LogEntry { isPlayer = byPlayer, amount = -1, bombTotalAfter = currentBombValue });
        }
        else
        {
            // Châm ngòi
            if (byPlayer) playerTotalAdded += amount;
            currentBombValue += amount;
            matchHistory.Add(new LogEntry { isPlayer = byPlayer, amount = amount, bombTotalAfter = currentBombValue });
        }

        // Check Boom
        if (currentBombValue >= hiddenThreshold)
        {
            // Whoever made the move that reaches or passes the threshold loses. For example, at 27
            // with a threshold of 29, adding +2 explodes on the mover.
            Explode(byPlayer);
            return;
        }

        // The turn always goes to the other side after a non-exploding action, including after a
        // pass.
        isPlayerTurn = !byPlayer;
        ResetTimer();
        UpdateUI(false);

        if (isPlayerTurn)
            txtStatus.text = "Lượt của BẠN! Quyết định đi!";
        else
        {
            txtStatus.text = "Lượt của NPC... Đang suy nghĩ...";
            StartCoroutine(NPCTurnRoutine());
        }
    }

    private System.Collections.IEnumerator NPCTurnRoutine()
    {
        // Giả lập thinking time
        float thinkTime = Random.Range(1.5f, 3f);
        yield return new WaitForSeconds(thinkTime);

        // After the wait the game may have ended, or a timeout may already have moved the turn, so
        // the NPC acts only if it is still its turn.
        if (!isGameActive || isPlayerTurn) yield break;

        // AI LOGIC XỊN SÒ:
        int pairsCount = matchHistory.Count * 2; // Ước lượng độ dài ván theo số lượt đã đi
        int action = 1;

        if (pairsCount >= 20) 
        {
            // Breaking Bad Mode: Tuyệt đối ép Player.
            if (npcPassesLeft > 0) action = -1;
            else action = 1;
        }
        else if (pairsCount >= 15)
        {
            // Passes with a 70% chance if it has passes left; otherwise it adds 1 or 2 at even
            // odds.
            if (Random.value > 0.3f && npcPassesLeft > 0) action = -1; // 70% pass đẩy Player
            else action = Random.value > 0.5f ? 1 : 2;
        }
        else
        {
            // Start / Mid game
            float r = Random.value;
            // The early-game odds are 20% for +1, 40% for +2 and 40% for +3.
            if (r < 0.2f) action = 1;
            else if (r < 0.6f) action = 2;
            else action = 3;
        }

        ProcessAction(action, false);
    }

    private void Explode(bool playerCaused)
    {
        GameAudioManager.Play("explosion");
        // Clearing isGameActive stops the Update countdown and disables the buttons through
        // UpdateUI.
        isGameActive = false;
        timer = 0;
        string loser = playerCaused ? "BẠN" : "NPC";
        txtStatus.text = $"<color=red>BÙM!!! Quả bom đã phát nổ ở mốc {currentBombValue}!</color>\n{loser} là người châm ngòi cuối cùng và đã THUA!";
        // The full-log mode reveals the threshold and the bomb totals, and skips the near-explode
        // animation switch.
        UpdateUI(true);
        PlayBombAnim(burningStateName);
        StartCoroutine(ShakePanel());
        
        if (btnCloseGame != null) btnCloseGame.gameObject.SetActive(true);

        // Trao quà
        if (currentWarden != null) {
            // The second argument is true when the NPC caused the blast, meaning the player won.
            currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, !playerCaused, null);
            quitReported = true;
        }
    }

    private void UpdateUI(bool showFullLog = false)
    {
        if (txtPlayerStats != null)
        {
            txtPlayerStats.text = $"Bạn đã góp: <color=yellow>{playerTotalAdded}</color> điểm";
        }

        // Ảnh Chuyển Lượt bên người chơi + NPC mất dần theo số lần đã dùng
        UpdatePassIcons(playerPassIcons, playerPassesLeft);
        UpdatePassIcons(npcPassIcons, npcPassesLeft);

        // Animation bom: trạng thái "đang cháy" / "gần nổ" theo giá trị bom
        if (!showFullLog) UpdateBombAnim();

        bool interactive = isPlayerTurn && isGameActive;
        if (btnPlus1 != null) btnPlus1.interactable = interactive;
        if (btnPlus2 != null) btnPlus2.interactable = interactive;
        if (btnPlus3 != null) btnPlus3.interactable = interactive;
        // Pass stays disabled once the player has no passes left, even on the player's turn.
        if (btnPass != null) btnPass.interactable = interactive && playerPassesLeft > 0;

        // Only the last 8 entries are printed. The NPC's additions stay hidden as +? until the
        // final full log.
        string log = "";
        // chi in 8 lan cuoi de man hinh gon gang lai
        for (int i = Mathf.Max(0, matchHistory.Count - 8); i < matchHistory.Count; i++)
        {
            var entry = matchHistory[i];
            string pName = entry.isPlayer ? "<color=green>BẠN</color>" : "<color=orange>NPC</color>";
            if (entry.amount == -1)
                log += $"- {pName} dùng CHUYỂN LƯỢT (Bom -1)\n";
            else if (entry.isPlayer | showFullLog)
            {
                log += $"- {pName} thêm <color=red>+{entry.amount}</color>"; 
                
                if (showFullLog)
                {
                    log += $" (Bom: {entry.bombTotalAfter})";
                }
                log += "\n";
            }
            else
            {
                log += $"- {pName} thêm <color=red>+?</color> (Bom nóng lên)\n";
            }
        }
        // The header with the real threshold is prepended only when the result is shown.
        if (showFullLog) log = $"<color=yellow>--- KẾT QUẢ ---</color>\nNgưỡng nổ: {hiddenThreshold}\n" + log;

        if (txtLog != null) txtLog.text = log;
    }

    // Hiển thị icon theo số lần pass còn lại (3 ảnh mất dần khi pass)
    private void UpdatePassIcons(Image[] icons, int left)
    {
        if (icons == null) return;
        for (int i = 0; i < icons.Length; i++)
        {
            // Icon i is visible while i < left. For example, with 2 passes left, icons 0 and 1
            // show and icon 2 is hidden.
            if (icons[i] != null) icons[i].gameObject.SetActive(i < left);
        }
    }

    // Đổi animation trong Animator của bom (theo trạng thái bom)
    private void PlayBombAnim(string state)
    {
        if (bombAnimator == null || string.IsNullOrEmpty(state)) return;
        // Replaying the same state is skipped, so the animation does not restart on every UI
        // refresh.
        if (currentBombAnim == state) return;
        currentBombAnim = state;
        bombAnimator.Play(state);
    }

    // Chọn animation theo khoảng cách tới ngưỡng nổ
    private void UpdateBombAnim()
    {
        if (!isGameActive) return;
        // For example, with a threshold of 28 and a margin of 5, the near-explode state starts
        // once the bomb reaches 23.
        bool near = currentBombValue >= hiddenThreshold - nearExplodeMargin;
        PlayBombAnim(near ? nearExplodeStateName : burningStateName);
    }

    // Rung panel khi bom nổ
    private System.Collections.IEnumerator ShakePanel()
    {
        var rt = bombGamePanel != null ? bombGamePanel.GetComponent<RectTransform>() : null;
        if (rt == null) yield break;
        Vector2 orig = rt.anchoredPosition;
        float t = 0f;
        while (t < explodeShakeDuration)
        {
            t += Time.deltaTime;
            // The shake fades linearly. With a duration of 0.5 s, at t = 0.25 the factor is 0.5,
            // so the offset is at most 9 px with the default magnitude of 18.
            float k = 1f - Mathf.Clamp01(t / explodeShakeDuration);
            rt.anchoredPosition = orig + Random.insideUnitCircle * explodeShakeMagnitude * k;
            yield return null;
        }
        // The panel is snapped back to its exact starting position after the loop.
        rt.anchoredPosition = orig;
    }

    private void ForceQuitGame()
    {
        if (bombGamePanel != null) bombGamePanel.SetActive(false);
        isGameActive = false;
        // Nếu rời giữa chừng mà chưa có kết quả
        if (!quitReported && currentWarden != null && PlayerStats.Instance != null)
        {
             // Leaving before any result was reported is claimed as a loss for the player.
             currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, false, null);
        }
        // Marked as reported in every case, so repeated closes send nothing more.
        quitReported = true;
    }
}
