/*
 * A 2D trigger portal that moves the locally owned player to a destination inside the same map,
 * and records itself in SoCongTucThoi while enabled. On entry it checks the collider's tag,
 * ownership, destination and PlayerTeleport component. It then picks camera bounds through
 * SoCongTucThoi.LayKhungCamera according to khungCamera, asks PlayerTeleport to move the player,
 * and finally sets the mine visibility state.
 */
using FishNet.Object;
using UnityEngine;

public class TeleportPortal : MonoBehaviour, ICongTucThoi
{
    [Header("Cài đặt dịch chuyển")]
    [Tooltip("Điểm đến (Transform) của cổng dịch chuyển này")]
    public Transform destination;

    [Tooltip("Đánh dấu đây là cổng Đi vào mỏ (True) hay Đi ra rừng (False)")]
    public bool isEnteringMine;

    [Header("Khóa góc nhìn Camera cho vùng đất mới")]
    [Tooltip("Tự Động: cổng về bản đồ chính (khung ghi dưới đây rộng hơn MapBounds) thì dùng đúng MapBounds; cổng đi vào vùng con thì dùng số ghi dưới đây.\nDùng Số Của Cổng: luôn dùng số dưới đây.\nDùng MapBounds Của Map: luôn dùng MapBounds của map.")]
    public KieuKhungCamera khungCamera;
    public Vector2 newMinCameraPos;
    public Vector2 newMaxCameraPos;

    private void OnEnable() => SoCongTucThoi.Ghi(this);
    private void OnDisable() => SoCongTucThoi.Xoa(this);

    public Transform DiemDenCong => destination;

    public float KhoangCachToi(Vector3 vt) => SoCongTucThoi.KhoangCachToiMep(this, vt);

    /// <summary>
    /// Never refuses anyone: lyDo is empty and the result is true for any player, including null.
    /// </summary>
    public bool ChoQua(PlayerStats ai, out string lyDo)
    {
        lyDo = "";
        return true;
    }

    GameObject ICongTucThoi.gameObject => base.gameObject;

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;

        NetworkObject netObj = other.GetComponent<NetworkObject>();
        // Only the client that owns the player object acts, so other players' colliders crossing
        // the portal on this machine trigger nothing.
        if (netObj == null || !netObj.IsOwner) return;

        if (destination == null)
        {
            Debug.LogWarning("[Portal Client] Điểm đến (destination) chưa được gán! Không thể dịch chuyển.");
            return;
        }

        PlayerTeleport teleport = other.GetComponent<PlayerTeleport>();
        if (teleport == null)
        {
            Debug.LogWarning("[Portal Client] Player không có PlayerTeleport — không dịch chuyển được.");
            return;
        }

        SoCongTucThoi.LayKhungCamera(this, khungCamera, newMinCameraPos, newMaxCameraPos, out Vector2 camMin, out Vector2 camMax);
        teleport.ClientDiQuaCongTrongMap(destination.position, camMin, camMax);

        // This check comes after the teleport call, so a missing PlayerVisibility still leaves the
        // player moved, only without the mine state change.
        PlayerVisibility visibility = other.GetComponent<PlayerVisibility>();
        if (visibility == null)
        {
            Debug.LogWarning("[Portal Client] Không tìm thấy tập lệnh PlayerVisibility trên Player Prefab!");
            return;
        }

        visibility.SetMineState(isEnteringMine);
        Debug.Log($"[Portal Client] Đã dịch chuyển Local Player đến {destination.name}. Trạng thái isInMine: {isEnteringMine}");
    }
}
