using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using FishNet.Object;
using FishNet.Object.Synchronizing;

public class PlayerController : NetworkBehaviour
{
    // --- ĐỒNG ĐỘI TRÁNH VA NHAU ---
    // Va chạm vật lý giữa collider của các nhân vật với nhau bị bỏ qua qua Physics2D.IgnoreCollision.
    private static readonly List<PlayerController> allPlayers = new List<PlayerController>();
    private Collider2D[] myColliders;
    // --- TỐC ĐỘ: do SkillManager quản lý ---
    private float currentMoveSpeed;

    [Header("Tốc độ di chuyển")]
    [SerializeField] private float baseMoveSpeed = 5f;

    private Rigidbody2D rb;
    private Vector2 moveInput;
    private Animator anim;
    private string currentAnimState;
    private string lastDirection = "Down";

    // ANIMATION ĐỒNG BỘ QUA MẠNG. Owner gửi lên state mình vừa Play, các client khác nhận về
    // và tự Play theo.
    [HideInInspector]
    public readonly SyncVar<string> networkAnimState = new SyncVar<string>("Idle_Down");

    private PlayerStats kdStats;   // null nếu chưa có

    [Header("Hoạt ảnh khoe của bộ đồ")]
    [Tooltip("Đứng yên bao nhiêu giây thì nhân vật bắt đầu diễn hoạt ảnh khoe của bộ đồ. Bộ đồ nào không có hoạt ảnh khoe thì bỏ qua hoàn toàn.")]
    public float giayChoDenKhiKhoe = 4f;
    private float giayDungYen = 0f;
    private OutfitVisualController boDo;      // xin hoạt ảnh khoe của bộ đồ đang mặc

    // Khi bị khóa, Update không đọc đầu vào, nhân vật đứng yên ở tư thế Idle đúng hướng cũ.
    private bool khoaDiChuyen = false;

