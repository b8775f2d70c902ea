/*
 * Runs a fixed pool of bee sprites around this object's position, each driven by its own small
 * state machine. BeginSwarm must be called once before Update does anything: it spawns the pool
 * hidden at the hive. Each frame Update reads the hive's aggro flag and stage, the hour, an
 * effects switch and a player list refreshed every half second. It then puts every bee to sleep,
 * or runs only the first ActiveBeeCount bees and parks the rest. Running bees cycle through rest,
 * a flight to a flower or roam point, hovering, and the flight home. While aggro they instead dive
 * to a point beside the nearest player, chase it for a while, then return.
 */
using UnityEngine;

/// <summary>
/// Đàn ong quanh TỔ ONG — bay giữa TỔ và các HOA, vo ve (bay kiểu ong) tới nơi rồi nghỉ, sinh từ từ theo độ mật:
///   1) nghỉ trong lòng tổ
///   2) bay tới một hoa (chọn ngẫu nhiên) → vo ve tại đó rồi bay về tổ
/// Khi khiêu khích: ong bay gấp về người chơi và ĐUỔI THEO một lúc (bám đuổi) rồi mới thôi.
/// Khi ban đêm: tất cả ong nghỉ tại tổ và ẩn đi, trời sáng lại bay ra.
/// </summary>
public class BeeSwarm : MonoBehaviour
{
    /// <summary>
    /// Cloned maxBees times by BeginSwarm; if it is null the component disables itself and no bees
    /// exist.
    /// </summary>
    [Header("Con ong")]
    [Tooltip("Prefab một con ong: SpriteRenderer + Animator (1 animation bay). Sẽ được nhân bản ra nhiều con.")]
    [Label("Prefab con ong")]
    public GameObject beePrefab;
    /// <summary>
    /// Left empty, Animator.Play is never called and the prefab's default state plays.
    /// </summary>
    [Tooltip("Tên state animation bay trong Animator con ong (để trống nếu Animator tự chạy sẵn).")]
    [Label("Tên hoạt ảnh bay")]
    public string flyAnim = "";
    /// <summary>
    /// FaceTowards reads this: when true, the sprite is flipped while the target lies to the left.
    /// </summary>
    [Tooltip("Ảnh gốc con ong quay mặt sang PHẢI thì bật, quay sang TRÁI thì tắt.")]
    [Label("Ảnh quay sang phải")]
    public bool spriteFacesRight = true;

    /// <summary>
    /// Active count is baseBees + extraBeesPerStage × stage, with stage clamped to 0..3, then
    /// clamped to 1..pool size; defaults at stage 3 give 2 + 3 = 5 of 6.
    /// </summary>
    [Header("Số lượng ong")]
    [Tooltip("Số ong bay ra khi tổ TRỐNG (nấc 0).")]
    [Label("Số ong tối thiểu")]
    public int baseBees = 2;
    [Tooltip("Mỗi nấc mật cao hơn thì thêm bấy nhiêu con ong bay ra.")]
    [Label("Thêm ong mỗi nấc")]
    public int extraBeesPerStage = 1;
    /// <summary>
    /// Sets the pool size; values below 1 still spawn one bee.
    /// </summary>
    [Tooltip("Tổng số ong tối đa (kích thước bể ong tạo sẵn).")]
    [Label("Số ong tối đa")]
    public int maxBees = 6;
    /// <summary>
    /// Only used when PickFlower finds no non-null flower point.
    /// </summary>
    [Tooltip("Bán kính ong lượn quanh tổ khi không có điểm hoa nào ở gần.")]
    [Label("Bán kính lượn quanh tổ")]
    public float roamRadius = 2.5f;

