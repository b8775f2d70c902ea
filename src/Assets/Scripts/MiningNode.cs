using UnityEngine;

/// <summary>
/// One clickable mine slot. Its look and clickability come from the local player's unlocked slot
/// count and mined set.
/// </summary>
public class MiningNode : MonoBehaviour
{
    [Header("Cấu hình Ô Mỏ Đá")]
    [Tooltip("ID của ô mỏ đá này (Từ 1 đến 30)")]
    public int slotIndex = 0;

    [Header("Giao diện hình ảnh")]
    public Sprite normalSprite; // Hình ảnh tảng đá / mỏ đất thường
    public Sprite minedSprite;  // Hình ảnh mỏ đã được đào trống
    public GameObject lockIcon; // Hình ảnh ổ khóa hoặc chữ "Cần mua lên cấp" nếu khóa

    /// <summary>
    /// Set only by the trigger callbacks, so clicks work only while the player's collider overlaps
    /// this one.
    /// </summary>
    private bool canInteract = false;

    private void Start()
    {
        // Khởi tạo trạng thái ban đầu
        if (lockIcon != null) lockIcon.SetActive(false);
    }

    // Nhận biết khi Player đứng gần tảng đá khai khoáng
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (PlayerStats.Instance != null && other.gameObject == PlayerStats.Instance.gameObject)
        {
            canInteract = true;
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (PlayerStats.Instance != null && other.gameObject == PlayerStats.Instance.gameObject)
        {
            canInteract = false;
        }
    }

    /// <summary>
    /// Lock and mined state are re-read every frame, so no event is needed when they change.
    /// </summary>
    private void Update()
    {
        if (PlayerStats.Instance == null) return;

        PlayerMiningManager mining = PlayerStats.Instance.GetComponent<PlayerMiningManager>();
        if (mining == null) return;

        int limit = mining.GetUnlockedSlotCount();
        bool isLocked = (slotIndex > limit);

        if (lockIcon != null) lockIcon.SetActive(isLocked);

        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr != null)
        {
            if (isLocked)
            {
                // A locked slot shows the normal sprite even if it is in minedSlots.
                sr.sprite = normalSprite;
            }
            else if (mining.minedSlots.Contains(slotIndex))
            {
                sr.sprite = minedSprite;
            }
            else
            {
                sr.sprite = normalSprite;
            }
        }
    }

    private void OnMouseDown()
    {
        // Chặn click khi đang click vào các nút UI trên màn hình
        if (UIClickGuard.IsPointerOverUI()) return;

        if (PlayerStats.Instance == null) return;
        PlayerMiningManager mining = PlayerStats.Instance.GetComponent<PlayerMiningManager>();
        if (mining == null) return;

        int limit = mining.GetUnlockedSlotCount();
        bool isLocked = (slotIndex > limit);

        // The command is sent only when the player is near, the slot is unlocked, and it is not
        // already mined.
        if (canInteract && !isLocked && !mining.minedSlots.Contains(slotIndex))
        {
            mining.CmdMineSlot(slotIndex);
        }
    }
}
