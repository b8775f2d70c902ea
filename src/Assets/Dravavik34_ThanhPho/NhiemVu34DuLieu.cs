using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nhiệm Vụ 34 — sinh đề "quả cầu tua lại".
///
/// Tám cái bóng đi lại trong làng suốt đêm. Lúc chuông kho reo, chỉ một bóng ở
/// trong kho; người chơi lần theo nó tới chỗ có đèn để nhận mặt. Hai bóng đứng
/// chụm nhau thì không phân biệt được.
/// </summary>
public static class NhiemVu34De
{
    /// <summary>
    /// The night has 72 steps of 5 minutes, 360 minutes in all, running from 22:00 at step 0 to
    /// 04:00 at step 72. Each person therefore has SO_BUOC + 1 entries.
    /// </summary>
    public const int SO_BUOC = 72, PHUT_MOI_BUOC = 5, PHUT_BAT_DAU = 22*60, SO_NGUOI = 8;
    /// <summary>
    /// This is a squared distance. Two shadows with dx*dx + dy*dy &lt; 576, that is closer than 24
    /// units, count as touching. Comparing squares avoids a square root.
    /// </summary>
    public const int CHAM2 = 24*24;
    /// <summary>
    /// DiemNgauNhien never returns this node. A person reaches it only through GheKho or on a
    /// shortest path that passes through it.
    /// </summary>
    public const int KHO = 0;

    public static readonly string[] TEN_NOI = { "Kho Làng","Vườn Hoa","Chuồng Bò","Lò Rèn",
        "Giếng Làng","Chợ Đêm","Quán Nước","Đình Làng","Cổng Làng","Bến Sông","Cầu Tre" };
    /// <summary>
    /// NX, NY and DEN are indexed by node number like TEN_NOI, so all four must keep the same
    /// length.
    /// </summary>
    public static readonly int[] NX = { 0,-240,240,0,-430,-430,430,430,0,-260,260 };
    public static readonly int[] NY = { 10,120,120,-150,220,-60,-60,220,240,-240,-240 };
    public static readonly bool[] DEN = { false,false,false,false,true,true,true,true,true,false,false };
    /// <summary>
    /// Undirected edges, listed as consecutive node pairs. Every node must stay reachable, because
    /// Lich.Di indexes dai with whatever next hop keTiep gives.
    /// </summary>
    public static readonly int[] DUONG = { 0,1, 0,2, 0,3, 1,4, 1,8, 1,5, 2,7, 2,8, 2,6, 4,5, 5,9, 9,3, 3,10, 10,6, 6,7 };
    public static readonly string[] TEN_NGUOI = { "Trưởng Làng","Cán Bộ Bầu Cử","Thương Nhân Phương Xa","Lão Ngư Mùa Thu",
        "Thợ Đào","Bếp Trưởng Mùa Hè","Chuyên Gia Thú Cưng","Thương Nhân Chợ Đen" };
    public static readonly string[] HINH_NGUOI = { "kh_tl","kh_cb","kh_px","kh_ln",
        "kh_td","kh_bt","kh_cg","kh_cd" };

