using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

// ---------------------------------------------------------------------------
//  Bản đồ nhỏ của màn Sinh tồn.
//
//  Toàn bộ hình được tạo bằng code:
//      · ảnh nền: tô màu từng ô, lấy màu trung bình của lát mà tilemap vẽ ở đó;
//      · chấm đỏ: chấm trắng nhuộm đỏ, nên chỉnh inspector lại được;
//      · viền: vòng tròn trắng nhuộm tím.
//
//  Kéo ảnh nền và lớp chứa chấm vào hai ô. Bỏ trống ô lớp thì dùng chính object
//  này. Bỏ trống ô nền thì không dựng nền.
// ---------------------------------------------------------------------------
public class SurvivalMiniMap : MonoBehaviour
{
    [Header("Màu")]
    public Color mauRuong = new Color(0.95f, 0.22f, 0.18f);
    public Color mauVong = new Color(0.78f, 0.42f, 1f, 0.95f);
    public Color mauVongKe = new Color(1f, 1f, 1f, 0.85f);
    public Color mauMinh = new Color(1f, 0.96f, 0.6f);
    public Color mauNenTrong = new Color(0.10f, 0.08f, 0.13f, 1f);

    [Header("Thành phần (tool dựng giao diện gán sẵn)")]
    [Tooltip("Ảnh nền bản đồ. Để trống thì tự dựng.")]
    public RawImage nen;
    [Tooltip("Lớp chứa chấm và vòng, cùng khung với ảnh nền. Để trống thì dùng chính object này.")]
    public RectTransform lop;

    [Header("Cỡ (điểm ảnh giao diện)")]
    public float coChamRuong = 7f;
    public float coMinh = 16f;
    [Tooltip("Khung nhìn nhỏ nhất, tính bằng nửa cạnh (đơn vị thế giới). Không thu nhỏ hơn mức này.")]
    public float khungNhoNhat = 12f;

    // Vị trí rương chưa mở, chỉ lấy lại khi phiên bản rương đổi.
    private readonly List<Vector2> viTriRuong = new List<Vector2>();
    private readonly List<Image> chamRuong = new List<Image>();
    private int phienBanRuong = -1;

    private Texture2D anhNen;
    private int hatDaDung;
    private float nuaNhin = -1f;

    private Image vong, vongKe, minh;
    private readonly List<Image> chamNguoi = new List<Image>();
    private Vector2 tamNhin;
    private float hanVe, hanThuNen;

