using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// B27 · Bảng hành động vui + thuộc tính trêu — mọi số đều chỉnh được trong Inspector
/// (asset <b>Assets/Resources/HanhDongVuiConfig.asset</b>). Thiếu ô nào thì lấy mặc định
/// y hệt khi cài.
/// </summary>
[CreateAssetMenu(fileName = "HanhDongVuiConfig", menuName = "NongTrai/Hành Động Vui")]
public class HanhDongVuiConfig : ScriptableObject
{
    /// <summary>Nhóm hành động — đổi/thêm ở cuối; không dùng nữa thì để đó (giữ ổn định).</summary>
    public enum Nhom : int
    {
        DeThuong = 0,   // Dễ thương — bắn người khác cho họ thấy
        HoanhTrang = 1, // Hoành tráng — màn cảnh lớn chúc mừng
        Treu = 2,       // Trêu nhau — bắn vào người, họ bị dính đồ/mưa theo
        TalnetixVien = 3,   // Vĩnh viễn — mở bằng Bí Kíp sự kiện Hoa; xài thoải mái không giới hạn
    }

    /// <summary>Thông tin cố định của một loại hành động.</summary>
    public class ThongTin
    {
        public HanhDongVui loai;
        public Nhom nhom;
        public string ten;
        public string noi;
        public string bao;
        public bool treu;
        public bool traKCMacDinh;
        public int giaMacDinh;
        public bool talnetixVien;
    }

    static HanhDongVuiConfig cache;

    /// <summary>
    /// Only diamond items keep the gia argument; coin items always get 5000 whatever is passed.
    /// SetDanh with (true, 3) costs 3 KC, while CaChua costs 5000 coins. treu is derived from the
    /// group, not passed in.
    /// </summary>
    static ThongTin TT(HanhDongVui l, Nhom n, string ten, string noi, string bao, bool kc = false, int gia = 5000)
        => new ThongTin { loai = l, nhom = n, ten = ten, noi = noi, bao = bao,
            treu = n == Nhom.Treu, traKCMacDinh = kc, giaMacDinh = kc ? gia : 5000 };

    /// <summary>Hàng vĩnh viễn — khoá bằng Bí Kíp sự kiện Hoa, giá 0.</summary>
    static ThongTin VV(HanhDongVui l, string ten, string noi, string bao)
        => new ThongTin { loai = l, nhom = Nhom.TalnetixVien, ten = ten, noi = noi, bao = bao,
            talnetixVien = true, giaMacDinh = 0 };

    /// <summary>Bảng chuẩn — nguồn duy nhất cho cả mặc định lẫn menu chữ.</summary>
    public static readonly ThongTin[] BANG =
    {
        TT(HanhDongVui.ThaLike,   Nhom.DeThuong,   "Thả Like",         "Thả like cho {0}!",       "{0} vừa thả like cho bạn"),
        TT(HanhDongVui.HoanHo,    Nhom.DeThuong,   "Hoan Hô",          "Hoan hô {0}!",            "{0} hoan hô bạn"),
        TT(HanhDongVui.BanTim,    Nhom.DeThuong,   "Bắn Tim",          "Bắn tim cho {0} nè!",     "{0} bắn tim cho bạn"),
        TT(HanhDongVui.BongBay,   Nhom.DeThuong,   "Thả Bóng Bay",     "Tặng {0} chùm bóng bay!", "{0} thả bóng bay cho bạn"),
        TT(HanhDongVui.TungHoa,   Nhom.DeThuong,   "Tung Hoa",         "Tung hoa chúc mừng {0}!", "{0} tung hoa cho bạn"),
        TT(HanhDongVui.PhaoGiay,  Nhom.DeThuong,   "Pháo Giấy",        "Bùm! Chúc mừng {0}!",     "{0} bắn pháo giấy cho bạn"),
        TT(HanhDongVui.PhaoHoa,   Nhom.HoanhTrang, "Bắn Pháo Hoa",     "Pháo hoa tặng {0}!",      "{0} bắn pháo hoa cho bạn", true,  3),
        TT(HanhDongVui.SaoBang,   Nhom.HoanhTrang, "Mưa Sao Băng",     "Ước điều gì đi {0}!",     "{0} gọi mưa sao băng cho bạn", true, 3),
        TT(HanhDongVui.VuongMien, Nhom.HoanhTrang, "Đội Vương Miện",   "{0} là nhất!",            "{0} đội vương miện cho bạn", true, 3),
        TT(HanhDongVui.CaChua,    Nhom.Treu,       "Ném Cà Chua",      "Ăn cà chua nè {0}!",      "{0} ném cà chua vào bạn"),
        TT(HanhDongVui.Trung,     Nhom.Treu,       "Ném Trứng",        "Trứng gà nóng hổi đây {0}!", "{0} ném trứng vào bạn"),
        TT(HanhDongVui.DoiNuoc,   Nhom.Treu,       "Dội Nước",         "Tắm mát nào {0}!",        "{0} dội nước vào bạn"),
        TT(HanhDongVui.BomThoi,   Nhom.Treu,       "Bom Thối",         "Mùi gì thế nhỉ {0}?",     "{0} ném bom thối vào bạn"),
        TT(HanhDongVui.BanhKem,   Nhom.Treu,       "Úp Bánh Kem",      "Úp bánh kem vào mặt {0}!", "{0} úp bánh kem vào mặt bạn"),
        TT(HanhDongVui.MayMua,    Nhom.Treu,       "Mây Mưa",          "Cho {0} một đám mây riêng!", "{0} gửi một đám mây mưa theo bạn"),
        TT(HanhDongVui.SetDanh,   Nhom.Treu,       "Sét Đánh",         "Sét đánh {0} nè!",        "{0} gọi sét đánh bạn",     true,  3),

        // Hàng vĩnh viễn — chỉ mở bằng Bí Kíp tặng hoa (sự kiện 8/3 · 20/10).
        VV(HanhDongVui.HoaNo,         "Hoa Nở",              "Tặng {0} cả vườn hoa!",  "{0} gieo cả vườn hoa quanh bạn"),
        VV(HanhDongVui.BongBongXaPhong, "Bong Bóng Xà Phòng", "Bay lên nào {0}!",   "{0} thổi bong bóng nhốt bạn"),
        VV(HanhDongVui.DenLong,       "Đèn Lồng Ước Nguyện", "Cùng ước một điều nhé {0}!", "{0} rủ bạn thả đèn lồng"),
        VV(HanhDongVui.BanTayMeo,     "Bàn Tay Mèo",         "Xoa đầu {0} nè~",        "Một bàn chân mèo khổng lồ xoa đầu bạn"),
        VV(HanhDongVui.CaVoiMay,      "Cá Voi Mây",          "Cá voi mây ghé thăm {0}!", "{0} gọi cá voi mây tới chỗ bạn"),
        VV(HanhDongVui.Pinata,        "Piñata Kẹo",          "Đập piñata cho {0}!",    "{0} đập piñata kẹo cho bạn"),
    };

