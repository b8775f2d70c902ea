using FishNet.Broadcast;
using UnityEngine;

public static class TcLoaiTin
{
    public const int MOI = 0;
    public const int NOI_BAT = 1;
    public const int THEO_DOI = 2;
    public const int HO_SO = 3;
    public const int CAU_DO = 4;
    public const int SU_KIEN = 5;
    public const int BAO_CAO = 6;
}

public static class TcLoaiBai 
{ 
    public const byte THUONG = 0;
    public const byte CAU_DO = 1;
    public const byte SU_KIEN = 2;
    public const byte DANG_LAI = 3;
}
