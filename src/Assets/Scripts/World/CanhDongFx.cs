using UnityEngine;

/// <summary>
/// Hiệu ứng sống cho từng vùng, chọn theo chế độ:
///   5 = Cửa kênh: bong bóng trôi + hải âu thỉnh thoảng bay ngang.
///   6 = Lễ hội: đom đóm thường trực + điểm sáng trên đèn lồng + đèn trời bay lên.
///   7 = Halloween: mưa lá thu + đàn dơi + ma nhỏ + điểm sáng bí ngô + quầng sáng trên miệng nồi.
///   3 = Giọt nước bắn lên rồi rơi.
///   8 = Noël: tuyết rơi dày.
/// Sprite sinh bằng code (trừ vài PNG nhỏ trong Resources) — không gắn asset, xóa thì biến mất.
/// </summary>
public class CanhDongFx : MonoBehaviour
{
    // người chơi xa hơn khoảng này thì ẩn hết hiệu ứng
    const float XA_NGUNG = 26f;
    const int   TRAN     = 90; // trần số hạt trong pool
    const float MIENG_NOI_Y = 1.05f; // độ cao miệng nồi so với gốc vật (nhân theo scale)

    // Mỗi điểm sáng là một quầng mờ gắn theo vật.
    static readonly Vector3[] LONG_DEN  = {    // x,y tương đối ; z = cường độ
        new(-0.647f, 0.771f, 33), new(1.018f, 0.865f, 27), new(-1.103f, 0.884f, 5),
        new(1.016f, 1.169f, 4), new(0.609f, 0.989f, 4), new(0.630f, 1.080f, 3),
    };
    static readonly Vector3[] MAT_BI_NGO = {
        new(0.067f, 0.871f, 31), new(-0.406f, 0.289f, 15), new(0.422f, 0.242f, 8), new(-0.578f, 0.352f, 4),
    };

    /// <summary>
    /// Fields: t is age, song is lifetime, co is size, ph is phase, and song_ marks the slot as
    /// alive.
    /// </summary>
    class Hat {
        public SpriteRenderer sr, sang;
        public K k;
        public Vector2 p, v;
        public float t, song, co, ph;
        public bool song_;
    }
    enum K { BongBong, HaiAu, DomDom, DenTroi, La, Doi, Ma, Giot, Tuyet }
    int cheDo;
    bool dangHien = true;
    Transform npc, dao, mai;
    SpriteRenderer srDao, srMai;
    readonly System.Collections.Generic.List<Hat> be = new System.Collections.Generic.List<Hat>();
    readonly System.Collections.Generic.List<SpriteRenderer> diemSang = new System.Collections.Generic.List<SpriteRenderer>();
    readonly System.Collections.Generic.List<float> coSang = new System.Collections.Generic.List<float>(); // độ phóng nền của từng điểm
    SpriteRenderer raldavexNoi; // quầng sáng hắt từ miệng nồi lên khung cảnh đêm
    float henBong, henHaiAu, henDen, henLa, henDoi, henMa, henGiot, henTuyet;
    static Sprite spTron, spVong, spVuong, spHaiAu, spMa, spDenTroi;
    static Sprite[] spDoi; // 2 khung vỗ cánh

