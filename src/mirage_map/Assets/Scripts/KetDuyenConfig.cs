using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hệ kết duyên – hằng số, mốc ngày và bảng màu dùng chung.
/// </summary>
public static class KetDuyenConfig
{
    public const byte LOAI_KHONG = 0;          // người lạ – chưa kết duyên
    public const byte LOAI_KET_DUYEN = 1;      // đôi đã kết duyên
    public const byte LOAI_TRI_KY = 2;         // tri kỷ

    // Hai loại nhẫn của cửa hàng.
    public const string NHAN_BAC = "Nhan_Bac";
    public const string NHAN_NGOC = "Nhan_Ngoc";
    public const int GIA_NHAN_BAC_XU = 200000;
    public const int GIA_NHAN_NGOC_KC = 199;

    public const float TAM_CAU_HON = 3.5f;     // phạm vi để xin kết duyên
    public const float GIAY_CHO_TRA_LOI = 30f; // thời gian chờ trả lời
    public const int SO_LAN_CAU_HON_MOI_NGAY = 3;
    public const int NGAY_CHO_SAU_CHIA_TAY = 7;

    // Mốc theo số ngày bên nhau.
    public static readonly int[] MOC_NGAY = { 0, 7, 30, 100, 365 };
    public static readonly string[] TEN_MOC = { "Chỉ Đỏ", "Hồng Ánh", "Chỉ Vàng", "Ngân Hà", "Trăm Năm" };
    public static readonly string[] TEN_MOC_TRI_KY = { "Chỉ Xanh", "Xanh Ánh", "Chỉ Bạc", "Ngân Hà Xanh", "Trăm Năm" };

    public const int MOC_TIM_BAY = 1;
    public const int MOC_DANH_HIEU = 2;
    public const int MOC_DICH_CHUYEN = 2;
    public const int MOC_HAO_RALDAVEX = 3;
    public const int MOC_TRAM_NAM = 4;

    public const float GIAY_CHO_DICH_CHUYEN = 900f; // mỗi lần dịch chuyển đôi – 15 phút.

