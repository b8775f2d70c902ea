using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Một tuyệt kỹ</summary>
public class SVTuyetKy
{
    public string ma, ten, moTa;
    public SVDoHiemTK doHiem;
    public SVNhamTK nham;
    public float tam;
}

/// <summary>
/// <para>Danh sách tuyệt kỹ: mã, tên, độ hiếm, cách nhắm, tầm và mô tả.</para>
///
/// <para>Tỉ lệ độ hiếm khi bốc: 60 / 30 / 10. Mỗi lần bốc ba.</para>
/// </summary>
public static class SurvivalTuyetKy
{
    // =========================================================
    //  Hằng
    // =========================================================

    // Khổng Lồ: thân to hẳn lên.
    public const float KHONG_LO_GIAY = 10f;
    public const float KHONG_LO_MAU  = 0.6f;
    public const float KHONG_LO_CONG = 0.4f;
    public const float KHONG_LO_CHAM = 0.15f;
    public const float KHONG_LO_TO   = 1.6f;

    // Bóng Ma: hoá hồn.
    public const float BONG_MA_GIAY = 3f;

    // Huyết Quỷ: sát thương gây ra biến thành máu cho mình.
    public const float HUYET_QUY_GIAY = 8f;
    public const float HUYET_QUY_HUT  = 0.4f;

    // Thép Nguội: giảm sát thương nhận vào.
    public const float THEP_GIAY   = 5f;
    public const float THEP_GIAM   = 0.7f;     // 70% giảm sát thương
    public const float THEP_CHAM   = 0.3f;

    // Phân Thân: hai bản sao chạy ngược nhau.
    public const float PHAN_THAN_GIAY = 10f;
    public const float PHAN_THAN_CONG = 0.3f;

    // Sói Linh: một con sói linh cắn theo mình.
    public const float SOI_GIAY     = 15f;
    public const float SOI_MAU      = 70f;
    public const float SOI_CAN      = 14f;
    public const float SOI_NHIP     = 0.9f;
    public const float SOI_TOC      = 4.4f;

    // Trụ Sương: một tháp tĩnh.
    public const float TRU_GIAY = 12f;
    public const float TRU_MAU  = 90f;
    public const float TRU_BAN  = 11f;
    public const float TRU_NHIP = 0.8f;
    public const float TRU_TAM  = 6f;

    // Sao Băng: chọn một điểm, tám thiên thạch rơi vào đó trong ba giây.
    public const float SAO_BANG_TAM   = 8f;
    public const float SAO_BANG_VUNG  = 4f;
    public const float SAO_BANG_GIAY  = 3f;
    public const float SAO_BANG_ST    = 42f;
    public const float SAO_BANG_BK    = 1.4f;
    public const int   SAO_BANG_SO    = 8;
    public const float SAO_BANG_BAO   = 0.75f;

    // Lốc Kiếm: xoay tròn mà vẫn chém quanh người.
    public const float LOC_KIEM_GIAY  = 3f;
    public const float LOC_KIEM_BK    = 2.1f;
    public const float LOC_KIEM_ST    = 12f;
    public const float LOC_KIEM_NHIP  = 0.25f;

    // Rồng Lửa: phun nón trước mặt.
    public const float RONG_LUA_GIAY = 2f;
    public const float RONG_LUA_TAM  = 7f;
    public const float RONG_LUA_GOC  = 50f;
    public const float RONG_LUA_ST   = 9f;
    public const float RONG_LUA_NHIP = 0.2f;

    public const float DAI_BP_GONG = 1f;
    public const float DAI_BP_BK   = 5f;
    public const float DAI_BP_ST   = 60f;
    public const float DAI_BP_DAY  = 4.5f;

    // Ngưng Đọng: kẻ khác quanh mình đứng hình.
    public const float NGUNG_BK   = 7f;
    public const float NGUNG_GIAY = 2f;
    public const float NGUNG_MIEN = 10f;   // giây miễn sau khi bị ngưng

    public const float HO_DEN_TAM  = 8f;
    public const float HO_DEN_BK   = 5f;
    public const float HO_DEN_GIAY = 3f;
    public const float HO_DEN_ST   = 5f;

