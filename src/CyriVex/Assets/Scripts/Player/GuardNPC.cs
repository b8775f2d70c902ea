using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>
/// NPC Bảo vệ vườn cây - Đi tuần ngẫu nhiên, tầm nhìn và hú còi bắt trộm.
/// Đã chuyển thể thành hệ thống đa người chơi với FishNet.
/// BẮT BUỘC: Gắn Component NetworkObject vào cùng GameObject này trong Unity.
/// </summary>
public class GuardNPC : NetworkBehaviour
{
    [Header("Tuan tra ngau nhien (2D)")]
    public float moveSpeed = 2f;
    public float waitTimeAtTarget = 2f;
    [Tooltip("Pham vi di tuan tu tam (start position)")]
    public float patrolRadius = 10f;

    [Header("Tam nhin (Vision)")]
    public float viewRadius = 8f;
    [Range(0, 360)]
    public float viewAngle = 90f;

    [Header("Lao tới đấm kẻ trộm")]
    [Tooltip("Bắt quả tang mà kẻ trộm đứng trong bán kính này thì lao tới đấm (ngoài việc cộng tội ác).")]
    public bool choPhepDam = true;
    public float khoangLaoToi = 5f;
    [Tooltip("Tốc độ khi lao tới (đi tuần là moveSpeed).")]
    public float tocDoLao = 4.5f;
    [Tooltip("Tới gần cỡ này thì tung cú đấm.")]
    public float tamDam = 1f;
    [Tooltip("Sức khoẻ kẻ trộm mất mỗi cú đấm. Không bao giờ đánh gục (còn tối thiểu 1).")]
    public float satThuongDam = 15f;
    [Tooltip("Đuổi quá bấy nhiêu giây mà chưa tới nơi thì thôi (kẻ trộm chạy thoát).")]
    public float thoiGianDuoiToiDa = 6f;
    [Tooltip("Độ dài hoạt ảnh đấm (6 khung ở 12 khung/giây = 0.5 giây).")]
    public float thoiGianDam = 0.5f;
    public LayerMask obstacleMask;

    [Header("Canh bao & Animation")]
    public GameObject alertIndicator; // Dấu chấm than (!)
    public Animator animator;

    // TRẠNG THÁI ĐỒNG BỘ CHIẾN THUẬT BẢO VỆ VƯỜN CÂY:
    // 1. Dùng SyncVar đồng bộ hoá Animation và FlipX cho toàn máy khách (như NPC dân)
    public readonly SyncVar<string> CurrentAnim = new SyncVar<string>("");
    public readonly SyncVar<bool> CurrentFlipX = new SyncVar<bool>(false);

    // Trạng thái cục bộ máy chủ
    private Vector2 startPos;
    private Vector2 currentTarget;
    private float waitTimer;

    // Tầm nhìn 2D: Dir Vector hướng (mặc định bắt đầu hướng xuống dưới)
    private Vector2 facingDirection = Vector2.down;

    // Đuổi & đấm: chỉ máy chủ mới chạm tới (NetworkObject) kẻ trộm.
    private PlayerStats mucTieu;            // kẻ đang bị đuổi (null nếu không)
    private float hetDuoi;                  // chạy quá lâu mà không tới được thì thôi
    private bool dangDam;
    private float hetDam;
    private float trungDamLuc;
    private bool daTrungDam;

    // Đoạn clip đang chạy ở máy này - để khỏi gọi Play lặp mỗi khung hình.
    private string clipDangChay = "";

    public override void Awake()
    {
        // Gắn sự kiện thủ công
        CurrentAnim.OnChange += OnCurrentAnimChanged;
        CurrentFlipX.OnChange += OnCurrentFlipXChanged;
        base.Awake();
    }

