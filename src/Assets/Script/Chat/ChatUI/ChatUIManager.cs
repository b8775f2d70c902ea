/*
 * Builds and drives the chat HUD: an input panel with a channel toggle and send button, a round
 * button that opens it, an emoji picker, and a banner across the top of the screen that scrolls
 * world-chat messages. Each UI piece assigned in the Inspector is used as is, and any missing
 * piece is built at runtime on the enclosing Canvas. Enter, Esc and the buttons route through
 * OpenChatInput, CloseChatInput and SendChatMessage, which find the locally owned PlayerChat and
 * call its server commands. World-chat broadcasts from the FishNet client are queued, and a single
 * coroutine plays them one at a time: the banner slides down, the text scrolls right to left, and
 * the banner hides again.
 */
using FishNet;
using FishNet.Transporting;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Quản lý UI hiển thị Chat, thanh nhập liệu, nút chuyển đổi kênh (Công Cộng / Thế Giới)
/// và Banner chạy phía trên cùng màn hình (World Chat).
/// </summary>
public class ChatUIManager : MonoBehaviour
{
    /// <summary>
    /// Singleton reference set in Awake; a second instance destroys its own GameObject instead of
    /// replacing it.
    /// </summary>
    public static ChatUIManager Instance;
    /// <summary>
    /// Applied as the input field's characterLimit in ConfigureChatInput, so typing stops at 300
    /// characters before SendChatMessage ever sees the text.
    /// </summary>
    public const int MAX_CHAT_LENGTH = 300;

    [Header("Cấu hình Giao diện Chat")]
    public GameObject chatInputPanel;
    public TMP_InputField chatInputField;
    public Button channelSelectBtn;
    public TextMeshProUGUI channelBtnText;
    public Button sendBtn;

    [Header("Nút Mở Chat trên HUD")]
    public Button hudChatBtn; // Nút tròn bật khung chat tiêu chuẩn

    [Header("Cấu hình World Chat Banner")]
    public GameObject worldChatBannerPanel;
    public TextMeshProUGUI worldChatText;

    /// <summary>
    /// False means the public channel. ToggleChatChannel flips it, and SendChatMessage reads it to
    /// choose between CmdSendWorldChat and CmdSendPublicChat.
    /// </summary>
    private bool isWorldChat = false;

    /// <summary>
    /// True while RoutineProcessWorldChatQueue is running. OnWorldChatReceived checks it so that
    /// only one playback coroutine drains the queue at a time.
    /// </summary>
    private bool isWorldChatPlaying = false;
    /// <summary>
    /// World-chat messages waiting for the banner, played in arrival order.
    /// </summary>
    private Queue<WorldChatBroadcastMsg> worldChatQueue = new Queue<WorldChatBroadcastMsg>();
    /// <summary>
    /// Set when the banner is built at runtime, or read from an assigned banner panel in
    /// InitializeUIElements; RoutinePlayWorldChat moves it between the hidden and shown positions.
    /// </summary>
    private RectTransform worldChatBannerRt;
    private float bannerSlideSpeed = 5f; // Tốc độ trượt xuống của banner container

    [Header("Bảng chọn icon — dựng sẵn trong scene thì kéo vào đây")]
    [Tooltip("Nút mặt cười cạnh khung chat. Để trống thì code tự dựng lúc chạy như trước.")]
    [SerializeField] private Button emojiToggleBtn;
    [Tooltip("Bảng lưới chứa các icon. Để trống thì code tự dựng lúc chạy như trước.")]
    [SerializeField] private GameObject emojiPickerPanel;
    [Tooltip("Content của Scroll View trong bảng icon — chỗ code đổ các ô icon vào.")]
    [SerializeField] private Transform emojiGridContent;
    [Tooltip("Ô icon MẪU nằm sẵn trong Content. Code nhân bản nó cho từng icon, nên chỉnh cỡ, khung nền, hiệu ứng bấm trên ô này là toàn bộ icon ăn theo.\nĐể trống thì code dựng ô trơn như cũ.")]
    [SerializeField] private GameObject mauOEmoji;

