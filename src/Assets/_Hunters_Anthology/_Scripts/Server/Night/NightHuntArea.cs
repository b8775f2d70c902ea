using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// VÙNG TÀ KHÍ — đồ vật đặt SẴN trong map.
/// Có Box Collider 2D để định nghĩa vùng. Collider tự tắt lúc khởi động
/// (ẩn lúc chơi) — không cần thêm component nào.
///
/// Mỗi vùng tự săn linh hồn riêng:
/// - "Độ đậm tà khí" tụ dần theo thời gian rồi loãng theo số hồn bị bắt trong vùng.
/// - Gọi bao nhiêu lâu một con ma theo chính độ đậm của vùng đó.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NightHuntArea : MonoBehaviour
{
    [Header("Sức chứa")]
    [Tooltip("Trần số ma sống cùng lúc trong vùng này.")]
    [Label("Tối đa ma trong vùng")]
    public int maxGhosts = 26;

    [Header("Độ đậm tà khí")]
    [Label("Độ đậm ban đầu", 0f, 1f)]
    public float startDensity = 0.5f;   // 0..1
    [Tooltip("Không ai săn thì mỗi giây đậm thêm bấy nhiêu.")]
    [Label("Dâng mỗi giây", 0f, 0.02f)]
    public float risePerSecond = 0.002f;
    [Tooltip("Mỗi con ma bị bắt thì loãng đi bấy nhiêu.")]
    [Label("Loãng mỗi con bị bắt", 0f, 0.2f)]
    public float dropPerKill = 0.04f;

    [Header("Nhịp thả ma theo độ đậm")]
    [Label("Giãn cách khi loãng (giây)")]
    public float intervalAtLowDensity = 6f;
    [Label("Giãn cách khi đậm (giây)")]
    public float intervalAtHighDensity = 1.4f;

    [Header("Tỉ lệ ma hiếm (nhân với độ đậm)")]
    [Label("Tỉ lệ Ma Bóng", 0f, 1f)]
    public float shadowChanceAtFull = 0.28f;
    [Label("Tỉ lệ Ma Cổ", 0f, 1f)]
    public float ancientChanceAtFull = 0.07f;

    [Header("Tránh vật cản")]
    [Tooltip("Chọn Layer của tường/nước/vật cản để ma không mọc chui vào trong.")]
    [Label("Layer bị chặn")]
    public LayerMask blockedLayers;
    [Tooltip("Bán kính chỗ trống cần có quanh điểm mọc.")]
    [Label("Bán kính cần trống")]
    public float clearRadius = 0.6f;
    [Tooltip("Bốc trượt bao nhiêu lần thì bỏ cuộc lượt này.")]
    [Label("Số lần thử bốc toạ độ")]
    public int maxAttempts = 14;

    /// <summary>Bộ đếm gọi ma của riêng vùng này.</summary>
    [System.NonSerialized]
    public float spawnTimer;
    /// <summary>Độ đậm hiện tại 0..1; -1 = chưa khởi tạo.</summary>
    [System.NonSerialized]
    public float density = -1f;

    [Header("Giữ khoảng cách với người chơi")]
    [Tooltip("Không cho ma mọc sát ngay mặt người chơi. 0 = tắt.")]
    [Label("Không mọc gần người chơi hơn")]
    public float minDistanceToPlayer = 7f;

    BoxCollider2D box;
    /// <summary>
    /// Caches the collider on first access; it is looked up again if the cached reference reports
    /// null, for example after the component is destroyed.
    /// </summary>
    BoxCollider2D Box => box == null ? box = GetComponent<BoxCollider2D>() : box;

    void Awake()
    {
        // Collider chỉ dùng để định nghĩa vùng — tắt lúc chạy.
        if (Box != null) Box.enabled = false;
    }

    /// <summary>Toạ độ chiếu trong Box 2D của Unity (offset chỉ tính 2 trục XY).</summary>
    public Bounds AreaBounds
    {
        get
        {
            BoxCollider2D c = Box;
            // Without a collider the area falls back to a 20 x 20 box centred on the object, so
            // spawning still has somewhere to go.
            if (c == null) return new Bounds(transform.position, Vector3.one * 20f);
            Vector3 s = transform.lossyScale;
            // Abs keeps the size positive when the object is mirrored with a negative scale. Z is
            // fixed at 1 because only X and Y are ever tested.
            Vector3 size = new Vector3(Mathf.Abs(c.size.x * s.x), Mathf.Abs(c.size.y * s.y), 1f);
            // The offset is scaled with the object but not rotated, so a rotated area is still
            // treated as axis-aligned.
            return new Bounds(transform.position + new Vector3(c.offset.x * s.x, c.offset.y * s.y, 0f), size);
        }
    }

    /// <summary>Mỗi đêm mới: đưa độ đậm về mức khởi điểm và đặt lại bộ đếm.</summary>
    public void ResetForNight()
    {
        // Clamps so that an out-of-range inspector value cannot push density outside 0..1.
        density = Mathf.Clamp01(startDensity);
        spawnTimer = 0f;
    }

    /// <summary>Nhịp hiện tại của riêng vùng này, đậm → gọi dồn hơn.</summary>
    public float CurrentInterval() =>
        Mathf.Lerp(intervalAtLowDensity, intervalAtHighDensity, Mathf.Clamp01(density));

    /// <summary>Mọc gì do đậm tà khí quyết định — vùng loãng gần như chỉ Ma Thường.</summary>
    public NightGhostType RollGhostType()
    {
        // Before ResetForNight, density is -1, which clamps to 0 and always yields Wisp. At d =
        // 0.5: Ancient when r < 0.035, Shadow when r < 0.175, so Shadow gets 14% and Ancient 3.5%.
        float d = Mathf.Clamp01(density);
        float r = Random.value;
        if (r < ancientChanceAtFull * d) return NightGhostType.Ancient;
        // The thresholds are cumulative, so Ancient must be tested first. Swapping the two checks
        // would change both rates.
        if (r < (ancientChanceAtFull + shadowChanceAtFull) * d) return NightGhostType.Shadow;
        return NightGhostType.Wisp;
    }

    /// <summary>
    /// Tests X and Y only; Z is ignored. Points on the edge count as inside.
    /// </summary>
    public bool Contains(Vector3 point)
    {
        Bounds b = AreaBounds;
        return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
    }

    /// <summary>Điểm trống ngẫu nhiên trong vùng, tránh trùng tường/nước/vật cản.</summary>
    public bool TryGetSpawnPoint(out Vector3 point, bool avoidPlayers = true)
    {
        Bounds b = AreaBounds;
        // Always makes at least one attempt, even when maxAttempts is zero or negative.
        int tries = Mathf.Max(1, maxAttempts);
        for (int i = 0; i < tries; i++)
        {
            Vector3 p = new Vector3(Random.Range(b.min.x, b.max.x), Random.Range(b.min.y, b.max.y), transform.position.z);
            // With no blocked layers set, the overlap test is skipped entirely. The radius never
            // goes below 0.05.
            if (blockedLayers.value != 0 && Physics2D.OverlapCircle(p, Mathf.Max(0.05f, clearRadius), blockedLayers) != null)
                continue;
            if (avoidPlayers && minDistanceToPlayer > 0f && TooCloseToAnyHunter(p))
                continue;
            point = p;
            return true;
        }
        // On failure the area's own position is returned, and that point may be blocked. Callers
        // should check the bool.
        point = transform.position;
        return false;
    }

    bool TooCloseToAnyHunter(Vector3 p)
    {
        // Compares squared distances, so no square root is needed. For example, 7 becomes 49.
        float min2 = minDistanceToPlayer * minDistanceToPlayer;
        int sceneHandle = (int)gameObject.scene.handle;
        List<PlayerNightHunter> all = PlayerNightHunter.ActiveHunters;
        for (int i = 0; i < all.Count; i++)
        {
            PlayerNightHunter h = all[i];
            // Only hunters in this area's scene who are in the hunter map count.
            if (h == null || !h.IsInHunterMap || h.gameObject.scene.handle != (SceneHandle)sceneHandle) continue;
            if ((h.transform.position - p).sqrMagnitude < min2) return true;
        }
        return false;
    }
}
