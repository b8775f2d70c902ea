/*
 * Keeps this object floating above a followed transform, rising over a fixed duration, then fades
 * its sprites and destroys itself. KhoiDong must run first; until it does, the followed transform
 * is null and the first LateUpdate destroys the object.
 */
using UnityEngine;

/// <summary>
/// Di theo chu nhan, bay len dan va mo dan o cuoi thoi gian roi tu huy.
/// </summary>
public class BamTheoVaTan : MonoBehaviour
{
    private Transform chu;
    private float caoHonDau;
    private float bayLen;
    private float tong;
    private float troi;

    private SpriteRenderer[] cacSprite;
    private float[] alphaGoc;

    public void KhoiDong(Transform chuNhan, float cao, float len, float thoiGian)
    {
        chu = chuNhan;
        caoHonDau = cao;
        bayLen = len;
        // The 0.1-second floor keeps troi / tong from dividing by zero.
        tong = Mathf.Max(0.1f, thoiGian);
        troi = 0f;

        // Inactive children are included, and their starting alphas are stored so the fade scales
        // each original alpha rather than compounding frame by frame.
        cacSprite = GetComponentsInChildren<SpriteRenderer>(true);
        alphaGoc = new float[cacSprite.Length];
        for (int i = 0; i < cacSprite.Length; i++)
            alphaGoc[i] = cacSprite[i] != null ? cacSprite[i].color.a : 1f;
    }

    private void LateUpdate()
    {
        if (chu == null) { Destroy(gameObject); return; }

        troi += Time.deltaTime;
        float ti = Mathf.Clamp01(troi / tong);

        transform.position = chu.position
            + Vector3.up * (caoHonDau + bayLen * ti);

        // giu nguyen alpha, roi tat dan o cuoi
        float batDau = 0.66f;
        // For example, ti = 0.83 gives (0.83 - 1) / (0.66 - 1) = 0.5, half alpha.
        float mo = ti < batDau ? 1f : Mathf.InverseLerp(1f, batDau, ti);

        if (cacSprite != null)
        {
            for (int i = 0; i < cacSprite.Length; i++)
            {
                SpriteRenderer sr = cacSprite[i];
                if (sr == null) continue;

                Color c = sr.color;
                sr.color = new Color(c.r, c.g, c.b, alphaGoc[i] * mo);
            }
        }

        if (troi >= tong) Destroy(gameObject);
    }
}
