using System;

/// <summary>Struct serialize BXH Rùa gửi từ server → client.</summary>
[Serializable]
public class TurtleLbRow
{
    /// <summary>
    /// Plain public fields are required so JsonUtility can serialize each row.
    /// </summary>
    public string name;
    public int count;
}

[Serializable]
public class TurtleLbData
{
    /// <summary>
    /// This wraps the array because JsonUtility cannot serialize a top-level array.
    /// </summary>
    public TurtleLbRow[] rows;
}
