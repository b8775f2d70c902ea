/*
 * Builds and refreshes a persistent singleton panel for the flag-giving event, plus a separate
 * admin panel on the same instance. Mo refuses to open while TraoCoClient.DangChay is false, gets
 * the instance from Lay, builds the frame and three tab buttons in DungBang, and asks the server
 * for fresh numbers. VeNoiDung throws away and rebuilds the whole content box whenever the tab
 * changes or TraoCoClient.DoiDuLieu fires. Update keeps the header, the flag animation and the
 * periodic server requests going while the panel is open. MoAdmin, DoiNgay and HienAdmin drive the
 * admin panel, whose status label takes server replies.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bảng Cô Phát Cờ: 3 thẻ Trao cờ / Bảng xếp hạng / Hướng dẫn — giao diện chung
/// (GiaoDienChung). Toàn bộ dữ liệu lấy từ TraoCoClient, nên bảng luôn đúng
/// sau mỗi lần trao hay nhận cờ.
/// </summary>
public class TraoCoUI : MonoBehaviour
{
    /// <summary>
    /// Ordering value passed to GiaoDienChung.DungBang for the main panel; the admin panel passes
    /// 980 instead.
    /// </summary>
    const int THU_TU = 960;

    /// <summary>
    /// Tab labels, translated through L.T when the buttons are built; the index of each entry is
    /// the value stored in the field the when that tab is clicked.
    /// </summary>
    static readonly string[] TEN_THE = { "Trao cờ", "Bảng xếp hạng", "Hướng dẫn" };

    /// <summary>
    /// Single shared instance created by Lay; static so Mo, DongNeuMo and HienAdmin can reach it
    /// without a reference.
    /// </summary>
    static TraoCoUI inst;
    /// <summary>
    /// Root object of the main panel; null means closed, and both Update and the DoiDuLieu handler
    /// do nothing while it is null.
    /// </summary>
    GameObject bang;
    /// <summary>
    /// khung is the frame returned by DungBang and parents the tabs; noiDung is the content box
    /// that every VeNoiDung destroys and recreates.
    /// </summary>
    RectTransform khung, noiDung;
    TextMeshProUGUI dongTren;
    Image anhCo;
    /// <summary>
    /// Button images in TEN_THE order, kept so VeNoiDung can highlight the one whose index equals
    /// the.
    /// </summary>
    readonly List<Image> nutThe = new List<Image>();
    /// <summary>
    /// Unscaled times of the next header refresh and the next data request; both start at 0, so the
    /// first Update after the first open does both at once.
    /// </summary>
    float henDem, henXin;
    /// <summary>Trạng thái cầm cờ lúc vẽ thẻ Trao cờ gần nhất.</summary>
    bool camCoDaVe;
    int the; // 0 Trao cờ | 1 Bảng xếp hạng | 2 Hướng dẫn

    /// <summary>
    /// Admin panel root, status label and day-count label; they live beside the main panel fields
    /// and close independently of it.
    /// </summary>
    GameObject bangAdmin;
    TextMeshProUGUI chuAdmin, chuSoNgay;
    /// <summary>
    /// Overwritten with TraoCoConfig.soNgayMacDinh every time MoAdmin runs, so this initial value
    /// only matters before the first open.
    /// </summary>
    int soNgayAdmin = 15;
    /// <summary>
    /// Deadline for the second click of the end-event button; 0 means no confirmation is pending.
    /// </summary>
    float xacNhanDen;

    /// <summary>
    /// Creates the instance on first use and marks it DontDestroyOnLoad so it survives scene loads.
    /// The DoiDuLieu handler is added only in this creation branch, and it redraws only while the
    /// main panel exists.
    /// </summary>
    static TraoCoUI Lay()
    {
        if (inst != null)
            return inst;
        GameObject go = new GameObject("[TraoCoUI]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<TraoCoUI>();
        TraoCoClient.DoiDuLieu += () =>
        {
            if (inst != null && inst.bang != null)
                inst.VeNoiDung();
        };
        return inst;
    }

    /// <summary>Mở bảng; theMo &gt;= 0 chọn thẻ mở sẵn.</summary>
    public static void Mo(int theMo = -1)
    {
        // No instance is created when the event is not running; the player only gets a warning
        // notice.
        if (!TraoCoClient.DangChay)
        {
            GameNotice.Show(L.T("Ngày hội Trao Cờ chưa diễn ra."), GameNotice.Kind.Warn);
            return;
        }
        TraoCoUI u = Lay();
        // A negative argument keeps the previously selected tab, so reopening returns to the last
        // tab viewed.
        if (theMo >= 0)
            u.the = theMo;
        u.DungBang();
        // Always passes true here, whereas the periodic request in Update passes true only while
        // tab 1 is showing.
        PlayerStats.Instance?.CmdTcXin(true);
    }

    /// <summary>Đóng bảng nếu đang mở.</summary>
    public static void DongNeuMo()
    {
        // Closes only the main panel; the admin panel is left alone. Setting bang to null stops
        // Update's refresh work.
        if (inst != null && inst.bang != null)
        {
            Destroy(inst.bang);
            inst.bang = null;
        }
    }

    /// <summary>
    /// Rebuilds the panel from nothing each call; destroying the old root first keeps repeated Mo
    /// calls from stacking copies.
    /// </summary>
    void DungBang()
    {
        if (bang != null)
            Destroy(bang);

        // The close callback destroys the root and clears bang, which is the same closed state
        // that DongNeuMo produces.
        khung = GiaoDienChung.DungBang(transform, "BangCoPhatCo",
            L.T("Cô Phát Cờ · Ngày Hội 30/4 – 1/5"),
            new Vector2(1100f, 780f), THU_TU, () =>
            {
                if (bang != null)
                    Destroy(bang);
                bang = null;
            },
            out bang);

        // Cleared because the old button images were destroyed with the previous panel.
        nutThe.Clear();
        for (int i = 0; i < TEN_THE.Length; i++)
        {
            // The copy gives each click handler its own index; capturing the loop variable i
            // directly would share one variable across all three lambdas. This local shadows the
            // field, so the handler writes the field through this.the.
            int the = i;
            // Buttons sit at x = -330, 0 and 330 for i = 0, 1 and 2, each 300 wide.
            UnityEngine.UI.Button nut = GiaoDienChung.NutVang(khung, "The" + i, L.T(TEN_THE[i]),
                new Vector2(-330f + i * 330f, 280f), new Vector2(300f, 62f), 24f,
                out _);
            nut.onClick.AddListener(() =>
            {
                this.the = the;
                VeNoiDung();
                GameAudioManager.Play("ui_click");
                if (the == 1)
                    PlayerStats.Instance?.CmdTcXin(true); // luôn tải BXH mới nhất khi mở thẻ
            });
            nutThe.Add(nut.GetComponent<Image>());
        }

        dongTren = GiaoDienChung.Chu(khung, "DongTren", "",
            new Vector2(0f, 218f), new Vector2(1000f, 40f),
            24f, GiaoDienChung.C_CHU);

        // Draws the selected tab and applies the highlight, then plays the open sound.
        VeNoiDung();
        GameAudioManager.Play("ui_open");
    }

    void Update()
    {
        if (bang == null)
            return;
        // Throttles the header and the holding check to once per second of unscaled time, so they
        // keep running while timeScale is 0.
        if (Time.unscaledTime >= henDem)
        {
            henDem = Time.unscaledTime + 1f;
            if (dongTren != null)
                dongTren.text = DongTren();
            // trạng thái cầm cờ đổi lúc bảng đang mở: vẽ lại thẻ Trao cờ
            if (the == 0 && camCoDaVe != TraoCoClient.CamCo)
                VeNoiDung();
        }
        if (Time.unscaledTime >= henXin)
        {
            henXin = Time.unscaledTime + 20f; // xin số liệu định kỳ để bảng tự làm mới
            // Runs every 20 seconds; the argument is true only while the ranking tab is showing.
            PlayerStats.Instance?.CmdTcXin(the == 1);
        }
        // anhCo is set only by VeTrao and cleared by every VeNoiDung, so the animation runs only
        // on tab 0. The frame is floor(time × 10) mod frame count, which gives ten frames per
        // second: at 3.27 s with 10 frames, 32 mod 10 picks frame 2.
        if (anhCo != null)
        {
            Sprite[] lan = CoVe.Khung(42, 10, 26f);
            anhCo.sprite = lan[(int)(Time.unscaledTime * 10f) % lan.Length];
        }
    }

    /// <summary>
    /// Header line: remaining-time text, flags given so far, and a rank suffix added only when Hang
    /// is above 0.
    /// </summary>
    static string DongTren() => L.F("Ngày hội 30/4 – 1/5 · {0} · Đã trao: <b>{1}</b> lá", TraoCoClient.ChuConLai(), TraoCoClient.SoCo)
        + (TraoCoClient.Hang > 0 ? L.F(" · Hạng {0}", TraoCoClient.Hang) : "");

    /// <summary>
    /// Returns early if the frame has not been built. Otherwise it updates the highlight and
    /// header, replaces the content box, and clears anhCo so Update stops animating an image that
    /// belongs to the old content.
    /// </summary>
    void VeNoiDung()
    {
        if (khung == null)
            return;
        for (int i = 0; i < nutThe.Count; i++)
            if (nutThe[i] != null)
                GiaoDienChung.DatNut(nutThe[i], i == the);
        if (dongTren != null)
            dongTren.text = DongTren();
        if (noiDung != null)
            Destroy(noiDung.gameObject);
        anhCo = null;
        noiDung = GiaoDienChung.Hop(khung, "NoiDung", new Vector2(0f, -85f), new Vector2(1020f, 560f));
        switch (the)
        {
            case 0: VeTrao(); break;
            case 1: VeHang(); break;
            // Any tab value other than 0 or 1 shows the guide.
            default: VeHuongDan(); break;
        }
    }

    /// <summary>
    /// Wraps NutVang so each button runs its callback and then plays the click sound; a null
    /// callback still plays the sound.
    /// </summary>
    static UnityEngine.UI.Button Nut(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        System.Action bam, float coChu = 22f)
    {
        UnityEngine.UI.Button nut = GiaoDienChung.NutVang(cha, ten, chu, tam, co,
            coChu, out _);
        nut.onClick.AddListener(() => { bam?.Invoke(); GameAudioManager.Play("ui_click"); });
        return nut;
    }

    /// <summary>Ô chữ tự co cỡ chữ (tối thiểu 12) cho vừa khung.</summary>
    static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam, Vector2 co,
        float coChu, Color mau, TextAlignmentOptions canh = TextAlignmentOptions.Center,
        bool dam = false)
    {
        // The minimum size is min(12, coChu), so it never exceeds the maximum: coChu 10 gives a
        // 10–10 range, and coChu 30 gives 12–30.
        TextMeshProUGUI t = GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, dam);
        t.enableAutoSizing = true;
        t.fontSizeMin = Mathf.Min(12f, coChu);
        t.fontSizeMax = coChu;
        return t;
    }

    /// <summary>Số Phong Bao 30/4 trong ba lô.</summary>
    static int DemPhongBao()
    {
        // Returns 0 when the item is not defined or no inventory manager exists.
        ItemData item = ItemData.FindItem("LE304_phong_bao");
        return item != null && InventoryManager.Instance != null
            ? InventoryManager.Instance.GetItemCount(item.itemName) : 0;
    }

    /// <summary>Mô tả ngắn quà top: KC + xu.</summary>
    static string ChuQuaTop(SuKienTetConfig.HangTop h)
    {
        // Returns an empty string for a null tier; the coin amount uses N0 grouping.
        return h == null ? "" : L.F("{0} KC + {1:N0} xu", h.kc, h.xu);
    }

    /// <summary>
    /// Stores the holding state it draws so Update can tell when the state changes and call for a
    /// redraw. The left column (x -255) shows the flag and the take button; the right column (x
    /// 255) shows the player's results.
    /// </summary>
    void VeTrao()
    {
        bool coCo = TraoCoClient.CamCo;
        camCoDaVe = coCo;
        TraoCoConfig cfg = TraoCoConfig.Lay();

        RectTransform cot1 = GiaoDienChung.Khung(noiDung, "Co",
            new Vector2(-255f, 0f), new Vector2(490f, 540f));
        Sprite[] lan = CoVe.Khung(42, 10, 26f);
        // Starts on the first frame; Update cycles the rest while this tab is open.
        anhCo = GiaoDienChung.Anh(cot1, "AnhCo", new Vector2(0f, 135f), new Vector2(300f, 220f), lan[0], Color.white, false);
        anhCo.preserveAspect = true;
        anhCo.raycastTarget = false;
        Chu(cot1, "TrangThai", coCo ? L.T("Bạn đang cầm 1 lá cờ!") : L.T("Bạn chưa cầm cờ"),
            new Vector2(0f, -10f), new Vector2(440f, 50f), 30f,
            coCo ? GiaoDienChung.C_NHAN : GiaoDienChung.TD, dam: true);
        Chu(cot1, "Ghi", coCo
            ? L.T("Đi khắp các map tìm những vị khách nhỏ và chạm vào họ để trao cờ. Mỗi khách nhận 1 lá — ai tới trước được!")
            : L.T("Nhận cờ rồi đi tìm khách. Trao xong quay lại đây lấy lá mới, không giới hạn số lá."),
            new Vector2(0f, -80f), new Vector2(440f, 80f), 19f, GiaoDienChung.KEM);
        Nut(cot1, "NhanCo", coCo ? L.T("Đang cầm cờ") : L.T("Nhận cờ"),
            new Vector2(0f, -195f), new Vector2(300f, 66f),
            () => PlayerStats.Instance?.CmdTcLayCo(), 26f).interactable = !coCo;

        RectTransform cot2 = GiaoDienChung.Khung(noiDung, "ThanhTich",
            new Vector2(255f, 0f), new Vector2(490f, 540f));
        Chu(cot2, "TieuDe", L.T("Thành tích của bạn"), new Vector2(0f, 215f), new Vector2(440f, 44f),
            28f, GiaoDienChung.TD, dam: true);
        Chu(cot2, "So", TraoCoClient.SoCo.ToString("N0"),
            new Vector2(0f, 135f), new Vector2(440f, 90f), 72f, GiaoDienChung.TD, dam: true);
        Chu(cot2, "DonVi", L.T("lá cờ đã trao"), new Vector2(0f, 78f), new Vector2(440f, 34f),
            22f, GiaoDienChung.KEM);
        // Reward tier for the player's current rank; null when the config has no tier for it, and
        // the reward suffix is then omitted.
        SuKienTetConfig.HangTop bocor = cfg.HangCua(TraoCoClient.Hang);
        // Three cases: no flags given yet, a known rank, or flags given without a rank. For
        // example, SoCo 5 with Hang 0 shows the outside-top-100 line.
        string cauHang = TraoCoClient.SoCo <= 0
            ? L.T("Trao 1 lá là có tên trên bảng xếp hạng.")
            : TraoCoClient.Hang > 0
                ? L.F("Hạng {0}", TraoCoClient.Hang) + (bocor != null ? L.F(" → quà {0}", ChuQuaTop(bocor)) : "")
                : L.T("Ngoài top 100 — trao thêm để vào bảng!");
        Chu(cot2, "Hang", cauHang, new Vector2(0f, 30f), new Vector2(440f, 40f),
            21f, GiaoDienChung.C_NHAN);

        ItemData iconBao = ItemData.FindItem("LE304_phong_bao");
        Image bao = GiaoDienChung.Anh(cot2, "IconBao", new Vector2(-160f, -70f), new Vector2(80f, 80f),
            iconBao != null ? iconBao.icon : null, Color.white, false);
        bao.preserveAspect = true;
        bao.raycastTarget = false;
        // The icon image is hidden when the item or its icon is missing, and the count text still
        // shows.
        bao.enabled = iconBao != null && iconBao.icon != null;
        Chu(cot2, "Bao", L.F("Phong Bao 30/4 trong ba lô: <b>{0}</b>", DemPhongBao()),
            new Vector2(50f, -55f), new Vector2(320f, 36f), 21f,
            GiaoDienChung.KEM, TextAlignmentOptions.Left);
        Chu(cot2, "BaoGhi", L.T("Bấm Dùng trong ba lô để mở (mở được cả khi hết sự kiện)."),
            new Vector2(50f, -92f), new Vector2(320f, 50f), 16f,
            GiaoDienChung.C_PHU, TextAlignmentOptions.Left);

        // Converts each configured map id to a display name through TenMap, keeping the config
        // order.
        List<string> ten = new List<string>();
        foreach (string luot in cfg.cacMap)
            ten.Add(TraoCoClient.TenMap(luot));
        Chu(cot2, "Map", L.F("Khách ghé suốt mỗi giờ ở: {0}. Khách nhỏ hơn người thường, nhìn kỹ nhé!", string.Join(", ", ten)),
            new Vector2(0f, -185f), new Vector2(450f, 80f), 17f,
            GiaoDienChung.C_PHU, dam: false);
    }

    /// <summary>
    /// camNgoai is passed to every GanTheoTen call and then to XinNgoaiHinhCho once after the loop.
    /// ten is the local player's name, or empty when there is no PlayerStats, in which case no row
    /// is marked.
    /// </summary>
    void VeHang()
    {
        TraoCoConfig cfg = TraoCoConfig.Lay();
        List<string> camNgoai = new List<string>();
        string ten = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";

        RectTransform cot = GiaoDienChung.Khung(noiDung, "Cot", Vector2.zero, new Vector2(1010f, 550f));
        Chu(cot, "TieuDe", L.T("Top trao cờ cả sự kiện · quà gửi thư khi kết thúc"), new Vector2(0f, 238f),
            new Vector2(960f, 44f), 24f, GiaoDienChung.TD, dam: true);

        string[] banX = TraoCoClient.TopTen;
        int[] soX = TraoCoClient.TopSo;
        // With no names, CoSoLieu separates data that arrived empty from data that has not
        // arrived, which shows the loading text instead.
        if (banX.Length == 0)
        {
            Chu(cot, "Trong",
                TraoCoClient.CoSoLieu ? L.T("Chưa ai trao cờ — hãy là người đầu tiên!") : L.T("Đang tải…"),
                Vector2.zero, new Vector2(800f, 80f), 22f, GiaoDienChung.KEM);
            return;
        }

        // danh sách cuộn, mỗi hàng cao 80
        RectTransform cuon = SuKienTetUI.TaoCuon(cot, 14f, 32f, 62f, 14f);
        const float COT_W = 958f;
        // Content height is 80 per row; 12 names give 960, which sets the scroll range.
        cuon.sizeDelta = new Vector2(0f, banX.Length * 80f);
        for (int i = 0; i < banX.Length; i++)
        {
            int hang = i + 1;
            // Marks the local player's row by exact name match; it changes the label suffix and
            // colour.
            bool batThuong = !string.IsNullOrEmpty(ten) && banX[i] == ten;
            // Rows are 74 tall on an 80 step, which leaves a 6-unit gap between rows.
            RectTransform row = GiaoDienChung.Khung(TheTalnetixDanh.TaoKhung(cuon, "Hang" + hang, 0f, i * 80f, COT_W, 74f), "Dong", Vector2.zero, new Vector2(COT_W, 74f));
            // Left reference of the row: -(958 − 6) / 2 = -476. The rank sits at x -444, the name
            // centre at -194, and the flag count at 406.
            float wR  = -(COT_W - 6f) / 2f;
            // huy chương kèm số hạng in bên trong; không có huy chương thì chỉ ghi số hạng
            Sprite hy = TheTalnetixDanh.HuyChuong(hang);
            // Ranks 1–3 show a bare number on a 46×46 medal; other ranks with a medal show "#n" on
            // a 50×30 badge. Ranks without a medal get a plain coloured "#n".
            if (hy != null)
            {
                bool tren3 = hang <= 3;
                Image huy = GiaoDienChung.Anh(row, "Huy",
                    new Vector2(wR + 32f, 0f),
                    tren3 ? new Vector2(46f, 46f) : new Vector2(50f, 30f),
                    hy, Color.white, false);
                huy.preserveAspect = true;
                GiaoDienChung.Chu(huy.transform, "So", tren3 ? hang.ToString() : "#" + hang, tren3 ? new Vector2(0f, -4f) : Vector2.zero, new Vector2(50f, 30f),
                    tren3 ? 18f : 15f, GiaoDienChung.C_CHU, TextAlignmentOptions.Center, true).color = GiaoDienChung.C_CHU;
            }
            else
            {
                Chu(row, "So", "#" + hang,
                    new Vector2(wR + 32f, 0f), new Vector2(56f, 40f),
                    22f, TheTalnetixDanh.MauHang(hang), dam: true);
            }
            // hình nhân vật, cắt theo khung
            Transform hinhCha = TheTalnetixDanh.TaoKhung(row, "Hinh", 62f, 2f, 60f, 64f);
            // The mask clips the character figure to its 60×64 frame so it cannot spill into
            // neighbouring rows.
            hinhCha.gameObject.AddComponent<RectMask2D>();
            HinhNhanVatUI hinh = hinhCha.gameObject.AddComponent<HinhNhanVatUI>();
            hinh.KhoiTao(28f, new Vector2(0f, 32.4f));
            TheTalnetixDanh.GanTheoTen(hinh, banX[i], camNgoai, false);
            TextMeshProUGUI tenBox = GiaoDienChung.Chu(row, "Ten", batThuong ? L.F("{0} (bạn)", banX[i]) : banX[i],
                new Vector2(wR + 132f + 150f, 0f), new Vector2(300f, 40f),
                23f, batThuong ? GiaoDienChung.TD : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            tenBox.enableAutoSizing = true;
            tenBox.fontSizeMin = 13f;
            tenBox.fontSizeMax = 23f;
            tenBox.textWrappingMode = TextWrappingModes.NoWrap;
            tenBox.overflowMode = TextOverflowModes.Ellipsis;

            Chu(row, "Qua", ChuQuaTop(cfg.HangCua(hang)), new Vector2(110f, 0f), new Vector2(300f, 34f),
                18f, GiaoDienChung.C_NHAN, TextAlignmentOptions.Left, false);
            // A count array shorter than the name array shows 0 for the missing entries.
            Chu(row, "SoCo", L.F("{0:N0} lá", i < soX.Length ? soX[i] : 0), new Vector2(-wR - 70f, 0f), new Vector2(130f, 40f),
                23f, hang <= 3 ? TheTalnetixDanh.MauHang(hang) : GiaoDienChung.TD, TextAlignmentOptions.Right, true);
        }
        TheTalnetixDanh.XinNgoaiHinhCho(camNgoai);
    }

    /// <summary>
    /// The guide text is anchored to the top of the scroll area, and its measured height sets both
    /// the text box and the scroll content, so the scroll range matches the text.
    /// </summary>
    void VeHuongDan()
    {
        RectTransform wr = SuKienTetUI.TaoCuon(GiaoDienChung.Khung(noiDung, "HD", Vector2.zero, new Vector2(1010f, 550f)), 34f, 38f, 24f, 24f);
        TextMeshProUGUI chu = GiaoDienChung.Chu(wr, "Chu", ChuHuongDan(), Vector2.zero, new Vector2(100f, 100f),
            19f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft);
        chu.lineSpacing = 6f;
        // neo chữ lên đỉnh, chiều cao theo nội dung để vùng cuộn vừa khít
        RectTransform chuRT = chu.rectTransform;
        chuRT.anchorMin = new Vector2(0f, 1f);
        chuRT.anchorMax = new Vector2(1f, 1f);
        chuRT.pivot = new Vector2(0.5f, 1f);
        chuRT.anchoredPosition = Vector2.zero;
        // Measured at width 924 with 16 units of padding added; the text box itself is sized by
        // its stretch anchors, not by this width.
        float traiChu = chu.GetPreferredValues(chu.text, 924f, 0f).y + 16f;
        chuRT.sizeDelta = new Vector2(-8f, traiChu);
        wr.sizeDelta = new Vector2(0f, traiChu);
    }

    static string ChuHuongDan()
    {
        // Each section heading is a coloured bold line that ends in a newline.
        string H(string x) => "<color=#C84F78><b>" + x + "</b></color>\n";

        TraoCoConfig cfg = TraoCoConfig.Lay();
        StringBuilder sb = new StringBuilder();

        sb.Append(H(L.T("1. Nhận cờ"))).Append(L.T("Chạm Cô Phát Cờ, bấm Nhận cờ. Lá cờ cầm trên tay nhân vật, ai cũng thấy. Mỗi lần cầm 1 lá; cờ không tặng, không bán, không cất rương được.")).Append("\n\n");

        List<string> ten = new List<string>();
        foreach (string luot in cfg.cacMap)
            ten.Add(TraoCoClient.TenMap(luot));
        sb.Append(H(L.T("2. Đi tìm khách"))).Append(L.F("Mỗi giờ có những vị khách lao động (công nhân, nông dân, bác sĩ, cô giáo, ngư dân, thợ xây, bưu tá, đầu bếp) ghé thăm rải rác suốt giờ ở: {0}.", string.Join(", ", ten))).Append(' ').Append(L.T("Khách đứng chỗ ngẫu nhiên, NHỎ hơn người thường và không có gợi ý — nhìn thật kỹ nhé! Khách đứng chờ một lúc rồi về, khách mới luôn ở chỗ khác.")).Append("\n\n");

        sb.Append(H(L.T("3. Trao cờ"))).Append(L.T("Đứng cạnh khách và chạm vào họ. Mỗi khách nhận đúng 1 lá — ai tới trước được. Trao xong nhận ngay 1 Phong Bao 30/4 rồi quay về lấy lá mới, không giới hạn số lá.")).Append("\n\n");

        sb.Append(H(L.T("4. Phong Bao 30/4"))).Append(L.T("Bấm Dùng trong ba lô để mở (mở được cả khi hết sự kiện):")).Append('\n');
        float tong = 0;
        // Total weight used to turn each envelope weight into a percentage; negative weights count
        // as 0 here. With weights 3 and 1 the total is 4, giving 75% and 25%.
        foreach (SuKienTetConfig.MocLiXi moc in cfg.phongBao)
            tong += Mathf.Max(0f, moc.tiLe);
        // The denominator is at least 0.001, so an all-zero config prints 0% instead of dividing
        // by zero.
        foreach (SuKienTetConfig.MocLiXi moc in cfg.phongBao)
            sb.Append("   • ").Append(moc.kc > 0 ? L.F("{0} Kim Cương", moc.kc) : L.F("{0:N0} xu", moc.xu))
              .Append(": ").Append((moc.tiLe / Mathf.Max(0.001f, tong) * 100f).ToString("0.#")).Append("%\n");
        // The ticket chance is printed as configured, separately from the weighted list.
        sb.Append(L.F("   • Thêm: {0:0.#}% ra 1 Vé Giảm Tội Ác hoặc Vé Dịch Chuyển", cfg.phanTramVe)).Append("\n\n");

        sb.Append(H(L.T("5. Quà top"))).Append(L.T("Xếp theo tổng số cờ cả sự kiện, bằng nhau thì ai đạt sớm hơn đứng trên. Quà gửi thư khi sự kiện kết thúc:")).Append('\n');
        // A tier prints as a single rank when tu equals den, otherwise as a range.
        foreach (SuKienTetConfig.HangTop h in cfg.top)
            sb.Append("   • ").Append(h.tu == h.den ? L.F("Hạng {0}", h.tu) : L.F("Hạng {0}–{1}", h.tu, h.den))
              .Append(": ").Append(ChuQuaTop(h)).Append('\n');

        return sb.ToString();
    }

    /// <summary>Bảng admin bật/gia hạn/kết thúc Trao Cờ.</summary>
    public static void MoAdmin()
    {
        // Reuses the singleton, so the admin panel can open even while the event is not running.
        // An existing admin panel is replaced, and the day count resets to the config default on
        // each open.
        TraoCoUI u = Lay();
        if (u.bangAdmin != null)
            Destroy(u.bangAdmin);
        u.soNgayAdmin = TraoCoConfig.Lay().soNgayMacDinh;

        RectTransform khung = GiaoDienChung.DungBang(u.transform, "BangAdminTraoCo",
            "Admin · Sự Kiện Trao Cờ 30/4", new Vector2(900f, 620f), 980, () => { if (u.bangAdmin != null) Destroy(u.bangAdmin); },
            out u.bangAdmin);

        u.chuAdmin = GiaoDienChung.Chu(khung, "TrangThai", "Đang hỏi máy chủ…",
            new Vector2(0f, 165f), new Vector2(820f, 140f), 20f, GiaoDienChung.C_CHU);
        GiaoDienChung.Chu(khung, "NhanNgay", "Số ngày:", new Vector2(-300f, 45f), new Vector2(160f, 50f), 24f,
            GiaoDienChung.C_CHU, TextAlignmentOptions.Right);
        // Step buttons change the day count through DoiNgay, which clamps it and updates the
        // label.
        Nut(khung, "Tru5", "−5", new Vector2(-170f, 45f), new Vector2(80f, 52f), () => u.DoiNgay(-5), 22f);
        Nut(khung, "Tru1", "−1", new Vector2(-90f, 45f), new Vector2(70f, 52f), () => u.DoiNgay(-1), 22f);
        u.chuSoNgay = GiaoDienChung.Chu(khung, "SoNgay", u.soNgayAdmin.ToString(), new Vector2(0f, 45f),
            new Vector2(100f, 52f), 30f, GiaoDienChung.C_TIEUDE, tieuDe: true);
        Nut(khung, "Cong1", "+1", new Vector2(90f, 45f), new Vector2(70f, 52f), () => u.DoiNgay(1), 22f);
        Nut(khung, "Cong5", "+5", new Vector2(170f, 45f), new Vector2(80f, 52f), () => u.DoiNgay(5), 22f);

        // The code sent with CmdTcAdmin follows the button label: 1 and 2 send the chosen day
        // count, 0 asks for status, and 4 sends 10.
        Nut(khung, "Bat", "Bật sự kiện", new Vector2(-280f, -50f), new Vector2(250f, 60f), () => PlayerStats.Instance?.CmdTcAdmin(1, u.soNgayAdmin), 22f);
        Nut(khung, "GiaHan", "Gia hạn số ngày", new Vector2(0f, -50f), new Vector2(250f, 60f), () => PlayerStats.Instance?.CmdTcAdmin(2, u.soNgayAdmin), 22f);
        Nut(khung, "XemLai", "Xem trạng thái", new Vector2(280f, -50f), new Vector2(250f, 60f), () => PlayerStats.Instance?.CmdTcAdmin(0, 0), 22f);
        Nut(khung, "ThaNgay", "Thả 10 khách ngay (thử)", new Vector2(-170f, -135f), new Vector2(320f, 60f),
            () => PlayerStats.Instance?.CmdTcAdmin(4, 10), 22f);
        Nut(khung, "KetThuc", "Kết thúc sự kiện", new Vector2(190f, -135f), new Vector2(300f, 60f), () =>
        {
            // Two-click confirmation: the first click opens a 5-second window and shows a warning,
            // and a second click inside it sends code 3. Resetting the deadline to 0 makes the
            // next click start over.
            if (Time.unscaledTime < u.xacNhanDen)
            {
                u.xacNhanDen = 0f;
                PlayerStats.Instance?.CmdTcAdmin(3, 0);
            }
            else
            {
                u.xacNhanDen = Time.unscaledTime + 5f;
                if (u.chuAdmin != null)
                    u.chuAdmin.text = "Bấm lần nữa trong 5 giây để KẾT THÚC Trao Cờ (gửi quà top qua thư, cất cờ, xoá khách).";
            }
        }, 22f);

        // Fixed explanatory text only; nothing on this panel computes or reads that formula.
        GiaoDienChung.Chu(khung, "Ghi", "Khách mỗi giờ = max(10, 8 + 2 × online ÷ 5), tối đa 60 — sửa ở TraoCoConfig.",
            new Vector2(0f, -215f), new Vector2(820f, 40f), 17f, GiaoDienChung.C_PHU);
        // The status label shows its placeholder until HienAdmin writes a reply into it.
        PlayerStats.Instance?.CmdTcAdmin(0, 0);
    }

    void DoiNgay(int d)
    {
        // Clamped to 1–120: 118 + 5 gives 120, and 3 − 5 gives 1.
        soNgayAdmin = Mathf.Clamp(soNgayAdmin + d, 1, 120);
        if (chuSoNgay != null)
            chuSoNgay.text = soNgayAdmin.ToString();
    }

    /// <summary>Hiện trạng thái / kết quả lên bảng admin Trao Cờ, hoặc thông báo nếu bảng chưa mở.</summary>
    public static void HienAdmin(string cau)
    {
        // Falls back to a notice when there is no instance or no admin label. After the admin
        // panel is destroyed, the Unity null check on the destroyed label also takes the notice
        // path.
        if (inst != null && inst.chuAdmin != null)
            inst.chuAdmin.text = cau;
        else
            GameNotice.Show(cau, GameNotice.Kind.Info);
    }
}
