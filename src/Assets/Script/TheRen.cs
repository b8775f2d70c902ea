using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Thẻ Thợ Rèn dùng khi cường hoá trang bị (PlayerStats.CmdUpgradeEquipment):
///  - Bảo Hiểm: đập Hụt thì chỉ số không tụt (chỉ tiêu khi Hụt; không dùng chung với kim cương).
///  - Hoàn Nguyên: đập Hụt thì không mất phí lẫn nguyên liệu (chỉ tiêu khi Hụt).
///  - May Mắn +5/+10/+15%: cộng tỉ lệ thành công (tiêu mỗi lần đập).
///  - Chúc Phúc: thành công thì mức tăng chỉ số ×2 (tiêu mỗi lần đập).
/// Thẻ là ItemData có loaiTheRen khác KhongPhai.
/// </summary>
public static class TheRen
{
    private static Dictionary<LoaiTheRen, ItemData> theoLoai;

    public static LoaiTheRen TuMa(int ma)
        => System.Enum.IsDefined(typeof(LoaiTheRen), ma) ? (LoaiTheRen)ma : LoaiTheRen.KhongPhai;

    /// <summary>ItemData của loại thẻ (null nếu server không có dữ liệu).</summary>
    public static ItemData Item(LoaiTheRen loai)
    {
        if (theoLoai == null)
        {
            theoLoai = new Dictionary<LoaiTheRen, ItemData>();
            foreach (string thuMuc in ItemData.THU_MUC_VAT_PHAM)
                foreach (ItemData it in Resources.LoadAll<ItemData>(thuMuc))
                    if (it != null && it.LaTheRen() && !theoLoai.ContainsKey(it.loaiTheRen)) theoLoai[it.loaiTheRen] = it;
        }
        return theoLoai.TryGetValue(loai, out ItemData kq) ? kq : null;
    }

    /// <summary>Tên file gợi ý của thẻ (để báo lỗi khi thiếu dữ liệu).</summary>
    public static string TenFile(LoaiTheRen loai) => "TheRen_" + loai;

    public static string TenHien(LoaiTheRen loai)
    {
        switch (loai)
        {
            case LoaiTheRen.BaoHiem: return "Thẻ Bảo Hiểm";
            case LoaiTheRen.HoanNguyen: return "Thẻ Hoàn Nguyên";
            case LoaiTheRen.TiLe5: return "Thẻ May Mắn +5%";
            case LoaiTheRen.TiLe10: return "Thẻ May Mắn +10%";
            case LoaiTheRen.TiLe15: return "Thẻ May Mắn +15%";
            case LoaiTheRen.ChiSoGapDoi: return "Thẻ Chúc Phúc";
            default: return "";
        }
    }

    /// <summary>Phần trăm tỉ lệ thành công cộng thêm.</summary>
    public static float CongTiLe(LoaiTheRen loai)
        => loai == LoaiTheRen.TiLe5 ? 5f : loai == LoaiTheRen.TiLe10 ? 10f : loai == LoaiTheRen.TiLe15 ? 15f : 0f;

    /// <summary>Lần đập này có tiêu thẻ không.</summary>
    public static bool CoTieu(LoaiTheRen loai, bool thanhCong)
    {
        if (loai == LoaiTheRen.KhongPhai) return false;
        if (loai == LoaiTheRen.BaoHiem || loai == LoaiTheRen.HoanNguyen) return !thanhCong;
        return true;
    }

    /// <summary>Dòng báo thêm về tác dụng của thẻ.</summary>
    public static string LoiBao(LoaiTheRen loai, bool thanhCong)
    {
        if (loai == LoaiTheRen.BaoHiem && !thanhCong) return "\n<color=#7FFFD4>Thẻ Bảo Hiểm đã giữ chỉ số không tụt.</color>";
        if (loai == LoaiTheRen.HoanNguyen && !thanhCong) return "\n<color=#7FFFD4>Thẻ Hoàn Nguyên đã hoàn lại phí và nguyên liệu.</color>";
        if (loai == LoaiTheRen.ChiSoGapDoi && thanhCong) return "\n<color=#FFD24A>Thẻ Chúc Phúc: chỉ số tăng gấp đôi!</color>";
        if (CongTiLe(loai) > 0f) return $"\n<color=#FFD24A>{TenHien(loai)} đã được dùng.</color>";
        return "";
    }
}
