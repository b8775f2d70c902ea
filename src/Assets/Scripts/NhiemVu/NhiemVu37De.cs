using System;
using System.Collections.Generic;

/// <summary>
/// Lẻn Vào Kho. Thuần dữ liệu, không đụng Unity.
///
/// Quy luật:
///  - lưới 10 cột × 8 hàng, vòng ngoài là TƯỜNG, ở giữa có vài VẬT CẢN (chặn cả đi
///    lẫn tầm nhìn của chó);
///  - người chơi bắt đầu ở CỬA (hàng dưới), phải lấy SỔ NỢ rồi quay lại đúng CỬA;
///  - chó (2–3 con) ĐI TỚI ĐI LUI DỌC THEO TUYẾN CỐ ĐỊNH, mỗi lượt đi 1 ô. NHÌN
///    THẲNG 3 ô về hướng đi tiếp theo. Đứng trong BỤI CÂY thì chó không thấy;
///  - TƯỜNG và BỤI CÂY chặn tầm nhìn;
///  - KHÚC XƯƠNG: chỉ có 1. Ném tới ô cách người chơi tối đa 4 ô (Manhattan): mọi
///    chó trong phạm vi 4 ô quanh xương sẽ ĐỨNG GẶM XƯƠNG 3 lượt.
/// </summary>
public static class NhiemVu37De
{
    /// <summary>
    /// Cells are numbered o = y * RONG + x, 80 in all. y = 0 is the bottom row, which holds the
    /// door.
    /// </summary>
    public const int RONG = 10, CAO = 8;
    public const int TAM_NHIN = 3, TAM_XUONG = 4;
    public const int LUOT_GAM = 3;            // đang gặm xương là GIỮ nguyên/đứng y 3 lượt
    public const int LUOT_TOI_DA = 80;

    public const int TRONG = 0, TUONG = 1, BUI = 2;
    /// <summary>
    /// These values index DX/DY. CHO (wait) has no entry there, so it must never be used as a
    /// direction index.
    /// </summary>
    public const int LEN = 0, PHAI = 1, XUONG = 2, TRAI = 3, CHO = 4;
    /// <summary>
    /// NEM is above every direction and every cell index (max 79), so any b &gt;= NEM is a throw.
    /// For example, NEM + 23 throws at cell (3, 2).
    /// </summary>
    public const int NEM = 100;          // người chơi ném xương: NEM + o = ô muốn ném
    public const int DANG = 0, BI_BAT = 1, XONG = 2, LOI = 3, HET_LUOT = 4;

    public static readonly int[] DX = { 0, 1, 0, -1 }; // LEN PHAI XUONG TRAI
    public static readonly int[] DY = { 1, 0, -1, 0 }; // y tăng là lên

    /// <summary>Trạng thái một ván đang chơi.</summary>
    public sealed class TrangThai
    {
        public int nguoi;          // ô người chơi đang đứng
        public bool coSo;          // đã cầm sổ chưa
        public bool daNem;         // đã ném xương chưa
        public int xuong = -1;     // ô xương đang nằm
        public int luot;
        /// <summary>
        /// This counts steps taken, not turns. It does not advance while the dog chews, so a
        /// chewing dog resumes its patrol later than the others.
        /// </summary>
        public int[] dong;         // lượt chó đã đi qua; vị trí = ChiSoTuan(dài, dong+lệch)
        public int[] gam;          // số lượt chó đang gặm xương, 0 = không gặm
        public int[] huongGam;     // hướng chó nhìn trong lúc gặm, -1 = không gặm
        public int ketQua;
        /// <summary>
        /// Index of the dog that spotted the player, or -1 while the player is uncaught.
        /// </summary>
        public int boBat = -1;
    }

    /// <summary>Một màn cố định. o[ô] là TRONG/TUONG/BUI; tuan[chó] là tuyến
    /// tuần tra (ô), lech[chó] là số bước lệch ban đầu của chó, ngan là số lượt
    /// ít nhất để lấy sổ và về cửa mà không bị bắt.</summary>
    public sealed class De
    {
        public int seed;
        public int[] o;
        public int cua, so;
        public int[][] tuan;
        public int[] lech;
        public int ngan;
        public int soLanThu;
        public int SoCho { get { return tuan.Length; } }
    }

    public static int O(int x, int y) { return y * RONG + x; }
    public static int Xo(int o) { return o % RONG; }
    public static int Yo(int o) { return o / RONG; }

