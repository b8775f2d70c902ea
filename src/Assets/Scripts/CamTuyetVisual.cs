/*
 * Shows a small snowball at the character's hand while gsCamTuyet is true. Awake builds one 6×6
 * point-filtered sprite that all instances share and puts it on a hidden child renderer. Each
 * frame, LateUpdate shows or hides that child, picks one of four hand positions from the animation
 * state's suffix, and copies the sorting layer and tint from the body renderer.
 */
using UnityEngine;

/// <summary>Cục tuyết trên tay nhân vật: chỉ hiện khi đang đắp tuyết (gsCamTuyet).</summary>
public class CamTuyetVisual : MonoBehaviour
{
    const float PPU = 26f;
    /// <summary>
    /// Size of one source pixel in world units; the pixel offsets below are multiplied by it.
    /// </summary>
    const float U = 1f / PPU;
    // Toạ độ tay theo 4 hướng trong ảnh nhân vật 32×32.
    static readonly Vector2[] TAY = new Vector2[]
    {
        new Vector2(23f, 25f), // 0 xuống
        new Vector2(17f, 23f), // 1 trái
        new Vector2(14f, 23f), // 2 phải
        new Vector2(24f, 24f)  // 3 lên
    };
    static Sprite spCuc;
    PlayerStats st;
    PlayerController pc;
    SpriteRenderer than, sr;

    void Awake()
    {
        // If there are no graphics or a needed component is missing, the script disables itself,
        // so LateUpdate never runs with null references.
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>();
        pc = GetComponent<PlayerController>();
        than = GetComponent<SpriteRenderer>();
        if (st == null || pc == null || than == null) { enabled = false; return; }

        if (spCuc == null)
        {
            // Cục tuyết 6×6, mặt dưới hơi xanh.
            string[] m = new string[]
            {
                "..XX..",
                ".XXXX.",
                "XXXXXb",
                "XXXXbb",
                ".XXbb.",
                "..bb.."
            };
            var t = new Texture2D(6, 6, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 6; x++)
                {
                    // Rows are read bottom-up because the array lists the top row first, while
                    // texture y starts at the bottom.
                    char c = m[5 - y][x];
                    Color32 k = c == 'X' ? new Color32(250, 252, 255, 255)
                              : c == 'b' ? new Color32(190, 215, 240, 255)
                              : new Color32(0, 0, 0, 0);
                    t.SetPixel(x, y, k);
                }
            t.Apply(false, true);
            spCuc = Sprite.Create(t, new Rect(0, 0, 6, 6), new Vector2(0.5f, 0.5f), PPU);
        }

        var go = new GameObject("CucTuyet");
        go.transform.SetParent(transform, false);
        sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = spCuc;
        if (than.sharedMaterial != null) sr.sharedMaterial = than.sharedMaterial;
        go.SetActive(false);
    }

    void LateUpdate()
    {
        // Chỉ hiện khi đang cầm tuyết và thân nhân vật đang hiện.
        bool cam = st.gsCamTuyet.Value && than.enabled;
        if (sr.gameObject.activeSelf != cam) sr.gameObject.SetActive(cam);
        if (!cam) return;

        // Uses the locally driven animation state when there is one, otherwise the synced state. A
        // null state or an unmatched suffix means facing down.
        string ts = (pc.enabled && !string.IsNullOrEmpty(pc.TrangThaiAnimCucBo))
            ? pc.TrangThaiAnimCucBo : (pc.networkAnimState.Value ?? "");
        int kieu = ts.EndsWith("_Left") ? 1 : ts.EndsWith("_Right") ? 2 : ts.EndsWith("_Up") ? 3 : 0;

        // Turns the hand pixel into an offset from the centre of the 32×32 image, with y flipped.
        // Facing down, (23,25) gives (7,−9)/26, and the 2 px lift makes it (7,−7)/26.
        Vector2 v = new Vector2(TAY[kieu].x - 16f, 16f - TAY[kieu].y) * U;
        sr.transform.localPosition = v + new Vector2(0f, 2f * U); // nhích lên 2px
        sr.sortingLayerID = than.sortingLayerID;
        // Hướng lên (3): sau thân. Còn lại: trước thân.
        sr.sortingOrder = kieu == 3 ? than.sortingOrder - 1 : than.sortingOrder + 2;
        sr.color = than.color;
    }
}
