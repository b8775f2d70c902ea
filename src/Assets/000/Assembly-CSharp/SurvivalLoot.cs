using System.Collections.Generic;

/// <summary>
/// Bốc đồ rơi của vòng sinh tồn từ từng nguồn: rương gỗ, rương sắt, két cổ,
/// quái, trùm và thùng tiếp tế.
/// </summary>
public static class SurvivalLoot
{
    /// <summary>Mở một nguồn ra thì ra mấy món?</summary>
    static int SoMon(SVNguon n)
    {
        switch (n)
        {
            case SVNguon.RuongGo:   return 2;
            case SVNguon.RuongSat:  return 2;
            case SVNguon.KetCo:     return 2;
            case SVNguon.Quai:      return 1;
            case SVNguon.Trum:      return 2;
            case SVNguon.TiepTe:    return 2;
            default:                return 1;
        }
    }

    /// <summary>Sàn hiếm của từng nguồn.</summary>
    static SVBac BacSan(SVNguon n)
    {
        switch (n)
        {
            case SVNguon.RuongSat: return SVBac.Kha;
            case SVNguon.KetCo:    return SVBac.Hiem;
            case SVNguon.Trum:     return SVBac.Hiem;
            case SVNguon.TiepTe:   return SVBac.Co;
            default:               return SVBac.Thuong;
        }
    }

    /// <summary>
    /// Những nguồn chắc chắn có một viên Đá Biến Hoá.
    /// </summary>
    static bool ChacCoDaBienHoa(SVNguon n)
    {
        switch (n)
        {
            case SVNguon.KetCo:
            case SVNguon.Trum:
            case SVNguon.TiepTe:  return true;
        }
        return false;
    }

    /// <param name="laRuongDauTien">Rương đầu tiên: chắc có một vũ khí.</param>
    /// <param name="lenBac">Nâng mọi món không phải tiêu hao lên một bậc.</param>
    public static List<SVVatPham> Boc(SVNguon nguon, bool laRuongDauTien = false, bool lenBac = false)
    {
        // The base roll comes first. The bonus skill book and the tier raise are applied on top of
        // it.
        var ra = BocGoc(nguon, laRuongDauTien);

        // Thùng tiếp tế và trùm có cơ hội ra thêm một bí kíp.
        float ruiRo = nguon == SVNguon.TiepTe ? 0.50f
                    : nguon == SVNguon.Trum   ? 0.25f
                    :                           0f;
        // The chance of an extra skill book is 50% for a supply crate, 25% for a boss and zero for
        // every other source.
        if (ruiRo > 0f && UnityEngine.Random.value < ruiRo)
        {
            SVVatPham vp = SurvivalCatalog.Tao("th_bikip", SVBac.Co);
            if (vp != null) ra.Add(vp);
        }

        if (lenBac)
        {
            foreach (var vp in ra)
            {
                SVMon goc = vp.Goc();
                // Raising stops below Co, so an item already at Co stays there, including the
                // bonus book. Consumables are never raised. ChuanHoaO runs after each change of
                // tier.
                if (goc != null && vp.bac < SVBac.Co && goc.loai != SVLoai.TieuHao)
                {
                    vp.bac = (SVBac)((int)vp.bac + 1);
                    vp.ChuanHoaO();
                }
            }
        }

        return ra;
    }

    static List<SVVatPham> BocGoc(SVNguon nguon, bool laRuongDauTien)
    {
        var ra = new List<SVVatPham>();
        int soMon = SoMon(nguon);
        var san = BacSan(nguon);

        // The guaranteed stone uses up one slot even if no stone could be drawn. Example: KetCo
        // has 2 slots, so it gets the stone plus 1 roll.
        if (ChacCoDaBienHoa(nguon))
        {
            SVMon dbh = SurvivalCatalog.Boc(SurvivalCatalog.DaBienHoa());
            if (dbh != null) ra.Add(SurvivalCatalog.Tao(dbh, SVBac.Co));
            soMon--;
        }

        // The first-chest weapon also uses up a slot. A supply crate that is also a first chest
        // spends both of its slots on the stone and the weapon.
        if (laRuongDauTien && soMon > 0)
        {
            SVMon vk = SurvivalCatalog.Boc(SurvivalCatalog.VuKhi());
            if (vk != null) ra.Add(SurvivalCatalog.Tao(vk, SurvivalConfig.BocBac(san)));
            soMon--;
        }

        for (int i = 0; i < soMon; i++)
        {
            var vp = BocMotMon(nguon, san);
            if (vp != null) ra.Add(vp);
        }

        // Không có món nào dùng được ngoài đồ tiêu hao thì thêm một vũ khí.
        if (nguon != SVNguon.Quai && !CoMonDungDuoc(ra))
        {
            SVMon vk = SurvivalCatalog.Boc(SurvivalCatalog.VuKhi());
            if (vk != null) ra.Add(SurvivalCatalog.Tao(vk, SurvivalConfig.BocBac(san)));
        }

        return ra;
    }

