/*
 * Runs the server side of a shared land area where each account may own one plot. It reads sold
 * plots from the database on a worker thread, then serves purchase, tile opening, building,
 * decoration, farming and animal requests against in-memory DatKyNiemManh objects. Shared state
 * lives in static dictionaries and sets that the worker never touches; it hands its result back
 * through a concurrent queue that Update drains on the main thread. Each mutation ends in DaDoi,
 * which marks the plot for a throttled push to its registered viewers and either writes it at once
 * or queues it for a batched save. Requests are refused with a notice until the first load
 * succeeds.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Scened;

/// <summary>
/// Đất Kỷ Niệm — phần SERVER.
///
/// Một singleton tạo bằng code: nạp mọi mảnh đã bán từ CSDL lên bộ nhớ, xử lý mua đất, mở miếng,
/// xây, trồng trọt, vật nuôi; đẩy thay đổi cho người đang xem và lưu vào CSDL CÓ TRỄ (khoảng 20 giây).
/// </summary>
public class DatKyNiemServer : MonoBehaviour
{
    /// <summary>
    /// Single live instance; DamBaoCo creates it on demand and OnDestroy clears it only while it
    /// still points at this object.
    /// </summary>
    static DatKyNiemServer inst;
    /// <summary>
    /// Work posted from a background thread to run on the main thread; Update drains it every
    /// frame, so the database read never touches the dictionaries directly.
    /// </summary>
    static readonly ConcurrentQueue<Action> viecLuongChinh = new ConcurrentQueue<Action>();

    /// <summary>
    /// Every sold plot keyed by plot id; an id missing here is unsold, which MuaManh relies on.
    /// </summary>
    static readonly Dictionary<int, DatKyNiemManh> manh = new Dictionary<int, DatKyNiemManh>();
    /// <summary>
    /// Account name to plot id, compared case-insensitively, so "Abc" and "abc" find the same plot;
    /// with the purchase check this keeps one plot per account.
    /// </summary>
    static readonly Dictionary<string, int> manhTheoTk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets other code know whether the first load finished; until then SanSang turns requests
    /// away.
    /// </summary>
    public static bool DaNap { get { return daNap; } }
    /// <summary>
    /// daNap becomes true once a load succeeds; dangNap blocks a second read while one is in
    /// flight.
    /// </summary>
    static bool daNap, dangNap;
    /// <summary>
    /// Plots waiting for the batched save; being a set, many changes to one plot cost one write.
    /// </summary>
    static readonly HashSet<int> canLuu = new HashSet<int>();
    /// <summary>
    /// Plots whose new state goes to viewers at the next send tick.
    /// </summary>
    static readonly HashSet<int> canGui = new HashSet<int>();
    /// <summary>
    /// Realtime deadlines for the next send and next batched save; both start at 0, so the first
    /// pending work goes out on the next frame.
    /// </summary>
    static float hanLuu, hanGui;

    // Người đang xem từng mảnh — biết ai mà đẩy.
    static readonly Dictionary<int, HashSet<PlayerStats>> nguoiXem = new Dictionary<int, HashSet<PlayerStats>>();

    // Chỗ cũ của người vào, để quay về đúng chỗ đó.
    static readonly Dictionary<PlayerStats, KeyValuePair<string, Vector3>> choVe =
        new Dictionary<PlayerStats, KeyValuePair<string, Vector3>>();

    // ---------------- ĐỜI SỐNG SINGLETON ----------------
    /// <summary>Phía SERVER gọi — dựng singleton nếu chưa có.</summary>
    public static void DamBaoCo()
    {
        // Idempotent, so KhiDangNhap and TongQuan can call DamBaoCo on every request.
        if (inst != null) return;
        var go = new GameObject("[DatKyNiemServer]");
        // Survives scene loads so the cache and pending queues are kept.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<DatKyNiemServer>();
        inst.BatDau();
    }

    void BatDau()
    {
        // Subscribed before loading; QuaNgay ignores day changes until daNap is true.
        TimeManager.OnDayChanged += QuaNgay;
        NapTuCsdl();
        NapScene();
    }

    void OnDestroy()
    {
        // Unsubscribes so the static event stops calling into a destroyed object.
        TimeManager.OnDayChanged -= QuaNgay;
        if (inst == this) inst = null;
    }

    /// <summary>
    /// Flushes the batched set so up to 20 seconds of queued changes are written on shutdown.
    /// </summary>
    void OnApplicationQuit() { LuuHet(); }

    // ---------------- NẠP / LƯU CSDL ----------------
    static void NapTuCsdl()
    {
        // A failed read clears dangNap in XongNap, which lets a later retry pass this guard.
        if (daNap || dangNap) return;
        var db = DatabaseManager.Instance;
        // Without a database instance nothing is read and no retry is scheduled here.
        if (db == null) return;
        dangNap = true;
        // Only the result list crosses back to the main thread, via the queue.
        Task.Run(() =>
        {
            List<DatabaseManager.DatManhTho> tho = null;
            // On an exception tho stays null, which XongNap treats as failure.
            try { tho = db.DatKyNiemDocTatCa(); }
            catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm] Đọc CSDL: " + ex.Message); }
            // Enqueued on success and failure alike, so dangNap is always reset on the main
            // thread.
            viecLuongChinh.Enqueue(() => XongNap(tho));
        });
    }

    /// <summary>
    /// Realtime at which Update retries a failed load; -1 means none pending.
    /// </summary>
    static float hanNapLai = -1f;

    static void XongNap(List<DatabaseManager.DatManhTho> tho)
    {
        dangNap = false;
        // On failure manh and manhTheoTk are left as they were and daNap stays false, so requests
        // keep being refused until a retry succeeds.
        if (tho == null) { Debug.LogError("[Đất Kỷ Niệm] Nạp thất bại — 30 giây sau thử lại."); hanNapLai = Time.realtimeSinceStartup + 30f; return; }
        // Both indexes are rebuilt from scratch so they always agree.
        manh.Clear();
        manhTheoTk.Clear();
        foreach (var r in tho)
        {
            // Rows with an invalid id or no owner account are skipped.
            if (!DatKyNiemConfig.MaHopLe(r.id) || string.IsNullOrEmpty(r.chuTk)) continue;
            var m = new DatKyNiemManh
            {
                id = r.id, chuTk = r.chuTk, chuTen = r.chuTen, ngayMua = r.ngayMua, lanCuoi = r.lanCuoi
            };
            // A corrupt blob keeps ownership: the catch reopens the first tile instead of dropping
            // the row.
            try { m.NapNhiPhan(r.duLieu); }
            catch (Exception ex)
            {
                Debug.LogError($"[Đất Kỷ Niệm] Mảnh {r.id} hỏng dữ liệu, giữ chủ + mở lại miếng đầu: {ex.Message}");
                m.MoMieng(DatKyNiemConfig.MIENG_DAU);
            }
            // Also covers a blob that decoded to zero tiles, so every loaded plot has at least one
            // open tile.
            if (m.SoMieng() == 0) m.MoMieng(DatKyNiemConfig.MIENG_DAU);
            manh[m.id] = m;
            // If two rows share an owner account, the later one wins in this map while both stay
            // in manh.
            manhTheoTk[m.chuTk] = m.id;
        }
        daNap = true;
        Debug.Log($"[Đất Kỷ Niệm] Đã nạp {manh.Count} mảnh đã bán.");
    }

    static void NapScene()
    {
        try
        {
            // Without the scene in build settings this only warns; Vao refuses entry in the same
            // case.
            if (!Application.CanStreamedLevelBeLoaded("DatKyNiem"))
            {
                Debug.LogWarning("[Đất Kỷ Niệm] Chưa có scene 'DatKyNiem' trong Build Settings — chạy menu NongTrai Tools ▸ Đất Kỷ Niệm ▸ 1. Tạo scene.");
                return;
            }
            var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName("DatKyNiem");
            if (sc.IsValid() && sc.isLoaded) return;
            // Needs a running FishNet server; otherwise returns without loading.
            if (InstanceFinder.SceneManager == null || !InstanceFinder.IsServerStarted) return;
            var data = new SceneLoadData("DatKyNiem");
            // Loads alongside the current scenes without replacing any, and AutomaticallyUnload
            // false keeps it loaded while no client is in it.
            data.ReplaceScenes = FishNet.Managing.Scened.ReplaceOption.None;
            data.Options.AutomaticallyUnload = false;
            InstanceFinder.SceneManager.LoadConnectionScenes(data);
        }
        catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm] Nạp scene: " + ex.Message); }
    }

    // ---------------- TICK ----------------
    void Update()
    {
        // Each queued action runs in its own try, so one throwing action does not stop the rest.
        while (viecLuongChinh.TryDequeue(out Action a))
        {
            try { a(); }
            catch (Exception ex) { Debug.LogError("[Đất Kỷ Niệm] " + ex.Message); }
        }

        // Retries only when nothing is loaded or loading and the 30-second deadline passed;
        // hanNapLai is reset first so one failure causes one retry.
        if (!daNap && !dangNap && hanNapLai > 0f && Time.realtimeSinceStartup > hanNapLai) { hanNapLai = -1f; NapTuCsdl(); }

        float t = Time.realtimeSinceStartup;
        // Throttled push: changes at 0.1 s and 0.2 s after a send go out together at 0.25 s. The
        // ids are copied so the set can be cleared before sending.
        if (canGui.Count > 0 && t >= hanGui)
        {
            hanGui = t + 0.25f;
            var ids = new List<int>(canGui);
            canGui.Clear();
            foreach (int id in ids) GuiChoNguoiXem(id);
        }

        // Batched save at most every 20 seconds; plots saved through DaDoi(m, true) have already
        // left canLuu.
        if (canLuu.Count > 0 && t >= hanLuu) { hanLuu = t + 20f; LuuHet(); }
    }

    static void LuuHet()
    {
        // Before a load nothing is written, so an empty cache cannot overwrite stored plots;
        // pending ids stay queued.
        if (!daNap || DatabaseManager.Instance == null) return;
        foreach (int id in canLuu)
            if (manh.TryGetValue(id, out var m)) Luu(m);
        // Cleared even for ids that are no longer in manh.
        canLuu.Clear();
    }

    static void Luu(DatKyNiemManh m)
    {
        if (DatabaseManager.Instance == null) return;
        // Each call writes one plot's whole row: owner fields, dates and the binary contents
        // together.
        DatabaseManager.Instance.DatKyNiemGhi(m.id, m.chuTk, m.chuTen, m.ngayMua, m.lanCuoi,
                                              m.NoiDungNhiPhan(true));
    }

    /// <summary>
    /// Change hook every mutator calls after its edits: it always schedules a push; luuNgay writes
    /// now and drops the plot from the batched set, used after purchases, paid tile opening,
    /// returned items and admin actions.
    /// </summary>
    static void DaDoi(DatKyNiemManh m, bool luuNgay = false)
    {
        if (m == null) return;
        canGui.Add(m.id);
        if (luuNgay) { Luu(m); canLuu.Remove(m.id); }
        else canLuu.Add(m.id);
    }

    // ---------------- HÀNG GÁC ----------------
    /// <summary>Có tài khoản + Đất đã nạp; nạp chưa xong thì báo thử lại.</summary>
    static bool SanSang(PlayerStats p)
    {
        // No player or no account: refused without a notice.
        if (p == null || string.IsNullOrEmpty(p.accountUsername)) return false;
        if (!daNap) { Bao(p, "Đất Kỷ Niệm đang nạp dữ liệu, thử lại sau ít giây!"); return false; }
        return true;
    }

    static void Bao(PlayerStats p, string msg)
    {
        // A notice is sent only over a valid owning connection; otherwise it is dropped.
        if (p != null && p.Owner != null && p.Owner.IsValid) p.TargetNotifyClient(p.Owner, msg);
    }

    // ---------------- API CHO NƠI KHÁC ----------------
    public static DatKyNiemManh ManhCua(string tk)
    {
        // Both lookups must succeed; an account whose id has no entry in manh gives null.
        return !string.IsNullOrEmpty(tk) && manhTheoTk.TryGetValue(tk, out int id) && manh.TryGetValue(id, out var m) ? m : null;
    }

    /// <summary>Mảnh (-1 nếu chưa có).</summary>
    public static int MaManhCua(string tk) { return ManhCua(tk)?.id ?? -1; }

    /// <summary>Mảnh Đất Kỷ Niệm của người ấy (-1 nếu chưa kết duyên hoặc người ấy chưa có đất).</summary>
    public static int MaManhNguoiAy(PlayerStats p)
    {
        // Finds the partner account through KetDuyenServer and looks up that account's plot.
        var cap = p != null ? KetDuyenServer.CapCua(p.accountUsername) : null;
        return cap == null ? -1 : MaManhCua(cap.TkKia(p.accountUsername));
    }

    /// <summary>Mảnh theo tên chủ đất (-1 nếu không có — chủ offline cũng tìm được).</summary>
    public static int MaManhTheoTen(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return -1;
        // Linear scan with exact, case-sensitive name comparison; with duplicate names the first
        // plot the dictionary yields wins.
        foreach (var kv in manh) if (kv.Value.chuTen == ten) return kv.Key;
        return -1;
    }

    /// <summary>Mảnh của tôi, nếu chưa có thì báo.</summary>
    static DatKyNiemManh ManhCuaToi(PlayerStats p, bool baoLoi = true)
    {
        // baoLoi false lets a caller probe without sending a notice.
        var m = ManhCua(p.accountUsername);
        if (m == null && baoLoi) Bao(p, "Bạn chưa có mảnh đất nào ở Đất Kỷ Niệm!");
        return m;
    }

    /// <summary>
    /// Mảnh để XÂY: đất MÌNH, hoặc đất NGƯỜI ẤY — nhưng phải đứng trong mảnh đó. Trả null
    /// nếu mảnh lạ hoặc không đứng trong mảnh người ấy (có báo lỗi).
    /// </summary>
    static DatKyNiemManh ManhXay(PlayerStats p, int idManh)
    {
        var m = ManhCua(p.accountUsername);
        // A negative idManh means the caller's own plot; passing one's own id selects it too.
        if (m != null && (idManh < 0 || idManh == m.id)) return m;

        var cap = KetDuyenServer.CapCua(p.accountUsername);
        var ay = cap != null ? ManhCua(cap.TkKia(p.accountUsername)) : null;
        // Besides one's own plot, only the partner's plot is buildable.
        if (ay != null && idManh == ay.id)
        {
            // The 4-unit margin lets a player standing just outside the partner's plot edge still
            // build.
            if (!DungTrongManh(p, idManh, 4f)) { Bao(p, "Hãy đứng trong Tổ Ấm của người ấy để xây!"); return null; }
            return ay;
        }
        // The "no plot" message is chosen only when neither the own nor the partner plot exists.
        Bao(p, m == null && ay == null ? "Bạn chưa có mảnh đất nào ở Đất Kỷ Niệm!" : "Chỉ xây được trên đất của bạn hoặc Tổ Ấm của người ấy!");
        return null;
    }

    /// <summary>Xoá toàn bộ đồ trang trí người ấy đặt trên mảnh tk và TRẢ đồ về kho.</summary>
    public static void TraDoNguoiAy(string tkChu, string tkNguoiDat)
    {
        var m = ManhCua(tkChu);
        if (m == null) return;
        bool doiDo = false;
        // Pairs are tile and item id placed by tkNguoiDat; each record is removed, but the item is
        // returned only when a matching object is still in doVat.
        foreach (var kv in ToAmDo.CuaNguoi(m.id, tkNguoiDat))
        {
            int oIdx = m.doVat.FindIndex(d => d.o == kv.Key && d.doId == kv.Value);
            ToAmDo.LayVaXoa(m.id, kv.Key, kv.Value, m.chuTk);
            if (oIdx >= 0)
            {
                m.doVat.RemoveAt(oIdx);
                TeencodeServer.KhoDoi(tkNguoiDat, kv.Value, 1);
                doiDo = true;
            }
        }
        // Saved at once, and the placer's inventory view refreshed when that account is online.
        if (doiDo) { DaDoi(m, true); var on = TimOnline(tkNguoiDat); if (on != null) TeencodeServer.GuiKho(on); }
    }

    static PlayerStats TimOnline(string tk)
    {
        if (string.IsNullOrEmpty(tk)) return null;
        // Scans every PlayerStats in loaded scenes on each call; only server-initialized objects
        // match, with the account compared case-insensitively.
        foreach (var x in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (x != null && x.IsServerInitialized && string.Equals(x.accountUsername, tk, StringComparison.OrdinalIgnoreCase))
                return x;
        return null;
    }

    // ------------------------------------------------------------------
    // TIỀN (GỌI TRÊN MAIN THREAD — chạm SyncVar)
    // ------------------------------------------------------------------
    static bool TraTien(PlayerStats p, int xu, bool kimCuong, string viec)
    {
        // Diamond payment converts the coin price through QuyKimCuong; on a shortfall the notice
        // names the amount and nothing is charged.
        if (kimCuong)
        {
            int kc = DatKyNiemConfig.QuyKimCuong(xu);
            if (p.diamonds.Value < kc) { Bao(p, $"Không đủ kim cương! {viec} cần {kc} kim cương."); return false; }
            p.SpendDiamonds(kc);
            return true;
        }
        if (p.coins.Value < xu) { Bao(p, $"Không đủ xu! {viec} cần {xu:N0} xu."); return false; }
        p.SpendCoins(xu);
        return true;
    }

    // ---------------- VỊ TRÍ ----------------
    static bool DangOTrongMap(PlayerStats p)
    {
        // Every position check below fails when the player's object is in any scene other than
        // DatKyNiem.
        return p != null && p.gameObject.scene.name == "DatKyNiem";
    }

    static bool DungGanO(PlayerStats p, int idManh, int maO, float tam = 4.5f)
    {
        if (!DangOTrongMap(p)) return false;
        // Distance is 2D, ignoring z, to the centre of the tile mapped from plot id and tile
        // index; default reach is 4.5 units.
        Vector3 t = DatKyNiemConfig.TamO(DatKyNiemConfig.OCuaMa(idManh, maO));
        return Vector2.Distance((Vector2)p.transform.position, (Vector2)t) <= tam;
    }

    static bool DungTrongManh(PlayerStats p, int idManh, float noi = 4f)
    {
        if (!DangOTrongMap(p)) return false;
        var g = DatKyNiemConfig.GocManh(idManh);
        // The box is the plot square, side BUOC from corner GocManh offset by GOC_GRID, widened by
        // noi on every side: corner (10,20), BUOC 8, noi 4 gives x 6–22 and y 16–32 relative to
        // GOC_GRID, edges inclusive.
        Vector3 lo = DatKyNiemConfig.GOC_GRID + new Vector3(g.x - noi, g.y - noi, 0f);
        Vector3 hi = DatKyNiemConfig.GOC_GRID + new Vector3(g.x + DatKyNiemConfig.BUOC + noi,
                                                            g.y + DatKyNiemConfig.BUOC + noi, 0f);
        Vector3 v = p.transform.position;
        return v.x >= lo.x && v.x <= hi.x && v.y >= lo.y && v.y <= hi.y;
    }

    // ---------------- ĐĂNG NHẬP / RỜI ----------------
    public static void KhiDangNhap(PlayerStats p)
    {
        // Ensures the server object exists on every login, starting the first load when it is the
        // first call.
        DamBaoCo();
        if (!daNap || p == null) return;
        var m = ManhCua(p.accountUsername);
        if (m == null) return;
        // Refreshes last-seen time, which drives the over-30-days away flag in GoiManh and
        // TongQuan.
        m.lanCuoi = (long)DatKyNiemConfig.GioUnix();
        // Keeps the stored owner name in step with the current player name, which MaManhTheoTen
        // and the overview list use.
        if (!string.IsNullOrEmpty(p.playerName.Value) && p.playerName.Value != m.chuTen)
            m.chuTen = p.playerName.Value;
        DaDoi(m);
    }

    public static void KhiRoiGame(PlayerStats p)
    {
        if (p == null) return;
        // Drops the return point and all viewer registrations so no departed player stays
        // referenced.
        choVe.Remove(p);
        foreach (var kv in nguoiXem) kv.Value.Remove(p);
    }

    // ---------------- VÀO / RA / ĐẨY ----------------
    public static void Vao(PlayerStats p, int manhDich)
    {
        if (!SanSang(p)) return;
        // Prison and match checks come before any state change.
        if (p.isImprisoned.Value) { Bao(p, "Bạn đang thụ án, không đi đâu được!"); return; }
        var ft = p.GetComponent<PlayerFootball>();
        if (ft != null && ft.pitchIndex.Value >= 0) { Bao(p, "Bạn đang thi đấu, hết trận mới đi được!"); return; }
        var tp = p.GetComponent<PlayerTeleport>();
        if (tp == null) return;
        if (!Application.CanStreamedLevelBeLoaded("DatKyNiem"))
        { Bao(p, "Đất Kỷ Niệm chưa mở cửa (thiếu scene)!"); return; }

        Vector3 dich;
        // A valid explicit target wins; otherwise the player's own plot, or TamRaldavexTruong when
        // the player owns none.
        if (manhDich >= 0 && DatKyNiemConfig.MaHopLe(manhDich)) dich = DatKyNiemConfig.DiemDungManh(manhDich);
        else
        {
            var m = ManhCua(p.accountUsername);
            dich = m != null ? DatKyNiemConfig.DiemDungManh(m.id) : DatKyNiemConfig.TamRaldavexTruong;
        }

        if (!DangOTrongMap(p))
        {
            // The cooldown applies only to entering from outside; inside the map the move is sent
            // to the client.
            if (!tp.CanTeleport()) { Bao(p, "Đợi một chút rồi thử lại!"); return; }
            // The origin scene and position are stored before teleporting so Ve can return there.
            choVe[p] = new KeyValuePair<string, Vector3>(p.gameObject.scene.name, p.transform.position);
            tp.SetPortalCooldown();
            tp.ServerTeleportTo("DatKyNiem", PlayerTeleport.ScatterAround(dich, 0.5f));
        }
        else p.TargetDkDiToi(p.Owner, dich);
    }

    /// <summary>Đẩy người đã ở trong (hoặc đang vào) Đất Kỷ Niệm tới một chỗ cho trước.</summary>
    public static void DuaVao(PlayerStats p, Vector3 dich)
    {
        if (p == null) return;
        // Inside already: the client moves. Otherwise it teleports like Vao, but with no
        // readiness, prison or cooldown checks and a tighter 0.3 scatter.
        if (DangOTrongMap(p)) { p.TargetDkDiToi(p.Owner, dich); return; }
        var tp = p.GetComponent<PlayerTeleport>();
        if (tp == null || !Application.CanStreamedLevelBeLoaded("DatKyNiem")) return;
        choVe[p] = new KeyValuePair<string, Vector3>(p.gameObject.scene.name, p.transform.position);
        tp.SetPortalCooldown();
        tp.ServerTeleportTo("DatKyNiem", PlayerTeleport.ScatterAround(dich, 0.3f));
    }

    public static void Ve(PlayerStats p)
    {
        if (p == null || !DangOTrongMap(p)) return;
        var tp = p.GetComponent<PlayerTeleport>();
        if (tp == null) return;
        // Fallback is SampleScene at the origin when no usable return point is stored.
        string ve = "SampleScene";
        Vector3 diemVe = Vector3.zero;
        // Return points inside DatKyNiem or NhaTu are rejected, giving the fallback.
        if (choVe.TryGetValue(p, out var luu) && !string.IsNullOrEmpty(luu.Key)
            && luu.Key != "DatKyNiem" && luu.Key != "NhaTu")    // không quay về nhà tù
        { ve = luu.Key; diemVe = luu.Value; }
        choVe.Remove(p);
        // Leaving clears every viewer registration of this player.
        foreach (var kv in nguoiXem) kv.Value.Remove(p);
        tp.SetPortalCooldown();
        tp.ServerTeleportTo(ve, PlayerTeleport.ScatterAround(diemVe, 0.5f));
    }

    public static void XinManh(PlayerStats p, int[] ids)
    {
        // Ignored without a notice until loaded.
        if (p == null || ids == null || !daNap) return;
        int dem = 0;
        foreach (var id in ids)
        {
            // The counter rises before the test, so of 20 ids only the first 16 are considered,
            // invalid ones included.
            if (++dem > 16) break;                              // tối đa 16 mảnh mỗi lần xin
            if (!DatKyNiemConfig.MaHopLe(id)) continue;
            // The viewer set is created lazily; the first packet goes out at once, later ones
            // through GuiChoNguoiXem.
            if (!nguoiXem.TryGetValue(id, out var s)) nguoiXem[id] = s = new HashSet<PlayerStats>();
            s.Add(p);
            GuiManh(p, id);
        }
    }

    public static void BoManh(PlayerStats p, int[] ids)
    {
        if (p == null || ids == null) return;
        // Unregisters only; emptied sets stay in the dictionary.
        foreach (var id in ids) if (nguoiXem.TryGetValue(id, out var s)) s.Remove(p);
    }

    // ---------------- ĐẨY ----------------
    static void GuiChoNguoiXem(int id)
    {
        if (!nguoiXem.TryGetValue(id, out var set) || set.Count == 0) return;
        var muaGC = new List<PlayerStats>();
        foreach (var p in set)
        {
            // Null, disconnected or out-of-map viewers are collected and removed after the loop,
            // since a HashSet cannot change while enumerated.
            if (p == null || p.Owner == null || !p.Owner.IsValid || !DangOTrongMap(p)) { muaGC.Add(p); continue; }
            GuiManh(p, id);
        }
        foreach (var x in muaGC) set.Remove(x);
    }

    static void GuiManh(PlayerStats p, int id)
    {
        if (p == null || p.Owner == null || !p.Owner.IsValid) return;
        p.TargetDkManh(p.Owner, GoiManh(p, id));
    }

    /// <summary>Gói một mảnh theo VAI NGƯỜI NHẬN: chủ đất nhận đủ nội dung, người khác nhận bản rút gọn;
    /// kèm cờ chủ, cờ vắng lâu (quá 30 ngày) và quyền thu hoạch của người nhận.</summary>
    public static byte[] GoiManh(PlayerStats nguoiNhan, int id)
    {
        // For an unsold id the packet carries only the header with co false.
        manh.TryGetValue(id, out var m);
        double ho = DatKyNiemConfig.GioUnix();
        using (var buf = new MemoryStream())
        using (var bw = new BinaryWriter(buf))
        {
            // Write order must match the reader: id, time, exists flag, then display name, owner
            // flag, away flag, harvest permission and contents.
            bw.Write(id);
            bw.Write(ho);
            bool co = m != null;
            bw.Write(co);
            if (co)
            {
                // CapNhatCay is applied to each crop with the current time before serializing, so
                // the packet reflects growth since the last action.
                foreach (var kv in m.cay) DatKyNiemManh.CapNhatCay(kv.Value, ho);
                // Owner is recognised by account, case-insensitively; this flag picks full or
                // reduced contents in GhiNoiDung.
                bool chu = nguoiNhan != null && string.Equals(nguoiNhan.accountUsername, m.chuTk, StringComparison.OrdinalIgnoreCase);
                // 30 × 86400 = 2,592,000 seconds since last login sets the away flag.
                bool vang = ho - m.lanCuoi > 30 * 86400;
                bw.Write(KetDuyenServer.TenBienToAm(m.chuTk, m.chuTen ?? ""));
                bw.Write(chu);
                bw.Write(vang);
                bw.Write(m.DuocThu(nguoiNhan != null ? nguoiNhan.playerName.Value : ""));
                m.GhiNoiDung(bw, chu);
            }
            // Flush before ToArray so buffered writes reach the stream.
            bw.Flush();
            return buf.ToArray();
        }
    }

    /// <summary>Danh sách mảnh đã bán, tên chủ, mảnh vắng chủ lâu và giá mảnh kế tiếp.</summary>
    public static void TongQuan(PlayerStats p)
    {
        if (p == null || p.Owner == null || !p.Owner.IsValid) return;
        // Before the load finishes the lists are empty and daNap false is sent.
        DamBaoCo();
        double ho = DatKyNiemConfig.GioUnix();
        var danhSach = new List<int>(manh.Count);
        var chuOs = new List<string>(manh.Count);
        var vangOs = new List<bool>(manh.Count);
        foreach (var kv in manh)
        {
            danhSach.Add(kv.Key);
            chuOs.Add(kv.Value.chuTen ?? "");
            vangOs.Add(ho - kv.Value.lanCuoi > 30 * 86400);
        }
        // The quoted price is for the next purchase, derived from the current sold count.
        p.TargetDkTongQuan(p.Owner, danhSach.ToArray(), chuOs.ToArray(), vangOs.ToArray(),
                           manh.Count, DatKyNiemConfig.GiaManhXu(manh.Count),
                           MaManhCua(p.accountUsername), daNap, MaManhNguoiAy(p));
    }

    // ============================================================
    // MUA MẢNH
    // ============================================================
    public static void MuaManh(PlayerStats p, int id, bool kimCuong)
    {
        if (!SanSang(p)) return;
        // All checks run before any charge: valid id, unsold, one plot per account, minimum level.
        if (!DatKyNiemConfig.MaHopLe(id)) { Bao(p, "Mảnh đất không hợp lệ!"); return; }
        if (manh.ContainsKey(id)) { Bao(p, "Mảnh này đã có chủ!"); return; }
        if (ManhCua(p.accountUsername) != null) { Bao(p, "Mỗi tài khoản chỉ được một mảnh đất!"); return; }
        if (p.CurrentLevel < DatKyNiemConfig.CAP_TOI_THIEU) { Bao(p, $"Cần đạt cấp {DatKyNiemConfig.CAP_TOI_THIEU} mới mua được đất!"); return; }

        // Price depends on how many plots were sold before this one.
        int gia = DatKyNiemConfig.GiaManhXu(manh.Count);
        if (!TraTien(p, gia, kimCuong, "Mua mảnh đất")) return;

        long ho = (long)DatKyNiemConfig.GioUnix();
        // The purchase time also seeds last-seen, so a new plot is not flagged away.
        var m = new DatKyNiemManh { id = id, chuTk = p.accountUsername, chuTen = p.playerName.Value, ngayMua = ho, lanCuoi = ho };
        m.MoMieng(DatKyNiemConfig.MIENG_DAU);
        manh[id] = m;
        manhTheoTk[m.chuTk] = id;
        // The plot is written now and the player right after, so both the charge and the ownership
        // persist.
        DaDoi(m, luuNgay: true);
        p.SaveToDatabaseNow();                                  // tiền đã trừ phải lưu ngay
        // Player-facing plot numbers are id + 1.
        Bao(p, $"Chúc mừng! Bạn đã sở hữu mảnh đất số {id + 1} — vĩnh viễn.");
        TongQuan(p);
    }

    // ============================================================
    // MỞ MIẾNG
    // ============================================================
    public static void MoMieng(PlayerStats p, int mieng, bool kimCuong)
    {
        if (!SanSang(p)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        // The adjacency rule lives in MiengMoDuoc.
        if (!m.MiengMoDuoc(mieng)) { Bao(p, "Chỉ mở được miếng nằm sát miếng đã có!"); return; }
        // Priced from the count before opening: opening a fifth tile uses the price for 4.
        int gia = DatKyNiemConfig.GiaMiengXu(m.SoMieng());
        if (!TraTien(p, gia, kimCuong, "Mở miếng đất")) return;
        m.MoMieng(mieng);
        DaDoi(m, luuNgay: true);
        Bao(p, $"Đã mở thêm miếng đất! Mảnh của bạn giờ có {m.SoMieng()}/{100} miếng.");
    }

    // ============================================================
    // XÂY — GẠCH
    // ============================================================
    public static void Xay(PlayerStats p, int idManh, int lop, int[] cacO, int gachId)
    {
        if (!SanSang(p) || cacO == null || cacO.Length == 0) return;
        var m = ManhXay(p, idManh);
        if (m == null) return;
        // A layer outside range is ignored without a notice.
        if (lop < 0 || lop >= DatKyNiemConfig.SO_LOP_GACH) return;
        // Lock time is in Unix seconds; 0 means unlocked.
        if (m.khoaXayToi > DatKyNiemConfig.GioUnix()) { Bao(p, "Mảnh đất này đang bị khoá xây do vi phạm!"); return; }
        if (cacO.Length > DatKyNiemConfig.TOI_DA_O_MOI_LENH_XAY) { Bao(p, "Mỗi lần chỉ lát tối đa " + DatKyNiemConfig.TOI_DA_O_MOI_LENH_XAY + " ô!"); return; }

        var dm = DanhMucXay.Lay();
        GachXay gach = null;
        // gachId 0 clears the layer at those tiles: no catalogue lookup, level check or charge.
        if (gachId != 0)
        {
            gach = dm != null ? dm.Tim(gachId) : null;
            if (gach == null || gach.lop != lop) { Bao(p, "Viên gạch không hợp lệ!"); return; }
            if (p.CurrentLevel < gach.capMo) { Bao(p, $"Cần cấp {gach.capMo} mới dùng được {gach.ten}!"); return; }
        }

        // Những ô THỰC SỰ đổi — loại trùng, ô đã là loại gạch này, và ô có cây khi xây ở lớp 3
        var thayDoi = new List<int>();
        // daThu drops duplicates; a tile is kept only if open, different from its current brick,
        // and not a layer-3 brick over a crop.
        var daThu = new HashSet<int>();
        foreach (int o in cacO)
            if (daThu.Add(o) && m.ODaMo(o) && m.Gach(lop, o) != (ushort)gachId
                && !(gach != null && lop == 3 && m.cay.ContainsKey((short)o)))
                thayDoi.Add(o);
        // If nothing changes, nothing is charged or pushed.
        if (thayDoi.Count == 0) return;

        if (gach != null)
        {
            // Totalled in long: 50 coins × 12 tiles = 600; totals above int.MaxValue are refused
            // before the cast.
            long tong = (long)gach.giaXu * thayDoi.Count;
            if (tong > int.MaxValue || p.coins.Value < tong)
            { Bao(p, $"Không đủ xu! Cần {tong:N0} xu cho {thayDoi.Count} ô {gach.ten}."); return; }
            if (tong > 0) p.SpendCoins((int)tong);
        }
        foreach (int o in thayDoi) m.DatGach(lop, o, (ushort)gachId);
        DaDoi(m);
    }

    // ============================================================
    // ĐỒ TRANG TRÍ
    // ============================================================
    public static void DatDo(PlayerStats p, int idManh, int doId, int o)
    {
        if (!SanSang(p)) return;
        var m = ManhXay(p, idManh);
        if (m == null) return;
        if (m.khoaXayToi > DatKyNiemConfig.GioUnix()) { Bao(p, "Mảnh đất này đang bị khoá xây do vi phạm!"); return; }
        var dm = DanhMucDoTrangTri.Lay();
        var d = dm != null ? dm.Tim(doId) : null;
        if (d == null) { Bao(p, "Đồ trang trí không hợp lệ!"); return; }
        // Only the count is checked here; the inventory decrement comes after every placement
        // check.
        if (TeencodeServer.KhoSo(p.accountUsername, doId) <= 0)
        { Bao(p, $"Bạn không còn {d.ten} trong kho trang trí!"); return; }

        // Tile index is row-major: with O_XAY 20, o 45 is column 5, row 2, so a 2-wide, 3-tall
        // item covers columns 5–6, rows 2–4 and must stay inside the grid.
        int col = o % DatKyNiemConfig.O_XAY, hang = o / DatKyNiemConfig.O_XAY;
        if (o < 0 || col + d.rong > DatKyNiemConfig.O_XAY || hang + d.cao > DatKyNiemConfig.O_XAY) { Bao(p, "Không đủ chỗ đặt món này!"); return; }
        for (int i = 0; i < d.rong; i++)
            for (int j = 0; j < d.cao; j++)
            {
                int chiSo = col + i + (hang + j) * DatKyNiemConfig.O_XAY;
                // Every covered tile must be open and free of items and crops.
                if (!m.ODaMo(chiSo) || m.DoVuong(chiSo, d, dm) || m.cay.ContainsKey((short)chiSo))
                { Bao(p, "Chỗ này đã có đồ, có cây, hoặc chưa mở đất!"); return; }
            }
        if (m.doVat.Count >= 400) { Bao(p, "Mảnh đất đã quá nhiều đồ trang trí!"); return; }

        // If the inventory decrement fails, nothing is placed.
        if (!TeencodeServer.KhoDoi(p.accountUsername, doId, -1)) return;
        m.doVat.Add(new DoDaDat { doId = (short)doId, o = (short)o });
        // Placement by a non-owner is recorded so GoDo, TraDoNguoiAy and AdminDatLai can return
        // the item to that account.
        if (!string.Equals(p.accountUsername, m.chuTk, StringComparison.OrdinalIgnoreCase))
            ToAmDo.GhiDat(m.id, (short)o, (short)doId, p.accountUsername);
        DaDoi(m);
        TeencodeServer.GuiKho(p);
    }

    public static void GoDo(PlayerStats p, int idManh, int o)
    {
        if (!SanSang(p)) return;
        var m = ManhXay(p, idManh);
        if (m == null) return;
        // Index of the item occupying tile o; -1 means nothing is there.
        int idx = m.DoChiemO(o, DanhMucDoTrangTri.Lay(), 0);
        if (idx < 0) return;
        var d = m.doVat[idx];
        m.doVat.RemoveAt(idx);
        // Removes the placement record and returns the account credited below.
        string ctk = ToAmDo.LayVaXoa(m.id, d.o, d.doId, m.chuTk);
        TeencodeServer.KhoDoi(ctk, d.doId, 1);                  // trả đồ về kho người đã đặt
        DaDoi(m);
        TeencodeServer.GuiKho(p);
        // The placer's inventory is refreshed too when it differs from the remover and is online.
        if (!string.Equals(ctk, p.accountUsername, StringComparison.OrdinalIgnoreCase))
        {                                                        // người đặt đang online thì gửi lại kho
            var on = TimOnline(ctk);
            if (on != null) TeencodeServer.GuiKho(on);
        }
    }

    // ============================================================
    // TRỒNG TRỌT
    // ============================================================
    public static void Cuoc(PlayerStats p, int o)
    {
        if (!SanSang(p)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        // Hoeing works only on one's own plot, close to the tile.
        if (!DungGanO(p, m.id, o)) { Bao(p, "Hãy lại gần ô đất hơn!"); return; }
        if (!m.ODaMo(o)) { Bao(p, "Miếng đất này chưa mở!"); return; }
        // An already hoed or planted tile is a silent no-op.
        if (m.cay.ContainsKey((short)o)) return;                // cuốc rồi
        if (m.Gach(3, o) != 0 || m.DoChiemO(o, DanhMucDoTrangTri.Lay(), 0) >= 0)
        { Bao(p, "Ô này đang có vật cản hoặc đồ trang trí!"); return; }
        // The plantable tile cap grows with open tiles through OTrongToiDa.
        int toiDa = DatKyNiemConfig.OTrongToiDa(m.SoMieng());
        if (m.cay.Count >= toiDa) { Bao(p, $"Đã đủ {toiDa} ô trồng! Mở thêm miếng đất để có thêm ô."); return; }

        // Health cost is adjusted by DaKham.ChiPhiMau and checked before TakeDamage.
        float chiPhi = DaKham.ChiPhiMau(p, DatKyNiemConfig.MAU_CUOC);
        if (p.CurrentHealth < chiPhi) { Bao(p, "Không đủ sức khoẻ để cuốc đất!"); return; }
        p.TakeDamage(chiPhi);
        p.AddXP(DatKyNiemConfig.XP_CUOC);
        // trangThai 1 is a hoed, empty tile; 2 is planted, in every farming method here.
        m.cay[(short)o] = new CayO { trangThai = 1 };
        DaDoi(m);
    }

    public static void Gieo(PlayerStats p, int o, string tenHat)
    {
        if (!SanSang(p) || string.IsNullOrEmpty(tenHat)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        // Only a hoed, empty tile on one's own plot; anything else returns silently.
        if (!m.cay.TryGetValue((short)o, out var c) || c.trangThai != 1) return;
        if (!DungGanO(p, m.id, o)) { Bao(p, "Hãy lại gần ô đất hơn!"); return; }

        var seed = ItemData.FindItem(tenHat);
        // A sowable seed needs Seed type, at least two growth stages and a harvest item.
        if (seed == null || seed.type != ItemData.ItemType.Seed || seed.growthStages == null ||
            seed.growthStages.Length < 2 || seed.harvestItem == null)
        { Bao(p, "Đây không phải hạt giống gieo được!"); return; }
        float chiPhi = DaKham.ChiPhiMau(p, DatKyNiemConfig.MAU_GIEO);
        if (p.CurrentHealth < chiPhi) { Bao(p, "Không đủ sức khoẻ để gieo hạt!"); return; }

        // The server removes the seed first; the client backpack is told only on success.
        if (!p.ServerTryConsumeItem(seed.itemName, 1)) { Bao(p, $"Bạn không có hạt giống này!"); return; }
        p.TargetRemoveItemFromBackpack(p.Owner, seed.itemName, 1);
        p.TakeDamage(chiPhi);
        p.AddXP(DatKyNiemConfig.XP_GIEO);

        c.trangThai = 2;
        c.hat = seed.itemName;
        c.giaiDoan = 0;
        c.tuoi = false;
        // moc starts the growth timer CapNhatCay reads.
        c.moc = DatKyNiemConfig.GioUnix();
        // The planter's display name later earns ownerBonusYield in ThuMotO.
        c.nguoiGieo = p.playerName.Value;
        ThanhTuu.Cong(p, LoaiThanhTuu.GieoHat, 1);
        DaDoi(m);
    }

    public static void Tuoi(PlayerStats p, int idManh, int o)
    {
        // Unlike Gieo, works on any plot by id, gated by DuocThu.
        if (!SanSang(p) || !manh.TryGetValue(idManh, out var m)) return;
        if (!m.DuocThu(p.playerName.Value)) { Bao(p, "Chỉ chủ đất và người được chủ cho phép mới tưới được!"); return; }
        if (!m.cay.TryGetValue((short)o, out var c) || c.trangThai != 2) return;
        if (!DungGanO(p, idManh, o)) { Bao(p, "Hãy lại gần ô đất hơn!"); return; }

        double ho = DatKyNiemConfig.GioUnix();
        // The crop is updated to now first, so one that ripened since the last update cannot be
        // watered.
        DatKyNiemManh.CapNhatCay(c, ho);
        // Already watered or ripe: no cost is taken.
        if (c.tuoi || DatKyNiemManh.CayChin(c)) return;

        float chiPhi = DaKham.ChiPhiMau(p, DatKyNiemConfig.MAU_TUOI);
        if (p.CurrentHealth < chiPhi) { Bao(p, "Không đủ sức khoẻ để tưới!"); return; }
        p.TakeDamage(chiPhi);
        p.AddXP(DatKyNiemConfig.XP_TUOI);
        c.tuoi = true;
        c.moc = ho;
        DaDoi(m);
    }

    public static void BonPhan(PlayerStats p, int idManh, int o)
    {
        if (!SanSang(p) || !manh.TryGetValue(idManh, out var m)) return;
        if (!m.DuocThu(p.playerName.Value)) { Bao(p, "Chỉ chủ đất và người được chủ cho phép mới bón phân được!"); return; }
        if (!m.cay.TryGetValue((short)o, out var c) || c.trangThai != 2) return;
        if (!DungGanO(p, idManh, o)) { Bao(p, "Hãy lại gần ô đất hơn!"); return; }

        double ho = DatKyNiemConfig.GioUnix();
        DatKyNiemManh.CapNhatCay(c, ho);
        var seed = ItemData.FindItem(c.hat);
        // Ripe means the last stage index: with 4 stages, stage 3 is ripe.
        if (seed == null || seed.growthStages == null || c.giaiDoan >= seed.growthStages.Length - 1)
        { Bao(p, "Cây đã chín rồi, không cần bón nữa!"); return; }

        // Thiếu Phân Bón thì dùng kim cương.
        const string phan = "Phân Bón";
        const int phi = 5;
        // A fertilizer item is used first; 5 diamonds only when the backpack has none.
        if (p.ServerTryConsumeItem(phan, 1))
        {
            p.TargetRemoveItemFromBackpack(p.Owner, phan, 1);
            Bao(p, $"Đã dùng 1 {phan}, cây lớn thêm một giai đoạn!");
        }
        else if (p.diamonds.Value >= phi)
        {
            p.SpendDiamonds(phi);
            Bao(p, $"Không có {phan}, đã dùng {phi} kim cương để bón.");
        }
        else
        { Bao(p, $"Bạn không có {phan} và không đủ {phi} kim cương để bón!"); return; }

        // Advances one stage directly, clears watering and restarts the timer.
        c.giaiDoan++;
        c.tuoi = false;
        c.moc = ho;
        DaDoi(m);
    }

    public static void Thu(PlayerStats p, int idManh, int o)
    {
        // No permission check at entry: anyone close enough can harvest a ripe crop, but without
        // permission it counts as theft.
        if (!SanSang(p) || !manh.TryGetValue(idManh, out var m)) return;
        if (!m.cay.TryGetValue((short)o, out var c) || c.trangThai != 2) return;
        if (!DungGanO(p, idManh, o)) { Bao(p, "Hãy lại gần ô đất hơn!"); return; }
        DatKyNiemManh.CapNhatCay(c, DatKyNiemConfig.GioUnix());
        if (!DatKyNiemManh.CayChin(c)) return;
        var seed = ItemData.FindItem(c.hat);
        if (seed == null || seed.harvestItem == null) return;
        // The penalty comes before the yield, even if the backpack then takes nothing.
        if (!m.DuocThu(p.playerName.Value)) PhatTrom(p, m, seed.harvestItem.itemName);

        // A full backpack still consumes the crop; only a notice follows.
        if (ThuMotO(p, c, seed) < 0) Bao(p, "Ba lô đầy, một phần nông sản không nhận được!");
        p.SkRoiKhiThuHoach(seed.timePerStage);
        p.GtRoiKhiThuHoach(seed.timePerStage);
        p.CkRoiKhiThuHoach();
        DaDoi(m);
    }

    /// <summary>Thu một ô chín rồi đưa ô về trạng thái đã cuốc. Trả số nông sản vào ba lô,
    /// -1 nếu ba lô không nhận đủ.</summary>
    static int ThuMotO(PlayerStats p, CayO c, ItemData seed)
    {
        // Integer Random.Range excludes the max, so +1 makes maxYield reachable: min 2, max 4
        // gives 2, 3 or 4.
        int soLuong = UnityEngine.Random.Range(seed.minYield, seed.maxYield + 1);
        if (c.nguoiGieo == p.playerName.Value) soLuong += seed.ownerBonusYield;
        var sm = p.GetComponent<SkillManager>();
        var kyNang = sm != null ? sm.GetSkill("LuckyHarvest") : null;
        // The skill doubles the yield when Random.value is at or below its total effect.
        if (kyNang != null && UnityEngine.Random.value <= kyNang.GetTotalEffect()) soLuong *= 2;
        soLuong += DaKham.ThemThuHoach(p, DaDacBiet.MuaMang);
        soLuong = Mathf.Max(1, soLuong);
        // ServerAddItem returns how many fit; the client is told only that many.
        int nhan = p.ServerAddItem(seed.harvestItem, soLuong);
        if (nhan > 0) p.TargetAddItemToBackpack(p.Owner, seed.harvestItem, nhan);

        // The tile returns to hoed whether or not everything fit.
        c.trangThai = 1;
        c.hat = "";
        c.giaiDoan = 0;
        c.tuoi = false;
        c.nguoiGieo = "";
        ThanhTuu.Cong(p, LoaiThanhTuu.ThuHoachCay, 1);
        // Rolled 5 but 3 fit gives -1.
        return nhan >= soLuong ? nhan : -1;
    }

    /// <summary>Số ô làm được mà vẫn còn ít nhất 1 máu.</summary>
    static int SoOMauDu(PlayerStats p, float mauMoiO)
    {
        if (mauMoiO <= 0f) return int.MaxValue;
        // Keeps at least 1 health: health 10, cost 3 gives floor(9 / 3) = 3 tiles; health 1 gives
        // 0.
        return Mathf.Max(0, Mathf.FloorToInt((p.CurrentHealth - 1f) / mauMoiO));
    }

    /// <summary>Gieo nhanh: gieo một loại hạt vào các ô đã cuốc còn trống theo thứ tự ô,
    /// đến khi hết ô, hết hạt hoặc hết sức khoẻ.</summary>
    public static void GieoNhanh(PlayerStats p, string tenHat)
    {
        if (!SanSang(p) || string.IsNullOrEmpty(tenHat)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        if (!DungTrongManh(p, m.id)) { Bao(p, "Hãy đứng trong mảnh đất của bạn để gieo nhanh!"); return; }

        var seed = ItemData.FindItem(tenHat);
        if (seed == null || seed.type != ItemData.ItemType.Seed || seed.growthStages == null ||
            seed.growthStages.Length < 2 || seed.harvestItem == null)
        { Bao(p, "Đây không phải hạt giống gieo được!"); return; }

        var oTrong = new List<short>();
        // Sorting makes sowing fill tiles in ascending index.
        foreach (var kv in m.cay) if (kv.Value.trangThai == 1) oTrong.Add(kv.Key);
        if (oTrong.Count == 0) { Bao(p, "Không có ô đất đã cuốc nào đang trống!"); return; }
        oTrong.Sort();

        float chiPhi = DaKham.ChiPhiMau(p, DatKyNiemConfig.MAU_GIEO);
        int coHat = p.ServerCountItem(seed.itemName);
        // Bounded by tiles, seeds and health: 5 tiles, 3 seeds and health for 4 give 3.
        int soO = Mathf.Min(oTrong.Count, Mathf.Min(coHat, SoOMauDu(p, chiPhi)));
        if (coHat <= 0) { Bao(p, $"Bạn không có {seed.itemName}!"); return; }
        if (soO <= 0) { Bao(p, "Không đủ sức khoẻ để gieo hạt!"); return; }
        // The whole batch is taken in one call; on failure nothing changes.
        if (!p.ServerTryConsumeItem(seed.itemName, soO)) { Bao(p, "Không lấy được hạt giống khỏi ba lô, thử lại!"); return; }
        p.TargetRemoveItemFromBackpack(p.Owner, seed.itemName, soO);
        p.TakeDamage(chiPhi * soO);
        p.AddXP(DatKyNiemConfig.XP_GIEO * soO);

        double ho = DatKyNiemConfig.GioUnix();
        for (int i = 0; i < soO; i++)
        {
            var c = m.cay[oTrong[i]];
            c.trangThai = 2;
            c.hat = seed.itemName;
            c.giaiDoan = 0;
            c.tuoi = false;
            c.moc = ho;
            c.nguoiGieo = p.playerName.Value;
        }
        ThanhTuu.Cong(p, LoaiThanhTuu.GieoHat, soO);
        DaDoi(m);
        // When stopped short, reaching the seed count reads as out of seeds, otherwise out of
        // health: 3 of 5 tiles with 3 seeds says out of seeds.
        string them = soO < oTrong.Count ? (soO >= coHat ? " Hết hạt giống." : " Hết sức khoẻ.") : "";
        Bao(p, $"Đã gieo {soO} ô {seed.itemName}.{them}");
    }

    /// <summary>Tưới nhanh: tưới các cây chưa tưới, chưa chín trên mảnh theo thứ tự ô,
    /// đến khi hết cây hoặc hết sức khoẻ.</summary>
    public static void TuoiNhanh(PlayerStats p, int idManh)
    {
        if (!SanSang(p) || !manh.TryGetValue(idManh, out var m)) return;
        if (!m.DuocThu(p.playerName.Value)) { Bao(p, "Chỉ chủ đất và người được chủ cho phép mới tưới được!"); return; }
        if (!DungTrongManh(p, idManh)) { Bao(p, "Hãy đứng trong mảnh đất đó để tưới nhanh!"); return; }

        double ho = DatKyNiemConfig.GioUnix();
        var canTuoi = new List<CayO>();
        var cacO = new List<short>(m.cay.Keys);
        // Sorted order means partial watering reaches the lowest tile indices first.
        cacO.Sort();
        foreach (short o in cacO)
        {
            var c = m.cay[o];
            if (c.trangThai != 2) continue;
            DatKyNiemManh.CapNhatCay(c, ho);
            if (!c.tuoi && !DatKyNiemManh.CayChin(c)) canTuoi.Add(c);
        }
        // DaDoi runs even when nothing needs water, after CapNhatCay was applied to the crops.
        if (canTuoi.Count == 0) { Bao(p, "Không có cây nào cần tưới!"); DaDoi(m); return; }

        float chiPhi = DaKham.ChiPhiMau(p, DatKyNiemConfig.MAU_TUOI);
        // 6 crops with health for 4 waters 4 and reports 4/6.
        int soCay = Mathf.Min(canTuoi.Count, SoOMauDu(p, chiPhi));
        if (soCay <= 0) { Bao(p, "Không đủ sức khoẻ để tưới!"); return; }
        p.TakeDamage(chiPhi * soCay);
        p.AddXP(DatKyNiemConfig.XP_TUOI * soCay);
        for (int i = 0; i < soCay; i++)
        {
            canTuoi[i].tuoi = true;
            canTuoi[i].moc = ho;
        }
        DaDoi(m);
        Bao(p, soCay < canTuoi.Count ? $"Đã tưới {soCay}/{canTuoi.Count} cây — hết sức khoẻ."
                                     : $"Đã tưới {soCay} cây.");
    }

    /// <summary>
    /// Thu trộm: cộng điểm tội ác, báo người thu, ghi nhật ký mảnh và báo chủ đất nếu đang online.
    /// </summary>
    static void PhatTrom(PlayerStats p, DatKyNiemManh m, string mon)
    {
        var crime = p.GetComponent<CrimeSystem>();
        // Crime points only when a CrimeSystem is present; notice and log happen regardless.
        if (crime != null) crime.ServerAddCrime(DatKyNiemConfig.TOI_AC_THU_TROM, true);
        Bao(p, $"Bạn vừa thu trộm trên đất của {m.chuTen}! +{DatKyNiemConfig.TOI_AC_THU_TROM} điểm tội ác.");
        // UTC shifted by 7 hours, formatted day/month hour:minute.
        string moc = (DateTime.UtcNow.AddHours(7)).ToString("dd/MM HH:mm");   // giờ Việt Nam
        m.GhiNhatKy($"{moc} · {p.playerName.Value} thu trộm {mon}");
        var chu = TimOnline(m.chuTk);
        // The owner is told only while online.
        if (chu != null) Bao(chu, $"{p.playerName.Value} vừa thu trộm {mon} trên Đất Kỷ Niệm của bạn!");
    }

    /// <summary>Thả một con vật từ ba lô lên đất của mình.</summary>
    public static void ThaThu(PlayerStats p, string tenVatPham)
    {
        if (!SanSang(p)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        var dm = BangVatNuoiNhe.Lay();
        var loai = dm != null ? dm.Tim(tenVatPham) : null;
        var nao = BangVatNuoiNhe.ChiSo(loai);
        // A null at any step of the name lookup refuses the release.
        if (nao == null) { Bao(p, "Con vật này chưa nuôi được ở Đất Kỷ Niệm!"); return; }
        // The animal cap grows with open tiles.
        int toi = DatKyNiemConfig.VatNuoiToiDa(m.SoMieng());
        if (m.vat.Count >= toi) { Bao(p, $"Đã đủ {toi} con! Mở thêm miếng đất để nuôi thêm."); return; }
        if (!p.ServerTryConsumeItem(loai.vatPham.itemName, 1))
        { Bao(p, $"Bạn không có {loai.vatPham.itemName} trong ba lô!"); return; }
        p.TargetRemoveItemFromBackpack(p.Owner, loai.vatPham.itemName, 1);

        var vn = new VatNuoiNhe
        {
            id = m.vatIdKe++,
            vatPham = loai.vatPham.itemName,
            luotCon = (byte)Mathf.Clamp(nao.maxHarvests, 1, 255),
        };
        m.vat.Add(vn);
        ChoAnTuMang(m);                         // máng còn thức ăn thì con mới thả được ăn luôn
        DaDoi(m);
        Bao(p, $"Đã thả {loai.vatPham.itemName} lên đất của bạn!");
    }

    public static void VatNuoi(PlayerStats p, int idManh, int vatId)
    {
        if (!SanSang(p) || !manh.TryGetValue(idManh, out var m)) return;
        // Any player standing in the plot may interact; permission matters only when collecting.
        if (!DungTrongManh(p, idManh)) { Bao(p, "Hãy vào trong mảnh đất đó!"); return; }
        int idx = m.vat.FindIndex(x => x.id == vatId);
        if (idx < 0) return;
        var vn = m.vat[idx];

        if (vn.coSanPham)
        {
            var nao = BangVatNuoiNhe.ChiSo(BangVatNuoiNhe.Lay()?.Tim(vn.vatPham));
            // cui, set in QuaNgay, picks the poor product over the good one.
            var sp = nao != null ? (vn.cui ? nao.poorHarvestItem : nao.goodHarvestItem) : null;
            if (!m.DuocThu(p.playerName.Value))                  // như cây: thu không phép là trộm
                PhatTrom(p, m, sp != null ? sp.itemName : vn.vatPham);
            if (sp != null)
            {
                // One item plus the DaKham bonus.
                int nhan = 1 + DaKham.ThemThuHoach(p, DaDacBiet.ChanNuoi);
                int roi = p.ServerAddItem(sp, nhan);
                if (roi > 0) p.TargetAddItemToBackpack(p.Owner, sp, roi);
            }
            vn.coSanPham = false;
            // At zero collections left the final drop is given and the animal removed.
            vn.luotCon = (byte)Mathf.Max(0, vn.luotCon - 1);
            ThanhTuu.Cong(p, LoaiThanhTuu.ThuHoachVatNuoi, 1);
            if (vn.luotCon <= 0)
            {
                if (nao != null && nao.finalDropItem != null)
                {
                    int roi = p.ServerAddItem(nao.finalDropItem, 1);
                    if (roi > 0) p.TargetAddItemToBackpack(p.Owner, nao.finalDropItem, roi);
                }
                m.vat.RemoveAt(idx);
                Bao(p, $"{vn.vatPham} đã hết tuổi thọ.");
            }
            DaDoi(m);
            return;
        }

        // Without a product the interaction is petting, counted once per day because QuaNgay
        // clears vuotVe.
        if (!vn.vuotVe)                                  // mỗi ngày vuốt ve một lần
        {
            vn.vuotVe = true;
            DaDoi(m);
        }
    }

    public static void ChoAn(PlayerStats p, int soLuong)
    {
        if (!SanSang(p)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        // Clamped to the room left: cap 10, trough 7, request 5 gives 3; a full trough turns a
        // positive request into 0.
        soLuong = Mathf.Clamp(soLuong, 1, DatKyNiemConfig.MANG_TOI_DA - m.mangAn);
        if (soLuong <= 0) { Bao(p, "Máng ăn đã đầy!"); return; }
        if (!p.ServerTryConsumeItem("Thức ăn gia súc", soLuong))
        { Bao(p, $"Bạn không đủ {soLuong} {"Thức ăn gia súc"}!"); return; }
        p.TargetRemoveItemFromBackpack(p.Owner, "Thức ăn gia súc", soLuong);
        m.mangAn += soLuong;
        ChoAnTuMang(m);
        DaDoi(m);
        Bao(p, $"Đã bỏ {soLuong} {"Thức ăn gia súc"} vào máng. Máng còn {m.mangAn} phần.");
    }

    /// <summary>Cho những con đang đói ăn từ máng, mỗi con một phần.</summary>
    static void ChoAnTuMang(DatKyNiemManh m)
    {
        // List order, one portion per unfed animal, stopping when the trough is empty.
        foreach (var x in m.vat)
        {
            if (m.mangAn <= 0) return;
            if (x.an) continue;
            x.an = true;
            m.mangAn--;
        }
    }

    // ---------------- QUA NGÀY ----------------
    static void QuaNgay(int ngay)
    {
        // Runs on each TimeManager day change for every plot with animals.
        if (!daNap) return;
        var dm = BangVatNuoiNhe.Lay();
        foreach (var m in manh.Values)
        {
            if (m.vat.Count == 0) continue;
            foreach (var x in m.vat)
            {
                var nao = BangVatNuoiNhe.ChiSo(dm != null ? dm.Tim(x.vatPham) : null);
                // Without stats: 3 days to adult, a product every day, poor chance 0.
                int thanh = nao != null ? Mathf.Max(1, nao.daysToAdult) : 3;
                int chu = nao != null ? Mathf.Max(1, nao.daysPerProduct) : 1;
                // Uses values from before today's increment. With thanh 3, chu 2 and ngaySong 0,
                // the animal becomes adult on the third change, then the next changes give
                // product, none, product.
                int tuoiSau = Mathf.Max(0, x.ngaySong - thanh);
                if (x.lon && tuoiSau % chu == 0)
                {
                    bool thoa = x.an && x.vuotVe;
                    float rui = nao != null ? (thoa ? nao.poorItemChanceWhenHappy : nao.poorItemChanceWhenSad) : 0f;
                    // A float in 0–100 compared with the poor-item percentage.
                    x.cui = UnityEngine.Random.Range(0f, 100f) < rui;
                    // Set even when the earlier product was never collected, so that one is
                    // replaced.
                    x.coSanPham = true;
                }
                // Capped at short.MaxValue.
                x.ngaySong = (short)Mathf.Min(short.MaxValue, x.ngaySong + 1);
                if (x.ngaySong >= thanh) x.lon = true;
                x.vuotVe = false;
                // The trough refills the daily feeding below.
                x.an = false;                           // mỗi ngày là bữa mới
            }
            ChoAnTuMang(m);                             // máng còn → ăn tiếp hôm nay
            // Every plot with animals is marked changed each day.
            DaDoi(m);
        }
    }

    // ---------------- CHO PHÉP / ADMIN ----------------
    public static void ChoPhep(PlayerStats p, string ten, bool them)
    {
        // Only the plot owner edits this list.
        if (!SanSang(p) || string.IsNullOrWhiteSpace(ten)) return;
        var m = ManhCuaToi(p);
        if (m == null) return;
        ten = ten.Trim();
        // Names over 40 characters are ignored silently.
        if (ten.Length > 40) return;
        if (them)
        {
            // The owner's own name or an existing entry is ignored; comparison is exact after
            // trimming.
            if (ten == m.chuTen || m.choPhep.Contains(ten)) return;
            if (m.choPhep.Count >= DatKyNiemConfig.CHO_PHEP_TOI_DA) { Bao(p, $"Danh sách tối đa {DatKyNiemConfig.CHO_PHEP_TOI_DA} người!"); return; }
            m.choPhep.Add(ten);
            Bao(p, $"{ten} giờ được thu hoạch và tưới trên đất của bạn.");
        }
        else if (!m.choPhep.Remove(ten)) return;
        DaDoi(m);
    }

    /// <summary>Đặt lại toàn bộ gạch của mảnh; đồ trang trí trả về kho người đã đặt.</summary>
    public static void AdminDatLai(PlayerStats p, int id)
    {
        // Admin only, IsAdmin above 0.
        if (p == null || p.IsAdmin <= 0 || !manh.TryGetValue(id, out var m)) return;
        for (int l = 0; l < DatKyNiemConfig.SO_LOP_GACH; l++) m.lop[l] = null;
        // Each item goes to the account LayVaXoa returns, clearing its record.
        foreach (var z in m.doVat) TeencodeServer.KhoDoi(ToAmDo.LayVaXoa(m.id, z.o, z.doId, m.chuTk), z.doId, 1);
        m.doVat.Clear();
        DaDoi(m, luuNgay: true);
        Bao(p, $"[Admin] Đã đặt lại gạch mảnh {id + 1} của {m.chuTen} (đồ trang trí trả về kho).");
    }

    /// <summary>Thu nhanh: thu mọi cây chín trên mảnh theo thứ tự ô; ba lô đầy thì dừng.
    /// Chỉ chủ đất hoặc người được chủ cho phép.</summary>
    public static void ThuNhanh(PlayerStats p, int idManh)
    {
        if (!SanSang(p) || !manh.TryGetValue(idManh, out var m)) return;
        if (!m.DuocThu(p.playerName.Value))
        { Bao(p, "Thu nhanh chỉ dùng trên đất của bạn hoặc đất bạn được cho phép!"); return; }
        if (!DungTrongManh(p, idManh)) { Bao(p, "Hãy đứng trong mảnh đất đó để thu nhanh!"); return; }

        double ho = DatKyNiemConfig.GioUnix();
        var chins = new List<short>(m.cay.Keys);
        chins.Sort();
        int thuDuoc = 0, non = 0;
        bool day = false;
        foreach (short o in chins)
        {
            var c = m.cay[o];
            if (c.trangThai != 2) continue;
            DatKyNiemManh.CapNhatCay(c, ho);
            if (!DatKyNiemManh.CayChin(c)) continue;
            var seed = ItemData.FindItem(c.hat);
            if (seed == null || seed.harvestItem == null) continue;
            int roi = ThuMotO(p, c, seed);
            p.SkRoiKhiThuHoach(seed.timePerStage);
            p.GtRoiKhiThuHoach(seed.timePerStage);
            p.CkRoiKhiThuHoach();
            thuDuoc++;
            // On a full backpack the loop stops; that tile counts in thuDuoc but its items are not
            // added to non.
            if (roi < 0) { day = true; break; }
            non += roi;
        }
        // Marked changed even when nothing was harvested, after CapNhatCay ran on the crops.
        DaDoi(m);
        if (thuDuoc == 0) { Bao(p, "Chưa có cây nào chín!"); return; }
        Bao(p, day ? $"Đã thu {thuDuoc} ô — ba lô đầy, dọn bớt rồi thu tiếp!"
                   : $"Đã thu {thuDuoc} ô, được {non} nông sản.");
    }

    /// <summary>Bỏ một ô trồng trên đất của mình.</summary>
    public static void BoOTrong(PlayerStats p, int o)
    {
        if (!SanSang(p)) return;
        var m = ManhCuaToi(p);
        // Removing the tile discards any crop on it.
        if (m == null || !m.cay.Remove((short)o)) return;
        DaDoi(m);
    }

    /// <summary>Khoá xây N ngày (0 = mở lại).</summary>
    public static void AdminKhoaXay(PlayerStats p, int id, int soNgay)
    {
        if (p == null || p.IsAdmin <= 0 || !manh.TryGetValue(id, out var m)) return;
        // In Unix seconds: 3 days is now + 259,200; 0 or less unlocks.
        m.khoaXayToi = soNgay <= 0 ? 0 : (long)DatKyNiemConfig.GioUnix() + (long)soNgay * 86400;
        DaDoi(m, luuNgay: true);
        Bao(p, soNgay <= 0 ? $"[Admin] Đã mở khoá xây mảnh {id + 1}." : $"[Admin] Đã khoá xây mảnh {id + 1} trong {soNgay} ngày.");
    }
}
