/*
 * Runs a dice betting match between the player and an NPC on a UI panel. The player rolls once to
 * open, then on turns 2 to 5 guesses small (1-3) or big (4-6), adding each correctly guessed roll
 * until stopping; a wrong guess loses at once. Stopping starts a coroutine where the NPC follows
 * the same pattern until it beats the player's score, runs out of turns or guesses wrong. The
 * flags isPlayerTurn, isGameActive and isAnimating, together with currentTurn, gate every handler
 * and decide which buttons UpdateUI shows. The result goes to the warden's server call at most
 * once per match, whether the match ends normally or the panel is closed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DiceGameManager : MonoBehaviour
{
    /// <summary>
    /// Singleton: in Awake, a second instance destroys its own GameObject.
    /// </summary>
    public static DiceGameManager Instance;

    [Header("UI References")]
    public GameObject diceGamePanel;
    public Button btnRollStart;
    public Button btnGuessSmall;
    public Button btnGuessBig;
    public Button btnStop;
    public Button btnCloseGame; 
    
    public TextMeshProUGUI txtDiceResult;
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtLog;
    public TextMeshProUGUI txtPlayerScore;
    public TextMeshProUGUI txtNPCScore;
    public TextMeshProUGUI txtTurnCounter;

    [Header("Dice Animation")]
    public Image imgDice;
    public Sprite[] rollingSprites;
    public Sprite[] resultSprites;
    public RectTransform diceTransform;
    /// <summary>
    /// True while RollDiceAnimation runs. It blocks the handlers and hides the buttons so a second
    /// roll cannot start during an animation.
    /// </summary>
    private bool isAnimating = false;
    /// <summary>
    /// Saved at the start of each animation so ForceQuitGame can put the dice back if the panel
    /// closes mid-bounce.
    /// </summary>
    private Vector2 diceStartPos;

    private int playerScore = 0;
    private int npcScore = 0;
    /// <summary>
    /// Turn 1 is the opening roll and turns 2 to 5 are guesses. The value is reset to 1 and reused
    /// for the NPC's turns.
    /// </summary>
    private int currentTurn = 1; // Lượt 1 đến 5
    private bool isPlayerTurn = true;
    private bool isGameActive = false;
    private int currentBetAmount = 0; 
    
    private List<string> matchHistory = new List<string>();
    
    // Thông tin đối tác cờ bạc (NPC)
    private PrisonWardenNPC currentWarden;
    /// <summary>
    /// Set once a result has been sent. EndGame and ForceQuitGame both check it, so each StartGame
    /// reports at most once.
    /// </summary>
    private bool quitReported = false;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);

        // The panel stays hidden until StartGame.
        diceGamePanel.SetActive(false);

        btnRollStart.onClick.AddListener(OnPlayerRollStart);
        // The lambdas fix the guess direction: false means small and true means big.
        btnGuessSmall.onClick.AddListener(() => OnPlayerGuess(false));
        btnGuessBig.onClick.AddListener(() => OnPlayerGuess(true));
        btnStop.onClick.AddListener(OnPlayerStop);
        btnCloseGame.onClick.AddListener(ForceQuitGame);
    }

    /// <summary>
    /// Resets all per-match state. No handler acts until this runs, because isGameActive starts
    /// false.
    /// </summary>
    public void StartGame(int betAmount, PrisonWardenNPC warden)
    {
        currentBetAmount = betAmount;
        currentWarden = warden;
        quitReported = false;

        diceGamePanel.SetActive(true);
        btnCloseGame.gameObject.SetActive(true); // Cho phép bỏ cuộc ngay từ đầu bằng cách đóng UI
        playerScore = 0;
        npcScore = 0;
        currentTurn = 1;
        isPlayerTurn = true;
        isGameActive = true;
        matchHistory.Clear();
        
        txtDiceResult.text = "?";
        UpdateUI();
        
        LogMessage("<color=green>--- TRẬN ĐẤU BẮT ĐẦU ---</color>");
        txtStatus.text = "Lượt 1: Bấm QUAY để lấy điểm khởi đầu!";
    }

    private int RollDice()
    {
        // Unity's integer Range excludes its upper bound, so this gives 1 to 6.
        return Random.Range(1, 7);
    }

    /// <summary>
    /// Bounces the dice for one second. The height follows a sine curve that peaks at 150 halfway
    /// through, and the dice spins 720 degrees in total, so at progress 0.5 it is 150 up and turned
    /// 360 degrees. A random rolling sprite is drawn every frame. Without a dice image or
    /// transform, it only waits half a second and shows the number as text.
    /// </summary>
    private IEnumerator RollDiceAnimation(int resultResult)
    {
        GameAudioManager.Play("dice_roll", 1f, 1f);
        isAnimating = true;
        UpdateUI();

        if (imgDice != null && diceTransform != null)
        {
            txtDiceResult.text = "";
            Vector2 startPos = diceStartPos = diceTransform.anchoredPosition;
            float duration = 1.0f;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                float yOffset = Mathf.Sin(progress * Mathf.PI) * 150f;
                diceTransform.anchoredPosition = startPos + new Vector2(0, yOffset);
                diceTransform.rotation = Quaternion.Euler(0, 0, progress * 720f);

                if (rollingSprites != null && rollingSprites.Length > 0)
                {
                    imgDice.sprite = rollingSprites[Random.Range(0, rollingSprites.Length)];
                }

                yield return null;
            }

            // The last frame's elapsed time can pass 1, which leaves a small offset, so the
            // position and rotation are set back exactly.
            diceTransform.anchoredPosition = startPos;
            diceTransform.rotation = Quaternion.identity;

            // For a roll of 4 with six result sprites, index 3 is used. If there are fewer sprites
            // than the rolled value, the number is shown as text instead.
            if (resultSprites != null && resultResult >= 1 && resultResult <= resultSprites.Length)
            {
                imgDice.sprite = resultSprites[resultResult - 1];
            }
            else
            {
                txtDiceResult.text = resultResult.ToString();
            }
        }
        else
        {
            yield return new WaitForSeconds(0.5f);
            txtDiceResult.text = resultResult.ToString();
        }

        isAnimating = false;
    }

    // --- Ở LƯỢT 1 (ROLL START) ---
    private void OnPlayerRollStart()
    {
        // The opening roll is allowed only on turn 1 of the player's turn.
        if (!isPlayerTurn || !isGameActive || currentTurn != 1 || isAnimating) return;

        StartCoroutine(PlayerRollStartRoutine());
    }

    private IEnumerator PlayerRollStartRoutine()
    {
        int roll = RollDice();
        // Waits for the animation to finish, so the score and log change only after the dice
        // settles.
        yield return StartCoroutine(RollDiceAnimation(roll));
        
        playerScore += roll;
        
        LogMessage($"Bạn quay lượt 1: ra <color=yellow>{roll}</color>. (Tổng: {playerScore})");
        
        // Chuyển sang lượt 2
        currentTurn++; 
        // With currentTurn now 2 and isAnimating cleared, this shows the guess and stop buttons.
        UpdateUI();
        txtStatus.text = "Bạn muốn ĐOÁN TIẾP hay DỪNG LẠI?";
    }

    // --- LƯỢT 2 ĐẾN 5 (GUESS) ---
    private void OnPlayerGuess(bool guessBig)
    {
        if (!isPlayerTurn || !isGameActive || currentTurn < 2 || currentTurn > 5 || isAnimating) return;

        StartCoroutine(PlayerGuessRoutine(guessBig));
    }

    private IEnumerator PlayerGuessRoutine(bool guessBig)
    {
        int roll = RollDice();
        yield return StartCoroutine(RollDiceAnimation(roll));
        
        // The threshold splits the faces evenly: three small and three big.
        bool isActualBig = (roll >= 4); // 4,5,6 là Lớn; 1,2,3 là Nhỏ
        string actualBigText = isActualBig ? "LỚN" : "NHỎ";
        string guessText = guessBig ? "LỚN" : "NHỎ";

        if (guessBig == isActualBig)
        {
            // Dự đoán đúng => Cộng điểm, đi tiếp sang turn sau
            playerScore += roll;
            LogMessage($"Bạn đoán {guessText} -> Ra {roll} ({actualBigText}). <color=green>ĐÚNG!</color> (+{roll})");
            
            // A correct guess on turn 5 forces a stop. currentTurn stays at 5 for the display.
            if (currentTurn == 5) 
            {
                // Hết 5 turn rồi
                LogMessage("Đã hết 5 lượt! Bắt buộc dừng lại.");
                // The guard in OnPlayerStop passes because it is still the player's turn and the
                // game is still active.
                OnPlayerStop();
            }
            else
            {
                currentTurn++;
                UpdateUI();
                txtStatus.text = "Đoán chuẩn! Đi tiếp hay Dừng lại?";
            }
        }
        else
        {
            // Dự đoán sai => Thua ngay lập tức
            LogMessage($"Bạn đoán {guessText} -> Ra {roll} ({actualBigText}). <color=red>SAI!</color>");
            EndGame(false, "Bạn đã đoán sai và THUA NGAY LẬP TỨC!");
        }
    }

    // --- DỪNG LẠI ---
    private void OnPlayerStop()
    {
        // Reached from the stop button on turns 2 to 5, or forced after turn 5. There is no turn
        // check here.
        if (!isPlayerTurn || !isGameActive) return; 
        
        LogMessage($"Bạn chốt điểm ở mức: <color=yellow>{playerScore}</color>");
        
        // Tới lượt NPC
        isPlayerTurn = false; 
        currentTurn = 1;
        UpdateUI();
        
        // The UpdateUI call above has already hidden every player button, because isPlayerTurn is
        // now false.
        StartCoroutine(NPCTurnRoutine());
    }

    // --- LƯỢT CỦA NPC ---
    private IEnumerator NPCTurnRoutine()
    {
        txtStatus.text = "Đến lượt NPC...";
        yield return new WaitForSeconds(1.0f);

        // NPC Roll start
        int roll = RollDice();
        yield return StartCoroutine(RollDiceAnimation(roll));
        
        npcScore += roll;
        LogMessage($"NPC quay lượt 1: ra <color=yellow>{roll}</color>. (Tổng: {npcScore})");
        UpdateUI();
        yield return new WaitForSeconds(1.0f);

        currentTurn = 2; // chuyển sang lượt ở đoán

        // Each pass checks for an NPC win first, then the turn limit, and only then makes a guess.
        // The loop ends through yield break after EndGame.
        while (isGameActive && !isPlayerTurn)
        {
            // This also runs right after the opening roll. For example, if the player stopped at 3
            // and the NPC opens with 4, the NPC wins without guessing. A tie does not count as a
            // win for the NPC.
            if (npcScore > playerScore)
            {
                // NPC đã hơn điểm người chơi => NPC tự dừng lại
                LogMessage($"NPC đạt {npcScore} điểm (Lớn hơn {playerScore} của bạn). NPC DỪNG LẠI!");
                EndGame(false, "NPC điểm cao hơn. BẠN ĐÃ THUA!");
                yield break;
            }

            // After a correct guess on turn 5, currentTurn becomes 6. An NPC score that is not
            // higher, including a tie, gives the player the win.
            if (currentTurn > 5)
            {
                // Dừng lại vì hết lượt và vẫn không hơn người chơi => Người chơi thắng
                LogMessage($"NPC đã hết 5 lượt nhưng chỉ có {npcScore} điểm. Kém hơn bạn!");
                EndGame(true, "BẠN ĐÃ THẮNG!");
                yield break;
            }

            // NPC tự đoán
            txtStatus.text = $"NPC lượt {currentTurn}... Đang đoán...";
            yield return new WaitForSeconds(1.5f); // NPC giả bộ suy nghĩ
            
            // The NPC's guess is a coin flip that ignores the scores.
            bool npcGuessBig = Random.value > 0.5f; 
            string guessName = npcGuessBig ? "LỚN" : "NHỎ";

            roll = RollDice();
            yield return StartCoroutine(RollDiceAnimation(roll));
            
            bool isActualBig = (roll >= 4);
            string actualName = isActualBig ? "LỚN" : "NHỎ";

            if (npcGuessBig == isActualBig)
            {
                // Đoán đúng => Cộng điểm NPC qua lượt tiếp theo
                npcScore += roll;
                LogMessage($"NPC đoán {guessName} -> Ra {roll} ({actualName}). <color=green>ĐÚNG!</color> (Tổng: {npcScore})");
                UpdateUI();
                currentTurn++;
                yield return new WaitForSeconds(1.0f);
            }
            else
            {
                // Đoán sai => NPC thua ngay
                LogMessage($"NPC đoán {guessName} -> Ra {roll} ({actualName}). <color=red>SAI!</color>");
                EndGame(true, "NPC đoán sai và chết bất đắc kỳ tử! BẠN THẮNG!");
                yield break;
            }
        }
    }

    /// <summary>
    /// Clearing isGameActive before UpdateUI hides every action button. The close button then stays
    /// visible so the panel can be dismissed.
    /// </summary>
    private void EndGame(bool playerWin, string reason)
    {
        GameAudioManager.Play(playerWin ? "win" : "lose", 1f, 1f);
        isGameActive = false;
        txtStatus.text = playerWin ? $"<color=green>{reason}</color>" : $"<color=red>{reason}</color>";
        UpdateUI();
        btnCloseGame.gameObject.SetActive(true); 

        // Báo cho server trả thưởng hoặc khấu trừ tiền (ServerRpc)
        if (currentWarden != null && !quitReported)
        {
            currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, playerWin, null);
            quitReported = true;
        }
    }

    /// <summary>
    /// The only place that shows or hides buttons, so it must be called after every state change.
    /// For example, on turn 1 of the player's turn with no animation, only the roll button is
    /// visible.
    /// </summary>
    private void UpdateUI()
    {
        txtPlayerScore.text = $"Điểm Bạn: {playerScore}";
        txtNPCScore.text = $"Điểm NPC: {npcScore}";
        txtTurnCounter.text = $"Lượt: {currentTurn}/5";

        bool playerCanAct = isPlayerTurn && isGameActive && !isAnimating;

        btnRollStart.gameObject.SetActive(playerCanAct && currentTurn == 1);
        
        bool canGuess = playerCanAct && currentTurn >= 2 && currentTurn <= 5;
        btnGuessSmall.gameObject.SetActive(canGuess);
        btnGuessBig.gameObject.SetActive(canGuess);
        btnStop.gameObject.SetActive(canGuess);
    }

    private void LogMessage(string msg)
    {
        matchHistory.Add(msg);
        // Keeps the last 8 messages: a ninth message drops the oldest, and the text is rebuilt
        // from the list each time.
        if (matchHistory.Count > 8) matchHistory.RemoveAt(0);
        txtLog.text = string.Join("\n", matchHistory);
    }
    
    /// <summary>
    /// Stopping all coroutines cancels any animation or NPC turn that is still running. A loss is
    /// sent only if nothing has been reported yet, a warden is set and PlayerStats.Instance exists.
    /// Closing after a finished match therefore sends nothing more.
    /// </summary>
    private void ForceQuitGame()
    {
        if (diceGamePanel != null) diceGamePanel.SetActive(false);
        StopAllCoroutines();
        if (isAnimating && imgDice != null && diceTransform != null)
        {
            // Dừng giữa lúc xúc xắc đang nảy: đặt lại chỗ cũ để ván sau không bị lệch
            diceTransform.anchoredPosition = diceStartPos;
            diceTransform.rotation = Quaternion.identity;
        }
        // Cleared here because the stopped animation coroutine never reaches its own reset.
        isAnimating = false;
        isGameActive = false;

        // Nếu game vẫn đang diễn ra (hoặc chưa bắt đầu) mà đóng UI => tính là thua bỏ cuộc (chỉ gửi 1 lần)
        if (!quitReported && currentWarden != null && PlayerStats.Instance != null)
        {
            currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, false, null);
        }
        quitReported = true;
    }
}
