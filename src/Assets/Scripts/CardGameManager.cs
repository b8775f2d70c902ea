using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Quản lý Game Bài chơi với NPC.
/// - Tiền cược được báo kết quả qua PrisonWardenNPC khi ván kết thúc hoặc khi người chơi đóng bàn.
/// - Luật 21 điểm: lá tấn công cộng điểm, lá phòng thủ trừ điểm (không xuống dưới 0),
/// lá phép có hiệu ứng đặc biệt (bỏ lượt, ép đánh 2 lá, đặt tổng 21, xoá điểm về 0).
/// </summary>
public class CardGameManager : MonoBehaviour, IHuongDanTheBai
{
    public static CardGameManager Instance;

    [Header("Card Configuration")]
    public List<CardData> cardDatabase;

    [Header("UI References")]
    public GameObject cardGamePanel;
    public TextMeshProUGUI txtCenterScore;
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtDeckCount;
    public Button[] btnHandCards; // 5 nút bài ở bàn tay người chơi
    public Button btnCloseGame; // Nút rời bàn / Nhận thưởng

    [Header("Animation & Visuals")]
    public RectTransform centerPlayArea; // Vị trí trung tâm bàn bài
    public RectTransform deckArea; // Vị trí chồng bài (góc bàn bài)
    public float cardFlyDuration = 0.5f;
    public Image imgPlayedCard; // Ô hiển thị lá bài vừa bị đánh xuống bàn
    public RectTransform[] npcHandSlots; // 5 vị trí bài ở bàn tay đối thủ NPC (hiển thị mặt sau úp)
    public Sprite cardBackSprite; // Mặt sau của lá bài sấp úp xuống bàn

    private List<CardData> deck = new List<CardData>();
    private List<CardData> playerHand = new List<CardData>();
    private List<CardData> npcHand = new List<CardData>();
    private int currentScore = 0;
    private bool isPlayerTurn = true;
    private bool isAnimating = false;

    private int cardsPlayedThisTurn = 0;
    private int cardsToPlayThisTurn = 1; // Mặc định mỗi lượt chỉ đánh 1 lá
    private int currentBetAmount = 0;
    private PrisonWardenNPC currentWarden;

    private void Awake()
    {
        // Only the first instance is kept in Instance; later copies are destroyed.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        // The panel stays hidden until StartGame.
        cardGamePanel.SetActive(false);

        // Gắn sự kiện bấm nút cho 5 lá bài trên tay người chơi
        for (int i = 0; i < btnHandCards.Length; i++)
        {
            // A for loop shares one variable across iterations, so without this copy every button
            // would call OnPlayerPlayCard with the final value.
            int index = i;
            btnHandCards[i].onClick.AddListener(() =>
            {
                OnPlayerPlayCard(index);
            });
        }

        // Gắn sự kiện bấm nút Nhận Thưởng / Đóng bàn
        btnCloseGame.onClick.AddListener(ForceQuitGame);
    }

    // Cờ chống báo kết quả 2 lần nếu bấm Nút Đóng bàn cuối ván
    private bool quitReported = false;

    /// <summary>
    /// Bắt đầu một ván bài.
    /// </summary>
    public void StartGame(int betAmount, PrisonWardenNPC warden)
    {
        currentBetAmount = betAmount;
        currentWarden = warden;
        // Reset per game so the quit check can report this game's result.
        quitReported = false; // Reset cờ chờ nhận thưởng

        cardGamePanel.SetActive(true);
        btnCloseGame.gameObject.SetActive(true);
        InitializeDeck();
        ShuffleDeck();

        // Chia mỗi bên 5 lá bài
        playerHand.Clear();
        npcHand.Clear();

        // Dealt alternately, ten cards in all.
        for (int i = 0; i < 5; i++)
        {
            playerHand.Add(DrawCard());
            npcHand.Add(DrawCard());
        }

        currentScore = 0;
        isPlayerTurn = true;
        cardsToPlayThisTurn = 1;
        cardsPlayedThisTurn = 0;

        // Gán mặt sau cho các ô bài trên tay NPC và chồng bài
        DatMatSau();
        // Hidden until the first card lands.
        if (imgPlayedCard != null) imgPlayedCard.gameObject.SetActive(false);

        UpdateUI();
        txtStatus.text = "Lượt của bạn! Hãy đánh 1 lá bài.";
    }