    public const float DOI_CHO_TAM = 8f;

    // Phượng Hoàng: trong thời gian sau khi bật, chết là sống lại (một lần).
    public const float PHUONG_GIAY = 20f;
    public const float PHUONG_MAU  = 0.4f;

    // Tua Ngược: quay về chỗ đứng và lượng máu của mấy giây trước.
    public const float TUA_GIAY = 4f;

    // Mắt Thần: thấy mọi người trên bản đồ nhỏ.
    public const float MAT_THAN_GIAY = 6f;

    // Chủ Nhân Sương: sương không đốt mình.
    public const float CHU_SUONG_GIAY = 15f;

    // Đạo Tặc: giật một viên đá.
    public const float DAO_TAC_TAM = 4f;

    // Kết Giới: dựng vòm chắn đòn từ ngoài, hồi máu bên trong.
    public const float KET_GIOI_BK   = 3f;
    public const float KET_GIOI_GIAY = 6f;
    public const float KET_GIOI_HOI  = 0.03f;

    /// <summary>
    /// Both are built together by Dung. ds keeps insertion order; bang maps each code to its entry,
    /// and a repeated code would leave both entries in ds while bang points to the later one.
    /// </summary>
    private static List<SVTuyetKy> ds;
    private static Dictionary<string, SVTuyetKy> bang;

    public const int TRUYEN_THUYET_TOI_DA = 2;

    public const float TRANG_MAU_HUT    = 0.1f;
    public const float SUONG_DAY_TAM    = 0.75f;
    public const float DEM_LUYEN_HE_SO  = 1.5f;
    public const float CUONG_NO_HE_SO   = 1.5f;
    public const float QUAI_CUONG_HE_SO = 1.5f;

    /// <summary>
    /// Returns the shared list itself, so any change to it is seen by every caller.
    /// </summary>
    public static List<SVTuyetKy> TatCa()
    {
        Dung();
        return ds;
    }

    public static SVTuyetKy Tra(string ma)
    {
        Dung();
        // A null, empty or unknown code gives null.
        return string.IsNullOrEmpty(ma) ? null : bang.TryGetValue(ma, out SVTuyetKy t) ? t : null;
    }

