using UnityEngine;

/// <summary>
/// Cho một con mèo đi lại trong nhà như mèo thật.
///  - Đi thẳng tới điểm đích trong vùng cho phép, không dùng pathfinding.
///  - Hướng nhìn chỉ đổi qua spriteRenderer.flipX.
///  - Chạm vật cản thì tìm HƯỚNG KHÁC để tránh, không cần path đầy đủ.
/// Anim được gọi thẳng bằng Animator.Play theo tên state.
/// </summary>
public class CatAI : MonoBehaviour
{
    [Header("Hình ảnh")]
    public SpriteRenderer spriteRenderer;
    public Animator animator;

    [Tooltip("Ảnh gốc quay mặt sang PHẢI thì bật. Ảnh mèo Farm RPG quay TRÁI nên để tắt.")]
    public bool spriteFacesRight;

    [Header("Vùng đi lại")]
    [Tooltip("Kéo một BoxCollider2D để giữ mèo trong khu này. Để trống thì loanh quanh chỗ đặt.")]
    public BoxCollider2D playArea;
    public float freeRoamRadius = 5f;

    [Tooltip("Mỗi lần đi dạo chỉ đi quãng ngắn cỡ này.")]
    public float wanderStepRadius = 2.5f;

    [Header("Né vật cản")]
    [Tooltip("Để trống thì tự lấy layer 'VatCan'.")]
    public LayerMask obstacleMask;
    public float avoidProbeDistance = 0.6f;
    public float avoidBodyRadius = 0.15f;

    [Header("Tốc độ")]
    public float walkSpeed = 1.3f;
    public float sneakSpeed = 0.7f;
    public float fleeSpeed = 3.6f;
    public float arriveDistance = 0.15f;

    [Header("Tính nết")]
    [Range(0f, 1f), Tooltip("Càng cao càng lười: ngồi/nằm/ngủ nhiều, ít đi.")]
    public float laziness = 0.7f;

    [Tooltip("Người chơi vào bán kính này thì mèo để ý.")]
    public float noticeRadius = 4f;

    [Tooltip("Rón rén lại gần tới khoảng này thì ngồi xuống nhìn.")]
    public float curiousStopDistance = 1.2f;

    [Range(0f, 1f), Tooltip("Gặp người chơi: tỉ lệ TÒ MÒ bò lại gần.")]
    public float curiousChance = 0.35f;

    [Range(0f, 1f), Tooltip("Gặp người chơi: tỉ lệ GIẬT MÌNH chạy đi (còn lại là kệ).")]
    public float scaredChance = 0.25f;

    [Tooltip("Phản ứng xong thì kệ người chơi ít nhất chừng này giây.")]
    public float reactionCooldown = 15f;

    [Header("Thời gian mỗi việc (giây)")]
    public float minSitTime = 4f;
    public float maxSitTime = 10f;
    public float minLieTime = 6f;
    public float maxLieTime = 15f;
    public float groomTime = 4f;

    [Header("Giờ đêm (giờ game)")]
    public int nightStartHour = 21;
    public int nightEndHour = 6;

    // Animation Farm RPG.
    const string WALK_L = "Cat_Walk_Left";
    const string WALK_D = "Cat_Walk_Down";
    const string WALK_U = "Cat_Walk_Up";
    const string SIT_L = "Cat_Sit_Left";
    const string SIT_D = "Cat_Sit_Down";
    const string GROOM = "Cat_Groom";
    const string LIE_L = "Cat_Lie_Left";
    const string CURL = "Cat_Curl";
    const string SLEEP = "Cat_Sleep";
    const string CROUCH_L = "Cat_Crouch_Left";
    const string SNEAK_L = "Cat_Sneak_Left";

    // Việc mèo đang làm.
    enum Viec { Ngoi, LiemLong, DiDao, NamDai, Ngu, RonRen, BoChay }
    Viec viec = Viec.Ngoi;

