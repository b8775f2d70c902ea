/// <summary>Tình trạng một nhiệm vụ chính như dấu trên đầu NPC và bảng Nhiệm Vụ hiện (NhiemVuChinhUI.TinhTrang).</summary>
public static class NpcQuestIcon
{
    public const int CHUA_MO = 0, DANG_LAM = 1, DA_XONG = 2;
}
