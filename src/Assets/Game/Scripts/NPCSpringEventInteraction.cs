using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;

public class NPCSpringEventInteraction : MonoBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;    // Đối tượng đám mây bong bóng hội thoại
    public TextMeshProUGUI txtChat;  // Chữ hiển thị trên bong bóng hội thoại

    [Header("Nội dung hội thoại")]
    public string[] chatLines;       // Nội dung ngẫu nhiên rêu rao
    public string[] welcomeLines;    // Nội dung hội thoại khi click mở UI

    /// <summary>
    /// Per the tooltip's formula, a sell price of 100 gives a quantity of ceil(300/100) = 3 and 100
    /// points. A price of 2 gives 150, clamped to 99, and round(198/3) = 66 points.
    /// </summary>
    [Header("Kho quà sự kiện — chỉ hạt giống & vật phẩm vật nuôi")]
    [Tooltip("Kho hàng tổng (53 món). Mỗi tháng hệ thống bốc ngẫu nhiên 10 món ra bán.\n\nSERVER đọc thẳng từ đây khi người chơi bấm đổi quà — giá và số lượng lấy ở đây, không tin con số client gửi lên.\n\n===== MỐC ĐỊNH GIÁ: 1 ĐIỂM = 3 XU GIÁ TRỊ HÀNG =====\nHoa bán được 100 xu, nộp vào ăn 10–100 điểm (trung bình 55), nên người chơi khôn sẽ chỉ nộp hoa ĐANG ĐƯỢC GIÁ tháng đó (~85-100 điểm) và đem bán hoa mất giá.\nVới mốc 3 xu/điểm: nộp bông được giá (90 điểm) đổi ra 270 xu hàng, gấp 2,7 lần bán thẳng; nộp bông mất giá (15 điểm) chỉ được 45 xu, lỗ hơn nửa. Đó chính là trò mà con số random sinh ra.\n\nCông thức khi thêm món mới:\n   số lượng = trần(300 / giá bán), kẹp 1..99   (để món rẻ không thành dòng rác)\n   giá điểm = làm tròn(giá bán × số lượng / 3)\nThêm món mà không theo công thức này là lại lệch như bản cũ: cùng 22 điểm mà món thì đáng 3.750 xu, món thì đáng 3 xu.")]
    public List<SpringShopItem> allShopItems = new List<SpringShopItem>();

    /// <summary>
    /// Kho quà sự kiện hiện có trong scene.
    ///
    /// Cách làm CỐ Ý: đọc thẳng từ NPC trong scene thay vì kéo thả, để dữ liệu chỉ còn 1 nơi.
    /// </summary>
    public static List<SpringShopItem> LayKhoHang()
    {
        // Inactive objects are included, so a disabled NPC can still supply the stock.
        NPCSpringEventInteraction[] tatCa = Object.FindObjectsByType<NPCSpringEventInteraction>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Sort order is unspecified. If several NPCs carry items, which list is returned is not
        // fixed.
        foreach (var npc in tatCa)
        {
            if (npc != null && npc.allShopItems != null && npc.allShopItems.Count > 0)
                return npc.allShopItems;
        }
        // Null when no NPC has a non-empty list, so callers must handle null. A non-null result is
        // the NPC's own list object, not a copy.
        return null;
    }

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;   // Khoảng thời gian chờ giữa 2 lần chat (giây)
    public float displayDuration = 3f; // Thời gian hiển thị bong bóng chat lên màn hình (giây)

    private Coroutine chatCoroutine;

    void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        Interact();
    }

    /// <summary>
    /// Mở giao diện Sự Kiện Mùa Xuân.
    /// </summary>
    public void Interact()
    {
        // Dừng coroutine chat ngẫu nhiên hiện tại và bắt đầu lại hội thoại chào đón
        if (chatCoroutine != null)
        {
            // The welcome line plays before any date check, so it shows even outside the event.
            StopCoroutine(chatCoroutine);
        }

        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
        {
            string randomWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
            txtChat.text = randomWelcome;
            chatBubble.SetActive(true);
        }

        chatCoroutine = StartCoroutine(RoutineRandomChat(true));

        // Mở giao diện Sự Kiện Mùa Xuân (An Toàn Singleton)
        if (SpringEventUIManager.Instance == null)
        {
            // Passing true also finds an inactive UI manager and stores it back into the static
            // Instance.
            SpringEventUIManager.Instance = FindObjectOfType<SpringEventUIManager>(true);
        }

        // Không có đồng hồ thì dừng lại.
        if (TimeManager.Instance == null) return;

        // All three values come from the shared clock. The year only matters for the shop pick
        // below.
        int currentMonth = TimeManager.Instance.currentMonth.Value;
        int currentDay = TimeManager.Instance.currentDay.Value;
        int currentYear = TimeManager.Instance.currentYear.Value;

        // Thời gian sự kiện chỉ kéo dài 3 tháng (1, 2, 3)
        if (currentMonth > 3)
        {
            if (SpringEventUIManager.Instance != null)
            {
                SpringEventUIManager.Instance.ShowPopup("Thông Báo", "Sự kiện Lễ Hội Mùa Xuân chưa diễn ra. Hẹn gặp lại vào mùa xuân năm sau!");
            }
            return;
        }

        // The collect phase is checked first, so it wins if both phase tests are true for the same
        // day.
        if (SpringEventCore.IsCollectingPhase(currentMonth, currentDay))
        {
            if (SpringEventUIManager.Instance != null)
            {
                SpringEventUIManager.Instance.OpenCollectPhase();
            }
        }
        else if (SpringEventCore.IsShoppingPhase(currentMonth, currentDay))
        {
            // Stock comes from this NPC's own allShopItems, picked by year and month.
            List<SpringShopItem> dailyShopItems = SpringEventCore.GetRandomShopItems(allShopItems, currentYear, currentMonth);

            if (SpringEventUIManager.Instance != null)
            {
                SpringEventUIManager.Instance.OpenShopPhase(dailyShopItems);
            }
        }
        else
        {
            // A day in months 1 to 3 that is in neither phase ends up here.
            if (SpringEventUIManager.Instance != null)
            {
                SpringEventUIManager.Instance.ShowPopup("Thông Báo", "Chưa đến thời gian sự kiện Mùa Xuân!");
            }
        }
    }

    IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            // Ẩn bong bóng hội thoại trong giai đoạn nghỉ
            if (chatBubble != null) chatBubble.SetActive(false);

            // chatInterval 8 gives a pause of 3 to 8 seconds. A value under 3 gives exactly 3.
            float waitTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(waitTime);

            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string randomLine = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = randomLine;
                chatBubble.SetActive(true);

                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // Nothing to show, so wait one frame before looping back.
                yield return null;
            }
        }
    }
}
