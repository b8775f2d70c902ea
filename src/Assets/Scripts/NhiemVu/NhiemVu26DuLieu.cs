using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NV26 — "Chở Thú Qua Sông": chèo đò đưa bầy thú (mỗi con một bit) sang bờ phải. Thuyền chở bạn và tối đa
/// <c>cho</c> con; bờ nào vắng bạn mà có cặp ghét nhau là hỏng; bò nặng thì chở bò không chở thêm con nào.
/// Mỗi chuyến là một mặt nạ bit những con đang trên thuyền (0 = chèo không).
/// </summary>
public static class NhiemVu26DuLieu
{
    public static readonly string[] THU = { "Sói", "Dê", "Cáo", "Gà", "Chó", "Mèo", "Chuột", "Bò" };
    static readonly string[] FILE = { "nv26_soi", "nv26_de", "nv26_cao", "nv26_ga", "nv26_cho", "nv26_meo", "nv26_chuot", "nv26_bo" };
    public const int BO = 7;

    /// <summary>Các cặp ghét nhau: CAP[k] = (a, b).</summary>
    public static readonly int[][] CAP =
    {
        new[] { 0, 1 }, new[] { 2, 3 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 0, 7 }, new[] { 2, 6 }, new[] { 4, 2 }, new[] { 1, 3 },
    };
    public static readonly string[] LUAT_CAP =
    {
        "Sói với Dê không được ở riêng khi vắng bạn.", "Cáo với Gà không được ở riêng khi vắng bạn.",
        "Chó với Mèo không được ở riêng khi vắng bạn.", "Mèo với Chuột không được ở riêng khi vắng bạn.",
        "Sói với Bò không được ở riêng khi vắng bạn.", "Cáo với Chuột không được ở riêng khi vắng bạn.",
        "Chó với Cáo không được ở riêng khi vắng bạn.", "Dê với Gà không được ở riêng khi vắng bạn.",
    };
    public static readonly string[] HONG_CAP =
    {
        "Sói đã đuổi Dê chạy mất!", "Cáo đã tha Gà đi mất!", "Chó với Mèo cắn nhau toán loạn!", "Mèo đã vồ mất Chuột!",
        "Sói làm Bò hoảng chạy mất!", "Cáo đã đớp mất Chuột!", "Chó đuổi Cáo chạy vào rừng!", "Dê húc Gà bay lông tứ tung!",
    };

    public static readonly string[] LOI_GIAO =
    {
        "Cháu ơi, bầy thú nhà ta phải sang bờ bên kia đi chợ phiên, mà lão già rồi, chèo không nổi.",
        "Có điều bầy này khó chiều lắm: con nọ ghét con kia, hễ vắng người là cắn nhau. Luật ta ghi cả trên bảng.",
        "Cháu chèo đò giúp ta, đưa cả bầy sang bờ mà không mất con nào nhé!"
    };
    public static readonly string[] LOI_KET = { "Cả bầy sang sông an toàn, con nào cũng lành lặn!", "Đây là quà của lão, cảm ơn cháu nhiều." };

    public class De { public int thu; public List<int> cap; public int cho; public bool boNang; public int itNhat; }

    static readonly Dictionary<int, Sprite> anh = new Dictionary<int, Sprite>();
    public static Sprite Anh(int i)
    {
        if (i < 0 || i >= FILE.Length) return null;
        if (!anh.TryGetValue(i, out var sp) || sp == null) anh[i] = sp = Resources.Load<Sprite>("NhiemVuChinh/Nv26/" + FILE[i]);
        return sp;
    }

    public static int Dem(int m) { int n = 0; for (; m != 0; m &= m - 1) n++; return n; }

    /// <summary>Cặp đầu tiên hỏng trong một bờ vắng người (-1 nếu yên ổn).</summary>
    public static int CapHong(int bo, IList<int> hai)
    {
        if (hai == null) return -1;
        foreach (int k in hai)
            if (k >= 0 && k < CAP.Length && (bo >> CAP[k][0] & 1) != 0 && (bo >> CAP[k][1] & 1) != 0) return k;
        return -1;
    }

