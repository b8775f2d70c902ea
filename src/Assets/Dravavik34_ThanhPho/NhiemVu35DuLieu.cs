using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nhiệm Vụ 35 — giao hàng theo lịch.
///
/// 6 lô hàng, mỗi lô một nơi nhận. Xe chở tối đa SUC_CHO mỗi chuyến, quay về
/// kho để bốc chuyến sau. Vài lô có hạn giao trước, vài lô chỉ nhận sau một giờ
/// nhất định. Mỗi seed → MỘT đề riêng, luôn giải được trong BUOC_HET bước và có
/// không quá LOI_GIAI_TOI_DA lời giải.
/// </summary>
public static class NhiemVu35De
{
    public const int SO_KIEN = 6;
    public const int SUC_CHO = 4;          // tải mỗi chuyến
    public const int BUOC_BOC = 2;
    public const int BUOC_GIAO = 1;
    public const int BUOC_HET = 48;        // 48 bước = 4 giờ
    public const int PHUT_BAT_DAU = 14 * 60;
    public const int KHO = 0;
    public const int LOI_GIAI_TOI_DA = 12;

    public const int LOI_KHONG = 0;
    public const int LOI_SAI_DIEM = 1;
    public const int LOI_THIEU = 2;
    public const int LOI_QUA_TAI = 3;
    public const int LOI_TRE = 4;
    public const int LOI_HET_GIO = 5;

    public class Hang
    {
        public string ten;
        public string anh;
        public int nang;          // 1 hoặc 2
        public string hanVi;      // câu giải thích hạn giao
    }

    /// <summary>
    /// Lot k goes to node noi[k] and carries HANG[hang[k]]. truoc is the latest step a delivery may
    /// start and sau the earliest; -1 means there is no limit.
    /// </summary>
    public sealed class De
    {
        public int seed;
        public int soLoiGiai;
        public int soLanThu;
        public int[] noi = new int[SO_KIEN];
        public int[] hang = new int[SO_KIEN];
        public int[] truoc = new int[SO_KIEN];
        public int[] sau = new int[SO_KIEN];

        public int Nang(int k) { return HANG[hang[k]].nang; }

        /// <summary>
        /// ThuSinh gives every lot a distinct node other than KHO, so at most one lot matches.
        /// </summary>
        public int KienTai(int n)
        {
            for (int i = 0; i < SO_KIEN; i++)
                if (noi[i] == n) return i;
            return -1;
        }
    }

    public sealed class KetQua
    {
        public bool dat;
        public int loi;
        public int[] den;
        public int[] giao;
        public int[] chuyen;
        public int ketThuc;
        /// <summary>
        /// Holds a trip index for LOI_QUA_TAI and a lot index for LOI_TRE.
        /// </summary>
        public int loiKien = -1;
        public int[] kienGiao = new int[SO_KIEN];
        public bool[] kienTre = new bool[SO_KIEN];
        public List<int> taiChuyen = new List<int>();
    }

    private static Hang H(string ten, string anh, int nang, string hanVi)
    {
        return new Hang { ten = ten, anh = anh, nang = nang, hanVi = hanVi };
    }

    public static string Gio(int buoc)
    {
        // Step 48 is 840 + 240 = 1080 minutes, shown as "18:00".
        int p = PHUT_BAT_DAU + buoc * 5;
        return (p / 60 % 24).ToString("00") + ":" + (p % 60).ToString("00");
    }

