/*
 * Drives a gem-combining NPC: an idle coroutine shows random lines in a speech bubble, and
 * clicking the NPC while the player stands within interactRange opens the gem upgrade panel. The
 * bubble is controlled only through the coroutine in chatCoroutine, which Start launches without
 * hiding the bubble itself; the loop's first pass hides it before its first wait. A click swaps
 * the loop for a new one that keeps the welcome text on screen for displayDuration first.
 */
using System.Collections;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(Collider2D))]
public class NPC_GemUpgrade : MonoBehaviour
{
    [Header("Bong bong chat")]
    public GameObject  chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cai dat NPC")]
    public string npcName      = "Tho Ghep Ngoc";
    public float  interactRange = 3f;

    [Header("Noi dung hoi thoai khi dung yen")]
    public string[] chatLines =
    {
        "Gom 5 viên cùng màu là ta ghép cho, miễn phí!",
        "Ngọc cấp 3 hiếm lắm đấy, cố gắng lên nhé!",
        "Ghép hỏng thì mất 2 viên thôi, vẫn còn 3 mà.",
        "Ai có ngọc dư không? Lại đây ta xem nào!"
    };

    [Header("Hoi thoai chao don khi nguoi choi click")]
    public string[] welcomeLines =
    {
        "Chào bạn! Mang ngọc tới ghép à?",
        "Năm viên đổi một viên, không tốn đồng nào đâu!",
        "Để ta xem bạn có gì trong túi nào..."
    };

    [Header("Thoi gian hoi thoai")]
    public float chatInterval   = 8f;
    public float displayDuration = 3f;

    private Coroutine chatCoroutine;

    void Start() { chatCoroutine = StartCoroutine(RoutineRandomChat()); }

    IEnumerator RoutineRandomChat(bool startWithDisplay = false)
    {
        if (startWithDisplay) yield return new WaitForSeconds(displayDuration);

        while (true)
        {
            if (chatBubble) chatBubble.SetActive(false);
            // With chatInterval 8 the idle gap is drawn between 3 and 8 seconds; any chatInterval
            // at or below 3 pins it to 3.
            float wait = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(wait);

            // A null or empty chatLines would break the index draw, and missing bubble objects
            // leave nothing to show, so all four are checked.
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
        // Being too far aborts before the panel opens; the distance is reported only in a console
        // warning, to one decimal.
        if (dist > interactRange)
        {
            Debug.LogWarning($"[NPC_GemUpgrade] Ban o qua xa ({dist:F1}m). Lai gan hon!");
            return;
        }

        // The panel opens whether or not the bubble fields are assigned; only a missing
        // GemUpgradeUI instance is logged as an error.
        if (GemUpgradeUI.Instance != null) GemUpgradeUI.Instance.OpenUI();
        else Debug.LogError("[NPC_GemUpgrade] Khong tim thay GemUpgradeUI.Instance!");

        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat && chatBubble)
        {
            txtChat.text = welcomeLines[Random.Range(0, welcomeLines.Length)];
            chatBubble.SetActive(true);
        }
        // Restarting with startWithDisplay delays the loop's first hide, so the welcome line
        // remains for displayDuration, 3 seconds by default.
        chatCoroutine = StartCoroutine(RoutineRandomChat(startWithDisplay: true));
    }
}
