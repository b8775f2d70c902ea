using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;

public class NPCSummerEventInteraction : MonoBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;    // Đối tượng đám mây bong bóng hội thoại
    public TextMeshProUGUI txtChat;  // Chữ hiển thị trên bong bóng hội thoại

    [Header("Nội dung hội thoại")]
    public string[] chatLines;       // Nội dung ngẫu nhiên rêu rao
    public string[] welcomeLines;    // Nội dung hội thoại khi click mở UI

    [Header("Cấu Hình Quà Top Ẩm Thực Mùa Hè")]
    [Tooltip("Bảng quà theo hạng. SERVER đọc thẳng từ đây khi phát thưởng.\n\nNPC này nằm trong scene mà server cũng nạp, nên server tự tra được — client KHÔNG gửi bảng quà lên nữa.")]
    public List<SummerTopReward> topRewards = new List<SummerTopReward>();

    /// <summary>
    /// Bảng quà Top Ẩm Thực hiện có trong scene. SERVER đọc từ đây.
    ///
    /// Đọc thẳng từ NPC trong scene thay vì kéo thả, giống NPCSpringEventInteraction.LayKhoHang():
    /// dữ liệu chỉ còn 1 nơi.
    /// </summary>
    public static List<SummerTopReward> LayBangQua()
    {
        // Inactive objects are included, so a disabled NPC can still supply the table.
        NPCSummerEventInteraction[] tatCa = Object.FindObjectsByType<NPCSummerEventInteraction>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Sort order is unspecified. With several configured NPCs, which table is returned is not
        // fixed.
        foreach (var npc in tatCa)
        {
            if (npc != null && npc.topRewards != null && npc.topRewards.Count > 0)
                return npc.topRewards;
        }
        // Null when no NPC has rewards. A non-null result is the NPC's own list, not a copy.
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
    /// Mở giao diện Lễ Hội Ẩm Thực Mùa Hè.
    /// Tách ra public để gọi được từ ngoài mà không cần click NPC.
    /// </summary>
    public void Interact()
    {
        // Dừng coroutine chat ngẫu nhiên hiện tại và bắt đầu lại hội thoại chào đón
        if (chatCoroutine != null)
        {
            StopCoroutine(chatCoroutine);
        }

        // The welcome line appears before the date check, so it shows even out of season.
        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
        {
            string randomWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
            txtChat.text = randomWelcome;
            chatBubble.SetActive(true);
        }

        // Restarting with true keeps the welcome line up for displayDuration before the loop's
        // first hide.
        chatCoroutine = StartCoroutine(RoutineRandomChat(true));

        // Mở giao diện Sự Kiện Mùa Hè (An Toàn Singleton)
        if (SummerEventUIManager.Instance == null)
        {
            // Passing true also finds an inactive manager and writes it into the static Instance.
            SummerEventUIManager.Instance = FindObjectOfType<SummerEventUIManager>(true);
        }

        // Không đọc ngày lúc đồng hồ còn null — giống NPC Mùa Xuân.
        if (TimeManager.Instance == null) return;

        // Only the month decides the phase here; the day is not read.
        int currentMonth = TimeManager.Instance.currentMonth.Value;

        // Sự kiện Mùa Hè kéo dài tháng 5 và tháng 6.
        if (SummerEventCore.IsSubmitPhase(currentMonth) || SummerEventCore.IsRewardPhase(currentMonth))
        {
            // Both phases open the same window. The month passed along is what tells them apart.
            if (SummerEventUIManager.Instance != null)
            {
                // Rewards come from this NPC's own topRewards, the same list LayBangQua can
                // return.
                SummerEventUIManager.Instance.OpenEvent(currentMonth, topRewards);
            }
        }
        else
        {
            if (SummerEventUIManager.Instance != null)
            {
                SummerEventUIManager.Instance.ShowPopup("Thông Báo", "Sự kiện Lễ Hội Ẩm Thực diễn ra vào Mùa Hè (Tháng 5 và Tháng 6). Hẹn gặp lại nhé!");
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

            // chatInterval 8 gives 3 to 8 seconds, and a value below 3 collapses to 3.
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
                // Nothing to show, so wait one frame and loop back to hiding.
                yield return null;
            }
        }
    }
}