    // State animation mà nhân vật này vừa Play trên máy cục bộ.
    public string TrangThaiAnimCucBo
    {
        get
        {
            return currentAnimState;
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Footstep audio is added only for the owner, while the dust effect below is added for
        // every player.
        if (base.IsOwner && GetComponent<PlayerFootstepAudio>() == null)
        {
            gameObject.AddComponent<PlayerFootstepAudio>();
        }

        anim = GetComponent<Animator>();

        // Mỗi người chơi thấy hoạt ảnh của mọi người chơi khác, không chỉ của chính mình.
        networkAnimState.OnChange += OnAnimStateChanged;

        RegisterAndIgnorePlayerCollisions();

        if (GetComponent<FootstepDustEffect>() == null)
        {
            gameObject.AddComponent<FootstepDustEffect>();
        }

        // Tự thêm các hiệu ứng hình ảnh (không cần dán sẵn trên prefab), bỏ qua khi chạy batch mode.
        if (!Application.isBatchMode && GetComponent<ThuCuoiVisual>() == null)
        {
            gameObject.AddComponent<ThuCuoiVisual>();
        }

        if (!Application.isBatchMode && GetComponent<BongBayVisual>() == null)
        {
            gameObject.AddComponent<BongBayVisual>();
        }

        if (!Application.isBatchMode && GetComponent<CoCamTayVisual>() == null)
        {
            gameObject.AddComponent<CoCamTayVisual>();
        }

        if (!Application.isBatchMode && GetComponent<ThoDatVisual>() == null)
        {
            gameObject.AddComponent<ThoDatVisual>();
        }

        if (!Application.isBatchMode && GetComponent<CamTuyetVisual>() == null)
        {
            gameObject.AddComponent<CamTuyetVisual>();
        }

        if (!Application.isBatchMode && GetComponent<BiNgoVe>() == null)
        {
            gameObject.AddComponent<BiNgoVe>();
        }

        if (!Application.isBatchMode && GetComponent<SuuTamVisual>() == null)
        {
            gameObject.AddComponent<SuuTamVisual>();
        }

        if (!Application.isBatchMode && GetComponent<SieuCapVisual>() == null)
        {
            gameObject.AddComponent<SieuCapVisual>();
        }

        if (!base.IsOwner)
        {
            Rigidbody2D remoteRb = GetComponent<Rigidbody2D>();
            // Kinematic so local physics forces never push a player this client doesn't own.
            if (remoteRb != null) remoteRb.bodyType = RigidbodyType2D.Kinematic;

            // Disabling stops Update and FixedUpdate on copies this client doesn't own, but the
            // SyncVar callback hooked above still fires, so remote animations keep updating.
            enabled = false;

            // Plays the state that was synced before the callback was hooked, which would
            // otherwise not show until the next change.
            if (anim != null && !string.IsNullOrEmpty(networkAnimState.Value))
            {
                anim.Play(networkAnimState.Value);
            }
            return;
        }

        // Tự thêm Rigidbody2D nếu prefab thiếu.
        rb = GetComponent<Rigidbody2D>();
        if (rb == null)
        {
            rb = gameObject.AddComponent<Rigidbody2D>();
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
        }
        else
        {
            // Không trọng lực, không xoay.
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
        }

        // Auto set interpolation for smooth visual
        rb.interpolation = RigidbodyInterpolation2D.Interpolate;

        // Speed is computed once here and only changes when UpdateMovementSpeed is called again.
        UpdateMovementSpeed();
        UpdateAnimations();
    }

    // Bỏ qua va chạm vật lý giữa collider của nhân vật này với collider của mọi nhân vật đã đăng ký.
    private void RegisterAndIgnorePlayerCollisions()
    {
        // Passing true includes inactive child colliders, so they are ignored too once enabled.
        myColliders = GetComponentsInChildren<Collider2D>(true);

        // The list is static and outlives destroyed players; Unity's overloaded == reports those
        // as null, so they are purged before use.
        allPlayers.RemoveAll((PlayerController p) => p == null);

        foreach (PlayerController other in allPlayers)
        {
            if (other == null || other == this || other.myColliders == null) continue;
            IgnoreBetween(myColliders, other.myColliders);
        }

        // Guards against a duplicate entry if OnStartClient runs again on this object.
        if (!allPlayers.Contains(this)) allPlayers.Add(this);
    }

    private static void IgnoreBetween(Collider2D[] a, Collider2D[] b)
    {
        foreach (Collider2D ca in a)
        {
            if (ca == null) continue;
            foreach (Collider2D cb in b)
            {
                if (cb == null) continue;
                Physics2D.IgnoreCollision(ca, cb, true);
            }
        }
    }

    private void OnDestroy()
    {
        networkAnimState.OnChange -= OnAnimStateChanged;
        // Removing here keeps the static list from holding this player after destruction.
        allPlayers.Remove(this);
    }

    // Owner đã tự Play rồi, nên chỉ non-owner Play theo.
    private void OnAnimStateChanged(string prev, string next, bool asServer)
    {
        // The owner has already played this state locally; replaying it would restart the clip.
        if (base.IsOwner || anim == null || string.IsNullOrEmpty(next)) return;
        anim.Play(next);
    }

    void Update()
    {
        if (!base.IsOwner) return;

        // Đang bị khóa di chuyển: giữ nhân vật đứng yên, chỉ chuyển sang tư thế Idle đúng hướng cũ.
        if (khoaDiChuyen)
        {
            moveInput = Vector2.zero;
            PlayAnimation("Idle_" + lastDirection);
            return;
        }

        // Kiểm tra nếu người chơi đang gõ chat, không cho di chuyển
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
        {
            if (EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() != null ||
                EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null)
            {
                moveInput = Vector2.zero;
                PlayAnimation("Idle_" + lastDirection);
                return;
            }
        }

        // Bot kiểm thử chiếm quyền lệnh di chuyển khi bật.
        if (BotCauHinh.Bat)
        {
            moveInput = BotDieuKhien.Huong;
        }
        // Đọc trục từ PlayerInput (Mouse) nếu có
        else if (PlayerInput.Instance != null)
        {
            // Truyền vị trí hiện tại của Rigidbody
            Vector2 vitriHienTai = rb != null ? rb.position : (Vector2)transform.position;
            moveInput = PlayerInput.Instance.GetMoveDirection(vitriHienTai);
        }
        else
        {
            // Fallback nếu không có PlayerInput
            moveInput.x = Input.GetAxisRaw("Horizontal");
            moveInput.y = Input.GetAxisRaw("Vertical");
        }

        // KetDuyenDiTheo có thể ghi đè moveInput, tính từ vị trí hiện tại.
        if (kdStats == null) kdStats = GetComponent<PlayerStats>();
        // Runs after the input source is chosen so it can override player, mouse or bot input
        // alike.
        KetDuyenDiTheo.XuLy(kdStats, rb != null ? rb.position : (Vector2)transform.position,
            ref moveInput);

        UpdateAnimations();
    }

    void FixedUpdate()
    {
        // CHỈ OWNER TÍNH DI CHUYỂN.
        if (!base.IsOwner) return;

        if (rb != null)
        {
            if (kdStats == null) kdStats = GetComponent<PlayerStats>();

            Vector2 chot;
            // A forced position wins over normal movement for this physics step.
            if (KetDuyenDiTheo.ViTriCong(kdStats, out chot))
            {
                rb.position = chot;
                return;
            }

            Vector2 nhay;
            if (KetDuyenDiTheo.CanNhay(kdStats, rb.position, out nhay))
            {
                rb.position = nhay;
                return;
            }

            // Normalized so diagonal input isn't faster. Example: base 5, Swiftness total 0.2
            // gives 6; mount speed 0.5 gives factor 1.5, so 9 units/s, or 0.18 per step at a 0.02
            // s fixed step.
            rb.MovePosition(rb.position + moveInput.normalized * currentMoveSpeed
                                 * HeSoThuCuoi() * Time.fixedDeltaTime);
        }
    }

    // Hệ số tốc độ khi đang cưỡi thú (giới hạn phần cộng thêm trong khoảng 0..2).
    private float HeSoThuCuoi()
    {
        if (kdStats == null) kdStats = GetComponent<PlayerStats>();
        if (kdStats == null || !kdStats.dangCuoi.Value || string.IsNullOrEmpty(kdStats.thuCuoiId.Value)) return 1f;

        if (DaKham.TatThuCuoi(kdStats)) return 1f;
        // The clamp keeps the factor between 1 and 3, even for a negative or oversized mount
        // speed.
        return 1f + Mathf.Clamp(kdStats.thuCuoiTocDo.Value, 0f, 2f);
    }

    private void UpdateAnimations()
    {
        if (anim == null) return;

        // A squared threshold of 0.001 means input shorter than about 0.032 counts as standing
        // still.
        if (moveInput.sqrMagnitude > 0.001f)
        {
            // Equal x and y, as on an exact diagonal, resolve to Up or Down.
            if (Mathf.Abs(moveInput.y) >= Mathf.Abs(moveInput.x))
            {
                if (moveInput.y > 0)
                {
                    PlayAnimation("Walk_Up");
                    lastDirection = "Up";
                }
                else
                {
                    PlayAnimation("Walk_Down");
                    lastDirection = "Down";
                }
            }
            else
            {
                if (moveInput.x > 0)
                {
                    PlayAnimation("Walk_Right");
                    lastDirection = "Right";
                }
                else
                {
                    PlayAnimation("Walk_Left");
                    lastDirection = "Left";
                }
            }

            // Any movement restarts the idle countdown.
            giayDungYen = 0f;
            return;
        }

        // Đứng yên: đếm thời gian, đủ lâu thì xin hoạt ảnh khoe của bộ đồ đang mặc.
        giayDungYen += Time.deltaTime;
        // An outfit without a show-off animation returns an empty name, so the directional Idle
        // plays instead.
        string animKhoe = (giayDungYen >= giayChoDenKhiKhoe) ? TenAnimKhoeCuaBoDo() : "";
        PlayAnimation(!string.IsNullOrEmpty(animKhoe) ? animKhoe : "Idle_" + lastDirection);
    }

    // Cho phần khác biết nhân vật đã đứng yên bao lâu: đọc thẳng biến đã theo dõi sẵn ở trên.
    public float GiayDungYen
    {
        get
        {
            return giayDungYen;
        }
    }

    private string TenAnimKhoeCuaBoDo()
    {
        if (boDo == null) boDo = GetComponent<OutfitVisualController>();
        if (boDo == null) return "";
        return boDo.TenAnimKhoe();
    }

    private void PlayAnimation(string stateName)
    {
        // Sends the ServerRpc only when the state changes, not every frame.
        if (currentAnimState == stateName) return;

        anim.Play(stateName);
        currentAnimState = stateName;
        CmdSyncAnimation(stateName);
    }

    // Owner báo state mình vừa Play lên server, server ghi vào SyncVar để phát xuống mọi client.
    [ServerRpc]
    private void CmdSyncAnimation(string stateName)
    {
        networkAnimState.Value = stateName;
    }

    /// <summary>
    /// Nhân vật đang bị khóa di chuyển hay không.
    /// </summary>
    public bool DangBiKhoa => khoaDiChuyen;

    /// <summary>
    /// Khóa hoặc mở khóa di chuyển. Khi khóa, nhân vật dừng ngay và chuyển sang tư thế Idle.
    /// </summary>
    public void DatKhoaDiChuyen(bool khoa)
    {
        khoaDiChuyen = khoa;
        if (khoa)
        {
            moveInput = Vector2.zero;
            PlayAnimation("Idle_" + lastDirection);
        }
    }

    private void OnDisable()
    {
        // Disabling always clears the lock, so the component is unlocked when enabled again.
        khoaDiChuyen = false;
    }

    public void UpdateMovementSpeed()
    {
        // Tốc độ theo tổng hiệu ứng của kỹ năng Swiftness
        if (SkillManager.Instance != null)
        {
            SkillManager.Skill speedSkill = SkillManager.Instance.GetSkill("Swiftness");
            if (speedSkill != null)
            {
                // Example: base 5 with a total effect of 0.3 gives 6.5.
                currentMoveSpeed = baseMoveSpeed * (1f + speedSkill.GetTotalEffect());
                return;
            }
        }
        currentMoveSpeed = baseMoveSpeed;
    }
}
