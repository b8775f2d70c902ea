using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bộ dữ liệu các vật (vùng trên bản đồ) dùng cho nhiệm vụ 32, nạp từ Resources.
///
/// Mỗi <see cref="Vat"/>: một vùng trên một scene + danh sách lớp Tilemap + các ô đã quét ra
/// + mặt nạ bit các hiệu ứng được phép.
/// </summary>
public class BoBuaNv32 : ScriptableObject
{
    /// <summary>
    /// Cached asset shared by all callers of Lay().
    /// </summary>
    private static BoBuaNv32 cache;
    private static bool daTim;

    public List<Vat> vat = new List<Vat>();

    /// <summary>Nạp bộ từ Resources (không tìm thấy thì null).</summary>
    public static BoBuaNv32 Lay()
    {
        // A missing asset leaves cache null, so every later call tries Resources.Load again until
        // it is found.
        if (!daTim || cache == null) { daTim = true; cache = Resources.Load<BoBuaNv32>("NhiemVuChinh/Nv32/BoBua"); }
        return cache;
    }

    /// <summary>Chỉ những vật <i>dùng được</i> mới được trả về: còn tick, có scene, có lớp, có ô, có hiệu ứng được phép.</summary>
    public Vat LayVat(int i)
    {
        // An out-of-range index gives null rather than an exception.
        if (i < 0 || i >= vat.Count) return null;
        var v = vat[i];
        if (v == null || !v.dung || string.IsNullOrEmpty(v.scene)) return null;
        if (v.lop == null || v.lop.Count == 0 || v.o == null || v.o.Count == 0) return null;
        // Only the four known bits count, so a value of 16 (16 & 15 = 0) is rejected while 3 is
        // accepted.
        if ((v.hieuUng & 15) == 0)
            return null;
        return v;
    }

    [System.Serializable]
    public class O
    {
        public int lop;     // chỉ số trong lop
        public int x;       // tọa độ ô
        public int y;
    }

    [System.Serializable]
    public class Vat
    {
        public string scene;
        public string ghiChu;
        [Tooltip("Bỏ tick = không bao giờ bốc vật này.")]
        public bool dung = true;
        public Vector2 tam;
        public Vector2 co;
        public int x0, y0, rong, cao;
        public List<string> lop = new List<string>();
        public List<O> o = new List<O>();
        [Tooltip("Mặt nạ bit hiệu ứng được phép: 1 = nhuộm màu · 2 = mờ như ma · 4 = lộn ngược · 8 = nằm ngang.")]
        public int hieuUng = 3;
    }
}
