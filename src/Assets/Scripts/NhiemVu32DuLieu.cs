using UnityEngine;
using System.Collections.Generic;

// Nhiệm vụ "Làng Bị Yểm Bùa" — thầy Bói Vòng Quay nhờ giải bùa. Chạm vào vật bị yểm
// là giải được 1 bùa. Mỗi lần nhận quest thầy bốc trước bùa nằm ở những vật nào.
public static class NhiemVu32DuLieu
{
    public const string TEN = "Làng Bị Yểm Bùa";

    public const string NGUOI_GIAO = "NPCLuckyWheelInteraction";
    public const string TEN_NGUOI_GIAO = "Thầy Bói Vòng Quay";

    // Mã hiệu ứng bùa (bit trong mặt nạ hieuUng của vật: 1<<mã).
    public const int HU_NHUOM = 0;        // nhuộm màu lạ
    public const int HU_MO = 1;           // mờ
    public const int HU_LON_NGUOC = 2;    // lộn ngược
    public const int HU_NAM_NGANG = 3;    // nằm ngang
    /// <summary>
    /// Indexed by effect code, so the order must follow the HU_ constants.
    /// </summary>
    public static readonly string[] TEN_HU = { "Nhuộm màu lạ", "Mờ như ma", "Lộn ngược", "Nằm ngang" };

    // Trọng số bốc từng hiệu ứng cho 1 vật.
    private static readonly int[] TI_TRONG = { 25, 15, 35, 25 };

    public const string LOI_DANG = "Bùa còn ở những map nào, thầy ghi trong bảng Nhiệm Vụ rồi. Thấy chỗ nào lạ thì lại gần chạm thẳng vào nó.";
    public const string LOI_HOI = "Giải hết rồi à? Kể thầy nghe con thấy những gì nào!";
    public const string LOI_DA_XONG = "Từ hôm con giải bùa, quẻ nào thầy gieo cũng ra may.";
    public const string MEO = "Mẹo: đồ bị yểm thường lấp lánh nhè nhẹ. Lại gần rồi CHẠM thẳng vào vật đó (không có nút). Chạm nhầm đồ bình thường không sao cả.";

    // ---------- Hiển thị ----------
    public static readonly Color[] MAU_NHUOM = {
        new Color(0.35f, 0.55f, 1f, 1f),    // xanh lam
        new Color(0.8f, 0.35f, 1f, 1f),     // tím
        new Color(1f, 0.3f, 0.3f, 1f),      // đỏ
        new Color(1f, 0.55f, 0.95f, 1f),    // hồng
    };
    public static readonly Color MAU_MO = new Color(0.7f, 0.88f, 1f, 0.33f);

    // Màu nhuộm cố định theo mã vật.
    public static Color MauNhuom(int vat)
    {
        // The same item id always gets the same colour. Id 2 gives 2*7+3=17, and 17%4=1, which is
        // the second colour.
        return MAU_NHUOM[Mathf.Abs(vat * 7 + 3) % MAU_NHUOM.Length];
    }

    // Bốc so vật, rải luân phiên qua các map (đã xáo trộn), rồi bốc 1 hiệu ứng cho
    // từng vật theo trọng số.
    public static bool Boc(int so, System.Random rd,
                           out List<int> vat, out List<int> hieu)
    {
        // Out lists are created before any early return, so callers get empty lists, not null, on
        // failure.
        vat = new List<int>();
        hieu = new List<int>();
        BoBuaNv32 bo = BoBuaNv32.Lay();
        if (bo == null) return false;

        // Nhóm các vật HỢP LỆ theo map rồi rải bùa luân phiên qua các map (xáo trộn).
        Dictionary<string, List<int>> map2vat = new Dictionary<string, List<int>>();
        for (int i = 0; i < bo.vat.Count; i++)
        {
            BoBuaNv32.Vat v = bo.LayVat(i);
            if (v == null) continue;
            List<int> ds;
            if (!map2vat.TryGetValue(v.scene, out ds)) map2vat[v.scene] = ds = new List<int>();
            ds.Add(i);
        }
        int tong = 0;
        foreach (List<int> ds in map2vat.Values) tong += ds.Count;
        // Fails when so is below 1 or there are fewer usable items than requested; both lists stay
        // empty.
        if (so < 1 || tong < so) return false;

        List<string> dsMap = new List<string>(map2vat.Keys);
        // Shuffle the map order and then each map's items, so both the spread and the pick within
        // a map vary.
        Tron(dsMap, rd);
        foreach (string m in dsMap) Tron(map2vat[m], rd);
        // Round-robin: pass lop takes the lop-th item of each map in shuffled map order, so every
        // map gets one before any map gets a second. Maps A (3 items) and B (1 item) with so=3
        // give A0, B0, A1. The loop ends because tong >= so was checked above.
        for (int lop = 0; vat.Count < so; lop++)
            foreach (string m in dsMap)
            {
                if (vat.Count >= so) break;
                if (lop < map2vat[m].Count) vat.Add(map2vat[m][lop]);
            }
        // Bốc bùa cho từng vật.
        foreach (int i in vat)
            hieu.Add(BocKieu(bo.vat[i].hieuUng, rd));
        return true;
    }

