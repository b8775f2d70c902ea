/*
 * Runs the world boss guard NPC. A click opens or closes the world boss panel, but only when the
 * local player stands within tamTuongTac. The panel's two buttons call server RPCs. The attack RPC
 * looks up the caller's player object and checks that the boss is active, the pet's cooldown is
 * over, no pet is already fighting, and the active pet's data exists. Only then does it take
 * health and hand the pet to WorldBossManager. The skip RPC spends diamonds to clear that player's
 * cooldown.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

// Người canh Boss Thế Giới — đứng trên bản đồ, bấm là mở bảng để thả
// thú cưng vào trận.

public class WorldBossNPC : NetworkBehaviour
{
    /// <summary>
    /// Health that ServerTruSucKhoe deducts when a pet joins the fight; the messages print it with
    /// no decimals.
    /// </summary>
    public const float MAU_THA_PET = 5f;
    /// <summary>
    /// Diamond price for clearing the cooldown; a balance exactly equal to it is enough.
    /// </summary>
    public const int KC_BO_QUA = 5;

    [Header("Tương tác")]
    [Tooltip("Phải đứng trong tầm này mới mở được bảng.")]
    public float tamTuongTac = 4f;


    private static readonly string[] CAU_RAO = new string[]
    {
        "Boss Thế Giới đang hoành hành, ai dám cùng ta tiêu diệt nó?",
        "Thả thú cưng vào trận, cùng chia nhau phần thưởng nào!",
        "Đánh càng nhiều, quà rơi ra càng lớn!",
        "Thú cưng gục ngã thì nghỉ một chút rồi chiến tiếp!",
        "Cả máy chủ phải hợp sức mới hạ được nó!"
    };
    private static readonly string[] CAU_CHAO = new string[]
    {
        "Ngươi muốn đưa thú cưng ra trận sao?",
        "Chuẩn bị kỹ chưa? Boss mạnh lắm đấy!",
        "Chào chiến binh! Boss đang chờ ngươi."
    };

    private NPCChatBubble bong;

    public override void Awake()
    {
        base.Awake();
        // Nhận chỗ nói ngay lúc NPC sinh ra
        bong = NPCChatBubble.GanVao(gameObject, CAU_RAO, CAU_CHAO);
    }

    // ---------------------------------------------------------
    // Tương tác
    // ---------------------------------------------------------
    void OnMouseDown()
    {
        // Ignores clicks that land on UI drawn over the NPC.
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;
        // Vector2.Distance compares only x and y, so a depth difference never blocks interaction.
        if (Vector2.Distance(transform.position,
                             PlayerStats.Instance.transform.position) > tamTuongTac)
        {
            GameNotice.Show("Lại gần hơn để nói chuyện với người canh Boss nhé!",
                            GameNotice.Kind.Info);
            return;
        }

        // Bấm lần nữa trên cùng NPC để khép bảng lại
        if (WorldBossUI.DangMo) { WorldBossUI.Dong(); return; }
        WorldBossUI.Mo(this);
        bong?.NoiChao();
    }

    void OnDisable()
    {
        // Closes an open panel when the NPC is disabled, so the panel is not left open after the
        // NPC goes away.
        if (WorldBossUI.DangMo) WorldBossUI.Dong();
    }

    // ---------------------------------------------------------
    // Nút trong bảng
    // ---------------------------------------------------------
    public void OnClickAttack() => CmdAttackBoss();
    public void OnClickSkipWait() => CmdSkipCooldown();

    /// <summary>
    /// RequireOwnership is false so any client can call this on the NPC; FishNet fills conn with
    /// the calling client's connection.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void CmdAttackBoss(NetworkConnection conn = null)
    {
        // The caller is identified by the first object of its connection, which must carry
        // PlayerStats and PlayerPetManager.
        if (conn == null || conn.FirstObject == null) return;
        PlayerStats ps = conn.FirstObject.GetComponent<PlayerStats>();
        PlayerPetManager ppm = conn.FirstObject.GetComponent<PlayerPetManager>();
        if (ps == null || ppm == null) return;

        // The player name is the key for cooldowns in WorldBossManager.
        string pn = ps.playerName.Value;

        if (WorldBossManager.Instance == null || !WorldBossManager.Instance.isBossActive.Value)
        {
            ps.TargetNotifyClient(conn, "Boss hiện không có mặt!");
            return;
        }

        // Every refusal check runs before health is deducted, so a rejected request costs nothing.
        if (WorldBossManager.Instance.GiayChoConLai(pn) > 0)
        {
            ps.TargetNotifyClient(conn, "Pet đang hồi sức, chưa thể tấn công!");
            return;
        }
        if (ppm.isFightingWorldBoss.Value)
        {
            ps.TargetNotifyClient(conn, "Pet này đang ở trong trận chiến rồi!");
            return;
        }

        var petSys = ppm.petSystemData;
        if (petSys == null || string.IsNullOrEmpty(petSys.activePetId))
        {
            ps.TargetNotifyClient(conn, "Bạn chưa có Pet đi theo!");
            return;
        }
        // The active pet is found by instance id, and its petId then names the asset loaded from
        // Resources/Pets.
        var ppData = petSys.pets.Find(p => p != null && p.id == petSys.activePetId);
        PetBaseData bd = ppData != null
            ? Resources.Load<PetBaseData>($"Pets/{ppData.petId}")
            : null;
        if (ppData == null || bd == null)
        {
            ps.TargetNotifyClient(conn, "Không tìm thấy dữ liệu thú cưng đang đi theo!");
            return;
        }

        // Health is taken only after all checks pass; when it returns false nothing else changes.
        if (!ps.ServerTruSucKhoe(MAU_THA_PET))
        {
            ps.TargetNotifyClient(conn,
                $"Không đủ sức khoẻ! Thả thú cưng vào trận cần {MAU_THA_PET:0} sức khoẻ.");
            return;
        }

        // The flag is set before the pet is added, so a repeated request is refused by the
        // fighting check.
        ppm.isFightingWorldBoss.Value = true;
        WorldBossManager.Instance.AddPetToCombat(pn, bd, ppData, ppm);
        ps.TargetNotifyClient(conn,
            $"Đã đưa Pet vào trận chiến! (−{MAU_THA_PET:0} sức khoẻ)");
    }

    [ServerRpc(RequireOwnership = false)]
    private void CmdSkipCooldown(NetworkConnection conn = null)
    {
        if (conn == null || conn.FirstObject == null) return;
        PlayerStats ps = conn.FirstObject.GetComponent<PlayerStats>();
        if (ps == null || WorldBossManager.Instance == null) return;

        string pn = ps.playerName.Value;
        // Zero or negative remaining time means the pet is ready and no diamonds are spent.
        if (WorldBossManager.Instance.GiayChoConLai(pn) <= 0)
        {
            ps.TargetNotifyClient(conn, "Thú cưng của bạn đã sẵn sàng rồi, không cần bỏ qua!");
            return;
        }

        if (ps.diamonds.Value >= KC_BO_QUA)
        {
            ps.SpendDiamonds(KC_BO_QUA);
            // Writes the player's entry in deathCooldowns directly, keyed by name.
            WorldBossManager.Instance.deathCooldowns[pn] = 0f;
            ps.TargetNotifyClient(conn, $"Đã dùng {KC_BO_QUA} Kim Cương để bỏ qua thời gian chờ!");
        }
        else
        {
            ps.TargetNotifyClient(conn, $"Không đủ {KC_BO_QUA} Kim Cương!");
        }
    }
}