    /// <summary>Chiều đi tới đi lui: 0,1,2,3,2,1,0,1,2,...</summary>
    public static int ChiSoTuan(int dai, int buoc)
    {
        // A one-cell route would make the period zero, so returning 0 here avoids a modulo by
        // zero.
        if (dai <= 1) return 0;
        int kyCo = 2 * (dai - 1);
        // The double modulo keeps negative steps in range. With dai = 4 the period is 6: step 4
        // gives index 2, and step -1 gives 5, so index 1.
        int b = ((buoc % kyCo) + kyCo) % kyCo;
        return b < dai ? b : (kyCo - b);
    }

    public static int ViTriCho(De d, TrangThai s, int c)
    {
        return d.tuan[c][ChiSoTuan(d.tuan[c].Length, s.dong[c] + d.lech[c])];
    }

    /// <summary>Hướng con chó đang nhìn = hướng đi sắp tới.</summary>
    public static int HuongCho(De d, TrangThai s, int c)
    {
        // huongGam must also be >= 0. On the throw turn gam is set before the facing is computed
        // while huongGam is still -1, so that call falls back to the patrol direction.
        if (s.gam[c] > 0 && s.huongGam[c] >= 0) return s.huongGam[c];
        int[] t = d.tuan[c];
        int a = t[ChiSoTuan(t.Length, s.dong[c] + d.lech[c])];
        int b = t[ChiSoTuan(t.Length, s.dong[c] + d.lech[c] + 1)];
        if (a == b) return 0; // không nhúc nhích: dùng hướng mặc định
        return HuongGiua(a, b);
    }

    private static int HuongGiua(int a, int b)
    {
        int dx = Xo(b) - Xo(a), dy = Yo(b) - Yo(a);
        // Ties go horizontal. Patrol neighbours differ on one axis only, so this choice matters
        // only for facing a bone.
        if (Math.Abs(dx) >= Math.Abs(dy)) return dx > 0 ? PHAI : TRAI;
        return dy > 0 ? LEN : XUONG;
    }

    /// <summary>Các ô chó thấy: chỗ chó đứng và tối đa 3 ô về hướng nó nhìn. Tường
    /// và bụi cây chặn tầm nhìn.</summary>
    public static List<int> TamNhin(De d, TrangThai s, int c)
    {
        List<int> r = new List<int>();
        int o = ViTriCho(d, s, c), h = HuongCho(d, s, c);
        // The dog's own cell always counts as seen.
        r.Add(o);
        int x = Xo(o), y = Yo(o);
        for (int k = 1; k <= TAM_NHIN; k++)
        {
            x += DX[h];
            y += DY[h];
            if (x < 0 || y < 0 || x >= RONG || y >= CAO) break;
            int i = O(x, y);
            // A blocking cell ends the ray and is not itself seen.
            if (d.o[i] == TUONG || d.o[i] == BUI) break;
            r.Add(i);
        }
        return r;
    }

    private static int AiThay(De d, TrangThai s)
    {
        // The bush test runs first, so a player in a bush is unseen even on a dog's own cell.
        if (d.o[s.nguoi] == BUI) return -1; // đứng trong bụi cây thì không bị thấy
        for (int c = 0; c < d.SoCho; c++)
            if (TamNhin(d, s, c).Contains(s.nguoi)) return c;
        return -1;
    }

    public static TrangThai BatDau(De d)
    {
        TrangThai s = new TrangThai { nguoi = d.cua, dong = new int[d.SoCho], gam = new int[d.SoCho], huongGam = new int[d.SoCho] };
        // An int[] starts at 0, which is LEN, so "not chewing" has to be set to -1 explicitly.
        for (int c = 0; c < d.SoCho; c++) s.huongGam[c] = -1;
        return s;
    }

    /// <summary>
    /// Replays a move list from the start. null gives the start state, and moves after the game has
    /// ended are ignored.
    /// </summary>
    public static TrangThai Chay(De d, IList<int> buoc)
    {
        TrangThai s = BatDau(d);
        if (buoc == null) return s;
        foreach (int b in buoc)
        {
            if (s.ketQua != DANG) break;
            Buoc(d, s, b);
        }
        return s;
    }