    private void Start()
    {
        startPos = transform.position;
        GetNewRandomTarget();

        // Đảm bảo ẩn dấu chấm than lúc đầu
        if (alertIndicator != null)
        {
            alertIndicator.SetActive(false);
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (CrimeManager.Instance != null)
        {
            CrimeManager.Instance.RegisterGuard(this);
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        if (CrimeManager.Instance != null)
        {
            CrimeManager.Instance.UnregisterGuard(this);
        }
    }

    // Hàm xử lý sự kiện khi SyncVar CurrentAnim thay đổi
    private void OnCurrentAnimChanged(string prev, string next, bool asServer)
    {
        if (animator != null && !string.IsNullOrEmpty(next))
        {
            animator.Play(next);
        }
    }

    // Hàm xử lý sự kiện khi SyncVar CurrentFlipX thay đổi
    private void OnCurrentFlipXChanged(bool prev, bool next, bool asServer)
    {
        var sr = GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            sr.flipX = next;
        }
    }

    /// <summary>
    /// Đồng bộ thay đổi animation clip và flip X theo 4 hướng DÙ đang có chạy hay không. 
    /// Chỉ đồng bộ khi giá trị khác trước để tối ưu hóa bandwidth và kích hoạt OnChange SyncVar.
    /// </summary>
    private void SyncAnim(string clipName, bool facingLeft)
    {
        // The SyncVars are written only on change, so steady walking sends nothing and fires no
        // OnChange.
        if (CurrentAnim.Value != clipName)
        {
            CurrentAnim.Value = clipName;
        }

        if (CurrentFlipX.Value != facingLeft)
        {
            CurrentFlipX.Value = facingLeft;
        }

        // Bổ sung: Ép play animation trực tiếp local để extern đạt độ lag cực thấp thao tác trên cả máy Host/Server
        if (animator != null && clipName != clipDangChay)
        {
            animator.Play(clipName);
            clipDangChay = clipName;
        }
        
        var sr = GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            sr.flipX = facingLeft;
        }
    }

    // ----- Walk và Idle đều chung 4 hướng: Left, Right, Up, Down -----
    private void SetWalkAnimation(Vector2 dir) => SyncAnimTheoHuong("Walk", dir);
    private void SetIdleAnimation(Vector2 dir) => SyncAnimTheoHuong("Idle", dir);

    private void SyncAnimTheoHuong(string loai, Vector2 dir)
    {
        // Vertical wins over horizontal. Example: dir (-0.9, 0.4) plays Up, not Left. Small x
        // values under 0.1 count as right.
        bool trai = dir.x < -0.1f;
        bool len  = dir.y > 0.3f;
        bool xuong= dir.y < -0.3f;

        if (len)   { SyncAnim(loai + "_Up", false); return; }
        if (xuong) { SyncAnim(loai + "_Down", false); return; }

        // Sang trái mà controller không có state Left thì lấy state Right + lật ngang.
        if (trai && CoState(loai + "_Left")) { SyncAnim(loai + "_Left", false); return; }
        // A leftward direction falls back to the Right clip flipped, and any other direction uses
        // Right unflipped.
        SyncAnim(loai + "_Right", trai);
    }

    private bool CoState(string ten)
    {
        return animator != null && animator.runtimeAnimatorController != null
            && animator.HasState(0, Animator.StringToHash(ten));
    }

    private void Update()
    {
        // Clients only display the synced position and animation. All movement and decisions run
        // on the server.
        if (!IsServerInitialized)
        {
            return; // Logic tuần tra/nhìn/đuổi/đấm chạy toàn bộ trên Server
        }

        // A punch in progress always runs to its end, even if the target stops being valid.
        if (mucTieu != null || dangDam)
        {
            DuoiVaDam();
        }
        else
        {
            PatrolLogic();
        }
    }