    /// <summary>Mô phỏng một lịch giao.</summary>
    public static KetQua MoPhong(De d, IList<int> lo)
    {
        // lo lists nodes in visit order, with 0 meaning a return to KHO to reload. An error code
        // is set only if none is set yet, so the check order decides which one is reported: wrong
        // or repeated point, overload, lateness, missing lot, then time limit.
        var kq = new KetQua
        {
            den = new int[lo.Count], giao = new int[lo.Count], chuyen = new int[lo.Count],
        };
        for (int i = 0; i < SO_KIEN; i++) kq.kienGiao[i] = -1;

        // Chuyến chia theo từng số 0 (về kho) trong lịch.
        int ktl = 0, ktai = 0;
        var daGiao = new bool[SO_KIEN];

        for (int k = 0; k < lo.Count; k++)
        {
            int v = lo[k];
            // Each 0 closes a trip and is numbered with the new trip. taiChuyen ends with one
            // entry per trip, which is the number of zeros + 1.
            if (v == KHO)
            {
                kq.taiChuyen.Add(ktai);
                ktl++;
                ktai = 0;
                kq.chuyen[k] = ktl;
                continue;
            }
            int ki = d.KienTai(v);
            // A repeated lot or a node without a lot is recorded as an error, but the simulation
            // keeps going.
            if (ki < 0 || daGiao[ki])
            {
                if (kq.loi == LOI_KHONG) kq.loi = LOI_SAI_DIEM;
                kq.chuyen[k] = ktl;
                continue;
            }
            daGiao[ki] = true;
            ktai += d.Nang(ki);
            kq.chuyen[k] = ktl;
        }
        kq.taiChuyen.Add(ktai);

        for (int i = 0; i < kq.taiChuyen.Count; i++)
            if (kq.taiChuyen[i] > SUC_CHO && kq.loi == LOI_KHONG)
            { kq.loi = LOI_QUA_TAI; kq.loiKien = i; }

        // Chạy đồng hồ theo lịch.
        int t = BUOC_BOC;
        // neo is the truck's current node, starting at KHO. The clock starts at BUOC_BOC for the
        // first loading.
        int neo = 0;
        for (int k = 0; k < lo.Count; k++)
        {
            int v = lo[k];
            // An out-of-range node takes no time and does not move the truck.
            if (v < 0 || v >= NhiemVu34De.SO_NOI) { kq.den[k] = kq.giao[k] = t; continue; }
            // Travel uses the Nhiệm Vụ 34 shortest-path table, so both missions share the village
            // graph and KHO = 0.
            t += NhiemVu34De.Xa(neo, v);
            neo = v;
            kq.den[k] = t;

            if (v == KHO) { t += BUOC_BOC; kq.giao[k] = t; continue; }

            int ki = d.KienTai(v);
            if (ki < 0 || kq.kienGiao[ki] >= 0) { kq.giao[k] = t; continue; }
            // Arriving early means waiting. For example, a node 3 steps from KHO is reached at 2 +
            // 3 = 5; with sau = 9 the delivery happens at 9 and the clock moves on to 10.
            if (d.sau[ki] >= 0 && t < d.sau[ki]) t = d.sau[ki];
            kq.giao[k] = t;
            kq.kienGiao[ki] = t;
            // A delivery that starts exactly on truoc is on time.
            if (d.truoc[ki] >= 0 && t > d.truoc[ki])
            {
                kq.kienTre[ki] = true;
                if (kq.loi == LOI_KHONG) { kq.loi = LOI_TRE; kq.loiKien = ki; }
            }
            t += BUOC_GIAO;
            // This is the step after the last delivery. A trailing return to KHO does not count
            // toward BUOC_HET.
            kq.ketThuc = t;
        }

        bool dd = true;
        for (int i = 0; i < SO_KIEN; i++) if (kq.kienGiao[i] < 0) dd = false;
        if (!dd && kq.loi == LOI_KHONG) kq.loi = LOI_THIEU;
        // The time limit is checked only when every lot was delivered and no other error was
        // found.
        if (dd && kq.ketThuc > BUOC_HET && kq.loi == LOI_KHONG) kq.loi = LOI_HET_GIO;

        kq.dat = kq.loi == LOI_KHONG;
        return kq;
    }

    // ------------------------------------------------------------ tạo đề

    static readonly Dictionary<int, De> boNho = new Dictionary<int, De>();

    public static De Tao(int seed)
    {
        lock (boNho)
        {
            De d;
            if (boNho.TryGetValue(seed, out d)) return d;
            d = Sinh(seed);
            // At most 33 entries are kept. Null results are cached too, and every caller shares
            // the returned instance.
            if (boNho.Count > 32) boNho.Clear();   // tự dọn để không phình
            boNho[seed] = d;
            return d;
        }
    }

    private static De Sinh(int seed)
    {
        // Luồng ngẫu nhiên riêng, tách khỏi đề Nhiệm Vụ 34 cùng seed.
        var r = new NhiemVu34De.Rng(seed ^ 0x35353535);

        // Rào chọn: có lời giải, nhưng không quá LOI_GIAI_TOI_DA lời giải.
        De bu = null;
        for (int lan = 1; lan <= 300; lan++)
        {
            De d = ThuSinh(r);
            if (d == null) continue;
            d.seed = seed;
            d.soLanThu = lan;
            // Counting stops at 13, one past LOI_GIAI_TOI_DA. A fallback therefore stores 13,
            // meaning at least 13 solutions.
            d.soLoiGiai = DemLoiGiai(d, 13);
            if (d.soLoiGiai >= 1 && d.soLoiGiai <= LOI_GIAI_TOI_DA) return d;
            if (d.soLoiGiai >= 1) bu = d;   // giải được nhưng quá nhiều lời giải — giữ làm dự phòng
        }
        // soLanThu = -1 marks a puzzle with too many solutions. A null result means no attempt was
        // solvable.
        if (bu != null)
        {
            bu.seed = seed;
            bu.soLanThu = -1;
        }
        return bu;
    }

