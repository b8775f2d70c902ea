/*
 * Draws an animated rectangular highlight around a plot out of plain white sprite bars created as
 * children of this object. Dung must run first: it sizes eight corner arms and four edge bars from
 * the plot size and hides them. Bat shows the bars and restarts the clock in troi, and Tat hides
 * them. LateUpdate animates only while the highlight is on. Each frame the corners shrink from an
 * oversized frame into place and pulse in alpha, while during the first 0.42 seconds the edge bars
 * spread outward and fade.
 */
using UnityEngine;

/// <summary>
/// Hiệu ứng vẽ tại cửa sổ chọn ô đất: bốn góc phấn phát sáng nở ra và mờ rồi gộp thành khung hoàn chỉnh, sau đó lướt nhẹ.
/// Chỉ dùng hình có sẵn của Unity và SpriteRenderer, không ghi đè animation hoặc sprite của nhân vật.
/// </summary>
public class PlotHighlightFx : MonoBehaviour
{
    private const float GIAY_BAT_VAO = 0.16f;
    private const float GIAY_GON_SONG = 0.42f;
    private const float NOI_LUC_DAU = 1.34f;
    private const float NHIP_THO = 3.4f;
    private const float MO_THAP = 0.78f;
    private const float MO_CAO = 1f;

    /// <summary>
    /// Shared by every instance and built once by OVuong as a 4x4 white texture at 4 pixels per
    /// unit, so it spans one unit and a bar's localScale equals its size in parent units.
    /// </summary>
    private static Sprite oVuong;

    /// <summary>
    /// Holds the corner arms in pairs, horizontal then vertical, ordered left-bottom, left-top,
    /// right-bottom, right-top, which is the order DatViTriGoc lays them out in.
    /// </summary>
    private readonly SpriteRenderer[] canhGoc = new SpriteRenderer[8];
    private readonly SpriteRenderer[] canhSong = new SpriteRenderer[4];
    private float nuaX;
    private float nuaY;
    private float dayCanh;
    private Color mau;
    private float troi;
    private bool dangBat;

    public void Dung(Vector2 coO, int thuTuVe, Color mauKhung)
    {
        // mau must be set before TaoThanh runs, because TaoThanh copies it into each new bar.
        mau = mauKhung;
        // Half extents are floored at 0.05. For example, a 2x1 plot gives nuaX 1, nuaY 0.5, a bar
        // thickness of 0.1 and a corner arm length of 0.31.
        nuaX = Mathf.Max(0.05f, coO.x * 0.5f);
        nuaY = Mathf.Max(0.05f, coO.y * 0.5f);
        float beNho = Mathf.Min(nuaX, nuaY);
        dayCanh = beNho * 0.2f;
        float doDaiGoc = beNho * 0.62f;
        int viTri = 0;
        for (int y = -1; y <= 1; y += 2)
        {
            for (int x = -1; x <= 1; x += 2)
            {
                canhGoc[viTri] = TaoThanh("GocNgang", thuTuVe);
                canhGoc[viTri].transform.localScale = new Vector3(doDaiGoc, dayCanh, 1f);
                viTri++;
                canhGoc[viTri] = TaoThanh("GocDoc", thuTuVe);
                canhGoc[viTri].transform.localScale = new Vector3(dayCanh, doDaiGoc, 1f);
                viTri++;
            }
        }
        for (int i = 0; i < 4; i++)
            canhSong[i] = TaoThanh("Song", thuTuVe);
        // DatViTriGoc reads arm lengths back from localScale, so it can only run after the scaling
        // above.
        DatViTriGoc(MO_CAO);
        Hien(false);
    }

    public void Bat()
    {
        // Calling Bat while the highlight is already on keeps the running animation instead of
        // restarting it.
        if (!dangBat) troi = 0f;
        dangBat = true;
        Hien(true);
    }

    public void Tat()
    {
        dangBat = false;
        Hien(false);
    }