    static void Dung()
    {
        // Built only on the first call; later calls return at once.
        if (ds != null) return;
        ds = new List<SVTuyetKy>();
        bang = new Dictionary<string, SVTuyetKy>();

        // Descriptions are formatted from the constants, so changing a constant updates the text.
        // Ratios are multiplied by 100, e.g. KHONG_LO_MAU 0.6 shows as 60; {0:0.#} shows
        // KHONG_LO_TO as 1.6.
        Them("tk_khonglo",    "Khổng Lồ",      SVDoHiemTK.Hiem,       SVNhamTK.TuThan,
             0f, string.Format("To gấp {0:0.#} lần trong {1:0} giây: máu tối đa +{2:0}%, sát thương +{3:0}%, chậm {4:0}%. Thân to cũng dễ trúng đòn hơn.",
                 KHONG_LO_TO, KHONG_LO_GIAY,
                 KHONG_LO_MAU * 100f, KHONG_LO_CONG * 100f, KHONG_LO_CHAM * 100f));
        Them("tk_bongma",     "Bóng Ma",       SVDoHiemTK.PhoThong, SVNhamTK.TuThan,
             0f, string.Format("Hoá hồn {0:0} giây: xuyên tường, miễn sát thương, không đánh được. Chiêu thoát hiểm.", BONG_MA_GIAY));
        Them("tk_huyetquy",   "Huyết Quỷ",     SVDoHiemTK.Hiem,       SVNhamTK.TuThan,
             0f, string.Format("Trong {0:0} giây, {1:0}% sát thương gây ra biến thành máu cho mình.",
                 HUYET_QUY_GIAY, HUYET_QUY_HUT * 100f));
        Them("tk_thepnguoi",  "Thép Nguội",    SVDoHiemTK.PhoThong,    SVNhamTK.TuThan,
             0f, string.Format("{0:0} giây giảm {1:0}% sát thương nhận vào, chậm {2:0}%.",
                 THEP_GIAY, THEP_GIAM * 100f, THEP_CHAM * 100f));
        Them("tk_phanthan",  "Phân Thân",      SVDoHiemTK.TruyenThuyet, SVNhamTK.NhamHuong,
             6f, string.Format("Hai bản sao y hệt chạy về hai phía rồi đánh kẻ gần nhất ({0:0}% sát thương). Trúng một đòn là tan, tồn tại tối đa {1:0} giây.",
                 PHAN_THAN_CONG * 100f, PHAN_THAN_GIAY));
        Them("tk_soilinh",  "Sói Linh",      SVDoHiemTK.Hiem,       SVNhamTK.TuThan,
             0f, string.Format("Gọi một con sói linh theo mình {0:0} giây, tự lao vào cắn kẻ gần nhất.", SOI_GIAY));
        Them("tk_trusuong", "Trụ Sương",     SVDoHiemTK.PhoThong, SVNhamTK.TuThan,
             0f, string.Format("Dựng một trụ tại chỗ, tự bắn kẻ trong tầm {0:0} suốt {1:0} giây.", TRU_TAM, TRU_GIAY));
        Them("tk_muasaobang", "Mưa Sao Băng",  SVDoHiemTK.TruyenThuyet, SVNhamTK.NhamDiem,
             SAO_BANG_TAM, string.Format("Chọn một điểm. {0} thiên thạch rơi trong {1:0} giây khắp vùng bán kính {2:0}, mỗi quả có vòng báo trước chỗ rơi.",
                 SAO_BANG_SO, SAO_BANG_GIAY, SAO_BANG_VUNG));
        Them("tk_lockiem",   "Lốc Kiếm",       SVDoHiemTK.Hiem,       SVNhamTK.TuThan,
             0f,
             string.Format("Xoay tròn {0:0} giây, chém liên tục quanh người bán kính {1:0.#}, vẫn đi lại được.",
                 LOC_KIEM_GIAY, LOC_KIEM_BK));
        Them("tk_ronglua",   "Rồng Lửa",      SVDoHiemTK.Hiem,       SVNhamTK.NhamHuong,
             RONG_LUA_TAM, string.Format("Phun lửa hình nón tầm {0:0}, rộng {1:0}°, suốt {2:0} giây.",
                 RONG_LUA_TAM, RONG_LUA_GOC, RONG_LUA_GIAY));
        // For TuThan entries, tam holds either 0 or the radius of the effect around the caster.
        Them("tk_daibocpha", "Đại Bộc Phá",   SVDoHiemTK.PhoThong,    SVNhamTK.TuThan,
             DAI_BP_BK,
             string.Format("Gồng {0:0} giây rồi nổ quanh mình bán kính {1:0}, sát thương lớn và hất văng.",
                 DAI_BP_GONG, DAI_BP_BK));
        Them("tk_ngungdong",  "Ngưng Đọng",     SVDoHiemTK.TruyenThuyet, SVNhamTK.TuThan,
             NGUNG_BK, string.Format("Mọi kẻ khác trong bán kính {0:0} đứng hình {1:0} giây, mình vẫn hoạt động. Ai vừa bị ngưng thì miễn ngưng {2:0} giây.",
                 NGUNG_BK, NGUNG_GIAY, NGUNG_MIEN));
        Them("tk_hoden",     "Hố Đen",        SVDoHiemTK.Hiem,       SVNhamTK.NhamDiem,
             HO_DEN_TAM, string.Format("Mở xoáy tại điểm chọn, hút mọi kẻ trong bán kính {0:0} về tâm suốt {1:0} giây.",
                 HO_DEN_BK, HO_DEN_GIAY));
        Them("tk_doicho",     "Đổi Chỗ",        SVDoHiemTK.PhoThong,    SVNhamTK.NhamHuong,
             DOI_CHO_TAM, string.Format("Hoán đổi vị trí với kẻ địch gần hướng nhắm nhất trong tầm {0:0}.", DOI_CHO_TAM));
        Them("tk_phuonghoang","Phượng Hoàng",   SVDoHiemTK.TruyenThuyet, SVNhamTK.TuThan,
             0f, string.Format("Trong {0:0} giây sau khi bật, nếu chết thì sống lại tại chỗ với {1:0}% máu (một lần).",
                 PHUONG_GIAY, PHUONG_MAU * 100f));
        Them("tk_tuanguoc",   "Tua Ngược",      SVDoHiemTK.Hiem,       SVNhamTK.TuThan,
             0f, string.Format("Quay về đúng chỗ đứng và lượng máu của {0:0} giây trước.", TUA_GIAY));
        Them("tk_matthan",   "Mắt Thần",       SVDoHiemTK.PhoThong,    SVNhamTK.TuThan,
             0f, string.Format("{0:0} giây thấy mọi người trên bản đồ nhỏ, vùng sáng quanh mình rộng gấp đôi.", MAT_THAN_GIAY));
        Them("tk_chunhansuong", "Chủ Nhân Sương", SVDoHiemTK.Hiem,       SVNhamTK.TuThan,
             0f, string.Format("{0:0} giây sương không đốt mình, không tước đá của mình.",
                 CHU_SUONG_GIAY));
        Them("tk_daotac", "Đạo Tặc", SVDoHiemTK.Hiem, SVNhamTK.TuThan,
             DAO_TAC_TAM, string.Format("Giật một viên đá ngẫu nhiên khỏi đồ của kẻ gần nhất trong tầm {0:0}, viên đá rơi xuống chân mình.",
                 DAO_TAC_TAM));
        Them("tk_ketgioi",   "Kết Giới",      SVDoHiemTK.PhoThong,    SVNhamTK.TuThan,
             KET_GIOI_BK, string.Format("Dựng vòm bán kính {0:0} trong {1:0} giây: đòn từ ngoài không đánh vào được, ai đứng trong vòm hồi {2:0}% máu mỗi giây.",
                 KET_GIOI_BK, KET_GIOI_GIAY, KET_GIOI_HOI * 100f));
    }