    Vector3 homePos;
    Vector3 dich;          // điểm đang đi tới
    float hen;              // hết thì QUYẾT ĐỊNH tiếp
    float hoiPhanUng;      // chưa hết thì kệ người chơi
    float quetNguoi;      // nghỉ giữa 2 lần quét
    float ketTimer;      // kẹt bao lâu thì tha cho
    int huong = -1;         // -1 = trái (mặc định), 1 = phải
    bool ngoiNgang;      // ngồi đang quay ngang hay đang lùi/tiến
    float choCuonTron;    // cuộn tròn 1 nhịp rồi mới sang anim ngủ
    float khungRonRen;    // lúc đầu chỉ cúi xuống, chưa nhích
    string animHienTai = "";

    void Start()
    {
        // Headless (server test) thì khỏi AI – Update chạy khi dedicated server sẽ đụng chỗ không đụng được.
        if (Application.isBatchMode || GameAudioManager.IsServerProcess)
        {
            // Disabling stops Update for good in batch mode or on the server process.
            enabled = false;
            return;
        }

        if (spriteRenderer == null) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (animator == null) animator = GetComponentInChildren<Animator>();

        // An empty mask in the Inspector falls back to the 'VatCan' layer.
        if (obstacleMask.value == 0)
            obstacleMask = LayerMask.GetMask("VatCan");

        homePos = transform.position;
        huong = Random.value < 0.5f ? -1 : 1;
        // The player is ignored for the first 2–6 s after start.
        hoiPhanUng = Random.Range(2f, 6f);

        VaoNgoi();
        // The first decision comes after 0.5 s up to maxSitTime rather than a full sit time.
        hen = Random.Range(0.5f, maxSitTime);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (hoiPhanUng > 0f) hoiPhanUng -= dt;

        switch (viec)
        {
            case Viec.Ngoi:
            case Viec.LiemLong:
            case Viec.NamDai:
                // A reaction has already replaced the state, so this state's timer must not keep
                // counting.
                if (XemNguoiChoi()) return;
                hen -= dt;
                if (hen <= 0f) QuyetDinh();
                break;

            case Viec.Ngu:
                // Đang ngủ mà có người đến sát rạt thì giật dậy.
                Transform ng = NguoiChoi();
                // Sleep is broken by the closer curiousStopDistance, not noticeRadius, and it
                // wakes into a fresh decision.
                if (ng != null && Vector2.Distance(ng.position, transform.position) < curiousStopDistance)
                {
                    QuyetDinh();
                    return;
                }
                // Cuộn tròn xong mới chuyển anim sang nhịp thở ngủ.
                if (choCuonTron > 0f)
                {
                    choCuonTron -= dt;
                    if (choCuonTron <= 0f) Choi(SLEEP);
                }
                hen -= dt;
                if (hen <= 0f) QuyetDinh();
                break;

            case Viec.DiDao:
                if (XemNguoiChoi()) return;
                DiToi(dich, walkSpeed);
                ChonAnimDi();
                hen -= dt;
                // Clear ketTimer before the next state, or Ket would still be true and cut that
                // state short at once.
                if (Toi(dich) || hen <= 0f || Ket) { ketTimer = 0f; QuyetDinh(); }
                break;

            case Viec.BoChay:
                DiToi(dich, fleeSpeed);
                ChonAnimDi();
                hen -= dt;
                if (Toi(dich) || hen <= 0f || Ket) { ketTimer = 0f; VaoNgoi(); }
                break;

            case Viec.RonRen:
                TickRonRen(dt);
                break;
        }
    }

    // ===================================================== QUYẾT ĐỊNH

