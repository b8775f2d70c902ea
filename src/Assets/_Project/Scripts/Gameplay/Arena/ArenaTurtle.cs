using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.UI;

// RÙA — NPC server-authoritative: bám theo chủ.
// - Máu 100; bị quái ăn hết máu → drop, KHÔNG thưởng. Cứ 5 phát phản 1 phát.
// - Giết: thưởng vàng theo quãng đường đã đi ÷ tổng quãng đường tới NPC.
// - Giao đủ: vàng theo hạng (3 hạng) + hộp quà may mắn.
// - Item (chỉ chủ, 1 lần duy nhất): Chạy nhanh / Bảo hộ / Hồi máu.
// - Bấm vào rùa: rùa của mình → mở menu; rùa người khác → bắn.
[RequireComponent(typeof(Collider2D))]
public class ArenaTurtle : NetworkBehaviour
{
    [Header("Hình ảnh — đặt TÊN state Animator dạng <Trạng thái>_<Hướng>")]
    public Animator animator;
    [Tooltip("Để lật ngang khi rùa quay TRÁI (không có sprite trái, dùng sprite phải lật lại).")]
    public SpriteRenderer spriteRenderer;
    [Tooltip("Phần TRẠNG THÁI theo thứ tự: 0 idle, 1 walk, 2 hit, 3 attack.")]
    public string[] stateNames = { "Idle", "Walk", "Hit", "Attack" };
    [Tooltip("Phần HƯỚNG: 1 trên, 2 dưới, 3 phải. KHÔNG cần state Trái — sang trái tự LẬT từ Phải.")]
    public string[] dirNames = { "Left", "Up", "Down", "Right" };
    [Tooltip("Ký tự nối. Ví dụ: Walk_Right, Idle_Down, Hit_Up, Attack_Right (trái = phải + lật).")]
    public string nameSeparator = "_";
    [Tooltip("Thanh máu (Slider world-space) trên đầu rùa — kéo Slider trên prefab vào đây.")]
    public UnityEngine.UI.Slider hpSlider;

    [Header("Máu & bám theo")]
    [Label("Máu tối đa")]
    public int maxHp = 100;
    [Label("Tốc độ đi thường")]
    public float moveSpeed = 2.2f;
    [Label("Tốc độ chạy nhanh (item)")]
    public float fastSpeed = 3.6f;
    [Label("Khoảng cách dừng bám")]
    public float followMinDistance = 1.2f;
    [Label("Khoảng cách bỏ bám (đứng im)")]
    public float leashDistance = 7f;

    [Header("Phản đòn")]
    [Label("Cứ mấy phát thì phản")]
    public int reflectEveryHits = 5;   // cứ bao nhiêu phát hit thì phản 1 phát
    [Label("Sát thương phản")]
    public int reflectDamage = 1;

    [Header("Item (chỉ CHỦ, 1 lần duy nhất)")]
    [Label("Giá item (kim cương)")]
    public int itemDiamondCost = 2;
    [Label("Thời gian chạy nhanh (giây)")]
    public float fastDuration = 60f;
    [Label("Thời gian bảo hộ (giây)")]
    public float shieldDuration = 60f;
    [Label("Lượng hồi máu")]
    public int healAmount = 50;

    [Header("Thưởng VÀNG khi GIAO (3 hạng, bốc ngẫu nhiên 1 hạng)")]
    [Label("Vàng tối thiểu mỗi hạng")]
    public int[] deliverMin = { 7000, 3000, 1200 };
    [Label("Vàng tối đa mỗi hạng")]
    public int[] deliverMax = { 12000, 5000, 2200 };

    [Tooltip("Kẻ giết rùa nhận = thưởng giao × (quãng đường đã đi ÷ tổng quãng đường tới NPC).")]
    [Label("Hệ số thưởng khi giết")]
    public float killRewardScale = 1f;

    [Header("Hộp quà MAY MẮN khi giao thành công")]
    [Label("Hộp Quà Hạt Giống")]
    public ItemData hopHatGiong;
    [Label("Hộp Quà Món Ăn")]
    public ItemData hopMonAn;
    [Range(0, 100), Label("Tỉ lệ rơi hạt giống (%)")]
    public float tiLeHopHatGiong = 5f;
    [Range(0, 100), Label("Tỉ lệ rơi món ăn (%)")]
    public float tiLeHopMonAn = 2f;