    private static De ThuSinh(NhiemVu34De.Rng r)
    {
        var d = new De();
        var cho = new List<int>();
        // Each lot takes one of the first SO_KIEN shuffled nodes, so destinations are distinct and
        // SO_NOI must be at least SO_KIEN + 1.
        for (int n = 1; n < NhiemVu34De.SO_NOI; n++) cho.Add(n);   // KHO là 0
        Tron(cho, r);
        var nhe = new List<int>();
        var nang = new List<int>();
        for (int i = 0; i < HANG.Length; i++) (HANG[i].nang == 2 ? nang : nhe).Add(i);
        Tron(nang, r);
        Tron(nhe, r);

        // Hai lô nặng, bốn lô nhẹ.
        var bo = new List<int> { nang[0], nang[1], nhe[0], nhe[1], nhe[2], nhe[3] };
        // Total weight is 2*2 + 4*1 = 8 = 2*SUC_CHO, so every solution needs at least two trips.
        Tron(bo, r);
        for (int i = 0; i < SO_KIEN; i++)
        {
            d.noi[i] = cho[i];
            d.hang[i] = bo[i];
            d.truoc[i] = -1;
            d.sau[i] = -1;
        }

        // Lịch thử trước để biết mỗi lô được giao lúc mấy giờ.
        var ho = new List<int>();
        for (int k = 0; k < SO_KIEN; k++) ho.Add(k);
        Tron(ho, r);
        var lo = new List<int>();
        // Giao theo thứ tự ngẫu nhiên; về kho khi chuyến đầy hoặc ngẫu nhiên.
        {
            int tai = 0;   // tải của chuyến hiện tại
            foreach (int k in ho)
            {
                // A new trip starts when the next lot would overflow, or with odds of 1 in 5 once
                // something is loaded. The trial list therefore never starts with KHO, ends with
                // it, or repeats it.
                if (tai + d.Nang(k) > SUC_CHO || (tai > 0 && r.N(5) == 0)) { lo.Add(KHO); tai = 0; }
                lo.Add(d.noi[k]);
                tai += d.Nang(k);
            }
        }
        KetQua thu = MoPhong(d, lo);
        if (!thu.dat || thu.ketThuc > BUOC_HET - 2) return null;   // chừa hai bước dư

        // Hạn đặt theo lịch thử, đủ rộng để lịch thử vẫn đạt.
        var tien = new List<int>(ho);
        Tron(tien, r);
        // truoc goes to lots at the front of tien and sau to lots at the back. With at most 4 + 2
        // of 6 lots, no lot gets both.
        int nTruoc = r.Khoang(3, 4);
        int nSau = r.Khoang(1, 2);
        for (int i = 0; i < nTruoc; i++)
        {
            int k = tien[i];
            int tg = thu.kienGiao[k];
            // Rounds up to a multiple of 3, never earlier than the trial delivery. A trial at 10
            // plus 1 gives (11 + 2) / 3 * 3 = 12.
            d.truoc[k] = ((tg + r.Khoang(0, 2)) + 2) / 3 * 3;   // làm tròn lên bội số của 3 bước
        }
        for (int i = 0; i < nSau; i++)
        {
            int k = tien[tien.Count - 1 - i];
            // Hạn "sau" không muộn hơn giờ giao trong lịch thử.
            int tg = (thu.kienGiao[k] - r.Khoang(0, 2)) / 3 * 3;
            // tg was rounded down to a multiple of 3, never later than the trial delivery, so the
            // trial never waits. For example, 14 - 2 gives 12.
            if (tg >= 9) d.sau[k] = tg;    // không đặt hạn quá gần lúc bắt đầu
        }

        // Kiểm lại sau khi đặt hạn.
        if (!MoPhong(d, lo).dat) return null;
        return d;
    }

    private static void Tron<T>(List<T> ds, NhiemVu34De.Rng r)
    {
        for (int i = ds.Count - 1; i > 0; i--)
        {
            // Fisher–Yates shuffle, with j in 0..i.
            int j = r.N(i + 1);
            T t = ds[i]; ds[i] = ds[j]; ds[j] = t;
        }
    }