    public static void Buoc(De d, TrangThai s, int b)
    {
        if (s.ketQua != DANG) return;
        if (b >= NEM)
        {
            int o = b - NEM;
            // The bone may land on an empty or bush cell within Manhattan distance 4 of the
            // player, but not on a wall. A rejected throw ends the game with LOI and uses no turn.
            if (s.daNem || o < 0 || o >= d.o.Length || d.o[o] == TUONG
                || Math.Abs(Xo(o) - Xo(s.nguoi)) + Math.Abs(Yo(o) - Yo(s.nguoi)) > TAM_XUONG)
            {
                s.ketQua = LOI;
                return;
            }
            s.daNem = true;
            s.xuong = o;
            for (int c = 0; c < d.SoCho; c++)
            {
                int co = ViTriCho(d, s, c);
                if (Math.Abs(Xo(co) - Xo(o)) + Math.Abs(Yo(co) - Yo(o)) <= TAM_XUONG)
                {
                    // The count drops once per turn, starting on this one. The dog stands still on
                    // the throw turn and the two after it, then moves again.
                    s.gam[c] = LUOT_GAM;
                    s.huongGam[c] = co == o ? HuongCho(d, s, c) : HuongGiua(co, o);
                }
            }
        }
        else if (b >= LEN && b <= TRAI)
        {
            int x = Xo(s.nguoi) + DX[b], y = Yo(s.nguoi) + DY[b];
            // Only walls and the grid edge block movement. Bushes are walkable, and the door cell
            // in row 0 is open.
            if (x < 0 || y < 0 || x >= RONG || y >= CAO || d.o[O(x, y)] == TUONG)
            {
                s.ketQua = LOI;
                return;
            }
            s.nguoi = O(x, y);
        }
        else if (b != CHO)
        {
            s.ketQua = LOI;
            return;
        }

        // Moves, waits and throws each cost one turn.
        s.luot++;
        if (s.nguoi == d.so) s.coSo = true;

        // Sight is checked twice: here after the player acts, and again after the dogs advance.
        // Stepping into a gaze and being walked into both count as caught.
        int bat = AiThay(d, s);
        if (bat >= 0) { s.ketQua = BI_BAT; s.boBat = bat; return; }
        // Winning is tested before the dogs move, but only after the first sight check.
        if (s.coSo && s.nguoi == d.cua) { s.ketQua = XONG; return; }

        for (int c = 0; c < d.SoCho; c++)
        {
            // A dog whose count reaches 0 on this turn still stands still. It walks again next
            // turn.
            if (s.gam[c] > 0) { s.gam[c]--; if (s.gam[c] == 0) s.huongGam[c] = -1; } // gặm thì đứng y tại chỗ
            else s.dong[c]++;
        }

        bat = AiThay(d, s);
        if (bat >= 0) { s.ketQua = BI_BAT; s.boBat = bat; return; }
        // The turn limit applies only if nobody saw the player.
        if (s.luot >= LUOT_TOI_DA) s.ketQua = HET_LUOT;
    }

    private static readonly Dictionary<int, De> boNho = new Dictionary<int, De>();

    /// <summary>
    /// Results are cached per seed, and the whole cache is dropped once it holds more than 64
    /// entries. Callers share the returned instance, and a failed generation is cached as null.
    /// </summary>
    public static De Tao(int seed)
    {
        lock (boNho)
        {
            De cu;
            if (boNho.TryGetValue(seed, out cu)) return cu;
            De moi = Sinh(seed);
            if (boNho.Count > 64) boNho.Clear();
            boNho[seed] = moi;
            return moi;
        }
    }

    private static De Sinh(int seed)
    {
        // XOR with a per-quest constant keeps this stream apart from other quests that use the
        // same seed. The generator keeps advancing across attempts, so a seed always yields the
        // same level; soLanThu records which attempt produced it.
        NhiemVu34De.Rng r = new NhiemVu34De.Rng(seed ^ 0x37373737);
        for (int thu = 1; thu <= 3000; thu++)
        {
            De d = ThuSinh(r);
            if (d == null) continue;
            d.seed = seed;
            d.soLanThu = thu;
            return d;
        }
        return null;
    }

