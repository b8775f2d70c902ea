/*
 * Holds a job enum with explicit integer values and two messages: a named item with a count, and a
 * clone snapshot with a presence flag, health, stored gold, diamonds and XP, timing fields and an
 * item array.
 */
using FishNet.Broadcast;

public enum CloneJob
{

    Ranh = 0,


    NhatDoRoi = 1,


    ThuHoachNongTrai = 2,


    CauCa = 3,


    DaoKhoBau = 5,


    SanRuong = 6,


    DaoMo = 7,


    DatRua = 8,


    ThuLinhHon = 9,


    SanBossMuaDong = 10
}

public struct CloneSlotMsg
{
    public string tenMon;

    public int soLuong;
}

public struct CloneStateMsg
{

    public bool coPhanThan;

    public int nghe;

    public float mau;
    public float mauToiDa;

    public long khoVang;
    public long khoKimCuong;
    public long khoXp;

    public long tongGioLam;

    public int gioiHanRua;

    public int nhipPhut;

    public int doBenMayDao;

    public int tranHoiMau;

    public CloneSlotMsg[] kho;
}
