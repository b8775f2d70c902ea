using UnityEngine;

/// <summary>Cửa/tia ngục phát sáng: độ trong thở chậm — cho cảm giác này đang sống.</summary>
public class HamNgucNhapNhay : MonoBehaviour
{
    private SpriteRenderer sr;
    private float goc;
    private float pha;

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
        goc = sr != null ? sr.color.a : 0f;
        // Random phase so several copies of this glow do not pulse in step.
        pha = Random.value * 10f;
    }

    void Update()
    {
        if (sr == null) return;
        var c = sr.color;
        // Perlin noise is about 0..1, so alpha swings between about 80% and 100% of the alpha read
        // in Awake.
        c.a = goc * (0.8f + 0.2f * Mathf.PerlinNoise(Time.time * 3f + pha, pha));
        sr.color = c;
    }
}