    void Awake()
    {
        // Every dot, ring and arrow is parented to lop, so DatCho and KepMep measure positions
        // against its rect.
        if (lop == null) lop = (RectTransform)transform;
        // A separate Canvas keeps the 12 Hz repositioning from rebuilding the parent canvas;
        // overrideSorting false keeps the parent's draw order.
        if (GetComponent<Canvas>() == null) gameObject.AddComponent<Canvas>().overrideSorting = false;

        // Created in this order so the current ring draws above the next one, and the arrow goes
        // above both.
        vongKe = TaoAnh("VongKe", AnhVong(), mauVongKe);
        vong = TaoAnh("Vong", AnhVong(), mauVong);
        minh = TaoAnh("Minh", AnhMuiTen(), mauMinh);
        minh.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Resetting both values makes re-enabling rebuild the background and snap the view instead of
    /// easing in.
    /// </summary>
    void OnDisable() { hatDaDung = 0; nuaNhin = -1f; }

    void OnDestroy()
    {
        if (anhNen != null) Destroy(anhNen);
    }

    void Update()
    {
        if (SurvivalFighter.Local == null) return;

        // Hạt giống bản đồ đổi thì dựng lại nền; chưa dựng được thì thử lại sau một giây.
        int hat = SurvivalWorldView.HatGiong;
        // A seed of 0 means the map is not known yet, so nothing is built.
        if (hat != 0 && hat != hatDaDung && Time.unscaledTime >= hanThuNen)
        {
            phienBanRuong = -1;          // dựng lại vị trí ruồng theo đúng bản đồ này
            if (DungNen()) hatDaDung = hat;
            else hanThuNen = Time.unscaledTime + 1f;
        }

        if (Time.unscaledTime < hanVe) return;
        // Drawing is throttled to 12 times a second of unscaled time, so it keeps running while
        // the game is paused.
        hanVe = Time.unscaledTime + 1f / 12f;
        Ve();
    }

    private void Ve()
    {
        SVTranMsg t = PlayerSurvival.TranCuoi;
        Vector2 tam = SurvivalConfig.TAM_BAN_DO;
        // Half of the 96-unit square the background texture covers; it must match N in DungNen.
        float nuaBan = 48f;

        // Vòng chỉ hiện ở pha 3, khi đã nhỏ hơn bản đồ một nấc. Khung nhìn rộng hơn
        // vòng (2.2 lần bán kính), không nhỏ hơn khungNhoNhat và không lớn hơn bản đồ.
        bool hien = t.pha == 3 && 0.1f < t.banKinhBo && t.banKinhBo < nuaBan * 1.5f;
        // The next ring is drawn only while it is at least 0.05 smaller than the current ring.
        bool keCo = hien && 0.05f < t.banKinhBoKe && t.banKinhBoKe < t.banKinhBo - 0.05f;

        float nhinMuc = nuaBan;
        Vector2 tamMuc = tam;
        if (hien)
        {
            // Hai vòng hiện cùng lúc thì khung phải chứa cả hai.
            float rong = keCo ? Mathf.Max(t.banKinhBo, t.banKinhBoKe) : t.banKinhBo;
            // Example: radius 10 gives 22, which stays within [khungNhoNhat, 48].
            nhinMuc = Mathf.Clamp(rong * 2.2f, khungNhoNhat, nuaBan);
            // Theo tâm của vòng.
            tamMuc = t.tamBo;
        }
        // Giữ khung nhìn nằm trọn trong bản đồ.
        float trongPhep = nuaBan - nhinMuc;
        tamMuc.x = Mathf.Clamp(tamMuc.x, tam.x - trongPhep, tam.x + trongPhep);
        tamMuc.y = Mathf.Clamp(tamMuc.y, tam.y - trongPhep, tam.y + trongPhep);

        // The first draw snaps straight to the target; later draws close 18% of the gap each time.
        if (nuaNhin < 0f) { nuaNhin = nhinMuc; tamNhin = tamMuc; }
        nuaNhin = Mathf.Lerp(nuaNhin, nhinMuc, 0.18f);
        tamNhin = Vector2.Lerp(tamNhin, tamMuc, 0.18f);

        // Dời uvRect của ảnh nền có sẵn thay vì dựng lại texture mỗi lần vẽ.
        if (nen != null)
        {
            Vector2 gócNhìn = tamNhin - Vector2.one * nuaNhin;
            Vector2 gócBùng = tam - Vector2.one * nuaBan;
            // Example: a half view of 12 gives a scale of 0.25, and a view centred on the map
            // gives an offset of 36/96 = 0.375.
            float tyLe = nuaNhin * 2f / 96f;
            nen.uvRect = new Rect((gócNhìn - gócBùng) / 96f, new Vector2(tyLe, tyLe));
        }

        DatVong(vong, hien, t.tamBo, t.banKinhBo);
        DatVong(vongKe, keCo, t.tamBoKe, t.banKinhBoKe);

        VeRuong();
        VeNguoiMatThan();

        Vector2 minhTai = SurvivalFighter.Local.transform.position;
        bool cho; DatCho(minh.rectTransform, minhTai, out cho);
        minh.enabled = true;
        // Mình ra ngoài khung nhìn thì kẹp mũi tên vào mép lớp.
        if (!cho) KepMep(minh.rectTransform);

        Vector2 h = SurvivalHUD.HuongNhin;
        // The arrow sprite points up (+y), so 90° is subtracted; direction (1,0) gives -90°, which
        // points right.
        float and = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg - 90f;
        minh.rectTransform.localRotation = Quaternion.Euler(0, 0, and);
        minh.rectTransform.sizeDelta = Vector2.one * coMinh;
    }

    // Chấm cho từng rương chưa mở.
    private void VeRuong()
    {
        SurvivalWorldView sv = SurvivalWorldView.Instance;
        if (sv == null) return;
        // Chest positions are fetched again only when the world view's version changes, or after a
        // new seed resets the version to -1.
        if (sv.PhienBanRuong != phienBanRuong)
        {
            phienBanRuong = sv.PhienBanRuong;
            sv.LayRuongChuaMo(viTriRuong);
        }

        // Thêm chấm còn thiếu rồi đưa hai vòng và mũi tên lên trên cùng.
        while (chamRuong.Count < viTriRuong.Count)
        {
            chamRuong.Add(TaoAnh("Ruong", AnhCham(), mauRuong));
            vongKe.transform.SetAsLastSibling();
            vong.transform.SetAsLastSibling();
            minh.transform.SetAsLastSibling();
        }
        for (int i = 0; i < chamRuong.Count; i++)
        {
            Image c = chamRuong[i];
            if (i >= viTriRuong.Count) { c.enabled = false; continue; }
            bool trong; DatCho(c.rectTransform, viTriRuong[i], out trong);
            // Ngoài khung nhìn thì ẩn.
            c.enabled = trong;
            c.rectTransform.sizeDelta = Vector2.one * coChamRuong;
        }
    }

    // Vị trí người được hiện tạm thời và lúc thôi hiện.
    private static Vector2[] nguoiMatThan = new Vector2[0];
    private static float hetMatThan;

    /// <summary>
    /// Hiện các vị trí người này trên bản đồ nhỏ trong <paramref name="giay"/> giây
    /// (ít nhất 0.1 giây).
    /// </summary>
    public static void HienNguoi(Vector2[] ds, float giay)
    {
        nguoiMatThan = ds ?? new Vector2[0];
        hetMatThan = Time.unscaledTime + Mathf.Max(0.1f, giay);
    }

    private void VeNguoiMatThan()
    {
        // Once the time runs out, n is 0 and every dot in the pool is hidden.
        int n = Time.unscaledTime < hetMatThan ? nguoiMatThan.Length : 0;
        while (chamNguoi.Count < n)
        {
            chamNguoi.Add(TaoAnh("MatThan", AnhCham(), new Color(1f, 0.72f, 0.18f)));
            minh.transform.SetAsLastSibling();
        }
        for (int i = 0; i < chamNguoi.Count; i++)
        {
            Image c = chamNguoi[i];
            if (i >= n) { c.enabled = false; continue; }
            bool trong; DatCho(c.rectTransform, nguoiMatThan[i], out trong);
            c.enabled = trong;
            // To hơn chấm rương một chút và nhấp nháy cỡ, để phân biệt với rương.
            c.rectTransform.sizeDelta = Vector2.one * (coChamRuong + 3f + 2f * Mathf.Sin(Time.unscaledTime * 8f));
        }
    }

    /// <summary>
    /// Vòng an toàn / vòng sắp tới: đặt tại tâm, cỡ theo bán kính đổi sang điểm ảnh giao diện.
    /// </summary>
    private void DatVong(Image v, bool hien, Vector2 tam, float banKinh)
    {
        v.enabled = hien;
        if (!hien) return;
        bool trong; DatCho(v.rectTransform, tam, out trong);
        // UI pixels per world unit. Example: a 200 px layer and a half view of 12 give about 8.3.
        // The ring in the sprite sits at radius 61 of 64, so it is drawn just inside this size.
        float ti = lop.rect.width / Mathf.Max(0.01f, nuaNhin * 2f);
        v.rectTransform.sizeDelta = Vector2.one * banKinh * 2f * ti;
    }

    /// <summary>Đặt rt theo toạ độ thế giới; trongKhung cho biết điểm có nằm trong khung nhìn (chưa kẹp mép).</summary>
    private void DatCho(RectTransform rt, Vector2 the, out bool trongKhung)
    {
        Vector2 lop2 = lop.rect.size;
        // g is the position across the view from 0 to 1. Anchors are centred, so g = (0.5, 0.5)
        // lands at (0, 0).
        Vector2 g = (the - (tamNhin - Vector2.one * nuaNhin)) / Mathf.Max(0.01f, nuaNhin * 2f);
        trongKhung = 0f <= g.x && g.x <= 1f && 0f <= g.y && g.y <= 1f;
        rt.anchoredPosition = new Vector2((g.x - 0.5f) * lop2.x, (g.y - 0.5f) * lop2.y);
    }

    /// <summary>Kẹp mũi tên vào trong lớp, không cho nó ra khỏi lớp.</summary>
    private void KepMep(RectTransform rt)
    {
        // Half the layer minus half the arrow. Example: a 200 px layer and coMinh 16 give ±92.
        Vector2 c = lop.rect.size * 0.5f - Vector2.one * coMinh * 0.5f;
        Vector2 p = rt.anchoredPosition;
        rt.anchoredPosition = new Vector2(Mathf.Clamp(p.x, -c.x, c.x), Mathf.Clamp(p.y, -c.y, c.y));
    }

    private Image TaoAnh(string ten, Sprite s, Color mau)
    {
        var go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(lop, false);
        var rt = (RectTransform)go.transform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        Image im = go.AddComponent<Image>();
        im.sprite = s;
        im.color = mau;
        // Turning off raycast keeps the map from catching clicks. Images start hidden until a draw
        // enables them.
        im.raycastTarget = false;
        im.enabled = false;
        return im;
    }

    // -------------------------------------------------------------- nền

    private bool DungNen()
    {
        // Without a background image there is nothing to build, so the seed is counted as done.
        if (nen == null) return true;   // chưa gán ảnh nền: không cần dựng
        int N = Mathf.RoundToInt(96f);
        // The texture is created at runtime, so the old one must be destroyed when it is replaced.
        if (anhNen == null || anhNen.width != N)
        {
            if (anhNen != null) Destroy(anhNen);
            anhNen = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
        }

        Color[] px = new Color[N * N];
        // Mặc định là màu nền trong; ô không có lát nào giữ màu này.
        for (int i = 0; i < px.Length; i++) px[i] = mauNenTrong;
        // If reading the tilemaps throws, co stays true, so this seed is still marked as built.
        bool co = true;
        try
        {
            // Zero matching tilemaps returns false, so Update tries again one second later.
            co = ToTuTilemap(px, N) > 0;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SinhTon] Bản đồ nhỏ không dựng được nền từ tilemap: {e.Message}");
        }
        anhNen.SetPixels(px);
        anhNen.Apply(false);
        nen.texture = anhNen;
        nen.color = Color.white;
        return co;
    }

