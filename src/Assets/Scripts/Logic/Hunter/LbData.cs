using System;

// ════════════════════════════ JSON BXH ════════════════════════════
// Dữ liệu BXH gửi client, serialize bằng JsonUtility.

[Serializable]
public class NightLbRow
{
    public string name;
    public int souls;
}

/// <summary>
/// JsonUtility cannot serialize a top-level array, so the rows are wrapped in this object.
/// </summary>
[Serializable]
public class NightLbData
{
    public NightLbRow[] rows;
}
