/*
 * Server results arrive through the static receivers and are forwarded to the panel stored in may,
 * which calls the matching instance handler with the same arguments. When no panel is registered,
 * most results are dropped. Three receivers are exceptions: NhanTrangThai still stores the new
 * state in goi, and NhanDaKy and NhanKetQuaKy still show their notices. Awake registers the panel
 * and OnDestroy unregisters it, so the forwarding only reaches a live instance. Static fields keep
 * their values when a panel is destroyed. Instance fields, grouped by quest, start at their
 * defaults on each new panel.
 */
using System.Collections.Generic;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Trạng thái chung của bảng Nhiệm Vụ Chính (các phần khác của lớp dùng chung) và các cửa nhận kết quả
/// mà TargetRpc của PlayerStats gọi (static, chuyển cho bảng đang có trong scene).
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// This is the single panel that every static receiver forwards to. A later Awake overwrites
    /// it, so the newest instance wins.
    /// </summary>
    static NhiemVuChinhUI may;

    // Thứ tự vẽ các canvas
    const int THU_TU_BANG = 3100, THU_TU_HOI_THOAI = 3120, THU_TU_SO = 3140, THU_TU_NUT_NOI = 60;
    const float TI_LE_NUT = 0.011f, BAN_KINH_GHE = 280f, CO_KHUNG_GHEP = 640f, O_LK = 64f;
    // Mã giả cho những thứ không phải NPC
    const string MA_NGUOI = "#nguoi", MA_KY = "#ky", MA_CHO = "#cho", MA_BUOM = "#buom", MA_GIUP_VIEC = "#giupviec", MA_TOI = "#toi";
    // Sổ tay NV2 (PlayerPrefs)
    const string KHOA_LUOI = "nvc_nv2_luoi", KHOA_DIEN = "nvc_nv2_dien";
    /// <summary>
    /// Because these arrays are static, they survive the panel being destroyed and recreated,
    /// unlike the instance fields below.
    /// </summary>
    static int[] luoi, dien;

    // ---- Bảng nhiệm vụ, hộp thoại, sổ ----
    GameObject bang, hoiThoai, soGo, bangAdminNv;
    Image anhChanDung;
    RectTransform ruotHoiThoai;
    string maHoiThoai;
    int trang, bangChon, soLoai;
    bool choKetQua;
    string phanHoi;
    Color mauPhanHoi;
    float adminNvXacNhanLuc;
    TMP_InputField oTenAdminNv, oSoAdminNv;
    /// <summary>
    /// These sprites are static, so every panel instance shares them and they outlive any one
    /// instance.
    /// </summary>
    static Sprite anhNut, anhCham, anhChamDo, anhCoc, anhHoi, hinhTron, anhVongSong;

    // ---- Nút bên, nút chào dưới chân, dấu "!" ----
    GameObject nutBen, chamBen;
    float henTimCot;
    Canvas canvasNoi, canvasQue, canvasChuong;
    RectTransform nutChao;
    TextMeshProUGUI chuNutChao;
    string maNutChao;
    PlayerStats nguoiNut, nguoiKy, nguoiTrao;
    DogAI choNut;
    ButterflyAI buomNut, buomDangVot;
    float henQuetNguoi, henQuetCho, henQuetBuom;

    // ---- Vừa xong nhiệm vụ (mở lời kết) ----
    static bool vuaXongNv1, vuaXongNv2, vuaXongNv3, vuaXongNv4, vuaXongNv5, vuaXongNv6, vuaXongNv7, vuaXongNv8, vuaXongNv9, vuaXongNv10;
    static bool vuaXongNv11, vuaXongNv12, vuaXongNv13, vuaXongNv14, vuaXongNv15, vuaXongNv16, vuaXongNv17, vuaXongNv18, vuaXongNv19, vuaXongNv20;
    static bool vuaXongNv21, vuaXongNv22, vuaXongNv23, vuaXongNv24, vuaXongNv25, vuaXongNv26, vuaXongNv27, vuaXongNv28, vuaXongNv29, vuaXongNv30;
    static bool vuaXongNv31, vuaXongNv32, vuaXongNv33, vuaXongNv34, vuaXongNv35, vuaXongNv36, vuaXongNv37, vuaXongNv38, vuaXongNv39, vuaXongNv40;
    /// <summary>
    /// This is also static, so its value persists across panel instances like the flags above.
    /// </summary>
    static int vuaXongThuGom;

    // ---- NV2 dựng vụ án, NV3 xếp chỗ ----
    GameObject bangDung, bangXep;
    RectTransform ruotDung, ruotXep;
    Button nutTrinh, nutXep;
    bool choTrinh;
    float henTrinh;
    string thongBaoDung, thongBaoXep;
    Color mauThongBao, mauThongBaoXep;

    // ---- NV4 chó, NV5 cô giúp việc, NV6 bướm ----
    bool choChoAn, choDuaLiem, choVot;
    float henChoChoAn, henDuaLiem, henChoVot;
    GiupViecDiTheo giupViec;

    // ---- NV7 thư ----
    // ---- NV8 hộp nhạc ----
    GameObject bangNhac;
    Image[] oNhac;
    TextMeshProUGUI[] chuONhac;
    Color[] mauONhac;
    Button[] nutNgheNguoi;
    Button nutLenDay;
    TextMeshProUGUI chuBaoNhac;
    float henKiemGan;

    // ---- NV9 ghép ảnh ----
    GameObject bangGhep;
    RectTransform ruotGhep;
    TextMeshProUGUI chuGioGhep, chuBaoGhep;
    bool ghepXong, hetGio;
    float henGhep;
    int soNenGhep;

    // ---- NV10 khăn ----
    GameObject bangKhan;

    // ---- NV11 kéo búa bao ----
    GameObject bangKbb;
    TextMeshProUGUI chuBan, chuNpc, chuKetQua, chuLichSu;
    Button[] nutNuoc;
    Image[] chamThang;
    bool choKbb;
    float henKbb;
    int thangLienKbb;

    // ---- NV12 que dò ----
    Button nutDo, nutDao;
    TextMeshProUGUI chuDo;
    bool choDo;
    float henChoDo;
    string khoaCoc;

    // ---- NV13 vạch mặt ----
    int vachKetQua;
    bool xacNhanVach;

    // ---- NV14 rèn ----
    GameObject bangRen;
    Button nutNghe, nutGo;
    TextMeshProUGUI chuNghe, chuRen, chuCongDoan;
    RectTransform khungNhiet, hangCham;
    Image thanhNhiet, anhSat;
    bool choRen, dangNghe, renXong;
    float henChoRen, renBatDau, nhayDen;
    int renCd;

    // ---- NV16 lật hộp ----
    GameObject bangLat;
    Image[] latHop, latThu;
    TextMeshProUGUI[] latHoi;
    bool[] latMo;
    TextMeshProUGUI chuLatSo, chuLatTT;
    Button nutLatLai;
    bool choLat, khoaLat;
    float henChoLat;

    // ---- NV17 hoà giải ----
    int hgKq, hgDoi;
    string hgPhanUng;

    // ---- NV18 chữ ký ----
    GameObject bangMoiKy;
    bool choKy;
    float henChoKy;

    // ---- NV19 khai tin đồn, NV20 người gác, NV21 cân bao ----
    GameObject bangKhai, bangGac, bangCan;
    TextMeshProUGUI chuKhaiCau, chuKhaiKq, chuGacKq, chuCanKq;
    int canTrai, canPhai;
    /// <summary>
    /// A coroutine stops when its MonoBehaviour's GameObject is destroyed. The static deadline on
    /// the next line keeps its value even so.
    /// </summary>
    Coroutine choCan21;
    /// <summary>
    /// Because this deadline is static, it survives panel recreation while the choCan21 coroutine
    /// does not.
    /// </summary>
    static float hetChoCan21;

    // ---- NV22 khoá, NV23 nước, NV24 đuốc ----
    GameObject bangKhoa, bangNuoc, bangDuoc;
    TextMeshProUGUI chuNuocKq;
    int nuocSoBuocNop;
    int duocBan;

    // ---- NV25 chuông gió ----
    Button nutNhatChuong;
    bool choNhat;
    float henChoNhat, henXinChoChuong, henChuong;
    SpriteRenderer songChuong;
    float songManh;

    // ---- NV26 qua sông, NV27 rương, NV28 bùa ----
    GameObject bangSong, bangRuong, bangBua;
    int songPhai, songThuyen, songSoChuyenNop;
    bool songOPhai;

    // ---- NV29 tặng món, NV30 đếm, NV31 trả đồ ----
    string tangMa, traMa;
    int tangKetQua, traKetQua;
    bool choNopNv30;

    // ---- NV32 bùa làng ----
    BuaLangNv32 buaLang;
    NvChinhGoiTin goiBua;
    bool choGiai, chamXuong;
    float henGiai, chamLuc;
    Vector2 chamDiem;

    // ---- NV33 khách ----
    KhachPhuongXaNv33 khach;
    string dichMa;
    int dichKetQua;

    // ---- NV34 quả cầu ----
    GameObject bangCau;
    NhiemVu34De.De deCau;
    int seedCau;
    float cauT;
    bool cauChay;
    RectTransform[] cauBong, cauMat;
    TextMeshProUGUI chuGioCau, chuChuongCau, chuNutPhat;
    Image anhKho, phanTua;
    RectTransform nutTua, thanhTua;
    bool chiMatDang, chiMatDung;
    int chiMatKq, chiMatSoDung, chiMatSoSai, chiMatTrangThai;

    // ---- NV35 xe bò ----
    GameObject bangXe;
    RectTransform ruotXe;
    NhiemVu35De.De deXe;
    int seedXe;
    bool choXe;

    // ---- NV36 bánh răng ----
    GameObject bangBr;
    RectTransform ruotBr, kimPhutBr, kimGioBr;
    TextMeshProUGUI chuVongBr;
    NhiemVu36De.De deBr;
    NhiemVu36De.KetQua kqBr;
    int[] datBr;
    int seedBr, tangBr;
    bool choBr, quayBr;
    float vongBr;

    // ---- NV37 lẻn kho, NV38 kéo co ----
    GameObject bangLk, bangKc;
    RectTransform ruotLk, ruotKc;
    NhiemVu37De.De deLk;
    NhiemVu38De.De deKc;
    int seedLk, seedKc;
    bool choLk, nemLk, choKc;
    int[] chiaKcGui;
    string kqKc;
    Color mauKqKc;

    // ---- NV39 đám cháy ----
    GameObject bangCh;
    RectTransform ruotCh;
    NhiemVu39De.De deCh;
    int[] simCh;
    NhiemVu39De.SoSanh ssCh;
    int seedCh, moPhongThiCh;
    bool chayCh, choCh;
    float tCh;

    // ---- NV40 thi, NV41+ thu gom ----
    bool thiDaNop;
    TextMeshProUGUI chuDongHoThi;
    float thiHenHoiKiem, tgHenNop;
    int tgChonNv;

    /// <summary>
    /// Registration happens in Awake, so receivers can reach the panel even before its Start runs.
    /// </summary>
    void Awake() { may = this; }
    /// <summary>
    /// The instance check stops an older panel, destroyed after a newer one has registered, from
    /// clearing the newer registration.
    /// </summary>
    void OnDestroy() { if (may == this) may = null; }

    // ==================== NHẬN TỪ MÁY CHỦ (TargetRpc của PlayerStats gọi) ====================

    public static void NhanTrangThai(string json)
    {
        // The whole quest state arrives as one JSON package and replaces the previous one
        // outright, rather than being merged into it.
        NvChinhGoiTin moi = JsonUtility.FromJson<NvChinhGoiTin>(json);
        // A package that fails to parse, or that lacks td, is ignored, and the previously stored
        // state stays in place.
        if (moi == null || moi.td == null) return;
        // The old package is captured before the swap so that KhiDoiTrangThai can compare the
        // previous state with the new one.
        NvChinhGoiTin cu = goi;
        // goi is replaced even when no panel is registered, so the stored state stays current
        // whether or not the UI exists.
        goi = moi;
        if (may != null) may.KhiDoiTrangThai(cu);
    }

    /// <summary>
    /// Like the receivers that follow, this drops the result silently when no panel is registered.
    /// Nothing is queued for later delivery.
    /// </summary>
    public static void NhanKetQua(bool dung, string maNpc) { if (may != null) may.KhiCoKetQua(dung, maNpc); }
    public static void NhanKetQuaTrinh(int kq) { if (may != null) may.KhiCoKetQuaTrinh(kq); }
    public static void NhanKetQuaXep(int soKhoChiu) { if (may != null) may.KhiCoKetQuaXep(soKhoChiu); }
    public static void NhanKetQuaChoAn(bool tra, int lan) { if (may != null) may.KhiCoKetQuaChoAn(tra, lan); }
    public static void NhanKetQuaDuaLiem(bool dung) { if (may != null) may.KhiCoKetQuaDuaLiem(dung); }
    public static void NhanKetQuaVotBuom(int kq, int conLai) { if (may != null) may.KhiCoKetQuaVotBuom(kq, conLai); }
    public static void NhanKetQuaDuaThu(int kq, int nguoi, int sap) { if (may != null) may.KhiCoKetQuaDuaThu(kq, nguoi, sap); }
    public static void NhanKetQuaLenDay(int mat) { if (may != null) may.KhiCoKetQuaLenDay(mat); }
    /// <summary>
    /// This receiver opens the puzzle board instead of reporting a result, so the server decides
    /// when the puzzle starts.
    /// </summary>
    public static void NhanBatDauGhep() { if (may != null) may.MoBangGhep(); }
    public static void NhanKetQuaGhep(bool dung) { if (may != null) may.KhiCoKetQuaGhep(dung); }
    public static void NhanKetQuaTraoKhan(int kq, string ten, int xu) { if (may != null) may.KhiCoKetQuaTraoKhan(kq, ten, xu); }
    public static void NhanKhan(string nguoiTrao, int xu) { if (may != null) may.MoQuaKhan(nguoiTrao, xu); }
    public static void NhanKetQuaKbb(int nguoi, int npc, int kq, int thangLien, int caoThu, bool haGuc) { if (may != null) may.KhiCoKetQuaKbb(nguoi, npc, kq, thangLien, caoThu, haGuc); }
    public static void NhanKetQuaDo(int buoc, int conLuot) { if (may != null) may.KhiCoKetQuaDo(buoc, conLuot); }
    public static void NhanKetQuaDao(bool trung, int conLuot) { if (may != null) may.KhiCoKetQuaDao(trung, conLuot); }
    public static void NhanKetQuaVachMat(bool dung, string ma) { if (may != null) may.KhiCoKetQuaVachMat(dung, ma); }
    public static void NhanBatDauRen(int[] phang) { if (may != null) may.MoBangRen(phang); }
    public static void NhanKetQuaRen(int cd, int kq) { if (may != null) may.KhiCoKetQuaRen(cd, kq); }
    public static void NhanBatDauLat(int soHop, int soLuot) { if (may != null) may.MoBangLat(soHop, soLuot); }
    public static void NhanKetQuaLat(int o, string thu, int kq, int luot, int soDoi) { if (may != null) may.KhiCoKetQuaLat(o, thu, kq, luot, soDoi); }
    public static void NhanKetQuaHg(int ben, int cach, int doi, int kq, int tinh) { if (may != null) may.KhiCoKetQuaHg(ben, cach, doi, kq, tinh); }
    /// <summary>
    /// This passes the NetworkObject through unchanged, leaving the instance handler to decide what
    /// to do with it.
    /// </summary>
    public static void NhanMoiKy(string nguoiXin, NetworkObject doiTuong) { if (may != null) may.MoMoiKy(nguoiXin, doiTuong); }
    public static void NhanDaKy(string nguoiXin, int xu)
    {
        // No panel is needed here; the notice is shown directly. The coin amount uses the N0
        // format, so it gets group separators from the current culture.
        GameNotice.Show(L.F("Đã ký đơn cho {0}, góp {1} xu làm cầu.", nguoiXin, xu.ToString("N0")), GameNotice.Kind.Good);
    }
    public static void NhanKetQuaKy(string nguoiKy, int xu, int soChuKy)
    {
        // The panel's waiting flag is cleared only when a panel exists. The notice on the next
        // line is shown either way.
        if (may != null) may.choKy = false;
        // The signature total is displayed against a fixed 3; it is not taken from configuration.
        GameNotice.Show(L.F("{0} đã ký đơn (góp {1} xu) · {2}/3 chữ ký.", nguoiKy, xu.ToString("N0"), soChuKy), GameNotice.Kind.Good);
    }
    public static void NhanKetQuaKhai(int sai) { if (may != null) may.KhiCoKetQuaKhai(sai); }
    public static void NhanKetQuaDoan(bool dung, int monDung) { if (may != null) may.KhiCoKetQuaDoan(dung, monDung); }
    public static void NhanKetQuaChiBao(bool dung, int baoDung, bool nangDung) { if (may != null) may.KhiCoKetQuaChiBao(dung, baoDung, nangDung); }
    public static void NhanKetQuaKhoa(int dung, int lech, bool doiKhoa, int[] maCu) { if (may != null) may.KhiCoKetQuaKhoa(dung, lech, doiKhoa, maCu); }
    public static void NhanKetQuaNuoc(bool dung, int soBuoc) { if (may != null) may.KhiCoKetQuaNuoc(dung, soBuoc); }
    public static void NhanKetQuaDuoc(bool dung) { if (may != null) may.KhiCoKetQuaDuoc(dung); }
    public static void NhanKetQuaNhatChuong(int k) { if (may != null) may.KhiNhatChuong(k); }
    public static void NhanKetQuaSong(bool dung, int soChuyen) { if (may != null) may.KhiCoKetQuaSong(dung, soChuyen); }
    public static void NhanKetQuaRuong(bool dung) { if (may != null) may.KhiCoKetQuaRuong(dung); }
    public static void NhanKetQuaBua(bool dung) { if (may != null) may.KhiCoKetQuaBua(dung); }
    public static void NhanKetQuaTang(string ma, bool co) { if (may != null) may.KhiCoKetQuaTang(ma, co); }
    public static void NhanKetQuaDem(int cau, bool dung) { if (may != null) may.KhiCoKetQuaDem(cau, dung); }
    public static void NhanKetQuaTraDo(string ma, int k, bool dung) { if (may != null) may.KhiCoKetQuaTraDo(ma, k, dung); }
    public static void NhanKetQuaGiaiBua(int vat, bool duoc, int conLai) { if (may != null) may.KhiCoKetQuaGiaiBua(vat, duoc, conLai); }
    public static void NhanKetQuaKhach(int kq, int vt, int pu) { if (may != null) may.KhiCoKetQuaKhach(kq, vt, pu); }
    public static void NhanKetQuaDich(string ma, bool dung, int chon) { if (may != null) may.KhiCoKetQuaDich(ma, dung, chon); }
    public static void NhanKetQuaChiMat(bool dung, int chon, int that, int trangThai, int soDung, int soSai) { if (may != null) may.KhiCoKetQuaChiMat(dung, chon, that, trangThai, soDung, soSai); }
    public static void NhanKetQuaGiaoHang(bool dat, int loi, int loiKien) { if (may != null) may.KhiCoKetQuaGiaoHang(dat, loi, loiKien); }
    public static void NhanKetQuaBanhRang(int trangThai) { if (may != null) may.KhiCoKetQuaBanhRang(trangThai); }
    public static void NhanKetQuaLenKho(int ketQua) { if (may != null) may.KhiCoKetQuaLenKho(ketQua); }
    public static void NhanKetQuaKeoCo(bool thang, int ho0, int ho1, int ho2) { if (may != null) may.KhiCoKetQuaKeoCo(thang, ho0, ho1, ho2); }
    public static void NhanKetQuaTruyLua(bool dung) { if (may != null) may.KhiCoKetQuaTruyLua(dung); }
    public static void NhanThiMo(int vong, int conLai) { if (may != null) may.KhiThiMo(vong, conLai); }
    public static void NhanKetQuaThi(int vong, bool dung, bool quaGio, int tong, int soDo, int soTruot, int dapAn) { if (may != null) may.KhiCoKetQuaThi(vong, dung, quaGio, tong, soDo, soTruot, dapAn); }
    /// <summary>
    /// The name and count arrays are forwarded as received. Matching their lengths is left to
    /// KhiCoKetQuaThuGom.
    /// </summary>
    public static void NhanKetQuaThuGom(int lyDo, string[] ten, int[] so) { if (may != null) may.KhiCoKetQuaThuGom(lyDo, ten, so); }
}
