using System;
using System.Collections.Generic;

/// <summary>
/// TIẾN ĐỘ NHIỆM VỤ CHÍNH của một tài khoản — lưu JSON trong accounts.nv_chinh.
/// nv = nhiệm vụ đang làm; buoc: 0 chưa nhận · 1 đang làm · 2 xong việc, về báo · 3 đã xong.
/// </summary>
[Serializable]
public class NvChinhTienDo
{
    public int nv = 1;
    public int buoc;

    // NV1: chào dân làng, câu hỏi của Trưởng Làng
    public List<string> gap = new List<string>();
    public List<int> cau = new List<int>();
    public int cauDang;
    // Lời khai / khách mời / người đã nghe (dùng chung nhiều nhiệm vụ)
    public List<string> nghe = new List<string>();

    // NV4: xương cho chó
    public int xuong;
    public int lanChoAn;
    // NV5: liềm
    public int monCam;
    public int monDung;
    // NV6: bướm
    public List<int> buom = new List<int>();
    public List<int> daBat = new List<int>();
    // NV7: thư nặc danh
    public List<int> thuGio = new List<int>();
    public List<int> thuSap = new List<int>();
    public List<int> manh = new List<int>();
    public List<int> daGiao = new List<int>();
    public List<int> thuHong = new List<int>();
    // NV8: hộp nhạc
    public List<int> nhacKhoang = new List<int>();
    public List<int> nhacNguoi = new List<int>();
    // NV10: khăn may mắn
    public bool daNhanKhan;
    public string khanTu = "";
    public int khanXu;
    public string khanTraoCho = "";
    public int khanTraoXu;
    // NV11: kéo búa bao
    public NhiemVu11DuLieu.Luat kbbLuat;
    public int kbbNguoi;
    // NV12: que dò
    public int luotDo;
    public List<int> doLs = new List<int>();   // x*10, y*10, số bước — mỗi lần dò 3 số
    public int doLanSac;
    public bool coHu;
    public float huX, huY;
    // NV13: kẻ giả mạo
    public List<int> gmCau = new List<int>();
    public int gmGia = -1;
    public int gmLanSai;
    // NV15: đổi đồ
    public List<int> dcNpc = new List<int>();
    public int dcCam;
    public int dcLanDoi;
    // NV17: hoà giải
    public List<int> hgTinh = new List<int>();
    public List<int> hgGian = new List<int>();
    public int hgCam = -1;
    public int hgCau;
    public List<int> hgLog = new List<int>();
    public int hgLanVo;
    // NV18: chữ ký
    public List<string> kyTen = new List<string>();
    public List<string> kyTk = new List<string>();
    public List<int> kyXu = new List<int>();
    public int kyNgay;
    public int kySoLan;
    // NV19: tin đồn
    public int tdAi;
    public List<int> tdGoc = new List<int>();
    public List<int> tdNguoi = new List<int>();
    public List<int> tdTat = new List<int>();
    public List<int> tdBan = new List<int>();
    public List<int> tdChuyen = new List<int>();
    public int tdSai;
    // NV20: người gác câm
    public int gcMon = -1;
    public List<int> gcHoi = new List<int>();
    public List<int> gcTra = new List<int>();
    public int gcLanSai;
    // NV21: cân bao hạt
    public int cbBao = -1;
    public int cbNang = -1;
    public List<int> cbTrai = new List<int>();
    public List<int> cbPhai = new List<int>();
    public List<int> cbKq = new List<int>();
    public int cbLanSai;
    public long cbHen;
    // NV22: khoá hạt ngọc
    public List<int> okMa = new List<int>();
    public List<int> okThu = new List<int>();
    public List<int> okKq = new List<int>();
    public int okLanDoi;
    // NV23: đong nước muối
    public int rnCan;
    public List<int> rnCap = new List<int>();
    public int rnIt;
    // NV24: đuốc hầm (mỗi bit một ô 5×5)
    public int dtBan;
    public int dtLanBay;
    // NV25: chuông gió
    public List<string> cgMap = new List<string>();
    public List<int> cgCo = new List<int>();
    public List<float> cgX = new List<float>();
    public List<float> cgY = new List<float>();
    public List<int> cgNhat = new List<int>();
    // NV26: qua sông
    public int qsDo;
    public List<int> qsHai = new List<int>();
    public int qsCho;
    public int qsBo;
    public int qsIt;
    // NV27: xếp rương
    public int xhRong, xhCao;
    public List<int> xhManh = new List<int>();
    // NV28: vẽ bùa một nét
    public List<int> vnDiem = new List<int>();
    public List<int> vnCanh = new List<int>();
    // NV29: tặng món
    public List<string> tmTang = new List<string>();
    // NV30: điều tra dân số
    public List<int> dtCau = new List<int>();
    public List<int> dtDung = new List<int>();
    public List<long> dtKhoa = new List<long>();
    // NV31: trả đồ thất lạc
    public List<int> dlTui = new List<int>();
    public List<int> dlTra = new List<int>();
    // NV32: giải bùa
    public List<int> ybVat = new List<int>();
    public List<int> ybHieu = new List<int>();
    public List<int> ybXong = new List<int>();
    // NV33: khách phương xa
    public List<int> khCau = new List<int>();
    public List<int> khPu = new List<int>();
    public List<int> khBuoc = new List<int>();
    public bool khQuen;
    // NV34: quả cầu tua lại
    public int qcSeed;
    public int qcDem;
    public int qcDung;
    public int qcSaiDem;
    public int qcLanSai;
    public long qcHen;
    // NV35–39: đề sinh từ hạt giống
    public int ghSeed;
    public int brSeed;
    public int lkSeed;
    public int kcSeed;
    public List<int> kcNghe = new List<int>();
    public long kcHen;
    public int kcLanThua;
    public int chSeed;
    // NV40: kỳ thi làng (5 vòng)
    public List<int> thiSeed = new List<int>();
    public List<long> thiBatDau = new List<long>();
    public List<int> thiKq = new List<int>();
    public long thiHen;
    public int thiLanTruot;
    // NV41+: thu gom
    public List<int> tgDa = new List<int>();
    public List<string> tgLoai = new List<string>();
    public int tgNgay;
    public int tgHomNay;
}

/// <summary>Gói trạng thái server gửi xuống client (TargetNvTrangThai).</summary>
[Serializable]
public class NvChinhGoiTin
{
    public NvChinhTienDo td;
    public bool duocNhan;
    public bool laAdmin;
}
