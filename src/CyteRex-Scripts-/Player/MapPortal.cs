using UnityEngine;

/// <summary>
/// Trigger của Cổng sang Map (đặt trên object có BoxCollider2D - IsTrigger = true).
///
/// Chỉ xử lý LOCAL player: FishNet trigger cả Client lẫn object trên Server,
/// nên check owner trước. PlayerTeleport ghi nhận cooldown riêng, tránh đi ngược
/// lại Scene ngay nếu Spawn nằm trong vùng bounding của Cổng đích.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class MapPortal : MonoBehaviour
{
    [Header("Portal Configuration")]
    [Tooltip("Tên chính xác của Scene đích sẽ chuyển tới (Ví dụ: Forest, Town, Farm).")]
    public string targetSceneName;
    [Tooltip("Tọa độ Spawn của nhân vật khi rơi xuống ở map mới.")]
    public Vector3 spawnPosition;

    // ── Danh sách cổng đang sống toàn client (dùng để nhận đang đứng ở map nào)
    static readonly System.Collections.Generic.List<MapPortal> tatCa
        = new System.Collections.Generic.List<MapPortal>();

    /// <summary>
    /// This hands out the live static list, not a copy. Only enabled portals are in it, because
    /// OnDisable removes them.
    /// </summary>
    public static System.Collections.Generic.List<MapPortal> TatCa => tatCa;

    void OnEnable()
    {
        // The guard keeps each portal listed once.
        if (!tatCa.Contains(this)) tatCa.Add(this);
    }

    void OnDisable() => tatCa.Remove(this);

    /// <summary>
    /// Khoảng cách tới ĐIỂM GẦN NHẤT trên collider của cổng; không có collider
    /// thì tính tới tâm object.
    /// </summary>
    public float KhoangCachToi(Vector3 vt)
    {
        var c = GetComponent<Collider2D>();
        // ClosestPoint returns vt itself when vt is inside the collider, so standing inside the
        // portal gives a distance of 0.
        return c == null
            ? Vector2.Distance(vt, transform.position)
            : Vector2.Distance(vt, c.ClosestPoint(vt));
    }

    void Awake()
    {
        BoxCollider2D col = GetComponent<BoxCollider2D>();
        // The trigger is forced on at runtime; a solid collider would never call OnTriggerEnter2D.
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        Debug.Log($"<color=yellow>Cổng vừa bị đâm trúng bởi: {other.gameObject.name}</color>");

        var teleport = other.GetComponent<PlayerTeleport>();
        // Only objects carrying PlayerTeleport go on; anything else only logs.
        if (teleport == null) return;

        // Máy đang chạy hướng dẫn thì chỉ cho qua những cổng hướng dẫn cho phép,
        // còn lại nháy thông báo rồi thôi, KHÔNG mất lần chuyển.
        // Tắt hướng dẫn là qua lại bình thường.
        if (teleport.IsOwner && HuongDanUI.DangChay && !HuongDanUI.ChoPhepCong(targetSceneName))
        {
            GameNotice.Show(L.T("Đang hướng dẫn — làm xong (hoặc bỏ qua) rồi hãy sang map khác nhé!"),
                            GameNotice.Kind.Warn);
            return;
        }

        // IsOwner keeps only the local player; the server-side copy of the same object also
        // receives this trigger.
        if (teleport.IsOwner && teleport.CanTeleport())
        {
            // Máy host dùng chung object với server: server tự ghi cooldown khi nhận lệnh, ghi trước ở đây thì server từ chối.
            if (!teleport.IsServerInitialized) teleport.SetPortalCooldown();

            Debug.Log($"[MapPortal] Local Player ({other.name}) chạm vào cổng dịch chuyển. Chuẩn bị sang Scene '{targetSceneName}' tại {spawnPosition}.");

            // 1. Mở màn hình Loading ngay lập tức trên Client chính chủ (Owner machine)
            if (LoadingManager.Instance != null)
            {
                // Loading is shown before the RPC is sent, so the screen is already covered while
                // the server switches scenes.
                LoadingManager.Instance.ShowLoading(targetSceneName);
            }
            else
            {
                Debug.LogWarning("[MapPortal] Không tìm thấy LoadingManager.Instance trong Scene!");
            }

            // 2. Gửi Request ServerRpc lên Máy chủ FishNet để khởi tạo chuyển Scene gốc rễ
            teleport.RequestTeleportServerRpc(targetSceneName, spawnPosition);
        }
    }
}
