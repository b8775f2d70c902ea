/*
 * Page message for card prices: a row array plus the page index and total page count; each row
 * describes one card.
 */
using FishNet.Broadcast;

public struct CardPricePageMsg
{

    public CardPriceRow[] dong;

    public int trang;

    public int tongSoTrang;
}

public struct CardPriceRow
{
    public string maThe;
    public string tenThe;

    public int bac;

    public int daPhat;
    public int hanNgach;
    public long giaThuMua;

    public int minhDangCo;
}
