using UnityEngine;
using System.Collections;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Bong bóng chat "rao" của NPC: nền vàng, chữ nâu, Canvas thế giới (hộp 200x80, scale 0.01)
/// đặt tại viTri so với NPC; bong bóng thu gọn theo chữ, rộng tối đa rongToiDa, xuống dòng khi dài.
///
/// Gắn vào NPC; Canvas bong bóng được TẠO RIÊNG cho từng instance.
/// Nội dung: Noi(c) để nói thủ công; NoiChao() nói 1 câu cauChao ngẫu nhiên (hủy rao đang diễn ra);
/// ngoài ra NPC tự rao ngẫu nhiên các câu cauRao.
/// </summary>
public class NPCChatBubble : MonoBehaviour
{
    [Tooltip("Câu NPC tự rao khi đứng yên (chọn ngẫu nhiên).")]
    public string[] cauRao;

    [Tooltip("Câu chào khi người chơi bấm vào NPC.")]
    public string[] cauChao;

    [Tooltip("Vị trí bong bóng so với chân NPC (đơn vị thế giới).")]
    public Vector2 viTri = new Vector2(-0.13f, 1.65f);

    [Tooltip("Rao cách nhau tối đa bao nhiêu giây (ít nhất 3 giây).")]
    public float giayGianCach = 8f;

    [Tooltip("Mỗi câu hiện bao nhiêu giây.")]
    public float giayHien = 3f;

    [Tooltip("Bong bóng rộng tối đa (điểm ảnh của Canvas) — câu dài hơn thì xuống dòng.")]
    public float rongToiDa = 230f;

    const int CO_CHU    = 25;
    static readonly Color MAU_BONG = new Color(1f, 1.0f, 0.2039f, 1f);   // nền vàng (#FFFF34)

    GameObject bong;
    TextMeshProUGUI chu;
    LayoutElement leChu;
    Coroutine vong;

    /// <summary>Gắn (hoặc lấy lại) component cho NPC. cauRao/cauChao chỉ được gán khi component chưa có câu nào.</summary>
    public static NPCChatBubble GanVao(GameObject npc, string[] cauRao, string[] cauChao, Vector2? viTri = null)
    {
        if (npc == null) return null;
        NPCChatBubble c = npc.GetComponent<NPCChatBubble>();
        if (c == null) c = npc.AddComponent<NPCChatBubble>();
        // Lines already set in the Inspector win over the ones passed in. A null argument leaves
        // the NPC with no lines.
        if (c.cauRao == null || c.cauRao.Length == 0) c.cauRao = cauRao;
        if (c.cauChao == null || c.cauChao.Length == 0) c.cauChao = cauChao;
        // viTri is only read when Dung builds the canvas in Start. A call after Start changes the
        // field but does not move the bubble.
        if (viTri.HasValue) c.viTri = viTri.Value;
        return c;
    }

    void Start()
    {
        // No bubble is built here, so bong stays null, Noi and NoiChao return early, and DangHien
        // is always false.
        if (Application.isBatchMode) return;       // build server/bot: bỏ qua bong bóng UI
        // Dung must run first because VongRao and Hien use bong, chu and leChu.
        Dung();
        vong = StartCoroutine(VongRao(false));
    }

    /// <summary>Nói thủ công 1 câu cụ thể.</summary>
    public void Noi(string cau)
    {
        // The bong check also covers chu and leChu, because Dung creates all three together.
        if (bong == null || string.IsNullOrEmpty(cau)) return;
        Hien(cau);
    }

    /// <summary>Bong bóng có đang hiện không.</summary>
    public bool DangHien => bong != null && bong.activeSelf;

    /// <summary>Bấm vào NPC = nói 1 câu chào ngẫu nhiên (cauChao), hủy rao đang diễn ra.</summary>
    public void NoiChao()
    {
        // With no greeting lines, the running loop is left untouched.
        if (bong == null || cauChao == null || cauChao.Length == 0) return;
        if (vong != null) StopCoroutine(vong);
        Hien(cauChao[Random.Range(0, cauChao.Length)]);
        vong = StartCoroutine(VongRao(true));   // câu chào hiện giayHien giây rồi mới về vòng rao
    }

