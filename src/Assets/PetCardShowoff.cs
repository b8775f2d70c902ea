using UnityEngine;

/// <summary>
/// Hiển thị thẻ vọt lên khi nhặt được, tuỳ theo độ hiếm:
///   Mọi bậc ... thẻ vọt lên, vòng sáng lan ra, hạt bay lên, tan
///   Vàng ...... thêm tia xoay quanh
///   Cam ....... thêm kim tuyến rơi xuống
///   Đỏ ........ thêm quầng sáng dưới chân, rồi VỠ TAN thành mảnh bay ra
///
/// CÁCH DÙNG:
///   1) Tạo một Empty GameObject tên "PetCardShowoff" trong Hierarchy.
///   2) Kéo file PetCardShowoff.cs này vào.
///   3) Xong. Không cần làm thêm gì — script tự đăng ký vào sự kiện của PlayerDigging.
///
/// Nếu muốn dùng hình riêng theo bậc thì gắn prefab vào mảng prefabTheoBac;
/// để trống ô nào thì bậc đó dùng hiệu ứng dựng bằng code.
/// </summary>
public class PetCardShowoff : MonoBehaviour
{
    public static PetCardShowoff Instance;

    // TMP font dùng CHUNG cho mọi thẻ.
    // PHẢI là một TMP Font Asset (tạo bằng Window ▸ TextMeshPro ▸ Font Asset Creator)
    // — không kéo thẳng được file .ttf vào đây. Để trống thì lấy font
    // mặc định của TMP như trước giờ.
    [Tooltip("Font cho tên thẻ — dùng chung cho CẢ 300 thẻ, kéo một lần là xong.\n\nĐể trống thì lấy font mặc định của TMP như trước giờ.\nPhải là TMP Font Asset (Window ▸ TextMeshPro ▸ Font Asset Creator), không kéo thẳng file .ttf vào được.")]
    public TMPro.TMP_FontAsset fontTenThe;

    void Awake()
    {
        // A second copy removes itself. Its OnDestroy still runs and removes its own handler,
        // which was never added, so the first copy's subscription stays.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        // DontDestroyOnLoad only works on a root object, so the object is detached from any parent
        // first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);

        // OnKhoeThe is static and keeps a reference to this instance until the matching -= in
        // OnDestroy runs. The two must stay paired.
        PlayerDigging.OnKhoeThe += KhiKhoeThe;
    }

    void OnDestroy()
    {
        PlayerDigging.OnKhoeThe -= KhiKhoeThe;
    }

    // ---------- CÁC THÔNG SỐ GỐC ----------
    //
    // Cỡ icon và khoảng cách tính theo tỉ lệ THẾ GIỚI: nhân vật cao khoảng 1 đơn vị,
    // nên muốn nhỏ lại thì giảm 0.9 còn 0.5, muốn to thì tăng 0.9 lên 1.2.

    [Header("Thời lượng")]
    [Tooltip("Hiệu ứng chạy bao lâu rồi tự tan.")]
    public float thoiGianSong = 6.5f;

    [Tooltip("Mấy giây CUỐI thì nhạt dần rồi tắt. Cố định số giây chứ không theo tỉ lệ, nên kéo dài hiệu ứng bao nhiêu thì đoạn kết vẫn dứt khoát y như vậy.")]
    public float giayMoDan = 1.2f;

    [Header("Vị trí và cỡ")]
    [Tooltip("Thẻ hiện cao hơn đầu nhân vật bao nhiêu.")]
    public float caoHonDau = 1.6f;

    [Tooltip("CHIỀU CAO của thẻ, tính bằng đơn vị thế giới (nhân vật cao khoảng 1). Ảnh bao nhiêu pixel cũng ra đúng cỡ này.")]
    public float coIcon = 0.9f;

    [Tooltip("Thẻ bay lên thêm bao nhiêu trong lúc hiện.")]
    public float bayLen = 0.5f;

    [Tooltip("Vẽ trên nhân vật bao nhiêu bậc.")]
    public int lechThuTuVe = 20;

    [Header("Tên thẻ hiện bên dưới")]
    [Tooltip("Tắt nếu thấy rối mắt.")]
    public bool hienTenThe = true;
    [Tooltip("Cỡ chữ tên thẻ.")]
    public float coChuTen = 2.6f;

    [Tooltip("Viền quanh chữ. Kéo font mới vào mà KHÔNG thấy viền thì gần như chắc chắn là do font asset, không phải do đây — xem cảnh báo trong Console.")]
    public bool vienChu = true;
    [Tooltip("Độ dày viền. Quá 0.3 là chữ bắt đầu bị viền ăn mất nét.")]
    [Range(0f, 0.5f)] public float doDayVien = 0.22f;
    public Color mauVien = new Color(0f, 0f, 0f, 0.82f);

    [Tooltip("Bóng đổ mềm phía sau chữ. Cái này mới là thứ làm chữ 'đặt' vào khung cảnh — viền chỉ tách chữ khỏi nền, bóng mới cho chữ chiều sâu.")]
    public bool bongChu = true;
    public Color mauBong = new Color(0f, 0f, 0f, 0.55f);
    [Tooltip("Bóng nhoè bao nhiêu. 0 = bóng sắc cạnh, cao = tản mềm như khói.")]
    [Range(0f, 1f)] public float doNhoeBong = 0.3f;
    [Tooltip("Bóng lệch xuống dưới bao nhiêu.")]
    [Range(-1f, 1f)] public float lechBong = -0.35f;

