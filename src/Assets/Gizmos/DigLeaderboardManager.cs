using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FishNet;
using UnityEngine;

/// <summary>
/// BẢNG XẾP HẠNG ĐÀO KHO BÁU — xếp theo tổng giá trị xu của thẻ đang giữ,
/// trao thưởng cho các hạng đầu khi sang tháng mới.
///
/// Bảng lưu ra file JSON trong persistentDataPath. Người đang online nhận quà
/// thẳng vào dữ liệu đào; người offline được ghi quà vào hồ sơ trong CSDL.
/// </summary>
public class DigLeaderboardManager : MonoBehaviour
{
    public static DigLeaderboardManager Instance { get; private set; }

    // ─── KHAI BÁO HẠNG ───
    //
    // Phần tử 0 = hạng 1, phần tử 4 = hạng 5.
    // Số hạng được trao thưởng = thuongTheoHang.Length.
    [Header("Phần thưởng — theo thứ tự hạng 1 → 5")]
    [Tooltip("Phần tử 0 = hạng 1, phần tử 4 = hạng 5. " +
             "Kéo thả vật phẩm và nhập vàng/kim cương ngay tại đây.")]
    public PhanThuong[] thuongTheoHang =
    {
        new PhanThuong { ghiChu = "Hạng 1", vang = 500000, kimCuong = 25 },
        new PhanThuong { ghiChu = "Hạng 2", vang = 300000, kimCuong = 15 },
        new PhanThuong { ghiChu = "Hạng 3", vang = 150000, kimCuong = 10 },
        new PhanThuong { ghiChu = "Hạng 4", vang =  80000, kimCuong =  6 },
        new PhanThuong { ghiChu = "Hạng 5", vang =  50000, kimCuong =  3 },
    };

    [Header("Cách tính điểm (CŨ — giờ xếp hạng theo giá trị xu của thẻ đang giữ)")]
    [Tooltip("Không còn dùng để xếp hạng. Giữ lại cho file BXH cũ đọc được.")]
    public int[] diemMoiBac = { 1, 3, 10, 30, 100 };
    [Header("Hiển thị")]
    [Tooltip("Bảng hiện bao nhiêu hạng cho người chơi xem.")]
    public int soHangHienThi = 10;
    [Tooltip("Loa lên chat thế giới khi trao thưởng.")]
    public bool loaKhiTraoThuong = true;