    void QuyetDinh()
    {
        bool dem = LaDem();
        float r = Random.value;
        // Chance bands are cumulative in the order below, so anything past 1 is never reached.
        // Laziness 0.7 by day gives 0.13, 0.264, 0.18 and 0.24, leaving 0.186 for sitting. By
        // night sleep is 0.585, so grooming ends at 1.029 and walking or sitting never happens.
        float nguLiem = (dem ? 0.45f : 0.1f) * (0.6f + laziness);
        float namDai = 0.18f + laziness * 0.12f;
        float liemLong = 0.18f;
        float diDao = Mathf.Lerp(0.45f, 0.15f, laziness);

        if (r < nguLiem) { VaoNgu(dem); return; }
        if (r < nguLiem + namDai) { VaoNamDai(); return; }
        if (r < nguLiem + namDai + liemLong) { VaoLiemLong(); return; }
        if (r < nguLiem + namDai + liemLong + diDao) { VaoDiDao(); return; }
        VaoNgoi();
    }

    // ================================================== PHẢN ỨNG NGƯỜI

    bool XemNguoiChoi()
    {
        if (hoiPhanUng > 0f) return false;

        quetNguoi -= Time.deltaTime;
        if (quetNguoi > 0f) return false;
        // Scan at most every 0.5 s. The countdown only runs while a state calls this method.
        quetNguoi = 0.5f;

        Transform p = NguoiChoi();
        if (p == null) return false;

        float xa = Vector2.Distance(p.position, transform.position);
        if (xa > noticeRadius) return false;

        // The cooldown starts whatever the outcome, including the indifferent one.
        hoiPhanUng = reactionCooldown;

        float pr = Random.value;
        if (pr < scaredChance) { VaoBoChay(p); return true; }
        // With defaults, pr under 0.25 flees and under 0.6 sneaks closer. Sneaking also needs
        // distance above 1.56, otherwise the cat stays indifferent.
        if (pr < scaredChance + curiousChance && xa > curiousStopDistance * 1.3f)
        {
            VaoRonRen(); return true;
        }

        // Thờ ơ: vẫn quay mặt về phía người rồi ngồi lại.
        QuayVe(p.position.x - transform.position.x);
        // Only a sitting cat sits again facing the player, which restarts its sit timer. Grooming
        // and lying carry on. Returning false lets the caller keep counting down.
        if (viec == Viec.Ngoi) VaoNgoi(Mathf.Abs(p.position.x - transform.position.x)
                                          > Mathf.Abs(p.position.y - transform.position.y));
        return false;
    }

    // ============================================== VÀO TỪNG TRẠNG THÁI

    void VaoNgoi(bool nhinNgang = false)
    {
        viec = Viec.Ngoi;
        hen = Random.Range(minSitTime, maxSitTime);
        ngoiNgang = nhinNgang;
        Choi(ngoiNgang ? SIT_L : SIT_D, ngoiNgang);
    }

    void VaoLiemLong()
    {
        viec = Viec.LiemLong;
        hen = groomTime * Random.Range(0.8f, 1.6f);
        Choi(GROOM);
    }

    void VaoNamDai()
    {
        viec = Viec.NamDai;
        hen = Random.Range(minLieTime, maxLieTime);
        Choi(LIE_L, true);
    }

    void VaoNgu(bool dem)
    {
        viec = Viec.Ngu;
        hen = dem ? Random.Range(30f, 70f) : Random.Range(10f, 25f);
        // Cuộn tròn một nhịp rồi mới sang anim ngủ.
        choCuonTron = 0.5f;
        Choi(CURL);
    }

    void VaoDiDao()
    {
        viec = Viec.DiDao;
        dich = DiemNgauNhien();
        hen = 7f;
        // Covers DiemNgauNhien giving back the current position when every try failed.
        if (Vector2.Distance(dich, transform.position) < 0.3f) VaoNgoi();
    }

    void VaoBoChay(Transform nguoi)
    {
        viec = Viec.BoChay;
        // Chạy ra khỏi người chơi rồi dừng.
        Vector2 huongChay = ((Vector2)transform.position - (Vector2)nguoi.position);
        if (huongChay.sqrMagnitude < 0.01f) huongChay = Random.insideUnitCircle;
        // After clamping to the area the real flee distance can be shorter than 2.5–4.
        dich = KepVung(transform.position
                       + (Vector3)(huongChay.normalized * Random.Range(2.5f, 4f)));
        hen = 3f;
    }

