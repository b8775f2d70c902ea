/*
 * Holds the fixed rules, prices and rewards for the 50-floor dungeon, plus small pure functions
 * that turn a floor number, wave number or upgrade level into counts, stats, prices and rewards.
 * Nothing here keeps state between calls. Several arrays line up by position with an enum: QUAI
 * with LoaiQuai, the name, description and upgrade arrays with NangCap, and TEN_THE and MO_TA_THE
 * with ThePhep. Wave multiplier tables are read with the wave number minus one.
 */
using System;

/// <summary>
/// Hằng số Hầm Ngục – 50 tầng.
/// </summary>
public static class HamNgucConfig
{
    // ---- Tầng & luật -------------------------------------------------------
    public const int PHIEN_BAN = 1;
    public const int SO_TANG = 50;
    public const int SO_DOT = 5;
    public const int TICK_MOI_GIAY = 10;             // 0,1 giây = 1 tick
    public const int TICK_HET_DOT = 750;             // 75 giây
    public const int TICK_TOI_DA = 4200;
    public const int TICK_NGHI_CHON_THE = 60;        // mỗi tầng 6 giây nghĩ thẻ
    public const int TICK_SAU_KHI_CHON = 10;         // 1 giây dừng sau mỗi lần chọn

    // ---- Sân & nhịp ---------------------------------------------------------
    public const int SAN_RONG = 18000;
    public const int SAN_CAO = 11000;
    public const int TOC_NGUOI = 450;
    public const int TAM_NHAT = 900;
    public const int TICK_TINH_THE_SONG = 80;        // tinh thể sống 8 giây
    public const int TICK_CHOANG = 10;               // 1 giây
    public const int TICK_BAT_TU = 20;               // 2 giây
    public const int PHAN_TRAM_ROI_KHI_CHAM = 20;
    public const int TAM_CHAM_NGUOI = 700;
    public const int SUC_KHOE_MAT_MOI_LAN_CHAM = 3;
    public const int SUC_KHOE_MAT_TOI_DA = 30;
    public const int HOI_CHIEU_HOI_MAU = 120;
    public const int PHAN_TRAM_HOI_MAU = 25;
    public const int HOI_CHIEU_HU_GOI = 150;
    public const int TICK_HU_GOI = 30;
    public const int TAM_HU_GOI = 4000;
    public const int TOC_PET = 300;
    public const int TAM_DANH_PET = 1300;
    public const int NHIP_PET = 1000;
    public const int TAM_CHIEU = 1800;
    public const int TAM_LAN = 1500;
    public const int TICK_THU = 15;
    public const int PHAN_TRAM_TU_HOI = 6;
    public const int DEF_NUA = 400;
    public const int TAM_NO = 1500;
    public const int TICK_SINH_QUAI = 120;
    public const int PHAN_TRAM_HOI_KHI_MUA_MAU = 25;

    // ---- 5 loại quái (cận → trùm) ------------------------------------------
    public struct MauQuai
    {
        public int mau100, cong100, toc, tam, nhip, tinhThe, tuTang;
    }
    /// <summary>
    /// Entry order must stay the same as LoaiQuai, because each entry is read at its enum value.
    /// </summary>
    public static readonly MauQuai[] QUAI =
    {
        new MauQuai{mau100=100, cong100=100, toc=220, tam=900,  nhip=12, tinhThe=2,  tuTang=1 }, // cận chiến
        new MauQuai{mau100= 60, cong100= 80, toc=180, tam=5000, nhip=18, tinhThe=2,  tuTang=3 }, // bắn
        new MauQuai{mau100= 40, cong100=180, toc=320, tam=800,  nhip= 0, tinhThe=1,  tuTang=6 }, // nổ
        new MauQuai{mau100=300, cong100=120, toc=140, tam=1000, nhip=15, tinhThe=6,  tuTang=9 }, // trâu
        new MauQuai{mau100=1800,cong100=160, toc=160, tam=1400, nhip=13, tinhThe=40, tuTang=5 }, // trùm
    };
    public enum LoaiQuai { Can, Ban, No, Trau, Trum }
    /// <summary>
    /// Floors 1 to 10 allow one pet, floors 11 to 25 allow two, and anything higher allows three.
    /// </summary>
    public static int SoPetToiDa(int tang) => tang <= 10 ? 1 : tang <= 25 ? 2 : 3;
    /// <summary>
    /// Integer division by SO_THE (12) adds one monster every twelve floors, so floor 30, wave 2
    /// gives 5 + 2 + 2 = 9.
    /// </summary>
    public static int SoQuai(int tang, int dot) => 5 + dot + tang / SO_THE;

