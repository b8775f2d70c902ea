/*
 * Gives an NPC an idle chat bubble driven by one looping coroutine and, on a click from close
 * enough, opens the farm worker hire panel. The coroutine handle in chatCoroutine is the only
 * control over the bubble: a click stops the running loop, writes a random welcome line into the
 * bubble, and starts a fresh loop that holds that line for displayDuration before returning to the
 * idle cycle.
 */
using System.Collections;
using UnityEngine;
using TMPro;

/// <summary>
/// NPC_FarmWorkerShop - Attach to an NPC to open the Farm Worker Hire UI.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NPC_FarmWorkerShop : MonoBehaviour
{
    [Header("Bong bong chat")]
    public GameObject  chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cai dat NPC")]
    public string npcName = "Nguoi Quan Ly Nhan Cong";
    /// <summary>
    /// Maximum world-space distance from the player's transform at which a click opens the panel;
    /// beyond it the click is dropped after a console log.
    /// </summary>
    public float  interactRange = 3.5f;

    [Header("Noi dung hoi thoai")]
    public string[] chatLines =
    {
        "Muốn có người giúp việc không? Đến đây nhanh!",
        "Giúp việc của tôi chăm chỉ lắm, không biết lười đâu!",
        "Vắng khách, vắng khách! Lại đây thuê nhân công nhé!",
        "Nhân công của tôi làm cả ngày cả đêm, không cần ăn!"
    };

    public string[] welcomeLines =
    {
        "A, bạn cần thuê người giúp việc à? Đúng chỗ rồi!",
        "Chào bạn! Để tôi giới thiệu dịch vụ nhân công nhé!",
        "Tôi có nhiều nhân công giỏi lắm! Xem thử nào!"
    };

    public float chatInterval   = 10f;
    public float displayDuration = 3.5f;

    private Coroutine chatCoroutine;

    void Start()
    {
        if (chatBubble) chatBubble.SetActive(false);
        chatCoroutine = StartCoroutine(RoutineChat());
    }

    IEnumerator RoutineChat(bool startWithDisplay = false)
    {
        // Set only by the restart after a click, so the welcome line already in the bubble is held
        // for displayDuration before the loop hides it.
        if (startWithDisplay) yield return new WaitForSeconds(displayDuration);

        while (true)
        {
            if (chatBubble) chatBubble.SetActive(false);
            // The pause between idle lines is a random float from 5 to chatInterval, which is 5 to
            // 10 seconds with the default values.
            yield return new WaitForSeconds(Random.Range(5f, chatInterval));

            // If the bubble references are unassigned, no line is shown and the loop goes straight
            // back to the next random pause.
            if (chatLines.Length > 0 && txtChat && chatBubble)
            {
                txtChat.text = chatLines[Random.Range(0, chatLines.Length)];
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
        }
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (dist > interactRange)
        {
            // Out of range only logs to the console; the player sees no message and the idle loop
            // is left running.
            Debug.Log("[NPC_FarmWorkerShop] Ban o qua xa! Lai gan hon.");
            return;
        }

        if (FarmWorkerHireUI.Instance != null)
            FarmWorkerHireUI.Instance.OpenUI();
        else
            Debug.LogError("[NPC_FarmWorkerShop] Khong tim thay FarmWorkerHireUI.Instance!");

        // The old loop must stop before the welcome text is written, or its next hide could cut
        // the welcome line short.
        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
        if (welcomeLines.Length > 0 && txtChat && chatBubble)
        {
            txtChat.text = welcomeLines[Random.Range(0, welcomeLines.Length)];
            chatBubble.SetActive(true);
        }
        chatCoroutine = StartCoroutine(RoutineChat(startWithDisplay: true));
    }
}
