/*
 * Builds and sends Bảng Vàng and the appearance of listed characters on the server. Database reads
 * run on Task.Run; their results come back through a concurrent queue that a self-created hidden
 * component drains in Update, so tables and network sends are only touched on the main thread.
 * XinBangVang serves the cached table until it expires; otherwise it adds the requester to a
 * waiting list and starts at most one read. XongDoc then overlays live values for players online
 * on this server, sorts and trims the rows, caches them and serves everyone waiting. XinNgoaiHinh
 * answers from live players first, then from a 30-second cache, and reads the database only for
 * the names left over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using FishNet.Connection;
using UnityEngine;

/// <summary>
/// BẢNG VÀNG — đọc CSDL trên luồng phụ (async) rồi trả xếp hạng cho người xin.
/// </summary>
public class ThanhTuuServer : MonoBehaviour
{
    /// <summary>
    /// Holds the single hidden component; OnDestroy clears it so that DamBaoCo creates a new one.
    /// </summary>
    static ThanhTuuServer inst;
    /// <summary>
    /// The only state written from worker threads; every other static field is used on the main
    /// thread through this queue.
    /// </summary>
    static readonly ConcurrentQueue<Action> viecLuongChinh = new ConcurrentQueue<Action>();

    /// <summary>Tự sinh khi cần — KHÔNG cần gắn tay vào prefab.</summary>
    static void DamBaoCo()
    {
        if (inst != null) return;
        var go = new GameObject("[ThanhTuuServer]");
        // DontDestroyOnLoad keeps the queue draining across scene loads. Without it, callbacks
        // queued before a scene change would not run until a later request created a new instance.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<ThanhTuuServer>();
    }

    void Update()
    {
        // Drains every queued callback each frame. Each one runs in its own try/catch, so one
        // failure is logged and does not stop the rest.
        while (viecLuongChinh.TryDequeue(out var a))
        {
            try { a(); } catch (Exception e) { Debug.LogError("[Bảng Vàng] " + e.Message); }
        }
    }

    void OnDestroy() { if (inst == this) inst = null; }

    // ── Xếp hạng đã dựng — đọc 1 lần ở CSDL, phát đi cho mọi người dùng chung ──
    static BangVangDong[] bang;
    static string[] taiKhoanTheoHang;
    /// <summary>
    /// Starts at -1 and bang starts null, so the first request always triggers a read.
    /// </summary>
    static float hanBang = -1f;
    /// <summary>
    /// Stays true from the moment a read starts until XongDoc runs, so concurrent requests join
    /// dangCho instead of starting another read.
    /// </summary>
    static bool dangDoc;
    static readonly List<PlayerStats> dangCho = new List<PlayerStats>();

    // ── Ngoại hình nhân vật trên bảng — nhớ tạm để khỏi đọc CSDL liên tục ──
    static readonly Dictionary<string, KeyValuePair<float, NgoaiHinhDong>> nhoNgoaiHinh
        = new Dictionary<string, KeyValuePair<float, NgoaiHinhDong>>();

    /// <summary>Số tên tối đa mỗi lượt xin ngoại hình — chặn ở đường vào.</summary>
    const int TEN_TOI_DA = 30;

    public static void XinNgoaiHinh(PlayerStats p, string[] tenNhanVat)
    {
        if (p == null || tenNhanVat == null) return;
        DamBaoCo();

        // Maps display names to live server players; if two players share a name, the later one
        // overwrites the earlier.
        var trenServerNay = new Dictionary<string, PlayerStats>();
        foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (ps != null && ps.IsServerInitialized && ps.playerName.Value != null && ps.playerName.Value.Length > 0)
                trenServerNay[ps.playerName.Value] = ps;

        var coNgay     = new List<NgoaiHinhDong>();
        var canDoc = new List<string>();
        const float GIAY_NHO_NGOAI_HINH = 30f;   // hết hạn thì tra lại — trang bị có thể đổi giữa chừng
        float gio = Time.realtimeSinceStartup;
        // Only the first TEN_TOI_DA entries are looked at. Empty names and names over 60
        // characters are skipped, and repeated names are removed only from the database list.
        for (int i = 0; i < tenNhanVat.Length && i < TEN_TOI_DA; i++)
        {
            string tenThat = tenNhanVat[i];
            if (string.IsNullOrEmpty(tenThat) || tenThat.Length > 60) continue;
            // Priority order: live player, then a cache entry younger than 30 seconds, then the
            // database.
            if (trenServerNay.TryGetValue(tenThat, out PlayerStats ps)) coNgay.Add(NgoaiHinhSong(ps));
            else if (nhoNgoaiHinh.TryGetValue(tenThat, out var nho) && gio - nho.Key < GIAY_NHO_NGOAI_HINH) coNgay.Add(nho.Value);
            else if (!canDoc.Contains(tenThat)) canDoc.Add(tenThat);
        }

        DatabaseManager db = DatabaseManager.Instance;
        // If nothing needs reading, or there is no database, the reply is sent at once with what
        // was found.
        if (canDoc.Count == 0 || db == null) { GuiNgoaiHinh(p, coNgay); return; }

        Task.Run(() =>
        {
            List<DatabaseManager.NgoaiHinhTho> tho = null;
            try { tho = db.ThanhTuuDocNgoaiHinh(canDoc); }
            catch (Exception e) { Debug.LogError("[Talnetix Danh] Đọc ngoại hình: " + e.Message); }
            // Runs even when the read threw: tho stays null, and only the live and cached entries
            // are sent.
            viecLuongChinh.Enqueue(() =>
            {
                var kq = new List<NgoaiHinhDong>(coNgay);
                if (tho != null) foreach (var t in tho)
                {
                    var tho2 = new NgoaiHinhDong { ten = t.ten, gioiTinh = t.gioiTinh,
                        danhHieu = "", canh = "", haoRaldavex = "", trangPhuc = "" };
                    try
                    {
                        // equippedItems slots are read in order: 0 title, 1 wing, 2 aura, 3
                        // outfit. Bad JSON is swallowed, leaving empty strings.
                        string[] slot = JsonUtility.FromJson<InventorySaveData>(t.khoDo)?.equippedItems;
                        if (slot != null)
                        {
                            if (slot.Length > 0) tho2.danhHieu = slot[0] ?? "";
                            if (slot.Length > 1) tho2.canh     = slot[1] ?? "";
                            if (slot.Length > 2) tho2.haoRaldavex = slot[2] ?? "";
                            if (slot.Length > 3) tho2.trangPhuc = slot[3] ?? "";
                        }
                    }
                    catch { }
                    // Caches the entry with the time it was read, for the 30-second check on later
                    // requests.
                    nhoNgoaiHinh[tho2.ten] = new KeyValuePair<float, NgoaiHinhDong>(Time.realtimeSinceStartup, tho2);
                    kq.Add(tho2);
                }
                GuiNgoaiHinh(p, kq);
            });
        });
    }

    static NgoaiHinhDong NgoaiHinhSong(PlayerStats ps)
    {
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        OutfitVisualController ov = ps.GetComponent<OutfitVisualController>();
        // Gender is 1 only when the player's base animator is the configured female one.
        int gt = ov != null && cfg.hinhNu != null && ov.baseAnimator == cfg.hinhNu ? 1 : 0;
        return new NgoaiHinhDong { ten = ps.playerName.Value, gioiTinh = gt,
            danhHieu = ps.equippedTitleId.Value ?? "", canh = ps.equippedWingId.Value ?? "",
            haoRaldavex = ps.equippedAuraId.Value ?? "", trangPhuc = ps.equippedOutfitId.Value ?? "" };
    }

    /// <summary>
    /// An empty result is not sent either.
    /// </summary>
    static void GuiNgoaiHinh(PlayerStats p, List<NgoaiHinhDong> kq)
    {
        // Người xin đã rời đi trong lúc chờ CSDL thì thôi.
        if (p == null || p.Owner == null || !p.Owner.IsValid || kq.Count == 0) return;
        p.TargetNgoaiHinh(p.Owner, kq.ToArray());
    }

    /// <summary>Gửi bảng cho mọi người đang chờ.</summary>
    static void GuiChoNguoiDangCho()
    {
        // The waiting list is copied and cleared before sending, so each waiting player is served
        // once, and requests that arrive later start a new wait.
        var dong = new List<PlayerStats>(dangCho);
        dangCho.Clear();
        foreach (var p in dong) Gui(p);
    }

    static void XongDoc(List<DatabaseManager.BangVangTho> tho)
    {
        // Cleared first so that the next expired request can start a new read.
        dangDoc = false;
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // người đang ONLINE ngay trên server này: lấy số TƯƠI và trang bị đang mặc.
        var trenServerNay = new Dictionary<string, PlayerStats>(StringComparer.OrdinalIgnoreCase);
        // Usernames are matched ignoring case, as in Gui.
        foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (ps != null && ps.IsServerInitialized && !string.IsNullOrEmpty(ps.accountUsername))
                trenServerNay[ps.accountUsername] = ps;

        var dong = new List<KeyValuePair<string, BangVangDong>>();
        if (tho != null) foreach (var t in tho)
        {
            var d = new BangVangDong { ten = t.ten, capDo = t.capDo, xu = t.xu, kimCuong = t.kimCuong,
                diem = t.diem, gioiTinh = t.gioiTinh, danhHieu = "", canh = "", haoRaldavex = "", trangPhuc = "" };
            // For online players, live values replace the stored ones. A negative
            // ServerDiemThanhTuu keeps the database score.
            if (trenServerNay.TryGetValue(t.username, out PlayerStats onl))
            {
                d.ten = onl.playerName.Value;
                d.capDo = onl.CurrentLevel;
                d.xu = onl.coins.Value;
                d.kimCuong = onl.diamonds.Value;
                int diemT = onl.ServerDiemThanhTuu();
                if (diemT >= 0) d.diem = diemT;
                d.danhHieu = onl.equippedTitleId.Value ?? "";
                d.canh = onl.equippedWingId.Value ?? "";
                d.haoRaldavex = onl.equippedAuraId.Value ?? "";
                d.trangPhuc = onl.equippedOutfitId.Value ?? "";
            }
            else if (!string.IsNullOrEmpty(t.khoDo))
            {
                // Không online ở đây: lấy trang bị đang mặc từ kho đồ đã lưu.
                try
                {
                    string[] slot = JsonUtility.FromJson<InventorySaveData>(t.khoDo)?.equippedItems;
                    if (slot != null)
                    {
                        if (slot.Length > 0) d.danhHieu = slot[0] ?? "";
                        if (slot.Length > 1) d.canh     = slot[1] ?? "";
                        if (slot.Length > 2) d.haoRaldavex = slot[2] ?? "";
                        if (slot.Length > 3) d.trangPhuc = slot[3] ?? "";
                    }
                }
                catch { }
            }
            // Rows with zero points are dropped, which is why five extra rows are read.
            if (d.diem <= 0) continue;   // chưa đạt mục nào — khỏi chiếm chỗ trên bảng
            dong.Add(new KeyValuePair<string, BangVangDong>(t.username, d));
        }
        // Sorts by points descending, then level, then coins. For example, two players with 300
        // points at levels 40 and 35 are ranked with level 40 first.
        dong.Sort((a, b) =>
        {
            int s = b.Value.diem.CompareTo(a.Value.diem);
            if (s != 0) return s;
            s = b.Value.capDo.CompareTo(a.Value.capDo);
            return s != 0 ? s : b.Value.xu.CompareTo(a.Value.xu);
        });
        if (dong.Count > cfg.soNguoiBangVang) dong.RemoveRange(cfg.soNguoiBangVang, dong.Count - cfg.soNguoiBangVang);

        bang = new BangVangDong[dong.Count];
        taiKhoanTheoHang = new string[dong.Count];
        for (int i = 0; i < dong.Count; i++)
        {
            // Ranks are 1-based and follow the sorted order.
            dong[i].Value.hang = i + 1;
            bang[i] = dong[i].Value;
            taiKhoanTheoHang[i] = dong[i].Key;
        }
        // A failed read also ends up here with an empty table, which is then served until this
        // expiry.
        hanBang = Time.realtimeSinceStartup + cfg.giayLamMoiBangVang;
        // Phục vụ luôn những người đang chờ bảng.
        GuiChoNguoiDangCho();
    }

    /// <summary>Xin bảng mở ra. Nếu bảng cũ còn mới thì phục vụ luôn không đụng CSDL.</summary>
    public static void XinBangVang(PlayerStats p)
    {
        if (p == null) return;
        DamBaoCo();
        // A cached table that has not expired is sent without touching the database.
        if (bang != null && Time.realtimeSinceStartup < hanBang) { Gui(p); return; }
        // A player is listed once however many times they ask while waiting.
        if (!dangCho.Contains(p)) dangCho.Add(p);
        if (dangDoc) return;
        DatabaseManager db = DatabaseManager.Instance;
        // With no database, everyone waiting is sent the current table, or an empty one.
        if (db == null) { GuiChoNguoiDangCho(); return; }
        dangDoc = true;
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // Reads five extra rows to make up for zero-point rows that XongDoc drops.
        int soDoc = cfg.soNguoiBangVang + 5;
        bool anAdmin = cfg.anAdminKhoiBangVang;
        Task.Run(() =>
        {
            List<DatabaseManager.BangVangTho> tho = null;
            try { tho = db.ThanhTuuDocBangVang(soDoc, anAdmin); }
            catch (Exception e) { Debug.LogError("[Bảng Vàng] Đọc CSDL: " + e.Message); }
            viecLuongChinh.Enqueue(() => XongDoc(tho));
        });
    }

    /// <summary>Gửi bảng kèm hạng và điểm của chính người xin.</summary>
    static void Gui(PlayerStats p)
    {
        if (p == null || p.Owner == null || !p.Owner.IsValid) return;
        // Rank stays 0 when the requester is not in the table.
        int hang = 0;
        if (taiKhoanTheoHang != null)
            for (int i = 0; i < taiKhoanTheoHang.Length; i++)
                if (string.Equals(taiKhoanTheoHang[i], p.accountUsername, StringComparison.OrdinalIgnoreCase))
                    { hang = i + 1; break; }
        // A null table is sent as an empty array, and the requester's own score is raised to at
        // least 0.
        p.TargetBangVang(p.Owner, bang ?? Array.Empty<BangVangDong>(), hang,
            Mathf.Max(0, p.ServerDiemThanhTuu()));
    }
}