    /// <summary>Số lời giải, dừng sớm khi đủ — dùng để kiểm số lời giải.</summary>
    public static int DemLoiGiai(De d, int toiDa)
    {
        // Counts only schedules without a leading, trailing or repeated KHO: 720 orders times 32
        // return patterns, at most 23 040 simulations. Returns toiDa as soon as that many pass.
        int dem = 0;
        // Duyệt mọi hoán vị thứ tự giao.
        var hv = new int[SO_KIEN];
        // The array must start in ascending order for HoanViKe to visit all 720 orders.
        for (int i = 0; i < SO_KIEN; i++) hv[i] = i;
        do
        {
            // Mỗi bit: có quay về kho trước lô thứ k hay không — 32 cách.
            for (int bit = 0; bit < 32; bit++)
            {
                var lo = new List<int>();
                for (int k = 0; k < SO_KIEN; k++)
                {
                    // Bit k-1 means a return to KHO before the k-th delivery. Five gaps between
                    // six deliveries give 32 patterns.
                    if (k > 0 && (bit & (1 << (k - 1))) != 0) lo.Add(KHO);
                    lo.Add(d.noi[hv[k]]);
                }
                var kq = MoPhong(d, lo);
                if (kq.dat && ++dem >= toiDa) return dem;
            }
        } while (HoanViKe(hv));
        return dem;
    }

    /// <summary>
    /// Produces the next lexicographic permutation in place. After the last one it returns false
    /// and leaves the array in descending order.
    /// </summary>
    private static bool HoanViKe(int[] a)
    {
        int n = a.Length, i = n - 2;
        while (i >= 0 && a[i] >= a[i + 1]) i--;
        if (i < 0) return false;
        int j = n - 1;
        while (a[j] <= a[i]) j--;
        int t = a[i]; a[i] = a[j]; a[j] = t;
        System.Array.Reverse(a, i + 1, n - i - 1);
        return true;
    }

    /// <summary>Một lời giải cụ thể cho máy chạy thử.</summary>
    public static List<int> MotLoiGiai(De d)
    {
        // Searches in the same order as DemLoiGiai and returns the first passing schedule, or null
        // if none passes.
        var hv = new int[SO_KIEN];
        for (int i = 0; i < SO_KIEN; i++) hv[i] = i;
        do
        {
            for (int bit = 0; bit < 32; bit++)
            {
                var lo = new List<int>();
                for (int k = 0; k < SO_KIEN; k++)
                {
                    if (k > 0 && (bit & (1 << (k - 1))) != 0) lo.Add(KHO);
                    lo.Add(d.noi[hv[k]]);
                }
                if (MoPhong(d, lo).dat) return lo;
            }
        } while (HoanViKe(hv));
        return null;
    }

    // ------------------------------------------------------------ người + hàng

    public static readonly string[] NGUOI_NHAN = { "", "Cô Hoa Mùa Xuân", "Người Quản Lý Nhân Công", "Thợ Rèn",
        "Trưởng Làng", "Thương Nhân Chợ Đen", "Bếp Trưởng Mùa Hè", "Cán Bộ Bầu Cử",
        "Người Gác Quảng Trường", "Lão Ngư Mùa Thu", "Bà Tuyết Mùa Đông" };

    /// <summary>
    /// Five goods weigh 1 and five weigh 2. ThuSinh needs at least two heavy and four light goods.
    /// </summary>
    public static readonly Hang[] HANG = {
        H("Giỏ Trứng Gà", "Iteam_trunggavang", 1, "để lâu nắng làm hỏng trứng"),
        H("Bình Sữa Bò Tươi", "Iteam_suabo", 1, "để lâu sữa chua mất"),
        H("Hũ Mật Ong", "Iteam_matongu", 1, "khách đang đợi pha trà"),
        H("Bó Hoa Hồng", "Hoa_Hong", 1, "để lâu hoa héo"),
        H("Súc Vải Bạt", "Iteam_vaibat", 2, "cần may kịp trước tối"),
        H("Can Dầu Ăn", "Iteam_dauan", 2, "bếp cần dầu nấu bữa tối"),
        H("Bao Lúa Mì", "Hg_LuaMi", 2, "cối xay chỉ chạy tới chiều"),
        H("Thùng Sắt Vụn", "Iteam_satvun", 2, "lò cần sắt rèn kịp mẻ"),
        H("Giỏ Cà Chua", "CaChua", 1, "để lâu cà nẫu"),
        H("Bao Khoai Tây", "Hg_KhoaiTay", 2, "cần nấu kịp bữa"),
    };
}

