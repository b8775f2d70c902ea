using System;
using System.Collections.Generic;

/// <summary>
/// NV36 — "Bánh Răng Tháp Đồng Hồ": đề sinh từ hạt giống. Mỗi trục có hai tầng (trước 0, sau 1); hai bánh cùng
/// trục quay cùng nhau; bánh chỉ khớp với bánh CÙNG TẦNG ở trục được nối, tổng số răng phải đúng bằng khoảng
/// cách hai trục (lớn hơn là chồng lên nhau, kẹt; nhỏ hơn là không chạm). Kim phút 12 vòng → kim giờ 1 vòng, xuôi chiều.
/// dat[trục * 2 + tầng] = chỉ số bánh trong hộp (-1 = trống).
/// </summary>
public static class NhiemVu36De
{
    public sealed class Mau
    {
        public float[] x, y;
        public int[] lien;          // [a, b, tầng] mỗi đường nối
        public int vao, ra;
        public int SoTruc => x.Length;
        public int SoLien => lien.Length / 3;
    }

    public sealed class De
    {
        public int seed;
        public Mau M;
        public int[] hop;           // số răng từng bánh trong hộp
        public int[] khoang;        // khoảng cách (tính bằng răng) của từng đường nối
        public int[] loiGiai;
    }

    /// <summary>trangThai: 0 đúng · 1 kim giờ đứng im · 2 kẹt ở đường nối cho (bánh chồng nhau) · 3 trục cho bị kéo hai kiểu
    /// · 4 sai tỉ số · 5 đúng tỉ số nhưng ngược chiều.</summary>
    public sealed class KetQua
    {
        public int trangThai = 1, cho = -1;
        public bool[] quay;
        public long[] tu, mauSo;
        public int[] lien;          // 1 đang ăn khớp · 2 chồng nhau · 0 không chạm
        public long raTu, raMau = 1;
        public bool Dat => trangThai == 0;
    }

    static readonly Dictionary<int, De> boNho = new Dictionary<int, De>();

    static long Ucln(long a, long b) { a = Math.Abs(a); b = Math.Abs(b); while (b != 0) { long t = a % b; a = b; b = t; } return a == 0 ? 1 : a; }

    public static De Tao(int seed)
    {
        if (seed == 0) return null;
        lock (boNho) { if (!boNho.TryGetValue(seed, out var de)) boNho[seed] = de = Sinh(seed); return de; }
    }

    static De Sinh(int seed)
    {
        var rd = new Random(seed);
        int soTruc = 5;
        var M = new Mau { x = new float[soTruc], y = new float[soTruc], vao = 0, ra = soTruc - 1 };
        for (int t = 0; t < soTruc; t++)
        {
            M.x[t] = -420f + t * 210f;
            M.y[t] = (t % 2 == 0 ? -1f : 1f) * (60f + rd.Next(90));
        }
        // Đường đúng: 2 hoặc 4 lần ăn khớp (chẵn nên xuôi chiều), tích tỉ số = 1/12.
        int[][] tiSo2 = { new[] { 1, 3, 1, 4 }, new[] { 1, 4, 1, 3 }, new[] { 1, 2, 1, 6 }, new[] { 1, 6, 1, 2 } };
        int[][] tiSo4 = { new[] { 1, 2, 1, 2, 1, 3, 1, 1 }, new[] { 1, 3, 1, 1, 1, 2, 1, 2 }, new[] { 1, 2, 1, 3, 1, 1, 1, 2 } };
        bool dai = rd.Next(2) == 0;
        int[] ts = dai ? tiSo4[rd.Next(tiSo4.Length)] : tiSo2[rd.Next(tiSo2.Length)];
        var duong = new List<int> { M.vao };
        if (dai) { duong.Add(1); duong.Add(2); duong.Add(3); }
        else duong.Add(1 + rd.Next(soTruc - 2));
        duong.Add(M.ra);

        var lien = new List<int>();
        var khoang = new List<int>();
        var hop = new List<int>();
        var loiGiai = new int[soTruc * 2];
        for (int i = 0; i < loiGiai.Length; i++) loiGiai[i] = -1;
        for (int k = 0; k + 1 < duong.Count; k++)
        {
            int a = duong[k], b = duong[k + 1], tang = k % 2;
            int goc = 8 + 2 * rd.Next(3);
            int ra = goc * ts[k * 2], vao = goc * ts[k * 2 + 1];
            loiGiai[a * 2 + tang] = hop.Count; hop.Add(ra);
            loiGiai[b * 2 + tang] = hop.Count; hop.Add(vao);
            lien.Add(a); lien.Add(b); lien.Add(tang); khoang.Add(ra + vao);
        }
        // Đường nhử: nối thêm vài cặp trục, khoảng cách không trùng với cách lắp đúng.
        for (int n = 0; n < 3; n++)
        {
            int a = rd.Next(soTruc), b = rd.Next(soTruc), tang = rd.Next(2);
            if (a == b) continue;
            bool trung = false;
            for (int i = 0; i < lien.Count; i += 3)
                if ((lien[i] == a && lien[i + 1] == b || lien[i] == b && lien[i + 1] == a) && lien[i + 2] == tang) trung = true;
            if (trung) continue;
            int daA = loiGiai[a * 2 + tang], daB = loiGiai[b * 2 + tang];
            int tong = (daA >= 0 ? hop[daA] : 0) + (daB >= 0 ? hop[daB] : 0);
            int kc = Math.Max(tong + 6, 28 + 2 * rd.Next(14));
            lien.Add(a); lien.Add(b); lien.Add(tang); khoang.Add(kc);
        }
        int soThat = hop.Count;
        for (int n = 0; n < 3; n++) hop.Add(8 + 2 * rd.Next(17));
        // Xáo hộp, giữ lời giải.
        var thuTu = new List<int>();
        for (int i = 0; i < hop.Count; i++) thuTu.Add(i);
        NhiemVuChinhDuLieu.Xao(thuTu, rd);
        var hopMoi = new int[hop.Count];
        var viTriMoi = new int[hop.Count];
        for (int i = 0; i < thuTu.Count; i++) { hopMoi[i] = hop[thuTu[i]]; viTriMoi[thuTu[i]] = i; }
        for (int i = 0; i < loiGiai.Length; i++) if (loiGiai[i] >= 0) loiGiai[i] = viTriMoi[loiGiai[i]];
        M.lien = lien.ToArray();
        return new De { seed = seed, M = M, hop = hopMoi, khoang = khoang.ToArray(), loiGiai = loiGiai };
    }

