/*
 * Runs the server side of the couple bond: proposals and replies, the shared bond record,
 * hand-holding and following, breakups, the ring shop, the ceremony queue and the yearly
 * bridge-building event. All state is held in static fields keyed by account name, compared
 * without regard to case, so it outlives the component that drives it. KhiDangNhap and KhiRoiGame
 * fill and trim that state, and most public methods take the acting PlayerStats, check their
 * conditions and report each refusal through Bao. Changes are written through DatabaseManager and
 * pushed to the players' synced kd fields by ApDung. Update, on the lazily created instance,
 * provides the clock: a one-second tick, a sixty-second tick, and the ceremony step on every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Kết Duyên, bên Server.
/// Tự tạo GameObject của mình khi lần đầu cần tới.
///
/// Bộ nhớ máy chủ chỉ giữ sợi chỉ của những người đang ONLINE.
/// Khi cả hai thoát game, sợi chỉ rời bộ nhớ nhưng vẫn nằm trong CSDL.
/// </summary>
public class KetDuyenServer : MonoBehaviour
{
    /// <summary>
    /// The lone host object. Only DamBaoCo assigns it, and only OnDestroy clears it; none of the
    /// data below depends on it.
    /// </summary>
    private static KetDuyenServer inst;

    /// <summary>
    /// A pending proposal, stored under the recipient's account: who sent it, the bond type (1 or
    /// 2), the ring (0 or 1), and its expiry on the unscaled clock.
    /// </summary>
    private class LoiMoi
    {
        public string tkGui;
        public byte loai;
        public byte nhan;
        public float het;
    }

    /// <summary>
    /// A pending walk-together invite, stored under the invitee's account. kieu holds the action
    /// code it came from, either hand-holding or carrying.
    /// </summary>
    private class MoiDiCung
    {
        public string tkMoi;
        public byte kieu;
        public float het;
    }

    /// <summary>
    /// One active follow link, stored under the follower's account. het is 0 for open-ended
    /// hand-holding and a clock deadline for a timed carry.
    /// </summary>
    private class DiTheo
    {
        public string tkDan;
        public byte kieu;
        public float het;
    }

    /// <summary>
    /// A queued ceremony booking. batDau is the unscaled time it may start, and the two flags make
    /// sure each advance announcement is broadcast once.
    /// </summary>
    private class LeDat
    {
        public KdCap cap;
        public byte kieu;
        public bool traKC;
        public string tkTra;
        public float batDau;
        public bool baoTruoc5;
        public bool baoTruoc1;
    }

    /// <summary>
    /// The ceremony now running: its couple, its kind, its start time t0, and how many of the timed
    /// steps in NhipLe have fired.
    /// </summary>
    private class LeDangDien
    {
        public KdCap cap;
        public byte kieu;
        public float t0;
        public int buoc;
    }

    /// <summary>
    /// A per-couple cache of the year's bridge contributions. It holds the running total and
    /// today's amount under a one-day cap. ban marks it as changed since the last write by
    /// GhiGopThatTich.
    /// </summary>
    private class Gop
    {
        public int tong;
        public int longNgay;
        public bool ban;
        public string ngay = "";
    }

    /// <summary>
    /// Online players by account name. KhiRoiGame removes an entry only if it is the same
    /// PlayerStats object, so a newer session under the same account is left in place.
    /// </summary>
    private static readonly Dictionary<string, PlayerStats> online =
        new Dictionary<string, PlayerStats>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both accounts of a couple map to the same KdCap object, so a change made through either key
    /// is seen by both.
    /// </summary>
    private static readonly Dictionary<string, KdCap> capTheoTk =
        new Dictionary<string, KdCap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pending proposals, keyed by the recipient. While an entry exists, CauHon turns away any
    /// other proposer for that player.
    /// </summary>
    private static readonly Dictionary<string, LoiMoi> loiMoi =
        new Dictionary<string, LoiMoi>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Daily proposal counter per sender, stored as (day string, count). The count only counts
    /// while the day string equals today.
    /// </summary>
    private static readonly Dictionary<string, KeyValuePair<string, int>> soLanCau =
        new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);

    // Chờ và mời — dùng bộ nhớ, hết hạn là tự bỏ
    private static readonly Dictionary<string, float> choDichChuyen =
        new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These three hold cooldown expiry times per account and are read and stamped by Cho.
    /// choDichChuyen is also read by ThongTin to show the seconds left.
    /// </summary>
    private static readonly Dictionary<string, float> choGiat =
        new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, float> choHanhDong =
        new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Walk invites keyed by the invitee. A new invite to the same person replaces the old one.
    /// </summary>
    private static readonly Dictionary<string, MoiDiCung> moiDiCung =
        new Dictionary<string, MoiDiCung>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Follow links keyed by the follower, so a player follows at most one leader at a time.
    /// </summary>
    private static readonly Dictionary<string, DiTheo> diTheo =
        new Dictionary<string, DiTheo>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mutual-breakup requests, keyed by the account that was asked, holding the unscaled time the
    /// request stops being valid.
    /// </summary>
    private static readonly Dictionary<string, float> hoiChiaTay =
        new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A shared scratch list, used to collect keys before removing them from a dictionary. Several
    /// methods clear it, so a loop over it must not call anything that reuses it; Nhip60Giay
    /// iterates over a copy for this reason.
    /// </summary>
    private static readonly List<string> tam = new List<string>();

    // Lễ đang diễn và hàng chờ lễ
    private static LeDangDien le;
    /// <summary>
    /// Bookings waiting to start, in the order they were made. NhipLe starts the first one in list
    /// order whose time has come.
    /// </summary>
    private static readonly List<LeDat> lechCho = new List<LeDat>();

    // ---------------------------------------------------------------
    // Vòng đời
    // ---------------------------------------------------------------

    private static void DamBaoCo()
    {
        // Idempotent setup: it creates a host object that survives scene loads and subscribes to
        // hour changes once. Login and proposal call it before they touch state that needs the
        // ticks.
        if (inst != null) return;
        var go = new GameObject("[KetDuyenServer]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<KetDuyenServer>();
        TimeManager.OnHourChanged += KhiDoiGio;
    }

    /// <summary>
    /// The hour handler is removed only when the live instance is destroyed, so a stray duplicate
    /// cannot unsubscribe it.
    /// </summary>
    private void OnDestroy()
    {
        if (inst == this)
        {
            inst = null;
            TimeManager.OnHourChanged -= KhiDoiGio;
        }
    }

    /// <summary>
    /// Gives an empty string for a null player or a missing account name. Callers use that empty
    /// string to reject the request.
    /// </summary>
    private static string Tk(PlayerStats p)
        => p == null ? "" : (p.accountUsername ?? "");

    /// <summary>Dịch chuyển bằng đường của game; Đất Kỷ Niệm đi đường riêng.</summary>
    private static void DuaToi(PlayerStats p, string scene, Vector3 viTri)
    {
        if (p == null) return;
        // The memory-land scene is entered through its own server call, not through
        // PlayerTeleport.
        if (scene == "DatKyNiem")
        {
            DatKyNiemServer.DuaVao(p, viTri);
            return;
        }
        var tp = p.GetComponent<PlayerTeleport>();
        if (tp != null) tp.ServerTeleportTo(scene, viTri);
    }

    private static DatabaseManager Db => DatabaseManager.Instance;

    /// <summary>Nhắn một dòng tới người chơi (TargetRpc).</summary>
    public static void Bao(PlayerStats p, string s)
    {
        // Messages are skipped when the owner connection is gone or inactive, so notices to a
        // player who just left are dropped silently.
        if (p != null && p.Owner != null && p.Owner.IsActive)
            p.TargetNotifyClient(p.Owner, s);
    }

    private static void LoaThe(string s)
    {
        // A world-chat broadcast under the matchmaker's name. A failure is logged as a warning and
        // is not thrown back to game logic.
        try
        {
            FishNet.InstanceFinder.ServerManager.Broadcast(
                new WorldChatBroadcastMsg { senderName = "Ông Tơ", message = s }, true, Channel.Reliable);
        }
        catch (Exception e) { Debug.LogWarning("[Kết Duyên] Loa: " + e.Message); }
    }

    /// <summary>Thư gửi qua Hộp thư nội bộ, người ấy online thì có ngay, không thì để dành.</summary>
    private static void GuiThu(string tk, string tieuDe, string noiDung)
    {
        // An online recipient gets the message in their mailbox at once; otherwise it is stored
        // through the offline reward record and delivered later.
        if (online.TryGetValue(tk, out var p) && p != null)
        {
            var pm = p.GetComponent<PlayerMailbox>();
            if (pm != null) { pm.SendMail(tieuDe, noiDung, 0, 0, "", 0); return; }
        }
        Db?.AddOfflineProjectReward(tk, tieuDe, noiDung, 0, 0);
    }

    // ===============================================================
    // I.  KẾT NỐI / NGẮT
    // ===============================================================

    /// <summary>Gọi khi người chơi vào game.</summary>
    public static void KhiDangNhap(PlayerStats p)
    {
        // A player without an account name, or with no database, is ignored. Otherwise the player
        // is registered online and their bond is loaded into memory if it is not cached yet.
        string tk = Tk(p);
        if (string.IsNullOrEmpty(tk) || Db == null) return;
        DamBaoCo();

        online[tk] = p;

        // Nạp sợi chỉ nếu trong bộ nhớ chưa có
        if (!capTheoTk.TryGetValue(tk, out var c))
        {
            c = Db.KdDocCapCua(tk);
            // The loaded record is placed under both accounts, so the partner's later login finds
            // it without a second read.
            if (c != null) { capTheoTk[c.tkA] = c; capTheoTk[c.tkB] = c; }
        }

        if (c != null)
        {
            // The stored display name is refreshed from the live character, and the record is
            // marked for saving.
            if (c.LaA(tk)) c.tenA = p.playerName.Value; else c.tenB = p.playerName.Value;
            c.ban = true;

            // Đơn chia tay đã tới hạn thì gỡ luôn
            if (!XuLyChiaTayDenHan(c))
            {
                // Only a bond that survived the breakup-deadline check is counted for the day,
                // saved, tagged with the player's gender flag and pushed to both players.
                CapNhatNgay(c);
                if (c.ban) Db.KdGhi(c);
                int gt = Db.KdGioiTinh(tk);
                p.kdLaNu.Value = gt == (int)GioiTinhNhanVat.NuGioi;
                ApDung(c);
            }
        }

        // If the bridge glow is still active (an end time above 0), the client is told when it
        // ends.
        long sang = ThatTichSangDen();
        if (sang > 0) p.TargetKdThatTichSang(p.Owner, sang);
    }

    /// <summary>
    /// Clears the leaving player's follow link, pending proposal, walk invite and breakup request.
    /// It then saves their bond and its contribution cache, and cancels the ceremony if they are
    /// one of its couple.
    /// </summary>
    public static void KhiRoiGame(PlayerStats p)
    {
        string tk = Tk(p);
        if (string.IsNullOrEmpty(tk)) return;

        if (online.TryGetValue(tk, out var cu) && cu == p) online.Remove(tk);

        // Bỏ dẫn theo, bỏ các lời mời đang chờ
        KetThucDiTheoCua(tk, bao: false);
        loiMoi.Remove(tk);
        moiDiCung.Remove(tk);
        hoiChiaTay.Remove(tk);

        if (capTheoTk.TryGetValue(tk, out var c))
        {
            if (c.ban) Db?.KdGhi(c);
            GhiGopThatTich(c);

            // CHỈ xoá cả sợi chỉ khỏi bộ nhớ khi KHÔNG còn ai trong hai người đang online.
            string khac = c.TkKia(tk);
            // The record leaves memory only when the partner is also offline. Otherwise ApDung
            // refreshes the partner's state, which now shows the leaver as offline.
            if (!online.ContainsKey(khac))
            {
                capTheoTk.Remove(c.tkA);
                capTheoTk.Remove(c.tkB);
            }
            else
            {
                ApDung(c);
            }
        }

        // Lễ đang dở mà một trong hai rời hẳn game thì huỷ luôn
        if (le != null && le.cap != null && (le.cap.LaA(tk) || string.Equals(le.cap.tkB, tk, StringComparison.OrdinalIgnoreCase)))
            HuyLe("một người đã rời game");
    }

    /// <summary>
    /// Reads memory only, so it returns null for an account whose bond is not cached.
    /// </summary>
    public static KdCap CapCua(string tk)
        => !string.IsNullOrEmpty(tk) && capTheoTk.TryGetValue(tk, out var c) ? c : null;

    /// <summary>Tên nhân vật này có phải người ấy của chủ tài khoản không.</summary>
    public static bool LaNguoiAy(string tkChu, string tenNhanVat)
    {
        // Compares the given character name with the partner's stored name, exactly, with case
        // counted.
        var c = CapCua(tkChu);
        return c != null && !string.IsNullOrEmpty(tenNhanVat) && c.TenKia(tkChu) == tenNhanVat;
    }

    /// <summary>
    /// Tên chủ kèm tên người ấy ("A & B"), chưa gắn bó thì chỉ tên chủ.
    /// </summary>
    public static string TenBienToAm(string tkChu, string tenChu)
    {
        // Gives "owner & partner" for a bonded owner; for example "An" with partner "Binh" becomes
        // "An & Binh".
        var c = CapCua(tkChu);
        return c == null ? tenChu : tenChu + " & " + c.TenKia(tkChu);
    }

    /// <summary>Tóm tắt sợi chỉ cho hồ sơ, chưa gắn bó thì chuỗi rỗng.</summary>
    public static string MoTaHoSo(string tk)
    {
        var c = CapCua(tk);
        // For an offline account it reads the record straight from the database without caching
        // it, so the profile still shows the bond.
        if (c == null && !string.IsNullOrEmpty(tk)) c = Db?.KdDocCapCua(tk);
        return c == null
            ? ""
            : L.S("đang {0} với {1} · {2} ngày",
                c.loai == 2 ? L.S("kết Tri Kỷ") : L.S("kết duyên"), c.TenKia(tk), c.ngayBenNhau);
    }

    private void Update()
    {
        // Both tick times start at 0, so the first frame runs both ticks at once. After that the
        // one-second and sixty-second ticks run on the unscaled clock, and the ceremony step runs
        // on every frame.
        float now = Time.unscaledTime;
        if (now >= nhip1s) { nhip1s = now + 1f; Nhip1Giay(); }
        if (now >= nhip60s) { nhip60s = now + 60f; Nhip60Giay(); }
        NhipLe();
    }

    // ---------------------------------------------------------------
    // Cho tay / dẫn theo
    // ---------------------------------------------------------------

    private static void ApDung(KdCap c)
    {
        // Skips an account that is offline. Each online side gets the partner's name, bond type,
        // day count and ceremony flag.
        foreach (string tk in new[] { c.tkA, c.tkB })
        {
            if (!online.TryGetValue(tk, out var p) || p == null) continue;
            p.kdNguoiAy.Value = c.TenKia(tk);
            p.kdLoai.Value = c.loai;
            p.kdNgay.Value = c.ngayBenNhau;
            p.kdDaLe.Value = c.daLe;
            // Rớt mốc thì danh hiệu đôi tắt theo luôn, không để lơ lửng ở mốc thấp
            if (KetDuyenConfig.Moc(c.ngayBenNhau) < KetDuyenConfig.MOC_DANH_HIEU) p.kdDeoDanhHieu.Value = false;
            // The partner-online flag is recomputed from the online table, which is why KhiRoiGame
            // calls this after removing the leaver.
            p.kdNguoiAyOnline.Value = online.ContainsKey(c.TkKia(tk));
        }
    }

    /// <summary>
    /// Resets every synced kd field to its unbonded value. ChiaTayThat uses it once a bond is gone.
    /// </summary>
    private static void XoaTrangThai(PlayerStats p)
    {
        if (p == null) return;
        p.kdNguoiAy.Value = "";
        p.kdLoai.Value = 0;
        p.kdNgay.Value = 0;
        p.kdDaLe.Value = false;
        p.kdDeoDanhHieu.Value = false;
        p.kdMapNguoiAy.Value = "";
        p.kdNguoiAyOnline.Value = false;
        p.kdTheoSau.Value = "";
        p.kdKieuTheo.Value = 0;
    }

    /// <summary>Ngày bên nhau — chỉ tăng khi CẢ HAI vào ít nhất 1 lần/ngày.</summary>
    private static void CapNhatNgay(KdCap c)
    {
        // Stamps today's visit for each partner who is online, then counts the day once, when both
        // visit dates equal today. For example, if A logged in this morning and B logs in tonight,
        // the count goes from 4 to 5 and ngayTinh becomes today, so later calls today change
        // nothing.
        string hn = KetDuyenConfig.HomNay();

        if (online.ContainsKey(c.tkA) && c.ngayVaoA != hn) { c.ngayVaoA = hn; c.ban = true; }
        if (online.ContainsKey(c.tkB) && c.ngayVaoB != hn) { c.ngayVaoB = hn; c.ban = true; }

        if (c.ngayVaoA == hn && c.ngayVaoB == hn && c.ngayTinh != hn)
        {
            // The milestone is taken before and after the increment. KhiLenMoc runs only when the
            // index rises, and so at most once per crossing.
            int truoc = KetDuyenConfig.Moc(c.ngayBenNhau);
            c.ngayBenNhau++;
            c.ngayTinh = hn;
            c.ban = true;

            int sau = KetDuyenConfig.Moc(c.ngayBenNhau);
            if (sau > truoc) KhiLenMoc(c, sau);
        }
    }

    /// <summary>
    /// Tells each online partner the new milestone name and plays effect 4. From milestone 3 upward
    /// the crossing is also announced to the whole world.
    /// </summary>
    private static void KhiLenMoc(KdCap c, int moc)
    {
        string ten = KetDuyenConfig.TenMoc(c.loai, moc);

        foreach (string tk in new[] { c.tkA, c.tkB })
            if (online.TryGetValue(tk, out var p) && p != null)
            {
                Bao(p, L.S("Sợi chỉ của hai bạn đã thành {0}!", ten));
                p.RpcKdHieuUng(4, c.TenKia(tk));
            }

        if (moc >= 3)
            LoaThe(L.S("{0} và {1} đã bên nhau {2} ngày — sợi chỉ thành {3}!", c.tenA, c.tenB, c.ngayBenNhau, ten));
    }

    // ---------------------------------------------------------------
    // Nhịp thời gian
    // ---------------------------------------------------------------

    private float nhip1s, nhip60s;

    private static void Nhip1Giay()
    {
        // Vị trí người ấy cho các máy đang ở chung map, để vẽ sợi chỉ
        foreach (var kv in online)
        {
            // For each online bonded player, it copies the partner's scene name, position and
            // online flag into synced fields, so the client can draw the thread.
            var p = kv.Value;
            if (p == null) continue;
            var c = CapCua(kv.Key);
            if (c == null) continue;

            if (online.TryGetValue(c.TkKia(kv.Key), out var okia) && okia != null)
            {
                string map = okia.gameObject.scene.name;
                if (p.kdMapNguoiAy.Value != map) p.kdMapNguoiAy.Value = map;
                Vector2 vt = okia.transform.position;
                // The position is resent only after it moves more than 0.2 units, since 0.2
                // squared is the 0.04 threshold. This avoids sending small jitter.
                if ((p.kdViTriNguoiAy.Value - vt).sqrMagnitude > 0.04f) p.kdViTriNguoiAy.Value = vt;
                if (!p.kdNguoiAyOnline.Value) p.kdNguoiAyOnline.Value = true;
            }
            else if (p.kdNguoiAyOnline.Value)
                p.kdNguoiAyOnline.Value = false;
        }

        // Người dẫn theo — phải vẫn online, vẫn ở map hợp lệ, vẫn trong thời gian nếu đi chung
        tam.Clear();
        // Keys are copied first, because ending a link removes it from diTheo during the loop.
        tam.AddRange(diTheo.Keys);
        foreach (string tkTheo in tam)
        {
            var d = diTheo[tkTheo];
            // A link ends when either side is offline, when a timed carry has run out (het above 0
            // and passed), or when the leader is in a map where teleporting is not allowed.
            if (!online.TryGetValue(tkTheo, out var p) || !online.TryGetValue(d.tkDan, out var dan)
                || p == null || dan == null)
            {
                KetThucDiTheoCua(tkTheo, bao: true);
                continue;
            }
            if (d.het > 0 && Time.unscaledTime > d.het)
            {
                KetThucDiTheoCua(tkTheo, bao: true);
                continue;
            }
            string map = dan.gameObject.scene.name;
            if (p.gameObject.scene.name != map)
            {
                // Người dẫn bước vào nơi cấm dịch chuyển — cắt dây luôn
                if (KetDuyenConfig.MAP_CAM.Contains(map))
                {
                    KetThucDiTheoCua(tkTheo, bao: true);
                    continue;
                }
                // A follower left in another scene is moved into the leader's scene, 0.6 units to
                // the leader's left. The scene check comes first, so this happens only on a scene
                // mismatch.
                DuaToi(p, map, dan.transform.position + new Vector3(-0.6f, 0, 0));
            }
        }

        // Lời ngỏ và lời mời hết hạn
        float bay = Time.unscaledTime;
        // Proposals and walk invites past their expiry are dropped here, so they last at most
        // about one second longer than their deadline.
        XoaHetHan(loiMoi, x => x.het < bay);
        XoaHetHan(moiDiCung, x => x.het < bay);
    }

    /// <summary>
    /// Collects the expired keys in tam and then removes them, because a Dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private static void XoaHetHan<T>(Dictionary<string, T> d, Func<T, bool> het)
    {
        tam.Clear();
        foreach (var kv in d) if (het(kv.Value)) tam.Add(kv.Key);
        foreach (var k in tam) d.Remove(k);
    }

    private static void Nhip60Giay()
    {
        // Xét ngày theo từng sợi chỉ, một lần cho cả cặp
        var daXet = new HashSet<KdCap>();
        // Every couple sits under two keys, so daXet makes sure each KdCap is handled once.
        tam.Clear();
        tam.AddRange(capTheoTk.Keys);
        // The loop runs over an array copy. ChiaTayThat removes keys from capTheoTk and clears
        // tam, which would otherwise break this enumeration.
        foreach (string tk in tam.ToArray())
        {
            if (!capTheoTk.TryGetValue(tk, out var c) || !daXet.Add(c)) continue;
            // A bond removed by an overdue breakup is skipped for the rest of the tick.
            if (XuLyChiaTayDenHan(c)) continue;
            int cuRg = c.ngayBenNhau;
            CapNhatNgay(c);
            // The partners are updated only when the day count actually changed.
            if (c.ngayBenNhau != cuRg) ApDung(c);

            // Thất Tịch: đi cùng nhau = 1 góp/phút, ngồi cạnh nhau ở Đất Kỷ Niệm = 1 góp/phút
            if (ThatTichDangChay() && online.TryGetValue(c.tkA, out var pa) && online.TryGetValue(c.tkB, out var pb)
                && pa != null && pb != null)
            {
                // During the event, a couple with both partners online gives 1 per minute while
                // one is following the other. It gives LONG_TO_AM_MOI_PHUT more while both stand
                // within TAM_TO_AM of each other in the memory-land scene. Both sums are capped by
                // GopLong.
                if ((diTheo.TryGetValue(c.tkA, out var d1) && d1.tkDan == c.tkB)
                    || (diTheo.TryGetValue(c.tkB, out var d2) && d2.tkDan == c.tkA))
                    GopLong(c, 1);
                if (pa.gameObject.scene.name == "DatKyNiem"
                    && pb.gameObject.scene.name == "DatKyNiem"
                    && Vector2.Distance(pa.transform.position, pb.transform.position) <= KetDuyenConfig.TAM_TO_AM)
                    GopLong(c, KetDuyenConfig.LONG_TO_AM_MOI_PHUT);
            }

            // Each couple's record and contribution cache are written at most once a minute here.
            // The event totals follow once, after the loop.
            if (c.ban) Db?.KdGhi(c);
            GhiGopThatTich(c);
        }

        GhiThatTich();
    }

    // ===============================================================
    // II.  NGỎ LỜI
    // ===============================================================

    /// <param name="loai">1 = Kết Duyên (một nam một nữ); 2 = Tri Kỷ</param>
    /// <param name="nhan">0 = nhẫn bạc; 1 = nhẫn ngọc</param>
    public static void CauHon(PlayerStats p, string tenDich, byte loai, byte nhan)
    {
        // Checks run in this order: bond type, the sender's bond, the target online and nearby,
        // the target free and not already proposed to, the ring owned, the daily limit, the
        // breakup cool-off for both, and gender for type 1. Any failure stops the proposal, and
        // the ring is not taken yet.
        string tk = Tk(p);
        if (string.IsNullOrEmpty(tk) || Db == null) return;
        DamBaoCo();

        // Only 1 (bond) and 2 (close friend) are accepted. Other values are dropped without a
        // message.
        if (loai != 1 && loai != 2) return;

        if (CapCua(tk) != null) { Bao(p, L.S("Bạn đang gắn bó với một người rồi.")); return; }

        // The target is found by character name among online players, and the sender cannot target
        // themselves.
        var pfm = PlayerFriendManager.FindOnlinePlayer(tenDich);
        var ps = pfm != null ? pfm.GetComponent<PlayerStats>() : null;
        if (ps == null || ps == p || string.IsNullOrEmpty(Tk(ps)))
        { Bao(p, L.S("{0} không còn online.", tenDich)); return; }

        if (ps.gameObject.scene != p.gameObject.scene
            || Vector2.Distance(ps.transform.position, p.transform.position) > KetDuyenConfig.TAM_CAU_HON)
        { Bao(p, L.S("Hãy đứng thật gần {0} rồi hãy ngỏ lời.", tenDich)); return; }

        if (CapCua(Tk(ps)) != null) { Bao(p, L.S("{0} đang gắn bó với người khác rồi.", tenDich)); return; }
        if (loiMoi.ContainsKey(Tk(ps))) { Bao(p, L.S("{0} đang được người khác ngỏ lời, chờ chút nhé.", tenDich)); return; }

        string tenNhan = TenNhan(nhan);
        if (string.IsNullOrEmpty(tenNhan) || p.ServerCountItem(tenNhan) <= 0)
        { Bao(p, L.S("Bạn chưa có {0}. Mua ở Ông Tơ (quảng trường Đất Kỷ Niệm) nhé.", string.IsNullOrEmpty(tenNhan) ? L.S("nhẫn") : tenNhan)); return; }

        string hn = KetDuyenConfig.HomNay();
        // The count from a previous day reads as 0. For example, ("yesterday", 3) gives soHom 0,
        // so today's first proposal stores (today, 1).
        int soHom = soLanCau.TryGetValue(tk, out var kv) && kv.Key == hn ? kv.Value : 0;
        if (soHom >= KetDuyenConfig.SO_LAN_CAU_HON_MOI_NGAY)
        { Bao(p, L.S("Hôm nay bạn đã ngỏ lời {0} lần rồi, mai thử lại nhé.", soHom)); return; }

        // Người mới chia tay phải chờ
        foreach (string aiDo in new[] { tk, Tk(ps) })
        {
            // Both sides are checked. MinValue means no breakup is on record, and any breakup
            // fewer than NGAY_CHO_SAU_CHIA_TAY days ago blocks the proposal.
            var lanChia = Db.KdLanChiaTayCuoi(aiDo);
            if (lanChia != DateTime.MinValue
                && (DateTime.Now - lanChia).TotalDays < KetDuyenConfig.NGAY_CHO_SAU_CHIA_TAY)
            {
                Bao(p, aiDo == tk
                    ? L.S("Bạn vừa chia tay chưa đủ {0} ngày.", KetDuyenConfig.NGAY_CHO_SAU_CHIA_TAY)
                    : L.S("{0} vừa chia tay chưa đủ {1} ngày.", tenDich, KetDuyenConfig.NGAY_CHO_SAU_CHIA_TAY));
                return;
            }
        }

        // Kết Duyên là quan hệ nam-nữ; hai người cùng phái thì chỉ có Tri Kỷ
        if (loai == 1)
        {
            int gt1 = Db.KdGioiTinh(tk), gt2 = Db.KdGioiTinh(Tk(ps));
            // An unknown gender (below 0) or two equal genders refuses type 1. Type 2 skips this
            // check.
            if (gt1 < 0 || gt2 < 0 || gt1 == gt2)
            { Bao(p, L.S("Kết Duyên dành cho một nam một nữ. Hai bạn có thể kết Tri Kỷ.")); return; }
        }

        // The daily count goes up only after every check has passed.
        soLanCau[tk] = new KeyValuePair<string, int>(hn, soHom + 1);
        // The proposal is stored under the target and expires after GIAY_CHO_TRA_LOI seconds.
        // Nhip1Giay drops it once expired.
        loiMoi[Tk(ps)] = new LoiMoi { tkGui = tk, loai = loai, nhan = nhan, het = Time.unscaledTime + KetDuyenConfig.GIAY_CHO_TRA_LOI };

        ps.TargetKdLoiMoi(ps.Owner, p.playerName.Value, loai, nhan);
        Bao(p, L.S("Đã ngỏ lời với {0}, chờ người ấy trả lời…", tenDich));
    }

    /// <summary>
    /// Maps 1 to the jade ring item and any other value to the silver ring item. It returns the
    /// item's display name, or an empty string if the item is missing.
    /// </summary>
    public static string TenNhan(byte nhan)
    {
        var d = ItemData.FindItem(nhan == 1 ? "Nhan_Ngoc" : "Nhan_Bac");
        return d != null ? d.itemName : "";
    }

    public static void TraLoi(PlayerStats p, bool dongY)
    {
        string tk = Tk(p);
        // The proposal is removed before any further check, so each proposal can be answered only
        // once.
        if (!loiMoi.TryGetValue(tk, out var m)) { Bao(p, L.S("Lời ngỏ đã hết hạn.")); return; }
        loiMoi.Remove(tk);

        if (!online.TryGetValue(m.tkGui, out var nguoiNgo) || nguoiNgo == null)
        { Bao(p, L.S("Người ấy đã rời game.")); return; }

        if (!dongY)
        {
            // Không nhận → nhẫn vẫn còn nguyên
            Bao(nguoiNgo, L.S("{0} đã từ chối. Nhẫn vẫn còn nguyên trong ba lô của bạn.", p.playerName.Value));
            return;
        }

        // If either side has bonded with someone since the proposal, the acceptance ends without a
        // message.
        if (CapCua(tk) != null || CapCua(m.tkGui) != null) return;

        // Acceptance needs the two within 7 units in the same scene, which is separate from the
        // proposal range.
        if (nguoiNgo.gameObject.scene != p.gameObject.scene
            || Vector2.Distance(nguoiNgo.transform.position, p.transform.position) > 7f)
        {
            Bao(p, L.S("Hai bạn phải đứng cạnh nhau.")); Bao(nguoiNgo, L.S("Hai bạn phải đứng cạnh nhau.")); return;
        }

        string tenNhan = TenNhan(m.nhan);
        // The ring is taken from the proposer only now. A refusal or an earlier failure leaves it
        // in their pack.
        if (string.IsNullOrEmpty(tenNhan) || !nguoiNgo.ServerTryConsumeItem(tenNhan, 1))
        { Bao(nguoiNgo, L.S("Không còn nhẫn trong ba lô!")); return; }

        nguoiNgo.TargetRemoveItemFromBackpack(nguoiNgo.Owner, tenNhan, 1);
        nguoiNgo.SaveToDatabase();

        string hn = KetDuyenConfig.HomNay();
        // The account that sorts first, comparing ordinally without case, becomes A. For example,
        // "an" and "Binh" give tkA "an", whoever proposed.
        bool nguoiNgoLaA = string.Compare(m.tkGui, tk, StringComparison.OrdinalIgnoreCase) < 0;

        var cap = new KdCap
        {
            tkA = nguoiNgoLaA ? m.tkGui : tk,
            tkB = nguoiNgoLaA ? tk : m.tkGui,
            tenA = nguoiNgoLaA ? nguoiNgo.playerName.Value : p.playerName.Value,
            tenB = nguoiNgoLaA ? p.playerName.Value : nguoiNgo.playerName.Value,
            loai = m.loai,
            ngayBenNhau = 0,
            ngayVaoA = hn, ngayVaoB = hn, ngayTinh = hn,
            ngayKet = DateTime.Now,
        };
        // The record is inserted before anything goes into memory. An id of 0 or less counts as
        // failure, and the ring is put back into the proposer's pack.
        cap.id = Db.KdThem(cap);
        if (cap.id <= 0)
        {
            var dn = ItemData.FindItem(m.nhan == 1 ? "Nhan_Ngoc" : "Nhan_Bac");
            int tra = dn != null ? nguoiNgo.ServerAddItem(dn, 1) : 0;
            if (tra > 0) { nguoiNgo.TargetAddItemToBackpack(nguoiNgo.Owner, dn, tra); nguoiNgo.SaveToDatabase(); }
            Bao(nguoiNgo, L.S("Máy chủ đang bận, thử lại sau!")); return;
        }

        // The new bond is cached under both accounts, just as a loaded one is in KhiDangNhap.
        capTheoTk[cap.tkA] = cap;
        capTheoTk[cap.tkB] = cap;

        p.kdLaNu.Value = Db.KdGioiTinh(tk) == (int)GioiTinhNhanVat.NuGioi;
        nguoiNgo.kdLaNu.Value = Db.KdGioiTinh(m.tkGui) == (int)GioiTinhNhanVat.NuGioi;

        ApDung(cap);
        nguoiNgo.RpcKdHieuUng(0, p.playerName.Value);
        p.RpcKdHieuUng(0, nguoiNgo.playerName.Value);

        string tenCap = cap.loai == 2 ? L.S("kết Tri Kỷ") : L.S("kết duyên");
        Bao(nguoiNgo, L.S("Sợi chỉ đã buộc! Bạn và {0} đã {1}.", p.playerName.Value, tenCap));
        Bao(p, L.S("Sợi chỉ đã buộc! Bạn và {0} đã {1}.", nguoiNgo.playerName.Value, tenCap));
        // Only a jade-ring bond is announced to the whole world.
        if (m.nhan == 1)
            LoaThe(L.S("{0} vừa trao Nhẫn Ngọc Uyên Ương cho {1} — hai người đã {2}!", nguoiNgo.playerName.Value, p.playerName.Value, tenCap));
    }

    // ===============================================================
    // III.  GIẬT CHỈ / DẪN THEO
    // ===============================================================

    private static bool Cho(Dictionary<string, float> d, string tk, float giay, PlayerStats p)
    {
        // A shared cooldown check. While a cooldown is running it reports the seconds left,
        // rounded up, and returns false. For example, with the expiry at 100.2 and the time now
        // 97, the player is told 4. Otherwise it stamps a new expiry and returns true.
        float bay = Time.unscaledTime;
        if (d.TryGetValue(tk, out var het) && bay < het)
        { Bao(p, L.S("Chờ {0} giây nữa nhé.", Mathf.CeilToInt(het - bay))); return false; }
        d[tk] = bay + giay;
        return true;
    }

    /// <summary>
    /// Returns the partner's online PlayerStats and outputs the bond. A null return means a refusal
    /// has already been sent to the player.
    /// </summary>
    private static PlayerStats NguoiAyOnline(PlayerStats p, out KdCap c)
    {
        c = CapCua(Tk(p));
        if (c == null) { Bao(p, L.S("Bạn chưa kết duyên với ai.")); return null; }
        if (!online.TryGetValue(c.TkKia(Tk(p)), out var o) || o == null)
        { Bao(p, L.S("{0} đang không online.", c.TenKia(Tk(p)))); return null; }
        return o;
    }

    public static void GiatChi(PlayerStats p)
    {
        // The cooldown is checked last, so a player without an online partner does not use it up.
        // A successful pull plays effect 1 and adds LONG_GIAT_CHI to the bridge.
        var ps = NguoiAyOnline(p, out var c); if (ps == null || !Cho(choGiat, Tk(p), KetDuyenConfig.GIAY_CHO_GIAT_CHI, p)) return;
        ps.RpcKdHieuUng(1, p.playerName.Value);
        // A text message is added only when the partner is in another scene, where they cannot see
        // the effect.
        if (ps.gameObject.scene != p.gameObject.scene)
            Bao(ps, L.S("{0} vừa giật nhẹ sợi chỉ của hai bạn.", p.playerName.Value));
        GopLong(c, KetDuyenConfig.LONG_GIAT_CHI);
    }

    public static void DichChuyen(PlayerStats p)
    {
        var ps = NguoiAyOnline(p, out var c); if (ps == null) return;
        // Teleporting needs the MOC_DICH_CHUYEN milestone. It is refused when either map is
        // off-limits, when the player is imprisoned, or during a football match.
        if (KetDuyenConfig.Moc(c.ngayBenNhau) < KetDuyenConfig.MOC_DICH_CHUYEN)
        { Bao(p, L.S("Bên nhau đủ {0} ngày mới dịch chuyển tới người ấy được.", KetDuyenConfig.MOC_NGAY[KetDuyenConfig.MOC_DICH_CHUYEN])); return; }

        string map = ps.gameObject.scene.name;
        if (KetDuyenConfig.MAP_CAM.Contains(map)) { Bao(p, L.S("Người ấy đang ở nơi không dịch chuyển tới được.")); return; }
        if (KetDuyenConfig.MAP_CAM.Contains(p.gameObject.scene.name) || p.isImprisoned.Value)
        { Bao(p, L.S("Bạn không rời chỗ này được.")); return; }

        var pf = p.GetComponent<PlayerFootball>();
        if (pf != null && pf.pitchIndex.Value >= 0) { Bao(p, L.S("Bạn đang thi đấu!")); return; }

        // The cooldown is stamped only after every other check has passed, so a refused teleport
        // costs nothing.
        if (!Cho(choDichChuyen, Tk(p), KetDuyenConfig.GIAY_CHO_DICH_CHUYEN, p)) return;

        // Tự dịch chuyển thì thôi đi theo người khác
        KetThucDiTheoCua(Tk(p), bao: true);
        // Ends the player's own following first, then lands them 0.7 units to the right of the
        // partner.
        DuaToi(p, map, ps.transform.position + new Vector3(0.7f, 0, 0));
        ps.RpcKdHieuUng(1, p.playerName.Value);
    }

    public static void DeoDanhHieu(PlayerStats p, bool deo)
    {
        var c = CapCua(Tk(p)); if (c == null) return;
        // Taking the title off is always allowed. Putting it on needs the MOC_DANH_HIEU milestone,
        // and ApDung removes it again if the bond drops below that milestone.
        if (deo && KetDuyenConfig.Moc(c.ngayBenNhau) < KetDuyenConfig.MOC_DANH_HIEU)
        { Bao(p, L.S("Bên nhau đủ {0} ngày mới có danh hiệu đôi.", KetDuyenConfig.MOC_NGAY[KetDuyenConfig.MOC_DANH_HIEU])); return; }
        p.kdDeoDanhHieu.Value = deo;
    }

    public static void HanhDong(PlayerStats p, byte loai)
    {
        var ps = NguoiAyOnline(p, out var c); if (ps == null) return;
        if (ps.gameObject.scene != p.gameObject.scene
            || Vector2.Distance(ps.transform.position, p.transform.position) > KetDuyenConfig.TAM_HANH_DONG)
        { Bao(p, L.S("Phải đứng gần {0} mới làm được.", ps.playerName.Value)); return; }
        // Range is checked before the cooldown, but the cooldown is stamped before the switch. An
        // action code the switch does not list therefore still costs a cooldown.
        if (!Cho(choHanhDong, Tk(p), KetDuyenConfig.GIAY_CHO_HANH_DONG, p)) return;

        // Hug and the HD_HON_GIO action act at once, with effect codes 2 and 3 and a bridge
        // contribution. Hand-holding and carrying only send an invite, which TraLoiDiCung
        // completes.
        switch (loai)
        {
            case KetDuyenConfig.HD_OM:
                ps.RpcKdHieuUng(2, p.playerName.Value);
                GopLong(c, KetDuyenConfig.LONG_OM);
                break;
            case KetDuyenConfig.HD_HON_GIO:
                ps.RpcKdHieuUng(3, p.playerName.Value);
                GopLong(c, KetDuyenConfig.LONG_HON_GIO);
                break;
            case KetDuyenConfig.HD_NAM_TAY:
            case KetDuyenConfig.HD_CONG:
                if (KetDuyenConfig.MAP_CAM.Contains(p.gameObject.scene.name)) { Bao(p, L.S("Ở đây không dắt tay được.")); return; }
                // The invite lasts 20 seconds and is stored under the partner's account, replacing
                // any earlier invite to them.
                moiDiCung[Tk(ps)] = new MoiDiCung
                {
                    tkMoi = Tk(p),
                    kieu = loai,
                    het = Time.unscaledTime + 20f
                };
                ps.TargetKdMoiDiCung(ps.Owner, p.playerName.Value, loai);
                Bao(p, L.S("Đã mời {0}, chờ người ấy đồng ý…", ps.playerName.Value));
                break;
        }
    }

    public static void TraLoiDiCung(PlayerStats p, bool dongY)
    {
        string tk = Tk(p);
        // An invite that is missing or already expired is ignored without a message, and it is
        // removed before use.
        if (!moiDiCung.TryGetValue(tk, out var m)) return;
        moiDiCung.Remove(tk);
        if (!online.TryGetValue(m.tkMoi, out var nguoiMoi) || nguoiMoi == null) return;

        if (!dongY) { Bao(nguoiMoi, L.S("{0} chưa muốn đi cùng lúc này.", p.playerName.Value)); return; }

        // Both players' existing follow links are ended first, so the inviter is not left
        // following someone while leading.
        KetThucDiTheoCua(tk, bao: false);
        KetThucDiTheoCua(m.tkMoi, bao: false);

        // The accepting player follows the inviter. Only a carry gets a deadline (GIAY_CONG
        // seconds), and hand-holding stays open until it is released.
        diTheo[tk] = new DiTheo
        {
            tkDan = m.tkMoi,
            kieu = m.kieu,
            het = m.kieu == KetDuyenConfig.HD_CONG ? Time.unscaledTime + KetDuyenConfig.GIAY_CONG : 0
        };
        p.kdTheoSau.Value = nguoiMoi.playerName.Value;
        p.kdKieuTheo.Value = m.kieu;
    }

    /// <summary>
    /// Ends the player's own following, then drops everyone who is following them.
    /// </summary>
    public static void BuongTay(PlayerStats p)
    {
        string tk = Tk(p);
        KetThucDiTheoCua(tk, true);
        // và bỏ dẫn tất cả mọi người đang đi theo mình
        tam.Clear();
        foreach (var kv in diTheo) if (string.Equals(kv.Value.tkDan, tk, StringComparison.OrdinalIgnoreCase)) tam.Add(kv.Key);
        foreach (var k in tam) KetThucDiTheoCua(k, true);
    }

    /// <summary>
    /// Removes one follow link and clears the follower's synced follow fields if the follower is
    /// online. The bao argument does not change what this method does.
    /// </summary>
    private static void KetThucDiTheoCua(string tkTheo, bool bao)
    {
        if (!diTheo.TryGetValue(tkTheo, out _)) return;
        diTheo.Remove(tkTheo);
        if (online.TryGetValue(tkTheo, out var p) && p != null)
        {
            p.kdTheoSau.Value = "";
            p.kdKieuTheo.Value = 0;
        }
    }

    // ===============================================================
    // IV.  TỪ BIỆT
    // ===============================================================

    public static void ChiaTay(PlayerStats p, byte kieu)
    {
        // kieu 0 asks the partner, 3 accepts a request, 1 files a paid one-sided request, 2
        // withdraws it, and 4 dissolves the bond when the partner has been absent for
        // NGAY_VANG_MAT_TU_CHIA days or more.
        string tk = Tk(p);
        var c = CapCua(tk); if (c == null) return;
        string tkKia = c.TkKia(tk);

        switch (kieu)
        {
            case 0:
                if (!online.TryGetValue(tkKia, out var kia) || kia == null)
                { Bao(p, L.S("Người ấy phải online để cùng đồng ý.")); return; }
                // The request is stored under the partner's account and lasts 60 seconds. The
                // partner's acceptance arrives as kieu 3.
                hoiChiaTay[tkKia] = Time.unscaledTime + 60f;
                kia.TargetKdHoiChiaTay(kia.Owner, p.playerName.Value);
                Bao(p, L.S("Đã gửi lời, chờ {0} trả lời.", c.TenKia(tk)));
                break;

            case 3:
                // Only a request still inside its 60-second window, stored under this player's own
                // account, can be accepted.
                if (!hoiChiaTay.TryGetValue(tk, out var het) || Time.unscaledTime > het)
                { Bao(p, L.S("Lời xin đã hết hạn.")); return; }
                hoiChiaTay.Remove(tk);
                ChiaTayThat(c, L.S("Hai bạn đã cùng đồng ý chia tay."));
                break;

            case 1:
                // One request at a time. The fee is taken and saved before the request is
                // recorded, and the partner is told by mail even if offline.
                if (!string.IsNullOrEmpty(c.xinChiaTay)) { Bao(p, L.S("Đã có đơn chia tay đang chờ.")); return; }
                if (p.coins.Value < KetDuyenConfig.PHI_CHIA_TAY_MOT_PHIA)
                { Bao(p, L.S("Không đủ xu! Cần {0:N0} xu.", KetDuyenConfig.PHI_CHIA_TAY_MOT_PHIA)); return; }
                p.SpendCoins(KetDuyenConfig.PHI_CHIA_TAY_MOT_PHIA);
                p.SaveToDatabase();
                c.xinChiaTay = tk;
                c.ngayXin = DateTime.Now;
                c.ban = true;
                Db?.KdGhi(c);
                GuiThu(tkKia, L.S("Đơn chia tay"), L.S("{0} đã gửi đơn chia tay. Sau {1} ngày sợi chỉ sẽ được gỡ, trừ khi người ấy rút đơn.", c.TenCua(tk), KetDuyenConfig.NGAY_CHO_CHIA_TAY_MOT_PHIA));
                Bao(p, L.S("Đã gửi đơn. Sau {0} ngày sợi chỉ sẽ được gỡ, bạn vẫn rút đơn được trong thời gian này.", KetDuyenConfig.NGAY_CHO_CHIA_TAY_MOT_PHIA));
                break;

            case 2:
                // Only the player who filed the request can withdraw it. Anyone else is ignored
                // without a message.
                if (!string.Equals(c.xinChiaTay, tk, StringComparison.OrdinalIgnoreCase)) return;
                c.xinChiaTay = "";
                c.ban = true;
                Db?.KdGhi(c);
                GuiThu(tkKia, L.S("Đơn chia tay đã rút"), L.S("{0} đã rút đơn chia tay.", c.TenCua(tk)));
                Bao(p, L.S("Đã rút đơn chia tay."));
                break;

            // The partner's last visit date string is parsed. A value that does not parse counts
            // as not absent long enough.
            case 4:
                // Người ấy vắng quá 30 ngày thì được tự gỡ sợi chỉ
                if (!DateTime.TryParse(c.LaA(tkKia) ? c.ngayVaoA : c.ngayVaoB, out var lanVaoKia)
                    || (DateTime.Now - lanVaoKia).TotalDays < KetDuyenConfig.NGAY_VANG_MAT_TU_CHIA)
                {
                    Bao(p, L.S("Người ấy chưa vắng quá {0} ngày.", KetDuyenConfig.NGAY_VANG_MAT_TU_CHIA));
                    return;
                }
                ChiaTayThat(c, L.S("Sợi chỉ đã được gỡ vì người ấy vắng mặt quá lâu."));
                break;
        }
    }

    /// <summary>Đơn chia tay đủ 3 ngày thì gỡ sợi chỉ.</summary>
    private static bool XuLyChiaTayDenHan(KdCap c)
    {
        // Returns true only when the bond was actually dissolved here, so callers stop handling
        // that couple.
        if (string.IsNullOrEmpty(c.xinChiaTay) || c.ngayXin == DateTime.MinValue) return false;
        // For example, with NGAY_CHO_CHIA_TAY_MOT_PHIA set to 3, a request filed 2.9 days ago
        // stays pending and one filed 3.0 days ago is carried out.
        if ((DateTime.Now - c.ngayXin).TotalDays < KetDuyenConfig.NGAY_CHO_CHIA_TAY_MOT_PHIA) return false;
        ChiaTayThat(c, L.S("Đơn chia tay đã đủ {0} ngày, sợi chỉ đã được gỡ.", 3));
        return true;
    }

    /// <summary>
    /// Dissolves a bond. Steps: record it in the database, remove it from memory, return each
    /// side's home items, release both players' follow links, clear their synced state, mail both,
    /// stop the ceremony if it is theirs, and drop their queued bookings.
    /// </summary>
    private static void ChiaTayThat(KdCap c, string lyDo)
    {
        Db?.KdChiaTay(c.id);
        capTheoTk.Remove(c.tkA);
        capTheoTk.Remove(c.tkB);

        // Trả lại đồ Tổ Ấm cho mỗi người
        try
        {
            // Home items are returned in both directions. A failure is logged, and the rest of the
            // breakup still goes ahead.
            DatKyNiemServer.TraDoNguoiAy(c.tkA, c.tkB);
            DatKyNiemServer.TraDoNguoiAy(c.tkB, c.tkA);
        }
        catch (Exception e) { Debug.LogError("[Kết Duyên] Trả đồ Tổ Ấm: " + e); }

        foreach (string tk in new[] { c.tkA, c.tkB })
        {
            BuongTayTheoTk(tk);
            if (online.TryGetValue(tk, out var p) && p != null)
            {
                XoaTrangThai(p);
                Bao(p, lyDo);
            }
            GuiThu(tk, L.S("Sợi chỉ đã gỡ"), lyDo + " " + L.S("Bạn có thể ngỏ lời với người mới sau {0} ngày.", 7));
        }

        if (le != null && le.cap == c) HuyLe("cặp đôi đã chia tay");

        // Bỏ các lễ đang chờ của cặp vừa gỡ
        lechCho.RemoveAll(x => x.cap == c);
    }

    private static void BuongTayTheoTk(string tk)
    {
        KetThucDiTheoCua(tk, false);
        tam.Clear();
        foreach (var kv in diTheo) if (string.Equals(kv.Value.tkDan, tk, StringComparison.OrdinalIgnoreCase)) tam.Add(kv.Key);
        foreach (var k in tam) KetThucDiTheoCua(k, false);
    }

    // ===============================================================
    // V.  CỬA HÀNG (Ông Tơ ở Đất Kỷ Niệm)
    // ===============================================================

    private static bool GanOngTo(PlayerStats p, float tam)
    {
        // Looks for the matchmaker NPC in the player's current scene. The tam parameter here is
        // the allowed distance, not the scratch list field.
        var ot = NPC_OngTo.TimTrongScene(p.gameObject.scene);
        if (ot == null || Vector2.Distance(ot.transform.position, p.transform.position) > tam)
        { Bao(p, L.S("Lại gần Ông Tơ ở quảng trường Đất Kỷ Niệm nhé.")); return false; }
        return true;
    }

    /// <summary>
    /// Shop checks run in this order: near the NPC, item exists, free bag slot, enough currency.
    /// The jade ring (1) costs diamonds and the silver ring costs coins.
    /// </summary>
    public static void MuaNhan(PlayerStats p, byte nhan)
    {
        if (!GanOngTo(p, 5f)) return;

        var data = ItemData.FindItem(nhan == 1 ? "Nhan_Ngoc" : "Nhan_Bac");
        if (data == null) { Bao(p, L.S("Ông Tơ chưa có nhẫn này.")); return; }
        if (!p.ServerHasFreeBagSlot()) { Bao(p, L.S("Balo đầy! Hãy dọn bớt chỗ trống rồi mua lại.")); return; }

        if (nhan == 1)
        {
            if (p.diamonds.Value < KetDuyenConfig.GIA_NHAN_NGOC_KC) { Bao(p, L.S("Không đủ kim cương! Cần {0} KC.", KetDuyenConfig.GIA_NHAN_NGOC_KC)); return; }
        }
        else if (p.coins.Value < KetDuyenConfig.GIA_NHAN_BAC_XU)
        {
            Bao(p, L.S("Không đủ xu! Cần {0:N0} xu.", KetDuyenConfig.GIA_NHAN_BAC_XU)); return;
        }

        // The item is added before any payment. A failed add stops the purchase with nothing
        // spent.
        int got = p.ServerAddItem(data, 1);
        if (got <= 0) { Bao(p, L.S("Balo đầy! Hãy dọn bớt chỗ trống rồi mua lại.")); return; }

        if (nhan == 1) p.SpendDiamonds(KetDuyenConfig.GIA_NHAN_NGOC_KC);
        else p.SpendCoins(KetDuyenConfig.GIA_NHAN_BAC_XU);
        p.SaveToDatabase();

        p.TargetAddItemToBackpack(p.Owner, data, got);
        Bao(p, L.S("Đã mua {0}!", data.itemName));
    }

    // ===============================================================
    // VI.  LỄ SE CHỈ
    // ===============================================================

    public static bool CoLeDangDien => le != null;

    /// <summary>
    /// Needs a bond that has not had its ceremony, both partners within 8 units near the matchmaker
    /// NPC, and no booking for this couple already running or queued.
    /// </summary>
    public static void DatLe(PlayerStats p, byte kieu, bool traKC)
    {
        var c = CapCua(Tk(p));
        if (c == null) { Bao(p, L.S("Phải kết duyên rồi mới làm Lễ Se Chỉ được.")); return; }
        if (c.daLe) { Bao(p, L.S("Hai bạn đã làm lễ rồi.")); return; }
        if (!GanOngTo(p, 4f)) return;

        // Cả hai phải cùng có mặt
        var ps = NguoiAyOnline(p, out _); if (ps == null) return;
        if (ps.gameObject.scene != p.gameObject.scene
            || Vector2.Distance(ps.transform.position, p.transform.position) > 8f)
        { Bao(p, L.S("Cả hai phải cùng đứng cạnh Ông Tơ.")); return; }

        if ((le != null && le.cap == c) || lechCho.Exists(x => x.cap == c))
        { Bao(p, L.S("Hai bạn đã đặt lễ rồi, chờ tới lượt nhé.")); return; }

        // Only kinds 0 and 1 exist. Kind 0 always costs coins; kind 1 costs coins or, with traKC,
        // diamonds.
        if (kieu > 1) return;
        int gia = kieu == 0 ? KetDuyenConfig.LE_AM_CUNG_XU
                : (traKC ? KetDuyenConfig.LE_LINH_DINH_KC : KetDuyenConfig.LE_LINH_DINH_XU);
        // The payer's funds are only checked at booking. The charge is made when the ceremony
        // starts, in BatDauLe, which checks again.
        if (kieu == 1 && traKC ? p.diamonds.Value < gia : p.coins.Value < gia)
        { Bao(p, kieu == 1 && traKC ? L.S("Không đủ kim cương! Cần {0} KC.", gia) : L.S("Không đủ xu! Cần {0:N0} xu.", gia)); return; }

        // Kind 1 starts after GIAY_BAO_TRUOC_LINH_DINH seconds of advance notice, and kind 0 may
        // start on the next frame.
        float batDau = Time.unscaledTime + (kieu == 1 ? KetDuyenConfig.GIAY_BAO_TRUOC_LINH_DINH : 0);

        lechCho.Add(new LeDat
        {
            cap = c,
            kieu = kieu,
            traKC = kieu == 1 && traKC,
            tkTra = Tk(p),
            batDau = batDau,
        });

        if (kieu == 1)
            LoaThe(L.S("Lễ Se Chỉ của {0} và {1} sẽ diễn ra ở quảng trường Đất Kỷ Niệm sau 10 phút. Mời cả làng tới chung vui!", c.tenA, c.tenB));
        // The queue position is the list length after adding. For example, with one ceremony
        // running and one booking waiting, the new booking reads as number 2.
        Bao(p, lechCho.Count > 1 || le != null
            ? L.S("Đã đặt lễ. Đang có lễ khác, hai bạn xếp hàng thứ {0}.", lechCho.Count)
            : L.S("Đã đặt lễ!"));
    }

    public static string MoTaHangCho(string tk)
    {
        if (le != null)
            return L.S("Đang diễn lễ của {0} và {1}.", le.cap.tenA, le.cap.tenB)
                + (lechCho.Count > 0 ? " " + L.S("{0} cặp đang chờ.", lechCho.Count) : "");
        if (lechCho.Count <= 0) return L.S("Chưa có cặp nào đặt lễ.");
        return L.S("{0} cặp đang chờ làm lễ.", lechCho.Count);
    }

    /// <summary>
    /// While idle, it sends the advance notices and starts at most one due booking per frame. While
    /// a ceremony runs, it checks that the couple is still present and fires the timed steps.
    /// </summary>
    private static void NhipLe()
    {
        float bay = Time.unscaledTime;

        if (le == null)
        {
            // Báo trước, rồi mới diễn
            foreach (var d in lechCho)
            {
                float con = d.batDau - bay;
                // The 5-minute notice fires while 1 to 5 minutes remain, and the 1-minute notice
                // fires while under a minute remains. Each flag makes sure its notice goes out
                // once per booking.
                if (d.kieu == 1 && !d.baoTruoc5 && con <= 5 * 60 && con > 60)
                { d.baoTruoc5 = true; LoaThe(L.S("Còn 5 phút nữa tới Lễ Se Chỉ của {0} và {1} ở quảng trường Đất Kỷ Niệm!", d.cap.tenA, d.cap.tenB)); }
                if (d.kieu == 1 && !d.baoTruoc1 && con <= 60 && con > 0)
                { d.baoTruoc1 = true; LoaThe(L.S("Còn 1 phút nữa tới Lễ Se Chỉ của {0} và {1}!", d.cap.tenA, d.cap.tenB)); }
            }

            // The first booking in list order whose start time has passed is taken. A later
            // booking that came due earlier still waits its turn.
            int i = lechCho.FindIndex(d => d.batDau <= bay);
            if (i >= 0)
            {
                var d = lechCho[i]; lechCho.RemoveAt(i);
                BatDauLe(d);
            }
            return;
        }

        float t = bay - le.t0;
        online.TryGetValue(le.cap.tkA, out var A);
        online.TryGetValue(le.cap.tkB, out var B);
        // The ceremony is cancelled if either partner goes offline or leaves the memory-land
        // scene.
        if (A == null || B == null
            || A.gameObject.scene.name != "DatKyNiem"
            || B.gameObject.scene.name != "DatKyNiem")
        { HuyLe("cô dâu chú rể rời quảng trường"); return; }

        // Steps fire at 20, 60, 90 and 180 seconds after the start. If a frame arrives late, the
        // loop fires every step that is due, one after another.
        int[] thoi = { 20, 60, 90, 180 };
        while (le != null && le.buoc < thoi.Length && t >= thoi[le.buoc])
        {
            le.buoc++;
            A.RpcKdLe((byte)le.buoc, B.playerName.Value);
            // The fourth step finishes the ceremony. XongLe clears le, which ends the loop.
            if (le.buoc == thoi.Length) XongLe(A, B);
        }
    }

    private static void BatDauLe(LeDat d)
    {
        online.TryGetValue(d.cap.tkA, out var A);
        online.TryGetValue(d.cap.tkB, out var B);
        online.TryGetValue(d.tkTra, out var nguoiTra);
        // The booking has already left the queue, so if either partner or the payer is offline it
        // is dropped for good.
        if (A == null || B == null || nguoiTra == null)
        {
            foreach (var p in new[] { A, B })
                if (p != null) Bao(p, L.S("Lễ Se Chỉ bị huỷ vì một người không online."));
            return;
        }

        var ot = NPC_OngTo.TimTheoTenScene("DatKyNiem");
        if (ot == null) { Bao(nguoiTra, L.S("Không tìm thấy Ông Tơ, lễ bị huỷ.")); return; }

        int gia = d.kieu == 0 ? KetDuyenConfig.LE_AM_CUNG_XU
                : (d.traKC ? KetDuyenConfig.LE_LINH_DINH_KC : KetDuyenConfig.LE_LINH_DINH_XU);
        // Funds are checked again at start time. If the payer has spent them since booking, the
        // ceremony is cancelled and both partners are told.
        if (d.traKC ? nguoiTra.diamonds.Value < gia : nguoiTra.coins.Value < gia)
        { Bao(nguoiTra, L.S("Không đủ tiền làm lễ, lễ bị huỷ.")); Bao(nguoiTra == A ? B : A, L.S("Lễ Se Chỉ bị huỷ vì không đủ tiền.")); return; }

        if (d.traKC) nguoiTra.SpendDiamonds(gia); else nguoiTra.SpendCoins(gia);
        nguoiTra.SaveToDatabase();

        // Cả hai đứng trước Ông Tơ trên quảng trường
        BuongTayTheoTk(d.cap.tkA);
        // Follow links are released before moving the couple, so followers are not pulled along to
        // the plaza.
        BuongTayTheoTk(d.cap.tkB);
        // The couple stands 1.6 units below the NPC, 0.8 units to either side.
        Vector3 cho = ot.transform.position + new Vector3(0, -1.6f, 0);
        DuaToi(A, "DatKyNiem", cho + new Vector3(-0.8f, 0, 0));
        DuaToi(B, "DatKyNiem", cho + new Vector3(0.8f, 0, 0));

        // The running ceremony is created with step 0. Only A receives step 0 here, and only A
        // receives each later step in NhipLe.
        le = new LeDangDien { cap = d.cap, kieu = d.kieu, t0 = Time.unscaledTime, buoc = 0 };
        A.RpcKdLe(0, B.playerName.Value);
        LoaThe(L.S("Lễ Se Chỉ của {0} và {1} bắt đầu ở quảng trường Đất Kỷ Niệm!", d.cap.tenA, d.cap.tenB));
    }

    private static void XongLe(PlayerStats a, PlayerStats b)
    {
        // le is cleared first. The ceremony flag is then saved and pushed to both partners before
        // the world announcement.
        var cap = le.cap; le = null;
        cap.daLe = true;
        cap.ban = true;
        Db?.KdGhi(cap);
        ApDung(cap);

        LoaThe(L.S("{0} và {1} đã se chỉ trước Ông Tơ. Chúc hai bạn trăm năm!", cap.tenA, cap.tenB));
    }

    private static void HuyLe(string vi)
    {
        // Does nothing when no ceremony is running, so the several paths that call it cannot
        // cancel twice.
        if (le == null) return;
        var cap = le.cap; le = null;
        foreach (string tk in new[] { cap.tkA, cap.tkB })
            if (online.TryGetValue(tk, out var p) && p != null) Bao(p, L.S("Lễ Se Chỉ dừng giữa chừng vì {0}.", vi));
    }

    // ===============================================================
    // VII.  MỜI KHÁCH BẰNG HÀNH ĐỘNG VUI
    // ===============================================================

    /// <summary>Trong lễ lớn, khách tung hoa / bắn pháo hoa cho cô dâu chú rể ở quảng trường thì miễn phí.</summary>
    public static bool KhachMienPhi(PlayerStats nguoiLam, PlayerStats dich, HanhDongVui loai)
    {
        // Only applies to a grand ceremony (kind 1) that is running now.
        if (le == null || le.kieu != 1 || nguoiLam == null || dich == null) return false;

        switch (loai)
        {
            case HanhDongVui.TungHoa:
            case HanhDongVui.PhaoHoa:
                string tkDich = Tk(dich);
                // The free action has to target one of the ceremony couple, and the actor must be
                // in the memory-land scene within TAM_KHACH of that partner.
                if (!le.cap.LaA(tkDich) && !string.Equals(le.cap.tkB, tkDich, StringComparison.OrdinalIgnoreCase)) return false;
                if (nguoiLam.gameObject.scene.name != "DatKyNiem") return false;
                return Vector2.Distance(nguoiLam.transform.position, dich.transform.position) <= KetDuyenConfig.TAM_KHACH;
        }
        return false;
    }

    // ===============================================================
    // VIII.  THẤT TỊCH: BẮC CẦU Ô THƯỚC
    // ===============================================================

    private static readonly Dictionary<int, Gop> gop = new Dictionary<int, Gop>();
    /// <summary>
    /// Game year the event totals were loaded for. -1 means nothing has been loaded, and a new year
    /// forces a reload.
    /// </summary>
    private static int ttNam = -1;
    /// <summary>
    /// Unix seconds at which the glow ends. -1 means it has not been read yet; ThatTichSangDen
    /// reads it from the database on first use.
    /// </summary>
    private static long ttSangDen = -1;
    private static int ttTienDo;
    private static int ttMucTieu;
    private static bool ttXong;
    /// <summary>
    /// Marks the event totals as changed since the last write, for GhiThatTich.
    /// </summary>
    private static bool ttBan;

    /// <summary>
    /// True while the in-game month and day fall inside the event window defined by
    /// KetDuyenConfig.DangThatTich.
    /// </summary>
    public static bool ThatTichDangChay()
    {
        var tm = TimeManager.Instance;
        return tm != null && KetDuyenConfig.DangThatTich(tm.currentMonth.Value, tm.currentDay.Value);
    }

    private static int NamGame() => TimeManager.Instance != null ? TimeManager.Instance.currentYear.Value : 0;

    private static void NapThatTich()
    {
        int nam = NamGame();
        // Runs once per game year. Moving to a new year also empties the contribution cache, so
        // counts from last year are not reused.
        if (nam == ttNam || Db == null) return;
        ttNam = nam;
        gop.Clear();

        if (!Db.KdThatTichDoc(nam, out ttTienDo, out ttMucTieu, out ttXong, out long sang))
        {
            ttTienDo = 0; ttXong = false;
            // With no saved row, the target is 60 per bonded couple, with 300 as the minimum. For
            // example, 3 couples give 300 and 10 couples give 600. The row is marked to be written
            // on the next save.
            ttMucTieu = Mathf.Max(300, Db.KdDemCapDangGanBo() * 60);
            ttBan = true;
        }
    }

    private static long ThatTichSangDen()
    {
        if (ttSangDen < 0 && Db != null) ttSangDen = Db.KdThatTichSangMoiNhat();
        return ttSangDen;
    }

    /// <summary>Góp lông vào cầu năm nay, mỗi cặp tối đa 30 mỗi ngày.</summary>
    private static void GopLong(KdCap c, int so)
    {
        // Does nothing unless the amount is positive, the event is running and the bridge is not
        // finished. The couple's cache is loaded from the database on first use this year.
        if (c == null || so <= 0 || !ThatTichDangChay() || Db == null) return;
        NapThatTich();
        if (ttXong) return;

        if (!gop.TryGetValue(c.id, out var g))
        {
            g = new Gop();
            Db.KdGopDoc(ttNam, c.id, out g.tong, out g.ngay, out g.longNgay);
            gop[c.id] = g;
        }
        string hn = KetDuyenConfig.HomNay();
        // When the day string changes, today's amount is reset to 0.
        if (g.ngay != hn) { g.ngay = hn; g.longNgay = 0; }

        // Each couple can add at most 30 per day. For example, with 28 already today and a hug
        // worth 5, only 2 count, and later calls that day add nothing.
        int duoc = Mathf.Min(so, 30 - g.longNgay);
        if (duoc <= 0) return;
        g.longNgay += duoc;
        g.tong += duoc;
        g.ban = true;
        ttTienDo += duoc;
        ttBan = true;
    }

    private static void GhiGopThatTich(KdCap c)
    {
        // Writes only a cache that exists and has changed, then clears its changed flag.
        if (c == null || Db == null || !gop.TryGetValue(c.id, out var g) || !g.ban) return;
        Db.KdGopGhi(ttNam, c, g.tong, g.ngay, g.longNgay);
        g.ban = false;
    }

    private static void GhiThatTich()
    {
        // Skipped until a year has been loaded. A negative glow end is written as 0.
        if (!ttBan || Db == null || ttNam < 0) return;
        Db.KdThatTichGhi(ttNam, ttTienDo, ttMucTieu, ttXong, Math.Max(0L, ttSangDen));
        ttBan = false;
    }

    /// <summary>Tháng 7: 6 giờ ngày 1 báo mở dịp góp, 19 giờ ngày 7 chốt cầu.</summary>
    private static void KhiDoiGio(int gio)
    {
        // Only acts in month 7. Hour 6 of day 1 announces the event, and hour 19 of day 7 settles
        // the bridge.
        var tm = TimeManager.Instance;
        if (tm == null || Db == null) return;
        if (tm.currentMonth.Value != 7) return;

        if (tm.currentDay.Value == 1 && gio == 6)
            LoaThe(L.S("Thất Tịch đã tới! Các cặp đôi hãy ở bên nhau để góp lông bắc Cầu Ô Thước — 19 giờ ngày 7 cầu sẽ thành."));

        if (tm.currentDay.Value != 7 || gio != 19) return;

        // Ghi phần góp đang giữ trong bộ nhớ trước khi chốt
        NapThatTich();
        // Every cached couple's contributions are flushed before the totals are compared. Once the
        // bridge is finished, later calls stop here.
        foreach (var c in new HashSet<KdCap>(capTheoTk.Values)) GhiGopThatTich(c);
        if (ttXong) return;

        // If the total reaches the target, the bridge is finished and the glow lasts 604800
        // seconds, which is seven days. Otherwise the totals are saved and the shortfall is
        // announced.
        if (ttTienDo >= ttMucTieu)
        {
            ttXong = true;
            ttSangDen = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 604800L;
            ttBan = true;
            GhiThatTich();
            LoaThe(L.S("Cầu Ô Thước đã bắc xong! Ngưu Lang Chức Nữ gặp nhau rồi — sợi chỉ của mọi cặp sẽ lấp lánh suốt {0} ngày.", 7));
            try
            {
                FishNet.InstanceFinder.ServerManager.Broadcast(
                    new KdCauBroadcast { sangDen = ttSangDen }, true, Channel.Reliable);
            }
            catch (Exception e) { Debug.LogWarning("[Kết Duyên] Broadcast cầu: " + e.Message); }
        }
        else
        {
            GhiThatTich();
            LoaThe(L.S("Năm nay chưa đủ lông bắc Cầu Ô Thước ({0}/{1}). Hẹn các cặp đôi Thất Tịch năm sau!", ttTienDo, ttMucTieu));
        }
    }

    /// <summary>
    /// Builds the status snapshot for one player's panel: bond details, the teleport cooldown, the
    /// breakup countdown, the self-dissolve option, the ceremony queue and the event progress.
    /// </summary>
    public static KdThongTin ThongTin(PlayerStats p)
    {
        string tk = Tk(p);
        var t = new KdThongTin();

        var c = CapCua(tk);
        if (c != null)
        {
            string tkKia = c.TkKia(tk);
            t.nguoiAy = c.TenKia(tk);
            t.loai = c.loai;
            t.ngay = c.ngayBenNhau;
            t.daLe = c.daLe;
            t.nguoiAyOnline = online.TryGetValue(tkKia, out var o) && o != null;
            t.mapNguoiAy = t.nguoiAyOnline ? o.gameObject.scene.name : "";
            // Remaining cooldown seconds are rounded up and never go below 0.
            t.giayChoDichChuyen = choDichChuyen.TryGetValue(tk, out var h)
                ? Mathf.Max(0, Mathf.CeilToInt(h - Time.unscaledTime)) : 0;
            if (!string.IsNullOrEmpty(c.xinChiaTay))
            {
                t.xinChiaTayBoi = c.TenCua(c.xinChiaTay);
                // Only whole days are taken off. For example, with a 3-day wait and 1.6 days gone,
                // 2 days remain.
                t.ngayConLaiChiaTay = Mathf.Max(0, KetDuyenConfig.NGAY_CHO_CHIA_TAY_MOT_PHIA - (int)(DateTime.Now - c.ngayXin).TotalDays);
            }
            // Tự gỡ được khi người ấy vắng quá 30 ngày
            string ngayVaoKia = c.LaA(tkKia) ? c.ngayVaoA : c.ngayVaoB;
            // Matches the check in ChiaTay case 4: a last visit that does not parse means the
            // option is not offered.
            t.coTheTuChia = DateTime.TryParse(ngayVaoKia, out var lanVao) && (DateTime.Now - lanVao).TotalDays >= KetDuyenConfig.NGAY_VANG_MAT_TU_CHIA;
        }

        t.leTrangThai = MoTaHangCho(tk);
        t.thatTichChay = ThatTichDangChay();
        if (t.thatTichChay)
        {
            NapThatTich();
            t.ttTienDo = ttTienDo;
            t.ttMucTieu = ttMucTieu;
            t.ttXong = ttXong;
            if (c != null && gop.TryGetValue(c.id, out var g))
                t.ttCuaCap = g.tong;
        }
        t.ttSangDen = ThatTichSangDen();
        return t;
    }

    /// <summary>Bảng xếp hạng có lưu, làm mới tối đa một phút một lần</summary>
    private static KdDongBang[] bangQT;
    /// <summary>
    /// The board is cached for 60 seconds on the unscaled clock and rebuilt on the first request
    /// after that.
    /// </summary>
    private static float bangQTHet;

    /// <summary>
    /// Returns the top 20 from board 1, cached, or an empty array when there is no database.
    /// </summary>
    public static KdDongBang[] BangRaldavexTruong()
    {
        if (bangQT == null || Time.unscaledTime > bangQTHet)
        {
            bangQT = Db != null ? Db.KdBang(1, 20).ToArray() : Array.Empty<KdDongBang>();
            bangQTHet = Time.unscaledTime + 60;
        }
        return bangQT;
    }

    /// <summary>
    /// Refused when the player is imprisoned, in a football match, or in a map with no teleporting.
    /// Otherwise their follow links are released and they are sent to the plaza.
    /// </summary>
    public static void DenRaldavexTruong(PlayerStats p)
    {
        if (p == null) return;
        if (p.isImprisoned.Value) { Bao(p, L.S("Bạn đang thụ án, không đi đâu được!")); return; }
        var pf = p.GetComponent<PlayerFootball>();
        if (pf != null && pf.pitchIndex.Value >= 0) { Bao(p, L.S("Bạn đang thi đấu!")); return; }
        if (KetDuyenConfig.MAP_CAM.Contains(p.gameObject.scene.name))
        { Bao(p, L.S("Bạn không rời chỗ này được.")); return; }

        // Buông tay trước khi tới quảng trường
        var own = BangDuyenRaldavexTruong.TimTheoTenScene("DatKyNiem");
        BuongTayTheoTk(Tk(p));

        // Uses the board object's viewing spot if one exists in the memory-land scene, or the
        // default plaza point if not.
        DuaToi(p, "DatKyNiem",
               own != null ? own.ChoDungXem : DatKyNiemConfig.TamRaldavexTruong);
    }

    public static KdDongBang[] Bang(byte tab)
    {
        if (Db == null) return Array.Empty<KdDongBang>();
        // Tab 3 shows bridge contributors: this year's during the event, otherwise the most recent
        // year a bridge was built, and empty if there is none.
        if (tab == 3)
        {
            // Trong dịp Thất Tịch hiện cầu năm nay, ngoài dịp thì năm bắc gần nhất
            int nam = ThatTichDangChay() ? NamGame() : Db.KdNamCauGanNhat();
            return nam > 0 ? Db.KdCauOThuoc(nam).ToArray() : Array.Empty<KdDongBang>();
        }
        // Tab 2 reads board 2, and every other tab reads board 1, each limited to 20 rows.
        return Db.KdBang(tab == 2 ? 2 : 1, 20).ToArray();
    }
}