    private void LateUpdate()
    {
        if (!dangBat) return;
        troi += Time.deltaTime;
        float noiHienTai;
        // Over the first 0.16 s a cubic ease-out shrinks the frame from 1.34 to 0.985 times the
        // half extents. Over the next 0.12 s it settles to exactly 1.
        if (troi < GIAY_BAT_VAO)
        {
            float tienDo = troi / GIAY_BAT_VAO;
            float noiTu = 1f - Mathf.Pow(1f - tienDo, 3f);
            noiHienTai = Mathf.Lerp(NOI_LUC_DAU, 0.985f, noiTu);
        }
        else
        {
            float tienDoKhungXanh = Mathf.Clamp01((troi - GIAY_BAT_VAO) / 0.12f);
            noiHienTai = Mathf.Lerp(0.985f, MO_CAO, tienDoKhungXanh);
        }
        DatViTriGoc(noiHienTai);
        // Alpha breathes between 0.78 and 1 of mau's alpha at 3.4 radians per second.
        float moThatTho = Mathf.Lerp(MO_THAP, MO_CAO, 0.5f + 0.5f * Mathf.Sin(troi * NHIP_THO));
        for (int i = 0; i < canhGoc.Length; i++)
            DatMau(canhGoc[i], mau, moThatTho);

        float tienSong = troi / GIAY_GON_SONG;
        // After 0.42 s the edge bars stay fully transparent but remain enabled.
        if (tienSong >= 1f)
        {
            for (int i = 0; i < 4; i++)
                DatMau(canhSong[i], mau, 0f);
            return;
        }
        // This is a quadratic ease-out. At troi 0.21, progress is 0.5, ease is 0.75, scale is
        // 1.315 and alpha is 0.375.
        float nafNoiRa = 1f - (1f - tienSong) * (1f - tienSong);
        float noiSong = Mathf.Lerp(1f, 1.42f, nafNoiRa);
        float moSong = (1f - tienSong) * 0.75f;
        float songNuaX = nuaX * noiSong;
        float songNuaY = nuaY * noiSong;
        float beSong = dayCanh * 0.55f;
        DatThanh(canhSong[0], new Vector2(0f, songNuaY), new Vector2(songNuaX * 2f, beSong));
        DatThanh(canhSong[1], new Vector2(0f, -songNuaY), new Vector2(songNuaX * 2f, beSong));
        DatThanh(canhSong[2], new Vector2(-songNuaX, 0f), new Vector2(beSong, songNuaY * 2f));
        DatThanh(canhSong[3], new Vector2(songNuaX, 0f), new Vector2(beSong, songNuaY * 2f));
        for (int i = 0; i < 4; i++)
            DatMau(canhSong[i], mau, moSong);
    }

    private void DatViTriGoc(float noi)
    {
        float kichX = nuaX * noi;
        float kichY = nuaY * noi;
        int viTri = 0;
        for (int y = -1; y <= 1; y += 2)
        {
            for (int x = -1; x <= 1; x += 2)
            {
                float doDaiNgang = canhGoc[viTri].transform.localScale.x;
                float doDaiDoc = canhGoc[viTri + 1].transform.localScale.y;
                // Each arm's outer end sits flush with the scaled edge. With nuaX 1, nuaY 0.5, arm
                // 0.31, thickness 0.1 and noi 1, the right-top horizontal arm centres at (0.845,
                // 0.45).
                canhGoc[viTri].transform.localPosition = new Vector3(
                    y * (kichX - doDaiNgang * 0.5f), x * (kichY - dayCanh * 0.5f), 0f);
                canhGoc[viTri + 1].transform.localPosition = new Vector3(
                    y * (kichX - dayCanh * 0.5f), x * (kichY - doDaiDoc * 0.5f), 0f);
                viTri += 2;
            }
        }
    }

    private static void DatThanh(SpriteRenderer sr, Vector2 tam, Vector2 co)
    {
        if (sr == null) return;
        sr.transform.localPosition = new Vector3(tam.x, tam.y, 0f);
        sr.transform.localScale = new Vector3(Mathf.Max(0.001f, co.x), Mathf.Max(0.001f, co.y), 1f);
    }

    private static void DatMau(SpriteRenderer sr, Color c, float a)
    {
        if (sr == null) return;
        // The given alpha is clamped to 0..1 and scales the colour's own alpha rather than
        // replacing it.
        sr.color = new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(a));
    }

    private void Hien(bool bat)
    {
        // The null checks let Bat or Tat run before Dung has filled the arrays.
        for (int i = 0; i < canhGoc.Length; i++)
            if (canhGoc[i] != null) canhGoc[i].enabled = bat;
        for (int i = 0; i < canhSong.Length; i++)
            if (canhSong[i] != null) canhSong[i].enabled = bat;
    }

    private SpriteRenderer TaoThanh(string ten, int thuTuVe)
    {
        GameObject obj = new GameObject(ten);
        // The bar is parented without keeping its world position, so its coordinates are local to
        // this object.
        obj.transform.SetParent(transform, false);
        SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
        sr.sprite = OVuong();
        sr.color = mau;
        sr.sortingOrder = thuTuVe;
        return sr;
    }

    private static Sprite OVuong()
    {
        if (oVuong != null) return oVuong;
        Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        Color32[] mau = new Color32[16];
        for (int i = 0; i < mau.Length; i++)
            mau[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(mau);
        tex.Apply();
        oVuong = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
        return oVuong;
    }
}
