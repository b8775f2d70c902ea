using System;

/// <summary>
/// Bảng thuốc buff: vật phẩm thuốc là ItemData có buffDuration > 0 và tên file "Thuoc_&lt;LoaiThuoc&gt;"
/// (vd "Thuoc_KinhNghiem"). Độ mạnh mỗi loại theo đúng đơn vị nơi dùng:
/// HoiMau/GiaBan/KinhNghiem là tỉ lệ (0.1 = 10%), MauToiDa là máu cộng thẳng, MayMan/MuaMang là điểm phần trăm.
/// </summary>
public static class ThuocBuff
{
    const string TIEN_TO = "Thuoc_";

    public static LoaiThuoc LoaiCua(ItemData mon)
    {
        if (mon == null || mon.buffDuration <= 0f || string.IsNullOrEmpty(mon.name) || !mon.name.StartsWith(TIEN_TO, StringComparison.Ordinal))
            return LoaiThuoc.Khong;
        return Enum.TryParse(mon.name.Substring(TIEN_TO.Length), out LoaiThuoc loai) ? loai : LoaiThuoc.Khong;
    }

    public static float DoManh(LoaiThuoc loai)
    {
        switch (loai)
        {
            case LoaiThuoc.HoiMau: return 0.05f;
            case LoaiThuoc.GiaBan: return 0.1f;
            case LoaiThuoc.MauToiDa: return 50f;
            case LoaiThuoc.MayMan: return 5f;
            case LoaiThuoc.KinhNghiem: return 0.1f;
            case LoaiThuoc.MuaMang: return 10f;
            default: return 0f;
        }
    }

    public static string MoTa(LoaiThuoc loai)
    {
        switch (loai)
        {
            case LoaiThuoc.HoiMau: return $"hồi {DoManh(loai) * 100f:0.#}% máu mỗi giờ";
            case LoaiThuoc.GiaBan: return $"+{DoManh(loai) * 100f:0.#}% giá bán";
            case LoaiThuoc.MauToiDa: return $"+{DoManh(loai):0} máu tối đa";
            case LoaiThuoc.MayMan: return $"+{DoManh(loai):0.#}% may mắn";
            case LoaiThuoc.KinhNghiem: return $"+{DoManh(loai) * 100f:0.#}% kinh nghiệm";
            case LoaiThuoc.MuaMang: return $"+{DoManh(loai):0.#}% cơ hội được mùa";
            default: return "";
        }
    }
}
