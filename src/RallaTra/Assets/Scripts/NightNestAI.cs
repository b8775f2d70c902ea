using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Boss của Ban Đêm: Ổ Ma. Đứng yên tại chỗ và đều đặn nhả ma ra xung quanh.
///
/// LUẬT KẾT GIỚI:
/// Kết Giới chỉ tan khi có đủ minChannelers người CÙNG truyền sáng.
/// Số người đang truyền được đếm từ các hit trong CHANNEL_WINDOW giây vừa qua.
///
/// KHI CÒN KẾT GIỚI: hit vẫn trừ máu nhưng chỉ ăn wardDamageMultiplier phần (mặc định 10%),
/// và ổ hồi máu theo regenPerSecond.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NightNestAI : NetworkBehaviour, INightLightTarget
{
    /// <summary>Toàn bộ Ổ Ma đang sống trên server.</summary>
    public static List<NightNestAI> All => all;

    // ---------------------------------------------------
    // INSPECTOR
    // ---------------------------------------------------

    [Header("Sức bền")]
    [Label("Máu tối đa")] public int maxHp = 4000;
    [Tooltip("Số người phải CÙNG truyền sáng thì Kết Giới mới tan.")]
    [Label("Số người phá Kết Giới")] public int minChannelers = 3;
    [Tooltip("Còn Kết Giới thì sát thương chỉ ăn bấy nhiêu phần (0.1 = giảm 90%).")]
    [Label("Hệ số sát thương khi còn Kết Giới", 0.01f, 1f)] public float wardDamageMultiplier = 0.1f;
    [Label("Hồi máu khi thiếu người (mỗi giây)")] public float regenPerSecond = 50f;

    [Header("Nhả ma")]
    [Label("Nhả 1 con mỗi (giây)")] public float spawnInterval = 6f;
    [Label("Tối đa ma quanh ổ")] public int maxSpawnedAlive = 8;
    [Label("Bán kính nhả ma")] public float spawnRadius = 4f;

    [Header("Phần thưởng khi hạ")]
    [Label("Linh hồn tối thiểu")] public int soulMin = 600;
    [Label("Linh hồn tối đa")] public int soulMax = 1100;
    [Tooltip("Món đồ hiếm chắc chắn rơi cho người gây sát thương nhiều nhất. Để trống thì bỏ qua.")]
    [Label("Đồ hiếm thưởng")] public ItemData rareReward;
    [Label("Số lượng đồ hiếm")] public int rareRewardAmount = 1;

    [Header("Hình ảnh")]
    [Label("Ảnh ổ")] public SpriteRenderer spriteRenderer;
    [Label("Thanh máu")] public Slider hpSlider;

    [Header("Quầng sáng riêng (để thấy được trong map tối)")]
    [Tooltip("Map săn tối om nên vật gì không có đèn chiếu vào là ĐEN THUI, có mà không thấy. "
           + "Ổ tự phát sáng để vừa nhìn ra được từ xa, vừa làm mốc cho cả nhóm kéo tới.")]
    [Label("Tự phát sáng")] public bool selfGlow = true;
    [Label("Màu quầng sáng")] public Color glowColor = new Color(0.72f, 0.45f, 1f);
    [Label("Bán kính quầng sáng")] public float glowRadius = 6f;
    [Label("Độ sáng quầng", 0f, 4f)] public float glowIntensity = 1.5f;
    [Label("Nhịp phập phồng", 0f, 1f)] public float glowPulse = 0.25f;

    private Light2D glowLight;
    private float glowSeed;

    // ---------------------------------------------------
    // STATE
    // ---------------------------------------------------

    public readonly SyncVar<int> hp = new SyncVar<int>(4000);
    public readonly SyncVar<int> hpMaxSync = new SyncVar<int>(4000);

    /// <summary>Kết Giới còn hay đã vỡ. Client cũng cần biết, để vẽ trạng thái.</summary>
    public readonly SyncVar<bool> wardActive = new SyncVar<bool>(true);
    public readonly SyncVar<int> channelerCount = new SyncVar<int>(0);

    private readonly Dictionary<PlayerNightHunter, float> damageMap = new Dictionary<PlayerNightHunter, float>();
    private readonly Dictionary<PlayerNightHunter, float> lastHitTime = new Dictionary<PlayerNightHunter, float>();
    private readonly List<PlayerNightHunter> tmpExpired = new List<PlayerNightHunter>();
    private readonly List<NightGhostAI> spawned = new List<NightGhostAI>();

    private float hpFloat;
    private bool resolved;
    private float spawnTimer;
    private float hanChopTiep;

    private static readonly List<NightNestAI> all = new List<NightNestAI>();

    /// <summary>
    /// Cửa sổ (giây) để một hit còn được tính là "đang truyền sáng".
    /// </summary>
    private const float CHANNEL_WINDOW = 0.6f;

    /// <summary>Vị trí mục tiêu cho ánh sáng.</summary>
    public Vector3 TargetPosition => transform.position;
    /// <summary>Scene chứa ổ.</summary>
    public Scene TargetScene => gameObject.scene;
    /// <summary>Chưa bị hạ và còn máu thì coi là mục tiêu hợp lệ.</summary>
    public bool ServerIsAlive() { return !resolved && hp.Value > 0; }

    #region LIFECYCLE

    public override void Awake()
    {
        base.Awake();

        // Ổ là trigger, không chặn đường.
        var col = GetComponent<Collider2D>();
        if (col != null) col.isTrigger = true;

        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // Clamped to at least 1 so the HP clamp in SyncHp and the slider maximum always have a
        // positive range.
        if (maxHp < 1) maxHp = 1;
        hpMaxSync.Value = maxHp;
        hp.Value = maxHp;
        hpFloat = maxHp;
        wardActive.Value = true;
        // The first ghost appears one full interval after spawn, not at once.
        spawnTimer = spawnInterval;

        // The Contains check keeps a second OnStartServer from adding a duplicate entry.
        if (!all.Contains(this)) all.Add(this);
        AnnounceAppeared();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        all.Remove(this);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // These handlers cover later changes; the direct calls below draw the values already
        // synced at start.
        hp.OnChange += (prev, next, asServer) => UpdateHpBar();
        wardActive.OnChange += (prev, next, asServer) => ApplyWardVisual();
        UpdateHpBar();
        ApplyWardVisual();

        BuildGlow();
    }

    /// <summary>
    /// Quầng sáng của riêng ổ, để thấy được một vùng quanh nó giữa map tối om.
    /// Ổ là mốc để cả nhóm kéo tới.
    /// Mỗi client tự dựng lấy.
    /// </summary>
    private void BuildGlow()
    {
        // Builds at most once per client; a random seed keeps several nests from pulsing in step.
        if (!selfGlow || glowLight != null) return;
        glowSeed = Random.Range(0f, 100f);

        var go = new GameObject("NestGlow");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;

        glowLight = go.AddComponent<Light2D>();
        glowLight.lightType = Light2D.LightType.Point;
        glowLight.color = glowColor;
        // Inner radius is a quarter of the outer: glowRadius 6 gives 1.5 inner and 6 outer; the
        // outer never drops below 0.5.
        glowLight.pointLightInnerRadius = glowRadius * 0.25f;
        glowLight.pointLightOuterRadius = Mathf.Max(0.5f, glowRadius);
        glowLight.pointLightInnerAngle = 360f;
        glowLight.pointLightOuterAngle = 360f;
        glowLight.falloffIntensity = 0.7f;
        glowLight.intensity = glowIntensity;
    }

    /// <summary>Phập phồng nhẹ cho sống, không rung giật.</summary>
    private void Update()
    {
        if (glowLight == null || glowPulse <= 0.001f) return;
        float n = Mathf.PerlinNoise(glowSeed, Time.time * 1.6f);
        // Intensity moves between glowIntensity*(1-glowPulse) and glowIntensity as n runs 0..1:
        // 1.5 and 0.25 give about 1.125 to 1.5.
        glowLight.intensity = glowIntensity * (1f - glowPulse + glowPulse * n);
    }

    #endregion

    #region SERVER LOGIC

    /// <summary>
    /// Đếm người, mở cửa Kết Giới, hồi máu khi thiếu người, nhả ma đều đặn.
    /// </summary>
    [Server]
    public void ServerTick(float dt)
    {
        if (resolved) return;

        // Bỏ người hết cửa sổ hoặc đã thoát map săn khỏi tập truyền sáng.
        tmpExpired.Clear();
        float now = Time.time;
        foreach (var kv in lastHitTime)
        {
            // Entries are collected first and removed after the loop, because a Dictionary cannot
            // be changed while it is being enumerated.
            if (kv.Key == null || !kv.Key.IsInHunterMap || now - kv.Value > CHANNEL_WINDOW)
                tmpExpired.Add(kv.Key);
        }
        for (int i = 0; i < tmpExpired.Count; i++)
            lastHitTime.Remove(tmpExpired[i]);

        // Counts distinct players with a hit in the last 0.6 s. Three players hitting within that
        // window give 3, which breaks a ward that needs 3.
        int channelers = lastHitTime.Count;
        if (channelerCount.Value != channelers) channelerCount.Value = channelers;

        // Max(1, …) means a minChannelers of 0 or less still needs one channeler. With no recent
        // hits the ward is always up.
        bool wardUp = channelers < Mathf.Max(1, minChannelers);
        if (wardActive.Value != wardUp) wardActive.Value = wardUp;

        // Thiếu người thì Kết Giới còn và ổ hồi máu dần.
        if (wardUp && hpFloat < maxHp)
        {
            // Regen runs only while the ward holds and never past maxHp: 50/s over a 0.1 s tick
            // adds 5 HP.
            hpFloat = Mathf.Min(maxHp, hpFloat + regenPerSecond * dt);
            SyncHp();
        }

        spawnTimer -= dt;
        if (spawnTimer <= 0f)
        {
            // The 1 s floor stops a zero or negative spawnInterval from spawning a ghost on every
            // tick.
            spawnTimer = Mathf.Max(1f, spawnInterval);
            ServerSpawnMinion();
        }
    }

    [Server]
    private void ServerSpawnMinion()
    {
        // Tỉa ma đã chết, giải phóng chỗ cho con mới.
        for (int i = spawned.Count - 1; i >= 0; i--)
        {
            // Dead or destroyed ghosts are pruned before the cap check, so they free their slots.
            if (spawned[i] == null || !spawned[i].ServerIsAlive()) spawned.RemoveAt(i);
        }
        if (spawned.Count >= maxSpawnedAlive) return;

        // Nhả qua NightHunterManager.
        if (NightHunterManager.Instance == null) return;

        // The spawn radius is floored at 1 so ghosts never stack on the nest's own position.
        var off = Random.insideUnitCircle * Mathf.Max(1f, spawnRadius);
        Vector3 pos = transform.position + new Vector3(off.x, off.y, 0f);

        // Ổ nhả loại Wisp.
        var g = NightHunterManager.Instance.ServerSpawnGhostAt(NightGhostType.Wisp, pos, gameObject.scene, spawnRadius);
        if (g != null) spawned.Add(g);
    }

    /// <summary>
    /// Hiệu ứng trúng đòn trên mọi client.
    /// </summary>
    [ObserversRpc]
    private void RpcChopTrungDon()
    {
        HieuUngNhanVat.ChopTrungDon(gameObject);
    }

    /// <summary>
    /// Nhận sát thương ánh sáng. Còn Kết Giới thì chỉ ăn wardDamageMultiplier phần.
    /// </summary>
    [Server]
    public void ServerTakeLight(float amount, PlayerNightHunter src)
    {
        if (resolved || amount <= 0f) return;

        // Ghi nhận thời điểm hit TRƯỚC khi kiểm tra Kết Giới, để dù đòn bị giảm
        // thì người đó vẫn được đếm là đang truyền sáng.
        if (src != null) lastHitTime[src] = Time.time;

        // Clamp01 keeps the multiplier within 0..1 even if it is set outside the inspector range:
        // 200 light at 0.1 removes 20 HP.
        float applied = wardActive.Value
            ? amount * Mathf.Clamp01(wardDamageMultiplier)
            : amount;

        // hpFloat keeps fractional damage so small reduced hits still add up; only the int copy is
        // synced.
        hpFloat -= applied;

        // Hiệu ứng trúng đòn tối đa mỗi 0.45s.
        if (Time.time >= hanChopTiep)
        {
            // Limits the hit RPC to one every 0.45 s however fast hits arrive.
            hanChopTiep = Time.time + 0.45f;
            RpcChopTrungDon();
        }

        // Tích luỹ bằng sát thương THỰC nhận. Đòn bị giảm còn 10% thì chỉ đong ra 10% đó.
        if (src != null)
        {
            damageMap.TryGetValue(src, out float prev);
            damageMap[src] = prev + applied;
        }

        SyncHp();

        // ServerDestroyed guards itself with resolved, so further hits that frame cannot reward
        // twice.
        if (hpFloat <= 0f) ServerDestroyed();
    }

    private void SyncHp()
    {
        // CeilToInt shows 1 HP until hpFloat actually reaches 0: 0.3 is shown as 1, and regen
        // above maxHp is clamped.
        int next = Mathf.Clamp(Mathf.CeilToInt(hpFloat), 0, maxHp);
        if (hp.Value != next) hp.Value = next;
    }

    [Server]
    private void ServerDestroyed()
    {
        if (resolved) return;
        // Set before any reward, so ServerTick, ServerTakeLight and ServerVanish all stop from
        // here on.
        resolved = true;

        // The int Random.Range excludes its upper bound, hence +1. Min/Max also allow swapped
        // inspector values: 600..1100 inclusive.
        int souls = Random.Range(Mathf.Min(soulMin, soulMax), Mathf.Max(soulMin, soulMax) + 1);
        ServerDistributeRewards(souls);

        if (NightHunterManager.Instance != null)
            NightHunterManager.Instance.ServerOnNestDestroyed(this);

        // Removed here as well as in OnStopServer; List.Remove on a missing item does nothing.
        all.Remove(this);
        Despawn(gameObject);
    }

    /// <summary>
    /// Chia linh hồn theo % sát thương; phần dư do làm tròn xuống về người gây nhiều nhất.
    /// Đồ hiếm không chia: người gây sát thương nhiều nhất nhận.
    /// </summary>
    [Server]
    private void ServerDistributeRewards(int souls)
    {
        var eligible = new List<PlayerNightHunter>();
        float sum = 0f;
        foreach (var kv in damageMap)
        {
            // Only players still in the hunter map share. Damage from players who left is also
            // kept out of the sum, so the others split the whole pool.
            if (kv.Key == null || !kv.Key.IsInHunterMap) continue;
            eligible.Add(kv.Key);
            sum += kv.Value;
        }
        // If nobody is eligible, no souls or rare item are handed out, and the destroyed
        // announcement is not sent either.
        if (eligible.Count == 0 || sum <= 0f) return;

        int given = 0;
        PlayerNightHunter top = null;
        float best = -1f;

        foreach (var p in eligible)
        {
            float d = damageMap[p];
            // Strictly greater, so a tie goes to whoever the dictionary yields first.
            if (d > best) { best = d; top = p; }

            // Shares are floored with a minimum of 1: 1000 souls over three equal damages gives
            // 333 each. The leftover 1 goes to the top player.
            int share = Mathf.Max(1, Mathf.FloorToInt(souls * (d / sum)));
            // The minimum of 1 could push the total past the pool. This caps each share so the sum
            // never exceeds souls, and late players may get 0.
            if (given + share > souls) share = Mathf.Max(0, souls - given);
            if (share > 0)
            {
                GrantSouls(p, share);
                given += share;
            }
        }

        // Whatever flooring left over goes to the top damage dealer.
        int leftover = souls - given;
        if (leftover > 0 && top != null) GrantSouls(top, leftover);

        if (top != null && rareReward != null && rareRewardAmount > 0)
        {
            var ps = top.GetComponent<PlayerStats>();
            if (ps != null)
            {
                int added = ps.ServerAddItem(rareReward, rareRewardAmount);
                // An added count of 0 is treated as a full backpack.
                if (added > 0)
                {
                    ps.TargetAddItemToBackpack(ps.Owner, rareReward, added);
                    ps.TargetNotifyClient(ps.Owner, $"Bạn giành được {rareReward.itemName} từ Ổ Ma!");
                }
                else ps.TargetNotifyClient(ps.Owner, "Túi đồ đầy, không nhận được phần thưởng hiếm từ Ổ Ma!");
            }
        }

        AnnounceDestroyed(top, eligible.Count);
    }

    private void GrantSouls(PlayerNightHunter p, int amount)
    {
        if (p == null || amount <= 0) return;
        p.ServerAddSouls(amount);

        var ps = p.GetComponent<PlayerStats>();
        if (ps != null)
        {
            ps.TargetNotifyClient(ps.Owner, $"Ổ Ma tan rã! Bạn nhận {amount} Linh Hồn.");
            if (NightHunterLeaderboard.Instance != null)
                NightHunterLeaderboard.Instance.ServerRecordSouls(ps.accountUsername, ps.playerName.Value, amount);
        }
    }

    #endregion

    #region LIFECYCLE

    /// <summary>Rút êm, không thưởng.</summary>
    [Server]
    public void ServerVanish()
    {
        // Despawns without rewards; the resolved guard makes it a no-op after a kill.
        if (resolved) return;
        resolved = true;
        all.Remove(this);
        Despawn(gameObject);
    }

    /// <summary>
    /// Thông báo ra CẢ SERVER (tất cả pha).
    /// </summary>
    private void AnnounceAppeared()
    {
        // No ServerManager means no chat broadcast.
        if (InstanceFinder.ServerManager == null) return;
        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Màn Đêm",
            message = $"Một Ổ Ma vừa trồi lên trong vùng săn! Cần ít nhất {minChannelers} thợ săn cùng soi mới phá nổi Kết Giới."
        });
    }

    /// <summary>Thông báo ra CẢ SERVER (tất cả pha).</summary>
    private void AnnounceDestroyed(PlayerNightHunter top, int helpers)
    {
        if (InstanceFinder.ServerManager == null) return;

        string topName = "Nhóm thợ săn";
        if (top != null)
        {
            var ps = top.GetComponent<PlayerStats>();
            if (ps != null) topName = ps.playerName.Value;
        }

        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Màn Đêm",
            message = $"Ổ Ma đã bị {helpers} thợ săn triệt hạ! Công đầu thuộc về {topName}."
        });
    }

    #endregion

    #region CLIENT LOGIC

    private void UpdateHpBar()
    {
        if (hpSlider == null) return;
        // Max(1, …) keeps the slider range valid before hpMaxSync arrives.
        hpSlider.maxValue = Mathf.Max(1, hpMaxSync.Value);
        hpSlider.value = hp.Value;
    }

    /// <summary>
    /// Đổi màu theo trạng thái Kết Giới: còn thì ảnh ngả tím, vỡ thì ảnh về màu gốc và quầng chuyển cam.
    /// </summary>
    private void ApplyWardVisual()
    {
        if (spriteRenderer != null)
            spriteRenderer.color = wardActive.Value ? new Color(0.65f, 0.55f, 1f) : Color.white;

        if (glowLight != null)
            glowLight.color = wardActive.Value ? glowColor : new Color(1f, 0.55f, 0.25f);
    }

    private void OnMouseDown()
    {
        // Clicks that land on UI do not start channeling.
        if (UIClickGuard.IsPointerOverUI()) return;
        var hunter = PlayerNightHunter.Local;
        if (hunter == null || !hunter.IsInHunterMap) return;
        // The nest only passes its NetworkObject to the local hunter's request; it changes no
        // state itself.
        hunter.RequestChannel(NetworkObject);
    }

    #endregion
}
