/*
 * Builds and runs the client-side Teencode panel: feeds, profiles, post and comment composing, the
 * Ruby shop and quiz PK. The panel is built entirely in code through GiaoDienChung and TcUi. Each
 * button sends a PlayerStats.CmdTc* request, and the replies arrive through the static
 * PlayerStats.OnTc* events. Each handler stores the data it receives and calls Ve, which throws
 * away the whole content area and redraws it from those fields. Because every redraw recreates all
 * widgets, any typed text that must survive a redraw is mirrored into fields such as dapAnNhap and
 * traLoiPk.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Bảng Teencode phía client (Bạn Bè ▸ Teencode): bảng tin, hồ sơ, shop, PK.
/// Dựng bằng code (GiaoDienChung / TcUi); mỗi nút gọi một PlayerStats.CmdTc*, dữ liệu về qua PlayerStats.OnTc*.</summary>
public class TeencodeUI : MonoBehaviour
{
    const int THU_TU = 950;
    // Thẻ 0–4: bảng tin loại 0 Mới, 1 Nổi bật, 2 Theo dõi, 4 Câu đố, 5 Kể chuyện; Báo cáo (chỉ admin) là loại 6, Hồ sơ là loại 3.
    static readonly string[] TEN_THE = { "Mới", "Nổi bật", "Theo dõi", "Câu đố", "Kể chuyện", "Viết bài", "Ruby & Shop", "PK", "Báo cáo", "Hồ sơ" };
    /// <summary>
    /// Maps the first five tab indices to feed types, so tab 3 asks for type 4 and tab 4 for type
    /// 5.
    /// </summary>
    static readonly int[] LOAI_TIN = { 0, 1, 2, 4, 5 };
    /// <summary>
    /// THE_BINH_LUAN (10) has no entry in TEN_THE, so it has no tab button and no tab is
    /// highlighted while comments are shown.
    /// </summary>
    const int THE_VIET = 5, THE_SHOP = 6, THE_PK = 7, THE_BAO_CAO = 8, THE_HO_SO = 9, THE_BINH_LUAN = 10;
    static readonly string[] TEN_LOAI_BAI = { "Bài", "Câu đố", "Kể chuyện", "Đăng lại" };

    /// <summary>
    /// Single live instance, created on demand by Mo and cleared in OnDestroy.
    /// </summary>
    static TeencodeUI inst;
    GameObject bang;
    RectTransform khung, noiDung;
    TextMeshProUGUI chuVi;
    readonly List<Image> nutThe = new List<Image>();
    int the, trang;
    /// <summary>
    /// Starts true so no "next page" button appears before the first page arrives.
    /// </summary>
    bool het = true;

    TcViDong vi;
    TcBaiDong[] bai = new TcBaiDong[0];
    TcHoSoDong hoSo;
    string tenHoSo = "";
    long baiMo;
    TcBlDong[] binhLuan = new TcBlDong[0];
    TcShopDong[] shop = new TcShopDong[0];
    int[] khoId = new int[0], khoSo = new int[0];
    TcGiaoDienDong giaoDien;
    TcPkDong pk;
    TcBxhDong[] bxh = new TcBxhDong[0];
    /// <summary>
    /// Draft shared by the Write tab, the comment view and the Repost button, which sends whatever
    /// is currently drafted.
    /// </summary>
    readonly List<byte> nhap = new List<byte>();   // bài / bình luận đang soạn: dãy mã icon
    byte loaiNhap;
    bool kemDat;
    string dapAnNhap = "", traLoiPk = "";   // chữ đang gõ ở ô đáp án câu đố / ô trả lời PK

    void Awake()
    {
        // Handlers are attached here and detached in OnDestroy, so a destroyed panel stops
        // receiving server data.
        inst = this;
        PlayerStats.OnTcVi += NhanVi; PlayerStats.OnTcBai += NhanBai; PlayerStats.OnTcBaiCapNhat += NhanBaiCapNhat;
        PlayerStats.OnTcBinhLuan += NhanBinhLuan; PlayerStats.OnTcHoSo += NhanHoSo; PlayerStats.OnTcShop += NhanShop;
        PlayerStats.OnTcPk += NhanPk; PlayerStats.OnTcBxh += NhanBxh; PlayerStats.OnTcGiaoDien += NhanGiaoDien;
        PlayerStats.OnTcDaDang += NhanDaDang; PlayerStats.OnTcKho += NhanKho;
    }

    void OnDestroy()
    {
        if (inst == this) inst = null;
        PlayerStats.OnTcVi -= NhanVi; PlayerStats.OnTcBai -= NhanBai; PlayerStats.OnTcBaiCapNhat -= NhanBaiCapNhat;
        PlayerStats.OnTcBinhLuan -= NhanBinhLuan; PlayerStats.OnTcHoSo -= NhanHoSo; PlayerStats.OnTcShop -= NhanShop;
        PlayerStats.OnTcPk -= NhanPk; PlayerStats.OnTcBxh -= NhanBxh; PlayerStats.OnTcGiaoDien -= NhanGiaoDien;
        PlayerStats.OnTcDaDang -= NhanDaDang; PlayerStats.OnTcKho -= NhanKho;
    }

    /// <summary>Mở bảng ở thẻ Mới; server gửi lại ví, kho và giao diện.</summary>
    public static void Mo()
    {
        if (inst == null)
        {
            // AddComponent runs Awake at once, which sets inst, so the lines below can use it.
            // DontDestroyOnLoad keeps the panel across scene loads.
            var go = new GameObject("[TeencodeUI]");
            DontDestroyOnLoad(go);
            go.AddComponent<TeencodeUI>();
        }
        inst.gameObject.SetActive(true);
        // The panel is built once; later opens reuse it and only switch to the first tab.
        if (inst.bang == null) inst.DungBang();
        inst.DoiThe(0);
        PlayerStats.Instance?.CmdTcMo();
    }

    /// <summary>Đóng bảng (vd. khi qua map khác).</summary>
    public static void Dong()
    {
        // Only hides the object; the panel and its cached data stay for the next Mo.
        if (inst != null && inst.gameObject.activeSelf) inst.gameObject.SetActive(false);
    }

    static PlayerStats Ps => PlayerStats.Instance;
    static string TenToi => PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";

    // ---- Dữ liệu từ server ----
    void NhanVi(TcViDong v) { vi = v; Ve(); }
    /// <summary>
    /// Replies for a feed type other than the current tab's are dropped, so a late reply from a tab
    /// the user has already left cannot overwrite the list.
    /// </summary>
    void NhanBai(int loai, int trangVe, TcBaiDong[] ds, bool hetBai)
    {
        if (loai != LoaiCuaThe()) return;
        bai = ds; trang = trangVe; het = hetBai; Ve();
    }
    void NhanBaiCapNhat(TcBaiDong b)
    {
        // Replaces the post with the same id in the current list. Ids that are not in the list are
        // ignored, but the view is still redrawn.
        for (int i = 0; i < bai.Length; i++) if (bai[i].id == b.id) bai[i] = b;
        Ve();
    }
    /// <summary>
    /// Comments are kept only for the post currently open in the comment view.
    /// </summary>
    void NhanBinhLuan(long id, TcBlDong[] ds) { if (id == baiMo) { binhLuan = ds; Ve(); } }
    void NhanHoSo(TcHoSoDong h) { hoSo = h; Ve(); }
    void NhanShop(TcShopDong[] ds) { shop = ds; Ve(); }
    /// <summary>
    /// The typed PK answer is cleared whenever the question index or match state changes, so an
    /// answer never carries over to the next question.
    /// </summary>
    void NhanPk(TcPkDong d) { if (pk == null || d == null || pk.cau != d.cau || pk.trangThai != d.trangThai) traLoiPk = ""; pk = d; Ve(); }
    void NhanBxh(TcBxhDong[] ds) { bxh = ds; Ve(); }
    void NhanGiaoDien(TcGiaoDienDong g) { giaoDien = g; Ve(); }
    void NhanKho(int[] ids, int[] so) { khoId = ids; khoSo = so; Ve(); }
    /// <summary>
    /// Runs after the server confirms a post: it clears the draft, the land flag and the riddle
    /// answer, then goes back to the New tab if the panel is open.
    /// </summary>
    void NhanDaDang() { nhap.Clear(); kemDat = false; dapAnNhap = ""; if (bang != null && gameObject.activeSelf) DoiThe(0); }

    /// <summary>
    /// Skips drawing while the panel is unbuilt or hidden. The data is still stored and shown on
    /// the next draw.
    /// </summary>
    void Ve() { if (bang != null && gameObject.activeSelf) VeNoiDung(); }

    // ---- Dựng ----
    void DungBang()
    {
        // Dong is passed as the close callback.
        khung = GiaoDienChung.DungBang(transform, "BangTeencode", L.T("Teencode"), new Vector2(1500f, 940f), THU_TU, Dong, out bang);
        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // Copies the loop index so each button's lambda keeps its own tab number.
            int t = i;
            // Tabs sit 145 apart starting at x −652, so tab 9 lands at x 653. The Profile tab
            // opens the player's own profile instead of switching to the tab directly.
            nutThe.Add(Nut(khung, "The" + i, L.T(TEN_THE[i]), new Vector2(-652f + i * 145f, 360f), new Vector2(138f, 56f),
                () => { if (t == THE_HO_SO) MoHoSo(TenToi); else DoiThe(t); }).GetComponent<Image>());
        }
        chuVi = TcUi.Chu(khung, "Vi", "", new Vector2(0f, 300f), new Vector2(1420f, 44f), 19f, TcUi.KEM);
    }

    /// <summary>
    /// Gives the server feed type for the current tab: feed tabs go through LOAI_TIN, Reports → 6,
    /// Profile → 3. Write, Shop, PK and Comments return −1, meaning no feed is requested.
    /// </summary>
    int LoaiCuaThe() => the < THE_VIET ? LOAI_TIN[the] : the == THE_BAO_CAO ? 6 : the == THE_HO_SO ? 3 : -1;

    /// <summary>
    /// Records the page before the reply arrives, so the paging buttons use the requested page. The
    /// profile name is sent with every feed request.
    /// </summary>
    void XinTin(int trangXin) { trang = trangXin; Ps?.CmdTcBangTin(LoaiCuaThe(), trangXin, tenHoSo); }

    void DoiThe(int t)
    {
        the = t;
        // Empties the list at once, so the old tab's posts are not shown while the new page loads.
        bai = new TcBaiDong[0];
        if (LoaiCuaThe() >= 0) XinTin(0);
        if (t == THE_SHOP) { Ps?.CmdTcShop(); Ps?.CmdTcKho(); Ps?.CmdTcGiaoDien(); }
        if (t == THE_PK) Ps?.CmdTcBxh();
        VeNoiDung();
    }

    /// <summary>
    /// Clearing hoSo makes VeHoSo show the loading text until a profile with this exact name
    /// arrives.
    /// </summary>
    void MoHoSo(string ten) { tenHoSo = ten; hoSo = null; Ps?.CmdTcHoSo(ten); DoiThe(THE_HO_SO); }

    /// <summary>
    /// Sets baiMo before sending the request, so NhanBinhLuan accepts only this post's comments.
    /// </summary>
    void MoBinhLuan(long id) { baiMo = id; binhLuan = new TcBlDong[0]; Ps?.CmdTcXinBinhLuan(id); DoiThe(THE_BINH_LUAN); }

    void VeNoiDung()
    {
        if (khung == null) return;
        for (int i = 0; i < nutThe.Count; i++) GiaoDienChung.DatNut(nutThe[i], i == the);
        // The Reports tab button is visible only to admins, as reported by the wallet data.
        nutThe[THE_BAO_CAO].gameObject.SetActive(vi != null && vi.laAdmin);
        // The daily limits 20, 10 and 5 appear only in this text. The ban notice shows while
        // camDangToi is later than the current Unix time.
        chuVi.text = vi == null ? L.T("Đang tải ví…")
            : L.F("Ruby: <b>{0}</b> · {1} người theo dõi · đang theo dõi {2} · Hôm nay: {3}/20 bài, {4}/10 câu đố giải, {5}/5 trận PK · Chủ đề Kể Chuyện: {6}",
                vi.ruby, vi.nguoiTheoDoi, vi.dangTheoDoi, vi.baiNgay, vi.giaiDoNgay, vi.pkNgay, vi.chuDeTuan)
              + (vi.camDangToi > TeencodeConfig.Unix() ? L.T(" · Bạn đang bị cấm đăng bài") : "");
        // The whole content box is rebuilt on every draw, so closures and input fields from the
        // previous draw are discarded.
        if (noiDung != null) Destroy(noiDung.gameObject);
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0f, -90f), new Vector2(1420f, 700f));
        if (the == THE_VIET) VeViet();
        else if (the == THE_SHOP) VeShop();
        else if (the == THE_PK) VePk();
        else if (the == THE_BINH_LUAN) VeBinhLuan();
        else VeTin();
    }

    /// <summary>
    /// Panel-style button: no icon (−1), brown fill, cream text, size 20.
    /// </summary>
    static Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, System.Action bam)
        => TcUi.Nut(cha, ten, tam, co, chu, -1, TcUi.NAU_NUT, TcUi.KEM, 20f, bam);

    static Button NutHang(Transform hang, string ten, string chu, System.Action bam)
    {
        Button nut = TcUi.NutHang(hang, chu, -1, 170f, TcUi.NAU_NUT, TcUi.KEM, 20f, bam);
        nut.gameObject.name = ten;
        return nut;
    }

    /// <summary>
    /// Returns 0 for empty or non-numeric input, so such input is sent as 0.
    /// </summary>
    static int So(TMP_InputField o) => int.TryParse(o.text.Trim(), out int n) ? n : 0;

    /// <summary>Dãy icon từ <c>dau</c> sang phải, trong hộp <c>ten</c>; mỗi ô mang tên "Icon" + mã icon.</summary>
    static void VeIcon(Transform cha, string ten, byte[] icon, Vector2 dau, float co)
    {
        // The box has zero size and only serves as the anchor point. Each icon is placed co + 2
        // further right, so with co 30 the icons sit at x 0, 32, 64, and so on.
        RectTransform hop = GiaoDienChung.Hop(cha, ten, dau, Vector2.zero);
        for (int i = 0; icon != null && i < icon.Length; i++)
            GiaoDienChung.Anh(hop, "Icon" + icon[i], new Vector2(i * (co + 2f), 0f), new Vector2(co, co), TeencodeIcon.Lay(icon[i]), Color.white);
    }

    // ---- Bảng tin, báo cáo, hồ sơ ----
    void VeTin()
    {
        bool laHoSo = the == THE_HO_SO;
        if (laHoSo) VeHoSo();
        // On the profile tab the list is shorter and lower (520 high at −40 instead of 600 at 20)
        // to leave room for the profile header.
        RectTransform ruot = TcUi.Cuon(noiDung, "DanhSach", new Vector2(0f, laHoSo ? -40f : 20f), new Vector2(1400f, laHoSo ? 520f : 600f), 8f, out _);
        foreach (TcBaiDong b in bai) VeBai(ruot, b);
        if (bai.Length == 0) TcUi.ChuHang(TcUi.Hang(ruot, "Trong", 40f), L.T("Chưa có bài nào."), 20f, TcUi.MO);
        // Previous page is offered only after page 0, and next page only while the server reports
        // more posts.
        if (trang > 0) Nut(noiDung, "TrangTruoc", L.T("‹ Trang trước"), new Vector2(-200f, -325f), new Vector2(220f, 50f), () => XinTin(trang - 1));
        if (!het) Nut(noiDung, "TrangSau", L.T("Trang sau ›"), new Vector2(200f, -325f), new Vector2(220f, 50f), () => XinTin(trang + 1));
    }

    void VeHoSo()
    {
        TcHoSoDong h = hoSo;
        // Shows the loading text while no profile is stored or the stored one belongs to another
        // name.
        if (h == null || h.ten != tenHoSo)
        {
            TcUi.Chu(noiDung, "HoSo", L.T("Đang tải hồ sơ…"), new Vector2(0f, 290f), new Vector2(1400f, 80f), 22f, TcUi.KEM);
            return;
        }
        TcUi.Chu(noiDung, "HoSo", L.F("<b>{0}</b> · {1} bài · {2} ♥ · {3} người theo dõi · đang theo dõi {4}", h.ten, h.baiSo, h.tongTim, h.nguoiTheoDoi, h.dangTheoDoi)
            + (h.manh >= 0 ? L.F(" · Đất Kỷ Niệm số {0}", h.manh + 1) : "") + (string.IsNullOrEmpty(h.ketDuyen) ? "" : " · " + h.ketDuyen),
            new Vector2(-150f, 290f), new Vector2(1100f, 80f), 22f, TcUi.KEM, TextAlignmentOptions.Left);
        // The player's own profile gets no follow button and no admin ban controls.
        if (h.laToi) return;
        Nut(noiDung, "TheoDoi", h.toiTheoDoi ? L.T("Bỏ theo dõi") : L.T("Theo dõi"), new Vector2(570f, 300f), new Vector2(240f, 56f),
            () => Ps?.CmdTcTheoDoi(h.ten, !h.toiTheoDoi));
        if (vi == null || !vi.laAdmin) return;
        // Up to 4 digits. The value goes through So, so blank or invalid text is sent as 0, which
        // the placeholder describes as lifting the ban.
        TMP_InputField oNgay = TcUi.ONhap(noiDung, "ONgayCam", new Vector2(320f, 240f), new Vector2(220f, 52f), L.T("Số ngày (0 = bỏ cấm)"), 18f, 4);
        Nut(noiDung, "Cam", L.T("[Admin] Cấm đăng"), new Vector2(570f, 240f), new Vector2(240f, 52f), () => Ps?.CmdTcAdminCam(h.ten, So(oNgay)));
    }

    string MoTa(TcBaiDong b)
    {
        // Types above 3 are clamped to the Repost label. Types 0–3 are post, riddle, story and
        // repost.
        string s = L.T(TEN_LOAI_BAI[Mathf.Min(b.loai, 3)]) + L.F(" · ♥ {0} · {1} bình luận", b.tim, b.bl);
        if (b.loai == 3) s += L.F(" · đăng lại bài của {0}", b.gocTen);
        // Riddle line: once solved it shows the solver and the answer; unsolved, the owner sees
        // the answer and others see the guesses left.
        if (b.loai == 1)
            s += b.daGiai ? L.F(" · {0} đã giải: {1}", b.nguoiGiai, b.dapAn)
                : b.cuaToi ? L.F(" · đáp án: {0}", b.dapAn) : L.F(" · còn {0} lượt đoán", b.luotDoanCon);
        // Land numbers are stored from 0 and shown from 1, so manh 0 reads as land number 1.
        if (b.manh >= 0) s += L.F(" · kèm Đất Kỷ Niệm số {0}", b.manh + 1);
        if (b.dayLen) s += L.T(" · đang được đẩy");
        if (b.an) s += L.T(" · đã ẩn");
        if (vi != null && vi.laAdmin && b.baoCao > 0) s += L.F(" · {0} báo cáo", b.baoCao);
        return s;
    }

    /// <summary>Một bài: tên người đăng (bấm để xem hồ sơ), mô tả, dãy icon (và icon bài gốc), hàng nút.</summary>
    void VeBai(Transform ruot, TcBaiDong b)
    {
        Transform o = TcUi.O(ruot, "Bai" + b.id, Vector2.zero, new Vector2(1380f, 170f), GiaoDienChung.LONG).transform;
        TcUi.LE(o.gameObject, -1f, 170f);
        Nut(o, "Ten", b.ten, new Vector2(-560f, 60f), new Vector2(240f, 44f), () => MoHoSo(b.ten));
        TcUi.Chu(o, "MoTa", MoTa(b), new Vector2(130f, 60f), new Vector2(1100f, 44f), 18f, TcUi.KEM, TextAlignmentOptions.Left);
        VeIcon(o, "Icon", b.icon, new Vector2(-670f, 20f), 30f);
        VeIcon(o, "Goc", b.gocIcon, new Vector2(-670f, -15f), 30f);

        // Row buttons run left to right from x −600; NutBai places one at x and moves x by 160.
        float x = -600f;
        void NutBai(string ten, string chu, System.Action bam) { Nut(o, ten, chu, new Vector2(x, -55f), new Vector2(150f, 44f), bam); x += 160f; }
        // The id is copied into a local so every lambda below sends this post's id.
        long id = b.id;
        NutBai("Tim", (b.daTim ? L.T("♥ Đã thích ") : L.T("♥ Thích ")) + b.tim, () => Ps?.CmdTcTim(id));
        NutBai("BinhLuan", L.F("Bình luận ({0})", b.bl), () => MoBinhLuan(id));
        // Repost sends the current draft as type 3, with the original post id as the last
        // argument.
        NutBai("DangLai", L.T("Đăng lại"), () => Ps?.CmdTcDang(nhap.ToArray(), 3, "", false, id));
        if (b.cuaToi) NutBai("Day", L.T("Đẩy (30 Ruby)"), () => Ps?.CmdTcDayBai(id));
        else NutBai("BaoCao", L.T("Báo cáo"), () => Ps?.CmdTcBaoCao(id));
        if (b.cuaToi || (vi != null && vi.laAdmin)) NutBai("Xoa", L.T("Xoá"), () => Ps?.CmdTcXoaBai(id));
        if (vi != null && vi.laAdmin) { bool an = !b.an; NutBai("An", an ? L.T("[Admin] Ẩn") : L.T("[Admin] Hiện"), () => Ps?.CmdTcAdminAn(id, an)); }
        // The guess box appears only on unsolved riddles by other players.
        if (b.loai != 1 || b.daGiai || b.cuaToi) return;
        // Centred 95 past x, so for a non-admin viewer (x = 40 after four buttons) it spans about
        // −35 to 305. The next line moves x by 350, placing the Guess button at 390.
        TMP_InputField oDoan = TcUi.ONhap(o, "ODoan", new Vector2(x + 95f, -55f), new Vector2(340f, 44f), L.T("Đáp án của bạn"), 18f, 24);
        x += 350f;
        NutBai("Doan", L.T("Đoán"), () => Ps?.CmdTcDoan(id, oDoan.text));
    }

    // ---- Soạn bài / bình luận bằng icon ----
    /// <summary>Dãy icon đang soạn, nút xoá icon cuối và bảng 256 icon (bấm để thêm).</summary>
    void VeSoan(float y)
    {
        VeIcon(noiDung, "Nhap", nhap.ToArray(), new Vector2(-660f, y), 30f);
        Nut(noiDung, "XoaIcon", L.T("Xoá icon cuối"), new Vector2(590f, y), new Vector2(200f, 48f),
            () => { if (nhap.Count > 0) nhap.RemoveAt(nhap.Count - 1); VeNoiDung(); });
        RectTransform ruot = TcUi.Cuon(noiDung, "BangIcon", new Vector2(0f, y - 215f), new Vector2(1410f, 380f), 4f, out _);
        // Eight rows of 32 give all 256 icon codes: row 2, column 5 is code 2·32 + 5 = 69, which
        // fits in a byte.
        for (int h = 0; h < 8; h++)
        {
            RectTransform hang = TcUi.Hang(ruot, "Hang" + h, 40f, 4f);
            for (int c = 0; c < 32; c++)
            {
                byte ma = (byte)(h * 32 + c);
                Image anh = TcUi.O(hang, "Chon" + ma, Vector2.zero, new Vector2(40f, 40f), Color.white);
                anh.sprite = TeencodeIcon.Lay(ma);
                anh.raycastTarget = true;
                TcUi.LE(anh.gameObject, 40f, 40f);
                anh.gameObject.AddComponent<Button>().onClick.AddListener(() => { nhap.Add(ma); VeNoiDung(); });
            }
        }
    }

    void VeViet()
    {
        // Only types 0–2 can be picked here; type 3 (repost) is sent only by a post's Repost
        // button.
        for (byte l = 0; l < 3; l++)
        {
            byte loai = l;
            GiaoDienChung.DatNut(Nut(noiDung, "Loai" + l, L.T(TEN_LOAI_BAI[l]), new Vector2(-590f + l * 200f, 320f), new Vector2(190f, 52f),
                () => { loaiNhap = loai; VeNoiDung(); }).GetComponent<Image>(), l == loaiNhap);
        }
        TMP_InputField oDapAn = TcUi.ONhap(noiDung, "ODapAn", new Vector2(220f, 320f), new Vector2(420f, 52f), L.T("Đáp án câu đố (2–24 ký tự)"), 18f, 24);
        // The field is recreated on every draw, so its text is restored from dapAnNhap and every
        // edit is written back to it.
        oDapAn.text = dapAnNhap;
        oDapAn.onValueChanged.AddListener(s => dapAnNhap = s);
        // The answer box is shown only for riddles.
        oDapAn.gameObject.SetActive(loaiNhap == 1);
        Nut(noiDung, "KemDat", kemDat ? L.T("Kèm Đất Kỷ Niệm: có") : L.T("Kèm Đất Kỷ Niệm: không"), new Vector2(570f, 320f), new Vector2(260f, 52f),
            () => { kemDat = !kemDat; VeNoiDung(); });
        VeSoan(250f);
        // Reads the answer from the field even when it is hidden. Id 0 marks a post that is not a
        // repost.
        Nut(noiDung, "Dang", L.T("Đăng"), new Vector2(570f, -320f), new Vector2(240f, 56f), () => Ps?.CmdTcDang(nhap.ToArray(), loaiNhap, oDapAn.text, kemDat, 0));
    }

    void VeBinhLuan()
    {
        Nut(noiDung, "QuayLai", L.T("‹ Quay lại"), new Vector2(-590f, 320f), new Vector2(220f, 50f), () => DoiThe(0));
        RectTransform ruot = TcUi.Cuon(noiDung, "DanhSachBinhLuan", new Vector2(0f, 200f), new Vector2(1400f, 170f), 4f, out _);
        for (int i = 0; i < binhLuan.Length; i++)
        {
            Transform o = TcUi.O(ruot, "BL" + i, Vector2.zero, new Vector2(1380f, 40f), GiaoDienChung.LONG).transform;
            TcUi.LE(o.gameObject, -1f, 40f);
            TcUi.Chu(o, "Ten", binhLuan[i].ten, new Vector2(-560f, 0f), new Vector2(240f, 40f), 18f, TcUi.TD, TextAlignmentOptions.Left);
            VeIcon(o, "Icon", binhLuan[i].icon, new Vector2(-400f, 0f), 30f);
        }
        VeSoan(90f);
        // Copies the draft, then clears it before sending, so the composer is already empty when
        // the view redraws.
        Nut(noiDung, "Gui", L.T("Gửi bình luận"), new Vector2(570f, -320f), new Vector2(240f, 56f), () =>
        {
            byte[] icon = nhap.ToArray();
            nhap.Clear();
            Ps?.CmdTcBinhLuan(baiMo, icon);
            VeNoiDung();
        });
    }

    // ---- Ruby, shop, kho, giao diện hồ sơ ----
    void VeShop()
    {
        TMP_InputField oSo = TcUi.ONhap(noiDung, "OSoDoi", new Vector2(-540f, 320f), new Vector2(300f, 52f), L.T("Số KC / số Ruby muốn đổi"), 18f, 6);
        // Limits the shared amount field to integers. Both exchange buttons send the same amount;
        // true means the KC rate, false the coin rate.
        oSo.contentType = TMP_InputField.ContentType.IntegerNumber;
        Nut(noiDung, "DoiKc", L.T("Đổi KC (1 KC = 3 Ruby)"), new Vector2(-200f, 320f), new Vector2(340f, 52f), () => Ps?.CmdTcDoiRuby(true, So(oSo)));
        Nut(noiDung, "DoiXu", L.T("Đổi xu (10.000 xu = 1 Ruby)"), new Vector2(160f, 320f), new Vector2(340f, 52f), () => Ps?.CmdTcDoiRuby(false, So(oSo)));

        DanhMucDoTrangTri dm = DanhMucDoTrangTri.Lay();
        // Falls back to "#" plus the id when the item catalogue or the item is missing.
        string TenDo(int id) => dm != null && dm.Tim(id) != null ? dm.Tim(id).ten : "#" + id;
        RectTransform ruot = TcUi.Cuon(noiDung, "DanhSach", new Vector2(0f, -30f), new Vector2(1400f, 600f), 6f, out _);
        TcUi.ChuHang(TcUi.Hang(ruot, "TieuDeShop", 36f), L.T("Shop đồ trang trí (đặt ở Đất Kỷ Niệm ▸ Xây)"), 22f, TcUi.TD);
        foreach (TcShopDong s in shop)
        {
            RectTransform hang = TcUi.Hang(ruot, "Shop" + s.id, 48f);
            // The "/limit" part is shown only when the item has a positive sale limit.
            TcUi.ChuHang(hang, L.F("{0} · {1} Ruby · đã bán {2}{3} · bạn có {4}", TenDo(s.id), s.gia, s.daBan, s.gioiHan > 0 ? "/" + s.gioiHan : "", s.soCo), 19f, TcUi.KEM);
            int id = s.id;
            NutHang(hang, "Mua", L.T("Mua"), () => Ps?.CmdTcMua(id));
        }
        var kho = new List<string>();
        // Ids and counts are paired by index, stopping at the shorter array.
        for (int i = 0; i < khoId.Length && i < khoSo.Length; i++) kho.Add(TenDo(khoId[i]) + " ×" + khoSo[i]);
        TcUi.ChuHang(TcUi.Hang(ruot, "Kho", 48f), L.T("Kho: ") + (kho.Count == 0 ? L.T("trống") : string.Join(", ", kho)), 19f, TcUi.KEM);

        TcUi.ChuHang(TcUi.Hang(ruot, "TieuDeGiaoDien", 36f), L.T("Giao diện hồ sơ"), 22f, TcUi.TD);
        foreach (TcGiaoDien.Mau m in TcGiaoDien.DS)
        {
            bool co = giaoDien != null && System.Array.IndexOf(giaoDien.daCo, m.id) >= 0;
            // Category 0 checks the cover, 1 the frame, and any other value the effect, against
            // the item currently in use.
            bool dang = giaoDien != null && (m.loai == 0 ? giaoDien.bia : m.loai == 1 ? giaoDien.khung : giaoDien.hieuUng) == m.id;
            RectTransform hang = TcUi.Hang(ruot, "GiaoDien" + m.id, 48f);
            TcUi.ChuHang(hang, L.F("{0}: {1} · {2} Ruby", TcGiaoDien.TEN_LOAI[m.loai], m.ten, m.gia) + (dang ? L.T(" · đang dùng") : co ? L.T(" · đã có") : ""), 19f, TcUi.KEM);
            int id = m.id;
            byte loai = m.loai;
            // Not owned → buy. Owned and in use → "Remove", which sends id 0 for that category.
            // Owned and unused → equip.
            NutHang(hang, "Chon", !co ? L.T("Mua") : dang ? L.T("Bỏ") : L.T("Dùng"), () =>
            {
                if (!co) Ps?.CmdTcMuaGiaoDien(id);
                else Ps?.CmdTcDungGiaoDien(loai, dang ? 0 : id);
            });
        }
    }

    // ---- PK câu đố và bảng xếp hạng tuần ----
    void VePk()
    {
        Nut(noiDung, "PkVao", L.T("Vào hàng chờ"), new Vector2(-540f, 320f), new Vector2(260f, 56f), () => Ps?.CmdTcPkVao());
        Nut(noiDung, "PkRoi", L.T("Rời"), new Vector2(-260f, 320f), new Vector2(220f, 56f), () => Ps?.CmdTcPkRoi());
        Nut(noiDung, "XemBxh", L.T("Bảng xếp hạng tuần"), new Vector2(540f, 320f), new Vector2(300f, 56f), () => Ps?.CmdTcBxh());
        // States: null or 0 idle, 1 waiting, 3 finished, anything else is an ongoing match. The
        // question number is shown from 1 and the seconds are rounded to whole numbers.
        string chu = pk == null || pk.trangThai == 0 ? L.T("PK câu đố: hai người đoán cùng 5 câu, ai đúng trước được điểm. Thắng +5 Ruby, thua +1 Ruby (5 trận có thưởng mỗi ngày).")
            : pk.trangThai == 1 ? L.T("Đang chờ đối thủ…")
            : pk.trangThai == 3 ? L.F("Kết thúc · bạn {0} – {1} {2}\n{3}", pk.diemToi, pk.diemDoi, pk.doiThu, pk.ketQua)
            : L.F("Đấu với {0} · câu {1}/{2} · {3} – {4} · còn {5:0} giây", pk.doiThu, pk.cau + 1, pk.soCau, pk.diemToi, pk.diemDoi, pk.giayCon)
              + (string.IsNullOrEmpty(pk.dapAnCauTruoc) ? "" : "\n" + pk.dapAnCauTruoc);
        TcUi.Chu(noiDung, "TrangThaiPk", chu, new Vector2(0f, 220f), new Vector2(1300f, 110f), 22f, TcUi.KEM);
        // The question icons and the answer box are drawn only during an ongoing match (state 2).
        if (pk != null && pk.trangThai == 2)
        {
            VeIcon(noiDung, "CauPk", pk.icon, new Vector2(-600f, 130f), 40f);
            TMP_InputField oTraLoi = TcUi.ONhap(noiDung, "OTraLoi", new Vector2(-200f, 60f), new Vector2(500f, 56f), L.T("Đáp án"), 20f, 24);
            // Restores the typed answer across redraws. NhanPk clears it when the question
            // changes.
            oTraLoi.text = traLoiPk;
            oTraLoi.onValueChanged.AddListener(s => traLoiPk = s);
            Nut(noiDung, "TraLoi", L.T("Trả lời"), new Vector2(200f, 60f), new Vector2(220f, 56f), () => Ps?.CmdTcPkTraLoi(oTraLoi.text));
        }
        RectTransform ruot = TcUi.Cuon(noiDung, "Bxh", new Vector2(0f, -180f), new Vector2(1000f, 300f), 4f, out _);
        // Ranks are shown from 1, in the order the server sent them.
        for (int i = 0; i < bxh.Length; i++)
            TcUi.ChuHang(TcUi.Hang(ruot, "Hang" + i, 34f), L.F("#{0}  {1} · {2} điểm · {3} thắng / {4} thua", i + 1, bxh[i].ten, bxh[i].diem, bxh[i].thang, bxh[i].thua), 19f, TcUi.KEM);
    }
}
