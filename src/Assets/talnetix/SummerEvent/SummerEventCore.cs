using System;
using System.Collections.Generic;

/// <summary>
/// Logic thuần C# của Lễ Hội Ẩm Thực Mùa Hè: tháng 5 nộp món, tháng 6 nhận thưởng theo hạng.
/// </summary>
public static class SummerEventCore
{
    public static bool IsSubmitPhase(int currentMonth) => currentMonth == 5;

    public static bool IsRewardPhase(int currentMonth) => currentMonth == 6;

    /// <summary>Mốc thời gian (ms) lúc nộp — hạng bằng số món thì ai nộp trước đứng trên.</summary>
    public static long GetCurrentTimestampMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Dòng thưởng chứa hạng này (null nếu hạng nằm ngoài bảng).</summary>
    public static SummerTopReward? GetRewardForRank(int rank, List<SummerTopReward> rewards)
    {
        if (rank <= 0 || rewards == null) return null;
        foreach (SummerTopReward r in rewards)
            if (rank >= r.topFrom && rank <= r.topTo) return r;
        return null;
    }
}
