using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Danh mục đồ trang trí: ảnh 2D bán trong Shop Ruby, đặt lên đất kỷ niệm. Mỗi món CÓ MÃ CỐ ĐỊNH (id) —
/// kho người chơi và ô đã đặt trên đất đều lưu mã, đổi/xoá mã là làm hỏng nhà của người
/// ta. Thêm món mới: dùng mã mới, ĐỪNG dùng lại mã cũ.
/// </summary>
[System.Serializable]
public class DoTrangTri
{
    [Tooltip("Mã CỐ ĐỊNH (1..32000). Lưu trong kho người chơi và trên mảnh đất — ĐỪNG đổi.")]
    public int id;
    public string ten = "";
    [Tooltip("Nhóm hiện thành thẻ trong Shop Ruby (Nhà, Cây, Đồ phố...).")]
    public string nhom = "";
    [Tooltip("Ảnh hiện trong shop (và dùng để vẽ nếu không có prefab).")]
    public Sprite anh;
    [Tooltip("Prefab hình (không bắt buộc) — có thì đặt nguyên prefab lên đất: giữ hoạt ảnh lửa, đuốc, đèn... Chỉ để làm cảnh, mọi NetworkObject trong prefab bị bỏ qua.")]
    public GameObject prefab;
    [Tooltip("Chiếm bao nhiêu ô ngang × dọc (góc dưới-trái là ô đặt).")]
    [Min(1)] public int rong = 1;
    [Min(1)] public int cao = 1;
    [Min(1)] public int giaRuby = 100;
    [Tooltip("Số lượng bán tối đa cho cả server. 0 = không giới hạn.")]
    [Min(0)] public int gioiHan;
    [Tooltip("Người chơi không đi xuyên qua được.")]
    public bool coVaCham = true;
    [Tooltip("Nằm sát mặt đất (thảm cỏ, vũng hoa...): luôn vẽ DƯỚI chân người, không che ai.")]
    public bool phang;
    [Tooltip("Ẩn khỏi shop (đồ ngừng bán) — người đã có vẫn đặt được.")]
    public bool ngungBan;
}

[CreateAssetMenu(fileName = "DanhMucDoTrangTri", menuName = "NongTrai/Đất Kỷ Niệm/Danh Mục Đồ Trang Trí")]
public class DanhMucDoTrangTri : ScriptableObject
{
    public List<DoTrangTri> doVat = new List<DoTrangTri>();

    [System.NonSerialized] private Dictionary<int, DoTrangTri> theoMa;

    public DoTrangTri Tim(int id)
    {
        // The lookup is built once on first call. It is rebuilt only after OnValidate clears it.
        if (theoMa == null)
        {
            theoMa = new Dictionary<int, DoTrangTri>();
            foreach (DoTrangTri d in doVat)
                if (d != null && d.id > 0 && !theoMa.ContainsKey(d.id)) theoMa[d.id] = d;
        }
        theoMa.TryGetValue(id, out DoTrangTri tra);
        return tra;
    }

    private static DanhMucDoTrangTri cache;
    private static bool daTim;

    public static DanhMucDoTrangTri Lay()
    {
        if (!daTim)
        {
            // The result is cached after the first attempt, including null when no asset is at
            // this Resources path.
            cache = Resources.Load<DanhMucDoTrangTri>("DatKyNiem/DanhMucDoTrangTri");
            daTim = true;
        }
        return cache;
    }

    private void OnValidate() { theoMa = null; }
}
