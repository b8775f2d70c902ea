/*
 * Builds the detail panels for main quests 9 to 15. Each VeChiTiet method adds title, objective,
 * status and hint widgets under the given parent through the GiaoDienChung and TcUi helpers. Every
 * method reads the same progress snapshot TD, where nv is the current quest and buoc its step,
 * along with TinhTrang(n) for the finished state and NhiemVuChinhConfig.Lay() for tuning values.
 * Comparing nv and buoc against each quest number picks one of three states: not reached, in
 * progress or done. The panels for quests 12 and 13 also print the hidden answer when goi.laAdmin
 * is set.
 */
using System;
using System.Text;
using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Draws the photo-puzzle panel. The frame shows the real texture only once the quest is
    /// finished and its data resolves; in every other case it shows a large "?".
    /// </summary>
    void VeChiTiet9(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(9) == NpcQuestIcon.DA_XONG;
        // Any non-zero step on quest 9 counts as assembling, not just step 1.
        bool dangGhep = td.nv == 9 && td.buoc != 0;
        GiaoDienChung.Chu(p, "Ten", L.T("Tấm Ảnh Kỷ Niệm"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu9(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
        RectTransform khung = GiaoDienChung.Khung(p, "Anh", new Vector2(-330, -45), new Vector2(330, 330));

        // The image entry chosen by td.monDung is looked up only while assembling or finished.
        // Before that, nguon stays null, so the finished text branch below cannot run.
        NhiemVu9DuLieu.Anh nguon = dangGhep || xong ? NhiemVu9DuLieu.LayAnh(td.monDung) : null;
        // The texture loads only when the quest is done. While assembling, nguon may be set but
        // hinh stays null, so the "?" placeholder is still drawn.
        Texture2D hinh = xong && nguon != null ? NhiemVu9DuLieu.Tai(td.monDung) : null;
        if (hinh != null)
        {
            GameObject go = new GameObject("Hinh", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(khung, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(310f, 310f);
            go.GetComponent<RawImage>().texture = hinh;
        }
        else
        {
            GiaoDienChung.Chu(khung, "Hoi", "?", Vector2.zero, new Vector2(300, 300), 120f, TcUi.MO, TextAlignmentOptions.Center, true);
        }

        // The unfinished text derives its numbers from config. With soCotNv9 = 4 and giayGhepNv9 =
        // 150 it reads 16 pieces, 2 minutes and 30 seconds.
        string ghi = xong && nguon != null
            ? L.F("Mặt sau ghi: \"{0}\"", L.T(nguon.tieuDe)) + "\n\n" + L.T(nguon.ke)
            : L.F("Tấm ảnh rách thành {0} mảnh. Ghép xong trong {1} phút {2} giây, quá giờ keo khô là mảnh lại bung ra, phải ghép lại.", cau.soCotNv9 * cau.soCotNv9, cau.giayGhepNv9 / 60, cau.giayGhepNv9 % 60);
        TextMeshProUGUI giuaGhe = GiaoDienChung.Chu(p, "Ghi", ghi, new Vector2(195, 20), new Vector2(640, 200), 23f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        // Auto sizing between 15 and 23 pt lets the longer back-of-photo story fit the fixed
        // 640x200 box.
        giuaGhe.enableAutoSizing = true;
        giuaGhe.fontSizeMin = 15f;
        giuaGhe.fontSizeMax = 23f;
        GiaoDienChung.Chu(p, "Meo", L.T("Kéo mảnh vào khung; đặt gần đúng chỗ thì mảnh tự hít vào và khoá lại. Nhìn kỹ mép mảnh: màu trời, mái nhà, chân người..."), new Vector2(195, -150), new Vector2(640, 80), 20f, TcUi.MO, TextAlignmentOptions.TopLeft, false);

        // The view button exists only after completion, and its click opens MoXemAnh9.
        if (xong)
        {
            TextMeshProUGUI cuXem;
            GiaoDienChung.NutVang(p, "XemAnh", L.T("Xem ảnh"), new Vector2(330, -312), new Vector2(380, 66), 26f, out cuXem).onClick.AddListener(MoXemAnh9);
        }
    }

    /// <summary>
    /// Draws the lucky-scarf panel. It shows your own scarf status, whether you ever received one,
    /// and the list of possible coin rewards from config.
    /// </summary>
    void VeChiTiet10(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool daTrao = TinhTrang(10) == NpcQuestIcon.DA_XONG;
        GiaoDienChung.Chu(p, "Ten", L.T("Chiếc Khăn Truyền Tay"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu10(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        RectTransform khan = GiaoDienChung.Khung(p, "Khan", new Vector2(0, 75), new Vector2(1040, 190));
        GiaoDienChung.Chu(khan, "Nhan", L.T("Khăn của bạn"), new Vector2(-330, 64), new Vector2(340, 40), 24f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // This line makes a four-way choice. If the scarf was given and the recipient is known, it
        // shows the name and coins. If it was given with no name, it shows a generic line. On
        // quest 10 step 1, it says the scarf is in hand. In every other case, it says where to get
        // the scarf.
        string tinhTrang = daTrao && !string.IsNullOrEmpty(td.khanTraoCho)
            ? L.F("Đã trao cho {0}. Người ấy nhận được {1} xu may mắn.", td.khanTraoCho, td.khanTraoXu.ToString("N0"))
            : (daTrao ? L.T("Đã trao khăn.") : (td.nv == 10 && td.buoc == 1 ? L.F("Đang cầm {0}. Hãy trao cho một người chơi chưa từng nhận khăn.", L.T("Chiếc Khăn Len May Mắn")) : L.T("Nhận khăn ở Bà Tuyết Mùa Đông (Thành Phố).")));
        // The text turns green once the scarf has been handed over, and uses the normal colour
        // otherwise.
        TextMeshProUGUI cuDaTrao = GiaoDienChung.Chu(khan, "Trao", tinhTrang, new Vector2(0, 5), new Vector2(1000, 60), 23f, daTrao ? TcUi.XANH : GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        cuDaTrao.enableAutoSizing = true;
        cuDaTrao.fontSizeMin = 15f;
        cuDaTrao.fontSizeMax = 23f;

        // daNhanKhan is read without checking nv, so this line shows whatever quest you are on. A
        // missing giver name is shown as "?".
        string daNhan = td.daNhanKhan
            ? L.F("Bạn từng nhận khăn của {0} (+{1} xu). Mỗi người chỉ nhận một lần trong đời.", string.IsNullOrEmpty(td.khanTu) ? "?" : td.khanTu, td.khanXu.ToString("N0"))
            : L.T("Bạn chưa từng nhận khăn. Biết đâu sắp có người lạ tốt bụng trao cho bạn!");
        GiaoDienChung.Chu(khan, "DaNhan", daNhan, new Vector2(0, -60), new Vector2(1000, 40), 21f, td.daNhanKhan ? TcUi.XANH : TcUi.MO, TextAlignmentOptions.Left, false);

        NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
        StringBuilder mucXu = new StringBuilder();
        // A null reward array leaves the builder empty, so only the "xu" label is shown.
        if (cau.mucXuKhanNv10 != null)
        {
            for (int i = 0; i < cau.mucXuKhanNv10.Length; i++)
            {
                // The separator goes before every item except the first. For example, {100, 1000,
                // 10000} becomes "100  ·  1,000  ·  10,000", with group separators from the
                // current culture's N0 format.
                if (i > 0) mucXu.Append("  ·  ");
                mucXu.Append(cau.mucXuKhanNv10[i].ToString("N0"));
            }
        }

        RectTransform qua = GiaoDienChung.Khung(p, "Qua", new Vector2(0, -140), new Vector2(1040, 200));
        GiaoDienChung.Chu(qua, "Nhan", L.T("Người nhận khăn được ngẫu nhiên"), new Vector2(0, 64), new Vector2(1000, 40), 24f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(qua, "Muc", mucXu.ToString() + "  " + L.T("xu"), new Vector2(0, 16), new Vector2(1000, 40), 25f, GiaoDienChung.VANG, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(qua, "Meo", L.T("Số càng to càng hiếm. Ai trúng mức cao nhất thì cả server thấy trên kênh thế giới. Nút \"Trao khăn\" chỉ hiện dưới chân người chưa từng nhận khăn."), new Vector2(0, -45), new Vector2(1000, 70), 20f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
    }

    /// <summary>
    /// Draws one row per rock-paper-scissors master. Each row is marked as beaten, now fighting, or
    /// not yet reached.
    /// </summary>
    void VeChiTiet11(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(11) == NpcQuestIcon.DA_XONG;
        bool dangDau = td.nv == 11 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Năm Cao Thủ Kéo Búa Bao"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu11(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        // Rows step down 66 px from y = 135, so row i sits at 135 - 66i.
        for (int i = 0; i < NhiemVu11DuLieu.CAO_THU.Length; i++)
        {
            NhiemVu11DuLieu.CaoThu cao = NhiemVu11DuLieu.CAO_THU[i];
            // td.kbbNguoi counts the masters already beaten. With kbbNguoi = 2 at step 1, rows 0
            // and 1 read beaten, row 2 reads fighting, and the rest read not yet reached.
            // Finishing the quest marks every row beaten.
            bool haDuoc = xong || (td.nv == 11 && td.buoc != 0 && i < td.kbbNguoi);
            bool dangGap = dangDau && i == td.kbbNguoi;

            RectTransform the = GiaoDienChung.Khung(p, "CaoThu" + i, new Vector2(0, 135 - i * 66), new Vector2(1040, 58));
            GiaoDienChung.Chu(the, "So", (i + 1).ToString(), new Vector2(-480, 0), new Vector2(50, 50), 28f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            GiaoDienChung.Chu(the, "Ten", L.T(cao.ten), new Vector2(-180, 0), new Vector2(520, 50), 25f, haDuoc ? TcUi.MO : GiaoDienChung.KEM, TextAlignmentOptions.Left, true);
            // The status colour is green for beaten, title colour for the current opponent, and
            // ruby for those still ahead.
            GiaoDienChung.Chu(the, "TT", haDuoc ? L.T("Đã hạ") : (dangGap ? L.T("Đang đấu") : L.T("Chưa tới lượt")), new Vector2(390, 0), new Vector2(240, 50), 22f, haDuoc ? TcUi.XANH : (dangGap ? GiaoDienChung.TD : TcUi.RUBY), TextAlignmentOptions.Right, false);
        }

        GiaoDienChung.Chu(p, "GoiY", "\"" + L.T("Cái tay nào cũng có thói quen của nó...") + "\"", new Vector2(0, -215), new Vector2(1040, 40), 23f, TcUi.MO, TextAlignmentOptions.Center, false).fontStyle = FontStyles.Italic;
        // The number of straight wins needed comes from config soThangLienNv11.
        GiaoDienChung.Chu(p, "Meo", L.F("Thắng liền {0} ván mới hạ được một người, hoà hay thua là đếm lại. Cả năm người đều ở Thành Phố.", NhiemVuChinhConfig.Lay().soThangLienNv11), new Vector2(0, -275), new Vector2(1040, 40), 20f, TcUi.MO, TextAlignmentOptions.Center, false);
    }

    /// <summary>
    /// Counts how many suspects have their code in td.nghe. A suspect listed twice in NGHI_PHAM
    /// would be counted twice.
    /// </summary>
    private static int SoDaHoiNv13(NvChinhTienDo td)
    {
        int so = 0;
        foreach (NhiemVu13DuLieu.NghiPham gm in NhiemVu13DuLieu.NGHI_PHAM) if (td.nghe.Contains(gm.ma)) so++;
        return so;
    }

    /// <summary>
    /// Draws the dowsing-rod panel. It shows charges left, the latest probe readings and, for
    /// admins, the jar position.
    /// </summary>
    void VeChiTiet12(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(12) == NpcQuestIcon.DA_XONG;
        bool dangDo = td.nv == 12 && td.buoc == 1;
        NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
        GiaoDienChung.Chu(p, "Ten", L.T("Que Dò Của Thợ Đào"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu12(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        RectTransform que = GiaoDienChung.Khung(p, "Que", new Vector2(-270, 30), new Vector2(500, 280));
        GiaoDienChung.Chu(que, "Nhan", L.T("Que dò"), new Vector2(0, 105), new Vector2(460, 40), 26f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        // The status text is chosen as follows. Done says it hangs on the wall. Step 2 says the
        // jar was dug up. Step 1 shows charges left out of soLuotDoNv12, with a negative count
        // clamped to 0. In every other case it says not accepted.
        string luotChu = xong ? L.T("Đã treo lên tường") : (td.nv == 12 && td.buoc == 2 ? L.F("Đã đào được {0}!", L.T("Hũ Bạc Của Thợ Đào")) : (dangDo ? L.F("Còn {0}/{1} lượt", Mathf.Max(0, td.luotDo), cau.soLuotDoNv12) : L.T("Chưa nhận")));
        // The count turns ruby only while probing with no charges left.
        GiaoDienChung.Chu(que, "Luot", luotChu, new Vector2(0, 45), new Vector2(460, 50), 30f, dangDo && td.luotDo <= 0 ? TcUi.RUBY : GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
        TextMeshProUGUI cuGhi = GiaoDienChung.Chu(que, "Ghi", L.F("Dò hay đào hụt đều tốn 1 lượt. Hết lượt thì về Thợ Đào sạc lại, hũ vẫn nằm chỗ cũ. Đứng cách hũ trong khoảng {0} ô bấm \"Đào\" là trúng.", cau.banKinhDaoNv12.ToString("0.#")), new Vector2(0, -60), new Vector2(460, 140), 20f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        cuGhi.enableAutoSizing = true;
        cuGhi.fontSizeMin = 14f;
        cuGhi.fontSizeMax = 20f;

        RectTransform lichSu = GiaoDienChung.Khung(p, "LichSu", new Vector2(270, 30), new Vector2(500, 280));
        GiaoDienChung.Chu(lichSu, "Nhan", L.T("Các lần dò gần nhất"), new Vector2(0, 105), new Vector2(460, 40), 24f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        StringBuilder ds = new StringBuilder();
        // doLs holds three values per probe, and only the third, the remaining steps, is read
        // here. For example, 12 entries mean 4 probes. It is ignored unless the player is on quest
        // 12.
        int daDo = td.nv == 12 ? td.doLs.Count / 3 : 0;
        // The loop walks from the newest probe back to the oldest and stops after 6 rows. With 4
        // probes it lists Cọc 4, 3, 2, 1.
        for (int i = daDo - 1, hien = 0; i >= 0 && hien < 6; i--, hien++)
            ds.Append(L.F("Cọc {0}: còn {1} bước", i + 1, td.doLs[i * 3 + 2])).Append('\n');
        GiaoDienChung.Chu(lichSu, "DS", daDo > 0 ? ds.ToString() : L.T("Chưa dò lần nào."), new Vector2(0, -25), new Vector2(460, 200), 22f, GiaoDienChung.KEM, TextAlignmentOptions.Top, false);

        GiaoDienChung.Chu(p, "Meo", L.T("Que chỉ báo khoảng cách, không báo hướng. Chỗ nào đã dò có cọc ghi số trên Đồng Đất (chỉ bạn thấy). Ngày xưa thầy của Thợ Đào dò ba chỗ là đoán ra."), new Vector2(0, -200), new Vector2(1040, 70), 20f, TcUi.MO, TextAlignmentOptions.TopLeft, false);

        // The admin answer needs quest 12 with a placed jar (coHu). Coordinates print with one
        // decimal place.
        if (goi.laAdmin && td.nv == 12 && td.coHu)
        {
            GiaoDienChung.Chu(p, "DapAn", string.Format("[Admin] Hũ ở ({0:F1}, {1:F1})", td.huX, td.huY), new Vector2(0, -265), new Vector2(1040, 30), 18f, TcUi.RUBY, TextAlignmentOptions.Left, false);
        }
    }

    /// <summary>
    /// The checks run in a fixed order: completion first, then locked when nv is below 12, then by
    /// step. The default branch covers step 1 and any other step, and picks its text by whether
    /// charges remain.
    /// </summary>
    private static string MucTieu12(NvChinhTienDo td)
    {
        if (TinhTrang(12) == NpcQuestIcon.DA_XONG) return L.T("Hũ bạc đã về tay Thợ Đào!");
        if (td.nv < 12) return L.T("Xong nhiệm vụ 11 để mở.");
        switch (td.buoc)
        {
            case 0: return L.T("Đến gặp THỢ ĐÀO ở Nhà Tù, ông có chuyện cũ muốn nhờ.");
            case 2: return L.F("Đào được {0}! Mang về cho THỢ ĐÀO ở Nhà Tù.", L.T("Hũ Bạc Của Thợ Đào"));
            default: return td.luotDo > 0 ? L.T("Tới ĐỒNG ĐẤT, bấm \"Dò\" dưới chân để biết còn bao nhiêu bước tới hũ bạc. Đoán ra chỗ rồi bấm \"Đào\".") : L.T("Que hết pin rồi! Về THỢ ĐÀO ở Nhà Tù sạc lại.");
        }
    }

    /// <summary>
    /// Draws the twelve-suspect questioning panel inside a scroll view. Each row shows the
    /// suspect's recorded answer, or marks the exposed impostor.
    /// </summary>
    void VeChiTiet13(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(13) == NpcQuestIcon.DA_XONG;
        bool tra = td.nv == 13 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Bóng Sương Đội Lốt"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu13(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        RectTransform ds = TcUi.Cuon(GiaoDienChung.Khung(p, "DanhSach", new Vector2(0, -60), new Vector2(1040, 470)), "Cuon", Vector2.zero, new Vector2(1020, 450), 4f, out ScrollRect _);
        for (int i = 0; i < NhiemVu13DuLieu.NGHI_PHAM.Length; i++)
        {
            NhiemVu13DuLieu.NghiPham gm = NhiemVu13DuLieu.NGHI_PHAM[i];
            // Answers count as heard only during step 1 of quest 13.
            bool daHoi = tra && td.nghe.Contains(gm.ma);
            // The answer line index comes from td.gmCau[i], read only when i is inside that list.
            // Otherwise loi stays null and no quote is shown.
            string loi = daHoi && i < td.gmCau.Count ? NhiemVu13DuLieu.Cau(i, td.gmCau[i]) : null;
            // This flags row gmGia when on quest 13 with a non-zero step other than 1. That row
            // then gets the ruby impostor message in place of an answer.
            bool banDanhSai = !tra && td.nv == 13 && td.gmGia == i && td.buoc != 0;

            RectTransform dong = TcUi.Hang(ds, "Nguoi" + i, 52, 8, TextAnchor.MiddleLeft);
            TcUi.ChuHang(dong, L.T(gm.ten), 22f, banDanhSai ? TcUi.RUBY : (daHoi ? GiaoDienChung.TD : GiaoDienChung.KEM), 260, 0, TextAlignmentOptions.Left, true);
            // The row text has a fixed priority: the impostor message first, then the quoted
            // answer, then "not asked yet" during questioning, and otherwise an empty string.
            string cuTraLoi = banDanhSai
                ? L.T("Bóng sương đã đội lốt người này (đã bị đuổi)")
                : (loi != null ? "\"" + L.T(loi) + "\"" : (tra ? L.T("Chưa hỏi chuyện") : ""));
            TextMeshProUGUI tl = TcUi.ChuHang(dong, cuTraLoi, 20f, loi != null ? GiaoDienChung.KEM : (banDanhSai ? TcUi.RUBY : TcUi.MO), -1, 1, TextAlignmentOptions.Left, false);
            tl.enableAutoSizing = true;
            tl.fontSizeMin = 13f;
            tl.fontSizeMax = 20f;
            if (loi != null) tl.fontStyle = FontStyles.Italic;
        }

        // Before completion, the wrong-accusation count is shown only on quest 13. On any other
        // quest it shows 0, so a leftover gmLanSai is not displayed.
        string meo = xong
            ? L.F("Đã đuổi được bóng sương (vạch nhầm {0} lần).", td.gmLanSai)
            : L.F("Người thật luôn kể đúng về công việc của mình, bóng sương lỡ miệng nói sai một chi tiết. Vạch nhầm thì phải hỏi lại cả 12 người · đã vạch nhầm {0} lần.", td.nv == 13 ? td.gmLanSai : 0);
        TextMeshProUGUI cuMeo = GiaoDienChung.Chu(p, "Meo", meo, new Vector2(0, -320), new Vector2(1040, 50), 19f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        cuMeo.enableAutoSizing = true;
        cuMeo.fontSizeMin = 13f;
        cuMeo.fontSizeMax = 19f;

        // gmGia is range-checked before indexing NGHI_PHAM, because a negative or too-large value
        // would throw.
        if (goi.laAdmin && tra && td.gmGia >= 0 && td.gmGia < NhiemVu13DuLieu.NGHI_PHAM.Length)
            GiaoDienChung.Chu(p, "DapAn", "[Admin] " + NhiemVu13DuLieu.NGHI_PHAM[td.gmGia].ten, new Vector2(330, 320), new Vector2(380, 40), 18f, TcUi.RUBY, TextAlignmentOptions.Right, false);
    }

    /// <summary>
    /// Draws one card per forging stage with its hammer-strike count. SO_NHAT is indexed in
    /// parallel with CONG_DOAN, so it must be at least as long.
    /// </summary>
    void VeChiTiet14(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(14) == NpcQuestIcon.DA_XONG;
        NhiemVuChinhConfig cau = NhiemVuChinhConfig.Lay();
        GiaoDienChung.Chu(p, "Ten", L.T("Nhịp Búa Thợ Rèn"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu14(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        for (int i = 0; i < NhiemVu14DuLieu.CONG_DOAN.Length; i++)
        {
            // Cards are spaced 345 px apart starting at x = -345, so the first three sit at -345,
            // 0 and 345.
            RectTransform tam = GiaoDienChung.Khung(p, "CD" + i, new Vector2(-345 + i * 345, 50), new Vector2(320, 200));
            GiaoDienChung.Chu(tam, "So", (i + 1).ToString(), new Vector2(0, 55), new Vector2(300, 60), 46f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
            GiaoDienChung.Chu(tam, "Ten", L.T(NhiemVu14DuLieu.CONG_DOAN[i]), new Vector2(0, -5), new Vector2(300, 44), 28f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
            // Strike counts turn green once the quest is done.
            GiaoDienChung.Chu(tam, "Nhat", L.F("{0} nhát búa", NhiemVu14DuLieu.SO_NHAT[i]), new Vector2(0, -55), new Vector2(300, 40), 22f, xong ? TcUi.XANH : GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        }

        // The cooling time comes from giayNguoiNv14, rounded to whole seconds. For example, 12.6
        // shows as 13.
        TextMeshProUGUI meo = GiaoDienChung.Chu(p, "Meo", L.F("Thợ Rèn gõ mẫu trước, bạn gõ lại đúng nhịp nhanh chậm. Thanh sắt nguội sau {0} giây, nguội rồi phải nung lại (nhịp mới). Nghe mẫu bao nhiêu lần cũng được, nhưng sắt vẫn nguội dần. Bật tiếng hiệu ứng trong Cài đặt để nghe tiếng búa.", Mathf.RoundToInt(cau.giayNguoiNv14)), new Vector2(0, -170), new Vector2(1040, 120), 21f, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        meo.enableAutoSizing = true;
        meo.fontSizeMin = 14f;
        meo.fontSizeMax = 21f;
    }

    /// <summary>
    /// Draws the barter-chain panel. It shows the item in hand and, while trading, a row for each
    /// person whose trade data is recorded.
    /// </summary>
    void VeChiTiet15(RectTransform p)
    {
        NvChinhTienDo td = TD;
        bool xong = TinhTrang(15) == NpcQuestIcon.DA_XONG;
        bool dangGiu = td.nv == 15 && td.buoc == 1;
        GiaoDienChung.Chu(p, "Ten", L.T("Từ Kẹp Tóc Tới Con Bò"), new Vector2(0, 320), new Vector2(1040, 50), 34f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(p, "MucTieu", new Vector2(0, 235), new Vector2(1040, 100)), "Chu", MucTieu15(td), Vector2.zero, new Vector2(1000, 90), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        // The item name comes from td.dcCam on any non-zero step of quest 15.
        string hienTai = xong ? L.T("Đã dắt Con Bò Sữa về cho Ông Lão") : (td.nv == 15 && td.buoc != 0 ? L.T(NhiemVu15DuLieu.TenDo(td.dcCam)) : L.T("Chưa nhận"));
        GiaoDienChung.Chu(p, "NhanCam", L.T("Đang cầm:"), new Vector2(-380, 150), new Vector2(260, 44), 24f, GiaoDienChung.KEM, TextAlignmentOptions.Right, false);
        GiaoDienChung.Chu(p, "Cam", hienTai, new Vector2(130, 150), new Vector2(740, 44), 30f, GiaoDienChung.VANG, TextAlignmentOptions.Left, true);

        RectTransform ds = GiaoDienChung.Khung(p, "DanhSach", new Vector2(0, -95), new Vector2(1040, 420));

        RectTransform ngoai = TcUi.Cuon(ds, "Cuon", Vector2.zero, new Vector2(1020, 400), 4f, out ScrollRect _);
        int hien = 0;
        // dangGiu is part of the loop condition, so no rows are built unless the player is on step
        // 1.
        for (int i = 0; dangGiu && i < NhiemVu15DuLieu.NGUOI.Length; i++)
        {
            NhiemVu15DuLieu.Nguoi n = NhiemVu15DuLieu.NGUOI[i];
            // dcNpc stores one pair per person: what they have at i*2 and what they want at i*2+1.
            // A missing pair, or a stored -1, leaves the person out of the list.
            int tr = i * 2 + 1 < td.dcNpc.Count ? td.dcNpc[i * 2] : -1;
            if (tr == -1) continue;
            int mucTieu = td.dcNpc[i * 2 + 1];
            // hien counts the rows drawn so the empty placeholder below can be chosen.
            hien++;

            RectTransform dong = TcUi.Hang(ngoai, "Nguoi" + i, 46, 8, TextAnchor.MiddleLeft);
            TcUi.ChuHang(dong, L.T(n.ten), 22f, GiaoDienChung.TD, 250, 0, TextAlignmentOptions.Left, true);
            TcUi.ChuHang(dong, L.T(TenMap.Hien(n.scene)), 19f, TcUi.MO, 150, 0, TextAlignmentOptions.Left, false);
            string bo = tr < 0 ? L.T("Chưa hỏi chuyện") : L.F("có {0}  ·  thèm {1}", L.T(NhiemVu15DuLieu.TenDo(tr)), L.T(NhiemVu15DuLieu.TenDo(mucTieu)));
            // A row turns green when that person wants exactly the item currently held.
            TextMeshProUGUI cuBo = TcUi.ChuHang(dong, bo, 20f, tr < 0 ? TcUi.RUBY : (mucTieu == td.dcCam ? TcUi.XANH : GiaoDienChung.KEM), -1, 1, TextAlignmentOptions.Left, false);
            cuBo.enableAutoSizing = true;
            cuBo.fontSizeMin = 13f;
            cuBo.fontSizeMax = 20f;
        }

        // The placeholder appears whenever no rows were drawn, which covers not started, finished
        // and empty data. When finished it reports td.dcLanDoi trades.
        if (hien == 0)
        {
            GiaoDienChung.Chu(ds, "Trong", xong ? L.F("Đổi {0} lần mới tới được con bò.", td.dcLanDoi) : L.T("Nhận lời Ông Lão rồi đi hỏi chuyện mọi người."), Vector2.zero, new Vector2(1000, 60), 24f, TcUi.MO, TextAlignmentOptions.Center, false);
        }

        GiaoDienChung.Chu(p, "Meo", L.T("Dòng xanh = người thèm đúng món bạn đang cầm. Đổi xong thì người ấy lại thèm món vừa đưa đi, nên đổi nhầm cứ quay lại đổi ngược."), new Vector2(0, -330), new Vector2(1040, 40), 19f, TcUi.MO, TextAlignmentOptions.Left, false);
    }

}
