/*
 * Draws flag, hand-held pole and standing pole sprites straight from pixel arrays, caching each
 * result in a static dictionary keyed by size and pixels-per-unit so repeated requests reuse the
 * same sprites. Khung builds a looping set of frames of a red flag with a yellow five-point star,
 * where a travelling sine wave shifts each column up or down and brightens or darkens it. CanTay
 * and CotCo paint a 2-pixel-wide handle and a 12-pixel-wide pole with a base and a round knob.
 * CoCamTayVisual, attached to a player, builds a child object holding a handle renderer and a flag
 * renderer in Awake. Each LateUpdate shows it only while the player holds a flag, places it at a
 * per-facing hand offset, cycles the flag frames and copies the body's sorting and tint.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Cờ 30/4 vẽ theo code (không cần ảnh): lá cờ vẫy, cán cầm tay, cột cờ.</summary>
public static class CoVe {
    private static readonly Color32 DO = new Color32(0xDA, 0x25, 0x1D, 0xFF);
    private static readonly Color32 VANG = new Color32(0xFF, 0xFF, 0x00, 0xFF);
    /// <summary>
    /// The key has the form "dai_soKhung_ppu". A cached entry is reused only while its first sprite
    /// still exists, because destroyed Unity objects compare equal to null.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> nho = new Dictionary<string, Sprite[]>();
    private static readonly Dictionary<string, Sprite> nhoCan = new Dictionary<string, Sprite>();

    /// <summary>soKhung ảnh 1 cờ cuộn: lá đỏ, ngôi sao vàng 5 cánh, vẫy nhẹ.</summary>
    public static Sprite[] Khung(int dai, int soKhung, float ppu) {
        string k = dai + "_" + soKhung + "_" + ppu;
        if (nho.TryGetValue(k, out var cu) && cu != null && cu.Length > 0 && cu[0] != null) return cu;
        // Height is two-thirds of the length, and canh is a blank margin of about one-seventh of
        // the height above and below for the wave. For example, dai 18 gives cao 12, canh 2 and
        // caoTong 16.
        int cao = Mathf.Max(2, Mathf.RoundToInt(dai * 2f / 3f));
        int canh = Mathf.Max(1, Mathf.RoundToInt(cao / 7f));
        int caoTong = cao + 2 * canh;
        float cx = dai * 0.5f, cy = cao * 0.5f, rNgoai = dai / 5f, rTrong = rNgoai * 0.382f;
        Vector2[] dinhSao = new Vector2[10];
        // The ten star vertices alternate between the outer and inner radius every 36°, starting
        // at -90°.
        for (int i = 0; i < 10; i++) {
            float a = (-90f + i * 36f) * Mathf.Deg2Rad;
            float r = (i % 2 == 0) ? rNgoai : rTrong;
            dinhSao[i] = new Vector2(cx + r * Mathf.Cos(a), cy + r * Mathf.Sin(a));
        }
        var s = new Sprite[soKhung];
        var px = new Color32[dai * caoTong];
        for (int fr = 0; fr < soKhung; fr++) {
            // One pixel buffer is reused for every frame, so it is reset to transparent first.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);
            for (int x = 0; x < dai; x++) {
                float u = dai > 1 ? (float)x / (dai - 1) : 0f;        // 0 = gần cán, 1 = rìa bay
                // About 1.2 wavelengths span the flag, and shifting by fr/soKhung makes the last
                // frame lead smoothly back into the first.
                float pha = 2f * Mathf.PI * (u * 1.2f - (float)fr / soKhung);
                // Multiplying by u keeps the edge next to the pole still, and the offset grows to
                // at most canh pixels at the free edge.
                int doVay = Mathf.RoundToInt(canh * Mathf.Sin(pha) * u);
                // Brightness varies by up to ±16%, ramping up over the first two-thirds of the
                // length.
                float sang = 1f + 0.16f * Mathf.Cos(pha) * Mathf.Min(1f, u * 1.5f);
                for (int y = 0; y < cao; y++) {
                    // When the outer radius is under 5 px (dai below 25, for example 18 gives
                    // 3.6), the star uses the 7×7 bitmap centred on the flag instead of the
                    // polygon test.
                    bool sao = rNgoai < 5f ? SaoNho(x - Mathf.FloorToInt(cx) + 3, y - Mathf.FloorToInt(cy) + 3)
                                           : TrongSao(dinhSao, x + 0.5f, y + 0.5f);
                    var m = sao ? VANG : DO;
                    m = new Color32((byte)Mathf.Clamp(m.r * sang, 0f, 255f), (byte)Mathf.Clamp(m.g * sang, 0f, 255f), (byte)Mathf.Clamp(m.b * sang, 0f, 255f), 255);
                    // Texture rows count from the bottom, so y is flipped. Pixels pushed outside
                    // the texture by the wave are dropped.
                    int py = caoTong - 1 - (canh + y + doVay);
                    if (py >= 0 && py < caoTong) px[py * dai + x] = m;
                }
            }
            var tex = new Texture2D(dai, caoTong, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply(false, true);
            // The pivot sits on the pole-side edge at the top of the unwaved flag, so the flag
            // hangs down from that corner.
            s[fr] = Sprite.Create(tex, new Rect(0, 0, dai, caoTong), new Vector2(0f, (float)(caoTong - canh) / caoTong), ppu);
            s[fr].name = "co_" + k + "_" + fr;
        }
        return nho[k] = s;
    }

    // Sao vàng 7x7 cho cờ nhỏ (không nhoè).
    private static readonly string[] SAO_7 = { "...#...", "..###..", "#######", ".#####.", "..###..", ".##.##.", "##...##" };
    private static bool SaoNho(int x, int y) { return x >= 0 && x < 7 && y >= 0 && y < 7 && SAO_7[y][x] == '#'; }
    /// <summary>
    /// This is an even-odd ray-cast test: each polygon edge crossed to the right of the point flips
    /// trong.
    /// </summary>
    private static bool TrongSao(Vector2[] da, float x, float y) {
        bool trong = false;
        for (int i = 0, j = da.Length - 1; i < da.Length; j = i++)
            if ((da[i].y > y) != (da[j].y > y) && x < (da[j].x - da[i].x) * (y - da[i].y) / (da[j].y - da[i].y) + da[i].x) trong = !trong;
        return trong;
    }

    /// <summary>Cán 2×cao: chóp vàng rồi cán nâu.</summary>
    public static Sprite CanTay(int cao, float ppu) {
        string k = "tay" + cao + "_" + ppu;
        if (nhoCan.TryGetValue(k, out var s) && s != null) return s;
        var tex = new Texture2D(2, cao, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[2 * cao];
        for (int y = 0; y < cao; y++) {
            // Only the top two rows get the gold tip. The left column is the lighter shade and the
            // right column the darker one.
            bool chop = y >= cao - 2;        // 2 hàng trên cùng
            px[y * 2] = chop ? new Color32(0xFF, 0xD6, 0x50, 0xFF) : new Color32(0xA0, 0x70, 0x40, 0xFF);
            px[y * 2 + 1] = chop ? new Color32(0xD7, 0xA0, 0x28, 0xFF) : new Color32(0x70, 0x4C, 0x2A, 0xFF);
        }
        tex.SetPixels32(px); tex.Apply(false, true);
        // The bottom-centre pivot lets the handle grow upward from its placed position.
        return nhoCan[k] = Sprite.Create(tex, new Rect(0, 0, 2, cao), new Vector2(0.5f, 0f), ppu);
    }

    /// <summary>Cột cờ rộng 12px cố định: đế 3 hàng + 2 hàng thân, cán thép 3px, chóp tròn vàng trên đỉnh cán.</summary>
    public static Sprite CotCo(int cao, float ppu) {
        string k = "cot" + cao + "_" + ppu;
        if (nhoCan.TryGetValue(k, out var s) && s != null) return s;
        const int rong = 12;
        var tex = new Texture2D(rong, cao, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[rong * cao];
        var rong0 = new Color32(0, 0, 0, 0);
        for (int i = 0; i < px.Length; i++) px[i] = rong0;
        var nauDam = new Color32(0x78, 0x70, 0x68, 0xFF);
        var nauSang = new Color32(0xA8, 0xA0, 0x96, 0xFF);
        var nauGiua = new Color32(0x8C, 0x84, 0x7C, 0xFF);
        var thep = new Color32(0x76, 0x7C, 0x86, 0xFF);
        var thepSang = new Color32(0xAA, 0xAF, 0xB8, 0xFF);
        var linhHon = new Color32(0xE1, 0xE4, 0xE8, 0xFF);
        var vang = new Color32(0xFF, 0xEC, 0x8C, 0xFF);
        var amVang = new Color32(0xE6, 0xAA, 0x28, 0xFF);
        // Row 0 is the bottom of the texture. Rows 0 to 2 form the base, rows 3 to 4 the collar,
        // rows up to cao-6 the shaft, and the top five rows hold the knob.
        for (int y = 0; y < cao; y++)
            for (int x = 0; x < rong; x++) {
                var m = rong0;
                if (y < 3) {                                    // 3 hàng đáy: 10 ô giữa
                    m = x >= 1 && x <= 10 ? (y == 2 ? nauSang : nauDam) : rong0;
                } else if (y < 5) {                             // 2 hàng thân nhỏ
                    m = x >= 3 && x <= 8 ? nauGiua : rong0;
                } else if (y < cao - 5) {                       // cán: 3px, sáng giữa + viền
                    m = x == 5 ? linhHon : (x == 6 ? thep : (x == 4 ? thepSang : rong0));
                } else {                                        // chóp tròn vàng trên đỉnh cán
                    // The knob is centred at x 6, 2.5 px below the top, with a 2.6 px radius and a
                    // brighter core within 1.2 px.
                    var tam = new Vector2(6f, cao - 2.5f);
                    var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), tam);
                    if (d <= 2.6f)
                        m = d < 1.2f ? vang : amVang;
                }
                px[y * rong + x] = m;
            }
        tex.SetPixels32(px); tex.Apply(false, true);
        return nhoCan[k] = Sprite.Create(tex, new Rect(0, 0, rong, cao), new Vector2(0.5f, 0f), ppu);
    }
}

/// <summary>Người chơi cầm cán + lá cờ ở tay: vị trí tay theo hướng nhìn (anim cục bộ hoặc qua mạng).
/// Chỉ hiện khi đang cầm cờ; tắt khi chạy batch (server).</summary>
[DefaultExecutionOrder(400)]
public class CoCamTayVisual : MonoBehaviour {
    private const float PPU = 26f;
    /// <summary>
    /// U is one source pixel expressed in world units.
    /// </summary>
    private const float U = 1f / PPU;
    private const int DAI_CO = 18, CAO_CAN = 26;
    private PlayerStats st; private PlayerController pc; private SpriteRenderer than;
    private SpriteRenderer srCan, srCo;
    private Transform goc;
    private Sprite[] khung;
    private float pha;
    /// <summary>
    /// The hand points are chosen by facing index: 1 for "_Left", 2 for "_Right", 3 for "_Up", and
    /// 0 for anything else.
    /// </summary>
    private static readonly Vector2[] TAY = { new Vector2(23f, 25f), new Vector2(17f, 23f), new Vector2(14f, 23f), new Vector2(24f, 24f) };

    private void Awake() {
        // Setup stops and the component disables itself in batch mode, or when the player's stats,
        // controller or body renderer is missing.
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>(); pc = GetComponent<PlayerController>(); than = GetComponent<SpriteRenderer>();
        if (st == null || pc == null || than == null) { enabled = false; return; }
        goc = new GameObject("CoCamTay").transform; goc.SetParent(transform, false);
        srCan = TaoAnh("Can"); srCo = TaoAnh("Co");
        srCan.sprite = CoVe.CanTay(CAO_CAN, PPU); khung = CoVe.Khung(DAI_CO, 8, PPU);
        // A random phase offset keeps several players' flags from waving in step.
        pha = Random.value * 3f;
        goc.gameObject.SetActive(false);
    }

    private UnityEngine.SpriteRenderer TaoAnh(string ten) {        GameObject bao = new GameObject(ten); bao.transform.SetParent(goc, false);        var s = bao.AddComponent<SpriteRenderer>();         if (than.sharedMaterial != null) s.sharedMaterial = than.sharedMaterial; s.sortingLayerID = than.sortingLayerID; return s;    }

    private void LateUpdate() {
        // The flag shows only while the holding flag is set, the body renderer is enabled and
        // DaKham.TatThuCuoi returns false.
        bool cam = st.tcCamCo.Value && than.enabled && !DaKham.TatThuCuoi(st);
        if (goc.gameObject.activeSelf != cam) goc.gameObject.SetActive(cam);
        if (!cam) return;
        // The local animation state is used when the controller is enabled and has one. Otherwise
        // the networked state is used, with null treated as empty.
        string anh = (pc.enabled && !string.IsNullOrEmpty(pc.TrangThaiAnimCucBo)) ? pc.TrangThaiAnimCucBo : (pc.networkAnimState.Value ?? "");
        int hi = anh.EndsWith("_Left") ? 1 : anh.EndsWith("_Right") ? 2 : anh.EndsWith("_Up") ? 3 : 0;
        bool trai = hi == 2;
        // The offset is taken from the centre in pixels, with y flipped and lowered 4 px. For
        // index 0, (7, -9) px becomes (7/26, -13/26) ≈ (0.27, -0.5).
        Vector2 goCan = new Vector2(TAY[hi].x - 16f, 16f - TAY[hi].y) * U - new Vector2(0f, 4f / PPU);
        srCan.transform.localPosition = goCan;
        // The flag is attached 2 px below the top of the handle and nudged one pixel sideways,
        // toward -x when flipped.
        srCo.transform.localPosition = goCan + new Vector2(trai ? -U : U, (CAO_CAN - 2f) / PPU);
        srCo.flipX = trai;
        // The frames advance 10 times per second and wrap around the 8 frames.
        srCo.sprite = khung[(int)((Time.time + pha) * 10f) % khung.Length];
        // Sorting two above the body draws the handle and flag in front of the player.
        int so = than.sortingOrder + 2;
        srCan.sortingOrder = srCo.sortingOrder = so;
        srCan.sortingLayerID = srCo.sortingLayerID = than.sortingLayerID;
        srCan.color = srCo.color = than.color;
    }
}