    // Tô nền từ các tilemap đang hiện của màn SinhTon, lớp dưới trước, lớp trên đè lên.
    private int ToTuTilemap(Color[] px, int N)
    {
        // Xếp lớp của Unity: sorting layer trước rồi mới đến thứ tự của từng layer.
        var lop = new List<Tilemap>();
        foreach (Tilemap t in UnityEngine.Object.FindObjectsByType<Tilemap>(FindObjectsSortMode.None))
        {
            // Only tilemaps in the scene named "SinhTon" that have an enabled renderer are used.
            if (t == null || t.gameObject.scene.name != "SinhTon") continue;
            var r = t.GetComponent<TilemapRenderer>();
            if (r == null || !r.enabled) continue;
            lop.Add(t);
        }
        // Sorted in ascending order, so later tilemaps overwrite pixels painted by earlier ones.
        lop.Sort((a, b) =>
        {
            var ra = a.GetComponent<TilemapRenderer>();
            var rb = b.GetComponent<TilemapRenderer>();
            int sa = SortingLayer.GetLayerValueFromID(ra.sortingLayerID);
            int sb = SortingLayer.GetLayerValueFromID(rb.sortingLayerID);
            if (sa != sb) return sa.CompareTo(sb);
            return ra.sortingOrder.CompareTo(rb.sortingOrder);
        });

        // If the layer is missing, NameToLayer returns -1, and no tilemap is treated as an
        // obstacle.
        int vatCan = LayerMask.NameToLayer("VatCan");
        Vector2 goc = SurvivalConfig.TAM_BAN_DO - Vector2.one * (N * 0.5f);
        // Mỗi sprite chỉ tính màu trung bình một lần.
        Dictionary<Sprite, Color> banMau = new Dictionary<Sprite, Color>();
        // Bản đọc được của từng texture, đọc một lần và bỏ khi dựng xong.
        var banDoc = new Dictionary<Texture2D, Texture2D>();
        try
        {
            foreach (Tilemap t in lop)
            {
                bool vc = t.gameObject.layer == vatCan;
                for (int iy = 0; iy < N; iy++)
                    for (int ix = 0; ix < N; ix++)
                    {
                        // One pixel per world unit, sampled at the centre of each cell.
                        Sprite s = t.GetSprite(t.WorldToCell(new Vector3(goc.x + ix + 0.5f, goc.y + iy + 0.5f, 0)));
                        if (s == null) continue;
                        if (!banMau.TryGetValue(s, out Color mau)) banMau[s] = mau = MauTrungBinh(s, banDoc);
                        if (mau.a < 0.1f) continue;       // trong suốt: lớp dưới lộ ra
                        // Lớp vật cản được làm tối đi để nổi lên trên nền.
                        if (vc) mau = Color.Lerp(mau, Color.black, 0.45f);
                        mau.a = 1f;
                        px[iy * N + ix] = mau;
                    }
            }
        }
        finally
        {
            foreach (Texture2D tam in banDoc.Values)
                if (tam != null) Destroy(tam);
        }
        // Counts tilemaps, not painted cells.
        return lop.Count;
    }

