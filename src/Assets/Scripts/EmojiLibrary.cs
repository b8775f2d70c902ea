/*
 * Holds the chat emoji sprites in one asset, loaded once from Resources by Get. When the animated
 * set hoatAnh has entries it takes over Count, GetPicker and GetBubble, and picker and bubble both
 * show the first frame of the matching entry. Otherwise the two flat arrays are read side by side
 * by the same index. Encode and TryDecode turn an index into the chat text [e:N] and back, so a
 * message carries only the number and the sprite is looked up from this asset.
 */
using UnityEngine;

/// <summary>
/// Bộ emoji để chat. Tạo 1 asset: menu Create ▸ NongTrai ▸ Emoji Library, đặt vào
/// Resources/EmojiLibrary.asset, kéo sprite vào 2 mảng (cùng thứ tự, cùng số phần tử).
/// </summary>
[CreateAssetMenu(fileName = "EmojiLibrary", menuName = "NongTrai/Emoji Library")]
public class EmojiLibrary : ScriptableObject
{
    [System.Serializable]
    public class HoatAnh
    {
        public string ten;
        public Sprite[] khung;
        public float fps = 8f;          // khung hình mỗi giây
    }

    public bool CoDong => hoatAnh != null && hoatAnh.Length > 0;
    public HoatAnh LayDong(int i) => CoDong && i >= 0 && i < hoatAnh.Length ? hoatAnh[i] : null;

    [Tooltip("Ảnh phẳng làm nút bấm trong bảng chọn (nửa TRÊN của spritesheet).")]
    public Sprite[] pickerSprites;

    [Tooltip("Ảnh bong bóng hiện trên đầu nhân vật (nửa DƯỚI, có đuôi bong bóng). " +
             "Phải cùng thứ tự với Picker Sprites.")]
    public Sprite[] bubbleSprites;

    [Header("Bộ emoji động (có thì dùng thay hai mảng ảnh phẳng ở trên)")]
    [Tooltip("Mỗi phần tử một emoji: các khung animation. Bảng chọn và bong bóng trên đầu đều cho chạy.")]
    public HoatAnh[] hoatAnh;

    [Tooltip("Bong bóng thoại bọc emoji trên đầu nhân vật (bộ động không vẽ sẵn bong bóng trong ảnh).")]
    public Sprite bongBong;

    /// <summary>
    /// Without the animated set the flat arrays are paired by index, so only the shorter length is
    /// usable: 10 picker and 8 bubble sprites give a Count of 8.
    /// </summary>
    public int Count => CoDong ? hoatAnh.Length : Mathf.Min(pickerSprites != null ? pickerSprites.Length : 0,
                                                            bubbleSprites  != null ? bubbleSprites.Length  : 0);

    public Sprite GetPicker(int i)
    {
        if (CoDong)
        {
            HoatAnh h = LayDong(i);
            return h != null && h.khung != null && h.khung.Length > 0 ? h.khung[0] : null;
        }
        return pickerSprites != null && i >= 0 && i < pickerSprites.Length ? pickerSprites[i] : null;
    }

    public Sprite GetBubble(int i)
    {
        // The animated set has no separate bubble art, so the bubble shows the same first frame as
        // the picker; per its tooltip, bongBong is the bubble drawn around it.
        if (CoDong) return GetPicker(i);
        return bubbleSprites != null && i >= 0 && i < bubbleSprites.Length ? bubbleSprites[i] : null;
    }

    // ------------------------------------------------------------------ singleton

    private static EmojiLibrary cached;
    /// <summary>
    /// Set after the first load attempt, so a missing asset warns once and every later Get returns
    /// null without calling Resources again.
    /// </summary>
    private static bool triedLoad;

    public static EmojiLibrary Get()
    {
        if (cached != null) return cached;
        if (triedLoad) return null;          // không nạp lại mỗi lần gọi
        triedLoad = true;
        cached = Resources.Load<EmojiLibrary>("EmojiLibrary");
        if (cached == null)
            Debug.LogWarning("[EmojiLibrary] Chua co asset 'EmojiLibrary' trong Resources. " +
                             "Tao bang menu chuot phai Create > NongTrai > Emoji Library, " +
                             "dat trong thu muc Assets/Resources, roi keo sprite vao.");
        return cached;
    }

    // -------------------------------------------------------------- nhúng vào chat

    public static string Encode(int index) => $"[e:{index}]";

    /// <summary>Tách <c>[e:N]</c>. Đúng dạng mới trả về true.</summary>
    public static bool TryDecode(string message, out int index)
    {
        index = -1;
        if (string.IsNullOrEmpty(message)) return false;
        // The tag must be the whole message: "[e:12]" passes, while "hi [e:12]" or "[e:]" fail.
        // Only the text between the 3-character prefix and the closing bracket is parsed, and a
        // negative number returns false.
        if (!message.StartsWith("[e:") || !message.EndsWith("]")) return false;
        return int.TryParse(message.Substring(3, message.Length - 4), out index) && index >= 0;
    }
}
