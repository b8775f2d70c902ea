using System.Collections.Generic;

/// <summary>
/// Chứa các logic thuần C# (không phụ thuộc Unity) cho Event Mùa Xuân để dễ dàng chạy Unit Test.
/// </summary>
public static class SpringEventCore
{
    public static int GetFlowerPoint(string flowerName, int currentYear, int currentMonth)
    {
        // Seed is year*100 + month plus the name hash, so a flower keeps one value for a whole
        // in-game month and changes the next. Next(10, 101) excludes 101, so points run 10 to 100.
        return new System.Random(currentYear * 100 + currentMonth + GetStringHash(flowerName)).Next(10, 101);
    }

    public static List<SpringShopItem> GetRandomShopItems(List<SpringShopItem> allItems, int currentYear, int currentMonth)
    {
        if (allItems == null || allItems.Count == 0) return new List<SpringShopItem>();
        
        // Seeded from year and month only, so every caller in the same month gets the same shuffle
        // and the same shop list.
        System.Random r = new System.Random(currentYear * 100 + currentMonth);
        
        // Fisher-Yates shuffle type deterministic
        List<SpringShopItem> shuffled = new List<SpringShopItem>(allItems);
        int n = shuffled.Count;
        while (n > 1)
        {
            n--;
            int k = r.Next(n + 1);
            SpringShopItem temp = shuffled[k];
            shuffled[k] = shuffled[n];
            shuffled[n] = temp;
        }
        
        // The shop shows at most 10 items, or fewer when the source list is shorter.
        int count = UnityEngine.Mathf.Min(10, shuffled.Count);
        return shuffled.GetRange(0, count);
    }

    public static bool IsCollectingPhase(int currentMonth, int currentDay)
    {
        if (currentMonth < 1 || currentMonth > 3) return false;
        // Days 1 to 15 are collecting and 16 to 30 are shopping, so day 31 belongs to neither
        // phase.
        return (currentDay >= 1 && currentDay <= 15);
    }

    public static bool IsShoppingPhase(int currentMonth, int currentDay)
    {
        if (currentMonth < 1 || currentMonth > 3) return false;
        return (currentDay >= 16 && currentDay <= 30);
    }

    // Tránh lỗi String.GetHashCode() khác nhau trên mỗi lần chạy Runtime (.NET randomizes hash codes)
    private static int GetStringHash(string str)
    {
        if (string.IsNullOrEmpty(str)) return 0;
        int hash = 23;
        foreach (char c in str)
        {
            // Long names can overflow int here and wrap. The loop is fixed arithmetic, so one name
            // always gives the same hash on every run.
            hash = hash * 31 + c;
        }
        return hash;
    }
}
