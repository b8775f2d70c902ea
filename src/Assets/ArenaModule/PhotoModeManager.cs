using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Chế độ CHỤP ẢNH: 1 nút (gán ở Inspector) để ẨN mọi giao diện cho đẹp, bấm
/// lần nữa để HIỆN lại. Nhân vật / thế giới trong game KHÔNG bị dừng hay đổi
/// gì cả, chỉ ẩn LỚP UI (HUD xanh, số kim cương, nút...).
///
/// HƯỚNG DẪN (rất đơn giản):
///  1. Gắn script này vào MỘT object nằm bên trong Canvas giao diện của game.
///     Nó sẽ lấy Canvas bao ngoài đó để ẩn/hiện, và TỰ TẠO một nút nhỏ ở góc
///     màn hình sẵn sàng bấm.
///  2. (Tùy chọn) Muốn nút nằm đúng chỗ/đẹp hơn? Tự làm một Button trên Canvas
///     rồi kéo vào ô "Nút" ở Inspector — lúc đó hệ thống dùng nút của bạn, không
///     tạo nút mới nữa.
///  3. Bấm lần 1 để Ẩn UI, muốn hiện lại thì bấm lần 2 (chính nó luôn hiện,
///     không bị ẩn theo). Xong rồi xóa object này đi là hết, không ảnh hưởng
///     gì tới gameplay.
/// </summary>
public class PhotoModeManager : MonoBehaviour
{
    [Header("Nút chụp ảnh")]
    [Tooltip("Nếu bạn có sẵn một nút thì gán vào đây. Để trống thì hệ thống TỰ TẠO một nút góc màn hình.")]
    [Label("Nút (tùy chọn)")]
    public Button photoButton;

    [Tooltip("Độ mờ của nút khi đang ẩn giao diện (để nút vẫn thấy lờ mờ mà bấm lại được).")]
    [Label("Độ mờ nút khi ẩn", 0f, 1f)]
    public float dimAlpha = 0.35f;

    [Tooltip("Vị trí nút tự tạo (góc dưới-phải màn hình), lệch vào bao nhiêu.")]
    [Label("Vị trí nút")]
    public Vector2 buttonPosition = new Vector2(-230, 20);

    readonly List<Saved> saved = new List<Saved>();
    Transform canvasRoot;
    GameObject buttonObj;
    CanvasGroup buttonGroup;
    Text buttonLabel;
    bool photoMode;

    struct Saved
    {
        public CanvasGroup cg;
        public float alpha;
        public bool interactable;
        public bool blocks;
    }

    void Start()
    {
        // Gốc để ẨN/HIỆN: lấy Canvas bao ngoài script
        var canvas = GetComponentInParent<Canvas>();
        // Without a parent Canvas, the object's own transform is used, so only its own direct
        // children get hidden.
        canvasRoot = canvas != null ? canvas.transform : transform;

        if (photoButton == null)
        {
            BuildButton();            // không có sẵn nút → tự tạo
        }
        else
        {                                   // gán sẵn nút rồi → chỉ lấy nó dùng
            buttonObj = photoButton.gameObject;
            buttonGroup = buttonObj.GetComponent<CanvasGroup>();
            // An assigned button may have no CanvasGroup. One is added so its alpha can be dimmed
            // in Enter.
            if (buttonGroup == null) buttonGroup = buttonObj.AddComponent<CanvasGroup>();
            buttonGroup.blocksRaycasts = true;
            // Without this, a CanvasGroup higher up that has alpha 0 or blocks nothing would also
            // hide or disable this button.
            buttonGroup.ignoreParentGroups = true;   // nút nằm trong panel vẫn hiện và bấm được
            buttonLabel = buttonObj.GetComponentInChildren<Text>();
        }

        // BuildButton assigns photoButton, so the button it creates also gets the listener here.
        if (photoButton != null)
            photoButton.onClick.AddListener(Toggle);
    }

    public void Toggle()
    {
        if (!photoMode) Enter();
        else Exit();
    }

