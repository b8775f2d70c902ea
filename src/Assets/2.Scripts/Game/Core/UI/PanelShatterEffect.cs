using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hiệu ứng vỡ kính cho panel UI. Gọi Shatter() thì panel nứt từ điểm bấm, lóe sáng
/// dọc các vết nứt rồi vỡ văng ra.
///
/// Hiệu ứng:
///   - Chụp lại màn hình lúc bấm (không chụp được thì dùng sprite/màu của Image trên
///     panel), ẩn panel gốc rồi dựng các MESH mảnh đa giác trên một canvas phủ riêng.
///   - Vết nứt lan từ điểm bấm ra tới mép panel, các mảnh rung lắc theo.
///   - Nứt kín xong thì một DẢI SÁNG quét từ tâm ra mép dọc theo các vết nứt, nét
///     nứt ở điểm đi qua PHÌNH DÀY và đổi màu.
///   - Cuối cùng các mảnh VĂNG ra rồi rơi, xoay và mờ dần; vết nứt mờ đi sớm nhất.
///
/// Dùng chung cho UI thường (Canvas Overlay) và màn đen trong Game (Canvas Camera).
/// </summary>
public class PanelShatterEffect : MonoBehaviour
{
    [Header("Hình dạng vỡ")]
    [Tooltip("Số tia nứt tỏa ra từ điểm bấm. Càng nhiều thì mảnh càng nhỏ và dày.")]
    public int rays = 14;
    [Tooltip("Số vòng nứt tính từ điểm bấm ra tới mép panel. Tổng số mảnh ≈ Tia × Vòng.")]
    public int rings = 4;
    [Tooltip("Độ méo ngẫu nhiên của đường nứt. 0 = đều tăm tắp (giả), 0.2 = tự nhiên.")]
    [Range(0f, 0.5f)] public float jitter = 0.18f;

    [Header("Thời gian (giây)")]
    [Tooltip("Giai đoạn NỨT lan từ chỗ bấm ra khắp panel.")]
    public float crackDuration = 0.7f;
    [Tooltip("Nứt kín xong thì dừng chừng này trước khi vỡ. Đây cũng là lúc DẢI SÁNG " +
             "quét một lượt từ tâm ra mép dọc theo các vết nứt. Để 0 là bỏ luôn màn lóe sáng.")]
    public float holdAfterCrack = 0.4f;
    [Tooltip("Giai đoạn các mảnh VĂNG ra rồi rơi hết.")]
    public float shatterDuration = 1.1f;

    [Header("Lực văng")]
    [Tooltip("Tốc độ văng cơ bản của mảnh (pixel/giây). Mảnh gần chỗ bấm văng mạnh hơn.")]
    public float burstSpeed = 900f;
    [Tooltip("Trọng lực kéo mảnh rơi xuống (pixel/giây²).")]
    public float gravity = 2200f;
    [Tooltip("Tốc độ xoay tối đa của mảnh (độ/giây).")]
    public float spinSpeed = 220f;

    [Header("Đường nứt")]
    [Tooltip("Màu nền của vết nứt — phần KHÔNG có ánh sáng lóe qua.")]
    public Color crackColor = new Color(0.82f, 0.88f, 1f, 0.45f);
    [Tooltip("Bề dày TRUNG BÌNH của nét nứt (pixel). Mỗi vết tự lệch quanh giá trị này.")]
    public float crackWidth = 3.5f;
    [Tooltip("Chênh lệch dày/mỏng GIỮA các vết. 0 = vết nào cũng như nhau (nhìn giả), " +
             "0.6 = rất khác nhau.")]
    [Range(0f, 0.9f)] public float crackWidthVariation = 0.55f;
    [Tooltip("Vết nứt mảnh dần khi ra xa tâm. 1 = đầu ngoài mảnh như sợi tóc, 0 = dày đều " +
             "từ trong ra ngoài.")]
    [Range(0f, 1f)] public float crackTaper = 0.75f;

    [Header("Ánh sáng lóe qua vết nứt")]
    [Tooltip("Màu dải sáng chạy dọc vết nứt.")]
    public Color glintColor = Color.white;
    [Tooltip("Bề rộng dải sáng (pixel). To = sáng loang rộng, nhỏ = như tia chớp mảnh.")]
    public float glintBand = 150f;
    [Tooltip("Chỗ có ánh sáng thì nét nứt phình to thêm bấy nhiêu lần.")]
    public float glintWidthBoost = 2.2f;

