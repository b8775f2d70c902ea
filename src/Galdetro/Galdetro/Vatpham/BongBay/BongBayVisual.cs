/*
 * Draws the balloon a player is holding. It places a bobbing sprite, draws a string from the hand
 * as a curved line, and can add a waving tail or a pulsing glow depending on the item's kind.
 * Awake builds a hidden child object holding two sprite renderers and two line renderers, using
 * the wing material if there is one and the body material otherwise. Each LateUpdate reads the
 * player's synced balloon id, held flag and string colour, plus the animation state, then shows,
 * positions and colours those parts. DatMau resets colours whenever the item changes, and AnhSang
 * builds one glow sprite shared by every instance.
 */
using UnityEngine;

[DefaultExecutionOrder(400)]
public class BongBayVisual : MonoBehaviour
{
    /// <summary>
    /// Every pixel-style offset below is multiplied by U to get local units.
    /// </summary>
    const float U = 0.038461540f;
    /// <summary>
    /// Length in seconds of one animation cycle; f2 turns time into an angle over this period.
    /// </summary>
    const float CHU_KY = 2.4f;
    const int SO_DIEM_DAY = 16;
    const int SO_DOT_DUOI = 14;

    static readonly Vector2[] TAY =
    {
        new Vector2(23f, 25f),
        new Vector2(17f, 23f),
        new Vector2(14f, 23f),
        new Vector2(24f, 24f),
    };

    private PlayerStats st;
    private PlayerController pc;
    private SpriteRenderer than;
    private Transform goc;
    private SpriteRenderer srQua;
    private SpriteRenderer srSang;
    private readonly Vector3[] diemDay = new Vector3[16];
    /// <summary>
    /// Sized SO_DOT_DUOI + 1 to match the tail's positionCount, since SetPositions fills the line
    /// from this array.
    /// </summary>
    private readonly Vector3[] diemDuoi = new Vector3[15];
    private LineRenderer day;
    private LineRenderer duoi;
    /// <summary>
    /// -1 matches no stored colour, so the first frame and any frame after DatMau always reapplies
    /// the string colour.
    /// </summary>
    private int mauDayDangVe = -1;
    private string idDangVe;
    private BongBayData data;
    private float lechPha;             // lệch pha ngẫu nhiên để các bóng không múa đồng bộ

    void Awake()
    {
        // Server không cần vẽ.
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>();
        pc = GetComponent<PlayerController>();
        than = GetComponent<SpriteRenderer>();
        if (st == null || pc == null || than == null) { enabled = false; return; }
        // Có cánh thì dùng vật liệu của cánh, không thì dùng vật liệu của thân.
        var mat = than.sharedMaterial;
        var cvcCanh = GetComponent<WingVisualController>();
        if (cvcCanh != null && cvcCanh.wingRenderer != null && cvcCanh.wingRenderer.sharedMaterial != null)
            mat = cvcCanh.wingRenderer.sharedMaterial;
        goc = new GameObject("BongBay").transform;
        goc.SetParent(transform, false);
        srSang = TaoAnh("Sang", mat);
        srSang.sprite = AnhSang();
        srQua = TaoAnh("Qua", mat);

        day = TaoDay("Day", mat, SO_DIEM_DAY, U);
        duoi = TaoDay("Duoi", mat, SO_DOT_DUOI + 1, 2f * U);
        // Random offset in [0, CHU_KY), so balloons on different players bob out of step.
        lechPha = Random.value * CHU_KY;
        goc.gameObject.SetActive(false);
    }

