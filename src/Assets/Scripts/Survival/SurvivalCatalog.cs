using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Danh mục món đồ Sương Quên. Mỗi món là một asset SVMonAsset trong Resources/SurvivalMon,
/// đọc một lần rồi tra theo mã; chia sẵn theo loại để bốc đồ rơi.
/// </summary>
public static class SurvivalCatalog
{
    public const string THU_MUC = "SurvivalMon";

    private static Dictionary<string, SVMonAsset> bang;
    private static readonly Dictionary<SVLoai, List<SVMon>> theoLoai = new Dictionary<SVLoai, List<SVMon>>();

    private static void Dung()
    {
        if (bang != null) return;
        bang = new Dictionary<string, SVMonAsset>();
        foreach (SVLoai l in System.Enum.GetValues(typeof(SVLoai))) theoLoai[l] = new List<SVMon>();
        foreach (var a in Resources.LoadAll<SVMonAsset>(THU_MUC))
        {
            if (a == null || !a.HopLe || bang.ContainsKey(a.mon.ma)) continue;
            bang[a.mon.ma] = a;
            theoLoai[a.mon.loai].Add(a.mon);
        }
    }

    public static SVMon Tra(string ma)
    {
        Dung();
        return !string.IsNullOrEmpty(ma) && bang.TryGetValue(ma, out var a) ? a.mon : null;
    }

    /// Ảnh kéo thẳng vào asset của món; null thì tìm theo tên icon.
    public static Sprite AnhCuaMon(string ma)
    {
        Dung();
        return !string.IsNullOrEmpty(ma) && bang.TryGetValue(ma, out var a) ? a.anh : null;
    }

    public static List<SVMon> VuKhi() { Dung(); return theoLoai[SVLoai.VuKhi]; }
    public static List<SVMon> KyNang() { Dung(); return theoLoai[SVLoai.KyNang]; }
    public static List<SVMon> Giap() { Dung(); return theoLoai[SVLoai.Giap]; }
    public static List<SVMon> DaChiSo() { Dung(); return theoLoai[SVLoai.DaChiSo]; }
    public static List<SVMon> DaBienHoa() { Dung(); return theoLoai[SVLoai.DaBienHoa]; }
    public static List<SVMon> TieuHao() { Dung(); return theoLoai[SVLoai.TieuHao]; }

    /// Bốc ngẫu nhiên một món trong nhóm.
    public static SVMon Boc(List<SVMon> nhom)
    {
        if (nhom == null || nhom.Count == 0) return null;
        return nhom[Random.Range(0, nhom.Count)];
    }

    public static SVVatPham Tao(string ma, SVBac bac) => Tao(Tra(ma), bac);

    /// Tạo một món cụ thể. Không thấp hơn bậc tối thiểu; đá biến hoá luôn là Cổ, đá chỉ số không có bậc Khá.
    public static SVVatPham Tao(SVMon mon, SVBac bac)
    {
        if (mon == null) return null;
        if (bac < mon.bacToiThieu) bac = mon.bacToiThieu;
        if (bac > SVBac.Co) bac = SVBac.Co;
        if (mon.loai == SVLoai.DaBienHoa) bac = SVBac.Co;
        else if (mon.loai == SVLoai.DaChiSo && bac == SVBac.Kha) bac = SVBac.Thuong;
        var v = new SVVatPham { ma = mon.ma, bac = bac };
        v.ChuanHoaO();
        return v;
    }
}
