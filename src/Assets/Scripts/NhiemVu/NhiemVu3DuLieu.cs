/*
 * Holds the data for the harvest-feast seating puzzle and scores a seating. KHACH lists seven
 * guests, each with invitation lines, player-facing instructions (dan) and machine-checkable rules
 * (luat). A rule can name another guest by its index in KHACH, and the player's seating array
 * passed to SoKhoChiu is indexed the same way, so KHACH's order is part of the data. Anh loads
 * guest sprites from Resources and caches them by name.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NV3 — "Tiệc Mùa Gặt": mời 7 vị khách, nghe lời dặn chỗ ngồi rồi xếp họ quanh bàn tròn 8 ghế
/// (ghế 1 của Trưởng Làng, số ghế tăng theo chiều kim đồng hồ, ghế 3 và 4 sát cửa sổ).
/// </summary>
public static class NhiemVu3DuLieu
{
    // Loại lời dặn
    public const int CANH_TRUONG_LANG = 0, CUA_SO = 1, KHONG_CUA_SO = 2, CANH = 3, KHONG_CANH = 4, DOI_DIEN_TRUONG_LANG = 5;

    /// <summary>
    /// loai is one of the rule constants above; ai is the KHACH index of the other guest for CANH
    /// and KHONG_CANH, and -1 for every other rule.
    /// </summary>
    public class Luat { public int loai, ai; }

    /// <summary>
    /// ma is the key TimKhach matches on; dan holds the readable wording of each entry in luat, one
    /// per rule and in the same order.
    /// </summary>
    public class Khach
    {
        public string ma, ten, scene, hinh;
        public string[] loi, dan;
        public Luat[] luat;
    }

    /// <summary>
    /// ai defaults to -1 because rules about the village head or the window name no other guest.
    /// </summary>
    static Luat L(int loai, int ai = -1) => new Luat { loai = loai, ai = ai };

    public static readonly string[] TL_GIAO =
    {
        "Hạt giống về rồi, làng mở Tiệc Mùa Gặt! Cháu giúp ta đi mời bảy vị khách trong Sổ Khách Mời nhé.",
        "Khổ nỗi ai cũng có tính riêng, người muốn ngồi cạnh cửa sổ, người không ưa ngồi gần ai đó...",
        "Mời xong thì về đây xếp chỗ. Ghế số 1 là của ta, còn lại cháu tuỳ xếp sao cho ai cũng vui."
    };

    public static readonly string[] TL_KET =
    {
        "Ai cũng vừa lòng! Tiệc năm nay vui nhất từ trước tới giờ.",
        "Cháu khéo thật đấy. Đây là phần quà của làng, nhận lấy nhé!"
    };

    /// <summary>
    /// Indices matter: L(KHONG_CANH, 6) and L(CANH, 6) point at the black-market trader in slot 6,
    /// L(CANH, 0) at the election officer and L(CANH, 3) at the digger, so inserting or reordering
    /// guests silently retargets these rules.
    /// </summary>
    public static readonly Khach[] KHACH =
    {
        new Khach { ma = "NPCElectionInteraction", ten = "Cán Bộ Bầu Cử", scene = "SampleScene", hinh = "kh_cb",
            loi = new[] { "Tiệc Mùa Gặt à? Ta nhận lời! Có điều ta phải bàn việc làng với Trưởng Làng suốt bữa." },
            dan = new[] { "Ngồi ngay cạnh Trưởng Làng." }, luat = new[] { L(CANH_TRUONG_LANG) } },
        new Khach { ma = "NPCMerchantInteraction", ten = "Thương Nhân Phương Xa", scene = "SampleScene", hinh = "kh_px",
            loi = new[] { "Ta thích ngắm trời ngắm mây lúc ăn. Mà đừng xếp ta gần lão Chợ Đen, lão hay nài giá lắm." },
            dan = new[] { "Ngồi sát cửa sổ.", "Không ngồi cạnh Thương Nhân Chợ Đen." }, luat = new[] { L(CUA_SO), L(KHONG_CANH, 6) } },
        new Khach { ma = "NPC_AutumnEvent", ten = "Lão Ngư Mùa Thu", scene = "City", hinh = "kh_ln",
            loi = new[] { "Sau vụ hạt giống lão ngại lắm... Cho lão ngồi chỗ thoáng, cạnh cửa sổ.", "Lão còn muốn xin lỗi Cán Bộ Bầu Cử, cho lão ngồi cạnh ông ấy." },
            dan = new[] { "Ngồi sát cửa sổ.", "Ngồi cạnh Cán Bộ Bầu Cử." }, luat = new[] { L(CUA_SO), L(CANH, 0) } },
        new Khach { ma = "NPC_Digger", ten = "Thợ Đào", scene = "NhaTu", hinh = "kh_td",
            loi = new[] { "Ta muốn ngồi ngay đối diện Trưởng Làng để kể chuyện đào được hũ bạc!" },
            dan = new[] { "Ngồi đối diện Trưởng Làng." }, luat = new[] { L(DOI_DIEN_TRUONG_LANG) } },
        new Khach { ma = "NPCSummerEventInteraction", ten = "Bếp Trưởng Mùa Hè", scene = "City", hinh = "kh_bt",
            loi = new[] { "Gió cửa sổ làm nguội món ăn của ta! Cho ta ngồi cạnh Thợ Đào, ông ấy ăn khoẻ, khen món ngon." },
            dan = new[] { "Không ngồi sát cửa sổ.", "Ngồi cạnh Thợ Đào." }, luat = new[] { L(KHONG_CUA_SO), L(CANH, 3) } },
        new Khach { ma = "NPCPetUpgradeInteraction", ten = "Chuyên Gia Thú Cưng", scene = "City", hinh = "kh_cg",
            loi = new[] { "Ta đang mua của Chợ Đen một con thú lạ, cho ta ngồi cạnh lão ấy để bàn cho tiện." },
            dan = new[] { "Ngồi cạnh Thương Nhân Chợ Đen." }, luat = new[] { L(CANH, 6) } },
        new Khach { ma = "NPC_BlackMarket", ten = "Thương Nhân Chợ Đen", scene = "NhaTu", hinh = "kh_cd",
            loi = new[] { "Suỵt... Ta chỉ tới nếu được ngồi cạnh Trưởng Làng. Có ông ấy thì chẳng ai dám nói ta gì." },
            dan = new[] { "Ngồi ngay cạnh Trưởng Làng." }, luat = new[] { L(CANH_TRUONG_LANG) } },
    };

    /// <summary>
    /// Sprite cache keyed by the name passed to Anh.
    /// </summary>
    static readonly Dictionary<string, Sprite> anh = new Dictionary<string, Sprite>();

    public static Khach TimKhach(string ma)
    {
        foreach (var k in KHACH) if (k.ma == ma) return k;
        return null;
    }

    public static Sprite Anh(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        // A cached entry that compares equal to null, from a failed load or a destroyed sprite, is
        // not returned, so the next call tries Resources again.
        if (anh.TryGetValue(ten, out var co) && co != null) return co;
        // Looks under Resources/NhiemVuChinh/Nv3 and stores the result even when it is null.
        var sp = Resources.Load<Sprite>("NhiemVuChinh/Nv3/" + ten);
        anh[ten] = sp;
        return sp;
    }

    /// <summary>
    /// Seats 3 and 4 are the window seats, with seat numbers rising clockwise from the village
    /// head's seat 1.
    /// </summary>
    public static bool LaCuaSo(int ghe) => ghe == 3 || ghe == 4;

    /// <summary>
    /// Adjacency on the 8-seat ring: a difference of 1, or 7 for the wrap between seats 8 and 1.
    /// For example, KeNhau(8, 1) has d = 7 and is true, while KeNhau(2, 8) has d = 6 and is false.
    /// </summary>
    static bool KeNhau(int a, int b) { int d = System.Math.Abs(a - b); return a > 0 && b > 0 && (d == 1 || d == 7); }

    /// <summary>Số khách khó chịu với cách xếp (ghe[k] = ghế của khách k, 2..8); -1 nếu cách xếp không hợp lệ.</summary>
    public static int SoKhoChiu(int[] ghe)
    {
        // -1 signals an invalid seating: null, or not exactly one seat per guest.
        if (ghe == null || ghe.Length != KHACH.Length) return -1;
        var da = new HashSet<int>();
        // Seat 1 is reserved for the village head, so guests may only use 2..8. HashSet.Add
        // returns false on a repeated seat, so two guests in one seat also give -1.
        foreach (int g in ghe) if (g < 2 || g > 8 || !da.Add(g)) return -1;
        int so = 0;
        for (int k = 0; k < KHACH.Length; k++)
        {
            int g = ghe[k];
            // A guest counts once no matter how many of their rules fail, because the loop breaks
            // at the first failure.
            foreach (var l in KHACH[k].luat)
            {
                // The final branch handles DOI_DIEN_TRUONG_LANG and any unknown loai. Seat 5 sits
                // four steps from seat 1, so it is opposite. CANH and KHONG_CANH read the other
                // guest's seat from the same ghe array.
                bool ok = l.loai == CANH_TRUONG_LANG ? KeNhau(g, 1)
                        : l.loai == CUA_SO ? LaCuaSo(g)
                        : l.loai == KHONG_CUA_SO ? !LaCuaSo(g)
                        : l.loai == CANH ? KeNhau(g, ghe[l.ai])
                        : l.loai == KHONG_CANH ? !KeNhau(g, ghe[l.ai])
                        : g == 5;
                if (!ok) { so++; break; }
            }
        }
        // 0 means every guest is satisfied.
        return so;
    }
}