    [Header("Bay")]
    [Label("Tốc độ bay")]
    public float flySpeed = 2.2f;
    /// <summary>
    /// Used both for the dive and for tracking the player while hovering beside them.
    /// </summary>
    [Tooltip("Nên đặt cao hơn tốc độ chạy của người chơi để ong bám kịp.")]
    [Label("Tốc độ bổ nhào (đốt)")]
    public float diveSpeed = 5.5f;
    /// <summary>
    /// Compared against the wobble-free flight position, so the wobble never delays or triggers
    /// arrival.
    /// </summary>
    [Label("Khoảng tới nơi")]
    public float arriveDistance = 0.15f;
    /// <summary>
    /// The first rest after spawning instead draws from 0..maxRestTime, so bees leave the hive
    /// staggered.
    /// </summary>
    [Tooltip("Về tới tổ thì ẩn mình nghỉ bao lâu trước khi bay chuyến mới (giây).")]
    [Label("Nghỉ ở tổ tối thiểu")]
    public float minRestTime = 0.4f;
    [Label("Nghỉ ở tổ tối đa")]
    public float maxRestTime = 2.5f;
    [Tooltip("Tới hoa thì vo ve tại chỗ bao lâu (giây).")]
    [Label("Vo ve tại hoa tối thiểu")]
    public float minHoverTime = 0.8f;
    [Label("Vo ve tại hoa tối đa")]
    public float maxHoverTime = 2.0f;

    [Header("Vo ve (bay kiểu ong)")]
    [Label("Dập dềnh lên xuống")]
    public float wobbleHeight = 0.12f;
    [Label("Lắc ngang")]
    public float wobbleSideways = 0.10f;
    [Label("Tốc độ vo ve")]
    public float wobbleSpeed = 16f;

    /// <summary>
    /// Measured from the hive to the player in the XY plane, not from the bee.
    /// </summary>
    [Header("Bổ nhào đốt người")]
    [Tooltip("Chỉ bổ nhào về người chơi trong bán kính này quanh tổ.")]
    [Label("Bán kính phát hiện")]
    public float diveDetectRadius = 6f;
    [Tooltip("Vo ve cách người chơi chừng này khi bổ tới (không dán sát mặt).")]
    [Label("Khoảng cách vo ve người")]
    public float diveStandoff = 0.6f;
    /// <summary>
    /// The actual chase timer is drawn from 0.7× to 1.3× this, e.g. 3 gives 2.1 to 3.9 seconds.
    /// </summary>
    [Tooltip("Bổ tới rồi BÁM ĐUỔI theo người chơi bao lâu trước khi bay về tổ (giây) — cho giống thật.")]
    [Label("Thời gian bám đuổi")]
    public float chaseDuration = 3f;
    /// <summary>
    /// Also widens the search used during a chase when it exceeds the detect radius, so a bee keeps
    /// its target past the detect range.
    /// </summary>
    [Tooltip("Người chơi chạy ra xa tổ quá bán kính này thì ong bỏ cuộc, bay về tổ.")]
    [Label("Bán kính bỏ cuộc")]
    public float giveUpRadius = 9f;

    [Header("Điểm hoa & vùng bay")]
    [Tooltip("Các điểm hoa để ong bay tới. Tạo GameObject rỗng đặt vào chỗ có hoa rồi kéo vào đây.")]
    [Label("Điểm hoa")]
    public Transform[] flowerPoints;

    /// <summary>
    /// When start is greater than end the window wraps midnight: 19 and 5 mean hours 19–23 and 0–4;
    /// equal values mean never night.
    /// </summary>
    [Header("Giờ đêm (ong ngủ)")]
    [Label("Giờ bắt đầu tối")]
    public int nightStartHour = 19;
    [Label("Giờ trời sáng")]
    public int nightEndHour = 5;

    /// <summary>
    /// ToHome and ReturnHome share TickFlyHome and differ only in whether the trip came from a
    /// flower or from a chase.
    /// </summary>
    enum BeeState { RestHome, ToFlower, HoverFlower, ToHome, Dive, HoverPlayer, ReturnHome }