    void VaoRonRen()
    {
        viec = Viec.RonRen;
        khungRonRen = 0.4f;   // cúi xuống quan sát trước khi nhích
        hen = 6f;             // bao lâu thì bỏ cuộc rồi ngồi
        Transform nguoi = NguoiChoi();
        if (nguoi != null) QuayVe(nguoi.position.x - transform.position.x);
        Choi(CROUCH_L, true);
    }

    void TickRonRen(float dt)
    {
        Transform nguoi = NguoiChoi();
        if (nguoi == null) { VaoNgoi(); return; }

        if (khungRonRen > 0f) { khungRonRen -= dt; return; }

        float xa = Vector2.Distance(nguoi.position, transform.position);
        hen -= dt;

        // Tới nơi rồi (hoặc chán) thì ngồi xuống, nhìn rồi mới bỏ đi.
        if (xa <= curiousStopDistance || hen <= 0f || xa > noticeRadius * 1.6f || Ket)
        {
            ketTimer = 0f;
            QuayVe(nguoi.position.x - transform.position.x);
            VaoNgoi(Mathf.Abs(nguoi.position.x - transform.position.x)
                    >= Mathf.Abs(nguoi.position.y - transform.position.y));
            return;
        }

        dich = nguoi.position;
        DiToi(dich, sneakSpeed);
        // Choi runs every frame so flipX follows the player even though the state does not
        // restart.
        Choi(SNEAK_L, true);
    }

    /// <summary>
    /// Stuck means barely moving for more than 0.6 s in a row.
    /// </summary>
    bool Ket { get { return ketTimer > 0.6f; } }

    // ============================================= DI CHUYỂN THẬT

    /// <summary>Đi thẳng; chạm vật cản thì quẹo sang hướng trống. Không dùng pathfinding.</summary>
    void DiToi(Vector3 target, float speed)
    {
        Vector2 tu = transform.position;
        Vector2 huongTho = ((Vector2)target - tu);
        if (huongTho.sqrMagnitude < 0.0001f) return;

        Vector2 huongDi = LachVatCan(tu, huongTho.normalized,
                                     Mathf.Min(avoidProbeDistance, huongTho.magnitude));

        transform.position += (Vector3)(huongDi * speed * Time.deltaTime);
        QuayVe(huongDi.x);

        // Không nhích được mấy (kẹt hẳn) thì bỏ qua điểm đó.
        if (((Vector2)transform.position - tu).magnitude < speed * Time.deltaTime * 0.35f)
            ketTimer += Time.deltaTime;
        else ketTimer = 0f;
    }

    /// <summary>
    /// Thử hướng mong muốn trước; bị tường thì thử lệch dần sang 2 bên (30..90 độ)
    /// cho tới khi tìm thấy lối đi. Không có lối thì đi thẳng (để phát hiện kẹt mà dừng).
    /// </summary>
    Vector2 LachVatCan(Vector2 pos, Vector2 dir, float dist)
    {
        if (!BiChan(pos, dir, dist)) return dir;

        // Smallest swerve first, alternating sides. Positive angles rotate counter-clockwise.
        float[] cac = { 30f, -30f, 60f, -60f, 90f, -90f };
        for (int i = 0; i < cac.Length; i++)
        {
            float rad = cac[i] * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            Vector2 thu = new Vector2(dir.x * c - dir.y * s, dir.x * s + dir.y * c);
            if (!BiChan(pos, thu, dist)) return thu;
        }
        return dir;
    }

    bool BiChan(Vector2 pos, Vector2 dir, float dist)
    {
        // If the 'VatCan' layer does not exist the mask stays 0, and avoidance and the wander path
        // check are both off.
        if (obstacleMask.value == 0) return false;
        return Physics2D.CircleCast(pos, avoidBodyRadius, dir, dist, obstacleMask);
    }

    bool Toi(Vector3 t) { return Vector2.Distance(transform.position, t) <= arriveDistance; }