    /// <summary>
    /// The duplicate branch returns right after Destroy so the second instance never touches
    /// Instance.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject); return;
        }
    }

    /// <summary>
    /// The order matters: InitializeUIElements may create chatInputPanel and chatInputField, so it
    /// runs before the calls that read those fields. Buttons are wired last, after every button
    /// that can exist has been created.
    /// </summary>
    void Start()
    {
        InitializeUIElements();
        TuDongC.Gan(chatInputPanel);
        TuDongC.Gan(emojiPickerPanel);
        ConfigureChatInput();
        BuildEmojiPicker();
        RegisterButtonEvents();

        if (InstanceFinder.ClientManager != null)
        {
            // Registration is skipped when no ClientManager exists, and OnDestroy unregisters the
            // same handler.
            InstanceFinder.ClientManager.RegisterBroadcast<WorldChatBroadcastMsg>(OnWorldChatReceived);
        }
    }

    /// <summary>
    /// Returns early when there is no input field, for example when the Canvas lookup in
    /// InitializeUIElements failed and nothing was built.
    /// </summary>
    private void ConfigureChatInput()
    {
        if (chatInputField == null) return;

        chatInputField.lineType = TMP_InputField.LineType.SingleLine;
        // Rich text is turned off here and on the text component below, so tags a player types
        // show as literal characters in the field.
        chatInputField.richText = false;
        chatInputField.characterLimit = MAX_CHAT_LENGTH;

        TextMeshProUGUI textComp = chatInputField.textComponent as TextMeshProUGUI;
        if (textComp != null)
        {
            // Overflow with NoWrap keeps a long message on one line that runs past the right edge.
            // The RectMask2D added below clips it to the viewport, so the visible part follows the
            // caret.
            textComp.overflowMode = TextOverflowModes.Overflow;
            textComp.textWrappingMode = TextWrappingModes.NoWrap;
            textComp.richText = false;
        }
        TextMeshProUGUI placeholder = chatInputField.placeholder as TextMeshProUGUI;
        if (placeholder != null)
        {
            placeholder.overflowMode = TextOverflowModes.Ellipsis;
            placeholder.textWrappingMode = TextWrappingModes.NoWrap;
        }

        // Vien bao khung chu: chu cuon theo con tro che o RectMask2D
        RectTransform viewport = chatInputField.textViewport;
        // Only added when missing; the runtime-built TextArea already has one.
        if (viewport != null && viewport.GetComponent<RectMask2D>() == null)
            viewport.gameObject.AddComponent<RectMask2D>();
    }

    /// <summary>
    /// Each listener is removed before it is added, so calling this again does not bind a handler
    /// twice and a single click never fires the action twice.
    /// </summary>
    private void RegisterButtonEvents()
    {
        if (channelSelectBtn != null)
        {
            channelSelectBtn.onClick.RemoveListener(ToggleChatChannel);
            channelSelectBtn.onClick.AddListener(ToggleChatChannel);
        }

        if (sendBtn != null)
        {
            sendBtn.onClick.RemoveListener(SendChatMessage);
            sendBtn.onClick.AddListener(SendChatMessage);
        }

        if (hudChatBtn != null)
        {
            hudChatBtn.onClick.RemoveListener(ToggleChatInputPanel);
            hudChatBtn.onClick.AddListener(ToggleChatInputPanel);
        }
    }

    /// <summary>
    /// Mirrors the registration in Start so the ClientManager no longer calls into this destroyed
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.UnregisterBroadcast<WorldChatBroadcastMsg>(OnWorldChatReceived);
        }
    }

    /// <summary>
    /// Polls Enter and Esc every frame. Enter opens the panel when it is closed and sends when it
    /// is open; Esc only closes.
    /// </summary>
    void Update()
    {
        // Phím Enter gửi tin nhắn hoặc mở khung chat
        if (Input.GetKeyDown(KeyCode.Return))
        {
            if (chatInputPanel != null)
            {
                // When the panel is hidden, Enter opens chat only if the EventSystem's selected
                // object is not a TMP or legacy input field, so pressing Enter while typing in
                // another field does not open chat.
                if (!chatInputPanel.activeSelf)
                {
                    // Kích hoạt khung chat nếu không có component nhập liệu nào đang bị focus
                    bool isAnyInputFocused = false;
                    if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
                    {
                        GameObject selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
                        if (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<InputField>() != null)
                        {
                            isAnyInputFocused = true;
                        }
                    }

                    if (!isAnyInputFocused)
                    {
                        OpenChatInput();
                    }
                }
                else
                {
                    // Nếu khung chat đang mở thì gửi tin
                    SendChatMessage();
                }
            }
        }

        // Phím ESC đóng khung chat
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (chatInputPanel != null && chatInputPanel.activeSelf)
            {
                CloseChatInput();
            }
        }
    }

    #region Khởi tạo Giao diện Chat & Banner (Tự động dựng nếu thiếu)

    /// <summary>
    /// Looks for a Canvas on this object first, then on its parents. Each UI part (input panel, HUD
    /// button, banner) is created only when its field is null. The method ends by calling
    /// DoiBannerSangC whichever path was taken.
    /// </summary>
    private void InitializeUIElements()
    {
        Canvas targetCanvas = this.GetComponent<Canvas>();
        if (targetCanvas == null)
        {
            targetCanvas = this.GetComponentInParent<Canvas>();
        }

        if (targetCanvas == null)
        {
            Debug.LogError("[ChatUIManager] Không tìm thấy Canvas để khởi tạo giao diện Chat!");
            return;
        }

        // One rounded sprite is shared by every built element. When it is null, the images keep a
        // plain colour and use the default image type.
        Sprite roundedSprite = UISpriteFactory.RoundedBackground();

        // 1. INPUT PANEL
        if (chatInputPanel == null)
        {
            GameObject panelObj = new GameObject("ChatInputPanel");
            panelObj.transform.SetParent(targetCanvas.transform, false);
            RectTransform panelRt = panelObj.AddComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0f);
            panelRt.anchorMax = new Vector2(0.5f, 0f);
            panelRt.pivot = new Vector2(0.5f, 0f);
            panelRt.anchoredPosition = new Vector2(0, 100f);
            // The size fits the horizontal layout below exactly: padding 8 + channel 130 + spacing
            // 8 + input 320 + spacing 8 + send 65 + padding 8 = 547 of the 550 width, and 5 + 50 +
            // 5 = 60 in height.
            panelRt.sizeDelta = new Vector2(550, 60);

            Image panelImg = panelObj.AddComponent<Image>();
            panelImg.color = new Color(0.08f, 0.08f, 0.08f, 0.9f);
            if (roundedSprite != null)
            {
                panelImg.sprite = roundedSprite;
                panelImg.type = Image.Type.Sliced;
            }

            HorizontalLayoutGroup hLayout = panelObj.AddComponent<HorizontalLayoutGroup>();
            hLayout.padding = new RectOffset(8, 8, 5, 5);
            hLayout.spacing = 8f;
            hLayout.childAlignment = TextAnchor.MiddleCenter;
            // With child control turned off, the layout group positions the children but keeps the
            // sizeDelta each child sets for itself.
            hLayout.childControlWidth = false;
            hLayout.childControlHeight = false;

            // 1.1 Nút Channel
            GameObject chanBtnObj = new GameObject("ChannelButton");
            chanBtnObj.transform.SetParent(panelObj.transform, false);
            RectTransform chanRt = chanBtnObj.AddComponent<RectTransform>();
            chanRt.sizeDelta = new Vector2(130, 50);
            Image chanImg = chanBtnObj.AddComponent<Image>();
            chanImg.color = new Color(0.2f, 0.2f, 0.2f, 0.6f);
            if (roundedSprite != null)
            {
                chanImg.sprite = roundedSprite;
                chanImg.type = Image.Type.Sliced;
            }
            channelSelectBtn = chanBtnObj.AddComponent<Button>();

            GameObject chanTxtObj = new GameObject("ChannelText");
            chanTxtObj.transform.SetParent(chanBtnObj.transform, false);
            channelBtnText = chanTxtObj.AddComponent<TextMeshProUGUI>();
            channelBtnText.fontSize = 14;
            channelBtnText.alignment = TextAlignmentOptions.Center;
            channelBtnText.text = "<color=#00FFFF>[CÔNG CỘNG]</color>";
            RectTransform chanTxtRt = chanTxtObj.GetComponent<RectTransform>();
            // Zero anchors to one with a zero sizeDelta stretches the label over the whole button;
            // the same pattern is used for the other labels.
            chanTxtRt.anchorMin = Vector2.zero; chanTxtRt.anchorMax = Vector2.one; chanTxtRt.sizeDelta = Vector2.zero;

            // 1.2 Input Field
            GameObject inputObj = new GameObject("ChatInputField");
            inputObj.transform.SetParent(panelObj.transform, false);
            RectTransform inputRt = inputObj.AddComponent<RectTransform>();
            inputRt.sizeDelta = new Vector2(320, 50);
            Image inputImg = inputObj.AddComponent<Image>();
            inputImg.color = new Color(0.05f, 0.05f, 0.05f, 0.8f);
            if (roundedSprite != null)
            {
                inputImg.sprite = roundedSprite;
                inputImg.type = Image.Type.Sliced;
            }
            chatInputField = inputObj.AddComponent<TMP_InputField>();



            GameObject areaObj = new GameObject("TextArea");
            areaObj.transform.SetParent(inputObj.transform, false);
            RectTransform areaRt = areaObj.AddComponent<RectTransform>();
            // A stretched rect with sizeDelta (-20, -8) is inset 10 px on the left and right and 4
            // px on the top and bottom inside the field's background.
            areaRt.anchorMin = Vector2.zero; areaRt.anchorMax = Vector2.one; areaRt.sizeDelta = new Vector2(-20, -8);
            areaObj.AddComponent<RectMask2D>();

            GameObject txtActiveObj = new GameObject("Text");
            txtActiveObj.transform.SetParent(areaObj.transform, false);
            TextMeshProUGUI txtActive = txtActiveObj.AddComponent<TextMeshProUGUI>();
            txtActive.fontSize = 15f;
            txtActive.color = Color.white;
            txtActive.alignment = TextAlignmentOptions.Left;
            RectTransform txtActiveRt = txtActiveObj.GetComponent<RectTransform>();
            txtActiveRt.anchorMin = Vector2.zero; txtActiveRt.anchorMax = Vector2.one; txtActiveRt.sizeDelta = Vector2.zero;

            GameObject txtPlaceholderObj = new GameObject("Placeholder");
            txtPlaceholderObj.transform.SetParent(areaObj.transform, false);
            TextMeshProUGUI txtPlaceholder = txtPlaceholderObj.AddComponent<TextMeshProUGUI>();
            txtPlaceholder.fontSize = 15f;
            txtPlaceholder.color = new Color(0.6f, 0.6f, 0.6f, 0.6f);
            txtPlaceholder.text = "Nhập tin nhắn công cộng...";
            txtPlaceholder.alignment = TextAlignmentOptions.Left;
            RectTransform txtPlaceholderRt = txtPlaceholderObj.GetComponent<RectTransform>();
            txtPlaceholderRt.anchorMin = Vector2.zero; txtPlaceholderRt.anchorMax = Vector2.one; txtPlaceholderRt.sizeDelta = Vector2.zero;

            // TMP_InputField needs its viewport, text component and placeholder assigned before it
            // can show or edit text.
            chatInputField.textViewport = areaRt;
            chatInputField.textComponent = txtActive;
            chatInputField.placeholder = txtPlaceholder;

            // 1.3 Send Button
            GameObject sendObj = new GameObject("SendButton");
            sendObj.transform.SetParent(panelObj.transform, false);
            RectTransform sendRt = sendObj.AddComponent<RectTransform>();
            sendRt.sizeDelta = new Vector2(65, 50);
            Image sendImg = sendObj.AddComponent<Image>();
            sendImg.color = new Color(0.15f, 0.45f, 0.15f, 0.9f);
            if (roundedSprite != null)
            {
                sendImg.sprite = roundedSprite;
                sendImg.type = Image.Type.Sliced;
            }
            sendBtn = sendObj.AddComponent<Button>();

            GameObject sendTxtObj = new GameObject("SendText");
            sendTxtObj.transform.SetParent(sendObj.transform, false);
            TextMeshProUGUI sendTxt = sendTxtObj.AddComponent<TextMeshProUGUI>();
            sendTxt.fontSize = 14f;
            sendTxt.fontStyle = FontStyles.Bold;
            sendTxt.alignment = TextAlignmentOptions.Center;
            sendTxt.text = "GỬI";
            RectTransform sendTxtRt = sendTxtObj.GetComponent<RectTransform>();
            sendTxtRt.anchorMin = Vector2.zero; sendTxtRt.anchorMax = Vector2.one; sendTxtRt.sizeDelta = Vector2.zero;

            chatInputPanel = panelObj;
            // The panel starts hidden; Update, the HUD button and OpenChatInput show it.
            chatInputPanel.SetActive(false);
        }

        // 1.4 Nút mở khung Chat HUD
        if (hudChatBtn == null)
        {
            GameObject btnObj = new GameObject("HudChatBtn");
            btnObj.transform.SetParent(targetCanvas.transform, false);
            RectTransform btnRt = btnObj.AddComponent<RectTransform>();
            btnRt.anchorMin = new Vector2(1f, 0.5f);
            btnRt.anchorMax = new Vector2(1f, 0.5f);
            btnRt.pivot = new Vector2(1f, 0.5f);
            // Anchored to the middle of the right edge: the pivot keeps the button's right side 35
            // units left of the edge, and its centre sits 457 units below the vertical middle.
            btnRt.anchoredPosition = new Vector2(-35, -457);
            btnRt.sizeDelta = new Vector2(65, 65);

            Image btnImg = btnObj.AddComponent<Image>();
            btnImg.color = new Color(0.12f, 0.38f, 0.68f, 0.9f);
            if (roundedSprite != null)
            {
                btnImg.sprite = roundedSprite;
                btnImg.type = Image.Type.Sliced;
            }
            hudChatBtn = btnObj.AddComponent<Button>();

            GameObject txtObj = new GameObject("HudTxt");
            txtObj.transform.SetParent(btnObj.transform, false);
            TextMeshProUGUI txt = txtObj.AddComponent<TextMeshProUGUI>();
            txt.fontSize = 14; txt.fontStyle = FontStyles.Bold; txt.color = Color.white; txt.alignment = TextAlignmentOptions.Center;
            txt.text = "CHAT";
            RectTransform txtRt = txtObj.GetComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero; txtRt.anchorMax = Vector2.one; txtRt.sizeDelta = Vector2.zero;
        }

        // 1.5 World Chat Banner (chữ chạy từ phải qua trái)
        if (worldChatBannerPanel == null)
        {
            GameObject bannerObj = new GameObject("WorldChatBannerPanel");
            bannerObj.transform.SetParent(targetCanvas.transform, false);
            worldChatBannerRt = bannerObj.AddComponent<RectTransform>();
            worldChatBannerRt.anchorMin = new Vector2(0f, 1f);
            worldChatBannerRt.anchorMax = new Vector2(1f, 1f);
            worldChatBannerRt.pivot = new Vector2(0.5f, 1f);
            // The banner is anchored to the top edge with a top pivot, so y = 70 puts all 52 units
            // of its height above the screen. RoutinePlayWorldChat uses the same (0, 70) as its
            // hidden position.
            worldChatBannerRt.anchoredPosition = new Vector2(0f, 70f); // Ẩn bên trên
            worldChatBannerRt.sizeDelta = new Vector2(0, 52);

            Image bannerImg = bannerObj.AddComponent<Image>();
            bannerImg.color = new Color(0.06f, 0.06f, 0.06f, 0.95f);

            // Viền dưới Banner
            GameObject borderObj = new GameObject("BottomBorder");
            borderObj.transform.SetParent(bannerObj.transform, false);
            Image borderImg = borderObj.AddComponent<Image>();
            borderImg.color = new Color(0.85f, 0.65f, 0.15f, 0.8f);
            RectTransform borderRt = borderObj.GetComponent<RectTransform>();
            borderRt.anchorMin = new Vector2(0f, 0f);
            borderRt.anchorMax = new Vector2(1f, 0f);
            borderRt.pivot = new Vector2(0.5f, 0f);
            borderRt.anchoredPosition = Vector2.zero;
            borderRt.sizeDelta = new Vector2(0, 2);

            // Khung cắt (Mask) cho chữ chạy ngang
            GameObject viewportObj = new GameObject("Viewport");
            viewportObj.transform.SetParent(bannerObj.transform, false);
            RectTransform viewportRt = viewportObj.AddComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.sizeDelta = new Vector2(-20f, 0f); // Chừa lề 10px mỗi bên
            viewportObj.AddComponent<Image>(); // Cần Graphic để MaskableGraphic chặn viền Mask
            viewportObj.AddComponent<Mask>().showMaskGraphic = false;

            GameObject txtObj = new GameObject("WorldChatText");
            txtObj.transform.SetParent(viewportObj.transform, false);
            worldChatText = txtObj.AddComponent<TextMeshProUGUI>();
            worldChatText.fontSize = 18f;
            worldChatText.color = Color.white;
            worldChatText.alignment = TextAlignmentOptions.MidlineLeft;
            worldChatText.textWrappingMode = TextWrappingModes.NoWrap; // Cấm xuống hàng cho kênh Thế giới

            RectTransform txtRt = txtObj.GetComponent<RectTransform>();
            txtRt.anchorMin = new Vector2(0f, 0.5f);
            txtRt.anchorMax = new Vector2(0f, 0.5f);
            txtRt.pivot = new Vector2(0f, 0.5f);
            // This left-middle anchor and fixed size are only a starting layout;
            // RoutinePlayWorldChat re-anchors the text to the centre and resizes it to each
            // message.
            txtRt.sizeDelta = new Vector2(1000f, 40f);

            worldChatBannerPanel = bannerObj;
            worldChatBannerPanel.SetActive(false);
        }
        else
        {
            // For a banner assigned in the Inspector, the RectTransform and text are looked up
            // instead; GetComponentInChildren(true) also searches inactive children, because the
            // banner is usually inactive until a message plays.
            if (worldChatBannerRt == null)
            {
                worldChatBannerRt = worldChatBannerPanel.GetComponent<RectTransform>();
            }
            if (worldChatText == null)
            {
                worldChatText = worldChatBannerPanel.GetComponentInChildren<TextMeshProUGUI>(true);
            }
        }
        DoiBannerSangC();
    }


    #endregion

    /// <summary>
    /// Does nothing unless GiaoDienChung.CoC is true and a banner exists. It then gives the banner
    /// background the image from GiaoDienChung.Lay().theC and makes BottomBorder fully transparent.
    /// It also sets the text colour to GiaoDienChung.C_CHU and passes the text to
    /// GiaoDienChung.GanBoMau.
    /// </summary>
    private void DoiBannerSangC()
    {
        if (!GiaoDienChung.CoC || worldChatBannerPanel == null) return;
        Image imgBg = worldChatBannerPanel.GetComponent<Image>();
        if (imgBg != null) GiaoDienChung.DatAnh(imgBg, GiaoDienChung.Lay().theC, true);
        // An vien duoi Banner
        Transform bd = worldChatBannerPanel.transform.Find("BottomBorder");
        if (bd != null && bd.GetComponent<Image>() != null)
            bd.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
        if (worldChatText != null) { worldChatText.color = GiaoDienChung.C_CHU; GiaoDienChung.GanBoMau(worldChatText); }
    }

    #region Phương thức xử lý UI Hành động

    /// <summary>
    /// Changes only the label, the placeholder and the flag; the chosen channel takes effect on the
    /// next SendChatMessage.
    /// </summary>
    private void ToggleChatChannel()
    {
        isWorldChat = !isWorldChat;

        if (channelBtnText != null)
        {
            channelBtnText.text = isWorldChat ? "<color=#FF1493>[THẾ GIỚI]</color>" : "<color=#00FFFF>[CÔNG CỘNG]</color>";
        }

        if (chatInputField != null && chatInputField.placeholder != null)
        {
            TextMeshProUGUI phTxt = chatInputField.placeholder as TextMeshProUGUI;
            if (phTxt != null)
            {
                phTxt.text = isWorldChat ? "Nhập tin thế giới (Tốn 5 Kim cương)..." : "Nhập tin nhắn công cộng...";
            }
        }
    }

    /// <summary>
    /// The HUD button handler: it closes the panel when it is open and opens it when it is closed.
    /// </summary>
    private void ToggleChatInputPanel()
    {
        if (chatInputPanel == null) return;

        if (chatInputPanel.activeSelf)
        {
            CloseChatInput();
        }
        else
        {
            OpenChatInput();
        }
    }

    /// <summary>
    /// Also shows the emoji toggle, which BuildEmojiPicker and CloseChatInput keep hidden while
    /// chat is closed.
    /// </summary>
    private void OpenChatInput()
    {
        if (chatInputPanel == null) return;
        chatInputPanel.SetActive(true);
        if (emojiToggleBtn != null) emojiToggleBtn.gameObject.SetActive(true);
        if (chatInputField != null)
        {
            // Any leftover text is cleared, then the field gets focus so the player can type at
            // once without clicking.
            chatInputField.text = "";
            chatInputField.ActivateInputField();
        }
    }

    /// <summary>
    /// Unfocuses the field before hiding the panel, and hides the emoji toggle and picker with it,
    /// so neither is left on screen without the input panel.
    /// </summary>
    private void CloseChatInput()
    {
        if (chatInputPanel == null) return;
        if (chatInputField != null)
        {
            chatInputField.DeactivateInputField(false);
        }
        chatInputPanel.SetActive(false);
        if (emojiToggleBtn != null) emojiToggleBtn.gameObject.SetActive(false);
        if (emojiPickerPanel != null) emojiPickerPanel.SetActive(false);
    }

    // [BẢNG CHỌN ICON] Toàn bộ icon build sẵn có thì bấm cái là hiện ra chọn, gửi icon thay cho chữ.
    private void BuildEmojiPicker()
    {
        EmojiLibrary lib = EmojiLibrary.Get();
        // An empty or missing library creates no picker at all, and the emoji toggle and picker
        // fields stay as assigned.
        if (lib == null || lib.Count == 0) return;

        // Da dung san bang thi noi vao
        if (emojiPickerPanel != null)
        {
            // Scene-built picker path: fill the existing grid, wire the toggle, then hide both
            // until chat opens.
            DoIconVaoLuoi(lib);
            NoiNutEmoji(lib);
            emojiPickerPanel.SetActive(false);

            // Nut mat cuoi chi hien khi khung chat dang mo, dong khung la an
            if (emojiToggleBtn != null) emojiToggleBtn.gameObject.SetActive(false);
            return;
        }

        Canvas canvas = GetComponentInParent<Canvas>();
        // Falls back to the first Canvas in the scene when this object is not under one; with no
        // Canvas at all, no picker is built.
        if (canvas == null) canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null) return;

        Sprite roundedSprite = UISpriteFactory.RoundedBackground();

        // Nut mat cuoi nho nam sat goc trai khung chat
        GameObject btnObj = new GameObject("EmojiToggleBtn");
        btnObj.transform.SetParent(canvas.transform, false);
        RectTransform btnRt = btnObj.AddComponent<RectTransform>();
        btnRt.anchorMin = new Vector2(0.5f, 0f);
        btnRt.anchorMax = new Vector2(0.5f, 0f);
        btnRt.pivot = new Vector2(0.5f, 0f);
        btnRt.sizeDelta = new Vector2(48, 48);
        // The input panel is 550 wide and centred, so its left edge is at x = -275. A 48-wide
        // button centred at -315 spans -339 to -291, which places it 16 units to the left of the
        // panel at the same bottom height of 100.
        btnRt.anchoredPosition = new Vector2(-315f, 100f);

        Image btnImg = btnObj.AddComponent<Image>();
        btnImg.color = new Color(0.15f, 0.35f, 0.55f, 0.95f);
        if (roundedSprite != null) { btnImg.sprite = roundedSprite; btnImg.type = Image.Type.Sliced; }
        emojiToggleBtn = btnObj.AddComponent<Button>();

        GameObject faceObj = new GameObject("Face");
        faceObj.transform.SetParent(btnObj.transform, false);
        RectTransform faceRt = faceObj.AddComponent<RectTransform>();
        faceRt.anchorMin = Vector2.zero; faceRt.anchorMax = Vector2.one;
        faceRt.offsetMin = new Vector2(6f, 6f); faceRt.offsetMax = new Vector2(-6f, -6f);
        Image faceImg = faceObj.AddComponent<Image>();
        faceImg.raycastTarget = false;
        faceImg.preserveAspect = true;
        // Starts with the first picker sprite; NoiNutEmoji may replace it afterwards.
        faceImg.sprite = lib.GetPicker(0);

        // Bang chon icon, noi len tren khung chat
        emojiPickerPanel = new GameObject("EmojiPickerPanel");
        emojiPickerPanel.transform.SetParent(canvas.transform, false);
        RectTransform pickerRt = emojiPickerPanel.AddComponent<RectTransform>();
        pickerRt.anchorMin = new Vector2(0.5f, 0f);
        pickerRt.anchorMax = new Vector2(0.5f, 0f);
        pickerRt.pivot = new Vector2(0.5f, 0f);
        pickerRt.sizeDelta = new Vector2(430, 300);
        // The input panel runs from y = 100 to 100 + 60 = 160, so the picker's bottom edge at 160
        // rests directly on top of it.
        pickerRt.anchoredPosition = new Vector2(0, 160f);

        Image pickerImg = emojiPickerPanel.AddComponent<Image>();
        pickerImg.color = new Color(0.08f, 0.08f, 0.10f, 0.96f);
        if (roundedSprite != null) { pickerImg.sprite = roundedSprite; pickerImg.type = Image.Type.Sliced; }

        // The grid is built before NoiNutEmoji so the toggle's face sprite can be set from the
        // same library.
        BuildEmojiGrid(lib, emojiPickerPanel.transform);
        NoiNutEmoji(lib);

        emojiPickerPanel.SetActive(false);
        emojiToggleBtn.gameObject.SetActive(false);
    }

    // Noi nut mat cuoi va bang chon icon voi khung chat:
    // dong khung thi an nut theo, bam nut thi bat/tat bang chon.
    private void NoiNutEmoji(EmojiLibrary lib)
    {
        // Without a toggle button nothing is wired. The face sprite is replaced when it is empty
        // or when lib.CoDong is true, using picker index 1 when CoDong is set and index 0
        // otherwise.
        if (emojiToggleBtn == null) return;
        emojiToggleBtn.onClick.RemoveListener(ToggleEmojiPicker);
        emojiToggleBtn.onClick.AddListener(ToggleEmojiPicker);

        Transform faceTr = emojiToggleBtn.transform.Find("Face");
        if (faceTr != null && lib != null && lib.Count > 0)
        {
            Image faceImg = faceTr.GetComponent<Image>();
            if (faceImg != null && (faceImg.sprite == null || lib.CoDong))
                faceImg.sprite = lib.GetPicker(lib.CoDong ? 1 : 0);
        }
    }

    // Bang icon da dung san: bo cac o icon cu, do icon vao o mau cua bang.
    // Goi lai nhieu lan cung khong nhan doi.
    private void DoIconVaoLuoi(EmojiLibrary lib)
    {
        // A picker assigned without its grid Content is left empty and only logs a warning.
        if (emojiGridContent == null)
        {
            Debug.LogWarning("[Chat] Đã kéo bảng icon vào nhưng bỏ trống ô 'Emoji Grid Content' -> không biết đổ icon vào đâu. Hãy kéo Content của Scroll View vào ô đó.");
            return;
        }

        // Xoa o build san / o do lan truoc nhung giu o mau
        for (int i = emojiGridContent.childCount - 1; i >= 0; i--)
        {
            // Runs from the last child down and skips the template cell. Destroy takes effect
            // later in the frame, so the children can still be read by index during the loop.
            GameObject con = emojiGridContent.GetChild(i).gameObject;
            if (mauOEmoji != null && con == mauOEmoji) continue;
            Destroy(con);
        }
        if (mauOEmoji != null) mauOEmoji.SetActive(false); // o mau khong duoc hien khi chua do icon

        // A null picker sprite is skipped, but cells keep the library index in their name and
        // click handler. With sprites 0 and 2 present and 1 missing, the cells are Emoji_0 and
        // Emoji_2, and each sends its own index.
        for (int i = 0; i < lib.Count; i++)
        {
            Sprite sp = lib.GetPicker(i);
            if (sp == null) continue;
            // The loop variable is shared by every iteration, so each lambda captures this
            // per-iteration copy instead. Capturing i directly would make every cell send
            // lib.Count once the loop ends.
            int index = i;

            GameObject cell;
            if (mauOEmoji != null)
            {
                // Each icon clones the template into the Content, so size, background and button
                // look are edited in one place. The clone is activated because the template itself
                // was just hidden.
                cell = Instantiate(mauOEmoji, emojiGridContent); // ke ca khung nen va Button
                cell.SetActive(true);
            }
            else
            {
                cell = new GameObject("Emoji", typeof(RectTransform));
                cell.transform.SetParent(emojiGridContent, false);
                Image img = cell.AddComponent<Image>();
                img.preserveAspect = true;
                Button bt = cell.AddComponent<Button>();
                bt.targetGraphic = img;
            }
            // Dat ten o theo so thu tu icon
            cell.name = $"Emoji_{i}";

            // Anh icon nam o cell/Icon (chay dong). Khong co Icon thi dung anh cua chinh o.
            Transform iconTr = cell.transform.Find("Icon");
            // The sprite goes on a child named Icon when the cell has one, otherwise on the cell's
            // own Image. That image is also passed to EmojiChay.Gan together with lib.LayDong(i).
            Image iconImg = iconTr != null ? iconTr.GetComponent<Image>() : cell.GetComponent<Image>();
            if (iconImg != null)
            {
                iconImg.sprite = sp;
                iconImg.preserveAspect = true;
                iconImg.enabled = true;
                EmojiChay.Gan(iconImg, lib.LayDong(i)); // chay dong duoi anh
            }

            // O mau co the chua co Button nen noi Button o day
            Button cellBtn = cell.GetComponent<Button>();
            if (cellBtn == null) cellBtn = cell.AddComponent<Button>();
            // Clears any listeners added by code before binding, so a clicked cell calls SendEmoji
            // only for its own index.
            cellBtn.onClick.RemoveAllListeners();
            cellBtn.onClick.AddListener(() => SendEmoji(index));
        }
    }

    // Dung khung cuon luoi icon (ScrollRect > Viewport > Content) khi bang chua co san trong scene.
    private void BuildEmojiGrid(EmojiLibrary lib, Transform parent)
    {
        // Builds ScrollRect > Viewport > Content inside the picker and points emojiGridContent at
        // the new Content. The viewport is inset 8 units on every side.
        GameObject vpObj = new GameObject("Viewport");
        vpObj.transform.SetParent(parent, false);
        RectTransform vpRt = vpObj.AddComponent<RectTransform>();
        vpRt.anchorMin = Vector2.zero; vpRt.anchorMax = Vector2.one;
        vpRt.offsetMin = new Vector2(8, 8); vpRt.offsetMax = new Vector2(-8, -8);
        Image vpImg = vpObj.AddComponent<Image>();
        // Mask needs a Graphic to define the clipping area; the nearly transparent image provides
        // one, and showMaskGraphic hides it.
        vpImg.color = new Color(1f, 1f, 1f, 0.01f);
        vpObj.AddComponent<Mask>().showMaskGraphic = false;

        // The ScrollRect sits on the picker panel itself; it scrolls only vertically and stops at
        // the ends instead of bouncing.
        ScrollRect sr = parent.gameObject.AddComponent<ScrollRect>();
        sr.horizontal = false; sr.vertical = true;
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 30f;
        sr.viewport = vpRt;

        GameObject contentObj = new GameObject("Content");
        contentObj.transform.SetParent(vpObj.transform, false);
        RectTransform contentRt = contentObj.AddComponent<RectTransform>();
        contentRt.anchorMin = new Vector2(0, 1); contentRt.anchorMax = new Vector2(1, 1);
        contentRt.pivot = new Vector2(0.5f, 1); contentRt.anchoredPosition = Vector2.zero;
        GridLayoutGroup grid = contentObj.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(48, 48);
        grid.spacing = new Vector2(6, 6);
        grid.padding = new RectOffset(6, 6, 6, 6);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // Seven 48-unit columns with spacing 6 and padding 6 on each side take 6 + 7×48 + 6×6 + 6
        // = 384 units, which fits inside the 430 − 16 = 414 wide viewport.
        grid.constraintCount = 7;
        // Content height follows the number of rows. 35 icons make 5 rows, 6 + 5×48 + 4×6 + 6 =
        // 276, which fits the 284-high viewport. 42 icons make 6 rows and 330 units, which
        // scrolls.
        contentObj.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        sr.content = contentRt;
        emojiGridContent = contentRt;

        for (int i = 0; i < lib.Count; i++)
        {
            int index = i;
            Sprite sp = lib.GetPicker(i);
            if (sp == null) continue;
            GameObject cell = new GameObject($"Emoji_{i}");
            cell.transform.SetParent(contentObj.transform, false);
            cell.AddComponent<RectTransform>();
            Image img = cell.AddComponent<Image>();
            img.sprite = sp;
            img.preserveAspect = true;
            Button btn = cell.AddComponent<Button>();
            btn.targetGraphic = img;
            // Binds the per-iteration copy of the index for the same reason as in DoIconVaoLuoi.
            btn.onClick.AddListener(() => SendEmoji(index));
        }
    }

    /// <summary>
    /// Bound to the emoji toggle by NoiNutEmoji; it shows and hides the picker without touching the
    /// input panel.
    /// </summary>
    private void ToggleEmojiPicker()
    {
        if (emojiPickerPanel == null) return;
        emojiPickerPanel.SetActive(!emojiPickerPanel.activeSelf);
    }

    // Icon gui dung luong cua tin thuong: gui luon roi dong khung chat
    private void SendEmoji(int index)
    {
        // The emoji goes out as the string from EmojiLibrary.Encode over the public channel,
        // whichever channel isWorldChat selects. The picker and chat then close even when no local
        // PlayerChat was found.
        PlayerChat localPlayerChat = FindLocalPlayerChat();
        if (localPlayerChat != null)
            localPlayerChat.CmdSendPublicChat(EmojiLibrary.Encode(index));
        if (emojiPickerPanel != null) emojiPickerPanel.SetActive(false);
        CloseChatInput();
    }

    private void SendChatMessage()
    {
        // An empty field closes chat, so pressing Enter on an open, empty panel acts as cancel.
        if (chatInputField == null || string.IsNullOrEmpty(chatInputField.text))
        {
            CloseChatInput();
            return;
        }

        // Whitespace-only input trims to empty and returns without closing, leaving the panel open
        // for more typing.
        string message = chatInputField.text.Trim();
        if (string.IsNullOrEmpty(message))
        {
            return; // Giữ khung chat mở cho đến khi nhập nội dung hợp lệ
        }

        // [ADMIN CHAT COMMAND] Lệnh Admin gõ 'full' trong khung chat để hồi máu nhanh
        if (message.ToLower() == "full")
        {
            // Text that lowercases to "full", for example "FULL", is not sent as chat. It calls
            // CmdChatFull on the local player's PlayerStats, then clears and closes the field.
            PlayerChat localPlayer = FindLocalPlayerChat();
            PlayerStats stats = localPlayer != null ? localPlayer.GetComponent<PlayerStats>() : null;
            if (stats != null)
            {
                stats.CmdChatFull(); // Gửi lệnh hồi máu lên Server
            }
            chatInputField.text = "";
            CloseChatInput();
            return;
        }

        if (message.ToLower() == "adminchill")
        {
            // "adminchill" in any letter case is also kept out of chat; it calls
            // CmdRequestAdminUI(null) on the local player's PlayerStats.
            PlayerChat localPlayer = FindLocalPlayerChat();
            if (localPlayer != null)
            {
                PlayerStats stats = localPlayer.GetComponent<PlayerStats>();
                if (stats != null)
                {
                    stats.CmdRequestAdminUI(null); // Kích hoạt bảng Admin UI cục bộ
                }
            }
            chatInputField.text = "";
            CloseChatInput();
            return;
        }

        PlayerChat localPlayerChat = FindLocalPlayerChat();
        if (localPlayerChat != null)
        {
            // This is the only place the channel flag takes effect. When no local PlayerChat
            // exists, an error is logged, but the input is still cleared and closed below.
            if (isWorldChat)
            {
                localPlayerChat.CmdSendWorldChat(message); // Gửi lệnh World Chat lên Server
            }
            else
            {
                localPlayerChat.CmdSendPublicChat(message); // Gửi lệnh Public Chat thường lên Server
            }
        }
        else
        {
            Debug.LogError("[ChatUIManager] Không tìm thấy Component PlayerChat của Local Player trong cảnh!");
        }

        // Xóa trắng nội dung nhập sau khi gửi xong
        chatInputField.text = "";
        CloseChatInput();
    }

    /// <summary>
    /// Tìm component chat của người chơi cục bộ (IsOwner)
    /// </summary>
    private PlayerChat FindLocalPlayerChat()
    {
        // Scans every PlayerChat in the scene on each call and returns the first one the local
        // client owns, or null when there is none, for example before the local player has
        // spawned.
        PlayerChat[] allChats = FindObjectsByType<PlayerChat>(FindObjectsSortMode.None);
        foreach (PlayerChat pc in allChats)
        {
            if (pc != null && pc.IsOwner)
            {
                return pc;
            }
        }
        return null;
    }

    #endregion

    #region Hàm Nhận & Hiển thị Kênh Thế giới trên Banner trượt

    private void OnWorldChatReceived(WorldChatBroadcastMsg msg, Channel channel)
    {
        Debug.Log($"[ChatUIManager Client] Nhận World Chat Broadcast từ '{msg.senderName}': {msg.message}");
        // Every broadcast is queued first. StartCoroutine runs the processor up to its first yield
        // straight away, so isWorldChatPlaying is already true when the next broadcast arrives and
        // no second processor starts.
        worldChatQueue.Enqueue(msg);
        if (!isWorldChatPlaying)
        {
            StartCoroutine(RoutineProcessWorldChatQueue());
        }
    }

    /// <summary>
    /// Messages queued during playback are picked up by the same loop, because it re-checks Count
    /// after each message finishes.
    /// </summary>
    private System.Collections.IEnumerator RoutineProcessWorldChatQueue()
    {
        isWorldChatPlaying = true;
        while (worldChatQueue.Count > 0)
        {
            WorldChatBroadcastMsg msg = worldChatQueue.Dequeue();
            // Waiting on the nested coroutine keeps banners from overlapping: the next message
            // starts only after the previous one has scrolled off and hidden.
            yield return StartCoroutine(RoutinePlayWorldChat(msg.senderName, msg.message));
        }
        isWorldChatPlaying = false;
    }

    private System.Collections.IEnumerator RoutinePlayWorldChat(string senderName, string message)
    {
        // Without a banner or text the message is dropped, and the processor moves on to the next
        // one.
        if (worldChatText == null || worldChatBannerPanel == null)
        {
            yield break;
        }

        // Chuẩn bị chuỗi nội dung hiển thị
        worldChatText.text = $"<color=#FFD700><b>[THẾ GIỚI]</b></color> <color=#1E90FF><b>{ChuTron(senderName)}</b></color>: {ChuTron(message)}";
        // Forces TMP to lay out the new text now, so preferredWidth below measures this message
        // rather than the previous one.
        worldChatText.ForceMeshUpdate();

        float textWidth = worldChatText.preferredWidth;
        RectTransform txtRt = worldChatText.GetComponent<RectTransform>();
        // The rect is widened to the text plus 20 units, so the no-wrap text is never cut off by
        // its own rect; only the viewport mask clips it.
        txtRt.sizeDelta = new Vector2(textWidth + 20f, 40f);

        // Chiều rộng Canvas
        float canvasWidth = canvasRectWidth();

        // Cấu hình vị trí bắt đầu và kết thúc, chữ chạy từ phải sang trái
        txtRt.anchorMin = new Vector2(0.5f, 0.5f);
        txtRt.anchorMax = new Vector2(0.5f, 0.5f);
        txtRt.pivot = new Vector2(0.5f, 0.5f);

        // The text is centre-pivoted, so it is fully off-screen once its centre is half its width
        // past an edge. With canvas width 1920 and text 600: startX = 960 + 300 + 20 = 1280 and
        // endX = -1280, so at 160 units per second the scroll lasts 2560 / 160 = 16 s.
        float halfText = textWidth / 2f;
        float startX = (canvasWidth / 2f) + halfText + 20f; // Bắt đầu ẩn kín ở mép PHẢI
        float endX = -(canvasWidth / 2f) - halfText - 20f;  // Kết thúc ẩn kín ở mép TRÁI

        txtRt.anchoredPosition = new Vector2(startX, 0f);

        // 1. Banner trượt từ trên xuống vị trí Y=0
        Vector2 hiddenPos = new Vector2(0f, 70f);
        Vector2 shownPos = new Vector2(0f, 0f);
        worldChatBannerRt.anchoredPosition = hiddenPos;
        worldChatBannerPanel.SetActive(true);

        float elapsed = 0f;
        float slideDuration = 0.3f;
        while (elapsed < slideDuration)
        {
            elapsed += Time.deltaTime;
            // t goes past 1 on the last frame, but Vector2.Lerp clamps it; the assignment after
            // the loop also snaps the banner to exactly y = 0.
            float t = elapsed / slideDuration;
            worldChatBannerRt.anchoredPosition = Vector2.Lerp(hiddenPos, shownPos, t);
            yield return null;
        }
        worldChatBannerRt.anchoredPosition = shownPos;

        // 2. Chữ trượt tuyến tính từ phải sang trái
        float scrollSpeed = 160f;
        float currentX = startX;

        while (currentX > endX)
        {
            // The step is scaled by deltaTime, so the scroll speed stays the same at any frame
            // rate.
            currentX -= scrollSpeed * Time.deltaTime;
            txtRt.anchoredPosition = new Vector2(currentX, 0f);
            yield return null;
        }

        // 3. Chữ chạy xong thì ẩn Banner
        worldChatBannerRt.anchoredPosition = hiddenPos;
        // The banner is reset to the hidden position before it is deactivated, so the next message
        // slides down from the same starting point.
        worldChatBannerPanel.SetActive(false);
    }

    // Hien chu nguoi choi nguyen van, khong doc the dinh dang ben trong
    private static string ChuTron(string s)
    {
        // Null or empty input becomes an empty string, so a missing sender or message shows
        // nothing instead of throwing.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // noparse makes TMP show tags as literal text. Adding a zero-width space after every "<"
        // also breaks a "</noparse>" inside the player's text, so it cannot close the block early
        // and let later tags render.
        return "<noparse>" + s.Replace("<", "<\u200B") + "</noparse>";
    }

    /// <summary>
    /// Returns the canvas width in canvas units, which is the same space the banner's
    /// anchoredPosition uses. With no Canvas it falls back to Screen.width in pixels.
    /// </summary>
    private float canvasRectWidth()
    {
        Canvas attachedCanvas = this.GetComponent<Canvas>();
        if (attachedCanvas == null) attachedCanvas = this.GetComponentInParent<Canvas>();
        if (attachedCanvas != null)
        {
            RectTransform canvasRt = attachedCanvas.GetComponent<RectTransform>();
            if (canvasRt != null) return canvasRt.rect.width;
        }
        return Screen.width;
    }

    #endregion


}
