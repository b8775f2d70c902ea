using UnityEngine;

/// <summary>
/// Cổng của Ban Đêm (map săn).
///
/// VÀO map săn (mode = EnterHuntMap): gửi yêu cầu vào map săn, xuất hiện tại huntMapSpawnPosition.
/// RỜI map săn (mode = LeaveHuntMap): gửi yêu cầu rời map săn.
///
/// Chỉ client sở hữu nhân vật mới gửi yêu cầu, và phải qua thời gian chờ cổng của PlayerTeleport.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NightPortalGate : MonoBehaviour
{
    [Header("Kiểu cổng")]
    [Label("Chiều đi")] public GateMode mode;

    public enum GateMode
    {
        EnterHuntMap = 0,   // Cổng trong Ban Đêm -> vào map săn
        LeaveHuntMap = 1    // Cổng trong Map Săn -> về Ban Đêm
    }

    [Header("Điểm đến (chỉ dùng cho cổng VÀO)")]
    [Tooltip("Toạ độ người chơi xuất hiện trong map săn.")]
    [Label("Vị trí xuất hiện trong map săn")] public Vector3 huntMapSpawnPosition = Vector3.zero;

    private void Awake()
    {
        var col = GetComponent<Collider2D>();
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        var hunter = other.GetComponent<PlayerNightHunter>();
        if (hunter == null) return;

        var tele = other.GetComponent<PlayerTeleport>();
        // Only the owning client sends a request, so one touch does not fire from every client's
        // copy. CanTeleport enforces the shared gate cooldown.
        if (tele == null || !tele.IsOwner || !tele.CanTeleport()) return;

        // The cooldown is set before the command, so lingering in or re-entering the trigger does
        // not resend.
        tele.SetPortalCooldown();

        // huntMapSpawnPosition is only used by entry gates.
        if (mode == GateMode.EnterHuntMap) hunter.CmdGateEnter(huntMapSpawnPosition);
        else hunter.CmdGateLeave();
    }
}
