using UnityEngine;

/// <summary>
/// The collider serves both the proximity triggers and mouse clicks.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class MailboxInteraction : MonoBehaviour
{
    [Header("UI Chỉ báo tương tác")]
    public GameObject arrowIndicator;
    
    [Header("Cài đặt tương tác")]
    public float interactRange = 3f; // Cho phép người chơi tương tác từ xa 3m để tiện lợi

    private void Start()
    {
        if (arrowIndicator != null)
        {
            arrowIndicator.SetActive(false);
        }
    }

    // Phát hiện khi người chơi đi vào vùng lân cận
    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (collision.CompareTag("Player"))
        {
            PlayerStats p = collision.GetComponent<PlayerStats>();
            // Only the locally owned player toggles the arrow, so other players passing by do not
            // show it on this client.
            if (p != null && p.IsOwner && arrowIndicator != null)
            {
                arrowIndicator.SetActive(true);
            }
        }
    }

    // Phát hiện khi người chơi đi ra khỏi vùng lân cận
    private void OnTriggerExit2D(Collider2D collision)
    {
        if (collision.CompareTag("Player"))
        {
            PlayerStats p = collision.GetComponent<PlayerStats>();
            if (p != null && p.IsOwner && arrowIndicator != null)
            {
                arrowIndicator.SetActive(false);
            }
        }
    }

    // Hàm đón nhận Click chuột trực tiếp vào NPC Hộp thư trong World
    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning("[Mailbox NPC] Không tìm thấy PlayerStats.Instance trong Scene!");
            return;
        }

        // Distance to the local player in world units. A distance exactly equal to the range still
        // opens the mailbox.
        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (dist <= interactRange)
        {
            if (MailUIManager.Instance != null)
            {
                MailUIManager.Instance.OpenMailbox();
                Debug.Log($"[Mailbox NPC] Đã mở hộp thư làng ở khoảng cách {dist:F2}m.");
            }
            else
            {
                Debug.LogError("[Mailbox NPC] Không tìm thấy MailUIManager.Instance trong Scene!");
            }
        }
        else
        {
            Debug.LogWarning($"[Mailbox NPC] Bạn ở quá xa để kiểm tra hộp thư ({dist:F2}m > {interactRange}m). Hãy lại gần hơn!");
        }
    }
}
