/*
 * Teleports the owning player's client to destinationPoint on entering the trigger, provided the
 * in-game hour is 20 or later and health is above 10. While enabled the portal is registered with
 * SoCongTucThoi, which also supplies its edge distance and the camera bounds passed to
 * PlayerTeleport. ChoQua applies the same two checks but returns a reason string instead of
 * showing a notice.
 */
using UnityEngine;
using FishNet.Object;

public class TreasurePortal : MonoBehaviour, ICongTucThoi
{
    public const int GIO_MO_CUA = 20;
    public const float MAU_TOI_THIEU = 10f;

    [Header("Cấu hình Dịch chuyển")]
    public Transform destinationPoint;

    [Header("Khóa góc nhìn Camera cho vùng Kho Báu")]
    [Tooltip("Xem giải thích ở TeleportPortal. Cổng vào kho báu thường để Tự Động là đúng.")]
    public KieuKhungCamera khungCamera;
    public Vector2 newMinCameraPos;
    public Vector2 newMaxCameraPos;

    void OnEnable() { SoCongTucThoi.Ghi(this); }
    void OnDisable() { SoCongTucThoi.Xoa(this); }
    public Transform DiemDenCong => destinationPoint;
    public float KhoangCachToi(Vector3 vt) => SoCongTucThoi.KhoangCachToiMep(this, vt);
    public bool ChoQua(PlayerStats ai, out string lyDo)
    {
        lyDo = "";
        if (ai == null) { lyDo = "Không đọc được nhân vật."; return false; }
        var tm = TimeManager.Instance;
        // A missing TimeManager counts as closed. Health must be strictly above the minimum, so
        // exactly 10 is refused.
        if (tm == null || tm.currentHour.Value < GIO_MO_CUA)
        {
            lyDo = $"Kho báu chỉ mở từ {GIO_MO_CUA}:00!"; return false;
        }
        if (ai.CurrentHealth <= MAU_TOI_THIEU)
        {
            lyDo = $"Bạn cần trên {MAU_TOI_THIEU:F0} máu để vào!"; return false;
        }
        return true;
    }

    public string warningMessage = "Bạn phải có trên 10 máu và thời gian từ 20:00 để vào đây!";

    void OnTriggerEnter2D(Collider2D collision)
    {
        PlayerStats stats = collision.GetComponent<PlayerStats>();
        // Only the owning client reacts, so other players' copies entering the trigger do nothing
        // on this machine.
        if (stats == null || !stats.IsOwner) return;

        bool timeOk = false;
        if (TimeManager.Instance != null && TimeManager.Instance.currentHour.Value >= GIO_MO_CUA)
        {
            timeOk = true;
        }

        bool healthOk = (stats.CurrentHealth > MAU_TOI_THIEU);

        if (timeOk && healthOk)
        {
            // Without a destination or a PlayerTeleport component nothing happens and no notice is
            // shown.
            if (destinationPoint != null)
            {
                PlayerTeleport teleport = stats.GetComponent<PlayerTeleport>();
                if (teleport == null) return;
                Vector2 min, max;
                SoCongTucThoi.LayKhungCamera(this, khungCamera, newMinCameraPos, newMaxCameraPos, out min, out max);
                teleport.ClientDiQuaCongTrongMap(destinationPoint.position, min, max);
                Debug.Log("<color=green>Đã dịch chuyển vào Map Rương Kho Báu!</color>");
            }
        }
        else
        {
            // The message names whichever check failed, or both.
            string message;
            if (!timeOk && !healthOk)
                message = "Kho báu chỉ mở từ 20:00 và bạn cần trên 10 máu!";
            else if (!timeOk)
                message = "Kho báu chỉ mở từ 20:00 trong game. Hãy quay lại vào buổi tối!";
            else
                message = "Bạn cần trên 10 máu mới dám vào đây. Hãy ăn gì đó cho lại sức!";

            GameNotice.Show(message, GameNotice.Kind.Warn);
        }
    }
}