    [Header("LẬT THẺ — bay lên úp mặt rồi lật ra")]
    [Tooltip("Mặt sau theo bậc, thứ tự Trắng / Xanh / Vàng / Cam / Đỏ.\n\nĐỂ TRỐNG ô nào thì bậc đó KHÔNG lật — thẻ hiện thẳng như cũ.\nÔ Trắng cứ để trống: thẻ thường không cần màn lật cho hoành tráng.")]
    public Sprite[] matSauTheoBac = new Sprite[5];
    [Tooltip("Bay lên trong tư thế úp mặt mất mấy giây.")]
    public float giayBayLenUp = 0.40f;
    [Tooltip("Đứng khựng lại mấy giây trước khi lật — nhịp lấy đà, đừng bỏ, chính nó làm cú lật có sức nặng.")]
    public float giayDungNhip = 0.18f;
    [Tooltip("Lật hết một vòng mất mấy giây.")]
    public float giayLat = 0.42f;
    [Tooltip("Lật xong thì nháy: phình to rồi thu về. Mất mấy giây.")]
    public float giayNhay = 0.34f;
    [Tooltip("Nháy phình to nhất tới cỡ nào (1.28 = to thêm 28%).")]
    [Range(1f, 1.8f)] public float coKhiNhay = 1.28f;
    [Tooltip("Số bóng mờ kéo theo lúc thẻ bay lên. 0 = tắt.")]
    [Range(0, 4)] public int soBongLucBayLen = 3;
    [Tooltip("Tan xong để lại một dư ảnh mờ nán thêm mấy giây. 0 = tắt.")]
    public float giayDuAnh = 0.50f;

    [Header("GHÉP MẢNH — thẻ hiện ra bằng cách các mảnh lao vào ghép lại")]
    [Tooltip("Bậc nào dùng màn ghép mảnh, thứ tự Trắng / Xanh / Vàng / Cam / Đỏ.\n\nBậc BẬT thì thẻ không vọt lên nữa, mà các mảnh vỡ lao vào từ mọi hướng, ghì lại một nhịp rồi cụp thành tấm thẻ ÚP MẶT — xong mới lật.\n\nMảnh ghép thành MẶT SAU chứ không phải mặt trước: hoa văn mặt sau dùng chung cả bậc nên ghép xong vẫn chưa lộ là con gì, cú lật vẫn còn nguyên giá trị.\n\nBậc nào KHÔNG có mặt sau thì cờ này vô nghĩa — không có gì để ghép.")]
    public bool[] ghepManhTheoBac = new bool[] { false, false, false, true, true };
    [Tooltip("Màn ghép mảnh kéo dài mấy giây. Gồm cả ba chặng lao vào / ghì lại / cụp.")]
    public float giayGhepManh = 0.95f;
    [Tooltip("Ghép từ mấy mảnh. 12-16 là vừa: ít quá thì thô, nhiều quá thì rối mắt.")]
    [Range(3, 40)] public int soManhGhep = 14;

    [Header("Riêng bậc ĐỎ — vỡ tan từng mảnh")]
    [Tooltip("Thẻ Đỏ chạy lâu hơn các bậc khác bấy nhiêu giây.")]
    public float giayThemBacDo = 3f;
    [Tooltip("Cuối hiệu ứng, tấm thẻ Đỏ vỡ thành lưới mảnh bay ra. Tắt nếu không thích.")]
    public bool voTanBacDo = true;
    [Tooltip("BẬT: mảnh to nhỏ không đều, cắt dọc cắt ngang lung tung — nhìn như vỡ thật.\nTẮT: lưới đều tăm tắp, gọn gàng hơn nhưng máy móc hơn.")]
    public bool manhKhongDeu = true;
    [Tooltip("Số mảnh khi bật 'mảnh không đều'. 14-18 là vừa đẹp.")]
    [Range(3, 40)] public int soManhKhongDeu = 16;
    [Tooltip("Chỉ dùng khi TẮT 'mảnh không đều'. Cắt thành mấy hàng × mấy cột.")]
    [Range(2, 8)] public int soHangManh = 4;
    [Range(2, 8)] public int soCotManh = 4;
    [Tooltip("Vỡ xong bao lâu thì tan hết.")]
    public float giayVoTan = 1.3f;
    [Tooltip("Mảnh văng ra xa cỡ nào.")]
    public float lucVangManh = 1.1f;

    [Header("Prefab riêng theo bậc (tuỳ chọn)")]
    [Tooltip("5 prefab theo thứ tự Trắng/Xanh/Vàng/Cam/Đỏ. Để trống ô nào thì bậc đó dùng hiệu ứng dựng bằng code. Thẻ có prefab riêng thì ưu tiên prefab của thẻ.")]
    public GameObject[] prefabTheoBac = new GameObject[5];

    private static Material matSao;
    private static Sprite spriteTron, spriteVong, spriteTia;
    private static Texture2D texSao;

    // ---------------------------------------------------------------
    // XỬ LÝ CHUNG
    // ---------------------------------------------------------------
    void KhiKhoeThe(PlayerDigging nguoi, string maThe, int bac)
    {
        if (nguoi == null) return;
        // When effects are off or the finder is gone, nothing plays, not even the sound.
        if (!EffectsSettings.Enabled) return;

        var the = ItemData.FindItem(maThe);

        // Tiếng reveal_1..4, phát tại vị trí người nhặt.
        GameAudioManager.PlayAt("reveal_" + Mathf.Clamp(bac + 1, 1, 4),
            nguoi.transform.position, nguoi.gameObject, 12f);

        // Prefab riêng của thẻ đi trước, rồi mới tới prefab chung theo bậc,
        // rồi mới tới hiệu ứng dựng bằng code.
        if (the != null && the.cardEffectPrefab != null)
        {
            DungTuPrefab(the.cardEffectPrefab, nguoi.transform);
            return;
        }
        // A negative or out-of-range tier skips the tier prefab and falls through to the built
        // effect.
        if (bac >= 0 && bac < prefabTheoBac.Length && prefabTheoBac[bac] != null)
        {
            DungTuPrefab(prefabTheoBac[bac], nguoi.transform);
            return;
        }

        DungBangCode(the, (PetCardRarity)bac, nguoi.transform);
    }