    // Bốc 1 hiệu ứng từ mặt nạ theo trọng số TI_TRONG.
    private static int BocKieu(int mat, System.Random rd)
    {
        // Sum only the weights of bits set in the mask; bits above 3 are ignored. Mask 0b0101
        // gives 25+35=60, so r below 25 picks HU_NHUOM and 25..59 picks HU_LON_NGUOC.
        int tong = 0;
        for (int b = 0; b < TI_TRONG.Length; b++)
            if ((mat & (1 << b)) != 0) tong += TI_TRONG[b];
        // An item whose mask has no usable bit still gets HU_NHUOM rather than failing.
        if (tong <= 0) return HU_NHUOM;
        int r = rd.Next(tong);
        for (int b = 0; b < TI_TRONG.Length; b++)
        {
            if ((mat & (1 << b)) == 0) continue;
            if (r < TI_TRONG[b]) return b;
            r -= TI_TRONG[b];
        }
        return HU_NHUOM;
    }

    private static void Tron<T>(List<T> ds, System.Random rd)
    {
        // Fisher–Yates: j ranges over 0..i, so every order is equally likely.
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            T t = ds[j]; ds[j] = ds[i]; ds[i] = t;
        }
    }

    // Kiểm tra tính hợp lệ danh sách vật đã bốc:
    // không rỗng, mỗi mục là vật hợp lệ của asset, không trùng, bit bùa hợp lệ.
    public static bool HopLe(IList<int> vat, IList<int> hieu)
    {
        BoBuaNv32 bo = BoBuaNv32.Lay();
        if (bo == null || vat == null || hieu == null || vat.Count == 0 || vat.Count != hieu.Count) return false;
        HashSet<int> daCo = new HashSet<int>();
        for (int i = 0; i < vat.Count; i++)
        {
            BoBuaNv32.Vat v = bo.LayVat(vat[i]);
            if (v == null || !daCo.Add(vat[i])) return false;   // mã lạ hoặc trùng → save lỗi
            // The effect must be one of the four codes and also allowed by this item's mask.
            if (hieu[i] < 0 || hieu[i] > 3 || (v.hieuUng & (1 << hieu[i])) == 0) return false;
        }
        return true;
    }

    // ---------- Đếm tiến độ ----------
    public static int SoDaGiai(IList<int> vat, IList<int> xong)
    {
        if (vat == null || xong == null) return 0;
        int n = 0;
        // Only ids in vat are counted; extra ids in xong are ignored.
        foreach (int v in vat) if (xong.Contains(v)) n++;
        return n;
    }

    // ---------- Gợi ý theo map ----------
    // Nhóm vật trong bảng theo map theo thứ tự xuất hiện: (map, (tổng, đã giải)).
    public static List<KeyValuePair<string, Vector2Int>> TheoMap(IList<int> vat, IList<int> xong)
    {
        List<KeyValuePair<string, Vector2Int>> ds = new List<KeyValuePair<string, Vector2Int>>();
        BoBuaNv32 bo = BoBuaNv32.Lay();
        if (bo == null || vat == null) return ds;
        foreach (int v in vat)
        {
            if (v < 0 || v >= bo.vat.Count || bo.vat[v] == null) continue;
            string scene = bo.vat[v].scene;
            // The first appearance keeps its place, so maps come out in the order of the drawn
            // list.
            int i = ds.FindIndex(p => p.Key == scene);
            // Vector2Int is a struct, so dem is a copy and has to be written back below.
            Vector2Int dem = i >= 0 ? ds[i].Value : Vector2Int.zero;
            dem.x++;
            if (xong != null && xong.Contains(v)) dem.y++;
            if (i >= 0) ds[i] = new KeyValuePair<string, Vector2Int>(scene, dem);
            else ds.Add(new KeyValuePair<string, Vector2Int>(scene, dem));
        }
        return ds;
    }

    public static readonly string[] LOI_GIAO = {
        "Hừm... đêm qua thầy bấm quẻ, thấy một con yêu tinh nghịch ngợm lẻn vào vùng mình. Nó chẳng hại ai, chỉ thích YỂM BÙA lên đồ vật cho vui.",
        "Cái cây tự dưng lộn ngược, hòn đá bỗng tím lịm, chậu hoa mờ như sương... Người trong vùng đi qua hàng ngày mà chẳng ai để ý.",
        "Con đi một vòng, tinh mắt nhìn chỗ nào KHÁC THƯỜNG thì lại gần CHẠM thẳng vào nó để giải bùa. Thầy chỉ đoán được bùa rơi ở map nào, ghi sẵn trong bảng Nhiệm Vụ rồi.",
    };

    public static readonly string[] LOI_KET = {
        "Ha ha, con yêu tinh ấy mà biết bị lật tẩy hết chắc tức lắm! Mắt con tinh thật đấy.",
        "Cầm lấy chút quà, coi như lộc giải hạn.",
        "À, Thương Nhân Phương Xa ở Làng vừa đón một ông bạn từ xứ xa tới, nghe đâu ông ấy chẳng biết tiếng mình. Con ghé xem có giúp được gì không.",
    };
}
