using UnityEngine;
using System.Collections;
using TMPro;

/// <summary>
/// OnMouseDown needs a collider on this object to receive clicks.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPCShopInteraction : MonoBehaviour
{
    [Header("Cài đặt NPC")]
    public string npcName = "Thương Nhân Bán Đồ";
    public float interactRange = 3f;

    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;    // Đối tượng đám mây bong bóng hội thoại
    public TextMeshProUGUI txtChat;  // Chữ hiển thị trên bong bóng hội thoại

    [Header("Nội dung hội thoại")]
    [Tooltip("Danh sách câu rêu rao khi đứng yên")]
    public string[] chatLines;       // Nội dung ngẫu nhiên rêu rao
    [Tooltip("Danh sách câu chào đón khi người chơi click vào")]
    public string[] welcomeLines;    // Nội dung hội thoại khi click mở UI

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;   // Khoảng thời gian chờ giữa 2 lần chat (giây)
    public float displayDuration = 3f; // Thời gian hiển thị bong bóng chat lên màn hình (giây)

    private Coroutine chatCoroutine;

    void Start()
    {
        // Khởi động coroutine chat ngẫu nhiên ngay khi game bắt đầu (không hiện ngay lập tức)
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    /// <summary>
    /// startWithDisplay true keeps the welcome line visible for displayDuration before the loop's
    /// first hide.
    /// </summary>
    IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            // Ẩn bong bóng hội thoại trong giai đoạn nghỉ
            if (chatBubble != null) chatBubble.SetActive(false);

            // Chờ đợi một khoảng thời gian ngẫu nhiên từ 3 đến chatInterval (giây)
            float waitTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            // The float Random.Range includes both ends. chatInterval 8 gives 3 to 8 seconds, and
            // anything under 3 collapses to 3.
            yield return new WaitForSeconds(waitTime);

            // Chọn dòng thoại ngẫu nhiên từ mảng chatLines
            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string randomLine = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = randomLine;
                chatBubble.SetActive(true);

                // Giữ hiển thị trong displayDuration (giây)
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // No line or bubble, so wait one frame and loop back to hiding and pausing.
                yield return null;
            }
        }
    }

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;

        // 0. Kiểm tra tham chiếu nhân vật người chơi cục bộ của chính mình
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning("[NPC Shop] Không tìm thấy nhân vật người chơi cục bộ (PlayerStats.Instance)!");
            return;
        }

        // Khoảng cách từ nhân vật của mình đến NPC
        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);

        // The range is measured from the local player's character. Equal to interactRange still
        // counts as close enough.
        if (dist <= interactRange)
        {
            // 1. Mở bảng Bán Hàng (đổi đồ lấy Xu) — shop bán sinh lời cho người chơi.
            if (ShopUIManager.Instance != null)
            {
                // The welcome bubble sits inside this branch, so it only appears when the sell
                // shop actually opens.
                ShopUIManager.Instance.OpenSellShop();
                Debug.Log($"<color=green>[NPC Shop] Đã mở Shop Bán vật phẩm từ NPC '{npcName}' ở khoảng cách {dist:F2}m.</color>");

                // Dừng coroutine chat ngẫu nhiên hiện tại và bắt đầu iải hội thoại chào đón
                if (chatCoroutine != null)
                {
                    // Stop the running loop before restarting it, so only one coroutine drives the
                    // bubble.
                    StopCoroutine(chatCoroutine);
                }

                if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
                {
                    string randomWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                    txtChat.text = randomWelcome;
                    chatBubble.SetActive(true);
                }

                // Bắt đầu lại coroutine chat để hội thoại tiếp tục rêu rao mờ đi theo thời gian
                chatCoroutine = StartCoroutine(RoutineRandomChat(true));
            }
            else
            {
                Debug.LogError("[NPC Shop] Không tìm thấy ShopUIManager.Instance trong Scene!");
            }
        }
        else
        {
            // Out of range logs the distance but leaves the idle chat loop running.
            Debug.LogWarning($"<color=yellow>[NPC Shop] Bạn ở quá xa NPC '{npcName}' ({dist:F2}m > {interactRange}m). Hãy lại gần hơn!</color>");
        }
    }
}
