using System;

/// <summary>
/// NV24 — "Thắp Đuốc Hầm Cũ": bảng 5×5 đuốc (mỗi bit một ô, 1 = đang cháy). Chạm một cây thì cây đó và
/// 4 cây kề đổi trạng thái; thắp cháy cả 25 cây trong số lần chạm cho phép.
/// </summary>
public static class NhiemVu24DuLieu
{
    public const int CO = 5, DU = (1 << (CO * CO)) - 1;

    public static readonly string[] LOI_GIAO =
    {
        "Hầm cũ dưới rừng tối om, đuốc tắt cái cháy cái. Ta già rồi, chạm vào là rối tung cả lên.",
        "Đuốc ở đây nối dây dầu với nhau: chạm một cây thì nó và bốn cây sát bên cùng đổi, đang cháy thì tắt, đang tắt thì cháy.",
        "Cháu thắp cho cháy đủ 25 cây giúp ta nhé, chạm không quá {0} lần kẻo gió lùa là về như cũ."
    };

    public static readonly string[] LOI_KET =
    {
        "Sáng rực cả hầm! Ta đi tuần không sợ vấp nữa rồi.",
        "Cầm lấy chút quà này, cháu giỏi lắm."
    };

    /// <summary>Chạm ô <paramref name="o"/>: đổi ô đó và 4 ô kề.</summary>
    public static int Cham(int ban, int o)
    {
        if (o < 0 || o >= CO * CO) return ban;
        int d = o / CO, c = o % CO;
        ban ^= 1 << o;
        if (d > 0) ban ^= 1 << (o - CO);
        if (d < CO - 1) ban ^= 1 << (o + CO);
        if (c > 0) ban ^= 1 << (o - 1);
        if (c < CO - 1) ban ^= 1 << (o + 1);
        return ban;
    }

    public static int Dem(int ban)
    {
        int n = 0;
        for (int i = 0; i < CO * CO; i++) if ((ban >> i & 1) != 0) n++;
        return n;
    }

    /// <summary>Bàn hợp lệ: chỉ 25 bit, chưa cháy hết.</summary>
    public static bool HopLe(int ban) => ban >= 0 && (ban & ~DU) == 0 && ban != DU;

    /// <summary>Bày bàn: từ hầm sáng hết, chạm ngẫu nhiên <paramref name="soCham"/> ô khác nhau (nên luôn giải được).</summary>
    public static int Bay(Random rd, int soCham)
    {
        for (int lan = 0; lan < 50; lan++)
        {
            int ban = DU;
            var da = new System.Collections.Generic.HashSet<int>();
            while (da.Count < Math.Min(soCham, CO * CO)) da.Add(rd.Next(CO * CO));
            foreach (int o in da) ban = Cham(ban, o);
            if (HopLe(ban)) return ban;
        }
        return Cham(DU, CO * CO / 2);
    }

    /// <summary>Server chấm lại: từ bàn gốc chạm lần lượt các ô, không quá số lần cho phép, phải cháy hết.</summary>
    public static bool ChamLai(int ban, int[] cham, int toiDa)
    {
        if (cham == null || cham.Length == 0 || cham.Length > toiDa) return false;
        foreach (int o in cham)
        {
            if (o < 0 || o >= CO * CO) return false;
            ban = Cham(ban, o);
        }
        return ban == DU;
    }
}