    public readonly SyncVar<int> hp = new SyncVar<int>(100);
    // 0 idle, 1 walk, 2 hit-anim, 3 attack-anim
    public readonly SyncVar<int> animState = new SyncVar<int>(0);
    public readonly SyncVar<int> animDir = new SyncVar<int>(2);
    // ClientId của chủ rùa (bấm vào là mở menu) — -1 = chưa gán
    public readonly SyncVar<int> ownerClientId = new SyncVar<int>(-1);
    // Tăng mỗi lần hit/attack dù cùng state → observer vẫn phát lại anim.
    public readonly SyncVar<int> animVersion = new SyncVar<int>(0);

    private PlayerStats owner;          // chủ
    private PlayerStats lastShooter;    // ai bắn cuối
    private Vector3 deliverPos;         // đích giao
    private float initDistToNpc = 1f;   // tổng quãng đường lúc ra đời (chia thưởng giết)
    private float curSpeed;
    private int hitCounterReflect;      // đếm để 5 phát phản 1
    private int shieldHalfCounter;      // bảo hộ: cứ 2 phát đỡ 1

    // --- PHẢN THÂN ---
    // Rùa bám theo thân phản thân thay cho chủ; giao xong trả công cho tài khoản chủ phản thân.
    private Transform thanPhanThan;                 // thân phản thân mà rùa bám theo
    private string chuPhanThan = "";                // tài khoản nhận công rùa
    public bool LaCuaPhanThan => thanPhanThan != null;
    private bool itemUsed;
    private float fastTimer;
    private float shieldTimer;
    private float hitAnimTimer;
    private bool resolved;              // đã drop/hoàn tất (chỉ 1 lần)

    public bool HasOwner => owner != null;

    public override void Awake()
    {
        Collider2D col = GetComponent<Collider2D>();
        // Trigger collider: the turtle registers clicks and contacts without physically blocking
        // anyone.
        if (col != null) col.isTrigger = true;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // The SyncVar's construction value is replaced by the configured maxHp once the server
        // starts.
        hp.Value = maxHp;
        curSpeed = moveSpeed;
        if (animator == null) animator = GetComponentInChildren<Animator>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (animator == null) animator = GetComponentInChildren<Animator>();
        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        animState.OnChange += (p, n, s) => ApplyAnim();
        animDir.OnChange += (p, n, s) => ApplyAnim();
        animVersion.OnChange += (p, n, s) => ApplyAnim();
        hp.OnChange += (p, n, s) => UpdateHpBar();
        // Máu giảm → hiệu ứng trúng đòn trên client.
        hp.OnChange += (p, n, s) => { if (!s && n < p) HieuUngNhanVat.ChopTrungDon(gameObject); };
        ApplyAnim();
        UpdateHpBar();
    }

    void UpdateHpBar()
    {
        if (hpSlider != null)
        {
            // The bar maximum comes from this client's own maxHp field, which is not synced.
            hpSlider.maxValue = maxHp;
            hpSlider.value = (float)hp.Value;
        }
    }

    // Hướng: 0 trái, 1 trên, 2 dưới, 3 phải.
    void ApplyAnim()
    {
        if (animator == null) return;
        if (spriteRenderer != null) spriteRenderer.flipX = (animDir.Value == 0); // thiếu hướng trái → lật phải
        string an = BuildAnimName(animState.Value, animDir.Value);
        // Playing from normalized time 0 restarts a state that is already playing. Together with
        // animVersion, this replays Hit or Attack on repeated hits.
        if (!string.IsNullOrEmpty(an))
            animator.Play(an, 0, 0);
    }