    void DungTuPrefab(GameObject prefab, Transform chu)
    {
        var go = Instantiate(prefab, chu.position + Vector3.up * caoHonDau, Quaternion.identity);
        var rep = go.AddComponent<BamTheoVaTan>();
        rep.KhoiDong(chu, caoHonDau, bayLen, thoiGianSong);
    }

    // ---------- NÉT RIÊNG THEO MÃ THẺ ----------
    //
    // Mỗi thẻ có hiệu ứng dao động một chút theo mã thẻ để không thẻ nào
    // giống hệt thẻ nào: lệch màu, chiều/tốc độ xoay, mật độ và cỡ hạt, nhịp thở.
    struct NetRieng
    {
        public float lechMau;        // lệch hue quanh màu gốc của bậc — đỏ có đỏ đậm đỏ nhạt
        public float chieuXoay;      // xoay chiều thuận hay nghịch hẳn
        public float heSoXoay;
        public float heSoHat;
        public float heSoCoHat;
        public float nhipTho;
        public float phaTho;
        public bool  haiVongXung;    // vòng xung loe ra 2 đợt thay vì 1
    }

    // Rút mấy byte băm của mã ra làm số. FNV-1a thay vì String.GetHashCode()
    // để cùng một mã thẻ luôn ra cùng một nét riêng.
    static NetRieng NetCuaThe(string maThe)
    {
        // These are the 32-bit FNV-1a offset basis and prime. uint multiplication wraps in C#'s
        // default unchecked context. A null or empty code keeps the basis, so all such cards share
        // one look.
        uint h = 2166136261u;
        if (!string.IsNullOrEmpty(maThe))
            foreach (char c in maThe) { h ^= c; h *= 16777619u; }

        // Each hash byte becomes a 0..1 value, and bytes are reused. e2 sets both spin direction
        // and particle size, so a card spinning backwards (e2 < 0.5) always has heSoCoHat below
        // 1.05. e1 drives hue shift and breathing phase, and e3 drives spin speed and breathing
        // rate.
        float e1 = (h         & 0xFF) / 255f;
        float e2 = ((h >>  8) & 0xFF) / 255f;
        float e3 = ((h >> 16) & 0xFF) / 255f;
        float e4 = ((h >> 24) & 0xFF) / 255f;

        // Worked ranges: lechMau is ±0.04 of hue (about ±14°), nhipTho is 3.4..5.2 and phaTho is
        // 0..2π. haiVongXung needs the top byte to be at least 159, which is 97 of 256 values,
        // roughly 38% of codes.
        return new NetRieng {
            lechMau = (e1 - 0.5f) * 0.08f,
            chieuXoay = e2 < 0.5f ? -1f : 1f,
            heSoXoay  = 0.75f + e3 * 0.60f,   // 0.75..1.35
            heSoHat   = 0.70f + e4 * 0.70f,   // 0.70..1.40
            heSoCoHat = 0.80f + e2 * 0.50f,   // hạt to nhỏ
            nhipTho   = 3.4f + e3 * 1.8f,  phaTho = e1 * 6.283f,
            haiVongXung = e4 > 0.62f,
        };
    }

    // ---------------------- CẮT MẢNH ----------------------
    public struct MieuManh
    {
        public Sprite anh;   // Sprite riêng của mảnh đó
        public Vector2 tam;  // tâm mảnh, tính theo tỉ lệ 0-1 của cả tấm thẻ
        public Vector2 co;   // cỡ mảnh, cũng theo tỉ lệ — để dựng lại đúng chỗ
    }

    // Bộ nhớ đệm các bộ mảnh đã cắt, theo sprite và cách cắt.
    static readonly System.Collections.Generic.Dictionary<string, MieuManh[]> khoManh
        = new System.Collections.Generic.Dictionary<string, MieuManh[]>();

    static MieuManh[] CatManh(Sprite goc, bool khongDeu, int soManh, int hang, int cot)
    {
        if (goc == null || goc.texture == null) return null;

        string khoaBoNho = khongDeu
            ? string.Format("{0}_bsp{1}", goc.GetInstanceID(), soManh)
            : string.Format("{0}_{1}x{2}", goc.GetInstanceID(), hang, cot);

        MieuManh[] da;
        if (khoManh.TryGetValue(khoaBoNho, out da)) return da;

        Rect vung = goc.rect;
        System.Collections.Generic.List<Rect> cat =
            khongDeu ? ChiaKhongDeu(vung, soManh) : ChiaLuoi(vung, hang, cot);

        var ketQua = new MieuManh[cat.Count];
        for (int i = 0; i < cat.Count; i++)
        {
            Rect o = cat[i];
            // Each piece uses the source texture with a centred pivot. tam and co are fractions of
            // the whole card. Because they come from differences of rect centres, an atlas offset
            // cancels out. Example: for a 100×200 card, the piece (0,0,50,100) gets tam
            // (-0.25,-0.25) and co (0.5,0.5).
            ketQua[i] = new MieuManh
            {
                anh = Sprite.Create(goc.texture, o, new Vector2(0.5f, 0.5f),
                                    goc.pixelsPerUnit, 0,
                                    SpriteMeshType.FullRect),
                // tính theo tỉ lệ để GHÉP ĐÚNG VỊ TRÍ bất kể cỡ sprite gốc
                tam = new Vector2((o.center.x - vung.center.x) / vung.width,
                                  (o.center.y - vung.center.y) / vung.height),
                co  = new Vector2(o.width / vung.width, o.height / vung.height),
            };
        }
        // The cache key is the sprite instance plus the cut settings, so an irregular cut is
        // random only the first time. Every later break of the same sprite with the same piece
        // count reuses that layout.
        khoManh[khoaBoNho] = ketQua;
        return ketQua;
    }

