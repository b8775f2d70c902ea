/*
 * Holds how much health each event activity costs, grouped by event, as one shared asset loaded
 * from Resources. Lay caches the first result. With no asset it uses a blank instance, where the
 * field initializers apply.
 */
using UnityEngine;

/// <summary>Sức khoẻ tiêu hao cho từng hoạt động sự kiện.</summary>
[CreateAssetMenu(fileName = "SucKhoeSuKienConfig", menuName = "NongTrai/Sức Khoẻ Hoạt Động Sự Kiện")]
public class SucKhoeSuKienConfig : ScriptableObject
{
    static SucKhoeSuKienConfig _cache;

    public static SucKhoeSuKienConfig Lay()
    {
        if (_cache != null) return _cache;
        _cache = Resources.Load<SucKhoeSuKienConfig>("SucKhoeSuKienConfig");
        // No defaults step runs here, unlike SuKienHoaConfig.Lay, so the fallback values are only
        // the initializers below.
        if (_cache == null) _cache = CreateInstance<SucKhoeSuKienConfig>();
        return _cache;
    }

    [Header("Tết")]
    public float tetGoiBanh = 2f;
    public float tetHaiLoc = 5f;
    public float tetTreoLiXi = 1f;

    [Header("Hoa 8/3 · 20/10")]
    public float hoaGoiBo = 3f;
    public float hoaTang = 1f;

    [Header("Giỗ Tổ")]
    public float gioToDang = 1f;
    public int gioToSoLeVat = 5;

    [Header("Trao Cờ 30/4")]
    public float traoCoLayCo = 3f;

    [Header("Hè Cua Kềnh")]
    public float cuaChoAn = 3f;
    public float cuaOanTuXi = 3f;
    public float cuaBatCuaCon = 2f;

    [Header("Trung Thu")]
    public float ttLamBanh = 2f;
    public float ttDatTho = 5f;
    public float ttTranhTho = 10f;

    [Header("Halloween")]
    public float hwChoKeo = 3f;

    [Header("Giáng Sinh")]
    public float gsDap = 2f;
    public float gsNhatQua = 2f;
}
