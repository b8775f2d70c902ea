/*
 * Inspector-editable reward tier for a rank range, holding xu and diamond amounts, an item list
 * with a per-item count, and a minimum point value.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public struct AutumnRewardConfig
{
    [Tooltip("Hạng ĐẦU của khoảng này.")]
    public int rank;

    public int rankTo;


    public int xuReward;

    public int diamondReward;

    public List<ItemData> itemsReward;

    [Tooltip("Mỗi món trong itemsReward phát bao nhiêu cái. Để 0 hiểu là 1.")]
    public int soLuongMoiMon;

    public int minPoints;
}
