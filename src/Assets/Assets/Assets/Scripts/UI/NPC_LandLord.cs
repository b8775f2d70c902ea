/*
 * Lets a land rental NPC chat idly and open the land rental panel on click. Start launches one
 * coroutine that alternates hidden pauses with a random line shown for displayDuration; its handle
 * in chatCoroutine lets OnMouseDown stop it, put a welcome line in the bubble and start a
 * replacement that waits displayDuration before resuming the cycle. Clicks over UI, with no
 * PlayerStats instance, or from beyond interactRange open nothing, and the last case logs a
 * warning.
 */
using System.Collections;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(Collider2D))]
public class NPC_LandLord : MonoBehaviour
{
    [Header("Bong bong chat")]
    public GameObject  chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cai dat NPC")]
    public string npcName      = "Quan Ly Dat";
    /// <summary>
    /// Compared with Vector2.Distance between this transform and the player, so only the x and y
    /// positions count.
    /// </summary>
    public float  interactRange = 3f;

    [Header("Noi dung hoi thoai khi dung yen")]
    public string[] chatLines =
    {
        "Có đất trống cho thuê đây! Lại đây xem nào!",
        "Thuê đất 500 xu 1 tháng thôi, rẻ lắm!",
        "Có đất của mình mà trồng cây thích hơn nhỉ!",
        "Ai cần đất riêng không? Lại đây nhanh nào!"
    };

    [Header("Hoi thoai chao don khi nguoi choi click")]
    public string[] welcomeLines =
    {
        "Chào bạn! Bạn muốn thuê đất không?",
        "A, lại rồi! Xem có mảnh đất nào vừa ý bạn nào.",
        "Bạn muốn thuê đất riêng à? Đúng chỗ rồi!"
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
            // Example: chatInterval 8 gives a gap of 3 to 8 seconds, while a chatInterval of 1 is
            // raised to 3 by Mathf.Max, making the gap exactly 3.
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
        // With no PlayerStats instance there is no player position to measure from, so the click
        // is ignored.
        if (PlayerStats.Instance == null) return;

        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (dist > interactRange)
        {
            Debug.LogWarning($"[NPC_LandLord] Ban o qua xa ({dist:F1}m). Lai gan hon!");
            return;
        }

        if (LandRentalUI.Instance != null) LandRentalUI.Instance.OpenUI();
        else Debug.LogError("[NPC_LandLord] Khong tim thay LandRentalUI.Instance!");

        // Stopping the current loop first keeps it from hiding or overwriting the welcome line
        // about to be written.
        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat && chatBubble)
        {
            txtChat.text = welcomeLines[Random.Range(0, welcomeLines.Length)];
            chatBubble.SetActive(true);
        }
        // The new loop holds the welcome line for displayDuration, then hides it and returns to
        // the random idle pauses.
        chatCoroutine = StartCoroutine(RoutineRandomChat(startWithDisplay: true));
    }
}