    /// <summary>
    /// Chọn điểm đi dạo cách vài bước, không đè vào đồ rồi không đi xuyên vật cản
    /// (cast đường đi trước – đích nằm sau bức tường thì chọn lại chỗ khác).
    /// </summary>
    Vector3 DiemNgauNhien()
    {
        // Up to 6 tries. Points under 0.3 away or behind an obstacle are rejected.
        for (int i = 0; i < 6; i++)
        {
            Vector2 o = Random.insideUnitCircle * wanderStepRadius;
            Vector3 ung = KepVung(transform.position + new Vector3(o.x, o.y, 0f));

            Vector2 di = (Vector2)(ung - transform.position);
            if (di.magnitude < 0.3f) continue;
            if (BiChan(transform.position, di.normalized, di.magnitude)) continue;
            return ung;
        }
        // Không chọn nổi chỗ trống thì đứng nguyên.
        return transform.position;
    }

    /// <summary>
    /// Có playArea thì kẹp vào vùng đó; không thì chỉ giới hạn theo BÁN KÍNH quanh chỗ đặt – luôn giữ z.
    /// </summary>
    Vector3 KepVung(Vector3 p)
    {
        if (playArea != null)
        {
            Bounds b = playArea.bounds;
            p.x = Mathf.Clamp(p.x, b.min.x, b.max.x);
            p.y = Mathf.Clamp(p.y, b.min.y, b.max.y);
        }
        else
        {
            // Without playArea the limit is a circle of freeRoamRadius around the starting
            // position.
            Vector3 lech = p - homePos;
            if (lech.magnitude > freeRoamRadius)
                p = homePos + lech.normalized * freeRoamRadius;
        }
        // Keep the current z so clamping never shifts the cat in depth or sorting.
        p.z = transform.position.z;
        return p;
    }

    // =================================================== HÌNH ẢNH

    /// <summary>Ghi nhớ hướng nhìn theo dx; flipX được áp khi Choi.</summary>
    void QuayVe(float dx)
    {
        // A dead zone of 0.03 keeps near-vertical movement from flipping the sprite back and
        // forth.
        if (Mathf.Abs(dx) < 0.03f) return;
        int h = dx > 0 ? 1 : -1;
        huong = h;
    }

    void ChonAnimDi()
    {
        Vector3 v = dich - transform.position;
        // The vertical walk is used only when |y| is strictly larger. A tie walks sideways.
        if (Mathf.Abs(v.y) > Mathf.Abs(v.x))
            Choi(v.y > 0f ? WALK_U : WALK_D);
        else
            Choi(WALK_L, true);
    }

    /// <summary>
    /// theoHuong = true khi animation VẼ SẴN quay ngang (Left/Sneak/Crouch) nên lật theo hướng đang nhìn.
    /// Animation lên/xuống đối xứng nên không lật.
    /// </summary>
    void Choi(string state, bool theoHuong = false)
    {
        if (spriteRenderer != null)
            spriteRenderer.flipX = theoHuong && (spriteFacesRight ? huong < 0 : huong > 0);

        // The same state is never restarted. A new one plays from its start.
        if (animator == null || state == animHienTai) return;
        animHienTai = state;

        // Play thẳng state (layer 0).
        animator.Play(state, 0, 0f);
    }

    Transform NguoiChoi()
    {
        PlayerStats ps = PlayerStats.Instance;
        // Nhân vật ở scene khác thì không tính.
        if (ps == null || ps.gameObject.scene != gameObject.scene) return null;
        return ps.transform;
    }

    bool LaDem()
    {
        if (TimeManager.Instance == null) return false;
        int h = TimeManager.Instance.currentHour.Value;
        // When start > end the night wraps midnight: with 21 and 6 it covers 21–23 and 0–5. Equal
        // hours mean never night.
        return nightStartHour > nightEndHour
            ? (h >= nightStartHour || h < nightEndHour)
            : (h >= nightStartHour && h < nightEndHour);
    }
}