    class Bee
    {
        public Transform tf;
        public SpriteRenderer sr;
        public Animator anim;
        public BeeState state;
        public Vector3 flightPos;     // toạ độ flight thuần (không tính wobble)
        public Vector3 target;
        public Transform targetFlower;
        public float timer;
        public float phase;           // lệch pha dập dềnh
        public float seed;
        /// <summary>
        /// Remembers last frame's "aggro with prey" so the interrupting dive in Update fires only
        /// on the frame that condition turns true.
        /// </summary>
        public bool wasAggro;
    }

    /// <summary>
    /// Order matters: indices below ActiveBeeCount fly, the rest are kept asleep.
    /// </summary>
    readonly System.Collections.Generic.List<Bee> bees = new System.Collections.Generic.List<Bee>();

    BeehiveAI hive;
    bool started;

    Vector3 HivePos => transform.position;

    // ---------- Khởi tạo ----------

    public void BeginSwarm(BeehiveAI owner)
    {
        // Guards against a second call spawning a second pool.
        if (started) return;
        started = true;
        hive = owner;

        if (beePrefab == null)
        {
            Debug.LogWarning("[BeeSwarm] Chưa gán Prefab con ong nên không sinh được đàn ong.");
            enabled = false;
            return;
        }

        int total = Mathf.Max(1, maxBees);
        for (int i = 0; i < total; i++)
        {
            // Spawned at the hive and parented to this object.
            GameObject go = Instantiate(beePrefab, HivePos, Quaternion.identity, transform);
            go.name = "Ong_" + i;

            var bee = new Bee
            {
                tf = go.transform,
                sr = go.GetComponentInChildren<SpriteRenderer>(),
                anim = go.GetComponentInChildren<Animator>(),
                state = BeeState.RestHome,
                flightPos = HivePos,
                timer = Random.Range(0f, maxRestTime),
                phase = Random.Range(0f, 100f),
                seed = Random.Range(0f, 100f)
            };

            if (bee.anim != null && !string.IsNullOrEmpty(flyAnim))
                bee.anim.Play(flyAnim);

            // Hidden until Update first makes the bee active.
            SetVisible(bee, false);
            bees.Add(bee);
        }
    }

    // ---------- Mỗi frame ----------

    // Người chơi: dùng lại — cache 0.5s thay vì FindObjectsByType mỗi frame (mỗi con ong, mỗi tổ)
    PlayerStats[] cachedPlayers;
    const float SCAN_INTERVAL = 0.5f;
    float scanTimer;

    void Update()
    {
        // Does nothing before BeginSwarm or after the hive is gone.
        if (!started || hive == null) return;
        ScanPlayers();

        bool enabledNow = EffectsSettings.Enabled;
        bool night = IsNight();
        bool aggro = hive.aggro.Value;
        int active = ActiveBeeCount();

        // Sleeping every frame keeps the bees pinned and hidden until day returns or effects are
        // re-enabled.
        if (night || !enabledNow)
        {
            // Trời tối hoặc tắt menu → ong ngủ tại tổ, ẩn hết
            for (int i = 0; i < bees.Count; i++) GoSleep(bees[i]);
            return;
        }

        PlayerStats prey = aggro ? NearestPlayer(diveDetectRadius) : null;
        // Separate from prey: a chase keeps going out to the larger of the two radii, while new
        // dives need the player within diveDetectRadius.
        PlayerStats chasePrey = aggro ? NearestPlayer(Mathf.Max(diveDetectRadius, giveUpRadius)) : null;

        for (int i = 0; i < bees.Count; i++)
        {
            Bee b = bees[i];

            // Surplus bees sleep, so a falling stage pulls bees out of flight at once.
            if (i >= active)
            {
                GoSleep(b);
                continue;
            }

            SetVisible(b, true);

            // Vừa bị khiêu khích: bỏ đường đang bay, bổ nhào ngay về phía người chơi
            if (aggro && prey != null && !b.wasAggro && b.state != BeeState.Dive && b.state != BeeState.HoverPlayer)
                EnterDive(b);
            // Updated for every active bee regardless of state, so a bee that is already diving
            // does not re-trigger.
            b.wasAggro = aggro && prey != null;

            switch (b.state)
            {
                case BeeState.RestHome:
                    TickRestHome(b, aggro, prey);
                    break;
                case BeeState.ToFlower:
                    TickFlyTo(b, BeeState.HoverFlower);
                    break;
                case BeeState.HoverFlower:
                    TickHoverFlower(b, aggro, prey);
                    break;
                case BeeState.ToHome:
                    TickFlyHome(b);
                    break;
                case BeeState.Dive:
                    TickDive(b, chasePrey);
                    break;
                case BeeState.HoverPlayer:
                    TickHoverPlayer(b, chasePrey);
                    break;
                case BeeState.ReturnHome:
                    TickFlyHome(b);
                    break;
            }
        }
    }