    private static De ThuSinh(NhiemVu34De.Rng r)
    {
        De d = new De { o = new int[RONG * CAO] };
        for (int y = 0; y < CAO; y++)
            for (int x = 0; x < RONG; x++)
                d.o[O(x, y)] = x == 0 || y == 0 || x == RONG - 1 || y == CAO - 1 ? TUONG : TRONG;

        // Cửa ở hàng dưới, sổ ở phần trên.
        d.cua = O(r.Khoang(2, RONG - 3), 0);
        // Opens the door in the bottom wall row.
        d.o[d.cua] = TRONG;
        int soVat = r.Khoang(5, 7);
        for (int k = 0; k < soVat; k++)
        {
            int x = r.Khoang(1, RONG - 2), y = r.Khoang(2, CAO - 2), dai = r.Khoang(1, 3), huong = r.N(2);
            for (int i = 0; i < dai; i++)
            {
                int a = x + (huong == 0 ? i : 0), b = y + (huong == 1 ? i : 0);
                // Obstacle cells outside the interior are dropped, so the wall ring stays intact
                // apart from the door.
                if (a >= 1 && b >= 1 && a <= RONG - 2 && b <= CAO - 2) d.o[O(a, b)] = TUONG;
            }
        }
        // Giữ một cổng vào rõ ở phía trên cửa.
        d.o[O(Xo(d.cua), 1)] = TRONG;
        // Every non-wall cell must be reachable from the door. Bushes are added later, but they
        // are walkable, so this still holds.
        if (!LienThong(d)) return null;

        List<int> choSo = new List<int>();
        for (int y = CAO - 3; y <= CAO - 2; y++)
            for (int x = 1; x <= RONG - 2; x++)
            {
                int o = O(x, y);
                // The book goes in rows 5 or 6, at least 7 Manhattan steps from the door. For
                // example, a door at x = 4 and cell (8, 5) give 4 + 5 = 9.
                if (d.o[o] == TRONG && Math.Abs(x - Xo(d.cua)) + y >= 7) choSo.Add(o);
            }
        if (choSo.Count == 0) return null;
        d.so = choSo[r.N(choSo.Count)];

        // Bụi cây ở vùng giữa, không đè lên vật cản hay chỗ sổ.
        int soBui = r.Khoang(3, 4);
        // Capped at 50 tries, so fewer than soBui bushes may be placed.
        for (int k = 0, thu = 0; k < soBui && thu < 50; thu++)
        {
            int o = O(r.Khoang(1, RONG - 2), r.Khoang(2, CAO - 2));
            if (d.o[o] != TRONG || o == d.so) continue;
            d.o[o] = BUI;
            k++;
        }

        int soCho = r.Khoang(2, 3);
        List<int[]> tuan = new List<int[]>();
        List<int> lech = new List<int>();
        HashSet<int> hang = new HashSet<int>();
        for (int c = 0, thu = 0; c < soCho && thu < 80; thu++)
        {
            int x0 = r.Khoang(1, RONG - 2), y0 = r.Khoang(2, CAO - 2);
            int h = r.N(4), daiNua = r.Khoang(2, 5);
            List<int> nhanh = new List<int>();
            for (int k = 0; k < daiNua; k++)
            {
                int x = x0 + DX[h] * k, y = y0 + DY[h] * k;
                if (x < 1 || y < 1 || x > RONG - 2 || y > CAO - 2) break;
                int o = O(x, y);
                // A route stops at a wall, a bush, the book, another route's cell, or any cell
                // within Manhattan 3 of the door. So routes never overlap and no dog patrols right
                // by the entrance.
                if (d.o[o] != TRONG || o == d.so || hang.Contains(o) || Math.Abs(x - Xo(d.cua)) + y < 3) break;
                nhanh.Add(o);
            }
            if (nhanh.Count < 2) continue;
            foreach (int o in nhanh) hang.Add(o);
            tuan.Add(nhanh.ToArray());
            lech.Add(r.N(2 * (nhanh.Count - 1)));
            c++;
        }
        if (tuan.Count < 2) return null;
        d.tuan = tuan.ToArray();
        d.lech = lech.ToArray();

        List<int> lg;
        int best = GiaiKhongXuong(d, out lg);
        // Without the bone, the level must be solvable within 50 turns.
        if (best < 0 || best > 50) return null;
        // Đường ngắn nhất đi thẳng phải bị bắt, lời giải phải dài hơn hẳn.
        List<int> duong = DuongNgayTho(d);
        if (duong == null) return null;
        if (Chay(d, duong).ketQua == XONG) return null;
        // The real solution must take at least two turns more than the naive route.
        if (best < duong.Count + 2) return null;
        d.ngan = best;
        return d;
    }

    private static bool LienThong(De d)
    {
        bool[] da = new bool[d.o.Length];
        Queue<int> q = new Queue<int>();
        q.Enqueue(d.cua); da[d.cua] = true;
        while (q.Count > 0)
        {
            int o = q.Dequeue();
            for (int h = 0; h < 4; h++)
            {
                int x = Xo(o) + DX[h], y = Yo(o) + DY[h];
                if (x < 0 || y < 0 || x >= RONG || y >= CAO) continue;
                int i = O(x, y);
                if (da[i] || d.o[i] == TUONG) continue;
                da[i] = true; q.Enqueue(i);
            }
        }
        for (int i = 0; i < d.o.Length; i++)
            if (d.o[i] != TUONG && !da[i]) return false;
        return true;
    }

