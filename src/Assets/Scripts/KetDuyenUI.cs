/*
 * Drives a self-contained pairing panel whose UI is built in code: a lazily created,
 * scene-persistent singleton builds the window on first open, then rebuilds the content area from
 * scratch on every redraw. The content comes from the local PlayerStats synced values plus the
 * last KdThongTin snapshot pushed in through NhanThongTin, so each open or tab switch also asks
 * the server for a fresh snapshot. Actions go out as PlayerStats Cmd calls, and several buttons
 * then close the panel. Ranking tabs are handed to the shared BangTalnetixDanhUI board:
 * MoBangDuyen requests the data and NhanBang fills the board when it arrives. Separate popups
 * handle making an offer and answering incoming requests, each destroying any earlier popup of the
 * same kind.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bảng Kết Duyên: tab Người Ấy / Ông Tơ / Bảng Duyên.
/// Bảng tự đứng một mình, dựng lúc mở lần đầu.
/// </summary>
public class KetDuyenUI : MonoBehaviour
{
    /// <summary>
    /// Sorting value passed to GiaoDienChung.DungBang for the main panel; the offer box and the
    /// question box pass 3071 and 3072.
    /// </summary>
    private const int THU_TU_VE = 3070;

    // -------------------------------------------- singleton

    private static KetDuyenUI may;

    /// <summary>
    /// Root object of the main panel, assigned by DungBang through its out parameter; null until
    /// Dung has run, which is how MoBang knows to build it.
    /// </summary>
    private GameObject bang;
    /// <summary>
    /// goc is the window body that holds the tab buttons; noiDung is the area that Xoa empties and
    /// the draw methods refill.
    /// </summary>
    private RectTransform goc, noiDung;
    /// <summary>
    /// 0 or 1 selects what VeLai draws; 2 is never stored, because ChonTab sends that index to the
    /// shared board.
    /// </summary>
    private int tab;

    /// <summary>
    /// Latest server snapshot; it stays null until NhanThongTin delivers one, and the draw code
    /// falls back to defaults (no wait, no pending request, empty status) while it is null.
    /// </summary>
    private KdThongTin tt;
    private GameObject hopNgo;
    private GameObject hopHoi;
    /// <summary>
    /// One reward line per milestone, read by index alongside KetDuyenConfig.MOC_NGAY, so it needs
    /// at least as many entries as that array.
    /// </summary>
    private static readonly String[] MO_THUONG = new string[]
    {
        "Sợi chỉ đỏ · nhẫn sau tên · khung chat hồng",
        "Tim bay quanh hai người",
        "Danh hiệu đôi · dịch chuyển tới người ấy",
        "Hào raldavex đôi · loa báo toàn server",
        "Chỉ tết Trăm Năm · danh hiệu Trăm Năm · khắc tên",
    };

    /// <summary>
    /// Creates the singleton on first use on its own GameObject marked DontDestroyOnLoad, so the
    /// panel and its cached data survive scene loads; every static entry point except Dong and
    /// NhanThongTin goes through here.
    /// </summary>
    private static KetDuyenUI May()
    {
        if (may == null)
        {
            GameObject vo = new GameObject("[KetDuyenUI]");
            UnityEngine.Object
            .DontDestroyOnLoad(vo);
            may = vo.AddComponent<KetDuyenUI>();
        }
        return may;
    }

    static PlayerStats Toi
    {
        get
        {
            return PlayerStats.Instance;
        }
    }

    // -------------------------------------------- cửa vào

    /// <summary>
    /// Mở thẳng tab Ông Tơ (mua nhẫn, đặt lễ, xem Thất Tịch).
    /// </summary>
    public static void MoOngTo()
    {
        May()
        .MoBang(1);
    }

    public static void Mo()
    {
        May()
        .MoBang(0);
    }

    public static void MoVoi(string ten)
    {
        // Acts only when a local player exists and a name is given.
        PlayerStats p = Toi;
        if (p == null || String.IsNullOrEmpty(ten))
        {
            return;
        }
        // A player who is already paired gets the main panel when the name is their partner, and a
        // notice naming the current partner for anyone else.
        if (p.KdCoNguoiAy)
        {
            if (p.kdNguoiAy.Value == ten)
            {
                Mo();
            }
            else
            GameNotice.Show(L.F(
            "Bạn đang gắn bó với {0} rồi.",
            p.kdNguoiAy.Value),
            GameNotice.Kind.Info);
            return;
        }
        // Not paired yet, so the offer box opens for the chosen player.
        May()
        .MoNgoLoi(ten);
    }

    private void MoBang(int t)
    {
        tab = t;
        // Clears any pending two-step confirmation so a reopened panel never starts on a confirm
        // label.
        xacNhan = "";
        // The window is built only on the first open and merely reactivated after that.
        if (bang == null)
        Dung();
        bang.SetActive(true);
        // Draws the cached snapshot right away; the request below makes NhanThongTin redraw when
        // the fresh one arrives.
        VeLai();
        PlayerStats p = Toi;
        p?.CmdKdXinThongTin();
        GameAudioManager.Play("ui_open");
    }

    public static void Dong()
    {
        // Hides the panel without destroying it, so its state and layout are kept for the next
        // open.
        if (may != null && may.bang != null)
        may.bang.SetActive(false);
    }

    // -------------------------------------------- máy chủ đưa số

    public static void NhanThongTin(KdThongTin t)
    {
        // Data that arrives before the singleton exists is dropped, since this path never creates
        // it.
        if (may == null)
        return;
        may.tt = t;
        // Passes the timestamp to KetDuyenHinh whenever it is positive, even while the panel is
        // hidden.
        if (t != null && t.ttSangDen > 0L)
        {
            KetDuyenHinh.DatSangOThuoc(t.ttSangDen);
        }
        // Redraws only when the panel is visible; a hidden panel gets redrawn by MoBang on its
        // next open.
        if (may.bang != null && may.bang.activeSelf)
        may.VeLai();
    }

    // -------------------------------------------- dựng khung

    private void Dung()
    {
        // The close callback calls the static Dong, which hides the panel instead of destroying
        // it.
        goc =
        GiaoDienChung.DungBang(
        transform,
        "BangKetDuyen",
        L.T("Kết Duyên"),
        new Vector2(
        1240f,
        860f),
        THU_TU_VE,
        () => KetDuyenUI.Dong(),
        out bang);
        TuDongC.Gan(bang);
        String[] tenTab = new String[]
        {
            "Người Ấy",
            "Ông Tơ",
            "Bảng Duyên"
        };
        // Three tab buttons at x = -330 + i*330, giving -330, 0 and 330; chiSo is a per-iteration
        // copy so each listener keeps its own index.
        for (int i = 0; i < tenTab.Length; i++)
        {
            int chiSo = i;
            TextMeshProUGUI _;
            GiaoDienChung.NutVang(
            goc,
            "Tab" + i,
            L.T(tenTab[i]),
            new Vector2(
            -330f + i * 330f,
            318f),
            new Vector2(
            300f,
            70f),
            28f,
            out _)
            .onClick
            .AddListener(
            () => ChonTab(chiSo));
        }
        noiDung =
        GiaoDienChung.Hop(
        goc,
        "NoiDung",
        new Vector2(
        0f,
        -40f),
        new Vector2(
        1160f,
        660f));
    }

    private void ChonTab(int i)
    {
        GameAudioManager.Play("ui_click");
        // Index 2 closes this panel and opens the shared board on its first tab, leaving tab at
        // its old value.
        if (i == 2) // Bảng Duyên là bảng xếp hạng — dùng bảng chung.
        {
            MoBangDuyen(0);
            return;
        }
        tab = i;
        xacNhan = "";
        VeLai();
        PlayerStats p = Toi;
        p?.CmdKdXinThongTin();
    }

    private void Xoa()
    {
        // Walks backwards by index; Unity's Destroy is deferred to the end of the frame, so the
        // old rows stay in the hierarchy during the frame they are replaced.
        for (int i = noiDung.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object
            .Destroy(
            noiDung.GetChild(
            i).gameObject);
        }
    }

    /// <summary>
    /// Instance overload that adds one centred text row, 1120 wide, at height y in the content
    /// area; calls to Dong() with no arguments resolve to the static method that hides the panel.
    /// </summary>
    private TextMeshProUGUI Dong(
    String chu,
    float y,
    float co = 26f,
    Color? mau = null,
    bool tieuDe = false,
    float cao = 40f)
    {
        return
        GiaoDienChung.Chu(
        noiDung,
        "Dong",
        chu,
        new Vector2(
        0f,
        y),
        new Vector2(
        1120f,
        cao),
        co,
        mau ?? GiaoDienChung.C_CHU,
        TextAlignmentOptions.Midline,
        tieuDe);
    }

    /// <summary>
    /// Adds a button to the content area; a non-null khoaXacNhan makes it a two-step button that
    /// only runs lam on the second click.
    /// </summary>
    private void Nut(
    String chu,
    Vector2 tam,
    Vector2 co,
    Action lam,
    String khoaXacNhan = null)
    {
        // Shows the confirm label only on the button whose key matches the pending xacNhan, so at
        // most one button is armed at a time.
        String nhan =
        khoaXacNhan != null && xacNhan == khoaXacNhan
        ? L.T("Bấm lần nữa để chắc chắn")
        : chu;
        TextMeshProUGUI _;
        GiaoDienChung.NutVang(
        noiDung,
        "Nut",
        nhan,
        tam,
        co,
        24f,
        out _)
        .onClick
        .AddListener(
        () => {
            GameAudioManager.Play("ui_click");
            // The first click arms this key and redraws to show the confirm label; clicking a
            // different two-step button re-arms on that button's key instead.
            if (khoaXacNhan != null && xacNhan != khoaXacNhan)
            {
                xacNhan = khoaXacNhan;
                VeLai();
                return;
            }
            // The second click disarms and runs the action; the label stays as it is until the
            // next redraw.
            xacNhan = "";
            lam();
        }
        );
    }

    private void VeLai()
    {
        // Guards against redraws before Dung has built the content area.
        if (noiDung == null)
        return;
        Xoa();
        // Any value other than 1 draws the partner tab.
        if (tab == 1)
        VeOngTo();
        else
        VeNguoiAy();
    }

    // -------------------------------------------- tab Người Ấy

    private void VeNguoiAy()
    {
        PlayerStats p = Toi;
        if (p == null)
        return;
        // Unpaired players see steps for getting a partner and a button that sends them to the
        // meeting place.
        if (!p.KdCoNguoiAy)
        {
            Dong(
            L.T(
            "Bạn chưa kết duyên với ai."),
            250f,
            32f,
            mau:
            GiaoDienChung.C_TIEUDE,
            tieuDe: true,
            cao: 50f);
            Dong(
            L.T(
            "1. Mua nhẫn ở Ông Tơ (quảng trường Đất Kỷ Niệm)."),
            170f);
            Dong(
            L.T(
            "2. Đứng thật gần người ấy, chạm vào nhân vật của họ, chọn Kết Duyên."),
            120f);
            Dong(
            L.T(
            "3. Chọn Kết Duyên (một nam một nữ) hoặc Tri Kỷ (hai người bất kỳ) và chọn nhẫn."),
            70f);
            Dong(
            L.T(
            "Người ấy đồng ý thì sợi chỉ hiện ngay giữa hai bạn. Từ chối thì nhẫn vẫn còn nguyên."),
            0f,
            co:
            24f,
            mau:
            GiaoDienChung.C_PHU);
            Nut(
            L.T(
            "Đến Vườn Uyên Ương"),
            new Vector2(
            0f,
            -110f),
            new Vector2(
            380f,
            70f),
            () => {
                p.CmdKdDenRaldavexTruong();
                // Static Dong: sends the travel request and then hides the panel.
                Dong();
            }
            );
            Dong(
            L.T(
            "Vườn Uyên Ương ở quảng trường Đất Kỷ Niệm: tượng các cặp đôi bên nhau lâu nhất, Ông Tơ và nơi làm Lễ Se Chỉ."),
            -180f,
            co:
            20f,
            mau:
            GiaoDienChung.C_PHU,
            cao:
            56f);
            return;
        }

        // Paired state comes from the synced PlayerStats fields; only the breakup, teleport and
        // status data come from tt.
        byte loai = p.kdLoai.Value;
        int ngay = p.kdNgay.Value;
        int moc = p.KdMoc;
        String ay = p.kdNguoiAy.Value;
        bool online = p.kdNguoiAyOnline.Value;

        Dong(
        L.F(
        "{0} với <b>{1}</b>",
        L.T(
        KetDuyenConfig.TenLoai(
        loai)),
        ay),
        270f,
        34f,
        mau:
        GiaoDienChung.C_TIEUDE,
        tieuDe: true,
        cao: 50f);
        String trangThai =
        online
        ? L.F(
        "Đang online · ở {0}",
        TenMap.Hien(
        p.kdMapNguoiAy.Value))
        : L.T(
        "Đang offline");
        Dong(
        trangThai,
        225f,
        co:
        24f,
        mau:
        online
        ? GiaoDienChung.C_NHAN
        : GiaoDienChung.C_PHU);

        // Names the next milestone while one exists. For example, if moc is 1, MOC_NGAY[2] were 30
        // and ngay were 12, it would show 18 days remaining; at the last index it shows the
        // top-milestone text instead.
        String moTiep =
        moc
        < KetDuyenConfig.MOC_NGAY.Length - 1
        ? L.F(
        "Còn {0} ngày tới {1}",
        KetDuyenConfig.MOC_NGAY[
        moc
        + 1]
        - ngay,
        L.T(
        KetDuyenConfig.TenMoc(
        loai,
        moc
        + 1)))
        : L.T(
        "Đã tới mốc cao nhất");
        Dong(
        L.F(
        "Ngày bên nhau: <b>{0}</b> · Sợi chỉ: <b>{1}</b> · {2}",
        ngay,
        L.T(
        KetDuyenConfig.TenMoc(
        loai,
        moc)),
        moTiep),
        180f);
        Dong(
        L.T(
        "Một ngày được tính khi cả hai đều có vào game trong ngày đó."),
        145f,
        co:
        20f,
        mau:
        GiaoDienChung.C_PHU);

        // One row per milestone, stepping down 34 units from y = 100; rows up to and including moc
        // get the check mark and the highlight colour.
        for (int i = 0; i < KetDuyenConfig.MOC_NGAY.Length; i++)
        {
            bool da = moc >= i;
            String hang =
            L.F(
            "{0}  {1} ngày · {2}: {3}",
            da ? "✓" : "·",
            KetDuyenConfig.MOC_NGAY[
            i],
            L.T(
            KetDuyenConfig.TenMoc(
            loai,
            i)),
            L.T(
            MO_THUONG[
            i]));
            TextMeshProUGUI mc =
            Dong(
            hang,
            100f - i * 34f,
            22f,
            mau:
            da
            ? GiaoDienChung.C_NHAN
            : GiaoDienChung.C_PHU,
            cao:
            32f);
            // Overrides the centred alignment from the helper so the list lines up on the left.
            mc.alignment =
            TextAlignmentOptions.MidlineLeft;
        }

        const float Y1 = -90f;
        // A non-empty kdTheoSau value counts as walking together, so this button toggles between
        // releasing and sending action code 1.
        bool dangDiCung = !String.IsNullOrEmpty(p.kdTheoSau.Value);
        Nut(
        dangDiCung
        ? L.T("Buông tay")
        : L.T("Nắm tay đi cùng"),
        new Vector2(
        -460f,
        Y1),
        new Vector2(
        210f,
        62f),
        () =>
        {
            if (dangDiCung)
            {
                p.CmdKdBuongTay();
            }
            else
            {
                p.CmdKdHanhDong(
                1);
            }
            Dong();
        });
        Nut(
        L.T(
        "Cõng"),
        new Vector2(
        -235f,
        Y1),
        new Vector2(
        210f,
        62f),
        () => {
            p.CmdKdHanhDong(
            4);
            Dong();
        }
        );
        Nut(
        L.T(
        "Ôm"),
        new Vector2(
        -10f,
        Y1),
        new Vector2(
        210f,
        62f),
        () => p.CmdKdHanhDong(
        2));
        Nut(
        L.T(
        "Hôn gió"),
        new Vector2(
        215f,
        Y1),
        new Vector2(
        210f,
        62f),
        () => p.CmdKdHanhDong(
        3));
        Nut(
        L.T(
        "Giật chỉ"),
        new Vector2(
        440f,
        Y1),
        new Vector2(
        210f,
        62f),
        () => p.CmdKdGiatChi());

        const float Y2 = -162f;
        // Teleport and the shared title show only from milestone index 2 on.
        if (moc >= 2)
        {
            // Remaining teleport wait in seconds, or 0 without a snapshot; the label rounds it up
            // to minutes, so 61 seconds shows 2 and 60 shows 1.
            int cho =
            tt != null
            ? tt.giayChoDichChuyen
            : 0;
            Nut(
            cho > 0
            ? L.F(
            "Dịch chuyển ({0}p)",
            Mathf.CeilToInt(
            cho / 60f))
            : L.T(
            "Dịch chuyển tới người ấy"),
            new Vector2(
            -330f,
            Y2),
            new Vector2(
            300f,
            62f),
            () => {
                p.CmdKdDichChuyen();
                Dong();
            }
            );
            // deo is read once at draw time, and the click sends its opposite.
            bool deo = p.kdDeoDanhHieu.Value;
            Nut(
            deo
            ? L.T("Tháo danh hiệu đôi")
            : L.T("Đeo danh hiệu đôi"),
            new Vector2(
            0f,
            Y2),
            new Vector2(
            300f,
            62f),
            () => {
                p.CmdKdDeoDanhHieu(
                !deo);
                // Redraws after 0.4 seconds instead of at once, so the label is rebuilt from
                // whatever kdDeoDanhHieu holds by then.
                Invoke(nameof(VeLai),
                0.4f);
            }
            );
        }
        // A purely local display toggle; flipping it and redrawing swaps the button label with no
        // server call.
        bool an = KetDuyenHinh.AnChi;
        Nut(
        an
        ? L.T("Hiện sợi chỉ")
        : L.T("Ẩn sợi chỉ"),
        new Vector2(
        330f,
        Y2),
        new Vector2(
        300f,
        62f),
        () => {
            KetDuyenHinh.AnChi =
            !an;
            VeLai();
        }
        );

        const float Y3 = -222f;
        // A pending breakup request replaces the breakup options with its status line.
        if (tt != null && !String.IsNullOrEmpty(tt.xinChiaTayBoi))
        {
            // Only the player whose name matches the requester gets the withdraw button (code 2).
            bool laMinh =
            tt.xinChiaTayBoi
            == p.playerName.Value;
            Dong(
            L.F(
            "{0} đã gửi đơn chia tay · còn {1} ngày",
            tt.xinChiaTayBoi,
            tt.ngayConLaiChiaTay),
            Y3,
            co:
            22f,
            mau:
            GiaoDienChung.C_TIEUDE);
            if (laMinh)
            Nut(
            L.T(
            "Rút đơn chia tay"),
            new Vector2(
            0f,
            Y3
            - 48f),
            new Vector2(
            320f,
            56f),
            () => p.CmdKdChiaTay(
            2));
        }
        else
        {
            Dong(
            L.T("Chia tay"),
            Y3,
            co:
            22f,
            mau:
            GiaoDienChung.C_PHU);
            // Codes 0, 1 and 4 each use their own confirm key, so arming one option never arms
            // another.
            Nut(
            L.T(
            "Cùng đồng ý (miễn phí)"),
            new Vector2(
            -370f,
            Y3
            - 48f),
            new Vector2(
            330f,
            56f),
            () => p.CmdKdChiaTay(
            0),
            "ct0");
            Nut(
            L.F(
            "Một phía ({0:N0} xu)",
            KetDuyenConfig.PHI_CHIA_TAY_MOT_PHIA),
            new Vector2(
            0f,
            Y3
            - 48f),
            new Vector2(
            330f,
            56f),
            () => p.CmdKdChiaTay(
            1),
            "ct1");
            // The extra option appears only when the snapshot sets coTheTuChia.
            if (tt != null && tt.coTheTuChia)
            {
                Nut(
                L.T(
                "Người ấy vắng quá 30 ngày"),
                new Vector2(
                370f,
                Y3
                - 48f),
                new Vector2(
                330f,
                56f),
                () => p.CmdKdChiaTay(
                4),
                "ct4");
            }
        }
        Dong(
        L.T(
        "Một phía: sau 3 ngày sợi chỉ mới được gỡ. Chia tay rồi phải chờ 7 ngày mới ngỏ lời người mới."),
        -318f,
        co:
        18f,
        mau:
        GiaoDienChung.C_PHU);
    }

    // -------------------------------------------- tab Ông Tơ

    private void VeOngTo()
    {
        PlayerStats p = Toi;
        if (p == null)
        return;

        // Ring purchases send 0 for the first ring type and 1 for the second, matching the
        // loaiNhan values in the offer box.
        Dong(
        L.T("Nhẫn"),
        270f,
        30f,
        mau: GiaoDienChung.C_TIEUDE,
        tieuDe: true);
        Nut(
        L.F(
        "Nhẫn Bạc · {0:N0} xu",
        KetDuyenConfig.GIA_NHAN_BAC_XU),
        new Vector2(
        -230f,
        205f),
        new Vector2(
        420f,
        70f),
        () => p.CmdKdMuaNhan(
        0));
        Nut(
        L.F(
        "Nhẫn Ngọc Uyên Ương · {0} KC",
        KetDuyenConfig.GIA_NHAN_NGOC_KC),
        new Vector2(
        230f,
        205f),
        new Vector2(
        420f,
        70f),
        () => p.CmdKdMuaNhan(
        1));
        Dong(
        L.T(
        "Nhẫn Ngọc thêm pháo hoa và loa báo cả server. Không cộng chỉ số."),
        150f,
        co:
        20f,
        mau:
        GiaoDienChung.C_PHU);

        Dong(
        L.T("Lễ Se Chỉ"),
        95f,
        30f,
        mau: GiaoDienChung.C_TIEUDE,
        tieuDe: true);
        // Shows the server's status text verbatim, or an empty row without a snapshot.
        Dong(
        tt != null
        ? tt.leTrangThai
        : "",
        50f,
        co:
        22f,
        mau:
        GiaoDienChung.C_PHU);

        // Ceremony booking is offered only to a paired player who has not held one; the second
        // argument of CmdKdDatLe selects the KC price.
        if (p.KdCoNguoiAy && !p.kdDaLe.Value)
        {
            Nut(
            L.F(
            "Ấm Cúng · {0:N0} xu",
            KetDuyenConfig.LE_AM_CUNG_XU),
            new Vector2(
            -370f,
            -10f),
            new Vector2(
            340f,
            70f),
            () => p.CmdKdDatLe(
            0,
            false),
            "le0");

            Nut(
            L.F(
            "Linh Đình · {0:N0} xu",
            KetDuyenConfig.LE_LINH_DINH_XU),
            new Vector2(
            0f,
            -10f),
            new Vector2(
            340f,
            70f),
            () => p.CmdKdDatLe(
            1,
            false),
            "le1");
            Nut(
            L.F(
            "Linh Đình · {0} KC",
            KetDuyenConfig.LE_LINH_DINH_KC),
            new Vector2(
            370f,
            -10f),
            new Vector2(
            340f,
            70f),
            () => p.CmdKdDatLe(1, true),
            "le2");
            Dong(
            L.T(
            "Hai bạn cùng đứng cạnh Ông Tơ để đặt. Tiền chỉ bị trừ lúc lễ bắt đầu. Lễ Linh Đình báo cả server trước 10 phút, khách được tung hoa miễn phí."),
            -75f,
            co:
            19f,
            mau:
            GiaoDienChung.C_PHU,
            cao:
            56f);
        }
        else
        {
            // Otherwise a single line explains which condition is blocking it.
            Dong(
            p.kdDaLe.Value
            ? L.T(
            "Hai bạn đã làm lễ — sợi chỉ có nút thắt vĩnh viễn.")
            : L.T(
            "Kết duyên rồi mới đặt lễ được."),
            -10f,
            co:
            24f);
        }

        Dong(
        L.T(
        "Thất Tịch · Cầu Ô Thước"),
        -140f,
        30f,
        mau: GiaoDienChung.C_TIEUDE,
        tieuDe: true);
        // Live progress is shown only while the snapshot says the event is running; otherwise the
        // schedule text appears.
        if (tt != null && tt.thatTichChay)
        {
            Dong(
            tt.ttXong
            ? L.T(
            "Cầu đã thành!")
            : L.F(
            "Cầu: {0}/{1} lông · cặp bạn đã góp {2}",
            tt.ttTienDo,
            tt.ttMucTieu,
            tt.ttCuaCap),
            -190f,
            mau:
            GiaoDienChung.C_NHAN);
        }
        else
        {
            Dong(
            L.T(
            "Ngày 1–7 tháng 7 mỗi năm. Nắm tay, ôm, hôn gió, giật chỉ, cùng đứng ở Đất Kỷ Niệm để góp lông."),
            -190f,
            co:
            22f,
            mau:
            GiaoDienChung.C_PHU,
            cao:
            56f);
        }
        Nut(
        L.T(
        "Xem Bảng Duyên"),
        new Vector2(
        0f,
        -270f),
        new Vector2(
        320f,
        64f),
        () => MoBangDuyen(
        0));
    }

    // -------------------------------------------- tab Bảng Duyên

    private static readonly String[] TAB_BANG = new String[]
    {
        "Đang bên nhau",
        "Trăm Năm",
        "Cầu Ô Thước",
    };
    /// <summary>
    /// Selected board tab, kept static because NhanBang is static and needs it to highlight the
    /// right tab when results arrive.
    /// </summary>
    private static int tabBang;

    /// <summary>
    /// Also used as the tab callback for the shared board, so switching board tabs comes back
    /// through here with the new index.
    /// </summary>
    private static void MoBangDuyen(int t)
    {
        // Stored before the request so NhanBang can highlight it.
        tabBang = t;
        // Static Dong: hides this panel while the shared board shows its loading state.
        Dong();
        BangTalnetixDanhUI
        .HienDangTai(
        L.T("Bảng Duyên"));
        PlayerStats p = Toi;
        // Maps board tab to request code: 0 to 1, 1 to 2, 2 to 3; NhanBang receives the code as
        // its tab argument, not the board index.
        p?.CmdKdXinBang(
        (byte)(
        t == 1
        ? 2
        : t == 0
        ? 1
        : 3));
    }

    /// <summary>
    /// Receives a server code (1, 2 or 3) and fills the shared board; a null list shows the
    /// empty-board message.
    /// </summary>
    public static void NhanBang(byte tab, KdDongBang[] ds)
    {
        List<DongTalnetixDanh> d =
        new List<DongTalnetixDanh>();
        // Local name used to mark the player's own rows, or an empty string when no local player
        // exists.
        String mn =
        Toi != null
        ? Toi.playerName.Value
        : "";
        // Rank is the array position plus one, so the rows are expected to arrive already sorted.
        for (int i = 0; ds != null && i < ds.Length; i++)
        {
            KdDongBang o = ds[i];
            d.Add(
            new DongTalnetixDanh {
                hang =
                i
                + 1,
                ten =
                o.tenA,
                dong1 =
                L.F(
                "{0} {1}",
                o.loai
                ==
                2
                ? L.T(
                "Tri Kỷ với"
                )
                : L.T(
                "Duyên với"
                ),
                o.tenB),
                diem =
                tab
                ==
                3
                ? L.F(
                "{0} lông",
                o.ngay)
                : L.F(
                "{0} ngày",
                o.ngay),
                laMinh =
                o.tenA
                == mn
                ||
                o.tenB
                == mn
            }
            );
        }
        // The subtitle follows the same codes: 3 and 2 have their own texts, anything else gets
        // the default.
        String phu =
        tab == 3
        ? L.T(
        "Các cặp đã khắc tên lên Cầu Ô Thước"
        )
        : tab == 2
        ? L.T(
        "Các cặp đã bên nhau trọn 365 ngày"
        )
        : L.T(
        "Xếp theo số ngày bên nhau");
        BangTalnetixDanhUI
        .Hien(
        L.T(
        "Bảng Duyên"),
        phu,
        d,
        "",
        L.T(
        "Chưa có cặp nào."));
        // Tab labels are translated on every fill, and the stored tabBang picks the highlighted
        // one.
        String[] ten =
        new String[
        TAB_BANG
        .Length];
        for (int i = 0; i < ten.Length; i++)
        ten[
        i]
        = L.T(
        TAB_BANG[
        i]);
        BangTalnetixDanhUI
        .DatTab(
        ten,
        tabBang,
        MoBangDuyen);

        BangTalnetixDanhUI
        .DatNutPhu(
        L.T(
        "Đến Vườn Uyên Ương"),
        true,
        () => {
            // Sends the travel request and then closes the shared board.
            Toi?.CmdKdDenRaldavexTruong();
            BangTalnetixDanhUI
            .Dong();
        }
        );
    }

    // -------------------------------------------- hộp ngỏ lời

    private void MoNgoLoi(String ten)
    {
        // Any earlier offer box is destroyed first, so at most one is open.
        if (hopNgo != null)
        UnityEngine.Object
        .Destroy(
        hopNgo);
        RectTransform kh =
        GiaoDienChung.DungBang(
        transform,
        "NgoLoi",
        L.T("Ngỏ Lời"),
        new Vector2(
        980f,
        620f),
        3071,
        () => {
            if (hopNgo
                != null)
            UnityEngine.Object
            .Destroy(
            hopNgo);
        }
        ,
        out hopNgo);
        TuDongC.Gan(hopNgo);
        GiaoDienChung.Chu(
        kh,
        "Voi",
        L.F(
        "Ngỏ lời với <b>{0}</b> — người ấy phải đứng ngay cạnh bạn",
        ten),
        new Vector2(
        0f,
        180f),
        new Vector2(
        900f,
        50f),
        28f,
        GiaoDienChung.C_CHU,
        TextAlignmentOptions.Midline);

        (String nhan,
        byte loai,
        byte loaiNhan)[] cach = new (
        String nhan,
        byte loai,
        byte loaiNhan)[]
        {
            ( L.T("Kết Duyên · Nhẫn Bạc"), 1, 0 ),
            ( L.T("Kết Duyên · Nhẫn Ngọc"), 1, 1 ),
            ( L.T("Tri Kỷ · Nhẫn Bạc"), 2, 0 ),
            (L.T("Tri Kỷ · Nhẫn Ngọc"), 2, 1 ),
        };
        // Four options laid out in a 2x2 grid: even indices at x = -220 and odd at 220, the first
        // two at y = 70 and the rest at -30.
        for (int i = 0; i < cach.Length; i++)
        {
            // c is a per-iteration copy, so each listener sends its own loai and loaiNhan.
            var c = cach[i];
            TextMeshProUGUI _;
            GiaoDienChung.NutVang(
            kh,
            "Cach" + i,
            c.nhan,
            new Vector2(
            i % 2
            == 0
            ? -220f
            : 220f,
            i
            < 2
            ? 70f
            : -30f),
            new Vector2(
            400f,
            76f),
            26f,
            out _)
            .onClick
            .AddListener(
            () => {
                GameAudioManager.Play("ui_click");
                PlayerStats p = Toi;
                // Sends the offer and closes the box straight away without waiting for the reply.
                p?.CmdKdCauHon(ten, c.loai, c.loaiNhan);
                if (hopNgo != null)
                UnityEngine.Object.Destroy(hopNgo);
            }
            );
        }

        GiaoDienChung.Chu(
        kh,
        "GhiChu",
        L.T("Kết Duyên dành cho một nam một nữ, Tri Kỷ cho hai người bất kỳ. Nhẫn mua ở Ông Tơ (quảng trường Đất Kỷ Niệm). Người ấy từ chối thì nhẫn vẫn còn."),
        new Vector2(0f, -150f),
        new Vector2(880f, 70f),
        21f,
        GiaoDienChung.C_PHU,
        TextAlignmentOptions.Midline);
    }

    // -------------------------------------------- hộp hỏi

    private String xacNhan = "";

    /// <summary>
    /// Builds a two-button question box; closing it counts as a "no", and giay &gt; 0 sets a
    /// lifetime in seconds after which it is destroyed.
    /// </summary>
    private void HienHoi(
    String tieuDe,
    String noiDung,
    String chuCo,
    String chuKhong,
    Action co,
    Action khong,
    float giay)
    {
        // A new question replaces any open one, so only one question box exists at a time.
        if (hopHoi != null)
        UnityEngine.Object.Destroy(
        hopHoi);
        // vo is set to null first because the close lambda captures it before DungBang assigns it
        // through out, and C# needs a captured local to be definitely assigned.
        GameObject vo = null;
        RectTransform kh =
        GiaoDienChung.DungBang(
        transform,
        "HopHoi",
        tieuDe,
        new Vector2(
        900f,
        460f),
        3072,
        () => {
            // The close button runs the "no" action before destroying the box.
            khong?.Invoke();
            if (vo != null)
            UnityEngine.Object
            .Destroy(
            vo);
        }
        ,
        out vo);
        // Kept so the next call can destroy this box.
        hopHoi = vo;
        TuDongC.Gan(vo);
        GiaoDienChung.Chu(
        kh,
        "Noi",
        noiDung,
        new Vector2(
        0f,
        70f),
        new Vector2(
        820f,
        120f),
        28f,
        GiaoDienChung.C_CHU,
        TextAlignmentOptions.Midline);
        TextMeshProUGUI _;
        GiaoDienChung.NutVang(
        kh,
        "Co",
        chuCo,
        new Vector2(
        -200f,
        -80f),
        new Vector2(
        320f,
        76f),
        28f,
        out _)
        .onClick
        .AddListener(
        () => {
            GameAudioManager.Play("ui_click");
            // Both buttons run their action and then destroy the box; a null action is skipped.
            co?.Invoke();
            UnityEngine.Object
            .Destroy(
            vo);
        }
        );
        GiaoDienChung.NutVang(
        kh,
        "Khong",
        chuKhong,
        new Vector2(
        200f,
        -80f),
        new Vector2(
        320f,
        76f),
        28f,
        out _)
        .onClick
        .AddListener(
        () => {
            GameAudioManager.Play("ui_click");
            khong?.Invoke();
            UnityEngine.Object
            .Destroy(
            vo);
        }
        );
        // Timed removal of the box itself.
        if (giay > 0)
        UnityEngine.Object.Destroy(
        vo,
        giay);
        GameAudioManager.Play("ui_open");
    }

    // -------------------------------------------- hỏi ngỏ lời / dẫn đi

    /// <summary>
    /// Hộp hỏi bên nhận khi có người ngỏ lời.
    /// </summary>
    public static void HienLoiNgo(String ten, byte loai, byte nhan)
    {
        // Loai 2 picks the first wording and any other value the second; nhan 1 picks the second
        // ring name.
        string loaiChu = loai == 2
        ? L.T("kết Tri Kỷ")
        : L.T("kết duyên");
        string nhanChu = nhan == 1
        ? L.T("Nhẫn Ngọc Uyên Ương")
        : L.T("Nhẫn Bạc");
        // May() creates the singleton if needed, so incoming questions work even before the panel
        // has ever been opened; the answer is sent by CmdKdTraLoi and the box lasts 30 seconds.
        May().HienHoi(
        L.T("Lời Ngỏ"),
        L.F(
        "<b>{0}</b> trao cho bạn {1} và ngỏ lời {2}.\nBạn có đồng ý không?",
        ten, nhanChu, loaiChu),
        L.T("Đồng ý"),
        L.T("Từ chối"),
        () => Toi?.CmdKdTraLoi(true),
        () => Toi?.CmdKdTraLoi(false),
        30f);
    }

    /// <summary>
    /// Dẫn đi (kiểu 1) hoặc cõng (kiểu 4).
    /// </summary>
    public static void HienMoiDiCung(String ten, byte kieu)
    {
        // Only kieu 4 gets the carry wording, and every other value gets the walking wording; the
        // box lasts 20 seconds.
        string kieuChu = kieu == 4 ? L.T("cõng bạn đi một đoạn") : L.T("nắm tay dắt bạn đi");
        May().HienHoi(L.T("Đi Cùng"),
        L.F("<b>{0}</b> muốn {1}.", ten, kieuChu),
        L.T("Đồng ý"),
        L.T("Để sau"),
        () => Toi?.CmdKdTraLoiDiCung(true),
        () => Toi?.CmdKdTraLoiDiCung(false),
        20f);
    }

    /// <summary>
    /// Hỏi người ấy có cùng đồng ý chia tay không · đồng ý thì gỡ sợi chỉ ngay.
    /// </summary>
    public static void HienHoiChiaTay(String ten)
    {
        // Agreeing sends code 3; the "no" action is null, so declining or closing sends nothing,
        // and the box lasts 60 seconds.
        May().HienHoi(L.T("Chia Tay"),
        L.F("<b>{0}</b> muốn cùng bạn gỡ sợi chỉ.\nĐồng ý thì hai bạn chia tay ngay.", ten),
        L.T("Đồng ý"),
        L.T("Không"),
        () => Toi?.CmdKdChiaTay(3),
        null,
        60f);
    }
}
