using System.Collections;
using UnityEngine;
using TMPro;

/// <summary>
/// NPC Ông Lão Lang Thang bên ngoài game.
/// Nhiệm vụ:
///  - Hiện bong bóng chat ngẫu nhiên đi vòng quanh (giữ đời sống cho thế giới).
///  - Khi người chơi CLICK vào ông lão, bảng giao dịch của ông lão mới mở ra
///    (trước đây cả 2 thứ chỉ xuất hiện trong nhà Ông Lão Lang Thang bên trong game).
/// Bảng giao dịch dùng chung WandererUI.Instance với nhà ông lão, nên mua/bán ở đâu
/// cũng hoạt động y hệt nhau.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NPC_Wanderer : MonoBehaviour
{
    [Header("Cai dat NPC")]
    public string npcName = "Ong Lao Lang Thang";
    public float interactRange = 3f; // tầm mở bảng giao dịch khi click

    [Header("Bong bong chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Noi dung hoi thoai khi dung yen")]
    public string[] chatLines = new string[] {
        "Lão có việc này, ai nhanh chân thì giúp lão nhé...",
        "Nhặt cho lão món đồ, lão tạ ơn hậu hĩ.",
        "Mắt lão kém rồi, đi nhặt đồ không nổi nữa...",
        "Giúp lão một tay, lão không để con thiệt đâu."
    };

    [Header("Hoi thoai chao don khi nguoi choi click")]
    public string[] welcomeLines = new string[] {
        "A, có người tốt bụng ghé qua!",
        "Lão đang cần người giúp việc đây...",
        "Vào xem lão có gì cho con nào..."
    };

    [Header("Thoi gian hoi thoai")]
    public float chatInterval = 8f;     // khoảng nghỉ giữa các lần hiện chat ngẫu nhiên
    public float displayDuration = 3f;  // thời gian hiện 1 lần chat ngẫu nhiên

    private Coroutine chatCoroutine;

    /// <summary>
    /// Random chat runs for the NPC's whole life, and OnMouseDown replaces this coroutine rather
    /// than adding a second one.
    /// </summary>
    private void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    /// <summary>
    /// When startWithDisplay is true, a bubble is already showing and stays up for displayDuration
    /// before the loop hides it.
    /// </summary>
    private IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            // Ẩn bong bóng thoại
            if (chatBubble != null) chatBubble.SetActive(false);

            // Nghỉ ngơi ngẫu nhiên (tối thiểu 3s)
            float waitTime = UnityEngine.Random.Range(3f, Mathf.Max(3f, chatInterval));
            // The wait lies between 3s and chatInterval, so the default 8 gives 3–8s, and any
            // interval under 3 gives exactly 3s.
            yield return new WaitForSeconds(waitTime);

            // Hiện chữ ngẫu nhiên
            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                txtChat.text = chatLines[UnityEngine.Random.Range(0, chatLines.Length)];
                chatBubble.SetActive(true);

                // Hiện xong đếm ngược rồi vòng lặp tắt ở đầu
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Click ông lão: mở bảng giao dịch (y như nhà Ông Lão Lang Thang) + chat welcome.
    /// </summary>
    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return; // click xuyên qua UI thì không tính
        if (PlayerStats.Instance == null) return;

        // Distance is measured in 2D, so z is ignored.
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > interactRange)
        {
            GameNotice.Show("Bạn đứng xa quá, lại gần ông lão hơn nhé!", GameNotice.Kind.Info);
            return;
        }

        if (WandererUI.Instance != null)
        {
            WandererUI.Instance.OpenUI();
        }
        else
        {
            Debug.LogError("[NPC_Wanderer] Khong tim thay WandererUI.Instance! Chay NongTrai Tools > Generate Wanderer UI de tao bang.");
        }

        // Hội thoại welcome: ngắt chat ngẫu nhiên, hiện lời chào rồi resume
        if (chatCoroutine != null) StopCoroutine(chatCoroutine);
        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
        {
            string welcome = welcomeLines[UnityEngine.Random.Range(0, welcomeLines.Length)];
            txtChat.text = welcome;
            chatBubble.SetActive(true);
        }
        // Restarting with true keeps the welcome line visible for displayDuration before random
        // chat resumes. Without the stop above, two loops would fight over the same bubble.
        chatCoroutine = StartCoroutine(RoutineRandomChat(true));
    }
}
