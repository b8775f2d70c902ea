/*
 * Runs a fishing minigame that picks one of two modes at random when started: an arrow sequence
 * entered by keys or swipes, or a horizontal tension bar where a held net must cover a wandering
 * fish. StartMinigame resets the chosen mode's state and the shared countdown. Update then ticks
 * the timer each frame and routes to arrow input or the tension update while isPlaying is true.
 * Both modes end through WinMinigame or LoseMinigame, which hide the panels, deactivate this
 * object and report the result to the PlayerFishing component on PlayerStats.Instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_FishingMinigame : MonoBehaviour
{
    [Header("Cấu hình Giao diện")]
    public GameObject minigamePanel;
    public Image[] arrowImages;

    [Header("Hình ảnh mũi tên (Lên, Xuống, Trái, Phải)")]
    public Sprite spriteUp;
    public Sprite spriteDown;
    public Sprite spriteLeft;
    public Sprite spriteRight;

    [Header("Hiệu ứng khi gõ đúng/sai")]
    public Color colorNormal = Color.white;
    public Color colorCorrect = Color.green;

    [Header("Thời gian Minigame")]
    public Slider timeSlider;

    // ------------------------------------------------------------------
    // MŨI TÊN (kiểu Audition): gõ/vuốt đúng chuỗi mũi tên trong thời gian
    // cho phép. Sai 1 mũi là xổng cá.
    // ------------------------------------------------------------------
    [Header("Mũi tên (kiểu Audition)")]
    [Tooltip("Số lượt mũi tên phải gõ liền nhau. Mỗi lượt = số ô mũi tên trên màn hình (5).")]
    [Min(1)] public int soLuotMuiTen = 2;
    /// <summary>
    /// currentTime is set from this value once in StartMinigame and is not refilled when
    /// TaoLuotMuiTen builds the next round, so later rounds get only the time that is left.
    /// </summary>
    [Tooltip("Tổng thời gian cho TẤT CẢ các lượt (giây). 2 lượt × 5 mũi = 10 lần vuốt trong 7s ≈ 0,7s/lần.")]
    [Min(1f)] public float thoiGianMuiTen = 7f;

    // ------------------------------------------------------------------
    // KÉO CÁ — THANH LỰC
    // Một cái lưới trượt ngang trên khung cố định; trùm lên con cá thì thanh
    // tăng, trượt khỏi là tụt. Lấp đầy trước khi thanh cạn = bắt được.
    // ------------------------------------------------------------------
    [Header("Kéo cá")]
    [Tooltip("Thời gian tối đa (giây).")]
    [Min(1f)] public float thoiGianKeo = 18f;
    /// <summary>
    /// Applied in StartMinigame only when above zero; a wider net also shrinks the net's travel
    /// range, which is the frame width minus the net width.
    /// </summary>
    [Tooltip("Bề rộng lưới (px) — đặt lúc mở ván, khung kéo cá rộng 800px. Rộng hơn = dễ hơn.")]
    [Min(20f)] public float luoiRong = 140f;
    [Tooltip("Lưới chạy sang phải khi giữ (px/giây). Nhanh quá thì giật, khó giữ yên.")]
    public float tocDoGiuLuoi = 500f;
    [Tooltip("Lưới tụt về trái khi nhả (px/giây).")]
    public float tocDoNhaLuoi = 400f;
    [Tooltip("Tốc độ cá bơi (px/giây).")]
    public float tocDoBoiCa = 290f;

    /// <summary>
    /// x is the shortest and y the longest wait, passed straight to Random.Range each time the fish
    /// picks a new target.
    /// </summary>
    [Tooltip("Cá đổi chỗ sau mỗi khoảng ngẫu nhiên này (giây).")]
    public Vector2 caDoiHuong = new Vector2(0.5f, 1.4f);
    [Tooltip("Mỗi lần đổi chỗ, cá bơi xa nhất bấy nhiêu px so với chỗ đang đứng (0 = bơi tới chỗ bất kỳ trên cả thanh như cũ).")]
    [Min(0f)]
    public float caBoiXaToiDa = 450f;
    /// <summary>
    /// With the defaults, starting at 30 and gaining 15 per second needs about 4.7 seconds of
    /// continuous cover to reach 100, while missing at 9 per second drains 30 in about 3.3 seconds.
    /// </summary>
    [Range(0f, 100f)] public float tienDoKhoiDau = 30f;
    [Tooltip("Điểm tăng mỗi giây khi lưới trùm cá.")]
    public float tienDoTrung = 15f;
    [Tooltip("Điểm giảm mỗi giây khi trượt.")]
    public float tienDoTruot = 9f;

    private float currentTime;
    private List<int> currentSequence = new List<int>(); // 0: Lên, 1: Xuống, 2: Trái, 3: Phải
    /// <summary>
    /// Index of the next arrow expected in currentSequence; reset to 0 for each new sequence.
    /// </summary>
    private int currentIndex;
    private bool isPlaying;

    public enum MinigameMode { Arrows, TensionBar }
    private MinigameMode currentMode;

    [Header("Giao Diện Tension Bar (Ngang)")]
    public GameObject tensionPanel;
    public RectTransform tensionFishingArea; // Khung viền to trong cùng
    public RectTransform tensionCatchArea; // Tấm lưới
    public RectTransform tensionFishIcon; // Con cá đỏ
    public Slider tensionProgressSlider;

    // Toạ độ X của cá và lưới (đơn vị px, gốc = cạnh trái khung kéo cá).
    // Đặt qua anchoredPosition.x (xem DatX/GocTrai).
    private float caX, luoiX, fishTargetX, fishTimer, tensionProgress;
    /// <summary>
    /// Number of fully completed arrow sequences in this round, compared against soLuotMuiTen to
    /// decide a win.
    /// </summary>
    private int luotMuiTen;

    [Header("Cấu hình Rớt Cá (Bẫy Thường)")]
    public List<FishDrop> normalTrapDrops;

    [Header("Cấu hình Rớt Cá (Bẫy VIP)")]
    public List<FishDrop> vipTrapDrops;

    private ItemData currentTrapItem;

    // Mobile: vuốt ngón tay thay phím — nhận ở mọi khu vực màn hình.
    private Vector2 swipeStartPos;
    /// <summary>
    /// Set on press and cleared on release; the swipe is the distance between the positions stored
    /// at those two moments.
    /// </summary>
    private bool isSwiping;

    void Awake()
    {
        if (minigamePanel != null) minigamePanel.SetActive(false);
        if (tensionPanel != null) tensionPanel.SetActive(false);
    }

    public void StartMinigame(ItemData trapItem)
    {
        gameObject.SetActive(true);
        currentTrapItem = trapItem;

        // Random.value > 0.5 gives roughly an even split between the two modes.
        currentMode = Random.value > 0.5f ? MinigameMode.Arrows : MinigameMode.TensionBar;

        if (currentMode == MinigameMode.Arrows)
        {
            luotMuiTen = 0;
            TaoLuotMuiTen();

            if (minigamePanel != null) minigamePanel.SetActive(true);
            if (tensionPanel != null) tensionPanel.SetActive(false);

            currentTime = thoiGianMuiTen;
        }
        else
        {
            if (minigamePanel != null) minigamePanel.SetActive(false);
            if (tensionPanel != null) tensionPanel.SetActive(true);

            tensionProgress = tienDoKhoiDau;

            // Lưới rộng đúng luoiRong px (giá trị trong Inspector).
            if (tensionCatchArea != null && luoiRong > 0f)
                tensionCatchArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, luoiRong);
            if (tensionProgressSlider != null)
            {
                tensionProgressSlider.maxValue = 100f;
                tensionProgressSlider.value = tensionProgress;
            }

            // Fish and net both start at the frame's left edge, and fishTargetX of 0 keeps the
            // fish still until fishTimer first runs out.
            caX = 0f;
            luoiX = 0f;
            DatX(tensionFishIcon, caX);
            DatX(tensionCatchArea, luoiX);

            fishTargetX = 0f;
            fishTimer = Random.Range(caDoiHuong.x, caDoiHuong.y);

            currentTime = thoiGianKeo;
        }

        isPlaying = true;

        // Cả hai chế độ dùng chung thanh thời gian, chạy ngược về 0.
        if (timeSlider != null)
        {
            // maxValue takes the mode's full duration so the shared slider starts full and drains
            // toward 0 in Update.
            timeSlider.maxValue = currentTime;
            timeSlider.value = currentTime;
        }
    }

    /// <summary>
    /// Builds one sequence with as many arrows as there are arrow images, or 5 when none are
    /// assigned, each a random direction from 0 to 3 (the upper bound of the int Random.Range is
    /// exclusive), and shows it with its sprite reset to colorNormal.
    /// </summary>
    private void TaoLuotMuiTen()
    {
        currentSequence.Clear();
        currentIndex = 0;
        int soMui = (arrowImages != null && arrowImages.Length > 0) ? arrowImages.Length : 5;
        for (int i = 0; i < soMui; i++)
        {
            int randomArrow = Random.Range(0, 4);
            currentSequence.Add(randomArrow);

            if (arrowImages != null && i < arrowImages.Length && arrowImages[i] != null)
            {
                arrowImages[i].color = colorNormal;
                switch (randomArrow)
                {
                    case 0: arrowImages[i].sprite = spriteUp; break;
                    case 1: arrowImages[i].sprite = spriteDown; break;
                    case 2: arrowImages[i].sprite = spriteLeft; break;
                    case 3: arrowImages[i].sprite = spriteRight; break;
                }
            }
        }
    }

    /// <summary>
    /// Places a child so its left edge sits x pixels from the fishing area's left edge, changing
    /// only anchoredPosition.x; does nothing when the child or the area is missing.
    /// </summary>
    private void DatX(RectTransform con, float x) {
        if (con == null || tensionFishingArea == null) return;
        Vector2 p = con.anchoredPosition;
        p.x = x - GocTrai(con);
        con.anchoredPosition = p;
    }

    /// <summary>
    /// Returns where the child's left edge lands, measured from the fishing area's left edge, when
    /// anchoredPosition.x is 0. Corner 0 is the parent's bottom-left; adding anchorMin.x times the
    /// parent width finds the anchor point, and subtracting pivot.x times the child width moves
    /// from the pivot to the left edge. Example: parent equal to an 800px area, anchor 0.5, pivot
    /// 0.5, child 140px gives 0 + 400 − 70 = 330, so DatX with x = 0 sets anchoredPosition.x to
    /// −330.
    /// </summary>
    private float GocTrai(RectTransform con) {
        RectTransform cha = con.parent as RectTransform;
        if (cha == null) return 0f;
        // Lấy góc dưới-trái thật của khung cha, đổi sang toạ độ của khung kéo cá,
        // rồi tính theo anchor và pivot của con.
        Vector3[] goc = new Vector3[4];
        cha.GetWorldCorners(goc);
        Vector3 trai = tensionFishingArea.InverseTransformPoint(goc[0]);
        return trai.x - tensionFishingArea.rect.xMin + con.anchorMin.x * cha.rect.width - con.pivot.x * con.rect.width;
    }

    void Update()
    {
        if (!isPlaying) return;

        // The timeout is checked before any input, so a key pressed on the frame the time runs out
        // does not count.
        currentTime -= Time.deltaTime;
        if (timeSlider != null) timeSlider.value = currentTime;

        if (currentTime <= 0f)
        {
            LoseMinigame("Hết thời gian! Bạn đã làm xổng cá và mất bẫy.");
            return;
        }

        if (currentMode == MinigameMode.Arrows)
        {
            // The else-if chain accepts at most one key direction per frame, though a swipe can
            // still be handled in the same frame.
            if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) { ProcessInput(0); }
            else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) { ProcessInput(1); }
            else if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow)) { ProcessInput(2); }
            else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)) { ProcessInput(3); }
            
            HandleSwipeInput();
        }
        else
        {
            UpdateTensionBarMinigame();
        }
    }

    private void UpdateTensionBarMinigame()
    {
        // Khoảng chạy của lưới và cá = bề rộng khung trừ bề rộng của chính nó.
        if (tensionFishingArea == null || tensionCatchArea == null || tensionFishIcon == null) return;
        float khung   = tensionFishingArea.rect.width;
        float rongCatch = tensionCatchArea.rect.width;
        float rongFish  = tensionFishIcon.rect.width;
        // Travel ranges: an 800px frame with a 140px net lets the net move from 0 to 660; a 60px
        // fish moves from 0 to 740. Mathf.Max(0, …) below keeps the range valid when a piece is
        // wider than the frame.
        float maxLui  = khung - rongCatch, maxLai = khung - rongFish;

        // Cá đổi chỗ theo nhịp, bơi đi bằng tốc độ hữu hạn thay vì nhảy tức thì.
        fishTimer -= Time.deltaTime;
        if (fishTimer <= 0f)
        {
            // Example: with caBoiXaToiDa 450 and caX 200, the raw target falls in −250..650 and is
            // then clamped into 0..maxLai.
            fishTargetX = (caBoiXaToiDa > 0f)
                ? Mathf.Clamp(caX + Random.Range(-caBoiXaToiDa, caBoiXaToiDa), 0f, Mathf.Max(0f, maxLai))
                : Random.Range(0f, Mathf.Max(0f, maxLai)); // Bơi tới chỗ bất kỳ trên khung
            fishTimer = Random.Range(caDoiHuong.x, caDoiHuong.y);
        }
        // MoveTowards caps each step at tocDoBoiCa × deltaTime, about 4.8px per frame at 290px/s
        // and 60fps, so the fish glides rather than jumps.
        caX = Mathf.Clamp(Mathf.MoveTowards(caX, fishTargetX, tocDoBoiCa * Time.deltaTime), 0f, Mathf.Max(0f, maxLai));
        DatX(tensionFishIcon, caX);

        // Giữ chuột hoặc chạm màn hình thì lưới chạy sang phải, nhả thì tụt về trái.
        bool giu = Input.GetMouseButton(0) || Input.touchCount > 0;
        luoiX += (giu ? tocDoGiuLuoi : -tocDoNhaLuoi) * Time.deltaTime;
        luoiX = Mathf.Clamp(luoiX, 0f, Mathf.Max(0f, maxLui));
        DatX(tensionCatchArea, luoiX);

        // Cá bắt trúng khi tâm icon nằm trong lưới
        float caTam = caX + rongFish / 2f;
        bool chongTrung = caTam >= luoiX && caTam <= luoiX + rongCatch;

        tensionProgress += (chongTrung ? tienDoTrung : -tienDoTruot) * Time.deltaTime;
        tensionProgress = Mathf.Clamp(tensionProgress, 0f, 100f);

        if (tensionProgressSlider != null) tensionProgressSlider.value = tensionProgress;

        // Progress is clamped first, so reaching exactly 100 or exactly 0 ends the round.
        if (tensionProgress >= 100f)
        {
            WinMinigame();
        }
        else if (tensionProgress <= 0f)
        {
            LoseMinigame("Cá đã sổng mất do thanh lực cạn kiệt!");
        }
    }

    /// <summary>
    /// The mouse position is read first and then replaced by the first touch's position whenever a
    /// touch exists.
    /// </summary>
    private void HandleSwipeInput()
    {
        if (Input.GetMouseButtonDown(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
        {
            isSwiping = true;
            swipeStartPos = Input.mousePosition;
            if (Input.touchCount > 0) swipeStartPos = Input.GetTouch(0).position;
        }

        if (isSwiping)
        {
            if (Input.GetMouseButtonUp(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Ended))
            {
                isSwiping = false;
                Vector2 swipeEndPos = Input.mousePosition;
                if (Input.touchCount > 0) swipeEndPos = Input.GetTouch(0).position;

                Vector2 diff = swipeEndPos - swipeStartPos;
                // The larger axis decides the direction; when |x| equals |y| the swipe counts as
                // vertical.
                if (diff.magnitude > 50f) // ngưỡng 50px mới tính là vuốt
                {
                    if (Mathf.Abs(diff.x) > Mathf.Abs(diff.y))
                    {
                        if (diff.x > 0) ProcessInput(3); else ProcessInput(2);
                    }
                    else if (diff.y > 0) ProcessInput(0);
                    else ProcessInput(1);
                }
            }
        }
    }

    /// <summary>
    /// A wrong direction loses at once; a correct one turns its arrow colorCorrect and plays a tick
    /// whose pitch rises 0.06 per position, so the fifth arrow (index 4) plays at 1.24.
    /// </summary>
    private void ProcessInput(int inputDir)
    {
        if (currentSequence[currentIndex] == inputDir)
        {
            if (currentIndex < arrowImages.Length && arrowImages[currentIndex] != null)
                arrowImages[currentIndex].color = colorCorrect;

            // Audition-style: cao độ nốt tăng theo vị trí trong lượt.
            GameAudioManager.Play("fish_tick", 1f, 1f + 0.06f * currentIndex);

            currentIndex++;

            // Finishing a sequence counts one round, then either wins or builds a fresh sequence
            // while the same countdown keeps running.
            if (currentIndex >= currentSequence.Count)
            {
                luotMuiTen++;
                if (luotMuiTen >= soLuotMuiTen)
                {
                    WinMinigame();
                }
                else
                {
                    TaoLuotMuiTen();
                }
            }
        }
        else
        {
            LoseMinigame();
        }
    }

    /// <summary>
    /// isPlaying is cleared first so Update stops before the object is deactivated and the result
    /// is reported.
    /// </summary>
    private void WinMinigame()
    {
        isPlaying = false;
        if (minigamePanel != null) minigamePanel.SetActive(false);
        if (tensionPanel != null) tensionPanel.SetActive(false);
        gameObject.SetActive(false); // Tắt mình

        Debug.Log("Bắt cá thành công!");
        NotifyFishingResult(true);
    }

    /// <summary>
    /// Uses the wrong-arrow message by default; the timeout and empty-bar paths pass their own
    /// messages.
    /// </summary>
    private void LoseMinigame(string message = "Bấm sai rồi! Cá đã sổng mất!")
    {
        isPlaying = false;
        if (minigamePanel != null) minigamePanel.SetActive(false);
        if (tensionPanel != null) tensionPanel.SetActive(false);
        gameObject.SetActive(false); // Tắt mình

        Debug.Log(message);
        NotifyFishingResult(false);
    }

    /// <summary>Minigame đang diễn ra hay không.</summary>
    public bool DangChoi => isPlaying;

    /// <summary>Kết thúc ván đang chơi từ bên ngoài, thắng hoặc thua.</summary>
    public void BotKetThuc(bool thang)
    {
        // Ignored when no round is running, so a finished round cannot report a second result.
        if (!isPlaying) return;
        if (thang) WinMinigame();
        else LoseMinigame();
    }

    /// <summary>
    /// Reports nothing when PlayerStats.Instance or its PlayerFishing component is missing.
    /// </summary>
    private void NotifyFishingResult(bool win)
    {
        if (PlayerStats.Instance == null) return;
        var fishing = PlayerStats.Instance.GetComponent<PlayerFishing>();
        if (fishing != null)
        {
            fishing.NotifyMinigameResult(win);
        }
    }
}

/// <summary>
/// Serializable so entries can be edited in the normalTrapDrops and vipTrapDrops lists in the
/// Inspector.
/// </summary>
[System.Serializable]
public class FishDrop
{
    public ItemData fishItem;
    [Tooltip("Tỉ lệ rớt (Ví dụ: 30 = 30%)")]
    public float dropRate;
}