    // ---------- Hành vi ----------

    void TickRestHome(Bee b, bool aggro, PlayerStats prey)
    {
        // A resting bee is hidden and pinned to the hive until its timer runs out.
        SetVisible(b, false);
        b.flightPos = HivePos;
        b.tf.position = HivePos;

        b.timer -= Time.deltaTime;
        // On expiry it dives if a player is in range during aggro, otherwise it sets off to a
        // flower.
        if (b.timer <= 0f)
        {
            if (aggro && prey != null) EnterDive(b);
            else EnterToFlower(b);
        }
    }

    /// <summary>
    /// Only called with HoverFlower, so the else branch is never reached here.
    /// </summary>
    void TickFlyTo(Bee b, BeeState onArrive)
    {
        MoveToward(b, b.target, flySpeed);
        if (Arrived(b, b.target))
        {
            // Snaps to the exact target so the hover starts from the flower point, not up to
            // arriveDistance away.
            b.flightPos = b.target;
            if (onArrive == BeeState.HoverFlower)
            {
                b.state = BeeState.HoverFlower;
                b.timer = Random.Range(minHoverTime, maxHoverTime);
            }
            else
            {
                b.state = onArrive;
            }
        }
    }

    void TickHoverFlower(Bee b, bool aggro, PlayerStats prey)
    {
        b.tf.position = b.flightPos + Wobble(b);

        b.timer -= Time.deltaTime;

        // Checked before the timer, so aggro interrupts a hover at any moment.
        if (aggro && prey != null)
        {
            EnterDive(b);
            return;
        }

        if (b.timer <= 0f)
        {
            EnterToHome(b, BeeState.ToHome);
        }
    }

    void TickFlyHome(Bee b)
    {
        MoveToward(b, HivePos, flySpeed);
        if (Arrived(b, HivePos))
        {
            b.flightPos = HivePos;
            b.state = BeeState.RestHome;
            // Each return to the hive draws a fresh rest time from the configured range.
            b.timer = Random.Range(minRestTime, maxRestTime);
        }
    }

    void TickDive(Bee b, PlayerStats prey)
    {
        // A lost or dead target sends the bee home instead of continuing the dive.
        if (prey == null || prey.CurrentHealth <= 0f)
        {
            EnterToHome(b, BeeState.ReturnHome);
            return;
        }

        // Recomputed each frame from the bee's own position, so a bee stops on the side it
        // approaches from.
        Vector3 standoff = StandoffPoint(prey.transform.position, b.flightPos);
        MoveToward(b, standoff, diveSpeed);

        if (Arrived(b, standoff))
        {
            b.flightPos = standoff;
            b.state = BeeState.HoverPlayer;
            // Bám đuổi một lúc rồi mới bay về
            b.timer = Random.Range(chaseDuration * 0.7f, chaseDuration * 1.3f);
        }
    }

