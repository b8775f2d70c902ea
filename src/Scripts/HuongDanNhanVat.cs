using UnityEngine;

// =====================================================================
//  HuongDanNhanVat — bộ ảnh hoạt hình cho người hướng dẫn (bé Teen)
//
//  ĐẶT TẠI: Assets/Resources/HuongDan/BeTeen.asset (phải ở Resources)
//
//  Tạo file: chuột-phải Project → Create → NongTrai → Hướng dẫn — ảnh
//  nhân vật. Đặt tên đúng "BeTeen" để script tự tìm được.
//
//  4 trạng thái:
//    Mới vào  → chạy 1 lần khi xuất hiện
//    Nói      → lặp khi đang hiện câu chữ
//    Vui      → chạy 1 lần khi vừa xong một cụm hướng dẫn
//    Đi mất   → chạy 1 lần lúc rời đi
// =====================================================================
[CreateAssetMenu(fileName = "BeTeen", menuName = "NongTrai/Hướng dẫn — ảnh nhân vật")]
public class HuongDanNhanVat : ScriptableObject
{
    [Tooltip("Lúc mới xuất hiện (chạy một lần)")]
    public Sprite[] moiVao;
    [Tooltip("Đang nói (lặp)")]
    public Sprite[] noi;
    [Tooltip("Vui — xong một phần hướng dẫn (chạy một lần)")]
    public Sprite[] vui;
    [Tooltip("Đi mất — hướng dẫn kết thúc (chạy một lần)")]
    public Sprite[] diMat;
    /// <summary>
    /// At 10 fps each frame stays up for 0.1 seconds.
    /// </summary>
    [Tooltip("Khung hình mỗi giây")]
    public float fps = 10f;

    static HuongDanNhanVat cache;
    static bool daTim;
    /// <summary>
    /// Loads the asset from Resources/HuongDan/BeTeen on the first call and returns the same
    /// instance afterwards.
    /// </summary>
    public static HuongDanNhanVat Lay()
    {
        if (!daTim)
        {
            cache = Resources.Load<HuongDanNhanVat>("HuongDan/BeTeen");
            // The flag is set even when the load returns null, so a missing asset gives null on
            // every later call with no new search.
            daTim = true;
        }
        return cache;
    }
}
