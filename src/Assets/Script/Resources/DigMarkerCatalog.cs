using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Danh mục TOÀN BỘ điểm đào báu, lưu hẳn thành Asset trong Resources.
///
/// Dữ liệu là Asset thì đổi máy vẫn còn, và xem được khác biệt khi sửa.
/// </summary>
[CreateAssetMenu(fileName = "DigMarkerCatalog", menuName = "GameData/Danh muc diem dao")]
public class DigMarkerCatalog : ScriptableObject
{
    /// <summary>
    /// Resources.Load path without the extension. The asset must sit directly in a Resources folder
    /// under this name.
    /// </summary>
    public const string DUONG_DAN_RESOURCES = "DigMarkerCatalog";

    [Tooltip("Toàn bộ điểm đào của mọi map. Do tool ghi, đừng sửa tay.")]
    public List<Moc> danhSach = new List<Moc>();

    [System.Serializable]
    public class Moc
    {
        [Tooltip("Mã duy nhất toàn game. Dạng <TênScene>#<số>. " +
                 "DB và nhiệm vụ đều tham chiếu bằng mã này.")]
        public string maMoc;
        [Tooltip("Tên scene chứa điểm này, phải khớp đúng tên file .unity.")]
        public string tenScene;
        public Vector3 viTri;
        public string ghiChu;
        [Tooltip("Bán kính cho phép đứng đào.")]
        public float banKinh = 1.5f;
    }

    /// <summary>Mốc của riêng một map (lọc theo tên scene).</summary>
    public List<Moc> MocCuaScene(string tenScene)
    {
        var ketQua = new List<Moc>();
        if (string.IsNullOrEmpty(tenScene) || danhSach == null) return ketQua;
        foreach (var m in danhSach)
            if (m != null && m.tenScene == tenScene) ketQua.Add(m);
        return ketQua;
    }

    public Moc TimTheoMa(string maMoc)
    {
        if (string.IsNullOrEmpty(maMoc) || danhSach == null) return null;
        // Linear scan. If codes are duplicated, the first marker in the list wins.
        foreach (var m in danhSach)
            if (m != null && m.maMoc == maMoc) return m;
        return null;
    }

    /// <summary>Tên các scene có ít nhất một mốc, không trùng.</summary>
    public List<string> CacSceneCoMoc()
    {
        var ds = new List<string>();
        if (danhSach == null) return ds;
        foreach (var m in danhSach)
        {
            if (m == null || string.IsNullOrEmpty(m.tenScene)) continue;
            // Keeps the order in which each scene first appears. The Contains check makes this
            // quadratic in the number of scenes.
            if (!ds.Contains(m.tenScene)) ds.Add(m.tenScene);
        }
        return ds;
    }
}
