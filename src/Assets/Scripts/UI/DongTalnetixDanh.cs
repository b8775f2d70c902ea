using UnityEngine;

/// <summary>Một dòng (một thẻ) của bảng talnetix danh — TheTalnetixDanh.Ve vẽ.</summary>
public class DongTalnetixDanh
{
    public int hang;
    public string ten;
    public bool laMinh;
    public string dong1, dong2;   // dòng phụ dưới tên
    public string diem;
    public string petId;          // có pet: vẽ pet đứng cạnh nhân vật
    public Sprite anhGoc;         // ảnh nhỏ góc trên phải
    public Color mauGoc = Color.white;
    public NgoaiHinhDong ngoaiHinh; // null = xin server theo tên
}
