using FishNet.Component.Transforming;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// FootballBall.cs — "trái bóng có vật lý":
///   bóng ngắn thì lăn ĐƯỢC, bóng dài thì lăn XA hơn, có ma sát làm nó dừng lại — tuỳ cú sút.
///
/// Đồng bộ bằng NetworkTransform, máy chủ cầm quyền tính vị trí.
/// </summary>
public class FootballBall : NetworkBehaviour
{
    [System.NonSerialized] public int pitchIndex;

    // ===== HOẠT ẢNH (tuỳ chọn) =====
    [Header("Hoạt ảnh (tuỳ chọn — để trống thì bóng vẫn chạy bình thường)")]
    [Tooltip("Animator của quả bóng. Chỉ cần 2 state: lúc lăn và lúc đứng yên.")]
    public Animator animator;
    [Tooltip("Tên state hoạt ảnh khi bóng ĐANG LĂN")] public string animLan = "Ball_Lan";
    [Tooltip("Tên state hoạt ảnh khi bóng ĐỨNG YÊN")] public string animDung = "Ball_Dung";

    /// <summary>
    /// Sync xuống client để client đổi hoạt ảnh.
    /// Dùng SyncVar (flag BẬT/TẮT) chứ không gửi tốc độ — client chỉ nhận một cờ đúng/sai, đủ để chọn
    /// "lăn" hay "đứng yên".
    /// </summary>
    public readonly SyncVar<bool> dangDiChuyen = new SyncVar<bool>(false);

    private Vector3 vanToc;
    private bool dangLan;
    private float nhipTiepTheo;
    private NetworkTransform nt;

    private static PlayerFootball[] buffer;
    private static float bufferTime;

    /// <summary>Server đặt lại bóng về giữa sân (đầu hiệp / bóng rớt khung thành).</summary>
    public void ServerDatLai(Vector3 viTri)
    {
        // Runs on the server only; clients receive the new position through NetworkTransform.
        if (!IsServerInitialized) return;
        transform.position = viTri;
        vanToc = Vector3.zero;
        // Clears touch cooldowns so none carry over into the new kickoff.
        lanChamCuoi.Clear();
        DatCoDiChuyen(false);
        if (nt == null) nt = GetComponent<NetworkTransform>();
        // Teleport makes the jump to the centre snap on clients instead of sliding across the
        // pitch.
        if (nt != null) nt.Teleport();
    }

    public void ServerChoLan(bool lan)
    {
        dangLan = lan;
        // Stopping leaves vanToc as it is; only ServerDatLai zeroes it, so resuming without a
        // reset continues the old motion.
        if (!lan) DatCoDiChuyen(false);
    }

    /// <summary>
    /// Server: sút vào bóng. `luc` 0..1 — sút nhẹ thì bóng ngắn, sút mạnh thì bóng xa.
    /// </summary>
    public void ServerSut(Vector3 huong, float luc, string nguoiSut)
    {
        if (!IsServerInitialized) return;
        // A near-zero direction has no usable normal, so the kick is ignored.
        if (huong.sqrMagnitude < 0.0001f) return;
        // Example: luc 0.5 gives Lerp(5, 14, 0.5) = 9.5 units/s. Values outside 0..1 are clamped
        // first.
        float tocSut = Mathf.Lerp(FootballConfig.SHOOT_MIN_SPEED, FootballConfig.SHOOT_MAX_SPEED,
                                  Mathf.Clamp01(luc));
        vanToc = huong.normalized * tocSut;
        DatCoDiChuyen(true);
        // The kicker gets a dribble cooldown from this moment, so DoChamBong does not push the
        // ball off the kicker's own foot straight after the shot.
        if (!string.IsNullOrEmpty(nguoiSut)) lanChamCuoi[nguoiSut] = Time.time;
    }

    public Vector3 ViTri => transform.position;

    private readonly Dictionary<string, float> lanChamCuoi = new Dictionary<string, float>();
    private string animHienTai = "";

    // ================= HOẠT ẢNH (Animator) =================

    void DatCoDiChuyen(bool giaTri)
    {
        if (!IsServerInitialized) return;
        // Writes only on a real change, so a false→true change, and with it the kick sound,
        // happens once per start of motion.
        if (dangDiChuyen.Value != giaTri) dangDiChuyen.Value = giaTri;
    }

    /// <summary>
    /// Đổi hoạt ảnh theo cờ dangDiChuyen (OnChange + OnStartClient). Có kiểm tra Animator.HasState()
    /// để tránh lỗi khi prefab chưa có state đúng tên.
    /// </summary>
    void ApDungHoatAnh()
    {
        if (animator == null) return;
        string mucTieu = dangDiChuyen.Value ? animLan : animDung;
        // animHienTai stops the same state being restarted from frame 0 on every call.
        if (string.IsNullOrEmpty(mucTieu) || mucTieu == animHienTai) return;
        // Checks layer 0 only; a missing state leaves the current animation running.
        if (!animator.HasState(0, Animator.StringToHash(mucTieu))) return;
        animHienTai = mucTieu;
        animator.Play(mucTieu);
    }