    // Danh sách map cấm.
    public static readonly HashSet<string> MAP_CAM = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "NhaTu", "Arena", "SanBong", "SinhTon", "SanBanDem", "NongTraiFam", "UIScene"
    };

    public const float GIAY_CHO_GIAT_CHI = 10f;
    public const float GIAY_CHO_HANH_DONG = 3f;
    public const float TAM_HANH_DONG = 12f;
    public const float GIAY_CONG = 30f;

    // Các hành động đôi.
    public const byte HD_NAM_TAY = 1;
    public const byte HD_OM = 2;
    public const byte HD_HON_GIO = 3;
    public const byte HD_CONG = 4;

    // Lễ kỷ niệm.
    public const int LE_AM_CUNG_XU = 300000;
    public const int LE_LINH_DINH_XU = 3000000;
    public const int LE_LINH_DINH_KC = 300;
    public const float GIAY_BAO_TRUOC_LINH_DINH = 600f;
    public const float GIAY_LE = 180f;
    public const float TAM_DAT_LE = 4f;
    public const float TAM_KHACH = 15f;
    public const string MAP_LE = "DatKyNiem";
    public const int SO_CAP_RALDAVEX_TRUONG = 20;

    // Chia tay một phía.
    public const int PHI_CHIA_TAY_MOT_PHIA = 100000;
    public const int NGAY_CHO_CHIA_TAY_MOT_PHIA = 3;
    public const int NGAY_VANG_MAT_TU_CHIA = 30;

    // Mỗi mốc ngày một màu khác nhau.
    public static readonly Color32[] MAU_CHI_DO =
    {
        new Color32(200, 42, 69, 255),   // Chỉ Đỏ – đỏ thường
        new Color32(240, 108, 138, 255), // Hồng Ánh – hồng sáng
        new Color32(232, 176, 58, 255),  // Chỉ Vàng – vàng ấm
        new Color32(142, 108, 240, 255), // Ngân Hà – tím
        new Color32(216, 42, 64, 255),   // Trăm Năm
    };
    public static readonly Color32[] MAU_CHI_XANH =
    {
        new Color32(42, 168, 168, 255),  // Chỉ Xanh
        new Color32(92, 216, 208, 255),  // Xanh Ánh
        new Color32(192, 204, 216, 255), // Chỉ Bạc
        new Color32(76, 140, 240, 255),  // Ngân Hà Xanh
        new Color32(42, 168, 168, 255),  // Trăm Năm
    };
    public static readonly Color32[] MAU_CHI_DO_PHU =
    {
        new Color32(255, 122, 144, 255), new Color32(255, 208, 220, 255),
        new Color32(255, 236, 154, 255), new Color32(240, 234, 255, 255),
        new Color32(245, 200, 64, 255),
    };
    public static readonly Color32[] MAU_CHI_XANH_PHU =
    {
        new Color32(154, 240, 234, 255), new Color32(224, 255, 250, 255),
        new Color32(255, 255, 255, 255), new Color32(216, 232, 255, 255),
        new Color32(224, 232, 240, 255),
    };

    /// <summary>Mốc theo số ngày bên nhau.</summary>
    public static int Moc(int ngay)
    {
        int moc = 0;
        for (int i = 0; i < MOC_NGAY.Length; i++)
        {
            if (ngay >= MOC_NGAY[i]) moc = i;
        }
        return moc;
    }

    /// <summary>Danh hiệu theo loại – tri kỷ không gọi là nương tử/phu quân, 100 năm là Trăm Năm.</summary>
    public static string TenDanhHieu(byte loai, bool laNu, int moc)
    {
        if (moc >= MOC_TRAM_NAM) return "Trăm Năm";
        if (loai == LOAI_TRI_KY) return "Tri Kỷ";
        return laNu ? "Nương Tử" : "Phu Quân";
    }

    /// <summary>Tuần Thất Tịch – tháng 7, ngày 1 đến 7.</summary>
    public static bool DangThatTich(int thang, int ngay)
    {
        return thang == THAT_TICH_THANG && ngay >= THAT_TICH_TU_NGAY && ngay <= THAT_TICH_DEN_NGAY;
    }

    public static Color32 MauChi(byte loai, int moc, bool phu)
    {
        moc = Mathf.Clamp(moc, 0, 4);
        if (loai == LOAI_TRI_KY) return phu ? MAU_CHI_XANH_PHU[moc] : MAU_CHI_XANH[moc];
        return phu ? MAU_CHI_DO_PHU[moc] : MAU_CHI_DO[moc];
    }

    public static string TenMoc(byte loai, int moc)
    {
        string[] bang = loai == LOAI_TRI_KY ? TEN_MOC_TRI_KY : TEN_MOC;
        return bang[Mathf.Clamp(moc, 0, 4)];
    }
    public static string TenLoai(byte loai)
    {
        return loai == LOAI_TRI_KY ? "Tri Kỷ" : "Kết Duyên";
    }

    /// <summary>Ngày hôm nay theo máy (yyyy-MM-dd).</summary>
    public static string HomNay()
    {
        return DateTime.Now.ToString("yyyy-MM-dd");
    }

    public const int THAT_TICH_THANG = 7;
    public const int THAT_TICH_TU_NGAY = 1;
    public const int THAT_TICH_DEN_NGAY = 7;
    public const int THAT_TICH_GIO_CHOT = 19;

    // ==================== HẸN HÒ ====================
    public const int LONG_MUC_TIEU_MOI_CAP = 60;
    public const int LONG_MUC_TIEU_TOI_THIEU = 300;
    public const int LONG_TRAN_MOI_NGAY = 30;
    public const int LONG_KHAC_TEN = 20;
    public const int NGAY_SANG_SAU_CAU = 7;

    // ==================== ĐIỂM THEO HÀNH ĐỘNG ====================
    public const int LONG_NAM_TAY_MOI_PHUT = 1;
    public const int LONG_OM = 1;
    public const int LONG_HON_GIO = 1;
    public const int LONG_GIAT_CHI = 1;
    public const int LONG_TO_AM_MOI_PHUT = 1;
    public const float TAM_TO_AM = 8f;
}
