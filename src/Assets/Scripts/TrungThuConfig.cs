/*
 * Serves as the single settings asset for the Trung Thu event, plus the pure helper methods that
 * turn its numbers into game values. Lay loads the asset once from Resources and caches it,
 * creating an empty instance if none is found. DienMacDinh refills any list that is null or empty,
 * so code can index bacTho, quay, top and the others without checking them. CongThucNgay seeds
 * System.Random from the round and day, so every caller that passes the same pair gets the same
 * recipes. ChiaNongSan fills empty crop lists on demand from the ordinary seed list, sorted by
 * growth time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Sự kiện Trung Thu: làm Bánh Trung Thu theo công thức trong ngày, dắt Thỏ Ngọc về cho Chị Hằng,
// tranh thỏ bằng oẳn tù tì, quầy đổi điểm. Ngày tính theo giờ VN (gioLechNgay = 7).
[CreateAssetMenu(fileName = "TrungThuConfig", menuName = "NongTrai/Sự Kiện Trung Thu")]
public class TrungThuConfig : ScriptableObject
{
    public const string MA = "trungthu";
    /// <summary>
    /// Used in two ways. LaBanh compares it with the Unity object name of an ItemData, and
    /// TrungThuClient.Banh passes it to ItemData.FindItem to count cakes in the backpack.
    /// </summary>
    public const string BANH = "TT_banh_trung_thu";

    [Header("Thời gian")]
    public int soNgayMacDinh = 15;
    /// <summary>
    /// HomNay passes this to SuKienTetConfig.NgayVN, so it sets the hour at which the event day
    /// rolls over.
    /// </summary>
    public int gioLechNgay = 7;

    /// <summary>
    /// Sets the length of the array that CongThucNgay returns; a negative value gives an empty
    /// array.
    /// </summary>
    [Header("Làm bánh (công thức đổi mỗi ngày)")]
    public int soCongThuc = 3;
    /// <summary>
    /// If any one of the three lists is empty when CongThucNgay runs, ChiaNongSan clears all three
    /// and rebuilds them, which also replaces entries typed into the other two.
    /// </summary>
    [Tooltip("Tên file nông sản trồng nhanh / trồng vừa / cây lâu năm. Để trống thì chia ba các hạt giống thường theo thời gian mọc.")]
    public List<string> nongSanNhanh = new List<string>();
    public List<string> nongSanVua = new List<string>();
    public List<string> nongSanLauNam = new List<string>();
    /// <summary>
    /// How much of each crop one recipe asks for: one fast, one medium and one long-growing crop
    /// per recipe.
    /// </summary>
    public int soNhanh = 5;
    public int soVua = 3;
    public int soLauNam = 1;
    public int toiDaMotLan = 100;
    [Tooltip("Đổi 1 bánh lấy bấy nhiêu điểm quầy.")]
    public int diemMoiBanh = 10;

    [Header("Thỏ Ngọc hoang")]
    public string[] cacMap = new string[] { "City", "KhuVucRung", "Land", "VuonCay" };
    [Tooltip("Mỗi giờ thả bấy nhiêu thỏ = max(thoToiThieu, online / nguoiMoiTho), trần thoToiDa.")]
    public int thoToiThieu = 10;
    /// <summary>
    /// SoThoGio divides the online count by this; zero or less turns the per-player term off,
    /// leaving thoToiThieu.
    /// </summary>
    public int nguoiMoiTho = 2;
    public int thoToiDa = 40;
    [Tooltip("Không thả thỏ trong bấy nhiêu giây cuối giờ.")]
    public int giayChuaCuoiGio = 300;
    public float cachChoCu = 8f;
    public int nhoChoCu = 60;
    [Tooltip("Thỏ ngồi chờ bấy nhiêu phút rồi nhảy đi.")]
    public float phutChoToiDa = 20f;
    [Tooltip("Tỉ lệ độ tham ăn 1, 2, 3… bánh (số phần tử = số bánh tối đa).")]
    public List<float> tiLeTham = new List<float> { 22f, 20f, 17f, 14f, 11f, 8f, 5f, 3f };

    [Header("Dắt thỏ")]
    public float banKinhDat = 2.5f;
    public float banKinhCham = 2.6f;
    public float phutHanDat = 20f;
    [Tooltip("Vừa đổi chủ thì được yên bấy nhiêu giây, không ai tranh.")]
    public float giayYen = 30f;
    public float giayDoiIt = 40f;
    public float giayDoiNhieu = 90f;
    [Tooltip("Đòi ăn quá bấy nhiêu giây không được cho ăn thì thỏ bỏ đi.")]
    public float giayChoAnToiDa = 60f;
    [Tooltip("Cứ bấy nhiêu giây phải đi xa chỗ cũ ít nhất oKiemDi ô.")]
    public float giayKiemDi = 120f;
    public float oKiemDi = 6f;

    [Header("Tranh thỏ")]
    public int banhTranh = 2;
    public float giayChonTay = 10f;
    public int soVanHoaToiDa = 3;
    [Tooltip("Trong bán kính này quanh Chị Hằng không ai được tranh thỏ.")]
    public float vungCamTranh = 8f;

    [Header("Quà nộp thỏ")]
    public int xuMoiBanh = 5000;
    public List<BacTho> bacTho;
    public List<SuKienTetConfig.NhomRuot> monPhu;

    [Header("Ăn Bánh Trung Thu")]
    public List<SuKienTetConfig.NhomRuot> ruotBanh;

    [Header("Quầy đổi điểm")]
    public List<MonQuay> quay;

    [Header("Quà top (gửi thư khi hết sự kiện)")]
    public List<SuKienTetConfig.HangTop> top;

    /// <summary>Bậc thỏ theo số bánh đã ăn; tiLeCa = % bốc cá rẻ / thường / khá / quý / huyền thoại.</summary>
    [Serializable]
    public class BacTho
    {
        /// <summary>
        /// Display name of the tier; tu and den are the inclusive range of cakes eaten that
        /// BacCuaTho matches.
        /// </summary>
        public string ten;
        public int tu;
        public int den;
        /// <summary>
        /// One percentage per fish grade, five in all; each default row adds up to 100.
        /// </summary>
        public float[] tiLeCa;
        public bool coMonPhu;
        public BacTho(string t, int a, int b, float[] ca, bool phu) { ten = t; tu = a; den = b; tiLeCa = ca; coMonPhu = phu; }
    }

    /// <summary>kieu: 0 thú cưỡi (chỉ số ngẫu nhiên) · 1 món lẻ · 2 món chồng được.</summary>
    [Serializable]
    public class MonQuay
    {
        public string ten;
        public int diem;
        public int kieu;
        public MonQuay(string t, int d, int k) { ten = t; diem = d; kieu = k; }
    }

    /// <summary>
    /// The three collectible items. The "suu_tam" group of ruotBanh draws from these, and the same
    /// names sit in the counter list as stackable items.
    /// </summary>
    public static readonly string[] ST_TT = new string[] { "ST_khung_trang", "ST_ten_trang", "ST_chan_den_long" };

    /// <summary>
    /// Static, so one loaded asset is shared by every caller for the rest of the session.
    /// </summary>
    static TrungThuConfig _cache;
    public static TrungThuConfig Lay()
    {
        if (_cache != null) return _cache;
        // Needs an asset named TrungThuConfig in a Resources folder; without one, the next line
        // falls back to an in-memory instance with default values.
        _cache = Resources.Load<TrungThuConfig>("TrungThuConfig");
        if (_cache == null) _cache = CreateInstance<TrungThuConfig>();
        // Safe to call even though OnEnable has already run, because each fill is guarded by a
        // null or empty check.
        _cache.DienMacDinh();
        return _cache;
    }

    /// <summary>
    /// Unity calls this when the asset is loaded or created, so defaults exist even on paths that
    /// do not go through Lay.
    /// </summary>
    void OnEnable() { DienMacDinh(); }

    /// <summary>
    /// Replaces only lists that are null or empty. A list that has entries is kept exactly as it
    /// is, even if it is short or out of order.
    /// </summary>
    public void DienMacDinh()
    {
        // The tiers run 1–2, 3–4, 5–6 and 7–99 cakes, and each fish row adds up to 100. Only the
        // two upper tiers set coMonPhu.
        if (bacTho == null || bacTho.Count == 0)
            bacTho = new List<BacTho>
            {
                new BacTho("Thỏ Đồng", 1, 2, new float[] { 60f, 30f, 8f, 2f, 0f }, false),
                new BacTho("Thỏ Bạc", 3, 4, new float[] { 40f, 35f, 18f, 6f, 1f }, false),
                new BacTho("Thỏ Vàng", 5, 6, new float[] { 25f, 35f, 25f, 12f, 3f }, true),
                new BacTho("Thỏ Trăng Rằm", 7, 99, new float[] { 10f, 30f, 30f, 22f, 8f }, true),
            };
        // The second arguments are 30, 30, 25 and 15, which add up to 100.
        if (monPhu == null || monPhu.Count == 0)
            monPhu = new List<SuKienTetConfig.NhomRuot>
            {
                SuKienTetConfig.Nhom("nhuom", 30f, 1, 1, SuKienTetConfig.Nhuom()),
                SuKienTetConfig.Nhom("day", 30f, 1, 1, SuKienTetConfig.Day()),
                SuKienTetConfig.Nhom("keo", 25f, 1, 3, SuKienTetConfig.Keo()),
                SuKienTetConfig.Nhom("ve", 15f, 1, 2, VeSuKien.DanhSach()),
            };
        // The second arguments are 24, 24, 13, 13, 10, 8, 6 and 2, which add up to 100.
        if (ruotBanh == null || ruotBanh.Count == 0)
            ruotBanh = new List<SuKienTetConfig.NhomRuot>
            {
                SuKienTetConfig.Nhom("vat_nuoi", 24f, 2, 1, SuKienTetConfig.VatNuoi()),
                SuKienTetConfig.Nhom("do_mo", 24f, 2, 1, SuKienTetConfig.DoMo()),
                SuKienTetConfig.Nhom("nhuom", 13f, 1, 1, SuKienTetConfig.Nhuom()),
                SuKienTetConfig.Nhom("day", 13f, 1, 1, SuKienTetConfig.Day()),
                SuKienTetConfig.Nhom("ve", 10f, 1, 2, VeSuKien.DanhSach()),
                SuKienTetConfig.Nhom("keo", 8f, 1, 3, SuKienTetConfig.Keo()),
                SuKienTetConfig.Nhom("suu_tam", 6f, 1, 4, SuKienTetConfig.DeuNhau(ST_TT)),
                SuKienTetConfig.Nhom("da", 2f, 1, 4, SuKienTetConfig.DeuNhau(new string[] { "DN_da_thang_sao" })),
            };
        // The counter items use kieu 0, 1 and 2, as described in the MonQuay summary.
        if (quay == null || quay.Count == 0)
            quay = new List<MonQuay>
            {
                new MonQuay("TC_tho_ngoc", 500, 0), new MonQuay("BB_den_ong_sao", 200, 1), new MonQuay("BB_dieu_ca_chep", 200, 1),
                new MonQuay("ST_khung_trang", 50, 2), new MonQuay("ST_ten_trang", 50, 2), new MonQuay("ST_chan_den_long", 50, 2),
            };
        // The first two arguments run 1–1, 2–3, 4–10, 11–30 and 31–100 with no gaps. HangCua
        // returns null for any rank outside these bands.
        if (top == null || top.Count == 0)
            top = new List<SuKienTetConfig.HangTop>
            {
                new SuKienTetConfig.HangTop(1, 1, 200, 2000000, 1), new SuKienTetConfig.HangTop(2, 3, 120, 1200000, 1),
                new SuKienTetConfig.HangTop(4, 10, 60, 600000, 1), new SuKienTetConfig.HangTop(11, 30, 25, 250000, 1),
                new SuKienTetConfig.HangTop(31, 100, 10, 100000, 1),
            };
        // These repeat the field initialisers, so an asset saved with these fields emptied still
        // gets working values.
        if (cacMap == null || cacMap.Length == 0) cacMap = new string[] { "City", "KhuVucRung", "Land", "VuonCay" };
        if (tiLeTham == null || tiLeTham.Count == 0) tiLeTham = new List<float> { 22f, 20f, 17f, 14f, 11f, 8f, 5f, 3f };
    }

    public static int HomNay() { return SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), Lay().gioLechNgay); }
    public static bool LaBanh(ItemData it) { return it != null && it.name == BANH; }

    /// <summary>"★★★" — mỗi sao một bánh thỏ đòi ăn.</summary>
    public static string Sao(int tham) { return new string('★', Mathf.Clamp(tham, 0, 15)); }
    public static string TenTay(int t) { return CuaKenhConfig.TenTay(t); }
    public static int SoTay(int a, int b) { return CuaKenhConfig.SoTay(a, b); }

    /// <summary>Số bánh tối đa một con thỏ đòi ăn.</summary>
    public int ThamToiDa { get { return Mathf.Clamp(tiLeTham.Count, 1, 15); } }

    /// <summary>Bốc độ tham ăn (1..ThamToiDa) theo tiLeTham.</summary>
    public int BocThamAn()
    {
        float tong = 0f;
        // Negative weights count as zero. Only the first ThamToiDa entries are read, so entries
        // past the fifteenth are ignored.
        for (int i = 0; i < ThamToiDa; i++) tong += Mathf.Max(0f, tiLeTham[i]);
        float r = UnityEngine.Random.value * tong;
        // This is a weighted pick. For example, with the default weights the total is 100; r = 30
        // minus 22 leaves 8, minus 20 gives −12, so the method returns 2. If every weight is zero,
        // r starts at 0 and the first step returns 1.
        for (int i = 0; i < ThamToiDa; i++) { r -= Mathf.Max(0f, tiLeTham[i]); if (r <= 0f) return i + 1; }
        // Reached only if float rounding leaves r a little above zero after the last weight.
        return 1;
    }

    /// <summary>Số thỏ thả trong 1 giờ theo online hiện tại.</summary>
    public int SoThoGio(int online)
    {
        int theoNguoi = nguoiMoiTho > 0 ? Mathf.Max(0, online) / nguoiMoiTho : 0;
        // Example with the defaults: online 50 gives 25, max(10, 25) = 25, and the result stays
        // 25. Online 100 gives 50, which is clamped to 40. The result is never below 1.
        return Mathf.Clamp(Mathf.Max(thoToiThieu, theoNguoi), 1, Mathf.Max(1, thoToiDa));
    }

    /// <summary>Bậc thỏ của số bánh đã ăn (ít hơn bậc đầu thì lấy bậc đầu).</summary>
    public BacTho BacCuaTho(int soBanh)
    {
        if (bacTho == null || bacTho.Count == 0) return null;
        foreach (var b in bacTho) if (soBanh >= b.tu && soBanh <= b.den) return b;
        // Reached when no tier contains soBanh. A count below the first tier's tu, such as 0, gets
        // the first tier; any other unmatched count gets the last tier.
        return soBanh < bacTho[0].tu ? bacTho[0] : bacTho[bacTho.Count - 1];
    }

    public SuKienTetConfig.HangTop HangCua(int hang)
    {
        // Returns the first band whose range contains the rank, or null if none does.
        foreach (var h in top) if (hang >= h.tu && hang <= h.den) return h;
        return null;
    }

    /// <summary>Bậc quà của 1 món: cao nhất giữa bảng Tết và các nhóm Trung Thu.</summary>
    public int BacCua(string tenFile)
    {
        // Starts from the Tet table's tier for the item. Any Trung Thu group that contains the
        // same file name can only raise this value.
        int b = SuKienTetConfig.Lay().BacCua(tenFile);
        foreach (var ds in new[] { ruotBanh, monPhu })
            foreach (var nh in ds)
                foreach (var m in nh.mon)
                    if (m.ten == tenFile) b = Mathf.Max(b, nh.bac);
        return b;
    }

    /// <summary>Các công thức của một ngày trong đợt: mỗi công thức 1 nông sản nhanh + 1 vừa + 1 lâu năm,
    /// bốc cố định theo (đợt, ngày) để server và máy người chơi thấy như nhau.</summary>
    public List<SuKienTetConfig.NguyenLieu>[] CongThucNgay(long dot, int ngay)
    {
        if (nongSanNhanh.Count == 0 || nongSanVua.Count == 0 || nongSanLauNam.Count == 0) ChiaNongSan();
        // unchecked lets the multiplication wrap instead of throwing. For example, round 5 and day
        // 2 give the seed 5 × 7919 + 2 = 39597. The order of the Next calls below is part of the
        // result, so reordering them changes every recipe.
        var rnd = new System.Random(unchecked((int)(dot % 1000003) * 7919 + ngay));
        var ds = new List<SuKienTetConfig.NguyenLieu>[Mathf.Max(0, soCongThuc)];
        for (int i = 0; i < ds.Length; i++)
        {
            ds[i] = new List<SuKienTetConfig.NguyenLieu>();
            // An empty category is left out of the recipe, so a recipe can have fewer than three
            // ingredients.
            if (nongSanNhanh.Count > 0) ds[i].Add(new SuKienTetConfig.NguyenLieu(nongSanNhanh[rnd.Next(nongSanNhanh.Count)], soNhanh));
            if (nongSanVua.Count > 0) ds[i].Add(new SuKienTetConfig.NguyenLieu(nongSanVua[rnd.Next(nongSanVua.Count)], soVua));
            if (nongSanLauNam.Count > 0) ds[i].Add(new SuKienTetConfig.NguyenLieu(nongSanLauNam[rnd.Next(nongSanLauNam.Count)], soLauNam));
        }
        return ds;
    }

    /// <summary>Chia ba nông sản của các hạt giống thường theo thời gian mọc: nhanh / vừa / lâu năm.</summary>
    void ChiaNongSan()
    {
        var hat = new List<ItemData>();
        foreach (string f in SuKienHoaConfig.HAT_THUONG)
        {
            ItemData h = ItemData.FindItem(f);
            if (h != null && h.harvestItem != null) hat.Add(h);
        }
        // With fewer than three usable seeds the lists stay as they are. CongThucNgay then simply
        // leaves out the empty categories.
        if (hat.Count < 3) return;
        // Sorts by total growth time, timePerStage × number of stages; a missing stage array
        // counts as one stage.
        hat.Sort((a, b) => (a.timePerStage * (a.growthStages?.Length ?? 1)).CompareTo(b.timePerStage * (b.growthStages?.Length ?? 1)));
        nongSanNhanh.Clear(); nongSanVua.Clear(); nongSanLauNam.Clear();
        // The split is by thirds of the sorted list. For example, with 10 seeds, i = 0–3 gives
        // fast (0, 3, 6 and 9 are below 10), i = 4–6 gives medium (below 20), and i = 7–9 gives
        // long, so the split is 4/3/3.
        for (int i = 0; i < hat.Count; i++)
            (i * 3 < hat.Count ? nongSanNhanh : i * 3 < hat.Count * 2 ? nongSanVua : nongSanLauNam).Add(hat[i].harvestItem.name);
    }
}
