/*
 * Runs the server side of a multiplayer last-survivor match as one persistent singleton. Players
 * queue through ServerDangKy, and a phase machine driven from Update moves through countdown,
 * preparation, fighting, results and cleanup, ticking at most every 0.05 s and only while a
 * FishNet server is running. Starting a match takes eligible accounts off the front of the queue,
 * builds a seeded chest and monster layout, charges the entry fee and deals ultimate-skill choices
 * plus a match-wide event. During the fight, attacks, skills and ultimates become SVVetDanh hit
 * shapes that ApVet resolves at once or that wait in donCho, and all damage to players goes
 * through TruMau, which handles shields, revives and death. Per-account state lives in dangDau and
 * the network fighters in hinh, and clients hear about everything only through PlayerSurvival and
 * SurvivalFighter calls.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

/// Trọng tài trận Sương Quên. Có mặt ở mọi scene (DontDestroyOnLoad).
public class SurvivalMatchManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance; later copies destroy themselves, and OnDestroy clears it
    /// only while it still points here, so callers null-check it before use.
    /// </summary>
    public static SurvivalMatchManager Instance { get; private set; }

    /// <summary>
    /// Prefabs spawned at match start; TaoQuai skips a null prefab and despawns any instance that
    /// lacks a SurvivalMonster component.
    /// </summary>
    [Header("Prefab")]
    [Tooltip("Prefab nhân vật trong trận (cần SurvivalFighter + NetworkObject + NetworkTransform).")]
    public GameObject nhanVatPrefab;
    [Tooltip("Prefab quái lang thang và trùm khu (cần SurvivalMonster + NetworkObject).")]
    public GameObject quaiPrefab;
    public GameObject trumPrefab;

    /// <summary>
    /// Podium items exist only for ranks 1 to 3; HaoRaldavexTheoHang returns null for every other
    /// rank.
    /// </summary>
    [Header("Hào raldavex CÓ HẠN cho bục trao giải")]
    [Tooltip("Chỉ ba hạng đầu mới có. Đã gỡ khỏi Hộp Hào Raldavex và chặn ở tool tạo hộp (ItemData.LaQuaBangXepHang), nên chạy lại tool cũng không lọt vào hộp.")]
    [Label("Hạng nhất")] public ItemData hqHangNhat;
    [Label("Hạng nhì")] public ItemData hqHangNhi;
    [Label("Hạng ba")] public ItemData hqHangBa;

    /// <summary>
    /// SoNgayHaoRaldavex returns hqNgayHangNhat for rank 1 and hqNgayHangNhiBa for any other rank,
    /// so an unexpected rank such as 0 or 7 also gets the second value.
    /// </summary>
    [Tooltip("Dùng được bao nhiêu NGÀY GAME (1 ngày game = 6 giờ thật, đúng một kỳ chốt bảng).")]
    [Label("Số ngày game — hạng nhất")]
    [Min(0f)]
    public int hqNgayHangNhat = 2;
    [Label("Số ngày game — hạng nhì/ba")]
    [Min(0f)]
    public int hqNgayHangNhiBa = 1;

    /// Số ngày GAME hào raldavex của người xếp hạng.
    public int SoNgayHaoRaldavex(int hang) => hang == 1 ? hqNgayHangNhat : hqNgayHangNhiBa;

    /// Hào raldavex tương ứng một hạng (1, 2, 3); hạng khác → null.
    public ItemData HaoRaldavexTheoHang(int hang) => hang == 1 ? hqHangNhat : hang == 2 ? hqHangNhi : hang == 3 ? hqHangBa : null;
    /// <summary>
    /// Coin payouts per rank bracket as labelled: ranks 1, 2 and 3, then 4 to 10, 11 to 30, and a
    /// flat amount for anyone who took part.
    /// </summary>
    [Header("Phần thưởng cuối NGÀY GAME — chỉnh thoải mái")]
    [Label("Hạng nhất")] public int xuHangNhat = 150000;
    [Label("Hạng nhì")] public int xuHangNhi = 100000;
    [Label("Hạng ba")] public int xuHangBa = 75000;
    [Label("Hạng 4-10")] public int xuHang4Den10 = 45000;
    [Label("Hạng 11-30")] public int xuHang11Den30 = 15000;
    [Label("Có tham gia")] public int xuThamGia = 3000;
    #region Trạng thái trận

    /// <summary>
    /// Only DoiPha changes the phase; it starts at Cho, so a fresh manager waits for registrations.
    /// </summary>
    public SVPhaTran Pha { get; private set; } = SVPhaTran.Cho;
    /// <summary>
    /// GiayConLai clamps hetPha minus Time.time at zero; phases entered with 0 seconds expire at
    /// once, which is harmless because NhipCho never reads the timer.
    /// </summary>
    private float hetPha;                 // thời điểm hết pha hiện tại (Time.time)
    /// <summary>
    /// Set when preparation ends; NhipDangDau measures fog rounds, supply drops and boss revival
    /// from it, and ServerChonTK allows a late card pick for 5 seconds after it.
    /// </summary>
    private float batDauTran;             // Time.time lúc pha đánh nhau bắt đầu
    /// <summary>
    /// Feeds the seed in BatDauTran (soTran * 7919 + frame count), so two matches started on the
    /// same frame count still get different layouts.
    /// </summary>
    private int soTran;                   // đếm số trận, thêm vào seed để mỗi trận map một kiểu

    /// <summary>
    /// Update returns until Time.time passes this, limiting the simulation to one tick per 0.05 s.
    /// </summary>
    private float hetNhip;                // dồn nhịp mô phỏng
    /// <summary>
    /// NhipGuiSuc sends health, mp and rage packets at most every 0.2 s.
    /// </summary>
    private float hetGuiSuc;              // phát sức khoẻ cho người chơi
    /// <summary>
    /// The training-only bag resend in NhipThucTinh flushes tuiCanGui at most every 0.5 s.
    /// </summary>
    private float hetGuiTuiLuyen;         // gộp gửi túi khi có món luyện dưới bậc

    /// <summary>
    /// When 120 zones are active, TaoVung drops the oldest one before adding a new one.
    /// </summary>
    private const int VUNG_TOI_DA = 120;
    /// <summary>
    /// Public so other code can use the same spacing; TaoGaiBang also sends GAI_BANG_GIAY to
    /// clients as the effect duration.
    /// </summary>
    public const float GAI_BANG_KHOANG = 0.9f;   // khoảng cách giữa hai cái
    public const float GAI_BANG_GIAY = 2f;     // mỗi cái sống bấy nhiêu
    /// <summary>
    /// Hidden mines expire after 20 s; the 1-unit trigger radius is added to each target's own hit
    /// radius in CoKeDichGan.
    /// </summary>
    private const float MIN_AN_GIAY = 20f;
    private const float MIN_AN_TAM = 1f;
    /// <summary>
    /// TaoTrieuHoi returns null instead of creating a summon once 40 are alive.
    /// </summary>
    private const int TRIEU_HOI_TOI_DA = 40;

    /// <summary>
    /// Drawn in ChiaTheTuyetKy and reset in DonSachTran; it changes rage gain (CuongNo), training
    /// gain (DemLuyen), lifesteal (TrangMau) and monster strength and loot (QuaiCuong).
    /// </summary>
    private SVBienCo bienCo = SVBienCo.Khong;
    /// <summary>
    /// Makes NhipGuiTheTK push the card choices only once per preparation phase.
    /// </summary>
    private bool daGuiTheTK;
    /// <summary>
    /// Throttles summon batches to one per 0.1 s; TaoTrieuHoi zeroes it so a new summon reaches
    /// clients on the next tick.
    /// </summary>
    private float hetGuiTrieuHoi;
    /// <summary>
    /// Target radius of the current fog shrink; tamBoKe is its target centre and batDauCo the start
    /// of the 25-second shrink.
    /// </summary>
    private float banKinhBoKe;
    private float batDauCo;
    /// <summary>
    /// Index of the next entry in SurvivalConfig.GIAY_TIEP_TE still to drop; once it reaches the
    /// array length no more supply drops fall.
    /// </summary>
    private int soTiepTeDaTha;
    /// <summary>
    /// Boss revival happens once per match; DonTheGioi resets the flag.
    /// </summary>
    private bool daHoiSinhTrum;
    /// <summary>
    /// Match-state packets go out at most every 0.5 s in every phase.
    /// </summary>
    private float hetGuiTrangThai;

    /// <summary>
    /// Placed traps; each expires 45 s after placement and is removed after catching one player.
    /// </summary>
    private readonly List<Bay> bayTroi = new List<Bay>();
    /// <summary>
    /// Cooldown end per ghost account for ServerHonDatBom; like the other account-keyed maps it
    /// ignores letter case, so two spellings of one account share an entry.
    /// </summary>
    private readonly Dictionary<string, float> hetHoiBomHon = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused buffer so DonSachTran walks a copy of the account keys while calling out to
    /// PlayerSurvival.
    /// </summary>
    private readonly List<string> tmpKhoa = new List<string>();
    /// <summary>
    /// Per-attacker throttle that limits the lifesteal effect message to one per 0.25 s.
    /// </summary>
    private readonly Dictionary<string, float> hetHutMauFx = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flushed by NhipThucTinh every 0.5 s; an account is taken out early when a tier-up already
    /// sent its bag.
    /// </summary>
    private readonly HashSet<string> tuiCanGui = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);   // túi cần gửi lại (luyện chưa lên bậc)
    /// <summary>
    /// Entries stay until DonThucTinh clears the whole map at world reset.
    /// </summary>
    private readonly Dictionary<SurvivalMonster, Vector2> bangQuai = new Dictionary<SurvivalMonster, Vector2>();   // x = số đòn băng, y = hạn đếm
    /// <summary>
    /// Active area effects, ticked by NhipVung from the end of the list backwards.
    /// </summary>
    private readonly List<SVVung> vungDong = new List<SVVung>();
    /// <summary>
    /// Zone ids start at 1 and keep counting across matches; summon and drop ids follow the same
    /// pattern, though idDoRoiKe is reset per world.
    /// </summary>
    private int idVungKe = 1;
    private readonly List<GaiBang> gaiBang = new List<GaiBang>();
    private readonly List<MinAn> minAn = new List<MinAn>();
    private readonly List<SVTrieuHoi> trieuHoi = new List<SVTrieuHoi>();
    private int idTrieuHoiKe = 1;
    private readonly List<Ruong> ruong = new List<Ruong>();
    private readonly List<DoRoi> doRoi = new List<DoRoi>();
    /// <summary>
    /// Every spawned monster and boss, dead ones included (loops check DaChet); only DonTheGioi
    /// empties it.
    /// </summary>
    private readonly List<SurvivalMonster> quai = new List<SurvivalMonster>();
    private int idDoRoiKe = 1;
    /// <summary>
    /// Delayed hits; NhipDonCho resolves each through ApVet once Time.time reaches its thoiDiem.
    /// </summary>
    private readonly List<DonCho> donCho = new List<DonCho>();
    /// <summary>
    /// -1 before the first fog round; NhipSuong only ever raises it.
    /// </summary>
    private int vongHienTai = -1;
    private Vector2 tamBo = SurvivalConfig.TAM_BAN_DO;
    /// <summary>
    /// 96 is larger than the 48-unit half-width used to place chests and monsters, so before the
    /// first round nothing placed on the map is outside the ring.
    /// </summary>
    private float banKinhBo = 96f;
    private Vector2 tamBoKe = SurvivalConfig.TAM_BAN_DO;
    /// <summary>
    /// Last time fog stripped a gem from each account; TuocMotVienDa compares against the round's
    /// giayTuocDa.
    /// </summary>
    private readonly Dictionary<string, float> mocTuocDa = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
    #endregion

    #region Đăng ký trận

    /// <summary>
    /// BatDauTran takes entries from the front, at most NGUOI_TOI_DA of them, so the order of
    /// registration decides who plays first.
    /// </summary>
    private readonly List<string> hangCho = new List<string>();      // Đăng ký xếp thứ tự ở đây, CHƯA vào trận
    /// <summary>
    /// Holds only the current match; dead players stay in it with daChet set so results and rank
    /// still include them.
    /// </summary>
    private readonly Dictionary<string, SVNguoiChoi> dangDau = new Dictionary<string, SVNguoiChoi>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled through DangKyHinh; most routines treat a missing fighter as a reason to skip that
    /// player.
    /// </summary>
    private readonly Dictionary<string, SurvivalFighter> hinh = new Dictionary<string, SurvivalFighter>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Enforces one instance; DontDestroyOnLoad only works on root objects in Unity, so the object
    /// is unparented first.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Returns the message to show; an empty account gets "" and the checks run in order: already
    /// fighting, already queued, queue full, then the account is appended.
    /// </summary>
    public string ServerDangKy(string taiKhoan)
    {
        if (string.IsNullOrEmpty(taiKhoan)) return "";
        if (dangDau.ContainsKey(taiKhoan)) return "Bạn đang ở trong trận rồi!";
        // DangCho and this check use List.Contains with default string equality, so the queue
        // compares accounts case-sensitively while dangDau does not.
        if (hangCho.Contains(taiKhoan)) return $"Bạn đã đăng ký rồi. Đang chờ: {hangCho.Count}/3 người.";
        if (hangCho.Count >= SurvivalConfig.NGUOI_TOI_DA) return "Hàng chờ đã đầy, thử lại sau vài phút.";
        hangCho.Add(taiKhoan);
        // Đủ người thì đếm ngược luôn
        if (Pha == SVPhaTran.Cho && hangCho.Count >= SurvivalConfig.NGUOI_TOI_THIEU)
        {
            // Reaching the minimum starts the countdown only from Cho; in any other phase the new
            // entry waits and NhipCho starts the countdown once the phase returns to Cho.
            DoiPha(SVPhaTran.DemNguoc, SurvivalConfig.GIAY_DEM_NGUOC);
            return "Đủ người! Trận bắt đầu sau 60 giây.";
        }
        if (Pha != SVPhaTran.Cho) return $"Đang có trận chạy — bạn được xếp cho trận sau. Đang chờ: {hangCho.Count} người.";
        return "Đã đăng ký. Cần 3 người mới mở được " +
               $"(hiện có {hangCho.Count}).";
    }

    /// <summary>
    /// Removing the entry can push the queue below the minimum during the countdown, which drops
    /// the phase back to Cho.
    /// </summary>
    public string ServerHuyDangKy(string taiKhoan)
    {
        if (string.IsNullOrEmpty(taiKhoan)) return "";
        if (!hangCho.Remove(taiKhoan)) return "Bạn chưa đăng ký.";
        // Rớt về dưới ngưỡng thì huỷ đếm, chờ thêm người
        if (Pha == SVPhaTran.DemNguoc && hangCho.Count < SurvivalConfig.NGUOI_TOI_THIEU)
        {
            DoiPha(SVPhaTran.Cho, 0f);
            return "Đã huỷ đăng ký. Không đủ người nên trận bị hoãn.";
        }
        return "Đã huỷ đăng ký.";
    }

    public bool DangCho(string taiKhoan) => hangCho.Contains(taiKhoan);
    /// <summary>
    /// Uses dangDau, so it stays true for dead players until cleanup.
    /// </summary>
    public bool DangTrongTran(string taiKhoan) => dangDau.ContainsKey(taiKhoan);
    public int SoNguoiCho => hangCho.Count;

    #endregion

    #region Vòng lặp chính

    /// <summary>
    /// Only the running server simulates; clients receive the results through PlayerSurvival and
    /// SurvivalFighter calls.
    /// </summary>
    private void Update()
    {
        // Chỉ máy chủ mới được mô phỏng; client chỉ nhận trạng thái
        if (!InstanceFinder.IsServerStarted) return;

        // Nhịp 20/giây thay vì mỗi khung hình
        const float BUOC_NHIP = 0.05f;
        if (Time.time < hetNhip) return;
        // The next tick is scheduled from now, not from the old deadline, so a slow frame delays
        // later ticks rather than running several; each tick still advances by the fixed 0.05.
        hetNhip = Time.time + BUOC_NHIP;

        switch (Pha)
        {
            case SVPhaTran.Cho: NhipCho(); break;
            case SVPhaTran.DemNguoc: NhipDemNguoc(); break;
            case SVPhaTran.ChuanBi: NhipChuanBi(); break;
            case SVPhaTran.DangDau: NhipDangDau(BUOC_NHIP); break;
            case SVPhaTran.KetThuc: NhipKetThuc(); break;
            case SVPhaTran.DonDep: NhipDonDep(); break;
        }
        // Called after every phase handler; the 0.5-second throttle lives inside GuiTrangThaiTran.
        GuiTrangThaiTran();
    }

    private void DoiPha(SVPhaTran p, float giay)
    {
        // hetPha is measured from the moment of the change, so every phase gets its full length
        // regardless of how late the tick ran.
        Pha = p;
        hetPha = Time.time + giay;
    }

    private float GiayConLai() => Mathf.Max(0f, hetPha - Time.time);

    private void NhipCho()
    {
        // Starts the countdown for entries that registered while a match was running, because
        // ServerDangKy only starts it from Cho.
        if (hangCho.Count >= SurvivalConfig.NGUOI_TOI_THIEU)
        {
            DoiPha(SVPhaTran.DemNguoc, SurvivalConfig.GIAY_DEM_NGUOC);
        }
    }

    private void NhipDemNguoc()
    {
        // The queue can shrink through ServerHuyDangKy during the countdown; falling below the
        // minimum cancels it.
        if (hangCho.Count < SurvivalConfig.NGUOI_TOI_THIEU)
        {
            DoiPha(SVPhaTran.Cho, 0f);
            return;
        }
        if (GiayConLai() > 0f) return;
        BatDauTran();
    }

    private void NhipChuanBi()
    {
        // Cards are pushed once GiayConLai drops to 18.5 s; the rest of preparation is the window
        // to choose.
        NhipGuiTheTK();
        if (GiayConLai() > 0f) return;
        // Set before DoiPha so the elapsed time used for fog, supply drops and bosses starts at
        // zero.
        batDauTran = Time.time;
        DoiPha(SVPhaTran.DangDau, SurvivalConfig.GIAY_MOT_TRAN);
        BaoChoMoiNguoi("Trận bắt đầu! Đi nhặt đồ đi.");
        // Anyone who did not pick gets a card chosen now, and the match event is announced.
        ChotTheTuyetKy();
    }

    private void NhipDangDau(float buoc)
    {
        // Elapsed fight time; NhipSuong, NhipTiepTe and NhipTrumHoiSinh compare it against
        // configured seconds.
        float troi = Time.time - batDauTran;
        // Delayed hits resolve first so damage queued earlier lands before the rest of the tick;
        // zones, mines and spikes run inside NhipThucTinh and summons inside NhipTuyetKy.
        NhipDonCho();
        NhipRuong();
        NhipSuong(troi, buoc);
        NhipTiepTe(troi);
        NhipTrumHoiSinh(troi);
        NhipQuai(buoc);
        NhipBayTroi();
        NhipDiemSongSot();
        NhipHoiMp(buoc);
        NhipTrangThaiXau(buoc);
        NhipThucTinh(buoc);
        NhipTuyetKy(buoc);
        NhipGuiSuc();
        // Checked last, so a kill that leaves one player alive ends the match on the same tick;
        // KetThucTran ignores repeat calls.
        if (SoNguoiConSong() <= 1 || GiayConLai() <= 0f) KetThucTran();
    }

    private void NhipKetThuc()
    {
        // The result phase only waits; the move to cleanup keeps results on screen for
        // GIAY_KET_THUC.
        if (GiayConLai() > 0f) return;
        DoiPha(SVPhaTran.DonDep, SurvivalConfig.GIAY_DON_DEP);
    }

    private void NhipDonDep()
    {
        if (GiayConLai() > 0f) return;
        // Cleanup runs before returning to Cho, so a waiting queue cannot start a countdown until
        // the old world is gone.
        DonSachTran();
        DoiPha(SVPhaTran.Cho, 0f);
    }
    #endregion

    #region Bắt đầu trận — gom & dọn

    private void BatDauTran()
    {
        // A new seed per match: for example match 3 on frame 1000 gives 3 * 7919 + 1000 = 24757.
        soTran++;
        int hat = soTran * 7919 + Mathf.Abs(Time.frameCount);
        dangDau.Clear();
        hinh.Clear();

        // The first NGUOI_TOI_DA queued accounts are examined; later ones stay queued for the next
        // match.
        int co = Mathf.Min(hangCho.Count, SurvivalConfig.NGUOI_TOI_DA);
        var duDieuKien = new List<(string taiKhoan, PlayerSurvival ps)>();
        for (int i = 0; i < co; i++)
        {
            string tk = hangCho[i];
            var ps = PlayerSurvival.Tim(tk);
            // An account with no PlayerSurvival is skipped without a message and, like a tired
            // one, is not put back in the queue.
            if (ps == null) continue;
            if (!ps.DuSucKhoeVaoTran)
            {
                ps.ServerBao("Bạn quá mệt nên bị loại khỏi trận Sương Quên (mỗi ván tốn " + $"{20f:0} sức khoẻ). Nghỉ ngơi rồi đăng ký lại nhé.");
                ps.ServerBaoDangCho(false);
                continue;
            }
            duDieuKien.Add((tk, ps));
        }
        // Removes every examined entry, including skipped ones, before deciding whether enough
        // players remain.
        hangCho.RemoveRange(0, co);
        // Không đủ người thì trả lại hàng chờ theo đúng thứ tự
        if (duDieuKien.Count < SurvivalConfig.NGUOI_TOI_THIEU)
        {
            // Walking backwards and inserting at 0 keeps the original order: eligible [A, B] goes
            // back as B then A, ending as [A, B, later entries].
            for (int i = duDieuKien.Count - 1; i >= 0; i--)
                hangCho.Insert(0, duDieuKien[i].taiKhoan);
            DoiPha(SVPhaTran.Cho, 0f);
            return;
        }

        // The world is built before players are placed; DungTheGioi clears whatever the last match
        // left.
        DungTheGioi(hat);
        int oXuatPhat = 1;
        foreach (var (taiKhoan, ps) in duDieuKien)
        {
            // The fee is charged after the minimum-player check, and a failed charge skips only
            // this player.
            if (!ps.ServerTruPhiVaoTran())
            {
                ps.ServerBao("Không trừ được sức khoẻ, bạn chưa được vào trận. Đăng ký lại nhé.");
                ps.ServerBaoDangCho(false);
                continue;
            }
            var n = new SVNguoiChoi { taiKhoan = taiKhoan, tenNhanVat = ps.TenNhanVat };
            n.BatDauTran(ps.MauNongTrai, oXuatPhat);
            // Spawn slots cycle 1, 2, 3, 4, 5, then back to 1.
            oXuatPhat = oXuatPhat % 5 + 1;
            dangDau[taiKhoan] = n;
            // The client side receives the match number and the same seed used for the world
            // layout.
            ps.ServerVaoTran(soTran, hat);
            ps.ServerBao($"Vào trận Sương Quên! -{20f:0} sức khoẻ.");
        }
        // Cards are dealt only after dangDau is filled, so the cap on legendary cards counts every
        // participant.
        ChiaTheTuyetKy();
        DoiPha(SVPhaTran.ChuanBi, SurvivalConfig.GIAY_CHUAN_BI);
    }

    private void KetThucTran()
    {
        // Guards against a second call once results exist; the phase check is the only thing
        // stopping repeats.
        if (Pha == SVPhaTran.KetThuc || Pha == SVPhaTran.DonDep) return;
        // ---------- Xếp hạng + báo kết quả ----------
        List<SVNguoiChoi> bang = new List<SVNguoiChoi>();
        // Only living players are ranked here; dead ones already received their rank in ChoChet
        // when they fell.
        foreach (var kv in dangDau)
            if (!kv.Value.daChet) bang.Add(kv.Value);
        bang.Sort((a, b) => b.diem.CompareTo(a.diem));
        for (int i = 0; i < bang.Count; i++)
        {
            bang[i].hang = i + 1;
            // The top survivor gets +100 after sorting, so the bonus never changes the order:
            // living B with 60 and A with 40 end as B at 160 in rank 1, A at 40 in rank 2.
            if (i == 0) bang[i].diem += 100;
        }

        // Every participant, dead included, has points posted; a missing leaderboard instance is
        // skipped by the null-conditional call.
        foreach (var kv in dangDau)
        {
            SurvivalLeaderboard.Instance?.ServerCongDiem(kv.Key, kv.Value.tenNhanVat, kv.Value.diem);
            ThanhTuu.CongTheoTaiKhoan(kv.Key, LoaiThanhTuu.DiemSuongQuen, kv.Value.diem);
        }
        // Sent after the bonus so the result table includes it.
        GuiKetQua();
        DoiPha(SVPhaTran.KetThuc, SurvivalConfig.GIAY_KET_THUC);
    }

    private void DonSachTran()
    {
        // Đá khỏi trận (giữ kết nối)
        tmpKhoa.Clear();
        // Works on a copy of the keys, so dangDau is not being enumerated while ServerRoiTran runs
        // outside this class.
        tmpKhoa.AddRange(dangDau.Keys);
        for (int i = 0; i < tmpKhoa.Count; i++)
        {
            var ps = PlayerSurvival.Tim(tmpKhoa[i]);
            if (ps != null) ps.ServerRoiTran();
        }

        // Despawn toàn bộ nhân vật mạng của trận
        foreach (var kv in hinh)
        {
            var h = kv.Value;
            // Only fighters that are still spawned are despawned; destroyed or already despawned
            // ones are passed over.
            if (h != null && h.NetworkObject != null && h.NetworkObject.IsSpawned)
                InstanceFinder.ServerManager.Despawn(h.NetworkObject);
        }
        hinh.Clear();
        dangDau.Clear();
        DonTheGioi();
        // The event is reset here, after the world and player maps are cleared.
        bienCo = SVBienCo.Khong;
    }

    /// <summary>
    /// Returns null for an empty or unknown account; callers use that as their "not in this match"
    /// check.
    /// </summary>
    public SVNguoiChoi Lay(string taiKhoan) =>
        string.IsNullOrEmpty(taiKhoan) || !dangDau.TryGetValue(taiKhoan, out var n) ? null : n;

    public SurvivalFighter LayHinh(string taiKhoan) =>
        string.IsNullOrEmpty(taiKhoan) || !hinh.TryGetValue(taiKhoan, out var h) ? null : h;

    /// Gọi từ SurvivalFighter để trận nhận diện nhân vật theo tài khoản.
    public void DangKyHinh(string taiKhoan, SurvivalFighter f)
    {
        // A later registration for the same account replaces the earlier fighter.
        if (string.IsNullOrEmpty(taiKhoan) || f == null) return;
        hinh[taiKhoan] = f;
    }

    public int SoNguoiConSong()
    {
        // Counts living entries on each call; dangDau holds only a handful of players.
        int d = 0;
        foreach (var kv in dangDau)
            if (!kv.Value.daChet) d++;
        return d;
    }

    /// Toàn bộ người trong trận
    public IEnumerable<SVNguoiChoi> MoiNguoi() => dangDau.Values;

    private void BaoChoMoiNguoi(string cau)
    {
        // Messages reach only participants in dangDau, never accounts that are only queued.
        foreach (var kv in dangDau)
        {
            var ps = PlayerSurvival.Tim(kv.Key);
            if (ps != null) ps.ServerBao(cau);
        }
    }
    #endregion

    #region Điểm, sức, trạng thái

    private void NhipDiemSongSot()
    {
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            // Every 30 s alive pays 5 points and adds 30 s of survival time; the mark moves to the
            // tick that paid, so a mark at 100 pays on the first tick at or after 130.
            if (n.daChet || Time.time - n.mocDiemSongSot < 30f) continue;
            n.mocDiemSongSot = Time.time;
            n.diem += 5;
            n.giaySongSot += 30f;
        }
    }

    private SVNguoiChoi NguoiDanDau()
    {
        // The living player with the most points; on a tie the first one enumerated stays leader.
        // Used to pay DIEM_HA_DAN_DAU for killing the leader.
        SVNguoiChoi dau = null;
        foreach (var kv in dangDau)
        {
            if (kv.Value.daChet) continue;
            if (dau == null || kv.Value.diem > dau.diem) dau = kv.Value;
        }
        return dau;
    }

    private void NhipGuiSuc()
    {
        if (Time.time < hetGuiSuc) return;
        // Packets to each participant at most every 0.2 s, dead players included.
        hetGuiSuc = Time.time + 0.2f;
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            var ps = PlayerSurvival.Tim(kv.Key);
            if (ps == null) continue;
            ps.ServerGuiSuc(n.mau, n.mauToiDa, n.mp, n.mpToiDa, n.no);
        }
    }

    private void NhipHoiMp(float buoc)
    {
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            // Regeneration pauses until hetNgungHoiMp, which attacks and skills push 1.5 s ahead.
            if (n.daChet || Time.time < n.hetNgungHoiMp) continue;
            // 4 mp per second: one 0.05-second tick restores 0.2, capped at mpToiDa.
            float hoi = 4f * buoc;
            n.mp = Mathf.Min(n.mpToiDa, n.mp + hoi);
        }
    }

    private void NhipTrangThaiXau(float buoc)
    {
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            if (n.daChet) continue;
            // Burning deals 6 per second through TruMau with source "chay", so it shows no damage
            // numbers but still meets shields and revives.
            if (Time.time < n.hetChay) TruMau(n, 6f * buoc, null, "chay");
            BaoChay(kv.Key, n);
            // An expired shield is zeroed and its tier reset, so a later shield does not inherit
            // awakened effects.
            if (n.khien > 0f && Time.time >= n.hetKhien)
            {
                n.khien = 0f;
                n.khienBac = SVBac.Thuong;
            }
        }
    }

    private void BaoChay(string taiKhoan, SVNguoiChoi n)
    {
        // Invisible players count as not burning here, so the fire effect is hidden while they are
        // invisible.
        bool dangChay = Time.time < n.hetChay && !n.DangTangHinh;
        if (dangChay)
        {
            // While burning, a message goes out only when the end time moved more than 0.25 s past
            // the last report, and at most every 0.5 s.
            if (n.hetChay <= n.chayDaBao + 0.25f || Time.time < n.hanBaoChay) return;
        }
        else if (n.chayDaBao <= Time.time + 0.2f) return;
        var f = LayHinh(taiKhoan);
        if (f == null) return;
        float conLai = dangChay ? n.hetChay - Time.time : 0f;
        n.chayDaBao = dangChay ? n.hetChay : 0f;
        n.hanBaoChay = Time.time + 0.5f;
        f.RpcHieuUng("chay", (Vector2)f.transform.position, (Vector2)f.transform.position, conLai);
    }

    public void NapNo(SVNguoiChoi n, float so)
    {
        if (n == null || so <= 0f) return;
        // The CuongNo event multiplies every rage gain, from dealing, taking and killing alike.
        if (bienCo == SVBienCo.CuongNo) so *= SurvivalTuyetKy.CUONG_NO_HE_SO;
        n.CongNo(so);
    }

    private void GhiDonDanh(SVNguoiChoi nd, SVVatPham vk, float st, bool laNguoi, Vector2 viTriNan = default)
    {
        if (nd == null || nd.daChet || st <= 0f) return;
        // Every successful hit restarts the combat timer that allows skill training in
        // ServerDungKyNang.
        nd.hetGiaoTranh = Time.time + SurvivalConfig.GIAY_GIAO_TRANH;
        // Rage per damage point differs for hits on players and on monsters, using the two
        // SurvivalConfig rates.
        NapNo(nd, st * (laNguoi ? SurvivalConfig.NO_MOI_ST_NGUOI : SurvivalConfig.NO_MOI_ST_QUAI));
        // Weapon training needs the weapon still held; vs players it gets full damage as points,
        // vs monsters half.
        if (vk != null && nd.DangGiu(vk))
        {
            var g = vk.Goc();
            if (g != null && g.loai == SVLoai.VuKhi)
                CongLuyen(nd.taiKhoan, nd, vk, st * (laNguoi ? 1f : 0.5f));
        }
        float hut = 0f;
        bool huyetQuy = Time.time < nd.hetHuyetQuy;
        // Lifesteal fractions add up: with 0.2 in total, 20 damage heals 4, capped at mauToiDa.
        if (huyetQuy) hut += SurvivalTuyetKy.HUYET_QUY_HUT;
        if (bienCo == SVBienCo.TrangMau) hut += SurvivalTuyetKy.TRANG_MAU_HUT;
        if (hut > 0f) nd.mau = Mathf.Min(nd.mauToiDa, nd.mau + st * hut);
        // A default position means the caller had no hit point, so no lifesteal effect is sent;
        // otherwise one per attacker per 0.25 s.
        if (huyetQuy && viTriNan != default)
        {
            hetHutMauFx.TryGetValue(nd.taiKhoan, out var het);
            if (Time.time >= het)
            {
                hetHutMauFx[nd.taiKhoan] = Time.time + 0.25f;
                var f = LayHinh(nd.taiKhoan);
                if (f != null) f.RpcHieuUng("hutmau", viTriNan, (Vector2)f.transform.position);
            }
        }
    }

    public void CongLuyen(string tk, SVNguoiChoi n, SVVatPham mon, float diem)
    {
        // A threshold of zero or less from NguongLuyen means the item cannot train further, so
        // nothing is stored.
        if (n == null || mon == null || n.daChet || diem <= 0f) return;
        var g = mon.Goc();
        float nguong = SurvivalConfig.NguongLuyen(g, mon.bac);
        if (nguong <= 0f) return;
        // The DemLuyen event multiplies points before they are added.
        if (bienCo == SVBienCo.DemLuyen) diem *= SurvivalTuyetKy.DEM_LUYEN_HE_SO;
        mon.luyen += diem;
        bool lenBac = false;
        // Several tiers can be gained at once: with threshold 100, stored 30 plus 180 points is
        // 210; one tier up leaves 110, and the loop stops once 110 is below the next threshold.
        while (nguong > 0f && mon.luyen >= nguong)
        {
            mon.luyen -= nguong;
            mon.bac = mon.bac + 1;
            mon.ChuanHoaO();
            lenBac = true;
            nguong = SurvivalConfig.NguongLuyen(g, mon.bac);
        }
        // At tier Co and above leftover training is discarded.
        if (mon.bac >= SVBac.Co) mon.luyen = 0f;
        // A tier-up recalculates stats and sends the bag at once and drops the account from the
        // batch; plain progress only marks it for the next batch in NhipThucTinh.
        if (lenBac)
        {
            n.TinhLaiChiSo();
            BaoLenBac(tk, mon);
            GuiTui(tk);
            tuiCanGui.Remove(tk);
            return;
        }
        tuiCanGui.Add(tk);
    }

    private void CongLuyenKyNang(string tk, SVNguoiChoi n, string maKyNang, float diem)
    {
        if (n == null) return;
        // Credits the first equipped skill whose code matches; no match means no training.
        for (int i = 0; i < n.kyNang.Length; i++)
        {
            if (n.kyNang[i] != null && n.kyNang[i].ma == maKyNang)
            {
                CongLuyen(tk, n, n.kyNang[i], diem);
                return;
            }
        }
    }

    private void BaoLenBac(string tk, SVVatPham mon)
    {
        var g = mon.Goc();
        if (g == null) return;
        var f = LayHinh(tk);
        if (f != null) f.RpcHieuUng("thuctinh", (Vector2)f.transform.position, (Vector2)f.transform.position, (int)mon.bac);
        string tenBac = SurvivalConfig.TenBac(mon.bac);
        string tenDang = SurvivalThucTinh.TenDangHienTai(mon.ma, mon.bac);
        string cau;
        // Tier Co and above announces the awakened form, tier Hiem and above the evolved move,
        // anything lower only the tier name.
        if (mon.bac >= SVBac.Co) cau = g.ten + " THỨC TỈNH — " + tenDang + "!";
        else if (mon.bac >= SVBac.Hiem) cau = g.ten + " lên Hiếm — BIẾN CHIÊU: " + tenDang + "!";
        else cau = g.ten + " lên bậc " + tenBac + "!";
        // Sends both a chat line and a tier-up notice with the item code and new tier.
        PlayerSurvival.Tim(tk)?.ServerBao(cau);
        PlayerSurvival.Tim(tk)?.ServerBaoLenBac(mon.ma, (byte)mon.bac);
    }

    private void NoiLienSat(SVNguoiChoi nd, SVVatPham vk)
    {
        // Only the vk_dao weapon at an awakened tier builds these charges.
        if (nd == null || vk == null || vk.ma != "vk_dao" || !SurvivalThucTinh.ThucTinh(vk.bac)) return;
        // A hit after the window lapsed refills 2 charges; every hit pushes the window 1.5 s
        // ahead. ServerDanh spends one charge per attack to skip the cooldown.
        if (Time.time >= nd.hetLienSat) nd.lienSatCon = 2;
        nd.hetLienSat = Time.time + 1.5f;
    }

    public void DatChoang(SVNguoiChoi mt, SurvivalFighter f, float giay, string kieu)
    {
        if (mt == null || mt.daChet || giay <= 0f) return;
        // A stun never shortens an existing one: it applies only if it ends later than the current
        // hetChoang.
        if (Time.time + giay <= mt.hetChoang) return;
        mt.hetChoang = Time.time + giay;
        if (f != null)
        {
            // Applying a stun also calls SrvThoiKeo on the fighter before the effect message.
            f.SrvThoiKeo();
            f.RpcHieuUng(kieu, (Vector2)f.transform.position, (Vector2)f.transform.position, giay);
        }
    }

    private void ThemDoc(SVNguoiChoi mt, SurvivalFighter f, int tang)
    {
        if (mt == null || mt.daChet || tang <= 0) return;
        // Expired poison restarts from zero: two live stacks plus 2 give 3 (the cap), while an
        // expired poison plus 2 gives 2. Each application refreshes 3 s, and NhipThucTinh deals 4
        // per stack per second.
        int cu = Time.time < mt.hetDoc ? mt.docTang : 0;
        mt.docTang = Mathf.Clamp(cu + tang, 1, 3);
        mt.hetDoc = Time.time + 3f;
        if (f != null) f.RpcHieuUng("doc", (Vector2)f.transform.position, (Vector2)f.transform.position, 3f);
    }

    private static void QuaiChoang(SurvivalMonster m, float giay, string kieu)
    {
        if (m == null || m.DaChet) return;
        m.SrvChoang(giay);
        m.RpcHieuUng(kieu, (Vector2)m.transform.position, (Vector2)m.transform.position, giay, 0f);
    }

    /// Đếm đòn băng trên quái; đủ ba đòn trong 2 giây thì trả true.
    private bool QuaiDemBang(SurvivalMonster m)
    {
        // A missing entry gives a zero vector, so the first hit counts as 1.
        bangQuai.TryGetValue(m, out var dem);
        // Three hits each within 2 s of the previous one return true: hits at 0, 1 and 2.5 s do,
        // while a 2.1-second gap restarts the count at 1.
        if (Time.time >= dem.y) dem.x = 0f;
        dem.x++;
        dem.y = Time.time + 2f;
        bool du = dem.x >= 3f;
        // The count resets when it fires, so the next freeze needs three fresh hits.
        if (du) dem.x = 0f;
        bangQuai[m] = dem;
        return du;
    }

    private void KhienNo(SVNguoiChoi chu, Vector2 tam)
    {
        foreach (var kv in dangDau)
        {
            if (kv.Key == chu.taiKhoan) continue;
            var n = kv.Value;
            if (n.daChet) continue;
            var fk = LayHinh(kv.Key);
            if (fk == null) continue;
            var v = (Vector2)fk.transform.position - tam;
            // 2.92 equals the 2.5 blast radius plus the 0.42 player hit radius, matching the
            // monster test below that adds each monster's own radius.
            if (v.magnitude > 2.92f) continue;
            fk.SrvDay((v.sqrMagnitude > 1e-4f ? v.normalized : Vector2.up) * 3.5f);
            // Players take 15 after armour through TruMau with source "khien_no"; monsters take 15
            // raw through DanhQuai.
            TruMau(n, SurvivalConfig.SauGiap(15f, n.tongGiap), chu, "khien_no");
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            if (Vector2.Distance((Vector2)m.transform.position, tam) > 2.5f + m.BanKinhTrung) continue;
            DanhQuai(chu, null, m, 15f, false);
        }
        var f = LayHinh(chu.taiKhoan);
        if (f != null) f.RpcHieuUng("khien_no", tam, tam, 2.5f);
    }

    private void DanhQuai(SVNguoiChoi nd, SVVatPham vk, SurvivalMonster m, float st, bool chiMang)
    {
        // Zones, summons and shield bursts damage monsters through here; direct weapon hits in
        // ApVet handle monsters inline.
        if (m == null || m.DaChet || st <= 0f) return;
        m.SrvAnDon(st, out bool chet);
        m.RpcSoSatThuong(st, chiMang);
        GhiDonDanh(nd, vk, st, false, (Vector2)m.transform.position);
        if (!chet || nd == null) return;
        // A kill only adds points for bosses (25); ordinary monsters give loot but no points.
        nd.diem += m.LaTrum ? 25 : 0;
        // Loot is scattered within 0.8 of the corpse; the QuaiCuong event is passed to the loot
        // roll.
        foreach (var v in SurvivalLoot.Boc(m.LaTrum ? SVNguon.Trum : SVNguon.Quai, false, bienCo == SVBienCo.QuaiCuong))
            ThaXuongDat(v, (Vector2)m.transform.position + Random.insideUnitCircle * 0.8f);
    }

    private bool DanhNguoi(SVNguoiChoi nd, SVVatPham vk, SVNguoiChoi mt, float st, string nguon)
    {
        // Immune players take nothing and the call reports no kill.
        if (mt == null || mt.daChet || mt.DangMienThuong || st <= 0f) return false;
        // Armour is applied here before TruMau; GayTrung does the same through ChotSatThuong for
        // direct hits.
        float sau = SurvivalConfig.SauGiap(st, mt.tongGiap);
        var f = LayHinh(mt.taiKhoan);
        bool chet = TruMau(mt, sau, nd, nguon);
        GhiDonDanh(nd, vk, sau, true, f != null ? (Vector2)f.transform.position : default);
        // Environmental damage (no attacker) and self-damage never give points.
        if (chet && nd != null && !ReferenceEquals(nd, mt))
        {
            var dau = NguoiDanDau();
            nd.diem += ReferenceEquals(dau, mt) ? SurvivalConfig.DIEM_HA_DAN_DAU : SurvivalConfig.DIEM_HA_NGUOI;
            nd.soLanHa++;
            NapNo(nd, SurvivalConfig.NO_HA_NGUOI);
            BaoChoMoiNguoi(nd.tenNhanVat + " đã hạ " + mt.tenNhanVat + "!");
        }
        return chet;
    }
    #endregion

    #region Vùng, gai băng, mìn

    private void XuLyYeuCauDon(string tk, SVNguoiChoi n, SurvivalFighter f, SVVatPham vk, SVKetQuaDon kq)
    {
        foreach (var z in kq.vung) TaoVung(tk, vk, z);
        if (kq.taoVongTieu)
        {
            // The whirl zone follows the owner with radius 1.5 around a 0.35 hole, ticks every 0.2
            // s for half the base damage, and hits each target at most every 0.5 s.
            n.hetVongTieu = Time.time + 3f;
            TaoVung(tk, vk, new SVVung
            {
                kieu = "vung_vongtieu",
                bamChu = true,
                banKinh = 1.5f,
                banKinhTrong = 0.35f,
                giay = 3f,
                nhip = 0.2f,
                satThuong = SurvivalCombat.SatThuongGoc(n, vk) * 0.5f,
                giayMoiKe = 0.5f
            });
        }
        if (kq.tatVongTieu)
        {
            // Switching the whirl off also clears its timer, so it no longer counts as active.
            n.hetVongTieu = 0f;
            TatVungCuaChu(tk, "vung_vongtieu");
        }
        // Ice spikes use the full base damage, which TaoGaiBang halves per spike.
        if (kq.gaiBang) TaoGaiBang(tk, vk, kq.gaiTu, kq.gaiDen, SurvivalCombat.SatThuongGoc(n, vk));
    }

    public void TaoVung(string chu, SVVatPham vk, SVVung z)
    {
        if (z == null) return;
        // Removes the oldest zone (front of the list) to stay within VUNG_TOI_DA.
        if (vungDong.Count >= VUNG_TOI_DA) vungDong.RemoveAt(0);
        // Những vùng chỉ được có một cái mỗi chủ
        if (z.kieu == "vung_causet" || z.kieu == "vung_vongtieu" || z.kieu == "vung_ketgioi" ||
            z.kieu == "vung_lockiem" || z.kieu == "vung_ronglua" || z.kieu == "vung_hoden")
            TatVungCuaChu(chu, z.kieu);
        // Ids are assigned here, so callers can leave id empty in the SVVung they pass.
        z.id = idVungKe++;
        // A null owner becomes "", which never matches a player account in the owner checks.
        z.chu = chu ?? "";
        z.vuKhi = vk;
        // A zone with 0.5 s delay and 3 s length lasts until now + 3.5; any length under 0.1 is
        // raised to 0.1.
        z.het = Time.time + z.tre + Mathf.Max(0.1f, z.giay);
        // The first tick lands at the end of the delay.
        z.hanNhip = Time.time + z.tre;
        // Per-target hit cooldowns start empty for each new zone.
        z.hanKe = null;
        var f = LayHinh(z.chu);
        // Attached zones start at the owner's position and NhipVung keeps them there.
        if (z.bamChu && f != null) z.tam = (Vector2)f.transform.position;
        vungDong.Add(z);
        // Announced through the owner's fighter only; an attached zone whose owner has no fighter
        // is removed on the next NhipVung.
        if (f != null)
            f.RpcVung(z.kieu, z.tam, z.vanToc, z.banKinh, z.giay, z.tre, z.bamChu, z.gocNon > 0f ? z.huongNon : Vector2.zero);
    }

    public void TatVungCuaChu(string chu, string kieu)
    {
        // A null kind removes all of the owner's zones, and the client is sent "*" in that case.
        bool daTat = false;
        for (int i = vungDong.Count - 1; i >= 0; i--)
        {
            var z = vungDong[i];
            if (z.chu != chu) continue;
            if (kieu != null && z.kieu != kieu) continue;
            vungDong.RemoveAt(i);
            daTat = true;
        }
        // No message is sent when nothing matched.
        if (!daTat) return;
        var f = LayHinh(chu);
        if (f != null) f.RpcVung(kieu ?? "*", Vector2.zero, Vector2.zero, 0f, 0f, 0f, false, Vector2.zero);
    }

    private void NhipVung(float buoc)
    {
        for (int i = vungDong.Count - 1; i >= 0; i--)
        {
            // ApVung can cause a death, which removes zones through TatVungCuaChu, so the index
            // may now be past the end.
            if (i >= vungDong.Count) continue;
            var z = vungDong[i];
            if (Time.time >= z.het) { vungDong.RemoveAt(i); continue; }
            if (z.bamChu)
            {
                var f = LayHinh(z.chu);
                // An attached zone ends as soon as its owner has no fighter.
                if (f == null) { vungDong.RemoveAt(i); continue; }
                z.tam = (Vector2)f.transform.position;
            }
            else if (z.vanToc.sqrMagnitude > 1e-4f && Time.time >= z.hanNhip - z.nhip)
            {
                // Moving zones start one nhip before their first tick and stop dead, instead of
                // sliding, when the new centre touches a wall at radius 0.3.
                var moi = z.tam + z.vanToc * buoc;
                if (SurvivalVaCham.Vuong(moi, 0.3f)) z.vanToc = Vector2.zero;
                else z.tam = moi;
            }
            if (Time.time < z.hanNhip) continue;
            // Ticks are spaced nhip apart from the moment the effect applies, not from the zone's
            // creation.
            z.hanNhip = Time.time + z.nhip;
            ApVung(z);
        }
    }

    private void ApVung(SVVung z)
    {
        var chu = Lay(z.chu);
        float bk = z.banKinh;
        // Healing: a chiChu zone heals only its owner; otherwise only a moiNguoiTrong zone heals,
        // and then everyone inside, owner included. A 0.015 rate on 200 maximum health is 3 per
        // tick.
        if (z.hoiPhanTram > 0f)
        {
            foreach (var kv in dangDau)
            {
                var n = kv.Value;
                if (n.daChet) continue;
                if (z.chiChu && kv.Key != z.chu) continue;
                if (!z.chiChu && !z.moiNguoiTrong) continue;
                var fk = LayHinh(kv.Key);
                if (fk == null || Vector2.Distance((Vector2)fk.transform.position, z.tam) > bk) continue;
                n.mau = Mathf.Min(n.mauToiDa, n.mau + n.mauToiDa * z.hoiPhanTram);
            }
        }
        bool coTacDong = z.satThuong > 0f || z.chay > 0f || z.cham > 0f || z.choang > 0f || z.day > 0f || z.keoVeTam > 0f;
        // Owner-only zones never harm anyone, even with damage set.
        if (!coTacDong || z.chiChu) return;
        // banKinhSat narrows only the pull radius; targeting still uses banKinh.
        float bkSat = z.banKinhSat > 0f ? z.banKinhSat : bk;

        // Single-target zones hit only the nearest valid target among players, monsters and other
        // owners' summons; on equal distance the earlier category keeps it because the comparison
        // is strict.
        if (z.motKe)
        {
            // Chỉ chích kẻ gần tâm nhất
            float gan = float.MaxValue;
            SVNguoiChoi nguoi = null;
            SurvivalMonster qu = null;
            SVTrieuHoi th = null;
            Vector2 viTri = Vector2.zero;
            foreach (var kv in dangDau)
            {
                if (kv.Key == z.chu) continue;
                var n = kv.Value;
                // This mode skips immune players while choosing, but the area mode below only
                // skips invisible ones.
                if (n.daChet || n.DangTangHinh || n.DangMienThuong) continue;
                var fk = LayHinh(kv.Key);
                if (fk == null) continue;
                float d = Vector2.Distance((Vector2)fk.transform.position, z.tam);
                if (d <= bk && d < gan)
                {
                    gan = d; nguoi = n; qu = null; th = null;
                    viTri = (Vector2)fk.transform.position;
                }
            }
            foreach (var m in quai)
            {
                if (m == null || m.DaChet) continue;
                float d = Vector2.Distance((Vector2)m.transform.position, z.tam);
                if (d <= bk && d < gan)
                {
                    gan = d; nguoi = null; qu = m; th = null;
                    viTri = (Vector2)m.transform.position;
                }
            }
            foreach (var t in trieuHoi)
            {
                if (t.chet || t.chu == z.chu) continue;
                float d = Vector2.Distance(t.viTri, z.tam);
                if (d <= bk && d < gan)
                {
                    gan = d; nguoi = null; qu = null; th = t;
                    viTri = t.viTri;
                }
            }
            // Nothing in range means no hit and no effect message.
            if (gan == float.MaxValue) return;
            if (nguoi != null) DanhNguoi(chu, z.vuKhi, nguoi, z.satThuong, "vung");
            else if (qu != null) DanhQuai(chu, z.vuKhi, qu, z.satThuong, false);
            else if (th != null) TrieuHoiAnDon(th, z.satThuong, false);
            var fc = LayHinh(z.chu);
            if (fc != null) fc.RpcHieuUng("set_chich", z.tam, viTri);
            return;
        }

        foreach (var kv in dangDau)
        {
            if (kv.Key == z.chu) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var fk = LayHinh(kv.Key);
            if (fk == null) continue;
            var p = (Vector2)fk.transform.position;
            // Players are tested with the 0.42 hit radius, and QuaHanKe also starts that player's
            // cooldown when it passes.
            if (!TrongVung(z, p, 0.42f) || !QuaHanKe(z, kv.Key)) continue;
            // The pull runs before the immunity check, so immune players are still drawn in. Each
            // tick moves at most keoVeTam * nhip * 1.6, for example 4.5 * 0.25 * 1.6 = 1.8,
            // stopping 0.3 from the centre.
            if (z.keoVeTam > 0f && Vector2.Distance(p, z.tam) <= bkSat)
            {
                var ve = z.tam - p;
                if (ve.magnitude > 0.35f)
                    fk.SrvKeoToi(p + ve.normalized * Mathf.Min(ve.magnitude - 0.3f, z.keoVeTam * z.nhip * 1.6f), z.keoVeTam, 0f);
            }
            if (n.DangMienThuong) continue;
            if (z.satThuong > 0f) DanhNguoi(chu, z.vuKhi, n, z.satThuong, "vung");
            // A player killed by the damage gets no further statuses.
            if (n.daChet) continue;
            // Burning is extended, never shortened.
            if (z.chay > 0f) n.hetChay = Mathf.Max(n.hetChay, Time.time + z.chay);
            if (z.cham > 0f)
            {
                // The stronger slow wins while the old one is active; an expired slow no longer
                // counts.
                n.mucCham = Mathf.Max(z.cham, Time.time < n.hetCham ? n.mucCham : 0f);
                n.hetCham = Time.time + z.giayCham;
            }
            if (z.choang > 0f) DatChoang(n, fk, z.choang, "choang");
            if (z.day > 0f)
            {
                var ra = p - z.tam;
                fk.SrvDay((ra.sqrMagnitude > 1e-4f ? ra.normalized : Vector2.up) * z.day);
            }
        }
        // Zones marked khongQuai skip monsters and summons entirely.
        if (z.khongQuai) return;
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            if (!TrongVung(z, (Vector2)m.transform.position, m.BanKinhTrung) || !QuaHanKe(z, m)) continue;
            if (z.satThuong > 0f) DanhQuai(chu, z.vuKhi, m, z.satThuong, false);
            if (z.choang > 0f) QuaiChoang(m, z.choang, "choang");
        }
        // Summons only take damage from zones; stun and other statuses do not apply to them.
        for (int i = trieuHoi.Count - 1; i >= 0; i--)
        {
            var t = trieuHoi[i];
            if (t.chet || t.chu == z.chu) continue;
            if (TrongVung(z, t.viTri, t.banKinh) && QuaHanKe(z, t) && z.satThuong > 0f)
                TrieuHoiAnDon(t, z.satThuong, false);
        }
    }

    private static bool TrongVung(SVVung z, Vector2 p, float r)
    {
        var v = p - z.tam;
        float d = v.magnitude;
        // The target's radius widens the outer edge and narrows the inner hole, so a body partly
        // overlapping the ring counts.
        if (d > z.banKinh + r) return false;
        if (z.banKinhTrong > 0f && d < z.banKinhTrong - r) return false;
        if (z.gocNon > 0f && d > r)
        {
            // A cone is widened by the angle the body covers: radius 0.42 at distance 2 adds
            // asin(0.21), about 12 degrees on each side.
            float bu = Mathf.Asin(Mathf.Clamp01(r / d)) * Mathf.Rad2Deg;
            if (Vector2.Angle(z.huongNon, v) > z.gocNon * 0.5f + bu) return false;
        }
        return true;
    }

    private static bool QuaHanKe(SVVung z, object ke)
    {
        // A zone without a per-target cooldown can hit the same target on every tick.
        if (z.giayMoiKe <= 0f) return true;
        if (z.hanKe == null) z.hanKe = new Dictionary<object, float>();
        // Passing the check also books the next allowed time, so the call itself starts the
        // cooldown.
        if (z.hanKe.TryGetValue(ke, out var han) && Time.time < han) return false;
        z.hanKe[ke] = Time.time + z.giayMoiKe;
        return true;
    }

    /// Kết giới chặn đòn từ ngoài đánh vào người đứng trong.
    private bool BiKetGioiChan(Vector2 goc, Vector2 p)
    {
        foreach (var z in vungDong)
        {
            if (z.kieu != "vung_ketgioi") continue;
            // A barrier blocks only once it is live, from one nhip before its first tick.
            if (Time.time < z.hanNhip - z.nhip) continue;
            // Hits from inside the barrier still land; only an origin outside and a target inside
            // is blocked.
            if (Vector2.Distance(p, z.tam) <= z.banKinh && Vector2.Distance(goc, z.tam) > z.banKinh) return true;
        }
        return false;
    }

    private void TaoGaiBang(string tk, SVVatPham vk, Vector2 tu, Vector2 den, float st)
    {
        var v = den - tu;
        float dai = v.magnitude;
        var h = dai > 0.001f ? v / dai : Vector2.down;
        // A line of length 3 gives floor(3 / 0.9) + 1 = 4 spikes at 0, 0.9, 1.8 and 2.7; the count
        // is kept between 1 and 8.
        int so = Mathf.Clamp(Mathf.FloorToInt(dai / GAI_BANG_KHOANG) + 1, 1, 8);
        // If the layer or the scene is missing, spikes still deal damage but no obstacle is
        // created.
        int lop = LayerMask.NameToLayer("VatCan");
        var scene = SceneManager.GetSceneByName("SinhTon");
        for (int i = 0; i < so; i++)
        {
            // Each spike strikes 0.05 s after the previous one, starting 0.12 s out, for half the
            // given damage plus slow and freeze.
            var p = tu + h * GAI_BANG_KHOANG * i;
            donCho.Add(new DonCho
            {
                thoiDiem = Time.time + 0.12f + 0.05f * i,
                nguoiDanh = tk,
                vuKhi = vk,
                vet = new SVVetDanh
                {
                    hinh = SVHinh.Tron,
                    goc = p,
                    huong = h,
                    banKinh = 0.7f,
                    satThuong = st * 0.5f,
                    cham = 0.5f,
                    giayCham = 1.5f,
                    dongBang = true,
                    phu = true,
                    fx = ""
                }
            });
            // Không mọc gai đè lên người/quái để khỏi kẹt
            if (lop >= 0 && scene.IsValid() && !CoAiDungDo(p, 0.55f))
            {
                // Obstacles go into the match scene on the obstacle layer so movement collides
                // with them, and are destroyed after GAI_BANG_GIAY by NhipGaiBang.
                var go = new GameObject("SV_GaiBang");
                go.layer = lop;
                go.transform.position = p;
                go.AddComponent<CircleCollider2D>().radius = 0.42f;
                SceneManager.MoveGameObjectToScene(go, scene);
                gaiBang.Add(new GaiBang { go = go, het = Time.time + GAI_BANG_GIAY });
            }
        }
        // Syncs transforms so physics queries see the new colliders before the next physics step.
        Physics2D.SyncTransforms();
        var f = LayHinh(tk);
        // One effect message covers the whole line from the first to the last spike.
        if (f != null) f.RpcHieuUng("gaibang", tu, tu + h * GAI_BANG_KHOANG * (so - 1), GAI_BANG_GIAY);
    }

    private bool CoAiDungDo(Vector2 p, float r)
    {
        foreach (var kv in dangDau)
        {
            if (kv.Value.daChet) continue;
            var f = LayHinh(kv.Key);
            // Players use a 0.34 body radius here and monsters their own hit radius.
            if (f != null && Vector2.Distance((Vector2)f.transform.position, p) < r + 0.34f) return true;
        }
        foreach (var m in quai)
            if (m != null && !m.DaChet && Vector2.Distance((Vector2)m.transform.position, p) < r + m.BanKinhTrung) return true;
        return false;
    }

    private void NhipGaiBang()
    {
        for (int i = gaiBang.Count - 1; i >= 0; i--)
        {
            // Spikes whose object is already gone are still dropped from the list.
            if (Time.time < gaiBang[i].het) continue;
            if (gaiBang[i].go != null) Destroy(gaiBang[i].go);
            gaiBang.RemoveAt(i);
        }
    }

    private void DatMinAn(string tk, SVVatPham vk, SVVetDanh v, Vector2 tuNem)
    {
        int dem = 0;
        // Counts this owner's live mines to enforce a limit of three.
        for (int i = minAn.Count - 1; i >= 0; i--)
            if (minAn[i].chu == tk) dem++;
        // Tối đa ba mìn ẩn mỗi người: bỏ cái cũ nhất
        if (dem >= 3)
        {
            // New mines are appended, so the first match in list order is the oldest and is
            // removed with a removal message.
            for (int i = 0; i < minAn.Count; i++)
            {
                if (minAn[i].chu != tk) continue;
                BaoMinAnTat(minAn[i]);
                minAn.RemoveAt(i);
                break;
            }
        }
        // The mine arms after 40 % of the throw delay, never more than 0.2 s: a 0.3 s throw arms
        // after 0.12 s.
        float bay = Mathf.Min(0.2f, v.tre * 0.4f);
        minAn.Add(new MinAn { viTri = v.goc, chu = tk, vk = vk, vet = v, het = Time.time + MIN_AN_GIAY, hetBay = Time.time + bay });
        var f = LayHinh(tk);
        if (f != null) f.RpcHieuUng("minan", v.goc, tuNem, v.banKinh, bay);
    }

    private void BaoMinAnTat(MinAn m)
    {
        var f = LayHinh(m.chu);
        if (f != null) f.RpcHieuUng("minan_tat", m.viTri, m.viTri);
    }

    private void NhipMinAn()
    {
        for (int i = minAn.Count - 1; i >= 0; i--)
        {
            var m = minAn[i];
            // Expired mines send a removal message and vanish without exploding.
            if (Time.time >= m.het)
            {
                BaoMinAnTat(m);
                minAn.RemoveAt(i);
                continue;
            }
            // A mine fires only after arming and when an enemy of its owner is within 1 unit plus
            // that target's radius.
            if (Time.time < m.hetBay || !CoKeDichGan(m.chu, m.viTri, MIN_AN_TAM)) continue;
            minAn.RemoveAt(i);
            BaoMinAnTat(m);
            // The stored hit is reused at the mine's spot with a 0.15 s fuse and queued like any
            // delayed hit.
            var vet = m.vet;
            vet.goc = m.viTri;
            vet.tre = 0.15f;
            donCho.Add(new DonCho { thoiDiem = Time.time + vet.tre, vet = vet, nguoiDanh = m.chu, vuKhi = m.vk });
            var f = LayHinh(m.chu);
            if (f != null) f.RpcHieuUng("min", m.viTri, m.viTri, vet.banKinh, vet.tre);
        }
    }

    private bool CoKeDichGan(string chu, Vector2 p, float r)
    {
        foreach (var kv in dangDau)
        {
            // Only the owner is excluded, so every other player, monster and other owners' summons
            // can trigger it.
            if (kv.Key == chu || kv.Value.daChet) continue;
            var f = LayHinh(kv.Key);
            if (f != null && Vector2.Distance((Vector2)f.transform.position, p) <= r + 0.42f) return true;
        }
        foreach (var m in quai)
            if (m != null && !m.DaChet && Vector2.Distance((Vector2)m.transform.position, p) <= r + m.BanKinhTrung) return true;
        foreach (var t in trieuHoi)
            if (!t.chet && t.chu != chu && Vector2.Distance(t.viTri, p) <= r + t.banKinh) return true;
        return false;
    }

    /// Mìn nổ xong lan sang kẻ gần nhất (0.6–3m), dính vào người đó rồi nổ lại.
    private void LanMin(string tk, SVVatPham vk, SVVetDanh vet)
    {
        Transform dich = null;
        float gan = float.MaxValue;
        foreach (var kv in dangDau)
        {
            if (kv.Key == tk || kv.Value.daChet || kv.Value.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            float d = Vector2.Distance((Vector2)f.transform.position, vet.goc);
            // Only targets between 0.6 and 3 units from the blast qualify, so the one it just hit
            // at point-blank range is skipped; the closest remaining wins.
            if (d < 0.6f || d > 3f || d >= gan) continue;
            gan = d;
            dich = f.transform;
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            float d = Vector2.Distance((Vector2)m.transform.position, vet.goc);
            if (d < 0.6f || d > 3f || d >= gan) continue;
            gan = d;
            dich = m.transform;
        }
        if (dich == null) return;
        var lan = vet.Sao();
        // The copy cannot jump again, deals 60 % of the damage, has no secondary explosion and
        // goes off 1 s later.
        lan.lanMin = false;
        lan.satThuong *= 0.6f;
        lan.noBanKinh = 0f;
        lan.tre = 1f;
        lan.goc = (Vector2)dich.position;
        // dinhVao makes NhipDonCho move the queued hit with the target until it goes off or the
        // target becomes invalid.
        donCho.Add(new DonCho { thoiDiem = Time.time + lan.tre, vet = lan, nguoiDanh = tk, vuKhi = vk, dinhVao = dich });
        GuiMinDinh(dich, vet.goc, lan);
    }

    private void NayTiep(string tk, SVVatPham vk, SVVetDanh vet, Vector2 tu, List<object> daTrungLuot)
    {
        // Every target already hit by the whole bounce chain plus those hit in this pass, so no
        // target is hit twice.
        var daTrung = new List<object>();
        if (vet.daTrung != null) daTrung.AddRange(vet.daTrung);
        if (daTrungLuot != null) daTrung.AddRange(daTrungLuot);
        Vector2 dich = Vector2.zero;
        float gan = float.MaxValue;
        foreach (var kv in dangDau)
        {
            if (kv.Key == tk || daTrung.Contains(kv.Key)) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            XetNay(tu, (Vector2)f.transform.position, vet.nayTam, ref gan, ref dich);
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet || daTrung.Contains(m)) continue;
            XetNay(tu, (Vector2)m.transform.position, vet.nayTam, ref gan, ref dich);
        }
        foreach (var t in trieuHoi)
        {
            if (t.chet || t.chu == tk || daTrung.Contains(t)) continue;
            XetNay(tu, t.viTri, vet.nayTam, ref gan, ref dich);
        }
        // No valid target in range with line of sight ends the chain.
        if (gan == float.MaxValue) return;
        var v = dich - tu;
        var nay = vet.Sao();
        nay.goc = tu;
        nay.huong = v.normalized;
        // The bounce is a line from the last hit point aimed at the target, 0.3 longer than the
        // gap, piercing one target.
        nay.tam = v.magnitude + 0.3f;
        // Damage is multiplied by nayHeSo each bounce: 20 with 0.7 becomes 14, then 9.8.
        nay.satThuong = vet.satThuong * vet.nayHeSo;
        nay.nayNguoi = vet.nayNguoi - 1;
        nay.daTrung = daTrung;
        nay.xuyen = 1;
        nay.tre = 0.08f;
        nay.fx = vet.nayFx;
        nay.theoDich = null;
        // Explosion, zone and follow-up are cleared so only the first hit triggers them.
        nay.noBanKinh = 0f;
        nay.vungKhiNo = null;
        nay.phu = true;
        donCho.Add(new DonCho { thoiDiem = Time.time + nay.tre, vet = nay, nguoiDanh = tk, vuKhi = vk });
        var fc = LayHinh(tk);
        if (fc != null && !string.IsNullOrEmpty(nay.fx)) fc.RpcHieuUng(nay.fx, tu, dich);
    }

    private static void XetNay(Vector2 tu, Vector2 p, float tam, ref float gan, ref Vector2 dich)
    {
        float d = Vector2.Distance(tu, p);
        // Targets closer than 0.2 are ignored, which excludes the one standing at the hit point.
        if (d < 0.2f || d > tam || d >= gan) return;
        if (SurvivalVaCham.BiChe(tu, p)) return;
        gan = d;
        dich = p;
    }

    private void VetTheoDich(string tk, SVVatPham vk, SVVetDanh vet, bool coDich, Vector2 dich)
    {
        // Follow-up hits are copies of theoDich entries that start at the impact point.
        if (vet.theoDich == null || vet.theoDich.Count == 0) return;
        Vector2 diem;
        // Circles land at their own centre; other shapes land on the nearest target, or at the end
        // of their reach cut short by walls unless they pass through walls.
        if (vet.hinh == SVHinh.Tron) diem = vet.goc;
        else if (coDich) diem = dich;
        else
        {
            var cuoi = vet.goc + vet.huong.normalized * vet.tam;
            diem = vet.xuyenTuong ? cuoi : SurvivalVaCham.DiemChan(vet.goc, cuoi);
        }
        float treBay = 0f;
        float toc = SurvivalConfig.TocBayHinh(vet.fx);
        // Projectile flight time is added to each follow-up's delay: 6 units at speed 12 adds 0.5
        // s.
        if (toc > 0f) treBay = Vector2.Distance(vet.goc, diem) / toc;
        var f = LayHinh(tk);
        foreach (var goc in vet.theoDich)
        {
            var v = goc.Sao();
            v.goc = diem;
            v.huong = vet.huong;
            v.tre += treBay;
            v.xuyenTuong = vet.xuyenTuong;
            // A follow-up with no remaining delay applies at once, which can recurse through
            // ApVet.
            if (v.tre <= 0f) ApVet(tk, vk, v);
            else donCho.Add(new DonCho { thoiDiem = Time.time + v.tre, vet = v, nguoiDanh = tk, vuKhi = vk });
            if (f != null && !string.IsNullOrEmpty(v.fx)) f.RpcHieuUng(v.fx, diem, diem, v.banKinh, v.tre);
        }
    }

    private void NhipThucTinh(float buoc)
    {
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            if (n.daChet) continue;
            // Poison deals 4 per stack per second through TruMau with source "doc"; once it
            // expires the stack count is zeroed.
            if (n.docTang > 0 && Time.time < n.hetDoc) TruMau(n, 4f * n.docTang * buoc, null, "doc");
            else n.docTang = 0;
            bool tangHinh = n.DangTangHinh;
            // Leaving invisibility at an awakened tier releases smoke once; dangTangHinhCu
            // remembers last tick's state to catch the change.
            if (n.dangTangHinhCu && !tangHinh && SurvivalThucTinh.ThucTinh(n.tangHinhBac)) ManKhoi(kv.Key, n);
            n.dangTangHinhCu = tangHinh;
            // When the giant form ends, stats are recalculated so maximum health returns to
            // normal.
            if (n.hetKhongLo > 0f && Time.time >= n.hetKhongLo)
            {
                n.hetKhongLo = 0f;
                n.TinhLaiChiSo();
            }
            // Ghi lịch sử vị trí + máu cho Tua Ngược
            if (n.tuyetKy == "tk_tuanguoc" && !n.tkDaDung && Time.time >= n.hetGhiTua)
            {
                var f = LayHinh(kv.Key);
                if (f != null)
                {
                    // Samples every 0.1 s into a ring buffer, storing position in x and y and
                    // health in z, with the time in the matching tuaLuc slot; recording stops once
                    // the ultimate is used.
                    n.hetGhiTua = Time.time + 0.1f;
                    n.tuaLichSu[n.tuaDau] = new Vector3(f.transform.position.x, f.transform.position.y, n.mau);
                    n.tuaLuc[n.tuaDau] = Time.time;
                    n.tuaDau = (n.tuaDau + 1) % n.tuaLichSu.Length;
                }
            }
        }
        // Zones, mines and spikes tick here, after the status loop.
        NhipVung(buoc);
        NhipMinAn();
        NhipGaiBang();
        // Sends every bag marked by training progress in one pass and then clears the set.
        if (tuiCanGui.Count > 0 && Time.time >= hetGuiTuiLuyen)
        {
            hetGuiTuiLuyen = Time.time + 0.5f;
            foreach (var tk in tuiCanGui) GuiTui(tk);
            tuiCanGui.Clear();
        }
    }

    private void ManKhoi(string tk, SVNguoiChoi n)
    {
        var f = LayHinh(tk);
        if (f == null) return;
        var p = (Vector2)f.transform.position;
        f.RpcHieuUng("khoi", p, p, 3f);
        foreach (var kv in dangDau)
        {
            if (kv.Key == tk || kv.Value.daChet) continue;
            var fk = LayHinh(kv.Key);
            // Every other living player within 3 units gets ServerTamNhin(0.4, 2).
            if (fk == null || Vector2.Distance((Vector2)fk.transform.position, p) > 3f) continue;
            PlayerSurvival.Tim(kv.Key)?.ServerTamNhin(0.4f, 2f);
        }
    }

    private void DonThucTinh()
    {
        // Called from DonTheGioi; spike objects are destroyed explicitly because they are plain
        // scene objects, not network objects.
        vungDong.Clear();
        minAn.Clear();
        foreach (var g in gaiBang)
            if (g.go != null) Destroy(g.go);
        gaiBang.Clear();
        tuiCanGui.Clear();
        bangQuai.Clear();
        hetHutMauFx.Clear();
    }
    #endregion

    #region Tuyệt Kỹ & biến cố

    public SVBienCo BienCo => bienCo;

    private void ChiaTheTuyetKy()
    {
        // The event is drawn before dealing, so it is known when cards are announced.
        bienCo = SurvivalTuyetKy.BocBienCo();
        daGuiTheTK = false;
        // Monsters were spawned by DungTheGioi earlier in BatDauTran, so QuaiCuong strengthens
        // every one of them.
        if (bienCo == SVBienCo.QuaiCuong)
        {
            foreach (var m in quai)
                if (m != null) m.SrvTangSuc(SurvivalTuyetKy.QUAI_CUONG_HE_SO);
        }
        // Mỗi thẻ Truyền Thuyết chỉ được chia tối đa cho hai người
        var demTT = new Dictionary<string, int>();
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            // The filter rejects a legendary card that has already been dealt TRUYEN_THUYET_TOI_DA
            // times; counts update after each player, so earlier players in dangDau order see more
            // legendary cards.
            n.tkLuaChon = SurvivalTuyetKy.RutBa(ma =>
            {
                var t = SurvivalTuyetKy.Tra(ma);
                if (t == null || t.doHiem != SVDoHiemTK.TruyenThuyet) return true;
                demTT.TryGetValue(ma, out var dem);
                return dem < SurvivalTuyetKy.TRUYEN_THUYET_TOI_DA;
            });
            foreach (var ma in n.tkLuaChon)
            {
                var t = SurvivalTuyetKy.Tra(ma);
                if (t != null && t.doHiem == SVDoHiemTK.TruyenThuyet)
                    demTT[ma] = (demTT.TryGetValue(ma, out var dem) ? dem : 0) + 1;
            }
        }
    }

    private void NhipGuiTheTK()
    {
        // Sends once, as soon as the preparation time left falls to 18.5 s or less.
        if (daGuiTheTK || GiayConLai() > 18.5f) return;
        daGuiTheTK = true;
        foreach (var kv in dangDau)
        {
            var ps = PlayerSurvival.Tim(kv.Key);
            if (ps != null && kv.Value.tkLuaChon != null) ps.ServerGuiTheTK(kv.Value.tkLuaChon);
        }
    }

    public void ServerChonTK(string tk, int i)
    {
        var n = Lay(tk);
        // A pick is accepted once per player and only if choices were dealt.
        if (n == null || n.tkDaChon || n.tkLuaChon == null) return;
        // Picking is open during preparation and for the first 5 s of the fight.
        bool moChon = Pha == SVPhaTran.ChuanBi || (Pha == SVPhaTran.DangDau && Time.time - batDauTran < 5f);
        if (!moChon) return;
        if (n.tkLuaChon.Length == 0) return;
        // An out-of-range index picks the nearest valid card instead of failing.
        i = Mathf.Clamp(i, 0, n.tkLuaChon.Length - 1);
        n.tuyetKy = n.tkLuaChon[i];
        n.tkDaChon = true;
        GuiTK(tk, n);
        var t = SurvivalTuyetKy.Tra(n.tuyetKy);
        if (t != null) PlayerSurvival.Tim(tk)?.ServerBao("Tuyệt Kỹ trận này: " + t.ten + ". Đánh nhau để nạp đầy Nộ!");
    }

    private void ChotTheTuyetKy()
    {
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            // Players who already picked keep their choice; the rest get their first card.
            if (n.tkDaChon || n.tkLuaChon == null || n.tkLuaChon.Length == 0) continue;
            n.tuyetKy = n.tkLuaChon[0];
            n.tkDaChon = true;
            GuiTK(kv.Key, n);
            var t = SurvivalTuyetKy.Tra(n.tuyetKy);
            if (t != null) PlayerSurvival.Tim(kv.Key)?.ServerBao("Tự chọn Tuyệt Kỹ: " + t.ten + ".");
        }
        // The event is announced after the picks, at the start of the fight.
        if (bienCo != SVBienCo.Khong)
            BaoChoMoiNguoi("BIẾN CỐ TRẬN: " + SurvivalTuyetKy.TenBienCo(bienCo) + " — " + SurvivalTuyetKy.MoTaBienCo(bienCo));
    }

    private void GuiTK(string tk, SVNguoiChoi n)
    {
        // A null ultimate is sent as "".
        PlayerSurvival.Tim(tk)?.ServerGuiTK(n.tuyetKy ?? "", n.tkDaDung);
    }

    public void ServerTuyetKy(string tk, Vector2 huong)
    {
        if (Pha != SVPhaTran.DangDau) return;
        var n = Lay(tk);
        var f = LayHinh(tk);
        // TkSan on SVNguoiChoi decides readiness; dead, stunned or locked players cannot fire.
        if (n == null || f == null || n.daChet || !n.TkSan) return;
        if (n.DangChoang || Time.time < n.hetGong) return;
        var t = SurvivalTuyetKy.Tra(n.tuyetKy);
        if (t == null) return;
        // Stick length scales placed ultimates: 0.5 puts a black hole at half range, and anything
        // under 0.05 counts as full range.
        float lai = Mathf.Clamp01(huong.magnitude);
        if (lai < 0.05f) lai = 1f;
        var h = huong.sqrMagnitude > 1e-4f ? huong.normalized : Vector2.down;
        // The ultimate is spent and rage emptied only when DungTuyetKy reports success, so
        // failures such as no target keep them.
        if (!DungTuyetKy(tk, n, f, t, h, lai)) return;
        n.tkDaDung = true;
        n.no = 0f;
        GuiTK(tk, n);
        f.RpcHieuUng("tk_bat:" + t.ma, (Vector2)f.transform.position, (Vector2)f.transform.position, (byte)t.doHiem);
        // Legendary ultimates are announced to every participant.
        if (t.doHiem == SVDoHiemTK.TruyenThuyet) BaoChoMoiNguoi(n.tenNhanVat + " dùng " + t.ten + "!");
    }

    private bool DungTuyetKy(string tk, SVNguoiChoi n, SurvivalFighter f, SVTuyetKy t, Vector2 h, float phan)
    {
        var vt = (Vector2)f.transform.position;
        var ps = PlayerSurvival.Tim(tk);
        switch (t.ma)
        {
            case "tk_khonglo":
                {
                    // Current health grows by the same amount as the maximum: 200 rising to 260
                    // adds 60.
                    float mauCu = n.mauToiDa;
                    n.hetKhongLo = Time.time + SurvivalTuyetKy.KHONG_LO_GIAY;
                    n.TinhLaiChiSo();
                    n.mau = Mathf.Min(n.mauToiDa, n.mau + (n.mauToiDa - mauCu));
                    f.RpcHieuUng("tk_khonglo", vt, vt, SurvivalTuyetKy.KHONG_LO_GIAY);
                    return true;
                }
            case "tk_bongma":
                n.hetBongMa = Time.time + SurvivalTuyetKy.BONG_MA_GIAY;
                // Immunity lasts at least until the ghost form ends, and any root or stun is
                // cleared.
                n.hetMienThuong = Mathf.Max(n.hetMienThuong, n.hetBongMa);
                n.hetTroi = n.hetChoang = 0f;
                f.RpcHieuUng("tk_bongma", vt, vt, SurvivalTuyetKy.BONG_MA_GIAY);
                return true;
            case "tk_huyetquy":
                n.hetHuyetQuy = Time.time + SurvivalTuyetKy.HUYET_QUY_GIAY;
                f.RpcHieuUng("tk_huyetquy", vt, vt, SurvivalTuyetKy.HUYET_QUY_GIAY);
                return true;
            case "tk_thepnguoi":
                n.hetThep = Time.time + SurvivalTuyetKy.THEP_GIAY;
                f.RpcHieuUng("tk_thep", vt, vt, SurvivalTuyetKy.THEP_GIAY);
                return true;
            case "tk_phanthan":
                {
                    var vk = n.VuKhiDangCam();
                    float st = SurvivalCombat.SatThuongGoc(n, vk) * SurvivalTuyetKy.PHAN_THAN_CONG;
                    float tam = PhanThanTam(vk);
                    float nhip = PhanThanNhip(vk);
                    // Two clones go out at plus and minus 60 degrees from the aim, each heading
                    // for a point 4.5 ahead (stopped at walls) for 1.1 s before fighting with 1
                    // health.
                    float[] cacGoc = { 60f, -60f };
                    for (int i = 0; i < cacGoc.Length; i++)
                    {
                        var huong = SurvivalCombat.Xoay(h, cacGoc[i]);
                        var dich = SurvivalVaCham.DiemChan(vt, vt + huong * 4.5f);
                        TaoTrieuHoi(tk, SVKieuTrieuHoi.PhanThan, vt, 1f, SurvivalTuyetKy.PHAN_THAN_GIAY, n.TocChay(), st, tam, nhip, dich, 1.1f);
                    }
                    f.RpcHieuUng("tk_phanthan", vt, vt);
                    return true;
                }
            case "tk_soilinh":
                // The wolf appears 0.8 units to the right of the caster and follows the owner when
                // it has no prey.
                TaoTrieuHoi(tk, SVKieuTrieuHoi.Soi, vt + new Vector2(0.8f, 0f), SurvivalTuyetKy.SOI_MAU, SurvivalTuyetKy.SOI_GIAY, SurvivalTuyetKy.SOI_TOC, SurvivalTuyetKy.SOI_CAN, 1.1f, SurvivalTuyetKy.SOI_NHIP, Vector2.zero, 0f);
                f.RpcHieuUng("tk_soilinh", vt, vt);
                return true;
            case "tk_trusuong":
                // The tower has zero speed, so it only fires at targets within its range.
                TaoTrieuHoi(tk, SVKieuTrieuHoi.Tru, vt, SurvivalTuyetKy.TRU_MAU, SurvivalTuyetKy.TRU_GIAY, 0f, SurvivalTuyetKy.TRU_BAN, SurvivalTuyetKy.TRU_TAM, SurvivalTuyetKy.TRU_NHIP, Vector2.zero, 0f);
                f.RpcHieuUng("tk_trusuong", vt, vt);
                return true;
            case "tk_muasaobang":
                {
                    var tam = SurvivalVaCham.DiemChan(vt, vt + h * (SurvivalTuyetKy.SAO_BANG_TAM * phan));
                    for (int i = 0; i < SurvivalTuyetKy.SAO_BANG_SO; i++)
                    {
                        var p = tam + Random.insideUnitCircle * SurvivalTuyetKy.SAO_BANG_VUNG;
                        // Strikes land at 1.1, 1.475, 1.85 s and so on, 0.375 s apart, each at a
                        // random point around the aimed centre.
                        float tre = 0.35f + i * 0.375f + 0.75f;
                        var vet = new SVVetDanh
                        {
                            hinh = SVHinh.Tron,
                            goc = p,
                            huong = Vector2.down,
                            banKinh = SurvivalTuyetKy.SAO_BANG_BK,
                            satThuong = SurvivalTuyetKy.SAO_BANG_ST,
                            tre = tre,
                            xuyenTuong = true,
                            fx = ""
                        };
                        donCho.Add(new DonCho { thoiDiem = Time.time + tre, vet = vet, nguoiDanh = tk, vuKhi = null });
                        f.RpcHieuUng("thienthach", p, p, vet.banKinh, tre);
                    }
                    return true;
                }
            case "tk_lockiem":
                // The sword storm follows its owner; TaoVung replaces any earlier one from the
                // same owner.
                TaoVung(tk, null, new SVVung { kieu = "vung_lockiem", bamChu = true, banKinh = SurvivalTuyetKy.LOC_KIEM_BK, giay = SurvivalTuyetKy.LOC_KIEM_GIAY, nhip = SurvivalTuyetKy.LOC_KIEM_NHIP, satThuong = SurvivalTuyetKy.LOC_KIEM_ST });
                return true;
            case "tk_ronglua":
                // A cone along the aim that also sets burning for 2 s.
                TaoVung(tk, null, new SVVung { kieu = "vung_ronglua", bamChu = true, banKinh = SurvivalTuyetKy.RONG_LUA_TAM, gocNon = SurvivalTuyetKy.RONG_LUA_GOC, huongNon = h, giay = SurvivalTuyetKy.RONG_LUA_GIAY, nhip = SurvivalTuyetKy.RONG_LUA_NHIP, satThuong = SurvivalTuyetKy.RONG_LUA_ST, chay = 2f });
                return true;
            case "tk_daibocpha":
                {
                    // The caster is locked for the same delay as the blast, so it goes off when
                    // the lock ends.
                    n.hetGong = Time.time + SurvivalTuyetKy.DAI_BP_GONG;
                    var vet = new SVVetDanh
                    {
                        hinh = SVHinh.Tron,
                        goc = vt,
                        huong = Vector2.down,
                        banKinh = SurvivalTuyetKy.DAI_BP_BK,
                        satThuong = SurvivalTuyetKy.DAI_BP_ST,
                        tre = SurvivalTuyetKy.DAI_BP_GONG,
                        dayRa = SurvivalTuyetKy.DAI_BP_DAY,
                        fx = ""
                    };
                    donCho.Add(new DonCho { thoiDiem = Time.time + vet.tre, vet = vet, nguoiDanh = tk, vuKhi = null });
                    f.RpcHieuUng("tk_daibocpha", vt, vt, vet.banKinh, vet.tre);
                    return true;
                }
            case "tk_ngungdong":
                {
                    float ban = SurvivalTuyetKy.NGUNG_BK;
                    foreach (var kv in dangDau)
                    {
                        if (kv.Key == tk) continue;
                        var mt = kv.Value;
                        // Players hit get immunity for the stun length plus NGUNG_MIEN; monsters
                        // have none and can be stunned again.
                        if (mt.daChet || Time.time < mt.hetMienNgung) continue;
                        var fk = LayHinh(kv.Key);
                        if (fk == null || Vector2.Distance((Vector2)fk.transform.position, vt) > ban) continue;
                        DatChoang(mt, fk, SurvivalTuyetKy.NGUNG_GIAY, "ngung");
                        mt.hetMienNgung = Time.time + SurvivalTuyetKy.NGUNG_GIAY + SurvivalTuyetKy.NGUNG_MIEN;
                    }
                    foreach (var m in quai)
                        if (m != null && !m.DaChet && Vector2.Distance((Vector2)m.transform.position, vt) <= ban)
                            QuaiChoang(m, SurvivalTuyetKy.NGUNG_GIAY, "ngung");
                    foreach (var th in trieuHoi)
                        if (!th.chet && th.chu != tk && Vector2.Distance(th.viTri, vt) <= ban)
                            th.hanDanh = Time.time + SurvivalTuyetKy.NGUNG_GIAY;
                    f.RpcHieuUng("tk_ngungdong", vt, vt, ban);
                    return true;
                }
            case "tk_hoden":
                {
                    // The black hole's centre is aimed with stick strength and stopped at walls.
                    var tam = SurvivalVaCham.DiemChan(vt, vt + h * (SurvivalTuyetKy.HO_DEN_TAM * phan));
                    TaoVung(tk, null, new SVVung { kieu = "vung_hoden", tam = tam, banKinh = SurvivalTuyetKy.HO_DEN_BK, giay = SurvivalTuyetKy.HO_DEN_GIAY, nhip = 0.25f, satThuong = 2.5f, keoVeTam = 4.5f });
                    return true;
                }
            case "tk_doicho":
                {
                    // Prefers someone inside a 35-degree half-angle of the aim within DOI_CHO_TAM,
                    // else the nearest in range.
                    var fk = TimNguoiTheoHuong(tk, vt, h, SurvivalTuyetKy.DOI_CHO_TAM, 35f);
                    if (fk == null)
                    {
                        ps?.ServerBao("Không có ai trong tầm để đổi chỗ.");
                        return false;
                    }
                    var p = (Vector2)fk.transform.position;
                    f.SrvThoiKeo();
                    fk.SrvThoiKeo();
                    // Both positions pass through GoKet with radius 0.34 before being applied,
                    // after any pull is cancelled on both fighters.
                    f.transform.position = SurvivalVaCham.GoKet(p, 0.34f);
                    fk.transform.position = SurvivalVaCham.GoKet(vt, 0.34f);
                    f.RpcHieuUng("tk_doicho", vt, p);
                    return true;
                }
            case "tk_phuonghoang":
                // Opens the window in which TruMau turns a lethal hit into a revive.
                n.hetPhuongHoang = Time.time + SurvivalTuyetKy.PHUONG_GIAY;
                f.RpcHieuUng("tk_phuonghoang_bat", vt, vt, SurvivalTuyetKy.PHUONG_GIAY);
                return true;
            case "tk_tuanguoc":
                {
                    // Tìm mốc gần nhất với 4 giây trước (bỏ qua nửa giây vừa rồi)
                    float moc = Time.time - SurvivalTuyetKy.TUA_GIAY;
                    // Picks the sample closest to TUA_GIAY ago, skipping unused slots (negative
                    // time) and samples from the last 0.5 s: for 4 s, samples 3.9 and 4.2 s old
                    // give the 3.9 one.
                    int chon = -1;
                    float lech = float.MaxValue;
                    for (int i = 0; i < n.tuaLuc.Length; i++)
                    {
                        if (n.tuaLuc[i] < 0f || n.tuaLuc[i] > Time.time - 0.5f) continue;
                        float d = Mathf.Abs(n.tuaLuc[i] - moc);
                        if (d < lech)
                        {
                            lech = d;
                            chon = i;
                        }
                    }
                    if (chon < 0)
                    {
                        ps?.ServerBao("Chưa có quá khứ để tua về.");
                        return false;
                    }
                    var luu = n.tuaLichSu[chon];
                    var ve = SurvivalVaCham.GoKet(new Vector2(luu.x, luu.y), 0.34f);
                    f.SrvThoiKeo();
                    f.transform.position = ve;
                    // Health is restored from the sample, kept between 1 and the current maximum,
                    // and root and stun are cleared.
                    n.mau = Mathf.Clamp(luu.z, 1f, n.mauToiDa);
                    n.hetTroi = n.hetChoang = 0f;
                    f.RpcHieuUng("tk_tuanguoc", vt, ve);
                    return true;
                }
            case "tk_matthan":
                n.hetMatThan = Time.time + SurvivalTuyetKy.MAT_THAN_GIAY;
                // Zeroing the send timer makes NhipTuyetKy send positions on the next tick.
                n.hetGuiMatThan = 0f;
                ps?.ServerTamNhin(2f, SurvivalTuyetKy.MAT_THAN_GIAY);
                f.RpcHieuUng("tk_matthan", vt, vt, SurvivalTuyetKy.MAT_THAN_GIAY);
                return true;
            case "tk_chunhansuong":
                // Until this time NhipSuong deals no fog damage and strips no gems.
                n.hetChuSuong = Time.time + SurvivalTuyetKy.CHU_SUONG_GIAY;
                f.RpcHieuUng("tk_chusuong", vt, vt, SurvivalTuyetKy.CHU_SUONG_GIAY);
                return true;
            case "tk_daotac":
                return DaoTac(tk, n, f, vt);
            case "tk_ketgioi":
                // The barrier heals everyone inside by 1.5 % of maximum health every 0.5 s, and
                // BiKetGioiChan blocks hits from outside.
                TaoVung(tk, null, new SVVung { kieu = "vung_ketgioi", tam = vt, banKinh = SurvivalTuyetKy.KET_GIOI_BK, giay = SurvivalTuyetKy.KET_GIOI_GIAY, nhip = 0.5f, hoiPhanTram = 0.015f, moiNguoiTrong = true });
                return true;
            // An unknown code reports failure, so nothing is spent.
            default:
                return false;
        }
    }

    /// Ưu tiên người trong nón hướng ngắm; không có thì lấy người gần nhất trong tầm.
    private SurvivalFighter TimNguoiTheoHuong(string tk, Vector2 vt, Vector2 h, float tam, float nuaGoc)
    {
        SurvivalFighter trongNon = null;
        SurvivalFighter ganNhat = null;
        float diemNon = float.MaxValue;
        float kcGan = float.MaxValue;
        foreach (var kv in dangDau)
        {
            if (kv.Key == tk) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var fk = LayHinh(kv.Key);
            if (fk == null) continue;
            var v = (Vector2)fk.transform.position - vt;
            float d = v.magnitude;
            // Anyone beyond the range is ignored for both choices.
            if (d > tam) continue;
            if (d < kcGan)
            {
                kcGan = d;
                ganNhat = fk;
            }
            float goc = Vector2.Angle(h, v);
            // The cone choice minimises angle in degrees plus distance in units: 10 degrees at 3
            // scores 13 and beats 0 degrees at 5 scoring 5 only if 5 were larger, so here the one
            // at 5 wins.
            if (goc <= nuaGoc && goc + d < diemNon)
            {
                diemNon = goc + d;
                trongNon = fk;
            }
        }
        return trongNon != null ? trongNon : ganNhat;
    }

    private bool DaoTac(string tk, SVNguoiChoi n, SurvivalFighter f, Vector2 vt)
    {
        string tkNan = null;
        SVNguoiChoi nan = null;
        float gan = float.MaxValue;
        Vector2 viTriNan = Vector2.zero;
        foreach (var kv in dangDau)
        {
            if (kv.Key == tk) continue;
            var o = kv.Value;
            // Only the nearest player in range with at least one socketed gem can be robbed.
            if (o.daChet || o.CacMonCoDa().Count == 0) continue;
            var fk = LayHinh(kv.Key);
            if (fk == null) continue;
            float d = Vector2.Distance((Vector2)fk.transform.position, vt);
            if (d > SurvivalTuyetKy.DAO_TAC_TAM || d >= gan) continue;
            gan = d;
            nan = o;
            tkNan = kv.Key;
            viTriNan = (Vector2)fk.transform.position;
        }
        if (nan == null)
        {
            PlayerSurvival.Tim(tk)?.ServerBao("Không có ai mang đá trong tầm.");
            return false;
        }
        var mons = nan.CacMonCoDa();
        // A random item with gems, then a random filled socket in it.
        var mon = mons[Random.Range(0, mons.Count)];
        var oCo = new List<int>();
        for (int i = 0; i < mon.daCam.Length; i++)
            if (mon.daCam[i] != null) oCo.Add(i);
        int oChon = oCo[Random.Range(0, oCo.Count)];
        var da = mon.daCam[oChon];
        // The gem leaves the victim, whose stats and bag update; it lands near the thief as a
        // floor drop, not in the thief's bag.
        mon.daCam[oChon] = null;
        nan.TinhLaiChiSo();
        GuiTui(tkNan);
        ThaXuongDat(da, vt + Random.insideUnitCircle * 0.4f);
        PlayerSurvival.Tim(tkNan)?.ServerBao(n.tenNhanVat + " vừa giật mất " + da.TenDayDu() + " của bạn!");
        PlayerSurvival.Tim(tk)?.ServerBao("Giật được " + da.TenDayDu() + "!");
        f.RpcHieuUng("tk_daotac", viTriNan, vt);
        return true;
    }

    private string DungBiKip(string tk, SVNguoiChoi n)
    {
        // This text is also checked by ServerDungTieuHao, which then keeps the item unspent.
        if (string.IsNullOrEmpty(n.tuyetKy)) return "Bạn chưa có Tuyệt Kỹ.";
        if (!n.tkDaDung)
        {
            // Chưa dùng: đổi sang một Tuyệt Kỹ khác
            var boQua = new List<string> { n.tuyetKy };
            // Unused ultimate: reroll to a different one, allowed if it is not legendary or fewer
            // than TRUYEN_THUYET_TOI_DA participants hold it.
            string moi = SurvivalTuyetKy.RutMot(boQua, ma =>
                DemNguoiCam(ma) < SurvivalTuyetKy.TRUYEN_THUYET_TOI_DA || SurvivalTuyetKy.Tra(ma).doHiem != SVDoHiemTK.TruyenThuyet);
            // An empty result makes ServerDungTieuHao return without spending the item.
            if (string.IsNullOrEmpty(moi)) return "";
            n.tuyetKy = moi;
            GuiTK(tk, n);
            var t = SurvivalTuyetKy.Tra(moi);
            return "Bí Kíp đổi Tuyệt Kỹ thành " + (t != null ? t.ten : moi) + "!";
        }
        // Used ultimate: it becomes usable again with rage emptied, so it must be charged again.
        n.tkDaDung = false;
        n.no = 0f;
        GuiTK(tk, n);
        return "Bí Kíp: được dùng Tuyệt Kỹ thêm một lần — nạp đầy Nộ để bật!";
    }

    private int DemNguoiCam(string ma)
    {
        // Counts every participant holding the code, dead ones included.
        int d = 0;
        foreach (var kv in dangDau)
            if (kv.Value.tuyetKy == ma) d++;
        return d;
    }
    #endregion

    #region Triệu hồi

    public SVTrieuHoi TaoTrieuHoi(string chu, SVKieuTrieuHoi kieu, Vector2 vt, float mau, float giay, float toc, float satThuong, float tamDanh, float nhipDanh, Vector2 dichChay, float giayChay)
    {
        if (trieuHoi.Count >= TRIEU_HOI_TOI_DA) return null;
        // The spawn point passes through GoKet, health is at least 1, attacks are at least 0.2 s
        // apart and the first attack waits 0.5 s; towers use radius 0.5, others 0.42.
        var th = new SVTrieuHoi
        {
            id = idTrieuHoiKe++,
            kieu = (byte)kieu,
            chu = chu ?? "",
            viTri = SurvivalVaCham.GoKet(vt, 0.34f),
            mau = Mathf.Max(1f, mau),
            mauToiDa = Mathf.Max(1f, mau),
            het = Time.time + giay,
            toc = toc,
            satThuong = satThuong,
            tamDanh = tamDanh,
            nhipDanh = Mathf.Max(0.2f, nhipDanh),
            hanDanh = Time.time + 0.5f,
            dichChay = dichChay,
            hetChay = Time.time + giayChay,
            banKinh = kieu == SVKieuTrieuHoi.Tru ? 0.5f : 0.42f
        };
        trieuHoi.Add(th);
        hetGuiTrieuHoi = 0f;
        return th;
    }

    private void TrieuHoiAnDon(SVTrieuHoi th, float st, bool chiMang)
    {
        // The damage number goes to the owner's fighter only; health at zero or below removes the
        // summon.
        if (th == null || th.chet || st <= 0f) return;
        var f = LayHinh(th.chu);
        if (f != null) f.RpcHieuUng("th_so", th.viTri, th.viTri, st, chiMang ? 1f : 0f);
        th.mau -= st;
        if (th.mau <= 0f) XoaTrieuHoi(th, true);
    }

    private void XoaTrieuHoi(SVTrieuHoi th, bool tan)
    {
        // Safe to call twice: the chet flag makes later calls do nothing.
        if (th == null || th.chet) return;
        th.chet = true;
        trieuHoi.Remove(th);
        var f = LayHinh(th.chu);
        if (f != null) f.RpcTrieuHoiXoa(th.id, tan);
    }

    private void XoaTrieuHoiCuaChu(string chu)
    {
        // Runs backwards because XoaTrieuHoi removes from the list.
        for (int i = trieuHoi.Count - 1; i >= 0; i--)
            if (trieuHoi[i].chu == chu) XoaTrieuHoi(trieuHoi[i], true);
    }

    private void NhipTrieuHoi(float buoc)
    {
        for (int i = trieuHoi.Count - 1; i >= 0; i--)
        {
            // A summon attack can remove other summons, so the list may have shrunk under the loop
            // index.
            if (i >= trieuHoi.Count) continue;
            var th = trieuHoi[i];
            // Expired summons are removed; the rest think and act.
            if (Time.time >= th.het) XoaTrieuHoi(th, true);
            else NaoTrieuHoi(th, buoc);
        }
        // Batches go out at most every 0.1 s and only when a summon exists; a summon's removal is
        // reported separately by XoaTrieuHoi.
        if (Time.time < hetGuiTrieuHoi || trieuHoi.Count == 0) return;
        hetGuiTrieuHoi = Time.time + 0.1f;
        // Gửi theo chủ: mỗi chủ một gói
        var theoChu = new Dictionary<string, List<SVTrieuHoiMsg>>();
        foreach (var th in trieuHoi)
        {
            // One packet per owner, sent through that owner's fighter.
            if (!theoChu.TryGetValue(th.chu, out var ds))
                theoChu[th.chu] = ds = new List<SVTrieuHoiMsg>();
            // Health is packed into a byte: 25 of 100 gives 63.75, which rounds to 64.
            ds.Add(new SVTrieuHoiMsg
            {
                id = th.id,
                kieu = th.kieu,
                viTri = th.viTri,
                huong = th.huong,
                trangThai = th.trangThai,
                mau = (byte)Mathf.Clamp(Mathf.RoundToInt(th.mau / th.mauToiDa * 255f), 0, 255)
            });
        }
        foreach (var kv in theoChu)
        {
            var f = LayHinh(kv.Key);
            if (f != null) f.RpcTrieuHoi(kv.Value.ToArray());
        }
    }

    private void NaoTrieuHoi(SVTrieuHoi th, float buoc)
    {
        var kieu = (SVKieuTrieuHoi)th.kieu;
        // Decoys only stand still in the idle state.
        if (kieu == SVKieuTrieuHoi.AnhGia)
        {
            th.trangThai = 0;
            return;
        }
        // An attack in progress holds the summon for 0.35 s.
        if (Time.time < th.hetDangDanh) return;
        th.trangThai = 0;
        // While the wait for its next attack is longer than a full attack interval (only when
        // something pushed it out, such as Ngưng Động) the summon does nothing at all.
        if (Time.time < th.hanDanh && th.hanDanh - Time.time > th.nhipDanh) return;
        // Clones first run to their assigned point before looking for targets.
        if (kieu == SVKieuTrieuHoi.PhanThan && Time.time < th.hetChay)
        {
            DiTrieuHoi(th, th.dichChay, buoc);
            return;
        }
        // Towers search only within their attack range; others look 7 units out and walk closer.
        float tamTim = kieu == SVKieuTrieuHoi.Tru ? th.tamDanh : 7f;
        if (!TimDichTrieuHoi(th, tamTim, out var dich, out var mt, out var qu, out var thDich))
        {
            // Sói không có mồi thì chạy theo chủ
            if (kieu == SVKieuTrieuHoi.Soi)
            {
                // A wolf without prey follows its owner, stopping within 2 units.
                var fc = LayHinh(th.chu);
                if (fc != null && Vector2.Distance((Vector2)fc.transform.position, th.viTri) > 2f)
                    DiTrieuHoi(th, (Vector2)fc.transform.position, buoc);
            }
            return;
        }
        float kc = Vector2.Distance(th.viTri, dich);
        var v = dich - th.viTri;
        if (v.sqrMagnitude > 1e-4f) th.huong = v.normalized;
        // Out of reach, non-towers walk toward the target; towers never move.
        if (kieu != SVKieuTrieuHoi.Tru && kc > th.tamDanh)
        {
            DiTrieuHoi(th, dich, buoc);
            return;
        }
        // Reaching the target still waits for the attack cooldown.
        if (Time.time < th.hanDanh) return;
        th.hanDanh = Time.time + th.nhipDanh;
        // trangThai is 2 while attacking, 1 while moving (set in DiTrieuHoi) and 0 otherwise.
        th.trangThai = 2;
        th.hetDangDanh = Time.time + 0.35f;
        var chu = Lay(th.chu);
        // A clone whose owner holds a weapon repeats that weapon's attack instead of a plain hit.
        var vk = kieu == SVKieuTrieuHoi.PhanThan && chu != null ? chu.VuKhiDangCam() : null;
        if (vk != null && vk.Goc() != null)
        {
            PhanThanRaDon(th, vk, dich);
            return;
        }
        // An owner who has left the match gives a null attacker, so kills give no points.
        if (mt != null) DanhNguoi(chu, null, mt, th.satThuong, "trieuhoi");
        else if (qu != null) DanhQuai(chu, null, qu, th.satThuong, false);
        else if (thDich != null) TrieuHoiAnDon(thDich, th.satThuong, false);
        var f = LayHinh(th.chu);
        if (f == null) return;
        if (kieu == SVKieuTrieuHoi.Tru) f.RpcHieuUng("tru_ban", th.viTri + Vector2.up * 0.9f, dich);
        else if (kieu == SVKieuTrieuHoi.PhanThan) f.RpcHieuUng("th_chem", th.viTri, dich);
        else f.RpcHieuUng("quai_danh", th.viTri, dich);
    }

    public static float PhanThanTam(SVVatPham vk)
    {
        if (vk == null || vk.Goc() == null) return 1.3f;
        // The reach is 85 % of the weapon's range, kept between 1.1 and 6.5: a range of 4 gives
        // 3.4.
        return Mathf.Clamp(SurvivalCombat.Tam(vk) * 0.85f, 1.1f, 6.5f);
    }

    public static float PhanThanNhip(SVVatPham vk)
    {
        if (vk == null || vk.Goc() == null) return 1f;
        // Clones never attack faster than once per second.
        return Mathf.Max(1f, SurvivalCombat.NhipDanh(vk));
    }

    private void PhanThanRaDon(SVTrieuHoi th, SVVatPham vk, Vector2 dich)
    {
        float goc = SurvivalCombat.SatThuongGoc(null, vk);
        // Scales the weapon's hits to the clone's damage: 12 against a base of 40 gives 0.3; a
        // near-zero base falls back to 0.3.
        float heSo = goc > 0.01f ? th.satThuong / goc : 0.3f;
        var h = dich - th.viTri;
        h = h.sqrMagnitude > 1e-4f ? h.normalized : th.huong;
        var f = LayHinh(th.chu);
        foreach (var vet in SurvivalCombat.DonPhanThan(vk, th.viTri, h, heSo))
        {
            bool laDay = vet.fx.StartsWith("xich") || vet.fx == "luoi" || vet.fx == "luoi_dien";
            if (vet.hinh == SVHinh.Duong & laDay)
            {
                float xa = TamXichCham(th.chu, vet);
                // Chain and net lines are shortened to the first thing they touch, and their delay
                // grows by flight time over that distance.
                vet.tre += xa / (vet.fx.StartsWith("xich") ? SurvivalConfig.XICH_TOC_BAY : SurvivalConfig.LUOI_TOC_BAY);
                vet.tam = Mathf.Min(vet.tam, xa + 0.3f);
            }
            // Hits with no delay apply now; the rest are queued under the owner's name with the
            // owner's weapon.
            if (vet.tre <= 0f) ApVet(th.chu, vk, vet);
            else donCho.Add(new DonCho { thoiDiem = Time.time + vet.tre, vet = vet, nguoiDanh = th.chu, vuKhi = vk });
            // Effect names are prefixed "pt:" so clients can tell clone attacks apart.
            if (f != null && !string.IsNullOrEmpty(vet.fx))
                f.RpcHieuUng("pt:" + vet.fx, vet.goc, vet.goc + vet.huong * Mathf.Max(vet.tam, vet.banKinh), vet.banKinh, vet.tre);
        }
    }

    private void DiTrieuHoi(SVTrieuHoi th, Vector2 dich, float buoc)
    {
        var v = dich - th.viTri;
        // Within 0.1 of the destination the summon stops moving.
        if (v.sqrMagnitude < 0.01f) return;
        th.huong = v.normalized;
        var moi = Vector2.MoveTowards(th.viTri, dich, th.toc * buoc);
        // Moves at most toc * step toward the target, sliding along walls with radius 0.34.
        th.viTri = SurvivalVaCham.Truot(th.viTri, moi, 0.34f);
        th.trangThai = 1;
    }

    private bool TimDichTrieuHoi(SVTrieuHoi th, float tam, out Vector2 dich, out SVNguoiChoi mtRa, out SurvivalMonster qRa, out SVTrieuHoi thRa)
    {
        dich = Vector2.zero;
        mtRa = null;
        qRa = null;
        thRa = null;
        float gan = float.MaxValue;
        foreach (var kv in dangDau)
        {
            if (kv.Key == th.chu) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            var p = (Vector2)f.transform.position;
            float d = Vector2.Distance(p, th.viTri);
            // Players and monsters need line of sight; enemy summons below are found without that
            // check.
            if (d > tam || d >= gan || SurvivalVaCham.BiChe(th.viTri, p)) continue;
            gan = d; dich = p; mtRa = n; qRa = null; thRa = null;
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            var p = (Vector2)m.transform.position;
            float d = Vector2.Distance(p, th.viTri);
            if (d > tam || d >= gan || SurvivalVaCham.BiChe(th.viTri, p)) continue;
            gan = d; dich = p; mtRa = null; qRa = m; thRa = null;
        }
        foreach (var t in trieuHoi)
        {
            // A summon never targets its owner's summons or itself.
            if (t.chet || t.chu == th.chu || ReferenceEquals(t, th)) continue;
            float d = Vector2.Distance(t.viTri, th.viTri);
            if (d > tam || d >= gan) continue;
            gan = d; dich = t.viTri; mtRa = null; qRa = null; thRa = t;
        }
        // Reports whether anything was found; the out values say which kind it was.
        return gan < float.MaxValue;
    }

    private void NhipTuyetKy(float buoc)
    {
        // Summons are ticked first, then position broadcasts.
        NhipTrieuHoi(buoc);
        // Mắt Thần: gửi vị trí mọi người cho người đang bật
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            // Positions of all other living players go out every 0.5 s to each player with the
            // all-seeing ultimate active.
            if (n.daChet || Time.time >= n.hetMatThan || Time.time < n.hetGuiMatThan) continue;
            n.hetGuiMatThan = Time.time + 0.5f;
            var ds = new List<Vector2>();
            foreach (var kk in dangDau)
            {
                if (kk.Key == kv.Key || kk.Value.daChet) continue;
                var fk = LayHinh(kk.Key);
                if (fk != null) ds.Add((Vector2)fk.transform.position);
            }
            PlayerSurvival.Tim(kv.Key)?.ServerMatThan(ds.ToArray(), 0.6f);
        }
    }

    private void DonTuyetKy()
    {
        // Summons are dropped without removal messages; clients are not told here.
        trieuHoi.Clear();
        hetHutMauFx.Clear();
    }
    #endregion

    #region Thế giới: rương, quái, sương

    private void DungTheGioi(int hat)
    {
        // Clears the previous world, including monsters, before building the new one.
        DonTheGioi();
        // Saves and later restores Unity's global random state, so the seeded layout does not
        // change randomness used elsewhere.
        var cu = Random.state;
        Random.InitState(hat);
        float nua = 48f;
        // Chests sit in squares around the map centre: wooden up to 45.6 out, iron up to 36,
        // ancient up to 13.44, so better chests cluster toward the middle.
        for (int i = 0; i < SurvivalConfig.SO_RUONG_GO; i++) ruong.Add(new Ruong { viTri = DiemNgauNhien(nua * 0.95f), loai = SVNguon.RuongGo });
        for (int i = 0; i < SurvivalConfig.SO_RUONG_SAT; i++) ruong.Add(new Ruong { viTri = DiemNgauNhien(nua * 0.75f), loai = SVNguon.RuongSat });
        for (int i = 0; i < SurvivalConfig.SO_KET_CO; i++) ruong.Add(new Ruong { viTri = DiemNgauNhien(nua * 0.28f), loai = SVNguon.KetCo });
        Random.state = cu;
        // Monsters use a separate stream seeded from the same value.
        SinhQuai(hat);
    }

    private static Vector2 DiemNgauNhien(float nuaCanh) =>
        SurvivalConfig.TAM_BAN_DO + new Vector2(Random.Range(-nuaCanh, nuaCanh), Random.Range(-nuaCanh, nuaCanh));

    private void SinhQuai(int hat)
    {
        var scene = SceneManager.GetSceneByName("SinhTon");
        // Without the loaded match scene no monsters are spawned, only an error is logged.
        if (!scene.IsValid() || !scene.isLoaded)
        {
            Debug.LogError("[SinhTon] Scene 'SinhTon' chưa được nạp. Thêm nó vào 'Scenes To Load On Server' của ServerSceneLoader.");
            return;
        }
        var cu = Random.state;
        // Seeding with hat + 13 keeps monster placement from repeating the chest stream.
        Random.InitState(hat + 13);
        float nua = 48f;
        for (int i = 0; i < SurvivalConfig.SO_QUAI; i++)
        {
            // TI_LE_QUAI_BAN is the share of ranged monsters; the rest are melee.
            var kieu = Random.value < SurvivalConfig.TI_LE_QUAI_BAN ? SVKieuQuai.Ban : SVKieuQuai.Chem;
            TaoQuai(quaiPrefab, DiemNgauNhien(nua * 0.9f), scene, false, kieu);
        }
        var tam = SurvivalConfig.TAM_BAN_DO;
        // Fixed boss spots: two in the lower corners and one above the centre; the third boss is
        // ranged.
        Vector2[] choTrum =
        {
            tam + new Vector2(-nua * 0.62f, -nua * 0.62f),
            tam + new Vector2(nua * 0.62f, -nua * 0.55f),
            tam + new Vector2(0f, nua * 0.66f)
        };
        for (int i = 0; i < SurvivalConfig.SO_TRUM && i < choTrum.Length; i++)
            TaoQuai(trumPrefab, choTrum[i], scene, true, i == 2 ? SVKieuQuai.Ban : SVKieuQuai.Chem);
        Random.state = cu;
    }

    private void TaoQuai(GameObject prefab, Vector2 vt, Scene scene, bool laTrum, SVKieuQuai kieu)
    {
        if (prefab == null) return;
        var go = Instantiate(prefab, vt, Quaternion.identity);
        SceneManager.MoveGameObjectToScene(go, scene);
        // Spawned on the network first; position and setup are applied after.
        InstanceFinder.ServerManager.Spawn(go);
        var m = go.GetComponent<SurvivalMonster>();
        if (m == null)
        {
            Debug.LogError("[SinhTon] Prefab quái thiếu component SurvivalMonster.");
            InstanceFinder.ServerManager.Despawn(go);
            return;
        }
        // The spot is pushed out of walls with radius 0.34 before setup.
        vt = SurvivalVaCham.GoKet(vt, 0.34f);
        go.transform.position = vt;
        m.kieu = kieu;
        m.SrvKhoiTao(laTrum, vt);
        quai.Add(m);
    }

    private void DonTheGioi()
    {
        ruong.Clear();
        // Floor drops, queued hits, zones, mines, spikes and summons are all discarded along with
        // monsters.
        doRoi.Clear();
        donCho.Clear();
        DonThucTinh();
        DonTuyetKy();
        foreach (var m in quai)
        {
            if (m != null && m.NetworkObject != null && m.NetworkObject.IsSpawned)
                InstanceFinder.ServerManager.Despawn(m.NetworkObject);
        }
        quai.Clear();
        mocTuocDa.Clear();
        vongHienTai = -1;
        // The fog goes back to the full 96 radius at the map centre for the next match.
        banKinhBo = 96f;
        banKinhBoKe = 96f;
        tamBo = SurvivalConfig.TAM_BAN_DO;
        tamBoKe = SurvivalConfig.TAM_BAN_DO;
        soTiepTeDaTha = 0;
        daHoiSinhTrum = false;
        idDoRoiKe = 1;
    }

    private void NhipSuong(float troi, float buoc)
    {
        int vong = -1;
        // Picks the last round whose start time has passed, so a late tick jumps straight to the
        // latest round.
        for (int i = 0; i < SurvivalConfig.CAC_VONG.Length; i++)
            if (troi >= SurvivalConfig.CAC_VONG[i].giayBatDau) vong = i;
        if (vong > vongHienTai)
        {
            vongHienTai = vong;
            // Each round's radius is 48 times its remaining share: 0.5 gives 24.
            float bkMoi = 48f * SurvivalConfig.CAC_VONG[vong].phanConLai;
            float lech = Mathf.Max(0f, banKinhBo - bkMoi);
            // The new centre can drift up to 70 % of the shrink: going from 48 to 24 lets it move
            // up to 16.8 units.
            tamBoKe = tamBo + Random.insideUnitCircle * lech * 0.7f;
            banKinhBoKe = bkMoi;
            batDauCo = Time.time;
            BaoChoMoiNguoi($"Sương Quên đang siết! Vòng {vong + 1}.");
        }
        // Co dần trong 25 giây
        if (vongHienTai >= 0 && Time.time < batDauCo + 25f)
        {
            // The lerp factor t * step * 4 starts near zero and grows over the 25 s; after that
            // the ring snaps to its target.
            float t = (Time.time - batDauCo) / 25f;
            tamBo = Vector2.Lerp(tamBo, tamBoKe, t * buoc * 4f);
            banKinhBo = Mathf.Lerp(banKinhBo, banKinhBoKe, t * buoc * 4f);
        }
        else if (vongHienTai >= 0)
        {
            tamBo = tamBoKe;
            banKinhBo = banKinhBoKe;
        }
        if (vongHienTai < 0) return;
        var cv = SurvivalConfig.CAC_VONG[vongHienTai];
        foreach (var kv in dangDau)
        {
            var n = kv.Value;
            if (n.daChet) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            var p = (Vector2)f.transform.position;
            // Players inside the ring or protected by the fog-master ultimate take no fog damage.
            if (Vector2.Distance(p, tamBo) <= banKinhBo || Time.time < n.hetChuSuong) continue;
            // Damage per second is a share of maximum health, at least 1: 200 with 0.02 is 4 per
            // second, 0.2 per tick.
            float st = Mathf.Max(1f, n.mauToiDa * cv.phanMauMoiGiay) * buoc;
            TruMau(n, st, null, "suong");
            // Fog also strips gems on the round's own timer.
            TuocMotVienDa(kv.Key, n, p, cv.giayTuocDa);
        }
    }

    private void TuocMotVienDa(string taiKhoan, SVNguoiChoi n, Vector2 vt, float chuKy)
    {
        mocTuocDa.TryGetValue(taiKhoan, out var moc);
        // One gem per account at most every chuKy seconds.
        if (Time.time - moc < chuKy) return;
        mocTuocDa[taiKhoan] = Time.time;
        var mons = n.CacMonCoDa();
        if (mons.Count == 0) return;
        // A random item that has gems loses its first filled socket, and the gem drops within 1.2
        // units.
        var mon = mons[Random.Range(0, mons.Count)];
        for (int i = 0; i < mon.daCam.Length; i++)
        {
            if (mon.daCam[i] == null) continue;
            var da = mon.daCam[i];
            mon.daCam[i] = null;
            ThaXuongDat(da, vt + Random.insideUnitCircle * 1.2f);
            n.TinhLaiChiSo();
            var ps = PlayerSurvival.Tim(taiKhoan);
            if (ps != null) ps.ServerBao("Sương tước mất " + da.TenDayDu() + "!");
            return;
        }
    }

    private void NhipTiepTe(float troi)
    {
        if (soTiepTeDaTha >= SurvivalConfig.GIAY_TIEP_TE.Length) return;
        // At most one drop per tick, in configured order.
        if (troi < SurvivalConfig.GIAY_TIEP_TE[soTiepTeDaTha]) return;
        soTiepTeDaTha++;
        // The drop lands within 60 % of the current ring radius, so it is inside the safe area.
        var cho = tamBo + Random.insideUnitCircle * banKinhBo * 0.6f;
        foreach (var v in SurvivalLoot.Boc(SVNguon.TiepTe, false, false))
            ThaXuongDat(v, cho + Random.insideUnitCircle * 1.5f);
        BaoChoMoiNguoi("Kiện tiếp tế vừa rơi trong vùng an toàn!");
    }

    private void NhipTrumHoiSinh(float troi)
    {
        if (daHoiSinhTrum || troi < SurvivalConfig.GIAY_TRUM_HOI_SINH) return;
        daHoiSinhTrum = true;
        // Every boss is revived once, dead or alive.
        foreach (var m in quai)
            if (m != null && m.LaTrum) m.SrvHoiSinh();
        BaoChoMoiNguoi("Ba trùm khu đã sống lại, đồ rơi tốt hơn trước!");
    }

    private void NhipQuai(float buoc)
    {
        for (int i = 0; i < quai.Count; i++)
        {
            var m = quai[i];
            if (m == null) continue;
            // Monsters receive this manager to call back into it.
            m.SrvNhip(buoc, this);
        }
    }

    public void ThaXuongDat(SVVatPham v, Vector2 vt)
    {
        if (v == null) return;
        // Each drop gets a new id, which clients use to ask for it through ServerNhat.
        doRoi.Add(new DoRoi { id = idDoRoiKe++, viTri = vt, mon = v });
    }

    public string ServerNhat(string taiKhoan, int idDo)
    {
        var n = Lay(taiKhoan);
        var f = LayHinh(taiKhoan);
        if (n == null || f == null || n.daChet) return "";
        for (int i = 0; i < doRoi.Count; i++)
        {
            var d = doRoi[i];
            if (d.id != idDo) continue;
            // Only the first drop with the id is considered; too far means more than 1.8 units.
            if (Vector2.Distance((Vector2)f.transform.position, d.viTri) > 1.8f) return "Quá xa!";
            // A full backpack leaves the drop on the floor.
            if (!n.Nhet(d.mon)) return "Ba lô đầy! Vứt bớt đi đã.";
            doRoi.RemoveAt(i);
            n.TinhLaiChiSo();
            GuiTui(taiKhoan);
            return "Nhặt được " + d.mon.TenDayDu() + ".";
        }
        return "";
    }

    public List<SVDoRoiMsg> DoRoiGan(Vector2 vt)
    {
        var ds = new List<SVDoRoiMsg>();
        foreach (var d in doRoi)
        {
            // Only drops within 18 units of the point are listed.
            if (Vector2.Distance(d.viTri, vt) > 18f) continue;
            ds.Add(new SVDoRoiMsg { id = d.id, viTri = d.viTri, mon = SVMonMsg.Tu(d.mon) });
        }
        return ds;
    }

    public string ServerMoRuong(string taiKhoan, int chiSo)
    {
        var n = Lay(taiKhoan);
        var f = LayHinh(taiKhoan);
        if (n == null || f == null || n.daChet) return "";
        // Bad indexes return "" without a message.
        if (chiSo < 0 || chiSo >= ruong.Count) return "";
        if (Pha != SVPhaTran.DangDau) return "Trận chưa bắt đầu!";
        var r = ruong[chiSo];
        if (r.daMo) return "Rương này mở rồi.";
        // Someone else's claim blocks only while that player is alive, has a fighter and stands
        // within 1.8; otherwise the claim is taken over.
        if (!string.IsNullOrEmpty(r.nguoiDangMo) && r.nguoiDangMo != taiKhoan)
        {
            var khac = Lay(r.nguoiDangMo);
            var fKhac = LayHinh(r.nguoiDangMo);
            if (khac != null && !khac.daChet && fKhac != null && Vector2.Distance((Vector2)fKhac.transform.position, r.viTri) <= 1.8f)
                return "Người khác đang mở rương này!";
        }
        if (Vector2.Distance((Vector2)f.transform.position, r.viTri) > 1.8f) return "Lại gần rương đã!";
        // Opening takes 6 s for ancient, 3 s for iron and 1 s for wooden chests.
        float giay = r.loai == SVNguon.KetCo ? 6f : r.loai == SVNguon.RuongSat ? 3f : 1f;
        r.nguoiDangMo = taiKhoan;
        r.hetMo = Time.time + giay;
        return $"Đang mở... đứng im {giay:0.#} giây.";
    }

    private void NhipRuong()
    {
        for (int i = 0; i < ruong.Count; i++)
        {
            var r = ruong[i];
            if (r.daMo || string.IsNullOrEmpty(r.nguoiDangMo)) continue;
            var f = LayHinh(r.nguoiDangMo);
            var n = Lay(r.nguoiDangMo);
            // The opener must stay within 2.2 units, a little looser than the 1.8 needed to start,
            // and stay alive.
            if (f == null || n == null || n.daChet || Vector2.Distance((Vector2)f.transform.position, r.viTri) > 2.2f)
            {
                r.nguoiDangMo = "";
                continue;
            }
            if (Time.time < r.hetMo) continue;
            r.daMo = true;
            // Every participant is told this chest index is open.
            foreach (var kv in dangDau)
            {
                var ps = PlayerSurvival.Tim(kv.Key);
                if (ps != null) ps.ServerBaoRuongMo(i);
            }
            // The player's first chest of the match passes lanDau to the loot roll.
            bool lanDau = !n.daMoRuongLanNao;
            n.daMoRuongLanNao = true;
            // Opening also gives rage: 10 for ancient, 3 for others; ancient also adds 15 points.
            NapNo(n, r.loai == SVNguon.KetCo ? 10f : 3f);
            foreach (var v in SurvivalLoot.Boc(r.loai, lanDau, false))
                ThaXuongDat(v, r.viTri + Random.insideUnitCircle * 1f);
            if (r.loai == SVNguon.KetCo)
            {
                n.diem += 15;
                BaoChoMoiNguoi(n.tenNhanVat + " vừa mở một Két Cổ!");
            }
            r.nguoiDangMo = "";
        }
    }
    #endregion

    #region Đánh thường

    public void ServerDanh(string taiKhoan, Vector2 huong)
    {
        if (Pha != SVPhaTran.DangDau) return;
        var n = Lay(taiKhoan);
        var f = LayHinh(taiKhoan);
        if (n == null || f == null || n.daChet || n.DangTroi) return;
        if (n.DangChoang || n.DangBongMa || Time.time < n.hetGong) return;
        // The slot index is clamped to the cooldown array before use.
        int oVk = Mathf.Clamp(n.oVuKhiDangCam, 0, n.hetHoiVuKhi.Length - 1);
        var vk = n.VuKhiDangCam();
        var g = vk != null ? vk.Goc() : null;
        // Liên Sát: dao Thức Tỉnh được đánh thêm không chờ hồi
        bool lienSat = vk != null && vk.ma == "vk_dao" && SurvivalThucTinh.ThucTinh(vk.bac) && n.lienSatCon > 0 && Time.time < n.hetLienSat;
        // Under Liên Sát the weapon cooldown is skipped.
        if (!lienSat && Time.time < n.hetHoiVuKhi[oVk]) return;
        // An early mp check from item data; the real cost in kq.mpTon is checked again after the
        // attack is built.
        if (g != null && g.mpMoiDon > 0f && n.mp < g.mpMoiDon) return;
        string maDon = vk?.ma ?? "";
        // Repeats of the same weapon code less than 2.5 s apart raise the combo count; anything
        // else restarts at 1.
        if (maDon == n.maDemDon && Time.time < n.hetDemDon) n.demDon++;
        else
        {
            n.demDon = 1;
            n.maDemDon = maDon;
        }
        n.hetDemDon = Time.time + 2.5f;
        var tuVT = (Vector2)f.transform.position;
        float treLao = 0f;
        // Dao: lao tới trước khi chém
        if (vk != null && vk.ma == "vk_dao" && huong.sqrMagnitude > 1e-4f)
        {
            // The knife lunges DAO_LAO along the aim before the hits are built.
            var h = huong.normalized;
            var den = tuVT + h * SurvivalConfig.DAO_LAO;
            float toc = 7.222222f;
            // At the evolved tier the lunge homes onto the nearest target in a 60-degree
            // half-angle and stops 60 % of the weapon's range short of it.
            if (SurvivalThucTinh.BienChieu(vk.bac) && TimDichPhiaTruoc(taiKhoan, tuVT, h, SurvivalConfig.DAO_BO_TAM_TIM, 60f, out var dich))
            {
                var v = dich - tuVT;
                float kc = v.magnitude;
                h = kc > 0.001f ? v / kc : h;
                huong = h * Mathf.Clamp01(huong.magnitude);
                float tamDao = SurvivalCombat.Tam(vk) * 0.6f;
                den = tuVT + h * Mathf.Max(0f, kc - tamDao);
                toc = SurvivalConfig.DAO_BO_TOC;
            }
            // The end point slides along walls with radius 0.34.
            den = SurvivalVaCham.Truot(tuVT, den, 0.34f);
            float xa = Vector2.Distance(tuVT, den);
            if (xa > 0.05f)
            {
                // The fighter is pulled to the end and the attack starts from there; the delay is
                // distance over speed.
                f.SrvKeoToi(den, toc, 0f);
                tuVT = den;
                treLao = xa / toc;
            }
        }
        var kq = SurvivalCombat.DungDon(n, vk, tuVT, huong);
        // Every hit waits for the lunge to finish.
        if (treLao > 0f)
            foreach (var vet in kq.vet) vet.tre += treLao;
        if (kq.mpTon > 0f)
        {
            if (n.mp < kq.mpTon) return;
            n.mp -= kq.mpTon;
            n.hetNgungHoiMp = Time.time + 1.5f;
        }
        // Liên Sát spends a charge instead of starting the cooldown, and hits that ask for an
        // extra swing skip the cooldown too.
        if (lienSat) n.lienSatCon--;
        else if (!kq.tuThan.danhThemLan) n.hetHoiVuKhi[oVk] = Time.time + SurvivalCombat.NhipDanh(vk);
        // Tàng hình Biến Chiêu: đòn đầu tiên mạnh hơn và chắc chí mạng
        if (n.DangTangHinh && SurvivalThucTinh.BienChieu(n.tangHinhBac))
        {
            // Attacking out of evolved invisibility multiplies damage by 1.6 and forces critical
            // hits, then ends invisibility by setting its end to now.
            foreach (var vet in kq.vet)
            {
                vet.satThuong = vet.satThuong * 1.6f;
                vet.chacChiMang = true;
            }
            n.hetTangHinh = Time.time;
        }
        // The giant form multiplies damage by 1.4 after the invisibility bonus.
        if (n.DangKhongLo)
            foreach (var vet in kq.vet) vet.satThuong *= 1.4f;
        byte kieuDien = KieuDienDon(g);
        // The wind-up is 80 % of the attack interval; clients get it kept between 0.12 and 0.6 s.
        float giayDien = SurvivalCombat.NhipDanh(vk) * 0.8f;
        f.SrvDienDon(kieuDien, giayDien);
        f.RpcRaDon(huong, Mathf.Clamp(giayDien, 0.12f, 0.6f), kieuDien, treLao, kq.dienRieng ?? "");
        if (kq.tuThan.giapTam > 0f)
        {
            // A fresh temporary shield drops the tier of an expired one, while a live thicker
            // shield is kept.
            if (n.khien <= 0f || Time.time >= n.hetKhien) n.khienBac = SVBac.Thuong;
            n.khien = Mathf.Max(n.khien, kq.tuThan.giapTam);
            n.hetKhien = Time.time + kq.tuThan.giayGiapTam;
        }
        XuLyYeuCauDon(taiKhoan, n, f, vk, kq);
        bool xichBienChieu = vk != null && vk.ma == "vk_xichkeo" && SurvivalThucTinh.BienChieu(vk.bac);
        foreach (var x in kq.vet)
        {
            // Chains need a pull value and a name starting with "xich"; nets are matched by name.
            bool laXich = x.keo > 0f && x.fx.StartsWith("xich");
            bool laLuoi = x.fx == "luoi" || x.fx == "luoi_dien";
            if (x.hinh == SVHinh.Duong && (laXich | laLuoi))
            {
                // Line reach is cut at the first wall or body; cham says whether a body stopped
                // it.
                float xa = TamXichCham(taiKhoan, x, out bool cham);
                float bay = xa / (laLuoi ? SurvivalConfig.LUOI_TOC_BAY : SurvivalConfig.XICH_TOC_BAY);
                var cuoi = x.goc + x.huong * xa;
                // Xích Biến Chiêu móc vào vách thì kéo chủ tới
                if ((laXich & xichBienChieu) && !cham && xa < x.tam - 0.3f)
                {
                    // An evolved chain that hit a wall instead of a body pulls its owner to the
                    // wall, stopping up to 0.5 short, and the hit is dropped.
                    var toi = cuoi - x.huong * Mathf.Min(0.5f, xa);
                    f.SrvKeoToi(toi, 12f, bay);
                    f.RpcHieuUng("moccau", x.goc, cuoi);
                    continue;
                }
                // Otherwise the hit waits for the line's flight and its reach is cut to where it
                // stopped.
                x.tre += bay;
                x.tam = Mathf.Min(x.tam, xa + 0.3f);
                if (x.fx == "luoi_dien")
                {
                    // An electric net also leaves a zone at its end that lasts at least 0.5 s and
                    // ignores monsters.
                    TaoVung(taiKhoan, vk, new SVVung
                    {
                        kieu = "vung_luoidien",
                        tam = cuoi,
                        banKinh = 1.3f,
                        giay = Mathf.Max(0.5f, x.troi),
                        nhip = 0.5f,
                        satThuong = 4f,
                        keoVeTam = 2.5f,
                        khongQuai = true,
                        tre = bay
                    });
                }
            }
            // A delayed round mine thrown through someone sticks to them; TimDichMin also moves
            // the mine there.
            Transform dinh = x.fx == "min" && x.hinh == SVHinh.Tron && x.tre > 0f
                ? TimDichMin(taiKhoan, (Vector2)f.transform.position, x) : null;
            // An awakened mine that stuck to no one becomes a hidden mine instead of exploding.
            if (x.fx == "min" && dinh == null && x.hinh == SVHinh.Tron && vk != null && SurvivalThucTinh.ThucTinh(vk.bac))
            {
                DatMinAn(taiKhoan, vk, x, (Vector2)f.transform.position);
                continue;
            }
            if (x.tre <= 0f) ApVet(taiKhoan, vk, x);
            else donCho.Add(new DonCho { thoiDiem = Time.time + x.tre, vet = x, nguoiDanh = taiKhoan, vuKhi = vk, dinhVao = dinh });
            // Stuck mines get their own message; other hits announce their effect from origin to
            // reach.
            if (dinh != null) GuiMinDinh(dinh, (Vector2)f.transform.position, x);
            else if (!string.IsNullOrEmpty(x.fx))
                f.RpcHieuUng(x.fx, x.goc, x.goc + x.huong * Mathf.Max(x.tam, x.banKinh), x.banKinh, x.tre);
        }
    }

    private bool TimDichPhiaTruoc(string toi, Vector2 tu, Vector2 h, float tam, float nuaGoc, out Vector2 dich)
    {
        dich = Vector2.zero;
        float gan = float.MaxValue;
        foreach (var kv in dangDau)
        {
            if (kv.Key == toi) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            XetDich(tu, h, tam, nuaGoc, (Vector2)f.transform.position, ref gan, ref dich);
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            XetDich(tu, h, tam, nuaGoc, (Vector2)m.transform.position, ref gan, ref dich);
        }
        return gan < float.MaxValue;
    }

    private static void XetDich(Vector2 tu, Vector2 h, float tam, float nuaGoc, Vector2 p, ref float gan, ref Vector2 dich)
    {
        var v = p - tu;
        float d = v.magnitude;
        // Targets beyond range, not closer than the best so far, or practically at the origin are
        // skipped.
        if (d > tam || d >= gan || d < 0.01f) return;
        // Targets more than nuaGoc degrees off the aim, or behind walls, are ignored.
        if (Vector2.Angle(h, v) > nuaGoc) return;
        if (SurvivalVaCham.BiChe(tu, p)) return;
        gan = d;
        dich = p;
    }

    private static byte KieuDienDon(SVMon g)
    {
        // Returns one of two codes for SrvDienDon and RpcRaDon: 16 for vk_cung and vk_no, 20 for
        // every other weapon and for none.
        if (g != null && (g.ma == "vk_cung" || g.ma == "vk_no")) return 16;
        return 20;
    }

    private void NhipDonCho()
    {
        for (int i = donCho.Count - 1; i >= 0; i--)
        {
            var d = donCho[i];
            // Hits stuck to a target follow it each tick; once the target stops qualifying they
            // stay where it was.
            if (d.dinhVao != null)
            {
                if (ConDinhDuoc(d.dinhVao)) d.vet.goc = (Vector2)d.dinhVao.position;
                else d.dinhVao = null;
            }
            if (Time.time < d.thoiDiem) continue;
            // Vết quay về chủ: hướng/tầm tính lại theo vị trí hiện tại của chủ
            if (d.vet.veChu)
            {
                // Returning hits aim at the owner's current position when they fire, with the
                // reach set to that distance.
                var f = LayHinh(d.nguoiDanh);
                if (f != null)
                {
                    var v = (Vector2)f.transform.position - d.vet.goc;
                    float dai = v.magnitude;
                    if (dai > 0.05f)
                    {
                        d.vet.huong = v / dai;
                        d.vet.tam = dai;
                    }
                }
            }
            // ApVet can append new delayed hits; they land after index i, so the backward loop
            // leaves them for later ticks and RemoveAt(i) still removes this entry.
            ApVet(d.nguoiDanh, d.vuKhi, d.vet);
            donCho.RemoveAt(i);
        }
    }

    private void ApVet(string nguoiDanh, SVVatPham vk, SVVetDanh vet)
    {
        var nd = Lay(nguoiDanh);
        // Circles and fans hit everything inside; other shapes hit at most xuyen targets, at least
        // 1.
        int conXuyen = vet.hinh == SVHinh.Tron || vet.hinh == SVHinh.Quat ? int.MaxValue : Mathf.Max(1, vet.xuyen);
        var trung = new List<(float kc, string tk, SVNguoiChoi n, SurvivalFighter f, SurvivalMonster m, SVTrieuHoi th)>();
        foreach (var kv in dangDau)
        {
            if (kv.Key == nguoiDanh) continue;
            if (vet.daTrung != null && vet.daTrung.Contains(kv.Key)) continue;
            var n = kv.Value;
            // Dead, immune and invisible players are never candidates, and the attacker and anyone
            // the chain already hit are skipped.
            if (n.daChet || n.DangMienThuong || n.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            var p = (Vector2)f.transform.position;
            // A barrier can block the hit for players standing inside it.
            if (!SurvivalCombat.TrungVet(vet, p, BanKinhTrungCua(n)) || BiKetGioiChan(vet.goc, p)) continue;
            trung.Add((Vector2.Distance(vet.goc, p), kv.Key, n, f, null, null));
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            if (vet.daTrung != null && vet.daTrung.Contains(m)) continue;
            var p = (Vector2)m.transform.position;
            if (!SurvivalCombat.TrungVet(vet, p, m.BanKinhTrung)) continue;
            trung.Add((Vector2.Distance(vet.goc, p), null, null, null, m, null));
        }
        foreach (var t in trieuHoi)
        {
            if (t.chet || t.chu == nguoiDanh) continue;
            if (vet.daTrung != null && vet.daTrung.Contains(t)) continue;
            if (!SurvivalCombat.TrungVet(vet, t.viTri, t.banKinh)) continue;
            trung.Add((Vector2.Distance(vet.goc, t.viTri), null, null, null, null, t));
        }
        // Sorting by distance happens only when some candidates will be cut off, so the closest
        // are hit first.
        if (conXuyen < trung.Count) trung.Sort((a, b) => a.kc.CompareTo(b.kc));

        bool coDich = false;
        Vector2 dich = Vector2.zero;
        float gan = float.MaxValue;
        // The nearest candidate sets the point for explosions and follow-ups, even if pierce
        // limits would not hit it.
        foreach (var x in trung)
        {
            if (x.kc >= gan) continue;
            gan = x.kc;
            coDich = true;
            dich = ViTriCua(x.f, x.m, x.th);
        }

        var daTrungLuot = vet.nayNguoi > 0 ? new List<object>() : null;
        Vector2 diemCuoi = Vector2.zero;
        bool coTrung = false;
        foreach (var x in trung)
        {
            if (conXuyen <= 0) break;
            conXuyen--;
            if (x.f != null)
            {
                // A player can die from an earlier effect in this loop, so the check repeats.
                if (x.n.daChet) continue;
                GayTrung(nd, nguoiDanh, vk, vet, x.n, x.tk, x.f);
                daTrungLuot?.Add(x.tk);
                diemCuoi = (Vector2)x.f.transform.position;
                coTrung = true;
            }
            else if (x.th != null)
            {
                if (x.th.chet) continue;
                // Summons take damage with zero armour.
                float st = SurvivalCombat.ChotSatThuong(nd, vk, vet, 0f, out bool chiMang);
                TrieuHoiAnDon(x.th, st, chiMang);
                daTrungLuot?.Add(x.th);
                diemCuoi = x.th.viTri;
                coTrung = true;
            }
            else
            {
                var m = x.m;
                if (m == null || m.DaChet) continue;
                float st = SurvivalCombat.ChotSatThuong(nd, vk, vet, 0f, out bool chiMang);
                // Monsters are handled inline rather than through DanhQuai so freeze, stun and
                // frost count apply.
                m.SrvAnDon(st, out bool chet);
                m.RpcSoSatThuong(st, chiMang);
                if (vet.dongBang) m.RpcDongBang(1.5f);
                if (vet.choang > 0f) QuaiChoang(m, vet.choang, "choang");
                // Three frost hits on a monster within 2-second gaps stun it for 1 s.
                if (vet.demBang && QuaiDemBang(m)) QuaiChoang(m, 1f, "dongbang");
                if (st > 0f) GhiDonDanh(nd, vk, st, false, (Vector2)m.transform.position);
                if (vet.fx == "dao_bo") NoiLienSat(nd, vk);
                daTrungLuot?.Add(m);
                diemCuoi = (Vector2)m.transform.position;
                coTrung = true;
                if (chet && nd != null)
                {
                    nd.diem += m.LaTrum ? 25 : 0;
                    foreach (var v in SurvivalLoot.Boc(m.LaTrum ? SVNguon.Trum : SVNguon.Quai, false, bienCo == SVBienCo.QuaiCuong))
                        ThaXuongDat(v, (Vector2)m.transform.position + Random.insideUnitCircle * 0.8f);
                }
            }
        }
        // Explosion and follow-ups come after all hits, then a zone for round hits, then a mine
        // jump, then a bounce if something was hit.
        NoTheoDich(nguoiDanh, vk, vet, coDich, dich);
        VetTheoDich(nguoiDanh, vk, vet, coDich, dich);
        if (vet.vungKhiNo != null && vet.hinh == SVHinh.Tron)
        {
            var z = vet.vungKhiNo.Sao();
            z.tam = vet.goc;
            TaoVung(nguoiDanh, vk, z);
        }
        if (vet.lanMin && vet.fx == "min") LanMin(nguoiDanh, vk, vet);
        if (vet.nayNguoi > 0 & coTrung) NayTiep(nguoiDanh, vk, vet, diemCuoi, daTrungLuot);
    }

    private static Vector2 ViTriCua(SurvivalFighter f, SurvivalMonster m, SVTrieuHoi th)
    {
        if (f != null) return (Vector2)f.transform.position;
        if (m != null) return (Vector2)m.transform.position;
        return th == null ? Vector2.zero : th.viTri;
    }

    private void NoTheoDich(string nguoiDanh, SVVatPham vk, SVVetDanh vet, bool coDich, Vector2 dich)
    {
        // Only hits with an explosion radius explode.
        if (vet.noBanKinh <= 0f) return;
        Vector2 diem;
        if (vet.hinh == SVHinh.Tron) diem = vet.goc;
        else if (coDich) diem = dich;
        else
        {
            var cuoi = vet.goc + vet.huong.normalized * vet.tam;
            diem = vet.xuyenTuong ? cuoi : SurvivalVaCham.DiemChan(vet.goc, cuoi);
        }
        // The blast waits its own delay plus the projectile's flight to the blast point.
        float tre = vet.noTre;
        float toc = SurvivalConfig.TocBayHinh(vet.fx);
        if (toc > 0f) tre += Vector2.Distance(vet.goc, diem) / toc;
        var no = new SVVetDanh
        {
            hinh = SVHinh.Tron,
            goc = diem,
            huong = vet.huong,
            banKinh = vet.noBanKinh,
            satThuong = vet.noSatThuong,
            tre = tre,
            chay = vet.noChay,
            xuyenTuong = vet.xuyenTuong,
            fx = vet.noFx
        };
        if (tre <= 0f) ApVet(nguoiDanh, vk, no);
        else donCho.Add(new DonCho { thoiDiem = Time.time + tre, vet = no, nguoiDanh = nguoiDanh, vuKhi = vk });
        var f = LayHinh(nguoiDanh);
        // The effect message goes out even when the blast applies at once.
        if (f != null) f.RpcHieuUng(no.fx, diem, diem, no.banKinh, tre);
    }

    /// Mìn ném trúng ai trên đường bay thì dính vào người đó (ưu tiên người hơn quái).
    private Transform TimDichMin(string nguoiNem, Vector2 tu, SVVetDanh v)
    {
        var den = v.goc;
        Transform dinh = null;
        float gan = float.MaxValue;
        foreach (var kv in dangDau)
        {
            if (kv.Key == nguoiNem) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            var p = (Vector2)f.transform.position;
            // Players count if they lie within 1.32 of the throw line; doc is how far along it
            // they are.
            if (!SurvivalCombat.TrenDuongBay(tu, den, p, 1.32f, out float doc)) continue;
            if (!v.xuyenTuong && SurvivalVaCham.BiChe(tu, p)) continue;
            if (doc < gan)
            {
                gan = doc;
                dinh = f.transform;
            }
        }
        // Players win over monsters: monsters are searched only when no player qualifies.
        if (dinh != null) return dinh;
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            var p = (Vector2)m.transform.position;
            if (!SurvivalCombat.TrenDuongBay(tu, den, p, 0.9f + m.BanKinhTrung, out float doc)) continue;
            if (!v.xuyenTuong && SurvivalVaCham.BiChe(tu, p)) continue;
            if (doc < gan)
            {
                gan = doc;
                dinh = m.transform;
            }
        }
        // Moves the mine onto the chosen target as a side effect.
        if (dinh != null) v.goc = (Vector2)dinh.position;
        return dinh;
    }

    private float TamXichCham(string nguoiKeo, SVVetDanh v)
    {
        return TamXichCham(nguoiKeo, v, out _);
    }

    /// Tầm thật của xích/lưới: dừng ở vách hoặc ở kẻ đầu tiên chạm phải.
    private float TamXichCham(string nguoiKeo, SVVetDanh v, out bool chamAi)
    {
        chamAi = false;
        var tu = v.goc;
        // The full reach is cut at walls unless the line passes through walls.
        var den = v.xuyenTuong ? v.goc + v.huong * v.tam : SurvivalVaCham.DiemChan(v.goc, v.goc + v.huong * v.tam);
        float xa = Vector2.Distance(tu, den);
        foreach (var kv in dangDau)
        {
            if (kv.Key == nguoiKeo) continue;
            var n = kv.Value;
            if (n.daChet || n.DangTangHinh) continue;
            var f = LayHinh(kv.Key);
            if (f == null) continue;
            float r = BanKinhTrungCua(n);
            // A body ahead on the line shortens reach to its near edge: at 3 along with radius
            // 0.42, reach becomes 2.58.
            if (SurvivalCombat.TrenDuongBay(tu, den, (Vector2)f.transform.position, 0.22f + r, out float doc) && doc > 0f && Mathf.Max(0f, doc - r) < xa)
            {
                xa = Mathf.Max(0f, doc - r);
                chamAi = true;
            }
        }
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            if (SurvivalCombat.TrenDuongBay(tu, den, (Vector2)m.transform.position, 0.22f + m.BanKinhTrung, out float doc) && doc > 0f && Mathf.Max(0f, doc - m.BanKinhTrung) < xa)
            {
                xa = Mathf.Max(0f, doc - m.BanKinhTrung);
                chamAi = true;
            }
        }
        foreach (var t in trieuHoi)
        {
            if (t.chet || t.chu == nguoiKeo) continue;
            if (SurvivalCombat.TrenDuongBay(tu, den, t.viTri, 0.22f + t.banKinh, out float doc) && doc > 0f && Mathf.Max(0f, doc - t.banKinh) < xa)
            {
                xa = Mathf.Max(0f, doc - t.banKinh);
                chamAi = true;
            }
        }
        return xa;
    }

    /// <summary>
    /// 0.42 normally, 0.63 in the giant form.
    /// </summary>
    private static float BanKinhTrungCua(SVNguoiChoi n) => 0.42f * (n != null && n.DangKhongLo ? 1.5f : 1f);

    private static bool ConDinhDuoc(Transform t)
    {
        if (t == null) return false;
        var f = t.GetComponent<SurvivalFighter>();
        // A fighter stops holding attached hits once it becomes a ghost; a monster once it dies.
        if (f != null) return !f.laHon.Value;
        var m = t.GetComponent<SurvivalMonster>();
        return m != null && !m.DaChet;
    }

    /// <summary>
    /// Sends through whichever component the target has; a target with neither gets no message.
    /// </summary>
    private static void GuiMinDinh(Transform dinh, Vector2 nguoiNem, SVVetDanh v)
    {
        var f = dinh.GetComponent<SurvivalFighter>();
        if (f != null)
        {
            f.RpcHieuUng("min_dinh", (Vector2)dinh.position, nguoiNem, v.banKinh, v.tre);
            return;
        }
        var m = dinh.GetComponent<SurvivalMonster>();
        if (m != null) m.RpcHieuUng("min_dinh", (Vector2)dinh.position, nguoiNem, v.banKinh, v.tre);
    }

    private void GayTrung(SVNguoiChoi nd, string maNguoiDanh, SVVatPham vk, SVVetDanh vet, SVNguoiChoi mt, string maMucTieu, SurvivalFighter hinhMucTieu)
    {
        // Phản đòn: trả sát thương về người đánh thay vì nhận
        if (Time.time < mt.hetPhanDon && nd != null && !vet.khongDoi && vet.satThuong > 0f)
        {
            // Reflected damage is computed as if the defender struck with the same hit against the
            // attacker's armour; at an awakened tier it is 1.5 times for melee weapons and knocks
            // the attacker back 3.2.
            float stPhan = SurvivalCombat.ChotSatThuong(mt, vk, vet, nd.tongGiap, out _);
            var fNd = LayHinh(maNguoiDanh);
            var gVk = vk != null ? vk.Goc() : null;
            if (SurvivalThucTinh.ThucTinh(mt.phanDonBac))
            {
                if (gVk != null && gVk.ho == SVHo.Can) stPhan *= 1.5f;
                if (fNd != null && hinhMucTieu != null)
                {
                    var v = (Vector2)fNd.transform.position - (Vector2)hinhMucTieu.transform.position;
                    fNd.SrvDay((v.sqrMagnitude > 1e-4f ? v.normalized : Vector2.up) * 3.2f);
                }
            }
            TruMau(nd, stPhan, mt, "phan");
            // Each reflect uses a charge; the last one ends reflection and shows a different
            // effect.
            mt.phanDonCon--;
            bool het = mt.phanDonCon <= 0;
            if (het) mt.hetPhanDon = 0f;
            CongLuyenKyNang(maMucTieu, mt, "kn_phandon", 2f);
            if (hinhMucTieu != null)
                hinhMucTieu.RpcHieuUng(het ? "phandon_no" : "phandon_doi", (Vector2)hinhMucTieu.transform.position,
                    fNd != null ? (Vector2)fNd.transform.position : (Vector2)hinhMucTieu.transform.position);
            return;
        }

        float st = SurvivalCombat.ChotSatThuong(nd, vk, vet, mt.tongGiap, out bool chiMang);
        bool chet = TruMau(mt, st, nd, vet.fx, chiMang);
        // Roots cannot be reapplied until 3 s after the last one ends.
        if (vet.troi > 0f && Time.time >= mt.hetMienTroi)
        {
            mt.hetTroi = Time.time + vet.troi;
            mt.hetMienTroi = mt.hetTroi + 3f;
            string fxTroi = vet.fx == "luoi" ? "luoi_trung" : vet.fx == "luoi_dien" ? "luoidien_trung" : "re_troi";
            if (hinhMucTieu != null)
                hinhMucTieu.RpcHieuUng(fxTroi, (Vector2)hinhMucTieu.transform.position, (Vector2)hinhMucTieu.transform.position, vet.troi);
        }
        if (vet.choang > 0f) DatChoang(mt, hinhMucTieu, vet.choang, "choang");
        if (vet.doc > 0) ThemDoc(mt, hinhMucTieu, vet.doc);
        // Three frost hits on a player within 2-second gaps stun for 1 s and reset the count.
        if (vet.demBang)
        {
            if (Time.time >= mt.hetBangDem) mt.bangDem = 0;
            mt.bangDem++;
            mt.hetBangDem = Time.time + 2f;
            if (mt.bangDem >= 3)
            {
                mt.bangDem = 0;
                DatChoang(mt, hinhMucTieu, 1f, "dongbang");
            }
        }
        // Pulls the target toward the hit origin, stopping 0.3 short; moves under 0.05 are
        // skipped.
        if (vet.hut > 0f && hinhMucTieu != null)
        {
            var p = (Vector2)hinhMucTieu.transform.position;
            var ve = vet.goc - p;
            float hut = Mathf.Min(vet.hut, Mathf.Max(0f, ve.magnitude - 0.3f));
            if (hut > 0.05f) hinhMucTieu.SrvKeoToi(p + ve.normalized * hut, 7f, 0f);
        }
        if (vet.day > 0f && hinhMucTieu != null) hinhMucTieu.SrvDay(vet.huong.normalized * vet.day);
        if (vet.dayRa > 0f && hinhMucTieu != null)
        {
            var ra = (Vector2)hinhMucTieu.transform.position - vet.goc;
            hinhMucTieu.SrvDay((ra.sqrMagnitude > 1e-4f ? ra.normalized : Vector2.up) * vet.dayRa);
        }
        // Direct hits overwrite the slow, unlike zones which keep the stronger one.
        if (vet.cham > 0f)
        {
            mt.mucCham = vet.cham;
            mt.hetCham = Time.time + vet.giayCham;
        }
        if (vet.dongBang && hinhMucTieu != null) hinhMucTieu.RpcDongBang(vet.giayCham);
        if (vet.chay > 0f) mt.hetChay = Time.time + vet.chay;
        // Pulls the target toward the attacker, stopping 1 unit away.
        if (vet.keo > 0f && nd != null)
        {
            var fNd = LayHinh(maNguoiDanh);
            if (fNd != null)
            {
                var p = (Vector2)hinhMucTieu.transform.position;
                var ve = (Vector2)fNd.transform.position - p;
                float keo = Mathf.Min(vet.keo, Mathf.Max(0f, ve.magnitude - 1f));
                if (keo > 0.05f) hinhMucTieu.SrvKeoToi(p + ve.normalized * keo, 12f, 0f);
            }
        }
        // Vũ khí cận chiến đánh nhanh thì hất lùi nhẹ
        var g = vk != null ? vk.Goc() : null;
        // Melee weapons with an attack interval of 0.8 s or less add a small knockback along the
        // hit.
        if (g != null && g.ho == SVHo.Can && g.nhipDanh > 0f && g.nhipDanh <= 0.8f)
            hinhMucTieu.SrvDay(vet.huong.normalized * 1.9f);
        var fDanh = LayHinh(maNguoiDanh);
        if (fDanh != null && fDanh.Owner != null)
        {
            // Feedback strength is damage over a quarter of maximum health: 30 against 200 gives
            // 0.6, capped at 1.
            float manh = mt.mauToiDa > 0f ? Mathf.Clamp01(st / (mt.mauToiDa * 0.25f)) : 0.5f;
            fDanh.TargetDanhTrung(fDanh.Owner, manh, chiMang);
        }
        if (nd != null && vk != null)
        {
            // Lifesteal from socketed gems: 0.1 on 30 damage heals 3.
            float hutMau = vk.TongDa(SVChiSo.Hut);
            if (hutMau > 0f) nd.mau = Mathf.Min(nd.mauToiDa, nd.mau + st * hutMau);
        }
        if (st > 0f)
            GhiDonDanh(nd, vk, st, true, hinhMucTieu != null ? (Vector2)hinhMucTieu.transform.position : default);
        if (vet.fx == "dao_bo") NoiLienSat(nd, vk);
        // Kills pay more when the victim was the leader, also train the held weapon and add rage.
        if (!chet || nd == null) return;
        var dau = NguoiDanDau();
        nd.diem += ReferenceEquals(dau, mt) ? SurvivalConfig.DIEM_HA_DAN_DAU : SurvivalConfig.DIEM_HA_NGUOI;
        nd.soLanHa++;
        if (vk != null && nd.DangGiu(vk)) CongLuyen(maNguoiDanh, nd, vk, SurvivalConfig.LUYEN_HA_NGUOI);
        NapNo(nd, SurvivalConfig.NO_HA_NGUOI);
        BaoChoMoiNguoi(nd.tenNhanVat + " đã hạ " + mt.tenNhanVat + "!");
    }

    /// Trừ máu; trả true nếu người này vừa chết.
    public bool TruMau(SVNguoiChoi n, float st, SVNguoiChoi nguoiGay, string nguon, bool chiMang = false)
    {
        if (n == null || n.daChet || st <= 0f) return false;
        // The ghost form ignores all damage.
        if (n.DangBongMa) return false;
        bool laSuong = nguon == "suong";
        // The steel form cuts every source except fog to 30 %.
        if (n.DangThep && !laSuong) st *= 0.3f;
        // Fog neither restarts combat time nor gives rage; everything else gives 20 % of the
        // damage as rage.
        if (!laSuong)
        {
            n.hetGiaoTranh = Time.time + 6f;
            NapNo(n, st * 0.2f);
        }
        // Damage numbers are skipped for fog, burning and poison.
        if (nguon != "suong" && nguon != "chay" && nguon != "doc")
        {
            var f = LayHinh(n.taiKhoan);
            if (f != null)
            {
                f.RpcSoSatThuong(st, chiMang);
                f.SrvDienTrung();
            }
        }
        // An active shield absorbs first: shield 20 against 30 leaves 10 damage and breaks.
        if (n.khien > 0f && Time.time < n.hetKhien)
        {
            float an = Mathf.Min(n.khien, st);
            n.khien -= an;
            st -= an;
            // Khiên Thức Tỉnh: dội gai lại người gây
            if (an > 0f && nguoiGay != null && !ReferenceEquals(nguoiGay, n) && SurvivalThucTinh.ThucTinh(n.khienBac) && nguon != "gai" && nguon != "phan")
                TruMau(nguoiGay, an * 0.3f, n, "gai");
            // A broken shield at an evolved tier bursts once; resetting its tier first stops a
            // second burst.
            if (n.khien <= 0.001f)
            {
                n.khien = 0f;
                var f = LayHinh(n.taiKhoan);
                if (f != null)
                {
                    f.RpcHieuUng("khien_vo", (Vector2)f.transform.position, (Vector2)f.transform.position);
                    if (SurvivalThucTinh.BienChieu(n.khienBac))
                    {
                        n.khienBac = SVBac.Thuong;
                        KhienNo(n, (Vector2)f.transform.position);
                    }
                }
            }
            // Damage fully absorbed ends here without touching health.
            if (st <= 0f) return false;
        }
        n.mau -= st;
        // A hit of 50 or more gives 0.4 s of immunity.
        if (st >= 50f) n.hetMienThuong = Time.time + 0.4f;
        // A non-lethal hit ends here; otherwise the phoenix check runs before death.
        if (n.mau > 0f) return false;
        // Phượng Hoàng: hồi sinh một lần
        if (Time.time < n.hetPhuongHoang)
        {
            // The revive uses up the window, restores PHUONG_MAU of maximum (at least 1), grants
            // 1.5 s of immunity and clears root, stun, burning and poison.
            n.hetPhuongHoang = 0f;
            n.mau = Mathf.Max(1f, n.mauToiDa * SurvivalTuyetKy.PHUONG_MAU);
            n.hetMienThuong = Time.time + 1.5f;
            n.hetTroi = n.hetChoang = n.hetChay = n.hetDoc = 0f;
            var f = LayHinh(n.taiKhoan);
            if (f != null) f.RpcHieuUng("phuonghoang", (Vector2)f.transform.position, (Vector2)f.transform.position);
            BaoChoMoiNguoi(n.tenNhanVat + " hồi sinh từ tro tàn!");
            return false;
        }
        n.mau = 0f;
        ChoChet(n);
        return true;
    }

    public void ServerThoatGiuaTran(string taiKhoan)
    {
        // Leaving only counts as death during preparation or the fight.
        if (Pha != SVPhaTran.ChuanBi && Pha != SVPhaTran.DangDau) return;
        var n = Lay(taiKhoan);
        if (n == null || n.daChet) return;
        n.mau = 0f;
        ChoChet(n);
    }

    private void ChoChet(SVNguoiChoi n)
    {
        n.daChet = true;
        n.laHon = true;
        // Rank is the living count after this death plus one: five alive, one dies, four remain,
        // rank 5.
        n.hang = SoNguoiConSong() + 1;
        string tk = n.taiKhoan;
        // All zones and summons of the dead player go with them.
        TatVungCuaChu(tk, null);
        XoaTrieuHoiCuaChu(tk);
        n.hetChoang = n.hetDoc = n.hetKhongLo = n.hetThep = n.hetHuyetQuy = n.hetChuSuong = n.hetGong = 0f;
        var f = LayHinh(tk);
        // Items drop within 1.6 of the body, or of the map centre when no fighter exists.
        var cho = f != null ? (Vector2)f.transform.position : SurvivalConfig.TAM_BAN_DO;
        // Rơi hết đồ xuống đất
        foreach (var v in n.TatCaDangCo())
            ThaXuongDat(v, cho + Random.insideUnitCircle * 1.6f);
        // Everything carried is cleared after dropping, so stats and the bag go out empty.
        n.baLo.Clear();
        for (int i = 0; i < n.vuKhi.Length; i++) n.vuKhi[i] = null;
        for (int i = 0; i < n.kyNang.Length; i++) n.kyNang[i] = null;
        for (int i = 0; i < n.giap.Length; i++) n.giap[i] = null;
        n.TinhLaiChiSo();
        if (f != null) f.SrvHoaHon();
        GuiTui(tk);
    }
    #endregion

    #region Kỹ năng

    public void ServerDungKyNang(string taiKhoan, int o, Vector2 huong)
    {
        if (Pha != SVPhaTran.DangDau) return;
        var n = Lay(taiKhoan); var f = LayHinh(taiKhoan);
        if (n == null || f == null || n.daChet) return;
        if (n.DangChoang || n.DangBongMa || Time.time < n.hetGong) return;
        // Only skill slots 0 and 1 exist.
        o = Mathf.Clamp(o, 0, 1);
        var vp = n.kyNang[o];
        var kn = vp?.Goc();
        if (kn == null || kn.loai != SVLoai.KyNang) return;
        // Di chuyển bị chặn khi đang bị trói
        bool diChuyen = kn.ma == "kn_luot" || kn.ma == "kn_dichchuyen" || kn.ma == "kn_moccau";
        // Moving skills are blocked while rooted.
        if (n.DangTroi & diChuyen) return;
        // Lướt lần hai trong thời gian hiệu lực
        if (kn.ma == "kn_luot" && Time.time < n.hetLuotKep[o])
        {
            // The second dash uses the follow-up window and skips cooldown, mp and training.
            n.hetLuotKep[o] = 0;
            var huongCat = huong.sqrMagnitude > 1e-4f ? huong.normalized : Vector2.down;
            LuotMotLan(taiKhoan, n, f, vp, kn, huongCat);
            return;
        }
        // Dịch chuyển lần hai: trở về chỗ cũ
        if (kn.ma == "kn_dichchuyen" && Time.time < n.hetQuayVe[o])
        {
            // The second teleport returns to the stored spot and also skips cooldown and mp.
            n.hetQuayVe[o] = 0;
            var tu = (Vector2)f.transform.position;
            var ve = SurvivalVaCham.GoKet(n.viTriQuayVe[o], 0.34f);
            f.SrvThoiKeo();
            f.transform.position = ve;
            f.RpcHieuUng("dichchuyen", tu, ve);
            return;
        }
        // Higher tiers shorten the cooldown: 10 s with a 20 % reduction gives 8 s.
        float coGian = kn.hoiChieu * (1f - SurvivalConfig.GiamHoiChieuBac(vp.bac));
        if (Time.time < n.hetHoiKyNang[o]) return;
        // Nội lực (mp): không đủ thì không đánh
        if (kn.mpMoiLan > 0)
        {
            if (n.mp < kn.mpMoiLan) return;
            // Paying mp also pauses regeneration for 1.5 s.
            n.mp -= kn.mpMoiLan;
            n.hetNgungHoiMp = Time.time + 1.5f;   // dùng kĩ năng thì ngừng hồi mp 1.5s
        }
        // The cooldown starts before the effect; a skill used while the combat timer runs gains 1
        // training point.
        n.hetHoiKyNang[o] = Time.time + coGian;
        // Kỹ năng luyện theo lần dùng khi đang giao tranh
        if (Time.time < n.hetGiaoTranh) CongLuyen(taiKhoan, n, vp, 1f);
        // Any tier above Thuong strengthens the base effect; evolved and awakened tiers add
        // extras.
        bool chac = vp.bac > SVBac.Thuong;
        bool biChieu = SurvivalThucTinh.BienChieu(vp.bac);
        bool thucTinh = SurvivalThucTinh.ThucTinh(vp.bac);
        // Stick length scales teleport distance; under 0.05 counts as full.
        float lai = Mathf.Clamp01(huong.magnitude);
        if (lai < 0.05f) lai = 1f;
        if (huong.sqrMagnitude < 1e-4f) huong = Vector2.down;
        huong = huong.normalized;
        // He is the tier multiplier applied to shield, heal and some damage values.
        float he = SurvivalConfig.HeSoBac(vp.bac);
        var tuVT = (Vector2)f.transform.position;
        switch (kn.ma)
        {
            case "kn_luot":
                LuotMotLan(taiKhoan, n, f, vp, kn, huong);
                // Thức Tỉnh: 2 giây để lướt thêm lần hai
                if (thucTinh) n.hetLuotKep[o] = Time.time + 2f;
                break;

            case "kn_dichchuyen":
                {
                    float xa = kn.giaTri * (chac ? 1.2f : 1f);
                    // Teleport goes xa * lai along the aim and is pushed out of walls.
                    var ve = SurvivalVaCham.GoKet(tuVT + huong * (xa * lai), 0.34f);
                    f.SrvThoiKeo();
                    f.transform.position = ve;
                    f.RpcHieuUng("dichchuyen", tuVT, ve);
                    // Biến Chiêu: để lại ảnh giả ở chỗ cũ
                    if (biChieu)
                        TaoTrieuHoi(taiKhoan, SVKieuTrieuHoi.AnhGia, tuVT, 1f, 3f, 0f, 0f, 0f, 1f, Vector2.zero, 0f);
                    // Thức Tỉnh: 3 giây để dịch chuyển về vị trí lúc trước
                    if (thucTinh)
                    {
                        // Awakened teleport can return within 3 s to the starting point.
                        n.hetQuayVe[o] = Time.time + 3f;
                        n.viTriQuayVe[o] = tuVT;
                    }
                }
                break;

            case "kn_tanghinh":
                // Any tier above Thuong adds 1 s of invisibility; the tier is stored for the
                // attack bonus and the exit smoke.
                n.hetTangHinh = Time.time + kn.thoiLuong + (chac ? 1f : 0f);
                n.tangHinhBac = vp.bac;
                f.RpcHieuUng("tanghinh", tuVT, tuVT);
                break;

            case "kn_khien":
                // The shield replaces any current one and takes this skill's tier.
                n.khien = kn.giaTri * he;
                n.hetKhien = Time.time + kn.thoiLuong;
                n.khienBac = vp.bac;
                f.RpcHieuUng(thucTinh ? "khien_gai" : "khien", tuVT, tuVT, kn.thoiLuong);
                break;

            case "kn_bocpha":
                {
                    float ban = kn.giaTri * (chac ? 1.2f : 1f);
                    // Evolved adds a 0.5 s stun; training +2 only if at least one player was hit.
                    int trungTucThi = DayMoiNguoiQuanh(taiKhoan, tuVT, ban, biChieu ? 0.5f : 0f);
                    if (trungTucThi > 0) { CongLuyen(taiKhoan, n, vp, 2f); }
                    f.RpcHieuUng("bocpha", tuVT, tuVT, ban);
                    // Thức Tỉnh: hút nhẹ mọi thứ xung quanh
                    if (thucTinh)
                    {
                        // Awakened adds a delayed harmless circle that pulls everyone inside
                        // toward the caster and cannot be reflected.
                        var vung = new SVVetDanh
                        {
                            hinh = SVHinh.Tron,
                            goc = tuVT,
                            huong = Vector2.down,
                            banKinh = ban * 1.4f,
                            satThuong = 0f,
                            hut = ban * 0.6f,
                            tre = 0.6f,
                            khongDoi = true,
                            fx = "bocpha_hut"
                        };
                        donCho.Add(new DonCho { thoiDiem = Time.time + vung.tre, vet = vung, nguoiDanh = taiKhoan, vuKhi = null });
                        f.RpcHieuUng("bocpha_hut", tuVT, tuVT, vung.banKinh, vung.tre);
                    }
                }
                break;

            case "kn_hoiphuc":
                n.mau = Mathf.Min(n.mauToiDa, n.mau + kn.giaTri * he);
                f.RpcHieuUng("hoiphuc", tuVT, tuVT);
                // Biến Chiêu: xoá hiệu ứng xấu trên bản thân
                if (biChieu)
                {
                    // Evolved heal clears root, slow, burning, poison and stun.
                    n.hetTroi = n.hetCham = n.hetChay = n.hetDoc = n.hetChoang = 0f;
                    n.docTang = 0;
                }
                // Thức Tỉnh: để lại suối hồi dưới chân
                if (thucTinh)
                {
                    // Awakened heal leaves a pool that heals only its owner for 2.5 % of maximum
                    // every 0.5 s.
                    TaoVung(taiKhoan, null, new SVVung
                    {
                        kieu = "vung_suoihoi",
                        tam = tuVT,
                        banKinh = 1.4f,
                        giay = 4f,
                        nhip = 0.5f,
                        hoiPhanTram = 0.025f,
                        chiChu = true
                    });
                }
                break;

            case "kn_tangtoc":
                // Speed boost overwrites the level; above Thuong adds 1.5 s.
                n.mucTangToc = kn.giaTri;
                float giay = kn.thoiLuong + (chac ? 1.5f : 0f);
                n.hetTangToc = Time.time + giay;
                f.RpcHieuUng("tangtoc", tuVT, tuVT, giay);
                // Biến Chiêu: vệt gió bám theo; Thức Tỉnh: thành càn quét gây sát thương và đẩy
                if (biChieu)
                {
                    // Evolved leaves a trail that slows; awakened makes it also deal damage and
                    // push, with each target hit at most once per second.
                    TaoVung(taiKhoan, null, new SVVung
                    {
                        kieu = thucTinh ? "vung_canquet" : "vung_vetgio",
                        bamChu = true,
                        banKinh = 0.85f,
                        giay = giay,
                        nhip = 0.15f,
                        cham = 0.4f,
                        giayCham = 1f,
                        giayMoiKe = 1f,
                        satThuong = thucTinh ? 18f * he : 0f,
                        day = thucTinh ? 3f : 0f
                    });
                }
                break;

            case "kn_moccau":
                {
                    float tam = kn.giaTri * (chac ? 1.25f : 1f);
                    // Biến Chiêu: móc trúng người thì kéo người đó về
                    if (biChieu && MocCauNguoi(taiKhoan, n, vp, f, tuVT, huong, tam, thucTinh, he))
                        break;
                    // A plain hook flies to the first wall, then pulls the caster to 0.5 short of
                    // it.
                    var cho = SurvivalVaCham.DiemChan(tuVT, tuVT + huong * tam);
                    float dai = Vector2.Distance(tuVT, cho);
                    float giayNem = dai / SurvivalConfig.MOC_TOC_BAY;
                    var hut = cho - huong * Mathf.Min(0.5f, dai);
                    f.SrvKeoToi(hut, SurvivalConfig.MOC_TOC_KEO, giayNem);
                    f.RpcHieuUng("moccau", tuVT, cho);
                    // Thức Tỉnh: dậm chân khi tới nơi
                    if (thucTinh)
                    {
                        // The awakened stomp waits for the throw plus the pull, so it lands on
                        // arrival.
                        float den = giayNem + Mathf.Max(0f, Vector2.Distance(tuVT, hut)) / SurvivalConfig.MOC_TOC_KEO;
                        DapChanMoc(taiKhoan, f, hut, huong, den, he, 2.5f);
                    }
                    break;
                }
            case "kn_baytroi":
                {
                    float troi = kn.thoiLuong * (chac ? 1.3f : 1f);
                    // Evolved places a second trap 2 units ahead, stopped at walls.
                    DatBayTroi(taiKhoan, tuVT, troi, vp.bac);
                    f.RpcHieuUng("baytroi", tuVT, tuVT, 1f);
                    // Biến Chiêu: đặt thêm một bẫy 2m phía trước
                    if (biChieu)
                    {
                        var dich = SurvivalVaCham.DiemChan(tuVT, tuVT + huong * 2f);
                        DatBayTroi(taiKhoan, dich, troi, vp.bac);
                        f.RpcHieuUng("baytroi", dich, dich, 1f);
                    }
                    break;
                }
            case "kn_phandon":
                // Reflection lasts the skill's duration (plus 0.5 s above Thuong) for one hit, or
                // two when evolved.
                n.hetPhanDon = Time.time + kn.thoiLuong + (chac ? 0.5f : 0f);
                n.phanDonCon = biChieu ? 2 : 1;
                n.phanDonBac = vp.bac;
                f.RpcHieuUng("phandon", tuVT, tuVT, n.hetPhanDon - Time.time);
                break;
        }
        // The bag goes out after every cast, since mp and training may have changed.
        GuiTui(taiKhoan);
    }

    private void LuotMotLan(string taiKhoan, SVNguoiChoi n, SurvivalFighter f, SVVatPham kn, SVMon g, Vector2 huong)
    {
        var tuVT = (Vector2)f.transform.position;

        // Above Thuong the dash is 30 % longer.
        float xa = g.giaTri * ((kn.bac > SVBac.Thuong) ? 1.3f : 1f);

        f.SrvDay(huong * xa * 1.6f);
        // The dash gives immunity for the skill's duration.
        n.hetMienThuong = Mathf.Max(n.hetMienThuong, Time.time + g.thoiLuong);
        f.RpcHieuUng("luot", tuVT, tuVT + huong * xa);
        f.RpcBongMo(g.thoiLuong + 0.15f);
        // Biến Chiêu: để lại vệt lửa dọc đường lướt
        if (SurvivalThucTinh.BienChieu(kn.bac))
        {
            var xa3 = SurvivalVaCham.DiemChan(tuVT, tuVT + huong * xa);
            // The evolved trail places one fire patch per 1.1 units, between 1 and 7: a 4-unit
            // dash gives 4 patches at 0.5, 1.5, 2.5 and 3.5 units, each appearing 0.04 s after the
            // last.
            int luot = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(tuVT, xa3) / 1.1f), 1, 7);
            for (int b = 0; b < luot; b++)
            {
                var diem = Vector2.Lerp(tuVT, xa3, (b + 0.5f) / luot);
                TaoVung(taiKhoan, null, new SVVung
                {
                    kieu = "vung_lua",
                    tam = diem,
                    banKinh = 0.75f,
                    giay = 2.5f,
                    nhip = 0.5f,
                    satThuong = 6f,
                    chay = 1.5f,
                    tre = 0.04f * b,
                });
            }
        }
    }

    /// Dậm chân ở điểm móc tới: sát thương, choáng và đẩy ra.
    private void DapChanMoc(string taiKhoan, SurvivalFighter f, Vector2 cho, Vector2 huong, float tre, float he, float dayRa)
    {
        // A circle of radius 2 dealing 20 times the tier multiplier, with a 0.5 s stun and an
        // outward push.
        var vet = new SVVetDanh
        {
            hinh = SVHinh.Tron,
            goc = cho,
            huong = huong,
            banKinh = 2f,
            satThuong = 20f * he,
            choang = 0.5f,
            dayRa = dayRa,
            tre = tre,
            fx = "dapchan"
        };
        donCho.Add(new DonCho { thoiDiem = Time.time + vet.tre, vet = vet, nguoiDanh = taiKhoan, vuKhi = null });
        f.RpcHieuUng("dapchan", cho, cho, vet.banKinh, vet.tre);
    }

    /// Kỹ năng móc biến chiêu. Trả true nếu móc chạm phải ai đó.
    private bool MocCauNguoi(string taiKhoan, SVNguoiChoi n, SVVatPham kn, SurvivalFighter f, Vector2 vt, Vector2 h, float tam, bool co, float he)
    {
        // A line probe finds what the hook reaches first; no body means the caller falls back to a
        // plain hook.
        var vet = new SVVetDanh { hinh = SVHinh.Duong, goc = vt, huong = h, tam = tam };
        float xa = TamXichCham(taiKhoan, vet, out bool cham);
        if (!cham) return false;       // không trúng ai → móc thường
        var cho = vt + h * xa;
        float giay = xa / SurvivalConfig.MOC_TOC_BAY;
        f.RpcHieuUng("xich", vt, cho);
        foreach (var kv in dangDau)
        {
            if (kv.Key == taiKhoan || kv.Value.daChet || kv.Value.DangTangHinh) continue;
            var fk = LayHinh(kv.Key);
            // The player hit must be within their radius plus 0.4 of the hook's end.
            if (fk == null || Vector2.Distance((Vector2)fk.transform.position, cho) > BanKinhTrungCua(kv.Value) + 0.4f) continue;
            // Kéo người bị móc về trước mặt
            var sau = vt - (Vector2)fk.transform.position;
            // The victim is pulled until 1 unit in front of the caster.
            float vuSauDa = Mathf.Max(0f, sau.magnitude - 1f);
            var den = (Vector2)fk.transform.position + sau.normalized * vuSauDa;
            if (vuSauDa > 0.05f) fk.SrvKeoToi(den, SurvivalConfig.MOC_TOC_KEO, giay);
            CongLuyen(taiKhoan, n, kn, 2f);
            if (co)
                DapChanMoc(taiKhoan, f, den, h, giay + vuSauDa / SurvivalConfig.MOC_TOC_KEO, he, 0f);
            return true;
        }
        // A hooked monster is stunned for 0.6 s instead of pulled.
        foreach (var m in quai)
        {
            if (m == null || m.DaChet) continue;
            if (Vector2.Distance((Vector2)m.transform.position, cho) > m.BanKinhTrung + 0.4f) continue;
            QuaiChoang(m, 0.6f, "choang");
            if (co)
                DapChanMoc(taiKhoan, f, m.transform.position, h, giay, he, 0f);
            return true;
        }
        return true;   // trúng triệu hồi — vẫn tính là đã móc
    }

    /// Đẩy mọi người trong bán kính ra ngoài, có thể kèm choáng. Trả số người trúng.
    private int DayMoiNguoiQuanh(string trongTai, Vector2 tam, float banKinh, float choang = 0f)
    {
        int soBao = 0;
        foreach (var kv in dangDau)
        {
            if (kv.Key == trongTai) continue;
            var n = kv.Value;
            if (n.daChet) continue;
            var fk = LayHinh(kv.Key);
            if (fk == null) continue;
            var v = (Vector2)fk.transform.position - tam;
            // A target exactly at the centre gets a zero-length push, because a zero vector
            // normalizes to zero.
            if (v.magnitude > banKinh) continue;
            fk.SrvDay(v.normalized * 3.5f);
            if (choang > 0f) DatChoang(n, fk, choang, "choang");
            soBao++;
        }
        return soBao;
    }

    private void DatBayTroi(string chu, Vector2 vt, float giayTroi, SVBac bac = SVBac.Thuong)
    {
        // Traps keep their owner's tier so the awakened version can be chosen when triggered.
        bayTroi.Add(new Bay { viTri = vt, chu = chu, giayTroi = giayTroi, hetHan = Time.time + 45f, bac = bac });
    }

    private void NhipBayTroi()
    {
        for (int b = bayTroi.Count - 1; b >= 0; b--)
        {
            var x = bayTroi[b];
            // Expired traps are dropped without a message.
            if (Time.time > x.hetHan) { bayTroi.RemoveAt(b); continue; }
            foreach (var kv in dangDau)
            {
                if (kv.Key == x.chu) continue;
                var n = kv.Value;
                // Root immunity lets players walk over traps for 3 s after breaking free.
                if (n.daChet || Time.time < n.hetMienTroi) continue;
                var fk = LayHinh(kv.Key);
                if (fk == null || Vector2.Distance((Vector2)fk.transform.position, x.viTri) > 0.9f) continue;
                n.hetTroi = Time.time + x.giayTroi;
                n.hetMienTroi = n.hetTroi + 3f;   // 3s miễn trói sau khi tỉnh
                // Thức Tỉnh: bẫy gai gây sát thương và kéo về tâm
                bool gai = SurvivalThucTinh.ThucTinh(x.bac);
                // An awakened trap also opens a zone that damages and pulls to its centre for the
                // root's length, ignoring monsters.
                fk.RpcHieuUng(gai ? "baytroi_gai" : "baytroi_sap", x.viTri, x.viTri, x.giayTroi);
                if (gai)
                    TaoVung(x.chu, null, new SVVung
                    {
                        kieu = "vung_longgai",
                        tam = x.viTri,
                        banKinh = 1f,
                        giay = x.giayTroi,
                        nhip = 1f,
                        satThuong = 8f,
                        keoVeTam = 3f,
                        khongQuai = true
                    });
                CongLuyenKyNang(x.chu, Lay(x.chu), "kn_baytroi", 2f);
                // A trap catches one player and is removed; break ends the player loop for this
                // trap.
                bayTroi.RemoveAt(b);
                break;
            }
        }
    }
    #endregion

    #region Tiêu hao & ba lô

    public string ServerDungTieuHao(string taiKhoan, int maRieng)
    {
        var n = Lay(taiKhoan);
        if (n == null || n.daChet) return "";
        // Items are found by their unique id, anywhere the player holds them.
        var v = n.TimTheoMaRieng(maRieng);
        if (v == null) return "";
        var g = v.Goc();
        if (g == null || g.loai != SVLoai.TieuHao) return "";
        string kq = "";
        SurvivalFighter f;
        switch (g.tacDung)
        {
            case SVTieuHao.HoiMau:
                n.mau = Mathf.Min(n.mauToiDa, n.mau + g.luong);
                kq = $"Hồi {g.luong:0} máu.";
                var hb = LayHinh(taiKhoan);
                if (hb != null) hb.RpcHieuUng("hoiphuc", (Vector2)hb.transform.position, (Vector2)hb.transform.position);
                break;
            case SVTieuHao.HoiNoi:
                n.mp = Mathf.Min(n.mpToiDa, n.mp + g.luong);
                kq = $"Hồi {g.luong:0} nội lực.";
                break;
            case SVTieuHao.GoTrangThai:
                // Cleansing clears root, slow and burning but not poison or stun, and gives root
                // immunity for the item's duration.
                n.hetTroi = n.hetCham = n.hetChay = 0f;
                n.hetMienTroi = Time.time + g.thoiLuong;
                kq = "Đã gỡ trói, chậm và cháy.";
                break;
            case SVTieuHao.TangCong:
                n.mucTangCong = g.luong;
                n.hetTangCong = Time.time + g.thoiLuong;
                kq = $"Sát thương +{g.luong * 100f:0}% trong {g.thoiLuong:0} giây.";
                break;
            case SVTieuHao.KhienTam:
                // Khiên cũ đã hết thì bỏ bậc cũ; khiên còn dày hơn thì giữ
                if (n.khien <= 0f || Time.time >= n.hetKhien) n.khienBac = SVBac.Thuong;
                // A thicker live shield is kept; the duration always resets.
                n.khien = Mathf.Max(n.khien, g.luong);
                n.hetKhien = Time.time + g.thoiLuong;
                kq = $"Khiên chắn {g.luong:0} sát thương.";
                f = LayHinh(taiKhoan);
                if (f != null) f.RpcHieuUng("khien", (Vector2)f.transform.position, (Vector2)f.transform.position, g.thoiLuong);
                break;
            case SVTieuHao.DenSoi:
                PlayerSurvival.Tim(taiKhoan)?.ServerBatDenSoi(g.thoiLuong);
                kq = $"Đèn Soi bật {g.thoiLuong:0} giây. " + SoiNguoiGan(taiKhoan, g.luong);
                break;
            case SVTieuHao.ThaoDa:
                // Returns before the count drops, so the hammer is used only by dragging it in
                // ServerKeoTha.
                return "Kéo Búa Tháo Đá thả vào viên đá muốn rút ra.";
            case SVTieuHao.BiKip:
                kq = DungBiKip(taiKhoan, n);
                // The manual is kept when DungBiKip fails.
                if (string.IsNullOrEmpty(kq) || kq == "Bạn chưa có Tuyệt Kỹ.") return kq;
                break;
        }
        // One use is spent; at zero the item is removed from wherever it sits.
        v.soLuong--;
        if (v.soLuong <= 0) n.GoKhoiMoiNoi(v);
        n.TinhLaiChiSo(); GuiTui(taiKhoan);
        return kq;
    }

    /// Đếm số người khác trong bán kính quanh mình.
    private string SoiNguoiGan(string taiKhoan, float banKinh)
    {
        var f = LayHinh(taiKhoan);
        if (f == null) return "";
        int so = 0;
        foreach (var kv in dangDau)
        {
            if (kv.Key == taiKhoan || kv.Value.daChet) continue;
            var fk = LayHinh(kv.Key);
            if (fk == null) continue;
            // Counts other living players within the item's radius for the message.
            if (Vector2.Distance((Vector2)f.transform.position, (Vector2)fk.transform.position) <= banKinh) so++;
        }
        return so == 0 ? "Quanh đây không có ai." : $"Có {so} người trong bán kính {banKinh:0}m!";
    }

    public string ServerVut(string taiKhoan, int maRieng)
    {
        var n = Lay(taiKhoan);
        var f = LayHinh(taiKhoan);
        if (n == null || f == null || n.daChet) return "";
        var v = n.TimTheoMaRieng(maRieng);
        // Only items the player actually holds can be dropped.
        if (v == null || !n.GoKhoiMoiNoi(v)) return "";
        ThaXuongDat(v, (Vector2)f.transform.position + Random.insideUnitCircle * 1.1f);
        n.TinhLaiChiSo(); GuiTui(taiKhoan);
        return "Đã vứt " + v.TenDayDu() + ".";
    }

    /// Tháo món đang mặc về ba lô.
    public string ServerThaoRa(string taiKhoan, int maRieng)
    {
        var n = Lay(taiKhoan);
        if (n == null || n.daChet) return "";
        var v = n.TimTheoMaRieng(maRieng);
        if (v == null) return "";
        if (!DangMac(n, v)) return "";
        // A full backpack is caught early; if insertion still fails, the item is put back into a
        // free equipment slot.
        if (n.BaLoDay) return "Ba lô đầy, không tháo ra được.";
        n.GoKhoiMoiNoi(v);
        if (!n.Nhet(v)) { MacLai(n, v); return "Ba lô đầy, không tháo ra được."; }
        n.TinhLaiChiSo(); GuiTui(taiKhoan);
        return "Đã tháo " + v.TenDayDu() + " về ba lô.";
    }

    private static bool DangMac(SVNguoiChoi n, SVVatPham v)
    {
        // Compares references, so a second item with the same code does not count as worn.
        foreach (var x in n.vuKhi) if (ReferenceEquals(x, v)) return true;
        foreach (var x in n.kyNang) if (ReferenceEquals(x, v)) return true;
        foreach (var x in n.giap) if (ReferenceEquals(x, v)) return true;
        return false;
    }

    private static void MacLai(SVNguoiChoi n, SVVatPham v)
    {
        var g = v.Goc();
        if (g == null) return;
        switch (g.loai)
        {
            case SVLoai.VuKhi:
                // Returns the item to the first free slot of its kind; armour only to its own
                // slot.
                for (int i = 0; i < n.vuKhi.Length; i++) if (n.vuKhi[i] == null) { n.vuKhi[i] = v; return; }
                break;
            case SVLoai.KyNang:
                for (int i = 0; i < n.kyNang.Length; i++) if (n.kyNang[i] == null) { n.kyNang[i] = v; return; }
                break;
            case SVLoai.Giap:
                int o = (int)g.oGiap;
                if (o >= 0 && o < n.giap.Length && n.giap[o] == null) n.giap[o] = v;
                break;
        }
    }

    /// Kéo thả: oDich >= 0 là mặc vào ô (0-1 vũ khí, 2-3 kỹ năng, 4-6 giáp); ngược lại thả lên món maDich.
    public string ServerKeoTha(string taiKhoan, int maNguon, int maDich, int oDich)
    {
        var n = Lay(taiKhoan);
        if (n == null || n.daChet) return "";
        var a = n.TimTheoMaRieng(maNguon);
        if (a == null) return "";
        var g = a.Goc();
        if (g == null) return "";

        // A slot index means equipping; otherwise the second id names the item being dropped on.
        if (oDich >= 0) return MacVaoO(n, taiKhoan, a, g, oDich);

        var b = n.TimTheoMaRieng(maDich);
        if (b == null) return "";
        var gb = b.Goc();
        if (gb == null) return "";

        // Búa Tháo Đá thả lên viên đá đang cắm
        if (g.tacDung == SVTieuHao.ThaoDa && g.loai == SVLoai.TieuHao)
        {
            // The hammer pulls a socketed gem into the backpack intact and uses one hammer.
            if (gb.loai == SVLoai.DaChiSo || gb.loai == SVLoai.DaBienHoa)
            {
                if (n.BaLoDay) return "Ba lô đầy, không rút ra được.";
                // A gem that is not socketed anywhere cannot be pulled.
                if (!n.GoKhoiMoiNoi(b)) return "Viên đá này không đang cắm ở đâu cả.";
                if (!n.Nhet(b)) return "Ba lô đầy, không rút ra được.";
                a.soLuong--;
                if (a.soLuong <= 0) n.GoKhoiMoiNoi(a);
                n.TinhLaiChiSo(); GuiTui(taiKhoan);
                return "Đã rút " + b.TenDayDu() + " ra nguyên vẹn.";
            }
        }

        // Đá thả lên đá thì ghép, lên món khác thì cắm
        if (g.loai == SVLoai.DaChiSo || g.loai == SVLoai.DaBienHoa)
        {
            // A gem on a gem merges; on a skill it is refused; on anything else it is socketed if
            // a slot is free.
            if (gb.loai == SVLoai.DaChiSo || gb.loai == SVLoai.DaBienHoa)
                return GhepDa(n, taiKhoan, a, b);
            if (gb.loai == SVLoai.KyNang)
                return "Kỹ năng không cắm đá — kỹ năng mạnh lên theo bậc (đánh nhau để luyện, hoặc ghép).";
            if (!b.ConOTrong()) return gb.ten + " hết ô cắm rồi. Bậc cao hơn mới có thêm ô.";
            n.GoKhoiMoiNoi(a);
            b.CamDa(a);
            n.TinhLaiChiSo(); GuiTui(taiKhoan);
            return "Đã cắm " + g.ten + " vào " + gb.ten + ".";
        }
        // Anything else merges only when SurvivalLoot.GhepDuoc allows it.
        if (SurvivalLoot.GhepDuoc(a, b))
            return GhepMon(n, taiKhoan, a, b);
        return "";
    }

    private string MacVaoO(SVNguoiChoi n, string taiKhoan, SVVatPham v, SVMon g, int oDich)
    {
        SVVatPham bo = null;
        // Dropping an item onto the slot it already occupies does nothing.
        if (oDich <= 1 && ReferenceEquals(n.vuKhi[oDich], v)) return "";
        if (oDich >= 2 && oDich <= 3 && ReferenceEquals(n.kyNang[oDich - 2], v)) return "";
        if (oDich >= 4 && oDich <= 6 && ReferenceEquals(n.giap[oDich - 4], v)) return "";

        // Đồ đang mặc ở ô khác cùng loại (hoán đổi)
        int oNguon = -1;
        // Weapons and skills can swap between their own slots; armour cannot.
        if (oDich <= 1) { for (int i = 0; i < n.vuKhi.Length; i++) if (ReferenceEquals(n.vuKhi[i], v)) oNguon = i; }
        else if (oDich <= 3) { for (int i = 0; i < n.kyNang.Length; i++) if (ReferenceEquals(n.kyNang[i], v)) oNguon = i; }

        if (oDich <= 1)
        {
            if (g.loai != SVLoai.VuKhi) return "Ô này chỉ nhận vũ khí.";
            bo = n.vuKhi[oDich];
            n.GoKhoiMoiNoi(v);
            n.vuKhi[oDich] = v;
        }
        else if (oDich <= 3)
        {
            if (g.loai != SVLoai.KyNang) return "Ô này chỉ nhận kỹ năng.";
            int k = oDich - 2;
            bo = n.kyNang[k];
            n.GoKhoiMoiNoi(v);
            n.kyNang[k] = v;
        }
        else if (oDich <= 6)
        {
            if (g.loai != SVLoai.Giap) return "Ô này chỉ nhận giáp.";
            int k = oDich - 4;
            // Armour must go into the slot matching its oGiap value.
            if ((int)g.oGiap != k) return g.ten + " phải mặc vào đúng ô của nó.";
            bo = n.giap[k];
            n.GoKhoiMoiNoi(v);
            n.giap[k] = v;
        }
        else return "";

        // Hoán đổi: món cũ sang ô mà món mới vừa rời
        if (bo != null && oNguon >= 0)
        {
            // The item displaced goes into the slot the new one left.
            if (oDich <= 1) n.vuKhi[oNguon] = bo; else n.kyNang[oNguon] = bo;
            bo = null;
        }

        // Otherwise the displaced item goes to the backpack; if that fails everything is undone.
        if (bo != null && !n.Nhet(bo))
        {
            // Ba lô đầy: hoàn tác
            n.GoKhoiMoiNoi(v);
            // The old item returns to its slot and the new one back to the backpack.
            if (oDich <= 1) n.vuKhi[oDich] = bo;
            else if (oDich <= 3) n.kyNang[oDich - 2] = bo;
            else n.giap[oDich - 4] = bo;
            n.Nhet(v);
            return "Ba lô đầy nên không tháo món cũ ra được.";
        }
        n.TinhLaiChiSo(); GuiTui(taiKhoan);
        return "Đã trang bị " + v.TenDayDu() + ".";
    }

    private string GhepMon(SVNguoiChoi n, string taiKhoan, SVVatPham a, SVVatPham b)
    {
        int can = SurvivalLoot.SoLuongCanGhep(a);
        var cung = new List<SVVatPham>();
        // Counts backpack items with the same code and tier; worn ones do not count.
        foreach (var v in n.baLo)
            if (v.ma == a.ma && v.bac == a.bac) cung.Add(v);
        if (cung.Count < can)
            return $"Cần {can} món {a.TenDayDu()} mới ghép lên bậc được (đang có {cung.Count}).";

        // Đá cắm trên các món đem ghép sẽ rơi lại vào ba lô
        int soDa = 0;
        for (int i = 0; i < can; i++)
        {
            if (cung[i].daCam == null) continue;
            foreach (var da in cung[i].daCam)
                if (da != null) soDa++;
        }
        // Free space after the merge: capacity minus used plus the removed items minus the new
        // one, so 20 slots with 18 used and 3 removed leave 4 free for gems.
        int choTrong = SurvivalConfig.SO_O_BA_LO - n.baLo.Count + can - 1;
        if (soDa > choTrong)
            return $"Ba lô không đủ chỗ cho {soDa} viên đá rơi ra khi ghép. Dọn bớt {soDa - choTrong} ô rồi ghép lại.";

        var thu = new List<SVVatPham>();
        for (int i = 0; i < can; i++)
        {
            // Gems are pulled before removing each item so they can return to the backpack.
            thu.AddRange(cung[i].RutHetDa());
            n.GoKhoiMoiNoi(cung[i]);
        }
        // The new item is one tier higher and is inserted before the gems.
        var moi = SurvivalCatalog.Tao(a.ma, a.bac + 1);
        n.Nhet(moi);
        foreach (var v in thu) n.Nhet(v);
        n.TinhLaiChiSo(); GuiTui(taiKhoan);
        return "Ghép thành công! Nhận " + moi.TenDayDu() + ".";
    }

    private string GhepDa(SVNguoiChoi n, string taiKhoan, SVVatPham a, SVVatPham b)
    {
        if (a.ma != b.ma || a.bac != b.bac) return "";
        // Tier Co is the top for gems.
        if (a.bac == SVBac.Co) return "Đá Cổ đã là bậc cao nhất.";
        int can = 3;
        var cung = new List<SVVatPham>();
        foreach (var v in n.baLo)
            if (v.ma == a.ma && v.bac == a.bac) cung.Add(v);
        if (cung.Count < can) return $"Cần {can} viên {a.Goc().ten} cùng bậc (đang có {cung.Count}).";

        // Three matching gems in the backpack are used; Thuong becomes Hiem and Hiem becomes Co.
        for (int i = 0; i < can; i++) n.GoKhoiMoiNoi(cung[i]);
        var bac = a.bac == SVBac.Thuong ? SVBac.Hiem : SVBac.Co;
        n.Nhet(SurvivalCatalog.Tao(a.ma, bac));
        n.TinhLaiChiSo(); GuiTui(taiKhoan);
        return "Ghép được một viên " + a.Goc().ten + " bậc " + SurvivalConfig.TenBac(bac) + "!";
    }

    /// Hồn (người đã chết) đặt bom tại chỗ mình đứng.
    public void ServerHonDatBom(string taiKhoan, Vector2 viTri)
    {
        if (Pha != SVPhaTran.DangDau) return;
        var n = Lay(taiKhoan);
        var f = LayHinh(taiKhoan);
        // Only ghosts can drop bombs, once every 12 s per account.
        if (n == null || f == null || !n.laHon) return;
        if (hetHoiBomHon.TryGetValue(taiKhoan, out var het) && Time.time < het) return;
        hetHoiBomHon[taiKhoan] = Time.time + 12f;
        var pos = (Vector2)f.transform.position;
        // The bomb is a circle of radius 2.5 dealing 45 after a 3 s fuse, queued under the ghost's
        // name.
        var vet = new SVVetDanh
        {
            hinh = SVHinh.Tron,
            goc = pos,
            huong = Vector2.down,
            banKinh = 2.5f,
            satThuong = 45f,
            tre = 3f,
            fx = "bom_hon"
        };
        donCho.Add(new DonCho { thoiDiem = Time.time + vet.tre, vet = vet, nguoiDanh = taiKhoan, vuKhi = null });
        f.RpcHieuUng("bom_hon", pos, pos, vet.banKinh, vet.tre);
    }
    #endregion

    #region Gửi trạng thái

    private void GuiTrangThaiTran()
    {
        if (Time.time < hetGuiTrangThai) return;
        hetGuiTrangThai = Time.time + 0.5f;
        // Sent in every phase, but only to accounts in dangDau, so queued players get no packet
        // here.
        var msg = new SVTranMsg
        {
            pha = (byte)Pha,
            giayConLai = GiayConLai(),
            soNguoiSong = SoNguoiConSong(),
            soNguoiDangCho = hangCho.Count,
            tamBo = tamBo,
            banKinhBo = banKinhBo,
            banKinhBoKe = banKinhBoKe,
            tamBoKe = tamBoKe,
            vongSuong = (byte)Mathf.Max(0, vongHienTai + 1),
            bienCo = (byte)bienCo
        };
        foreach (var kv in dangDau)
        {
            var ps = PlayerSurvival.Tim(kv.Key);
            if (ps != null) ps.ServerGuiTran(msg);
        }
    }

    public void GuiTui(string taiKhoan)
    {
        // Does nothing for accounts outside the match or without a PlayerSurvival.
        var n = Lay(taiKhoan);
        var ps = PlayerSurvival.Tim(taiKhoan);
        if (n == null || ps == null) return;
        ps.ServerGuiTui(new SVTuiMsg
        {
            baLo = DetMang(n.baLo),
            vuKhi = DetMang(n.vuKhi),
            kyNang = DetMang(n.kyNang),
            giap = DetMang(n.giap),
            oVuKhiDangCam = n.oVuKhiDangCam,
            mau = n.mau,
            mauToiDa = n.mauToiDa,
            mp = n.mp,
            mpToiDa = n.mpToiDa,
            giap_ = n.tongGiap,
            diem = n.diem
        });
    }

    private static SVMonMsg[] DetMang(List<SVVatPham> ds)
    {
        // An empty slot converts through SVMonMsg.Tu with a null item.
        var kq = new SVMonMsg[ds.Count];
        for (int i = 0; i < ds.Count; i++) kq[i] = SVMonMsg.Tu(ds[i]);
        return kq;
    }

    private static SVMonMsg[] DetMang(SVVatPham[] ds)
    {
        var kq = new SVMonMsg[ds.Length];
        for (int i = 0; i < ds.Length; i++) kq[i] = SVMonMsg.Tu(ds[i]);
        return kq;
    }

    private void GuiKetQua()
    {
        // The table sorts all participants by points, dead included, so these ranks can differ
        // from the ranks set in KetThucTran and ChoChet.
        var ds = new List<SVNguoiChoi>(dangDau.Values);
        ds.Sort((a, b) => b.diem.CompareTo(a.diem));
        var bang = new SVDongDiemMsg[ds.Count];
        for (int i = 0; i < ds.Count; i++)
        {
            var vk = ds[i].VuKhiDangCam();
            bang[i] = new SVDongDiemMsg
            {
                ten = ds[i].tenNhanVat,
                diem = ds[i].diem,
                soLanHa = ds[i].soLanHa,
                hang = i + 1,
                conSong = !ds[i].daChet,
                tuyetKy = ds[i].tuyetKy ?? "",
                vuKhi = vk != null ? vk.ma : "",
                bacVuKhi = vk != null ? (byte)vk.bac : (byte)0
            };
        }
        foreach (var kv in dangDau)
        {
            var ps = PlayerSurvival.Tim(kv.Key);
            if (ps == null) continue;
            // Each player's rank is their position in the sorted table, found by reference.
            int hang = 1;
            for (int i = 0; i < ds.Count; i++)
            {
                if (ReferenceEquals(ds[i], kv.Value))
                {
                    hang = i + 1;
                    break;
                }
            }
            // Daily totals come from the leaderboard; without one they are 0.
            int diemNgay = SurvivalLeaderboard.Instance?.DiemTrongNgay(kv.Key) ?? 0;
            int hangNgay = SurvivalLeaderboard.Instance?.HangTrongNgay(kv.Key) ?? 0;
            ps.ServerGuiKetQua(new SVKetQuaMsg
            {
                bang = bang,
                diemCuaBan = kv.Value.diem,
                hangCuaBan = hang,
                diemTrongNgay = diemNgay,
                hangTrongNgay = hangNgay
            });
        }
    }
    #endregion

    #region Kiểu dữ liệu nội bộ

    /// <summary>
    /// A placed trap: owner, root length, expiry 45 s after placement and the tier at placement.
    /// </summary>
    private class Bay
    {
        public Vector2 viTri;
        public string chu;
        public float giayTroi;
        public float hetHan;
        public SVBac bac;
    }

    /// <summary>
    /// An ice-spike obstacle and the time it must be destroyed.
    /// </summary>
    private class GaiBang
    {
        public GameObject go;
        public float het;
    }

    /// <summary>
    /// A hidden mine: the stored hit to fire, its owner and weapon, and the times it expires and
    /// arms.
    /// </summary>
    private class MinAn
    {
        public Vector2 viTri;
        public string chu;
        public SVVatPham vk;
        public SVVetDanh vet;
        public float het;
        public float hetBay;
    }

    /// <summary>
    /// A chest: who is opening it, when that finishes, and whether it is already open.
    /// </summary>
    private class Ruong
    {
        public Vector2 viTri;
        public SVNguon loai;
        public bool daMo;
        public float hetMo;
        public string nguoiDangMo = "";
    }

    /// <summary>
    /// An item on the floor with the id clients use to pick it up.
    /// </summary>
    private class DoRoi
    {
        public int id;
        public Vector2 viTri;
        public SVVatPham mon;
    }

    /// <summary>
    /// A hit waiting to land; dinhVao, when set, keeps moving it with a target.
    /// </summary>
    private class DonCho
    {
        public float thoiDiem;
        public SVVetDanh vet;
        public string nguoiDanh;
        public SVVatPham vuKhi;
        public Transform dinhVao;
    }
    #endregion
}
