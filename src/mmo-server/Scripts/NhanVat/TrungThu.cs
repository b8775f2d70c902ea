/*
 * Runs a multi-day server event in which wild rabbits are scattered over loaded maps, a player
 * takes one, feeds it and leads it, and two players can contest a led rabbit; ranking comes from
 * per-account records kept through DatabaseManager. DamBao loads the saved state once and attaches
 * a TrungThuServer component to a persistent object, and Nhip is the per-tick step. Nhip builds an
 * hourly release schedule, expires wild rabbits, and applies time limits, hunger, standing still
 * and contests to led rabbits. The account cache, the wild list, the led list and the schedule are
 * shared static state that the admin methods reset or close.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using MySql.Data.MySqlClient;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Sự kiện TRUNG THU kéo dài nhiều ngày: đi khắp các map tìm Thỏ Ngọc,
/// cho thỏ ăn bánh rồi dắt về cho Chị Hằng; xếp hạng theo số thỏ dắt về.</summary>
public static class TrungThu
{
    /// <summary>
    /// Wraps the stored per-account record so a cached entry can be updated in place and written
    /// back by Luu.
    /// </summary>
    public class Nguoi
    {
        public DatabaseManager.SuKienNguoiDb d;
    }

    /// <summary>
    /// Event key passed to every DatabaseManager event call, keeping this event's rows apart from
    /// other events.
    /// </summary>
    private const string MA = "trungthu";

    /// <summary>
    /// Keyed by account name without regard to case, so differently cased names share one entry;
    /// cleared when the event starts or closes.
    /// </summary>
    private static readonly Dictionary<string, Nguoi> nguoi =
        new Dictionary<string, Nguoi>(StringComparer.OrdinalIgnoreCase);
    private static List<DatabaseManager.SuKienDongTop> topNho = new List<DatabaseManager.SuKienDongTop>();
    /// <summary>
    /// Time.unscaledTime until which Top100 reuses topNho; Luu sets it to 0 so the next Top100 call
    /// reads again.
    /// </summary>
    private static float topHan;

    // 0 tắt · 1 đang chạy.
    private static int trangThai;
    /// <summary>
    /// Set once by DamBao; Nhip and DangChay stay inactive until the saved state has been loaded.
    /// </summary>
    private static bool daNap;
    /// <summary>
    /// Unix second the current run was started by AdminBat; it also identifies the run in every
    /// database call.
    /// </summary>
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    /// <summary>
    /// Needs loaded state, status 1 and an end time still ahead, so this turns false at the end
    /// second even before Nhip closes the event.
    /// </summary>
    public static bool DangChay { get { return daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix(); } }

    /// <summary>
    /// A cache hit refreshes the display name and returns at once; a miss reads from the database
    /// and caches the result. Null comes back with no account name, no database, no run (Dot &lt;=
    /// 0) or a null read, and nothing is cached then, so a later call reads again.
    /// </summary>
    public static Nguoi LayNguoi(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)
            || DatabaseManager.Instance == null || Dot <= 0) return null;
        Nguoi x;
        if (nguoi.TryGetValue(p.accountUsername, out x))
        { x.d.ten = p.playerName.Value; return x; }
        var d = DatabaseManager.Instance.SuKienDocNguoi(MA, Dot, p.accountUsername);
        if (d == null) return null;
        d.ten = p.playerName.Value;
        x = new Nguoi { d = d };
        nguoi[p.accountUsername] = x;
        return x;
    }

    /// <summary>
    /// Writing a record may change the ranking, so the top cache expiry is cleared as well.
    /// </summary>
    public static void Luu(Nguoi x)
    {
        if (x == null) return;
        DatabaseManager.Instance?.SuKienGhiNguoi(MA, Dot, x.d, false);
        topHan = 0;
    }

    /// <summary>Top 100 — nhớ tạm 30 giây.</summary>
    public static List<DatabaseManager.SuKienDongTop> Top100()
    {
        // With no database or run, whatever list was cached last is returned, possibly empty.
        if (DatabaseManager.Instance == null || Dot <= 0) return topNho;
        if (Time.unscaledTime < topHan) return topNho;
        // The expiry is set before reading: a read at 100 s is reused until 130 s.
        topHan = Time.unscaledTime + 30;
        topNho = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 100);
        return topNho;
    }

    // --- Thỏ hoang nhảy lung tung, người cho ăn dẫn về --------------------
    // Mỗi giờ sinh một đợt Thỏ Ngọc rải khắp map; ai bắt kịp thì dắt
    // Thỏ về cho Chị Hằng.

    public class ThoHoang
    {
        /// <summary>
        /// Reused as the led rabbit's id when it is taken, so clients can match the two by id.
        /// </summary>
        public int id;
        public int tham;              // số bánh cần ăn
        public string map;
        public Vector2 p;
        /// <summary>
        /// Unix second at which Nhip removes the rabbit through BoHoang.
        /// </summary>
        public long het;
    }

    /// <summary>Số thỏ thả trong giờ hiện tại.</summary>
    public static int SoThoGioNay { get; private set; }
    /// <summary>
    /// Counts only successful releases, so it can stay below SoThoGioNay when ThaMot finds no spot.
    /// </summary>
    public static int DaThaGioNay { get; private set; }

    private static readonly List<ThoHoang> hoang = new List<ThoHoang>();
    public static IReadOnlyList<ThoHoang> DanhSachHoang { get { return hoang; } }
    public static ThoHoang TimHoang(int id) { return hoang.Find(t => t.id == id); }

    /// <summary>Giây thả của các con Thỏ trong giờ hiện tại (sắp xếp tăng dần, ăn từ đầu).</summary>
    private static readonly List<long> lich = new List<long>();
    /// <summary>
    /// Hour number (Unix seconds / 3600) the schedule was built for; -1 makes the next Nhip rebuild
    /// it.
    /// </summary>
    private static long gioDangLap = -1;

    // Vị trí thả gần nhất trên từng map — tránh thả 2 lần cùng một chỗ.
    private static readonly Dictionary<string, List<Vector2>> choCu =
        new Dictionary<string, List<Vector2>>();
    /// <summary>
    /// Grows across runs and is never reset, so ids stay distinct within one server process.
    /// </summary>
    private static int idKe = 1;

    /// <summary>Thả một con Thỏ ở vị trí ngẫu nhiên của một scene đã load.</summary>
    private static bool ThaMot()
    {
        // Tries the configured maps in random order, skipping any that is not loaded or where
        // ChonCho finds no spot clear of recent ones. The first success creates the rabbit,
        // records its spot and tells players in that map; false means no map accepted one.
        var cf = TrungThuConfig.Lay();
        // Xáo thứ tự các map.
        var madet = new List<string>(cf.cacMap);
        // Fisher–Yates shuffle: each position swaps with a random index at or below it, giving
        // every order equal chance.
        for (int i = madet.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            var tmp = madet[i]; madet[i] = madet[j]; madet[j] = tmp;
        }
        foreach (var ten in madet)
        {
            Scene sc = SceneManager.GetSceneByName(ten);
            if (!sc.IsValid() || !sc.isLoaded) continue;
            List<Vector2> cu;
            if (!choCu.TryGetValue(ten, out cu))
                choCu[ten] = cu = new List<Vector2>();
            Vector2 p;
            if (!TraoCoViTri.ChonCho(sc, cu, cf.cachChoCu, out p)) continue;   // map này thưa — ngắm map khác
            var t = new ThoHoang
            {
                id = idKe++, tham = cf.BocThamAn(), map = ten, p = p,
                het = SuKienTetConfig.BayGioUnix() + (long)(cf.phutChoToiDa * 60f)
            };
            hoang.Add(t);
            cu.Add(p);
            while (cu.Count > Mathf.Max(1, cf.nhoChoCu)) cu.RemoveAt(0);
            // Mọi người đang ở map này thấy ngay luôn.
            foreach (var pl in NguoiTrongMap(ten)) pl.TtGuiHoangMoi(t);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The rabbit's map picks who is told, and clients are sent only its id.
    /// </summary>
    public static void BoHoang(ThoHoang t)
    {
        if (t == null) return;
        hoang.Remove(t);
        foreach (var pl in NguoiTrongMap(t.map))
            pl.TtGuiHoangDi(t.id);
    }

    // --- Cho ăn & dắt về ----------------------------------------------------

    /// <summary>Thỏ Ngọc đang được dắt.</summary>
    public class ThoDat
    {
        public int id;
        public int tham;
        public int daAn;
        public PlayerStats chu;
        public long het;
        /// <summary>
        /// True while the rabbit asks to be fed; HenDoi clears it after each feeding.
        /// </summary>
        public bool doi;
        public float lucDoi;
        /// <summary>
        /// Time hunger is due; float.MaxValue once fully fed, so it never asks again.
        /// </summary>
        public float henDoi;
        /// <summary>
        /// Until this time Goi sets bit 9; renewed after taking and after each contest.
        /// </summary>
        public float yenDen;
        /// <summary>
        /// Anchor map, position and time for the standing-still check in Nhip.
        /// </summary>
        public string mapMoc;
        public Vector2 pMoc;
        public float lucMoc;
        public Tranh tranh;          // đang bị giật
    }

    /// <summary>Hai người tranh một Thỏ Ngọc.</summary>
    public class Tranh
    {
        public ThoDat tho;
        public PlayerStats a;
        public PlayerStats b;
        /// <summary>
        /// Round number starting at 1; hoa counts draws so far.
        /// </summary>
        public int van;
        public int hoa;
        public float han;
        public float batDau;
        /// <summary>
        /// -1 means no hand chosen yet; valid hands are 0 to 2.
        /// </summary>
        public int tayA = -1;
        public int tayB = -1;
    }

    private static readonly List<ThoDat> dat = new List<ThoDat>();
    public static IReadOnlyList<ThoDat> DanhSachDat { get { return dat; } }

    /// <summary>
    /// Returns the first led rabbit whose owner is p.
    /// </summary>
    public static ThoDat ThoCua(PlayerStats p)
    {
        if (p == null) return null;
        foreach (var t in dat) if (t.chu == p) return t;
        return null;
    }

    /// <summary>
    /// Matches p on either side of a contest on any led rabbit.
    /// </summary>
    public static Tranh TranhCua(PlayerStats p)
    {
        if (p == null) return null;
        foreach (var t in dat)
            if (t.tranh != null && (t.tranh.a == p || t.tranh.b == p)) return t.tranh;
        return null;
    }

    /// <summary>
    /// Removes the wild rabbit (telling its map) and turns it into a led one with one cake already
    /// eaten and a limit of phutHanDat minutes. Hunger and the anchor are set before the rabbit
    /// joins the list, and CapNhat pushes its packed state to the owner last.
    /// </summary>
    public static ThoDat BatDauDat(PlayerStats p, ThoHoang h)
    {
        var cf = TrungThuConfig.Lay();
        BoHoang(h);
        var t = new ThoDat
        {
            id = h.id, tham = h.tham, daAn = 1, chu = p,
            het = SuKienTetConfig.BayGioUnix() + (long)(cf.phutHanDat * 60f),
            yenDen = Time.unscaledTime + cf.giayYen
        };
        HenDoi(t, cf);
        DatMoc(t);
        dat.Add(t);
        CapNhat(t);
        return t;
    }

    private static void HenDoi(ThoDat t, TrungThuConfig cf)
    {
        t.doi = false;
        // With tham 1 the starting daAn already meets it, so the rabbit never gets hungry;
        // otherwise the delay is random within the configured range, and the Max keeps that range
        // valid if the bounds are reversed.
        t.henDoi = t.daAn >= t.tham ? float.MaxValue
            : Time.unscaledTime + UnityEngine.Random.Range(cf.giayDoiIt, Mathf.Max(cf.giayDoiIt, cf.giayDoiNhieu));
    }

    private static void DatMoc(ThoDat t)
    {
        // With no owner the anchor is an empty map name and the origin.
        t.mapMoc = t.chu != null ? t.chu.gameObject.scene.name : "";
        t.pMoc = t.chu != null ? (Vector2)t.chu.transform.position : Vector2.zero;
        t.lucMoc = Time.unscaledTime;
    }

    /// <summary>Chủ cho Thỏ ăn thêm một bánh.</summary>
    public static void ChoAn(ThoDat t)
    {
        if (t == null) return;
        // Capped at tham, so extra feedings change nothing but still clear hunger and reschedule
        // it.
        t.daAn = Mathf.Min(t.daAn + 1, t.tham);
        HenDoi(t, TrungThuConfig.Lay());
        CapNhat(t);
    }

    /// <summary>
    /// Leaving the list first keeps Nhip's copied loop from processing it again; an active contest
    /// is cancelled and both sides told. The owner's synced values drop to 0, which clients read as
    /// no rabbit, and a null or empty reason sends no message.
    /// </summary>
    public static void BoDat(ThoDat t, string lyDo)
    {
        if (t == null) return;
        dat.Remove(t);

        if (t.tranh != null) { KetThucTranh(t.tranh, 0, true); t.tranh = null; }
        if (t.chu != null)
        {
            t.chu.ttTho.Value = 0; t.chu.ttHet.Value = 0;
            if (!string.IsNullOrEmpty(lyDo)) t.chu.TtBao(lyDo);
            t.chu.TtGuiDoi(false, 0f);
        }
    }

    /// <summary>tham (4 bit) | daAn &lt;&lt; 4 | doi &lt;&lt; 8 | yên &lt;&lt; 9 | đang tranh &lt;&lt; 10 | 2048</summary>
    public static int Goi(ThoDat t)
    {
        // Counts are clamped to 0..15 to fit four bits. Example: tham 5, daAn 2, hungry,
        // protected, no contest gives 5 | 32 | 256 | 512 | 2048 = 2853; bit 11 keeps a led
        // rabbit's value above 0.
        return (Mathf.Clamp(t.tham, 0, 15))
             | (Mathf.Clamp(t.daAn, 0, 15) << 4)
             | ((t.doi ? 1 : 0) << 8)
             | (((Time.unscaledTime < t.yenDen) ? 1 : 0) << 9)
             | (((t.tranh != null ? 1 : 0)) << 10)
             | (1 << 11); // bit 11 = sự kiện Trung Thu
    }

    /// <summary>
    /// Writes synced values only when they differ; the end time is capped at int.MaxValue because
    /// the synced field is an int.
    /// </summary>
    public static void CapNhat(ThoDat t)
    {
        if (t?.chu == null) return;
        int g = Goi(t);
        if (t.chu.ttTho.Value != g) t.chu.ttTho.Value = g;
        int h = (int)Math.Min(int.MaxValue, t.het);
        if (t.chu.ttHet.Value != h) t.chu.ttHet.Value = h;
    }

    // --- Tranh Thỏ Ngọc -----------------------------------------------------

    public static Tranh BatDauTranh(ThoDat t, PlayerStats nguoiTranh)
    {
        // The current owner becomes side a and the challenger side b; the contest is attached
        // before CapNhat so bit 10 is set, then both sides are sent it, a with the true flag.
        var cf = TrungThuConfig.Lay();
        var tr = new Tranh
        {
            tho = t, a = t.chu, b = nguoiTranh, van = 1,
            batDau = Time.unscaledTime, han = Time.unscaledTime + cf.giayChonTay
        };
        t.tranh = tr;
        CapNhat(t);
        tr.a.TtGuiTranh(tr, true);
        tr.b.TtGuiTranh(tr, false);
        return tr;
    }

    public static void RaTay(PlayerStats p, int tay)
    {
        var tr = TranhCua(p);
        // Hands outside 0..2 and players not in a contest are ignored.
        if (tr == null || tay < 0 || tay > 2) return;
        // Lần ra tay đầu tiên được giữ, gói đến sau không ghi đè.
        if (p == tr.a && tr.tayA < 0) tr.tayA = tay;
        else if (p == tr.b && tr.tayB < 0) tr.tayB = tay;
        // Resolves at once when both hands are in; otherwise Nhip resolves it at the deadline.
        if (tr.tayA >= 0 && tr.tayB >= 0) PhanXu(tr);
    }

    private static void PhanXu(Tranh tr)
    {
        var cf = TrungThuConfig.Lay();
        // At the deadline a missing hand is picked at random.
        if (tr.tayA < 0) tr.tayA = UnityEngine.Random.Range(0, 3);
        if (tr.tayB < 0) tr.tayB = UnityEngine.Random.Range(0, 3);
        int kq = TrungThuConfig.SoTay(tr.tayA, tr.tayB);

        // Draws are replayed while hoa + 1 < max(1, soVanHoaToiDa); with 3, the first two draws
        // replay and the third ends the contest with the owner keeping the rabbit.
        if (kq == 0 && tr.hoa + 1 < Mathf.Max(1, cf.soVanHoaToiDa))
        {
            tr.hoa++;
            GuiVan(tr, 0, false);
            tr.van++;
            tr.tayA = tr.tayB = -1;
            tr.han = Time.unscaledTime + cf.giayChonTay;
            return;
        }
        GuiVan(tr, kq, true);
        // Any non-negative result, including a draw past the limit, leaves the rabbit with the
        // owner.
        KetThucTranh(tr, kq < 0 ? -1 : 1, false);
    }

    /// <summary>
    /// Each side gets its own hand first and the result from its own view, so b's is negated.
    /// </summary>
    private static void GuiVan(Tranh tr, int kqA, bool het)
    {
        if (tr.a != null) tr.a.TtGuiVan(tr.tayA, tr.tayB, kqA, het, tr.van);
        if (tr.b != null) tr.b.TtGuiVan(tr.tayB, tr.tayA, -kqA, het, tr.van);
    }

    /// <summary>ketQua: +1 thỏ ở lại với chủ · −1 thỏ chuyển cho người giật.</summary>
    private static void KetThucTranh(Tranh tr, int ketQua, bool huy)
    {
        // Acts only if this is still the rabbit's active contest, so a second call does nothing.
        var t = tr.tho;
        if (t == null || t.tranh != tr) return;
        t.tranh = null;
        var cf = TrungThuConfig.Lay();

        // Thời gian tranh không tính vào đói và đứng yên.
        float tamDung = Time.unscaledTime - tr.batDau;
        if (t.henDoi < float.MaxValue / 2f) t.henDoi += tamDung;
        t.lucDoi += tamDung;
        t.lucMoc += tamDung;

        // Huỷ giữa chừng — báo cả hai, thỏ vẫn ở với chủ.
        if (huy)
        {
            if (tr.a != null && tr.a.IsServerInitialized) tr.a.TtGuiTranhHuy();
            if (tr.b != null && tr.b.IsServerInitialized) tr.b.TtGuiTranhHuy();
            CapNhat(t);
            return;
        }

        // The rabbit passes to the challenger only if the challenger exists and the rabbit is
        // still led.
        if (ketQua < 0 && tr.b != null && dat.Contains(t))
        {
            // Chủ mới dẫn thỏ.
            var cu = t.chu;
            t.chu = tr.b;
            t.yenDen = Time.unscaledTime + cf.giayYen;
            if (cu != null) { cu.ttTho.Value = 0; cu.ttHet.Value = 0; cu.TtGuiDoi(false, 0); }
            DatMoc(t);
            CapNhat(t);
            // A hungry rabbit's new owner is told the time left, at least 1 s: with 60 s allowed
            // and 45 s already hungry, 15.
            if (t.doi) t.chu.TtGuiDoi(true, Mathf.Max(1f, cf.giayChoAnToiDa - (Time.unscaledTime - t.lucDoi)));
            var willTen = tr.b.playerName.Value;
            var willCu = cu != null ? cu.playerName.Value : "";
            foreach (var pl in NguoiTrongMap(tr.b.gameObject.scene.name))
                pl.TtBao(L.S("{0} tranh được Thỏ Ngọc của {1}!", willTen, willCu));
        }
        else
        {
            // The owner keeps the rabbit and gets a fresh protection window.
            t.yenDen = Time.unscaledTime + cf.giayYen;
            CapNhat(t);
        }
    }

    // --- Kết nối & admin ----------------------------------------------------

    public static void DamBao()
    {
        // Runs its body once: daNap is set before reading, and if no saved state exists the event
        // stays off.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        var st = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        if (st.co) { Dot = st.dot; KetThuc = st.ketThuc; trangThai = st.trangThai; }
        var go = new GameObject("[TrungThuServer]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<TrungThuServer>();
        Debug.Log($"[Trung Thu] Nạp trạng thái: chạy={trangThai == 1}, đợt={Dot}, hết={KetThuc}");
    }

    /// <summary>
    /// Refuses if this event runs or another event does, since they share an NPC spot. An expired
    /// run still at status 1 is closed first so its top rewards go out. Days above 0 are capped at
    /// 120, otherwise the configured default; e.g. 7 days ends 604800 s after Dot.
    /// </summary>
    public static string AdminBat(int soNgay)
    {
        DamBao();
        if (DangChay) return "Sự kiện Trung Thu đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        SuKienTet.DamBao(); SuKienHoa.DamBao(); GioTo.DamBao(); TraoCo.DamBao(); CuaKenh.DamBao();
        if (SuKienTet.DangChay)
            return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        if (SuKienHoa.DangChay)
            return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        if (GioTo.DangChay)
            return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
        if (TraoCo.DangChay)
            return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        if (CuaKenh.DangChay)
            return "Sự kiện Hè Cua Kềnh đang chạy (cùng chỗ đứng NPC) — kết thúc Cua Kềnh trước đã.";
        Halloween.DamBao();
        if (Halloween.DangChay)
            return "Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.";
        GiangSinh.DamBao();
        if (GiangSinh.DangChay)
            return "Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.";
        if (trangThai == 1) ChotSuKien();

        var cf = TrungThuConfig.Lay();
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cf.soNgayMacDinh;
        long bat = SuKienTetConfig.BayGioUnix();
        Dot = bat;
        KetThuc = bat + soNgay * 86400L;
        trangThai = 1;
        // Starts clean: caches and rabbits are dropped without notice, and the hour schedule is
        // rebuilt on the next tick.
        nguoi.Clear(); topNho.Clear(); topHan = 0;
        XoaHetTho(false);
        gioDangLap = -1;
        TrungThuServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();

        ChatTheGioi(string.Format(
            "Trung Thu đã về! Chị Hằng xuống {0}, sự kiện kéo dài {1} ngày. ",
            SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat), soNgay) +
            "Mang nông sản tới đổi Bánh Trung Thu, rồi đi khắp các map tìm Thỏ Ngọc lạc xuống trần — " +
            "cho thỏ ăn bánh và dắt về cho Chị Hằng nhận quà!");
        return string.Format("Đã BẬT sự kiện Trung Thu {0} ngày.", soNgay);
    }

    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Trung Thu không chạy, không gia hạn được.";
        // Days are clamped to 1..60 (0 becomes 1, 90 becomes 60) and added to the current end.
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        TrungThuServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Đêm hội Trung Thu được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    public static string AdminKetThuc()
    {
        DamBao();
        // Also closes a run that has passed its end but not yet been closed.
        if (trangThai != 1) return "Sự kiện Trung Thu không chạy.";
        ChotSuKien();
        return "Đã KẾT THÚC sự kiện Trung Thu (quà top đã gửi thư, thỏ đã về trăng).";
    }

    /// <summary>Thả thêm Thỏ ngay (admin) — chỗ thả ngẫu nhiên vẫn theo config.</summary>
    public static string AdminThaNgay(int so)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Trung Thu không chạy.";
        int thaDuoc = 0;
        // The request is clamped to 1..30 and only successful releases are counted.
        for (int i = 0; i < Mathf.Clamp(so, 1, 30); i++)
            if (ThaMot()) thaDuoc++;
        return $"Đã thả {thaDuoc} Thỏ Ngọc.";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay)
        {
            // Status 1 while not running means the end has passed and closing is pending.
            return trangThai != 1 ? "Sự kiện Trung Thu đang TẮT."
                : "Sự kiện Trung Thu đã hết giờ, đang chờ chốt.";
        }
        // Remaining seconds split into days and hours: 100000 s gives 1 day 3 hours.
        long c = KetThuc - SuKienTetConfig.BayGioUnix();
        var doMap = new Dictionary<string, int>();
        foreach (var t in hoang) doMap[t.map] = doMap.TryGetValue(t.map, out int n) ? n + 1 : 1;
        var mang = new List<string>();
        foreach (var kv in doMap) mang.Add($"{kv.Key} {kv.Value}");
        return $"Trung Thu · còn {c / 86400}" + $" ngày {(c % 86400) / 3600} giờ · giờ này {DaThaGioNay}/{SoThoGioNay} thỏ đã thả · " +
               $"đang ngồi chờ {hoang.Count}" + (mang.Count > 0 ? " (" + string.Join(", ", mang) + ")" : "") +
               $" · đang được dắt {dat.Count}";
    }

    /// <summary>
    /// Status goes to 0 and is saved before rewards, so a repeat call stops at the guard. Ranks are
    /// walked in order, stopping at the first rank with no configured reward and skipping entries
    /// below its minimum; the top 3 are named in world chat. An exception is logged and the cleanup
    /// below still runs.
    /// </summary>
    public static void ChotSuKien()
    {
        if (trangThai != 1 || DatabaseManager.Instance == null) return;
        var cf = TrungThuConfig.Lay();
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0, 0, true);
        XoaHetTho(true);
        try
        {
            var top = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 0);
            var menhDe = new List<string>();
            for (int i = 0; i < top.Count; i++)
            {
                int hang = i + 1;
                var top1 = cf.HangCua(hang);
                if (top1 == null) break;
                // The minimum is at least 1, so an entry with 0 rabbits is never rewarded.
                if (top[i].loc < Mathf.Max(1, top1.locToiThieu)) continue;
                DatabaseManager.Instance.GuiThuVatPhamOffline(
                    top[i].ten,
                    "Quà Top · Trung Thu",
                    string.Format("Chúc mừng bạn đứng hạng {0} sự kiện Trung Thu với {1} Thỏ Ngọc đã dắt về cung trăng!", hang, top[i].loc),
                    "", 0, top1.xu, top1.kc);
                if (hang <= 3) menhDe.Add($"{hang}. {top[i].ten} ({top[i].loc} thỏ)");
            }
            ChatTheGioi("Đêm hội Trung Thu đã khép lại, Chị Hằng cùng Thỏ Ngọc về cung trăng rồi! " +
                (menhDe.Count > 0 ? "Top dắt thỏ: " + string.Join(" · ", menhDe) + ". " : "") +
                "Quà top đã gửi thư; Bánh Trung Thu vẫn ăn được bất cứ lúc nào. Hẹn rằm năm sau!");
        }
        catch (Exception e) { Debug.LogError("[Trung Thu] Phát quà top: " + e); }

        nguoi.Clear(); topNho.Clear();
        // Every server player's rabbit state is zeroed and the event status resent.
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized)
            { p.ttTho.Value = 0; p.ttHet.Value = 0; p.TtGuiTrangThai(); }
    }

    /// <summary>
    /// Copies are taken because both lists are cleared or changed by BoDat while players are being
    /// told.
    /// </summary>
    private static void XoaHetTho(bool bao)
    {
        // Chép danh sách Thỏ đang ngồi chờ trước khi xoá để còn báo cho người trong map.
        var danhSach = new List<ThoHoang>(hoang);
        hoang.Clear(); lich.Clear();
        if (bao) foreach (var t in danhSach) foreach (var p in NguoiTrongMap(t.map)) p.TtGuiHoangDi(t.id);
        foreach (var t in new List<ThoDat>(dat)) BoDat(t, bao ? L.S("Hết sự kiện, Thỏ Ngọc đã về cung trăng.") : null);
        dat.Clear();
    }

    /// <summary>Nhịp server: thả Thỏ, dọn Thỏ hoang hết giờ, đói & tranh Thỏ.</summary>
    internal static void Nhip()
    {
        // Closes the event the first tick at or past its end.
        if (!daNap || trangThai != 1) return;
        long bayGio = SuKienTetConfig.BayGioUnix();
        if (bayGio >= KetThuc) { ChotSuKien(); return; }

        var cf = TrungThuConfig.Lay();

        // Lập lịch thả Thỏ cho giờ này theo số người đang online.
        long gio = bayGio / 3600;
        if (gio != gioDangLap)
        {
            gioDangLap = gio;
            int online = 0;
            foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                if (p != null && p.IsServerInitialized && p.Owner != null && p.Owner.IsValid) online++;
            SoThoGioNay = cf.SoThoGio(online);
            DaThaGioNay = 0;
            lich.Clear();
            // Release times are uniform from now to giayChuaCuoiGio seconds before the hour ends,
            // at least 30 s ahead. Built at 7201 with 600 the window ends at 10200; built at 10500
            // it ends at 10530, past the hour.
            long tu = bayGio, den = Math.Max(bayGio + 30, (gio + 1) * 3600 - Math.Max(0, cf.giayChuaCuoiGio));
            for (int i = 0; i < SoThoGioNay; i++)
                lich.Add(tu + (long)(UnityEngine.Random.value * (den - tu)));
            lich.Sort();
        }
        // Ăn dần từ đầu hàng, tối đa 5 con mỗi tick — không dội một lúc.
        for (int k = 0; lich.Count > 0 && lich[0] <= bayGio && k < 5; k++)
        {
            lich.RemoveAt(0);
            if (ThaMot()) DaThaGioNay++;
        }

        // Thỏ hoang hết giờ chờ thì nhảy đi.
        for (int i = hoang.Count - 1; i >= 0; i--)
            if (hoang[i].het <= bayGio) BoHoang(hoang[i]);

        float t = Time.unscaledTime;
        // Iterates a copy since BoDat changes the list; Contains skips rabbits dropped earlier in
        // this loop.
        foreach (var x in new List<ThoDat>(dat))
        {
            if (!dat.Contains(x)) continue;              // vừa bị bỏ ở vòng trước
            var cu = x.chu;
            // An owner who left is dropped with no message.
            if (cu == null || !cu.IsServerInitialized || cu.Owner == null || !cu.Owner.IsValid)
            { BoDat(x, null); continue; }
            // Người dắt bị vào tù thì mất thỏ.
            if (cu.isImprisoned.Value) { BoDat(x, L.S("Bạn bị bắt vào tù — Thỏ Ngọc sợ quá chạy về trăng mất rồi!")); continue; }

            // Đang tranh Thỏ Ngọc — chờ hai bên ra tay.
            if (x.tranh != null)
            {
                var tr = x.tranh;
                // While contested, the time limit, hunger and movement checks wait; if the
                // challenger left, the contest is cancelled and the owner keeps the rabbit.
                if (tr.b == null || !tr.b.IsServerInitialized || tr.b.Owner == null || !tr.b.Owner.IsValid)
                    KetThucTranh(tr, 1, true);
                else if (t >= tr.han) PhanXu(tr);
                continue;
            }

            if (bayGio >= x.het)
            { BoDat(x, L.S("Hết {0:0} phút dắt — Thỏ Ngọc mỏi chân, nhảy về trăng mất rồi!", cf.phutHanDat)); continue; }

            // Đến lịch thì thỏ bắt đầu đòi ăn.
            if (!x.doi && t >= x.henDoi && x.daAn < x.tham)
            {
                x.doi = true; x.lucDoi = t;
                CapNhat(x);
                cu.TtGuiDoi(true, cf.giayChoAnToiDa);
            }
            // Đói quá — bỏ đi tìm bánh.
            if (x.doi && t - x.lucDoi >= cf.giayChoAnToiDa)
            { BoDat(x, L.S("Thỏ Ngọc đói quá mà không được cho ăn — nó bỏ đi tìm bánh chỗ khác rồi!")); continue; }

            // Đứng một chỗ — bỏ qua lúc đang đòi ăn.
            if (!x.doi && t - x.lucMoc >= cf.giayKiemDi)
            {
                // Each giayKiemDi seconds the owner must have left the anchor map or moved at
                // least oKiemDi from it; otherwise the rabbit leaves, and if not the anchor moves
                // to the current spot.
                if (cu.gameObject.scene.name == x.mapMoc && Vector2.Distance(cu.transform.position, x.pMoc) < cf.oKiemDi)
                { BoDat(x, L.S("Đứng một chỗ lâu quá, Thỏ Ngọc chán nên nhảy đi mất rồi! Dắt thỏ thì phải đi chứ.")); continue; }
                DatMoc(x);
            }

            // Catches changes CapNhat was not called for, such as bit 9 clearing when protection
            // ends.
            if (cu.ttTho.Value != Goi(x)) CapNhat(x);
        }
    }

    /// <summary>
    /// Can be negative while an expired run awaits closing.
    /// </summary>
    internal static long ConLaiGiay => trangThai == 1 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0;

    public static List<PlayerStats> NguoiTrongMap(string map) { return TraoCo.NguoiTrongMap(map); }

    public static PlayerStats TimNguoiTheoObject(int objectId)
    {
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized && p.ObjectId == objectId) return p;
        return null;
    }

    /// <summary>
    /// True when p is in the event scene within tamVoi + them of viTriGoc + viTriOngDo.
    /// </summary>
    public static bool GanChiHang(PlayerStats p, float them)
    {
        var cf = SuKienTetConfig.Lay();
        return p != null && p.gameObject.scene.name == cf.sceneDat
            && Vector2.Distance(p.transform.position, cf.viTriGoc + cf.viTriOngDo) <= cf.tamVoi + them;
    }

    public static string TenMap(string m)
    {
        switch (m)
        {
            case "City": return "Thành Phố";
            case "KhuVucRung": return "Khu Rừng";
            case "Land": return "Khu Đất";
            case "VuonCay": return "Vườn Cây";
            // Scene names not listed here fall back to SuKienTet.TenScene.
            default: return SuKienTet.TenScene(m);
        }
    }

    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) p.TtGuiTrangThai();
    }

    public static void ChatTheGioi(string cau)
    {
        var sm = InstanceFinder.ServerManager;
        // Does nothing without a server manager or with empty text; otherwise broadcasts to all
        // under the name Chị Hằng and logs it.
        if (sm == null || string.IsNullOrEmpty(cau)) return;
        sm.Broadcast(new WorldChatBroadcastMsg { senderName = "Chị Hằng", message = cau });
        Debug.Log("[Trung Thu] " + cau);
    }
}
