using System.Collections;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>
/// Server-run monster: it wanders near its spawn point and chases the nearest living player or
/// turtle in its scene within detectRadius. When within attackRadius it lunges to bite.
/// </summary>
public class TreasureMonsterAI : NetworkBehaviour
{
    [Header("Cấu hình Quái")]
    [Label("Tốc độ di chuyển")]
    public float moveSpeed = 5.5f;
    [Label("Bán kính phát hiện")]
    public float detectRadius = 10f;
    [Label("Bán kính cắn")]
    public float attackRadius = 1.5f;
    [Label("Sát thương")]
    public float damage = 15f;
    [Label("Lực hất văng (chưa dùng)")]
    public float knockbackForce = 5f;

    [Tooltip("Cắn cả CON RÙA (ArenaTurtle) nếu có trong scene. Map thường không có rùa nên không ảnh hưởng.")]
    [Label("Cắn cả rùa")]
    public bool huntTurtles = true;

    // Animator/SpriteRenderer tự lấy trong Awake; mục tiêu được dò tìm liên tục.
    private Animator anim;
    private SpriteRenderer spriteRenderer;

    private Transform targetPlayer;
    private PlayerStats targetStats;
    private ArenaTurtle targetTurtle;
    private float scanTimer = 0f;
    private const float SCAN_INTERVAL = 0.3f;
    private Vector2 wanderDestination;
    private bool isAttacking = false;
    private Vector2 spawnPosition;

    // ĐỒNG BỘ TRẠNG THÁI (Animation)
    private string currentAnimState = "";

    public override void Awake()
    {
        anim = GetComponent<Animator>();
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        spawnPosition = transform.position;
        PickNewWanderDestination(); // Tìm điểm đi ngẫu nhiên đầu tiên
    }

    void Update()
    {
        if (!IsServer) return;
        // While a bite runs, targeting is frozen, so the damage goes to the target chosen before
        // the lunge.
        if (isAttacking) return; // Đang nhảy cắn thì không chạy linh tinh

        // TÌM MỤC TIÊU GẦN NHẤT (quét qua Physics2D). Chỉ chọn mục tiêu còn sống,
        // cùng scene, trong phạm vi detectRadius.
        FindClosestTarget();

        if (targetPlayer != null)
        {
            // CÓ MỒI NGON
            float dist = Vector2.Distance(transform.position, targetPlayer.position);
            if (dist <= attackRadius)
            {
                // isAttacking is set on the coroutine's first line, before StartCoroutine returns,
                // so the next frame cannot start a second bite.
                StartCoroutine(AttackRoutine(targetPlayer));
            }
            else
            {
                // Đuổi theo mồi
                MoveTowards(targetPlayer.position);
            }
        }
        else
        {
            // KHÔNG CÓ MỒI -> Đi lang thang
            float distToDest = Vector2.Distance(transform.position, wanderDestination);
            // Within 0.5 units counts as arrived; new points lie within 5 units of spawnPosition.
            if (distToDest < 0.5f)
            {
                PickNewWanderDestination(); // Đã đến nơi, chọn điểm khác
            }
            else
            {
                MoveTowards(wanderDestination);
            }
        }
    }

    private void PickNewWanderDestination()
    {
        // Chọn một điểm ngẫu nhiên trong bán kính 5 quanh vị trí spawn.
        wanderDestination = spawnPosition + Random.insideUnitCircle * 5f;
    }

    private void MoveTowards(Vector2 targetPos)
    {
        // Direction is taken before the step. On arrival it is zero, and the tie branch picks
        // Walk_Down; exact diagonals also pick the vertical animation.
        Vector2 dir = (targetPos - (Vector2)transform.position).normalized;
        transform.position = Vector2.MoveTowards(transform.position, targetPos, moveSpeed * Time.deltaTime);

        // Xử lý hướng và animation DỰA TRÊN CHUYỂN ĐỘNG (Direction vector) để khớp với tên anim "Walk_Up/Down/Left/Right"
        if (Mathf.Abs(dir.y) >= Mathf.Abs(dir.x))
        {
            if (dir.y > 0) PlayAnimation("Walk_Up");
            else PlayAnimation("Walk_Down");
        }
        else
        {
            if (dir.x > 0) PlayAnimation("Walk_Right");
            else PlayAnimation("Walk_Left");
        }
    }

    private void PlayAnimation(string animName)
    {
        // Sends an RPC only when the state changes, not every frame.
        if (currentAnimState == animName) return;
        currentAnimState = animName;
        RpcSyncAnimation(animName);
    }
    /// <summary>Quét tìm mục tiêu gần nhất (cùng scene, sống, trong phạm vi). Quái cắn người chơi
    /// (PlayerStats) và — nếu bật huntTurtles — cắn luôn ArenaTurtle. Bám mục tiêu đã chọn
    /// giữa các lần quét (throttle SCAN_INTERVAL).</summary>
    private void FindClosestTarget()
    {
        // Bám mục tiêu cũ giữa các lần quét.
        scanTimer -= Time.deltaTime;
        // Keeps the old target until the timer runs out; with no target it rescans every frame.
        if (scanTimer > 0f && targetPlayer != null) return;
        scanTimer = SCAN_INTERVAL;

        Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, detectRadius);
        float closestDist = float.MaxValue;
        Transform best = null;
        PlayerStats bestStats = null;
        ArenaTurtle bestTurtle = null;

