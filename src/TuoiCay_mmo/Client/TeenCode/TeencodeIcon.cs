using UnityEngine;

/// <summary>Bộ icon Teencode (Resources/Teencode/Icon, cắt sẵn thành từng ô): bài đăng là dãy số icon 0–255.</summary>
public static class TeencodeIcon
{
    static Sprite[] ds;

    public static Sprite Lay(int id)
    {
        if (ds == null) ds = Resources.LoadAll<Sprite>("Teencode/Icon");
        return id >= 0 && id < ds.Length ? ds[id] : null;
    }
}