    SpriteRenderer TaoAnh(string ten, Material m)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(goc, false);
        var sr = go.AddComponent<SpriteRenderer>();
        if (m != null) sr.sharedMaterial = m;
        sr.sortingLayerID = than.sortingLayerID;
        return sr;
    }

    LineRenderer TaoDay(string ten, Material m, int soDiem, float rong)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(goc, false);
        var lr = go.AddComponent<LineRenderer>();
        if (m != null) lr.sharedMaterial = m;
        lr.useWorldSpace = false;
        lr.positionCount = soDiem;
        lr.startWidth = lr.endWidth = rong;
        lr.numCapVertices = 0;
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.sortingLayerID = than.sortingLayerID;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    void LateUpdate()
    {
        // Đổi vật bóng khi id đổi.
        string id = st.bongBayId.Value ?? "";
        // idDangVe starts null, so the first frame always runs the lookup, even for an empty id
        // (which gives no data).
        if (id != idDangVe)
        {
            idDangVe = id;
            var it = string.IsNullOrEmpty(id) ? null : ItemData.FindItem(id);
            data = it != null ? it.bongBay : null;
            if (data != null) DatMau();
        }

        var cam = st.dangCamBong.Value && data != null && data.khung != null
                  && data.khung.Length > 0 && than.enabled && !DaKham.TatThuCuoi(st);
        // SetActive chỉ gọi khi trạng thái đổi.
        if (goc.gameObject.activeSelf != cam) goc.gameObject.SetActive(cam);
        if (!cam) return;

        var sub = pc.enabled && !string.IsNullOrEmpty(pc.TrangThaiAnimCucBo)
                ? pc.TrangThaiAnimCucBo : (pc.networkAnimState.Value ?? "");
        // For example, "Walk_Right" gives dir 2, which mirrors the x offsets through huong = -1;
        // any unknown suffix falls back to dir 0.
        int dir = sub.EndsWith("_Left") ? 1 : sub.EndsWith("_Right") ? 2 : sub.EndsWith("_Up") ? 3 : 0;
        float huong = dir == 2 ? -1f : 1f;
        float f = Time.time + lechPha;
        float f2 = f / CHU_KY * 2f * Mathf.PI;
        float ppu = data.ppu > 0 ? data.ppu : 40f;

        var kieu = data.kieu;
        bool dieu = kieu == BongBayData.Kieu.Dieu;
        bool den = kieu == BongBayData.Kieu.Den;
        bool nhay = kieu == BongBayData.Kieu.Nhay;
        Vector2 nut, nutDuoi;
        if (dieu || den)
        {
            float z = (dieu ? 34 : 40);
            // Worked case: Dieu, facing 0, f2 = 0 gives nut = (22, 50)·U; the tail root sits
            // nutDuoiTamPx/ppu - U below it.
            nut = new Vector2(huong * 22 + 5.0f * Mathf.Sin(f2), 16 + z - 3 * Mathf.Sin(2 * f2)) * U;
            nutDuoi = nut - new Vector2(0, data.nutDuoiTamPx / ppu - U);
        }
        else
        {
            float w = Mathf.Cos(2f * f2);
            if (nhay)
            {
                // Splits each cycle into 24 steps; during steps 8–16 a half-sine subtracts up to 5
                // from w, which lifts y. At t = 12 the balloon is 5 px higher.
                float t = Mathf.Repeat(f / CHU_KY, 1f) * 24;
                if (t >= 8 && t < 16) w -= 5.0f * Mathf.Sin((t - 8) / 8f * Mathf.PI);
            }
            nut = new Vector2(huong * 17 + 1.5f * Mathf.Sin(f2), 18 - w) * U;
            nutDuoi = nut - new Vector2(0, data.nutDuoiTamPx / ppu);
        }

        // Layering relative to the body: balloon at +3, string at +2 (or +4 for Dieu, over the
        // balloon), tail at +2, glow at +1.
        var sord = than.sortingOrder + 3;

        var sq = data.khung;
        // Steps through frames at no fewer than 1 per second; for example, f = 3.5, a rate of 4
        // and 3 frames gives 14 % 3 = 2.
        var iSq = (int)(f * Mathf.Max(1f, data.khungMoiGiay)) % sq.Length;
        srQua.sprite = sq[iSq];
        srQua.transform.localPosition = (Vector3)nut;
        srQua.sortingOrder = sord;
        srQua.color = than.color;

        // Dây: đường cong bậc hai từ tay lên bóng.
        var dauTay = new Vector2(TAY[dir].x - 16f, 16f - TAY[dir].y) * U;
        var keo = nut;
        // The control point is the midpoint nudged sideways by a swaying offset, and pulled 6 px
        // down for Dieu so the string sags.
        var giua = (dauTay + keo) * 0.5f + new Vector2((huong * 3f + 2.0f * Mathf.Sin(f2 + 1f)) * U,
                                                        dieu ? -6 * U : 0f);
        for (int i = 0; i < SO_DIEM_DAY; i++)
        {
            // Quadratic Bézier point: t = 0 lands on the hand and t = 1 on the balloon.
            float t = i / (float)(SO_DIEM_DAY - 1), s = 1f - t;
            diemDay[i] = s * s * dauTay + 2f * s * t * giua + t * t * keo;
        }
        day.SetPositions(diemDay);
        day.sortingOrder = dieu ? sord + 1 : sord - 1;

        // Màu dây do người chơi chọn; 9 là cầu vồng đổi liên tục.
        var k = st.bongBayMauDay.Value;
        // Only recomputed when the choice changes, except rainbow, which must be recomputed every
        // frame.
        if (k != mauDayDangVe || k == 9)
        {
            mauDayDangVe = k;
            var mauCau = ThuCuoiConfig.Lay().mauDay;
            if (k == 9)
            {
                // Hue loops every 4 seconds; the end of the string uses the opposite hue.
                var p = Mathf.Repeat(f * 0.25f, 1f);
                day.startColor = Color.HSVToRGB(p, 0.75f, 1f);
                day.endColor = Color.HSVToRGB(Mathf.Repeat(p + 0.5f, 1f), 0.75f, 1f);
            }
            else
            {
                // 0, or an index outside the config table, falls back to the item's own string
                // colour.
                var c = k > 0 && mauCau != null && k < mauCau.Length ? mauCau[k] : data.mauDay;
                c.a = 1f;
                day.startColor = day.endColor = c;
            }
        }

        if (dieu)
        {
            for (int i = 0; i <= SO_DOT_DUOI; i++)
            {
                // Sway grows over the first three points, so the tail leaves the balloon straight;
                // each point sits 2.6 px lower than the last.
                var wave = new Vector3(nut.x + 3f * Mathf.Sin(2f * f2 - i * 0.6f) * Mathf.Min(1f, i / 3f) * U,
                                       nutDuoi.y - i * 2.6f * U, 0f);
                diemDuoi[i] = wave;
            }
            duoi.SetPositions(diemDuoi);
            duoi.sortingOrder = sord - 1;
            if (!duoi.enabled) duoi.enabled = true;
        }
        else if (duoi.enabled) duoi.enabled = false;

        var sang = kieu == BongBayData.Kieu.Sang || den;
        if (sang)
        {
            // The glow sprite is 1 unit wide, so this scale sets its diameter: (12 ± 1.5)·2 px,
            // pulsing three times per cycle.
            float dam = (12 + 1.5f * Mathf.Sin(f2 * 3)) * U * 2;
            srSang.transform.localPosition = (Vector3)nut;
            srSang.transform.localScale = Vector3.one * dam;
            srSang.sortingOrder = sord - 2;
        }
        if (srSang.enabled != sang) srSang.enabled = sang;
    }

    void DatMau()
    {
        mauDayDangVe = -1;
        var c = data.mauDay;
        c.a = 1f;
        day.startColor = day.endColor = c;
        if (data.mauDuoi != null && data.mauDuoi.Length >= 2)
        {
            var g = new Gradient { mode = GradientMode.Fixed };
            // Seven fixed keys alternating the first two colours, ending at 1/7 … 1, paint the
            // tail in stripes.
            var keys = new GradientColorKey[7];
            for (int i = 0; i < 7; i++)
                keys[i] = new GradientColorKey(data.mauDuoi[i % 2], (i + 1) / 7f);
            g.SetKeys(keys, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            duoi.colorGradient = g;
        }
        // Quầng sáng vàng nhạt, bán trong suốt.
        srSang.color = new Color(1f, 0.86f, 0.47f, 0.35f);
    }

    // Quầng tròn: đục ở tâm, mờ dần ra rìa.
    static Sprite anhSang;
    static Sprite AnhSang()
    {
        // Built once and cached in a static, then reused by every balloon.
        if (anhSang != null) return anhSang;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32)) / 32f;
                // Alpha is (1 - r)² × 255, with r the distance from the centre over a radius of 32
                // px; the corners beyond r = 1 clamp to 0.
                byte al = (byte)(Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r) * 255);
                t.SetPixel(x, y, new Color32(255, 255, 255, al));
            }
        t.Apply();
        anhSang = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64);
        return anhSang;
    }
}
