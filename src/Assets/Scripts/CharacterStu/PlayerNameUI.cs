using FishNet.Object;
using TMPro;
using UnityEngine;

public class PlayerNameUI : NetworkBehaviour
{
    [Header("UI Reference")]
    public TextMeshProUGUI nameText;

    private PlayerStats stats;

    // Sử dụng OnStartClient thay vì Render hay Update
    public override void OnStartClient()
    {
        base.OnStartClient();

        // 1. Tìm nhạc trưởng PlayerStats
        stats = GetComponent<PlayerStats>();

        if (stats != null)
        {
            // 2. Hiển thị ngay tên hiện tại (nếu có)
            if (nameText != null) nameText.text = stats.playerName.Value;

            // 3. Đăng ký sự kiện: Cứ khi nào tên đổi, tự động gọi hàm OnNameChanged
            // Cú pháp: +=  là đăng ký nghe sự kiện
            stats.playerName.OnChange += OnNameChanged;
        }
        else
        {
            Debug.LogWarning($"[PlayerNameUI] Không tìm thấy Component PlayerStats trên {gameObject.name}");
        }
    }

    // Nên hủy đăng ký khi bị xóa để tránh lỗi OnDestroy
    public override void OnStopClient()
    {
        base.OnStopClient();
        // stats is null when the lookup in OnStartClient failed, so there is no handler to remove.
        if (stats != null)
        {
            // Cú pháp: -= là hủy đăng ký nghe sự kiện
            stats.playerName.OnChange -= OnNameChanged;
        }
    }

    // Chạm vào nhân vật của người khác: mở bảng Thông tin / Hành Động / Kết Duyên / Tặng quà / Thách Đấu;
    // người đang đội bí ngô trong dịp Halloween: bảng Giải Trừ (cho kẹo).
    void OnMouseDown()
    {
        // Clicks that land on UI are ignored. So are clicks before a PlayerStats was found, and
        // clicks on the local player's own character.
        if (UIClickGuard.IsPointerOverUI() || stats == null || stats == PlayerStats.Instance) return;
        // The Halloween pumpkin panel takes priority over the normal panel, and the return keeps
        // both from opening at once.
        if (stats.hwBiNgo.Value && HalloweenClient.DangChay) { HalloweenUI.MoGiaiTru(stats); return; }
        ChamNguoiChoiUI.Mo(stats.playerName.Value);
    }

    // Hàm này sẽ tự chạy khi SyncVar thay đổi giá trị. Code sẽ cực kỳ SẠCH!
    private void OnNameChanged(string prev, string next, bool asServer)
    {
        if (nameText != null)
        {
            nameText.text = next;
        }
    }
}
