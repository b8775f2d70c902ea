using UnityEngine;
using System.Collections;
using TMPro;
using FishNet.Object;

/// <summary>
/// Script điều khiển NPC Trưởng Làng (Mayor).
/// Khi người chơi click vào NPC ở gần, mở giao diện Kho Bạc Trưởng Làng (MayorUIManager).
/// Có trò chuyện ngẫu nhiên bong bóng ChatBubble.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPCMayorInteraction : NetworkBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cài đặt NPC Trưởng Làng")]
    public string npcName = "Trưởng Làng";

    public float interactRange = 3f;

    [Header("Nội dung hội thoại")]
    public string[] chatLines;

    public string[] welcomeLines;

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;

    public float displayDuration = 3f;

    /// <summary>
    /// Only one chat loop should run at a time. OnMouseDown stops this one before starting its
    /// replacement.
    /// </summary>
    private Coroutine chatCoroutine;

    private void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    private void OnMouseDown()
    {
        // Clicks over UI are dropped, so the NPC does not react through an open panel.
        if (UIClickGuard.IsPointerOverUI()) return;
        // 1. Kiểm tra nhân vật người chơi cục bộ
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning("[NPC Mayor] Không tìm thấy nhân vật người chơi cục bộ (PlayerStats.Instance)!");
            return;
        }

        // 2. Tính toán khoảng cách giữa nhân vật và NPC
        float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        // A distance equal to interactRange counts as close enough.
        if (distance <= interactRange)
        {
            // Dừng rêu rao cũ và bắt đầu hội thoại chào đón mới
            if (chatCoroutine != null) StopCoroutine(chatCoroutine);

            // 1. Hiển thị câu chào đón đầu tiên
            if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string selectedWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                txtChat.text = selectedWelcome;
                chatBubble.SetActive(true);
            }

            // 2. Khởi chạy lại vòng lặp rêu rao từ đầu
            chatCoroutine = StartCoroutine(RoutineRandomChat(true));

            // The welcome line and the restarted loop are already running here, even if
            // MayorUIManager is missing.
            if (MayorUIManager.Instance != null)
            {
                MayorUIManager.Instance.OpenMayorUI();
                Debug.Log($"<color=green>[NPC Mayor] Đã mở giao diện Kho Bạc Trưởng Làng thành công từ NPC '{npcName}' ở khoảng cách {distance:F2}m.</color>");
            }
            else
            {
                Debug.LogError("[NPC Mayor] Không tìm thấy MayorUIManager.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"<color=yellow>[NPC Mayor] Bạn ở quá xa NPC '{npcName}' ({distance:F2}m > {interactRange}m). Hãy lại gần hơn để quyên góp!</color>");
        }
    }

    private IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            // After a greeting, the welcome line stays for displayDuration before the loop clears
            // it.
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            if (chatBubble != null)
            {
                chatBubble.SetActive(false);
            }

            // The 3 s floor keeps the range valid. chatInterval 8 gives 3 to 8 s, and anything
            // under 3 gives exactly 3 s.
            float breakTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(breakTime);

            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string selectedLine = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = selectedLine;
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // This branch runs when chatLines is empty or a bubble reference is missing. The
                // bubble never shows, but the loop keeps cycling.
                yield return null;
            }
        }
    }
}
