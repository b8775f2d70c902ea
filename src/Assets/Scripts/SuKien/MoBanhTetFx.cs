/*
 * Plays a full-screen 2D animation for opening an event box, envelope or similar container and
 * revealing its rewards, on an overlay canvas built entirely in code. Callers use the static Phat,
 * which lazily creates one persistent instance and queues the request. A single coroutine drains
 * the queue and plays each request through Dien: a shaking build-up, a burst of sprite shards,
 * then either a centered single result or a tray of cards when several containers yield several
 * items. Every UI object is created once in Dung and reused; shards, glows and a shared pool of
 * particle images are recolored or hidden each frame. Timing uses unscaled time, and tapping the
 * backdrop triples the speed for the current request.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Cảnh mở bánh/rương/lì xì nổ ra phần thưởng — màn hình 2D toàn khung hình, tự xây
// (Canvas riêng, chặn bấm xuyên xuống dưới). Mở một chiếc thì hiện món thưởng ở giữa,
// mở nhiều chiếc thì phun xong hiện khay thẻ món.
public class MoBanhTetFx : MonoBehaviour
{
    /// <summary>
    /// One queued animation request; ten, so and bac are parallel arrays read with the same index,
    /// so so and bac must be at least as long as ten.
    /// </summary>
    struct YeuCau
    {
        /// <summary>
        /// Index into FILE_MO, already clamped to its range by Phat; it also selects the fallback
        /// icon, the shard pool and whether the envelope variant is used.
        /// </summary>
        public int loai;
        /// <summary>
        /// Number of containers opened, at least 1 after Phat; above 1 (with more than one name) it
        /// switches the reveal to the card tray.
        /// </summary>
        public int soCai;
        public string[] ten;
        public int[] so;
        /// <summary>
        /// Tier per item, clamped to 0..4 wherever it indexes MAU_BAC or TEN_BAC.
        /// </summary>
        public int[] bac;
        /// <summary>
        /// Adds fireworks, a longer hold on the single result, the "win" sound and the "ĐẠI CÁT!"
        /// label.
        /// </summary>
        public bool trungLon;
    }
    /// <summary>
    /// Pending requests, played strictly in arrival order by ChayHang.
    /// </summary>
    private readonly Queue<YeuCau> hang = new Queue<YeuCau>();
    /// <summary>
    /// The one persistent instance, created on the first successful Phat call.
    /// </summary>
    private static MoBanhTetFx inst;
    /// <summary>
    /// dangChay is true while ChayHang is draining the queue; tua is set by tapping the backdrop
    /// and reset before each request.
    /// </summary>
    private bool dangChay, tua;

    /// <summary>
    /// False both when no instance exists yet and when the queue is idle.
    /// </summary>
    public static bool DangChay => inst != null && inst.dangChay;

    /// <summary>
    /// Returns false without queuing when there are no reward names or the app runs in batch mode;
    /// otherwise it queues the request and returns true.
    /// </summary>
    public static bool Phat(int loai, int soCai, string[] ten, int[] so, int[] bac, bool trungLon)
    {
        if (ten == null || ten.Length == 0 || Application.isBatchMode) return false;
        // First call builds the GameObject, keeps it across scene loads and constructs all UI via
        // Dung before anything is queued.
        if (inst == null)
        {
            GameObject go = new GameObject("[MoBanhTetFx]");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<MoBanhTetFx>();
            inst.Dung();
        }
        // Out-of-range loai is clamped, so for example 20 becomes 13 and -1 becomes 0; soCai of 0
        // becomes 1.
        inst.hang.Enqueue(new YeuCau { loai = Mathf.Clamp(loai, 0, FILE_MO.Length - 1), soCai = Mathf.Max(1, soCai), ten = ten, so = so, bac = bac, trungLon = trungLon });
        // StartCoroutine runs ChayHang up to its first yield at once, so dangChay is already true
        // on return and later calls only enqueue.
        if (!inst.dangChay) inst.StartCoroutine(inst.ChayHang());
        return true;
    }

    private Canvas canvas;
    private CanvasGroup nhom;
    private RectTransform goc;
    private Image nen, tia, raldavex, banh, vong, chop, tiaKq, raldavexKq, kq;
    private TextMeshProUGUI chu1, chu2;
    private RectTransform khay;
    /// <summary>
    /// Procedural sprites shared by all instances, generated once in Dung.
    /// </summary>
    private static Sprite spTia, spRaldavex, spVong, spCham;
    /// <summary>
    /// Five tier colors, tier 0 to 4, paired index for index with TEN_BAC.
    /// </summary>
    private static readonly Color[] MAU_BAC = { new Color32(235, 235, 235, 255), new Color32(120, 225, 120, 255),
        new Color32(100, 170, 255, 255), new Color32(195, 115, 255, 255), new Color32(255, 205, 60, 255) };
    private static readonly string[] TEN_BAC = { "THƯỜNG", "KHÁ", "HIẾM", "QUÝ", "CỰC HIẾM" };
    /// <summary>
    /// Resources paths of opening strips; the position in this array is the loai value.
    /// </summary>
    private static readonly string[] FILE_MO = { "SuKienTet/mo_chung", "SuKienTet/mo_day", "SuKienTet/mo_lixi_do", "SuKienTet/mo_lixi_vang",
        "GioTo/mo_ruong_thang", "GioTo/mo_ruong_an_ui", "TraoCo/mo_phong_bao", "CuaKenh/mo_ruong_cua", "CuaKenh/mo_ruong_cua_vang",
        "TrungThu/mo_banh", "TrungThu/mo_tho", "Halloween/mo_ruong_bi_ngo", "GiangSinh/mo_tat", "GiangSinh/mo_tui" };
    /// <summary>
    /// Cache keyed by path; an empty array is cached too, so a missing strip is not reloaded on
    /// later requests.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> khungMo = new Dictionary<string, Sprite[]>();
    // Khung mở cắt từ một dải ảnh ngang (mỗi khung vuông); thiếu ảnh thì dùng icon món.
    private static Sprite[] KhungMo(int loai)
    {
        // Builds the opening frames for a container type, reading its path from FILE_MO.
        string duong = FILE_MO[loai];
        if (khungMo.TryGetValue(duong, out Sprite[] cached)) return cached;
        Texture2D tex = Resources.Load<Texture2D>(duong);
        var dsach = new List<Sprite>();
        if (tex != null)
        {
            tex.filterMode = FilterMode.Point;
            // A horizontal strip is cut into square frames of side equal to its height, e.g. a
            // 1024×128 texture gives 8 frames of 128×128; a texture narrower than tall still
            // yields one frame.
            int so = Mathf.Max(1, tex.width / Mathf.Max(1, tex.height));
            for (int i = 0; i < so; i++)
                dsach.Add(Sprite.Create(tex, new Rect(i * tex.height, 0, tex.height, tex.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect));
        }
        else if (loai == 10)
        {
            if (ThoAnh.Ngoi != null) dsach.Add(ThoAnh.Ngoi);
        }
        else if (loai == 12 || loai == 13)
        {
            ItemData m = ItemData.FindItem(loai == 12 ? "GS_tat_noel" : "GS_tui_qua_noel");
            if (m != null && m.icon != null) dsach.Add(m.icon);
        }
        else if (loai == 11)
        {
            ItemData m = ItemData.FindItem("HW_ruong_bi_ngo");
            if (m != null && m.icon != null) dsach.Add(m.icon);
        }
        else if (loai == 9)
        {
            ItemData m = ItemData.FindItem("TT_banh_trung_thu");
            if (m != null && m.icon != null) dsach.Add(m.icon);
        }
        else if (loai >= 4)
        {
            // Type 4 to 7 map to their own item codes and any remaining type reaching this branch
            // (8) uses the gold variant.
            string ma = loai == 4 ? "GTR_ruong_thang" : loai == 5 ? "GTR_ruong_an_ui" : loai == 6 ? "LE304_phong_bao" : loai == 7 ? "HE_ruong_cua" : "HE_ruong_cua_vang";
            ItemData m = ItemData.FindItem(ma);
            if (m != null && m.icon != null) dsach.Add(m.icon);
        }
        return khungMo[duong] = dsach.ToArray();
    }

    // Xu và KC không phải ItemData — nạp khung động riêng.
    private static Sprite[] XuDong() { return Dong("xu_", ref xuDong); }
    private static Sprite[] KcDong() { return Dong("kc_", ref kcDong); }
    /// <summary>
    /// Loads frames named tien plus 1 through 7 under SuKienTet, skipping missing ones, and caches
    /// the result in the given static field.
    /// </summary>
    private static Sprite[] Dong(string tien, ref Sprite[] cache)
    {
        // An empty array is non-null, so a failed load is not retried.
        if (cache != null) return cache;
        var ds = new List<Sprite>();
        for (int i = 1; i <= 7; i++)
        {
            Sprite s = Resources.Load<Sprite>("SuKienTet/" + tien + i);
            if (s != null) ds.Add(s);
        }
        return cache = ds.ToArray();
    }

    /// <summary>
    /// Unscaled time before which Phao will not fire again.
    /// </summary>
    private float henPhao;

    /// <summary>
    /// Builds the whole overlay once; children are created in draw order, so later images render
    /// above earlier ones.
    /// </summary>
    private void Dung()
    {
        if (spTia == null) { spTia = TaoTia(256, 14); spRaldavex = TaoRaldavex(128); spVong = TaoVong(128); spCham = TaoCham(); }

        canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // High sorting order keeps this overlay above other screen-space canvases with lower
        // order.
        canvas.sortingOrder = 5100;
        CanvasScaler dem = gameObject.AddComponent<CanvasScaler>();
        dem.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        dem.referenceResolution = new Vector2(1920, 1080);
        // With a 1920×1080 reference and a 0.5 match, all positions below are in reference units
        // that scale with screen size.
        dem.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();
        nhom = gameObject.AddComponent<CanvasGroup>();

        nen = Anh("Nen", transform, null, new Color(0.06f, 0.02f, 0.02f, 0));
        KeoGian(nen.rectTransform);
        nen.raycastTarget = true; // chặn bấm xuyên xuống giao diện bên dưới khi đang mở
        Button nut = nen.gameObject.AddComponent<Button>();
        nut.transition = Selectable.Transition.None; // nền trong suốt nhưng vẫn nổi — không cho Button đổi màu từ Graphic
        nut.onClick.AddListener(() => tua = true); // chạm để tua nhanh phần còn lại

        // Goc holds everything that shakes; the two text lines are parented to the root instead so
        // screen shake never moves them.
        goc = new GameObject("Goc", typeof(RectTransform)).GetComponent<RectTransform>();
        goc.SetParent(transform, false);

        // Tầng dưới: halo nổ — vẽ trước rồi bánh đè lên trên nó.
        tia = Anh("Tia", goc, spTia, Color.clear);
        tia.rectTransform.sizeDelta = Vector2.one * 900f;
        raldavex = Anh("Raldavex", goc, spRaldavex, Color.clear);
        raldavex.rectTransform.sizeDelta = Vector2.one * 420f;

        tiaKq = Anh("TiaKq", goc, spTia, Color.clear);
        tiaKq.rectTransform.sizeDelta = Vector2.one * 760f;
        raldavexKq = Anh("RaldavexKq", goc, spRaldavex, Color.clear);
        raldavexKq.rectTransform.sizeDelta = Vector2.one * 360f;

        // Mảnh phun, mỗi mảnh có một lớp hào raldavex phía sau.
        for (int i = 0; i < 70; i++)
        {
            haoPhun.Add(Anh("HaoPhun" + i, goc, null, Color.clear));
            phun.Add(Anh("Phun" + i, goc, null, Color.clear));
        }

        banh = Anh("Banh", goc, null, Color.white);
        banh.rectTransform.sizeDelta = Vector2.one * 400f;
        banh.preserveAspect = true;
        kq = Anh("KetQua", goc, null, Color.clear);
        kq.preserveAspect = true;

        vong = Anh("Vong", goc, spVong, Color.clear);
        chop = Anh("Chop", goc, spRaldavex, Color.clear);
        // 160 point images shared by the inward suction effect during build-up and by the
        // Lap/CapNhatHat spark system afterwards.
        for (int i = 0; i < 160; i++) hat.Add(Anh("Hat" + i, goc, spCham, Color.clear));
        // Container for per-request tray cards; it sits above the particles and its children are
        // destroyed at the start of each request.
        khay = new GameObject("Khay", typeof(RectTransform)).GetComponent<RectTransform>();
        khay.SetParent(goc, false);

        chu1 = Chu("Chu1", 46f, new Vector2(0, -330));
        chu2 = Chu("Chu2", 32f, new Vector2(0, -390));
        // Hidden until ChayHang starts draining the queue.
        canvas.enabled = false;
    }

    /// <summary>
    /// Creates a child image that ignores raycasts; only the backdrop is made clickable afterwards.
    /// </summary>
    private Image Anh(string ten, Transform cha, Sprite s, Color mau)
    {
        GameObject go = new GameObject(ten, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(cha, false);
        Image im = go.GetComponent<Image>();
        im.sprite = s;
        im.color = mau;
        im.raycastTarget = false;
        return im;
    }

    /// <summary>
    /// Creates a centered text line on the root, not on goc; the font comes from
    /// TheTalnetixDanh.LayFont and is applied only when non-null.
    /// </summary>
    private TextMeshProUGUI Chu(string ten, float co, Vector2 viTri)
    {
        GameObject go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        TheTalnetixDanh.LayFont(out TMP_FontAsset font, out _);
        if (font != null) t.font = font;
        t.fontSize = co;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        t.outlineWidth = 0.25f;
        t.outlineColor = new Color32(30, 10, 5, 255);
        t.rectTransform.sizeDelta = new Vector2(1500f, 70f);
        t.rectTransform.anchoredPosition = viTri;
        return t;
    }

    /// <summary>
    /// Stretches a rect to fill its parent with zero margins.
    /// </summary>
    private static void KeoGian(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Shows the canvas for the whole batch, then plays requests one by one; a request queued while
    /// one is playing is picked up by the same loop.
    /// </summary>
    private IEnumerator ChayHang()
    {
        dangChay = true;
        canvas.enabled = true;
        while (hang.Count > 0)
        {
            YeuCau y = hang.Dequeue();
            // Tapping speeds up only the request that was playing when the tap happened.
            tua = false;
            yield return Dien(y);
        }
        canvas.enabled = false;
        dangChay = false;
    }

    /// <summary>
    /// Frame step in unscaled seconds, so the animation runs while Time.timeScale is 0; tripled
    /// when tua is set.
    /// </summary>
    private float DT => Time.unscaledDeltaTime * (tua ? 3f : 1f);

    /// <summary>
    /// Plays one request in three phases: a 1.3 s build-up, a shard burst, then the single result
    /// or the tray, followed by a 0.3 s fade of the whole group.
    /// </summary>
    private IEnumerator Dien(YeuCau y)
    {
        Sprite[] khung = KhungMo(y.loai);
        // These types (the envelope-style containers) use coin, diamond and envelope sprites for
        // the shards and the coin sound.
        bool laLiXi = y.loai == 2 || y.loai == 3 || y.loai == 6 || y.loai == 12;
        bool nhieu = y.soCai > 1 && y.ten.Length > 1; // chỉ dùng cảnh khay khi mở nhiều chiếc ra nhiều món
        // Clears everything left over from the previous request, since all images are reused.
        foreach (Image f in phun) f.color = Color.clear;
        foreach (Image f in haoPhun) f.color = Color.clear;
        foreach (Image f in hat) f.color = Color.clear;
        // Destroy is deferred to the end of the frame, which is fine because the tray is only
        // rebuilt after the build-up and burst.
        foreach (Transform con in khay) Destroy(con.gameObject);
        chu1.text = chu2.text = "";
        kq.color = tiaKq.color = raldavexKq.color = vong.color = chop.color = Color.clear;
        nhom.alpha = 1f;

        banh.color = Color.white;
        banh.sprite = khung.Length > 0 ? khung[0] : null;
        goc.anchoredPosition = Vector2.zero;
        GameAudioManager.Play("box_appear");

        float t = 0f;
        // Suction particles for the build-up only; x and y are the position, z and w are unused
        // here.
        List<Vector4> bay = new List<Vector4>(); // x,y = vị trí hạt
        while (t < 1.3f)
        {
            t += DT;
            // Bánh phình ra, rung dần, quầng sáng mạnh lên, hạt vàng hút dần về giữa.
            nen.color = new Color(0.06f, 0.02f, 0.02f, Mathf.Clamp01(t / 0.2f) * 0.78f);
            float nh = Mathf.Clamp01(t / 0.22f);
            // Ease-out cubic with a sine overshoot: at nh 0.5 the scale is 0.875 × 1.25 ≈ 1.09,
            // and it settles at exactly 1 when nh reaches 1 (t ≥ 0.22 s).
            float phong = (1f - Mathf.Pow(1f - nh, 3f)) * (1f + 0.25f * Mathf.Sin(nh * Mathf.PI));
            // Shake intensity ramps linearly from 0 at 0.22 s to 1 at 1.3 s.
            float rung = Mathf.Clamp01((t - 0.22f) / (1.3f - 0.22f));

            // Lật khung: 0.22–1.08s chạy các khung đầu, tới 1.3s chạy bốn khung cuối.
            int soKhung = khung.Length;
            // With 12 frames: at t 0.65, (0.43 / 0.86 × 8) gives frame 4; at t 1.19, 8 + (int)(0.5
            // × 4) gives frame 10, capped at 11. Strips with fewer than 5 frames stay on frame 0.
            int khungBay = t <= 0.22f || soKhung < 5 ? 0
                : t < 1.08f ? (int)((t - 0.22f) / 0.86f * (soKhung - 4))
                : Mathf.Min(soKhung - 1, soKhung - 4 + (int)((t - 1.08f) / (1.3f - 1.08f) * 4f));
            if (soKhung > 0) banh.sprite = khung[Mathf.Clamp(khungBay, 0, soKhung - 1)];
            banh.rectTransform.localScale = Vector3.one * phong;
            // Rocking only between 0.22 and 1.08 s, growing from ±4° to ±14°; it stops while the
            // last four frames play.
            float rungGoc = t > 0.22f && t < 1.08f ? Mathf.Sin(t * 22f) * (4f + 10f * rung) : 0f;
            banh.rectTransform.localRotation = Quaternion.Euler(0, 0, rungGoc);
            banh.rectTransform.anchoredPosition = new Vector2(Mathf.Sin(t * 40f) * 6f * rung, 0f);

            tia.color = new Color(1f, 0.92f, 0.6f, 0.25f + 0.45f * rung);
            tia.rectTransform.localRotation = Quaternion.Euler(0, 0, t * 60f);
            tia.rectTransform.localScale = Vector3.one * (0.55f + 0.45f * rung);
            raldavex.color = new Color(1f, 0.85f, 0.45f, 0.35f + 0.35f * rung);
            raldavex.rectTransform.localScale = Vector3.one * (0.8f + 0.15f * Mathf.Sin(t * 18f) + 0.3f * rung);
            // Rung màn hình khi bánh rung đủ mạnh.
            if (rung > 0.6f) goc.anchoredPosition = new Vector2(Random.Range(-5f, 5f), Random.Range(-3f, 3f)) * rung;

            // About 90% of frames spawn a particle on a circle of radius 330 at a random angle.
            if (Random.value < 0.9f)
            {
                float h = Random.value * 6.283f;
                bay.Add(new Vector4(Mathf.Cos(h) * 330f, Mathf.Sin(h) * 330f));
            }
            for (int i = 0; i < hat.Count; i++)
            {
                if (i >= bay.Count) { hat[i].color = Color.clear; continue; }
                Vector4 v = bay[i];
                // Each frame shrinks the radius by DT × 2.6; at 60 fps that is about 4.3% per
                // frame.
                Vector2 v2 = new Vector2(v.x, v.y) * (1f - DT * 2.6f); // kéo dần về tâm
                bay[i] = new Vector4(v2.x, v2.y);
                hat[i].rectTransform.anchoredPosition = v2;
                hat[i].rectTransform.sizeDelta = Vector2.one * 8f;
                // Alpha follows distance, fully opaque beyond 120 units and fading to nothing at
                // the center.
                hat[i].color = new Color(1f, 0.92f, 0.55f, Mathf.Clamp01(v2.magnitude / 120f));
            }
            // Drops the oldest particles once there are more than image slots (160), so the list
            // stays bounded.
            if (bay.Count > hat.Count) bay.RemoveRange(0, bay.Count - hat.Count);

            // Plays the rattle on a frame where t is within one step of 1.08 s, the point where
            // the final frames begin.
            if (Mathf.Abs(t - 1.08f) < DT) GameAudioManager.Play("box_rattle");
            yield return null;
        }

        GameAudioManager.Play(laLiXi ? "coin" : "box_open");
        GameAudioManager.Play("explosion", 0.6f);
        banh.color = Color.clear;
        tia.color = raldavex.color = Color.clear;
        foreach (Image f in hat) f.color = Color.clear;

        // Phun song song: các mảnh rải theo góc vàng quanh tâm, lật khung trong lúc bay
        // rồi tan bằng thu nhỏ + mờ.
        int soPhun = Mathf.Min(phun.Count, nhieu ? 64 : laLiXi ? 34 : 28);
        var phunSp = new List<Sprite[]>(); // khung động của từng mảnh
        var phunBac = new List<int>();
        // Fills phunSp and phunBac with exactly soPhun entries, which the arrays below index by
        // shard.
        ChuanBiPhun(y, laLiXi, soPhun, phunSp, phunBac);
        float[] huong = new float[soPhun], xa = new float[soPhun], tre = new float[soPhun],
                xoay = new float[soPhun], cong = new float[soPhun], co = new float[soPhun];
        bool[] daTan = new bool[soPhun];
        float b = Random.value * 6.283f;
        float c = Random.value < 0.5f ? 1f : -1f;
        for (int i = 0; i < soPhun; i++)
        {
            int l = i % 3; // so le ba lớp tầm xa và độ trễ
            // Successive shards step by the golden angle (2.39996 rad) from a random base,
            // spreading evenly without lining up.
            huong[i] = b + i * 2.39996f; // góc vàng (137.5°)
            // Layer l picks a distance band: l 0 gives 0.37 to 0.55 of full reach, l 2 gives about
            // 0.81 to 0.99.
            xa[i] = Mathf.Lerp(0.34f, 1f, (l + Random.Range(0.15f, 0.95f)) / 3f);
            // Start delay of 0, 35 or 70 ms by layer, plus up to 50 ms of jitter.
            tre[i] = l * 0.035f + Random.Range(0f, 0.05f);
            xoay[i] = Random.Range(-760f, 760f);
            cong[i] = c * Random.Range(0.18f, 0.5f); // cùng một chiều mọi món — cả đợt xoáy về một phía
            // Shards of tier 3 or higher are drawn 22% larger.
            co[i] = Random.Range(68f, 92f) * (phunBac[i] >= 3 ? 1.22f : 1f);
        }

        // Frees every spark slot; the suction phase did not use hatTt, so the pool starts empty
        // for the burst.
        for (int i = 0; i < hatTt.Count; i++) hatTt[i] = Vector4.zero;
        float tn = 0f;
        float hetPhun = 1.6f;
        float batDauKq = 0.45f;

        // Fewer trail sparks per shard when there are many shards, keeping the 160-slot pool from
        // filling.
        float tiLeVet = soPhun > 40 ? 0.08f : 0.2f;
        // Single results get 0.3 s more so the result keeps animating after shards vanish.
        while (tn < hetPhun + (nhieu ? 0f : 0.3f))
        {
            tn += DT;
            // Chớp sáng và vòng sáng lan ra lúc nổ.
            float nho = Mathf.Clamp01(tn / 0.14f);
            chop.color = new Color(1f, 0.97f, 0.85f, 1f - nho);
            chop.rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(120f, 700f, nho);
            float vn = Mathf.Clamp01(tn / 0.35f);
            vong.color = new Color(1f, 0.98f, 0.85f, 1f - vn);
            vong.rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(60f, 1000f, 1f - (1f - vn) * (1f - vn));
            // Hard shake only during the first 0.12 s of the burst.
            goc.anchoredPosition = tn < 0.12f ? new Vector2(Random.Range(-9f, 9f), Random.Range(-6f, 6f)) : Vector2.zero;

            for (int i = 0; i < soPhun; i++)
            {
                float tg = tn - tre[i];
                // Each shard lives 1.45 s after its own delay and is hidden before and after.
                if (tg < 0f || tg > 1.45f) { phun[i].color = haoPhun[i].color = Color.clear; continue; }

                // Lật khung 12fps trong lúc bay.
                Sprite[] danh = phunSp[i];
                // Animated sprites flip at 12 fps, offset per shard by 0.37 s so they do not flip
                // in step.
                Sprite sp = danh == null || danh.Length == 0 ? null : danh[(int)((Time.unscaledTime + i * 0.37f) * 12) % danh.Length];
                // Distance eases out: at tg 0.5 s, f0 = 1 − e^−2.6 ≈ 0.93 of reach, plus a slow
                // 0.05 per second drift.
                float f0 = 1f - Mathf.Exp(-tg * 5.2f); // phóng nhanh rồi chậm dần
                float gocNem = huong[i] + cong[i] * f0;
                float dai = xa[i] * f0 + 0.05f * tg;
                // Reach is 880 wide and 460 tall, an ellipse suited to a wide screen, with a small
                // vertical wobble.
                Vector2 pos = new Vector2(Mathf.Cos(gocNem) * 880f * dai, Mathf.Sin(gocNem) * 460f * dai + Mathf.Sin(tg * 5f + i) * 7f * f0);
                float lop = Mathf.Min(1f, tg / 0.16f);
                // Fade runs over the last 0.40 s of life, from tg 1.05 to 1.45.
                float tan = Mathf.Clamp01((tg - (1.45f - 0.40f)) / 0.40f);
                float ban = co[i] * lop * (1f + 0.3f * Mathf.Sin(lop * Mathf.PI)) * (1f - 0.6f * tan) * (1f + 0.05f * Mathf.Sin(tg * 9f + i));
                float moa = 1f - tan;
                // Spin is applied only to single-image shards; animated ones stay upright.
                float goc2 = danh != null && danh.Length > 1 ? 0f : xoay[i] * (1f - Mathf.Exp(-tg * 3f)) / 3f;
                Dat(phun[i], sp, pos, ban, new Color(1, 1, 1, moa), goc2);
                Color mauBac = MAU_BAC[Mathf.Clamp(phunBac[i], 0, 4)];
                Color bong = mauBac; bong.a = moa * 0.5f;
                Dat(haoPhun[i], sp, pos, ban * 1.18f, bong, goc2, true);
                Color tia0 = Color.Lerp(mauBac, Color.white, 0.45f);
                if (tg < 0.55f && Random.value < tiLeVet) Lap(pos, new Vector2(-Mathf.Cos(gocNem), -Mathf.Sin(gocNem)) * 70f + Random.insideUnitCircle * 40f, 0.35f, tia0, 8f);
                // Spawns three outward sparks once per shard, when its fade passes 55%.
                if (!daTan[i] && tan > 0.55f)
                {
                    daTan[i] = true;
                    for (int h = 0; h < 3; h++) Lap(pos, Random.insideUnitCircle.normalized * Random.Range(90f, 180f), 0.4f, tia0, 9f);
                }
            }

            // Mở một chiếc: hiện kết quả ngay trong lúc phun.
            if (!nhieu && tn >= batDauKq) KetQuaDon(y, tn - batDauKq);
            else CapNhatHat();
            yield return null;
        }

        // Phun xong mới hiện khay.
        foreach (Image f in phun) f.color = Color.clear;
        foreach (Image f in haoPhun) f.color = Color.clear;

        if (nhieu) yield return Khay(y);
        else
        {
            // Continues the result clock where the burst left it: 1.6 − 0.45 + 0.3 = 1.45 s,
            // matching the last value passed to KetQuaDon in the loop.
            float tk = hetPhun - batDauKq + 0.3f;
            // Holds the result a further 1.6 s, or 2.6 s with fireworks.
            float hetGiu = tk + (y.trungLon ? 2.6f : 1.6f);
            if (y.trungLon) GameAudioManager.Play("win");
            while (tk < hetGiu) { tk += DT; KetQuaDon(y, tk); if (y.trungLon) Phao(tk); yield return null; }
        }

        // Mờ dần thay vì tắt đột ngột.
        float tm = 0f;
        // Fades the whole canvas group over 0.3 s; alpha is reset to 1 at the start of the next
        // request.
        while (tm < 0.3f) { tm += DT; nhom.alpha = 1f - tm / 0.3f; yield return null; }
        nhom.alpha = 0f;
        foreach (Image f in hat) f.color = Color.clear;
    }

    // s rỗng thì ẩn ảnh.
    private void Dat(Image img, Sprite s, Vector2 pos, float co, Color mau, float goc, bool bong = false)
    {
        // A null sprite hides the image instead of drawing a blank white rectangle.
        if (s == null) { img.color = Color.clear; return; }
        img.sprite = s;
        img.preserveAspect = true;
        img.rectTransform.anchoredPosition = pos;
        img.rectTransform.sizeDelta = Vector2.one * co;
        img.rectTransform.localRotation = Quaternion.Euler(0, 0, goc);
        img.color = mau;
        img.material = null;
        if (bong) img.color = mau;
    }

    // Chọn hình cho từng mảnh phun: lì xì lấy xu/KC/bao, rương bánh lấy món trong ruột;
    // món thật trúng được nhân ba cho hay xuất hiện hơn.
    private void ChuanBiPhun(YeuCau y, bool laLiXi, int so, List<Sprite[]> sp, List<int> bac)
    {
        SuKienTetConfig cauHinh = SuKienTetConfig.Lay();
        var theLai = new List<KeyValuePair<Sprite[], int>>();
        if (laLiXi)
        {
            Sprite[] xu = XuDong(), kc = KcDong();
            Sprite[] li = Sprite1(ItemData.FindItem(y.loai == 6 ? "LE304_phong_bao" : y.loai == 12 ? "GS_tat_noel" : "TET_li_xi_do"));
            // Coins get three entries, two at tier 1 and one at tier 2, making them the most
            // common envelope shard.
            theLai.Add(new KeyValuePair<Sprite[], int>(xu, 1));
            theLai.Add(new KeyValuePair<Sprite[], int>(xu, 1));
            theLai.Add(new KeyValuePair<Sprite[], int>(xu, 2));
            // Diamonds at tier 4 appear only for types 3, 6 and 12.
            if (y.loai == 3 || y.loai == 6 || y.loai == 12) theLai.Add(new KeyValuePair<Sprite[], int>(kc, 4));
            if (li != null) theLai.Add(new KeyValuePair<Sprite[], int>(li, 2));
        }
        else
        {
            // Mỗi nhóm ruột bốc ngẫu nhiên tối đa bốn món.
            var roBanh = y.loai == 0 ? cauHinh.ruotChung : y.loai == 1 ? cauHinh.ruotDay : y.loai == 4 ? GioToConfig.Lay().ruotThang : y.loai == 7 ? CuaKenhConfig.Lay().ruotCua : y.loai == 8 ? CuaKenhConfig.Lay().ruotCuaVang : y.loai == 9 || y.loai == 10 ? TrungThuConfig.Lay().ruotBanh : y.loai == 11 ? HalloweenConfig.Lay().ruotRuong : y.loai == 13 ? GiangSinhConfig.Lay().ruotTui : GioToConfig.Lay().ruotAnUi;
            foreach (var nhom in roBanh)
            {
                // A group with code "goi_tiep" contributes every listed item at tier 0; other
                // groups contribute up to four random picks, repeats allowed, at the group's tier.
                if (nhom.ma == "goi_tiep")
                {
                    foreach (var nl in nhom.goiTiep) Them(theLai, nl.ten, 0);
                    continue;
                }
                for (int i = 0; i < 4 && nhom.mon.Count > 0; i++) Them(theLai, nhom.mon[Random.Range(0, nhom.mon.Count)].ten, nhom.bac);
            }
        }
        for (int i = 0; i < y.ten.Length; i++)
        {
            Sprite[] s = AnhMon(y.ten[i]);
            // Names without a sprite add nothing.
            if (s != null) for (int l = 0; l < 3; l++) theLai.Add(new KeyValuePair<Sprite[], int>(s, y.bac[i]));
        }
        for (int i = 0; i < so; i++)
        {
            // With an empty pool every shard gets a null sprite and tier 0, and Dat hides it.
            var cap = theLai.Count > 0 ? theLai[Random.Range(0, theLai.Count)] : new KeyValuePair<Sprite[], int>(null, 0);
            sp.Add(cap.Key);
            bac.Add(cap.Value);
        }
    }

    private static void Them(List<KeyValuePair<Sprite[], int>> l, string tenFile, int bac)
    {
        // Adds an item's icon at the given tier; unknown items or items without an icon are
        // skipped.
        Sprite[] s = Sprite1(ItemData.FindItem(tenFile));
        if (s != null) l.Add(new KeyValuePair<Sprite[], int>(s, bac));
    }

    // Trả về mảng 1 phần tử nếu chỉ có icon đơn — gọn hơn rẽ nhánh riêng mỗi nơi dùng.
    private static Sprite[] Sprite1(ItemData m)
    {
        return m != null && m.icon != null ? new[] { m.icon } : null;
    }

    // Xu và KC có asset nhiều khung (tới 7 khung) — trả luôn mảng.
    private static Sprite[] AnhMon(string ten)
    {
        // "#xu" and "#kc" are reserved names for coins and diamonds, which have animated frames
        // instead of an item entry.
        if (ten == "#xu") return XuDong();
        if (ten == "#kc") return KcDong();
        return Sprite1(ItemData.FindItem(ten));
    }

    private static string TenHien(string ten, int so)
    {
        // Coin amounts use thousands separators; other items show their localized item name, or
        // the raw name when lookup fails, followed by ×count.
        if (ten == "#xu") return L.F("+ {0:N0} xu", so);
        if (ten == "#kc") return L.F("+ {0} Kim Cương", so);
        ItemData m = ItemData.FindItem(ten);
        return (m != null ? L.T(m.itemName) : ten) + " ×" + so;
    }

    /// <summary>
    /// Draws the single result at time tk since its start: the last entry is the headline item,
    /// with glow and pop-in over 0.30 s.
    /// </summary>
    private void KetQuaDon(YeuCau y, float tk)
    {
        int cuoi = y.ten.Length - 1;
        Color mau = MAU_BAC[Mathf.Clamp(y.bac[cuoi], 0, 4)];
        Color sang = Color.Lerp(mau, Color.white, 0.3f);
        float vao = Mathf.Clamp01(tk / 0.30f);
        // Tia và quầng sáng sau kết quả, tia quay chậm.
        tiaKq.color = new Color(sang.r, sang.g, sang.b, 0.55f * vao);
        tiaKq.rectTransform.localRotation = Quaternion.Euler(0, 0, Time.unscaledTime * 45f);
        tiaKq.rectTransform.localScale = Vector3.one * vao;
        raldavexKq.color = new Color(sang.r, sang.g, sang.b, 0.45f * vao);
        // Same ease-out-with-overshoot as the build-up, plus a slow 4% pulse.
        float e = (1f - Mathf.Pow(1f - vao, 3f)) * (1f + 0.3f * Mathf.Sin(vao * Mathf.PI)) * (1f + 0.04f * Mathf.Sin(Time.unscaledTime * 6f));
        Sprite[] dongKq = AnhMon(y.ten[cuoi]);
        Dat(kq, dongKq == null ? null : dongKq[(int)(Time.unscaledTime * 12) % dongKq.Length],
            new Vector2(0f, 10f + 8f * Mathf.Sin(Time.unscaledTime * 4f)), 210f * e, Color.white, 0f);
        // Text is written only after the pop-in finishes; with two or more entries the first entry
        // is appended in smaller type after "và".
        if (vao >= 1f)
        {
            if (y.ten.Length >= 2) chu1.text = TenHien(y.ten[cuoi], y.so[cuoi]) + "   <size=70%>" + L.T("và") + " " + TenHien(y.ten[0], y.so[0]) + "</size>";
            else chu1.text = TenHien(y.ten[cuoi], y.so[cuoi]);
            chu2.text = y.trungLon ? L.T("ĐẠI CÁT!") : L.T(TEN_BAC[Mathf.Clamp(y.bac[cuoi], 0, 4)]);
            chu2.color = y.trungLon ? new Color(1f, 0.82f, 0.25f) : mau;
        }
        // Thỉnh thoảng bắn hạt màu bậc ra từ kết quả.
        if (Random.value < 0.5f) Lap(new Vector2(0f, 10f), Random.insideUnitCircle.normalized * 220f, 0.6f, mau, 10f);
        CapNhatHat();
    }

    /// <summary>
    /// Lays out up to 16 reward cards in a grid and reveals them one every 0.13 s; cards past the
    /// sixteenth are not shown but still count in the total.
    /// </summary>
    private IEnumerator Khay(YeuCau y)
    {
        int n = Mathf.Min(y.ten.Length, 16);
        // Up to 8 items use at most 4 columns, more use 8: 10 items give 8 columns and 2 rows, 3
        // items give 3 columns and 1 row.
        int cot = Mathf.Min(n, n > 8 ? 8 : 4);
        int hang2 = (n + cot - 1) / cot;
        float cw = 150f, ch = 170f, gap = 18f;
        // For 10 items: width 8×150 + 7×18 = 1326, height 2×170 + 18 = 358.
        float rong = cot * cw + (cot - 1) * gap, cao = hang2 * ch + (hang2 - 1) * gap;
        Image atBan = Anh("NenKhay", khay, GiaoDienChung.Lay() != null ? GiaoDienChung.Lay().theBoGoc : null, new Color(0.16f, 0.07f, 0.04f, 0.92f));
        atBan.type = Image.Type.Sliced;
        atBan.rectTransform.sizeDelta = new Vector2(rong + 50f, cao + 50f);
        atBan.rectTransform.anchoredPosition = new Vector2(0f, 40f);

        int tong = 0;
        // Total counts units of real items only; coin and diamond amounts are excluded.
        for (int i = 0; i < y.ten.Length; i++)
            if (y.ten[i] != "#xu" && y.ten[i] != "#kc") tong += y.so[i];

        float tk = 0f;
        float hetHien = 0.13f * n + 0.4f;
        var the = new List<RectTransform>();
        Image tiaThe = null;
        // Runs until 1.8 s after the last card appears.
        while (tk < hetHien + 1.8f)
        {
            tk += DT;
            for (int i = 0; i < n; i++)
            {
                float q = tk - i * 0.13f;
                // Cards appear in index order, so once one is not due yet none after it are.
                if (q < 0f) break;
                // Each card is built on its first due frame and only scaled afterwards; the list
                // index matches the card index.
                if (i >= the.Count)
                {
                    // The last card is emphasized with rotating rays behind it, a thicker outline,
                    // a larger icon and a distinct sound.
                    bool la = i == n - 1;
                    Color mt = MAU_BAC[Mathf.Clamp(y.bac[i], 0, 4)];
                    float sx = -rong / 2f + cw / 2f + (i % cot) * (cw + gap);
                    // Rows run top to bottom around a center 40 units above the screen middle,
                    // matching the tray background.
                    float sy = 40f + cao / 2f - ch / 2f - (i / cot) * (ch + gap);
                    if (la)
                    {
                        tiaThe = Anh("TiaThe", khay, spTia, Color.clear);
                        tiaThe.rectTransform.anchoredPosition = new Vector2(sx, sy);
                        tiaThe.rectTransform.sizeDelta = Vector2.one * 420f;
                    }
                    Image o = Anh("The" + i, khay, GiaoDienChung.Lay() != null ? GiaoDienChung.Lay().theBoGoc : null, new Color(0.30f, 0.17f, 0.10f, 1f));
                    o.type = Image.Type.Sliced;
                    o.rectTransform.anchoredPosition = new Vector2(sx, sy);
                    o.rectTransform.sizeDelta = new Vector2(cw, ch);
                    var vien = o.gameObject.AddComponent<Outline>();
                    vien.effectColor = mt;
                    vien.effectDistance = la ? new Vector2(4, 4) : new Vector2(2, 2);
                    Sprite[] anh = AnhMon(y.ten[i]);
                    Image ic = Anh("Icon", o.transform, anh != null ? anh[0] : null, Color.white);
                    ic.preserveAspect = true;
                    ic.rectTransform.sizeDelta = Vector2.one * (la ? 110f : 96f);
                    ic.rectTransform.anchoredPosition = new Vector2(0f, 12f);
                    TextMeshProUGUI so = new GameObject("So", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                    so.transform.SetParent(o.transform, false);
                    TheTalnetixDanh.LayFont(out TMP_FontAsset font, out _);
                    if (font != null) so.font = font;
                    // Coin amounts use thousands separators, everything else shows ×count.
                    so.text = y.ten[i] == "#xu" ? string.Format("{0:N0}", y.so[i]) : "×" + y.so[i];
                    so.fontSize = 28f;
                    so.alignment = TextAlignmentOptions.BottomRight;
                    so.raycastTarget = false;
                    so.outlineWidth = 0.25f;
                    so.outlineColor = new Color32(30, 10, 5, 255);
                    so.rectTransform.sizeDelta = new Vector2(cw - 14f, ch - 10f);
                    the.Add(o.rectTransform);
                    // Pitch rises 4% per card, so a full tray of 16 climbs to 1.60.
                    GameAudioManager.Play(la ? "reveal_4" : "tick", 0.8f, 1 + i * 0.04f);
                }
                RectTransform rt = the[i];
                // Scale grows to full size over 0.12 s while a sine bounce peaks at 1.35 at q 0.10
                // s and returns to 1 at 0.20 s.
                float canh0 = Mathf.Min(1f, q / 0.12f), hut = 1f + 0.35f * Mathf.Sin(Mathf.Min(1f, q / 0.20f) * Mathf.PI);
                rt.localScale = Vector3.one * canh0 * hut;
            }
            if (tiaThe != null)
            {
                Color mt = Color.Lerp(MAU_BAC[Mathf.Clamp(y.bac[n - 1], 0, 4)], Color.white, 0.3f);
                tiaThe.color = new Color(mt.r, mt.g, mt.b, 0.6f);
                tiaThe.rectTransform.localRotation = Quaternion.Euler(0, 0, Time.unscaledTime * 45f);
            }
            // Summary text appears shortly after the last card, moved to just below the tray.
            if (tk > 0.13f * n + 0.2f)
            {
                chu1.rectTransform.anchoredPosition = new Vector2(0f, 40f - cao / 2f - 70f);
                chu2.rectTransform.anchoredPosition = new Vector2(0f, 40f - cao / 2f - 125f);
                chu1.text = L.F("Nhận {0} món từ {1} chiếc", tong, y.soCai);
                chu2.text = L.T("Món hiếm nhất: ") + TenHien(y.ten[n - 1], y.so[n - 1]);
                chu2.color = MAU_BAC[Mathf.Clamp(y.bac[n - 1], 0, 4)];
            }
            if (y.trungLon) Phao(tk);
            CapNhatHat();
            yield return null;
        }
        // Restores the default text positions set in Dung so the next single result is placed
        // correctly.
        chu1.rectTransform.anchoredPosition = new Vector2(0, -330);
        chu2.rectTransform.anchoredPosition = new Vector2(0, -390);
    }

    /// <summary>
    /// Fireworks, throttled to one volley per 0.06 s regardless of frame rate.
    /// </summary>
    private void Phao(float tk)
    {
        // Trúng lớn: pháo hoa hai bên và mưa hạt vàng từ trên xuống.
        if (Time.unscaledTime < henPhao) return;
        henPhao = Time.unscaledTime + 0.06f;
        for (int h = -1; h <= 1; h += 2)
        {
            // Burst height falls 300 units per second and wraps every 760, from 420 down to −340;
            // at tk 2, 600 gives y = −180.
            Vector2 t = new Vector2(h * 640f, 420f - tk * 300f % 760f);
            for (int i = 0; i < 4; i++)
                Lap(t, Random.insideUnitCircle * 380f, 0.4f,
                    Random.value < 0.5f ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 0.35f, 0.2f), 12f);
        }
        if (Random.value < 0.8f)
            Lap(new Vector2(Random.Range(-900f, 900f), 560f),
                new Vector2(Random.Range(-40f, 40f), -260f), 3f, new Color(1f, 0.82f, 0.2f), 14f);
        if (Random.value < 0.3f) GameAudioManager.Play("explosion", 0.25f, 1.6f);
    }

    /// <summary>
    /// Parallel pools built in Dung; phun and haoPhun share indexes, and hat shares indexes with
    /// hatTt.
    /// </summary>
    private readonly List<Image> phun = new List<Image>(), haoPhun = new List<Image>(), hat = new List<Image>();
    /// <summary>
    /// Spark state per hat slot: x and y velocity, z remaining life, w total life; z at or below 0
    /// means the slot is free.
    /// </summary>
    private readonly List<Vector4> hatTt = new List<Vector4>();

    /// <summary>
    /// Starts a spark in the first free slot; when all 160 slots are busy the spark is dropped.
    /// </summary>
    private void Lap(Vector2 pos, Vector2 v, float song, Color mau, float co)
    {
        int i = 0;
        while (i < hat.Count)
        {
            while (hatTt.Count <= i) hatTt.Add(Vector4.zero);
            if (!(hatTt[i].z > 0f))
            {
                hatTt[i] = new Vector4(v.x, v.y, song, song);
                hat[i].rectTransform.anchoredPosition = pos;
                hat[i].rectTransform.sizeDelta = Vector2.one * co;
                hat[i].color = mau;
                return;
            }
            i++;
        }
    }

    /// <summary>
    /// Advances every live spark by one step: moves by its velocity, pulls the velocity down by 200
    /// units/s² and fades alpha with remaining life over total life.
    /// </summary>
    private void CapNhatHat()
    {
        float dt = DT;
        for (int i = 0; i < hatTt.Count && i < hat.Count; i++)
        {
            Vector4 p = hatTt[i];
            if (p.z <= 0f) continue;
            p.z -= dt;
            hat[i].rectTransform.anchoredPosition += new Vector2(p.x, p.y) * dt;
            p.y -= 200f * dt;
            Color c = hat[i].color; c.a = Mathf.Clamp01(p.z / p.w); hat[i].color = c;
            // Hides a spark on the step its life runs out, so the freed slot shows nothing until
            // reused.
            if (p.z <= 0f) hat[i].color = Color.clear;
            hatTt[i] = p;
        }
    }

    /// <summary>
    /// Animated coin and diamond frames, filled on first use by Dong.
    /// </summary>
    private static Sprite[] xuDong, kcDong;

    /// <summary>
    /// Blank RGBA texture without mipmaps, clamped so edge pixels do not wrap when scaled.
    /// </summary>
    private static Texture2D Tex(int w, int h)
    {
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        return t;
    }

    // Tia = soTia nan sáng quanh tâm, mờ dần ra mép và ở sát tâm.
    private static Sprite TaoTia(int co, int soTia)
    {
        Texture2D t = Tex(co, co); Color32[] mau = new Color32[co * co];
        float tam = (co - 1) * 0.5f;
        for (int y = 0; y < co; y++) for (int x = 0; x < co; x++)
        {
            float dx = x - tam, dy = y - tam;
            float r = Mathf.Sqrt(dx * dx + dy * dy) / tam;
            float goc = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) * soTia;
            float t2 = Mathf.Clamp01(1f - Mathf.Abs(goc - Mathf.Round(goc)) * 6f) * Mathf.Clamp01(1f - r) * Mathf.Clamp01(r * 4f);
            mau[y * co + x] = new Color32(255, 255, 255, (byte)(255f * t2));
        }
        t.SetPixels32(mau); t.Apply();
        return Sprite.Create(t, new Rect(0, 0, co, co), new Vector2(0.5f, 0.5f), 100);
    }

    /// <summary>
    /// Soft round glow with quadratic falloff: half radius gives alpha 0.25, about 63 of 255.
    /// </summary>
    private static Sprite TaoRaldavex(int co)
    {
        Texture2D t = Tex(co, co); Color32[] mau = new Color32[co * co];
        float tam = (co - 1) * 0.5f;
        for (int y = 0; y < co; y++) for (int x = 0; x < co; x++)
        {
            float r = Mathf.Sqrt((x - tam) * (x - tam) + (y - tam) * (y - tam)) / tam;
            float a = Mathf.Clamp01(1f - r);
            a *= a;
            mau[y * co + x] = new Color32(255, 255, 255, (byte)(255f * a));
        }
        t.SetPixels32(mau); t.Apply();
        return Sprite.Create(t, new Rect(0, 0, co, co), new Vector2(0.5f, 0.5f), 100);
    }

    /// <summary>
    /// Thin ring centered at 0.9 of the radius, visible for r from about 0.83 to 0.97.
    /// </summary>
    private static Sprite TaoVong(int co)
    {
        Texture2D t = Tex(co, co); Color32[] mau = new Color32[co * co];
        float tam = (co - 1) * 0.5f;
        for (int y = 0; y < co; y++) for (int x = 0; x < co; x++)
        {
            float r = Mathf.Sqrt((x - tam) * (x - tam) + (y - tam) * (y - tam)) / tam;
            float a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) * 14f);
            mau[y * co + x] = new Color32(255, 255, 255, (byte)(255f * a));
        }
        t.SetPixels32(mau); t.Apply();
        return Sprite.Create(t, new Rect(0, 0, co, co), new Vector2(0.5f, 0.5f), 100);
    }

    /// <summary>
    /// 2×2 white texture with point filtering; size and color come from the Image using it.
    /// </summary>
    private static Sprite TaoCham()
    {
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        t.SetPixels32(new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) });
        t.Apply();
        return Sprite.Create(t, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100);
    }
}