    void Enter()
    {
        // Each Enter starts a fresh list, so Exit restores only what this Enter changed.
        saved.Clear();
        // Ẩn mọi CanvasGroup con của Canvas chính — HUD, tin nhắn, các thẻ thông
        // tin... Để nguyên Canvas + nút của mình để nút vẫn bấm lại được.
        foreach (Transform t in canvasRoot)
        {
            var go = t.gameObject;
            // This skip only matters when the button is a direct child of canvasRoot. Only direct
            // children are visited.
            if (go == buttonObj) continue;          // giữ nút
            // Inactive children are neither saved nor touched, so they stay as they were after
            // Exit.
            if (!go.activeSelf) continue;           // đang tắt sẵn thì thôi

            var cg = go.GetComponent<CanvasGroup>();
            // A CanvasGroup added here stays on the object after Exit. Exit restores its saved
            // values, not its absence.
            if (cg == null) cg = go.AddComponent<CanvasGroup>();

            saved.Add(new Saved {
                cg = cg, alpha = cg.alpha,
                interactable = cg.interactable, blocks = cg.blocksRaycasts
            });
            cg.alpha = 0f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        // dimAlpha is meant to be 0 to 1. At 0 the button is invisible but still takes clicks,
        // because blocksRaycasts stays true.
        if (buttonGroup != null) buttonGroup.alpha = dimAlpha;   // nút mờ đi, vẫn bấm được
        if (buttonLabel != null) buttonLabel.text = "Hiện UI";
        photoMode = true;
    }

    void Exit()
    {
        foreach (var s in saved)
        {
            // Saved groups may have been destroyed while hidden. Unity's null check skips them.
            if (s.cg == null) continue;
            s.cg.alpha = s.alpha;
            s.cg.interactable = s.interactable;
            s.cg.blocksRaycasts = s.blocks;
        }
        saved.Clear();

        if (buttonGroup != null) buttonGroup.alpha = 1f;
        if (buttonLabel != null) buttonLabel.text = "Ẩn UI";
        photoMode = false;
    }

    // Tự tạo một nút nhỏ ở góc dưới-phải để người dùng bấm — khỏi phải tự tạo Button.
    void BuildButton()
    {
        var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        buttonObj = new GameObject("Btn_AnGiaoDien",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(CanvasGroup));
        buttonObj.transform.SetParent(canvasRoot, false);
        // It is drawn after the siblings that exist at this moment. Siblings added later may draw
        // over it.
        buttonObj.transform.SetAsLastSibling();          // LUÔN nổi lên trên mọi thứ

        var rt = buttonObj.GetComponent<RectTransform>();
        // Anchors and pivot are both bottom-right. With the default (-230, 20), the button's
        // bottom-right corner sits 230 left of and 20 above the canvas's bottom-right corner. The
        // button is 110 by 44.
        rt.anchorMin = new Vector2(1f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(1f, 0f);
        rt.anchoredPosition = buttonPosition;
        rt.sizeDelta = new Vector2(110, 44);

        buttonObj.GetComponent<Image>().color = new Color(0.15f, 0.16f, 0.2f, 0.85f);
        buttonGroup = buttonObj.GetComponent<CanvasGroup>();
        buttonGroup.alpha = 1f;
        buttonGroup.interactable = true;
        buttonGroup.blocksRaycasts = true;

        photoButton = buttonObj.GetComponent<Button>();
        var label = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        label.transform.SetParent(buttonObj.transform, false);
        buttonLabel = label.GetComponent<Text>();
        buttonLabel.text = "Ẩn UI";
        buttonLabel.font = font;
        buttonLabel.fontSize = 20;
        buttonLabel.color = Color.white;
        buttonLabel.alignment = TextAnchor.MiddleCenter;
        var lrt = buttonLabel.rectTransform;
        // Zero offsets with 0..1 anchors stretch the label over the whole button.
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        lrt.offsetMin = Vector2.zero; lrt.offsetMax = Vector2.zero;
    }
}