    // ------------------------------------------------------------
    // ĐUỔI & ĐẤM (chỉ Máy chủ)
    // Vẫn có NetworkObject nên FishNet tự đồng bộ vị trí ra tất cả máy - không cần RPC di chuyển.
    // Animation thì đồng bộ qua SyncVar CurrentAnim/CurrentFlipX nên máy nào cũng thấy đúng hướng đang đánh.
    // ------------------------------------------------------------
    private void DuoiVaDam()
    {
        if (dangDam)
        {
            if (!daTrungDam && Time.time >= trungDamLuc)
            {
                daTrungDam = true;
                TrungDam();
            }
            if (Time.time >= hetDam)
            {
                dangDam = false;
                mucTieu = null;
                // The guard pauses 1.5 s after a punch before patrolling again.
                waitTimer = 1.5f;     // quay lại tuần tra sau khi đánh xong
                SetIdleAnimation(facingDirection);
            }
            return;
        }

        // On a lost target or a timeout, the guard pauses 1 s. Then PatrolLogic picks a fresh
        // random target.
        if (!MucTieuConHopLe() || Time.time > hetDuoi)
        {
            mucTieu = null;
            waitTimer = 1f;
            SetIdleAnimation(facingDirection);
            return;
        }

        Vector2 viTri = transform.position;
        Vector2 viTriMucTieu = mucTieu.transform.position;
        Vector2 huong = viTriMucTieu - viTri;

        // Luôn ngó về phía mục tiêu
        if (huong.sqrMagnitude > 0.0001f)
        {
            facingDirection = huong.normalized;
        }

        if (huong.magnitude <= tamDam)
        {
            BatDauDam(huong);
            return;
        }

        transform.position = Vector2.MoveTowards(viTri, viTriMucTieu, tocDoLao * Time.deltaTime);
        SetWalkAnimation(facingDirection);
    }

    private bool MucTieuConHopLe()
    {
        if (mucTieu == null || !mucTieu.IsSpawned)
        {
            return false;
        }
        if (mucTieu.gameObject.scene != gameObject.scene)
        {
            return false;
        }
        // The chase is kept up to twice the start distance. With the defaults, a chase starts
        // within 5 and is dropped beyond 10.
        return Vector2.Distance(transform.position, mucTieu.transform.position) <= khoangLaoToi * 2f;
    }

    private void BatDauDam(Vector2 huong)
    {
        // Đấm theo hướng mục tiêu
        string clip;
        // The down punch is used only when the vertical offset is larger and the target is level
        // or below. A target above gets a sideways punch.
        if (Mathf.Abs(huong.x) < Mathf.Abs(huong.y) && huong.y <= 0f)
        {
            clip = "Punch_Down";
        }
        else
        {
            clip = huong.x < 0 ? "Punch_Left" : "Punch_Right";    // không có Punch_Up → mục tiêu ở trên thì đấm ngang
        }

        dangDam = true;
        daTrungDam = false;
        // The hit lands halfway through the animation. With thoiGianDam 0.5, that is 0.25 s after
        // the punch starts. daTrungDam makes sure it lands only once.
        trungDamLuc = Time.time + thoiGianDam * 0.5f;   // trúng ở giữa đòn đánh
        hetDam = Time.time + thoiGianDam;
        if (CoState(clip))
        {
            SyncAnim(clip, false);
        }
        else
        {
            SetIdleAnimation(facingDirection);          // animator không có đòn đánh → thôi
        }
    }

    private void TrungDam()
    {
        if (mucTieu == null || !mucTieu.IsSpawned)
        {
            return;
        }
        // The target can move during the wind-up, so the hit allows a bit more reach than the
        // punch trigger. With the defaults, the punch starts within 1 and still lands within 1.6.
        if (Vector2.Distance(transform.position, mucTieu.transform.position) > tamDam * 1.6f)
        {
            return;     // nó kịp chạy xa hồi nào rồi
        }

        // Caps the damage so the thief keeps at least 1 health. Example: with 10 health and
        // satThuongDam 15, the punch deals 9 and leaves 1. With 1 health the damage is 0, so no
        // hit is dealt.
        float satThuong = Mathf.Min(satThuongDam, mucTieu.CurrentHealth - 1f);
        if (satThuong <= 0f)
        {
            return;     // chỉ còn 1 sức khoẻ thì bảo vệ thôi, không đánh gục
        }

        mucTieu.ServerNhanDon(satThuong);
        if (mucTieu.Owner != null && mucTieu.Owner.IsValid)
        {
            mucTieu.TargetNotifyClient(mucTieu.Owner, $"Bảo vệ vườn cây đấm bạn một cú! -{satThuong:0} sức khoẻ.");
        }
    }

