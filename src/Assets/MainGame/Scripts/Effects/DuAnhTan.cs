using UnityEngine;

/// <summary>
/// Du anh cua the sau khi hieu ung khoe ket thuc: mo dan va phinh nhe
/// theo thoi gian roi tu huy.
/// </summary>
public class DuAnhTan : MonoBehaviour
{
    private SpriteRenderer sr;
    private float tong;
    private float troi;
    private float alphaDau;
    private Vector3 coDau;

    public void KhoiDong(float giay)
    {
        // The 0.05 s floor keeps troi / tong finite for zero or negative input.
        tong = Mathf.Max(0.05f, giay);
        sr = GetComponent<SpriteRenderer>();
        alphaDau = sr != null ? sr.color.a : 0.34f;
        coDau = transform.localScale;
    }

    private void Update()
    {
        troi += Time.deltaTime;
        float t = Mathf.Clamp01(troi / tong);

        if (sr != null)
        {
            Color c = sr.color;
            sr.color = new Color(c.r, c.g, c.b, alphaDau * (1f - t));
        }

        // phinh ra mot chut trong luc mo dan
        transform.localScale = coDau * (1f + 0.18f * t);

        if (t >= 1f) Destroy(gameObject);
    }
}
