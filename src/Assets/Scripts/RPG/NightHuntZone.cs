using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.UI;
using MySql.Data.MySqlClient;
using TMPro;
using System;

// ==================================================
// NightHuntZone — khu săn ma (Night Hunter). Độ đậm tà khí của khu quyết định
// nhịp thả ma và tỉ lệ ma hiếm.
// ==================================================
public class NightHuntZone : MonoBehaviour
{
    [Header("Phạm vi")]
    [Label("Bán kính khu")]             public float radius = 12f;
    [Tooltip("Ma thả ra sẽ lang thang quanh điểm rơi trong khoảng này.")]
    [Label("Bán kính ma lang thang")]      public float ghostWanderRadius = 6f;

    [Header("Sức chứa")]
    [Label("Tối đa ma trong khu")]   public int   maxGhosts = 8;

    [Header("Độ đậm tà khí")]
    [Tooltip("Mức khởi đầu khi mở đêm (0 loãng - 1 đậm đặc).")]
    [Label("Độ đậm ban đầu", 0f, 1f)]        public float startDensity   = 0.5f;

    [Tooltip("Không ai săn thì mỗi giây đậm thêm bấy nhiêu.")]
    [Label("Dâng mỗi giây", 0f, 0.05f)]   public float risePerSecond = 0.004f;

    [Tooltip("Mỗi con ma bị bắt thì loãng đi bấy nhiêu.")]
    [Label("Loãng mỗi con bị bắt", 0f, 0.2f)]    public float dropPerKill    = 0.02f;

    /// <summary>
    /// -1 means no night has been read yet. Every reader clamps it with Clamp01, so until
    /// ResetForNight runs the zone behaves as density 0: the slowest interval and Wisps only.
    /// </summary>
    [System.NonSerialized] public float density = -1f;   // -1 = chưa đọc đêm, lấy startDensity

    [Header("Nhịp thả ma theo độ đậm")]
    [Label("Giãn cách khi loãng (giây)")]     public float intervalAtLowDensity  = 12f;
    [Label("Giãn cách khi đậm (giây)")]    public float intervalAtHighDensity = 2.5f;

    [Header("Tỉ lệ ma hiếm (nhân với độ đậm)")]
    [Label("Tỉ lệ Ma Bóng", 0f, 1f)]      public float shadowChanceAtFull  = 0.25f;
    [Label("Tỉ lệ Ma Cổ", 0f, 1f)]    public float ancientChanceAtFull = 0.06f;

    [System.NonSerialized] public float spawnTimer;

    /// <summary>Buổi tối bắt đầu → độ đậm của khu đặt lại về startDensity,
    /// nên không ai trốn ban ngày rồi hái ngay tối đến.</summary>
    public void ResetForNight()
    {
        // Clamped so an out-of-range inspector value can't push density outside 0..1.
        density    = Mathf.Clamp01(startDensity);
        spawnTimer = 0f;
    }

    // ----------------- tiện ích cho NightHunterManager -----------------

    /// <summary>Một điểm ngẫu nhiên trong khu (điểm thả / lang thang nhắm vào).</summary>
    public Vector3 RandomPoint()
    {
        // The 0.5 floor stops a zero or negative radius from stacking every point on the centre.
        // Points lie in the XY plane at the zone's z.
        Vector2 r = UnityEngine.Random.insideUnitCircle * Mathf.Max(0.5f, radius);
        return transform.position + new Vector3(r.x, r.y, 0f);
    }

    /// <summary>Giãn cách thả ma lần sau — đậm hơn thì ngắn hơn.</summary>
    public float CurrentInterval()
    {
        float d = Mathf.Clamp01(density);
        // A denser zone gives a shorter interval. For example, d = 0.5 gives Lerp(12, 2.5, 0.5) =
        // 7.25 s.
        return Mathf.Lerp(intervalAtLowDensity, intervalAtHighDensity, d);
    }

    /// <summary>Ma nào thả ra lần này: Ma Trôi là chính, khu đậm thì lẫn vào Ma Bóng và cực hiếm là Ma Cổ.</summary>
    public NightGhostType RollGhostType()
    {
        float d = Mathf.Clamp01(density);

        float r = UnityEngine.Random.value;
        // The thresholds are cumulative and scale with density. At d = 0.5: r < 0.03 gives
        // Ancient, 0.03–0.155 gives Shadow, and the rest give Wisp. At d = 0 every roll is a Wisp.
        if (r < ancientChanceAtFull * d)                                       return NightGhostType.Ancient;
        if (r < (ancientChanceAtFull + shadowChanceAtFull) * d)                return NightGhostType.Shadow;
        return NightGhostType.Wisp;
    }
}
