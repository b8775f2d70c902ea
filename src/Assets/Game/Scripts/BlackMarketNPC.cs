/*
 * Runs a black market NPC that shows a random line from chatLines in a chat bubble every few
 * seconds. When the player clicks it, it opens the diamond-for-gold trade panel, but only if the
 * local player is within interactRange. A single coroutine, tracked in chatCoroutine, owns the
 * bubble. A click stops that coroutine, shows a welcome line and starts it again with an initial
 * delay, so only one loop ever writes to the bubble.
 */
using UnityEngine;
using TMPro;
using System.Collections;

[RequireComponent(typeof(Collider2D))]
public class NPC_BlackMarket : MonoBehaviour
{
    [Header("Cai dat NPC")]
    public string npcName = "Thuong Nhan Cho Den";
    public float interactRange = 3f;

    [Header("Noi dung hoi thoai khi dung yen")]
    public string[] chatLines = new string[] {
        "Kim cương đổi vàng, giá tốt nhất chợ đen đây...",
        "Ai có kim cương dư không? Đổi vàng liền tay.",
        "Kim cương nằm không thì phí, đổi lấy vàng mà tiêu.",
        "Chợ đen này chỉ làm một việc: đổi kim cương ra vàng."
    };

    [Header("Hoi thoai chao don khi nguoi choi click")]
    public string[] welcomeLines = new string[] {
        "Cần đổi kim cương lấy vàng không con?",
        "Để lão xem con có gì trong túi..."
    };

    [Header("Bong bong chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Thoi gian hoi thoai")]
    public float chatInterval = 8f;
    public float displayDuration = 3f;

    private Coroutine chatCoroutine;

    void Start()
    {
        // Starting with startWithDisplay false hides the bubble first, so the first line appears
        // only after a random wait.
        chatCoroutine = StartCoroutine(RoutineRandomChat(startWithDisplay: false));
    }

    IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
            yield return new WaitForSeconds(displayDuration);

        while (true)
        {
            if (chatBubble != null) chatBubble.SetActive(false);

            // With the default chatInterval of 8 the wait is 3 to 8 seconds. With a value below 3,
            // such as 2, both bounds are 3, so the wait is exactly 3 seconds.
            float waitTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(waitTime);

            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                txtChat.text = chatLines[Random.Range(0, chatLines.Length)];
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                yield return null;
            }
        }
    }

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        // This is a 2D distance from the NPC to the local player. At 3.5 against the default range
        // of 3, the player gets a notice and nothing opens, and the idle chat keeps running.
        if (dist > interactRange)
        {
            GameNotice.Show("Bạn đứng xa quá, lại gần thương nhân hơn nhé!", GameNotice.Kind.Info);
            return;
        }

        if (BlackMarketUI.Instance != null)
        {
            BlackMarketUI.Instance.OpenUI();
        }
        else
        {
            Debug.LogError("[NPC_BlackMarket] Khong tim thay BlackMarketUI.Instance! Chay NongTrai Tools > Generate Black Market UI de tao bang.");
        }

        // Chao don bang bong bong chat, roi tiep tuc rao hoi ngau nhien.
        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
        {
            txtChat.text = welcomeLines[Random.Range(0, welcomeLines.Length)];
            chatBubble.SetActive(true);
        }
        // Passing true makes the welcome line stay for displayDuration before the loop hides it.
        // The greeting shows even when the panel could not be found.
        chatCoroutine = StartCoroutine(RoutineRandomChat(startWithDisplay: true));
    }
}
