using System;
using System.Collections.Generic;

/// <summary>
/// NV27 — "Xếp Hàng Vào Rương": chia một rương rong×cao thành các mảnh liền (polyomino), trả về dạng xoay lộn;
/// người chơi xoay và xếp kín rương. Mã hoá mảnh: [n, x1, y1, ..., xn, yn] nối liền nhau.
/// Cách đặt gửi lên: 3 số mỗi mảnh (số lần xoay 90°, x gốc, y gốc).
/// </summary>
public static class NhiemVu27DuLieu
{
    static readonly string[] TEN_HANG = { "Bao Gạo", "Hũ Mắm", "Cuộn Vải", "Bó Củi", "Thùng Rượu", "Giỏ Trứng", "Bó Rơm", "Nồi Đồng", "Hộp Trà", "Túi Muối", "Vò Mật", "Gói Nến", "Xấp Giấy", "Bao Muối", "Rổ Khoai", "Chum Nước" };

    /// <summary>Màu các món (r, g, b).</summary>
    public static readonly float[,] MAU =
    {
        { 0.85f, 0.45f, 0.30f }, { 0.35f, 0.65f, 0.85f }, { 0.55f, 0.80f, 0.35f }, { 0.90f, 0.75f, 0.30f },
        { 0.70f, 0.45f, 0.85f }, { 0.95f, 0.55f, 0.65f }, { 0.40f, 0.80f, 0.75f }, { 0.80f, 0.60f, 0.40f },
    };

    public static readonly string[] LOI_GIAO =
    {
        "Mai ta đi chợ xa, mà rương hàng cứ xếp mãi không vừa. Món nào cũng méo mó, khó đặt lắm!",
        "Cháu xếp giúp ta: xoay từng món cho khéo, lấp kín rương không chừa một ô trống nào nhé."
    };
    public static readonly string[] LOI_KET = { "Kín bưng, không lọt một ô! Cháu có khiếu xếp hàng đấy.", "Đây là phần quà cho cháu." };

    public class De { public int rong, cao; public List<int> manh; }

    public static List<List<(int x, int y)>> Tach(IList<int> manh)
    {
        var ds = new List<List<(int x, int y)>>();
        if (manh == null) return ds;
        for (int i = 0; i < manh.Count;)
        {
            int n = manh[i++];
            if (n <= 0 || i + n * 2 > manh.Count) break;
            var m = new List<(int x, int y)>();
            for (int k = 0; k < n; k++, i += 2) m.Add((manh[i], manh[i + 1]));
            ds.Add(m);
        }
        return ds;
    }

    /// <summary>Xoay 90° <paramref name="r"/> lần theo chiều kim đồng hồ, dời về góc (0,0).</summary>
    public static List<(int x, int y)> Xoay(List<(int x, int y)> manh, int r)
    {
        var l = new List<(int x, int y)>();
        foreach (var (x, y) in manh)
        {
            int a = x, b = y;
            for (int k = 0; k < ((r % 4) + 4) % 4; k++) { int t = a; a = -b; b = t; }
            l.Add((a, b));
        }
        int mx = int.MaxValue, my = int.MaxValue;
        foreach (var (x, y) in l) { mx = Math.Min(mx, x); my = Math.Min(my, y); }
        for (int i = 0; i < l.Count; i++) l[i] = (l[i].x - mx, l[i].y - my);
        l.Sort((p, q) => p.y != q.y ? p.y.CompareTo(q.y) : p.x.CompareTo(q.x));
        return l;
    }

    /// <summary>Ô "chấm đỏ" của mảnh: ô trên cùng bên trái.</summary>
    public static (int x, int y) Cham(List<(int x, int y)> manh) => manh.Count > 0 ? manh[0] : (0, 0);

    public static List<string> DatTen(List<List<(int x, int y)>> ds)
    {
        var l = new List<string>();
        for (int i = 0; i < ds.Count; i++) l.Add(TEN_HANG[i % TEN_HANG.Length]);
        return l;
    }

    public static bool HopLe(int rong, int cao, IList<int> manh)
    {
        if (rong <= 0 || cao <= 0 || manh == null || manh.Count == 0) return false;
        int tong = 0, i = 0;
        while (i < manh.Count)
        {
            int n = manh[i++];
            if (n <= 0 || i + n * 2 > manh.Count) return false;
            tong += n; i += n * 2;
        }
        return tong == rong * cao;
    }

    /// <summary>Chấm cách đặt: mọi mảnh nằm trong rương, không chồng nhau, lấp kín.</summary>
    public static bool ChamXep(int rong, int cao, IList<int> manh, int[] dat)
    {
        if (!HopLe(rong, cao, manh)) return false;
        var ds = Tach(manh);
        if (dat == null || dat.Length != ds.Count * 3) return false;
        var phu = new bool[rong * cao];
        int dem = 0;
        for (int i = 0; i < ds.Count; i++)
            foreach (var (dx, dy) in Xoay(ds[i], dat[i * 3]))
            {
                int x = dat[i * 3 + 1] + dx, y = dat[i * 3 + 2] + dy;
                if (x < 0 || y < 0 || x >= rong || y >= cao || phu[y * rong + x]) return false;
                phu[y * rong + x] = true; dem++;
            }
        return dem == rong * cao;
    }

    /// <summary>Cắt rương thành <paramref name="it"/>..<paramref name="nhieu"/> mảnh liền bằng cách loang từ các hạt giống.</summary>
    public static De Sinh(Random rd, int rong, int cao, int it, int nhieu)
    {
        int tong = rong * cao;
        int so = Math.Max(1, Math.Min(tong, it + rd.Next(Math.Max(1, nhieu - it + 1))));
        var thuoc = new int[tong];
        for (int i = 0; i < tong; i++) thuoc[i] = -1;
        var bien = new List<int>();
        for (int k = 0; k < so; k++)
        {
            int o;
            do o = rd.Next(tong); while (thuoc[o] >= 0);
            thuoc[o] = k; bien.Add(o);
        }
        int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
        while (bien.Count > 0)
        {
            int i = rd.Next(bien.Count), o = bien[i];
            var trong = new List<int>();
            for (int h = 0; h < 4; h++)
            {
                int x = o % rong + dx[h], y = o / rong + dy[h];
                if (x >= 0 && y >= 0 && x < rong && y < cao && thuoc[y * rong + x] < 0) trong.Add(y * rong + x);
            }
            if (trong.Count == 0) { bien.RemoveAt(i); continue; }
            int moi = trong[rd.Next(trong.Count)];
            thuoc[moi] = thuoc[o]; bien.Add(moi);
        }
        var manh = new List<int>();
        for (int k = 0; k < so; k++)
        {
            var m = new List<(int x, int y)>();
            for (int o = 0; o < tong; o++) if (thuoc[o] == k) m.Add((o % rong, o / rong));
            m = Xoay(m, rd.Next(4));
            manh.Add(m.Count);
            foreach (var (x, y) in m) { manh.Add(x); manh.Add(y); }
        }
        return new De { rong = rong, cao = cao, manh = manh };
    }
}