    static bool CoMonDungDuoc(List<SVVatPham> ds)
    {
        foreach (var vp in ds)
        {
            SVMon m = vp.Goc();
            if (m != null && m.loai != SVLoai.TieuHao) return true;
        }
        return false;
    }

    /// <summary>
    /// Bốc một món. Quái tách hẳn ra vì quái chỉ rơi đá chỉ số hoặc đồ tiêu hao.
    /// </summary>
    static SVVatPham BocMotMon(SVNguon nguon, SVBac san)
    {
        if (nguon == SVNguon.Quai)
        {
            // A monster drop is 65% a stat stone and 35% a consumable.
            var nhom = UnityEngine.Random.value < 0.65f
                ? SurvivalCatalog.DaChiSo()
                : SurvivalCatalog.TieuHao();
            SVMon m = SurvivalCatalog.Boc(nhom);
            // An item not flagged roiTuRuongThuong gives nothing. The slot is lost, not rerolled.
            if (m == null || !m.roiTuRuongThuong) return null;
            return SurvivalCatalog.Tao(DenSoiNeuSuongDay(m), SurvivalConfig.BocBac(san));
        }

        float r = UnityEngine.Random.value;
        List<SVMon> nhomMon;
        // The group shares are: weapon 30%, skill 15%, armor 15%, stat stone 25%, consumable 15%.
        if      (r < 0.30f) nhomMon = SurvivalCatalog.VuKhi();
        else if (r < 0.45f) nhomMon = SurvivalCatalog.KyNang();
        else if (r < 0.60f) nhomMon = SurvivalCatalog.Giap();
        else if (r < 0.85f) nhomMon = SurvivalCatalog.DaChiSo();
        else                nhomMon = SurvivalCatalog.TieuHao();

        SVMon mon = SurvivalCatalog.Boc(nhomMon);
        if (mon == null) return null;
        if (!mon.roiTuRuongThuong) return null;

        mon = DenSoiNeuSuongDay(mon);
        return SurvivalCatalog.Tao(mon, SurvivalConfig.BocBac(san));
    }

    /// <summary>
    /// Trong biến cố Sương Dày, đồ tiêu hao có 40% cơ hội thành Đèn Soi.
    /// </summary>
    static SVMon DenSoiNeuSuongDay(SVMon m)
    {
        if (m == null || m.loai != SVLoai.TieuHao) return m;

        var bo = SurvivalMatchManager.Instance;
        if (bo == null || bo.BienCo != SVBienCo.SuongDay) return m;
        // Only a roll below 0.4 swaps the item, so 40% of consumables become the lamp.
        if (UnityEngine.Random.value >= 0.4f) return m;

        var densoi = SurvivalCatalog.Tra("th_densoi");
        return densoi != null ? densoi : m;
    }

    /// <summary>
    /// Hai món có ghép được với nhau không: cùng mã, cùng bậc, bậc chưa phải
    /// Co và không phải Đá Biến Hoá.
    /// </summary>
    public static bool GhepDuoc(SVVatPham a, SVVatPham b)
    {
        // An item can never be merged with itself.
        if (a == null || b == null || ReferenceEquals(a, b)) return false;
        if (a.ma != b.ma || a.bac != b.bac)                  return false;
        if (a.bac == SVBac.Co)                               return false;

        SVMon m = a.Goc();
        if (m == null) return false;
        if (m.loai == SVLoai.DaBienHoa)                      return false;

        return true;
    }

    public static int SoLuongCanGhep(SVVatPham v)
    {
        SVMon m = v != null ? v.Goc() : null;
        if (m == null)                     return 2;
        // Stat stones need three copies to merge. Every other kind needs two, and so does an item
        // with no definition.
        if (m.loai == SVLoai.DaChiSo)      return 3;
        return 2;
    }
}