    IEnumerator VongRao(bool dangHien)
    {
        if (dangHien) yield return new WaitForSeconds(giayHien);
        while (true)
        {
            if (bong != null) bong.SetActive(false);
            yield return new WaitForSeconds(Random.Range(3f, Mathf.Max(3f, giayGianCach)));
            // continue still goes through the wait at the top, so an empty list never spins. Lines
            // assigned later are picked up on the next pass.
            if (cauRao == null || cauRao.Length == 0) continue;
            if (bong == null) continue;
            Hien(cauRao[Random.Range(0, cauRao.Length)]);
            yield return new WaitForSeconds(giayHien);
        }
    }

    void Hien(string s)
    {
        chu.text = s;
        // "thu gọn theo chữ", rộng tối đa rongToiDa
        leChu.preferredWidth = Mathf.Min(chu.GetPreferredValues(s, 9999f, 9999f).x + 2f, rongToiDa);
        bong.SetActive(true);
    }

    void Dung()
    {
        GiaoDienChung gd = GiaoDienChung.Lay();

        // ---- Canvas thế giới (TẠO RIÊNG cho instance này) ----
        GameObject goCanvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        // The canvas uses the NPC's layer, so cameras that render the NPC also render the bubble.
        goCanvas.layer = gameObject.layer;
        goCanvas.transform.SetParent(transform, false);
        RectTransform khung = (RectTransform)goCanvas.transform;
        khung.localPosition = new Vector3(viTri.x, viTri.y, 0f);
        // At scale 0.01 this 200x80 frame is 2 x 0.8 world units. The bubble is sized by its
        // ContentSizeFitter and may extend past the frame.
        khung.sizeDelta = new Vector2(200f, 80f);
        khung.localScale = new Vector3(0.01f, 0.01f, 0.01f);
        Canvas can = goCanvas.GetComponent<Canvas>();
        can.renderMode = RenderMode.WorldSpace;
        can.sortingOrder = 20;
        goCanvas.GetComponent<GraphicRaycaster>().enabled = false;   // bong bóng không cản chuột (click rơi xuống NPC thật)

        // ---- Bong bóng: cỡ theo chữ, neo giữa khung ----
        bong = new GameObject("ChatBubble", typeof(RectTransform), typeof(Image),
            typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        bong.transform.SetParent(goCanvas.transform, false);
        RectTransform bongRT = (RectTransform)bong.transform;
        bongRT.pivot = bongRT.anchorMin = bongRT.anchorMax = new Vector2(0.5f, 0.5f);
        bongRT.anchoredPosition = Vector2.zero;
        Image hinhBong = bong.GetComponent<Image>();
        hinhBong.sprite = gd != null ? gd.bongBongChat : null;
        hinhBong.color = MAU_BONG;
        hinhBong.raycastTarget = false;
        VerticalLayoutGroup vlg = bong.GetComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(10, 10, 18, 35);   // mỏ bong bóng ở dưới => đẩy chữ lên trên tâm
        vlg.spacing = 10f;
        vlg.childAlignment = TextAnchor.MiddleCenter;
        // The text width follows leChu.preferredWidth only because the layout group controls the
        // child's size.
        vlg.childControlWidth = vlg.childControlHeight = true;
        vlg.childForceExpandWidth = vlg.childForceExpandHeight = false;
        ContentSizeFitter fit = bong.GetComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // ---- Chữ: nâu, căn giữa, xuống dòng khi dài ----
        GameObject goChu = new GameObject("Txt_Chat", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        goChu.transform.SetParent(bong.transform, false);
        chu = goChu.GetComponent<TextMeshProUGUI>();
        // fontChat is preferred, then fontChu. If neither exists, TextMeshPro's default font
        // stays.
        TMP_FontAsset fa = gd != null ? (gd.fontChat != null ? gd.fontChat : gd.fontChu) : null;
        if (fa != null) chu.font = fa;
        chu.fontSize = CO_CHU;
        chu.color = GiaoDienChung.NAU;
        chu.alignment = TextAlignmentOptions.Center;
        chu.textWrappingMode = TextWrappingModes.Normal;
        chu.raycastTarget = false;
        leChu = goChu.GetComponent<LayoutElement>();

        // The bubble starts hidden, and only Hien shows it.
        bong.SetActive(false);
    }
}
