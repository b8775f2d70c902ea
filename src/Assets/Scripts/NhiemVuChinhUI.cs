/*
 * Keeps the main-quest interface in step with the current player every frame. It asks the server
 * for that player's progress packet, retrying a limited number of times, then updates the quest
 * panels, buttons and timers from it. Static helpers read the shared packet to count progress and
 * to rate a quest as not open, in progress or done. When the player changes, all cached state is
 * reset and every panel is closed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Transporting;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances and null until a packet arrives, so every counter below reports zero
    /// until then.
    /// </summary>
    static NvChinhGoiTin goi;
    PlayerStats nguoiDaXin;
    float henXin;
    int soLanXin;
    float henMoChoKetQua;

    static NvChinhTienDo TD { get { return goi?.td; } }

    /// <summary>
    /// Only characters on the greeting list are counted, so codes in gap that are not on that list
    /// never raise the count.
    /// </summary>
    static int SoDaGap()
    {
        if (goi == null) return 0;
        int dem = 0;
        foreach (var npc in NhiemVuChinhDuLieu.DanhSachCanChao())
            if (goi.td.gap.Contains(npc.ma)) dem++;
        return dem;
    }
    static int TongCanGap() { return NhiemVuChinhDuLieu.DanhSachCanChao().Count; }

    static int SoDaNghe()
    {
        if (goi == null) return 0;
        int dem = 0;
        foreach (var nc in NhiemVu2DuLieu.NHAN_CHUNG)
            if (goi.td.nghe.Contains(nc.ma)) dem++;
        return dem;
    }
    /// <summary>
    /// Guest codes are checked against the same nghe set that SoDaNghe reads.
    /// </summary>
    static int SoDaMoi()
    {
        if (goi == null) return 0;
        int dem = 0;
        foreach (var kh in NhiemVu3DuLieu.KHACH)
            if (goi.td.nghe.Contains(kh.ma)) dem++;
        return dem;
    }
    /// <summary>
    /// Example: with td.nv 2 and buoc 1, quest 1 is done, quest 2 is in progress and quest 3 is not
    /// open; with buoc 3, quest 2 also counts as done.
    /// </summary>
    static int TinhTrang(int nv)
    {
        NvChinhTienDo td = TD;
        if (td == null) return NpcQuestIcon.CHUA_MO;
        if (td.nv > nv || (td.nv == nv && td.buoc == 3)) return NpcQuestIcon.DA_XONG;
        if (td.nv == nv) return NpcQuestIcon.DANG_LAM;
        return NpcQuestIcon.CHUA_MO;
    }

    void Update()
    {
        PlayerStats ps = PlayerStats.Instance;
        // đổi nhân vật (đăng nhập lần khác) → xin lại và đóng mọi bảng
        if (ps != nguoiDaXin)
        {
            nguoiDaXin = ps;
            // Clearing the packet lets the request block below fire again for the new player.
            goi = null;
            soLanXin = 0;
            lichSuKbb.Clear();
            thiVong = -1;
            thiDaNop = false;
            for (int i = 0; i < thiHan.Length; i++) thiHan[i] = -1f;
            henXin = Time.unscaledTime + 3f;
            DongHoiThoai(); DongBang(); DongBangDung(); DongBangXep(); DongSo(); DongBangNhac();
            DongBangGhep(); DongBangKbb(); DongBangRen(); DongBangLat(); DongMoiKy(); DongBangKhai(); DongBangGac();
            DongBangCan(); DongBangKhoa(); DongBangNuoc(); DongBangDuoc(); DongBangSong(); DongBangRuong(); DongBangBua();
            DongBangCau(); DongBangXe(); DongBangBr(); DongBangLk(); DongBangKc();
            DongBangCh();
        }

        // chưa nhận gói mà đang ở thế giới → tự xin (thử lại vài lần)
        if (ps != null && goi == null && Time.unscaledTime >= henXin && soLanXin < 6)
        {
            // The first request goes 3 seconds after a switch and the next ones 8 seconds apart,
            // so the sixth and last goes at about 43 seconds.
            soLanXin++;
            henXin = Time.unscaledTime + 8f;
            ps.CmdNvXin();
        }

        CapNhatNutBen(ps);
        CapNhatGiupViec(ps);
        CapNhatKhach(ps);
        CapNhatBua(ps);
        CapNhatDauVaNutChao(ps);
        CapNhatQueDo(ps);
        CapNhatChuong(ps);
        CapNhatHinhHoiThoai();

        // The button stays disabled while a submission is pending and until henTrinh passes.
        if (bangDung != null && !choTrinh && nutTrinh != null)
            nutTrinh.interactable = DuNamO() && Time.unscaledTime >= henTrinh;
        if (bangXep != null && !choTrinh && nutXep != null)
            nutXep.interactable = DuBayKhach() && Time.unscaledTime >= henTrinh;
        if (choChoAn && Time.unscaledTime >= henChoChoAn) choChoAn = false;
        if (bangNhac != null) CapNhatBangNhac(ps);
        if (bangGhep != null) CapNhatBangGhep();
        if (bangRen != null) CapNhatBangRen();
        if (bangCau != null) CapNhatBangCau();
        if (bangBr != null && quayBr) CapNhatQuayBr();
        if (bangCh != null && chayCh) CapNhatLuaCh();

        CapNhatThi();

        // chờ kết quả quá lâu thì mở lại hộp thoại (vẫn thu được kết quả tiếp theo)
        if (choKetQua)
        {
            // The first waiting frame sets the deadline, and leaving the wait resets it to zero,
            // so each wait gets its own 8 seconds.
            if (henMoChoKetQua <= 0f) henMoChoKetQua = Time.unscaledTime + 8f;
            else if (Time.unscaledTime >= henMoChoKetQua)
            {
                choKetQua = false;
                henMoChoKetQua = 0f;
                if (hoiThoai != null) VeHoiThoai();
            }
        }
        else henMoChoKetQua = 0f;
    }
}