    // cd: 5 cửa kênh · 6 lễ hội · 7 halloween · 3 giọt nước · 8 noel
    // tNpc: vị trí NPC (điểm neo); tDao/tMai: hai vật mốc (tuỳ chọn)
    public void Khoi(int cd, Transform tNpc, Transform tDao = null, Transform tMai = null)
    {
        cheDo = cd;
        npc = tNpc; dao = tDao; mai = tMai;
        NapAnh();
        srDao = dao != null ? dao.GetComponentInChildren<SpriteRenderer>() : null;
        srMai = mai != null ? mai.GetComponentInChildren<SpriteRenderer>() : null;
        if (cheDo == 6)
            TaoDiemSang(dao, LONG_DEN, new Color32(255, 120, 60, 255));   // đầu đèn lồng
        if (cheDo == 7)
        {
            TaoDiemSang(mai, MAT_BI_NGO, new Color32(255, 170, 60, 255)); // mắt + miệng bí ngô
            raldavexNoi = TaoSr("RaldavexNoi", spTron);
            raldavexNoi.color = new Color32(140, 255, 90, 0);
        }
        // Đom đóm nhả sẵn vài con lúc vừa tới — hiện ra ngay, không bắt chờ hẹn giờ.
        if (cheDo == 6)
            for (int i = 0; i < 10; i++)
            {
                var h = Lay(K.DomDom);
                if (h == null) break;
                h.ph = Random.value * 6f;
                h.p = DiemNgauNhien();
                // A lifetime of 1e9 means h.t never reaches song and u stays near 0. These ten
                // fireflies never die and hold their pool slots for good.
                h.song = 1e9f; // thường trực: vừa tới đã có sẵn, không hiện-rồi-mất
            }
        float t = Time.time;
        // henTuyet is not set here and keeps its default of 0, so snow spawns on the first frame.
        henBong = t + 0.5f; henHaiAu = t + Random.Range(3f, 8f); henDen = t + 1.5f; henLa = t; henDoi = t + Random.Range(3f, 6f); henMa = t + 2f;
        henGiot = t;
    }