    public override void Awake()
    {
        base.Awake();
        // Subscribed in Awake so the handlers exist before the first synced value arrives.
        dangDiChuyen.OnChange += (cu, moi, laServer) => ApDungHoatAnh();
        // Tiếng sút bóng khi bóng bắt đầu lăn, phát tại vị trí quả bóng.
        dangDiChuyen.OnChange += (cu, moi, laServer) =>
        {
            if (laServer) return; // chỉ client mới nghe hiệu ứng đổi trạng thái
            if (moi && !cu) GameAudioManager.PlayAt("kick", transform.position, gameObject, 20f);
        };
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        ApDungHoatAnh(); // đồng bộ trạng thái đầu cho client vừa vào
    }

    private void Update()
    {
        if (!IsServerInitialized) return;
        if (Time.time < nhipTiepTheo) return;
        // Advances even while the ball is not rolling, so at most one step runs per BALL_TICK (25
        // per second) and never more than one per frame.
        nhipTiepTheo = Time.time + FootballConfig.BALL_TICK;

        if (!dangLan) return;

        FootballManager mgr = FootballManager.Instance;
        if (mgr == null) return;
        FootballPitch sanChu = mgr.LaySan(pitchIndex);
        if (sanChu == null) return;

        // Each step assumes exactly BALL_TICK has passed, not the real frame time.
        float dt = FootballConfig.BALL_TICK;

        // 1) Cầu thủ chạm bóng → đẩy bóng ra xa khỏi cầu thủ.
        DoChamBong(mgr, dt);

        // 2) Vật lý lăn: di chuyển theo vận tốc rồi giảm dần bởi ma sát — sút nhẹ thì lăn ngắn,
        //    sút mạnh thì lăn xa, cùng một quy tắc cho mọi cú sút.
        if (vanToc.sqrMagnitude > 0.0001f)
        {
            // The position moves with the velocity from before this step's friction.
            Vector3 ke = transform.position + vanToc * dt;
            // Ma sát: tốc độ giảm một lượng cố định mỗi giây (BALL_FRICTION), nên bóng nhanh hơn
            // phải đi XA hơn trước khi bị giảm hết tốc độ.
            float tocMoi = vanToc.magnitude - FootballConfig.BALL_FRICTION * dt;
            // Example: a 14 units/s shot loses 0.064 per step and stops after about 8.7 s and
            // roughly 61 units; a 5 units/s shot stops after roughly 8 units.
            if (tocMoi < FootballConfig.BALL_STOP_SPEED) tocMoi = 0f;
            vanToc = tocMoi <= 0f ? Vector3.zero : vanToc.normalized * tocMoi;
            // The pitch may change both the new position and the velocity before the position is
            // applied.
            vanToc = sanChu.GiuTrongSan(ref ke, vanToc);
            transform.position = ke;
        }

        DatCoDiChuyen(vanToc.sqrMagnitude > 0.0001f);

        // 3) Bóng vào khung thành? → báo bàn thắng cho đội tấn công.
        int khung = sanChu.KhungThanhChua(transform.position);
        if (khung >= 0)
        {
            int phongThu = sanChu.DoiPhongThuKhung(khung);
            // Sides are 0 and 1, so the team that scores is the one not defending this goal.
            mgr.ServerBaoBanThang(pitchIndex, 1 - phongThu);
        }
    }

    private void DoChamBong(FootballManager mgr, float dt)
    {
        // The list is static and shared by every ball. Players who join are only seen after the
        // next refresh, at most 0.5 s later.
        if (buffer == null || Time.time - bufferTime > 0.5f)
        {
            buffer = FindObjectsByType<PlayerFootball>(FindObjectsSortMode.None);
            bufferTime = Time.time;
        }
        if (buffer == null) return;
        Vector3 viBong = transform.position;
        for (int i = 0; i < buffer.Length; i++)
        {
            PlayerFootball pf = buffer[i];
            if (pf == null) continue;
            // Players on another pitch or with a negative side take no part.
            if (pf.pitchIndex.Value != pitchIndex || pf.side.Value < 0) continue;
            // Vector2 distance ignores z, so only the ground-plane gap counts.
            if (Vector2.Distance(pf.transform.position, viBong) > FootballConfig.TOUCH_RADIUS) continue;

            string user = pf.User;
            if (lanChamCuoi.TryGetValue(user, out float lan) && Time.time - lan < FootballConfig.DRIBBLE_COOLDOWN)
                continue;
            lanChamCuoi[user] = Time.time;

            Vector3 huong = viBong - pf.transform.position;
            if (huong.sqrMagnitude < 0.0001f) huong = Vector3.right;
            // A touch replaces the velocity outright, including any shot speed, with DRIBBLE_SPEED
            // away from the player.
            vanToc = huong.normalized * FootballConfig.DRIBBLE_SPEED;
            mgr.ServerBaoChamBong(pitchIndex, user, pf.side.Value);
            // Only the first player in range touches per step; the list is unsorted, so which one
            // wins is not fixed.
            break;
        }
    }
}