    // Hệ số theo đợt.
    public static readonly int[] HE_SO_DOT_MAU = { 100, 120, 145, 175, 210 };
    public static readonly int[] HE_SO_DOT_CONG = { 100, 108, 117, 127, 140 };
    /// <summary>
    /// Any multiple of 5 counts as a boss floor, including 0 if it is ever passed in.
    /// </summary>
    public static bool LaTangTrum(int tang) => tang % 5 == 0;

    /// <summary>
    /// Chỉ số quái cận ở tầng và đợt (1..5).
    /// </summary>
    public static void ChiSoQuaiCan(int tang, int dot, out int mau, out int cong, out int thu)
    {
        int nPet = SoPetToiDa(tang);
        // cc is 2 × floor, kept between 3 and 100, so floor 1 gives 3 and floor 50 or higher gives
        // 100.
        int cc = Math.Min(100, Math.Max(3, 2 * tang));
        // Stays at NHIP_PET (1000) until cc × 50 passes it, which first happens on floor 11.
        long nhipCanCC = Math.Max(NHIP_PET, cc * SO_TANG);
        long tocBuoc = 1000 + nhipCanCC / 5;
        long heSoTang = 1000 + 350L * (tang - 1) / (SO_TANG - 1);
        long macDinh = (165L + 14L * cc) * tocBuoc * heSoTang / 1000000L;
        // The division comes before the multiply by the pet count, so the fraction is dropped for
        // one pet and then scaled up.
        long tongMau = (21L + 4L * cc) * tocBuoc * heSoTang / 1000000L * nPet;
        long cungKho = (12L + 2L * cc) * tocBuoc * heSoTang / 1000000L;
        long huyen = 1000L + 2L * (tang - 1);
        // The wave is clamped to 1..5 before it indexes the wave tables, so an out-of-range wave
        // uses the nearest end value.
        int d = Math.Max(1, Math.Min(SO_DOT, dot)) - 1;
        // Worked example for floor 1, wave 1: tocBuoc 1200, heSoTang 1000, tongMau 39, huyen 1000,
        // so mau = 39 × 14 × 1000 × 100 / 1e6 = 54. The floor value is 10.
        mau = (int)Math.Max(10L, tongMau * 14L * huyen * HE_SO_DOT_MAU[d] / 1000000L);
        // The full product is kept in long before the single division. For floor 1, wave 1: 248 ×
        // 20 × 100 × 421 × 1000 × 100 ≈ 2.09e13.
        long cong62 = macDinh * 20L * (100 + 25 * (nPet - 1))
                    * (400L + cungKho) * huyen * HE_SO_DOT_CONG[d];
        // Continuing the floor 1 example, 2.09e13 / 4e12 gives an attack of 5. The floor value is
        // 2.
        cong = (int)Math.Max(2L, cong62 / 4000000000000L);
        // Defence uses only the floor: floor 1 gives 1 and floor 50 gives 75.
        thu = tang * 3 / 2;
    }

    // ---- Nâng cấp -----------------------------------------------------------
    public enum NangCap { Cong, Toc, Mau, Chieu }
    public static readonly string[] TEN_NANG_CAP  = { "Công", "Tốc đánh", "Máu", "Chiêu" };
    public static readonly string[] MO_TA_NANG_CAP = { "+12% công", "+8% tốc đánh", "+15% máu, hồi 25%", "+25% chiêu" };
    /// <summary>
    /// Percent gained per upgrade level, indexed in NangCap order, like the two arrays below.
    /// </summary>
    public static readonly int[] NC_MOI_CAP = { 12, 8, 15, 25 };
    static readonly int[] NC_GIA_DAU = { 1000, 1200, 1000, 1500 };
    static readonly int[] NC_TANG_GIA = { 135, 140, 135, 145 };
    /// <summary>Giá lên cấp tiếp: giá đầu nhân hệ số tăng mỗi cấp, trần 1.073.741.823.</summary>
    public static int GiaNangCap(int loai, int capHienTai)
    {
        long gia = NC_GIA_DAU[loai];
        // Each level multiplies the price by a percentage and rounds half up. For loai 0 at level
        // 2: 1000 becomes 1350, then (182250 + 50) / 100 = 1823.
        for (int i = 0; i < capHienTai; i++) gia = (gia * NC_TANG_GIA[loai] + 50) / 100;  // làm tròn 1/2
        // The price grows in long, and only the final value is capped before the cast to int.
        return (int)Math.Min(gia, 1073741823L);
    }

