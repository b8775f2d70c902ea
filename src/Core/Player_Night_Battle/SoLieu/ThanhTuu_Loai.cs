/*
 * Serializable data for one achievement kind: its group, name, description, five ascending
 * thresholds and five matching reward bundles of coins, diamonds and item stacks. Its helpers read
 * a tier, threshold or bundle by index, and never throw on a missing array or an out-of-range
 * index.
 */
using System;
using UnityEngine;

[Serializable]
public class QuaVatPham
{
    public ItemData item;
    [Min(1)] public int soLuong = 1;
}

[Serializable]
public class QuaBacThanhTuu
{
    [Min(0)] public int xu;
    [Min(0)] public int kimCuong;

    public System.Collections.Generic.List<QuaVatPham> vatPham = new System.Collections.Generic.List<QuaVatPham>();
}

[Serializable]
public class ThanhTuuDinhNghia
{
    public LoaiThanhTuu loai;
    public NhomThanhTuu nhom;
    public string ten;
    [TextArea(1, 3)] public string moTa;

    /// <summary>5 mốc tăng dần: Đồng · Bạc · Vàng · Bạch Kim · Kim Cương.</summary>
    [Tooltip("5 mốc tăng dần: Đồng · Bạc · Vàng · Bạch Kim · Kim Cương.")]
    public long[] moc = new long[5];

    /// <summary>5 gói quà, đúng thứ tự 5 mốc bên trên.</summary>
    [Tooltip("5 gói quà, đúng thứ tự 5 mốc bên trên.")]
    public QuaBacThanhTuu[] qua = new QuaBacThanhTuu[5];

    /// <summary>
    /// Walks the thresholds in order and stops at the first one that is zero or less or not yet
    /// reached, so tiers only count when they are consecutive; with moc {10, 50, 0, …}, dem 60
    /// gives 2 and dem 5 gives 0.
    /// </summary>
    public int BacDat(long dem)
    {
        int bac = 0;
        if (moc == null) return 0;
        for (int i = 0; i < moc.Length && i < 5; i++)
        {
            if (moc[i] <= 0) break;
            if (dem >= moc[i]) bac = i + 1;
            else break;
        }
        return bac;
    }
    public long Moc(int bac) => moc != null && bac >= 0 && bac < moc.Length ? moc[bac] : 0;
    public QuaBacThanhTuu Qua(int bac) => qua != null && bac >= 0 && bac < qua.Length ? qua[bac] : null;
}
