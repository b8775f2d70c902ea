using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cấu hình bảng nhiệm vụ giao hàng (Resources/QuestConfig): các món có thể bị đặt hàng, theo nhóm và cấp,
/// trọng số từng nhóm, hệ số xu và EXP thưởng.
/// </summary>
[CreateAssetMenu(fileName = "QuestConfig", menuName = "NongTrai/Cấu hình nhiệm vụ giao hàng")]
public class QuestConfig : ScriptableObject
{
    static QuestConfig instance;
    public static QuestConfig Instance => instance != null ? instance : (instance = Resources.Load<QuestConfig>("QuestConfig"));

    [Tooltip("Các món có thể xuất hiện trong đơn hàng.")]
    public List<QuestItemPool> allAvailableItems = new List<QuestItemPool>();

    [Header("Chọn món")]
    [Tooltip("Chỉ bốc món hợp cấp người chơi (minLevelRequire..maxLevelAllow).")]
    public bool locTheoCap = true;
    public int trongSoCayTrong = 35, trongSoVatNuoi = 25, trongSoNguyenLieuMo = 15, trongSoMonAn = 15, trongSoCa = 10;

    [Header("Số lượng")]
    [Tooltip("Bật: số lượng mỗi dòng ≈ giaTriMoiDong ÷ giá bán của món.")]
    public bool canBangTheoGiaTri = true;
    [Min(1)] public int giaTriMoiDong = 300;

    [Header("Thưởng")]
    [Tooltip("Xu thưởng = giá trị hàng × hệ số ngẫu nhiên trong khoảng này.")]
    public float heSoThapNhat = 1.2f, heSoCaoNhat = 1.6f;
    public float expMoiCai = 5f, expMoiXu = 0.04f;

    public int TrongSo(NhomNhiemVu nhom)
    {
        switch (nhom)
        {
            case NhomNhiemVu.CayTrong: return trongSoCayTrong;
            case NhomNhiemVu.VatNuoi: return trongSoVatNuoi;
            case NhomNhiemVu.NguyenLieuMo: return trongSoNguyenLieuMo;
            case NhomNhiemVu.MonAn: return trongSoMonAn;
            default: return trongSoCa;
        }
    }
}

/// <summary>Một món có thể bị đặt trong đơn hàng giao.</summary>
[System.Serializable]
public class QuestItemPool
{
    public ItemData item;
    public NhomNhiemVu nhom;
    public int minLevelRequire = 1;
    public int maxLevelAllow = 999;
    public int soLuongMin = 1, soLuongMax = 10;
}
