using UnityEngine;

/// <summary>
/// Chạy vòng các khung sprite: rèm cửa, ngọn lửa, vòng ma thuật.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class ChayKhungSprite : MonoBehaviour
{
    public Sprite[] khung;
    public float fps = 6f;

    SpriteRenderer sr;
    float t;

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
        // Random start phase so several copies placed together don't switch frames in step.
        t = Random.value * 10f;
    }

    void Update()
    {
        if (khung == null || khung.Length == 0) return;
        t += Time.deltaTime;
        // At 6 fps, t = 2.5 gives frame 15, wrapped by the number of frames.
        Sprite s = khung[(int)(t * fps) % khung.Length];
        if (sr.sprite != s) sr.sprite = s;
    }
}
