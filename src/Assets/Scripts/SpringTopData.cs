// ============================================================
// MODEL DỮ LIỆU BẢNG XẾP HẠNG SỰ KIỆN
// ============================================================

// Dữ liệu Top Mùa Xuân
[System.Serializable]
public class SpringTopData
{
    /// <summary>
    /// Public fields on a [System.Serializable] class are what Unity's JsonUtility serializes, so
    /// renaming a field here changes its JSON key and existing saved data will stop matching it.
    /// </summary>
    public string username;
    public string charName;
    public int points;
    public int rank;
}

// Dữ liệu Top Mùa Hè (số món ăn đã nộp)
[System.Serializable]
public class SummerTopData
{
    public string username;
    public string charName;
    public int foodCount;
    public long lastSubmitTime;
    public int rank;
    public bool rewardClaimed;
}

// Dữ liệu Top Mùa Đông
[System.Serializable]
public class WinterTopData
{
    public string username;
    public string charName;
    public int points;
    public int rank;
}

// Dữ liệu Top Tổng Năm
[System.Serializable]
public class YearlyTopData
{
    public string username;
    public string charName;
    public int totalPoints;
    public int rank;
    public bool rewardClaimed;
}