        foreach (var col in hits)
        {
            // A collider under a PlayerStats is never checked as a turtle, even with huntTurtles
            // on.
            var p = col.GetComponentInParent<PlayerStats>();
            if (p != null)
            {
                if (p.gameObject.scene != gameObject.scene) continue;
                if (p.CurrentHealth <= 0) continue;
                float d = Vector2.Distance(transform.position, p.transform.position);
                // Players and turtles compete on distance alone. Nulling the other reference keeps
                // at most one of targetStats and targetTurtle set.
                if (d < closestDist) { closestDist = d; best = p.transform; bestStats = p; bestTurtle = null; }
                continue;
            }
            if (!huntTurtles) continue;
            var t = col.GetComponentInParent<ArenaTurtle>();
            if (t == null) continue;
            if (t.gameObject.scene != gameObject.scene) continue;
            if (t.hp.Value <= 0) continue;
            float dt = Vector2.Distance(transform.position, t.transform.position);
            if (dt < closestDist) { closestDist = dt; best = t.transform; bestTurtle = t; bestStats = null; }
        }

        // With nothing in range all three become null, and Update switches to wandering.
        targetPlayer = best;
        targetStats = bestStats;
        targetTurtle = bestTurtle;
    }

    private IEnumerator AttackRoutine(Transform target)
    {
        isAttacking = true;

        // HIỆU ỨNG CẮN KIỂU ZELDA: Cắm đầu vào mục tiêu, gây sát thương rồi lùi lại!
        Vector3 originalPos = transform.position;
        Vector3 dirToTarget = (target.position - transform.position);
        // The lunge always covers 1 unit toward the target, whatever its distance.
        Vector3 dashTarget = transform.position + dirToTarget.normalized * 1.0f;

        float t = 0f;

        // Cắn kiểu Zelda: Nhảy lao nhẹ lên 1 tí, lùi lại và rơi xuống
        while (t < 1f)
        {
            // A rate of 5 makes each leg take about 0.2 seconds, and the sine arc peaks 1.5 units
            // up at t = 0.5. Lerp clamps t above 1, so the last frame lands on dashTarget.
            t += Time.deltaTime * 5f;
            // Quỹ đạo hình sin để tạo cước nhích lên rồi hãm lại
            float yOffset = Mathf.Sin(t * Mathf.PI) * 1.5f;
            transform.position = Vector3.Lerp(originalPos, dashTarget, t) + new Vector3(0, yOffset, 0);
            yield return null;
        }

        // Gây sát thương lên rùa hoặc người chơi; người chơi bị nháy đỏ.
        if (targetTurtle != null)
        {
            // Turtle damage is rounded to an int, so the default 15 stays 15.
            targetTurtle.ServerHitByMonster(Mathf.RoundToInt(damage));
        }
        else if (targetStats != null)
        {
            targetStats.ServerNhanDon(damage);
            RpcFlashPlayerRed(targetStats.gameObject);
        }

        // Quay trở lại vị trí cũ
        t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime * 5f;
            transform.position = Vector3.Lerp(dashTarget, originalPos, t);
            yield return null;
        }

        // Nghỉ một lúc rồi mới cắn tiếp.
        yield return new WaitForSeconds(1.3f);
        isAttacking = false;
    }

    [ObserversRpc]
    private void RpcFlashPlayerRed(GameObject playerObj)
    {
        if (playerObj != null)
        {
            var sr = playerObj.GetComponentInChildren<SpriteRenderer>();

            // Chỉ phát tiếng bị đánh cho người chơi cục bộ bị cắn.
            var stats = playerObj.GetComponent<PlayerStats>();
            if (stats != null && stats == PlayerStats.Instance)
                GameAudioManager.Play("hurt", 1f, 1f);
            if (sr != null)
            {
                // Running the coroutine on the player's PlayerStats ties the flash to the player
                // object rather than to the monster.
                if (stats != null) stats.StartCoroutine(FlashRedRoutine(sr));
                else StartCoroutine(FlashRedRoutine(sr));
            }
        }
    }

    private IEnumerator FlashRedRoutine(SpriteRenderer sr)
    {
        sr.color = Color.red;
        yield return new WaitForSeconds(0.2f);
        // Restores plain white, not whatever colour the sprite had before.
        if (sr != null) sr.color = Color.white;
    }

    [ObserversRpc(BufferLast = true)]
    private void RpcSyncAnimation(string stateName)
    {
        // Skipped wherever IsServer is true, the host included. BufferLast lets late joiners
        // receive the latest state.
        if (IsServer) return;
        if (anim == null) anim = GetComponent<Animator>();
        if (anim != null && !string.IsNullOrEmpty(stateName)) anim.Play(stateName);
    }

    // Visualizer vùng tìm mồi khi nhấp vào inspector
    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, detectRadius);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, attackRadius);
    }
}
