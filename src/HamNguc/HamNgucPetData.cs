using System;

/// <summary>
/// Dữ liệu 1 pet gửi vào Hầm Ngục.
/// </summary>
[Serializable]
public class HamNgucPetVao
{
    public string guid;
    public string petId;
    public int mau, cong, thu;
    public int tiLeDanh, tiLeThu, tiLeChieu, tiLeHoi, tiLeBo;
    /// <summary>
    /// These defaults hold whenever the object is built without setting them: skill factor 300 in
    /// hundredths, noCan 3.
    /// </summary>
    public int heSoChieu100 = 300;
    public int noCan = 3;
}

/// <summary>Gói bắt đầu leo: tầng và cả đội.</summary>
[Serializable]
public class HamNgucBatDauGoi
{
    /// <summary>
    /// HamNgucConfig.PHIEN_BAN holds the current value, 1.
    /// </summary>
    public int phienBan;
    public int tang;
    public int hatGiong;
    public HamNgucPetVao[] doi;
}

/// <summary>Tiến độ Hầm Ngục của một người.</summary>
[Serializable]
public class HamNgucLuu
{
    public int tangCaoNhat;
    public int tickTotNhat;
    public int luotDaDung;
    public int luotMua;           // đã mua thêm trong ngày
    /// <summary>
    /// Starting these as empty strings keeps them non-null on a freshly built object.
    /// </summary>
    public string petDanDau = "";
    public string ngay = "";
}

/// <summary>Thông tin lượt chơi gửi về máy khách.</summary>
[Serializable]
public class HamNgucThongTinGoi
{
    public int tangCaoNhat;
    public int luotCon;
    public int luotMuaCon;
    public int giaMuaLuot;
}

/// <summary>Kết quả một lượt leo gửi về máy khách.</summary>
[Serializable]
public class HamNgucKetQuaGoi
{
    public bool hopLe;
    public bool thang;
    public bool lanDau;
    public bool hoanLuot;
    public int tang;
    public int dotToi;
    public int giay;
    public int soLanBiCham;
    public int sucKhoeMat;
    public int xu;
    public int hcMoiLoai;
    public int manh;
    public int hopThuCung;
    public int quaNuoi;
    public string loi = "";       // khi hopLe=false
}

/// <summary>Bảng xếp hạng: 1 dòng cho mỗi người, mốc cao nhất.</summary>
[Serializable]
public class HamNgucBxhDong
{
    public string ten;
    public string petId;
    public int tang;
    public int tick;
}

[Serializable]
public class HamNgucBxhGoi
{
    public HamNgucBxhDong[] ds;
    public int tangCuaToi;
    public int tickCuaToi;
}
