/*
 * Drives a decorative NPC beside the lucky wheel: an idle loop shows random chatLines in
 * chatBubble, and a click from a player within interactRange opens LuckyWheelUI.Instance. The
 * welcome line and the restarted chat loop happen only after the wheel UI was found and opened; if
 * it is missing, the idle loop keeps running untouched. Start and OnMouseDown share chatCoroutine,
 * so one loop owns the bubble.
 */
using UnityEngine;
using System.Collections;
using TMPro;

/// <summary>
/// Script gắn vào các NPC trang trí quanh Vòng Quay May Mắn (Lucky Wheel).
/// Khi người chơi click vào NPC trong khoảng cách interactRange, sẽ mở giao diện Vòng quay may mắn (LuckyWheelUI).
/// Có trò chuyện ngẫu nhiên bong bóng ChatBubble.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPCLuckyWheelInteraction : MonoBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cài đặt NPC")]
    public string npcName = "Thầy Bói Vòng Quay";

    public float interactRange = 3f;

    [Header("Nội dung hội thoại")]
    [Tooltip("Danh sách câu rêu rao khi đứng yên")]
    public string[] chatLines = new string[] {
        "Đến đây thử vận may đi nào!",
        "Vòng quay may mắn, trúng quà siêu khủng!",
        "Ai sẽ là người may mắn hôm nay?"
    };

    [Tooltip("Danh sách câu chào đón khi người chơi click vào")]
    public string[] welcomeLines = new string[] {
        "Chào mừng! Hãy xem hôm nay bạn đỏ thế nào!",
        "Vòng quay may mắn mở cửa rồi đây!"
    };

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;

    public float displayDuration = 3f;

    private Coroutine chatCoroutine;

    private void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    /// <summary>
    /// With startWithDisplay true, the first wait keeps the welcome line visible for
    /// displayDuration. Each later pass hides the bubble, pauses, then shows one random line for
    /// displayDuration.
    /// </summary>
    private IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            if (chatBubble != null) chatBubble.SetActive(false);

            float breakTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(breakTime);

            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                // Integer Random.Range excludes the upper bound, so three lines give index 0, 1 or
                // 2.
                string selectedLine = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = selectedLine;
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // Reached when the lines, the text or the bubble are missing. The loop resumes
                // next frame and waits a new pause, showing nothing while they stay missing.
                yield return null;
            }
        }
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        // 1. Verify PlayerStats instance and calculate distance
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning("[NPC LuckyWheel] Không tìm thấy nhân vật người chơi cục bộ (PlayerStats.Instance)!");
            return;
        }

        float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        // With the default range of 3, a player 2.50 away opens the wheel, while one 3.20 away
        // only gets the warning.
        if (distance <= interactRange)
        {
            // 2. Open UI in LuckyWheelUI singleton
            if (LuckyWheelUI.Instance != null)
            {
                LuckyWheelUI.Instance.OpenWheelUI();
                Debug.Log($"<color=green>[NPC LuckyWheel] Đã mở Vòng quay may mắn từ NPC '{npcName}' ở khoảng cách {distance:F2}m.</color>");
                
                // Khởi tạo lại cuộc hội thoại
                if (chatCoroutine != null) StopCoroutine(chatCoroutine);
                if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
                {
                    string selectedWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                    txtChat.text = selectedWelcome;
                    chatBubble.SetActive(true);
                }
                // Restarted with true so the welcome line stays for displayDuration before the
                // loop hides it. Stopping the old loop first keeps two loops from flickering the
                // same bubble.
                chatCoroutine = StartCoroutine(RoutineRandomChat(true));
            }
            else
            {
                Debug.LogError("[NPC LuckyWheel] Không tìm thấy LuckyWheelUI.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"<color=yellow>[NPC LuckyWheel] Bạn ở quá xa NPC '{npcName}' ({distance:F2}m > {interactRange}m). Hãy lại gần hơn!</color>");
        }
    }
}
