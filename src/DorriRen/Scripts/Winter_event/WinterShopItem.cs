using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Một nhóm đồ rơi với tỉ lệ trúng riêng.
/// </summary>
[System.Serializable]
public class NhomDoRoi
{
    [Tooltip("Chỉ để nhìn cho dễ trong Inspector, code không dùng tới.")]
    public string tenNhom = "";

    /// <summary>
    /// Relative weight. The Inspector keeps it at 0 or above.
    /// </summary>
    [Tooltip("Cơ hội trúng nhóm này. Không cần cộng đủ 100 — hệ thống tự chia theo tổng.")]
    [Min(0f)]
    public float tiLe = 20f;

    public List<ItemData> vatPham = new List<ItemData>();
}
