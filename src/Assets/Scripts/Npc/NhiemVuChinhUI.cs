/*
 * Draws the detail pages of the main-quest book for quests 2 to 8 into a panel passed in by the
 * caller, and builds the objective text for quests 1 and 2. Each VeChiTietN reads the progress
 * object TD once and checks TinhTrang(N) for the finished state. It then draws a title, an
 * objective box filled by MucTieuN, and a list of the people or items the quest tracks, using
 * GiaoDienChung helpers. A finished quest overrides per-row progress, so every row shows as done.
 * Progress sets such as td.nghe are shared between quests, so each page also checks td.nv and
 * td.buoc before trusting them. Several pages end with a gold button that opens a companion screen
 * (MoSo, MoSoKhach, MoSoThu, MoBangNhac).
 */
using System;
using UnityEngine;

/// <summary>
/// UI của sổ Nhiệm Vụ Chính: trang chi tiết từng nhiệm vụ.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    const float CAO_THE_QUA = 100f, O_CH = 54f, CO_GHE = 150f;

    // ===================== NHIỆM VỤ 2 =====================

    void VeChiTiet2(RectTransform p)
    {
        // TD is read once into a local so the objective text, the rows and the button on this page
        // all use the same progress object.
        NvChinhTienDo td = TD;
        // Once quest 2 is finished, daXong makes every witness show as heard, whatever td.nghe
        // holds by then.
        bool daXong = TinhTrang(2) == NpcQuestIcon.DA_XONG;

        // The title sits at the top of the panel (y = 320) across the full 1040-unit width; the
        // other detail pages reuse this layout.
        GiaoDienChung.Chu(p, "Ten", L.T("Ai Trộm Hạt Giống?"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        // Khung returns the box's RectTransform, which then parents the centred objective text;
        // the text is 40 units narrower than the box to leave a margin.
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu2(td), Vector2.zero, new Vector2(1000, 90), 25, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        // Năm danh thiếp nhân chứng.
        for (int i = 0; i < NhiemVu2DuLieu.NHAN_CHUNG.Length; i++)
        {
            NhiemVu2DuLieu.NhanChung nc = NhiemVu2DuLieu.NHAN_CHUNG[i];
            // td.nghe holds the codes of witnesses already questioned, so a row counts as heard if
            // its code is in the set or the quest is finished.
            bool daNghe = daXong || td.nghe.Contains(nc.ma);
            // Rows are 82 units apart starting at y = 120, so five witnesses sit at 120, 38, -44,
            // -126 and -208; a row height of 72 leaves a 10-unit gap.
            RectTransform h = GiaoDienChung.Khung(p, "NC" + i, new Vector2(0, 120 - i * 82), new Vector2(1040, 72));
            GiaoDienChung.Chu(h, "Ten", L.T(nc.ten), new Vector2(-240, 0), new Vector2(500, 50), 26,
                daNghe ? TcUi.MO : GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left);
            GiaoDienChung.Chu(h, "Khu", L.T(TenMap.Hien(nc.scene)), new Vector2(140, 0), new Vector2(300, 50), 22, TcUi.MO, TMPro.TextAlignmentOptions.Left, false);
            GiaoDienChung.Chu(h, "TT", daNghe ? L.T("Đã nghe") : L.T("Chưa nghe"), new Vector2(400, 0), new Vector2(200, 50), 22,
                daNghe ? TcUi.XANH : TcUi.RUBY, TMPro.TextAlignmentOptions.Right, false);
        }

        // Sổ Vật Chứng: chứng đã thu (3 chứng/nhân chứng, nghe đủ thì 15/15).
        if (td.nv > 2 || td.buoc >= 1 || daXong)
        {
            TMPro.TextMeshProUGUI _l;
            // The count is three items per heard witness, capped at 15; for example, 4 witnesses
            // heard shows 12/15. A finished quest always counts as 5 × 3 = 15.
            GiaoDienChung.NutVang(p, "SoVC",
                L.F("Sổ Vật Chứng · {0}/15", Mathf.Min(15, (daXong ? 5 : SoDaNghe()) * 3)),
                new Vector2(330, -310), new Vector2(380, 70), 26, out _l).onClick.AddListener(MoSo);
        }
    }

    /// <summary>
    /// Objective text for quest 1, chosen from the finished state first and then from td.buoc.
    /// </summary>
    static string MucTieu1(NvChinhTienDo td)
    {
        if (TinhTrang(1) == NpcQuestIcon.DA_XONG) return L.T("Đã hoàn thành!");
        // du is how many people have been greeted and can is how many must be; only step 1 uses
        // them, to choose between the progress line and the "return to the chief" line.
        int du = SoDaGap(), can = TongCanGap();
        switch (td.buoc)
        {
            case 0:
                // In step 0 the text depends on goi.duocNhan: with it set the player is sent
                // straight to the chief, otherwise the tutorial must be finished first.
                return goi.duocNhan ? L.T("Đến gặp TRƯỞNG LÀNG ở Buôn Làng Xì Teen để nhận nhiệm vụ.") : L.T("Làm xong Hướng dẫn tân thủ rồi đến gặp TRƯỞNG LÀNG ở Buôn Làng Xì Teen.");
            case 1:
                return du < can
                    ? L.F("Đi chào hỏi từng người dưới đây · đã gặp {0}/{1}. Tới gần ai thì bấm nút \"Chào hỏi\" dưới chân người đó.", du, can)
                    : L.T("Đã chào đủ mọi người! Quay về gặp TRƯỞNG LÀNG để trả lời câu hỏi.");
            default:
                // Any step from 2 up counts as the question round. cauDang is shown as cauDang + 1
                // and capped at the number of questions, so cauDang 3 with 3 questions shows 3/3,
                // not 4/3.
                return L.F("Đang trả lời câu hỏi của TRƯỞNG LÀNG · câu {0}/{1}.", Mathf.Min(td.cauDang + 1, td.cau.Count), td.cau.Count);
        }
    }

    /// <summary>
    /// Objective text for quest 2, checked in order: finished, not unlocked (td.nv below 2), not
    /// started (step 0), witnesses still to hear, then all heard.
    /// </summary>
    static string MucTieu2(NvChinhTienDo td)
    {
        if (TinhTrang(2) == NpcQuestIcon.DA_XONG) return L.T("Đã phá xong vụ án! Kẻ trộm là Lão Ngư Mùa Thu.");
        if (td.nv < 2) return L.T("Xong nhiệm vụ 1 để mở.");
        if (td.buoc == 0) return L.T("Đến gặp TRƯỞNG LÀNG để nghe kể về vụ án.");
        // can is the length of the witness table, so the progress fraction follows the data rather
        // than a fixed count.
        int du = SoDaNghe(), can = NhiemVu2DuLieu.NHAN_CHUNG.Length;
        if (du < can) return L.F("Hỏi chuyện 5 nhân chứng · đã nghe {0}/{1}. Tới gần ai thì bấm \"Hỏi chuyện\" dưới chân người đó.", du, can);
        return L.T("Đủ 5 lời khai! Về gặp TRƯỞNG LÀNG dựng lại vụ án.");
    }
    /// <summary>
    /// The quest 3 page follows the quest 2 layout but lists guests, with a portrait per row and an
    /// invitation status.
    /// </summary>
    void VeChiTiet3(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daXong = TinhTrang(3) == NpcQuestIcon.DA_XONG;

        GiaoDienChung.Chu(p, "Ten", L.T("Tiệc Mùa Gặt"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu3(td), Vector2.zero, new Vector2(1000, 90), 25, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        // Các khách đã mời.
        for (int i = 0; i < NhiemVu3DuLieu.KHACH.Length; i++)
        {
            NhiemVu3DuLieu.Khach kh = NhiemVu3DuLieu.KHACH[i];
            // The same td.nghe set used by quest 2 records invited guests here; daXong again
            // forces every guest to show as accepted.
            bool moi = daXong || td.nghe.Contains(kh.ma);
            // Guest rows are 64 units apart from y = 140 with height 58, which is tighter than the
            // witness rows so a longer list fits.
            RectTransform h = GiaoDienChung.Khung(p, "Khach" + i, new Vector2(0, 140 - i * 64), new Vector2(1040, 58));
            // The portrait is centred at x = -485, just inside the left edge (-520) of the
            // 1040-wide row.
            GiaoDienChung.Anh(h, "Hinh", new Vector2(-485f, 0f), new Vector2(46f, 46f),
                NhiemVu3DuLieu.Anh(kh.hinh), Color.white, false).preserveAspect = true;
            GiaoDienChung.Chu(h, "Ten", L.T(kh.ten), new Vector2(-200, 0), new Vector2(500, 46), 24,
                moi ? TcUi.MO : GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left);
            GiaoDienChung.Chu(h, "Khu", L.T(TenMap.Hien(kh.scene)), new Vector2(170, 0), new Vector2(260, 46), 21, TcUi.MO, TMPro.TextAlignmentOptions.Left, false);
            GiaoDienChung.Chu(h, "TT", moi ? L.T("Đã nhận lời") : L.T("Chưa mời"), new Vector2(400, 0), new Vector2(200, 46), 21,
                moi ? TcUi.XANH : TcUi.RUBY, TMPro.TextAlignmentOptions.Right, false);
        }

        // The guest book button uses the same rule as quest 2: shown from step 1 of quest 3, from
        // any later quest, or once finished.
        if (td.nv > 3 || td.buoc >= 1 || daXong)
        {
            TMPro.TextMeshProUGUI _l;
            // A finished quest shows every guest invited; otherwise SoDaMoi supplies the count out
            // of the guest table's length.
            GiaoDienChung.NutVang(p, "SoKM",
                L.F("Sổ Khách Mời · {0}/{1}", daXong ? NhiemVu3DuLieu.KHACH.Length : SoDaMoi(), NhiemVu3DuLieu.KHACH.Length),
                new Vector2(330, -312), new Vector2(380, 66), 26, out _l).onClick.AddListener(MoSoKhach);
        }
    }

    // ===================== NHIỆM VỤ 4 =====================

    void VeChiTiet4(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daXong = TinhTrang(4) == NpcQuestIcon.DA_XONG;

        GiaoDienChung.Chu(p, "Ten", L.T("Lũ Chó Tha Chìa Khoá"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu4(td), Vector2.zero, new Vector2(1000, 90), 25, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        // Đồ đang cầm
        bool cam = td.nv == 4 && td.buoc == 2;
        // Step 1 with at least one bone left (td.xuong > 0) means the player is holding a bone.
        bool camXuong = td.nv == 4 && td.buoc == 1 && td.xuong > 0;
        RectTransform dang = GiaoDienChung.Khung(p, "DangCam", new Vector2(0, 45), new Vector2(1040, 230));
        GiaoDienChung.Chu(dang, "Nhan", L.T("Đang cầm"), new Vector2(-370, 85), new Vector2(260, 40), 24,
            GiaoDienChung.TD, TMPro.TextAlignmentOptions.Center);
        RectTransform o = GiaoDienChung.Khung(dang, "O", new Vector2(-370, -20), new Vector2(150, 150));
        // The picture slot is filled only while something is held; otherwise the 150×150 frame
        // stays empty.
        if (cam || camXuong)
        {
            // Ảnh chìa khoá hoặc xương.
            GiaoDienChung.Anh(o, "Anh", Vector2.zero, new Vector2(120, 120),
                NhiemVu4DuLieu.Anh(cam ? "nv4_chiakhoa" : "nv4_xuong"), Color.white, false).preserveAspect = true;
        }
        // The held-item label is chosen in priority order: keys, then bone, then the finished
        // message, then "nothing".
        string ten = cam ? "Chùm Chìa Khoá" : camXuong ? "Khúc Xương" : daXong ? "Đã trả chìa khoá" : "Không có gì";
        // The description follows the same order. Step 1 with no bones left gets its own "go get
        // another bone" hint; every other case gets an empty line.
        string mo = cam ? "Còn dính nước dãi chó. Mang về trả Người Quản Lý Nhân Công."
            : camXuong ? "Cho một con chó bất kỳ ăn. Con nào tha chìa khoá sẽ nhả ra."
            : daXong ? "Nhân công lại vào làm đủ cả."
            : (td.nv == 4 && td.buoc == 1 ? "Hết xương rồi, về xin khúc khác." : "");
        GiaoDienChung.Chu(dang, "TenCam", L.T(ten), new Vector2(160, 50), new Vector2(720, 44), 28,
            GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(dang, "GhiCam", L.T(mo), new Vector2(160, -5), new Vector2(720, 60), 22, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft, false);

        // The feed counter shows for any quest from 4 on that is past step 0, or once quest 4 is
        // finished.
        if ((td.nv >= 4 && td.buoc != 0) || daXong)
            GiaoDienChung.Chu(dang, "Lan", L.F("Đã cho chó ăn: {0} lần", td.lanChoAn),
                new Vector2(160, -70), new Vector2(720, 40), 23, TcUi.XANH, TMPro.TextAlignmentOptions.Left, false);

        // Những nơi đã biết có chó.
        string[] noi = { "SampleScene", "City", "KhuVucRung", "NhaTu", "VuonCay" };
        var sb = new System.Text.StringBuilder();
        // The separator is appended only before the second and later names, so the line never
        // begins with one.
        foreach (string s in noi) { if (sb.Length > 0) sb.Append("  ·  "); sb.Append(L.T(TenMap.Hien(s))); }
        // The locations box sits at y = -170, below the held-item box at y = 45, and holds a
        // heading, the name list and a tip.
        RectTransform noiCho = GiaoDienChung.Khung(p, "NoiCho", new Vector2(0, -170), new Vector2(1040, 150));
        GiaoDienChung.Chu(noiCho, "Nhan", L.T("Chó có ở:"), new Vector2(0, 40), new Vector2(1000, 40), 24,
            GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(noiCho, "DS", sb.ToString(), new Vector2(0, -2), new Vector2(1000, 40), 23, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left, false);
        GiaoDienChung.Chu(noiCho, "Meo", L.T("Cầm xương tới gần con chó, bấm nút \"Cho ăn\" dưới chân nó."),
            new Vector2(0, -42), new Vector2(1000, 36), 21, TcUi.MO, TMPro.TextAlignmentOptions.Left, false);
    }

    // ===================== NHIỆM VỤ 5 =====================

    void VeChiTiet5(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daXong = TinhTrang(5) == NpcQuestIcon.DA_XONG;

        GiaoDienChung.Chu(p, "Ten", L.T("Dẫn Người Giúp Việc Về"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu5(td), Vector2.zero, new Vector2(1000, 90), 25, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        // Đồ đang cầm: liềm (hoặc liềm sai)
        NhiemVu5DuLieu.Liem lie = (td.nv == 5 && td.buoc == 2) ? NhiemVu5DuLieu.LayLiem(td.monCam - 1) : null;
        RectTransform dang = GiaoDienChung.Khung(p, "DangCam", new Vector2(0, 45), new Vector2(1040, 230));
        GiaoDienChung.Chu(dang, "Nhan", L.T("Đang cầm"), new Vector2(-370, 85), new Vector2(260, 40), 24,
            GiaoDienChung.TD, TMPro.TextAlignmentOptions.Center);
        RectTransform o = GiaoDienChung.Khung(dang, "O", new Vector2(-370, -20), new Vector2(150, 150));
        // With no sickle found, no image is drawn; the name and description below then fall back
        // to the finished or empty texts.
        if (lie != null)
        {
            // Hình cây liềm đang cầm.
            GiaoDienChung.Anh(o, "Anh", Vector2.zero, new Vector2(120, 120),
                NhiemVu5DuLieu.Anh(lie.anh), Color.white, false).preserveAspect = true;
        }
        // A held sickle shows its own name; otherwise the label reads "returned" when finished or
        // "nothing".
        string ten = lie != null ? lie.ten : (daXong ? "Đã trả liềm cho cô giúp việc" : "Không có gì");
        // A held sickle's description gets the delivery instruction appended. Step 2 with no
        // sickle tells the player where to fetch one; other steps get an empty line.
        string mo = lie != null ? lie.moTa + ". Bấm \"Đưa liềm\" dưới chân cô giúp việc."
            : (td.nv == 5 && td.buoc == 2 ? "Lấy cây liềm của cô giúp việc ở Thợ Rèn (Thành Phố)." : "");
        GiaoDienChung.Chu(dang, "TenCam", L.T(ten), new Vector2(160, 50), new Vector2(720, 44), 28,
            GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        var moCam = GiaoDienChung.Chu(dang, "GhiCam", L.T(mo), new Vector2(160, -25), new Vector2(720, 100), 22, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft, false);
        // The longer combined text auto-sizes between 15 and 22 points so it stays inside the
        // 100-unit-high box.
        moCam.enableAutoSizing = true; moCam.fontSizeMin = 15f; moCam.fontSizeMax = 22f;

        // Lưu ý: thoát giữa chừng là lạc mất cô ấy.
        RectTransform luy = GiaoDienChung.Khung(p, "LuuY", new Vector2(0, -170), new Vector2(1040, 150));
        GiaoDienChung.Chu(luy, "Nhan", L.T("Lưu ý"), new Vector2(0, 42), new Vector2(1000, 40), 24, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(luy, "Mot", L.T("• Đi đường, cô giúp việc kể cây liềm của cô trông thế nào trong bong bóng chat. Nghe kỹ!"),
            new Vector2(0, 0), new Vector2(1000, 36), 21, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left, false);
        GiaoDienChung.Chu(luy, "Hai", L.T("• Thoát game giữa lúc đang dẫn là lạc mất cô ấy, phải về Người Quản Lý Nhân Công nhận lại."),
            new Vector2(0, -40), new Vector2(1000, 36), 21, TcUi.RUBY, TMPro.TextAlignmentOptions.Left, false);
    }

    // ===================== NHIỆM VỤ 6 =====================

    void VeChiTiet6(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daXong = TinhTrang(6) == NpcQuestIcon.DA_XONG;

        GiaoDienChung.Chu(p, "Ten", L.T("Bắt Bướm Hiếm"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu6(td), Vector2.zero, new Vector2(1000, 90), 25, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        // Ba con bướm trong phiên này: ô ảnh/dấu hỏi + mô tả + trạng thái đã vợt chưa.
        bool coPhien = td.nv > 6 || (td.nv == 6 && td.buoc != 0);
        // The page always draws three slots, whatever the length of td.buom.
        for (int i = 0; i < 3; i++)
        {
            // Slots without a stored butterfly id, or drawn before the set exists, use -1. The
            // code below treats a null LayBuom result as "no butterfly data".
            int s = (coPhien && i < td.buom.Count) ? td.buom[i] : -1;
            NhiemVu6DuLieu.Buom bm = NhiemVu6DuLieu.LayBuom(s);
            // A slot counts as caught if the quest is finished or its id is in td.daBat; without
            // data it can only be caught through daXong.
            bool daBatCon = daXong || (bm != null && td.daBat.Contains(s));

            // Slots are 140 units apart starting at y = 110, giving 110, -30 and -170, each 128
            // high.
            RectTransform h = GiaoDienChung.Khung(p, "Buom" + i, new Vector2(0, 110 - i * 140), new Vector2(1040, 128));
            RectTransform o = GiaoDienChung.Khung(h, "O", new Vector2(-445, 0), new Vector2(110, 110));
            // The butterfly picture appears only when it is both caught and known; otherwise a
            // large "?" stands in the square.
            if (daBatCon && bm != null)
                GiaoDienChung.Anh(o, "Anh", Vector2.zero, new Vector2(90, 90), NhiemVu6DuLieu.Anh(bm.anh), Color.white, false).preserveAspect = true;
            else
                GiaoDienChung.Chu(o, "Hoi", "?", Vector2.zero, new Vector2(100, 100), 54, TcUi.MO, TMPro.TextAlignmentOptions.Center);

            // A known butterfly's description is wrapped in quotation marks; an unknown one shows
            // a prompt to accept the quest first.
            string moTa = bm != null ? "\"" + L.T(bm.ta) + "\"" : L.T("Nhận lời Cô Hoa rồi cô sẽ tả.");
            var moTaChu = GiaoDienChung.Chu(h, "Ta", moTa, new Vector2(70, 14), new Vector2(860, 90), 22, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.TopLeft, false);
            moTaChu.fontStyle = TMPro.FontStyles.Italic;
            // The description is italic and auto-sizes from 22 down to 15 points to fit its
            // 90-unit-high box.
            moTaChu.enableAutoSizing = true; moTaChu.fontSizeMin = 15f; moTaChu.fontSizeMax = 22f;
            // The status reads "caught: name" in green or "not caught" in ruby; the name comes
            // from the butterfly data when it exists.
            GiaoDienChung.Chu(h, "TT", daBatCon ? L.F("Đã vợt: {0}", L.T(bm != null ? bm.ten : "")) : L.T("Chưa vợt"),
                new Vector2(70, -44), new Vector2(860, 30), 20, daBatCon ? TcUi.XANH : TcUi.RUBY, TMPro.TextAlignmentOptions.Left);
        }

        // A single hint line is placed at the bottom of the page (y = -325).
        GiaoDienChung.Chu(p, "Meo", L.T("Bướm hay lượn ở Làng và Đồng Đất. Tới gần con nào bấm \"Vợt\" dưới nó. Vợt nhầm thì nó bay mất một lúc."),
            new Vector2(0, -325), new Vector2(1040, 36), 20, TcUi.MO, TMPro.TextAlignmentOptions.Left, false);
    }

    // ===================== NHIỆM VỤ 7 =====================

    void VeChiTiet7(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daXong = TinhTrang(7) == NpcQuestIcon.DA_XONG;
        // coThu is true only while quest 7 is in progress past step 0; after completion the rows
        // depend on daXong instead.
        bool coThu = td.nv == 7 && td.buoc != 0;

        GiaoDienChung.Chu(p, "Ten", L.T("Năm Lá Thư Không Tên"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu7(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        // Năm người giữ thư, rồi hai người phụ chỉ buôn chuyện, không giữ thư.
        for (int i = 0; i < 7; i++)
        {
            NhiemVu7DuLieu.Nguoi ng = NhiemVu7DuLieu.NguoiGiu(i);
            bool giuThu = i < 5;
            // The talked-to flag uses the shared td.nghe set, and it counts only while quest 7 is
            // active or after it is finished.
            bool heLo = daXong || (coThu && td.nghe.Contains(ng.ma));
            // Only the five letter holders can count as delivered through td.daGiao; the two
            // gossips reach "done" only through daXong.
            bool traXong = daXong || (giuThu && td.daGiao.Contains(i));
            // Rows are 50 units apart from y = 140, so the seventh row sits at -160, above the
            // admin line and the hand row.
            RectTransform h = GiaoDienChung.Khung(p, "Nguoi" + i, new Vector2(0, 140 - i * 50), new Vector2(1040, 44));
            GiaoDienChung.Chu(h, "Ten", L.T(ng.ten) + (giuThu ? "" : "  " + L.T("(buôn chuyện)")), new Vector2(-250, 0), new Vector2(500, 40), 22,
                traXong ? TcUi.MO : GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left);
            GiaoDienChung.Chu(h, "Khu", L.T(TenMap.Hien(ng.scene)), new Vector2(120, 0), new Vector2(240, 40), 20, TcUi.MO, TMPro.TextAlignmentOptions.Left, false);
            // Status priority: delivered, then talked to, then not asked. The colour follows the
            // same order: green, title colour, ruby.
            string trangThai = traXong ? L.T("Đã nhận thư") : (heLo ? L.T("Đã hỏi chuyện") : L.T("Chưa hỏi"));
            GiaoDienChung.Chu(h, "TT", trangThai, new Vector2(400, 0), new Vector2(220, 40), 20,
                traXong ? TcUi.XANH : (heLo ? GiaoDienChung.TD : TcUi.RUBY), TMPro.TextAlignmentOptions.Right, false);
        }

        // Admin: cả 5 loại thư của phiên này.
        if (goi.laAdmin && coThu && td.thuGio.Count == 5 && td.thuSap.Count == 5 && td.thuGio[0] >= 0)
        {
            var sb = new System.Text.StringBuilder("[Admin] ");
            // Each of the five entries is appended as name, time frame and seal, with " · "
            // between entries but not after the fifth.
            for (int i = 0; i < 5; i++)
                sb.Append(L.T(NhiemVu7DuLieu.NHAN[i].ten)).Append(' ').Append(NhiemVu7DuLieu.TenKhung(td.thuGio[i])).Append(' ')
                  .Append(L.T(NhiemVu7DuLieu.SAP[td.thuSap[i]])).Append(i < 4 ? " · " : "");
            // The answer line auto-sizes down to 11 points so all five entries fit on one
            // 30-unit-high line.
            var chuAd = GiaoDienChung.Chu(p, "DapAn", sb.ToString(), new Vector2(0, -207), new Vector2(1040, 30), 17, TcUi.RUBY, TMPro.TextAlignmentOptions.Left, false);
            chuAd.enableAutoSizing = true; chuAd.fontSizeMin = 11f; chuAd.fontSizeMax = 17f;
        }

        // Thư đang cầm.
        if (coThu && td.buoc == 1)
        {
            GiaoDienChung.Chu(p, "TrongTay", L.T("Trong tay:"), new Vector2(-440, -258), new Vector2(160, 40), 22,
                GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
            // Letters are drawn only where NguoiNhanSap returns a negative value, each 80 units
            // apart from x = -310, with membership of td.thuHong passed as the last argument.
            for (int i = 0; i < 5; i++)
                if (NguoiNhanSap(td, i) < 0) VeThu(p, "Thu" + i, new Vector2(-310 + i * 80, -258), 66, i, td.thuHong.Contains(i));
        }

        // Bây giờ trong game là mấy giờ.
        int gio = GioGame();
        if (gio >= 0)
            GiaoDienChung.Chu(p, "Gio", L.F("Bây giờ: {0} giờ", gio), new Vector2(-300, -318), new Vector2(400, 40), 22, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left, false);

        // The letter book button appears while quest 7 is active or once it is finished.
        if (coThu || daXong)
        {
            TMPro.TextMeshProUGUI _l;
            GiaoDienChung.NutVang(p, "SoThu", L.T("Sổ Thư"), new Vector2(330, -312), new Vector2(380, 66), 26, out _l).onClick.AddListener(MoSoThu);
        }
    }

    // ===================== NHIỆM VỤ 8 =====================

    static int SoDaNgheNv8(NvChinhTienDo td)
    {
        int n = 0;
        foreach (NhiemVu8DuLieu.Nguoi ng in NhiemVu8DuLieu.NGUOI_NHO) if (td.nghe.Contains(ng.ma)) n++;
        return n;
    }

    void VeChiTiet8(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daXong = TinhTrang(8) == NpcQuestIcon.DA_XONG;
        // dangDen is true only in step 1 of quest 8, which is when the music box is being pieced
        // together.
        bool dangDen = td.nv == 8 && td.buoc == 1;

        GiaoDienChung.Chu(p, "Ten", L.T("Hộp Nhạc Phương Xa"),
            new Vector2(0, 320), new Vector2(1040, 50), 34, GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu",
            MucTieu8(td), Vector2.zero, new Vector2(1000, 90), 24, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Center, false);

        for (int i = 0; i < NhiemVu8DuLieu.NGUOI_NHO.Length; i++)
        {
            NhiemVu8DuLieu.Nguoi ng = NhiemVu8DuLieu.NGUOI_NHO[i];
            // A person counts as heard only in step 1, after the quest, or once finished, so codes
            // in td.nghe from earlier quests don't show as heard before quest 8 starts.
            bool daNghe = daXong || ((dangDen || td.nv > 8) && td.nghe.Contains(ng.ma));
            // Rows use the same spacing as the quest 2 witness list: 82 units apart from y = 120.
            RectTransform h = GiaoDienChung.Khung(p, "Nguoi" + i, new Vector2(0, 120 - i * 82), new Vector2(1040, 72));
            GiaoDienChung.Chu(h, "Ten", L.T(ng.ten), new Vector2(-240, 0), new Vector2(500, 50), 26,
                daNghe ? TcUi.MO : GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left);
            GiaoDienChung.Chu(h, "Khu", L.T(TenMap.Hien(ng.scene)), new Vector2(140, 0), new Vector2(300, 50), 22, TcUi.MO, TMPro.TextAlignmentOptions.Left, false);
            GiaoDienChung.Chu(h, "TT", daNghe ? L.T("Đã nghe ngân") : L.T("Chưa nghe"), new Vector2(400, 0), new Vector2(200, 50), 22,
                daNghe ? TcUi.XANH : TcUi.RUBY, TMPro.TextAlignmentOptions.Right, false);
        }

        // The song title is looked up from td.monDung only during step 1; at any other time the
        // song line is left out.
        NhiemVu8DuLieu.Bai bai = dangDen ? NhiemVu8DuLieu.LayBai(td.monDung) : null;
        if (bai != null)
            GiaoDienChung.Chu(p, "Bai", L.F("Bài trong hộp nhạc: \"{0}\"", L.T(bai.ten)), new Vector2(0, -140), new Vector2(1040, 40), 24,
                GiaoDienChung.TD, TMPro.TextAlignmentOptions.Left);
        GiaoDienChung.Chu(p, "Meo", L.T("Ba chỗ lặng dài 3, 4 và 5 nốt. Đếm số nốt mỗi người ngân là biết đoạn đó lấp vào đâu. Bật tiếng hiệu ứng trong Cài đặt để nghe."),
            new Vector2(0, -205), new Vector2(1040, 70), 20, TcUi.MO, TMPro.TextAlignmentOptions.TopLeft, false);

        // The button shows during step 1 or after completion, and the lambda reads daXong as
        // captured when the page was drawn.
        if (dangDen || daXong)
        {
            TMPro.TextMeshProUGUI _l;
            GiaoDienChung.NutVang(p, "MoDan", daXong ? L.T("Nghe lại bài hát") : L.T("Mở cây đàn"),
                new Vector2(330, -312), new Vector2(380, 66), 26, out _l).onClick.AddListener(() =>
                {
                    // A finished quest replays the whole song through ChoiCaBai(false, false);
                    // otherwise the button opens the instrument panel.
                    if (daXong) ChoiCaBai(false, false); else MoBangNhac();
                });
        }
    }
}