    public static KetQua MoPhong(De d, int[] dat)
    {
        var kq = new KetQua();
        if (d == null) return kq;
        var M = d.M;
        int n = M.SoTruc;
        kq.quay = new bool[n]; kq.tu = new long[n]; kq.mauSo = new long[n]; kq.lien = new int[M.SoLien];
        if (dat == null || dat.Length != n * 2) return kq;
        var daDung = new HashSet<int>();
        foreach (int h in dat) if (h >= 0 && (h >= d.hop.Length || !daDung.Add(h))) return kq;
        int Rang(int truc, int tang) { int h = dat[truc * 2 + tang]; return h >= 0 ? d.hop[h] : 0; }

        // Bánh chồng nhau: kẹt ngay.
        for (int li = 0; li < M.SoLien; li++)
        {
            int a = M.lien[li * 3], b = M.lien[li * 3 + 1], t = M.lien[li * 3 + 2];
            int ra = Rang(a, t), rb = Rang(b, t);
            if (ra == 0 || rb == 0) continue;
            if (ra + rb > d.khoang[li]) { kq.lien[li] = 2; kq.trangThai = 2; kq.cho = li; return kq; }
            if (ra + rb == d.khoang[li]) kq.lien[li] = 1;
        }
        // Lan tốc độ từ kim phút (1 vòng) qua các cặp đang ăn khớp.
        kq.quay[M.vao] = true; kq.tu[M.vao] = 1; kq.mauSo[M.vao] = 1;
        var hang = new Queue<int>();
        hang.Enqueue(M.vao);
        while (hang.Count > 0)
        {
            int s = hang.Dequeue();
            for (int li = 0; li < M.SoLien; li++)
            {
                if (kq.lien[li] != 1) continue;
                int a = M.lien[li * 3], b = M.lien[li * 3 + 1], t = M.lien[li * 3 + 2];
                if (a != s && b != s) continue;
                int kia = a == s ? b : a;
                long tu = -kq.tu[s] * Rang(s, t), mau = kq.mauSo[s] * Rang(kia, t);
                long g = Ucln(tu, mau); tu /= g; mau /= g;
                if (mau < 0) { mau = -mau; tu = -tu; }
                if (kq.quay[kia])
                {
                    if (kq.tu[kia] != tu || kq.mauSo[kia] != mau) { kq.trangThai = 3; kq.cho = kia; return kq; }
                    continue;
                }
                kq.quay[kia] = true; kq.tu[kia] = tu; kq.mauSo[kia] = mau;
                hang.Enqueue(kia);
            }
        }
        if (!kq.quay[M.ra]) { kq.trangThai = 1; return kq; }
        kq.raTu = kq.tu[M.ra]; kq.raMau = kq.mauSo[M.ra];
        if (kq.raTu == 1 && kq.raMau == 12) kq.trangThai = 0;
        else if (kq.raTu == -1 && kq.raMau == 12) kq.trangThai = 5;
        else kq.trangThai = 4;
        return kq;
    }
}
