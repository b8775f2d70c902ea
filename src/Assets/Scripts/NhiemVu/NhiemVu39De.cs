using System;
using System.Collections.Generic;

/// <summary>
/// NV39 — "Truy Nguồn Đám Cháy": đồng 12×9 ô (0 cỏ · 1 ruộng nước · 2 đường đất). Giờ tính từ 20:00 (giờ 0)
/// tới 05:00 sáng (giờ 9). Mỗi giờ lửa bén sang 4 ô kề và theo chiều gió lan thêm 2 ô; gió đổi hướng lúc nửa
/// đêm (giờ 4). Đề cho vệt cháy thật (giờ bén của từng ô); tìm ô và giờ lửa bắt đầu.
/// </summary>
public static class NhiemVu39De
{
    public const int RONG = 12, CAO = 9, GIO_VE = 9, NUA_DEM = 4;
    public static readonly string[] TEN_HUONG = { "Bắc", "Đông", "Nam", "Tây" };
    static readonly int[] DX = { 0, 1, 0, -1 }, DY = { 1, 0, -1, 0 };   // y tăng là lên phía Bắc
    public static readonly string[] THU_PHAM = { "Lão Gác Đêm", "Thợ Đào", "Người Quản Lý Nhân Công", "Ông Lão Lang Thang", "Thương Nhân Chợ Đen" };

    public sealed class De
    {
        public int seed;
        public int[] o, chay;       // loại ô; giờ ô bén lửa thật (-1 = không cháy)
        public int goc, batDau, gioTruoc, gioSau, thuPham;
        public int SoOChay { get { int n = 0; foreach (int c in chay) if (c >= 0) n++; return n; } }
    }

    public sealed class SoSanh
    {
        public int khop, thua, thieu;
        public bool lechMuc;
        public bool Dung => thua == 0 && thieu == 0 && !lechMuc;
    }

    static readonly Dictionary<int, De> boNho = new Dictionary<int, De>();

    public static int Xo(int o) => o % RONG;
    public static int Yo(int o) => o / RONG;
    public static string Gio(int gio) => ((20 + gio) % 24).ToString("00") + ":00";

    /// <summary>Mức cháy thấy được lúc 05:00: 3 cháy lâu (≥5 giờ) · 2 cháy vừa (3–4) · 1 mới bén (≤2) · 0 không cháy.</summary>
    public static int MucChay(int batLuc)
    {
        if (batLuc < 0) return 0;
        int lau = GIO_VE - batLuc;
        return lau >= 5 ? 3 : lau >= 3 ? 2 : 1;
    }

    /// <summary>Lửa bắt đầu ở ô <paramref name="goc"/> lúc <paramref name="gio"/>: giờ bén của từng ô tới 05:00.</summary>
    public static int[] Lan(De d, int goc, int gio)
    {
        var bat = new int[RONG * CAO];
        for (int i = 0; i < bat.Length; i++) bat[i] = -1;
        if (d == null || goc < 0 || goc >= bat.Length || d.o[goc] != 0 || gio < 0 || gio > GIO_VE) return bat;
        bat[goc] = gio;
        for (int h = gio; h < GIO_VE; h++)
        {
            int huong = h < NUA_DEM ? d.gioTruoc : d.gioSau;
            var moi = new List<int>();
            for (int n = 0; n < bat.Length; n++)
            {
                if (bat[n] < 0 || bat[n] > h) continue;
                int x = Xo(n), y = Yo(n);
                for (int k = 0; k < 4; k++) Bat(d, bat, moi, x + DX[k], y + DY[k]);
                if (Co(d, x + DX[huong], y + DY[huong])) Bat(d, bat, moi, x + 2 * DX[huong], y + 2 * DY[huong]);
            }
            foreach (int n in moi) if (bat[n] < 0) bat[n] = h + 1;
        }
        return bat;
    }

    static bool Co(De d, int x, int y) => x >= 0 && y >= 0 && x < RONG && y < CAO && d.o[y * RONG + x] == 0;
    static void Bat(De d, int[] bat, List<int> moi, int x, int y) { if (Co(d, x, y) && bat[y * RONG + x] < 0) moi.Add(y * RONG + x); }

    public static SoSanh SoVoiThat(De d, int[] sim)
    {
        var s = new SoSanh();
        if (d == null || sim == null || sim.Length != d.chay.Length) { s.thieu = d != null ? d.SoOChay : 1; return s; }
        for (int n = 0; n < sim.Length; n++)
        {
            bool a = sim[n] >= 0, b = d.chay[n] >= 0;
            if (a && b) { s.khop++; if (MucChay(sim[n]) != MucChay(d.chay[n])) s.lechMuc = true; }
            else if (a) s.thua++;
            else if (b) s.thieu++;
        }
        return s;
    }

    public static De Tao(int seed)
    {
        if (seed == 0) return null;
        lock (boNho) { if (!boNho.TryGetValue(seed, out var de)) boNho[seed] = de = Sinh(seed); return de; }
    }

    static De Sinh(int seed)
    {
        var rd = new Random(seed);
        for (int lan = 0; lan < 60; lan++)
        {
            var d = new De { seed = seed, o = new int[RONG * CAO] };
            // Một con đường đất chạy ngang/dọc và vài thửa ruộng nước.
            if (rd.Next(2) == 0) { int y = 1 + rd.Next(CAO - 2); for (int x = 0; x < RONG; x++) d.o[y * RONG + x] = 2; }
            else { int x = 1 + rd.Next(RONG - 2); for (int y = 0; y < CAO; y++) d.o[y * RONG + x] = 2; }
            for (int r = 0; r < 3; r++)
            {
                int x0 = rd.Next(RONG - 2), y0 = rd.Next(CAO - 2), w = 1 + rd.Next(3), h = 1 + rd.Next(2);
                for (int y = y0; y < Math.Min(CAO, y0 + h); y++)
                    for (int x = x0; x < Math.Min(RONG, x0 + w); x++) if (d.o[y * RONG + x] == 0) d.o[y * RONG + x] = 1;
            }
            d.gioTruoc = rd.Next(4);
            d.gioSau = (d.gioTruoc + 1 + rd.Next(3)) % 4;
            d.batDau = 1 + rd.Next(6);
            d.goc = rd.Next(RONG * CAO);
            if (d.o[d.goc] != 0) continue;
            d.chay = Lan(d, d.goc, d.batDau);
            int so = d.SoOChay;
            if (so < 8 || so > RONG * CAO * 2 / 3) continue;
            if (!DuyNhat(d)) continue;
            d.thuPham = rd.Next(THU_PHAM.Length);
            return d;
        }
        return null;
    }

    /// <summary>Chỉ đúng một (ô, giờ) cho ra vệt cháy của đề.</summary>
    static bool DuyNhat(De d)
    {
        int dem = 0;
        for (int g = 0; g <= 7; g++)
            for (int n = 0; n < d.o.Length; n++)
                if (d.o[n] == 0 && d.chay[n] >= 0 && SoVoiThat(d, Lan(d, n, g)).Dung && ++dem > 1) return false;
        return dem == 1;
    }
}
