/*
 * Lets a travelling merchant NPC open its shop: a click from a player within interactRange passes
 * this GameObject's NPCMerchantManager to MerchantUI.Instance.OpenShop. Between clicks, an idle
 * loop shows random chatLines in chatBubble. After a successful open, the loop is stopped, a
 * random welcome line is shown, and a new loop starts that keeps the welcome up for
 * displayDuration first. When MerchantUI or the manager is missing, only an error is logged and
 * the idle loop keeps running.
 */
using UnityEngine;
using System.Collections;
using TMPro;

/// <summary>
/// Tương tác NPC Thương Nhân Phương Xa: khi click và đứng gần, gọi MerchantUI.Instance.OpenShop()
/// với NPCMerchantManager của NPC này.
/// Có trò chuyện ngẫu nhiên bong bóng ChatBubble.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NPCMerchantInteraction : MonoBehaviour
{
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Cài đặt NPC")]
    public string npcName = "Thương Nhân Phương Xa";

    /// <summary>
    /// Maximum 2D distance to the player, in world units, at which a click opens the shop. The
    /// comparison is inclusive, so exactly 3 still counts.
    /// </summary>
    public float interactRange = 3f;

    [Header("Nội dung hội thoại")]
    [Tooltip("Danh sách câu rêu rao khi đứng yên")]
    public string[] chatLines = new string[] {
        "Hàng hiếm đây! Mua ngay kẻo lỡ!",
        "Chỉ bán đồ tốt nhất thôi!",
        "Ai mua hạt giống mùa mới không?"
    };

    [Tooltip("Danh sách câu chào đón khi người chơi click vào")]
    public string[] welcomeLines = new string[] {
        "Chào quý khách! Xem thử hôm nay có gì nào!",
        "Hôm nay bạn muốn mua gì?"
    };

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;

    public float displayDuration = 3f;

    private Coroutine chatCoroutine;

    private void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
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

            // If chatInterval is 2, Mathf.Max lifts the upper bound to 3 and every pause lasts
            // exactly 3 seconds; at 8 the pause varies between 3 and 8.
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

    private void OnMouseDown()
    {
        // Returns before any distance check when UIClickGuard.IsPointerOverUI() reports true, so a
        // click landing on interface elements does nothing here.
        if (UIClickGuard.IsPointerOverUI()) return;
        // Verify Player Stats nearby
        if (PlayerStats.Instance == null) 
        {
            Debug.LogWarning("[Merchant NPC] Không tìm thấy PlayerStats.Instance trong Scene!");
            return;
        }

        float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (distance <= interactRange)
        {
            if (MerchantUI.Instance != null)
            {
                // The manager is looked up on the same GameObject at each click. Without one, the
                // shop stays closed and no welcome appears.
                NPCMerchantManager manager = GetComponent<NPCMerchantManager>();
                if (manager != null)
                {
                    MerchantUI.Instance.OpenShop(manager);
                    Debug.Log($"[Merchant NPC] Đã mở cửa hàng của NPC '{npcName}' ở khoảng cách {distance:F2}m.");
                    
                    // Khởi tạo lại cuộc hội thoại
                    if (chatCoroutine != null) StopCoroutine(chatCoroutine);
                    if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
                    {
                        string selectedWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
                        txtChat.text = selectedWelcome;
                        chatBubble.SetActive(true);
                    }
                    // Same restart as the idle path but with true, so the welcome line is not
                    // hidden on the loop's first pass.
                    chatCoroutine = StartCoroutine(RoutineRandomChat(true));
                }
                else
                {
                    Debug.LogError("[Merchant NPC] NPC này thiếu Component NPCMerchantManager!");
                }
            }
            else
            {
                Debug.LogError("[Merchant NPC] Không tìm thấy MerchantUI.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"[Merchant NPC] Bạn ở quá xa để mua đồ ({distance:F2}m > {interactRange}m). Hãy lại gần hơn!");
        }
    }
}
