/*
 * Shows a short-lived chat bubble or emoji icon above a character on a UI canvas, and builds the
 * bubble in code when no panel and text are assigned. Start reuses or creates the panel, anchors
 * it by its bottom edge at bubbleHeight and hides it. ShowBubble sends messages that
 * EmojiLibrary.TryDecode accepts to ShowEmoji, and all others to the text panel. Text and emoji
 * share one hideTimer, and showing one hides the other. Update counts the timer down, fades the
 * visible element over its last 0.8 seconds and hides it at zero, while the emoji object and its
 * overlay are created the first time they are needed.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PlayerChatBubble : MonoBehaviour
{
    [Header("Cấu hình Tự động")]
    public float autoHideTime = 4f;

    [Header("Cấu hình Thủ công (Nếu có)")]
    public GameObject bubblePanel;
    public TextMeshProUGUI bubbleText;

    [Header("Vị trí và cỡ chữ")]
    [Tooltip("Bong bóng nằm cao bao nhiêu so với đầu nhân vật. Tăng lên nếu thấy còn thấp.")]
    public float bubbleHeight = 60f;
    [Tooltip("Cỡ chữ trong bong bóng.")]
    public float fontSize = 30f;
    [Tooltip("Chiều rộng tối đa trước khi chữ xuống dòng.")]
    public float maxBubbleWidth = 260f;

    [Tooltip("Cỡ icon (bong bóng emoji) hiện trên đầu nhân vật, theo đơn vị của Canvas.")]
    public float emojiSize = 150f;

    /// <summary>
    /// Shared by the text and emoji paths, so each new message restarts the countdown for whichever
    /// is shown.
    /// </summary>
    private float hideTimer;
    private CanvasGroup canvasGroup;

    private GameObject emojiObj;
    private Image emojiImage;
    private CanvasGroup emojiGroup;
    private Image matEmoji;

    void Start()
    {
        // If either reference is missing, both are replaced with newly built objects.
        if (bubblePanel == null || bubbleText == null)
        {
            CreateBubbleProgrammatically();
        }

        // Also applied to an assigned panel so it grows upward from the same point as a generated
        // one.
        ApplyBottomPivot();

        if (bubblePanel != null)
        {
            canvasGroup = bubblePanel.GetComponent<CanvasGroup>();
            if (canvasGroup == null) canvasGroup = bubblePanel.AddComponent<CanvasGroup>();
            // The CanvasGroup exists so Update can fade the panel; it stays hidden until the first
            // message.
            bubblePanel.SetActive(false);
        }
    }

    private void ApplyBottomPivot()
    {
        if (bubblePanel == null) return;
        RectTransform rt = bubblePanel.GetComponent<RectTransform>();
        if (rt == null) return;

        // A bottom pivot keeps the lower edge fixed, so extra lines of text push the bubble upward
        // rather than down over the head.
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, bubbleHeight);
    }

    private void CreateBubbleProgrammatically()
    {
        // Looks on this object and its children first; otherwise it makes a world-space canvas 1.8
        // units up at scale 0.02, so its 400×200 rect spans 8×4 world units.
        Canvas canvas = GetComponentInChildren<Canvas>();
        if (canvas == null)
        {
            Debug.LogWarning($"[PlayerChatBubble] Không tìm thấy Canvas trên {gameObject.name}. Tự động tạo Canvas mới.");
            GameObject canvasObj = new GameObject("ChatBubbleCanvas");
            canvasObj.transform.SetParent(this.transform);
            canvasObj.transform.localPosition = new Vector3(0, 1.8f, 0);
            canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.dynamicPixelsPerUnit = 10f;
            RectTransform crt = canvasObj.GetComponent<RectTransform>();
            crt.sizeDelta = new Vector2(400, 200);
            crt.localScale = new Vector3(0.02f, 0.02f, 1f);
        }

        GameObject panelObj = new GameObject("ChatBubblePanel");
        panelObj.transform.SetParent(canvas.transform, false);

        RectTransform rt = panelObj.AddComponent<RectTransform>();
        // Starting size only; the ContentSizeFitter below replaces it with the preferred size of
        // the content.
        rt.sizeDelta = new Vector2(150, 60);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, bubbleHeight);

        Image bg = panelObj.AddComponent<Image>();
        bg.color = new Color(0.12f, 0.12f, 0.12f, 0.85f);
        Sprite round = UISpriteFactory.RoundedBackground();
        if (round != null) { bg.sprite = round; bg.type = Image.Type.Sliced; }
        // “Tấm bìa” của hệ thống (C thẻ dùng chung) thay cho ô đen đơn điệu.
        bool bia = GiaoDienChung.CoC && GiaoDienChung.Lay().theC != null;
        // bia also picks the padding and the text colour further down.
        if (bia) GiaoDienChung.DatAnh(bg, GiaoDienChung.Lay().theC, true);

        ContentSizeFitter fitter = panelObj.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        VerticalLayoutGroup layout = panelObj.AddComponent<VerticalLayoutGroup>();
        // Lề đủ rộng cho bong bóng “bìa”; ô đơn chỉ cần đệm chữ nhỏ.
        layout.padding = bia ? new RectOffset(26, 26, 18, 18) : new RectOffset(22, 22, 16, 16);
        layout.childAlignment = TextAnchor.MiddleCenter;
        // The group sizes the text from its LayoutElement width and its wrapped height, and the
        // fitter wraps the panel around that plus padding; a 260-wide line with 22/22 padding
        // gives a 304-wide panel.
        layout.childControlWidth = true;
        layout.childControlHeight = true;

        GameObject textObj = new GameObject("ChatBubbleText");
        textObj.transform.SetParent(panelObj.transform, false);
        TextMeshProUGUI tmp = textObj.AddComponent<TextMeshProUGUI>();
        // Không dùng rich text: dấu ngoặc vuông "[" trong nội dung chat sẽ bị hiểu
        // nhầm thành thẻ màu/mô tả sprite và lệch cả dòng chữ.
        tmp.richText = false;
        tmp.fontSize = fontSize;
        // Chữ nâu sậm trên bìa kem cho giống bong bóng chat; trắng trên ô nền gốc.
        tmp.color = bia ? GiaoDienChung.C_CHU : Color.white;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.Normal;
        tmp.margin = Vector4.zero;
        textObj.AddComponent<LayoutElement>().preferredWidth = maxBubbleWidth;

        bubblePanel = panelObj;
        bubbleText = tmp;
    }

    public void ShowBubble(string message)
    {
        // Emoji codes are checked before the null test below, so emoji can still show when the
        // text panel is missing.
        if (EmojiLibrary.TryDecode(message, out int emojiIndex))
        {
            ShowEmoji(emojiIndex);
            return;
        }

        if (bubbleText == null || bubblePanel == null) return;

        // Đang có emoji thì tắt đi, để chữ được hiển thị.
        if (emojiObj != null) emojiObj.SetActive(false);

        bubbleText.text = message;
        bubblePanel.SetActive(true);

        LayoutElement le = bubbleText.GetComponent<LayoutElement>();
        if (le == null) le = bubbleText.gameObject.AddComponent<LayoutElement>();

        // Rebuilds the text mesh so preferredWidth measures the new message; for example, a
        // 180-wide line keeps width 180, while a 500-wide line is capped at 260 and wraps.
        bubbleText.ForceMeshUpdate();
        float textWidth = bubbleText.preferredWidth;
        le.preferredWidth = Mathf.Min(textWidth, maxBubbleWidth);

        // Forces the panel to its final size in this frame instead of waiting for the next layout
        // pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(bubblePanel.GetComponent<RectTransform>());

        if (canvasGroup != null) canvasGroup.alpha = 1f;
        hideTimer = autoHideTime;
    }

    private void ShowEmoji(int index)
    {
        EmojiLibrary lib = EmojiLibrary.Get();
        Sprite sprite = lib != null ? lib.GetBubble(index) : null;

        if (sprite == null)
        {
            // Không nạp được ảnh bong bóng: dùng icon để người xa vẫn biết là emoji,
            // thay vì im lặng làm người gửi tưởng đã gửi được.
            if (bubbleText != null && bubblePanel != null)
            {
                if (emojiObj != null) emojiObj.SetActive(false);
                // Fallback marker shown and timed like any text message.
                bubbleText.text = "[icon]";
                bubblePanel.SetActive(true);
                hideTimer = autoHideTime;
                if (canvasGroup != null) canvasGroup.alpha = 1f;
            }
            return;
        }

        EnsureEmojiObject();
        if (emojiObj == null) return;

        // Update's text branch runs first whenever the panel is active, so the panel must be
        // hidden for the emoji countdown and fade to run.
        if (bubblePanel != null) bubblePanel.SetActive(false);

        // Emoji có dáng chạy: phủ hoạt ảnh đang chạy lên icon bong bóng.
        var động = lib.LayDong(index);
        Image mat = MatEmoji();
        if (động != null && lib.bongBong != null && mat != null)
        {
            // Tấm chạy bọc trong thẻ “bong bóng”; ảnh nền đổi rồi mới đắp hoạt ảnh lên.
            EmojiChay.Gan(emojiImage, null);
            emojiImage.sprite = lib.bongBong;
            mat.gameObject.SetActive(true);
            EmojiChay.Gan(mat, động);
        }
        else
        {
            // Hides the overlay so an earlier animated emoji does not stay on top of a static one.
            if (mat != null) mat.gameObject.SetActive(false);
            emojiImage.sprite = sprite;
        }
        emojiObj.SetActive(true);
        if (emojiGroup != null) emojiGroup.alpha = 1f;
        hideTimer = autoHideTime;
    }

    // Mặt gắn lên “bong bóng” chat: chạy đúng cảm xúc của emoji.
    private Image MatEmoji()
    {
        // Returns the cached overlay, or null while emojiObj does not exist yet; ShowEmoji checks
        // for null.
        if (matEmoji != null || emojiObj == null) return matEmoji;
        var go = new GameObject("Mat", typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(emojiObj.transform, false);
        // Inset anchors with zero offsets make the overlay 80% of the width and 69% of the height,
        // starting 24% up; at emojiSize 150 it is 120×103.5.
        rt.anchorMin = new Vector2(0.1f, 0.24f);
        rt.anchorMax = new Vector2(0.9f, 0.93f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        matEmoji = go.GetComponent<Image>();
        matEmoji.preserveAspect = true;
        matEmoji.raycastTarget = false;
        return matEmoji;
    }

    private void EnsureEmojiObject()
    {
        if (emojiObj != null) return;

        // Made a sibling of the text panel, so it shares the canvas and the same bottom-pivot
        // placement; with no panel parent or child canvas, emojiObj stays null and ShowEmoji
        // returns.
        Transform parent = bubblePanel != null ? bubblePanel.transform.parent : null;
        if (parent == null)
        {
            Canvas canvas = GetComponentInChildren<Canvas>();
            if (canvas != null) parent = canvas.transform;
        }
        if (parent == null) return;

        emojiObj = new GameObject("ChatEmoji");
        emojiObj.transform.SetParent(parent, false);

        RectTransform rt = emojiObj.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(emojiSize, emojiSize);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, bubbleHeight);

        emojiImage = emojiObj.AddComponent<Image>();
        emojiImage.preserveAspect = true;
        emojiImage.raycastTarget = false;

        emojiGroup = emojiObj.AddComponent<CanvasGroup>();
        // Starts inactive; ShowEmoji turns it on.
        emojiObj.SetActive(false);
    }

    void Update()
    {
        // Show methods deactivate the other element, so at most one branch has something to count
        // down.
        if (bubblePanel != null && bubblePanel.activeSelf)
        {
            hideTimer -= Time.deltaTime;
            if (hideTimer <= 0.8f && canvasGroup != null)
            {
                // Linear fade: at hideTimer 0.4, alpha is 0.5; Max stops a frame that overshoots
                // zero from giving a negative alpha.
                canvasGroup.alpha = Mathf.Max(0f, hideTimer / 0.8f);
            }
            // Alpha is left at 0 here; the next ShowBubble sets it back to 1.
            if (hideTimer <= 0f) bubblePanel.SetActive(false);
        }
        else if (emojiObj != null && emojiObj.activeSelf)
        {
            hideTimer -= Time.deltaTime;
            if (hideTimer <= 0.8f && emojiGroup != null)
            {
                emojiGroup.alpha = Mathf.Max(0f, hideTimer / 0.8f);
            }
            if (hideTimer <= 0f) emojiObj.SetActive(false);
        }
    }
}