    void TickHoverPlayer(Bee b, PlayerStats prey)
    {
        if (prey == null || prey.CurrentHealth <= 0f)
        {
            EnterToHome(b, BeeState.ReturnHome);
            return;
        }

        // Người chơi chạy quá xa tổ thì bỏ cuộc, bay về
        if (((Vector2)(prey.transform.position - HivePos)).sqrMagnitude > giveUpRadius * giveUpRadius)
        {
            EnterToHome(b, BeeState.ReturnHome);
            return;
        }

        // Keeps following the moving player at dive speed while hovering, without the distance
        // fade used in flight.
        Vector3 target = StandoffPoint(prey.transform.position, b.flightPos);
        b.flightPos = Vector3.MoveTowards(b.flightPos, target, diveSpeed * Time.deltaTime);
        // Quanh chỗ vo ve, bay lắc mạnh hơn một chút cho giống đang bám
        b.tf.position = b.flightPos + Wobble(b) * 1.6f;
        // Faces the player rather than the standoff point.
        FaceTowards(b, prey.transform.position);

        b.timer -= Time.deltaTime;
        if (b.timer <= 0f)
        {
            // Bám một lúc xong thì bay về — lại sẽ bổ nhào tiếp nếu còn khiêu khích
            EnterToHome(b, BeeState.ReturnHome);
        }
    }

    // ---------- Chuyển trạng thái ----------

    void EnterToFlower(Bee b)
    {
        // With no usable flower the bee roams to a random point near the hive instead.
        Transform flower = PickFlower();
        b.targetFlower = flower;
        b.target = flower != null ? flower.position : RandomRoamPoint();
        b.state = BeeState.ToFlower;
    }

    void EnterToHome(Bee b, BeeState homeState)
    {
        b.target = HivePos;
        b.state = homeState;
    }

    /// <summary>
    /// No timer is set here; TickDive sets the chase time on arrival.
    /// </summary>
    void EnterDive(Bee b)
    {
        SetVisible(b, true);
        b.state = BeeState.Dive;
    }

    /// <summary>
    /// Called every frame at night, so the timer is only redrawn when nearly spent, keeping the
    /// rest time stable.
    /// </summary>
    void GoSleep(Bee b)
    {
        SetVisible(b, false);
        b.flightPos = HivePos;
        b.tf.position = HivePos;
        b.state = BeeState.RestHome;
        if (b.timer < 0.05f) b.timer = Random.Range(minRestTime, maxRestTime);
    }

    // ---------- Di chuyển & vo ve ----------

    void MoveToward(Bee b, Vector3 dest, float speed)
    {
        b.flightPos = Vector3.MoveTowards(b.flightPos, dest, speed * Time.deltaTime);

        // Càng gần đích càng giảm vo ve để tới nơi trông dứt khoát hơn
        float distFade = Mathf.Clamp01(Vector3.Distance(b.flightPos, dest) / 1.0f);
        b.tf.position = b.flightPos + Wobble(b) * distFade;

        FaceTowards(b, dest);
    }

    bool Arrived(Bee b, Vector3 dest)
    {
        return Vector3.Distance(b.flightPos, dest) <= arriveDistance;
    }

    /// <summary>
    /// Two sines at different frequencies (1.3×) and phase offsets give a looping figure; the
    /// per-bee phase keeps bees out of sync.
    /// </summary>
    Vector3 Wobble(Bee b)
    {
        float t = Time.time;
        float side = Mathf.Sin(t * wobbleSpeed + b.phase) * wobbleSideways;
        float up = Mathf.Sin(t * wobbleSpeed * 1.3f + b.phase * 1.7f) * wobbleHeight;
        return new Vector3(side, up, 0f);
    }