    // Texture có thể không bật read/write: blit qua RenderTexture rồi ReadPixels.
    // RenderTexture.active cũ phải được trả lại.
    private static Texture2D BanDocDuoc(Texture2D goc)
    {
        RenderTexture rt = RenderTexture.GetTemporary(goc.width, goc.height, 0,
                                                      RenderTextureFormat.ARGB32,
                                                      RenderTextureReadWrite.sRGB);
        RenderTexture truoc = RenderTexture.active;
        try
        {
            // Blitting through a RenderTexture works even for textures that are not CPU-readable.
            // ReadPixels reads from RenderTexture.active.
            Graphics.Blit(goc, rt);
            RenderTexture.active = rt;
            var doc = new Texture2D(goc.width, goc.height, TextureFormat.RGBA32, false);
            doc.ReadPixels(new Rect(0, 0, goc.width, goc.height), 0, 0);
            doc.Apply(false);
            return doc;
        }
        finally
        {
            RenderTexture.active = truoc;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    private static Color MauTrungBinh(Sprite s, Dictionary<Texture2D, Texture2D> banDoc)
    {
        Texture2D goc = s.texture;
        if (goc == null) return Color.clear;
        if (!banDoc.TryGetValue(goc, out Texture2D doc))
        {
            doc = BanDocDuoc(goc);
            banDoc[goc] = doc;
        }
        if (doc == null) return Color.clear;
        Rect o = s.textureRect;
        float R = 0, G = 0, B = 0; int demMau = 0;
        const int bangBan = 5;
        for (int j = 0; j < bangBan; j++)
            for (int i = 0; i < bangBan; i++)
            {
                // A 5×5 grid sampled at cell centres inside the sprite's rect, clamped to the
                // texture.
                int x = Mathf.Clamp(Mathf.FloorToInt(o.x + (i + 0.5f) * o.width / bangBan), 0, doc.width - 1);
                int y = Mathf.Clamp(Mathf.FloorToInt(o.y + (j + 0.5f) * o.height / bangBan), 0, doc.height - 1);
                Color c = doc.GetPixel(x, y);
                // Mostly transparent samples are ignored. If every sample is transparent, the
                // result is clear, and ToTuTilemap then skips the cell.
                if (c.a < 0.5f) continue;
                R += c.r; G += c.g; B += c.b; demMau++;
            }
        return demMau == 0 ? Color.clear : new Color(R / demMau, G / demMau, B / demMau, 1f);
    }

    // -------------------------------------------------------------- hình

    private static Sprite anhCham, anhVong, anhMuiTen;

    private static Sprite AnhCham()
    {
        if (anhCham != null) return anhCham;
        int n = 16;
        anhCham = TaoHinh(n, (x, y, c) =>
        {
            float d = Vector2.Distance(new Vector2(x, y), c) / (n * 0.5f);
            // Solid inside 72% of the radius. The 0.55 band becomes the dark rim in TaoHinh.
            return d < 0.72f ? 1f : d < 1f ? 0.55f : 0f;
        }, true);
        return anhCham;
    }

    private static Sprite AnhVong()
    {
        if (anhVong != null) return anhVong;
        int n = 128;
        anhVong = TaoHinh(n, (x, y, c) =>
        {
            float d = Vector2.Distance(new Vector2(x, y), c);
            float vaoTrong = 61f, dayNet = 2.2f;              // vòng mảnh ở bán kính 61
            return Mathf.Clamp01(1f - Mathf.Abs(d - vaoTrong) / dayNet);
        }, false);
        return anhVong;
    }

    private static Sprite AnhMuiTen()
    {
        if (anhMuiTen != null) return anhMuiTen;
        int n = 32;
        anhMuiTen = TaoHinh(n, (x, y, c) =>
        {
            float u = (x - 16f) / 16f, v = (y - 2f) / 28f;
            if (v < 0f || v > 1f) return 0f;
            float rong = (1f - v) * 0.85f;                    // thân hẹp dần lên mũi
            if (Mathf.Abs(u) > rong) return 0f;
            if (v < 0.22f && Mathf.Abs(u) < (0.22f - v) * 2.2f) return 0f;   // khuyết đuôi
            return 1f;
        }, false);
        return anhMuiTen;
    }

    private delegate float HamDiem(int x, int y, Vector2 tam);

    private static Sprite TaoHinh(int co, HamDiem f, bool vienToi)
    {
        var t = new Texture2D(co, co, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        // (co-1)/2 puts the centre between the middle pixels. For example, it is 7.5 for 16.
        var tam = new Vector2((co - 1) * 0.5f, (co - 1) * 0.5f);
        Color[] px = new Color[co * co];
        for (int y = 0; y < co; y++)
            for (int x = 0; x < co; x++)
            {
                float a = f(x, y, tam);
                // Vành tối mảnh quanh chấm trắng để chấm vẫn rõ trên nền sáng.
                bool vien = vienToi && a > 0f && a < 0.9f;
                px[y * co + x] = vien ? new Color(0f, 0f, 0f, 0.8f) : new Color(1f, 1f, 1f, a);
            }
        t.SetPixels(px);
        t.Apply(false);
        // Pixels per unit equals co, so the sprite is one unit wide; Images resize it with
        // sizeDelta.
        return Sprite.Create(t, new Rect(0, 0, co, co), new Vector2(0.5f, 0.5f), co);
    }
}