    // ---------- sprite vẽ bằng code ----------
    static void NapAnh()
    {
        // Sprites are static and built once, shared by every instance. spTron alone marks that all
        // of them exist.
        if (spTron != null) return;
        // Quầng tròn mờ + vòng bong bóng (viền xanh nhạt + đốm trắng).
        var t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var v = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point,    wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(8, 8)) / 8f;
                // This is a smoothstep of 1 - distance. At d = 0.5, a = 0.5; at d = 0.75, a ≈
                // 0.16; at the edge, a = 0.
                float a = Mathf.Clamp01(1f - d); a = a * a * (3f - 2f * a);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
                // The ring covers 0.78 < d ≤ 1 in units of radius. Pixel (5,10) is a single white
                // highlight, and the inside is nearly transparent.
                bool vien = d > 0.78f && d <= 1f, loi = x == 5 && y == 10;
                v.SetPixel(x, y, vien ? new Color(0.8f, 0.93f, 1f, 0.85f) : loi ? Color.white : new Color(0.85f, 0.95f, 1f, 0.08f * (d < 1f ? 1f : 0f)));
            }
        // Apply with makeNoLongerReadable drops the CPU copy, so these textures cannot be written
        // again.
        t.Apply(false, true); v.Apply(false, true);
        // 16 px at 32 px per unit gives a sprite 0.5 units wide.
        spTron = Sprite.Create(t, new Rect(0, 0, 16, 16), new Vector2(.5f, .5f), 32);
        spVong = Sprite.Create(v, new Rect(0, 0, 16, 16), new Vector2(.5f, .5f), 32);
        var vu = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        vu.SetPixel(0, 0, Color.white); vu.Apply(false, true);
        spVuong = Sprite.Create(vu, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f), 32);
        // Dơi 9x5, 2 khung vỗ cánh
        var b = new[] { new[] { // cánh giương
            "X.......X", "XX.X.X.XX", ".XXoXoXX.", "...XXX...", "....X...."}, new[] { // cánh hạ
            "...X.X...", "..XoXoX..", ".XXXXXXX.", "XX.....XX", "X.......X"}};
        spDoi = new Sprite[2];
        for (int k = 0; k < 2; k++)
        {
            var d = new Texture2D(9, 5, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int r = 0; r < 5; r++) for (int i = 0; i < 9; i++)
            {
                // Texture row 0 is the bottom, so string rows are read in reverse to keep the
                // drawing upright.
                char c = b[k][4 - r][i];
                d.SetPixel(i, r, c == 'X' ? new Color32(48, 24, 70, 255) : c == 'o' ? new Color32(255, 90, 60, 255) : new Color32(0, 0, 0, 0));
            }
            d.Apply(false, true);
            spDoi[k] = Sprite.Create(d, new Rect(0, 0, 9, 5), new Vector2(.5f, .5f), 28);
        }
        spHaiAu = Resources.Load<Sprite>("CuaKenh/hai_au");
        spMa = Resources.Load<Sprite>("Halloween/ma_nho");
        spDenTroi = Resources.Load<Sprite>("TrungThu/den_troi");
    }

    // ---------- tạo pool ----------

    SpriteRenderer TaoSr(string ten, Sprite s)
    {
        var g = new GameObject(ten);
        g.transform.SetParent(transform, false);
        var rd = g.AddComponent<SpriteRenderer>();
        rd.sprite = s;
        return rd;
    }

    /// <summary>Điểm sáng theo toạ độ tương đối của vật.
    ///  ds: x,y tương đối; z = cường độ (càng lớn quầng càng to)</summary>
    void TaoDiemSang(Transform vat, Vector3[] ds, Color mau)
    {
        if (vat == null) return;
        foreach (var d in ds)
        {
            var g = new GameObject("Sang");
            g.transform.SetParent(vat, false);
            g.transform.localPosition = new Vector3(d.x, d.y, 0f);
            // cỡ quầng theo cường độ, có trần
            float dB = Mathf.Min(1.4f, 0.55f + Mathf.Sqrt(d.z) * 0.09f);
            g.transform.localScale = Vector3.one * dB;
            var rd = g.AddComponent<SpriteRenderer>();
            rd.sprite = spTron;
            rd.color = new Color(mau.r, mau.g, mau.b, 0f);
            diemSang.Add(rd);
            coSang.Add(dB);
        }
    }

    Hat Lay(K k)
    {
        // A dead slot is reused only for the same kind, so a slot's glow renderer always matches
        // its kind. TRAN caps slots across all kinds: once the pool is full, a kind with no dead
        // slot of its own gets null, and every caller must check for that.
        var h = be.Find(x => !x.song_ && x.k == k);
        if (h == null)
        {
            if (be.Count >= TRAN) return null;
            h = new Hat { k = k, sr = TaoSr("h", null) };
            // Only fireflies and sky lanterns get a glow. DienHat uses h.sang for these two kinds
            // without a null check.
            if (k == K.DomDom || k == K.DenTroi) h.sang = TaoSr("s", spTron);
            be.Add(h);
        }
        // Age, visibility, flip and color are reset because a slot keeps whatever the previous
        // particle left. Spawn code that sets a color must run after Lay.
        h.song_ = true; h.t = 0f; h.sr.enabled = true; h.sr.flipX = false;
        if (h.sang != null) h.sang.enabled = true;
        // The loaded sprites can be null if the resource is absent. The spawn code checks that
        // before spawning gulls, ghosts and lanterns.
        h.sr.sprite = k == K.BongBong ? spVong : k == K.HaiAu ? spHaiAu : k == K.Ma ? spMa
                    : k == K.DenTroi ? spDenTroi : k == K.Doi ? spDoi[0] : k == K.DomDom ? spTron : spVuong;
        h.sr.color = Color.white;
        return h;
    }

    void Tat(Hat h)
    {
        h.song_ = false; h.sr.enabled = false;
        if (h.sang != null) h.sang.enabled = false;
    }

    // ---------- chạy ----------

    Vector2 Goc => npc != null ? (Vector2)npc.position : (Vector2)transform.position;

    // Điểm ngẫu nhiên quanh vùng giữa hai vật mốc — dùng lúc sinh đom đóm ban đầu
    Vector2 DiemNgauNhien()
    {
        float trai = dao != null ? dao.position.x - 1.5f : Goc.x - 3f,
              phai = mai != null ? mai.position.x + 1f : Goc.x + 3f,
              day  = dao != null ? dao.position.y : Goc.y - 2f;
        return new Vector2(Random.Range(trai, phai), Random.Range(day, Goc.y + 0.8f));
    }

    void Update()
    {
        var ps = PlayerStats.Instance;
        var spToi = ps != null ? ps.GetComponent<SpriteRenderer>() : null;
        // The effect counts as far when there is no player or the player has no SpriteRenderer.
        // spToi is used for sorting below, so it must not be null past the return.
        bool gan = ps != null && spToi != null && Vector2.Distance(ps.transform.position, Goc) < XA_NGUNG;
        // Objects are toggled only when the state changes. dangHien starts true, so the first far
        // frame hides everything.
        if (gan != dangHien)
        {   // ở xa: ẩn mọi hiệu ứng con + điểm sáng, lại gần mới hiện
            dangHien = gan;
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(gan);
            // Glow points are parented to the props, not to this transform, so the child loop
            // above does not reach them.
            foreach (var rd in diemSang) if (rd != null) rd.gameObject.SetActive(gan);
        }
        if (!gan) return;

        // Delta is capped at 0.05 s, so after a hitch (say a 0.5 s frame) particles move and age
        // only one capped step instead of jumping. Lifetimes therefore stretch in real time when
        // the frame rate drops.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        float t = Time.time;
        bool dem = PlayerNightHunter.IsNightNow();
        // Particles draw 25 orders above the player on the player's layer. Glows sit one below
        // their particle.
        int lop = spToi.sortingLayerID, order = spToi.sortingOrder + 25;
        // Mode 6 glows sit on the lanterns (dao) and mode 7 glows sit on the pumpkin (mai). They
        // sort one above their prop, or at the particle order if the prop has no renderer.
        int thanDao = (cheDo == 6 ? srDao : srMai) != null ? (cheDo == 6 ? srDao : srMai).sortingOrder + 1 : order;

        // Điểm sáng nhấp nháy; sáng mạnh buổi tối, nhẹ ban ngày.
        for (int i = 0; i < diemSang.Count; i++)
        {
            var rd = diemSang[i]; if (rd == null) continue;
            // i % 3 gives speeds of 3, 4 or 5 rad/s, and i * 1.7 offsets the phase, so
            // neighbouring points don't pulse together. nhap ranges from 0.3 to 1.0.
            float nhap = 0.65f + 0.35f * Mathf.Sin(t * (3f + i % 3) + i * 1.7f);
            var c = rd.color; c.a = nhap * (dem ? 0.85f : 0.32f);
            rd.color = c;
            rd.sortingLayerID = lop; rd.sortingOrder = thanDao; // trên vật mốc
        }

        // Quầng sáng hắt từ miệng nồi lên khung cảnh; đêm sáng hơn ngày, nhịp chậm.
        if (raldavexNoi != null && dao != null)
        {
            // The product of two sines lies in -1..1, so nhip ranges from 0.4 to 1.0 with an
            // irregular beat.
            float nhip = 0.7f + 0.3f * Mathf.Sin(t * 5.3f) * Mathf.Sin(t * 1.7f);
            float s = dao.localScale.x;
            raldavexNoi.transform.position = dao.position + new Vector3(0f, MIENG_NOI_Y * s, 0f);
            raldavexNoi.transform.localScale = new Vector3(4.2f, 2.1f, 1f) * s;
            var qc = raldavexNoi.color; qc.a = nhip * (dem ? 0.75f : 0.3f); // ban ngày lờ nhạt
            raldavexNoi.color = qc;
            raldavexNoi.sortingLayerID = lop; raldavexNoi.sortingOrder = srDao != null ? srDao.sortingOrder + 1 : order;
        }

        SinhHat(t);
        // Particles are spawned before this loop, not during it. Lay can add to be, and adding to
        // a List while foreach walks it throws.
        foreach (var h in be)
        {
            if (!h.song_) continue;
            h.t += dt;
            if (h.t >= h.song) { Tat(h); continue; }
            // u is the life fraction in [0, 1), used for fades.
            float u = h.t / h.song;
            h.sr.sortingLayerID = lop; h.sr.sortingOrder = order;
            if (h.sang != null) { h.sang.sortingLayerID = lop; h.sang.sortingOrder = order - 1; }
            DienHat(h, dt, t, u, dem);
        }
    }

    void SinhHat(float t)
    {
        if (cheDo == 5)          // Cửa kênh: bong bóng + hải âu
        {
            if (t >= henBong && mai != null)
            {
                henBong = t + Random.Range(0.5f, 1.1f);
                var h = Lay(K.BongBong);
                if (h != null)
                {
                    h.p = (Vector2)mai.position + new Vector2(Random.Range(-0.8f, 0.8f), 0.4f);
                    h.v = new Vector2(Random.Range(-0.15f, 0.15f), Random.Range(0.35f, 0.6f));
                    h.song = Random.Range(2.2f, 3.4f); h.co = Random.Range(0.08f, 0.16f);
                }
            }
            if (t >= henHaiAu && spHaiAu != null)
            {
                henHaiAu = t + Random.Range(9f, 16f);
                var h = Lay(K.HaiAu);
                if (h != null)
                {
                    bool qua = Random.value < 0.5f;
                    h.p = Goc + new Vector2(qua ? -7f : 7f, 2.8f + Random.Range(-0.3f, 0.4f));
                    h.v = new Vector2(qua ? 2f : -2f, 0f);
                    h.song = 7f;
                    h.ph = Random.value * 6f; // pha vỗ cánh
                }
            }
        }
        else if (cheDo == 6)     // Lễ hội: đèn trời (đom đóm đã sinh sẵn lúc khởi tạo)
        {
            if (t >= henDen && spDenTroi != null && mai != null)  // đèn trời: bay lên chậm từ vật mốc
            {
                henDen = t + Random.Range(4f, 7f);
                var h = Lay(K.DenTroi);
                if (h != null)
                {
                    h.p = (Vector2)mai.position + new Vector2(Random.Range(-0.6f, 0.6f), 1.2f);
                    h.v = new Vector2(Random.Range(-0.05f, 0.05f), 0.35f);
                    h.song = 7f; h.ph = Random.value * 6f;
                }
            }
        }
        else if (cheDo == 7)     // Halloween: lá thu + đàn dơi + ma nhỏ
        {
            // Mưa lá thu: đa màu
            if (t >= henLa)
            {
                henLa = t + Random.Range(0.25f, 0.55f);
                var h = Lay(K.La);
                if (h != null)
                {
                    h.p = Goc + new Vector2(Random.Range(-5f, 5f), 3.2f);
                    h.v = new Vector2(Random.Range(-0.3f, 0.3f), -Random.Range(0.45f, 0.75f));
                    h.song = 7f; h.ph = Random.value * 6f;
                    var mau = new Color32[] { new(214, 110, 40, 255), new(170, 70, 30, 255), new(230, 160, 50, 255) };
                    h.sr.color = mau[Random.Range(0, mau.Length)];
                }
            }
            // Đàn dơi: mỗi 5–9s một đàn 3 con bay ngang + vỗ cánh
            if (t >= henDoi)
            {
                henDoi = t + Random.Range(5f, 9f);
                bool qua = Random.value < 0.5f;
                float cao = Goc.y + 2.4f + Random.Range(-0.3f, 0.3f);
                for (int i = 0; i < 3; i++)
                {
                    var h = Lay(K.Doi);
                    if (h == null) break;
                    // Each bat is offset 0.5 units behind and 0.25 units above the one before, so
                    // the flock flies staggered.
                    h.p = new Vector2(Goc.x + (qua ? 7f + i * 0.5f : -7f - i * 0.5f), cao + i * 0.25f);
                    h.v = new Vector2(qua ? -2.4f : 2.4f, 0);
                    h.song = 6.5f; h.ph = i;
                }
            }
            // Ma nhỏ bay lên từ miệng nồi.
            if (t >= henMa && spMa != null && dao != null)
            {
                henMa = t + Random.Range(5f, 9f);
                var h = Lay(K.Ma);
                if (h != null)
                {
                    h.p = (Vector2)dao.position + new Vector2(0f, MIENG_NOI_Y * dao.localScale.x);
                    h.v = new Vector2(0f, 0.5f); h.song = 3f; h.ph = Random.value * 6f;
                }
            }
        }
        else if (cheDo == 8)     // Noël: tuyết rơi dày
        {
            if (t >= henTuyet)
            {
                henTuyet = t + Random.Range(0.06f, 0.14f);
                var h = Lay(K.Tuyet);
                if (h != null) { h.p = Goc + new Vector2(Random.Range(-6f, 6f), 3.4f); h.v = new Vector2(Random.Range(-0.15f, 0.15f), -Random.Range(0.35f, 0.65f)); h.song = 9f; h.ph = Random.value * 6f; h.co = Random.Range(2f, 3.5f); }
            }
        }
        else if (cheDo == 3)     // giọt nước bắn lên từ vật mốc rồi rơi
        {
            if (t >= henGiot && mai != null)
            {
                henGiot = t + Random.Range(0.15f, 0.35f);
                var h = Lay(K.Giot); float s = mai.localScale.x;
                if (h != null)
                {
                    // The spawn offset scales with the prop, but the velocity does not.
                    h.p = (Vector2)mai.position + new Vector2(Random.Range(0f, 0.7f), Random.Range(1.9f, 2.3f)) * s;
                    h.v = new Vector2(Random.Range(-0.2f, 1.2f), Random.Range(0.6f, 1.4f));
                    h.song = 1.1f;
                }
            }
        }
    }

    void DienHat(Hat h, float dt, float t, float u, bool dem)
    {
        switch (h.k)
        {
            case K.BongBong:
                h.v.x += Mathf.Sin(h.t * 2.5f) * 0.02f;          // lắc nhẹ
                h.p += h.v * dt;
                h.sr.transform.position = h.p;
                // co * 4 on a 0.5-unit sprite makes the bubble 2 * co across. For example, co =
                // 0.1 gives 0.2 units, pulsing by ±12%.
                h.sr.transform.localScale = Vector3.one * (h.co * 2f / 0.5f) * (1f + 0.12f * Mathf.Sin(h.t * 6f));
                h.sr.color = new Color(1, 1, 1, 1f - u);
                break;
            case K.HaiAu:                                         // hải âu bay thẳng, vỗ cánh
                h.p += h.v * dt;
                h.sr.transform.position = h.p + new Vector2(0, Mathf.Sin(h.t * 2f + h.ph) * 0.1f);
                h.sr.flipX = h.v.x > 0;                            // dáng vẽ mặc định QUAY TRÁI → bay phải phải lật
                // The y scale switches every 0.25 s to imitate wing beats.
                h.sr.transform.localScale = new Vector3(1f, (int)(t * 4f + h.ph) % 2 == 0 ? 1f : 0.7f, 1f); // vỗ cánh qua scale.y
                // min(u, 1 - u) * 8 reaches full alpha from u = 0.125 to 0.875. With a 7 s
                // lifetime, that is about 0.9 s of fade at each end.
                h.sr.color = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(u, 1f - u) * 8f));
                break;
            case K.DomDom:   // đom đóm: trôi lượn + nhịp thở
                {
                    float thoTroi = 0.5f + 0.5f * Mathf.Sin(t * 4f + h.ph * 3f);
                    var pos = h.p + new Vector2(Mathf.Sin(t * 0.7f + h.ph) * 0.6f, Mathf.Sin(t * 1.1f + h.ph * 2f) * 0.35f);
                    h.sr.transform.position = pos; h.sr.transform.localScale = Vector3.one * 0.12f;
                    h.sr.color = new Color(1f, 1f, 0.7f, thoTroi);
                    h.sang.transform.position = pos; h.sang.transform.localScale = Vector3.one * 0.45f;
                    h.sang.color = new Color(1f, 0.95f, 0.45f, thoTroi * (dem ? 0.85f : 0.4f));
                }
                break;
            case K.DenTroi:                                       // đèn trời
                h.p += h.v * dt;
                Vector2 vt = h.p + new Vector2(Mathf.Sin(h.t * 1.5f + h.ph) * 0.06f, 0f); // sway ngang: đèn trời lắc nhẹ dưới gió
                // Alpha stays at 1 until u = 0.7, then falls linearly to 0. Over 7 s, the fade
                // takes the last 2.1 s.
                float mo = 1f - Mathf.Clamp01((u - 0.7f) / 0.3f); // bay vài giây rồi mờ dần
                h.sr.transform.position = vt;
                h.sr.color = new Color(1f, 1f, 1f, mo);
                h.sang.transform.position = vt;
                h.sang.transform.localScale = Vector3.one * 1.3f; // quầng ấm lửa luôn bám thân đèn
                h.sang.color = new Color(1f, 0.85f, 0.45f, (0.55f + 0.2f * Mathf.Sin(h.t * 5f)) * mo * (dem ? 1f : 0.5f));
                break;
            case K.La:
                h.p += (h.v + new Vector2(Mathf.Sin(h.t * 2.2f + h.ph) * 0.2f, 0)) * dt;
                h.sr.transform.position = h.p;
                h.sr.transform.localScale = Vector3.one * 3f;
                h.sr.transform.rotation = Quaternion.Euler(0, 0, Mathf.Sin(h.t * 3f + h.ph) * 40f);
                // Only alpha changes here, so the leaf color picked at spawn is kept. The leaf
                // fades over the last 15% of its life.
                var c = h.sr.color; c.a = 1f - Mathf.Clamp01((u - 0.85f) / 0.15f); h.sr.color = c;
                break;
            case K.Doi:
                h.p += h.v * dt;
                // Frames alternate 8 times a second. Since ph = i, bats 0 and 2 beat in step and
                // bat 1 beats opposite.
                h.sr.sprite = spDoi[(int)(t * 8f + h.ph) % 2];
                h.sr.transform.position = h.p + new Vector2(0, Mathf.Sin(h.t * 7f + h.ph) * 0.08f);
                h.sr.flipX = h.v.x > 0;
                break;
            case K.Ma:
                h.p += h.v * dt;
                h.sr.transform.position = h.p + new Vector2(Mathf.Sin(h.t * 3f + h.ph) * 0.12f, 0.2f);
                // sin(u * π) fades in and out, peaking at 0.9 at mid-life.
                h.sr.color = new Color(1f, 1f, 1f, Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI) * 0.9f);
                break;
            case K.Tuyet:
                h.p += (h.v + new Vector2(Mathf.Sin(h.t * 1.7f + h.ph) * 0.15f, 0)) * dt;
                h.sr.transform.position = h.p;
                // spVuong is 1 px at 32 px per unit, so co of 2 to 3.5 gives flakes about 0.06 to
                // 0.11 units across.
                h.sr.transform.localScale = Vector3.one * h.co;
                h.sr.color = new Color(1, 1, 1, 0.9f * (1f - Mathf.Clamp01((u - 0.85f) / 0.15f)));
                break;
            case K.Giot:
                // Starting at vy 0.6 to 1.4, a drop peaks after 0.2 to 0.47 s and dies at 1.1 s.
                h.v.y -= 3f * dt;                                 // trọng lực
                h.p += h.v * dt;
                h.sr.transform.position = h.p;
                h.sr.transform.localScale = Vector3.one * 3f;
                Color ca = new Color(0.92f, 0.98f, 1f, 0.95f * (1f - u)); h.sr.color = ca;
                break;
        }
    }
}
