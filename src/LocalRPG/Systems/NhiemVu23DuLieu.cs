using System;
using System.Collections.Generic;

/// <summary>
/// Đong Nước Muối (NPC_AutumnEvent). Lão Ngư pha nước muối ngâm cá giống, phải ĐÚNG một số
/// lít nào đó, mà chỉ có ba thùng không vạch chia: múc đầy, đổ bỏ, rót qua lại tuỳ ý.
/// </summary>
public static class NhiemVu23DuLieu
{
    public const string TEN = "Đong Nước Muối";
    public const string NGUOI_GIAO = "NPC_AutumnEvent";
    public const string TEN_NGUOI_GIAO = "Lão Ngư Mùa Thu";

    public const int SO_THUNG = 3;
    /// <summary>
    /// Index 3 in a move code stands for the vat, while buckets are 0..2.
    /// </summary>
    public const int VAI = 3;
    /// <summary>
    /// The largest number of moves Cham will replay.
    /// </summary>
    public const int BUOC_TOI_DA = 300;

    public const string LOI_DANG = "Ba cái thùng ở ngay đây: {1}, {2} và {3} lít. Cần đúng {0} lít nhé.";
    public const string LOI_GIOI = "Chỉ {0} lần rót! Ông nội ta ngày xưa cũng chỉ giỏi đến thế là cùng.";
    public const string LOI_KHA = "Được rồi, đúng {0} lít! Rót hơi nhiều lần ({1} lần, khéo thì {2} lần là đủ), nhưng đúng là quý.";
    public const string LOI_DA_XONG = "Mẻ cá giống ấy lớn nhanh lắm. Cảm ơn cháu lần nữa!";

    /// <summary>MỘT THAO TÁC lên <paramref name="cur"/>, mã = nguồn*4 + đích, 3 là vại. Mã sai thì trả false.</summary>
    public static bool Di(IList<int> cap, int[] cur, int ma)
    {
        // Code = source*4 + target. Example: 13 fills bucket 1 from the vat, 7 empties bucket 1,
        // and 9 pours bucket 2 into bucket 1. Codes 0, 5, 10 and 15 are rejected, and a rejected
        // code leaves cur unchanged.
        int a = ma / 4, b = ma % 4;
        if (ma < 0 || ma >= 16 || a == b) return false;
        if (a == 3) { cur[b] = cap[b]; return true; }           // múc đầy từ vại
        if (b == 3) { cur[a] = 0; return true; }                // đổ bỏ
        // Pours until the source is empty or the target is full. Example: caps 8, 5, 3 holding 8,
        // 0, 0; pouring 0 into 1 moves 5, leaving 3, 5, 0.
        int m = Math.Min(cur[a], cap[b] - cur[b]);              // rót sang thùng khác
        cur[a] -= m; cur[b] += m;
        return true;
    }

    public static bool CoDu(int[] cur, int can) { foreach (int v in cur) if (v == can) return true; return false; }

    public static bool Cham(IList<int> cap, int can, IList<int> buoc)
    {
        // The replay starts from three empty buckets, and one bad code fails the whole answer.
        if (cap == null || cap.Count != SO_THUNG || buoc == null || buoc.Count == 0 || buoc.Count > BUOC_TOI_DA) return false;
        int[] cur = new int[SO_THUNG];
        foreach (int b in buoc) if (!Di(cap, cur, b)) return false;
        return CoDu(cur, can);
    }

    public class De { public int[] cap; public int can; public int itNhat; }

