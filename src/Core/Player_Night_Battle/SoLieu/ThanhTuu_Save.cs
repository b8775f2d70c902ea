using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Toàn bộ Thành Tựu của MỘT tài khoản. Lưu được.</summary>
[Serializable]
public class ThanhTuuSaveData
{
    public int diem;

    /// <summary>
    /// Following the tooltip, 11 means border 3 in its bright form.
    /// </summary>
    [Tooltip("Viền Danh Vọng đang đeo (VienDanhVong: 1..7, +8 = bản sáng). 0 = không viền.")]
    public int vien;

    [Tooltip("Đã được admin phát Áo Cầu Vồng (dùng Bùa Áo Cầu Vồng).")]
    public bool coAoCauVong;

    [Tooltip("Đang bật Áo Cầu Vồng.")]
    public bool batAoCauVong;

    /// <summary>
    /// A list, because Unity's serializer does not handle Dictionary fields. Duplicate ids are not
    /// rejected by this type.
    /// </summary>
    public List<ThanhTuuMuc> muc = new List<ThanhTuuMuc>();

    /// <summary>Tên các trang phục / cánh / hào raldavex TỪNG sở hữu. Bán đi vẫn giữ trong sổ.</summary>
    [Tooltip("Tên các trang phục / cánh / hào raldavex TỪNG sở hữu. Bán đi vẫn giữ trong sổ.")]
    public List<string> ngoaiTrang = new List<string>();

    /// <summary>Ngày thật (yyyy-MM-dd) lần cuối được cộng 'Ngày đăng nhập'.</summary>
    [Tooltip("Ngày thật (yyyy-MM-dd) lần cuối được cộng 'Ngày đăng nhập'.")]
    public string ngayCuoi = "";
}
[Serializable]
public class ThanhTuuMuc
{
    public string id;
    public long dem;
    public int daNhan;
}

[Serializable]
public class BangVangDong
{
    public int hang;
    public string ten;
    public int capDo;
    public int xu;
    public int kimCuong;
    public int diem;
    public int gioiTinh;
    public string danhHieu;
    public string canh;
    public string haoRaldavex;
    public string trangPhuc;
}
