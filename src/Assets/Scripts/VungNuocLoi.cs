using UnityEngine;

/// <summary>
/// Vùng nước tự vẽ lội được: gắn cùng Collider2D (trigger) phủ mặt nước. Nhân vật đứng trong vùng thì
/// HieuUngNhanVat vẽ nửa dưới chìm, gợn sóng theo màu nước của vùng.
/// </summary>
public class VungNuocLoi : MonoBehaviour
{
    public BoCaNhay.MauNuoc mauNuoc = BoCaNhay.MauNuoc.XanhDuong;

    public Color Mau() => HieuUngNhanVat.MauTheoNuoc(mauNuoc);
}
