/*
 * Data for one light animal; its five bools are saved as one flag byte.
 */
using UnityEngine;

public class VatNuoiNhe
{
    public int id;
    public short ngaySong;
    public bool lon;
    public bool vuotVe;
    public bool an;
    public bool coSanPham;
    public bool cui;
    public byte luotCon;
    public string vatPham = "";
}
