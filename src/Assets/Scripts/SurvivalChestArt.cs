using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Hình rương Sương Quên lấy từ Resources/Animations/Chest (bộ Super Retro).
/// Tấm đã cắt sẵn thì dùng luôn các khung; tấm nguyên thì cắt theo cỡ khung ghi ở đuôi tên
/// (ví dụ "chest_01_16x32" = khung rộng 16, cao 32). Không có tấm thì trả null (rương tô màu).
/// </summary>
public static class SurvivalChestArt
{
    public const string THU_MUC = "Animations/Chest/";
    private static readonly Dictionary<string, Sprite[]> nho = new Dictionary<string, Sprite[]>();

    public static Sprite[] Lay(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        if (nho.TryGetValue(ten, out var co)) return co;
        Sprite[] khung = Resources.LoadAll<Sprite>(THU_MUC + ten);
        if (khung != null && khung.Length == 1) khung = Cat(khung[0], ten);
        else if (khung != null && khung.Length > 1) System.Array.Sort(khung, (a, b) => SoCuoi(a.name).CompareTo(SoCuoi(b.name)));
        if (khung != null && khung.Length == 0) khung = null;
        nho[ten] = khung;
        return khung;
    }

    /// Cắt tấm nguyên thành các khung rộng×cao đọc từ tên, hàng trên xuống, trái sang phải.
    private static Sprite[] Cat(Sprite tam, string ten)
    {
        var m = Regex.Match(ten, @"(\d+)x(\d+)$");
        Texture2D tex = tam.texture;
        if (!m.Success || tex == null) return new[] { tam };
        int w = int.Parse(m.Groups[1].Value), h = int.Parse(m.Groups[2].Value);
        if (w <= 0 || h <= 0 || tex.width < w || tex.height < h) return new[] { tam };
        var ds = new List<Sprite>();
        for (int y = tex.height - h; y >= 0; y -= h)
            for (int x = 0; x + w <= tex.width; x += w)
                ds.Add(Sprite.Create(tex, new Rect(x, y, w, h), new Vector2(0.5f, 0.5f), tam.pixelsPerUnit));
        return ds.ToArray();
    }

    private static int SoCuoi(string ten)
    {
        var m = Regex.Match(ten ?? "", @"(\d+)$");
        return m.Success ? int.Parse(m.Groups[1].Value) : int.MaxValue;
    }
}
