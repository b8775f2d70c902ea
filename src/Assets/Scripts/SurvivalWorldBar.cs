using UnityEngine;

/// <summary>
/// Thanh máu gắn trên đầu nhân vật, tự vẽ bằng hình vuông.
/// Gọi Gan(chaTransform, ...) là xong — không cần tạo lớp mới hay chạm vào prefab.
/// </summary>
public class SurvivalWorldBar : MonoBehaviour
{
    /// <summary>
    /// Width of the bar in world units. Gan overwrites it before Dung runs, because Dung sizes
    /// every piece from it.
    /// </summary>
    private float rong = 1.1f;
    private float cao = 0.13f;

    private SpriteRenderer nen;
    private SpriteRenderer day;
    private Transform dayTf;

    private static Sprite anhVuong;

    /// <summary>
    /// Vật liệu Sprite-Lit dùng chung cho những hình tự tạo như rương, đồ rơi,
    /// để bóng tối che được chúng.
    /// </summary>
    private static Material matSang;
    private static bool daTimMatSang;

    public static Material MatAnDen()
    {
        // The shader lookup runs only once. If the shader is missing, later calls return null
        // without warning again, so callers must check for null.
        if (daTimMatSang) return matSang;
        daTimMatSang = true;
        var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default");
        if (shader != null) matSang = new Material(shader);
        else Debug.LogWarning("[SinhTon] Không thấy shader Sprite-Lit-Default — rương và đồ rơi sẽ không bị bóng tối che.");
        return matSang;
    }

    /// <summary>
    /// Sprite trắng 1×1, lọc Point cho cạnh sắc.
    /// </summary>
    public static Sprite AnhVuong()
    {
        // Built once and shared by every bar.
        if (anhVuong != null) return anhVuong;
        var tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, Color.white);
        tex.filterMode = FilterMode.Point;
        tex.Apply();
        // At 1 pixel per unit the sprite is exactly one world unit, so a localScale value is the
        // on-screen size in world units.
        anhVuong = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        return anhVuong;
    }

    /// <summary>
    /// Dùng lại thanh cũ nếu chạy lại nhiều lần (đổi hiệp), đừng tạo thêm mỗi lần là trùng điên lên.
    /// </summary>
    public static SurvivalWorldBar Gan(Transform cha, float caoTrenDau, float beRong, int lop)
    {
        // Only an existing "ThanhMau" child that carries this component is reused. A child with
        // that name but no component gets a second "ThanhMau" beside it.
        var con = cha.Find("ThanhMau");
        if (con != null)
        {
            var cu = con.GetComponent<SurvivalWorldBar>();
            if (cu != null) return cu;
        }
        var go = new GameObject("ThanhMau");
        go.transform.SetParent(cha, false);
        go.transform.localPosition = new Vector3(0f, caoTrenDau, 0f);
        var b = go.AddComponent<SurvivalWorldBar>();
        // This must come before Dung, which reads rong to size and place the pieces.
        b.rong = beRong;
        b.Dung(lop);
        return b;
    }

    private void Dung(int lop)
    {
        nen = TaoO("Nen", new Color(0f, 0f, 0f, 0.65f), lop, transform);

        // Neo trùng TÂM thanh rồi mới thụt sang trái, để scale.x của ô vẽ lên lấp đúng phần trăm mong muốn.
        var neo = new GameObject("Neo");
        neo.transform.SetParent(transform, false);
        // The anchor sits on the left edge of the bar, so the fill grows rightward from it.
        neo.transform.localPosition = new Vector3(-rong * 0.5f, 0f, 0f);
        day = TaoO("Day", new Color(0.35f, 0.85f, 0.35f), lop + 1, neo.transform);
        dayTf = day.transform;

        nen.transform.localScale = new Vector3(rong, cao, 1f);
        // The fill's centre sits at half its width from the anchor. With rong 1.1 it spans 0 to
        // 1.1, which matches the background.
        dayTf.localPosition = new Vector3(rong * 0.5f, 0f, 0f);
        dayTf.localScale = new Vector3(rong, cao * 0.78f, 1f);
    }

    private static SpriteRenderer TaoO(string ten, Color mau, int lop, Transform cha)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(cha, false);
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = AnhVuong();
        r.color = mau;
        r.sortingOrder = lop;
        return r;
    }

    /// <summary>phan = 0..1</summary>
    public void Dat(float phan)
    {
        // Calls made before Dung has built the pieces do nothing.
        if (dayTf == null || day == null) return;
        phan = Mathf.Clamp01(phan);
        dayTf.localScale = new Vector3(rong * phan, cao * 0.78f, 1f);
        dayTf.localPosition = new Vector3(rong * phan * 0.5f, 0f, 0f);
        // Above 0.5 the fill is green, above 0.25 it is yellow, otherwise red. Exactly 0.5 shows
        // yellow.
        day.color = phan > 0.5f ? new Color(0.35f, 0.85f, 0.35f)
                  : phan > 0.25f ? new Color(0.95f, 0.78f, 0.25f)
                  : new Color(0.92f, 0.3f, 0.26f);
    }

    public void Hien(bool b)
    {
        // SetActive is skipped when the state already matches.
        if (gameObject.activeSelf != b) gameObject.SetActive(b);
    }

    public void DatBeRong(float r)
    {
        rong = r;
        if (nen != null) nen.transform.localScale = new Vector3(rong, cao, 1f);
        // Changing the width also resets the fill to full.
        Dat(1f);
    }
}
