using System;
using UnityEngine;

/// <summary>
/// NightShopState — Trạng thái cửa hàng Săn Bản Đêm của một người chơi.
/// </summary>
[Serializable]
public class NightShopState
{
    /// <summary>
    /// The fields are public so Unity's serializer picks them up, since it skips properties.
    /// </summary>
    public long souls;          // Số dư linh hồn hiện có
    public int[] upgrades;      // Tier đang có của từng loại (0 nếu chưa mua)
    public int unitPrice;       // Giá 1 linh hồn tại thời điểm này
    public int basePrice;       // Giá sàn 1 hồn (tùy theo Cấp Thợ Săn)
    public long earnedToday;    // Số hồn kiếm được hôm nay
    public int oilPrice;        // Giá 1 bình dầu đèn đang bày bán
    public float oilPercent;    // Mức dầu đang có trong lồng đèn (0-100)
    public bool inHuntMap;      // Đang đứng trong bản đồ Săn Bản Đêm
}
