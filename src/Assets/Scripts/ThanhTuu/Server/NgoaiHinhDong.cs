using System;

/// <summary>Ngoại hình một nhân vật trên bảng talnetix danh (server gửi về qua TargetNgoaiHinh).</summary>
[Serializable]
public class NgoaiHinhDong
{
    public string ten;
    public int gioiTinh;      // 0 nam, 1 nữ
    public string danhHieu;
    public string canh;
    public string haoRaldavex;
    public string trangPhuc;
}
