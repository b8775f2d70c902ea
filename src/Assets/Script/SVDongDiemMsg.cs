/// <summary>
/// Scoreboard row: name, counters, rank, alive flag, skill, and weapon with byte tier.
/// </summary>
public struct SVDongDiemMsg
{
    public string ten;
    public int diem;
    public int soLanHa;
    public int hang;
    public bool conSong;


    public string tuyetKy;
    public string vuKhi;
    public byte bacVuKhi;
}
