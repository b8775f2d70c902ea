using System.Collections.Generic;
using UnityEngine;

// Hồ sơ một người trong trận Sương Quên, chỉ server giữ: máu, nội lực, đồ mang theo và các mốc hiệu ứng (Time.time).
public class SVNguoiChoi
{
    public string taiKhoan = "";
    public string tenNhanVat = "";
    public int mauNhanVat = 1;              // bộ màu hoạt ảnh 1-5
    private float mauGoc = SurvivalConfig.MAU_NEN;

    public float mau, mauToiDa, mp, mpToiDa, tongGiap;
    public float no;
    public int diem, hang, soLanHa;
    public float giaySongSot, mocDiemSongSot;
    public bool daChet, laHon, daMoRuongLanNao;

    // Đồ
    public readonly List<SVVatPham> baLo = new List<SVVatPham>();
    public readonly SVVatPham[] vuKhi = new SVVatPham[SurvivalConfig.SO_O_VU_KHI];
    public readonly SVVatPham[] kyNang = new SVVatPham[SurvivalConfig.SO_O_KY_NANG];
    public readonly SVVatPham[] giap = new SVVatPham[3];
    public int oVuKhiDangCam;
    private float daNhe;

    // Hồi chiêu
    public readonly float[] hetHoiVuKhi = new float[SurvivalConfig.SO_O_VU_KHI];
    public readonly float[] hetHoiKyNang = new float[SurvivalConfig.SO_O_KY_NANG];
    public readonly float[] hetLuotKep = new float[SurvivalConfig.SO_O_KY_NANG];
    public readonly float[] hetQuayVe = new float[SurvivalConfig.SO_O_KY_NANG];
    public readonly Vector2[] viTriQuayVe = new Vector2[SurvivalConfig.SO_O_KY_NANG];
    public float hetNgungHoiMp, hetGiaoTranh, hetGong;
    public string maDemDon = "";
    public int demDon;
    public float hetDemDon;
    public int lienSatCon;
    public float hetLienSat, hetDatChay, hetLocLua, hetGaiBang, hetVongTieu;

    // Trạng thái xấu
    public float hetTroi, hetMienTroi, hetChoang, hetMienNgung;
    public float hetCham, mucCham;
    public float hetChay, chayDaBao, hanBaoChay;
    public float hetDoc;
    public int docTang;
    public int bangDem;
    public float hetBangDem;

    // Trạng thái tốt
    public float hetMienThuong;
    public float khien, hetKhien;
    public SVBac khienBac;
    public float hetTangHinh;
    public SVBac tangHinhBac;
    public bool dangTangHinhCu;
    public float hetTangToc, mucTangToc;
    public float hetTangCong, mucTangCong;
    public float hetPhanDon;
    public int phanDonCon;
    public SVBac phanDonBac;

    // Tuyệt Kỹ
    public string[] tkLuaChon;
    public string tuyetKy = "";
    public bool tkDaChon, tkDaDung;
    public float hetKhongLo, hetBongMa, hetHuyetQuy, hetThep, hetPhuongHoang;
    public float hetMatThan, hetGuiMatThan, hetChuSuong;
    public readonly Vector3[] tuaLichSu = new Vector3[60];   // x, y = chỗ đứng; z = máu
    public readonly float[] tuaLuc = new float[60];
    public int tuaDau;
    public float hetGhiTua;

    public bool DangTroi => Time.time < hetTroi;
    public bool DangChoang => Time.time < hetChoang;
    public bool DangBongMa => Time.time < hetBongMa;
    public bool DangMienThuong => Time.time < hetMienThuong;
    public bool DangTangHinh => Time.time < hetTangHinh;
    public bool DangThep => Time.time < hetThep;
    public bool DangKhongLo => Time.time < hetKhongLo;
    public bool TkSan => tkDaChon && !tkDaDung && !string.IsNullOrEmpty(tuyetKy) && no >= SurvivalConfig.NO_TOI_DA;
    public bool BaLoDay => baLo.Count >= SurvivalConfig.SO_O_BA_LO;

    /// Vào trận: máu khởi đầu theo máu nông trại, túi rỗng.
    public void BatDauTran(float mauNongTrai, int mauNhanVat)
    {
        this.mauNhanVat = Mathf.Clamp(mauNhanVat, 1, 5);
        mauGoc = SurvivalConfig.MauKhoiDau(mauNongTrai);
        for (int i = 0; i < tuaLuc.Length; i++) tuaLuc[i] = -1f;
        TinhLaiChiSo();
        mau = mauToiDa;
        mp = mpToiDa;
        mocDiemSongSot = Time.time;
    }

    public void CongNo(float so)
    {
        no = Mathf.Clamp(no + so, 0f, SurvivalConfig.NO_TOI_DA);
    }

