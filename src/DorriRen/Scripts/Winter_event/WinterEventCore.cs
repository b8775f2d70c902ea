using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Luật chơi Mùa Đông viết một lần duy nhất, dùng chung cho server, client
/// và Editor test.
/// </summary>
public static class WinterEventCore
{
    #region HẰNG SỐ

    /// <summary>
    /// Monthly price factor range, from 70% to 160% of the base price.
    /// </summary>
    public const float HE_SO_THAP = 0.7f;
    public const float HE_SO_CAO = 1.6f;

    #endregion

    #region CỬA NOP THUOC vs CỬA QUY ĐỐI
    
    /// <summary>
    /// Same day range of 1-24 that WinterBossManager uses for boss days.
    /// </summary>
    public static bool IsSubmitPhase(int currentDay)
    {
        return currentDay >= 1 && currentDay <= 24;
    }

    public static bool IsShopPhase(int currentDay)
    {
        return currentDay >= 25 && currentDay <= 30;
    }

    #endregion

    #region GIÁ SHOP HẰNG THÁNG

    /// <summary>
    /// Giá mua thực tế của 1 món trong tháng hiện tại. Giá gốc trong Inspector chỉ là nền.
    /// </summary>
    public static int GiaThangNay(string tenMon, int giaGoc, int currentYear, int currentMonth)
    {
        // A price of 0 or below is returned unchanged.
        if (giaGoc <= 0) return giaGoc;
        
        // Seeded by year, month and item name, so every machine that computes a price gets the
        // same one. For example, year 3 and month 12 give 312 plus the hash.
        System.Random rng = new System.Random(currentYear * 100 + currentMonth + GetStringHash(tenMon));
        // Next(0,1001) returns 0..1000, so the factor runs from 0.7 to 1.6. For example, 500 gives
        // 1.15, so a base price of 100 becomes 115.
        float heSo = HE_SO_THAP + (HE_SO_CAO - HE_SO_THAP) * (rng.Next(0, 1001) / 1000f);
        
        // Never below 1 after rounding.
        return Mathf.Max(1, Mathf.RoundToInt(giaGoc * heSo));
    }

    /// <summary>
    /// Tự viết thay vì dùng GetHashCode: GetHashCode của C# không cam kết nhất quán
    /// giữa các lần chạy và giữa Editor với IL2CPP, mà giá phải KHỚP cho mọi người.
    /// </summary>
    private static int GetStringHash(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Overflow wraps instead of throwing. The result can be negative.
        unchecked
        {
            int hash = 23;
            foreach (char c in text)
            {
                hash = (hash * 31) + c;
            }
            return hash;
        }
    }
    #endregion

    #region XOA TRON DANH SACH

    /// <summary>
    /// Xáo trộn Fisher-Yates với seed theo năm và tháng, nên mọi máy thấy cùng danh sách.
    /// </summary>
    public static List<WinterShopItem> GetRandomShopItems(List<WinterShopItem> allItems, int currentYear, int currentMonth)
    {
        if (allItems == null || allItems.Count == 0)
        {
            return new List<WinterShopItem>();
        }

        System.Random rng = new System.Random(currentYear * 100 + currentMonth);
        List<WinterShopItem> xaoTron = new List<WinterShopItem>(allItems);
        
        int n = xaoTron.Count;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            (xaoTron[k], xaoTron[n]) = (xaoTron[n], xaoTron[k]);
        }
        
        // At most 10 items. Fewer items are returned as they are, shuffled.
        int count = Mathf.Min(10, xaoTron.Count);
        return xaoTron.GetRange(0, count);
    }

    #endregion
}