    /// <summary>
    /// Thiết lập mặt sau cho các ô bài trên tay NPC và chồng bài ở sân.
    /// </summary>
    private void DatMatSau()
    {
        // Without a back sprite the slots keep whatever image they already have.
        if (cardBackSprite == null) return;

        // Gán mặt sau cho tay NPC
        if (npcHandSlots != null)
        {
            foreach (RectTransform slot in npcHandSlots)
            {
                GanMatSau(slot);
            }
        }

        // Gán mặt sau cho chồng bài (Deck Area)
        GanMatSau(deckArea);
    }

    /// <summary>
    /// Hàm phụ trợ gán mặt sau cho một RectTransform.
    /// </summary>
    private void GanMatSau(RectTransform o)
    {
        // Missing slots or slots without an Image are skipped.
        Image img = o != null ? o.GetComponent<Image>() : null;
        if (img == null) return;
        img.sprite = cardBackSprite;
        img.preserveAspect = true;
    }

    /// <summary>
    /// Tạo bộ bài: lấy theo cardDatabase (nếu có điền trong Inspector) hoặc tự tạo bộ bài chuẩn bằng code.
    /// </summary>
    private void InitializeDeck()
    {
        deck.Clear();
        if (cardDatabase != null && cardDatabase.Count > 0)
        {
            foreach (CardData sample in cardDatabase)
            {
                // Each copy is a new CardData with quantity 1; a sample with quantity 0 or less
                // adds nothing.
                for (int i = 0; i < sample.quantity; i++)
                {
                    deck.Add(new CardData
                    {
                        type = sample.type,
                        cardName = sample.cardName,
                        quantity = 1,
                        description = sample.description,
                        icon = sample.icon
                    });
                }
            }
        }
        else
        {
            // FALLBACK: tự dựng bộ bài chuẩn bằng code để bộ bài không bị trống.
            Debug.LogWarning("[CardGame] Card Database trong Inspector đang TRỐNG! Đang dùng bộ bài chuẩn 40 lá dựng sẵn bằng code. Muốn có ảnh minh hoạ cho từng lá thì điền danh sách trong Inspector.");
            BuildDefaultDeck();
        }
    }

    // =====================================================================
    // Hướng dẫn cho UI chung
    // =====================================================================
    public string TieuDeHuongDan
    {
        get { return "Hướng dẫn — Chơi Bài"; }
    }

    public string LuatChoi
    {
        get
        {
            return "<b>Mục tiêu:</b> đừng để mình là người làm tổng điểm giữa bàn VƯỢT 21.\n\n" +
                   "• Mỗi bên cầm 5 lá. Lần lượt đánh 1 lá, đánh xong tự bốc bù.\n" +
                   "• Lá <color=#FF8A80>ĐỎ</color> cộng điểm, lá <color=#9ED8FF>XANH</color> trừ điểm (không xuống dưới 0). Số trên góc lá là số điểm.\n" +
                   "• Lá <color=#C8A8FF>TÍM</color> là phép — xem bảng bên phải.\n" +
                   "• Ai đánh xong mà tổng VƯỢT 21 thì THUA ngay. Bị Ép Uống thì chỉ tính sau khi đánh đủ 2 lá.\n\n" +
                   "<b>Mẹo:</b> khi điểm đã sát 21, hãy giữ lại lá xanh và lá phép để thoát thân.";
        }
    }

    /// <summary>
    /// Mỗi loại bài: giá trị điểm + số lá mặc định. Dùng chung cho luật chơi VÀ bảng hướng dẫn,
    /// để hướng dẫn luôn khớp với những gì đang diễn ra trong game.
    /// </summary>
    public struct LaChuan
    {
        public CardType loai;
        public int soLa;
        public string ten;
        public string moTa;
        public LaChuan(CardType loai, int soLa, string ten, string moTa)
        {
            this.loai = loai; this.soLa = soLa; this.ten = ten; this.moTa = moTa;
        }
    }

