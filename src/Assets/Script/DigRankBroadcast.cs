/// <summary>
/// Dig leaderboard rows and a message carrying the viewer's rank and value, timing fields, and gold
/// and diamond reward arrays.
/// </summary>
public struct DigRankRow
{
    public int hang;

    public string ten;

    public long giaTri;

    public int soThe;

    public string theQuy;

    public bool laMinh;
}

public struct DigRankMsg
{

    public DigRankRow[] dong;

    public int hangCuaMinh;

    public long giaTriCuaMinh;

    public int thangGame;

    public int soQuaCho;

    public float giayConLai;

    public int[] thuongVang;
    public int[] thuongKimCuong;
}
