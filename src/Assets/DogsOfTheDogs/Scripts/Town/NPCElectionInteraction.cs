using UnityEngine;
using System.Collections;
using TMPro;
using FishNet.Object;

/// <summary>
/// Script điều khiển NPC Bầu Cử.
/// Khi người chơi click vào NPC đứng cạnh Bảng Bầu Cử, gọi OpenUI() của FarmElectionUIManager.
/// Chạy rêu rao ngẫu nhiên trong bong bóng ChatBubble.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPCElectionInteraction : NetworkBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cài đặt NPC Bầu Cử")]
    public string npcName = "Cán Bộ Bầu Cử";

    public float interactRange = 3f;

    [Header("Nội dung hội thoại")]
    public string[] chatLines;

    public string[] welcomeLines;

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;

    public float displayDuration = 3f;

    /// <summary>
    /// Holds the only running chat loop. Each click stops it before starting a new one, so two
    /// loops never fight over the same bubble.
    /// </summary>
    private Coroutine chatCoroutine;

    private void Start()
    {
        // Bắt đầu rêu rao ngẫu nhiên trong bong bóng
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    private void OnMouseDown()
    {
        // Clicks that land on UI panels are ignored, so the NPC does not react through them.
        if (UIClickGuard.IsPointerOverUI()) return;
        // Kiểm tra người chơi cục bộ có mặt không
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning($"[NPC {npcName}] Không tìm thấy nhân vật người chơi cục bộ (PlayerStats.Instance)!");
            return;
        }

        // Calculate distance
        float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        // The check is inclusive, so standing exactly interactRange away still counts as in range.
        if (distance <= interactRange)
        {
            // Dừng rêu rao cũ và bắt đầu hội thoại chào đón mới
            if (chatCoroutine != null) StopCoroutine(chatCoroutine);

            // 1. Hiển thị câu chào đón đầu tiên
            if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                // The integer overload of Random.Range excludes the upper bound, so the index
                // always stays inside welcomeLines.
                string selectedWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                txtChat.text = selectedWelcome;
                chatBubble.SetActive(true);
            }

            // 2. Khởi chạy lại vòng lặp rêu rao từ đầu
            chatCoroutine = StartCoroutine(RoutineRandomChat(true));

            // The greeting and the chat restart have already happened here, even when the election
            // UI cannot be found.
            if (FarmElectionUIManager.Instance != null)
            {
                FarmElectionUIManager.Instance.OpenUI();
                Debug.Log($"<color=green>[NPC {npcName}] Đã mở giao diện Bầu Cử thành công từ khoảng cách {distance:F2}m.</color>");
            }
            else
            {
                Debug.LogError($"[NPC {npcName}] Không tìm thấy FarmElectionUIManager.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"<color=yellow>[NPC {npcName}] Bạn ở quá xa NPC ({distance:F2}m > {interactRange}m). Hãy lại gần hơn để tương tác!</color>");
        }
    }

    // Coroutine xuất hiện hội thoại ngẫu nhiên
    private IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            // Keeps the welcome line on screen for displayDuration before the loop hides it.
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            // 1. Hide the bubble initially (FORCE clear old phrase)
            if (chatBubble != null)
            {
                chatBubble.SetActive(false);
            }

            // 2. Wait random time between 3s and chatInterval
            float breakTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            // When chatInterval is below 3, the wait is fixed at 3 s. With the default of 8, it
            // falls between 3 and 8 s.
            yield return new WaitForSeconds(breakTime);

            // 3. Display random dialogue from chatLines and active chatBubble
            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string selectedLine = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = selectedLine;
                
                // Ensure bubble is active when showing new phrase
                chatBubble.SetActive(true);
                
                // 4. Keep bubble visible for display duration
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // Fallback to avoid spin lock
                yield return null;
            }
        }
    }
}
