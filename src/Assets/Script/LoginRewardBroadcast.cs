/*
 * Login reward calendar: per-day slots with name, icon file, kind and claimed flag, plus an open
 * flag, the next milestone and the month.
 */
using FishNet.Broadcast;

public struct LoginRewardSlotMsg
{

    public int ngay;

    public string tenMon;

    public string tenFileIcon;

    public int loai;

    public bool daNhan;
}

public struct LoginRewardStateMsg
{

    public bool dangMo;

    public int mocKeTiep;

    public bool nhanDuocNgay;

    public string thang;

    public LoginRewardSlotMsg[] cacNgay;
}