    /// <summary>
    /// Xorshift32 generator. A given seed always yields the same stream, so a puzzle can be rebuilt
    /// from its seed.
    /// </summary>
    public sealed class Rng
    {
        private uint s;
        /// <summary>
        /// A zero state would stay zero forever under xorshift, so it is replaced by a fixed
        /// nonzero value. The four discarded outputs mix the seed before use.
        /// </summary>
        public Rng(int seed) { s = unchecked((uint)seed ^ 0x9E3779B9u); if (s == 0u) s = 0x01234567u; for (int i = 0; i < 4; i++) Next(); }
        public uint Next() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s; }
        /// <summary>
        /// Returns 0..n-1. For n &lt;= 1 it returns 0 without advancing the state.
        /// </summary>
        public int N(int n) { return n <= 1 ? 0 : (int)(Next() % (uint)n); }
        /// <summary>
        /// Inclusive at both ends: Khoang(2, 7) yields 2..7.
        /// </summary>
        public int Khoang(int a, int b) { return a + N(b - a + 1); }
    }

    public sealed class De
    {
        public int seed;
        public int trom;
        public int tChuong;
        public int[,] x;
        public int[,] y;
        public int[,] noi;
        public int soLanThu;

        /// <summary>
        /// Uses a strict less-than, so shadows exactly 24 units apart do not touch.
        /// </summary>
        public bool Cham(int i, int t)
        {
            for (int j = 0; j < SO_NGUOI; j++)
            {
                if (j == i) continue;
                int dx = x[i, t] - x[j, t], dy = y[i, t] - y[j, t];
                if (dx * dx + dy * dy < CHAM2) return true;
            }
            return false;
        }
        /// <summary>
        /// A face shows only while the person stands at a place (-1 marks travel), that place has a
        /// lamp, and nobody is touching them.
        /// </summary>
        public bool LoMat(int i, int t)
        {
            int n = noi[i, t];
            return n >= 0 && DEN[n] && !Cham(i, t);
        }
    }

    /// <summary>Lịch đi của một người: tọa độ và nơi đứng ở từng bước (-1 là đang trên đường).</summary>
    private sealed class Lich
    {
        public int cho;
        /// <summary>
        /// The last entry is step Dai - 1, and entry 0 is the starting place.
        /// </summary>
        public int Dai { get { return x.Count; } }
        public readonly List<int> x = new List<int>();
        public readonly List<int> y = new List<int>();
        public readonly List<int> noi = new List<int>();

        public Lich(int batDau)
        {
            cho = batDau;
            Them(batDau);
        }

        private void Them(int n)
        {
            x.Add(NX[n]);
            y.Add(NY[n]);
            noi.Add(n);
        }

        public void Dung(int buoc)
        {
            for (int i = 0; i < buoc; i++) Them(cho);
        }

        /// <summary>
        /// An edge of b steps adds b entries: b - 1 interpolated points marked -1, then the arrival
        /// node. Walking to dich therefore adds exactly Xa(cho, dich) entries, which GheKho relies
        /// on to arrive on a chosen step.
        /// </summary>
        public void Di(int dich)
        {
            while (cho != dich)
            {
                int tiep = keTiep[cho, dich];
                int b = dai[cho, tiep];
                for (int c = 1; c < b; c++)
                {
                    // Integer division truncates. On the 3-step edge from node 0 at (0,10) to node
                    // 1 at (-240,120), the first point is (-80, 46).
                    x.Add(NX[cho] + (NX[tiep] - NX[cho]) * c / b);
                    y.Add(NY[cho] + (NY[tiep] - NY[cho]) * c / b);
                    noi.Add(-1);
                }
                cho = tiep;
                Them(tiep);
            }
        }
    }

    // --- đồ thị: số bước mỗi cạnh và đường ngắn nhất (Floyd–Warshall) ---
    private static int[,] dai, keTiep, xa;
    public static int SO_NOI => TEN_NOI.Length;

    private static void ChuanBi()
    {
        // The tables are built once; every later call returns here.
        if (dai != null) return;
        int a = SO_NOI;
        dai = new int[a, a];
        for (int k = 0; k + 1 < DUONG.Length; k += 2)
        {
            int i = DUONG[k], j = DUONG[k + 1];
            int dx = NX[i] - NX[j], dy = NY[i] - NY[j];
            // Edge length is the distance divided by 90, rounded, with a minimum of 1. For node 0
            // to node 1: distance 264, (264 + 45) / 90 = 3 steps.
            int b = (CanBac2(dx * dx + dy * dy) + 45) / 90;
            if (b < 1) b = 1;
            dai[i, j] = dai[j, i] = b;
        }
        xa = new int[a, a];
        keTiep = new int[a, a];
        for (int i = 0; i < a; i++)
            for (int j = 0; j < a; j++)
            {
                // 1_048_576 marks a missing edge. Two of them added together still fit in an int.
                xa[i, j] = i == j ? 0 : (dai[i, j] > 0 ? dai[i, j] : 1_048_576);
                // keTiep[i, j] holds the first node after i on a shortest path to j. It is -1 on
                // the diagonal and for unreachable pairs.
                keTiep[i, j] = dai[i, j] > 0 ? j : -1;
            }
        for (int k2 = 0; k2 < a; k2++)
            for (int i = 0; i < a; i++)
                for (int j = 0; j < a; j++)
                    if (xa[i, k2] + xa[k2, j] < xa[i, j])
                    {
                        xa[i, j] = xa[i, k2] + xa[k2, j];
                        // The route through k2 is shorter, so the first hop toward j becomes the
                        // first hop toward k2.
                        keTiep[i, j] = keTiep[i, k2];
                    }
    }

    /// <summary>
    /// Computes the integer floor of the square root. The two loops correct any rounding in the
    /// double result.
    /// </summary>
    private static int CanBac2(int v)
    {
        if (v <= 0) return 0;
        int r = (int)System.Math.Sqrt(v);
        while (r * r > v) r--;
        while ((r + 1) * (r + 1) <= v) r++;
        return r;
    }

    public static int SoBuocDuong(int a, int b) { ChuanBi(); return dai[a, b]; }
    public static int Xa(int a, int b) { ChuanBi(); return xa[a, b]; }

    /// <summary>Đoạn đường từ a tới b (gồm cả hai đầu).</summary>
    public static System.Collections.Generic.List<int> Duong(int a, int b)
    {
        ChuanBi();
        var d = new System.Collections.Generic.List<int>();
        d.Add(a);
        int cu = a;
        int an = 0;
        // Stops after 64 hops. If no next hop exists, the list ends without reaching b. Duong(a,
        // a) returns just [a].
        while (cu != b && an < 64)
        {
            int tiep = keTiep[cu, b];
            if (tiep < 0) break;
            cu = tiep;
            d.Add(cu);
            an++;
        }
        return d;
    }

    public static string Gio(int t)
    {
        // Wraps past midnight. Step 30 gives 1470 % 1440 = 30, shown as "00:30"; step 72 gives
        // "04:00".
        int p = (PHUT_BAT_DAU + t * PHUT_MOI_BUOC) % 1440;
        return (p / 60).ToString("00") + ":" + (p % 60).ToString("00");
    }

    // --- cache: seed→De, tự dọn để không phình ---
    private static readonly System.Collections.Generic.Dictionary<int, De> boNho =
        new System.Collections.Generic.Dictionary<int, De>();

    /// <summary>
    /// Every call for a seed returns the same instance, so a change made by one caller is seen by
    /// later callers. A null from Sinh is cached as well.
    /// </summary>
    public static De Tao(int seed)
    {
        lock (boNho)
        {
            if (boNho.TryGetValue(seed, out De da)) return da;
            De kq = Sinh(seed);
            // The cache is emptied once it holds more than 64 entries, just before the new one is
            // inserted.
            if (boNho.Count > 64) boNho.Clear();
            boNho[seed] = kq;
            return kq;
        }
    }

    private static De Sinh(int seed)
    {
        ChuanBi();
        var r = new Rng(seed);
        De bu = null;
        // All attempts draw from one generator, so each attempt differs while the result stays
        // fixed by the seed.
        for (int lan = 1; lan <= 400; lan++)
        {
            De d = ThuSinh(r);
            if (d == null) continue;
            d.seed = seed;
            d.soLanThu = lan;
            if (HopLe(d)) return d;
            bu = d;
        }
        // soLanThu = -1 marks a night that failed HopLe. A null result means no attempt built a
        // schedule.
        if (bu != null)
        {
            // Không đề nào lọt rào — dùng đề dự phòng, CHƯA kiểm thử.
            bu.seed = seed;
            bu.soLanThu = -1;
        }
        return bu;
    }

    /// <summary>Một điểm ngẫu nhiên, khác <paramref name="khac"/> và không phải kho.</summary>
    private static int DiemNgauNhien(Rng r, int khac)
    {
        int d;
        do
        {
            // khac = -1 excludes only KHO. The loop ends because other nodes always remain.
            d = r.N(SO_NOI);
        } while (d == khac || d == KHO);
        return d;
    }

    private static void LangThang(Lich l, Rng r, int toi)
    {
        // Ends with at least toi + 1 entries. ThuSinh ignores anything past that.
        while (l.Dai <= toi)
        {
            l.Di(DiemNgauNhien(r, l.cho));
            l.Dung(r.Khoang(2, 7));
        }
    }

    /// <summary>
    /// Đi từ chỗ đang ở tới kho, đến lúc <paramref name="vao"/>, ở đó tới
    /// <paramref name="ra"/> rồi rời đi. Các chặng trung gian chỉ được chọn khi
    /// vẫn kịp về kho đúng giờ.
    /// </summary>
    private static bool GheKho(Lich l, Rng r, int vao, int ra)
    {
        // Lang thang trong khi vẫn kịp về kho trước giờ vào.
        while (true)
        {
            int tiep = DiemNgauNhien(r, l.cho);
            int o = r.Khoang(2, 6);
            // A detour is taken only if going there, waiting o steps and then heading to KHO still
            // arrives by step vao. The first detour that does not fit ends the wandering.
            if (l.Dai - 1 + Xa(l.cho, tiep) + o + Xa(tiep, KHO) <= vao)
            {
                l.Di(tiep); l.Dung(o);
            }
            else break;
        }
        // This slack is waited in place so that arrival at KHO lands exactly on step vao.
        int thuaCho = vao - (l.Dai - 1) - Xa(l.cho, KHO);
        // Fails when the initial wait already makes vao unreachable. ThuSinh then drops the whole
        // attempt.
        if (l.Dai - 1 + Xa(l.cho, KHO) > vao) return false;
        l.Dung(thuaCho);
        l.Di(KHO);
        // Staying until the last entry is step ra keeps the person in KHO for every step from vao
        // to ra.
        l.Dung(ra - (l.Dai - 1));
        return l.Dai - 1 >= ra;
    }

    /// <summary>
    /// Returns null when a KHO visit cannot be timed. Sinh then retries with the generator already
    /// advanced.
    /// </summary>
    private static De ThuSinh(Rng r)
    {
        var d = new De
        {
            trom = r.N(SO_NGUOI),
            tChuong = r.Khoang(20, 52),
            x = new int[SO_NGUOI, SO_BUOC + 1],
            y = new int[SO_NGUOI, SO_BUOC + 1],
            noi = new int[SO_NGUOI, SO_BUOC + 1],
        };

        // Chọn 1–2 người khác cũng ghé kho để làm nhiễu.
        int ngu = r.Khoang(1, 2);
        var chu = new System.Collections.Generic.List<int>();
        while (chu.Count < ngu)
        {
            int i = r.N(SO_NGUOI);
            if (i == d.trom || chu.Contains(i)) continue;
            chu.Add(i);
        }

        for (int i = 0; i < SO_NGUOI; i++)
        {
            var l = new Lich(DiemNgauNhien(r, -1));
            // Đứng yên một lúc ở chỗ xuất phát.
            l.Dung(r.Khoang(0, 5));

            if (i == d.trom)
            {
                // vao falls 1-3 steps before the bell and ra 1-4 steps after, so the thief is in
                // KHO across the bell. Because tChuong is 20..52, vao >= 17 and ra <= 56.
                int vao = d.tChuong - r.Khoang(1, 3);
                int ra = d.tChuong + r.Khoang(1, 4);
                if (!GheKho(l, r, vao, ra)) return null;
            }
            else if (chu.Contains(i))
            {
                // Người này cũng ghé kho, nhưng cách giờ chuông ít nhất 10 bước.
                int ra;
                do { ra = r.Khoang(6, 64); }
                while (System.Math.Abs(ra - d.tChuong) < 10);
                // The decoy stays in KHO from ra-2..ra to ra+1..ra+3, so the nearest end is at
                // least 7 steps from the bell. An early ra such as 6 can be unreachable, which
                // makes GheKho fail.
                if (!GheKho(l, r, ra - r.Khoang(0, 2), ra + r.Khoang(1, 3))) return null;
            }
            LangThang(l, r, SO_BUOC);
            // Sau LangThang lịch luôn dài ít nhất SO_BUOC+1 bước.
            for (int t = 0; t <= SO_BUOC; t++)
            {
                d.x[i, t] = l.x[t];
                d.y[i, t] = l.y[t];
                d.noi[i, t] = l.noi[t];
            }
        }
        return d;
    }

    /// <summary>
    /// Any failing rule rejects the night, and Sinh moves on to its next attempt.
    /// </summary>
    public static bool HopLe(De d)
    {
        if (d == null) return false;
        int t = d.tChuong;
        int rang = d.trom;

        // 1) Lúc chuông reo chỉ mình trộm ở trong kho, và không đứng chụm với ai.
        if (d.noi[rang, t] != KHO || d.Cham(rang, t)) return false;
        for (int i = 0; i < SO_NGUOI; i++)
            if (i != rang && d.noi[i, t] == KHO) return false;

        // 2) Trong đoạn trộm đi một mình quanh giờ chuông, phải có lúc nó lộ
        //    mặt dưới đèn, cách quãng ở trong kho hơn 2 bước.
        int chon = t;
        while (chon - 1 >= 0 && !d.Cham(rang, chon - 1)) chon--;
        // chon..liet is the widest run around the bell in which the thief touches nobody. Step t
        // belongs to it, because rule 1 already checked that step.
        int liet = t;
        while (liet + 1 <= SO_BUOC && !d.Cham(rang, liet + 1)) liet++;
        // lonNhat..nhoNhat is the unbroken KHO stay that contains the bell. lonNhat is its lower
        // end.
        int lonNhat = t;
        while (lonNhat - 1 >= 0 && d.noi[rang, lonNhat - 1] == KHO) lonNhat--;
        int nhoNhat = t;
        while (nhoNhat + 1 <= SO_BUOC && d.noi[rang, nhoNhat + 1] == KHO) nhoNhat++;
        bool coNgoai = false;
        for (int i = chon; i <= liet; i++)
        {
            if (!d.LoMat(rang, i)) continue;
            // A sighting counts only when it is more than 2 steps outside the KHO stay. KHO has no
            // lamp, so steps inside the stay never qualify.
            if (i < lonNhat - 2 || i > nhoNhat + 2) coNgoai = true;
        }
        if (!coNgoai) return false;

        // 3) Có lúc trộm đứng chụm với người khác.
        bool con = false;
        for (int i = 0; i <= SO_BUOC; i++)
            if (d.Cham(rang, i)) { con = true; break; }
        if (!con) return false;

        // 4) Ít nhất một người khác cũng từng vào kho.
        int conAi = 0;
        for (int i = 0; i < SO_NGUOI; i++)
        {
            if (i == rang) continue;
            // A person who only passes through KHO on a route also counts.
            for (int k = 0; k <= SO_BUOC; k++)
                if (d.noi[i, k] == KHO) { conAi++; break; }
        }
        return conAi >= 1;
    }
}