    /// <summary>
    /// A repeated code overwrites the bang entry but still appends another entry to ds.
    /// </summary>
    static void Them(string ma, string ten, SVDoHiemTK h, SVNhamTK nham, float tam, string moTa)
    {
        SVTuyetKy t = new SVTuyetKy { ma = ma, ten = ten, doHiem = h, nham = nham, tam = tam, moTa = moTa };
        ds.Add(t);
        bang[ma] = t;
    }

    // =========================================================
    //  Bốc thăm
    // =========================================================

    static readonly float[] TI_LE = { 60f, 30f, 10f };

    /// <summary>
    /// Bốc ba tuyệt kỹ không trùng nhau. Độ hiếm bốc trước, rồi bốc trong độ hiếm đó;
    /// hết chiêu thì hạ xuống độ hiếm thấp hơn, cuối cùng lấy bất kỳ.
    /// conDuoc: lọc những chiêu còn dùng được. Không đủ ba thì trả về ít hơn.
    /// </summary>
    public static string[] RutBa(Func<string, bool> conDuoc)
    {
        Dung();
        List<string> davC = new List<string>(3);
        for (int i = 0; i < 3; i++)
        {
            // A null result means nothing eligible was left, so fewer than three codes can come
            // back. Passing davC as the exclusion list keeps the picks distinct.
            string ma = RutMot(davC, conDuoc);
            if (ma != null) davC.Add(ma);
        }
        return davC.ToArray();
    }

    public static string RutMot(List<string> tranh, Func<string, bool> conDuoc)
    {
        Dung();
        float roll = UnityEngine.Random.Range(0f, 100f);
        // For example, a roll of 75 lands in 60..90 and gives index 1; rolls of 90 and above give
        // 2.
        int doHiem = roll < TI_LE[0] ? 0 : roll < TI_LE[0] + TI_LE[1] ? 1 : 2;
        // Falls back through lower indexes; t = -1 ignores rarity and takes any code that passes
        // the filters.
        for (int t = doHiem; t >= -1; t--)
        {
            List<string> con = new List<string>();
            foreach (SVTuyetKy k in ds)
            {
                if (t >= 0 && (int)k.doHiem != t) continue;
                if (tranh != null && tranh.Contains(k.ma)) continue;
                if (conDuoc != null && !conDuoc(k.ma)) continue;
                con.Add(k.ma);
            }
            // The integer Range excludes its maximum, so the index always stays inside con.
            if (con.Count > 0) return con[UnityEngine.Random.Range(0, con.Count)];
        }
        return null;
    }

