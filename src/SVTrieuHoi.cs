/*
 * Plain mutable state of one summoned unit in a Survival match: position, health, attack and
 * movement fields with no behaviour, which other code reads and writes directly.
 */
using UnityEngine;

// Một vật triệu hồi trong trận Sinh tồn.
public class SVTrieuHoi
{
    public int id;
    public byte kieu;
    public Vector2 viTri;
    public float mau;
    public float mauToiDa;
    public float het;
    public bool chet;
    public float toc;
    public float satThuong;
    public float tamDanh;
    public float nhipDanh;
    public float hanDanh;
    public Vector2 dichChay;
    public float hetChay;
    public byte trangThai;
    public float hetDangDanh;
    public string chu = "";
    public Vector2 huong = Vector2.down;
    public float banKinh = 0.42f;
}