    private static List<int> DuongNgayTho(De d)
    {
        List<int> a = Bfs(d, d.cua, d.so);
        List<int> b = Bfs(d, d.so, d.cua);
        if (a == null || b == null) return null;
        a.AddRange(b);
        return a;
    }

    /// <summary>
    /// Shortest path that ignores dogs, with bushes passable. Returns the directions taken, or null
    /// if the target is unreachable.
    /// </summary>
    private static List<int> Bfs(De d, int tu, int den)
    {
        // da holds each cell's predecessor, with -2 for unvisited and -1 for the start. cach holds
        // the direction used to enter the cell.
        int[] da = new int[d.o.Length], cach = new int[d.o.Length];
        for (int i = 0; i < da.Length; i++) da[i] = -2;
        Queue<int> q = new Queue<int>();
        q.Enqueue(tu); da[tu] = -1;
        while (q.Count > 0)
        {
            int o = q.Dequeue();
            if (o == den) break;
            for (int h = 0; h < 4; h++)
            {
                int x = Xo(o) + DX[h], y = Yo(o) + DY[h];
                if (x < 0 || y < 0 || x >= RONG || y >= CAO) continue;
                int i = O(x, y);
                if (da[i] != -2 || d.o[i] == TUONG) continue;
                da[i] = o; cach[i] = h; q.Enqueue(i);
            }
        }
        if (da[den] == -2) return null;
        List<int> r = new List<int>();
        for (int o = den; o != tu; o = da[o]) r.Add(cach[o]);
        r.Reverse();
        return r;
    }

    /// <summary>Tìm lời giải ít lượt nhất không dùng xương. Trả về số lượt, -1 nếu
    /// không về được trong 60 lượt.</summary>
    public static int GiaiKhongXuong(De d, out List<int> loiGiai)
    {
        loiGiai = null;
        // The search is breadth-first by turn, so the first XONG found uses the fewest turns.
        // Throws are never tried, and states at turn 60 are not expanded, which keeps it below
        // LUOT_TOI_DA.
        HashSet<long> da = new HashSet<long>();
        Queue<KeyValuePair<TrangThai, List<int>>> q = new Queue<KeyValuePair<TrangThai, List<int>>>();
        TrangThai bd = BatDau(d);
        q.Enqueue(new KeyValuePair<TrangThai, List<int>>(bd, new List<int>()));
        da.Add(Khoa(bd));
        while (q.Count > 0)
        {
            KeyValuePair<TrangThai, List<int>> cap = q.Dequeue();
            TrangThai s = cap.Key;
            List<int> buoc = cap.Value;
            if (s.luot >= 60) continue;
            for (int b = LEN; b <= CHO; b++)
            {
                TrangThai t = Sao(s);
                Buoc(d, t, b);
                if (t.ketQua == LOI || t.ketQua == BI_BAT || t.ketQua == HET_LUOT) continue;
                List<int> b2 = new List<int>(buoc) { b };
                if (t.ketQua == XONG) { loiGiai = b2; return t.luot; }
                long key = Khoa(t);
                if (da.Add(key)) q.Enqueue(new KeyValuePair<TrangThai, List<int>>(t, b2));
            }
        }
        return -1;
    }

    /// <summary>
    /// This key is valid only while no bone has been thrown. nguoi &lt; 80 &lt; 1000, so the fields
    /// never collide: turn 5, cell 23, book held gives (5023) * 2 + 1 = 10047.
    /// </summary>
    private static long Khoa(TrangThai s)
    {
        // Không ném xương thì vị trí chó chỉ phụ thuộc số lượt.
        return (((s.luot * 1000L + s.nguoi) * 2 + (s.coSo ? 1 : 0)));
    }

    private static TrangThai Sao(TrangThai s)
    {
        // The arrays are cloned because Buoc mutates them in place and the search branches each
        // state five ways.
        return new TrangThai
        {
            nguoi = s.nguoi, coSo = s.coSo, daNem = s.daNem, xuong = s.xuong, luot = s.luot,
            dong = (int[])s.dong.Clone(), gam = (int[])s.gam.Clone(), huongGam = (int[])s.huongGam.Clone(),
            ketQua = s.ketQua, boBat = s.boBat
        };
    }
}
