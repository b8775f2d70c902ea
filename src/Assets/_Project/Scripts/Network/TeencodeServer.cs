/*
 * Keeps a social board in memory: icon posts, riddles, follows, comments, a Ruby balance, a
 * decoration shop and head-to-head riddle matches. DamBaoCo creates one persistent component and
 * starts Nap, which reads everything from DatabaseManager on a background task and queues the
 * result for Update to apply. Until that load succeeds, SanSang turns players away. The public
 * per-player handlers change the static collections directly and mark changed wallets and posts in
 * viBan and baiBan, which Update flushes every 5 seconds through GhiBan; likes, follows, reports,
 * comments, shop counts, inventory and appearances are written at once instead. Update also pays
 * last week's event prizes and steps the PK matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using FishNet.Connection;
using UnityEngine;

/// <summary>
/// Bạn Bè ▸ Teencode: bảng bài, câu đố, theo dõi, bình luận, Ruby, shop và PK câu đố.
///
/// Toàn bộ dữ liệu nằm trong RAM (nạp từ DB một lần khi server khởi tạo),
/// mọi thao tác chạy trên RAM; phần thay đổi được gom lại và ghi xuống DB mỗi 5 giây.
/// </summary>
public class TeencodeServer : MonoBehaviour
{
    /// <summary>
    /// The single live component. DamBaoCo returns early while it is set, and OnDestroy clears it.
    /// </summary>
    static TeencodeServer inst;

    /// <summary>
    /// Background tasks (Nap, XinBinhLuan) post their results here instead of touching the
    /// collections themselves. Update runs the actions in order, each in its own try, so one
    /// failing action does not stop the ones after it.
    /// </summary>
    static readonly ConcurrentQueue<System.Action> viecLuongChinh = new ConcurrentQueue<System.Action>();
    /// <summary>
    /// daNap turns true only after a successful load. dangNap stops a second load from starting
    /// while one is still running.
    /// </summary>
    static bool daNap, dangNap;
    /// <summary>
    /// Time (realtimeSinceStartup) of the next load attempt after a failure; -1 means no retry is
    /// scheduled.
    /// </summary>
    static float hanNapLai = -1f;

    /// <summary>
    /// Dang appends new posts at the end and trims from index 0, so scanning from the end visits
    /// the newest posts first.
    /// </summary>
    static readonly List<TcBai> bai = new List<TcBai>();
    /// <summary>
    /// Lookup by id, kept in step with bai: Dang removes trimmed posts from this map as well.
    /// </summary>
    static readonly Dictionary<long, TcBai> baiTheoId = new Dictionary<long, TcBai>();
    /// <summary>
    /// Accounts that liked each post. The case-insensitive set lets an account count once whatever
    /// its casing.
    /// </summary>
    static readonly Dictionary<long, HashSet<string>> nguoiTim = new Dictionary<long, HashSet<string>>();
    /// <summary>
    /// Accounts that reported each post, used to allow one report per account.
    /// </summary>
    static readonly Dictionary<long, HashSet<string>> nguoiBaoCao = new Dictionary<long, HashSet<string>>();
    /// <summary>
    /// Maps a follower account to the set of accounts it follows. The reverse counts live in
    /// soNguoiTheoDoi.
    /// </summary>
    static readonly Dictionary<string, HashSet<string>> theoDoi = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Wallets keyed by account, created on demand by LayVi.
    /// </summary>
    static readonly Dictionary<string, TcVi> vi = new Dictionary<string, TcVi>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a display name to an account, using the default case-sensitive comparer. It is filled
    /// from posts, wallets and LayVi, and the last write wins.
    /// </summary>
    static readonly Dictionary<string, string> tkTheoTen = new Dictionary<string, string>();
    /// <summary>
    /// Appearance choices per account. LayGD creates an entry only when asked to.
    /// </summary>
    static readonly Dictionary<string, TcGD> giaoDien = new Dictionary<string, TcGD>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Next post id. XongNap sets it to maxId + 1, and never below 1.
    /// </summary>
    static long idKe = 1L;

    public static bool DaNap => daNap;

    /// <summary>
    /// Idempotent. Only the call that creates the component starts the load.
    /// </summary>
    public static void DamBaoCo()
    {
        if (inst != null) return;
        var go = new GameObject("[TeencodeServer]");
        // Keeps the component, and with it the Update loop, alive across scene loads.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<TeencodeServer>();
        Nap();
    }

    /// <summary>
    /// Checks identity so that destroying a stray duplicate does not unregister the live instance.
    /// </summary>
    void OnDestroy() { if (inst == this) inst = null; }
    /// <summary>
    /// Last flush of any pending wallets and posts.
    /// </summary>
    void OnApplicationQuit() => GhiBan();

    // =================================================================
    // NẠP TOÀN BỘ ⇢ RAM (chạy ở luồng nền, kết quả đưa về luồng chính qua Update)
    // =================================================================

    static void Nap()
    {
        // Returns if a load has already finished or is in progress.
        if (daNap || dangNap) return;
        var baoGio = DatabaseManager.Instance;
        if (baoGio == null) return;
        dangNap = true;
        // The week is computed on the main thread before the task starts and passed into the
        // database read.
        int tuan = TeencodeConfig.TuanVN();
        // The task queues XongNap even when the read throws; d is then null. dangNap is therefore
        // always reset and a retry can be scheduled.
        Task.Run(() =>
        {
            TcDuLieuNap d = null;
            try { d = baoGio.TcNapTatCa(tuan); }
            catch (Exception e) { Debug.LogError("[Teencode] Nạp: " + e.Message); }
            viecLuongChinh.Enqueue(() => XongNap(d));
        });
    }

    /// <summary>
    /// Runs on the main thread from the queue. A null result schedules a retry 30 seconds later.
    /// Otherwise every collection is cleared before refilling, so a reload never mixes with old
    /// data.
    /// </summary>
    static void XongNap(TcDuLieuNap d)
    {
        dangNap = false;
        if (d == null)
        {
            hanNapLai = Time.realtimeSinceStartup + 30f;
            Debug.LogError("[Teencode] Nạp thất bại — 30 giây sau thử lại.");
            return;
        }
        bai.Clear(); baiTheoId.Clear(); nguoiTim.Clear(); nguoiBaoCao.Clear();
        theoDoi.Clear(); soNguoiTheoDoi.Clear(); vi.Clear(); tkTheoTen.Clear();
        kho.Clear(); daBanShop.Clear(); pkTuan.Clear(); suKienDaTrao.Clear(); giaoDien.Clear();
        // The list is reversed before appending, so the order of bai matches what Dang keeps:
        // oldest first, newest at the end.
        d.bai.Reverse();
        foreach (var b in d.bai)
        {
            bai.Add(b); baiTheoId[b.id] = b;
            // Posts are mapped before wallets, so when both carry a name, the wallet's mapping
            // from the loop below wins.
            if (!string.IsNullOrEmpty(b.ten)) tkTheoTen[b.ten] = b.tk;
        }
        foreach (var t in d.tim)
        {
            if (!nguoiTim.TryGetValue(t.Key, out var ds)) nguoiTim[t.Key] = ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ds.Add(t.Value);
        }
        foreach (var t in d.baoCao)
        {
            if (!nguoiBaoCao.TryGetValue(t.Key, out var ds)) nguoiBaoCao[t.Key] = ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ds.Add(t.Value);
        }
        foreach (var t in d.theoDoi)
        {
            if (!theoDoi.TryGetValue(t.Key, out var ds)) theoDoi[t.Key] = ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The count goes up only when the pair is new. For example, rows (a,b), (a,b), (c,b)
            // give soNguoiTheoDoi[b] = 2.
            if (ds.Add(t.Value)) soNguoiTheoDoi[t.Value] = SoTheoDoiCua(t.Value) + 1;
        }
        foreach (var v in d.vi) { vi[v.tk] = v; if (!string.IsNullOrEmpty(v.ten)) tkTheoTen[v.ten] = v.tk; }
        foreach (var k in d.kho)
        {
            // Each tuple holds the account, the item id and the count.
            if (!kho.TryGetValue(k.Item1, out var ds)) kho[k.Item1] = ds = new Dictionary<int, int>();
            ds[k.Item2] = k.Item3;
        }
        foreach (var s in d.shop) daBanShop[s.Key] = s.Value;
        // The key format is the same as in GhiKetQua. For example, week 12 and account "abc" give
        // "12|abc".
        foreach (var p in d.pk) pkTuan[p.tuan + "|" + p.tk] = p;
        foreach (var s in d.suKienDaTrao) suKienDaTrao.Add(s);
        foreach (var g in d.giaoDien) giaoDien[g.tk] = g;
        idKe = Math.Max(1L, d.maxId + 1L);
        daNap = true;
        // KhiDangNhap skips DamBaoVi while nothing is loaded, so players who connected early get
        // their wallet here.
        foreach (var kv in online) DamBaoVi(kv.Value);
        Debug.Log(string.Format("[Teencode] Đã nạp {0} bài, {1} ví, {2} người đang theo dõi ai đó.", bai.Count, vi.Count, theoDoi.Count));
    }

    // =================================================================
    // Vòng lặp chính: việc từ luồng nền, ghi DB định kỳ, trao sự kiện, PK
    // =================================================================

    static float hanSuKien;

    /// <summary>
    /// Order each frame: drain the queue, then retry the load if it is due. Only once data is
    /// loaded: a flush every 5 seconds, event prizes every 60 seconds and a PK step every frame.
    /// hanGhi and hanSuKien start at 0, so the first loaded frame does both.
    /// </summary>
    void Update()
    {
        while (viecLuongChinh.TryDequeue(out var a))
            try { a(); } catch (Exception e) { Debug.LogError($"[Teencode] {e}"); }
        // The retry fires only when a failure set hanNapLai. It resets hanNapLai to -1 so it fires
        // once.
        if (!daNap && !dangNap && hanNapLai > 0f && Time.realtimeSinceStartup > hanNapLai)
        { hanNapLai = -1f; Nap(); }
        if (!daNap) return;

        float nao = Time.realtimeSinceStartup;
        if (nao >= hanGhi) { hanGhi = nao + 5f; GhiBan(); }
        if (nao >= hanSuKien) { hanSuKien = nao + 60f; try { TraoSuKien(); } catch (Exception e) { Debug.LogError($"[Teencode] Trao sự kiện: {e}"); } }
        try { CapNhatPk(); } catch (Exception e) { Debug.LogError($"[Teencode] PK: {e}"); }
    }

    // --- Ghi trễ: ví/bài đã đổi được gom lại và ghi xuống DB mỗi 5 giây.
    static HashSet<TcVi> viBan = new HashSet<TcVi>();
    /// <summary>
    /// A HashSet, so a post edited many times within one window is written once.
    /// </summary>
    static HashSet<TcBai> baiBan = new HashSet<TcBai>();
    static float hanGhi;

    /// <summary>
    /// Writes each dirty wallet and post on the calling thread, then empties both sets. Without a
    /// DatabaseManager the sets are kept for a later call. Purchases, prize awards and match ends
    /// call it directly to persist at once.
    /// </summary>
    static void GhiBan()
    {
        var baoGio = DatabaseManager.Instance;
        if (baoGio == null) return;
        foreach (var v in viBan) baoGio.TcGhiVi(v);
        foreach (var b in baiBan) baoGio.TcGhiBai(b);
        viBan.Clear(); baiBan.Clear();
    }

    /// <summary>
    /// Sends nothing unless the player's connection is still valid.
    /// </summary>
    static void Bao(PlayerStats p, string msg)
    {
        if (p != null && p.Owner != null && p.Owner.IsValid)
            p.TargetNotifyClient(p.Owner, msg);
    }

    /// <summary>
    /// Gate for the player handlers: needs an account name, and tells the player to wait while the
    /// load is unfinished.
    /// </summary>
    static bool SanSang(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)) return false;
        if (!daNap) { Bao(p, "Teencode đang khởi động, thử lại sau ít giây!"); return false; }
        return true;
    }

    // --- Số người theo dõi mỗi tài khoản ------------
    static Dictionary<string, int> soNguoiTheoDoi = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 0 for accounts with no followers.
    /// </summary>
    static int SoTheoDoiCua(string tk) => soNguoiTheoDoi.TryGetValue(tk, out var s) ? s : 0;

    /// <summary>
    /// The day that capTim and luotDoan belong to. These counters live only in RAM and are emptied
    /// when DatLaiNgay sees a new day.
    /// </summary>
    static string ngayRam = "";
    /// <summary>
    /// Keyed "day|liker|author". Counts valid likes from one liker to one author per day.
    /// </summary>
    static readonly Dictionary<string, int> capTim = new Dictionary<string, int>();
    /// <summary>
    /// Keyed "postId|account". Counts today's riddle guesses.
    /// </summary>
    static readonly Dictionary<string, int> luotDoan = new Dictionary<string, int>();
    /// <summary>
    /// Last post time per account, for the 30-second cooldown in Dang. The next map is the 5-second
    /// comment cooldown.
    /// </summary>
    static readonly Dictionary<string, float> lanDangCuoi = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, float> lanBlCuoi = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

    static void DatLaiNgay()
    {
        string n = TeencodeConfig.NgayVN();
        if (n == ngayRam) return;
        ngayRam = n; capTim.Clear(); luotDoan.Clear();
    }

    /// <summary>
    /// Returns null only for an empty account. Otherwise it gets or creates the wallet and marks it
    /// dirty on creation or rename. Daily counters are reset lazily on the first access of a new
    /// day, so any handler that reads a wallet through here sees today's limits.
    /// </summary>
    static TcVi LayVi(string tk, string ten = null)
    {
        if (string.IsNullOrEmpty(tk)) return null;
        if (!vi.TryGetValue(tk, out var v)) { vi[tk] = v = new TcVi { tk = tk, ten = ten ?? "" }; viBan.Add(v); }
        if (!string.IsNullOrEmpty(ten) && v.ten != ten) { v.ten = ten; viBan.Add(v); }
        if (!string.IsNullOrEmpty(v.ten)) tkTheoTen[v.ten] = tk;
        string hom = TeencodeConfig.NgayVN();
        if (v.ngay != hom)
        { v.ngay = hom; v.rubyTimNgay = v.timThaNgay = v.giaiDoNgay = v.doDuocGiaiNgay = v.pkNgay = v.rubyXuNgay = v.rubyKcNgay = v.baiNgay = 0; viBan.Add(v); }
        return v;
    }

    /// <summary>
    /// Also copies the balance into the networked rubyTc field so the client shows it.
    /// </summary>
    static TcVi DamBaoVi(PlayerStats p)
    {
        var v = LayVi(p.accountUsername, p.playerName.Value);
        if (v != null) p.rubyTc.Value = v.ruby;
        return v;
    }

    /// <summary>Cộng/trừ Ruby. laKiem=true thì tính vào tổng thu nhập.</summary>
    static void CongRuby(TcVi v, int so, bool laKiem, string lyDo = null)
    {
        // The balance is floored at 0, so callers check the balance before a debit; for example, 3
        // Ruby minus 5 gives 0. Only positive amounts with laKiem add to tongKiem. If the owner is
        // online, the synced value is updated, and a reason produces a "+N Ruby" notice.
        if (v == null || so == 0) return;
        v.ruby = Mathf.Max(0, v.ruby + so);
        if (laKiem && so > 0) v.tongKiem += so;
        viBan.Add(v);
        if (online.TryGetValue(v.tk, out var p) && p != null)
        {
            p.rubyTc.Value = v.ruby;
            if (so > 0 && !string.IsNullOrEmpty(lyDo)) Bao(p, $"+{so} Ruby · {lyDo}");
        }
    }

    /// <summary>
    /// Accounts whose name starts with "bot" in any casing. Tim never counts their likes, or likes
    /// on their posts, as valid.
    /// </summary>
    static bool LaBot(string tk) => !string.IsNullOrEmpty(tk) && tk.StartsWith("bot", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both bounds are inclusive; a null array fails.
    /// </summary>
    static bool HopLeIcon(byte[] icon, int toiThieu, int toiDa) => icon != null && icon.Length >= toiThieu && icon.Length <= toiDa;

    // =================================================================
    // HỘI NHẬP
    // =================================================================

    static Dictionary<string, PlayerStats> online = new Dictionary<string, PlayerStats>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A newer login for the same account replaces the older entry.
    /// </summary>
    public static void KhiDangNhap(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)) return;
        DamBaoCo();
        online[p.accountUsername] = p;
        if (daNap) DamBaoVi(p);
    }

    public static void KhiRoiGame(PlayerStats p)
    {
        if (p == null) return;
        PkRoi(p, matKetNoi: true);                            // rời game giữa trận = thua
        // Removes the entry only if it still points at this player, so a newer session of the same
        // account stays registered.
        if (!string.IsNullOrEmpty(p.accountUsername) && online.TryGetValue(p.accountUsername, out var sv) && sv == p) online.Remove(p.accountUsername);
    }

    /// <summary>
    /// Opening the panel sends the wallet, the inventory and the appearance, then hands over to
    /// DatKyNiemServer.
    /// </summary>
    public static void Mo(PlayerStats p)
    {
        if (!SanSang(p)) return;
        GuiVi(p);
        GuiKho(p);
        GiaoDien(p);
        DatKyNiemServer.TongQuan(p);
    }

    /// <summary>
    /// dangTheoDoi is how many accounts this player follows. nguoiTheoDoi is how many follow them.
    /// </summary>
    static void GuiVi(PlayerStats p)
    {
        var v = DamBaoVi(p);
        if (v == null || p.Owner == null || !p.Owner.IsValid) return;
        int tuan = TeencodeConfig.TuanVN();
        theoDoi.TryGetValue(v.tk, out var df);
        p.TargetTcVi(p.Owner, new TcViDong
        {
            ruby = v.ruby, tongKiem = v.tongKiem,
            rubyTimNgay = v.rubyTimNgay, rubyXuNgay = v.rubyXuNgay, rubyKcNgay = v.rubyKcNgay,
            giaiDoNgay = v.giaiDoNgay, pkNgay = v.pkNgay, baiNgay = v.baiNgay,
            laAdmin = p.IsAdmin > 0, tuan = tuan,
            chuDeTuan = TeencodeConfig.ChuDeTuan(tuan),
            camDangToi = v.camDangToi,
            nguoiTheoDoi = SoTheoDoiCua(v.tk), dangTheoDoi = df?.Count ?? 0
        });
    }

    // =================================================================
    // KHO ĐỒ TRANG TRÍ — mua ở shop vào kho
    // =================================================================
    static Dictionary<string, Dictionary<int, int>> kho = new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Global sold count per shop item. It drives GiaShop pricing and the item's stock limit.
    /// </summary>
    static Dictionary<int, int> daBanShop = new Dictionary<int, int>();
    /// <summary>
    /// Returns 0 for an empty account, an account with no inventory or an item it does not own.
    /// </summary>
    public static int KhoSo(string tk, int doId) => string.IsNullOrEmpty(tk) || !kho.TryGetValue(tk, out var ds) || !ds.TryGetValue(doId, out var s) ? 0 : s;
    /// <summary>
    /// Refuses changes that would go below zero, and refuses before loading. A zero count removes
    /// the entry but is still written to the database; for example, 1 plus -1 removes the item and
    /// writes 0.
    /// </summary>
    public static bool KhoDoi(string tk, int doId, int delta)
    {
        if (string.IsNullOrEmpty(tk) || !daNap) return false;
        if (!kho.TryGetValue(tk, out var ds)) kho[tk] = ds = new Dictionary<int, int>();
        ds.TryGetValue(doId, out int co);
        if (co + delta < 0) return false;
        co += delta; if (co == 0) ds.Remove(doId); else ds[doId] = co;
        DatabaseManager.Instance?.TcGhiKho(tk, doId, co);
        return true;
    }
    /// <summary>
    /// Sends two parallel arrays, item ids and counts, in dictionary order.
    /// </summary>
    public static void GuiKho(PlayerStats p)
    {
        if (p == null || p.Owner == null || !p.Owner.IsValid) return;
        var ids = new List<int>(); var sls = new List<int>();
        if (kho.TryGetValue(p.accountUsername ?? "", out var ds)) foreach (var kv in ds) { ids.Add(kv.Key); sls.Add(kv.Value); }
        p.TargetTcKho(p.Owner, ids.ToArray(), sls.ToArray());
    }

    // =================================================================
    // BẢNG TIN
    // =================================================================

    static List<TcBai> noiBat = new List<TcBai>();
    /// <summary>
    /// Expiry of the cached noiBat list. Handlers set it to 0 to force a rebuild on the next
    /// hot-feed request.
    /// </summary>
    static float hanNoiBat;

    /// <summary>
    /// Builds one row as a given viewer sees it. The riddle answer is shown only once solved or to
    /// its author. luotDoanCon is 5 minus today's guesses; for example, 3 guesses leave 2. The
    /// original post's name and icon are filled only if it still exists and is visible. Decoration
    /// comes from the author's appearance.
    /// </summary>
    static TcBaiDong Dong(TcBai b, string tkXem, long bayGio)
    {
        nguoiTim.TryGetValue(b.id, out var ds);
        theoDoi.TryGetValue(tkXem ?? "", out var df);
        bool cuaToi = string.Equals(b.tk, tkXem, StringComparison.OrdinalIgnoreCase);
        var d = new TcBaiDong
        {
            id = b.id, ten = b.ten, icon = b.icon, loai = b.loai,
            tim = b.tim, bl = b.bl, daTim = ds != null && ds.Contains(tkXem ?? ""), cuaToi = cuaToi,
            luc = b.luc, daGiai = b.daGiai, nguoiGiai = b.nguoiGiai ?? "",
            dapAn = (b.daGiai || cuaToi) ? b.dapAn : "",
            manh = b.manh, goc = b.goc, gocTen = "", gocIcon = new byte[0],
            dayLen = b.dayToi > bayGio, dangTheoDoi = df != null && df.Contains(b.tk),
            tuan = b.tuan, baoCao = b.baoCao, an = b.an != 0
        };
        if (b.loai == 1 && !b.daGiai)
        {
            luotDoan.TryGetValue(b.id + "|" + tkXem, out var dau);
            d.luotDoanCon = Mathf.Max(0, 5 - dau);
        }
        if (b.goc > 0 && baiTheoId.TryGetValue(b.goc, out var goc) && goc.an == 0) { d.gocTen = goc.ten; d.gocIcon = goc.icon; }
        if (giaoDien.TryGetValue(b.tk ?? "", out var gd)) { d.bia = gd.bia; d.khung = gd.khung; d.hieuUng = gd.hieuUng; }
        return d;
    }

    /// <summary>
    /// With tao = false it returns null for accounts with no record; it also returns null for an
    /// empty account.
    /// </summary>
    static TcGD LayGD(string tk, bool tao)
    {
        if (string.IsNullOrEmpty(tk)) return null;
        if (!giaoDien.TryGetValue(tk, out var g) && tao) { g = new TcGD { tk = tk }; giaoDien[tk] = g; }
        return g;
    }

    /// <summary>
    /// Sends a copy of the owned list and the current choices, or zeros when there is no record.
    /// </summary>
    public static void GiaoDien(PlayerStats p)
    {
        if (!SanSang(p) || p.Owner == null || !p.Owner.IsValid) return;
        var g = LayGD(p.accountUsername, false);
        p.TargetTcGiaoDien(p.Owner, new TcGiaoDienDong
        {
            daCo = g != null ? new List<int>(g.daCo).ToArray() : new int[0],
            bia = g?.bia ?? 0, khung = g?.khung ?? 0, hieuUng = g?.hieuUng ?? 0
        });
    }

    /// <summary>
    /// Flow: validate the id, reject if already owned, check the balance, debit, record ownership,
    /// equip it in the slot for its type (0, 1, else the third), then persist.
    /// </summary>
    public static void MuaGiaoDien(PlayerStats p, int id)
    {
        if (!SanSang(p)) return;
        var mau = TcGiaoDien.Tim(id);
        if (mau == null) { Bao(p, "Giao diện không hợp lệ!"); return; }
        var g = LayGD(p.accountUsername, true);
        if (g.daCo.Contains(id)) { Bao(p, "Bạn đã có giao diện này rồi!"); return; }
        var v = DamBaoVi(p);
        if (v.ruby < mau.gia) { Bao(p, $"Không đủ Ruby! Cần {mau.gia} Ruby."); return; }
        CongRuby(v, -mau.gia, false);
        g.daCo.Add(id);
        if (mau.loai == 0) g.bia = id;
        else if (mau.loai == 1) g.khung = id;
        else g.hieuUng = id;
        DatabaseManager.Instance?.TcGhiGiaoDien(g);
        // Flushes the debited wallet together with the appearance write made above.
        GhiBan();
        Bao(p, "Đã mua " + TcGiaoDien.TEN_LOAI[mau.loai].ToLowerInvariant() + " \"" + mau.ten + "\" và đang dùng!");
        GiaoDien(p);
        GuiVi(p);
    }

    /// <summary>
    /// An id of 0 clears the slot with no ownership check. Any other id must be valid for that slot
    /// type and owned. Types above 2 are ignored.
    /// </summary>
    public static void DungGiaoDien(PlayerStats p, byte loai, int id)
    {
        if (!SanSang(p) || loai > 2) return;
        var g = LayGD(p.accountUsername, true);
        if (id != 0 && (!TcGiaoDien.HopLe(id, loai) || !g.daCo.Contains(id)))
        { Bao(p, "Bạn chưa mua giao diện này!"); return; }
        if (loai == 0) g.bia = id;
        else if (loai == 1) g.khung = id;
        else g.hieuUng = id;
        DatabaseManager.Instance?.TcGhiGiaoDien(g);
        GiaoDien(p);
    }

    /// <summary>
    /// Candidates are visible posts from the last 7 days, plus any currently boosted post. Boosted
    /// posts sort first; the rest sort by score.
    /// </summary>
    static void TinhNoiBat()
    {
        long bh = TeencodeConfig.Unix();
        long huyen = bh - 7 * 24 * 3600;
        var ds = new List<TcBai>();
        foreach (var b in bai) if (b.an == 0 && (b.luc >= huyen || b.dayToi > bh)) ds.Add(b);
        ds.Sort((x, y) =>
        {
            bool dx = x.dayToi > bh, dy = y.dayToi > bh;
            if (dx != dy) return dx ? -1 : 1;
            // Score = (timHopLe + 0.25·tim + 1) / (age in hours + 2)^1.5. For example, 10 valid
            // and 20 raw likes at 2 hours old give 16/8 = 2, while a new post with no likes gives
            // about 0.35.
            double D(TcBai b) => (b.timHopLe + b.tim * 0.25 + 1.0) / Math.Pow((bh - b.luc) / 3600.0 + 2.0, 1.5);
            return D(y).CompareTo(D(x));
        });
        noiBat = ds; hanNoiBat = Time.realtimeSinceStartup + 60f;
    }

    /// <summary>
    /// loai picks the source: 1 hot, 2 followed accounts newest first, 3 one display name, 4 open
    /// riddles, 5 this week's type-2 posts by valid likes, 6 admin report queue, anything else
    /// latest. Pages hold 20 rows and trang is clamped to 0..500.
    /// </summary>
    public static void BangTin(PlayerStats p, int loai, int trang, string ten)
    {
        if (!SanSang(p)) return;
        DatLaiNgay();
        string tk = p.accountUsername;
        long bayGio = TeencodeConfig.Unix();
        trang = Mathf.Clamp(trang, 0, 500);

        IEnumerable<TcBai> nguon;
        switch (loai)
        {
            case 1:
                if (Time.realtimeSinceStartup > hanNoiBat) TinhNoiBat();
                nguon = noiBat; break;
            case 2:
                theoDoi.TryGetValue(tk, out var df);
                var taper = new List<TcBai>();
                if (df != null) for (int i = bai.Count - 1; i >= 0; i--) if (bai[i].an == 0 && df.Contains(bai[i].tk)) taper.Add(bai[i]);
                nguon = taper; break;
            case 3:
                var hs = new List<TcBai>();
                for (int i = bai.Count - 1; i >= 0; i--) if (bai[i].an == 0 && bai[i].ten == ten) hs.Add(bai[i]);
                nguon = hs; break;
            case 4:
                var cau = new List<TcBai>();
                for (int i = bai.Count - 1; i >= 0; i--) if (bai[i].an == 0 && bai[i].loai == 1 && !bai[i].daGiai) cau.Add(bai[i]);
                nguon = cau; break;
            case 5:
                int tuan = TeencodeConfig.TuanVN();
                var su = new List<TcBai>();
                foreach (var b in bai) if (b.an == 0 && b.loai == 2 && b.tuan == tuan) su.Add(b);
                su.Sort((x, y) => y.timHopLe != x.timHopLe ? y.timHopLe.CompareTo(x.timHopLe) : y.id.CompareTo(x.id));
                nguon = su; break;
            case 6:
                // Non-admins get no reply at all.
                if (p.IsAdmin <= 0) return;
                var bc = new List<TcBai>();
                // an < 2 leaves out posts removed with XoaBai (an = 2) but keeps hidden or
                // reported ones.
                foreach (var b in bai) if (b.an < 2 && (b.baoCao > 0 || b.an == 1)) bc.Add(b);
                bc.Sort((x, y) => y.baoCao.CompareTo(x.baoCao));
                nguon = bc; break;
            default:
                var moi = new List<TcBai>();
                // Stops after (trang+1)·20 + 1 visible posts. The extra row tells the paging loop
                // that more exist. For trang 1 it collects up to 41, skips 20, sends 20, and the
                // 41st row sets het to false.
                for (int i = bai.Count - 1; i >= 0 && moi.Count < (trang + 1) * 20 + 1; i--)
                    if (bai[i].an == 0) moi.Add(bai[i]);
                nguon = moi; loai = 0; break;
        }

        var pack = new List<TcBaiDong>();
        // het stays true unless a 21st row exists after the skipped ones.
        int bo = trang * 20, bi = 0;
        bool het = true;
        foreach (var b in nguon)
        {
            if (bi++ < bo) continue;
            if (pack.Count >= 20) { het = false; break; }
            pack.Add(Dong(b, tk, bayGio));
        }
        // The default case has already set loai to 0, so the client gets the normalized feed type.
        p.TargetTcBai(p.Owner, loai, trang, pack.ToArray(), het);
    }

    /// <summary>Một bài vừa đổi ⇒ đẩy dòng đó xuống client.</summary>
    static void GuiMotBai(PlayerStats p, TcBai b)
    {
        // Resends one changed row to the acting player only.
        if (p == null || p.Owner == null || !p.Owner.IsValid || b == null) return;
        p.TargetTcBaiCapNhat(p.Owner, Dong(b, p.accountUsername, TeencodeConfig.Unix()));
    }

    /// <summary>
    /// Checks in order: level 5, posting ban, 30-second cooldown, 20 posts a day, then type ≤ 3
    /// (rejected silently). Riddles are type 1, copies are type 3, and kemDat attaches the author's
    /// plot code.
    /// </summary>
    public static void Dang(PlayerStats p, byte[] icon, byte loai, string dapAn, bool kemDat, long goc)
    {
        if (!SanSang(p)) return;
        var v = DamBaoVi(p);
        long bayGio = TeencodeConfig.Unix();
        if (p.CurrentLevel < 5) { Bao(p, "Cần cấp 5 mới đăng bài được!"); return; }
        if (v.camDangToi > bayGio) { Bao(p, "Bạn đang bị cấm đăng bài!"); return; }
        if (lanDangCuoi.TryGetValue(v.tk, out var lan) && Time.realtimeSinceStartup - lan < 30f)
        { Bao(p, $"Đợi {Mathf.CeilToInt(30f - (Time.realtimeSinceStartup - lan))} giây nữa mới đăng tiếp được!"); return; }
        if (v.baiNgay >= 20) { Bao(p, "Mỗi ngày đăng tối đa 20 bài!"); return; }
        if (loai > 3) return;
        icon = icon ?? new byte[0];

        if (loai == 3)
        {
            // Sao lại bài khác ⇒ gốc của một bài sao chính là bài gốc.
            if (!baiTheoId.TryGetValue(goc, out var g) || g.an != 0) { Bao(p, "Bài gốc không còn!"); return; }
            // A copy of a copy points at the first original, so goc never chains.
            if (g.loai == 3) goc = g.goc;
            if (!HopLeIcon(icon, 0, 40)) return;
        }
        else
        {
            // Only copies keep a source; for other types goc is forced to 0.
            goc = 0;
            if (!HopLeIcon(icon, 1, 40)) { Bao(p, "Bài phải có từ 1 đến 40 icon!"); return; }
        }

        string da = "";
        if (loai == 1)
        {
            da = (dapAn ?? "").Trim();
            string c = TeencodeConfig.ChuanHoa(da);
            // The raw answer is limited to 24 characters, and the ChuanHoa result must be at least
            // 2. For example, " ab " trims to "ab" and passes if ChuanHoa keeps both letters.
            if (da.Length > 24 || c.Length < 2) { Bao(p, "Đáp án dài 2–24 ký tự!"); return; }
            if (TeencodeConfig.CoTuCam(c)) { Bao(p, "Đáp án có từ không phù hợp!"); return; }
        }

        int manh = -1;
        if (kemDat)
        {
            manh = DatKyNiemServer.MaManhCua(v.tk);
            if (manh < 0) { Bao(p, "Bạn chưa có Đất Kỷ Niệm để gắn vào bài!"); return; }
        }

        // Ids come from the RAM counter, so they keep rising after a reload seeded from maxId.
        var b = new TcBai
        {
            id = idKe++, tk = v.tk, ten = p.playerName.Value, icon = icon, loai = loai,
            dapAn = da, manh = manh, goc = goc, luc = bayGio, tuan = TeencodeConfig.TuanVN()
        };
        bai.Add(b); baiTheoId[b.id] = b;
        // Only the newest 3000 posts stay in RAM. Trimmed posts also leave the id index and the
        // like and report sets.
        while (bai.Count > 3000)
        {
            var bo = bai[0]; bai.RemoveAt(0);
            baiTheoId.Remove(bo.id); nguoiTim.Remove(bo.id); nguoiBaoCao.Remove(bo.id);
        }
        tkTheoTen[b.ten] = b.tk;

        // New posts are written at once rather than through baiBan.
        DatabaseManager.Instance?.TcGhiBai(b);

        v.baiNgay++; viBan.Add(v); lanDangCuoi[v.tk] = Time.realtimeSinceStartup;
        // Forces the hot list to rebuild so the new post can show up.
        hanNoiBat = 0;
        Bao(p, loai == 1 ? "Đã đăng câu đố!" : "Đã đăng bài!");
        p.TargetTcDaDang(p.Owner);
    }

    /// <summary>
    /// The author or an admin can remove a post. an = 2 marks removal, which differs from the admin
    /// or report hide (an = 1).
    /// </summary>
    public static void XoaBai(PlayerStats p, long id)
    {
        if (!SanSang(p) || !baiTheoId.TryGetValue(id, out var b)) return;
        if (!string.Equals(b.tk, p.accountUsername, StringComparison.OrdinalIgnoreCase) && p.IsAdmin <= 0) return;
        b.an = 2;
        baiBan.Add(b); hanNoiBat = 0;
        Bao(p, "Đã xoá bài.");
        GuiMotBai(p, b);
    }

    // =================================================================
    // TRẢI NGHIỆM: tim / theo dõi / hồ sơ / bình luận
    // =================================================================

    public static void Tim(PlayerStats p, long id)
    {
        // Each account likes a post once. The raw tim count always goes up.
        if (!SanSang(p) || !baiTheoId.TryGetValue(id, out var b) || b.an != 0) return;
        DatLaiNgay();
        string tk = p.accountUsername;
        if (!nguoiTim.TryGetValue(id, out var ds)) nguoiTim[id] = ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!ds.Add(tk)) return;                              // một người một lần mỗi bài
        b.tim++;
        long bayGio = TeencodeConfig.Unix();
        DatabaseManager.Instance?.TcGhiTim(id, tk, bayGio);

        var v = LayVi(tk, p.playerName.Value);
        // A valid like needs a liker who is not the author, level ≥ 10, no bot on either side, and
        // fewer than 20 valid likes by the liker today.
        bool hopLe = !string.Equals(b.tk, tk, StringComparison.OrdinalIgnoreCase)
            && p.CurrentLevel >= 10 && !LaBot(tk)
            && !LaBot(b.tk)
            && v.timThaNgay < 20;
        // ngayRam was refreshed by DatLaiNgay above, so the key is for today.
        string kCap = ngayRam + "|" + tk + "|" + b.tk;
        // At most 3 valid likes per liker-author pair per day; the fourth like to the same
        // author's posts only raises the raw count.
        if (hopLe && capTim.TryGetValue(kCap, out var d) && d >= 3) hopLe = false;
        if (hopLe)
        {
            capTim[kCap] = (capTim.TryGetValue(kCap, out var c) ? c : 0) + 1;
            v.timThaNgay++; viBan.Add(v);
            b.timHopLe++;
            var vt = LayVi(b.tk, null);
            // Each valid like pays the author 1 Ruby while the post has paid under 30 in total and
            // the author has earned under 60 from likes today.
            if (b.rubyDaTra < 30 && vt.rubyTimNgay < 60)
            { b.rubyDaTra++; vt.rubyTimNgay++; CongRuby(vt, 1, true); }
        }
        baiBan.Add(b);
        GuiMotBai(p, b);
    }

    /// <summary>
    /// Resolves the display name through tkTheoTen. Unknown names and following oneself are
    /// ignored. Following is capped at 2000 accounts.
    /// </summary>
    public static void TheoDoi(PlayerStats p, string ten, bool theo)
    {
        if (!SanSang(p) || string.IsNullOrEmpty(ten)) return;
        if (!tkTheoTen.TryGetValue(ten, out var ds) || string.Equals(ds, p.accountUsername, StringComparison.OrdinalIgnoreCase)) return;
        string tk = p.accountUsername;
        if (!theoDoi.TryGetValue(tk, out var mine)) theoDoi[tk] = mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (theo)
        {
            if (mine.Count >= 2000) { Bao(p, "Bạn đã theo dõi quá nhiều người!"); return; }
            if (!mine.Add(ds)) return;
            int soMoi = SoTheoDoiCua(ds) + 1;
            soNguoiTheoDoi[ds] = soMoi;
            var cm = LayVi(ds, null);
            // Bit i of mocDaNhan records that milestone i was paid. Unfollowing never clears bits,
            // so each milestone pays its reward once, even if the count drops and rises again.
            for (int i = 0; i < TeencodeConfig.MOC_THEO_DOI.Length; i++)
                if (soMoi >= TeencodeConfig.MOC_THEO_DOI[i] && (cm.mocDaNhan & (1 << i)) == 0)
                { cm.mocDaNhan |= 1 << i; CongRuby(cm, TeencodeConfig.RUBY_MOC_THEO_DOI[i], true, $"đạt {TeencodeConfig.MOC_THEO_DOI[i]} người theo dõi"); }
        }
        else
        {
            if (!mine.Remove(ds)) return;
            // The follower count never goes below 0.
            soNguoiTheoDoi[ds] = Mathf.Max(0, SoTheoDoiCua(ds) - 1);
        }
        DatabaseManager.Instance?.TcGhiTheoDoi(tk, ds, theo);
        // Replies with the refreshed profile of the followed player.
        HoSo(p, ten);
    }

    /// <summary>
    /// Counts visible posts and sums raw likes by display name, not by account.
    /// </summary>
    public static void HoSo(PlayerStats p, string ten)
    {
        if (!SanSang(p) || string.IsNullOrEmpty(ten)) return;
        tkTheoTen.TryGetValue(ten, out var ds);
        int soBai = 0; long tim = 0;
        foreach (var b in bai) if (b.an == 0 && b.ten == ten) { soBai++; tim += b.tim; }
        theoDoi.TryGetValue(p.accountUsername, out var mine);
        theoDoi.TryGetValue(ds ?? "", out var nguoi);
        // A null account gives no appearance record, so the fields below fall back to 0.
        var g = LayGD(ds, false);
        p.TargetTcHoSo(p.Owner, new TcHoSoDong
        {
            ten = ten, baiSo = soBai, tongTim = tim,
            nguoiTheoDoi = ds != null ? SoTheoDoiCua(ds) : 0,
            dangTheoDoi = nguoi?.Count ?? 0,
            toiTheoDoi = ds != null && mine != null && mine.Contains(ds),
            manh = DatKyNiemServer.MaManhTheoTen(ten), laToi = ten == p.playerName.Value,
            bia = g?.bia ?? 0, khung = g?.khung ?? 0, hieuUng = g?.hieuUng ?? 0,
            ketDuyen = ds != null ? KetDuyenServer.MoTaHoSo(ds) : ""
        });
    }

    public static void BinhLuan(PlayerStats p, long id, byte[] icon)
    {
        // Comments are refused on removed or hidden posts.
        if (!SanSang(p) || !baiTheoId.TryGetValue(id, out var b) || b.an != 0) return;
        var v = DamBaoVi(p);
        // A posting ban also blocks comments. A comment must have 1 to 12 icons.
        if (v.camDangToi > TeencodeConfig.Unix()) { Bao(p, "Bạn đang bị cấm đăng bài!"); return; }
        if (!HopLeIcon(icon, 1, 12)) return;

        if (lanBlCuoi.TryGetValue(v.tk, out var cuoi) && Time.realtimeSinceStartup - cuoi < 5f)
        { Bao(p, "Bình luận chậm lại một chút!"); return; }
        // The cooldown is stamped before the write, so a later failure still counts against the 5
        // seconds.
        lanBlCuoi[v.tk] = Time.realtimeSinceStartup;

        long bayGio = TeencodeConfig.Unix();
        // The comment goes to the database at once. Only the post's comment count waits for the
        // next flush.
        DatabaseManager.Instance?.TcGhiBinhLuan(id, v.tk, p.playerName.Value, icon, bayGio);
        b.bl++; baiBan.Add(b);

        var moi = new TcBlDong { ten = p.playerName.Value, icon = icon, luc = bayGio };
        // Appended only when this post's comments are already cached. Otherwise XinBinhLuan reads
        // them fresh.
        if (blCache.TryGetValue(id, out var ds)) ds.Add(moi);

        XinBinhLuan(p, id, moi);
        GuiMotBai(p, b);
    }

    /// <summary>
    /// Recent comments per post. It is emptied completely once it holds more than 300 posts.
    /// </summary>
    static Dictionary<long, List<TcBlDong>> blCache = new Dictionary<long, List<TcBlDong>>();

    /// <summary>Gửi tối đa 60 bình luận mới nhất của bài; có cache thì lấy cache, không thì đọc DB ở luồng nền.</summary>
    public static void XinBinhLuan(PlayerStats p, long id, TcBlDong vuaThem = null)
    {
        // A cache hit answers synchronously. A miss reads the last 60 comments on a background
        // task, then caches and replies on the main thread.
        if (!SanSang(p) || !baiTheoId.ContainsKey(id)) return;
        if (blCache.TryGetValue(id, out var cache)) { p.TargetTcBinhLuan(p.Owner, id, LayCuoi(cache, 60)); return; }
        var baoGio = DatabaseManager.Instance; if (baoGio == null) return;
        Task.Run(() =>
        {
            List<TcBlDong> kq = null;
            try { kq = baoGio.TcDocBinhLuan(id, 60); }
            catch (Exception e) { Debug.LogError("[Teencode] Đọc bình luận: " + e.Message); }
            viecLuongChinh.Enqueue(() =>
            {
                if (kq == null) return;
                // Adds the comment just written when the read lacks one with the same time and
                // name, so it shows without a duplicate.
                if (vuaThem != null && !kq.Exists(x => x.luc == vuaThem.luc && x.ten == vuaThem.ten)) kq.Add(vuaThem);
                if (blCache.Count > 300) blCache.Clear();     // thô nhưng chắc: RAM không bao giờ phình
                blCache[id] = kq;
                // The connection is checked again because the player may have left during the
                // read.
                if (p != null && p.Owner != null && p.Owner.IsValid) p.TargetTcBinhLuan(p.Owner, id, LayCuoi(kq, 60));
            });
        });
    }

    /// <summary>
    /// Returns the last n items, or all of them when there are fewer. For example, 75 items with n
    /// = 60 skips 15.
    /// </summary>
    static TcBlDong[] LayCuoi(List<TcBlDong> ds, int n) { int bo = Mathf.Max(0, ds.Count - n); return ds.GetRange(bo, ds.Count - bo).ToArray(); }

    /// <summary>
    /// Authors cannot report their own posts, and each account reports once. The fifth report hides
    /// the post (an = 1) and forces a hot-list rebuild.
    /// </summary>
    public static void BaoCao(PlayerStats p, long id)
    {
        if (!SanSang(p) || !baiTheoId.TryGetValue(id, out var b) || b.an != 0) return;
        if (string.Equals(b.tk, p.accountUsername, StringComparison.OrdinalIgnoreCase)) return;
        if (!nguoiBaoCao.TryGetValue(id, out var ds)) nguoiBaoCao[id] = ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!ds.Add(p.accountUsername)) { Bao(p, "Bạn đã báo cáo bài này rồi."); return; }
        b.baoCao++;
        DatabaseManager.Instance?.TcGhiBaoCao(id, p.accountUsername);
        if (b.baoCao >= 5) { b.an = 1; hanNoiBat = 0; }
        baiBan.Add(b);
        Bao(p, "Cảm ơn bạn đã báo cáo. Quản trị viên sẽ xem xét.");
    }

    // =================================================================
    // CÂU ĐỐ
    // =================================================================

    public static void Doan(PlayerStats p, long id, string dapAn)
    {
        // Already-solved posts and non-riddles get a message and a refreshed row. Authors cannot
        // guess their own riddle.
        if (!SanSang(p) || !baiTheoId.TryGetValue(id, out var b) || b.an != 0) return;
        if (b.loai != 1 || b.daGiai) { Bao(p, "Câu đố này đã có người giải!"); GuiMotBai(p, b); return; }
        if (string.Equals(b.tk, p.accountUsername, StringComparison.OrdinalIgnoreCase)) return;

        DatLaiNgay();
        string kLuot = id + "|" + p.accountUsername;
        luotDoan.TryGetValue(kLuot, out var dau);
        if (dau >= 5) { Bao(p, "Bạn đã hết lượt đoán câu này hôm nay!"); return; }
        // The turn is used up before the answer is checked, so an empty or wrong guess still costs
        // one of the 5 daily turns.
        luotDoan[kLuot] = dau + 1;

        string c = TeencodeConfig.ChuanHoa(dapAn);
        if (c.Length == 0 || c != TeencodeConfig.ChuanHoa(b.dapAn))
        { Bao(p, string.Format("Chưa đúng! Còn {0} lượt.", 5 - dau - 1)); GuiMotBai(p, b); return; }

        b.daGiai = true; b.nguoiGiai = p.playerName.Value;
        baiBan.Add(b);
        var v = DamBaoVi(p);
        // The solver earns 2 Ruby for up to 10 solves a day. The author earns 1 Ruby for up to 10
        // solved riddles a day.
        if (v.giaiDoNgay < 10) { v.giaiDoNgay++; CongRuby(v, 2, true, "giải đúng câu đố"); }
        else Bao(p, "Chính xác! (Hôm nay đã hết lượt giải có thưởng.)");
        var vt = LayVi(b.tk, null);
        if (vt.doDuocGiaiNgay < 10) { vt.doDuocGiaiNgay++; CongRuby(vt, 1, true, "câu đố của bạn đã có người giải"); }
        GuiMotBai(p, b);
    }

    // =================================================================
    // ĐẨY BÀI / RUBY / SHOP
    // =================================================================

    public static void DayBai(PlayerStats p, long id)
    {
        // Only the author can boost a visible post, and not while a boost is running. It costs 30
        // Ruby for 1800 seconds at the top of the hot list.
        if (!SanSang(p) || !baiTheoId.TryGetValue(id, out var b) || b.an != 0) return;
        if (!string.Equals(b.tk, p.accountUsername, StringComparison.OrdinalIgnoreCase)) return;
        var v = DamBaoVi(p);
        long bayGio = TeencodeConfig.Unix();
        if (b.dayToi > bayGio) { Bao(p, "Bài đang được đẩy rồi!"); return; }
        if (v.ruby < 30) { Bao(p, "Cần 30 Ruby để đẩy bài!"); return; }
        CongRuby(v, -30, false);
        b.dayToi = bayGio + 1800;
        baiBan.Add(b); hanNoiBat = 0;
        Bao(p, "Bài của bạn được đẩy lên đầu Nổi Bật trong 30 phút!");
        GuiMotBai(p, b);
        GuiVi(p);
    }

    /// <summary>Xu → Ruby (10.000 xu = 1 Ruby, tối đa 50 Ruby mỗi ngày); kim cương → Ruby (1 kim cương = 3 Ruby).</summary>
    public static void DoiRuby(PlayerStats p, bool kimCuong, int soDonVi)
    {
        // Amounts outside 1..100000 are ignored.
        if (!SanSang(p) || soDonVi <= 0 || soDonVi > 100000) return;
        var v = DamBaoVi(p);

        if (!kimCuong)
        {
            int conLai = 50 - v.rubyXuNgay;
            if (conLai <= 0) { Bao(p, "Hôm nay đã đổi đủ Ruby từ xu, mai đổi tiếp nhé!"); return; }
            // Coin exchange pays out no more than today's remainder of 50 Ruby. For example,
            // asking 80 after 20 today gives 30 Ruby for 300000 coins.
            int ruby = Mathf.Min(soDonVi, conLai);
            long xu = (long)ruby * 10000L;
            if (p.coins.Value < xu) { Bao(p, $"Không đủ xu! Cần {xu:N0} xu."); return; }
            p.SpendCoins((int)xu);
            v.rubyXuNgay += ruby;
            CongRuby(v, ruby, false);
            Bao(p, $"Đã đổi {xu:N0} xu lấy {ruby} Ruby.");
        }
        else
        {
            // The diamond exchange has no daily cap; rubyKcNgay only keeps a tally.
            int ruby = soDonVi;
            if (p.diamonds.Value < ruby) { Bao(p, $"Không đủ kim cương! Cần {ruby}."); return; }
            p.SpendDiamonds(ruby);
            int duoc = ruby * 3;
            v.rubyKcNgay += duoc;
            CongRuby(v, duoc, false);
            Bao(p, $"Đã đổi {ruby} kim cương lấy {duoc} Ruby.");
        }
        // Saves the coin or diamond spend at once. The Ruby credit reaches the database with the
        // next flush.
        p.SaveToDatabaseNow();
        GuiMoi(p);
    }

    static void GuiMoi(PlayerStats p) { GuiVi(p); }

    /// <summary>
    /// Lists items with a positive id that are still on sale. Each row carries the global sold
    /// count, the price GiaShop derives from it and how many the player owns.
    /// </summary>
    public static void Shop(PlayerStats p)
    {
        if (!SanSang(p)) return;
        var dm = DanhMucDoTrangTri.Lay();
        var list = new List<TcShopDong>();
        if (dm != null)
            foreach (var d in dm.doVat)
            {
                if (d == null || d.id <= 0 || d.ngungBan) continue;
                daBanShop.TryGetValue(d.id, out int da);
                list.Add(new TcShopDong
                {
                    id = d.id, daBan = da, gioiHan = d.gioiHan,
                    gia = TeencodeConfig.GiaShop(d.giaRuby, da),
                    soCo = KhoSo(p.accountUsername, d.id)
                });
            }
        p.TargetTcShop(p.Owner, list.ToArray());
    }

    public static void Mua(PlayerStats p, int doId)
    {
        if (!SanSang(p)) return;
        var dv = DanhMucDoTrangTri.Lay()?.Tim(doId);
        // Checks in order: on sale, global stock limit (0 means no limit), then the price at the
        // current sold count.
        if (dv == null || dv.ngungBan) { Bao(p, "Món này không còn bán!"); return; }
        daBanShop.TryGetValue(doId, out int daBan);
        if (dv.gioiHan > 0 && daBan >= dv.gioiHan) { Bao(p, dv.ten + " đã bán hết!"); return; }
        int gia = TeencodeConfig.GiaShop(dv.giaRuby, daBan);
        var v = DamBaoVi(p);
        if (v.ruby < gia) { Bao(p, string.Format("Không đủ Ruby! Cần {0} Ruby.", gia)); return; }
        CongRuby(v, -gia, false);
        daBanShop[doId] = daBan + 1;
        DatabaseManager.Instance?.TcGhiShop(doId, daBan + 1);    // giá dựa vào tổng đã bán toàn server
        // The inventory change is written by KhoDoi itself; GhiBan below flushes the debited
        // wallet.
        KhoDoi(p.accountUsername, doId, 1);
        GhiBan();
        Bao(p, "Đã mua " + dv.ten + "! Vào Đất Kỷ Niệm ▸ Xây ▸ Đồ trang trí để đặt.");
        Shop(p); GuiKho(p); GuiVi(p);
    }

    // =================================================================
    // SỰ KIỆN TUẦN & PK — server trao Ruby đúng 1 lần, kể cả khi đang offline
    // =================================================================

    static HashSet<int> suKienDaTrao = new HashSet<int>();

    /// <summary>
    /// Pays last week once. Eligible posts are visible type-2 posts of that week with at least one
    /// valid like, ranked by valid likes, with the lower id first on ties.
    /// </summary>
    static void TraoSuKien()
    {
        int tuanDxong = TeencodeConfig.TuanVN() - 1;
        if (tuanDxong <= 0 || suKienDaTrao.Contains(tuanDxong)) return;
        var top = new List<TcBai>();
        foreach (var b in bai)
            if (b.an == 0 && b.loai == 2 && b.tuan == tuanDxong && b.timHopLe > 0) top.Add(b);
        top.Sort((x, y) => y.timHopLe != x.timHopLe ? y.timHopLe.CompareTo(x.timHopLe) : x.id.CompareTo(y.id));

        var daTang = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int moc = 0;
        foreach (var b in top)
        {
            if (moc >= TeencodeConfig.RUBY_TOP_SU_KIEN.Length) break;
            // Each account takes its best rank only. With three prizes and posts x:10, x:8, y:5, x
            // gets prize 0 and y gets prize 1.
            if (!daTang.Add(b.tk)) continue;                  // mỗi người tối đa 1 giải mỗi tuần
            // Offline winners are paid too, because their wallet is loaded or created in RAM and
            // flushed.
            CongRuby(LayVi(b.tk, null), TeencodeConfig.RUBY_TOP_SU_KIEN[moc], true, $"hạng {moc + 1} Kể Chuyện tuần trước");
            moc++;
        }
        // The week is marked paid even when nobody qualified, and stored so a restart does not pay
        // it again.
        suKienDaTrao.Add(tuanDxong);
        DatabaseManager.Instance?.TcGhiSuKien(tuanDxong, TeencodeConfig.Unix());
        GhiBan();
        if (moc > 0) Debug.Log($"[Teencode] Đã trao giải Kể Chuyện tuần {tuanDxong} cho {moc} người.");
    }

    // -----------------------------------------------------------------
    // PK CÂU ĐỐ — hai người đoán cùng bộ câu, ai đúng trước được điểm.
    // Rời trận giữa chừng = thua.
    // -----------------------------------------------------------------

    static List<PlayerStats> hangCho = new List<PlayerStats>();
    /// <summary>
    /// Active matches. hangCho above holds players waiting in arrival order.
    /// </summary>
    static List<TranPk> cacTran = new List<TranPk>();
    /// <summary>
    /// Weekly standings keyed "week|account".
    /// </summary>
    static Dictionary<string, TcPkTuan> pkTuan = new Dictionary<string, TcPkTuan>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One match: a and b play through cau in order, idx is the current question and batDau its
    /// start time. A score of -1 marks the leaver. nghi is the pause after a question, ending at
    /// hetNghi, and dapAnTruoc is shown during it.
    /// </summary>
    class TranPk
    {
        public PlayerStats a, b;
        public List<TcBai> cau;
        public int idx;
        public float batDau;
        public int diemA, diemB;
        public bool nghi;
        public float hetNghi;
        public bool xong;
        public string dapAnTruoc = "";
    }

    /// <summary>
    /// Returns the first unfinished match that includes the player.
    /// </summary>
    static TranPk TranCua(PlayerStats p)
    {
        foreach (var t in cacTran) if (!t.xong && (t.a == p || t.b == p)) return t;
        return null;
    }

    /// <summary>
    /// Does nothing if the player is already queued or playing. Otherwise sends the waiting state
    /// (trangThai 1).
    /// </summary>
    public static void PkVao(PlayerStats p)
    {
        if (!SanSang(p)) return;
        if (TranCua(p) != null || hangCho.Contains(p)) return;
        hangCho.Add(p);
        GuiPk(p, new TcPkDong { trangThai = 1, soCau = 5 });
    }

    /// <summary>Đang PK mà rời đi = coi như thua.</summary>
    public static void PkRoi(PlayerStats p, bool matKetNoi = false)
    {
        // Leaving the queue just removes the player. Leaving a match marks the leaver -1 and ends
        // it. A voluntary exit while not in a match sends the idle state; on disconnect no message
        // is sent.
        if (p == null) return;
        hangCho.Remove(p);
        var tr = TranCua(p);
        if (tr != null)
        {
            if (tr.a == p) tr.diemA = -1; else tr.diemB = -1;       // -1 đánh dấu người rời trận
            KetThuc(tr, p.playerName.Value + " đã rời trận.");
        }
        else if (!matKetNoi) GuiPk(p, new TcPkDong { trangThai = 0 });
    }

    /// <summary>
    /// Ignored during the pause or after the last question. While the pause is on, the other player
    /// cannot also score the same question.
    /// </summary>
    public static void PkTraLoi(PlayerStats p, string dapAn)
    {
        var t = TranCua(p);
        if (t == null || t.nghi || t.idx >= t.cau.Count) return;
        string c = TeencodeConfig.ChuanHoa(dapAn);
        if (c.Length == 0) return;
        if (c != TeencodeConfig.ChuanHoa(t.cau[t.idx].dapAn))
        {
            Bao(p, "Chưa đúng, thử lại!");
            return;
        }
        if (t.a == p) t.diemA++; else t.diemB++;
        t.dapAnTruoc = p.playerName.Value + " giải đúng: " + t.cau[t.idx].dapAn;
        t.nghi = true; t.hetNghi = Time.realtimeSinceStartup + 2.5f;
        GuiTran(t);
    }

    /// <summary>
    /// Each frame: purge dead queued players, pair the first two, then step the matches from the
    /// end backwards so RemoveAt is safe.
    /// </summary>
    static void CapNhatPk()
    {
        hangCho.RemoveAll(x => x == null || x.Owner == null || !x.Owner.IsValid);

        while (hangCho.Count >= 2)
        {
            var x = hangCho[0]; var y = hangCho[1];
            hangCho.RemoveRange(0, 2);
            // Without enough riddles, both players go back to idle and no match is made.
            var cau = BocCauDo(5);
            if (cau == null)
            {
                GuiPk(x, new TcPkDong { trangThai = 0 }); GuiPk(y, new TcPkDong { trangThai = 0 });
                Bao(x, "Kho câu đố chưa đủ để đấu. Hãy đăng và giải thêm câu đố!");
                Bao(y, "Kho câu đố chưa đủ để đấu. Hãy đăng và giải thêm câu đố!");
                continue;
            }
            var t = new TranPk { a = x, b = y, cau = cau, batDau = Time.realtimeSinceStartup };
            cacTran.Add(t);
            GuiTran(t);
        }

        float nao = Time.realtimeSinceStartup;
        for (int i = cacTran.Count - 1; i >= 0; i--)
        {
            var t = cacTran[i];
            // Finished matches are removed on the pass after they end.
            if (t.xong) { cacTran.RemoveAt(i); continue; }
            if (t.a == null || t.b == null || t.a.Owner == null || !t.a.Owner.IsValid || t.b.Owner == null || !t.b.Owner.IsValid)
            {
                // Mất kết nối giữa trận: -1 đánh dấu thua (như PkRoi).
                if (t.a == null || t.a.Owner == null || !t.a.Owner.IsValid) t.diemA = -1; else t.diemB = -1;
                KetThuc(t, "Đối thủ đã rời trận.");
                continue;
            }
            // Each question lasts 25 seconds. On timeout the answer is revealed and a 2.5-second
            // pause starts.
            if (!t.nghi && nao - t.batDau > 25f)
            {
                t.dapAnTruoc = "Hết giờ! Đáp án: " + t.cau[t.idx].dapAn;
                t.nghi = true; t.hetNghi = nao + 2.5f;
                GuiTran(t);
            }
            else if (t.nghi && nao >= t.hetNghi)
            {
                t.idx++; t.nghi = false; t.batDau = nao;
                // After the last pause the match ends with no reason text.
                if (t.idx >= t.cau.Count) KetThuc(t, null);
                else GuiTran(t);
            }
        }
    }

    /// <summary>Chỉ lấy câu đã được giải; câu được nhiều tim hợp lệ xếp trước, mỗi nhóm xáo ngẫu nhiên.</summary>
    static List<TcBai> BocCauDo(int n)
    {
        // Riddles with 3 or more valid likes go first. Returns null when fewer than n riddles
        // qualify.
        var giau = new List<TcBai>();
        var ngheo = new List<TcBai>();
        foreach (var b in bai)
            if (b.an == 0 && b.loai == 1 && b.daGiai && !string.IsNullOrEmpty(b.dapAn))
            {
                if (b.timHopLe >= 3) giau.Add(b); else ngheo.Add(b);
            }
        Tron(giau); Tron(ngheo);
        giau.AddRange(ngheo);
        if (giau.Count < n) return null;
        return giau.GetRange(0, n);
    }

    /// <summary>
    /// Fisher–Yates shuffle. Random.Range with ints excludes the maximum, so j runs from 0 to i.
    /// </summary>
    static void Tron<T>(List<T> ds)
    {
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            var t = ds[i]; ds[i] = ds[j]; ds[j] = t;
        }
    }

    static void GuiTran(TranPk t)
    {
        // Time left is 0 during a pause. Each player receives their own score as diemToi.
        float con = t.nghi ? 0f : Mathf.Max(0f, 25f - (Time.realtimeSinceStartup - t.batDau));
        byte[] icon = t.idx < t.cau.Count ? t.cau[t.idx].icon : new byte[0];
        GuiPk(t.a, new TcPkDong { trangThai = 2, doiThu = t.b.playerName.Value, cau = t.idx, soCau = t.cau.Count, icon = icon, diemToi = t.diemA, diemDoi = t.diemB, giayCon = con, dapAnCauTruoc = t.nghi ? t.dapAnTruoc : "" });
        GuiPk(t.b, new TcPkDong { trangThai = 2, doiThu = t.a.playerName.Value, cau = t.idx, soCau = t.cau.Count, icon = icon, diemToi = t.diemB, diemDoi = t.diemA, giayCon = con, dapAnCauTruoc = t.nghi ? t.dapAnTruoc : "" });
    }

    static void KetThuc(TranPk t, string lyDo)
    {
        // The xong guard records results once, even when PkRoi and CapNhatPk both end the same
        // match.
        if (t.xong) return;
        t.xong = true;
        int tuan = TeencodeConfig.TuanVN();
        GhiKetQua(t.a, t.diemA, t.diemB, t.b, tuan, lyDo);
        GhiKetQua(t.b, t.diemB, t.diemA, t.a, tuan, lyDo);
        GhiBan();
    }

    static void GhiKetQua(PlayerStats p, int diem, int diemDoi, PlayerStats doi, int tuan, string lyDo)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)) return;
        if (diem < 0) return;                                          // người rời trận không được ghi kết quả
        // Against a leaver's -1, any score of 0 or more wins.
        bool thang = diem > diemDoi, hoa = diem == diemDoi;
        var v = LayVi(p.accountUsername, p.playerName.Value);

        string kq = thang ? "THẮNG" : hoa ? "HOÀ" : "THUA";
        // The first 5 matches a day pay 5 Ruby for a win and 1 for a draw or loss.
        if (v.pkNgay < 5)
        {
            v.pkNgay++;
            int ruby = thang ? 5 : 1;
            CongRuby(v, ruby, true);
            kq += " · +" + ruby + " Ruby";
        }
        else kq += " · hôm nay đã hết trận có thưởng";

        string k = tuan + "|" + p.accountUsername;
        if (!pkTuan.TryGetValue(k, out var tt)) pkTuan[k] = tt = new TcPkTuan { tuan = tuan, tk = p.accountUsername };
        tt.ten = p.playerName.Value;                          // tên có thể đổi
        // Weekly points are 3 for a win and 1 otherwise. Draws go into the thua count.
        tt.diem += thang ? 3 : 1;
        if (thang) tt.thang++; else tt.thua++;
        DatabaseManager.Instance?.TcGhiPk(tt);
        if (!string.IsNullOrEmpty(lyDo)) kq = lyDo + "\n" + kq;

        // The opponent's -1 is shown as 0.
        GuiPk(p, new TcPkDong { trangThai = 3, doiThu = doi != null ? doi.playerName.Value : "", diemToi = diem, diemDoi = Mathf.Max(0, diemDoi), ketQua = kq, soCau = 5 });
    }

    static void GuiPk(PlayerStats p, TcPkDong d)
    {
        if (p == null || p.Owner == null || !p.Owner.IsValid) return;
        // Null strings become empty ones before the record is sent.
        d.icon = d.icon ?? new byte[0]; d.doiThu = d.doiThu ?? ""; d.ketQua = d.ketQua ?? ""; d.dapAnCauTruoc = d.dapAnCauTruoc ?? "";
        p.TargetTcPk(p.Owner, d);
    }

    /// <summary>
    /// Shows the top 20 of this week, by points and then by wins.
    /// </summary>
    public static void Bxh(PlayerStats p)
    {
        if (!SanSang(p)) return;
        int tuan = TeencodeConfig.TuanVN();
        var ds = new List<TcPkTuan>();
        foreach (var t in pkTuan) if (t.Value.tuan == tuan) ds.Add(t.Value);
        ds.Sort((x, y) => y.diem != x.diem ? y.diem.CompareTo(x.diem) : y.thang.CompareTo(x.thang));
        var pack = new List<TcBxhDong>();
        for (int i = 0; i < ds.Count && i < 20; i++)
            pack.Add(new TcBxhDong { ten = ds[i].ten, diem = ds[i].diem, thang = ds[i].thang, thua = ds[i].thua });
        p.TargetTcBxh(p.Owner, pack.ToArray());
    }

    // =================================================================
    // ADMIN — ẩn bài / cấm đăng
    // =================================================================

    public static void AdminAn(PlayerStats p, long id, bool an)
    {
        // Setting the post visible puts an to 0 whatever it was before and resets the report
        // count, so it leaves the report queue.
        if (p == null || p.IsAdmin <= 0 || !baiTheoId.TryGetValue(id, out var b)) return;
        b.an = (byte)(an ? 1 : 0);
        if (!an) b.baoCao = 0;
        baiBan.Add(b); hanNoiBat = 0;
        Bao(p, an ? "[Admin] Đã ẩn bài." : "[Admin] Đã hiện lại bài.");
        GuiMotBai(p, b);
    }

    /// <summary>
    /// Looks up the target by display name. A day count of 0 or less lifts the ban; 3 days sets now
    /// + 259200 seconds.
    /// </summary>
    public static void AdminCam(PlayerStats p, string ten, int soNgay)
    {
        if (p == null || p.IsAdmin <= 0 || string.IsNullOrEmpty(ten)) return;
        if (!tkTheoTen.TryGetValue(ten, out var tk)) return;
        var v = LayVi(tk, null);
        v.camDangToi = soNgay <= 0 ? 0 : TeencodeConfig.Unix() + soNgay * 86400L;
        viBan.Add(v);
        Bao(p, soNgay <= 0 ? "[Admin] Đã bỏ cấm đăng cho " + ten + "." : $"[Admin] Đã cấm {ten} đăng bài {soNgay} ngày.");
    }
}
