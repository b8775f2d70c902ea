/// <summary>
/// Dig messages: a point with id, scene name, x and y and a dug flag; a single dig result; and a
/// state holding durability, a point array, counters and a note.
/// </summary>
public struct DigPointMsg
{
    public string maMoc;
    public string tenScene;
    public float x;
    public float y;
    public bool daDao;
}

public struct DigResultMsg
{
    public int ketCuc;
    public string tenVatPham;
    public int bacThe;
    public string maMocVuaDao;
    public bool diemBiNguoi;
    public string ghiChu;
}

public struct DigStateMsg
{
    public bool coMayDao;
    public int doBenConLai;
    public int doBenToiDa;
    public DigPointMsg[] diem;
    public int doiBanDo;
    public int demKhongRaThe;
    public int nguongBaoDam;
    public string ghiChu;
}