    // Lưới đều — dùng khi muốn mảnh tăm tắp.
    static System.Collections.Generic.List<Rect> ChiaLuoi(Rect r, int hang, int cot)
    {
        // Clamped to 2..8, matching the inspector range. Row 0 is the bottom row because rect y
        // grows upward. A 128 px square at 4×4 gives 32 px cells.
        hang = Mathf.Clamp(hang, 2, 8);
        cot  = Mathf.Clamp(cot, 2, 8);
        float rong = r.width / cot, cao = r.height / hang;
        var ds = new System.Collections.Generic.List<Rect>(hang * cot);
        for (int dong = 0; dong < hang; dong++)
            for (int c = 0; c < cot; c++)
                ds.Add(new Rect(r.x + c*rong, r.y + dong*cao, rong, cao));
        return ds;
    }

    // KHÔNG ĐỀU — mỗi lần cứ cắt mảnh TO NHẤT hiện có thành hai mảnh,
    // nên mảnh to nhỏ xen kẽ, giống vỡ thật hơn lưới đều.
    static System.Collections.Generic.List<Rect> ChiaKhongDeu(Rect r, int soManh)
    {
        soManh = Mathf.Clamp(soManh, 3, 40);
        var ds = new System.Collections.Generic.List<Rect> { r };

        while (ds.Count < soManh)
        {
            // chọn mảnh to nhất hiện có
            int chon = 0;
            float to = -1f;
            for (int i = 0; i < ds.Count; i++)
            {
                float dien = ds[i].width * ds[i].height;
                // The comparison is strict, so on equal areas the earliest piece in the list is
                // split.
                if (dien > to) { to = dien; chon = i; }
            }
            Rect m = ds[chon];
            // The loop stops only when the largest piece is under 6 px in both directions, so thin
            // strips can still be split. When it stops, the result may hold fewer than soManh
            // pieces.
            if (m.width < 6f && m.height < 6f) break;   // mảnh nhỏ quá, thôi

            ds.RemoveAt(chon);

            // Cắt theo cạnh DÀI HƠN, tại một điểm lệch giữa đường (32%-68%).
            // Lệch là chìa khoá — cắt đúng giữa là lại thành lưới.
            bool cat_doc = m.width >= m.height;
            float vi_tri = Random.Range(0.32f, 0.68f);

            if (cat_doc)
            {
                // Worked cut: a piece from x = 0 to 100 with vi_tri 0.4 splits at 40 into widths
                // 40 and 60. The edge is rounded to a whole pixel and kept at least 2 px inside
                // each side.
                float mep = Mathf.Round(m.x + m.width * vi_tri);
                mep = Mathf.Clamp(mep, m.x + 2f, m.xMax - 2f);
                ds.Add(new Rect(m.x, m.y, mep - m.x, m.height));
                ds.Add(new Rect(mep, m.y, m.xMax - mep, m.height));
            }
            else
            {
                float mep = Mathf.Round(m.y + m.height * vi_tri);
                mep = Mathf.Clamp(mep, m.y + 2f, m.yMax - 2f);
                ds.Add(new Rect(m.x, m.y, m.width, mep - m.y));
                ds.Add(new Rect(m.x, mep, m.width, m.yMax - mep));
            }
        }
        return ds;
    }

    // Lệch sắc thái nhẹ quanh màu gốc.
    static Color LechSac(Color goc, float lech)
    {
        Color.RGBToHSV(goc, out float h, out float s, out float v);
        // Repeat wraps hue into 0..1, so red near hue 0 shifted by -0.03 lands at 0.97 instead of
        // going negative.
        h = Mathf.Repeat(h + lech, 1f);
        return Color.HSVToRGB(h, s, v);
    }

