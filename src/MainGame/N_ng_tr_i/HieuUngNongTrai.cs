/*
 * Plays a short watering effect on a farm plot: Tuoi creates an object at the plot, Awake spawns
 * six small drops above it, and Update lowers and fades them over 0.8 seconds before destroying
 * the object. All effects share one cached sprite.
 */
using UnityEngine;

/// <summary>
/// Hiệu ứng nhỏ trên ô đất (chỉ client): tưới nước = vài giọt nước rơi xuống ô rồi tan.
/// Tự dựng bằng SpriteRenderer, tự huỷ khi xong.
/// </summary>
public class HieuUngNongTrai : MonoBehaviour
{
    const int SO_GIOT = 6;
    const float GIAY_SONG = 0.8f;
    static readonly Color MAU_NUOC = new Color(0.45f, 0.75f, 1f, 0.9f);

    private SpriteRenderer[] giot;
    private Vector3[] batDau;
    private float tuoi;
    private static Sprite spriteGiot;

    private static Sprite LaySpriteGiot()
    {
        if (spriteGiot == null)
        {
            var tex = Texture2D.whiteTexture;
            // Pixels per unit equals the texture width, so the sprite is one unit wide and the
            // 0.08 scale makes each drop 0.08 units.
            spriteGiot = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
        }
        return spriteGiot;
    }

    /// <summary>Giọt nước rơi xuống ô đất vừa tưới.</summary>
    public static void Tuoi(FarmPlot p)
    {
        // Does nothing for a null plot or in batch mode.
        if (p == null || Application.isBatchMode) return;
        var go = new GameObject("HieuUng_Tuoi");
        go.transform.position = p.transform.position;
        go.AddComponent<HieuUngNongTrai>();
    }

    void Awake()
    {
        giot = new SpriteRenderer[SO_GIOT];
        batDau = new Vector3[SO_GIOT];
        for (int i = 0; i < SO_GIOT; i++)
        {
            var g = new GameObject("Giot" + i);
            g.transform.SetParent(transform, false);
            batDau[i] = new Vector3(Random.Range(-0.35f, 0.35f), Random.Range(0.5f, 0.9f), 0f);
            g.transform.localPosition = batDau[i];
            g.transform.localScale = Vector3.one * 0.08f;
            giot[i] = g.AddComponent<SpriteRenderer>();
            giot[i].sprite = LaySpriteGiot();
            giot[i].color = MAU_NUOC;
            giot[i].sortingOrder = 5;
        }
    }

    void Update()
    {
        tuoi += Time.deltaTime;
        float t = Mathf.Clamp01(tuoi / GIAY_SONG);
        for (int i = 0; i < SO_GIOT; i++)
        {
            // Subtracting start height times t brings each drop down to the plot's height at t =
            // 1; a drop starting at 0.7 sits at 0.35 halfway.
            giot[i].transform.localPosition = batDau[i] + Vector3.down * (batDau[i].y * t);
            giot[i].color = new Color(MAU_NUOC.r, MAU_NUOC.g, MAU_NUOC.b, MAU_NUOC.a * (1f - t));
        }
        // Destroying the root also removes every drop child.
        if (tuoi >= GIAY_SONG) Destroy(gameObject);
    }
}
