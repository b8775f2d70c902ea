using FishNet.Broadcast;
using UnityEngine;

/// <summary>
/// Byte-backed with explicit numbers, so values must stay within 0–255 and existing numbers must
/// not change.
/// </summary>
public enum HanhDongVui : byte
{

    ThaLike = 0,
    HoanHo = 1,


    BanTim = 2,
    BongBay = 3,
    TungHoa = 4,
    PhaoGiay = 5,
    PhaoHoa = 6,
    SaoBang = 7,


    VuongMien = 8,
    CaChua = 9,
    Trung = 10,
    DoiNuoc = 11,
    BomThoi = 12,
    BanhKem = 13,
    MayMua = 14,
    SetDanh = 15,
    HoaNo = 16,


    BongBongXaPhong = 17,
    DenLong = 18,
    BanTayMeo = 19,
    CaVoiMay = 20,
    Pinata = 21,

    Hoa = 22        // tặng hoa (sự kiện Hoa): chỉ có hiệu ứng, không nằm trong bảng hành động
}
