using System.Collections.Generic;
using UnityEngine;

// Sổ ghi ai đã đặt đồ vào ô nào trên từng mảnh – lưu DB, nạp 1 lần khi cần.
public static class ToAmDo
{
    struct Ghi { public short doId; public string tk; }
    static readonly Dictionary<int, Dictionary<short, Ghi>> so = new Dictionary<int, Dictionary<short, Ghi>>();
    static bool daNap;

    static void Nap()
    {
        // daNap is set before reading, so loading happens once. When there is no DatabaseManager,
        // nothing is marked and the next call tries again.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        foreach (var (manh, o, doId, tk) in DatabaseManager.Instance.ToAmDocHet())
        {
            // A later row for the same cell overwrites an earlier one.
            if (!so.TryGetValue(manh, out var b)) so[manh] = b = new Dictionary<short, Ghi>();
            b[o] = new Ghi { doId = doId, tk = tk };
        }
    }

    public static void GhiDat(int manh, short o, short doId, string tk)
    {
        Nap();
        if (!so.TryGetValue(manh, out var b)) so[manh] = b = new Dictionary<short, Ghi>();
        b[o] = new Ghi { doId = doId, tk = tk };
        // Memory is updated even when there is no database to write to.
        DatabaseManager.Instance?.ToAmGhi(manh, o, doId, tk);
    }

    // Xóa ghi chép của ô; trả tk người đã đặt nếu đúng doId, không thì trả tk chủ.
    public static string LayVaXoa(int manh, short o, short doId, string tkChu)
    {
        Nap();
        if (so.TryGetValue(manh, out var b) && b.TryGetValue(o, out var g))
        {
            // The record is removed whether or not doId matches.
            b.Remove(o);
            DatabaseManager.Instance?.ToAmXoa(manh, o);
            // Khác đồ → rớt về tk chủ.
            if (g.doId == doId && !string.IsNullOrEmpty(g.tk)) return g.tk;
        }
        return tkChu;
    }

    // Các ô (o, doId) mà 1 người đã đặt trên mảnh đó.
    public static List<KeyValuePair<short, short>> CuaNguoi(int manh, string tk)
    {
        Nap();
        var kq = new List<KeyValuePair<short, short>>();
        if (so.TryGetValue(manh, out var b))
            foreach (var kv in b)
                if (string.Equals(kv.Value.tk, tk, System.StringComparison.OrdinalIgnoreCase))
                    kq.Add(new KeyValuePair<short, short>(kv.Key, kv.Value.doId));
        return kq;
    }
}