    // ---- Lượt chơi -----------------------------------------------------------
    public const int LUOT_MIEN_PHI = 3, LUOT_MUA_TOI_DA = 2, GIA_MUA_LUOT_KC = 5;
    public const int DOT_TINH_LUOT = 3;

    // ---- Thẻ phép ------------------------------------------------------------
    public enum ThePhep { HutMau, DanhLan, ChiMang, TuHoi, TinhThe, NamCham, GiapGai, CuongNo, BangGia, ChayNhanh, Khien, NoNhanh }
    public static readonly string[] TEN_THE = { "Hút Máu", "Đánh Lan", "Chí Mạng", "Tự Hồi", "Tinh Thể+", "Nam Châm", "Giáp Gai", "Cuồng Nộ", "Băng Giá", "Chạy Nhanh", "Khiên", "Nộ Nhanh" };
    public static readonly string[] MO_TA_THE = {
        "Pet hồi 8% sát thương gây ra", "Đòn thường lan 30% sang quái bên cạnh", "15% đòn đánh gấp đôi",
        "Pet tự hồi 1% máu mỗi giây", "Tinh thể nhặt được +25%", "Tầm nhặt tinh thể gấp đôi",
        "Phản 15% sát thương về quái", "+20% công khi pet dưới nửa máu", "Đòn đánh làm quái chậm 30%",
        "Bạn chạy nhanh hơn 30%", "Đầu mỗi đợt pet có khiên 20% máu", "Chiêu cần ít hơn 1 nộ" };

    // ---- Ảnh thẻ, chỉ số thẻ & thưởng ---------------------------------------
    public const int SO_THE = 12;
    public const string ANH_TO_1 = "Cook/pixellab-16-cute-fantasy-RPG-game-sprit-1790774877000";
    public const string ANH_TO_2 = "Cook/pixellab-16-cute-fantasy-RPG-item--spel-1790780373409";
    public const int O_HC_CONG = 3, O_HC_THU = 4, O_HC_MAU = 5;
    public const int THE_HUT_MAU = 8, THE_DANH_LAN = 30, THE_CHI_MANG = 15, THE_TU_HOI = 1, THE_TINH_THE = 25, THE_GIAP_GAI = 15,
                     THE_CUONG_NO = 20, THE_BANG_GIA_TICK = 20, THE_CHAM = 30, THE_CHAY_NHANH = 30, THE_KHIEN = 20;
    public static void OAnhThe(int ma, out string to, out int o)
    {
        // Card codes 0 to 9 use the first sheet at cells 6 to 15. Codes 10 and up use the second
        // sheet starting at cell 0, so code 11 gives cell 1.
        if (ma <= 9) { to = ANH_TO_1; o = 6 + ma; }
        else { to = ANH_TO_2; o = ma - 10; }
    }
    public const string ITEM_HC_CONG = "HC_HamNguc_Cong";
    public const string ITEM_HC_THU = "HC_HamNguc_Thu";
    public const string ITEM_HC_MAU = "HC_HamNguc_Mau";
    public const string ITEM_HOP_THU_CUNG = "HOP_ThuCung";
    public const string ITEM_QUA_NUOI_PET = "QuaDuDu";
    public const int HC_CONG = 1, HC_THU = 1, HC_MAU = 10;
    public const int MANH_TANG_TRUM = 3;
    public const int PHAN_TRAM_AN_UI = 30;
    public const int PHAN_TRAM_THOI_GIAN_TOI_THIEU = 85;
    public const float GIAY_HET_HAN_LUOT = 15 * 60f;
    public static bool TangTangHopThuCung(int tang) => tang == 10 || tang == 25;
    /// <summary>
    /// Floor 7 gives 1, and boss floor 10 gives (1 + 1) × 2 = 4.
    /// </summary>
    public static int HuyChuongLanDau(int tang) => (1 + tang / 10) * (LaTangTrum(tang) ? 2 : 1);  // tầng trùm gấp đôi
    /// <summary>
    /// Floor 10 gives 2000 + 5000 = 7000 coins the first time it is cleared.
    /// </summary>
    public static int XuLanDau(int tang) => 2000 + 500 * tang;
    public static int XuQuaLai(int tang) => TOC_PET + 100 * tang;
    /// <summary>
    /// Adds one item every ten floors, so floor 25 gives 3.
    /// </summary>
    public static int QuaNuoiPetQuaLai(int tang) => 1 + tang / 10;

    // ---- Bảng xếp hạng ------------------------------------------------------
    public const int SO_DONG_BXH = 20;
    public const float GIAY_LAM_MOI_BXH = 60f;
}
