/*
 * Serializable classes that nest into one save record: DigSaveData holds counters plus DigDiem and
 * DigQuaCho lists, and each DigQuaCho holds its own DigVatPhamCho list.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class DigSaveData
{
    public bool coMayDao;
    public int doBenConLai;
    public int doiBanDo;
    public int demKhongRaThe;
    public List<DigDiem> diem = new List<DigDiem>();
    public List<DigQuaCho> quaCho = new List<DigQuaCho>();
}
[Serializable]
public class DigQuaCho
{
    public string lyDo;
    public int vang, kimCuong;
    public List<DigVatPhamCho> vatPham = new List<DigVatPhamCho>();
}
[Serializable]
public class DigVatPhamCho
{
    public string tenVatPham;
    /// <summary>
    /// An entry created without a count defaults to 1.
    /// </summary>
    public int soLuong = 1;
}
[Serializable]
public class DigDiem
{
    public string maMoc;
    public string tenScene;
    public bool daDao;
}