    /// <summary>Những con trên thuyền có ở bờ của bạn, đủ chỗ và đúng luật con bò không.</summary>
    public static bool ChoDuoc(int thu, int phai, bool oPhai, int thuyen, int cho, bool boNang)
    {
        int bo = oPhai ? phai : (thu & ~phai);
        if ((thuyen & ~bo) != 0) return false;
        int n = Dem(thuyen);
        if (n > cho) return false;
        if (boNang && (thuyen >> BO & 1) != 0 && n > 1) return false;
        return true;
    }

    public static bool HopLe(int thu, IList<int> hai, int cho)
    {
        if (thu <= 0 || (thu >> THU.Length) != 0 || cho < 1 || hai == null) return false;
        foreach (int k in hai)
            if (k < 0 || k >= CAP.Length || (thu >> CAP[k][0] & 1) == 0 || (thu >> CAP[k][1] & 1) == 0) return false;
        return true;
    }

    /// <summary>Server chấm lại cả chuỗi chuyến.</summary>
    public static bool Cham(int thu, IList<int> hai, int cho, bool boNang, int[] chuyen)
    {
        if (chuyen == null || !HopLe(thu, hai, cho)) return false;
        int phai = 0; bool oPhai = false;
        foreach (int t in chuyen)
        {
            if (!ChoDuoc(thu, phai, oPhai, t, cho, boNang)) return false;
            phai = oPhai ? (phai & ~t) : (phai | t);
            if (CapHong(oPhai ? phai : (thu & ~phai), hai) >= 0) return false;
            oPhai = !oPhai;
        }
        return phai == thu && oPhai;
    }

    /// <summary>Số chuyến ít nhất (BFS), -1 nếu không qua được.</summary>
    public static int ItNhat(int thu, IList<int> hai, int cho, bool boNang)
    {
        var da = new Dictionary<int, int> { [0] = 0 };
        var hang = new Queue<int>();
        hang.Enqueue(0);
        while (hang.Count > 0)
        {
            int s = hang.Dequeue();
            int phai = s >> 1; bool oPhai = (s & 1) != 0;
            if (phai == thu && oPhai) return da[s];
            int bo = oPhai ? phai : (thu & ~phai);
            for (int t = bo; ; t = (t - 1) & bo)
            {
                if (ChoDuoc(thu, phai, oPhai, t, cho, boNang))
                {
                    int p2 = oPhai ? (phai & ~t) : (phai | t);
                    if (CapHong(oPhai ? p2 : (thu & ~p2), hai) < 0)
                    {
                        int s2 = (p2 << 1) | (oPhai ? 0 : 1);
                        if (!da.ContainsKey(s2)) { da[s2] = da[s] + 1; hang.Enqueue(s2); }
                    }
                }
                if (t == 0) break;
            }
        }
        return -1;
    }

    /// <summary>Sinh một đề có số chuyến ít nhất nằm trong [it, nhieu].</summary>
    public static De Sinh(System.Random rd, int it, int nhieu)
    {
        for (int lan = 0; lan < 400; lan++)
        {
            int soCon = 3 + rd.Next(3);
            int thu = 0;
            while (Dem(thu) < soCon) thu |= 1 << rd.Next(THU.Length);
            var coThe = new List<int>();
            for (int k = 0; k < CAP.Length; k++) if ((thu >> CAP[k][0] & 1) != 0 && (thu >> CAP[k][1] & 1) != 0) coThe.Add(k);
            if (coThe.Count == 0) continue;
            var cap = new List<int>();
            int soCap = 1 + rd.Next(Math.Min(3, coThe.Count));
            while (cap.Count < soCap) { int k = coThe[rd.Next(coThe.Count)]; if (!cap.Contains(k)) cap.Add(k); }
            int cho = 1 + rd.Next(2);
            bool boNang = (thu >> BO & 1) != 0 && rd.Next(2) == 0;
            int min = ItNhat(thu, cap, cho, boNang);
            if (min >= it && min <= nhieu) return new De { thu = thu, cap = cap, cho = cho, boNang = boNang, itNhat = min };
        }
        // Dự phòng: Chó – Mèo – Chuột, thuyền một chỗ (7 chuyến).
        var c0 = new List<int> { 2, 3 };
        int t0 = (1 << 4) | (1 << 5) | (1 << 6);
        return new De { thu = t0, cap = c0, cho = 1, boNang = false, itNhat = ItNhat(t0, c0, 1, false) };
    }
}
