using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// One paintable tile. Its id is what each plot cell stores, so it must stay unique and unchanged.
/// </summary>
[System.Serializable]
public class GachXay
{
    [Tooltip("Mã CỐ ĐỊNH lưu trong dữ liệu mảnh đất (1..65535). ĐỪNG đổi mã của viên đã có người lát.")]
    public int id;
    public string ten = "";
    public TileBase tile;
    [Tooltip("Ảnh hiện trong bảng chọn gạch. Để trống thì tự lấy từ tile.")]
    public Sprite anhBang;
    [Tooltip("Cấp nhân vật tối thiểu để lát viên này.")]
    [Min(0)] public int capMo;
    [Min(0)] public int giaXu = 50;
    [Tooltip("0 Nền · 1 Mặt sàn · 2 Trang trí phẳng · 3 Vật cản (có va chạm)")]
    [Range(0, 3)]
    public int lop = 1;
}

/// <summary>
/// Danh mục gạch người chơi được lát trên Đất Kỷ Niệm, cùng các ô nền tự vẽ. Tạo bằng menu
/// Assets ▸ NongTrai ▸ Đất Kỷ Niệm ▸ Danh Mục Xây và đặt ở Resources/DatKyNiem/DanhMucXay.
/// Mã gạch được lưu trong từng ô đất — đừng đổi mã của viên đã có.
/// </summary>
[CreateAssetMenu(fileName = "DanhMucXay", menuName = "NongTrai/Đất Kỷ Niệm/Danh Mục Xây")]
public class DanhMucXay : ScriptableObject
{
    [Header("Ô nền tự vẽ")]
    [Tooltip("Cỏ mặc định của mọi ô (nền đất).")]
    public TileBase oCo;
    [Tooltip("Đường chung 2 ô quanh mỗi mảnh.")]
    public TileBase oDuong;
    [Tooltip("Ô thuộc miếng CHƯA mở của mảnh có chủ. Để trống thì dùng cỏ.")]
    public TileBase oChuaMo;
    [Tooltip("Đất đã cuốc (ô trồng).")]
    public TileBase oDatCuoc;
    [Tooltip("Đất cuốc đã tưới (ô trồng ướt). Để trống thì dùng đất cuốc.")]
    public TileBase oDatUot;

    [Header("Đồng cỏ hoang (mảnh chưa ai mua)")]
    [Tooltip("Hoa dại, bụi cỏ, đá nhỏ... rải ngẫu nhiên lên mảnh chưa bán (không va chạm).")]
    public List<TileBase> oHoang = new List<TileBase>();
    [Range(0f, 0.3f)]
    public float matDoHoang = 0.06f;

    [Header("Gạch người chơi lát")]
    public List<GachXay> gach = new List<GachXay>();

    [System.NonSerialized] private Dictionary<int, GachXay> theoMa;

    public GachXay Tim(int id)
    {
        // The lookup is built lazily from gach. Changing gach at runtime without clearing theoMa
        // leaves it stale.
        if (theoMa == null)
        {
            theoMa = new Dictionary<int, GachXay>();
            foreach (GachXay g in gach)
                if (g != null && g.id > 0 && !theoMa.ContainsKey(g.id)) theoMa[g.id] = g;
        }
        theoMa.TryGetValue(id, out GachXay tra);
        return tra;
    }

    private static DanhMucXay cache;
    private static bool daTim;

    public static DanhMucXay Lay()
    {
        if (!daTim)
        {
            // The asset is loaded once from this Resources path. A null result is also kept, so a
            // missing asset stays null until reload.
            cache = Resources.Load<DanhMucXay>("DatKyNiem/DanhMucXay");
            daTim = true;
        }
        return cache;
    }

    /// <summary>
    /// Editing the asset in the inspector drops the lookup so the next Tim rebuilds it.
    /// </summary>
    private void OnValidate() { theoMa = null; }
}
