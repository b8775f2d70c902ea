using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Từ điển một ngôn ngữ cho <see cref="L"/>: mỗi dòng là câu gốc tiếng Việt (khoá) và câu đã dịch.
/// Đặt ở Resources/NgonNgu/&lt;mã&gt; (en, zh, ja). Tiếng Việt là ngôn ngữ gốc nên không cần file.
/// </summary>
[CreateAssetMenu(fileName = "en", menuName = "NongTrai/Từ điển ngôn ngữ")]
public class BangDich : ScriptableObject
{
    [System.Serializable]
    public class Cau
    {
        public string goc;
        public string dich;
    }

    public List<Cau> cau = new List<Cau>();
}
