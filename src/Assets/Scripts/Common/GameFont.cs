/*
 * Loads one shared font-and-colour settings asset from Resources on first request and keeps it for
 * the session. If the asset is missing, it falls back to a fresh instance that carries the field
 * defaults. GameFont reads the notice font from that settings object, falls back to the TextMesh
 * Pro default font, and applies the result to text built in code.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Font + màu chữ nổi dùng chung của game (Resources/GameFontRef). Không có asset thì dùng số mặc định.
/// </summary>
[CreateAssetMenu(fileName = "GameFontRef", menuName = "GameData/Font chung")]
public class GameFontRef : ScriptableObject
{
    [Header("Font")]
    public TMP_FontAsset fontThongBao;
    [Tooltip("Font chữ nổi trên đầu; để trống thì dùng font thông báo.")]
    public TMP_FontAsset fontChuNoi;

    [Header("Chữ nổi trên đầu (+XP, +xu...)")]
    public float coChuNoi = 4.5f;
    public bool chuNoiDam = true;
    public float vienChuNoi = 0.25f;
    public Color mauVienChuNoi = Color.black;
    public float giaySongChuNoi = 1.3f;
    public float doCaoBayChuNoi = 0.9f;
    public string nhanSucKhoe = "SK", nhanXp = "XP", nhanXu = "Xu", nhanKimCuong = "KC";
    public Color mauHoiSucKhoe = new Color(1f, 0.55f, 0.75f);
    public Color mauMatSucKhoe = new Color(1f, 0.32f, 0.32f);
    public Color mauCongXp = new Color(0.35f, 1f, 0.35f);
    public Color mauTruXp = new Color(1f, 0.6f, 0.25f);
    public Color mauXu = new Color(1f, 0.86f, 0.25f);
    public Color mauKimCuong = new Color(0.45f, 0.9f, 1f);

    private static GameFontRef cache;

    public static GameFontRef Lay()
    {
        // After the first call, the same instance is returned every time and Resources is never
        // searched again.
        if (cache != null) return cache;
        cache = Resources.Load<GameFontRef>("GameFontRef");
        // The fallback instance holds the initialiser values, for example coChuNoi 4.5 and the
        // black outline colour.
        if (cache == null) cache = CreateInstance<GameFontRef>();
        return cache;
    }
}

/// <summary>Font chữ chung cho chữ dựng bằng code.</summary>
public static class GameFont
{
    public static TMP_FontAsset Font
    {
        get
        {
            TMP_FontAsset f = GameFontRef.Lay().fontThongBao;
            // If fontThongBao is left empty in the asset, the project-wide TMP default font is
            // used instead.
            return f != null ? f : TMP_Settings.defaultFontAsset;
        }
    }

    public static void ApDung(TMP_Text chu)
    {
        // If both fonts are null, the label keeps whatever font it already had.
        if (chu != null && Font != null) chu.font = Font;
    }
}