    void FaceTowards(Bee b, Vector3 pos)
    {
        if (b.sr == null) return;
        float dx = pos.x - b.tf.position.x;
        // Uses the displayed position; the 0.03 dead zone stops rapid flipping when the target is
        // almost straight above or below.
        if (Mathf.Abs(dx) < 0.03f) return;
        bool right = dx > 0f;
        b.sr.flipX = spriteFacesRight ? !right : right;
    }

    void SetVisible(Bee b, bool on)
    {
        // Only the renderer is toggled; the transform and Animator keep running while hidden.
        if (b.sr != null && b.sr.enabled != on) b.sr.enabled = on;
    }

    /// <summary>
    /// Returns the point diveStandoff units from the player toward `from`: player (0,0), from
    /// (3,4), standoff 0.6 gives (0.36, 0.48); a coincident `from` puts it straight above.
    /// </summary>
    Vector3 StandoffPoint(Vector3 playerPos, Vector3 from)
    {
        Vector3 dir = from - playerPos;
        if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
        dir.Normalize();
        return playerPos + dir * diveStandoff;
    }

    // ---------- Chọn hoa / điểm ----------

    Transform PickFlower()
    {
        if (flowerPoints == null || flowerPoints.Length == 0) return null;

        // Ngẫu nhiên đều: đếm hoa hợp lệ rồi reservoir-random
        Transform chosen = null;
        int count = 0;
        for (int i = 0; i < flowerPoints.Length; i++)
        {
            if (flowerPoints[i] == null) continue;
            count++;
            // Random.Range with ints excludes the max, so the k-th valid flower replaces the
            // choice with chance 1/k; with three valid flowers each ends up chosen with chance
            // 1/3.
            if (Random.Range(0, count) == 0) chosen = flowerPoints[i];
        }
        return chosen;
    }

    Vector3 RandomRoamPoint()
    {
        // Uniform point in a disc of roamRadius around the hive, at the hive's z.
        Vector2 c = Random.insideUnitCircle * roamRadius;
        return HivePos + new Vector3(c.x, c.y, 0f);
    }

    // ---------- Tính toán ----------

    int ActiveBeeCount()
    {
        int stage = hive != null ? Mathf.Clamp(hive.stage.Value, 0, 3) : 0;
        int desired = baseBees + extraBeesPerStage * stage;
        // A pool of one bee always yields one active bee, even if the sum is zero or negative.
        return Mathf.Clamp(desired, 1, bees.Count);
    }

    // ---------- Người chơi (cache + lọc scene) ----------

    void ScanPlayers()
    {
        scanTimer -= Time.deltaTime;
        // The null check forces a scan on the very first call.
        if (scanTimer > 0f && cachedPlayers != null) return;
        scanTimer = SCAN_INTERVAL;
        cachedPlayers = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
    }

    // Cache là dữ liệu cũ tối đa ~0.5s: phải kiểm tra còn sống / còn trong scene tại thời điểm dùng
    PlayerStats NearestPlayer(float radius)
    {
        if (cachedPlayers == null) return null;
        PlayerStats best = null;
        float bestSqr = radius * radius;
        for (int i = 0; i < cachedPlayers.Length; i++)
        {
            PlayerStats p = cachedPlayers[i];
            if (p == null) continue;
            // Players in other loaded scenes are ignored.
            if (p.gameObject.scene != gameObject.scene) continue;
            if (p.CurrentHealth <= 0f) continue;

            // Distance from the hive ignoring z; the strict comparison excludes a player exactly
            // on the radius.
            float sqr = ((Vector2)(p.transform.position - HivePos)).sqrMagnitude;
            if (sqr < bestSqr) { bestSqr = sqr; best = p; }
        }
        return best;
    }

    bool IsNight()
    {
        // Without a TimeManager it is always day.
        if (TimeManager.Instance == null) return false;
        int h = TimeManager.Instance.currentHour.Value;
        if (nightStartHour > nightEndHour) return h >= nightStartHour || h < nightEndHour;
        return h >= nightStartHour && h < nightEndHour;
    }
}