    private void PatrolLogic()
    {
        if (waitTimer > 0)
        {
            waitTimer -= Time.deltaTime;
            if (waitTimer <= 0) GetNewRandomTarget();
            return;
        }

        transform.position = Vector2.MoveTowards(transform.position, currentTarget, moveSpeed * Time.deltaTime);
        
        Vector2 dir = (currentTarget - (Vector2)transform.position).normalized;
        // On arrival the normalized vector is zero, so the previous facing is kept. This keeps the
        // vision cone pointing somewhere.
        if (dir != Vector2.zero)
        {
            facingDirection = dir;
        }

        // Arrival uses a 0.1 tolerance. Patrol then waits waitTimeAtTarget before choosing the
        // next point.
        if (Vector2.Distance(transform.position, currentTarget) < 0.1f)
        {
            waitTimer = waitTimeAtTarget;
            SetIdleAnimation(facingDirection);
        }
        else
        {
            SetWalkAnimation(facingDirection);
        }
    }

    private void GetNewRandomTarget()
    {
        // Tạo điểm 2D ngẫu nhiên bên trong vòng tròn phạm vi từ tâm ban đầu
        Vector2 randomOffset = Random.insideUnitCircle * patrolRadius;
        currentTarget = startPos + randomOffset;
    }

    /// <summary>
    /// Hàm kiểm tra tầm nhìn 2D: Có nhìn thấy mục tiêu không?
    /// </summary>
    public bool CanSeeTarget(Vector3 targetPos)
    {
        Vector2 dirToTarget = (Vector2)(targetPos - transform.position);
        float distToTarget = dirToTarget.magnitude;

        if (distToTarget > viewRadius) return false;

        float angle = Vector2.Angle(facingDirection, dirToTarget);
        // viewAngle is the full cone. With 90, the target must be within 45 degrees either side of
        // facingDirection.
        if (angle > viewAngle / 2f) return false;

        // Dùng Physics2D Raycast để kiểm tra xem có bị tường chắn không
        RaycastHit2D hit = Physics2D.Raycast(transform.position, dirToTarget.normalized, distToTarget, obstacleMask);
        if (hit.collider != null) return false;

        return true;
    }

    // Hàm called từ PlayerStats nếu bị Bảo vệ bắt trúng
    public void OnCatchThief(PlayerStats thief)
    {
        Debug.Log($"[GuardNPC] Da bat qua tang {thief.playerName.Value} an trom!");
        RpcShowAlert();

        // Xoay mặt về hướng tên trộm bị bắt, rồi xông tới đấm nếu còn ở gần
        facingDirection = (Vector2)(thief.transform.position - transform.position).normalized;
        waitTimer = 3f;
        SetIdleAnimation(facingDirection);

        // A guard already chasing or punching keeps its current target and ignores new catches.
        if (choPhepDam && mucTieu == null && !dangDam && thief != null
            && thief.gameObject.scene == gameObject.scene
            && Vector2.Distance(transform.position, thief.transform.position) <= khoangLaoToi)
        {
            mucTieu = thief;
            hetDuoi = Time.time + thoiGianDuoiToiDa;
            // Clears the 3 s pause set above so the chase begins on the next server frame. Without
            // a chase, the guard stands for 3 s before patrolling again.
            waitTimer = 0f;         // hết lượt đứng canh, lao đi ngay
        }
    }

    [ObserversRpc]
    private void RpcShowAlert()
    {
        if (alertIndicator != null)
        {
            alertIndicator.SetActive(true);
            // Each observer hides the indicator on its own timer after 2 s.
            Invoke(nameof(HideAlert), 2f);
        }
    }

    private void HideAlert()
    {
        if (alertIndicator != null)
        {
            alertIndicator.SetActive(false);
        }
    }
}