    /// Tính lại máu tối đa, nội lực tối đa, giáp và độ nhẹ từ đồ đang mặc.
    public void TinhLaiChiSo()
    {
        float daMau = 0f, daNoi = 0f, daGiap = 0f, giapMac = 0f;
        daNhe = 0f;
        foreach (var v in DoDangMac())
        {
            daMau += v.TongDa(SVChiSo.Mau);
            daNoi += v.TongDa(SVChiSo.Noi);
            daGiap += v.TongDa(SVChiSo.Giap);
            daNhe += v.TongDa(SVChiSo.Nhe);
            var g = v.Goc();
            if (g != null && g.loai == SVLoai.Giap) giapMac += g.giapCoBan * SurvivalConfig.HeSoBac(v.bac);
        }
        mauToiDa = (mauGoc + daMau) * (DangKhongLo ? 1f + SurvivalTuyetKy.KHONG_LO_MAU : 1f);
        mpToiDa = SurvivalConfig.MP_KHOI_DAU + daNoi;
        tongGiap = giapMac + daGiap;
        mau = Mathf.Min(mau, mauToiDa);
        mp = Mathf.Min(mp, mpToiDa);
    }

    /// Tốc chạy hiện tại: đá nhẹ, tăng tốc, bị chậm, Khổng Lồ, Thép Nguội.
    public float TocChay()
    {
        float toc = SurvivalConfig.TOC_CHAY_NEN * (1f + daNhe);
        if (Time.time < hetTangToc) toc *= 1f + mucTangToc;
        if (Time.time < hetCham) toc *= 1f - Mathf.Clamp01(mucCham);
        if (DangKhongLo) toc *= 1f - SurvivalTuyetKy.KHONG_LO_CHAM;
        if (DangThep) toc *= 1f - SurvivalTuyetKy.THEP_CHAM;
        return toc;
    }

    public SVVatPham VuKhiDangCam() => vuKhi[Mathf.Clamp(oVuKhiDangCam, 0, vuKhi.Length - 1)];

    /// Món này có đang được mang trên tay không (một trong hai ô vũ khí).
    public bool DangGiu(SVVatPham v)
    {
        foreach (var x in vuKhi) if (ReferenceEquals(x, v)) return true;
        return false;
    }

    private IEnumerable<SVVatPham> DoDangMac()
    {
        foreach (var v in vuKhi) if (v != null) yield return v;
        foreach (var v in giap) if (v != null) yield return v;
    }

    /// Mọi món đang mang: ba lô và đồ đang mặc (đá cắm đi theo món).
    public List<SVVatPham> TatCaDangCo()
    {
        var ds = new List<SVVatPham>(baLo);
        foreach (var v in vuKhi) if (v != null) ds.Add(v);
        foreach (var v in kyNang) if (v != null) ds.Add(v);
        foreach (var v in giap) if (v != null) ds.Add(v);
        return ds;
    }

    /// Những món đang có ít nhất một viên đá cắm.
    public List<SVVatPham> CacMonCoDa()
    {
        var ds = new List<SVVatPham>();
        foreach (var v in TatCaDangCo())
        {
            if (v.daCam == null) continue;
            foreach (var d in v.daCam)
                if (d != null) { ds.Add(v); break; }
        }
        return ds;
    }

    public SVVatPham TimTheoMaRieng(int maRieng)
    {
        foreach (var v in TatCaDangCo())
        {
            if (v.maRieng == maRieng) return v;
            if (v.daCam == null) continue;
            foreach (var d in v.daCam)
                if (d != null && d.maRieng == maRieng) return d;
        }
        return null;
    }

    /// Cho vào ba lô; đồ tiêu hao cùng loại thì gộp. false là ba lô đầy.
    public bool Nhet(SVVatPham v)
    {
        if (v == null) return false;
        var g = v.Goc();
        if (g != null && g.loai == SVLoai.TieuHao)
        {
            foreach (var x in baLo)
            {
                if (x.ma != v.ma || x.bac != v.bac) continue;
                x.soLuong += Mathf.Max(1, v.soLuong);
                return true;
            }
        }
        if (BaLoDay) return false;
        baLo.Add(v);
        return true;
    }

    /// Gỡ món ra khỏi bất cứ chỗ nào nó đang ở: ba lô, ô trang bị, hay ô đá của món khác.
    public bool GoKhoiMoiNoi(SVVatPham v)
    {
        if (v == null) return false;
        if (baLo.Remove(v)) return true;
        if (GoKhoiO(vuKhi, v) || GoKhoiO(kyNang, v) || GoKhoiO(giap, v)) return true;
        foreach (var m in TatCaDangCo())
            if (m.daCam != null && GoKhoiO(m.daCam, v)) return true;
        return false;
    }

    private static bool GoKhoiO(SVVatPham[] o, SVVatPham v)
    {
        for (int i = 0; i < o.Length; i++)
        {
            if (!ReferenceEquals(o[i], v)) continue;
            o[i] = null;
            return true;
        }
        return false;
    }
}