    [Header("Rung")]
    [Tooltip("Độ rung của panel lúc đang nứt (pixel). 0 = không rung.")]
    public float shakeStrength = 7f;

    [Header("Gỡ lỗi")]
    [Tooltip("In log các bước ra Console. Chạy ngon rồi thì tắt đi.")]
    public bool debugLog = true;

    private bool running;

    // Buffer dùng lại mỗi frame cho mesh vết nứt.
    private static readonly List<Vector3> _v = new List<Vector3>();
    private static readonly List<Vector2> _uv = new List<Vector2>();
    private static readonly List<Color> _c = new List<Color>();
    private static readonly List<int> _t = new List<int>();

    /// <param name="screenPoint">Vị trí bấm (tọa độ màn hình).</param>
    public void Shatter(Vector2 screenPoint, Action onComplete = null)
    {
        // A second call while an effect is running starts nothing but still fires its callback at
        // once, so callers waiting on it never hang.
        if (running) { onComplete?.Invoke(); return; }

        RectTransform panelRT = transform as RectTransform;
        // On a non-RectTransform object there is nothing to measure, so the callback fires
        // immediately and the panel stays visible.
        if (panelRT == null) { onComplete?.Invoke(); return; }
        running = true;

        // ------- Lớp phủ 1 canvas, CỐ ĐỊNH trên màn hình -------
        GameObject go = new GameObject("PanelShatterOverlay");
        Canvas ov = go.AddComponent<Canvas>();
        ov.renderMode = RenderMode.ScreenSpaceOverlay;

        // Đặt layer/order NGANG panel nền chứ không chỉ cộng order trong layer UI.
        // Hệ thống có khi dựng panel ở loading/world layer, lúc đó nếu chỉ chỉnh order UI
        // thì hiệu ứng vẫn chạy nhưng bị panel nền mới dựng vẽ đè lên sau.
        int sLayer = ov.sortingLayerID;
        int sOrder = 0;
        // Finds the highest sorting layer among root canvases, then the largest order within that
        // layer. The overlay goes 500 above it.
        foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            if (c == null || c == ov || !c.isRootCanvas) continue;
            int l1 = SortingLayer.GetLayerValueFromID(c.sortingLayerID);
            int l2 = SortingLayer.GetLayerValueFromID(sLayer);
            if (l1 > l2) { sLayer = c.sortingLayerID; sOrder = c.sortingOrder; }
            else if (l1 == l2) sOrder = Mathf.Max(sOrder, c.sortingOrder);
        }
        ov.sortingLayerID = sLayer;
        // sortingOrder is a 16-bit signed value, so the sum is capped at its maximum of 32767.
        ov.sortingOrder = Mathf.Min(32767, sOrder + 500);

        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        // With constant pixel size at scale 1, one overlay unit is one screen pixel, which all
        // shard positions below assume.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor  = 1f;