    // Tên state trong Animator: <stateNames[st]><sep><dirNames[dir]>
    // (hướng 0 = trái, dùng luôn phần PHẢI + lật)
    string BuildAnimName(int st, int dir)
    {
        // Left (0) reuses the Right entry (3), so dirNames[0] is never read.
        int d = (dir == 0 ? 3 : dir);
        string s = (stateNames != null && st >= 0 && st < stateNames.Length) ? stateNames[st] : null;
        string dr = (dirNames != null && d >= 0 && d < dirNames.Length) ? dirNames[d] : null;
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(dr)) return null;
        return s + nameSeparator + dr;
    }

    // ===== SERVER: gán chủ =====
    public void ServerAssignOwner(PlayerStats newOwner, Vector3 npcDeliverPos)
    {
        if (!IsServerInitialized || newOwner == null) return;
        owner = newOwner;
        ownerClientId.Value = newOwner.Owner != null ? newOwner.Owner.ClientId : -1;
        deliverPos = npcDeliverPos;
        // The 0.5 floor keeps the kill-reward division in KilledBy away from zero when the turtle
        // spawns on top of the NPC.
        initDistToNpc = Mathf.Max(0.5f, Vector3.Distance(transform.position, npcDeliverPos));
    }

    // PHẢN THÂN — rùa bám theo thân phản thân thay cho chủ.
    public void ServerGiaoChoPhanThan(Transform than, string taiKhoan, Vector3 npcDeliverPos)
    {
        if (!IsServerInitialized || than == null) return;
        thanPhanThan = than;
        chuPhanThan = taiKhoan ?? "";
        ownerClientId.Value = -1;   // không ai mở menu của rùa này
        deliverPos = npcDeliverPos;
        // Same 0.5 floor as ServerAssignOwner, for the same division.
        initDistToNpc = Mathf.Max(0.5f, Vector3.Distance(transform.position, npcDeliverPos));
    }

    // Bỏ rùa của phản thân → KHÔNG trả công.
    // KHÔNG đặt resolved=true ở đây — DropNoReward sẽ tự xử lý check resolved
    public void ServerPhanThanBoRua()
    {
        if (!IsServerInitialized || resolved) return;
        if (!LaCuaPhanThan) return;
        // Clearing the body first makes LaCuaPhanThan false from here on. DropNoReward then sets
        // resolved and despawns.
        thanPhanThan = null;
        DropNoReward();
    }

    // Giao rùa của phản thân — trả công rùa cho chủ phản thân.
    public void ServerPhanThanGiaoRua()
    {
        if (!IsServerInitialized || resolved) return;
        if (!LaCuaPhanThan) return;
        // Set before paying out so a second call or a hit in the same frame cannot pay twice.
        resolved = true;
        // Integer Random.Range excludes the upper bound, so rank is 0, 1 or 2, an index into
        // deliverMin/deliverMax.
        int rank = Random.Range(0, 3);
        int gold = RandBetween(deliverMin, deliverMax, rank);
        if (CloneManager.Instance != null)
            CloneManager.Instance.ServerPhanThanNhanCongRua(chuPhanThan, gold);
        Despawn(gameObject);
    }

    // ===== ITEM (client gửi request, server xử lý) =====
    [ServerRpc(RequireOwnership = false)]
    public void CmdBuyItem(int itemId, NetworkConnection conn = null)
    {
        // Any client may call this RPC. The owner check happens in ServerBuyItem, against the
        // PlayerStats of the calling connection.
        ServerBuyItem(PlayerStats.GetPlayerStatsOfConnection(conn), itemId);
    }

    void Update()
    {
        // All following, timers and death handling run on the server only, and stop once the
        // turtle is resolved.
        if (!IsServerInitialized || resolved) return;

        float dt = Time.deltaTime;
        if (fastTimer > 0) { fastTimer -= dt; if (fastTimer <= 0) curSpeed = moveSpeed; }
        if (shieldTimer > 0) shieldTimer -= dt;
        if (hitAnimTimer > 0)
        {
            hitAnimTimer -= dt;
            // Only hit and attack states fall back to idle here. Walk is left to BamTheo.
            if (hitAnimTimer <= 0 && (animState.Value == 2 || animState.Value == 3)) animState.Value = 0;
        }

        if (LaCuaPhanThan)
        {
            // phản thân: bám theo thân phản thân
            if (thanPhanThan == null || thanPhanThan.gameObject.scene != gameObject.scene)
            {
                DropNoReward();   // mất thân phản thân → mất công
                return;
            }
            BamTheo(thanPhanThan.position, dt);
            return;
        }

        // A missing owner, a dead owner or an owner in another scene all drop the turtle with no
        // reward.
        if (owner == null || owner.CurrentHealth <= 0 || owner.gameObject.scene != gameObject.scene)
        {
            DropNoReward();   // mất chủ / chủ chết / sang map khác → mất rùa
            return;
        }

        BamTheo(owner.transform.position, dt);
    }

    // Bám đích (chủ hoặc thân phản thân).
    private void BamTheo(Vector3 dich, float dt)
    {
        Vector3 d = dich - transform.position;
        float dist = d.magnitude;
        // Beyond the leash the turtle just stands still and is not dropped. Inside
        // followMinDistance it stops so it does not sit on the target.
        if (dist > leashDistance || dist <= followMinDistance)
        {
            // While the hit/attack timer runs, idle and walk must not overwrite the Hit/Attack
            // state that has just been set.
            if (hitAnimTimer <= 0) animState.Value = 0; // đích xa/đủ gần = đứng im
        }
        else
        {
            Vector3 step = d.normalized * curSpeed * dt;
            transform.position += step;
            SetDir(step);
            if (hitAnimTimer <= 0) animState.Value = 1;
        }
    }

    void SetDir(Vector3 v)
    {
        int dir;
        // Ties, including a zero step, count as horizontal.
        if (Mathf.Abs(v.x) >= Mathf.Abs(v.y)) dir = (v.x < 0 ? 0 : 3); // 0 trái, 3 phải
        else dir = (v.y > 0 ? 1 : 2);                                  // 1 trên, 2 dưới
        if (animDir.Value != dir) animDir.Value = dir;
    }

    // ===== TRÚNG ĐẠN (server) =====
    public void ServerHit(PlayerStats shooter)
    {
        if (!IsServerInitialized || resolved || shooter == null) return;
        lastShooter = shooter;

        // sát thương (bảo hộ: trừ 1/2)
        if (shieldTimer > 0)
        {
            shieldHalfCounter++;
            // Each hit removes exactly 1 HP. Under the shield only every second hit does, and the
            // counter is reset when the shield is bought.
            if (shieldHalfCounter >= 2) { shieldHalfCounter = 0; hp.Value = Mathf.Max(0, hp.Value - 1); }
        }
        else hp.Value = Mathf.Max(0, hp.Value - 1);

        // ANIM trúng đòn
        animState.Value = 2; animVersion.Value++;
        hitAnimTimer = 0.25f;

        // đếm reflect
        hitCounterReflect++;

        // phản đòn 1 phát
        if (hitCounterReflect >= Mathf.Max(1, reflectEveryHits))
        {
            hitCounterReflect = 0;
            shooter.ServerNhanDon(reflectDamage);
            // ANIM PHẢN
            animState.Value = 3;
            animVersion.Value++;
            hitAnimTimer = 0.25f;
        }

        // Death is checked after the reflect, so the shooter on the killing hit can still take
        // reflect damage.
        if (hp.Value <= 0)
        {
            KilledBy(shooter);
        }
    }

    // Quái chạm rùa — rùa nhận sát thương có giới hạn, hết máu là rùa chết.
    public void ServerHitByMonster(int dmg)
    {
        if (!IsServerInitialized || resolved || dmg <= 0) return;
        hp.Value = Mathf.Max(0, hp.Value - dmg);
        animState.Value = 2;
        animVersion.Value++;
        hitAnimTimer = 0.25f;
        if (hp.Value <= 0)
        {
            if (owner != null) owner.TargetNotifyClient(owner.Owner, "Rùa của bạn bị quái ăn thịt!");
            DropNoReward();
        }
    }

    // ===== ITEM (server, chỉ CHỦ, dùng 1 lần duy nhất) =====
    public void ServerBuyItem(PlayerStats buyer, int itemId)
    {
        // Clone-followed turtles have no owner, so any buyer fails this check and items can never
        // be bought for them.
        if (!IsServerInitialized || resolved || buyer == null || buyer != owner) return;
        if (itemUsed) { buyer.TargetNotifyClient(buyer.Owner, "Rùa chỉ dùng được 1 item duy nhất!"); return; }
        if (buyer.diamonds.Value < itemDiamondCost)
        { buyer.TargetNotifyClient(buyer.Owner, $"Cần {itemDiamondCost} kim cương!"); return; }

        // Diamonds are spent and saved before the effect is applied. itemUsed is set no matter
        // which itemId was sent.
        buyer.SpendDiamonds(itemDiamondCost);
        buyer.SaveToDatabase();
        itemUsed = true;

        switch (itemId)
        {
            case 0: curSpeed = fastSpeed; fastTimer = fastDuration; break;
            case 1: shieldTimer = shieldDuration; shieldHalfCounter = 0; break;
            // Healing is capped at maxHp. Example: 70 + 50 gives 100.
            case 2: hp.Value = Mathf.Min(maxHp, hp.Value + healAmount); break;
        }
    }

    // ===== GIAO ĐỦ (server xử lý) =====
    public void ServerDeliver(PlayerStats deliverer)
    {
        if (!IsServerInitialized || resolved || deliverer == null || deliverer != owner) return;
        // Marked resolved before any reward so Update, hits and a repeat delivery all stop at
        // their resolved checks.
        resolved = true;

        int rank = Random.Range(0, 3);
        int gold = RandBetween(deliverMin, deliverMax, rank);
        GrantGold(owner, gold);
        owner.TargetNotifyClient(owner.Owner, $"Giao rùa thành công! Nhận {gold:N0} vàng.");

        // May mắn: con rùa còn tha theo hộp hạt giống / hộp món ăn
        BocHopMayMan(owner);

        // Ghi bảng xếp hạng rùa
        if (TurtleLeaderboardManager.Instance != null)
            TurtleLeaderboardManager.Instance.ServerRecordDelivery(owner.accountUsername, owner.playerName.Value);
        // Thành tựu: giao rùa thành công
        ThanhTuu.Cong(owner, LoaiThanhTuu.DatRua, 1);

        Despawn(gameObject);
    }

    // Rơi 0/1/2 hộp theo tỉ lệ phần trăm (xúc sắc riêng cho từng loại).
    void BocHopMayMan(PlayerStats p)
    {
        if (p == null) return;
        ThuRoiHop(p, hopHatGiong, "HOP_HatGiong", tiLeHopHatGiong);
        ThuRoiHop(p, hopMonAn, "HOP_MonAn", tiLeHopMonAn);
    }

    void ThuRoiHop(PlayerStats p, ItemData hop, string tenDuPhong, float tiLe)
    {
        if (tiLe <= 0f) return;
        // Independent roll per box: a rate of 5 passes when the roll in [0, 100] falls below 5.
        if (Random.Range(0f, 100f) >= tiLe) return;             // xúc sắc trượt → ko rụng
        // An unassigned inspector slot falls back to a lookup by item name.
        if (hop == null) hop = ItemData.FindItem(tenDuPhong);   // chưa gán → tìm theo tên
        if (hop == null) return;
        int added = p.ServerAddItem(hop, 1);
        // A result of 0 from ServerAddItem is treated as a full backpack, and nothing is sent to
        // the client.
        if (added <= 0) { p.TargetNotifyClient(p.Owner, "Rơi ra " + hop.itemName + " nhưng ba lô đã đầy!"); return; }
        p.TargetAddItemToBackpack(p.Owner, hop, added);
        p.TargetNotifyClient(p.Owner, "🎁 May mắn! Con rùa còn tha theo " + hop.itemName + ".");
    }

    // ===== GIẾT RÙA (server) =====
    void KilledBy(PlayerStats killer)
    {
        if (resolved) return;
        resolved = true;

        // Thưởng = thưởng giao × (quãng đường đã đi ÷ tổng quãng đường tới NPC)
        float frac = Mathf.Clamp01(1f - Vector3.Distance(transform.position, deliverPos) / initDistToNpc);
        int rank = Random.Range(0, 3);
        int full = RandBetween(deliverMin, deliverMax, rank);
        // Example: full 4000 × 0.75 × scale 1 = 3000 gold. The floor of 1 means a kill always pays
        // at least 1 gold, even with a fraction of 0.
        int gold = Mathf.Max(1, Mathf.RoundToInt(full * frac * killRewardScale));

        if (killer != null && gold > 0)
        {
            GrantGold(killer, gold);
            killer.TargetNotifyClient(killer.Owner, $"Hạ rùa! Nhận {gold:N0} vàng.");
        }
        Despawn(gameObject);
    }

    // Quái ăn / mất chủ / mất thân phản thân → drop, KHÔNG THƯỞNG
    void DropNoReward()
    {
        if (resolved) return;
        resolved = true;
        Despawn(gameObject);
    }

    void GrantGold(PlayerStats p, int amount)
    {
        if (p == null || amount <= 0) return;
        // clamp chống tràn int32
        int room = int.MaxValue - p.coins.Value;
        p.AddCoins(Mathf.Min(amount, Mathf.Max(0, room)));
        p.SaveToDatabase();
    }

    // Client: bấm vào rùa — rùa CỦA MÌNH → mở menu item; rùa người khác → bắn
    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;

        PlayerArenaShooter arena = PlayerArenaShooter.Local;
        // Only players registered in the arena can open the menu or shoot.
        if (arena == null || !arena.registered.Value) return;

        // Clone turtles carry -1, which is never treated as the local client here, so clicking
        // them shoots.
        if (ownerClientId.Value == PlayerArenaShooter.LocalClientId())
        {
            if (ArenaHudUI.Instance != null) ArenaHudUI.Instance.OpenTurtleMenu(this);
        }
        else
        {
            arena.FireAt(NetworkObject);
        }
    }

    int RandBetween(int[] min, int[] max, int i)
    {
        int lo = (min != null && i < min.Length) ? min[i] : 0;
        int hi = (max != null && i < max.Length) ? max[i] : lo;
        if (hi < lo) hi = lo;
        // The +1 is needed because integer Random.Range excludes its upper bound. A missing min
        // entry gives 0, and a missing or smaller max collapses to lo.
        return Random.Range(lo, hi + 1);
    }
}