    /// <summary>
    /// Sinh đề: ba thùng ngẫu nhiên và số lít cần, sao cho số thao tác ít nhất nằm trong [<paramref name="it"/>, <paramref name="nhieu"/>].
    /// </summary>
    public static De Sinh(System.Random r, int it, int nhieu)
    {
        for (int lan = 0; lan < 500; lan++)
        {
            // Next's upper bound is exclusive, so c is 7..13, b is 3..c-1 and a is 2..b-1, giving
            // a < b < c.
            int c = r.Next(7, 14); int b = r.Next(3, c); int a = r.Next(2, b);
            int[] cap = { c, b, a };
            // Shuffles the three so the largest is not always bucket 0.
            for (int k = 2; k > 0; k--) { int j = r.Next(k + 1); int t = cap[k]; cap[k] = cap[j]; cap[j] = t; }
            Dictionary<int, int> itNhat = ItNhatTheoLit(cap);
            List<int> can = new List<int>();
            foreach (KeyValuePair<int, int> kv in itNhat)
                if (kv.Key > 0 && kv.Key != c && kv.Key != b && kv.Key != a && kv.Value >= it && kv.Value <= nhieu) can.Add(kv.Key);
            if (can.Count == 0) continue;
            int pick = can[r.Next(can.Count)];
            return new De { cap = cap, can = pick, itNhat = itNhat[pick] };
        }
        // Used after 500 draws without a fitting target. Getting 4 litres with 8, 5, 3 takes 6
        // moves: fill 5, pour into 3, empty 3, pour into 3, fill 5, pour into 3.
        return new De { cap = new[] { 8, 5, 3 }, can = 4, itNhat = 6 };
    }

    /// <summary>Số thao tác ít nhất để có mỗi số lít trong một thùng nào đó, tìm theo chiều rộng.</summary>
    public static Dictionary<int, int> ItNhatTheoLit(IList<int> cap)
    {
        Dictionary<int, int> it = new Dictionary<int, int>();
        // The state key is mixed-radix, (x*(cap1+1) + y)*(cap2+1) + z, and is unique because y ≤
        // cap1 and z ≤ cap2. Example with 8, 5, 3: state 3, 5, 0 is (3*6 + 5)*4 = 92.
        int a = cap[0], b = cap[1] + 1, c = cap[2] + 1;
        Dictionary<int, int> visited = new Dictionary<int, int>();
        Queue<int[]> queue = new Queue<int[]>();
        queue.Enqueue(new[] { 0, 0, 0 });
        visited[0] = 0;
        while (queue.Count > 0)
        {
            int[] cur = queue.Dequeue();
            int step = visited[(cur[0] * b + cur[1]) * c + cur[2]];
            // Breadth-first order means the first state holding a given litre count is a shortest
            // one. The map also gets 0 at step 0.
            foreach (int lit in cur) if (!it.ContainsKey(lit)) it[lit] = step;
            for (int ma = 0; ma < 16; ma++)
            {
                int[] next = (int[])cur.Clone();
                if (!Di(cap, next, ma)) continue;
                int key = (next[0] * b + next[1]) * c + next[2];
                if (visited.ContainsKey(key)) continue;
                // States are marked on enqueue so each one is queued only once.
                visited[key] = step + 1;
                queue.Enqueue(next);
            }
        }
        return it;
    }

    public static bool HopLe(IList<int> cap, int can)
    {
        return cap != null && cap.Count == SO_THUNG && cap[0] > 0 && cap[1] > 0 && cap[2] > 0 && can > 0;
    }

    public static readonly string[] LOI_GIAO = {
        "Cháu đến đúng lúc! Ta đang pha nước muối ngâm cá giống. Công thức của ông nội ta dặn phải ĐÚNG số lít, thừa một giọt cá cũng chết.",
        "Khổ nỗi ta chỉ có ba cái thùng to nhỏ khác nhau, chẳng cái nào có vạch chia. Vại nước muối thì cứ múc thoải mái.",
        "Cháu múc, rót qua rót lại, đổ bỏ tuỳ ý. Thùng nào chứa đúng số lít ta cần thì mang cho ta. Rót càng ít lần càng giỏi!",
    };
    public static readonly string[] LOI_KET = {
        "Thả cá giống vào nào... nhìn kìa, con nào cũng quẫy khoẻ re!",
        "Cảm ơn cháu nhé, cầm lấy quà này. Mùa Thu năm nay ta mà thắng Đua Bẫy Cá thì có phần công của cháu.",
        "À, Người Gác Hầm dưới Khu Rừng nhờ ta nhắn: tầng hầm cũ tối om, đuốc tắt cả, ông ấy cần người khéo tay thắp lại.",
    };
}