/// <summary>Lời thoại Nhiệm Vụ 34 (Quản Giáo).</summary>
public static class NhiemVu34DuLieu
{
    public const string TEN = "Quả Cầu Tua Lại";
    public const string NGUOI_GIAO = "PrisonWardenNPC";
    public const string TEN_NGUOI_GIAO = "Quản Giáo";
    public const string LOI_DANG = "Quả cầu đây, bạn xem bao nhiêu lần cũng được. Tua tới lúc chuông reo, tìm cái bóng trong kho rồi lần theo nó. Mỗi đêm chỉ được chỉ mặt một lần, chắc chắn rồi hãy chỉ nhé.";
    public const string LOI_HOI_CHI = "Đêm qua Bóng Sương đội lốt ai?";
    public const string LOI_SAI = "Không phải rồi! {0} ngủ yên cả đêm, có người làm chứng hẳn hoi. Đêm ấy Bóng Sương đội lốt {1} cơ.";
    public const string LOI_DUNG = "Chính xác! Đêm ấy Bóng Sương đội lốt {0}. Ta ghi lại rồi.";
    public const string LOI_SANG_DEM = "Quả cầu chuyển sang đêm tiếp theo. Lượt này: đúng {0} đêm, sai {1} đêm.";
    public const string LOI_TRUOT = "Sai {0} đêm rồi... Quả cầu mờ hẳn, Thầy Bói bảo phải để nó nghỉ một ngày. Ngày mai bạn quay lại soi lượt mới nhé.";
    public const string LOI_CHO = "Quả cầu còn mờ. Còn {0} nữa mới soi lại được (tính từ lúc trượt).";
    public const string LOI_DA_XONG = "Từ hôm bẫy được Bóng Sương, kho làng chẳng mất thêm cái bánh nào.";
    public const string MEO = "Mẹo: mỗi đêm chỉ được chỉ mặt một lần, đúng 2 trong 3 đêm là xong — sai 2 đêm thì phải chờ sang ngày hôm sau. Tua tới đúng giờ chuông reo, thấy bóng trong kho rồi bấm \"<\" \">\" từng nấc mà lần theo nó. Hai bóng đứng chụm vào nhau thì quả cầu không phân biệt nổi ai với ai — phải tìm đoạn nó đi một mình qua ngọn đèn.";
    public const string GOI_Y_BANG = "Ai cũng chỉ là cái bóng · đứng dưới ĐÈN (một mình) mới lộ mặt · hai bóng chụm nhau thì lẫn, không phân biệt được.";
    public static readonly string[] LOI_GIAO = {
        "Bạn tới đúng lúc. Còn nhớ con Bóng Sương biết đội lốt người hồi trước không? Nó quay lại rồi.",
        "Đêm nào nó cũng đội lốt một người trong làng, lẻn vào Kho Làng lấy bánh của bọn trẻ. Sáng ra ai cũng chối, mà ai cũng có vẻ đáng nghi.",
        "Thầy Bói cho ta mượn QUẢ CẦU PHA LÊ, soi lại được cả đêm qua. Khổ nỗi trong cầu ai cũng chỉ là một cái bóng, đứng dưới ĐÈN mới nhìn rõ mặt.",
        "Bạn xem giúp ta: chuông kho reo lúc nào thì bóng nào đang ở trong kho, rồi lần theo nó tới chỗ có đèn. Biết là ai rồi thì về đây chỉ mặt.",
        "Quả cầu soi được 3 đêm gần nhất, mỗi đêm chỉ được chỉ mặt MỘT lần thôi. Đúng 2 đêm là ta đủ biết nó hay đội lốt ai mà giăng bẫy. Sai nhiều quá thì quả cầu mờ hẳn, phải đợi sang ngày hôm sau đấy.",
    };
    public static readonly string[] LOI_KET = {
        "Đúng nó rồi! Biết nó hay đội lốt ai thì ta giăng bẫy là bắt được ngay. Mắt bạn tinh hơn cả quả cầu đấy!",
        "Cầm lấy chút quà. Bọn trẻ trong làng cũng gửi lời cảm ơn, mai lại có bánh ăn rồi.",
        "À, Thương Nhân Bán Đồ trên Thành Phố đang cuống lên vì thiếu người giao hàng chiều nay. Bạn lên đó giúp ông ấy một tay.",
    };
}
