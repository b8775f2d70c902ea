using System;
using System.Collections.Generic;

/// <summary>
/// NV28 — "Bùa Một Nét": vẽ một nét liền đi qua mọi đường chỉ của lá bùa, mỗi đường đúng một lần.
/// diem = [x0, y0, x1, y1, ...] (toạ độ lưới), canh = [a0, b0, a1, b1, ...] (chỉ số chấm).
/// </summary>
public static class NhiemVu28DuLieu
{
    public const int NHIEM_VU = 28, BUOC_MOI = 0, BUOC_VE_BUA = 1;

    public static readonly string[] LOI_GIAO =
    {
        "Chợ phiên sắp tới mà lá bùa trấn gió đầu chợ rách mất rồi. Thầy mỏi tay, vẽ không nổi nữa.",
        "Bùa này phải vẽ MỘT NÉT LIỀN: bút đặt xuống là không nhấc lên, mỗi đường chỉ đi qua đúng một lần.",
        "Cháu đứng cạnh thầy mà vẽ nhé. Vẽ đúng thì gió to mấy cũng không thổi bay hàng quán."
    };
    public static readonly string[] LOI_KET = { "Nét bùa đều tay, liền mạch! Thầy treo ngay lên đầu chợ.", "Quà của thầy đây, cháu nhận lấy." };

    public class De { public List<int> diem, canh; }

    public static int Khoa(int a, int b) => Math.Min(a, b) * 1000 + Math.Max(a, b);

    public static bool HopLe(IList<int> diem, IList<int> canh)
    {
        if (diem == null || canh == null || diem.Count < 4 || diem.Count % 2 != 0 || canh.Count < 2 || canh.Count % 2 != 0) return false;
        int nd = diem.Count / 2;
        var bac = new int[nd];
        foreach (int v in canh) { if (v < 0 || v >= nd) return false; bac[v]++; }
        int le = 0;
        foreach (int b in bac) if (b % 2 != 0) le++;
        return le == 0 || le == 2;
    }

    /// <summary>Server chấm nét vẽ: đi qua mọi đường chỉ đúng một lần.</summary>
    public static bool Cham(IList<int> diem, IList<int> canh, int[] net)
    {
        if (!HopLe(diem, canh) || net == null) return false;
        int nc = canh.Count / 2;
        if (net.Length != nc + 1) return false;
        var con = new Dictionary<int, int>();
        for (int c = 0; c < nc; c++) { int k = Khoa(canh[c * 2], canh[c * 2 + 1]); con[k] = con.TryGetValue(k, out int n) ? n + 1 : 1; }
        for (int i = 1; i < net.Length; i++)
        {
            int k = Khoa(net[i - 1], net[i]);
            if (!con.TryGetValue(k, out int n) || n <= 0) return false;
            con[k] = n - 1;
        }
        return true;
    }

    /// <summary>Sinh lá bùa: một nét ngẫu nhiên đi trên lưới cot×hang (sang 8 hướng), mỗi đoạn dùng một lần;
    /// nét chéo không quá tỉ lệ <paramref name="cheoToiDa"/>.</summary>
    public static De Sinh(Random rd, int cot, int hang, int it, int nhieu, float cheoToiDa)
    {
        int muon = it + rd.Next(Math.Max(1, nhieu - it + 1));
        List<int> tot = null;
        for (int lan = 0; lan < 200; lan++)
        {
            var duong = new List<int> { rd.Next(cot * hang) };
            var dung = new HashSet<int>();
            int cheo = 0;
            while (duong.Count - 1 < muon)
            {
                int o = duong[duong.Count - 1], x = o % cot, y = o / cot;
                var buoc = new List<int>();
                for (int ddx = -1; ddx <= 1; ddx++)
                    for (int ddy = -1; ddy <= 1; ddy++)
                    {
                        if (ddx == 0 && ddy == 0) continue;
                        int nx = x + ddx, ny = y + ddy;
                        if (nx < 0 || ny < 0 || nx >= cot || ny >= hang) continue;
                        int p = ny * cot + nx;
                        bool laCheo = ddx != 0 && ddy != 0;
                        if (dung.Contains(Khoa(o, p)) || (laCheo && cheo + 1 > cheoToiDa * muon)) continue;
                        buoc.Add(p * 2 + (laCheo ? 1 : 0));
                    }
                if (buoc.Count == 0) break;
                int chon = buoc[rd.Next(buoc.Count)];
                dung.Add(Khoa(o, chon / 2));
                if ((chon & 1) != 0) cheo++;
                duong.Add(chon / 2);
            }
            if (tot == null || duong.Count > tot.Count) tot = duong;
            if (duong.Count - 1 >= it) break;
        }
        // Đánh số lại các chấm dùng tới, xáo thứ tự cạnh để không lộ đường vẽ.
        var so = new Dictionary<int, int>();
        var de = new De { diem = new List<int>(), canh = new List<int>() };
        foreach (int o in tot) if (!so.ContainsKey(o)) { so[o] = so.Count; de.diem.Add(o % cot); de.diem.Add(o / cot); }
        var cs = new List<int>();
        for (int i = 1; i < tot.Count; i++) cs.Add(i);
        NhiemVuChinhDuLieu.Xao(cs, rd);
        foreach (int i in cs) { de.canh.Add(so[tot[i - 1]]); de.canh.Add(so[tot[i]]); }
        return de;
    }
}
