using UnityEngine;
using System.Collections;
using FishNet.Object;
using TMPro;

/// <summary>
/// OnMouseDown needs a collider on this object to receive clicks.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPCPetUpgradeInteraction : NetworkBehaviour
{
    [Header("Cài đặt NPC Quản Lý Thú Cưng")]
    public string npcName = "Chuyên Gia Thú Cưng";
    public float interactRange = 3f;

    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;    // Đối tượng đám mây bong bóng hội thoại
    public TextMeshProUGUI txtChat;  // Chữ hiển thị trên bong bóng hội thoại

    [Header("Nội dung hội thoại")]
    public string[] chatLines;       // Nội dung ngẫu nhiên rêu rao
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
    /// The range is measured to PlayerStats.Instance, the local player's character, not to any
    /// other player.
    /// </summary>
    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;

        // 0. Kiểm tra tham chiếu nhân vật người chơi cục bộ của chính mình
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning("[NPC PetUpgrade] Không tìm thấy nhân vật người chơi cục bộ (PlayerStats.Instance)!");
            return;
        }

        // Khoảng cách từ nhân vật của mình đến NPC
        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);

        // Out of range only logs a warning. The chat loop is not interrupted and no UI opens.
        if (dist <= interactRange)
        {
            // 1. Dừng coroutine chat ngẫu nhiên hiện tại và bắt đầu iải hội thoại chào đón
            if (chatCoroutine != null)
            {
                // Only one chat loop may run at a time, or two timers would fight over chatBubble.
                StopCoroutine(chatCoroutine);
            }

            // The welcome line is shown before the UI manager is looked up, so it appears even if
            // the manager is missing.
            if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string randomWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                txtChat.text = randomWelcome;
                chatBubble.SetActive(true);
            }

            // Bắt đầu lại coroutine chat để hội thoại tiếp tục rêu rao mờ đi theo thời gian
            chatCoroutine = StartCoroutine(RoutineRandomChat(true));

            // 2. Mở UI thú cưng
            if (PetUpgradeUIManager.Instance != null)
            {
                PetUpgradeUIManager.Instance.OpenUI();
                Debug.Log($"<color=green>[NPC PetUpgrade] Đã mở giao diện Quản Lý Thú Cưng từ NPC '{npcName}'.</color>");
            }
            else
            {
                Debug.LogError("[NPC PetUpgrade] Không tìm thấy PetUpgradeUIManager.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"<color=yellow>[NPC PetUpgrade] Bạn ở quá xa NPC '{npcName}'. Hãy lại gần hơn!</color>");
        }
    }

    /// <summary>
    /// startWithDisplay true means a line is already showing. It stays up for displayDuration
    /// before the first hide.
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
            // With chatInterval 8 this waits 3 to 8 seconds. A value below 3 gives exactly 3.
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
                // Nothing to show, so wait a single frame before the next hide-and-wait cycle.
                yield return null;
            }
        }
    }
}