    void DungBangCode(ItemData the, PetCardRarity bac, Transform chu)
    {
        // Every tier test below uses this clamped value, so out-of-range tiers behave as the
        // nearest one.
        int muc = Mathf.Clamp((int)bac, 0, 4); // 0 Trắng ... 4 Đỏ
        Color mau = PetCardRarityUtil.Mau(bac);
        // The look is seeded from the card's name, not itemName. With no card, every effect hashes
        // the empty string.
        var net = NetCuaThe(the != null ? the.name : "");

        // Lệch hue RIÊNG từng thẻ — không lệch là mọi thẻ cùng bậc đều một sắc.
        Color mauThe = LechSac(mau, net.lechMau);

        var hieu = new GameObject($"KhoeThe_{bac}");
        hieu.transform.position = chu.position + Vector3.up * caoHonDau;
        var dieu = hieu.AddComponent<HieuUngKhoe>();

        // QUẦNG SÁNG Ở CHÂN — bậc Đỏ.
        if (muc >= 4)
        {
            var thamDo = Tao(hieu.transform, "VetSangDuoiChan", SpriteTron(), mau, lechThuTuVe - 2);
            // A local offset of -caoHonDau puts the glow back at the owner's pivot, lifted by 0.1.
            // With coIcon 0.9 it is a flat ellipse 1.53 wide and 0.405 tall.
            thamDo.transform.localPosition = new Vector3(0f, -caoHonDau + 0.1f, 0f);
            thamDo.transform.localScale = new Vector3(
                TiLeChoCao(SpriteTron(), coIcon * 1.7f), TiLeChoCao(SpriteTron(), coIcon * 0.45f), 1f);
            dieu.cotSang = thamDo.GetComponent<SpriteRenderer>();
        }

        // --- vòng sáng lan ra (có từ bậc Trắng) ---
        var vong = Tao(hieu.transform, "SongXung", SpriteVong(), mau, lechThuTuVe - 1);
        dieu.songXung = vong.GetComponent<SpriteRenderer>();
        // The final ring height grows by 0.55×coIcon per tier. With coIcon 0.9, White ends at 1.98
        // units and Red at 3.96.
        dieu.coSongXungCuoi = TiLeChoCao(SpriteVong(), coIcon * (2.2f + muc * 0.55f));

        // Vòng thứ hai, lệch màu — chỉ một phần số thẻ có.
        if (net.haiVongXung)
        {
            var vong2 = Tao(hieu.transform, "SongXung2", SpriteVong(), LechSac(mau, net.lechMau), lechThuTuVe - 1);
            dieu.songXung2 = vong2.GetComponent<SpriteRenderer>();
            // The second ring ends at 68% of the first ring's size.
            dieu.coSongXung2Cuoi = dieu.coSongXungCuoi * 0.68f;
        }

        // --- tia sáng xoay (Vàng trở lên) ---
        if (muc >= 2)
        {
            var tia = Tao(hieu.transform, "TiaSang", SpriteTia(), mauThe, lechThuTuVe - 1);
            tia.transform.localScale = Vector3.one * TiLeChoCao(SpriteTia(), coIcon * 2.6f);
            dieu.tiaSang = tia.GetComponent<SpriteRenderer>();
            // Example for Gold (muc 2): base 46, times heSoXoay 0.75..1.35, gives 34.5..62.1, with
            // the sign taken from chieuXoay.
            dieu.tocDoXoay = (26f + muc * 10f) * net.heSoXoay * net.chieuXoay;
        }

        // --- quầng sáng + ICON THẺ ---
        var viHieu = Tao(hieu.transform, "Raldavex", SpriteTron(), mau, lechThuTuVe);
        viHieu.transform.localScale = Vector3.one * TiLeChoCao(SpriteTron(), coIcon * 1.9f);
        dieu.raldavex = viHieu.GetComponent<SpriteRenderer>();
        // Read back after scaling, so this is the halo's base scale factor, not a size in units.
        dieu.coRaldavexGoc = viHieu.transform.localScale.x;

        var iconThe = (the != null && the.icon != null) ? the.icon : SpriteTron();
        var theObj = Tao(hieu.transform, "TamThe", iconThe, Color.white, lechThuTuVe + 1);
        dieu.the = theObj.GetComponent<SpriteRenderer>();
        dieu.coTheGoc = TiLeChoCao(iconThe, coIcon);

        // --- LẬT THẺ: mặt sau, úp xuống, lật ra ---
        //
        // Mặt sau theo BẬC, không theo thẻ — mọi thẻ cùng bậc dùng chung một mặt sau,
        // giống hệt một xấp thẻ Tiến Lên. Để trống ô nào là bậc đó KHÔNG lật.
        var matSau = matSauTheoBac != null && muc < matSauTheoBac.Length ? matSauTheoBac[muc] : null;
        // An empty slot skips both the flip and the assembly below. A fresh array has every slot
        // empty, so nothing flips until backs are assigned.
        if (matSau != null)
        {
            dieu.matSau = matSau;
            dieu.matTruoc = iconThe;
            // Floors keep the flip timeline from collapsing: the rise lasts at least 0.05 s, the
            // flip at least 0.1 s, and the pause and pop are never negative.
            dieu.giayBayLenUp = Mathf.Max(0.05f, giayBayLenUp);
            dieu.giayDungNhip = Mathf.Max(0f, giayDungNhip);
            dieu.giayLat      = Mathf.Max(0.1f, giayLat);
            dieu.giayNhay     = Mathf.Max(0f, giayNhay);
            dieu.coKhiNhay    = coKhiNhay;
            dieu.soBong = soBongLucBayLen;
            dieu.thuTuBong = lechThuTuVe;
            dieu.coMatSauGoc = TiLeChoCao(matSau, coIcon);
            dieu.giayDuAnh = giayDuAnh;

            // GHÉP MẢNH thay vì bay lên — kích hoạt khi bậc này tick và tấm thẻ có mặt sau.
            if (ghepManhTheoBac != null && muc < ghepManhTheoBac.Length && ghepManhTheoBac[muc]
                && giayGhepManh > 0f)
            {
                // Cắt từ MẶT SAU: ghép xong vẫn chưa lộ là thẻ nào.
                dieu.manhGhep = CatManh(matSau, true,
                                  Mathf.Clamp(soManhGhep, 3, 40), 4, 4);
                dieu.giayGhep = giayGhepManh;
            }
        }

        // --- TÊN THẺ ---
        if (hienTenThe && the != null)
            dieu.chuTen = TaoChu(hieu.transform, the.itemName, mau, muc);

        // --- nhịp thở theo mã thẻ ---
        dieu.nhipTho = net.nhipTho;
        dieu.phaTho  = net.phaTho;

        // --- hạt bay lên (mọi bậc) ---
        dieu.hatDom = TaoHat(hieu.transform, LechSac(mau, net.lechMau), muc, false, net);

        // --- kim tuyến rơi xuống (Cam / Đỏ) ---
        if (muc >= 3)
            dieu.hatKimTuyen = TaoHat(hieu.transform, LechSac(mau, net.lechMau), muc, true, net);

        // Red runs thoiGianSong plus the extra, 6.5 + 3 = 9.5 s by default. A negative extra
        // counts as 0.
        float thoiGian = thoiGianSong + (muc >= 4 ? Mathf.Max(0f, giayThemBacDo) : 0f);

        // --- VỠ TAN MẢNH (riêng bậc Đỏ) ---
        // Cắt từ mặt trước của thẻ, cuối hiệu ứng các mảnh văng ra rồi tan.
        if (muc >= 4 && voTanBacDo)
        {
            // Break pieces come from the front, iconThe, which falls back to the round glow sprite
            // when the card has no icon.
            dieu.manhVo = CatManh(iconThe, manhKhongDeu, soManhKhongDeu, soHangManh, soCotManh);
            dieu.giayVoTan = Mathf.Max(0.3f, giayVoTan);
            dieu.lucVangManh = lucVangManh;
            dieu.thuTuManh = lechThuTuVe + 1;
        }

        dieu.giayMoDan = giayMoDan;
        dieu.KhoiDong(chu, caoHonDau, bayLen, thoiGian, mau, muc);
    }