    /// <summary>
    /// The default deck and the guide both read this table, but point values come from
    /// GetCardValue, so editing a name or description here does not change scoring. The counts sum
    /// to 46 cards.
    /// </summary>
    public static readonly LaChuan[] BO_BAI_CHUAN = new LaChuan[]
    {
        new LaChuan(CardType.Attack1,        5, "Dân Quân +1",     "Cộng 1 điểm vào giữa bàn."),
        new LaChuan(CardType.Attack2,        6, "Dân Quân +2",     "Cộng 2 điểm vào giữa bàn."),
        new LaChuan(CardType.Attack3,        7, "Dân Quân +3",     "Cộng 3 điểm vào giữa bàn."),
        new LaChuan(CardType.Attack5,        7, "Kỵ Sĩ +5",        "Cộng 5 điểm, đẩy đối thủ tới gần mốc 21."),
        new LaChuan(CardType.Attack10,       5, "Cự Thạch +10",    "Cộng 10 điểm, ép đối thủ vào cửa tử."),
        new LaChuan(CardType.Defense0,       3, "Khiên Đỡ",        "Điểm giữ nguyên, coi như qua lượt an toàn."),
        new LaChuan(CardType.DefenseMinus5,  4, "Bình Máu -5",     "Trừ 5 điểm ở giữa bàn."),
        new LaChuan(CardType.DefenseMinus10, 3, "Linh Mục -10",    "Trừ 10 điểm, cứu cánh khi điểm đã sát 21."),
        new LaChuan(CardType.MagicSkip,      2, "Bỏ Lượt",         "Điểm không đổi, chuyển lượt ngay cho đối thủ."),
        new LaChuan(CardType.MagicDraw2,     2, "Ép Uống",         "Đối thủ lượt sau phải đánh liên tiếp 2 lá."),
        new LaChuan(CardType.MagicSet21,     1, "Thiết Lập 21",    "Điểm giữa bàn lập tức thành 21, đối thủ phải có lá trừ mới sống."),
        new LaChuan(CardType.MagicReshuffle, 1, "Hồi Sinh",        "Xoá điểm giữa bàn về 0, cứu cả hai bên."),
    };

    public List<DongHuongDan> DanhSachLa()
    {
        List<DongHuongDan> ds = new List<DongHuongDan>();
        // Ưu tiên số lá theo Inspector (nếu đã chỉnh), nếu không thì theo bộ chuẩn.
        for (int i = 0; i < BO_BAI_CHUAN.Length; i++)
        {
            LaChuan la = BO_BAI_CHUAN[i];
            // Find takes the first Inspector entry of each type; Inspector types absent from this
            // table are not listed.
            CardData mauInspector = cardDatabase != null ? cardDatabase.Find(c => c.type == la.loai) : null;
            int soLa = mauInspector != null ? mauInspector.quantity : la.soLa;
            ds.Add(new DongHuongDan(
                mauInspector != null ? mauInspector.icon : null,
                string.Format("{0}   <size=75%>({1} lá)</size>", la.ten, soLa),
                mauInspector != null && !string.IsNullOrEmpty(mauInspector.description) ? mauInspector.description : la.moTa));
        }
        return ds;
    }

    private void BuildDefaultDeck()
    {
        foreach (LaChuan la in BO_BAI_CHUAN)
            AddDefaultCards(la.loai, la.soLa, la.ten, la.moTa);
    }

    private void AddDefaultCards(CardType type, int count, string name, string desc)
    {
        for (int i = 0; i < count; i++)
        {
            deck.Add(new CardData
            {
                type = type,
                cardName = name,
                quantity = 1,
                description = desc
            });
        }
    }

    private void ShuffleDeck()
    {
        for (int i = 0; i < deck.Count; i++)
        {
            CardData temp = deck[i];
            // Random.Range with ints excludes the upper bound, so the swap partner lies in
            // i..Count-1, including i itself.
            int randomIndex = Random.Range(i, deck.Count);
            deck[i] = deck[randomIndex];
            deck[randomIndex] = temp;
        }
    }

