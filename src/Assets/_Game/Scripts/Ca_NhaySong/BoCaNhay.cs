using UnityEngine;

/// <summary>
/// "Bộ" cá nhảy theo màu nước — 1 asset dùng chung cho mọi DongSong.
/// Mỗi khóm được chỉ định 1 MÀU NƯỚC ở Inspector, rồi chọn prefab cá
/// từ bộ tương ứng.
///
/// Tạo asset: Project > chuột phải _Game/Resources (HOA) > Create > NongTrai ▸ Bộ cá nhảy theo màu nước
/// Đặt tên ĐÚNG "BoCaNhay" (code nạp bằng Resources.Load("BoCaNhay")).
/// </summary>
[CreateAssetMenu(fileName = "BoCaNhay", menuName = "NongTrai/Bộ cá nhảy theo màu nước")]
public class BoCaNhay : ScriptableObject
{
    /// <summary>
    /// Unity stores enum fields by their numeric value, so reordering these members changes what
    /// existing assets point to.
    /// </summary>
    public enum MauNuoc { XanhDuong, Tim, XanhLa }

    public GameObject[] nuocXanhDuong;
    public GameObject[] nuocTim;
    public GameObject[] nuocXanhLa;

    static BoCaNhay cache;
    /// <summary>
    /// A separate flag lets a missing asset be cached as null, so the lookup runs only once, and
    /// Lay returns null from then on.
    /// </summary>
    static bool daTim;

    /// <summary>Tải asset 1 lần, dùng chung cho mọi DongSong trong Play mode.</summary>
    public static BoCaNhay Lay()
    {
        if (!daTim)
        {
            cache = Resources.Load<BoCaNhay>("BoCaNhay");
            daTim = true;
        }
        return cache;
    }

    /// <summary>Prefab này có trong BẤT KỲ bộ nào không?</summary>
    public bool CoTrongBo(GameObject p)
    {
        if (p == null) return false;
        // Array.IndexOf throws on a null array, so all three arrays must be assigned.
        return System.Array.IndexOf(nuocXanhDuong, p) >= 0 ||
               System.Array.IndexOf(nuocTim, p) >= 0 ||
               System.Array.IndexOf(nuocXanhLa, p) >= 0;
    }

    /// <summary>Mảng prefab cá theo màu nước đã chọn.</summary>
    public GameObject[] Theo(MauNuoc m)
    {
        switch (m)
        {
            case MauNuoc.Tim:    return nuocTim;
            case MauNuoc.XanhLa: return nuocXanhLa;
            // Any value outside the enum also falls back to blue water.
            default:             return nuocXanhDuong;
        }
    }
}