    // =========================================================
    //  Biến cố
    // =========================================================

    static readonly Dictionary<string, Sprite> icon = new Dictionary<string, Sprite>();

    public static SVBienCo BocBienCo()
    {
        // 40% không có biến cố, còn lại chia đều năm loại (mỗi loại 12%).
        float roll = UnityEngine.Random.Range(0f, 100f);
        if (roll < 40f) return SVBienCo.Khong;
        // Rolls from 40 up fall into bands 12 wide, e.g. 52 gives 2. A roll of exactly 100 would
        // give 6, which the clamp brings back to 5.
        int bien = 1 + UnityEngine.Mathf.FloorToInt((roll - 40f) / 12f);
        return (SVBienCo)(byte)UnityEngine.Mathf.Clamp(bien, 1, 5);
    }

    public static string TenBienCo(SVBienCo b)
    {
        switch (b)
        {
            case SVBienCo.TrangMau:  return "Trăng Máu";
            case SVBienCo.SuongDay:  return "Sương Dày";
            case SVBienCo.DemLuyen:  return "Đêm Luyện";
            case SVBienCo.CuongNo:   return "Cuồng Nộ";
            case SVBienCo.QuaiCuong: return "Quái Cuồng";
            default:                 return "";
        }
    }

    public static string MoTaBienCo(SVBienCo b)
    {
        switch (b)
        {
            // These numbers are written into the text, not formatted from TRANG_MAU_HUT,
            // SUONG_DAY_TAM (0.75, i.e. 25% less), DEM_LUYEN_HE_SO, CUONG_NO_HE_SO or
            // QUAI_CUONG_HE_SO; keep the text in step when those constants change.
            case SVBienCo.TrangMau:  return "Mọi đòn đánh hút 10% sát thương thành máu.";
            case SVBienCo.SuongDay:  return "Tầm nhìn giảm 25%, Đèn Soi rơi nhiều hơn.";
            case SVBienCo.DemLuyen:  return "Vạch Luyện đầy nhanh gấp rưỡi.";
            case SVBienCo.CuongNo:   return "Nộ nạp nhanh gấp rưỡi.";
            case SVBienCo.QuaiCuong: return "Quái mạnh hơn 50%, đồ quái rơi lên một bậc.";
            default:                 return "";
        }
    }

    public static string TenDoHiem(SVDoHiemTK h)
    {
        switch (h)
        {
            case SVDoHiemTK.TruyenThuyet: return "Truyền thuyết";
            case SVDoHiemTK.Hiem:         return "Hiếm";
            // Any other value gets the common label and, in MauDoHiem, the grey color.
            default:                      return "Phổ thông";
        }
    }

    public static Color MauDoHiem(SVDoHiemTK h)
    {
        switch (h)
        {
            case SVDoHiemTK.TruyenThuyet: return new Color(1.00f, 0.66f, 0.20f);
            case SVDoHiemTK.Hiem:         return new Color(0.36f, 0.66f, 1.00f);
            default:                      return new Color(0.78f, 0.80f, 0.84f);
        }
    }

    /// <summary>Hình của tuyệt kỹ — Resources/SurvivalTuyetKy/&lt;ma&gt;, nhớ lại ở lần sau.</summary>
    public static Sprite Icon(string ma)
    {
        // An empty or null code returns null and is not cached.
        if (string.IsNullOrEmpty(ma)) return null;
        if (icon.TryGetValue(ma, out Sprite s)) return s;
        s = Resources.Load<Sprite>("SurvivalTuyetKy/" + ma);
        // A missing resource is cached as null too, so the load is not retried for that code.
        icon[ma] = s;
        return s;
    }
}
