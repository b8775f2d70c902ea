/*
 * Runs an idle chat loop for an arena NPC. When the NPC is clicked while the local player stands
 * within interactRange, it shows a random welcome line and opens the arena screen through
 * ArenaUIManager.Instance. Start launches RoutineRandomChat. OnMouseDown stops that loop and
 * starts a fresh one that first holds the welcome line for displayDuration seconds, so a single
 * loop drives the shared chatBubble and txtChat.
 */
using UnityEngine;
using System.Collections;
using TMPro;

/// <summary>
/// Script gắn vào NPC đứng cạnh đài Đấu trường.
/// Khi người chơi click vào NPC, hiển thị giao diện Đấu trường.
/// Có trò chuyện ngẫu nhiên bong bóng ChatBubble.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPCArenaInteraction : MonoBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cau hinh NPC")]
    public string npcName = "NPC Đấu Trường";

    public float interactRange = 3f;

    [Header("Nội dung hội thoại")]
    [Tooltip("Danh sách câu rêu rao khi đứng yên")]
    public string[] chatLines;

    [Tooltip("Danh sách câu chào đón khi người chơi click vào")]
    public string[] welcomeLines;

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;

    public float displayDuration = 3f;

    /// <summary>
    /// Handle of the running chat loop. It is kept so OnMouseDown can stop the loop before starting
    /// another; otherwise two loops would toggle the same bubble.
    /// </summary>
    private Coroutine chatCoroutine;

    private void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning($"[NPCArena] Khong tim thay PlayerStats.Instance!");
            return;
        }

        // Vector2.Distance ignores z. With the NPC at (0,0), a player at (2,2) is 2.83 away,
        // within the default 3. A player at (3,1) is 3.16 away and only gets the warning.
        float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (distance <= interactRange)
        {
            // Trò chuyện chào đón
            if (chatCoroutine != null) StopCoroutine(chatCoroutine);
            if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string selectedWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                txtChat.text = selectedWelcome;
                chatBubble.SetActive(true);
            }
            // Passing true makes the loop wait displayDuration before its first hide, so the
            // welcome line stays up. This runs even when ArenaUIManager.Instance is missing.
            chatCoroutine = StartCoroutine(RoutineRandomChat(true));

            // Mở giao diện Đấu trường
            if (ArenaUIManager.Instance != null)
            {
                ArenaUIManager.Instance.OpenArenaUI();
            }
            else
            {
                Debug.LogError("[NPCArena] Khong tim thay ArenaUIManager.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"[NPCArena] Ban o qua xa NPC '{npcName}' ({distance:F2}m > {interactRange}m).");
        }
    }

    private IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            if (chatBubble != null) chatBubble.SetActive(false);

            // Random.Range with floats includes both ends. A chatInterval of 8 gives a pause of 3
            // to 8 seconds, and any chatInterval at or below 3 fixes it at 3.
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
                yield return null;
            }
        }
    }
}
