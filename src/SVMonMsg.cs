// Một món đồ gửi qua mạng, kèm các viên đá đã cắm.
public struct SVMonMsg
{
    public string ma;
    public byte bac;
    public int soLuong;
    public int maRieng;
    public SVDaMsg[] da;
    public float luyen;

    /// <summary>
    /// Builds the sent form of an item; the stone array has one entry per daCam slot after
    /// ChuanHoaO, so slot positions are kept.
    /// </summary>
    public static SVMonMsg Tu(SVVatPham v)
    {
        // A null item gives an empty ma, which Rong reports as empty.
        if (v == null) return new SVMonMsg { ma = "" };
        v.ChuanHoaO();
        SVDaMsg[] da = new SVDaMsg[v.daCam.Length];
        for (int i = 0; i < da.Length; i++)
        {
            SVVatPham d = v.daCam[i];
            // Empty slots become entries with empty ma, not gaps.
            da[i] = d == null
                ? new SVDaMsg { ma = "" }
                : new SVDaMsg { ma = d.ma, bac = (byte)d.bac, maRieng = d.maRieng };
        }
        return new SVMonMsg { ma = v.ma, bac = (byte)v.bac, soLuong = v.soLuong, maRieng = v.maRieng, da = da, luyen = v.luyen };
    }

    public bool Rong => string.IsNullOrEmpty(ma);
}