    // ---------------------------------------------------------------
    // DỰNG TỪNG THÀNH PHẦN
    // ---------------------------------------------------------------
    static GameObject Tao(Transform cha, string ten, Sprite sprite, Color mau, int thuTu)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(cha, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.color = mau;
        sr.sortingOrder = thuTu;
        return go;
    }

    // TMP là Text thật nên ĐỔI ĐƯỢC FONT. Shader của nó tính viền và bóng đổ
    // ngay từ font, bật ở đây là có, không phải tự vẽ thêm chữ thứ hai đằng sau.
    //
    // Nhưng viền/bóng chỉ chạy được trên font SDF. Font BITMAP thì bật ở đây
    // cũng không viền được — nên in ra Console cho biết ngay chỗ kẹt là đâu.
    void TrangDiemChu(TMPro.TextMeshPro t)
    {
        var vatLieu = t.fontMaterial;   // tạo bản riêng của chữ này
        if (vatLieu == null) return;

        // Only SDF shaders have the outline property, so its absence marks a bitmap font and
        // nothing below can be applied.
        if (!vatLieu.HasProperty("_OutlineWidth"))
        {
            // Font BITMAP: shader không có viền/bóng. Chỉ cảnh báo khi có bật.
            if (vienChu || bongChu)
                Debug.LogWarning("[PetCardShowoff] Font '" + t.font.name +
                    "' không viền/đổ bóng được — nó là font BITMAP. Tạo lại bằng " +
                    "Window ▸ TextMeshPro ▸ Font Asset Creator và để Render Mode = SDFAA.");
            return;
        }

        // The outline is turned on only for a positive width.
        if (vienChu && doDayVien > 0f)
        {
            vatLieu.EnableKeyword("OUTLINE_ON");
            vatLieu.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, mauVien);
            vatLieu.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, doDayVien);
        }

        // Underlay is checked separately because an SDF shader can have an outline without an
        // underlay.
        if (bongChu && vatLieu.HasProperty(TMPro.ShaderUtilities.ID_UnderlayColor))
        {
            vatLieu.EnableKeyword("UNDERLAY_ON");
            vatLieu.SetColor(TMPro.ShaderUtilities.ID_UnderlayColor, mauBong);
            vatLieu.SetFloat(TMPro.ShaderUtilities.ID_UnderlayOffsetX, 0f);
            vatLieu.SetFloat(TMPro.ShaderUtilities.ID_UnderlayOffsetY, lechBong);
            vatLieu.SetFloat(TMPro.ShaderUtilities.ID_UnderlayDilate, 0.1f);
            vatLieu.SetFloat(TMPro.ShaderUtilities.ID_UnderlaySoftness, doNhoeBong);
        }

        // Padding của font asset quá hẹp thì viền bị CẮT CỤT. Báo để tạo lại.
        if (vienChu && t.font != null && t.font.atlasPadding < 5)
            Debug.LogWarning($"[PetCardShowoff] Font '{t.font.name}' có Padding = {t.font.atlasPadding}, " +
                "quá hẹp nên viền sẽ bị cắt cụt. Tạo lại font asset với Padding 8-10.");
    }

    TMPro.TextMeshPro TaoChu(Transform cha, string noiDung, Color mau, int muc)
    {
        // Ưu tiên font được kéo vào; rơi về font mặc định của TMP nếu trống.
        var font = fontTenThe != null ? fontTenThe : TMPro.TMP_Settings.defaultFontAsset;
        if (font == null) return null;   // không có font thì bỏ chữ đi, hiệu ứng vẫn còn

        // At -0.72×coIcon with coIcon 0.9, the name sits 0.648 below centre, just under the icon's
        // lower edge at 0.45.
        var go = new GameObject("TenThe");
        go.transform.SetParent(cha, false);
        // Dưới chân thẻ — cho tên không tranh chỗ icon.
        go.transform.localPosition = new Vector3(0f, -coIcon * 0.72f, 0f);

        var t = go.AddComponent<TMPro.TextMeshPro>();
        t.font = font;
        t.text = noiDung;
        t.fontSize = coChuTen;
        t.color = mau;                                   // màu BẬC, không phải trắng cố định
        t.alignment = TMPro.TextAlignmentOptions.Center;
        t.fontStyle = TMPro.FontStyles.Bold;
        t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

        TrangDiemChu(t);                                 // viền + bóng đổ

        // TextMeshPro draws through a MeshRenderer, so the sort order is set there.
        t.GetComponent<MeshRenderer>().sortingOrder = lechThuTuVe + 2;

        // Cho vùng vẽ rộng hơn thẻ chút, tên dài không bị cắt.
        var rt = go.GetComponent<RectTransform>();
        // With NoWrap, a long name stays on one line inside this 4.5×0.8 box instead of breaking.
        if (rt != null) rt.sizeDelta = new Vector2(4.5f, 0.8f);

        return t;
    }

    // Mọi hệ hạt dùng chung một vật liệu sao.
    ParticleSystem TaoHat(Transform cha, Color mau, int muc, bool roiXuong,
                          NetRieng net)
    {
        var go = new GameObject(roiXuong ? "KimTuyen" : "Dom");
        go.transform.SetParent(cha, false);
        var ps = go.AddComponent<ParticleSystem>();
        // AddComponent starts the new system playing, and Unity will not change main.duration on a
        // playing system. It is stopped first and started again only by Play at the end.
        ps.Stop();

        var chinh = ps.main;
        // Emission lasts thoiGianSong only. The extra Red seconds from giayThemBacDo are not added
        // here.
        chinh.duration = thoiGianSong;
        chinh.loop = false;
        // World space keeps particles that were already emitted at their birth position when the
        // effect object moves.
        chinh.simulationSpace = ParticleSystemSimulationSpace.World;
        // At Red with heSoHat 1.40, rising sparks emit (16 + 4×9)×1.4 ≈ 73 per second for 1.2 s,
        // about 87 alive at once. Glitter emits (14 + 20)×1.4 ≈ 48 per second for 1.6 s, about 76
        // alive. Both stay under this cap.
        chinh.maxParticles = 120;

        // Tốc độ, cỡ và mật độ hạt nhân theo nét riêng của thẻ.
        if (roiXuong)
        {
            chinh.startLifetime = 1.6f;
            chinh.startSpeed = 0.35f * net.heSoHat;
            chinh.startSize = 0.10f * net.heSoCoHat;
            chinh.gravityModifier = 0.35f;
        }
        else
        {
            chinh.startLifetime = 1.2f;
            chinh.startSpeed = (0.9f + muc * 0.16f) * net.heSoHat;
            chinh.startSize = 0.11f * net.heSoCoHat;
        }
        // This start alpha of 0.95 multiplies with the gradient alpha.
        chinh.startColor = new Color(mau.r, mau.g, mau.b, 0.95f);

        var phat = ps.emission;
        phat.rateOverTime = (roiXuong ? 14f + muc * 5f : 16f + muc * 9f) * net.heSoHat;

        var hinhDang = ps.shape;
        if (roiXuong)
        {
            hinhDang.shapeType = ParticleSystemShapeType.Box;
            hinhDang.scale = new Vector3(coIcon * 2.4f, 0.1f, 0.1f);
            hinhDang.position = new Vector3(0f, coIcon * 0.9f, 0f);
        }
        else
        {
            hinhDang.shapeType = ParticleSystemShapeType.Circle;
            hinhDang.radius = coIcon * 0.45f;
        }

        // Mờ dần lúc sắp tắt để không bị cắt cộc lốc.
        var mau2 = ps.colorOverLifetime;
        mau2.enabled = true;
        var gradient = new Gradient();
        // Alpha rises from 0 to 0.95 over the first 15% of life, then fades to 0. Colour starts
        // 45% toward white and settles on the tier colour.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.Lerp(mau, Color.white, 0.45f), 0f),
                    new GradientColorKey(mau, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.15f),
                    new GradientAlphaKey(0f, 1f) });
        mau2.color = gradient;

        var thu = ps.sizeOverLifetime;
        thu.enabled = true;
        // Size shrinks linearly to 15% by the end of life.
        thu.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 1f, 1f, 0.15f));

        // Hạt xoay ngẫu nhiên cho lấp lánh.
        var xoay = ps.rotationOverLifetime;
        xoay.enabled = true;
        xoay.z = new ParticleSystem.MinMaxCurve(-90f, 90f);

        // Kim tuyến vẽ trên thẻ, hạt bay lên vẽ sau thẻ.
        var trinh = go.GetComponent<ParticleSystemRenderer>();
        trinh.sharedMaterial = LayVatLieuSao();
        trinh.sortingOrder = lechThuTuVe + (roiXuong ? 2 : -1);

        ps.Play();
        return ps;
    }

    // ---------------- HÌNH VẼ BẰNG CODE ----------------

    /// <summary>
    /// Hệ số nhân cho localScale để sprite cao đúng <paramref name="caoMongMuon"/>
    /// đơn vị thế giới, bất kể ảnh bao nhiêu pixel.
    /// </summary>
    static float TiLeChoCao(Sprite sprite, float caoMongMuon)
    {
        // A missing sprite, or one with zero height, is treated as 1 unit tall. Example: a 512 px
        // sprite at 100 pixels per unit is 5.12 units tall, so a target of 0.9 gives a scale of
        // about 0.176.
        if (sprite == null) return caoMongMuon;
        float cao = sprite.bounds.size.y;
        if (cao <= 0.0001f) return caoMongMuon;
        return caoMongMuon / cao;
    }

    // Vật liệu hạt dùng chung, chỉ tạo một lần.
    static Material LayVatLieuSao()
    {
        if (matSao == null)
        {
            matSao = new Material(Shader.Find("Sprites/Default"));
            matSao.mainTexture = TexSao();
        }
        return matSao;
    }

    // HÌNH CHẤM/VÒNG/TIA ĐỀU DỰNG BẰNG CODE, mỗi hình chỉ tạo một lần:
    //   chấm ............ đặc, mép mềm — ánh sáng nền
    //   vòng ............ chữ O mảnh, rỗng giữa — vòng xung lan ra
    //   tia ............. 12 cánh nhọn xoè đều, nên xoay mới thấy rõ

    static Sprite SpriteTron()
    {
        if (spriteTron != null) return spriteTron;
        var t = TexMoi(128);
        var tam = new Vector2(64f, 64f);
        float ban = 64f;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Pixel centres (+0.5) keep the shape symmetric about 64. Alpha is (1 - d)², so it
                // is 0.25 halfway out and 0 in the corners outside the circle.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), tam) / ban;
                float g = Mathf.Clamp01(1f - d);      // mép tròn, phai dần
                t.SetPixel(x, y, new Color(1f, 1f, 1f, g * g));
            }
        spriteTron = ChotSprite(t);
        return spriteTron;
    }

    static Sprite SpriteVong()
    {
        if (spriteVong != null) return spriteVong;
        var t = TexMoi(128);
        var tam = new Vector2(64f, 64f);
        float ban = 64f;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // The band peaks at 0.82 of the radius and falls to zero 0.16 either side, so only
                // 0.66..0.98 is visible.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), tam) / ban;
                // dải mảnh ~0.82 của bán kính = rỗng giữa
                float dai = Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) / 0.16f);
                if (d > 1f) dai = 0f;
                t.SetPixel(x, y, new Color(1f, 1f, 1f, dai * dai));
            }
        spriteVong = ChotSprite(t);
        return spriteVong;
    }

    // 12 CÁNH NHỌN CÁCH ĐỀU.
    static Sprite SpriteTia()
    {
        if (spriteTia != null) return spriteTia;
        var t = TexMoi(192);
        var tam = new Vector2(96f, 96f);
        float ban = 96f;
        int so_canh = 12;
        for (int y = 0; y < 192; y++)
            for (int x = 0; x < 192; x++)
            {
                var rieng = new Vector2(x + 0.5f, y + 0.5f) - tam;
                float d = rieng.magnitude / ban;
                // Everything inside 0.12 of the radius stays clear, leaving a hole at the centre.
                if (d > 1f || d < 0.12f) { t.SetPixel(x, y, Color.clear); continue; }

                float goc = Mathf.Atan2(rieng.y, rieng.x);
                // Each blade owns a 30° sector, which is 2π / 12.
                float khoang = (2f * Mathf.PI) / so_canh;
                // giữa cánh thì đậm, hai bên rìa cánh thì nhạt dần
                float sat = Mathf.Repeat(goc, khoang) / khoang;      // 0..1
                // The value is nonzero while |sat - 0.5| < 1/3.4 ≈ 0.29, so a blade fills about
                // 59% of its sector.
                float canh = Mathf.Clamp01(1f - Mathf.Abs(sat - 0.5f) * 3.4f);
                // phai dần về phía đầu nhọn và phía gốc
                canh *= Mathf.Clamp01((1f - d) * 1.6f) * Mathf.Clamp01((d - 0.12f) * 4f);
                // The tip and root fades both reach 1 only near d ≈ 0.37, the brightest part of
                // each blade. Peak alpha is 0.85.
                t.SetPixel(x, y, new Color(1f, 1f, 1f, canh * 0.85f));
            }
        spriteTia = ChotSprite(t);
        return spriteTia;
    }

    // Sao 4 cánh + chấm giữa — hình HẠT chung cho mọi thẻ, dùng một lần.
    static Texture2D TexSao()
    {
        if (texSao != null) return texSao;
        texSao = TexMoi(64);
        var tam = new Vector2(32f, 32f);
        float ban = 32f;

        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                var p = (new Vector2(x + 0.5f, y + 0.5f) - tam) / ban;

                // Each arm spans the full width and is thin: alpha falls to 0 at 1/7 of the radius
                // across it. The centre dot fades out at 1/2.6 ≈ 0.38 of the radius.
                float ngang  = Mathf.Clamp01(1f - Mathf.Abs(p.x)) * Mathf.Clamp01(1f - Mathf.Abs(p.y) * 7f);
                float doc    = Mathf.Clamp01(1f - Mathf.Abs(p.y)) * Mathf.Clamp01(1f - Mathf.Abs(p.x) * 7f);
                float chamDo = Mathf.Clamp01(1f - p.magnitude * 2.6f);

                // The arms are scaled to 0.9 and the dot is added on top, clamped to 1.
                float ha = Mathf.Clamp01(Mathf.Max(ngang, doc) * 0.9f + chamDo);
                texSao.SetPixel(x, y, new Color(1f, 1f, 1f, ha));
            }

        // This texture goes straight into the particle material, not into a sprite, so it is
        // applied here instead of through ChotSprite.
        texSao.Apply();
        return texSao;
    }

    static Texture2D TexMoi(int n)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        // Clamp keeps bilinear sampling at the border from pulling in pixels from the opposite
        // edge.
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        return t;
    }

    static Sprite ChotSprite(Texture2D tex)
    {
        // Apply uploads the SetPixel writes. Pixels per unit equals the texture width, so every
        // generated sprite is exactly 1 world unit tall, and TiLeChoCao returns the target height
        // unchanged for it.
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                             new Vector2(0.5f, 0.5f), tex.width);
    }
}
