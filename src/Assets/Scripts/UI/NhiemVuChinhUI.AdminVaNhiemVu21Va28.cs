/*
 * Builds part of the main-quest dialog: admin buttons that send a quest command for a typed player
 * name, the dialog pages for quests 28 and 21, and the one-stroke talisman board for quest 28. The
 * talisman board is torn down and rebuilt by MoBangBua after every tap. ChamDiemBua checks each
 * tap against the quest's point and edge lists and appends it to buaNet. Once the path holds as
 * many strokes as there are edges, it sends the path through PlayerStats and sets choKetQua.
 * KhiCoKetQuaBua takes the verdict, clears that flag, and then either resets the puzzle and
 * reopens the dialog or clears the path for another try.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    private void NutAdminNv(RectTransform b, string ten, string chu, Vector2 tam, int viec, bool canXacNhan)
    {
        // The label auto-sizes between 13 and 21 because the same button later swaps to the
        // confirm prompt and back to chu.
        var b2 = GiaoDienChung.NutVang(b, ten, chu, tam, new Vector2(280, 64), 21f, out var nhanNut);
        nhanNut.enableAutoSizing = true; nhanNut.fontSizeMin = 13; nhanNut.fontSizeMax = 21;
        b2.onClick.AddListener(() =>
        {
            if (PlayerStats.Instance == null || oTenAdminNv == null) return;
            // adminNvXacNhan and adminNvXacNhanLuc are shared by every admin button. A second
            // press only runs the action if it matches the same viec within 3 unscaled seconds.
            // Pressing another confirm button re-arms the prompt for that action instead.
            if (canXacNhan)
            {
                // Bấm lần đầu chỉ đổi chữ; bấm lại trong 3 giây mới thực hiện.
                if (adminNvXacNhan != viec || Time.unscaledTime - adminNvXacNhanLuc > 3f)
                {
                    adminNvXacNhan = viec;
                    adminNvXacNhanLuc = Time.unscaledTime;
                    nhanNut.text = L.T("Bấm lần nữa");
                    return;
                }
            }
            adminNvXacNhan = -1; nhanNut.text = chu;
            // The typed name is copied into tenAdminNv before sending, so it stays available after
            // the input is destroyed.
            tenAdminNv = oTenAdminNv.text ?? "";
            int so = 0;
            // Only action 3 needs a number. Every other action sends so = 0. An empty or
            // non-numeric box shows a warning and sends nothing.
            if (viec == 3)
            {
                if (oSoAdminNv == null || !int.TryParse(oSoAdminNv.text, out so)) { GameNotice.Show(L.T("Gõ số nhiệm vụ cần đưa về."), GameNotice.Kind.Warn); return; }
            }
            PlayerStats.Instance.CmdNvAdminNguoi(tenAdminNv, viec, so);
        });
    }
    private void DongBangAdminNv()
    {
        if (bangAdminNv != null) Destroy(bangAdminNv);
        // oTenAdminNv and oSoAdminNv are nulled with the panel, so a leftover button click returns
        // at the null check. The pending confirmation is cancelled as well.
        bangAdminNv = null; oTenAdminNv = null; oSoAdminNv = null; adminNvXacNhan = -1;
    }

    private void VeThayBoi28(NvChinhTienDo td)
    {
        // Outside quest 28, the step is forced to 3 so the default branch shows the finished or
        // thank-you text.
        int buoc = (td.nv == NhiemVu28DuLieu.NHIEM_VU) ? td.buoc : 3;
        switch (buoc)
        {
            case NhiemVu28DuLieu.BUOC_MOI:
                TrangNhieu(NhiemVu28DuLieu.LOI_GIAO, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case NhiemVu28DuLieu.BUOC_VE_BUA:
                TrangChu(L.T("Giấy bùa với bút mực đây. Chạm một chấm để đặt bút, rồi chạm lần lượt các chấm kề nhau để kéo nét."));
                NutDuoi(L.T("Vẽ bùa"), MoBangBua);
                break;
            default:
                // vuaXongNv28 is set by KhiCoKetQuaBua on a correct drawing. It is cleared when
                // the closing lines are acknowledged, so later visits get the short line instead.
                if (vuaXongNv28) TrangNhieu(NhiemVu28DuLieu.LOI_KET, L.T("Cảm ơn thầy!"), () => { vuaXongNv28 = false; DongHoiThoai(); });
                else { TrangChu(L.T("Lá bùa cháu vẽ vẫn treo đầu chợ, gió thổi mấy cũng không rách!")); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }

    // ----- bảng vẽ bùa một nét -----
    private static Image DuongThang(Transform cha, string ten, Vector2 a, Vector2 b, float day, Color mau)
    {
        Vector2 d = b - a;
        // The image is centred on the midpoint, and its width is the segment length. For a=(0,0)
        // and b=(100,100), the width is about 141.4 and the rotation is 45°.
        Image im = GiaoDienChung.Anh(cha, ten, (a + b) / 2f, new Vector2(d.magnitude, day), null, mau);
        im.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        return im;
    }

    private void MoBangBua()
    {
        // The whole board is destroyed and rebuilt on each call. Every tap, undo and clear ends by
        // calling this again.
        DongHoiThoai(); DongBang(); DongBangBua();
        NvChinhTienDo td = TD;
        // It draws nothing unless the player is on the drawing step of quest 28 and the data
        // passes HopLe.
        if (td == null || td.nv != NhiemVu28DuLieu.NHIEM_VU || td.buoc != NhiemVu28DuLieu.BUOC_VE_BUA || !NhiemVu28DuLieu.HopLe(td.vnDiem, td.vnCanh)) return;
        string khoa = string.Join(",", td.vnDiem) + "|" + string.Join(",", td.vnCanh);
        // The key encodes the full point and edge lists. When the server sends a different puzzle,
        // the saved path and message are discarded.
        if (khoa != buaKhoa) { buaKhoa = khoa; buaNet.Clear(); buaKq = ""; }

        // vnDiem holds flat x,y pairs and vnCanh holds flat pairs of point indices, so the counts
        // are half the list lengths.
        int nd = td.vnDiem.Count / 2, nc = td.vnCanh.Count / 2;
        // Đếm mỗi đường chỉ đã được vẽ mấy lần.
        var daVe = new Dictionary<int, int>();
        for (int i = 1; i < buaNet.Count; i++)
        {
            int k = NhiemVu28DuLieu.Khoa(buaNet[i - 1], buaNet[i]);
            daVe[k] = daVe.TryGetValue(k, out int cu) ? cu + 1 : 1;
        }

        RectTransform vt = GiaoDienChung.DungBang(transform, "BangVeBua", L.T("Bùa Một Nét"), new Vector2(1400, 980), THU_TU_SO, DongBangBua, out bangBua);
        int da = Mathf.Max(0, buaNet.Count - 1);
        GiaoDienChung.Chu(vt, "Dem", L.F("Đã vẽ {0}/{1} nét", da, nc), new Vector2(-400, 410), new Vector2(520, 44), 26f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        TextMeshProUGUI hd = GiaoDienChung.Chu(vt, "HuongDan", L.T("Chạm một chấm để đặt bút, rồi chạm chấm kề có đường chỉ nối tới để kéo nét. Mỗi đường chỉ vẽ đúng một lần."), new Vector2(0, 360), new Vector2(1300, 44), 20f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        hd.enableAutoSizing = true; hd.fontSizeMin = 13; hd.fontSizeMax = 20;

        Vector2 tamGiay = new Vector2(0, 20);
        GiaoDienChung.Anh(vt, "Giay", tamGiay, new Vector2(1180, 650), null, new Color(0.96f, 0.88f, 0.62f, 1f));
        GiaoDienChung.Anh(vt, "VienGiay", tamGiay, new Vector2(1150, 620), null, new Color(0.86f, 0.30f, 0.20f, 0.18f));

        // Giãn tọa độ lưới ra vừa khổ giấy.
        int min0 = int.MaxValue, max0 = int.MinValue, min1 = int.MaxValue, max1 = int.MinValue;
        for (int i = 0; i < nd; i++)
        {
            int x = td.vnDiem[i * 2], y = td.vnDiem[i * 2 + 1];
            min0 = Mathf.Min(min0, x); max0 = Mathf.Max(max0, x); min1 = Mathf.Min(min1, y); max1 = Mathf.Max(max1, y);
        }
        // The scale fits the grid's bounding box into 1000×520, capped at 220 per unit. Max(1, …)
        // avoids dividing by zero for a flat grid. For x spanning 0–4 and y spanning 0–2, the
        // candidates are 250 and 260, so the cap of 220 applies.
        float buoc = Mathf.Min(220f, Mathf.Min(1000f / Mathf.Max(1, max0 - min0), 520f / Mathf.Max(1, max1 - min1)));
        Vector2 toa(int k)
        {
            // The box centre lands on tamGiay, and y is negated so larger grid y is drawn lower.
            return tamGiay + new Vector2((td.vnDiem[k * 2] - (min0 + max0) / 2f) * buoc, ((min1 + max1) / 2f - td.vnDiem[k * 2 + 1]) * buoc);
        }

        // When several edges share a key, only as many of them as were traversed are highlighted.
        // The copy is consumed one use per edge.
        var con = new Dictionary<int, int>(daVe);      // bản tính màu canh: cùng khoá có thể có vài đường
        for (int c = 0; c < nc; c++)
        {
            int a = td.vnCanh[c * 2], b = td.vnCanh[c * 2 + 1];
            int k = NhiemVu28DuLieu.Khoa(a, b);
            bool lan = con.TryGetValue(k, out int n) && n > 0; if (lan) con[k] = n - 1;
            DuongThang(vt, "Canh" + c, toa(a), toa(b), lan ? 14f : 6f,
                lan ? new Color(0.80f, 0.10f, 0.08f, 1f) : new Color(0.45f, 0.33f, 0.22f, 0.55f));
        }
        int cuoi = buaNet.Count > 0 ? buaNet[buaNet.Count - 1] : -1;
        for (int i = 0; i < nd; i++)
        {
            // ii is a per-iteration copy. The for variable is shared by every lambda and would
            // hold nd by the time of any click.
            int ii = i;
            bool dangOBut = i == cuoi, dauNet = buaNet.Count > 0 && i == buaNet[0];
            float nk = dangOBut ? 60f : 44f;
            if (dangOBut) GiaoDienChung.Anh(vt, "Vong" + i, toa(i), new Vector2(84, 84), HinhTron(), new Color(1f, 0.82f, 0.25f, 0.55f));
            // Mỗi chấm là một nút bấm.
            Image ch = GiaoDienChung.Anh(vt, "Diem" + i, toa(i), new Vector2(nk, nk), HinhTron(),
                dangOBut ? new Color(0.85f, 0.12f, 0.08f, 1f) : dauNet ? new Color(0.55f, 0.15f, 0.10f, 1f) : new Color(0.32f, 0.22f, 0.15f, 1f));
            ch.raycastTarget = true;
            ch.gameObject.AddComponent<Button>().onClick.AddListener(() => ChamDiemBua(ii));
        }

        TextMeshProUGUI nhan;
        Button lui = GiaoDienChung.NutVang(vt, "Lui", L.T("Lùi 1 nét"), new Vector2(-250, -420), new Vector2(300, 64), 24f, out nhan);
        // Undo is disabled while waiting for the server, and the handler repeats the check.
        lui.interactable = buaNet.Count > 0 && !choKetQua;
        lui.onClick.AddListener(() => { if (buaNet.Count > 0 && !choKetQua) { buaNet.RemoveAt(buaNet.Count - 1); buaKq = ""; MoBangBua(); } });
        Button xoa = GiaoDienChung.NutVang(vt, "Xoa", L.T("Xoá vẽ lại"), new Vector2(250, -420), new Vector2(300, 64), 24f, out nhan);
        xoa.onClick.AddListener(() => { buaNet.Clear(); buaKq = ""; MoBangBua(); });
        GiaoDienChung.Chu(vt, "Kq", buaKq, new Vector2(0, -345), new Vector2(1300, 40), 23f, TcUi.RUBY, TextAlignmentOptions.Center, true);
    }

    private void ChamDiemBua(int i)
    {
        NvChinhTienDo td = TD;
        if (td == null || choKetQua) return;
        int nc = td.vnCanh.Count / 2;

        // The first tap only places the pen, without needing an edge.
        if (buaNet.Count == 0) { buaNet.Add(i); buaKq = ""; HopNhac.ChoiNot(4); MoBangBua(); return; }
        int cu = buaNet[buaNet.Count - 1];
        // Tapping the pen's own point is ignored without a message.
        if (i == cu) return;

        int k = NhiemVu28DuLieu.Khoa(cu, i);
        // co counts the edges between the two points, and da counts how often the path already
        // used that pair. A pair joined by two edges can be drawn twice.
        int co = 0, da = 0;
        for (int c = 0; c < nc; c++) if (NhiemVu28DuLieu.Khoa(td.vnCanh[c * 2], td.vnCanh[c * 2 + 1]) == k) co++;
        for (int j = 1; j < buaNet.Count; j++) if (NhiemVu28DuLieu.Khoa(buaNet[j - 1], buaNet[j]) == k) da++;
        if (co == 0) { buaKq = L.T("Hai chấm này không có đường chỉ nối thẳng với nhau."); HopNhac.ChoiNot(0); MoBangBua(); return; }
        if (da >= co) { buaKq = L.T("Đường này vẽ rồi, không được tô lại!"); HopNhac.ChoiNot(0); MoBangBua(); return; }

        // The note cycles through 3, 4, 2 as the path grows.
        buaNet.Add(i); buaKq = ""; HopNhac.ChoiNot(2 + buaNet.Count % 3);
        // The path is complete when strokes (points minus one) reach the edge count. Taps are then
        // blocked by choKetQua until KhiCoKetQuaBua runs.
        if (buaNet.Count - 1 >= nc)
        {
            choKetQua = true; buaKq = "...";
            PlayerStats.Instance?.CmdNvVeBua(buaNet.ToArray());
            StartCoroutine(MoKhoaLenDay());
        }
        else
        {
            // Hậu kiểm: chấm vừa đặt còn đường nào chưa vẽ không, để người ta biết nét đường cùng.
            bool chac = false;
            // This looks for any edge touching the new point that still has unused traversals. If
            // there are none, the player is stuck and must undo or clear.
            for (int c = 0; c < nc && !chac; c++)
            {
                int a = td.vnCanh[c * 2], b = td.vnCanh[c * 2 + 1];
                if (a != i && b != i) continue;
                int kc = NhiemVu28DuLieu.Khoa(a, b), con = 0, dd = 0;
                for (int j = 0; j < nc; j++) if (NhiemVu28DuLieu.Khoa(td.vnCanh[j * 2], td.vnCanh[j * 2 + 1]) == kc) con++;
                for (int j = 1; j < buaNet.Count; j++) if (NhiemVu28DuLieu.Khoa(buaNet[j - 1], buaNet[j]) == kc) dd++;
                if (dd < con) chac = true;
            }
            if (!chac) { buaKq = L.T("Bí đường rồi! Lùi lại vài nét hoặc xoá vẽ lại."); HopNhac.ChoiLacTong(); }
        }
        MoBangBua();
    }
    private void DongBangBua()
    {
        if (bangBua != null) Destroy(bangBua);
        bangBua = null;
    }

    private void KhiCoKetQuaBua(bool dung)
    {
        choKetQua = false;
        if (dung)
        {
            // buaKhoa is cleared along with the path, so a later board starts from an empty state.
            DongBangBua(); buaKhoa = ""; buaNet.Clear(); buaKq = ""; vuaXongNv28 = true; trang = 0;
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 }, 0.12f); // hợp âm đẹp khi vẽ đúng bùa một nét
            MoHoiThoai("NPCLuckyWheelInteraction");
        }
        else { HopNhac.ChoiLacTong(); buaKq = L.T("Thầy lắc đầu: nét vẽ chưa đúng. Vẽ lại nhé!"); buaNet.Clear(); if (bangBua != null) MoBangBua(); }
    }

    /// <summary>
    /// This returns the whole seconds left, rounded up and never negative. With hetChoCan21 at 10.2
    /// and the clock at 7.5, it gives 3.
    /// </summary>
    private static int GiayChoCan21() { return Mathf.Max(0, Mathf.CeilToInt(hetChoCan21 - Time.realtimeSinceStartup)); }
    private void VeKho21(NvChinhTienDo td)
    {
        NhiemVuChinhConfig cfgNv = NhiemVuChinhConfig.Lay();
        int buoc = (td.nv == NhiemVu21DuLieu.NHIEM_VU) ? td.buoc : 3;
        switch (buoc)
        {
            case NhiemVu21DuLieu.BUOC_MOI:
                string[] loiGiao = new string[NhiemVu21DuLieu.LOI_GIAO.Length];
                // Every intro line is formatted with the configured number of allowed weighings.
                for (int i = 0; i < loiGiao.Length; i++) loiGiao[i] = L.F(NhiemVu21DuLieu.LOI_GIAO[i], cfgNv.soLanCanNv21);
                TrangNhieu(loiGiao, L.T("Nhận lời"), () => { PlayerStats.Instance?.CmdNvNhan(); DongHoiThoai(); });
                break;
            case NhiemVu21DuLieu.BUOC_CAN:
                int cho = GiayChoCan21();
                // While the restock timer runs, the scale cannot be opened. The inner break leaves
                // the switch.
                if (cho > 0) { TrangChu(L.F("Ta đang gom 12 bao mới về kho, cháu chờ thêm {0} giây nữa nhé.", cho)); NutDuoi(L.T("Đóng"), DongHoiThoai); break; }
                TrangChu(L.F("Cân để ngay cạnh ta đây. Nhớ: hai đĩa phải đặt số bao bằng nhau, và chỉ được cân {0} lần thôi.", cfgNv.soLanCanNv21)); NutDuoi(L.T("Ra cân bao"), MoBangCan);
                break;
            default:
                if (vuaXongNv21) TrangNhieu(NhiemVu21DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () => { vuaXongNv21 = false; DongHoiThoai(); });
                else { TrangChu(L.T("Từ hôm cháu giúp, bao nào nhập kho ta cũng cân cẩn thận. Kẻ gian chưa dám quay lại!")); NutDuoi(L.T("Đóng"), DongHoiThoai); }
                break;
        }
    }
}
