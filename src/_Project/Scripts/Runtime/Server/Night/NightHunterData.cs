using System;

/// <summary>
/// Dữ liệu Săn Ma lưu theo người chơi.
/// </summary>
[Serializable]
public class NightHunterRecord
{
    /// <summary>Số hồn đang có.</summary>
    public long souls;
    /// <summary>Cấp của 11 nút nâng cấp.</summary>
    public int[] upgrades = new int[NightHunterConfig.UPGRADE_COUNT];
    /// <summary>Đêm cuối cùng đã chốt.</summary>
    public int lastLockedNight = -1;

    /// <summary>Còn phiên săn dở lúc thoát.</summary>
    public bool hasSession;
    /// <summary>Đêm đang săn lúc thoát.</summary>
    public int sessionNight;
    /// <summary>Dầu còn lại lúc thoát.</summary>
    public float sessionOil;
    /// <summary>Tinh thần còn lại lúc thoát.</summary>
    public float sessionDread;
    /// <summary>Cờ cạn dầu lúc thoát.</summary>
    public bool sessionOilExhausted;

    /// <summary>
    /// Call after loading so that old or short upgrade arrays become UPGRADE_COUNT long. Only
    /// negative values are corrected here; there is no upper bound.
    /// </summary>
    public void Normalize()
    {
        if (souls < 0L) souls = 0L;
        upgrades = NightHunterConfig.NormalizeUpgrades(upgrades);
        if (sessionOil < 0f) sessionOil = 0f;
        if (sessionDread < 0f) sessionDread = 0f;
    }
}

/// <summary>Gói cấp nâng cấp và phiên Săn Ma.</summary>
[Serializable]
public class NightUpgradeWrapper
{
    /// <summary>
    /// If passed through NightHunterConfig.NormalizeUpgrades, this may be null or any length.
    /// </summary>
    public int[] levels;

    /// <summary>
    /// These fields mirror the session fields of NightHunterRecord.
    /// </summary>
    public bool hasSession;
    public int sessionNight;
    public float sessionOil;
    public float sessionDread;
    public bool sessionOilExhausted;
}