    private readonly Dictionary<string, Dong> bang = new Dictionary<string, Dong>();
    private int thangCuoi = -1;
    private static string DuongDanFile =>
        Path.Combine(Application.persistentDataPath, "dig_leaderboard.json");

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
        Nap();
    }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Start()
    {
        // A month read from the file takes priority. The value stays -1 while TimeManager does not
        // exist yet.
        if (thangCuoi < 0) thangCuoi = ThangHienTai();
        TimeManager.OnDayChanged += KhiSangNgay;
    }
    private void OnApplicationQuit() { TimeManager.OnDayChanged -= KhiSangNgay; }

    // ─── CHỐT BẢNG KHI SANG THÁNG ───
    // Gọi qua OnDayChanged rồi so chỉ số tháng, để khỏi phải bắt đúng sự kiện
    // "ngày mùng 1".
    private void KhiSangNgay(int ngay)
    {
        // Only the server closes out the month. Clients keep their own table untouched.
        if (!InstanceFinder.IsServerStarted) return;
        int tb = ThangHienTai();
        if (tb == thangCuoi) return;

        // Rewards must be given before bang.Clear(), because TraoThuong ranks from the live table.
        // If thangCuoi was still -1, the announcement says "the month just ended" instead of a
        // month number.
        TraoThuong(thangCuoi);
        bang.Clear();
        thangCuoi = tb;
        // Saving after the switch stores the new month with an empty table, so a reload does not
        // hand out the same rewards again.
        Luu();
    }

    /// <summary>
    /// "tháng 7" / "tháng 1 năm 2" / "tháng vừa rồi" (khi chưa biết đang ở tháng nào).
    /// </summary>
    private static string TenThang(int chiSo)
    {
        // Game VỪA BẬT, chưa biết mình đang ở tháng nào.
        if (chiSo < 0) return "tháng vừa rồi";
        // Inverse of ThangHienTai. Index 14 gives nam = 2 and thang = 3.
        int nam = chiSo / 12 + 1, thang = chiSo % 12 + 1;
        return nam <= 1 ? $"tháng {thang}" : $"tháng {thang} năm {nam}";
    }

    public static float GiayConLai()
    {
        var tm = TimeManager.Instance;
        if (tm == null) return 0f;
        int phutTrongNgay = tm.currentHour.Value * 60 + tm.currentMinute.Value;
        // Assumes 30 days in every month and scales each remaining in-game minute by 15. Example:
        // day 29 at 12:00 gives 720 minutes into the day, so (30-29)*1440 + (1440-720) = 2160
        // minutes, which returns 32400. Past day 30 the result is clamped to 0.
        int phutConLai = (30 - tm.currentDay.Value) * 1440 + (1440 - phutTrongNgay);
        return Mathf.Max(0, phutConLai) * 15f;
    }
    private static int ThangHienTai()
    {
        var tm = TimeManager.Instance;
        // -1 = chưa biết tháng; tháng là CHỈ SỐ ĐƠN ĐIỆU để biết bảng đã sang chưa.
        if (tm == null) return -1;
        // Month index counted from zero across years. Example: year 2, month 3 gives 1*12 + 2 =
        // 14. TenThang(14) turns this back into month 3, year 2.
        return (tm.currentYear.Value - 1) * 12 + (tm.currentMonth.Value - 1);
    }

    // ─── GHI CÔNG — server ───
    /// <summary>
    /// Cộng một thẻ vào bảng của người chơi. Gọi MỘT LẦN cho mỗi thẻ;
    /// nhận N thẻ cùng loại thì gọi N lần với cùng `the`.
    /// </summary>
    public void GhiCong(string user, string tenNhanVat, ItemData the)
    {
        if (!InstanceFinder.IsServerStarted) return;
        if (string.IsNullOrEmpty(user) || the == null) return;
        int bac = (int)the.cardRarity;
        // Points still follow the old per-rarity weights, and any rarity outside the array counts
        // as 1. Ranking never reads diem.
        int cong = diemMoiBac != null && bac >= 0 && bac < diemMoiBac.Length
            ? diemMoiBac[bac] : 1;

        if (!bang.TryGetValue(user, out var d))
        {
            d = new Dong { user = user, ten = tenNhanVat };
            bang[user] = d;
        }
        if (d.the == null) d.the = new List<TheDem>();
        d.ten = tenNhanVat;   // tên có thể đổi giữa tháng
        d.diem = d.diem + cong;
        d.soThe = d.soThe + 1;
        d.lucCapNhat = System.DateTime.UtcNow.Ticks;

        // Cards are counted by asset name. The same name found again increments the existing entry
        // instead of adding a new one.
        var loi = d.the.Find(x => x.ma == the.name);
        if (loi == null) d.the.Add(loi = new TheDem { ma = the.name, so = 0 });
        loi.so = loi.so + 1;

        var top = TimThe(d.theQuy);
        // Thẻ quý nhất: bậc cao hơn, hoặc cùng bậc mà giá thu mua cao hơn.
        if (top == null
            || the.cardRarity > top.cardRarity
            || (the.cardRarity == top.cardRarity
                && PetCardMarket.GiaThuMua(the) > PetCardMarket.GiaThuMua(top)))
            d.theQuy = the.name;

        // Every card rewrites the whole JSON file.
        Luu();
    }

    /// <summary>
    /// Bỏ bớt số thẻ khỏi bảng khi thẻ rời tay người chơi.
    /// </summary>
    public void TheRoiTay(string user, string maThe, int so)
    {
        if (!InstanceFinder.IsServerStarted) return;
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(maThe) || so <= 0) return;
        if (!bang.TryGetValue(user, out var d) || d.the == null) return;
        var loi = d.the.Find(x => x.ma == maThe);
        if (loi == null) return;
        // Removing more than is recorded clamps to zero, and the entry is then dropped.
        loi.so = Mathf.Max(0, loi.so - so);
        if (loi.so == 0) d.the.Remove(loi); // loại bỏ hẳn thẻ đã hết
        Luu();
    }

    /// <summary>Tìm thẻ trong catalog theo mã, có nhớ kết quả.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, ItemData> theTheoMa
        = new System.Collections.Generic.Dictionary<string, ItemData>();
    private static ItemData TimThe(string ma)
    {
        if (string.IsNullOrEmpty(ma)) return null;
        // Nhớ cả kết quả null, để mã sai không bị tra lại mỗi lần.
        if (theTheoMa.TryGetValue(ma, out var cached)) return cached;
        cached = ItemData.FindItem(ma);
        theTheoMa[ma] = cached;
        return cached;
    }

    /// <summary>Tổng giá trị xu và số thẻ đang giữ của một dòng.</summary>
    private static DaTinh Tinh(Dong d)
    {
        var t = new DaTinh { d = d };
        if (d.the == null) return t;
        foreach (var loi in d.the)
        {
            if (loi == null || loi.so <= 0) continue;
            var th = TimThe(loi.ma); if (th == null) continue;
            t.giaTri += PetCardMarket.GiaThuMua(th) * loi.so;
            t.soThe += loi.so;
        }
        return t;
    }
    private struct DaTinh { public Dong d; public long giaTri; public int soThe; }

    // ─── ĐỌC BẢNG ───
    // Thứ tự: xu → số thẻ → cập nhật sớm hơn.
    private List<DaTinh> SapXep()
    {
        // Players whose held cards are worth 0 xu, or are all missing from the catalog, are never
        // ranked. On a full tie, the player updated earlier ranks higher.
        return bang.Values.Select(Tinh)
            .Where(x => x.giaTri > 0)
            .OrderByDescending(x => x.giaTri)
            .ThenByDescending(x => x.soThe)
            .ThenBy(x => x.d.lucCapNhat)
            .ToList();
    }

    /// <summary>Hạng của mình (1-based, 0 = chưa có) + bảng hạng hiển thị.</summary>
    public DigRankRow[] LayBangXepHang(string userCuaMinh,
                                       out int hangCuaMinh, out long giaTriCuaMinh)
    {
        var top = SapXep();
        // Rank 0 also covers a player who is in the table but holds nothing of value.
        hangCuaMinh = 0; giaTriCuaMinh = 0;

        // Xếp hạng theo XU nên hiển thị cũng là XU.
        for (int i = 0; i < top.Count; i++)
            if (top[i].d.user == userCuaMinh)
            {
                hangCuaMinh = i + 1;
                giaTriCuaMinh = top[i].giaTri;
                break;
            }

        // Always at least one row while anyone is ranked, even if soHangHienThi ≤ 0. Example: 3
        // ranked players with soHangHienThi = 10 gives 3 rows. An empty table gives an empty
        // array.
        int n = Mathf.Min(top.Count, Mathf.Max(1, soHangHienThi));
        var rows = new DigRankRow[n];
        for (int i = 0; i < n; i++)
        {
            var d = top[i].d;
            rows[i] = new DigRankRow
            {
                hang = i + 1,
                ten = string.IsNullOrEmpty(d.ten) ? d.user : d.ten,
                giaTri = top[i].giaTri,
                soThe = top[i].soThe,
                theQuy = d.theQuy ?? "",
                laMinh = d.user == userCuaMinh,
            };
        }
        return rows;
    }

    /// <summary>Vàng và kim cương của từng hạng, để UI hiển thị.</summary>
    public void LayThuong(out int[] vang, out int[] kimCuong)
    {
        int n = thuongTheoHang != null ? thuongTheoHang.Length : 0;
        vang = new int[n];
        kimCuong = new int[n];
        for (int i = 0; i < n; i++)
        {
            if (thuongTheoHang[i] == null) continue;
            vang[i] = thuongTheoHang[i].vang;
            kimCuong[i] = thuongTheoHang[i].kimCuong;
        }
    }

    // ─── TRAO THƯỞNG CÁC HẠNG ĐẦU ───
    private void TraoThuong(int chiSoThangChot)
    {
        if (thuongTheoHang == null || thuongTheoHang.Length == 0) return;

        // Taking at most as many players as there are reward slots keeps thuongTheoHang[i] in
        // range.
        var top = SapXep().Take(thuongTheoHang.Length).ToList();
        if (top.Count == 0)
        {
            Debug.Log("[DigLB] Sang thang moi nhung khong ai con giu the nao — khong trao thuong.");
            return;
        }
        string tenThang = TenThang(chiSoThangChot);

        // Người đang online: quà vào thẳng dữ liệu đào của họ.
        var dangOnline = FindObjectsByType<PlayerDigging>(FindObjectsSortMode.None);

        for (int i = 0; i < top.Count; i++)
        {
            var p = thuongTheoHang[i];
            // An empty slot skips that rank. Lower ranks do not move up to take it.
            if (p == null) continue;

            // Each winner gets a separate DigQuaCho. Negative gold or diamonds configured in the
            // Inspector are paid as 0.
            var qua = new DigQuaCho
            {
                lyDo = $"BXH Đào Kho Báu {tenThang} — hạng {i + 1}",
                vang = Mathf.Max(0, p.vang),
                kimCuong = Mathf.Max(0, p.kimCuong),
            };
            // Vật phẩm riêng của từng hạng.
            if (p.vatPham != null)
            {
                foreach (var vp in p.vatPham)
                {
                    if (vp == null || vp.vatPham == null || vp.soLuong <= 0) continue;
                    qua.vatPham.Add(new DigVatPhamCho
                    {
                        tenVatPham = vp.vatPham.name,
                        soLuong = vp.soLuong,
                    });
                }
            }

            CatQuaVaoKho(top[i].d.user, qua, dangOnline);
        }

        if (loaKhiTraoThuong) Loa(top, tenThang);
        Debug.Log($"[DigLB] Da trao thuong {tenThang} cho {top.Count} nguoi dan dau.");
    }

    // ─── ĐƯA QUÀ VÀO KHO ĐÀO CỦA NGƯỜI ĐÓ ───
    private void CatQuaVaoKho(string user, DigQuaCho qua, PlayerDigging[] dangOnline)
    {
        if (DatabaseManager.Instance == null) return;

        if (dangOnline != null)
        {
            foreach (var pd in dangOnline)
            {
                if (pd == null || pd.Stats == null) continue;
                if (pd.Stats.accountUsername != user) continue;
                if (pd.DuLieu.quaCho == null) pd.DuLieu.quaCho = new List<DigQuaCho>();
                pd.DuLieu.quaCho.Add(qua);
                pd.LuuDuLieu();
                pd.Bao("Bạn có phần thưởng BXH! Mở bảng Thợ Đào để nhận.");
                // Only the first object matching the account receives the reward. The database is
                // not touched in that case.
                return;
            }
        }

        // Không online → đọc hồ sơ từ CSDL.
        // null = lỗi CSDL, "" = chưa có bản ghi. Hồ sơ hỏng thì không ghi đè.
        string raw = DatabaseManager.Instance.LoadDigPlayer(user);
        if (raw == null)
        {
            Debug.LogError($"[DigBXH] Không đọc được hồ sơ đào của '{user}' (lỗi CSDL) — CHƯA trao quà BXH: "
                         + JsonUtility.ToJson(qua));
            return;
        }
        DigSaveData data;
        // An empty string means no profile exists yet, so a new profile is created to hold the
        // reward.
        if (raw.Length == 0)
        {
            data = new DigSaveData();
        }
        else
        {
            // A parse exception is treated like a null result, so a damaged profile is not
            // overwritten.
            try { data = JsonUtility.FromJson<DigSaveData>(raw); } catch { data = null; }
            if (data == null)
            {
                Debug.LogError($"[DigBXH] Hồ sơ đào của '{user}' hỏng — KHÔNG ghi đè, CHƯA trao quà BXH: "
                             + JsonUtility.ToJson(qua));
                return;
            }
        }
        if (data.quaCho == null) data.quaCho = new List<DigQuaCho>();
        data.quaCho.Add(qua);
        DatabaseManager.Instance.SaveDigPlayer(user, JsonUtility.ToJson(data));
    }
    private void Loa(List<DaTinh> top, string tenKy)
    {
        if (InstanceFinder.ServerManager == null || top.Count == 0) return;
        var sb = new StringBuilder($"⛏ BXH ĐÀO KHO BÁU {tenKy}: ");
        // The announcement names at most the top three, even when more ranks are rewarded.
        int n = Mathf.Min(3, top.Count);
        for (int i = 0; i < n; i++)
            sb.Append($"{i + 1}.{top[i].d.ten}({top[i].giaTri:N0} xu) ");
        sb.Append("— Chúc mừng!");
        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Hệ Thống",
            message = sb.ToString(),
        }, true, FishNet.Transporting.Channel.Reliable);
    }

    // ─── LƯU / NẠP ───
    private void Nap()
    {
        try
        {
            // With no file, thangCuoi stays -1 and Start fills it in.
            if (!File.Exists(DuongDanFile)) return;
            var f = JsonUtility.FromJson<LuuFile>(File.ReadAllText(DuongDanFile));
            if (f == null) return;
            // An old file with no month field gets the LuuFile default of -1.
            thangCuoi = f.thangCuoi;
            bang.Clear();
            if (f.dong != null)
                foreach (var d in f.dong)
                    if (d != null && !string.IsNullOrEmpty(d.user))
                    {
                        if (d.the == null) d.the = new List<TheDem>();   // file cũ không có danh sách thẻ
                        bang[d.user] = d;
                    }
            Debug.Log($"[DigLB] Nap bang: {bang.Count} nguoi, thang {thangCuoi}.");
        }
        catch (Exception e) { Debug.LogWarning("[DigLB] Loi doc bang: " + e.Message); }
    }
    private void Luu()
    {
        try
        {
            var f = new LuuFile { thangCuoi = thangCuoi, dong = bang.Values.ToList() };
            // Write errors are only logged. The table in memory keeps working, but it may be lost
            // when the game closes.
            File.WriteAllText(DuongDanFile, JsonUtility.ToJson(f));
        }
        catch (Exception e) { Debug.LogWarning("[DigLB] Loi luu bang: " + e.Message); }
    }

    [Serializable] public class VatPhamThuong
    {
        [Tooltip("Kéo thả ItemData vào đây.")]
        public ItemData vatPham;
        [Tooltip("Số lượng.")]
        public int soLuong = 1;
    }
    [Serializable] public class PhanThuong
    {
        public int vang;
        public int kimCuong;
        [Tooltip("Chỉ để bạn dễ nhìn, không ảnh hưởng gì.")]
        public string ghiChu = "Hạng ?";
        [Tooltip("Vật phẩm kèm theo. Để trống cũng được.")]
        public List<VatPhamThuong> vatPham = new List<VatPhamThuong>();
    }
    [Serializable] private class TheDem { public string ma; public int so; }
    [Serializable] private class Dong
    {
        public string user;
        public string ten;
        /// <summary>
        /// Still serialized so older leaderboard files keep the same shape.
        /// </summary>
        public int diem;
        public int soThe;
        public long lucCapNhat;
        public List<TheDem> the = new List<TheDem>();
        public string theQuy = "";
    }
    /// <summary>
    /// JsonUtility only writes public fields of [Serializable] classes, so these classes must stay
    /// in this form for the file to load.
    /// </summary>
    [Serializable] private class LuuFile { public int thangCuoi = -1; public List<Dong> dong = new List<Dong>(); }
}