        // The coroutine runs on the overlay object, because this panel's GameObject is deactivated
        // mid-effect and that would stop a coroutine started on it.
        ShatterRunner runner = go.AddComponent<ShatterRunner>();
        RectTransform ort = go.GetComponent<RectTransform>();
        runner.StartCoroutine(CoShatter(panelRT, ort, screenPoint, onComplete));
        Log($"Bắt đầu vỡ tại {screenPoint}. Panel='{panelRT.name}'. " +
            $"Lớp phủ: layer='{SortingLayer.IDToName(ov.sortingLayerID)}', order={ov.sortingOrder}.");
    }

    // ======================================================================
    //  Một mảnh = 1 mesh polygon vẽ bằng CanvasRenderer riêng
    // ======================================================================
    private struct Piece
    {
        public RectTransform rt;
        public CanvasRenderer cr;
        public Vector2 vel;    // pixel/giây
        public float spin;      // độ/giây
        public float delay;     // feather: trễ trước khi bắt đầu văng
        public Vector2 basePos; // vị trí mảnh ở dạng khối (chưa rung)
    }

    // ======================================================================
    private IEnumerator CoShatter(RectTransform panelRT, RectTransform ort,
                                  Vector2 screenPoint, Action onComplete)
    {
        // Canvas chứa panel để suy ra camera và đổi screen ↔ ortCanvas
        Canvas owner = panelRT.GetComponentInParent<Canvas>();
        // A Screen Space Overlay canvas needs a null camera for RectTransformUtility screen
        // conversions.
        Camera cam = (owner != null && owner.renderMode != RenderMode.ScreenSpaceOverlay)
            ? owner.worldCamera : null;

        // Chụp ĐÚNG ảnh đang hiển thị trên màn hình ở cuối frame, trước khi ẩn panel,
        // nên các mảnh ghép lại trông giống hệt panel nguyên vẹn.
        yield return new WaitForEndOfFrame();
        float sw = Mathf.Max(1f, Screen.width);
        float sh = Mathf.Max(1f, Screen.height);
        Texture2D shot = null;
        try
        {
            shot = new Texture2D((int)sw, (int)sh, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, sw, sh), 0, 0, false);
            shot.Apply(false);
        }
        catch (Exception e)
        {
            // Một số máy/WebGL từ chối chụp → quay về cách dùng sprite nền.
            Debug.LogWarning($"[PanelShatter] Không chụp được màn hình, quay sang dùng sprite nền: {e.Message}");
            // A half-created texture is discarded so the fallback path below sees shot as null.
            if (shot != null) { Destroy(shot); shot = null; }
        }

        // Vùng panel trên màn hình
        Vector3[] pc = new Vector3[4];
        panelRT.GetWorldCorners(pc);
        Vector2 p0s = RectTransformUtility.WorldToScreenPoint(cam, pc[0]);
        Vector2 p2s = RectTransformUtility.WorldToScreenPoint(cam, pc[2]);
        Rect panelScreen = Rect.MinMaxRect(Mathf.Min(p0s.x, p2s.x), Mathf.Min(p0s.y, p2s.y),
                                           Mathf.Max(p0s.x, p2s.x), Mathf.Max(p0s.y, p2s.y));
        // Under 2 px on either side, the whole screen is used as the shatter area.
        if (panelScreen.width < 2f || panelScreen.height < 2f)
            panelScreen = new Rect(0, 0, sw, sh);   // panel quá nhỏ/chưa layout → cả màn

        // Nguồn texture cho mảnh: ảnh chụp (khớp 1:1 pixel màn hình) hoặc sprite nền.
        Texture srcTex = shot;
        Color tint = Color.white;
        bool snapOK = shot != null;
        Rect srcUV = new Rect(0, 0, 1, 1);
        if (!snapOK)
        {
            Image img = panelRT.GetComponent<Image>();
            if (img != null)
            {
                tint = img.color;
                if (img.sprite != null && img.sprite.texture != null)
                {
                    srcTex = img.sprite.texture;
                    Rect tr = img.sprite.textureRect;
                    // Converts the sprite's pixel rect into normalized UVs; a sprite at x=256 in a
                    // 1024-wide texture starts at u=0.25.
                    srcUV = new Rect(tr.x / img.sprite.texture.width,
                                     tr.y / img.sprite.texture.height,
                                     tr.width / img.sprite.texture.width,
                                     tr.height / img.sprite.texture.height);
                }
            }
        }
        // With no Image or no sprite, shards use a white texture tinted by the Image color, or
        // plain white.
        if (srcTex == null) srcTex = Texture2D.whiteTexture;

        Material polyMat = Canvas.GetDefaultCanvasMaterial();

        // Ẩn panel gốc — từ bây giờ mọi thứ vẽ bằng mảnh trong ortCanvas
        panelRT.gameObject.SetActive(false);

        // ------- Mesh mảnh -------
        Vector2 center = new Vector2(Mathf.Clamp(screenPoint.x, panelScreen.xMin + 1f, panelScreen.xMax - 1f),
                                     Mathf.Clamp(screenPoint.y, panelScreen.yMin + 1f, panelScreen.yMax - 1f));
        int R = Mathf.Max(5, rays);           // số tia
        int L = Mathf.Max(2, rings);          // số vòng

        // Góc vỡ KHÔNG đều. Lấy 4 tia hướng về 4 góc panel rồi rải thêm tia ngẫu nhiên
        // ở khoảng trống còn lại (bỏ tia nào quá gần tia khác) — không còn đều tăm tắp.
        List<float> angles = new List<float>(R + 4);
        Vector2[] cornersWorld = { panelScreen.min,
                                   new Vector2(panelScreen.xMax, panelScreen.yMin),
                                   panelScreen.max,
                                   new Vector2(panelScreen.xMin, panelScreen.yMax) };
        // Rays aimed at the four corners make the outer shards reach the rect corners; otherwise
        // the straight edges between ray ends would cut them off.
        foreach (Vector2 c in cornersWorld)
            angles.Add(Mathf.Repeat(Mathf.Atan2(c.y - center.y, c.x - center.x), Mathf.PI * 2f));

        float step = Mathf.PI * 2f / R;
        // Any ray within 30% of a step of an existing ray is dropped, so n ends up between 4 and
        // R+4.
        float minGap = step * 0.3f;           // hai tia không được sát nhau
        for (int i = 0; i < R; i++)
        {
            // Jitter is scaled so the default 0.18 gives ±35% of a step. With R=14, step ≈ 0.449
            // rad, that is about ±0.157 rad. Jitter 0 gives even spacing.
            float a = i * step + UnityEngine.Random.Range(-step * 0.35f, step * 0.35f) * (jitter / 0.18f);
            a = Mathf.Repeat(a, Mathf.PI * 2f);
            bool tooClose = false;
            for (int k = 0; k < angles.Count; k++)
            {
                float d = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, angles[k] * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                if (d < minGap) { tooClose = true; break; }
            }
            if (!tooClose) angles.Add(a);
        }
        // Sorting makes neighbouring indices neighbouring rays, which polygon building and the
        // (a+1)%n wrap rely on.
        angles.Sort();
        int n = angles.Count;

        // Điểm nứt trên từng tia, tính tới đúng mép panel
        Vector2[,] dots = new Vector2[n, L];
        float maxR = 0f;
        for (int a = 0; a < n; a++)
        {
            Vector2 d = new Vector2(Mathf.Cos(angles[a]), Mathf.Sin(angles[a]));
            float toEdge = RayLenToRect(center, d, panelScreen);
            maxR = Mathf.Max(maxR, toEdge);
            for (int k = 0; k < L; k++)
            {
                // With L=4 the ring fractions are about 0.354, 0.595, 0.806 and 1.0.
                float frac = Mathf.Pow((k + 1) / (float)L, 0.75f);   // vòng trong dày hơn
                // The outer ring is never jittered, so it lies exactly on the panel edge. Clamp01
                // keeps jittered rings inside it.
                if (k < L - 1) frac *= 1f + UnityEngine.Random.Range(-jitter, jitter);
                dots[a, k] = center + d * (toEdge * Mathf.Clamp01(frac));
            }
        }

        // Polygon mảnh: tam giác tâm + quad từng dải + dải ngoài cùng. Viết góc NGƯỢC
        // CHIỀU KIM ĐỒNG HỒ (trong Unity trục Y hướng lên) để mảnh giữ được mặt trước —
        // nếu viết xuôi chiều thì backface culling trong shader nuốt mảnh mất tiêu.
        List<Vector2[]> polys = new List<Vector2[]>(n * L);
        for (int a = 0; a < n; a++)
        {
            int a2 = (a + 1) % n;
            polys.Add(new[] { center, dots[a, 0], dots[a2, 0] });
            for (int k = 0; k < L - 1; k++)
                polys.Add(new[] { dots[a, k], dots[a2, k], dots[a2, k + 1], dots[a, k + 1] });
        }

        // The overlay's root rect is centered on the screen, so anchoredPosition equals screen
        // position minus this point.
        Vector2 centerSP = new Vector2(sw * 0.5f, sh * 0.5f);
        List<Piece> pieces   = new List<Piece>(polys.Count);
        List<Mesh> meshes   = new List<Mesh>(polys.Count + 1);

        foreach (Vector2[] poly in polys)
        {
            Vector2 cen = Vector2.zero;
            for (int i = 0; i < poly.Length; i++) cen += poly[i];
            cen /= poly.Length;

            Vector2[] local = new Vector2[poly.Length];
            Vector2[] uvs   = new Vector2[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                // Vertices are stored around the shard's centroid so the later rotation spins it
                // about its own center.
                local[i] = poly[i] - cen;                                  // pixel, tính từ tâm
                if (snapOK)
                    uvs[i] = new Vector2(poly[i].x / sw, poly[i].y / sh);
                else
                {
                    float u = (poly[i].x - panelScreen.xMin) / Mathf.Max(1f, panelScreen.width);
                    float v = (poly[i].y - panelScreen.yMin) / Mathf.Max(1f, panelScreen.height);
                    uvs[i] = new Vector2(srcUV.x + u * srcUV.width, srcUV.y + v * srcUV.height);
                }
            }

            GameObject g = new GameObject("Shard", typeof(RectTransform), typeof(CanvasRenderer));
            RectTransform rt = g.GetComponent<RectTransform>();
            rt.SetParent(ort, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = cen - centerSP;

            Mesh m = BuildPolyMesh(local, uvs, tint);
            meshes.Add(m);

            CanvasRenderer cr = g.GetComponent<CanvasRenderer>();
            cr.SetMaterial(polyMat, srcTex);
            cr.SetMesh(m);
            cr.SetAlpha(1f);

            // Văng: mảnh gần tâm bay mạnh hơn
            Vector2 dir = cen - center;
            float mag = dir.magnitude;
            // A shard whose centroid sits on the click point gets a random direction instead of a
            // zero vector.
            if (mag < 0.01f) { dir = UnityEngine.Random.insideUnitCircle.normalized; mag = 0.01f; }
            else dir /= mag;
            float closeness = Mathf.Clamp01(mag / Mathf.Max(1f, maxR));
            pieces.Add(new Piece
            {
                rt = rt, cr = cr,
                vel  = dir * burstSpeed * Mathf.Lerp(1.35f, 0.5f, closeness) * UnityEngine.Random.Range(0.8f, 1.25f),
                spin = UnityEngine.Random.Range(-spinSpeed, spinSpeed),
                delay = closeness * 0.12f,
                basePos = cen - centerSP
            });
        }
        Log($"Đã dựng {pieces.Count} mảnh. Ảnh={srcTex.width}x{srcTex.height}, " +
            $"nguồn={(snapOK ? "ảnh chụp" : "sprite nền")}, vùng panel={panelScreen}.");

        // ------- Mesh vết nứt -------
        // Mọi đoạn nứt gom vào một mesh vẽ bằng texture trắng, nằm trên cùng các mảnh.
        // Các đoạn nứt trùng đúng mép mảnh.
        List<Vector4> segs   = new List<Vector4>();   // xy = điểm đầu, zw = điểm cuối (toạ độ quanh tâm)
        List<Vector2> segDist = new List<Vector2>();  // x = khoảng cách gần, y = khoảng cách xa
        List<Vector2> segW    = new List<Vector2>();  // x = bề dày đầu gần, y = bề dày đầu xa
        // Crack points use the same screen-center-relative frame as the shard positions.
        Vector2 oc = center - centerSP;               // tâm tính quanh giữa panel
        for (int a = 0; a < n; a++)
        {
            int a2 = (a + 1) % n;
            // Đoạn từ điểm bấm tới vòng đầu tiên trên tia
            AddSeg(segs, segDist, segW, oc, dots[a, 0] - centerSP, oc, maxR);
            // Các đoạn tiếp theo dọc tia
            for (int k = 0; k < L - 1; k++)
                AddSeg(segs, segDist, segW, dots[a, k] - centerSP, dots[a, k + 1] - centerSP, oc, maxR);
            // Các đoạn vòng nối sang tia kế bên
            for (int k = 0; k < L; k++)
                AddSeg(segs, segDist, segW, dots[a, k] - centerSP, dots[a2, k] - centerSP, oc, maxR);
        }

        GameObject cg = new GameObject("Cracks", typeof(RectTransform), typeof(CanvasRenderer));
        RectTransform crackRT = cg.GetComponent<RectTransform>();
        crackRT.SetParent(ort, false);
        crackRT.pivot = crackRT.anchorMin = crackRT.anchorMax = new Vector2(0.5f, 0.5f);
        crackRT.sizeDelta = Vector2.zero;
        crackRT.anchoredPosition = Vector2.zero;
        // Last sibling, so the crack mesh draws over every shard.
        crackRT.SetAsLastSibling();

        Mesh crackMesh = new Mesh();
        crackMesh.MarkDynamic();
        meshes.Add(crackMesh);
        CanvasRenderer crackCR = cg.GetComponent<CanvasRenderer>();
        crackCR.SetMaterial(polyMat, Texture2D.whiteTexture);
        crackCR.SetMesh(crackMesh);

        // ==================================================================
        //  GIAI ĐOẠN 1: nứt lan từ điểm bấm ra mép; mảnh rung lắc
        // ==================================================================
        float t = 0f;
        while (t < crackDuration)
        {
            t += Time.unscaledDeltaTime;
            float u = Mathf.Clamp01(t / Mathf.Max(0.01f, crackDuration));
            // Ease-out growth: at u=0.5 the crack front is already at 0.75·maxR.
            float leadR = maxR * (1f - (1f - u) * (1f - u));

            BuildCrackMesh(crackMesh, segs, segDist, segW, leadR, leadR);
            crackCR.SetMesh(crackMesh);

            // One offset shared by all shards makes the panel shake as a whole, growing linearly
            // from 0 to shakeStrength.
            Vector2 sh2 = UnityEngine.Random.insideUnitCircle * (shakeStrength * u);
            for (int i = 0; i < pieces.Count; i++)
                if (pieces[i].rt != null) pieces[i].rt.anchoredPosition = pieces[i].basePos + sh2;

            yield return null;
        }

        // Nứt kín rồi mới tua LẠI từ tâm một lượt ánh sáng — lúc này cả panel đã phủ
        // vết nứt nên dải sáng đi qua vết nào cũng thấy nét phình ra.
        BuildCrackMesh(crackMesh, segs, segDist, segW, maxR * 1.01f, -99999f);
        crackCR.SetMesh(crackMesh);
        for (int i = 0; i < pieces.Count; i++)
            if (pieces[i].rt != null) pieces[i].rt.anchoredPosition = pieces[i].basePos;

        float hold = 0f;
        // With holdAfterCrack at 0 this loop is skipped and no glint sweep plays.
        while (hold < holdAfterCrack)
        {
            hold += Time.unscaledDeltaTime;
            float hu = Mathf.Clamp01(hold / Mathf.Max(0.01f, holdAfterCrack));
            // The sweep runs from -0.6·band to maxR+0.6·band; with glintBand 150 that is -90 to
            // maxR+90 px.
            float glowCenter = Mathf.Lerp(-glintBand * 0.6f, maxR + glintBand * 0.6f, hu);
            BuildCrackMesh(crackMesh, segs, segDist, segW, maxR * 1.01f, glowCenter);
            crackCR.SetMesh(crackMesh);
            yield return null;
        }
        BuildCrackMesh(crackMesh, segs, segDist, segW, maxR * 1.01f, -99999f);
        crackCR.SetMesh(crackMesh);

        // ==================================================================
        //  GIAI ĐOẠN 2: vỡ — mảnh văng + rơi, vết nứt mờ nhanh rồi biến mất
        // ==================================================================
        float t2 = 0f;
        while (t2 < shatterDuration)
        {
            // Unscaled time keeps the effect running when Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            t2 += dt;
            float u = Mathf.Clamp01(t2 / Mathf.Max(0.01f, shatterDuration));

            // Cracks fade out linearly and are fully gone by a third of the shatter phase.
            crackCR.SetAlpha(Mathf.Clamp01(1f - u * 3f));   // nứt biến mất sớm nhất

            for (int i = 0; i < pieces.Count; i++)
            {
                Piece p = pieces[i];
                if (p.rt == null) continue;
                // A delayed shard neither moves nor fades. Piece is a struct, so the decremented
                // delay must be written back.
                if (p.delay > 0f) { p.delay -= dt; pieces[i] = p; continue; }

                p.vel.y -= gravity * dt;
                p.rt.anchoredPosition += p.vel * dt;
                p.rt.localRotation = p.rt.localRotation * Quaternion.Euler(0, 0, p.spin * dt);
                // Mờ: 60% đầu giữ nguyên, 40% cuối giảm dần
                float a = u < 0.6f ? 1f : 1f - (u - 0.6f) / 0.4f;
                p.cr.SetAlpha(Mathf.Clamp01(a));
                pieces[i] = p;
            }
            yield return null;
        }

        // ------- Dọn dẹp -------
        foreach (Mesh m in meshes) if (m != null) Destroy(m);
        if (shot != null) Destroy(shot);
        if (ort != null) Destroy(ort.gameObject);
        // running is cleared only here, so Shatter calls made during the whole effect are
        // rejected.
        running = false;
        Log("Xong, đã dọn lớp phủ.");
        onComplete?.Invoke();
    }

    // ======================================================================
    //  Mesh polygon: quạt tam giác từ đỉnh đầu tiên
    // ======================================================================
    private static Mesh BuildPolyMesh(Vector2[] pts, Vector2[] uvs, Color col)
    {
        Mesh m = new Mesh();
        m.MarkDynamic();
        int num = pts.Length;
        var v = new Vector3[num];
        var c = new Color[num];
        for (int i = 0; i < num; i++) { v[i] = new Vector3(pts[i].x, pts[i].y, 0f); c[i] = col; }

        // Fan triangulation from vertex 0 needs at least 3 points and a convex polygon. The
        // triangles and quads built above meet both.
        int[] tri = new int[(num - 2) * 3];
        int ti = 0;
        for (int i = 0; i < num - 2; i++)
        {
            tri[ti++] = 0; tri[ti++] = i + 1; tri[ti++] = i + 2;
        }
        m.vertices = v; m.uv = uvs; m.colors = c; m.triangles = tri;
        m.RecalculateBounds();
        return m;
    }

    // ======================================================================
    //  Vết nứt: thêm một đoạn vào danh sách, tính bề dày
    // ======================================================================
    /// <summary>
    /// Thêm một đoạn nứt. Đầu GẦN tâm luôn được đặt làm điểm đầu để bề dày mảnh dần
    /// đúng hướng ra ngoài. Bề dày mỗi đoạn lệch ngẫu nhiên quanh crackWidth và thu
    /// nhỏ theo khoảng cách tới tâm (crackTaper).
    /// </summary>
    private void AddSeg(List<Vector4> segs, List<Vector2> dists, List<Vector2> widths,
                        Vector2 a, Vector2 b, Vector2 center, float maxR)
    {
        // Đảm bảo đầu ở GẦN tâm là điểm đầu, để "mảnh ra ngoài" luôn cố định.
        float dA = Vector2.Distance(a, center), dB = Vector2.Distance(b, center);
        // Swapping puts the end nearer the click first, so taper and glow always run outward along
        // the segment.
        if (dB < dA)
        {
            Vector2 t = a; a = b; b = t;
            float dT = dA; dA = dB; dB = dT;
        }
        segs.Add(new Vector4(a.x, a.y, b.x, b.y));
        dists.Add(new Vector2(dA, dB));

        // Half width, because the quad extends this far on each side of the line. crackWidth 3.5
        // gives 1.75 px per side.
        float baseW = Mathf.Max(0.3f, crackWidth * 0.5f);
        float v1 = 1f + UnityEngine.Random.Range(-crackWidthVariation, crackWidthVariation);
        float R = Mathf.Max(1f, maxR);
        // With taper 0.75, an end at maxR is scaled by lerp(1, 0.18, 0.75) ≈ 0.385.
        float w0 = Mathf.Lerp(1f, 0.18f, crackTaper * Mathf.Clamp01(dA / R));
        float w1 = Mathf.Lerp(1f, 0.18f, crackTaper * Mathf.Clamp01(dB / R));
        widths.Add(new Vector2(Mathf.Max(0.3f, baseW * v1 * w0), Mathf.Max(0.3f, baseW * v1 * w1)));
    }

    /// <summary>
    /// Mesh vết nứt: đường thẳng nhận ánh sáng quét qua thì nét PHÌNH DÀY.
    /// Mỗi đầu đoạn tính RIÊNG theo tâm của dải sáng nên ánh sáng đuổi theo từng đầu,
    /// không phình cả đoạn vết nứt cùng lúc. reveal = khoảng cách nứt đã lan tới.
    /// glowCenter = khoảng cách từ tâm tới tâm dải sáng (rất âm = không có sáng).
    /// </summary>
    private void BuildCrackMesh(Mesh m, List<Vector4> segs, List<Vector2> dists,
                                List<Vector2> widths, float reveal, float glowCenter)
    {
        // These lists are static and shared by all instances; each call clears them before
        // refilling.
        _v.Clear(); _uv.Clear(); _c.Clear(); _t.Clear();
        float band = Mathf.Max(1f, glintBand);

        for (int i = 0; i < segs.Count; i++)
        {
            Vector2 p0 = new Vector2(segs[i].x, segs[i].y);
            Vector2 p1 = new Vector2(segs[i].z, segs[i].w);
            float d0 = dists[i].x, d1 = dists[i].y;
            float w0 = widths[i].x, w1 = widths[i].y;
            // A segment whose near end the crack front has not reached yet is left out entirely.
            if (d0 > reveal) continue;                                     // vết nứt chưa lan tới

            // Nứt vừa lan tới giữa đoạn thì nét kéo dài tới đó, không nhảy cóc
            if (d1 > reveal)
            {
                // Fraction of the segment already reached, so the visible part grows smoothly with
                // the front.
                float f = Mathf.Clamp01((reveal - d0) / Mathf.Max(0.0001f, d1 - d0));
                p1 = Vector2.Lerp(p0, p1, f);
                w1 = Mathf.Lerp(w0, w1, f);
                d1 = reveal;
            }

            Vector2 dir = p1 - p0;
            // Skips near-zero-length segments, whose normal could not be normalized.
            if (dir.sqrMagnitude < 0.0001f) continue;
            Vector2 nrm = new Vector2(-dir.y, dir.x).normalized;

            // Đầu nào bị ánh sáng chiếu tới thì phình riêng đầu đó
            float g0 = Mathf.Clamp01(1f - Mathf.Abs(d0 - glowCenter) / band);
            // Squaring sharpens the falloff, so brightness peaks in the middle of the band.
            g0 *= g0;
            float g1 = Mathf.Clamp01(1f - Mathf.Abs(d1 - glowCenter) / band);
            g1 *= g1;
            // With glintWidthBoost 2.2, an end at the band center is drawn 3.2× as wide.
            Vector2 n0 = nrm * (w0 * (1f + glintWidthBoost * g0));
            Vector2 n1 = nrm * (w1 * (1f + glintWidthBoost * g1));
            Color c0 = Color.Lerp(crackColor, glintColor, g0);
            Color c1 = Color.Lerp(crackColor, glintColor, g1);
            int vi = _v.Count;
            _v.Add(new Vector3(p0.x - n0.x, p0.y - n0.y, 0f));
            _v.Add(new Vector3(p0.x + n0.x, p0.y + n0.y, 0f));
            _v.Add(new Vector3(p1.x + n1.x, p1.y + n1.y, 0f));
            _v.Add(new Vector3(p1.x - n1.x, p1.y - n1.y, 0f));
            _uv.Add(new Vector2(0f, 0f)); _uv.Add(new Vector2(0f, 1f));
            _uv.Add(new Vector2(1f, 1f)); _uv.Add(new Vector2(1f, 0f));
            _c.Add(c0); _c.Add(c0); _c.Add(c1); _c.Add(c1);
            _t.Add(vi); _t.Add(vi + 1); _t.Add(vi + 2);
            _t.Add(vi); _t.Add(vi + 2); _t.Add(vi + 3);
        }

        m.Clear();
        // An empty list leaves the mesh cleared, which draws nothing.
        if (_v.Count == 0) return;          // mesh rỗng
        m.SetVertices(_v);
        m.SetUVs(0, _uv);
        m.SetColors(_c);
        m.SetTriangles(_t, 0);
        m.RecalculateBounds();
    }

    /// <summary>Khoảng cách từ điểm p (trong rect) tới cạnh rect theo hướng d.</summary>
    private static float RayLenToRect(Vector2 p, Vector2 d, Rect r)
    {
        const float eps = 1e-5f;
        float t = float.MaxValue;
        if (d.x > eps)       t = Mathf.Min(t, (r.xMax - p.x) / d.x);
        else if (d.x < -eps) t = Mathf.Min(t, (r.xMin - p.x) / d.x);
        if (d.y > eps)       t = Mathf.Min(t, (r.yMax - p.y) / d.y);
        else if (d.y < -eps) t = Mathf.Min(t, (r.yMin - p.y) / d.y);
        // At least 1, so every ray has a usable length even when the point sits on the edge.
        return Mathf.Max(1f, t);
    }

    private void Log(string msg)
    {
        if (debugLog) Debug.Log($"[PanelShatter] {msg}");
    }
}
