/*
 * Builds and animates a festival set piece in the configured town scene, choosing among eight
 * events (Tết, flower fair, Giỗ Tổ, Trao Cờ, Cua Kềnh, Trung Thu, Halloween, Christmas). One
 * persistent host made by DamBao runs Update, which every half second picks the active event and
 * calls Dung to rebuild everything under one root object whenever the event or scene changes. Each
 * build fills three shared slots (ongDo, dao, mai) with a person and two props. CatDai slices
 * their sprites into strips so wind can bend them by height. Per-frame work runs only near the
 * player and draws petals, fireworks and trails from one shared particle pool, plus a few
 * butterflies.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Cảnh Tết ngoài đời (Thị trấn Gió Bay): Ông Đồ gói bánh, cây đào, cây mai, lá lì xì.
/// Tạo lúc vào thị trấn khi sự kiện Tết đang diễn ra; hết sự kiện tự xoá.
/// </summary>
public class SuKienTetCanh : MonoBehaviour
{
    /// <summary>
    /// Pixels per unit for the generated dot sprite and the butterfly frames, and the grid Bam
    /// snaps to: 1/32 of a unit is one screen pixel of the art.
    /// </summary>
    private const float PPU_HAT = 32f;
    /// <summary>
    /// Distance in world units from the midpoint of the two props' configured positions; past it
    /// gan turns false and the per-frame animation stops.
    /// </summary>
    private const float XA_NGUNG = 26f;
    /// <summary>
    /// Fixed size of the particle pool shared by petals, rockets, sparks and trails; when it is
    /// exhausted LayHat returns null and that spawn is skipped.
    /// </summary>
    private const int SO_HAT = 140;
    /// <summary>
    /// Butterfly count, used only when at least one butterfly strip loaded.
    /// </summary>
    private const int SO_BUOM = 3;

    /// <summary>
    /// One prop, drawn by one or more child strip renderers. dai, goc and cao are parallel lists
    /// sharing an index: renderer, resting local position, and relative height (0 bottom to 1 top)
    /// used as the sway weight. anhTao keeps the sprites made by slicing so they can be destroyed
    /// on re-slice.
    /// </summary>
    private class Vat
    {
        public Transform t; public Sprite anh; public TextMeshPro ten;
        public bool laNguoi;                // thân thể không cựa quậy gì (ông đồ, cô bán hoa)
        public float pha;                   // lệch pha gió
        public int thuTu;                   // độ sâu sprite so với người chơi
        public Sprite[] dong;               // nếu có: sprite tự chạy qua từng khung
        public readonly List<SpriteRenderer> dai = new List<SpriteRenderer>();
        public readonly List<Vector3> goc = new List<Vector3>();
        public readonly List<float> cao = new List<float>();
        public readonly List<Sprite> anhTao = new List<Sprite>();
        public float rung = 1f;             // nhân biên lắc — sự kiện riêng lẻ chỉnh nhẹ đi
    }

    /// <summary>
    /// Pooled particle; kieu 0 marks it free. p and v are world position and velocity, song its age
    /// and tho its lifetime; dat is the ground height for petals. For rockets pha holds the
    /// MAU_PHAO palette index instead of a wobble phase.
    /// </summary>
    private class Hat
    {
        public SpriteRenderer sr;
        public int kieu;                    // 0 rảnh, 1 hoa rơi, 2 ánh pháo, 3 vệt pháo, 4 pháo đang bay lên
        public Vector2 p, v;
        public float song, tho, dat, pha, rot;
        public Color mau;
        public bool daRoi;
    }

    /// <summary>
    /// Singleton reference; DamBao uses it to avoid making a second host, and OnDestroy clears it.
    /// </summary>
    private static SuKienTetCanh inst;
    /// <summary>
    /// Root of the whole set; destroying it removes the props, labels, flags, particles and
    /// butterflies together.
    /// </summary>
    private GameObject goc;
    /// <summary>
    /// The three slots every event fills: a person, then two props.
    /// </summary>
    private Vat ongDo, dao, mai;

    /// <summary>
    /// Next unscaled time for the half-second state check in Update.
    /// </summary>
    private float hen;
    private Sprite anhOngDo, anhDao, anhCham;
    private Sprite anhCoBanHoa, anhSap1, anhSap2;     // Ngày hội Hoa: cây đào hoá thành sạp hoa
    private Sprite anhCuThuTu, anhNui, anhSong;       // Giỗ Tổ: Cụ Thủ Từ + núi/sông
    private Sprite anhCoPhatCo;                       // Trao Cờ (30/4): Cô Phát Cờ
    private SpriteRenderer coTrai, coPhai;
    private Sprite[] khungCoCot;
    private Sprite anhCoBanKem, anhXeKem, anhDuBien, anhChiHang, anhCayDa, anhMamCo, anhBaPhuThuy, anhNoiThuoc, anhDongBiNgo, anhOngNoel, anhCayThong, anhXeTuanLoc;
    private int cheDo;                  // 1 Tết, 2 Ngày hội Hoa, 3 Giỗ Tổ, 4 Trao Cờ, 5 Cua Kềnh, 6 Trung Thu, 7 Halloween, 8 Giáng Sinh
    /// <summary>
    /// Next unscaled time a Giỗ Tổ stats request may be sent (every 30 s while near).
    /// </summary>
    private float henXinGt;
    private Sprite[][] khungBuom;

    private bool daNapAnh;
    private NPCChatBubble bongOngDo;
    private PlayerStats toi;
    private bool gan;
    private Hat[] hat;
    /// <summary>
    /// Countdown timers in seconds for the next peach petal, apricot petal and firework.
    /// </summary>
    private float henHoaDao, henHoaMai, henPhao;
    private Buom[] buom;
    private float gio, henGio;
    /// <summary>
    /// Image index last applied to the apricot tree; -1 forces a refresh at the next check.
    /// </summary>
    private int dangMai = -1;
    /// <summary>
    /// Only entries 1 to 3 are loaded; entry 0 stays null and Update falls back to entry 1 for any
    /// null entry.
    /// </summary>
    private Sprite[] anhMai = new Sprite[4];
    /// <summary>
    /// Target scales for the Giỗ Tổ mountain and river, in the range 0.85 to 1.15.
    /// </summary>
    private float coNui = 1f;
    private float coSong = 1f;

    /// <summary>
    /// Petal palettes; each petal takes one random entry.
    /// </summary>
    private static readonly Color[] MAU_DAO = {
        new Color32(255, 183, 206, 255), new Color32(246, 132, 172, 255), new Color32(255, 222, 232, 255) };
    private static readonly Color[] MAU_MAI = {
        new Color32(255, 222, 74, 255), new Color32(252, 186, 40, 255), new Color32(255, 240, 150, 255) };
    private static readonly Color MAU_LA = new Color32(120, 176, 72, 255);
    private static readonly Color[] MAU_SAP1 = {
        new Color32(255, 120, 150, 255), new Color32(230, 50, 80, 255), new Color32(255, 200, 220, 255) };
    private static readonly Color[] MAU_SAP2 = {
        new Color32(255, 222, 74, 255), new Color32(255, 255, 255, 255), new Color32(190, 150, 255, 255) };
    /// <summary>
    /// Firework palettes as pairs: entry 1 tints the rising rocket, and each spark picks entry 0
    /// with 60% chance, otherwise entry 1.
    /// </summary>
    private static readonly Color[][] MAU_PHAO = {
        new Color[] { new Color32(255, 70, 60, 255), new Color32(255, 200, 80, 255) },
        new Color[] { new Color32(255, 214, 60, 255), new Color32(255, 255, 200, 255) },
        new Color[] { new Color32(255, 120, 190, 255), new Color32(255, 230, 240, 255) },
        new Color[] { new Color32(120, 220, 255, 255), new Color32(255, 255, 255, 255) },
        new Color[] { new Color32(140, 255, 120, 255), new Color32(255, 240, 120, 255) },
    };

    /// <summary>Nạp bộ hình của các sự kiện — gọi một lần là xong.</summary>
    private void NapAnh()
    {
        // Flag guard, so repeated Dung calls reload nothing on this instance.
        if (daNapAnh) return;
        daNapAnh = true;
        anhOngDo = Resources.Load<Sprite>("SuKienTet/ong_do");
        anhDao = Resources.Load<Sprite>("SuKienTet/dao");
        for (int i = 1; i <= 3; i++) anhMai[i] = Resources.Load<Sprite>("SuKienTet/mai_" + i);
        anhCoBanHoa = Resources.Load<Sprite>("SuKienHoa/co_ban_hoa");
        anhSap1 = Resources.Load<Sprite>("SuKienHoa/sap_hoa_1");
        anhSap2 = Resources.Load<Sprite>("SuKienHoa/sap_hoa_2");
        anhCuThuTu = Resources.Load<Sprite>("GioTo/cu_thu_tu");
        anhNui = Resources.Load<Sprite>("GioTo/nui");
        anhSong = Resources.Load<Sprite>("GioTo/song");
        anhCoPhatCo = Resources.Load<Sprite>("TraoCo/co_phat_co");
        anhCoBanKem = Resources.Load<Sprite>("CuaKenh/co_ban_kem");
        anhXeKem = Resources.Load<Sprite>("CuaKenh/xe_kem");
        anhDuBien = Resources.Load<Sprite>("CuaKenh/du_bien");
        anhChiHang = Resources.Load<Sprite>("TrungThu/chi_hang");
        anhCayDa = Resources.Load<Sprite>("TrungThu/cay_da");
        anhMamCo = Resources.Load<Sprite>("TrungThu/mam_co");
        anhBaPhuThuy = Resources.Load<Sprite>("Halloween/ba_phu_thuy");
        anhNoiThuoc = Resources.Load<Sprite>("Halloween/noi_thuoc");
        anhDongBiNgo = Resources.Load<Sprite>("Halloween/dong_bi_ngo");
        anhOngNoel = Resources.Load<Sprite>("GiangSinh/ong_gia_noel");
        anhCayThong = Resources.Load<Sprite>("GiangSinh/cay_thong");
        anhXeTuanLoc = Resources.Load<Sprite>("GiangSinh/xe_tuan_loc");
        // A 1x1 white point-filtered texture; every particle draws this one-pixel dot and gets its
        // colour from the SpriteRenderer tint. Apply(false, true) uploads it and drops the CPU
        // copy.
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        tex.SetPixel(0, 0, Color.white); tex.Apply(false, true);
        // At 32 pixels per unit the dot is exactly one art pixel; a scale of (2,1) makes it a 2x1
        // pixel petal.
        anhCham = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), PPU_HAT);
        // Bươm bướm: mỗi texture là một dải khung vuông xếp ngang.
        var bo = new List<Sprite[]>();
        // Up to four butterfly strips; missing or zero-height ones are skipped, so khungBuom may
        // end up empty and then no butterflies are made.
        for (int i = 1; i <= 4; i++)
        {
            var t = Resources.Load<Texture2D>("SuKienTet/buom_" + i);
            if (t == null || t.height <= 0) continue;
            // Frame count is width divided by height, e.g. a 128x32 strip gives four 32x32 frames;
            // a strip narrower than its height still gives one frame.
            int khung = Mathf.Max(1, t.width / t.height);
            var day = new Sprite[khung];
            for (int j = 0; j < khung; j++)
                day[j] = Sprite.Create(t, new Rect(j * t.height, 0, t.height, t.height), new Vector2(0.5f, 0.5f), PPU_HAT);
            bo.Add(day);
        }
        khungBuom = bo.ToArray();
    }
    /// <summary>
    /// Creates the persistent host once; later calls do nothing while it exists, and batch mode
    /// gets none.
    /// </summary>
    public static void DamBao()
    {
        if (inst != null || UnityEngine.Application.isBatchMode) return;
        var go = new GameObject("[SuKienTetCanh]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<SuKienTetCanh>();
    }

    private void Update()
    {
        // Unscaled time keeps the check running even when the time scale is zero.
        if (Time.unscaledTime >= hen)
        {
            hen = Time.unscaledTime + 0.5f;
            var cf = SuKienTetConfig.Lay();
            toi = PlayerStats.Instance;
            // 0 when there is no local player or the player is outside the configured scene;
            // otherwise the first running event with time left in this fixed order wins, e.g. Tết
            // and Halloween both running gives 1.
            int muc = !(toi != null && toi.gameObject.scene.name == cf.sceneDat) ? 0 :
                      SuKienTetClient.DangChay && SuKienTetClient.ConLaiGiay > 0 ? 1 :
                      SuKienHoaClient.DangChay && SuKienHoaClient.ConLaiGiay > 0 ? 2 :
                      GioToClient.DangChay && GioToClient.ConLaiGiay > 0 ? 3 :
                      TraoCoClient.DangChay && TraoCoClient.ConLaiGiay > 0 ? 4 :
                      CuaKenhClient.DangChay && CuaKenhClient.ConLaiGiay > 0 ? 5 :
                      TrungThuClient.DangChay && TrungThuClient.ConLaiGiay > 0 ? 6 :
                      HalloweenClient.DangChay && HalloweenClient.ConLaiGiay > 0 ? 7 :
                      GiangSinhClient.DangChay && GiangSinhClient.ConLaiGiay > 0 ? 8 : 0;

            // No event: tear the set down and reset mode and image index so the next event
            // triggers a full rebuild.
            if (muc == 0) { if (goc != null) Destroy(goc); goc = null; dangMai = -1; cheDo = 0; return; }
            // Rebuild when the set is gone, the player changed scene, or the event changed; cheDo
            // is set first because Dung branches on it.
            if (goc == null || goc.scene != toi.gameObject.scene || muc != cheDo)   // đổi sự kiện / đổi thị trấn
            {
                cheDo = muc;
                Dung(toi, cf);
            }

            // Cây mai đổi ảnh theo tổng lộc.
            int d = SuKienTet.DangMai(SuKienTetClient.TongLoc);
            if (cheDo == 1 && d != dangMai && mai != null)
            {
                dangMai = d;
                var s = (anhMai[d] != null ? anhMai[d] : anhMai[1]);
                if (s != mai.anh) CatDai(mai, s);
            }

            // Giỗ Tổ: mỗi 30 giây xin lại số liệu hai phe rồi phình/thu núi và sông
            // theo tỉ lệ ấy (chưa có số liệu thì ngang nhau).
            if (cheDo == 3)
            {
                // Requests are sent only while the player is near, at most once per 30 s.
                if (gan && UnityEngine.Time.unscaledTime >= henXinGt)
                { henXinGt = UnityEngine.Time.unscaledTime + 30f; toi.CmdGtXin(false); }
                float n = GioToClient.TrungBinh(1), s = GioToClient.TrungBinh(2);
                // Side 1's share of the combined average, e.g. n = 30, s = 10 gives 0.75: mountain
                // target 0.85 + 0.225 = 1.075, river 0.85 + 0.075 = 0.925. No data gives 0.5 and
                // both targets are 1.
                float tiLe = n + s > 0 ? n / (n + s) : 0.5f;
                coNui = 0.85f + 0.30f * tiLe;
                coSong = 0.85f + 0.30f * (1f - tiLe);
            }

            // Người nằm trước cây thì cây lùi ra sau người mà vẽ; sau cây thì cây đầu lại.
            XepLop(toi);
            // Nearness is measured to the midpoint of the two props' configured positions, offset
            // by the root position.
            gan = Vector2.Distance(toi.transform.position,
                (goc.transform.position + (Vector3)((cf.viTriDao + cf.viTriMai) * 0.5f))) < XA_NGUNG;
        }
        // Everything below runs every frame rather than every half second.
        if (goc == null || toi == null) return;
        if (ongDo != null && ongDo.ten != null)   // không đè lên bong bóng thoại của chính ông đồ
            ongDo.ten.enabled = bongOngDo == null || !bongOngDo.DangHien;
        if (!gan) return;

        // Frame time capped at 0.05 s so a hitch doesn't make particles or flags jump.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        DienGio(dt);
        RungCay(dao);
        RungCay(mai);
        ThoOngDo();
        ChayDong(dao);
        ChayDong(mai);
        ChayDong(ongDo);

        // Events 5 to 8 stop after sway and frame cycling; their extra effects come from the
        // CanhDongFx component Dung adds.
        if (cheDo >= 5) return;
        if (cheDo == 4)
        {
            // Lá cờ trên hai cột chạy cùng dãy khung, cột phải lệch 3 khung.
            if (khungCoCot != null && khungCoCot.Length > 0)
            {
                // Flags advance 9 frames per second on scaled time; e.g. with 10 frames and
                // khungPhat 8 the left flag shows frame 8 and the right shows frame 1.
                int khungPhat = (int)(Time.time * 9f);
                if (coTrai != null)
                {
                    // Sorting is refreshed every frame because XepLop can move the pole in front
                    // of or behind the player.
                    coTrai.sprite = khungCoCot[khungPhat % khungCoCot.Length];
                    if (dao != null) coTrai.sortingOrder = dao.thuTu + 1;
                }
                if (coPhai != null)
                {
                    coPhai.sprite = khungCoCot[((khungPhat + 3) % khungCoCot.Length)];
                    if (mai != null) coPhai.sortingOrder = mai.thuTu + 1;
                }
            }
            return;
        }
        if (cheDo == 3)
        {
            // Núi và sông phình/thu dần tới cỡ đích.
            if (dao != null && dao.t != null) dao.t.localScale = Vector3.one * Mathf.MoveTowards(dao.t.localScale.x, coNui, dt * 0.2f);
            if (mai != null && mai.t != null) mai.t.localScale = Vector3.one * Mathf.MoveTowards(mai.t.localScale.x, coSong, dt * 0.2f);
            DienHat(dt);
            return;
        }
        // Remaining modes are Tết and the flower fair; both drop petals, only Tết fires rockets.
        SinhHoa(dt);
        if (cheDo == 1) DienPhao(dt);
        DienHat(dt);
        DienBuom(dt);
    }

    private void Dung(PlayerStats nguoi, SuKienTetConfig cf)
    {
        // Loads the sprites on the first build only.
        NapAnh();

        // Sprites made by slicing are destroyed by hand, since destroying the root removes
        // GameObjects but not Sprite objects made with Sprite.Create.
        foreach (var v in new[] { ongDo, dao, mai })
            if (v != null) foreach (var tao in v.anhTao) if (tao != null) Destroy(tao);
        if (goc != null) Destroy(goc);
        goc = new GameObject("SuKienTet_Canh");
        // The root is moved into the player's scene so the goc.scene check in Update can notice a
        // scene change and the set unloads with that scene.
        SceneManager.MoveGameObjectToScene(goc, nguoi.gameObject.scene);
        goc.transform.position = cf.viTriGoc;

        // The loai value given to SuKienTetCham differs per event (0 to 16); both props of an
        // event share one value except in Tết.
        if (cheDo == 8) // ---------- Giáng Sinh ----------
        {
            ongDo = TaoVat("OngGiaNoel", anhOngNoel, cf.viTriOngDo, 15, L.T("Ông Già Noel"), 1.9f, KhungDong("GiangSinh/ong_gia_noel_dong", 48f));
            dao = TaoVat("CayThong", anhCayThong, cf.viTriDao, 16, L.T("Cây Thông Noel"), 3.2f, KhungDong("GiangSinh/cay_thong_dong"));
            mai = TaoVat("XeTuanLoc", anhXeTuanLoc, cf.viTriMai, 16, L.T("Xe Tuần Lộc"), 2.6f, KhungDong("GiangSinh/xe_tuan_loc_dong"));
            // Without a frame strip the tree sways at half strength; with one, TaoVat has already
            // set rung to 0.
            if (dao.dong == null) dao.rung = 0.5f;
            // The 1.7 phase offset keeps the two props from swaying in step.
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            // The bubble is attached 2.1 units above the person; it is kept so Update can hide the
            // name label while the bubble shows.
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Hô hô hô! Lấy tuyết đi đắp người tuyết nào!"),
                L.T("Ai đắp cục cuối có Túi Quà Noel đó!"),
                L.T("Đắp đủ người tuyết là xe tuần lộc thả quà!"),
                L.T("Trong tuyết có giấu Chiếc Tất đấy~"),
            }, new[] { L.T("Giáng Sinh an lành nhé!"), L.T("Hô hô hô! Merry Christmas!") }, new Vector2(0f, 2.1f));
        }
        else if (cheDo == 7) // ---------- Halloween ----------
        {
            ongDo = TaoVat("BaPhuThuy", anhBaPhuThuy, cf.viTriOngDo, 13, L.T("Bà Phù Thủy"), 1.9f, null);
            dao = TaoVat("NoiThuoc", anhNoiThuoc, cf.viTriDao, 14, L.T("Nồi Thuốc Phù Thủy"), 2f, KhungDong("Halloween/noi_thuoc_dong"));
            mai = TaoVat("DongBiNgo", anhDongBiNgo, cf.viTriMai, 14, L.T("Bí Ngô Halloween"), 1.8f, KhungDong("Halloween/dong_bi_ngo_dong"));
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Kẹo hay ghẹo~ Mua Kẹo Ma đi cháu!"),
                L.T("Bí Ngô thật thì có rương, Bí Ngô giả thì… hì hì."),
                L.T("Coi chừng kẻ đội lốt bí ngô đi lừa kẹo đó!"),
                L.T("Bộ Đầu Bí Ngô đây, đội vào chẳng ai nhận ra~"),
            }, new[] { L.T("Chào cháu! Halloween vui vẻ nha~"), L.T("Khặc khặc khặc… vào đây xem đồ đi!") }, new Vector2(0f, 2.1f));
        }
        else if (cheDo == 6) // ---------- Trung Thu ----------
        {
            ongDo = TaoVat("ChiHang", anhChiHang, cf.viTriOngDo, 11, L.T("Chị Hằng"), 1.9f, null);
            dao = TaoVat("CayDa", anhCayDa, cf.viTriDao, 12, L.T("Cây Đa Chú Cuội"), 3.1f, KhungDong("TrungThu/cay_da_dong"));
            mai = TaoVat("MamCo", anhMamCo, cf.viTriMai, 12, L.T("Mâm Cỗ Trung Thu"), 1.6f, KhungDong("TrungThu/mam_co_dong"));
            if (dao.dong == null) dao.rung = 1f;
            // The feast tray never sways, whether or not it has frames.
            mai.rung = 0f;
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Thỏ Ngọc lạc xuống trần rồi, giúp chị tìm về nhé!"),
                L.T("Mang nông sản tới, chị làm bánh cho!"),
                L.T("Thỏ ăn càng nhiều bánh, quà càng ngon đó!"),
                L.T("Coi chừng người khác tranh thỏ nha~"),
            }, new[] {
                L.T("Chào bạn! Trung Thu vui vẻ nhé."), L.T("Trăng rằm tròn quá, phá cỗ thôi!"),
            }, new Vector2(0f, 2.1f));
        }
        else if (cheDo == 5) // ---------- Cua Kềnh ----------
        {
            ongDo = TaoVat("CoBanKem", anhCoBanKem, cf.viTriOngDo, 9, L.T("Cô Bán Kem"), 1.9f, null);
            dao = TaoVat("XeKem", anhXeKem, cf.viTriDao, 10, L.T("Xe Kem · Nhận Kem Que"), 2.4f, KhungDong("CuaKenh/xe_kem_dong"));
            mai = TaoVat("DuBien", anhDuBien, cf.viTriMai, 10, L.T("Hè Cua Kềnh"), 3f, KhungDong("CuaKenh/du_bien_dong"));
            dao.rung = 0f;                                         // xe đóng cứng không lắc được
            if (mai.dong == null) mai.rung = 0.25f;
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Kem que mát lạnh đây, miễn phí mỗi ngày!"),
                L.T("Cua Kềnh lại nổi giận ở Thành Phố kìa!"),
                L.T("Cho cua ăn kem là nó hết kẹp đó!"),
                L.T("Oẳn tù xì thắng cua có Rương Cua Vàng!"),
            }, new[] { L.T("Chào bạn! Hè rồi, ăn kem không?"), L.T("Nghỉ hè vui vẻ nha!") }, new Vector2(0f, 2.1f));
        }
        else if (cheDo == 4)    // ---------- Trao Cờ (30/4) ----------
        {
            // One pole sprite serves both poles.
            var hinhCot = CoVe.CotCo(104, PPU_HAT);
            ongDo = TaoVat("CoPhatCo", anhCoPhatCo, cf.viTriOngDo, 7, L.T("Cô Phát Cờ"), 1.9f, null);
            // Poles get empty labels, which TaoCoCot hides anyway.
            dao = TaoVat("CotCo1", hinhCot, cf.viTriDao, 8, "", 3.5f, null);
            mai = TaoVat("CotCo2", hinhCot, cf.viTriMai, 8, "", 3.5f, null);
            dao.rung = mai.rung = 0f;
            ongDo.laNguoi = true;

            // Lá cờ động chạy trên SpriteRenderer con của mỗi cột.
            khungCoCot = CoVe.Khung(42, 10, PPU_HAT);
            coTrai = TaoCoCot(dao, hinhCot, PPU_HAT);
            coPhai = TaoCoCot(mai, hinhCot, PPU_HAT);

            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Nhận cờ đi trao cho khách nào!"),
                L.T("Khách nhỏ xíu, nhìn kỹ mới thấy đó!"),
                L.T("Mỗi lá cờ trao đi là một Phong Bao!"),
                L.T("Mừng ngày hội 30/4 – 1/5!"),
            }, new[] {
                L.T("Chào bạn! Nhận cờ đi trao nhé."), L.T("Chúc bạn kỳ nghỉ lễ thật vui!"),
            }, new Vector2(0f, 2.1f));
        }
        else if (cheDo == 3)    // ---------- Giỗ Tổ: Cụ Thủ Từ + phe Sơn Tinh / Thủy Tinh ----------
        {
            ongDo = TaoVat("CuThuTu", anhCuThuTu, cf.viTriOngDo, 5, L.T("Cụ Thủ Từ"), 1.9f, null);
            dao = TaoVat("NuiTanVien", anhNui, cf.viTriDao, 6, L.T("Phe Sơn Tinh"), 3.1f, KhungDong("GioTo/nui_dong"));
            mai = TaoVat("SongThuyTinh", anhSong, cf.viTriMai, 6, L.T("Phe Thủy Tinh"), 3.1f, KhungDong("GioTo/song_dong"));
            dao.rung = 0f;
            if (mai.dong == null) mai.rung = 0.6f;
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            // The fresh set starts at natural size; the next half-second check recomputes targets
            // from the averages.
            coNui = coSong = 1f;
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Sơn Tinh hay Thủy Tinh, con theo phe nào?"),
                L.T("Mang lễ vật tới dâng, 0 giờ chốt trận!"),
                L.T("Phe thắng nhận Rương Thắng Trận đó!"),
                L.T("Uống nước nhớ nguồn con nhé."),
            }, new[] {
                L.T("Chào con! Vào dâng lễ Giỗ Tổ nào."), L.T("Con Rồng cháu Tiên, mạnh khoẻ nhé!"),
            }, new Vector2(0f, 2.1f));
        }
        else if (cheDo == 2) // ---------- Ngày hội Hoa ----------
        {
            ongDo = TaoVat("CoBanHoa", anhCoBanHoa, cf.viTriOngDo, 3, L.T("Cô Bán Hoa"), 1.9f, null);
            dao = TaoVat("SapHoa1", anhSap1, cf.viTriDao, 4, L.T("Sạp Hoa · Gói Bó Hoa"), 2.8f, null);
            mai = TaoVat("SapHoa2", anhSap2, cf.viTriMai, 4, L.T("Sạp Hoa · Gói Bó Hoa"), 2.8f, null);
            // Flower stalls sway lightly, at about a third of full strength.
            dao.rung = mai.rung = 0.35f;
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Hoa tươi đây, gói bó hoa tặng bạn nữ nào!"),
                L.T("Mang hoa trong ba lô tới, cô gói cho!"),
                L.T("Tặng hoa là cả hai cùng có quà đó!"),
                L.T("Có Bí Kíp với Vé vào map hiếm lắm nha~"),
            }, new[] {
                L.T("Chào bạn! Gói bó hoa thật xinh nhé."), L.T("Chúc bạn một ngày thật vui!"),
            }, new Vector2(0f, 2.1f));
        }
        else // ---------- Tết ----------
        {
            // The Tết props get no frame strips, so both trees are sliced and sway. The apricot
            // tree starts on image 1 until Update applies the one matching the total, helped by
            // dangMai being reset at the end of this method.
            ongDo = TaoVat("OngDo", anhOngDo, cf.viTriOngDo, 0, L.T("Ông Đồ"), 1.9f);
            dao = TaoVat("CayDao", anhDao, cf.viTriDao, 1, L.T("Cây Đào · Hái Lộc"), 2.8f);
            mai = TaoVat("CayMai", anhMai[1], cf.viTriMai, 2, L.T("Cây Mai · Treo Lộc"), 2.9f);
            ongDo.laNguoi = true; dao.pha = 0f; mai.pha = 1.7f;
            bongOngDo = NPCChatBubble.GanVao(ongDo.t.gameObject, new[] {
                L.T("Ai gói bánh chưng không nào?"),
                L.T("Mang gạo nếp, lá dong tới đây!"),
                L.T("Hái lộc đầu xuân ở cây đào kìa!"),
                L.T("Treo lì xì lên mai, lộc đầy nhà!"),
            }, new[] {
                L.T("Chúc mừng năm mới! Vào đây gói bánh nào."), L.T("Năm mới an khang thịnh vượng!"),
            }, new Vector2(0f, 2.1f));
        }
        // Giỗ Tổ and events 5 to 8 get the extra effects component, given the three props'
        // transforms (null for any missing prop).
        if (cheDo == 3 || cheDo >= 5)
            goc.AddComponent<CanhDongFx>().Khoi(cheDo, ongDo != null ? ongDo.t : null, dao != null ? dao.t : null, mai != null ? mai.t : null);
        // Container under the root for pooled particles and butterflies, so they die with the set.
        var tt = new GameObject("TrangTri").transform;
        tt.SetParent(goc.transform, false);
        // The pool starts all free (kieu defaults to 0), with disabled renderers showing the dot
        // sprite.
        hat = new Hat[SO_HAT];
        for (int i = 0; i < SO_HAT; i++)
        {
            var ho = new GameObject("h"); ho.transform.SetParent(tt, false);
            var sr = ho.AddComponent<SpriteRenderer>();
            sr.sprite = anhCham; sr.enabled = false;
            hat[i] = new Hat { sr = sr };
        }
        // No butterflies without loaded strips; each one starts absent and appears after a random
        // 1 to 10 s.
        buom = new Buom[khungBuom != null && khungBuom.Length > 0 ? SO_BUOM : 0];
        for (int i = 0; i < buom.Length; i++)
        {
            var ho = new GameObject("buom"); ho.transform.SetParent(tt, false);
            var sr = ho.AddComponent<SpriteRenderer>();
            sr.enabled = false;
            buom[i] = new Buom { sr = sr, khung = khungBuom[Random.Range(0, khungBuom.Length)], henVoCanh = Random.Range(1f, 10f) };
        }
        // First petals after 0.5 s and 0.9 s, first firework after 6 to 14 s, first gust after 6
        // to 12 s.
        henHoaDao = 0.5f; henHoaMai = 0.9f; henPhao = Random.Range(6f, 14f); henGio = Random.Range(6f, 12f);
        dangMai = -1;
    }

    /// <summary>Gắn lá cờ động lên đỉnh cột; cột có cờ thì ẩn bảng tên.</summary>
    private SpriteRenderer TaoCoCot(Vat v, Sprite cot, float ppu)
    {
        if (v == null || v.t == null || cot == null || khungCoCot == null || khungCoCot.Length == 0) return null;
        var ho = new GameObject("LaCo"); ho.transform.SetParent(v.t, false);
        // Offset from the prop's origin: one pixel right and the pole height minus 7 pixels up,
        // e.g. a 100-pixel pole puts it 93/32 ≈ 2.91 units up.
        ho.transform.localPosition = new Vector3(1f / ppu, (cot.rect.height - 7f) / ppu, 0);
        var sr = ho.AddComponent<SpriteRenderer>();
        // Sorted one above the pole; Update keeps this in step after XepLop changes thuTu.
        sr.sprite = khungCoCot[0]; sr.sortingOrder = v.thuTu + 1;
        if (v.ten != null) v.ten.enabled = false;
        return sr;
    }

    /// <summary>Tạo một vật trong cảnh: sprite cắt dải, collider để chạm, bảng tên phía trên.</summary>
    private Vat TaoVat(string ten, Sprite anh, Vector2 viTri, int loai, string nhan, float caoNhan, Sprite[] dong = null)
    {
        var ho = new GameObject(ten); ho.transform.SetParent(goc.transform, false);
        ho.transform.localPosition = viTri;
        var v = new Vat { t = ho.transform };
        // Frames replace the given sprite; the first frame becomes a single unsliced strip and
        // sway is turned off.
        if (dong != null && dong.Length > 0) { v.dong = dong; v.rung = 0f; anh = dong[0]; }   // dong đã lo lắc, không chồng thêm
        CatDai(v, anh);

        // A trigger collider matching the sprite's local bounds lets SuKienTetCham react to the
        // prop; with no sprite a 1.5 x 2 box centred one unit up is used.
        var box = ho.AddComponent<BoxCollider2D>(); box.isTrigger = true;
        box.size = anh != null ? (Vector2)anh.bounds.size : new Vector2(1.5f, 2f);
        box.offset = anh != null ? (Vector2)anh.bounds.center : new Vector2(0, 1f);
        ho.AddComponent<SuKienTetCham>().loai = loai;

        var nd = new GameObject("Ten"); nd.transform.SetParent(ho.transform, false);
        // The label sits caoNhan units above the prop's origin.
        nd.transform.localPosition = new Vector3(0, caoNhan, 0);
        var t = nd.AddComponent<TextMeshPro>();
        t.text = nhan; t.fontSize = 2.6f; t.alignment = TextAlignmentOptions.Center;
        t.color = new Color(1f, 0.9f, 0.5f); t.outlineWidth = 0.25f;
        t.outlineColor = new Color32(60, 20, 10, 255); t.rectTransform.sizeDelta = new Vector2(6f, 1f);
        // Uses the font supplied by TheTalnetixDanh when one exists, otherwise keeps the
        // TextMeshPro default.
        TheTalnetixDanh.LayFont(out var f, out _); if (f != null) t.font = f;
        v.ten = t;
        return v;
    }

    /// <summary>Chặt sprite thành các dải ngang để gió bẻ được từng phần theo độ cao.</summary>
    private void CatDai(Vat v, Sprite anh)
    {
        // Old strips and their generated sprites are removed first, so repeated image changes
        // don't pile up renderers.
        foreach (var d in v.dai) if (d != null) Destroy(d.gameObject);
        foreach (var tao in v.anhTao) if (tao != null) Destroy(tao);
        v.dai.Clear(); v.goc.Clear(); v.cao.Clear(); v.anhTao.Clear();
        v.anh = anh;
        // A null sprite leaves the prop with no strips; RungCay and the petal code check v.anh and
        // skip it.
        if (anh == null) return;

        if (v.dong != null) { ThemDai(v, anh, Vector3.zero, 1f); return; }   // sprite đã tự chuyển động đủ, không lắc thêm

        bool rieng = true;
        Rect r;
        // Packed sprites are cut from their atlas rectangle; if reading textureRect throws, the
        // whole sprite is drawn unsliced.
        try { r = anh.packed ? anh.textureRect : anh.rect; }
        catch { r = anh.rect; rieng = false; }
        // Tightly packed sprites have no simple rectangle to cut, so they are drawn whole.
        if (anh.packed && anh.packingMode == SpritePackingMode.Tight) rieng = false;
        float ppu = anh.pixelsPerUnit;
        Vector2 pv = anh.pivot;
        // Sprites under 8 pixels tall are not worth slicing and get one strip.
        int ch = Mathf.RoundToInt(r.height);
        if (!rieng || ch < 8)
        {
            ThemDai(v, anh, Vector3.zero, 1f); return;
        }

        // People are split in two only, so ThoOngDo can lift the upper part while the rest stays
        // still.
        if (v.laNguoi || anh == anhOngDo || (anh != null && anh == anhCoBanHoa))
        {
            // Thân người: chỉ cắt hai phần — thân dưới đứng yên, phần trên tách riêng.
            int dau = Mathf.RoundToInt(ch * 0.42f);
            TaoDai(v, anh, r, 0, dau, ppu, pv, 0f);
            TaoDai(v, anh, r, dau - 1, ch - dau + 1, ppu, pv, 1f);
        }
        else
        {
            // 6px/dải, độ cao tương đối lấy ở giữa dải.
            for (int y0 = 0; y0 < ch; y0 += 6)
            {
                int dh = Mathf.Min(6, ch - y0);
                TaoDai(v, anh, r, y0, dh, ppu, pv, (y0 + dh * 0.5f) / ch);
            }
        }
    }

    /// <summary>Cắt đoạn sprite [y0, y0+dh) từ anh, đặt theo pivot gốc.</summary>
    private void TaoDai(Vat v, Sprite anh, Rect r, int y0, int dh, float ppu, Vector2 pv, float cao)
    {
        // New sprite over rows y0 to y0+dh of the same texture region, pivot at its bottom-left;
        // it goes into anhTao for later destruction.
        var doan = Sprite.Create(anh.texture, new Rect(r.x, r.y + y0, r.width, dh), Vector2.zero, ppu);
        doan.name = anh.name + "_" + y0;
        v.anhTao.Add(doan);
        // Offset by the original pivot so the strips reassemble where the whole sprite would be,
        // e.g. pivot (16, 0), y0 = 12 at 32 ppu gives (-0.5, 0.375).
        ThemDai(v, doan, new Vector3(-pv.x / ppu, (y0 - pv.y) / ppu, 0), cao);
    }
    /// <summary>
    /// Adds one strip renderer and records its rest position and weight at matching indices; XepLop
    /// later overwrites layer and order.
    /// </summary>
    private void ThemDai(Vat v, Sprite s, Vector3 viTri, float cao)
    {
        var ho = new GameObject("dai"); ho.transform.SetParent(v.t, false);
        ho.transform.localPosition = viTri;
        var sr = ho.AddComponent<SpriteRenderer>();
        sr.sprite = s; sr.sortingOrder = v.thuTu;
        v.dai.Add(sr); v.goc.Add(viTri); v.cao.Add(cao);
    }

    // ----- Gió -----

    private void DienGio(float dt)
    {
        // A gust every 8 to 18 s sets strength 0.8 to 1.4, which decays by 0.35 per second, so a
        // 1.4 gust fades in 4 s.
        henGio -= dt;
        if (henGio <= 0f)
        {
            gio = Random.Range(0.8f, 1.4f);      // thỉnh thoảng một cơn gió
            henGio = Random.Range(8f, 18f);
        }
        gio = Mathf.MoveTowards(gio, 0f, dt * 0.35f);
    }

    private void RungCay(Vat v)
    {
        if (v == null || v.t == null || v.anh == null) return;
        float ppu = v.anh.pixelsPerUnit;
        // Base amplitude 1.5 pixels, growing with wind, e.g. gio = 1 gives 3.1 pixels.
        float luc = 1.5f + gio * 1.6f;           // px — gió lớn thì lắc thêm một chút
        float t = Time.time;
        for (int i = 0; i < v.dai.Count; i++)
        {
            if (v.dai[i] == null) continue;
            // Gốc bất động, càng lên cao càng lắc mạnh; hai tần số chồng nhau cho đỡ đều.
            float doNh = Mathf.Clamp01((v.cao[i] - 0.32f) / 0.68f);
            float ma = (luc * doNh * doNh) * v.rung;
            // The sum of the two sines stays within about ±1.35; subtracting cao*0.9 lets upper
            // strips lag the lower ones.
            float noise = Mathf.Sin(t * (1.6f + gio * 1.4f) + v.pha - v.cao[i] * 0.9f)
                        + 0.35f * Mathf.Sin(t * 3.7f + v.pha * 2f);
            // Rounded to whole pixels so strips move on the art grid; with luc 1.5, weight 1 and
            // rung 1 the peak is about 1.52, rounded to 2 pixels.
            float px = Mathf.Round(ma * noise * 0.75f);   // lệch theo đúng pixel
            var g = v.goc[i];
            // Only x moves; each strip keeps its rest height.
            v.dai[i].transform.localPosition = new Vector3(g.x + px / ppu, g.y, 0);
        }
    }

    /// <summary>Vật có khung động: chạy lần lượt các khung trên dải duy nhất.</summary>
    private void ChayDong(Vat v)
    {
        if (v == null || v.dong == null || v.dai.Count == 0 || v.dai[0] == null) return;
        // 8 frames per second, shifted by pha, e.g. Time 2.0 and pha 1.7 gives frame (int)(29.6) %
        // 16 = 13.
        v.dai[0].sprite = v.dong[(int)((Time.time + v.pha) * 8f) % v.dong.Length];
    }

    /// <summary>Khung hình động: texture chia đều 16 khung theo chiều ngang; lưu đệm theo đường dẫn.</summary>
    private static readonly Dictionary<string, Sprite[]> khungDong = new Dictionary<string, Sprite[]>();
    private static Sprite[] KhungDong(string duong, float ppu = PPU_HAT)
    {
        if (khungDong.TryGetValue(duong, out var ds)) return ds;
        var tex = Resources.Load<Texture2D>(duong);
        // Missing textures or ones under 16 pixels wide give null, and the prop falls back to its
        // plain sprite.
        if (tex == null || tex.width < 16) { khungDong[duong] = null; return null; }
        tex.filterMode = FilterMode.Point;
        // Integer division, e.g. 520 pixels wide gives 32-pixel frames and the last 8 columns go
        // unused; frames pivot near the bottom centre.
        int rong = tex.width / 16;
        ds = new Sprite[16];
        for (int i = 0; i < 16; i++)
            ds[i] = Sprite.Create(tex, new Rect(i * rong, 0, rong, tex.height), new Vector2(0.5f, 0.04f), ppu);
        khungDong[duong] = ds;
        return ds;
    }

    /// <summary>Ông Đồ vẫy tay: 3.2s/chu kỳ, nhấc trong 1.3s.</summary>
    private void ThoOngDo()
    {
        // Needs the two-strip person cut; unsliced or frame-driven people are skipped.
        if (ongDo == null || ongDo.anh == null || ongDo.dai.Count < 2) return;
        // Raised for the first 1.3 s of every 3.2 s of scaled time.
        bool nhac = Mathf.Repeat(Time.time, 3.2f) < 1.3f;
        // dải trên cùng được nhấc đúng một pixel
        int i = ongDo.dai.Count - 1;
        if (ongDo.dai[i] == null) return;
        var g = ongDo.goc[i];
        // The top strip is the one at the highest index, added last by CatDai.
        ongDo.dai[i].transform.localPosition = new Vector3(g.x, g.y + (nhac ? 1f / ongDo.anh.pixelsPerUnit : 0), 0);
    }

    // ----- Hoa rơi -----

    private void SinhHoa(float dt)
    {
        // Wind speeds up both countdowns, e.g. gio = 1 drains them three times as fast.
        henHoaDao -= dt * (1f + gio * 2f);          // gió lên thì hoa rụng nhiều hơn
        henHoaMai -= dt * (1f + gio * 2f);
        if (henHoaDao <= 0f)
        {
            henHoaDao = Random.Range(0.35f, 0.9f);
            ThaHoa(dao, cheDo == 2 ? MAU_SAP1 : MAU_DAO);
        }
        if (henHoaMai <= 0f)
        {
            henHoaMai = Random.Range(0.45f, 1.1f);
            ThaHoa(mai, cheDo == 2 ? MAU_SAP2 : MAU_MAI);
        }
    }

    /// <summary>Sinh một bông hoa (hoặc lá, 8%) rơi từ phần trên của vật xuống.</summary>
    private void ThaHoa(Vat v, Color[] bang)
    {
        if (v == null || v.t == null || v.anh == null) return;
        var h = LayHat(); if (h == null) return;
        // Bounds are in the sprite's local space and are added to the prop's world position.
        var b = v.anh.bounds;          // cục bộ
        var c = (Vector2)v.t.position;
        h.kieu = 1;
        // Starts within 75% of the sprite's half-widths and between 50% and 92% of its height.
        h.p = c + new Vector2(Random.Range(b.min.x * 0.75f, b.max.x * 0.75f), b.min.y + b.size.y * Random.Range(0.5f, 0.92f));
        // Drifts with the wind and falls 0.28 to 0.5 units per second.
        h.v = new Vector2(Random.Range(-0.1f, 0.1f) + gio * 0.5f, -Random.Range(0.28f, 0.5f));
        // Lands somewhere from 0.55 below to 0.35 above the prop's base.
        h.dat = c.y + Random.Range(-0.55f, 0.35f);   // quanh chân vật
        // 8% of spawns are green leaves instead of palette colours.
        h.mau = Random.value < 0.08f ? MAU_LA : bang[Random.Range(0, bang.Length)];
        h.pha = Random.Range(0f, 6.3f);
        // tho is how long a landed petal lingers before vanishing.
        h.song = 0f; h.tho = Random.Range(2.5f, 4.5f); h.daRoi = false; h.rot = 0;
        h.sr.color = h.mau;
        h.sr.sortingOrder = v.thuTu + 1;
        h.sr.enabled = true;
    }

    // ----- Pháo (chỉ dịp Tết) -----

    private void DienPhao(float dt)
    {
        // Rockets every 15 to 35 s; with 35% chance a second one follows after a 0.45 s delay.
        henPhao -= dt;
        if (henPhao > 0) return;
        henPhao = Random.Range(15f, 35f);
        BanPhao(0f);
        if (Random.value < 0.35f) BanPhao(0.45f);       // thỉnh thoảng bắn đôi
    }

    private void BanPhao(float tre)
    {
        var cf = SuKienTetConfig.Lay();
        var h = LayHat(); if (h == null) return;
        Vector2 c = goc.transform.position;
        // Launch x spans from 2 units left of the leftmost of the person and first prop to 2 units
        // right of the rightmost of the person and second prop; launch height is 0.2 above the
        // lower prop.
        float xT = Mathf.Min(cf.viTriDao.x, cf.viTriOngDo.x) - 2f, xP = Mathf.Max(cf.viTriMai.x, cf.viTriOngDo.x) + 2f;
        float caoNoi = Mathf.Min(cf.viTriDao.y, cf.viTriMai.y);
        h.kieu = 4;
        // Upward speed 8.5 to 10 against gravity 4.5, so at the 0.9 to 1.1 s fuse it is still
        // rising.
        h.p = c + new Vector2(Random.Range(xT, xP), caoNoi + 0.2f); h.v = new Vector2(Random.Range(-0.4f, 0.4f), Random.Range(8.5f, 10f));
        // A negative age is the delay; DienHat keeps the rocket hidden and still until it reaches
        // zero.
        h.song = -tre; h.tho = Random.Range(0.9f, 1.1f);        // tre = trễ — phát thứ hai bắn sau
        // The palette index is stored in pha as a float and truncated back to int when it bursts.
        h.pha = Random.Range(0, MAU_PHAO.Length);               // bộ màu pháo
        h.mau = MAU_PHAO[(int)h.pha][1];
        // Order 32000 puts fireworks above nearly everything; the 1x2 scale makes a thin streak.
        h.sr.color = h.mau; h.sr.sortingOrder = 32000; h.sr.transform.localScale = new Vector3(1, 2f, 1);
        h.sr.enabled = false;                                   // ẩn cho tới khi hết trễ
    }

    private void NoPhao(Vector2 p, int bo)
    {
        var bang = MAU_PHAO[Mathf.Clamp(bo, 0, MAU_PHAO.Length - 1)];
        // 40 to 55 sparks (the integer upper bound is exclusive) spread evenly round a circle with
        // slight jitter, e.g. 40 sparks are about 9 degrees apart; speed 3.2 to 4 times 0.75 to
        // 1.05.
        int so = Random.Range(40, 56);
        float van = Random.Range(3.2f, 4f);
        for (int i = 0; i < so; i++)
        {
            // Stops early if the pool runs out, giving a thinner burst.
            var h = LayHat(); if (h == null) break;
            float gocBan = (i + Random.value * 0.4f) / so * Mathf.PI * 2f;
            float le = van * Random.Range(0.75f, 1.05f);
            h.kieu = 2; h.p = p;
            h.v = new Vector2(Mathf.Cos(gocBan), Mathf.Sin(gocBan)) * le;
            h.song = 0; h.tho = Random.Range(1f, 1.5f);
            h.mau = Random.value < 0.6f ? bang[0] : bang[1];
            h.pha = Random.Range(0f, 6.3f);
            h.sr.color = h.mau; h.sr.sortingOrder = 32000; h.sr.transform.localScale = new Vector3(2, 2, 1);
            h.sr.enabled = true;
        }
        if (goc != null) GameAudioManager.PlayAt("sparkle", p, goc, 16f);
    }

    // ----- Hạt -----

    private Hat LayHat()
    {
        if (hat == null) return null;
        // Linear scan for the first free particle; null means the pool is full.
        foreach (var h in hat) if (h.kieu == 0) return h;
        return null;                                 // hết hạt rảnh
    }

    /// <summary>
    /// Snaps to the 1/32 grid, e.g. 1.37 becomes round(43.84) / 32 = 1.375.
    /// </summary>
    private static float Bam(float v) => Mathf.Round(v * PPU_HAT) / PPU_HAT;
    private void DienHat(float dt)
    {
        if (hat == null) return;
        float t = Time.time;
        foreach (var h in hat)
        {
            if (h.kieu == 0 || h.sr == null) continue;
            switch (h.kieu)
            {
                case 1:     // hoa: rơi, lắc ngang, chạm đất thì mờ dần
                    if (!h.daRoi)
                    {
                        // Falls at its own speed with a sideways wobble of up to 0.35 units per
                        // second.
                        h.p += new Vector2(h.v.x + Mathf.Sin(t * 2.2f + h.pha) * 0.35f, h.v.y) * dt;
                        h.rot += dt;
                        // Switches between a 1x2 and 2x1 pixel shape about every 0.63 s to look
                        // like tumbling.
                        bool nganh = Mathf.Sin(t * 5f + h.pha) > 0f;
                        h.sr.transform.localScale = nganh ? new Vector3(1, 2, 1) : new Vector3(2, 1, 1);
                        if (h.p.y <= h.dat)
                        {
                            // On reaching the ground it is clamped there, laid flat and sorted
                            // behind the scene.
                            h.daRoi = true; h.p.y = h.dat;
                            h.sr.transform.localScale = new Vector3(2, 1, 1);
                            h.sr.sortingOrder = -6;
                        }
                    }
                    else
                    {
                        h.song += dt;
                        // Fully opaque until the last second of its lingering, then fades
                        // linearly, e.g. tho 3 and song 2.5 gives alpha 0.5.
                        float a = Mathf.Clamp01((h.tho - h.song) / 1f);
                        h.sr.color = new Color(h.mau.r, h.mau.g, h.mau.b, a);
                        if (h.song >= h.tho) Tat(h);
                    }
                    break;

                case 2:     // ánh pháo — bung ra, chậm dần, rơi nhẹ, cuối đời thì nhấp nháy
                    h.song += dt;
                    // Speed is multiplied by 0.18 per second, independent of frame rate.
                    h.v *= Mathf.Pow(0.18f, dt);     // chậm dần
                    h.v.y -= 1.1f * dt;              // trọng lực
                    h.p += h.v * dt;
                    {
                        // Alpha is ty*1.6 capped at 1, so full until ty drops to 0.625; below 0.45
                        // it blinks between full and 25% roughly every 0.1 s.
                        float ty = 1 - h.song / h.tho;   // 1→0 theo tuổi
                        float nhanNhom = ty < 0.45f ? (Mathf.Sin(t * 30f + h.pha) > 0 ? 1f : 0.25f) : 1f;
                        h.sr.color = new Color(h.mau.r, h.mau.g, h.mau.b, Mathf.Clamp01(ty * 1.6f) * nhanNhom);
                        // About 10 trail dots per second while more than 30% of its life remains.
                        if (Random.value < dt * 10f && ty > 0.3f) VetPhao(h.p, h.mau, 0.35f);
                        if (h.song >= h.tho) Tat(h);
                    }
                    break;

                case 3:     // vệt pháo — mờ dần tại chỗ
                    h.song += dt;
                    h.sr.color = new Color(h.mau.r, h.mau.g, h.mau.b, Mathf.Clamp01(1f - h.song / h.tho) * 0.8f);
                    if (h.song >= h.tho) Tat(h);
                    break;

                case 4: // pháo đang bay lên, hết thời gian thì nổ
                    h.song += dt;
                    // Still delayed: neither moved nor shown. The first frame past the delay shows
                    // it and plays the launch sound.
                    if (h.song < 0) break;                              // còn trễ
                    if (!h.sr.enabled)
                    {
                        h.sr.enabled = true;
                        if (goc != null) GameAudioManager.PlayAt("dash", h.p, goc, 14f);
                    }
                    h.v.y -= 4.5f * dt;
                    h.p += h.v * dt;
                    // Trail chance is dt*40, so at 60 fps about two frames in three leave a dot
                    // just below the rocket.
                    if (Random.value < dt * 40f) VetPhao(h.p - new Vector2(0, 0.06f), new Color(1f, 0.85f, 0.5f), 0.4f);
                    // Position and palette are copied before Tat frees the slot, since NoPhao may
                    // reuse that same particle.
                    if (h.song >= h.tho) { var p = h.p; int bo = (int)h.pha; Tat(h); NoPhao(p, bo); }
                    break;
            }
            // Bám lưới pixel.
            if (h.kieu != 0) h.sr.transform.position = new Vector3(Bam(h.p.x), Bam(h.p.y), 0);
        }
    }

    /// <summary>
    /// Trail dot that stays put and fades from 80% alpha over tho seconds, sorted just under the
    /// sparks.
    /// </summary>
    private void VetPhao(Vector2 p, Color mau, float tho)
    {
        var h = LayHat(); if (h == null) return;
        h.kieu = 3; h.p = p; h.v = Vector2.zero; h.song = 0; h.tho = tho;
        h.mau = mau; h.sr.color = mau; h.sr.sortingOrder = 31999; h.sr.transform.localScale = Vector3.one;
        h.sr.enabled = true;
    }
    /// <summary>
    /// Scale is reset because petals and rockets change it and the next user may not set it.
    /// </summary>
    private static void Tat(Hat h)
    {
        h.kieu = 0; h.sr.enabled = false; h.sr.transform.localScale = Vector3.one;
    }

    // ----- Bươm bướm -----

    /// <summary>Một điểm trên tán cây — chỗ bướm đậu.</summary>
    private Vector2 DiemDau(int cay)
    {
        // 0 picks the first prop, anything else the second; without a sprite the root position is
        // used.
        var v = cay == 0 ? dao : mai;
        if (v == null || v.t == null || v.anh == null) return goc.transform.position;
        var b = v.anh.bounds;                       // điểm cục bộ của sprite
        return (Vector2)v.t.position
             + new Vector2(Random.Range(b.min.x * 0.6f, b.max.x * 0.6f), b.min.y + b.size.y * Random.Range(0.55f, 0.88f));
    }
    private Vector2 DiemXa()
    {
        var cf = SuKienTetConfig.Lay();
        Vector2 giua = (Vector2)goc.transform.position + (cf.viTriDao + cf.viTriMai) * 0.5f;
        float gocXa = Random.Range(0f, Mathf.PI * 2f);
        // A point on the upper half of an ellipse round the props' midpoint: up to 7.5 units
        // sideways and 1 to 5 units up, the absolute value keeping it above.
        return giua + new Vector2(Mathf.Cos(gocXa) * 7.5f, Mathf.Abs(Mathf.Sin(gocXa)) * 4f + 1f);
    }

    /// <summary>Bươm bướm: bay vào đậu lên cây, rồi sang cây kia hoặc bay đi xa.</summary>
    private void DienBuom(float dt)
    {
        if (buom == null) return;
        float t = Time.time;
        foreach (var b in buom)
        {
            if (b.sr == null || b.khung == null || b.khung.Length == 0) continue;
            switch (b.trangThai)
            {
                case 0:    // đang vắng — chờ tới lượt xuất hiện
                    // Absent: counting down to the next appearance.
                    b.henVoCanh -= dt;
                    if (b.henVoCanh > 0) break;
                    // Each appearance picks a fresh frame set, flying in from a far point to a
                    // random prop.
                    b.khung = khungBuom[Random.Range(0, khungBuom.Length)];
                    b.cay = Random.Range(0, 2);
                    BatDauBay(b, DiemXa(), DiemDau(b.cay));
                    b.trangThai = 1;
                    b.sr.enabled = true;
                    break;

                case 1: case 3:   // bay tới cây / bay đi xa
                    // Progress from 0 to 1 over dai seconds.
                    b.t += dt / b.dai;
                    float u = Mathf.SmoothStep(0, 1, Mathf.Clamp01(b.t));
                    Vector2 huong = b.toi - b.tu;
                    Vector2 vuong = new Vector2(-huong.y, huong.x).normalized;
                    // Sideways loop that is zero at both ends and up to 0.55 mid-flight, plus a
                    // small 0.06 bob.
                    float vong = Mathf.Sin(b.t * Mathf.PI) * (Mathf.Sin(t * 3.1f + b.nhip) * 0.55f);
                    Vector2 moi = Vector2.Lerp(b.tu, b.toi, u) + vuong * vong + new Vector2(0, Mathf.Sin(t * 9f + b.nhip) * 0.06f);
                    // Facing flips only on a real horizontal move, which avoids flicker at
                    // near-zero speed.
                    if (Mathf.Abs(moi.x - b.p.x) > 0.002f) b.sr.flipX = moi.x < b.p.x;
                    b.p = moi;
                    // Wings cycle at 14 frames per second while flying.
                    b.khungDang = (int)(t * 14f + b.nhip) % b.khung.Length;
                    b.sr.sortingOrder = 31998;          // đang bay thì trên đầu người, khỏi bị thân cây che
                    if (b.t >= 1f)
                    {
                        // Arriving at a prop starts a 3 to 9 s perch; arriving far away hides it
                        // and schedules a return in 4 to 14 s.
                        if (b.trangThai == 1) { b.trangThai = 2; b.cho = Random.Range(3f, 9f); }
                        else { b.trangThai = 0; b.sr.enabled = false; b.henVoCanh = Random.Range(4f, 14f); }
                    }
                    break;

                case 2:    // đậu — thỉnh thoảng vỗ cánh
                    b.cho -= dt;
                    var v = b.cay == 0 ? dao : mai;
                    // While perched it sorts two above its prop, so the player's layering carries
                    // over.
                    b.sr.sortingOrder = (v != null ? v.thuTu : 0) + 2;
                    // Flaps for 0.35 s of every 2.4 s, otherwise rests on frame 0.
                    bool vo = Mathf.Repeat(t + b.nhip, 2.4f) < 0.35f;
                    b.khungDang = vo ? (int)(t * 12f) % b.khung.Length : 0;
                    if (b.cho <= 0)
                    {
                        // 45% chance to hop to the other prop, otherwise it flies off.
                        if (Random.value < 0.45f)
                        {
                            b.cay = 1 - b.cay;
                            BatDauBay(b, b.p, DiemDau(b.cay));
                            b.trangThai = 1;
                        }
                        else
                        {
                            BatDauBay(b, b.p, DiemXa());
                            b.trangThai = 3;
                        }
                    }
                    break;
            }
            // Clamped because a new frame set may be shorter than the last frame index.
            b.sr.sprite = b.khung[Mathf.Clamp(b.khungDang, 0, b.khung.Length - 1)];
            b.sr.transform.position = new Vector3(Bam(b.p.x), Bam(b.p.y), 0);
        }
    }

    private static void BatDauBay(Buom b, Vector2 tu, Vector2 den)
    {
        b.tu = tu; b.toi = den; b.p = tu; b.t = 0f;
        // Flight lasts distance / 1.6 seconds, clamped to 1.2 to 6 s, e.g. 4 units gives 2.5 s and
        // 1 unit gives 1.2 s.
        b.dai = Mathf.Clamp(Vector2.Distance(tu, den) / 1.6f, 1.2f, 6f);
        b.nhip = Random.Range(0f, 10f);
    }

    /// <summary>Một con bướm.</summary>
    private class Buom
    {
        public SpriteRenderer sr;
        public Sprite[] khung;                      // bộ khung bay của con này
        public int trangThai;                       // 0 vắng, 1 bay tới cây, 2 đậu, 3 bay đi xa
        public Vector2 tu, toi, p;
        /// <summary>
        /// t is flight progress, dai flight duration, cho perch time left, henVoCanh the absence
        /// countdown, nhip a random phase for wobble and wings.
        /// </summary>
        public float t, dai, cho, henVoCanh, nhip;
        public int cay, khungDang;                  // cây 0 đào, 1 mai
    }

    /// <summary>Xếp lớp: người đứng trước thì vật lùi ra sau, đứng sau thì vật vẽ đè lên.</summary>
    private void XepLop(PlayerStats nguoi)
    {
        var nr = nguoi.GetComponent<SpriteRenderer>();
        if (nr == null) return;
        foreach (var v in new[] { ongDo, dao, mai })
        {
            if (v == null || v.t == null) continue;
            // The player counts as in front when standing below the prop's y plus 0.2, e.g. prop
            // at 3 and player at 3.1 puts the prop at the player's order minus 2.
            bool trong = nguoi.transform.position.y < v.t.position.y + 0.2f;
            v.thuTu = trong ? nr.sortingOrder - 2 : nr.sortingOrder + 2;
            // All strips share the player's layer and the chosen order.
            foreach (var d in v.dai) if (d != null) { d.sortingLayerID = nr.sortingLayerID; d.sortingOrder = v.thuTu; }
            if (v.ten != null) { v.ten.sortingLayerID = nr.sortingLayerID; v.ten.sortingOrder = nr.sortingOrder + 20; }   // bảng tên chữ vàng luôn nổi trên người
        }
        int lop = nr.sortingLayerID;
        if (coTrai != null) coTrai.sortingLayerID = lop;
        if (coPhai != null) coPhai.sortingLayerID = lop;
        // Particles and butterflies follow the player's layer; their orders are set where they
        // spawn or move.
        if (hat != null) foreach (var h in hat) if (h.sr != null) h.sr.sortingLayerID = lop;
        if (buom != null) foreach (var b in buom) if (b.sr != null) b.sr.sortingLayerID = lop;
    }

    /// <summary>
    /// Clearing the static lets DamBao build a new host.
    /// </summary>
    private void OnDestroy() { if (inst == this) inst = null; }
}
