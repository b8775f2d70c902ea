using System;

/// <summary>Một cặp kết duyên.</summary>
public class KdCap
{
    public int id;
    public string tkA, tkB, tenA, tenB;
    public byte loai; // KetDuyenConfig.LOAI_*
    public int ngayBenNhau;
    public bool daLe;
    public DateTime ngayXin, ngayKet;
    public bool ban;
    public string ngayVaoA = "", ngayVaoB = "", ngayTinh = "";
    public string xinChiaTay = ""; // người đã xin chia tay
    public bool LaA(string tk) => string.Equals(tk, tkA, StringComparison.OrdinalIgnoreCase);
    public string TkKia(string tk) => LaA(tk) ? tkB : tkA;
    public string TenCua(string tk) => LaA(tk) ? tenA : tenB; // tên của chính tk
    public string TenKia(string tk) => LaA(tk) ? tenB : tenA;
}

/// <summary>Thông tin kết duyên gửi cho client.</summary>
[Serializable]
public class KdThongTin
{
    public byte loai;
    public int ngay;
    public bool daLe;
    public bool nguoiAyOnline;
    public string nguoiAy = "";
    public int giayChoDichChuyen;
    public string mapNguoiAy = ""; // map người ấy đang ở
    public int ngayConLaiChiaTay; // còn mấy ngày nữa mới chia tay được – 0 là được rồi
    public string xinChiaTayBoi = ""; // tên người đang xin chia tay
    public bool coTheTuChia; // được tự chia tay một phía
    public bool thatTichChay;
    public string leTrangThai = "";
    // ==================== NHIỆM VỤ THẤT TỊCH ====================
    public int ttTienDo;
    public int ttMucTieu;
    public int ttCuaCap;
    public bool ttXong;
    public long ttSangDen;
}

/// <summary>Ngày, loại và tên hai người của một cặp.</summary>
[Serializable]
public class KdDongBang
{
    public int ngay;
    public byte loai;
    public string tenA = "";
    public string tenB = "";
}

/// <summary>Giới tính nhân vật như accounts.gender lưu (0 nam, 1 nữ).</summary>
public enum GioiTinhNhanVat
{
    NamGioi = 0,
    NuGioi = 1
}
