/*
 * Lets a player upgrade a fam farm by clicking its stake, in two network round trips. The click
 * checks UI overlap and distance on the client, then CmdAskPrice runs on the server, checks fam
 * membership, role and remaining rows, prices the next row and sends a confirmation text back to
 * that caller only. Accepting the prompt calls CmdUpgrade, which hands the player and zone to the
 * farm manager. The trigger callbacks only show or hide the arrow for the local player.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Cọc nâng cấp nông trại — mỗi khu có một cái.
/// Người chơi đứng gần thì hiện mũi tên chỉ báo, click vào để hỏi giá mở thêm hàng đất.
///
/// Cọc không tự trừ vàng: server tự tính giá rồi gửi về để hỏi xác nhận,
/// người chơi đồng ý thì server mới nâng cấp.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class FamFarmStake : NetworkBehaviour
{
    [Header("Cài đặt")]
    [Tooltip("Đứng trong khoảng này mới bấm được")]
    public float interactRange = 3f;

    [Header("Chỉ báo (tuỳ chọn)")]
    public GameObject arrowIndicator;

    FamFarmZone zone;

    public override void Awake()
    {
        base.Awake();
        // Searched in parents, inactive ones included; if no zone is found, both server RPCs
        // return without doing anything.
        zone = GetComponentInParent<FamFarmZone>(true);
        if (arrowIndicator != null)
            arrowIndicator.SetActive(false);
    }

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI())
            return;
        if (PlayerStats.Instance == null)
            return;
        // Range is checked only here on the client; neither server RPC checks distance again.
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > interactRange)
        {
            GameNotice.Show("Bạn đứng quá xa cái cọc!", GameNotice.Kind.Warn);
            return;
        }
        // The connection argument is left out; on the server it identifies the caller, since the
        // stake is not owned by the player.
        CmdAskPrice();
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;
        PlayerStats ps = other.GetComponent<PlayerStats>();
        // Only the local player's own object toggles the arrow, so other players walking past
        // don't light it on this client.
        if (ps != null && ps.IsOwner && arrowIndicator != null)
            arrowIndicator.SetActive(true);
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;
        PlayerStats ps = other.GetComponent<PlayerStats>();
        if (ps != null && ps.IsOwner && arrowIndicator != null)
            arrowIndicator.SetActive(false);
    }

    [ServerRpc(RequireOwnership = false)]
    void CmdAskPrice(NetworkConnection conn = null)
    {
        if (conn == null || zone == null) return;
        PlayerStats ps = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ps == null) return;
        PlayerFam pf = ps.GetComponent<PlayerFam>();
        FamManager fm = FamManager.Instance;
        if (pf == null || fm == null) return;

        FamMemberRec me = fm.GetMember(pf.User);
        if (me == null || me.famId != zone.famId)
        {
            pf.SrvNotify("Đây không phải nông trại của fam bạn!");
            return;
        }
        // Role values below 1 are refused; only 1 and above may upgrade.
        if (me.role < 1)
        {
            pf.SrvNotify("Chỉ chủ fam hoặc phó fam mới nâng cấp được nông trại!");
            return;
        }

        FamRecord f = fm.GetFam(zone.famId);
        if (f == null) return;

        // Refuses once 8 rows are open, or when the scene zone has no more rows than already
        // opened: a zone with 6 rows and farmRows 6 is full even though 6 is under 8.
        if (f.farmRows >= 8 || zone.RowCount <= f.farmRows)
        {
            pf.SrvNotify("Nông trại đã mở hết số hàng đất tối đa!");
            return;
        }

        // The price depends on the rows already open, so with farmRows 3 the prompt offers row 4
        // at FarmRowGold(3).
        long cost = FamConfig.FarmRowGold(f.farmRows);
        string msg =
            $"Mở thêm hàng đất thứ {f.farmRows + 1}?\n\n" +
            $"Chi phí: <b>{cost:N0} vàng</b>\n\n" +
            $"Quỹ Cống Nạp: {f.donaGold:N0} vàng  <size=12>(trừ quỹ này trước)</size>\n" +
            $"Quỹ Nông Trại: {f.farmGold:N0} vàng  <size=12>(chỉ đụng khi quỹ trên thiếu — " +
            $"tiêu tới đây là mất phần phát cho thành viên)</size>";

        TargetAskConfirm(conn, msg);
    }

    [TargetRpc]
    void TargetAskConfirm(NetworkConnection conn, string message)
    {
        if (FamPanelUI.Instance == null) return;
        // The callback sends no price or row number; CmdUpgrade carries only the zone, so the
        // upgrade acts on whatever server state exists when the player confirms.
        FamPanelUI.Instance.ShowConfirm(message, () => CmdUpgrade());
    }

    [ServerRpc(RequireOwnership = false)]
    void CmdUpgrade(NetworkConnection conn = null)
    {
        if (conn == null || zone == null) return;
        PlayerStats ps = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ps == null) return;
        PlayerFam pf = ps.GetComponent<PlayerFam>();
        if (pf == null || FamFarmManager.Instance == null) return;
        FamFarmManager.Instance.ServerUpgradeRow(pf, zone);
    }
}