    private CardData DrawCard()
    {
        if (deck.Count == 0)
        {
            // The rebuilt deck holds every card again, including those now in either hand.
            InitializeDeck();
            ShuffleDeck();
        }
        CardData card = deck[0];
        deck.RemoveAt(0);
        return card;
    }

    private void UpdateUI()
    {
        txtCenterScore.text = currentScore.ToString();
        txtDeckCount.text = "Bài dư: " + deck.Count;

        // Cập nhật 5 nút bài trên bàn tay người chơi
        for (int i = 0; i < btnHandCards.Length; i++)
        {
            if (i < playerHand.Count)
            {
                btnHandCards[i].gameObject.SetActive(true);
                bool hasArt = playerHand[i].icon != null;
                // Nếu lá có ảnh minh hoạ thì ẩn chữ cho thẻ sạch, KHÔNG thì hiện chữ làm dự phòng.
                TextMeshProUGUI card = btnHandCards[i].GetComponentInChildren<TextMeshProUGUI>();
                // Art hides the name; without art the name is the only label.
                if (card != null) card.text = hasArt ? "" : playerHand[i].cardName;

                Image btnImg = btnHandCards[i].GetComponent<Image>();
                if (btnImg != null && hasArt)
                {
                    btnImg.sprite = playerHand[i].icon;
                    btnImg.preserveAspect = true;
                }

                btnHandCards[i].interactable = isPlayerTurn;
            }
            else
            {
                btnHandCards[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Gọi khi người chơi bấm lên lá bài trên bàn tay.
    /// </summary>
    private void OnPlayerPlayCard(int index)
    {
        // Ignores clicks off-turn, during an animation, or on an index beyond the hand.
        if (!isPlayerTurn || isAnimating || index >= playerHand.Count) return;
        CardData card = playerHand[index];

        // Loại bỏ lá bài khỏi tay và bốc bù ngay lập tức để game luôn đủ 5 lá
        playerHand.RemoveAt(index);
        // Drawing right away keeps the hand at five; DrawCard never fails because it rebuilds the
        // deck when empty.
        playerHand.Add(DrawCard());

        // Ẩn slot của lá bốc bù trong lúc animation bay
        // Phải ẩn thủ công vì UpdateUI gọi sau khi lá bài đánh ra bay xong.
        int newSlotIndex = playerHand.Count - 1;
        // Hidden by hand because UpdateUI only runs after the played card has flown; otherwise the
        // replacement would show before its draw animation.
        btnHandCards[newSlotIndex].gameObject.SetActive(false);

        // The clicked button still sits at this index, so the flyer starts where the card was.
        RectTransform startRect = btnHandCards[index].GetComponent<RectTransform>();

        // Chạy animation đánh bài
        StartCoroutine(PlayCardRoutine(card, true, startRect));
    }

    /// <summary>
    /// Coroutine đánh bài: lá bài bay ra giữa bàn, áp dụng hiệu ứng, rồi lá bốc bù bay từ chồng bài về tay.
    /// </summary>
    private IEnumerator PlayCardRoutine(CardData card, bool byPlayer, RectTransform startRect)
    {
        isAnimating = true;

        // If any of these three is missing the play animation is skipped and the effect applies at
        // once; the back sprite is required even for the player's face-up card.
        if (startRect != null && centerPlayArea != null && cardBackSprite != null)
        {
            yield return StartCoroutine(AnimateCardPlayCoroutine(startRect, card.icon, !byPlayer));
        }

        // The score changes when the card lands, not when it is clicked.
        bool isGameOver = ApplyCardEffectLogic(card, byPlayer);

        if (!isGameOver)
        {
            if (deckArea != null)
            {
                // The replacement card is always last because the played card was removed before
                // the draw was appended, so Count - 1 is the slot to fly into. For the NPC,
                // npcHandSlots needs at least as many entries as the hand.
                int newCardIndex = byPlayer ? playerHand.Count - 1 : npcHand.Count - 1;
                RectTransform endRect = byPlayer ? btnHandCards[newCardIndex].GetComponent<RectTransform>() : npcHandSlots[newCardIndex];
                CardData newCard = byPlayer ? playerHand[newCardIndex] : npcHand[newCardIndex];

                // Ẩn sẵn slot đích để lá bài không hiện ra trước khi thẻ bay tới chỗ
                if (byPlayer)
                {
                    // UpdateUI re-enables hand slots, so only this zero alpha keeps the slot
                    // invisible until the flyer arrives.
                    btnHandCards[newCardIndex].GetComponent<Image>().color = new Color(1, 1, 1, 0);
                }
                else
                {
                    npcHandSlots[newCardIndex].GetComponent<Image>().color = new Color(1, 1, 1, 0);
                }

                UpdateUI(); // Cập nhật điểm và bài trên tay

                yield return StartCoroutine(AnimateCardDrawCoroutine(endRect, newCard.icon, !byPlayer));

                // Hiện lại ô bài đích sau khi bay tới chỗ
                if (byPlayer)
                {
                    btnHandCards[newCardIndex].GetComponent<Image>().color = Color.white;
                }
                else
                {
                    npcHandSlots[newCardIndex].GetComponent<Image>().color = Color.white;
                }
            }
        }

        // Cleared before HandleNextTurn so the buttons PassTurn re-enables accept clicks.
        isAnimating = false;
        // On game over no turn passes; EndGame has already set isPlayerTurn to false.
        if (!isGameOver)
        {
            HandleNextTurn(card, byPlayer);
        }
    }

    /// <summary>
    /// Animation đánh bài: lá bài bay từ tay ra giữa bàn; lá của NPC úp mặt và được lật giữa chừng.
    /// </summary>
    private IEnumerator AnimateCardPlayCoroutine(RectTransform startTransform, Sprite faceSprite, bool isNPC)
    {
        GameAudioManager.Play("card_flip");
        
        // Tạo lá bài bay
        GameObject flyObj = new GameObject("FlyingCard");
        flyObj.transform.SetParent(cardGamePanel.transform, false);

        Image flyImg = flyObj.AddComponent<Image>();
        // NPC cards fly face-down and flip at halfway; player cards are face-up from the start.
        flyImg.sprite = isNPC ? cardBackSprite : faceSprite;
        flyImg.preserveAspect = true;

        RectTransform flyRect = flyObj.GetComponent<RectTransform>();
        flyRect.sizeDelta = startTransform.rect.size;
        flyRect.position = startTransform.position;

        Vector3 startPos = flyRect.position;
        Vector3 endPos = centerPlayArea.position;

        float elapsed = 0f;
        bool flipped = !isNPC; // Player đánh thì lật sẵn mặt ngay từ lúc bay ra khỏi tay

        // A zero or negative duration skips the loop and the card jumps to the end state. On the
        // last frame t can pass 1; Vector3.Lerp and Mathf.Lerp clamp it.
        while (elapsed < cardFlyDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / cardFlyDuration;

            // Nội suy bay cung tròn
            Vector3 nextPos = Vector3.Lerp(startPos, endPos, t);
            // Lift peaks at 150 at t = 0.5; at t = 0.25 it is about 106.
            nextPos.y += Mathf.Sin(t * Mathf.PI) * 150f; // Nhấc cao khỏi mặt bàn khi bay
            flyRect.position = nextPos;

            // Quay một vòng 360 độ trên không
            flyRect.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(0f, 360f, t));

            // Lật mặt giữa chừng (chỉ NPC đánh ra mới úp mặt)
            if (isNPC && !flipped && t >= 0.5f)
            {
                flyImg.sprite = faceSprite;
                flipped = true;
            }

            yield return null;
        }

        // Chạm bàn: hiển thị lá vừa đánh ở giữa bàn
        if (imgPlayedCard != null)
        {
            imgPlayedCard.sprite = faceSprite;
            imgPlayedCard.preserveAspect = true;
            imgPlayedCard.gameObject.SetActive(true);
        }

        // The played card stays visible through imgPlayedCard after the flyer is removed.
        Destroy(flyObj);
    }

    /// <summary>
    /// Animation bốc bài: lá bài bay từ chồng bài về tay; lá của người chơi được lật mặt giữa chừng.
    /// </summary>
    private IEnumerator AnimateCardDrawCoroutine(RectTransform targetTransform, Sprite faceSprite, bool isNPC)
    {
        GameAudioManager.Play("card_flip");
        GameObject flyObj = new GameObject("FlyingCardDraw");
        flyObj.transform.SetParent(cardGamePanel.transform, false);

        Image flyImg = flyObj.AddComponent<Image>();
        flyImg.sprite = cardBackSprite; // Lúc bắt đầu bay lá bài úp mặt
        flyImg.preserveAspect = true;

        RectTransform flyRect = flyObj.GetComponent<RectTransform>();
        flyRect.sizeDelta = targetTransform.rect.size;
        flyRect.position = deckArea.position;

        Vector3 startPos = flyRect.position;
        Vector3 endPos = targetTransform.position;

        float elapsed = 0f;
        // Starting as flipped for the NPC means its drawn card never shows its face.
        bool flipped = isNPC;

        while (elapsed < cardFlyDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / cardFlyDuration;

            Vector3 nextPos = Vector3.Lerp(startPos, endPos, t);
            nextPos.y += Mathf.Sin(t * Mathf.PI) * 100f;
            flyRect.position = nextPos;

            flyRect.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(0f, 180f, t));

            // Lá bốc cho người chơi: lật mặt giữa chừng
            if (!isNPC && !flipped && t >= 0.5f)
            {
                flyImg.sprite = faceSprite;
                flipped = true;
            }

            yield return null;
        }

        Destroy(flyObj);
    }

    /// <summary>
    /// Giá trị điểm của lá bài:
    /// atk1 = 1, atk2 = 2, atk3 = 3, atk5 = 5, atk10 = 10, def0 = 0, def5 = -5, def10 = -10.
    /// Lá phép trả 0, hiệu ứng được xử lý riêng.
    /// </summary>
    private int GetCardValue(CardType type)
    {
        switch (type)
        {
            case CardType.Attack1: return 1;
            case CardType.Attack2: return 2;
            case CardType.Attack3: return 3;
            case CardType.Attack5: return 5;
            case CardType.Attack10: return 10;
            case CardType.DefenseMinus5: return -5;
            case CardType.DefenseMinus10: return -10;
            // Defense0 and every magic card score 0. MagicDraw2 has no case in
            // ApplyCardEffectLogic and only changes the next quota.
            default: return 0;
        }
    }

    /// <summary>
    /// Áp dụng hiệu ứng của lá bài lên bàn. Trả true nếu ván bài kết thúc.
    /// </summary>
    private bool ApplyCardEffectLogic(CardData card, bool byPlayer)
    {
        // Counted before the effect so MagicSkip can overwrite the count.
        cardsPlayedThisTurn++;
        string actor = byPlayer ? "Bạn" : "NPC";
        txtStatus.text = actor + " đánh lá: " + card.cardName + "!";

        switch (card.type)
        {
            case CardType.Attack1:
            case CardType.Attack2:
            case CardType.Attack3:
            case CardType.Attack5:
            case CardType.Attack10:
                currentScore += GetCardValue(card.type);
                break;

            case CardType.Defense0:
            case CardType.DefenseMinus5:
            case CardType.DefenseMinus10:
                currentScore += GetCardValue(card.type);
                // Example: score 3 and a -5 card give 0, not -2.
                if (currentScore < 0) currentScore = 0;
                break;

            case CardType.MagicSkip:
                // Bỏ lượt: kết thúc lượt ngay.
                cardsPlayedThisTurn = cardsToPlayThisTurn;
                break;

            case CardType.MagicSet21:
                // 21 is not over the limit, so this never loses by itself; the next side then
                // needs a card that keeps the total at or below 21.
                currentScore = 21;
                break;

            case CardType.MagicReshuffle:
                currentScore = 0;
                break;
        }

        UpdateUI();

        // The bust check waits until the turn's quota is met, so under Ép Uống a total over 21
        // after the first card is forgiven if the second brings it back. Example: score 18, +5
        // gives 23 with no loss, then -5 gives 18 and play goes on. The loser is the side that
        // just played, hence EndGame(!byPlayer).
        if (cardsPlayedThisTurn >= cardsToPlayThisTurn && currentScore > 21)
        {
            EndGame(!byPlayer);
            return true;
        }

        return false;
    }

    private void HandleNextTurn(CardData card, bool byPlayer)
    {
        string actor = byPlayer ? "Bạn" : "NPC";
        // Only the card that completes the turn sets the next quota, so Ép Uống forces two cards
        // only when it is that card.
        if (cardsPlayedThisTurn >= cardsToPlayThisTurn)
        {
            // Ép Uống: đối thủ lượt sau phải đánh 2 lá.
            if (card.type == CardType.MagicDraw2)
            {
                PassTurn(!byPlayer, 2);
            }
            else
            {
                PassTurn(!byPlayer, 1);
            }
        }
        else
        {
            txtStatus.text += "\n" + actor + " bị dính Ép Uống! Phải đánh thêm 1 lá nữa!";
            if (!byPlayer)
            {
                StartCoroutine(NPCTurnRoutine());
            }
        }
    }

    private void PassTurn(bool toPlayer, int cardsToPlay)
    {
        isPlayerTurn = toPlayer;
        cardsToPlayThisTurn = cardsToPlay;
        cardsPlayedThisTurn = 0;

        string nextActorName = isPlayerTurn ? "Bạn" : "NPC";
        string extra = cardsToPlay > 1 ? " (Phải đánh " + cardsToPlay + " lá!)" : "";
        txtStatus.text += "\nTới lượt " + nextActorName + extra;
        UpdateUI();

        if (!isPlayerTurn)
        {
            StartCoroutine(NPCTurnRoutine());
        }
    }

    /// <summary>
    /// AI NPC chơi bài:
    /// - Nếu score < 15: ưu tiên bài tấn công lớn nhất trên tay (10, 5, 3, 2, 1).
    /// - Nếu score từ 15 đến 21:
    ///   + Nếu score + 5 <= 21 và có bài +5: đánh +5.
    ///   + Nếu score + 3 <= 21 và có bài +3: đánh +3.
    ///   + Không thì ưu tiên -10, -5, khiên 0, bỏ lượt, hồi sinh, thiết lập 21.
    /// - Nếu score > 21: ưu tiên -10, -5 hoặc hồi sinh.
    /// - Không tìm được lá phù hợp thì đánh lá đầu tiên.
    /// </summary>
    private IEnumerator NPCTurnRoutine()
    {
        // The pause lets the player read the status line before the NPC moves.
        yield return new WaitForSeconds(1f);
        int chosenIndex = 0; // Mặc định đánh lá đầu tiên.

        if (currentScore < 15)
        {
            // Ưu tiên cộng điểm tấn công từ cao xuống thấp
            chosenIndex = FindCardIndex(CardType.Attack10, CardType.Attack5, CardType.Attack3, CardType.Attack2, CardType.Attack1);
        }
        else if (currentScore >= 15 && currentScore <= 21)
        {
            // Gần 21: chỉ cộng khi còn an toàn, không thì đánh lá trừ điểm hoặc lá phép
            if (currentScore + 5 <= 21 && HasCard(CardType.Attack5))
            {
                // +5 is only chosen at 15 or 16 and +3 only up to 18; at 19 neither applies and
                // the NPC looks for a lowering or magic card.
                chosenIndex = GetCardIndex(CardType.Attack5);
            }
            else if (currentScore + 3 <= 21 && HasCard(CardType.Attack3))
            {
                chosenIndex = GetCardIndex(CardType.Attack3);
            }
            else
            {
                chosenIndex = FindCardIndex(CardType.DefenseMinus10, CardType.DefenseMinus5, CardType.Defense0, CardType.MagicSkip, CardType.MagicReshuffle, CardType.MagicSet21);
            }
        }
        else if (currentScore > 21)
        {
            // Đã vượt 21: đánh lá trừ điểm hoặc hồi sinh
            chosenIndex = FindCardIndex(CardType.DefenseMinus10, CardType.DefenseMinus5, CardType.MagicReshuffle);
        }

        // With no match the first card is played, even if it pushes the score past 21.
        if (chosenIndex == -1) chosenIndex = 0; // Không tìm thấy thì đánh lá đầu tiên

        CardData card = npcHand[chosenIndex];
        npcHand.RemoveAt(chosenIndex);
        npcHand.Add(DrawCard());

        RectTransform startRect = null;
        // With no matching slot the start rect stays null and PlayCardRoutine skips the play
        // animation.
        if (npcHandSlots != null && chosenIndex < npcHandSlots.Length)
        {
            startRect = npcHandSlots[chosenIndex];
        }

        // Not yielded: this routine ends here and PlayCardRoutine carries the turn on.
        StartCoroutine(PlayCardRoutine(card, false, startRect));
    }

    private bool HasCard(CardType type)
    {
        foreach (var c in npcHand)
        {
            if (c.type == type) return true;
        }
        return false;
    }

    private int GetCardIndex(CardType type)
    {
        for (int i = 0; i < npcHand.Count; i++)
        {
            if (npcHand[i].type == type)
            {
                return i;
            }
        }
        return -1;
    }

    private int FindCardIndex(params CardType[] priorities)
    {
        foreach (CardType type in priorities)
        {
            int index = GetCardIndex(type);
            if (index != -1)
            {
                return index;
            }
        }
        return -1;
    }

    private void EndGame(bool playerWon)
    {
        GameAudioManager.Play(playerWon ? "win" : "lose");
        // With the turn flag false, UpdateUI disables every hand button.
        isPlayerTurn = false;
        UpdateUI();

        // LUÔN hiện nút để Player có thể rời ván bài
        btnCloseGame.gameObject.SetActive(true);

        if (playerWon)
        {
            // Trường hợp THẮNG: báo thưởng
            txtStatus.text = "<color=green>BÙM! NPC đã vượt quá 21 điểm! BẠN THẮNG!</color>";
            if (currentWarden != null)
            {
                currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, true, null);
                // Set only when a report was actually sent; with no warden nothing is reported
                // here or in ForceQuitGame.
                quitReported = true; // Đánh dấu đã báo kết quả để ForceQuitGame không báo lại
            }
        }
        else
        {
            // Trường hợp THUA
            txtStatus.text = "<color=red>BÙM! Bạn đã vượt quá 21 điểm! BẠN THUA!</color>";
            if (currentWarden != null)
            {
                currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, false, null);
                quitReported = true; // Đánh dấu đã báo kết quả để ForceQuitGame không báo lại
            }
        }
    }

    private void ForceQuitGame()
    {
        // This halts any flight or pending NPC turn mid-way, which can leave a flyer and a hidden
        // slot behind.
        StopAllCoroutines();
        // Dừng giữa animation: bỏ lá bài đang bay, hiện lại ô bài đang ẩn chờ lá bốc bù
        if (isAnimating)
        {
            foreach (Transform t in cardGamePanel.transform)
                if (t.name.StartsWith("FlyingCard")) Destroy(t.gameObject);
            // The hidden slot is the last one of whoever's turn it is; with no deckArea the draw
            // animation never runs and nothing was made transparent.
            Image o = deckArea == null ? null : isPlayerTurn ? btnHandCards[playerHand.Count - 1].GetComponent<Image>() : npcHandSlots[npcHand.Count - 1].GetComponent<Image>();
            if (o != null) o.color = Color.white;
        }
        isAnimating = false;
        if (cardGamePanel != null) cardGamePanel.SetActive(false);

        // Nếu đóng bàn khi chưa báo kết quả thì báo thua
        if (!quitReported && currentWarden != null && PlayerStats.Instance != null)
        {
            currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, false, null);
        }
        // Set every time so a second press never reports again.
        quitReported = true;
    }
}
