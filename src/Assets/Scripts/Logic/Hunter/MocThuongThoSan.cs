using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Một MỐC trong bảng BXH Thợ Săn Ban Đêm: hạng [hangTu..hangDen] được nhận quà này.
///
/// KHÔNG trả Linh Hồn thẳng — xem ghi chú đầu NightHunterLeaderboard.cs.
/// Đồ của Thợ Săn có hạn dùng nên thưởng cũng là đồ có hạn.
/// </summary>
[Serializable]
public class MocThuongThoSan
{
    [Label("Tên mốc (chỉ để dễ nhìn)")]
    public string tenMoc = "";

    [Label("Từ hạng")]
    [Min(1)]
    public int hangTu = 1;

    /// <summary>
    /// No minimum is enforced here. If this is below hangTu, the tier matches no rank at all.
    /// </summary>
    [Label("Đến hạng")]
    public int hangDen = 1;

    /// <summary>
    /// Only values above 0 are paid.
    /// </summary>
    [Label("Vàng")]
    public int xu;

    [Label("Vật phẩm kèm theo")]
    public List<QuaVatPhamThoSan> vatPham = new List<QuaVatPhamThoSan>();

    [Tooltip("Danh hiệu trao kèm. Để trống nếu mốc này không có.")]
    [Label("Danh hiệu")]
    public ItemData danhHieu;

    /// <summary>
    /// The title is granted only when danhHieu is set and this is above 0.
    /// </summary>
    [Tooltip("Dùng được bao nhiêu NGÀY GAME (1 ngày game = 6 giờ thật). 0 = không trao.")]
    [Label("Số ngày game")]
    [Min(0)]
    public int soNgayDanhHieu;
}

[Serializable]
public class QuaVatPhamThoSan
{
    [Label("Vật phẩm")]
    public ItemData item;

    /// <summary>
    /// Entries with a missing item or a count of 0 or less are skipped when prizes go out.
    /// </summary>
    [Label("Số lượng")]
    [Min(1)]
    public int soLuong = 1;
}
