/*
 * Holds every tunable value of the village's fifty main missions in one ScriptableObject asset,
 * which Lay() loads once from Resources and hands to every caller as a static cache. Coin rewards
 * come from QuaXuCua: missions 41 and up read the thuGom table, and lower missions read
 * per-mission int fields found by reflection on their names. Item rewards in QuaVatPhamCua follow
 * the same split and then append one extra item named in the quaThem table. Diamonds come only
 * from quaThem, through QuaKcCua. The thuGom and quaThem lists are initialised from the static
 * builders MacDinhThuGom and MacDinhQuaThem, so a new asset or the fallback instance carries the
 * default tables until they are edited.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CẤU HÌNH CÁC NHIỆM VỤ CHÍNH CỦA BUÔN LÀNG — đặt trong Resources/NhiemVuChinh/.
/// </summary>
[CreateAssetMenu(fileName = "CauHinhNhiemVuChinh", menuName = "NongTrai/Cấu hình nhiệm vụ chính")]
public class NhiemVuChinhConfig : ScriptableObject
{
    [Tooltip("Hoạt ảnh cô giúp việc đi theo (dùng chung với người giúp việc thuê: Animation/Npc_farm/FarmWorker_NPC.controller — cần các state Idle_Up/Down/Right, Walk_Up/Down/Right).")]
    public RuntimeAnimatorController animGiupViec;
    [Tooltip("Hình đứng mặc định của cô giúp việc (hình đầu của prefab FarmWorker_NPC).")]
    public Sprite hinhGiupViec;

    [Tooltip("Ảnh bao hạt trên bảng cân (để trống = vẽ ô vuông màu bao tải).")]
    public Sprite anhBaoNv21;

    [Tooltip("Hoạt ảnh vị khách (cần state Idle_Up/Down/Right, Walk_Up/Down/Right; có Left càng tốt). Trống = mượn của cô giúp việc NV5.")]
    public RuntimeAnimatorController animKhachNv33;
    [Tooltip("Hình đứng mặc định của vị khách.")]
    public Sprite hinhKhachNv33;

    // ---- Các vật phẩm thu gom MẶC ĐỊNH, chia theo nhóm trong game ----
    const string QUA_VUON = "Quả Chuối|Quả Đào|Quả Đu Đủ|Quả Dừa|Quả Hồng|Quả Lê|Quả Xoài";
    /// <summary>
    /// Eight pipe-separated item names kept as one string. It is used whole as a collection row for
    /// mission 50 and as the first half of DO_CHUONG.
    /// </summary>
    const string DO_CHUONG_TOT =
        "Chai Sữa Bò|Trứng gà vàng|Nấm Thường|Lông Cừu|Lông Dê|Trứng Đà Điểu Vàng|Cỏ Bốn Lá|Lông Cáo Hảo Hạng";
    /// <summary>
    /// The concatenation adds the '|' separator itself, giving one sixteen-name row string: the
    /// eight names above followed by eight more. Mission 48 asks for 10 distinct kinds out of these
    /// sixteen.
    /// </summary>
    const string DO_CHUONG =
        DO_CHUONG_TOT + "|Phân Bò|Sữa Cừu|Sữa Dê|Trứng gà đen|Nấm Độc|Trứng Đà Điểu|Cỏ Ba Lá|Lông Cáo";

    [Header("Giao diện")]
    [Tooltip("Ảnh nút Nhiệm Vụ ở cột nút bên phải. Để trống = dùng ảnh cuộn giấy vẽ bằng code.")]
    public Sprite anhNut;

    /// <summary>
    /// Static cache shared by all callers of Lay(). daTim records that the Resources lookup has
    /// already run, so the lookup is attempted only once while the static state lives, even if it
    /// found nothing.
    /// </summary>
    static NhiemVuChinhConfig cache;
    static bool daTim;

    /// <summary>Cấu hình thu gom của một nhiệm vụ hàng hoá (null nếu nhiệm vụ đó không phải hàng hoá).</summary>
    public ThuGomNv ThuGom(int nv)
    {
        // Linear scan over the serialized list that skips null entries. If two entries carry the
        // same nv, the first in list order wins. A number without an entry, which includes 1–40,
        // gives null, and callers turn that into a reward of 0.
        if (thuGom != null)
            foreach (var g in thuGom) if (g != null && g.nv == nv) return g;
        return null;
    }

    /// <summary>Dựng sẵn các nhiệm vụ thu gom mặc định.</summary>
    static DongThuGom D(string mon, int so, int loai = 0, string nhan = null)
        => new DongThuGom { mon = mon, soLuong = so, soLoai = loai, nhan = nhan };
    /// <summary>
    /// Builds one collection mission from rows made by D. The coin reward is not passed in but
    /// looked up from XuThuGom by mission number. The params array is copied into a new List, so
    /// the row order written below is the order kept.
    /// </summary>
    static ThuGomNv N(int nv, int tran, params DongThuGom[] dong)
        => new ThuGomNv { nv = nv, tranMoiNgay = tran, quaXu = XuThuGom(nv), dong = new List<DongThuGom>(dong) };
    /// <summary>
    /// Fixed coin table for missions 41–50; any other number falls through every comparison to
    /// 50000. Example: nv 44 fails the 41, 42 and 43 tests, matches the fourth and returns 1600000.
    /// </summary>
    static int XuThuGom(int nv)
        => nv == 41 ? 550000 : nv == 42 ? 5500000 : nv == 43 ? 7500000
         : nv == 44 ? 1600000 : nv == 45 ? 800000 : nv == 46 ? 1000000 : nv == 47 ? 1000000 : nv == 48 ? 650000 : nv == 49 ? 650000 : nv == 50 ? 2700000 : 50000;

    /// <summary>
    /// Creates a new list with new row objects on every call, so each instance gets its own copy
    /// and editing one never alters the defaults. A mission's minimum length in days is its row
    /// total divided by tranMoiNgay, rounded up.
    /// </summary>
    public static List<ThuGomNv> MacDinhThuGom()
    {
        var l = new List<ThuGomNv>();
        // Mission 41: 5000+4000+5000+6000+5000 = 25000 items at 2000 a day, so at least 13 days
        // (12.5 rounded up).
        l.Add(N(41, 2000,
            D("Lúa Mì", 5000), D("Lúa Mạch", 4000),
            D("Khoai Tây", 5000), D("Bắp Ngô", 6000), D("Cà Rốt", 5000)));

        // Mission 42: 750+500+750+500+350+725 = 3575 items at 300 a day, so at least 12 days.
        l.Add(N(42, 300,
            D("Táo Đỏ", 750), D("Táo Xanh", 500),
            D("Quả Cam", 750), D("Nho Tím", 500), D("Nho Xanh", 350), D("Quả Việt Quất", 725)));

        // Mission 43: 125+125+75+75+75+25+63 = 563 items at 45 a day, so at least 13 days.
        l.Add(N(43, 45,
            D("Chai Sữa Bò", 125), D("Trứng gà vàng", 125), D("Nấm Thường", 75), D("Lông Cừu", 75), D("Lông Dê", 75),
            D("Trứng Đà Điểu Vàng", 25), D("Cỏ Bốn Lá", 63)));

        // Keys starting with '#' stand for whole categories, and the third argument is the number
        // of distinct kinds required. For example, the first row asks for 1500 fish from at least
        // 24 different species. Total 3125 items at 250 a day, so at least 13 days.
        l.Add(N(44, 250,
            D("#ca_thuong", 1500, 24), D("#ca_vua", 1200, 38), D("#ca_quy", 375, 30), D("#ca_hiem", 50, 16)));

        // Mission 45: 155+130+78+63+40+25+8+3 = 502 items at 40 a day, so at least 13 days.
        l.Add(N(45, 40,
            D("Sắt Vụn", 155), D("Đất Sét", 130), D("Rác Thải", 78), D("Khối Bạc", 63), D("Dầu Mỏ", 40),
            D("Khối Vàng", 25), D("Thạch Anh Thô", 8), D("Kim Cương Thô", 3)));

        // Mission 46 has the lowest cap, 6 a day, for 10+2+25+12+8+8+1+3+1 = 70 items, so at least
        // 12 days.
        l.Add(N(46, 6,
            D("Thỏi Thép", 10), D("Lõi Thép", 2), D("Gạch Men", 25), D("Thỏi Bạc", 12), D("Thỏi Vàng Ròng", 8),
            D("Vải Bạt", 8), D("Tấm Nhựa", 1), D("Lăng Kính", 3), D("Kim Cương Mài", 1)));

        // Mission 47: 3×30 + 3×6 = 108 bottles at 9 a day, exactly 12 days.
        l.Add(N(47, 9,
            D("Rượu Nho", 30), D("Rượu Táo", 30), D("Rượu Mạch", 30), D("Rượu Kinh Nghiệm", 6),
            D("Rượu Mùa Màng", 6), D("Rượu Mạch Nha Đậm", 6)));

        // Mission 48 mixes a category key, the sixteen-name DO_CHUONG string and another category
        // key. Each row passes its own label, replacing the automatic name. Total 2000+200+525 =
        // 2725 items at 230 a day, so at least 12 days.
        l.Add(N(48, 230,
            D("#nong_san", 2000, 30, "Nông sản (đủ 30 loại)"),
            D(DO_CHUONG, 200, 10, "Đồ chuồng trại (đủ 10 loại)"),
            D("#ca", 525, 70, "Cá (đủ 70 loài)")));

        // A single row: 750 dishes covering at least 60 different recipes, at 60 a day, so at
        // least 13 days.
        l.Add(N(49, 60,
            D("#mon_nau", 750, 60, "Món nấu (đủ 60 món khác nhau)")));

        // Mission 50 mixes four kind-counted rows with three plain single-item rows. The first row
        // names six items and requires six kinds, so every one of them must appear. Total
        // 500+150+20+150+15+2+5 = 842 items at 65 a day, so at least 13 days.
        l.Add(N(50, 65,
            D("Quả Cam|Táo Đỏ|Táo Xanh|Nho Tím|Nho Xanh|Quả Việt Quất", 500, 6, "Quả cây 24 giờ (đủ 6 loại)"),
            D(DO_CHUONG_TOT, 150, 6, "Đồ chuồng loại tốt (đủ 6 loại)"),
            D("#ca_hiem", 20, 10, "Cá rất hiếm (đủ 10 loài)"),
            D("#mon_nau", 150, 40, "Món nấu (đủ 40 món)"),
            D("Thỏi Vàng Ròng", 15), D("Kim Cương Mài", 2), D("Rượu Mùa Màng", 5)));

        return l;
    }

    // ---- Quà kim cương + VẬT PHẨM MẶC ĐỊNH theo TÊN (ItemData.itemName) cho từng nhiệm vụ ----
    static QuaThemNv Q(int nv, int kc, string vatPham = null)
        => new QuaThemNv { nv = nv, kimCuong = kc, vatPham = vatPham };
    /// <summary>Bảng kim cương + vật phẩm mặc định của CẢ 50 nhiệm vụ.</summary>
    public static List<QuaThemNv> MacDinhQuaThem()
    {
        var l = new List<QuaThemNv>();
        // The four arrays group missions by diamond reward: the first two groups both give 3, the
        // third 8 and the fourth 12. Together with missions 1, 29 and 40–50 added below, each
        // number from 1 to 50 appears exactly once: 14+5+15+3+2+11 = 50 rows.
        int[] KC_RANH = { 2, 3, 20, 21, 22, 23, 24, 26, 27, 28, 35, 36, 37, 39 };
        int[] KC_NAP = { 4, 5, 9, 14, 16 };
        int[] KC_GANH_HET = { 6, 7, 8, 11, 12, 13, 15, 17, 19, 25, 30, 31, 32, 33, 38 };
        int[] KC_MAC_DINH = { 10, 18, 34 };
        foreach (int nv in KC_RANH) l.Add(Q(nv, 3));
        foreach (int nv in KC_NAP) l.Add(Q(nv, 3));
        foreach (int nv in KC_GANH_HET) l.Add(Q(nv, 8));
        foreach (int nv in KC_MAC_DINH) l.Add(Q(nv, 12));
        // Mission 1 gives no diamonds, only one item found by name. Q never sets soLuong, so the
        // count stays at its default of 1.
        l.Add(Q(1, 0, "Gem_Blue"));
        l.Add(Q(29, 23, "Gem_Yellow"));

        // Each of missions 40–50 has its own diamond amount, so they are added one by one.
        // Missions 45 and 50 also carry a named item.
        l.Add(Q(40, 40));
        l.Add(Q(41, 30));
        l.Add(Q(42, 30));
        l.Add(Q(43, 35));
        l.Add(Q(44, 30));
        l.Add(Q(45, 35, "Gem_Red"));
        l.Add(Q(46, 35));
        l.Add(Q(47, 35));
        l.Add(Q(48, 30));  // gộp nông sản + đồ chuồng + cá
        l.Add(Q(49, 30));  // 750 món nấu
        l.Add(Q(50, 100, "Gem_Green"));

        // Rows were appended group by group; sorting by nv puts them in 1..50 order. QuaThem does
        // not depend on this order, because it scans the whole list.
        l.Sort((a, b) => a.nv.CompareTo(b.nv));
        return l;
    }

    /// <summary>Thưởng thêm của một nhiệm vụ (null nếu chưa có dòng cho nhiệm vụ đó).</summary>
    public QuaThemNv QuaThem(int nv)
    {
        // Same first-match scan as ThuGom. A mission with no row gives null, which QuaKcCua turns
        // into 0 diamonds and QuaVatPhamCua into no extra item.
        if (quaThem != null)
            foreach (var q in quaThem) if (q != null && q.nv == nv) return q;
        return null;
    }

    /// <summary>Xu thưởng của một nhiệm vụ (NV1 ở quaXu, NV2-40 ở quaXuNvN, nhóm thu gom ở thuGom[].quaXu).</summary>
    public int QuaXuCua(int nv)
    {
        // Missions 41 and above never use reflection. Their coins live in the matching thuGom
        // entry, and a missing entry pays 0.
        if (nv >= 41) { var g = ThuGom(nv); return g != null ? g.quaXu : 0; }
        // The field name is built from the number: nv 7 looks up "quaXuNv7" (80000 by default) and
        // nv 1 looks up "quaXu". GetField with no binding flags finds only public fields, so a
        // renamed, non-public or absent field gives 0 without an error.
        var f = typeof(NhiemVuChinhConfig).GetField(nv == 1 ? "quaXu" : "quaXuNv" + nv);
        // The type check stops a same-named field of another type from being cast. GetValue(this)
        // reads the value held by this instance, including edits saved in the asset.
        return (f != null && f.FieldType == typeof(int)) ? (int)f.GetValue(this) : 0;
    }
    /// <summary>Kim cương thưởng thêm: chưa có dòng cho nhiệm vụ đó thì quà bằng không.</summary>
    public int QuaKcCua(int nv)
    {
        var q = QuaThem(nv);
        // kimCuong below 0 is clamped to 0, since the Min attribute only constrains Inspector
        // edits, not values set from code.
        return q == null ? 0 : Mathf.Max(0, q.kimCuong);
    }

    /// <summary>Vật phẩm thưởng của một nhiệm vụ (danh sách riêng của nhiệm vụ + vật phẩm theo tên trong quaThem).</summary>
    public List<QuaVatPham> QuaVatPhamCua(int nv)
    {
        // A new list is built on each call, but the QuaVatPham objects added below are the
        // config's own instances. A caller that edits an entry therefore edits the asset's data.
        var l = new List<QuaVatPham>();
        if (nv >= 41)
        {
            // Both branches drop entries with no item or a count below 1, so an empty Inspector
            // slot yields nothing rather than a null reward.
            var g = ThuGom(nv);
            if (g?.quaVatPham != null)
                foreach (var q in g.quaVatPham) if (q != null && q.item != null && q.soLuong > 0) l.Add(q);
        }
        else
        {
            // Names are built the same way as in QuaXuCua: nv 12 reads "quaVatPhamNv12". The
            // pattern match both checks the field type and skips a null list.
            var f = typeof(NhiemVuChinhConfig).GetField(nv == 1 ? "quaVatPham" : "quaVatPhamNv" + nv);
            if (f != null && f.GetValue(this) is List<QuaVatPham> list)
                foreach (var q in list) if (q != null && q.item != null && q.soLuong > 0) l.Add(q);
        }
        // The named extra from quaThem is appended last, after the mission's own items. With the
        // defaults, mission 45 returns its thuGom items (none) followed by one Gem_Red.
        var extra = QuaThem(nv);
        if (extra != null && !string.IsNullOrEmpty(extra.vatPham))
        {
            // The stored name string is passed to ItemData.FindItem. When nothing comes back, a
            // warning is logged and only that reward is left out; the rest of the list is still
            // returned.
            var item = ItemData.FindItem(extra.vatPham);
            // The count is raised to at least 1, so a row whose soLuong is 0 still gives one item.
            if (item != null) l.Add(new QuaVatPham { item = item, soLuong = Mathf.Max(1, extra.soLuong) });
            else Debug.LogWarning($"[Nhiệm vụ chính] Quà NV{nv}: không thấy vật phẩm '{extra.vatPham}'.");
        }
        return l;
    }

    /// <summary>
    /// Returns the same instance to every caller after the first call. If no asset exists at
    /// NhiemVuChinh/CauHinhNhiemVuChinh, a new in-memory instance is created. Its field
    /// initializers supply every default, including both default tables, so this method does not
    /// return null.
    /// </summary>
    public static NhiemVuChinhConfig Lay()
    {
        if (!daTim)
        {
            // The flag is set before loading, so the lookup is not retried even after a failure;
            // the fallback instance is what stays cached.
            daTim = true;
            cache = Resources.Load<NhiemVuChinhConfig>("NhiemVuChinh/CauHinhNhiemVuChinh");
            if (cache == null) cache = CreateInstance<NhiemVuChinhConfig>();
        }
        return cache;
    }

    [Header("Nhiệm vụ 1 · Làm quen Buôn Làng")]
    [Tooltip("Số câu Trưởng Làng hỏi (mỗi câu về một NPC khác nhau, rút ngẫu nhiên). Lớn hơn số NPC thì lấy bằng số NPC.")]
    [Min(1)] public int soCauHoi = 10;
    /// <summary>
    /// Coin rewards for missions 1–40 live in fields like this one. QuaXuCua finds them by the
    /// exact names quaXu and quaXuNvN, so these names must stay as they are.
    /// </summary>
    [Tooltip("Quà xu khi xong nhiệm vụ 1. Kim cương + vật phẩm theo tên của MỌI nhiệm vụ nằm ở bảng \"quaThem\" cuối file.")]
    [Min(0)] public int quaXu = 30000;
    /// <summary>
    /// This list and every quaVatPhamNvN list are likewise read by name, in QuaVatPhamCua.
    /// </summary>
    [Tooltip("Quà vật phẩm khi xong nhiệm vụ 1 (để trống = không có).")]
    public List<QuaVatPham> quaVatPham = new List<QuaVatPham>();

    [Header("Nhiệm vụ 2 · Ai Trộm Hạt Giống?")]
    [Tooltip("Quà xu khi dựng đúng vụ án. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv2 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 2 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv2 = new List<QuaVatPham>();
    [Tooltip("Giây phải chờ giữa hai lần trình vụ án / xếp chỗ (chống bấm loạn để dò đáp án). Dùng chung NV2 + NV3.")]
    [Min(0)] public float giayChoTrinhLai = 3f;

    [Header("Nhiệm vụ 3 · Tiệc Mùa Gặt")]
    [Tooltip("Quà xu khi xếp chỗ ngồi đúng. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv3 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 3 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv3 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 4 · Lũ Chó Tha Chìa Khoá (Người Quản Lý Nhân Công)")]
    [Tooltip("Tỉ lệ (0..1) mỗi lần cho chó ăn xương thì chó nhả ra chìa khoá.")]
    [Range(0f, 1f)] public float tiLeChoTraDo = 0.10f;
    [Tooltip("Lần cho ăn thứ bấy nhiêu thì CHẮC CHẮN trúng (người đen nhất cũng không quá số lần này).")]
    [Min(1)] public int soLanToiDa = 10;
    [Tooltip("Quà xu khi trả chìa khoá. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv4 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 4 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv4 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 5 · Dẫn Người Giúp Việc Về (Người Quản Lý Nhân Công)")]
    [Tooltip("Quà xu khi đưa đúng cây liềm. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv5 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 5 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv5 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 6 · Bắt Bướm Hiếm (Cô Hoa Mùa Xuân)")]
    [Tooltip("Quà xu khi mang đúng con bướm về. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv6 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 6 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv6 = new List<QuaVatPham>();
    [Tooltip("Vợt nhầm thì con bướm đó bay mất bao nhiêu giây rồi mới quay lại.")]
    [Min(0)] public float giayBuomBayMat = 30f;

    [Header("Nhiệm vụ 7 · Năm Lá Thư Không Tên (Lão Gác Đêm)")]
    [Tooltip("Quà xu khi trao đủ 5 lá hồi âm. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv7 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 7 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv7 = new List<QuaVatPham>();
    /// <summary>
    /// With soGioRanhNv7 = 4, the starts 6, 11, 16, 21 and 2 give windows of 4 game hours each,
    /// covering 20 of the day's 24. At 15 real minutes per game hour, each window lasts one real
    /// hour.
    /// </summary>
    [Tooltip("Giờ game BẮT ĐẦU 5 khung rảnh, xếp theo thứ tự trong ngày tính từ 6h sáng (khung đầu = \"sớm nhất\", khung cuối = \"muộn nhất\"). Phải đúng 5 số. Đổi giữa chừng thì người đang làm dở bị lệch giờ — chỉ đổi lúc bảo trì.")]
    public int[] gioRanhNv7 = { 6, 11, 16, 21, 2 };
    [Tooltip("Mỗi khung rảnh dài bao nhiêu giờ game (1 giờ game = 15 phút thật).")]
    [Min(1)] public int soGioRanhNv7 = 4;
    [Tooltip("Số manh mối ít nhất mỗi đề (đề tối giản ít câu hơn thì thêm câu đúng cho đủ — ít nhất 9 để Lão có 2 câu, 7 người còn lại mỗi người 1).")]
    [Min(9)] public int soManhToiThieuNv7 = 9;
    [Tooltip("Đề tối giản dài hơn số này thì server bốc lại đáp án khác (tối đa 12 lần).")]
    [Min(9)] public int soManhToiDaNv7 = 11;

    [Header("Nhiệm vụ 8 · Hộp Nhạc Phương Xa (Thương Nhân Phương Xa)")]
    [Tooltip("Quà xu khi lên dây đúng hộp nhạc. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv8 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 8 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv8 = new List<QuaVatPham>();
    [Tooltip("Mỗi nốt hộp nhạc / NPC ngân dài bao nhiêu giây (nhỏ = nhanh, khó nghe hơn).")]
    [Range(0.2f, 1f)] public float nhipHopNhac = 0.42f;

    [Header("Nhiệm vụ 9 · Tấm Ảnh Kỷ Niệm (Thợ Ghép Ngọc)")]
    [Tooltip("Quà xu khi ghép xong tấm ảnh. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv9 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 9 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv9 = new List<QuaVatPham>();
    /// <summary>
    /// The 2–6 range gives from 4 to 36 pieces; the default of 4 gives 16.
    /// </summary>
    [Tooltip("Ảnh cắt thành soCotNv9 × soCotNv9 mảnh (3 = 9 mảnh dễ · 4 = 16 mảnh · 5 = 25 mảnh khó, mảnh nhỏ khó kéo trên điện thoại).")]
    [Range(2, 6)] public int soCotNv9 = 4;
    [Tooltip("Thời gian ghép (giây). Hết giờ thì xáo lại chơi tiếp.")]
    [Min(10)] public int giayGhepNv9 = 180;
    [Tooltip("Server: báo ghép xong nhanh hơn số giây này thì không tính (chống gian lận).")]
    [Min(0)] public int giayToiThieuNv9 = 20;

    [Header("Nhiệm vụ 10 · Chiếc Khăn Truyền Tay (Bà Tuyết)")]
    [Tooltip("Quà xu cho NGƯỜI TRAO khi trao khăn xong. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv10 = 120000;
    [Tooltip("Quà vật phẩm cho người trao (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv10 = new List<QuaVatPham>();
    /// <summary>
    /// The seven default weights add up to 100, so each reads as a percentage. The top amount,
    /// 1111111, has weight 0.1, about one draw in a thousand.
    /// </summary>
    [Tooltip("Các mức xu NGƯỜI NHẬN khăn có thể được (đi cặp với tiLeKhanNv10, cùng số phần tử).")]
    public int[] mucXuKhanNv10 = { 1, 11, 111, 1111, 11111, 111111, 1111111 };
    [Tooltip("Tỉ lệ tương đối của từng mức (không cần cộng đủ 100). Mức càng to càng hiếm.")]
    public float[] tiLeKhanNv10 = { 40f, 30f, 18f, 9f, 2.4f, 0.5f, 0.1f };
    /// <summary>
    /// By default this equals the top amount in mucXuKhanNv10, so only that tier triggers the world
    /// announcement.
    /// </summary>
    [Tooltip("Người nhận được từ số xu này trở lên thì server báo lên kênh thế giới.")]
    [Min(1)] public int xuLenTheGioiNv10 = 1111111;

    [Header("Nhiệm vụ 11 · Năm Cao Thủ Kéo Búa Bao (Thầy Bói Vòng Quay)")]
    [Tooltip("Quà xu khi hạ đủ 5 cao thủ. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv11 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 11 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv11 = new List<QuaVatPham>();
    [Tooltip("Thắng liền bấy nhiêu ván thì hạ được một cao thủ (hoà/thua đếm lại). 5 ván: đoán bừa trung bình ~350 ván mới qua.")]
    [Min(1)] public int soThangLienNv11 = 5;
    [Tooltip("Server: giây tối thiểu giữa hai ván (chống bấm máy).")]
    [Min(0f)] public float giayChoKbbNv11 = 0.6f;

    [Header("Nhiệm vụ 12 · Que Dò Của Thợ Đào")]
    [Tooltip("Quà xu khi mang hũ bạc về. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv12 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 12 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv12 = new List<QuaVatPham>();
    [Tooltip("Mỗi lần sạc que dò được bấy nhiêu lượt (dò hay đào hụt đều tốn 1 lượt). Hết thì về Thợ Đào sạc lại.")]
    [Min(1)] public int soLuotDoNv12 = 6;
    [Tooltip("Đứng cách hũ trong bán kính này (ô) bấm Đào là trúng.")]
    [Range(0.5f, 4f)] public float banKinhDaoNv12 = 1.5f;
    [Tooltip("Chỗ chôn phải cách vật cản / nước / mép map ít nhất bấy nhiêu ô.")]
    [Range(0, 4)] public int cachVatCanNv12 = 2;
    [Tooltip("Server: giây tối thiểu giữa hai lần dò / đào.")]
    [Min(0f)] public float giayChoDoNv12 = 1f;

    [Header("Nhiệm vụ 13 · Bóng Sương Đội Lốt (Quản Giáo)")]
    [Tooltip("Quà xu khi vạch mặt đúng bóng sương. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv13 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 13 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv13 = new List<QuaVatPham>();
    [Tooltip("Server: giây phải chờ giữa hai lần vạch mặt.")]
    [Min(0f)] public float giayChoVachMatNv13 = 5f;

    [Header("Nhiệm vụ 14 · Nhịp Búa Thợ Rèn")]
    [Tooltip("Quà xu khi rèn xong con dao. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv14 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 14 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv14 = new List<QuaVatPham>();
    [Tooltip("Thanh sắt nguội sau bấy nhiêu giây kể từ lúc nung — phải xong cả 3 công đoạn trong thời gian này.")]
    [Min(10f)] public float giayNguoiNv14 = 60f;
    /// <summary>
    /// The allowed error per interval is the larger of the two limits. For a 600 ms pattern gap,
    /// 25% is 150 ms, which beats 110 ms. For a 300 ms gap, 25% is only 75 ms, so 110 ms applies.
    /// </summary>
    [Tooltip("Mỗi khoảng giữa hai nhát được lệch tối đa bấy nhiêu mili-giây so với mẫu...")]
    [Min(30)] public int saiMsNv14 = 110;
    [Tooltip("...hoặc bấy nhiêu phần của khoảng mẫu (lấy số lớn hơn). 0,25 = lệch 25%.")]
    [Range(0.05f, 0.6f)] public float saiTiLeNv14 = 0.25f;

    [Header("Nhiệm vụ 15 · Từ Kẹp Tóc Tới Con Bò (Ông Lão Lang Thang)")]
    [Tooltip("Quà xu khi dắt Con Bò Sữa về. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv15 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 15 (để trống = không có). Muốn tặng con bò thật thì kéo vật phẩm bò vào đây.")]
    public List<QuaVatPham> quaVatPhamNv15 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 16 · Thú Cưng Trốn Hộp (Chuyên Gia Thú Cưng)")]
    [Tooltip("Quà xu khi bắt đủ thú. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv16 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 16 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv16 = new List<QuaVatPham>();
    /// <summary>
    /// The 4–15 range of pairs means 8 to 30 boxes on the board.
    /// </summary>
    [Tooltip("Số con thú trốn (mỗi con 2 hộp → bàn có gấp đôi số hộp). 12 con = 24 hộp, xếp 6 cột.")]
    [Range(4, 15)] public int soCapNv16 = 12;
    [Tooltip("Số lượt mở (mỗi lượt mở 2 hộp). Người nhớ hoàn hảo cần khoảng 20 lượt cho 12 con; hết lượt thì xếp lại bàn mới.")]
    [Min(1)] public int soLuotNv16 = 30;

    [Header("Nhiệm vụ 17 · Lời Nhắn Giảng Hoà (Cô Hoa Mùa Xuân)")]
    [Tooltip("Quà xu khi hai người làm lành. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv17 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 17 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv17 = new List<QuaVatPham>();
    /// <summary>
    /// Starting at 70, both sides must drop by at least 45 points to reach the default threshold of
    /// 25.
    /// </summary>
    [Tooltip("Thanh giận lúc bắt đầu (và lúc làm lại sau khi cạch mặt). 100 = cạch mặt.")]
    [Range(30, 95)] public int gianDauNv17 = 70;
    [Tooltip("Cả hai bên cùng giận từ mức này trở xuống là làm lành.")]
    [Range(0, 60)] public int nguongHoaNv17 = 25;

    [Header("Nhiệm vụ 18 · Lá Đơn Ba Chữ Ký (Cán Bộ Bầu Cử)")]
    [Tooltip("Quà xu cho người cầm đơn khi đủ 3 chữ ký. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv18 = 120000;
    [Tooltip("Quà vật phẩm nhiệm vụ 18 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv18 = new List<QuaVatPham>();
    /// <summary>
    /// The five default weights in tiLeKyNv18 also add up to 100, so the largest amount, 111111, is
    /// drawn with weight 2 out of 100.
    /// </summary>
    [Tooltip("Các mức xu NGƯỜI KÝ phải góp (tăng dần, cặp với tiLeKyNv18). Mức đầu = ít nhất phải có bấy nhiêu xu mới ký được.")]
    public int[] mucXuKyNv18 = { 11, 111, 1111, 11111, 111111 };
    [Tooltip("Tỉ lệ tương đối của từng mức. Không đủ tiền cho mức bốc trúng thì tụt xuống mức cao nhất trả nổi.")]
    public float[] tiLeKyNv18 = { 45f, 30f, 15f, 8f, 2f };
    [Tooltip("Mỗi người một ngày (giờ thật) ký tối đa bấy nhiêu lá đơn.")]
    [Min(1)] public int soLanKyMoiNgayNv18 = 1;
    [Tooltip("Lời xin chữ ký hết hạn sau bấy nhiêu giây nếu người kia không trả lời.")]
    [Min(5f)] public float giayMoiKyNv18 = 30f;

    [Header("Nhiệm vụ 19 · Tin Đồn Biến Dạng (Bếp Trưởng)")]
    [Tooltip("Quà xu khi gỡ ra chuyện thật. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv19 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 19 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv19 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 20 · Người Gác Mất Tiếng (Người Gác Quảng Trường)")]
    [Tooltip("Quà xu khi đoán đúng món đồ. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv20 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 20 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv20 = new List<QuaVatPham>();
    [Tooltip("Được hỏi tối đa bấy nhiêu câu có/không rồi phải đoán. Hỏi khéo thì 8 câu là chắc chắn ra (đã kiểm bằng máy).")]
    [Range(5, 16)] public int soCauNv20 = 9;

    [Header("Nhiệm vụ 21 · Mười Hai Bao Hạt (Quản Lý Đất)")]
    [Tooltip("Quà xu khi chỉ đúng bao bị tráo. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv21 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 21 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv21 = new List<QuaVatPham>();
    [Tooltip("Được cân bấy nhiêu lần. 3 là vừa khít (24 khả năng, 27 kết quả) — tăng lên là dễ đi.")]
    [Range(3, 6)] public int soLanCanNv21 = 3;
    [Tooltip("Chỉ sai bao thì phải chờ bấy nhiêu giây (Quản Lý Đất gom 12 bao mới) — chặn đoán bừa (1/24 mỗi lần).")]
    [Min(0)] public int giayXepLaiNv21 = 60;

    [Header("Nhiệm vụ 22 · Ổ Khoá Hạt Ngọc (Thương Nhân Chợ Đen)")]
    [Tooltip("Quà xu khi mở được rương. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv22 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 22 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv22 = new List<QuaVatPham>();
    [Tooltip("Mỗi ổ khoá được thử bấy nhiêu lần, hết thì thay ổ mới (mã mới). Hỏi khéo 5 lần là chắc mở; máy lọc ứng viên kiểu đơn giản: TB 5, tệ nhất 8.")]
    [Range(5, 15)] public int soLanThuNv22 = 10;

    [Header("Nhiệm vụ 23 · Đong Nước Muối (Lão Ngư Mùa Thu)")]
    [Tooltip("Quà xu khi đong đúng số lít. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv23 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 23 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv23 = new List<QuaVatPham>();
    [Tooltip("Đề phải cần ÍT NHẤT bấy nhiêu bước rót (máy tự tìm bằng BFS).")]
    [Range(3, 12)] public int buocItNv23 = 6;
    [Tooltip("...và không quá bấy nhiêu bước (đề quá khó thì bỏ).")]
    [Range(4, 20)] public int buocNhieuNv23 = 10;

    [Header("Nhiệm vụ 24 · Thắp Đuốc Hầm Cũ (Người Gác Hầm)")]
    [Tooltip("Quà xu khi thắp sáng cả 25 cây đuốc. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv24 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 24 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv24 = new List<QuaVatPham>();
    [Tooltip("Server bày bàn bằng cách chạm bấy nhiêu cây từ bàn cháy hết (càng nhiều càng khó, lời giải ngắn nhất ≤ số này).")]
    [Range(3, 12)] public int soChamBayNv24 = 6;
    [Tooltip("Mỗi lượt được chạm tối đa bấy nhiêu lần, quá thì gió lùa về bàn ban đầu.")]
    [Range(10, 60)] public int soChamToiDaNv24 = 25;

    [Header("Nhiệm vụ 25 · Chuông Gió Lạc (Người Gác Sương Quên)")]
    [Tooltip("Quà xu khi treo lại đủ 3 chiếc chuông. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv25 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 25 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv25 = new List<QuaVatPham>();
    [Tooltip("Đứng cách chuông bấy nhiêu ô thì hiện nút \"Nhặt chuông\" (server cho dư 0,6 ô vì trễ mạng).")]
    [Range(0.5f, 4f)] public float banKinhNhatNv25 = 1.6f;
    [Tooltip("Xa hơn bấy nhiêu ô thì không nghe thấy tiếng chuông nữa (càng lớn càng dễ).")]
    [Range(10f, 120f)] public float ngheXaNv25 = 45f;
    [Tooltip("Chỗ chuông rơi cách vật cản / nước / mép map ít nhất bấy nhiêu ô.")]
    [Range(0, 4)] public int cachVatCanNv25 = 2;

    [Header("Nhiệm vụ 26 · Chở Thú Qua Sông (Ông Lão Lang Thang)")]
    [Tooltip("Quà xu khi đưa cả bầy sang sông. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv26 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 26 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv26 = new List<QuaVatPham>();
    [Tooltip("Đề phải cần ÍT NHẤT bấy nhiêu chuyến (máy tự tìm bằng BFS). Đã thử: có đề 7, 9, 11, 13 chuyến.")]
    [Range(3, 15)] public int buocItNv26 = 7;
    [Tooltip("...và không quá bấy nhiêu chuyến.")]
    [Range(5, 21)] public int buocNhieuNv26 = 13;

    [Header("Nhiệm vụ 27 · Xếp Hàng Vào Rương (Thợ Bán Trang Bị)")]
    [Tooltip("Quà xu khi xếp kín rương. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv27 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 27 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv27 = new List<QuaVatPham>();
    [Tooltip("Rương rộng bấy nhiêu ô.")]
    [Range(4, 8)] public int rongRuongNv27 = 6;
    [Tooltip("Rương cao bấy nhiêu ô.")]
    [Range(3, 7)] public int caoRuongNv27 = 5;
    /// <summary>
    /// The default 6×5 chest has 30 cells. With pieces of 3 to 5 cells, a full cut needs between 6
    /// and 10 pieces, and the defaults of 7–9 sit inside that span.
    /// </summary>
    [Tooltip("Rương được cắt thành ít nhất bấy nhiêu món (mỗi món 3–5 ô). Rương 6×5: thường ra 7–9 món.")]
    [Range(3, 14)] public int manhItNv27 = 7;
    [Tooltip("...và nhiều nhất bấy nhiêu món.")]
    [Range(3, 16)] public int manhNhieuNv27 = 9;

    [Header("Nhiệm vụ 28 · Bùa Một Nét (Thầy Bói Vòng Quay)")]
    [Tooltip("Quà xu khi vẽ xong lá bùa một nét. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv28 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 28 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv28 = new List<QuaVatPham>();
    [Tooltip("Lưới chấm rộng bấy nhiêu cột.")]
    [Range(3, 7)] public int cotNv28 = 5;
    [Tooltip("Lưới chấm cao bấy nhiêu hàng.")]
    [Range(3, 6)] public int hangNv28 = 5;
    [Tooltip("Lá bùa có ít nhất bấy nhiêu đường chỉ.")]
    [Range(6, 30)] public int netItNv28 = 18;
    [Tooltip("...và nhiều nhất bấy nhiêu đường.")]
    [Range(8, 36)] public int netNhieuNv28 = 24;
    [Tooltip("Chỉ giữ hình mà đặt bút đúng chỗ rồi vẽ bừa qua được không quá tỉ lệ này (càng nhỏ càng nhiều ngõ cụt; nhỏ quá thì server sinh đề lâu). Đã đo: 0,3 ≈ 15 ms/đề.")]
    [Range(0.1f, 1f)] public float veBuaToiDaNv28 = 0.3f;

    [Header("Nhiệm vụ 29 · Món Ruột Cả Làng (Bếp Trưởng Mùa Hè)")]
    [Tooltip("Quà xu khi tặng đủ món ruột cho cả làng. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv29 = 400000;
    [Tooltip("Quà vật phẩm nhiệm vụ 29 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv29 = new List<QuaVatPham>();
    [Tooltip("Hai lần bấm \"Tặng món\" phải cách nhau ít nhất bấy nhiêu giây (server).")]
    [Range(0.2f, 5f)] public float giayChoTangNv29 = 1f;

    [Header("Nhiệm vụ 30 · Điều Tra Dân Số (Cán Bộ Bầu Cử)")]
    [Tooltip("Quà xu khi nộp đúng cả phiếu điều tra. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv30 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 30 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv30 = new List<QuaVatPham>();
    [Tooltip("Phiếu điều tra có bấy nhiêu câu (bốc từ ngân hàng câu trong NhiemVu30DuLieu.CAU).")]
    [Range(1, 11)] public int soCauNv30 = 5;
    [Tooltip("Nộp sai một câu thì câu đó khoá bấy nhiêu giây (chống bấm dò số).")]
    [Range(0, 600)] public int giayKhoaSaiNv30 = 45;

    [Header("Nhiệm vụ 31 · Đồ Thất Lạc (NPC Đấu Trường)")]
    [Tooltip("Quà xu khi trả hết túi đồ thất lạc. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv31 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 31 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv31 = new List<QuaVatPham>();
    [Tooltip("Túi đồ thất lạc có bấy nhiêu món (bốc từ NhiemVu31DuLieu.DO).")]
    [Range(1, 15)] public int soDoNv31 = 8;
    [Tooltip("Hai lần bấm đưa đồ phải cách nhau ít nhất bấy nhiêu giây (server).")]
    [Range(0.2f, 10f)] public float giayChoTraNv31 = 2f;

    [Header("Nhiệm vụ 32 · Làng Bị Yểm Bùa (Thầy Bói Vòng Quay)")]
    [Tooltip("Quà xu khi giải hết bùa. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv32 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 32 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv32 = new List<QuaVatPham>();
    [Tooltip("Mỗi người phải giải bấy nhiêu chỗ bị yểm (bốc trong Resources/NhiemVuChinh/Nv32/BoBua.asset, rải đều các map).")]
    [Range(1, 12)] public int soChoNv32 = 6;
    [Tooltip("Server: chạm vật bị yểm phải đứng cách tâm vật tối đa bấy nhiêu ô (chống chạm từ xa / dò bản đồ).")]
    [Range(3, 20)] public float banKinhGiaiNv32 = 9f;

    [Header("Nhiệm vụ 33 · Vị Khách Không Nói Được (Thương Nhân Phương Xa)")]
    [Tooltip("Quà xu khi phiên dịch xong và tiễn khách. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv33 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 33 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv33 = new List<QuaVatPham>();
    [Tooltip("Khách cần được dẫn đi gặp bấy nhiêu người (bốc trong NhiemVu33DuLieu.CAU).")]
    [Range(1, 18)] public int soNguoiNv33 = 4;
    [Tooltip("Gửi sai nét mặt thì phải chờ bấy nhiêu giây mới gửi lại được (chống gửi bừa cả bảng biểu cảm).")]
    [Range(0f, 60f)] public float giayChoSaiNv33 = 5f;

    [Header("Nhiệm vụ 34 · Quả Cầu Tua Lại (Quản Giáo)")]
    [Tooltip("Quà xu khi chỉ đúng mặt Bóng Sương. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv34 = 120000;
    [Tooltip("Quà vật phẩm nhiệm vụ 34 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv34 = new List<QuaVatPham>();
    /// <summary>
    /// With the defaults of 2 correct nights out of 3, a second wrong night ends the run, because
    /// one remaining night cannot bring the count to 2.
    /// </summary>
    [Tooltip("Một lượt soi bấy nhiêu đêm, mỗi đêm chỉ mặt đúng 1 lần.")]
    [Range(1, 7)] public int soDemNv34 = 3;
    [Tooltip("Đúng bấy nhiêu đêm trong một lượt là xong nhiệm vụ (không lớn hơn số đêm).")]
    [Range(1, 7)] public int soDungCanNv34 = 2;
    [Tooltip("Trượt lượt (sai tới mức không còn đủ đêm để đạt) thì phải chờ bấy nhiêu giây THẬT, tính từ lúc trượt. 86400 = 24 giờ (ý user).")]
    [Range(0, 172800)] public int giayKhoaTruotNv34 = 86400;
    /// <summary>
    /// At 3 steps per second, the 72 steps of one night play back in 24 seconds.
    /// </summary>
    [Tooltip("Quả cầu phát lại nhanh bao nhiêu bước mỗi giây (1 bước = 5 phút trong cầu; cả đêm 72 bước).")]
    [Range(1f, 10f)] public float tocDoTuaNv34 = 3f;

    [Header("Nhiệm vụ 35 · Chuyến Xe Bò Cuối Ngày (Thương Nhân Bán Đồ)")]
    [Tooltip("Quà xu khi giao đủ 6 kiện hàng đúng hẹn. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv35 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 35 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv35 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 36 · Bánh Răng Tháp Đồng Hồ (Thợ Rèn)")]
    [Tooltip("Quà xu khi lắp đúng bộ bánh răng. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv36 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 36 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv36 = new List<QuaVatPham>();
    /// <summary>
    /// At 1.5 turns per second, the full 12-turn test spin lasts 8 seconds.
    /// </summary>
    [Tooltip("\"Quay thử\": kim phút quay bấy nhiêu vòng mỗi giây (chạy đủ 12 vòng rồi dừng).")]
    [Range(0.5f, 6f)] public float vongMoiGiayNv36 = 1.5f;

    [Header("Nhiệm vụ 37 · Lẻn Vào Kho (Thương Nhân Chợ Đen)")]
    [Tooltip("Quà xu khi lấy được sổ nợ ra cửa. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv37 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 37 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv37 = new List<QuaVatPham>();

    [Header("Nhiệm vụ 38 · Kéo Co Đêm Hội (NPC Đấu Trường)")]
    [Tooltip("Quà xu khi thắng kéo co. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv38 = 80000;
    [Tooltip("Quà vật phẩm nhiệm vụ 38 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv38 = new List<QuaVatPham>();
    [Tooltip("Thua thì phải chờ bấy nhiêu giây THẬT (tính từ lúc thua) mới đấu lại; đội hình + tin đồn đổi mới. 86400 = 24 giờ (như luật NV34). Chia bừa thắng ~29% nên đừng để quá ngắn.")]
    [Range(0, 172800)] public int giayKhoaThuaNv38 = 86400;

    [Header("Nhiệm vụ 39 · Truy Nguồn Đám Cháy (Quản Lý Đất)")]
    [Tooltip("Quà xu khi tìm đúng chỗ + giờ lửa bắt đầu. KHÔNG thưởng kim cương.")]
    [Min(0)] public int quaXuNv39 = 40000;
    [Tooltip("Quà vật phẩm nhiệm vụ 39 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv39 = new List<QuaVatPham>();
    [Tooltip("\"Mô phỏng\": lửa lan bấy nhiêu giờ (trong đề) mỗi giây thật.")]
    [Range(0.5f, 8f)] public float gioMoiGiayNv39 = 2.2f;

    [Header("Nhiệm vụ 40 · Kỳ Thi Trạng Nguyên (Trưởng Làng)")]
    [Tooltip("Quà xu khi đỗ Kỳ Thi Trạng Nguyên.")]
    [Min(0)] public int quaXuNv40 = 300000;
    [Tooltip("Quà vật phẩm nhiệm vụ 40 (để trống = không có).")]
    public List<QuaVatPham> quaVatPhamNv40 = new List<QuaVatPham>();
    /// <summary>
    /// The default of 600 seconds gives 10 minutes per round.
    /// </summary>
    [Tooltip("Giây làm bài mỗi vòng thi, tính bằng giờ server từ lúc bấm vào thi (đóng bảng / thoát game đồng hồ vẫn chạy).")]
    [Range(60, 3600)] public int giayMoiVongNv40 = 600;
    /// <summary>
    /// With the default of 4 out of 5, failing a second round ends the exam.
    /// </summary>
    [Tooltip("Đỗ bao nhiêu vòng (trên 5) là đỗ Trạng. Trượt nhiều hơn (5 − số này) vòng là hỏng kỳ thi.")]
    [Range(1, 5)] public int soVongDoNv40 = 4;
    [Tooltip("Vòng Truy Lửa trong phòng thi: được bấm \"Mô phỏng\" tối đa bấy nhiêu lần.")]
    [Range(1, 10)] public int soLanMoPhongNv40 = 3;
    [Tooltip("Hỏng kỳ thi thì chờ bấy nhiêu giây (giờ thật, tính từ lúc hỏng) mới thi lại, đề mới hết. Mặc định 24 giờ.")]
    [Range(0, 172800)] public int giayKhoaTruotNv40 = 86400;

    /// <summary>
    /// The initializer runs for every new instance, including the fallback from Lay(). When an
    /// asset exists, Unity replaces the list with the asset's serialized one, so changing
    /// MacDinhThuGom does not alter an asset that is already saved.
    /// </summary>
    [Header("Nhiệm vụ 41–50 · Đại Lễ Mùa Gặt (thu gom)")]
    [Tooltip("Mỗi phần tử là một nhiệm vụ (ô nv = 41..50). Số mặc định tính cho người chơi CHĂM 2–3 giờ/ngày xong một nhiệm vụ trong khoảng nửa tháng (11/11 user bảo giảm một nửa số lượng, giữ nguyên hạn mức ngày).")]
    public List<ThuGomNv> thuGom = MacDinhThuGom();

    /// <summary>
    /// The default list has one row per mission from 1 to 50, in ascending order. Coin rewards are
    /// not stored here; they stay in the separate fields and in thuGom.
    /// </summary>
    [Header("Quà kim cương + vật phẩm theo tên (cả 50 nhiệm vụ)")]
    [Tooltip("Mỗi dòng một nhiệm vụ. Xu vẫn nằm ở ô quaXu / quaXuNvN / thuGom như cũ.")]
    public List<QuaThemNv> quaThem = MacDinhQuaThem();

    [Header("Ảnh quà trong bảng Nhiệm Vụ (hoạt ảnh)")]
    [Tooltip("Các khung hình đồng xu xoay (Assets/UI/ani_xu1..7).")]
    public Sprite[] anhXuDong = new Sprite[0];
    [Tooltip("Các khung hình kim cương lấp lánh (Assets/UI/ani_kimcuong1..7).")]
    public Sprite[] anhKcDong = new Sprite[0];
    /// <summary>
    /// At 0.09 s per frame, a seven-frame loop takes 0.63 s.
    /// </summary>
    [Tooltip("Giây mỗi khung hình của hai hoạt ảnh trên.")]
    [Min(0.02f)] public float giayMoiKhungQua = 0.09f;

    [Header("Chung")]
    [Tooltip("Mã NPC (tên script) KHÔNG tính vào nhiệm vụ 1 — vd NPC tạm gỡ khỏi map. Để trống = đủ 22 người.")]
    public string[] npcBoQua = new string[0];
    /// <summary>
    /// The server radius of 7 tiles is more than twice the 3.2-tile button radius. A player who
    /// sees the greeting button is therefore already well inside the distance the server accepts.
    /// </summary>
    [Header("Khoảng cách")]
    [Tooltip("Server: đứng cách NPC tối đa bấy nhiêu ô thì mới được tính là đã chào / đang ở cạnh Trưởng Làng.")]
    [Min(1f)] public float banKinhServer = 7f;
    [Tooltip("Máy người chơi: tới gần NPC trong bán kính này thì hiện nút Chào hỏi trên đầu NPC.")]
    [Min(0.5f)] public float banKinhHienNut = 3.2f;

    /// <summary>
    /// One reward line: an item asset and a count. QuaVatPhamCua drops lines whose item is null or
    /// whose count is below 1, since Min only constrains Inspector edits.
    /// </summary>
    [System.Serializable]
    public class QuaVatPham
    {
        public ItemData item;
        [Min(1)] public int soLuong = 1;
    }

    /// <summary>Một dòng trong nhiệm vụ hàng hoá: "30 món khác nhau" hoặc "50 cái nấm lông rừng".</summary>
    [System.Serializable]
    public class DongThuGom
    {
        [Tooltip("Chữ hiện trong bảng. Để trống = tự lấy tên món / tên nhóm.")]
        public string nhan;
        /// <summary>
        /// A row counts toward its total soLuong and, when soLoai is above 0, also toward a number
        /// of distinct kinds within the names or group given here.
        /// </summary>
        [Tooltip("Món nhận: một tên vật phẩm (itemName) · nhiều tên nối bằng | · hoặc một nhóm:\n#ca (mọi cá) · #ca_thuong · #ca_vua · #ca_quy · #ca_hiem · #ca_huyen_thoai (cá chia theo giá bán)\n#nong_san (mọi thứ hạt giống cho ra) · #mon_nau (mọi món có công thức nấu).")]
        public string mon;
        [Tooltip("Phải đủ bấy nhiêu LOẠI khác nhau trong số món nhận (0 = không đòi). Lớn hơn số loại có trong nhóm thì đòi đủ cả nhóm.")]
        [Min(0)] public int soLoai;
        /// <summary>
        /// D always passes soLuong, so the default of 100 applies only to rows added by hand in the
        /// Inspector.
        /// </summary>
        [Tooltip("Tổng số cái phải nộp.")]
        [Min(1)] public int soLuong = 100;
    }

    /// <summary>Cấu hình một nhiệm vụ thu gom hàng hoá (NV41–50).</summary>
    [System.Serializable]
    public class ThuGomNv
    {
        /// <summary>
        /// ThuGom matches on this number with a first-match scan, so a second entry with the same
        /// number is never reached.
        /// </summary>
        [Tooltip("Số nhiệm vụ (41..50).")]
        public int nv;
        /// <summary>Tổng phải gom = cộng mọi dòng.</summary>
        public int Tong() { int t = 0; if (dong != null) foreach (var d in dong) if (d != null) t += d.soLuong; return t; }
        /// <summary>
        /// Tong() sums soLuong over all non-null rows and ignores soLoai; this daily cap divides
        /// that total.
        /// </summary>
        [Tooltip("Mỗi ngày (giờ server) nộp tối đa bấy nhiêu cái, cộng mọi dòng. Đặt ≈ tổng ÷ 25 để nhiệm vụ mất ít nhất cỡ 25 ngày.")]
        [Min(1)] public int tranMoiNgay = 100;
        /// <summary>
        /// The default of 50000 applies only to entries added in the Inspector. N overwrites it
        /// with XuThuGom's value for the missions built in code.
        /// </summary>
        [Tooltip("Quà xu khi giao đủ hàng.")]
        [Min(0)] public int quaXu = 50000;
        [Tooltip("Quà vật phẩm (để trống = không có).")]
        public List<QuaVatPham> quaVatPham = new List<QuaVatPham>();
        [Tooltip("Các dòng hàng phải gom. Món thuộc 2 dòng thì dòng TRÊN được lấy trước.")]
        public List<DongThuGom> dong = new List<DongThuGom>();
    }

    /// <summary>Thưởng kim cương + VẬT PHẨM thêm cho một nhiệm vụ.</summary>
    [System.Serializable]
    public class QuaThemNv
    {
        /// <summary>
        /// QuaThem searches by this number. MacDinhQuaThem fills one row for each mission from 1 to
        /// 50.
        /// </summary>
        [Tooltip("Số nhiệm vụ (1..50).")]
        public int nv;
        [Tooltip("Kim cương thưởng thêm.")]
        [Min(0)] public int kimCuong;
        /// <summary>
        /// QuaVatPhamCua passes this name to ItemData.FindItem; a name that finds no item is logged
        /// and skipped.
        /// </summary>
        [Tooltip("Vật phẩm thưởng thêm, ghi TÊN FILE asset (vd Gem_Green). Để trống = không có.")]
        public string vatPham;
        /// <summary>
        /// Q never sets this, so every default row gives one item. QuaVatPhamCua also raises a
        /// value of 0 or less to 1.
        /// </summary>
        [Min(1)] public int soLuong = 1;
    }
}
