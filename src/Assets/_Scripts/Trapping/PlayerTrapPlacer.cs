using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using UnityEngine.SceneManagement;

/// <summary>
/// Server-side trap placement. The client sends only the item. The server rechecks the zone, the
/// ground, the category, the prefab and the backpack before anything is consumed or spawned.
/// </summary>
public class PlayerTrapPlacer : NetworkBehaviour
{
    [Header("Cấu hình Prefab Bẫy")]
    public GameObject normalTrapPrefab; 
    public GameObject vipTrapPrefab;    

    /// <summary>
    /// Hàm gọi từ Client để yêu cầu đặt bẫy. 
    /// Nhận trực tiếp ItemData của vật phẩm.
    /// </summary>
    /// <param name="trapItem">Vật phẩm bẫy</param>
    public void UseTrapFromInventory(ItemData trapItem)
    {
        if (trapItem == null)
        {
            return;
        }

        PlaceTrapServerRpc(trapItem);
    }

    [ServerRpc]
    private void PlaceTrapServerRpc(ItemData trapItem, NetworkConnection conn = null)
    {
        // 1. Kiểm tra tính hợp lệ dữ liệu từ Client
        if (conn == null || trapItem == null) return;

        // 2. Tìm PlayerStats gốc tương ứng với connection này (Bảo mật server-side)
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null)
        {
            Debug.LogError($"[PlayerTrapPlacer] Không tìm thấy PlayerStats cho Client {conn.ClientId}!");
            return;
        }

        // The spot is this object's position on the server, never a client-supplied coordinate.
        // The trap always lands where the server sees the player.
        Vector3 playerPos = transform.position;

        // KIỂM TRA VÙNG ĐẶT BẪY:
        WildAnimalSpawner spawner = FindFirstObjectByType<WildAnimalSpawner>();
        // With no WildAnimalSpawner or spawn area in the scene, the zone check is skipped and
        // traps may go anywhere.
        if (spawner != null && spawner.spawnArea != null)
        {
            if (!spawner.spawnArea.bounds.Contains(playerPos))
            {
                stats.TargetNotifyClient(conn, "Chỉ có thể đặt bẫy ở trong Khu Vực Rừng!");
                return;
            }
        }

        // A radius of 0.2 checks only the ground right under the player. The player's own
        // colliders and triggers are skipped, so any other solid collider rejects the placement.
        Collider2D[] hitsAll = Physics2D.OverlapCircleAll(playerPos, 0.2f);
        foreach (Collider2D col in hitsAll)
        {
            if (col == null) continue;

            // BỎ QUA VA CHẠM VỚI CHÍNH NGƯỜI CHƠI HOẶC CÁC VẬT THỂ CON CỦA HỌ
            if (col.gameObject == gameObject || col.transform.IsChildOf(transform)) continue;
            
            // BỎ QUA CÁC VẬT THỂ LÀ TRIGGER
            if (col.isTrigger) continue;

            // PHÁT HIỆN VẬT THỂ RẮN
            stats.TargetNotifyClient(conn, "Không thể đặt bẫy ở đây vì đang có vật cản ngay dưới chân!");
            return;
        }

        // 3. Xác định danh mục vật phẩm trực tiếp
        if (trapItem.category != ItemData.ItemCategory.Trap_Normal && 
            trapItem.category != ItemData.ItemCategory.Trap_VIP)
        {
            Debug.LogWarning($"[PlayerTrapPlacer] TỪ CHỐI {stats.playerName.Value}: gửi " +
                $"'{trapItem.itemName}' (loại {trapItem.category}) làm bẫy thú.");
            stats.TargetNotifyClient(conn, $"Món này không phải bẫy thú!");
            return;
        }

        bool isVipTrap = trapItem.category == ItemData.ItemCategory.Trap_VIP;

        // 4. Chọn Prefab tương ứng để đặt
        GameObject prefabToSpawn = isVipTrap ? vipTrapPrefab : normalTrapPrefab;

        if (prefabToSpawn == null)
        {
            stats.TargetNotifyClient(conn, $"Lỗi: Server chưa được cấu hình prefab bẫy cho danh mục {trapItem.category}!");
            return;
        }

        // 5. Trừ item trực tiếp trên Server
        if (!stats.ServerTryConsumeItem(trapItem.itemName, 1))
        {
            stats.TargetNotifyClient(conn, $"Bạn không có {trapItem.itemName} trong balo!");
            return;
        }

        // 6. TIẾN HÀNH KHỞI TẠO VÀ SPAWN BẪY TRỰC TIẾP
        GameObject spawnedTrap = Object.Instantiate(prefabToSpawn, playerPos, Quaternion.identity);

        // Di chuyển bẫy sang đúng scene của người đặt.
        if (spawnedTrap.scene != gameObject.scene)
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(spawnedTrap, gameObject.scene);
        }

        // Gán tên người đặt để biết quyền sở hữu
        AnimalTrap trapScript = spawnedTrap.GetComponent<AnimalTrap>();
        if (trapScript != null)
        {
            // Ownership is set before Spawn, so it is already in place when the trap is networked.
            trapScript.ownerId.Value = stats.accountUsername;
        }

        // Spawn lên mạng cho tất cả người chơi thấy
        Spawn(spawnedTrap);

        // 7. Thông báo lại cho Client xóa món đồ đó khỏi UI balo
        stats.TargetRemoveItemFromBackpack(conn, trapItem.itemName, 1);
        stats.TargetNotifyClient(conn, $"Đặt thành công {(isVipTrap ? "Bẫy VIP" : "Bẫy Thường")} ngay dưới chân!");
    }
}