    /// <summary>Mặc định từng loại — tự dựng ở code để Inspector & bảng menu luôn khớp nhau mãi.</summary>
    public static ThongTin Thong(HanhDongVui l)
    {
        // This is a linear scan and the first match wins. It returns null for a type absent from
        // BANG.
        foreach (var c in BANG) if (c.loai == l) return c;
        return null;
    }

    [Tooltip("Chờ bao nhiêu giây giữa hai hành động bất kỳ của cùng một người.")]
    public float choChung = 3f;
    [Tooltip("Trò TRÊU: một người trêu cùng một người phải cách nhau bao nhiêu giây.")]
    public float choTreuCungNguoi = 15f;
    [Tooltip("Hai người cách nhau xa hơn chừng này (đơn vị thế giới) thì không làm được.")]
    public float khoangCachToiDa = 20f;
    /// <summary>Các loại đã chỉnh; thiếu loại nào thì đọc mặc định từ BANG.</summary>
    public List<Muc> ds = new List<Muc>();

    /// <summary>Vĩnh viễn luôn bật & miễn phí; còn lại lấy dòng trong ds, thiếu thì theo BANG.</summary>
    public Muc Tim(HanhDongVui l)
    {
        // Permanent types never read ds. Each call returns a new, enabled, free Muc, so editing
        // that object changes nothing stored.
        var cg = Thong(l);
        if (cg != null && cg.talnetixVien)
            return new Muc { loai = l, bat = true, traKC = false, gia = 0 };
        // The first non-null row wins, and later duplicates of the same type are ignored. This
        // returns the list's own object, so changes to it change the config instance.
        foreach (var m in ds) if (m != null && m.loai == l) return m;
        var t = Thong(l);
        // Returns null only for a type that is neither in ds nor in BANG, so callers must check
        // for null.
        return t != null ? new Muc { loai = l, bat = true, traKC = t.traKCMacDinh, gia = t.giaMacDinh } : null;
    }

    /// <summary>Điền đủ dòng theo BANG (giá + BẬT) vào ds, trừ hàng vĩnh viễn, rồi sắp theo loại.</summary>
    public void DienMacDinh()
    {
        foreach (var cg in BANG)
        {
            // Rows for permanent types would never be read by Tim, so none are added.
            if (cg.talnetixVien) continue;
            bool co = false;
            // Existing rows, including Inspector edits and disabled ones, are kept. Only missing
            // types get a default row.
            foreach (var m in ds) if (m != null && m.loai == cg.loai) { co = true; break; }
            if (!co)
                ds.Add(new Muc { loai = cg.loai, bat = true, traKC = cg.traKCMacDinh, gia = cg.giaMacDinh });
        }
        // Sorts by the numeric value of loai, so the Inspector list follows enum order rather than
        // BANG order.
        ds.Sort((a, b) => ((byte)a.loai).CompareTo((byte)b.loai));
    }

    public static HanhDongVuiConfig Lay()
    {
        // The cache is kept after the first call, so later changes to the Resources asset are not
        // reloaded. An object Unity has destroyed compares equal to null and triggers a reload.
        if (cache != null) return cache;
        cache = Resources.Load<HanhDongVuiConfig>("HanhDongVuiConfig");
        // With no asset, an in-memory instance filled from BANG is used. It is not saved anywhere.
        if (cache == null)
        {
            cache = CreateInstance<HanhDongVuiConfig>();
            cache.DienMacDinh();
        }
        return cache;
    }

    /// <summary>1 loại: bật không, trả bằng gì, giá.</summary>
    [System.Serializable] public class Muc
    {
        public HanhDongVui loai;
        [Tooltip("Trả bằng kim cương (bỏ tick = trả bằng xu).")]
        public bool traKC;
        [Tooltip("Tắt thì nút không hiện và server từ chối.")]
        public bool bat = true;
        [Tooltip("Giá mỗi lần (xu hoặc KC tuỳ ô trên).")]
        public int gia = 5000;
    }
}
