/*
 * Makes an NPC chatter in a speech bubble on a repeating timer and, when clicked from within
 * range, opens the equipment shop panel. One coroutine, tracked in chatCoroutine, owns the bubble:
 * Start launches it, and a click stops it, shows a welcome line, then relaunches it in a mode that
 * first keeps that line up for displayDuration before the normal cycle hides it.
 */
using System.Collections;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(Collider2D))]
public class NPC_EquipmentShop : MonoBehaviour
{
    [Header("Bong bong chat")]
    public GameObject  chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cai dat NPC")]
    public string npcName      = "Tho Ban Trang Bi";
    /// <summary>
    /// Distance in world units between this NPC and the player's transform; a click from farther
    /// away is rejected before the shop opens.
    /// </summary>
    public float  interactRange = 3f;

    [Header("Noi dung hoi thoai khi dung yen")]
    public string[] chatLines =
    {
        "Trang bị xịn nhất vùng đây! Kim cương thôi nhé!",
        "Đồ thuê rẻ, đồ vĩnh viễn thì hên xui!",
        "Năm ngoái có người mở trúng 5 dòng chỉ số đấy...",
        "Ai muốn mạnh lên không? Ghé vào xem nào!"
    };

    [Header("Hoi thoai chao don khi nguoi choi click")]
    public string[] welcomeLines =
    {
        "Chào bạn! Xem hàng đi, toàn đồ tốt cả!",
        "Đồ vĩnh viễn là hên xui đấy nhé, suy nghĩ kỹ!",
        "Bạn muốn thuê tạm hay sắm đồ để đời?"
    };

    [Header("Thoi gian hoi thoai")]
    public float chatInterval   = 8f;
    public float displayDuration = 3f;

    /// <summary>
    /// Handle of the single running chat loop, kept so a click can stop it before starting a
    /// replacement; two loops at once would toggle the same bubble against each other.
    /// </summary>
    private Coroutine chatCoroutine;

    void Start() { chatCoroutine = StartCoroutine(RoutineRandomChat()); }

    IEnumerator RoutineRandomChat(bool startWithDisplay = false)
    {
        // Only the restart after a click takes this path, so the welcome line set in OnMouseDown
        // stays visible for displayDuration before the first hide below.
        if (startWithDisplay) yield return new WaitForSeconds(displayDuration);

        while (true)
        {
            if (chatBubble) chatBubble.SetActive(false);
            // Mathf.Max keeps the upper bound at least 3: with the default 8 the pause is a random
            // 3 to 8 seconds, and a chatInterval of 2 gives exactly 3.
            float wait = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(wait);

            if (chatLines != null && chatLines.Length > 0 && txtChat && chatBubble)
            {
                txtChat.text = chatLines[Random.Range(0, chatLines.Length)];
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else yield return null;
        }
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        // Being too far only logs a warning to the console; nothing is shown in game and the chat
        // loop keeps running.
        if (dist > interactRange)
        {
            Debug.LogWarning($"[NPC_EquipmentShop] Ban o qua xa ({dist:F1}m). Lai gan hon!");
            return;
        }

        if (EquipmentShopUI.Instance != null) EquipmentShopUI.Instance.OpenUI();
        else Debug.LogError("[NPC_EquipmentShop] Khong tim thay EquipmentShopUI.Instance!");

        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat && chatBubble)
        {
            txtChat.text = welcomeLines[Random.Range(0, welcomeLines.Length)];
            chatBubble.SetActive(true);
        }
        // Restarted even when the welcome bubble could not be shown; in that case the loop just
        // waits displayDuration, then resumes its normal cycle.
        chatCoroutine = StartCoroutine(RoutineRandomChat(startWithDisplay: true));
    }
}
