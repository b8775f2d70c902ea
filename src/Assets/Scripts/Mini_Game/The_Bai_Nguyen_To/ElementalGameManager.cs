/*
 * Runs a two-player card duel between the player and an NPC inside one UI panel, with 50 HP per
 * side and a shared damage pool that grows or shrinks as element and magic cards are played.
 * StartGame builds and shuffles the deck, deals five cards to each side and picks a random
 * starter. From then on, player button presses and the NPC coroutine take turns. Each play runs a
 * throw animation, then ProcessCardPlay (which applies the rule and flips isPlayerTurn), then a
 * redraw into the same hand slot, then CheckAndPassTurn. The flags isAnimating, isPlayerTurn and
 * isGameActive gate input, and UpdateUI redraws every widget from the hands, the top card and the
 * pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Board game cạnh tranh hạ gục HP đối thủ bằng bài Nguyên Tố (Lửa, Nước, Sét).
/// Quỹ sát thương (DamagePool) là trụ cột của bàn chơi:
///  - Đánh lá cùng hệ với lá trên bàn (Đồng Hoá): số nào cũng được, quỹ đổi thành số đó.
///  - Đánh lá khác hệ (Đảo Hệ): số phải lớn hơn lá trên bàn; quỹ cộng thêm số đó nhưng bạn cũng chịu phản phệ đúng số đó.
///  - Chịu Đòn: mất toàn bộ quỹ vào máu, bàn xoá trắng.
/// Bài phép đã dùng đi thẳng vào Mộ.
/// </summary>
public class ElementalGameManager : MonoBehaviour, IHuongDanTheBai
{
    /// <summary>
    /// Singleton reference assigned in Awake; a second instance destroys its own GameObject.
    /// </summary>
    public static ElementalGameManager Instance;

    // 3 hệ căn bản của cả bộ bài — dùng lại cho huỷ diệt, hướng dẫn, rải quà sự kiện.
    public static readonly ElementType[] CAC_HE = new ElementType[]
    {
        ElementType.Fire, ElementType.Water, ElementType.Lightning
    };

    /// <summary>
    /// Expected counts of Reflect, Double and Skip cards, shown in the guide when cardDatabase is
    /// empty; they equal the literal loop counts used in TaoBoBaiChuan.
    /// </summary>
    public const int SO_LA_PHAN_DON = 4;
    public const int SO_LA_NHAN_DOI = 3;
    public const int SO_LA_BO_LUOT = 3;

    [Header("UI Panels")]
    public GameObject elementalGamePanel;
    public Button btnCloseGame;

    [Header("Game State UI")]
    public Slider hpSliderPlayer;
    public Slider hpSliderNPC;
    public TextMeshProUGUI txtPlayerHP;
    public TextMeshProUGUI txtNPCHP;
    public TextMeshProUGUI txtDamagePool;
    public TextMeshProUGUI txtTopCard;
    public Image imgTopCard;
    public TextMeshProUGUI txtLog;
    public TextMeshProUGUI txtStatus;

    [Header("Deck Config & UI")]
    public List<ElementalCardData> cardDatabase;
    public Sprite cardBackSprite;
    public TextMeshProUGUI txtDeckCount;
    public GameObject[] npcCardVisuals; // Lá bài úp dưới tay NPC

    [Header("Player Actions")]
    public Button[] btnPlayerCards;
    public Button btnTakeDamage;

    [Header("Animation")]
    public RectTransform deckTransform;
    public RectTransform topCardTransform;

    // --- MVP runtime state ---
    private int playerHP = 50;
    private int npcHP = 50;
    /// <summary>
    /// Draw pile with index 0 as the top card; DrawCard refills it from discardPile when it runs
    /// empty.
    /// </summary>
    private List<ElementalCardData> mainDeck = new List<ElementalCardData>();
    /// <summary>
    /// Graveyard that receives used magic cards and every replaced or cleared top card; DrawCard
    /// recycles it into mainDeck.
    /// </summary>
    private List<ElementalCardData> discardPile = new List<ElementalCardData>();
    private List<ElementalCardData> playerHand = new List<ElementalCardData>();
    private List<ElementalCardData> npcHand = new List<ElementalCardData>();
    private bool isPlayerTurn = true;
    private List<string> matchHistory = new List<string>();

    /// <summary>
    /// True while a throw or deal animation runs; it blocks player clicks, hides the take-damage
    /// button and disables hand buttons.
    /// </summary>
    private bool isAnimating = false;
    /// <summary>
    /// Set by an opening or same-element card, raised by a cross-element card, doubled by Double,
    /// paid in full by whoever takes the hit or is reflected on, and zeroed by ResetBoard.
    /// </summary>
    private int damagePool = 0;
    /// <summary>
    /// Card currently on the board, or null when the board is empty; the next element card is
    /// judged against its element and number.
    /// </summary>
    private ElementalCardData topCard = null;
    
    /// <summary>
    /// Turns false as soon as either HP reaches zero; click handlers and the NPC coroutine check it
    /// before acting.
    /// </summary>
    private bool isGameActive = false;

    // Đặt cược
    private int currentBetAmount = 0;
    private PrisonWardenNPC currentWarden = null;

    // Chống chồng lệnh trả quà khi người chơi bấm "Bỏ Cuộc" (ForceQuitGame) rồi
    // ván cờ cũng tự kết thúc (vào bước CheckWinCondition) — chỉ một bên được nhận quà/phạt.
    private bool quitReported = false;

    /// <summary>
    /// Sets up the singleton, hides the panel and wires every button once; StartGame later shows
    /// the panel again.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
            Destroy(gameObject);
        elementalGamePanel.SetActive(false);
        btnCloseGame.onClick.AddListener(ForceQuitGame); 
        
        btnTakeDamage.onClick.AddListener(OnPlayerTakeDamageAction);
        for(int i = 0; i < btnPlayerCards.Length; i++) {
            // Copies the loop variable so each lambda captures its own slot number instead of the
            // loop's final value.
            int index = i;
            btnPlayerCards[i].onClick.AddListener(() => OnPlayerPlayCard(index));
        }
    }

    // =========================================================================
    // KHỞI TẠO VÁN CỜ
    // =========================================================================
    public void StartGame(int betAmount, PrisonWardenNPC warden)
    {
        // Resets all match state before dealing, so a second StartGame on the same manager starts
        // clean.
        currentBetAmount = betAmount;
        currentWarden = warden;
        // Cleared so the new match may report its result once, whether through the win check or
        // through quitting.
        quitReported = false;
        elementalGamePanel.SetActive(true);
        btnCloseGame.gameObject.SetActive(true);
        
        playerHP = 50;
        npcHP = 50;
        // Slider maximum and value are both set to 50 to match the starting HP; the sliders are
        // optional, hence the null checks.
        if (hpSliderPlayer != null) { hpSliderPlayer.maxValue = 50; hpSliderPlayer.value = 50; }
        if (hpSliderNPC != null) { hpSliderNPC.maxValue = 50; hpSliderNPC.value = 50; }
        damagePool = 0;
        topCard = null;
        isGameActive = true;
        matchHistory.Clear();

        // The deck is rebuilt before dealing; both hands are then cleared, so cards from a
        // previous match are dropped rather than returned to the deck.
        InitializeDeck();
        playerHand.Clear();
        npcHand.Clear();

        // Deals alternately, five cards each, which takes ten cards off the top of the fresh deck.
        for (int i = 0; i < 5; i++)
        {
            playerHand.Add(DrawCard());
            npcHand.Add(DrawCard());
        }

        // Random.value lies in [0, 1], so the player starts only when it exceeds 0.5, which
        // happens about half the time.
        isPlayerTurn = UnityEngine.Random.value > 0.5f;

        // Hiển thị mặt lưng cho bộ bài úp giữa bàn
        Image deckImage = deckTransform != null ? deckTransform.GetComponent<Image>() : null;
        // The centre deck image is set only when both the Image component and the back sprite
        // exist.
        if (deckImage != null && cardBackSprite != null) GanAnh(deckImage, cardBackSprite);

        LogMessage("<color=green>--- ĐẠI CHIẾN NGUYÊN TỐ BẮT ĐẦU ---</color>");
        
        if (isPlayerTurn)
        {
            txtStatus.text = "Lượt của Bạn. Hãy chọn 1 lá bài để mở màn!";
            UpdateUI();
        }
        else
        {
            txtStatus.text = "Lượt của NPC đi trước!";
            UpdateUI();
            // When the NPC starts, its coroutine waits one second and then opens the board with a
            // card of its own.
            StartCoroutine(NPCTurnRoutine());
        }
    }

    /// <summary>
    /// Clears both piles and fills mainDeck either from copies of the cardDatabase entries or from
    /// the standard 40-card set, then shuffles it.
    /// </summary>
    private void InitializeDeck()
    {
        mainDeck.Clear();
        discardPile.Clear();

        if (cardDatabase != null && cardDatabase.Count > 0)
        {
            // Copy (new) mỗi asset ra instance riêng để xáo & tráo giữa các người chơi
            // không dính vào asset gốc trong project — các chỉ số vẫn lấy từ cardDatabase.
            foreach (ElementalCardData template in cardDatabase)
            {
                mainDeck.Add(new ElementalCardData(
                    template.type,
                    template.element,
                    template.number,
                    template.magicType,
                    template.cardSprite));
            }
        }
        else
        {
            // Không gắn cardDatabase trên Inspector — tạo bộ chuẩn bằng code thay vì
            // để game chạy với deck rỗng (40 lá trong luật MVP).
            mainDeck.AddRange(TaoBoBaiChuan());
        }

        // The shuffle runs on every new match, so deal order differs between matches even with the
        // same database.
        ShuffleDeck(mainDeck);
    }

    // =========================================================================
    // DATA-DRIVEN CONTENT: bộ bài chuẩn / hướng dẫn
    // =========================================================================

    // Phân bố chuẩn MVP — 3 hệ x (1..9, trong đó số 9 là 2 lá) = 30 lá + 10 lá phép = 40 lá.
    public static List<ElementalCardData> TaoBoBaiChuan()
    {
        // Sprites are null in this set, so every display of these cards falls back to the text
        // name from GetCardName.
        List<ElementalCardData> bo = new List<ElementalCardData>();
        foreach (ElementType el in CAC_HE)
        {
            for (int n = 1; n <= 9; n++)
            {
                bo.Add(new ElementalCardData(ElementalCardType.Element, el, n, MagicType.None, null));
                // Adds a second 9 for each element: 3 elements × 10 cards = 30 element cards, plus
                // 4 + 3 + 3 = 10 magic cards.
                if (n == 9) bo.Add(new ElementalCardData(ElementalCardType.Element, el, n, MagicType.None, null)); // lá 9 thứ hai
            }
        }
        // Magic cards carry ElementType.None and number 0; IsValidPlay and ProcessCardPlay branch
        // on their type before looking at element or number.
        for (int i = 0; i < 4; i++) bo.Add(new ElementalCardData(ElementalCardType.Magic, ElementType.None, 0, MagicType.Reflect, null));
        for (int i = 0; i < 3; i++) bo.Add(new ElementalCardData(ElementalCardType.Magic, ElementType.None, 0, MagicType.Double, null));
        for (int i = 0; i < 3; i++) bo.Add(new ElementalCardData(ElementalCardType.Magic, ElementType.None, 0, MagicType.Skip, null));
        return bo;
    }

    public string TieuDeHuongDan => "Hướng dẫn — Bài Nguyên Tố";

    /// <summary>
    /// Rules text shown in the guide; it matches the branches in IsValidPlay and ProcessCardPlay.
    /// </summary>
    public string LuatChoi =>
        "<b>Mục tiêu:</b> đánh cho đối thủ về 0 máu trước (mỗi bên 50 máu).\n\n" +
        "Giữa bàn có <color=#FFD24A>QUỸ SÁT THƯƠNG</color>. Tới lượt, bạn đánh 1 lá hoặc bấm <b>Chịu Đòn</b>:\n" +
        "• <b>Lá đầu tiên</b> trên bàn trống: quỹ = số của lá.\n" +
        "• <b>Cùng hệ</b> với lá trên bàn (Đồng Hoá): số nào cũng được, quỹ đổi thành số của lá vừa đánh.\n" +
        "• <b>Khác hệ</b> (Đảo Hệ): số phải LỚN HƠN lá trên bàn. Quỹ cộng thêm số đó, nhưng bạn bị phản phệ mất đúng số máu đó.\n" +
        "• <b>Chịu Đòn:</b> nhận toàn bộ quỹ vào máu, bàn xoá trắng, bạn được đi trước ván mới.\n\n" +
        "Lá bị mờ trên tay là lá không đánh được lúc này.";

    /// <summary>
    /// Builds the guide rows: one per element, illustrated by that element's first 9 card in
    /// cardDatabase, followed by one row per magic type through ThemPhep.
    /// </summary>
    public List<DongHuongDan> DanhSachLa()
    {
        List<DongHuongDan> ds = new List<DongHuongDan>();
        // Indexed by the element's integer value, with slot 0 left blank.
        string[] tenHe = { "", "Lửa", "Nước", "Sét" };
        foreach (ElementType el in CAC_HE)
        {
            ElementalCardData la = TimLa(c => c.type == ElementalCardType.Element && c.element == el && c.number == 9);
            // Without a database this shows the standard 10 cards per element; with one, it shows
            // the real count, which can be zero.
            int soLa = DemLa(c => c.type == ElementalCardType.Element && c.element == el, 10);
            ds.Add(new DongHuongDan(la != null ? la.cardSprite : null, $"Hệ {tenHe[(int)el]} (1 – 9)   <size=75%>({soLa} lá)</size>", "Số in trên huy hiệu là sức mạnh. Số 9 mạnh nhất, có 2 lá."));
        }
        ThemPhep(ds, MagicType.Reflect, "Phản Đòn", SO_LA_PHAN_DON, "Đối thủ nhận TOÀN BỘ quỹ sát thương, bàn xoá trắng.");
        ThemPhep(ds, MagicType.Double, "Nhân Đôi", SO_LA_NHAN_DOI, "Quỹ sát thương nhân 2, rồi tới lượt đối thủ.");
        ThemPhep(ds, MagicType.Skip, "Bỏ Lượt", SO_LA_BO_LUOT, "Không làm gì, chuyển lượt an toàn cho đối thủ.");
        return ds;
    }

    /// <summary>
    /// Adds one magic row using the first matching card's sprite and the real or standard count.
    /// </summary>
    private void ThemPhep(List<DongHuongDan> ds, MagicType loai, string ten, int soLaChuan, string moTa)
    {
        ElementalCardData la = TimLa(c => c.type == ElementalCardType.Magic && c.magicType == loai);
        int soLa = DemLa(c => c.type == ElementalCardType.Magic && c.magicType == loai, soLaChuan);
        ds.Add(new DongHuongDan(la != null ? la.cardSprite : null, $"Phép: {ten}   <size=75%>({soLa} lá)</size>", moTa));
    }

    /// <summary>
    /// Returns null when no database is assigned, so the guide row is built with no sprite.
    /// </summary>
    private ElementalCardData TimLa(Predicate<ElementalCardData> dk)
    {
        return cardDatabase == null ? null : cardDatabase.Find(dk);
    }

    /// <summary>
    /// Falls back to soLaChuan only when the database is null or empty; otherwise the actual
    /// FindAll count is returned.
    /// </summary>
    private int DemLa(Predicate<ElementalCardData> dk, int soLaChuan)
    {
        if (cardDatabase == null || cardDatabase.Count <= 0)
            return soLaChuan;
        return cardDatabase.FindAll(dk).Count;
    }

    /// <summary>Gắn ảnh an toàn: giữ tỷ lệ gốc, không đoán tuỳ tiện.</summary>
    private static void GanAnh(Image img, Sprite anh)
    {
        // preserveAspect keeps the sprite's own proportions inside whatever size the Image rect
        // has.
        img.sprite = anh;
        img.preserveAspect = true;
    }

    /// <summary>
    /// Fisher–Yates shuffle: Random.Range with int arguments excludes the upper bound, so r runs
    /// from i to Count − 1 and a card may stay in place; for 3 cards, i = 0 picks from 3 positions,
    /// i = 1 from 2, and i = 2 from 1.
    /// </summary>
    private void ShuffleDeck(List<ElementalCardData> deck)
    {
        for (int i = 0; i < deck.Count; i++) {
            ElementalCardData temp = deck[i];
            int r = UnityEngine.Random.Range(i, deck.Count);
            deck[i] = deck[r];
            deck[r] = temp;
        }
    }

    /// <summary>
    /// Takes the card at index 0; if the deck is empty it first moves the whole discard pile back
    /// in and reshuffles.
    /// </summary>
    private ElementalCardData DrawCard()
    {
        if (mainDeck.Count == 0) {
            LogMessage("<i>Bộ bài đã hết! Đang xào lại từ Mộ...</i>");
            mainDeck.AddRange(discardPile);
            discardPile.Clear();
            ShuffleDeck(mainDeck);
        }
        // Both piles empty gives null; callers then skip the insert, so that hand shrinks by one
        // card.
        if (mainDeck.Count == 0) return null;
        
        ElementalCardData top = mainDeck[0];
        mainDeck.RemoveAt(0);
        return top;
    }

    // =========================================================================
    // ANIMATION
    // =========================================================================
    private IEnumerator ThrowCardAnimation(ElementalCardData cardData, RectTransform startTransform)
    {
        // Flies the played card from its start rect to the board slot over 0.4 s; when either
        // transform is missing, only the audio plays and the animation flag toggles.
        GameAudioManager.Play("card_flip");
        isAnimating = true;
        UpdateUI();

        if (startTransform != null && topCardTransform != null)
        {
            GameObject flyObj;
            if (cardData.cardSprite != null)
            {
                flyObj = new GameObject("FlyingCard");
                flyObj.transform.SetParent(elementalGamePanel.transform, false);
                Image flyImg = flyObj.AddComponent<Image>();
                flyImg.sprite = cardData.cardSprite;
                flyImg.preserveAspect = true;
            }
            else
            {
                // Fallback trong Playmode nếu không cắm Sprite thực
                flyObj = Instantiate(btnPlayerCards[0].gameObject, elementalGamePanel.transform);
                flyObj.name = "FlyingCard_TextFallback";
                Destroy(flyObj.GetComponent<Button>());
                Image flyImg = flyObj.GetComponent<Image>();
                if(flyImg != null) flyImg.color = new Color(0.2f, 0.2f, 0.2f, 1f);

                TextMeshProUGUI t = flyObj.GetComponentInChildren<TextMeshProUGUI>();
                if (t != null) t.text = cardData.GetCardName();
            }

            RectTransform flyRect = flyObj.GetComponent<RectTransform>();
            // The flying card takes the start slot's size, so it matches the hand card it leaves
            // from.
            flyRect.sizeDelta = startTransform.rect.size;
            flyRect.position = startTransform.position;

            float duration = 0.4f;
            float elapsed = 0f;
            Vector3 startPos = flyRect.position;
            Vector3 targetPos = topCardTransform.position;

            while (elapsed < duration) {
                elapsed += Time.deltaTime;
                // Lerp clamps t to 1; the arc offset is sin(t·π)·150, which is 0 at the start,
                // peaks at 150 at t = 0.5, and returns near 0 on arrival.
                float t = elapsed / duration;
                Vector3 midPos = Vector3.Lerp(startPos, targetPos, t);
                midPos.y += Mathf.Sin(t * Mathf.PI) * 150f;
                flyRect.position = midPos;
                // Spins one full turn, from 0 to 360 degrees, over the flight.
                flyRect.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(0, 360, t));
                yield return null;
            }
            Destroy(flyObj);
        }
        // Cleared even when nothing flew, so input never stays locked.
        isAnimating = false;
    }

    /// <summary>
    /// Flies a card back from the deck to the given hand slot over 0.3 s, with a 100-unit arc and a
    /// half turn; the animation is skipped when no matching slot visual exists.
    /// </summary>
    private IEnumerator DealCardAnimation(int handIndex, bool isPlayer)
    {
        GameAudioManager.Play("card_flip");
        isAnimating = true;
        UpdateUI();

        if (deckTransform != null)
        {
            RectTransform targetTransform = null;
            if (isPlayer && handIndex < btnPlayerCards.Length && btnPlayerCards[handIndex] != null) {
                targetTransform = btnPlayerCards[handIndex].GetComponent<RectTransform>();
            } else if (!isPlayer && npcCardVisuals != null && handIndex < npcCardVisuals.Length && npcCardVisuals[handIndex] != null) {
                targetTransform = npcCardVisuals[handIndex].GetComponent<RectTransform>();
            }
            if (targetTransform != null)
            {
                GameObject flyObj = new GameObject("FlyingCardDraw");
                flyObj.transform.SetParent(elementalGamePanel.transform, false);
                Image flyImg = flyObj.AddComponent<Image>();
                flyImg.sprite = cardBackSprite; 
                flyImg.preserveAspect = true;

                RectTransform flyRect = flyObj.GetComponent<RectTransform>();
                // Sized to the destination slot, because the deck rect may be a different size.
                flyRect.sizeDelta = targetTransform.rect.size; 
                flyRect.position = deckTransform.position;

                float duration = 0.3f;
                float elapsed = 0f;
                Vector3 startPos = flyRect.position;
                Vector3 targetPos = targetTransform.position;

                while (elapsed < duration) {
                    elapsed += Time.deltaTime;
                    float t = elapsed / duration;
                    Vector3 midPos = Vector3.Lerp(startPos, targetPos, t);
                    midPos.y += Mathf.Sin(t * Mathf.PI) * 100f;
                    flyRect.position = midPos;
                    flyRect.rotation = Quaternion.Euler(0, 0, Mathf.Lerp(0, 180, t));
                    yield return null;
                }
                Destroy(flyObj);
                // Trạng thái hiển thị lá bài NPC do UpdateUI() đồng bộ theo npcHand.Count.
            }
        }
        isAnimating = false;
    }

    // =========================================================================
    // LOGIC TƯƠNG TÁC
    // =========================================================================
    private void OnPlayerPlayCard(int cardIndex)
    {
        // Clicks are ignored outside the player's turn, after the match ends, or during an
        // animation.
        if (!isPlayerTurn || !isGameActive || isAnimating) return;
        // Rejects a slot index beyond the current hand size, which can happen once the hand has
        // shrunk.
        if (cardIndex >= playerHand.Count) return;

        ElementalCardData card = playerHand[cardIndex];
        // Uses the same check that UpdateUI applies to set each button's interactable state.
        if (!IsValidPlay(card)) {
            txtStatus.text = "<color=red>Lá bài không hợp lệ!</color> (Đảo hệ phải lớn hơn số trên bàn)";
            return;
        }

        StartCoroutine(PlayerPlayRoutine(cardIndex, card));
    }

    /// <summary>
    /// Order matters: hide the slot, animate, remove the card, apply the rule, draw into the same
    /// slot, then hand over the turn; the rule is applied only after the flight finishes.
    /// </summary>
    private IEnumerator PlayerPlayRoutine(int cardIndex, ElementalCardData playedCard)
    {
        RectTransform cardRect = btnPlayerCards[cardIndex].GetComponent<RectTransform>();
        btnPlayerCards[cardIndex].gameObject.SetActive(false);
        
        yield return StartCoroutine(ThrowCardAnimation(playedCard, cardRect));

        // Removing the card shifts later cards left; inserting the new card at the same index puts
        // them back in their original slots.
        playerHand.RemoveAt(cardIndex);
        ProcessCardPlay(playedCard, true);

        ElementalCardData newCard = DrawCard();
        if (newCard != null)
        {
            playerHand.Insert(cardIndex, newCard);
            yield return StartCoroutine(DealCardAnimation(cardIndex, true));
        }
        
        // Runs after the redraw, so the UI and win check see the final hand and HP.
        CheckAndPassTurn();
    }

    /// <summary>
    /// Taking damage pays the whole pool and clears the board; isPlayerTurn is left true, so the
    /// player opens the next board.
    /// </summary>
    private void OnPlayerTakeDamageAction()
    {
        if (!isPlayerTurn || !isGameActive || isAnimating) return;

        LogMessage($"Bạn CHỊU ĐÒN và nhận <color=red>{damagePool} Sát thương</color>!");
        // Example: a pool of 12 with player HP 30 leaves 18 HP.
        playerHP -= damagePool;

        ResetBoard();
        CheckWinCondition();

        if (isGameActive)
        {
            txtStatus.text = "Bạn vừa mất máu nên được ĐI TRƯỚC lượt mới!";
            UpdateUI();
        }
    }

    /// <summary>
    /// Checks run in order: empty board, magic card, same element, then cross element. Example with
    /// Fire 5 on top: Fire 2 is valid, Water 6 is valid, Water 5 is not.
    /// </summary>
    private bool IsValidPlay(ElementalCardData card)
    {
        if (topCard == null) return true; // Lá đầu tiên mở bàn luôn hợp lệ
        if (card.type == ElementalCardType.Magic) return true; // Bài phép luôn tung được
        if (card.element == topCard.element) return true; // Cùng hệ (Đồng Hóa) -> Số nào cũng được
        return card.number > topCard.number; // Khác hệ (Đảo Hệ) -> Phải lớn hơn
    }

    /// <summary>
    /// Applies one played card for either side; each named branch ends by giving the turn to the
    /// other side.
    /// </summary>
    private void ProcessCardPlay(ElementalCardData card, bool isPlayer)
    {
        string pName = isPlayer ? "Bạn" : "NPC";
        string colorHex = GetCardColorHex(card);
        string cardNameStr = "<color=" + colorHex + ">" + card.GetCardName() + "</color>";

        if (card.type == ElementalCardType.Magic)
        {
            // A magic card never becomes topCard, so Double and Skip leave the board's element and
            // number unchanged.
            discardPile.Add(card); // Dùng thẳng là vào Mộ luôn
            
            if (card.magicType == MagicType.Reflect)
            {
                LogMessage($"{pName} tung {cardNameStr}! Ép đối thủ nhận <color=red>{damagePool} ST</color>!");
                // Example: a pool of 9 reflected by the player takes 9 HP from the NPC; the board
                // then resets and the pool drops to 0.
                if (isPlayer) npcHP -= damagePool; else playerHP -= damagePool;
                
                ResetBoard(); 
                isPlayerTurn = !isPlayer;
            }
            else if (card.magicType == MagicType.Double)
            {
                // Example: a pool of 7 becomes 14. On an empty board the pool is 0, so Double has
                // no effect.
                damagePool *= 2;
                LogMessage($"{pName} tung {cardNameStr}! Quỹ ST nhân đôi thành <color=red>{damagePool}</color>!");
                isPlayerTurn = !isPlayer;
            }
            else if (card.magicType == MagicType.Skip)
            {
                LogMessage($"{pName} tung {cardNameStr} và Bỏ lượt an toàn!");
                isPlayerTurn = !isPlayer;
            }
        }
        else
        {
            // Tách biệt 2 trạng thái: bàn trống (mở màn) và Đồng Hóa.
            bool isFirstCard = (topCard == null);
            // Evaluated before topCard is overwritten, because the same-element test must compare
            // against the previous card.
            bool isDongHoa = !isFirstCard && topCard != null && card.element == topCard.element;

            // The replaced top card goes to the graveyard, so it can come back through a later
            // reshuffle.
            if (topCard != null) discardPile.Add(topCard);
            topCard = card;

            if (isFirstCard) {
                // Lá đầu tiên mở bàn: gán thẳng số của lá vào quỹ, KHÔNG dùng công thức Đồng Hóa
                damagePool = card.number; 
                LogMessage($"{pName} mở màn bằng {cardNameStr}. Quỹ ST: <color=yellow>{damagePool}</color>");
                isPlayerTurn = !isPlayer;
            } else if (isDongHoa) {
                // Đồng Hóa (Cùng hệ, số nào cũng được) -> Quỹ đổi thành số của lá vừa đánh
                damagePool = card.number; 
                LogMessage($"{pName} ĐỒNG HÓA bằng {cardNameStr}. Quỹ ST giảm còn: <color=yellow>{damagePool}</color>");
                isPlayerTurn = !isPlayer;
            } else {
                // Đảo hệ (Khác hệ, số > số trên bàn bắt buộc)
                damagePool += card.number;
                LogMessage($"{pName} ĐẢO HỆ bằng {cardNameStr}! Nhận <color=red>{card.number} ST Phản phệ</color>. Quỹ ST lên tới: <color=yellow>{damagePool}</color>");
                if (isPlayer) playerHP -= card.number;
                else npcHP -= card.number;
                isPlayerTurn = !isPlayer;
            }
        }
    }

    /// <summary>
    /// Refreshes the UI, checks for a winner, and starts the NPC coroutine only when the match is
    /// still running and the turn has passed to the NPC.
    /// </summary>
    private void CheckAndPassTurn()
    {
        UpdateUI();
        CheckWinCondition();

        if (isGameActive && !isPlayerTurn)
        {
            StartCoroutine(NPCTurnRoutine());
        }
    }

    /// <summary>
    /// Moves any top card to the graveyard and empties the pool; used by Reflect and by both
    /// take-damage paths.
    /// </summary>
    private void ResetBoard()
    {
        if (topCard != null) {
            discardPile.Add(topCard);
            topCard = null;
        }
        damagePool = 0;
    }

    /// <summary>
    /// Ends the match when either HP reaches zero or below. A double knockout shows the draw text,
    /// but playerWon stays false, so it plays the lose sound and reports a loss.
    /// </summary>
    private void CheckWinCondition()
    {
        if (playerHP <= 0 || npcHP <= 0)
        {
            isGameActive = false;
            string resultText = ""; bool playerWon = false;

            if (playerHP <= 0 && npcHP <= 0) resultText = "HÒA NHAU! Cả hai đều gục ngã!";
            else if (playerHP <= 0) resultText = "Bạn đã cạn HP. BẠN THUA!";
            else if (npcHP <= 0) { resultText = "NPC đã cạn HP. BẠN THẮNG!"; playerWon = true; }

            txtStatus.text = playerWon ? $"<color=green>{resultText}</color>" : $"<color=red>{resultText}</color>";
            GameAudioManager.Play(playerWon ? "win" : "lose");
            btnCloseGame.gameObject.SetActive(true);
            UpdateUI();

            // Báo kết quả lên Server dù thắng hay thua, nếu chưa báo lúc bỏ cuộc.
            if (!quitReported && currentWarden != null)
            {
                // quitReported is set right after the report, so a later press of the close button
                // does not report again.
                currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, playerWon);
                quitReported = true;
            }
        }
    }

    // =========================================================================
    // NPC TRÍ TUỆ NHÂN TẠO
    // =========================================================================
    private IEnumerator NPCTurnRoutine()
    {
        // The NPC waits one second, then chooses by priority: on an empty board, its highest
        // element card; otherwise Reflect, then Skip when in danger, then Double, then its lowest
        // same-element card, then its lowest legal cross-element card. If nothing fits, it takes
        // the damage.
        txtStatus.text = "Đến lượt NPC...";
        yield return new WaitForSeconds(1f);
        // Stops here if the match ended during the wait.
        if (!isGameActive) yield break;

        ElementalCardData chosenCard = null;
        int chosenIndex = -1;

        // Mở đầu: đánh lá nguyên tố có số CÀNG LỚN CÀNG TỐT để mở quỹ điểm
        if (topCard == null) {
            // When the hand holds only magic cards, the NPC opens with npcHand[0], which is a
            // magic card.
            List<ElementalCardData> elementCards = npcHand.Where(c => c.type == ElementalCardType.Element).OrderByDescending(c => c.number).ToList();
            if (elementCards.Count > 0) { chosenCard = elementCards[0]; chosenIndex = npcHand.IndexOf(chosenCard); }
            else { chosenCard = npcHand[0]; chosenIndex = 0; }
        }
        else {
            // Danger means a pool of at least 15 or NPC HP of at most 15; for example, pool 8 with
            // HP 14 counts as danger.
            bool nguyHiemPhanPhe = damagePool >= 15 || npcHP <= 15;

            // Khống chế rủi ro -> DÙNG PHẢN ĐÒN NHANH NHẤT
            List<ElementalCardData> reflectCards = npcHand.Where(c => c.magicType == MagicType.Reflect).ToList();
            // Takes the first Reflect in hand order; the index is resolved later through IndexOf.
            if (nguyHiemPhanPhe && reflectCards.Count > 0) { chosenCard = reflectCards[0]; }
            else {
                // Ưu tiên phép sinh tồn thứ 2: BỎ LƯỢT AN TOÀN (Skip)
                var skipCards = npcHand.Where(c => c.magicType == MagicType.Skip).ToList();
                if (nguyHiemPhanPhe && skipCards.Count > 0) { chosenCard = skipCards[0]; }
                else {
                    // Phép Nhân Đôi: damagePool > 5 thì đánh để dồn áp lực lên người chơi
                    var doubleCards = npcHand.Where(c => c.magicType == MagicType.Double).ToList();
                    // Reached only when no danger-driven Reflect or Skip was chosen; Double is
                    // played when the pool exceeds 5, for example a pool of 6 becomes 12.
                    if (damagePool > 5 && doubleCards.Count > 0) { chosenCard = doubleCards[0]; }
                    else {
                        // Ưu tiên Đồng Hóa (số càng nhỏ càng tiết kiệm đạn)
                        var sameElementCards = npcHand.Where(c => c.type == ElementalCardType.Element && c.element == topCard.element).OrderBy(c => c.number).ToList();
                        if (sameElementCards.Count > 0) { chosenCard = sameElementCards[0]; }
                        else {
                            // Đảo hệ: CHỈ đánh lá đảo hệ bé nhất và không để phản phệ làm cạn máu
                            var differentElementCards = npcHand.Where(c => c.type == ElementalCardType.Element && c.element != topCard.element && c.number > topCard.number).OrderBy(c => c.number).ToList();
                            // The cross-element card is played only if the NPC keeps HP above zero
                            // after the recoil; for example, HP 7 with a lowest legal card of 7
                            // leaves chosenCard null, so the NPC takes the damage.
                            if (differentElementCards.Count > 0 && (npcHP - differentElementCards[0].number > 0)) { 
                                chosenCard = differentElementCards[0]; 
                            }
                        }
                    }
                }
            }
            // IndexOf finds the first matching reference; each card is a separate instance, so
            // this is the chosen card's own slot.
            if (chosenCard != null) chosenIndex = npcHand.IndexOf(chosenCard);
        }

        if (chosenCard != null && chosenIndex != -1)
        {
            RectTransform startTransform = null;
            // Hides the NPC's face-down slot and starts the flight there; if no slot visual
            // exists, the card flies from the deck.
            if (npcCardVisuals != null && chosenIndex < npcCardVisuals.Length && npcCardVisuals[chosenIndex] != null) {
                startTransform = npcCardVisuals[chosenIndex].GetComponent<RectTransform>();
                npcCardVisuals[chosenIndex].SetActive(false);
            }
            yield return StartCoroutine(ThrowCardAnimation(chosenCard, startTransform != null ? startTransform : deckTransform));
            
            // Removal and reinsertion at chosenIndex keep the NPC's remaining cards in their
            // slots, as on the player side.
            npcHand.RemoveAt(chosenIndex);
            ProcessCardPlay(chosenCard, false);

            ElementalCardData newCard = DrawCard();
            if (newCard != null) {
                npcHand.Insert(chosenIndex, newCard);
                yield return StartCoroutine(DealCardAnimation(chosenIndex, false));
            }
            
            CheckAndPassTurn();
        }
        else
        {
            // The NPC pays the whole pool, the board resets, and the player opens the next board.
            LogMessage($"NPC đành phải CHỊU ĐÒN. Mất <color=red>{damagePool} HP</color>");
            npcHP -= damagePool;
            ResetBoard();
            CheckWinCondition();
            if (isGameActive) {
                txtStatus.text = "Tới lượt bạn ĐI TRƯỚC!";
                isPlayerTurn = true;
                UpdateUI();
            }
        }
    }

    // =========================================================================
    // GIAO DIỆN, THẺ & LOG
    // =========================================================================
    private void UpdateUI()
    {
        // Redraws every widget from the current state; it is called after each state change and at
        // the start of each animation.
        txtPlayerHP.text = $"{playerHP}/50";
        txtNPCHP.text = $"{npcHP}/50";
        if (hpSliderPlayer != null) hpSliderPlayer.value = playerHP;
        if (hpSliderNPC != null) hpSliderNPC.value = npcHP;
        txtDamagePool.text = $"QUỸ SÁT THƯƠNG: <color=yellow>{damagePool}</color>";

        if (txtDeckCount != null) txtDeckCount.text = $"Còn: {mainDeck.Count} lá";

        if (topCard == null)
        {
            txtTopCard.text = "BÀN TRỐNG";
            // An alpha of 0 hides the board image while the board is empty.
            if (imgTopCard != null) imgTopCard.color = new Color(1, 1, 1, 0);
        }
        else if (imgTopCard != null && topCard.cardSprite != null)
        {
            GanAnh(imgTopCard, topCard.cardSprite);
            imgTopCard.color = Color.white;
            txtTopCard.text = ""; 
        }
        else
        {
            if (imgTopCard != null) imgTopCard.color = new Color(1, 1, 1, 0);
            string colorHex = GetCardColorHex(topCard);
            txtTopCard.text = "THẺ TRÊN CÙNG:\n<color=" + colorHex + ">" + topCard.GetCardName() + "</color>";
        }
        
        // Shown only on the player's turn with a card on the board and no animation running, so
        // the player can't take damage on an empty board through this button.
        btnTakeDamage.gameObject.SetActive(isPlayerTurn && isGameActive && topCard != null && !isAnimating);

        for (int i = 0; i < btnPlayerCards.Length; i++)
        {
            if (i < playerHand.Count)
            {
                btnPlayerCards[i].gameObject.SetActive(true);
                Image imgCard = btnPlayerCards[i].GetComponent<Image>();
                TextMeshProUGUI txtCard = btnPlayerCards[i].GetComponentInChildren<TextMeshProUGUI>();
                
                if (imgCard != null && playerHand[i].cardSprite != null) { 
                    GanAnh(imgCard, playerHand[i].cardSprite); imgCard.color = Color.white; if(txtCard != null) txtCard.text = ""; 
                }
                else { 
                    if(imgCard != null) imgCard.color = new Color(0.2f, 0.2f, 0.2f, 1f); if(txtCard != null) txtCard.text = playerHand[i].GetCardName(); 
                }
                
                // Dims cards that IsValidPlay would reject, matching the guide's note that faded
                // cards can't be played now.
                btnPlayerCards[i].interactable = isPlayerTurn && isGameActive && !isAnimating && IsValidPlay(playerHand[i]);
            }
            else btnPlayerCards[i].gameObject.SetActive(false);
        }

        // NPC cards always show the back sprite; the number of visible slots follows
        // npcHand.Count.
        if (npcCardVisuals != null)
        {
            for (int i = 0; i < npcCardVisuals.Length; i++)
            {
                if (i < npcHand.Count) {
                    npcCardVisuals[i].SetActive(true);
                    Image imgNpc = npcCardVisuals[i].GetComponent<Image>();
                    if(imgNpc != null && cardBackSprite != null) GanAnh(imgNpc, cardBackSprite); // Luôn giữ mặt lưng đúng tỷ lệ thật
                }
                else npcCardVisuals[i].SetActive(false);
            }
        }
    }

    /// <summary>
    /// Colour codes for the log and top-card text; magic cards are checked first because their
    /// element is None.
    /// </summary>
    private string GetCardColorHex(ElementalCardData card)
    {
        if (card.type == ElementalCardType.Magic) return "#DDA0DD";
        if (card.element == ElementType.Fire) return "#FF4500";
        if (card.element == ElementType.Water) return "#1E90FF";
        if (card.element == ElementType.Lightning) return "#FFD700";
        return "#FFFFFF";
    }

    /// <summary>
    /// Keeps only the latest 10 messages; the oldest is dropped before the log text is rebuilt.
    /// </summary>
    private void LogMessage(string msg)
    {
        matchHistory.Add(msg);
        if (matchHistory.Count > 10) matchHistory.RemoveAt(0);
        txtLog.text = string.Join("\n", matchHistory);
    }

    /// <summary>
    /// Hides the panel and reports a loss at most once; quitReported is set even when no RPC was
    /// sent, so a later CheckWinCondition will not report either.
    /// </summary>
    private void ForceQuitGame()
    {
        if (elementalGamePanel != null)
            elementalGamePanel.SetActive(false);

        // Bỏ cuộc giữa chừng = xem là thua. Chỉ báo RPC một lần; sau khi CheckWinCondition
        // đã báo kết quả rồi thì việc bấm nút cũng không báo thêm.
        if (!quitReported && currentWarden != null && PlayerStats.Instance != null)
        {
            currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, false);
        }
        quitReported = true;
    }
}
