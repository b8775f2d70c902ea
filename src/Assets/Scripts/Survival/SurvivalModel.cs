using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Khuôn của một món đồ: cái gì, loại gì, chỉ số ra sao.
/// </summary>
[System.Serializable]
public class SVMon
{
    [Header("Nhận dạng")]
    [Tooltip("Mã định danh, đi vào gói tin mạng và bảng xếp hạng.\n\n"
             + "TUYỆT ĐỐI KHÔNG ĐỔI sau khi đã phát hành: client cũ sẽ đọc ra món khác.")]
    public string ma;
    [Tooltip("Tên hiện cho người chơi. Đổi thoải mái, không ảnh hưởng gì.")]
    public string ten;
    [Tooltip("Tên file ảnh trong Resources/SurvivalIcons (không cần đuôi .png).\n\n"
             + "Chỉ dùng khi ô 'Anh' của asset để trống. "
             + "Kéo ảnh vào ô 'Anh' thì bỏ qua ô này.")]
    public string icon;
    [Tooltip("Loại món. ĐỔI CÁI NÀY LÀ ĐỔI CẢ CÁCH DÙNG — cân nhắc kỹ.")]
    public SVLoai loai;
    [Tooltip("Họ vũ khí: quyết định đòn đánh ra hình gì, và đá biến hoá tác động thế nào.\n"
             + "Chỉ có nghĩa với vũ khí.")]
    public SVHo ho;

    [Header("Vũ khí")]
    [Tooltip("Sát thương gốc ở bậc THƯỜNG. Bậc cao hơn tự nhân theo hệ số bậc "
             + "(Thường ×1 · Khá ×1.25 · Hiếm ×1.55 · Cổ ×2).")]
    public float satThuong;
    [Tooltip("Số đòn mỗi giây. Càng cao càng đánh nhanh.")]
    public float nhipDanh;
    [Tooltip("Tầm với, tính bằng đơn vị thế giới (1 = 1 ô tile).")]
    public float tam;
    [Tooltip("MP tốn mỗi đòn. Để 0 là đánh không tốn gì.")]
    public float mpMoiDon;
    [Tooltip("Bắn ra mấy viên một lần. Phi Tiêu là 3.")]
    public int soDanMoiDon = 1;
    [Tooltip("Góc quét, tính bằng độ. Chỉ dùng cho họ Cận và Gậy Lửa.")]
    public float gocQuet;
    [Tooltip("Bán kính vụ nổ. Chỉ dùng cho họ Nổ.")]
    public float banKinhNo;
    [Tooltip("Bao lâu thì nổ, tính bằng giây. Chỉ dùng cho họ Nổ.")]
    public float treNo;

    [Header("Kỹ năng")]
    [Tooltip("Hồi chiêu, tính bằng giây.")]
    public float hoiChieu;
    [Tooltip("MP tốn mỗi lần dùng.")]
    public float mpMoiLan;
    [Tooltip("Ý nghĩa tuỳ kỹ năng: quãng lướt, lượng chắn, lượng máu hồi...")]
    public float giaTri;
    [Tooltip("Hiệu lực kéo dài mấy giây.")]
    public float thoiLuong;

    [Header("Giáp")]
    [Tooltip("Đeo vào ô nào: Mũ, Áo hay Giày.")]
    public SVOGiap oGiap;
    [Tooltip("Giáp cộng thêm ở bậc Thường.")]
    public float giapCoBan;

    [Header("Đá")]
    [Tooltip("Đá chỉ số này cộng vào chỉ số nào.")]
    public SVChiSo chiSo;
    [Tooltip("Đá biến hoá này đổi cách đánh theo kiểu nào.\n\n"
             + "LƯU Ý: hiệu quả thật của đá biến hoá nằm trong code "
             + "(SurvivalCombat), không chỉnh được ở đây. "
             + "Ô này chỉ nói nó thuộc kiểu nào.")]
    public SVBienHoa bienHoa;

    [Header("Tiêu hao")]
    [Tooltip("Dùng vào thì xảy ra chuyện gì.")]
    public SVTieuHao tacDung;
    [Tooltip("Lượng tác dụng: hồi bao nhiêu máu, chắn bao nhiêu...")]
    public float luong;

    [Header("Rơi đồ")]
    [Tooltip("Bậc thấp nhất món này có thể rơi ra. Đá biến hoá luôn là Cổ.")]
    public SVBac bacToiThieu;
    [Tooltip("Giá trị đá theo bậc: [0] Thường · [1] Hiếm · [2] Cổ.\n"
             + "Đá chỉ có 3 bậc, KHÔNG có bậc Khá — đừng để mảng khác 3 ô.")]
    public float[] mucDa = new float[3];
    [Tooltip("Có rơi từ rương thường không.\n\n"
             + "Tắt thì món này chỉ ra từ Két Cổ, trùm khu hoặc kiện tiếp tế — "
             + "đá biến hoá đang tắt ô này.")]
    public bool roiTuRuongThuong = true;

    /// <summary>Một dòng ngắn tả món này, hiện trong tooltip và bảng túi đồ.</summary>
    public string MoTaNgan()
    {
        // Stones and consumables fall to default and get an empty string. "0.#" rounds to one
        // decimal, so nhipDanh 1.25 shows as "1.3".
        switch (loai)
        {
            case SVLoai.VuKhi:
                return string.Format("{0:0} sát thương · {1:0.#} đòn/giây · tầm {2:0.#}",
                                     satThuong, nhipDanh, tam);
            case SVLoai.KyNang:
                // The MP part is appended only when mpMoiLan is above 0, so a free skill shows
                // just its cooldown.
                return string.Format("Hồi chiêu {0:0.#}s", hoiChieu)
                     + (mpMoiLan > 0f ? string.Format(" · {0:0} MP", mpMoiLan) : "");
            case SVLoai.Giap:
                return string.Format("+{0:0} giáp", giapCoBan);
            default:
                return "";
        }
    }
}

/// <summary>
/// Một món đồ cụ thể mà người chơi giữ: khuôn + bậc + đá cắm vào.
/// </summary>
[System.Serializable]
public class SVVatPham
{
    /// <summary>
    /// Shared by every instance and starting at 1 when the type loads. Each constructor call takes
    /// the next number.
    /// </summary>
    private static int demMaRieng = 1;

    /// <summary>Mã khuôn, tra <see cref="SurvivalCatalog"/> ra <see cref="SVMon"/>.</summary>
    public string ma;
    public SVBac bac;

    /// <summary>Mã cấp theo từng món, KHÔNG phải mã theo khuôn.</summary>
    public int maRieng;
    public SVVatPham[] daCam;
    /// <summary>Mức luyện của riêng món này.</summary>
    public float luyen = 0f;

    public int soLuong = 1;

    public SVVatPham()
    {
        maRieng = demMaRieng++;
    }

    public SVMon Goc() => SurvivalCatalog.Tra(ma);

    /// <summary>Món này có mấy ô đá, ở bậc hiện tại.</summary>
    public int SoO()
    {
        SVMon mon = Goc();
        // An unknown ma gives 0 slots, so ChuanHoaO will shrink daCam to an empty array.
        if (mon == null) return 0;

        // Đá và đồ tiêu hao không có ô.
        if (mon.loai == SVLoai.DaChiSo || mon.loai == SVLoai.DaBienHoa
         || mon.loai == SVLoai.TieuHao) return 0;

        // Kỹ năng không cắm được đá.
        if (mon.loai == SVLoai.KyNang) return 0;

        // Slot count depends only on bac, so raising the tier can add slots.
        return SurvivalConfig.SoOTheoBac(bac);
    }

    /// <summary>
    /// Cho mảng đá cắm đúng bằng số ô — thêm thì bù null, bớt thì cắt.
    /// Gọi mỗi lần đụng tới đá, để không cần biết nó lấy từ save cũ hay mới.
    /// </summary>
    public void ChuanHoaO()
    {
        int so = SoO();
        // When the length already matches, the same array instance is kept.
        if (daCam != null && daCam.Length == so) return;

        SVVatPham[] moi = new SVVatPham[so];
        // When shrinking, stones past the new length are dropped, not returned. With 3 stones and
        // 2 slots, indexes 0 and 1 stay.
        if (daCam != null)
            for (int i = 0; i < so && i < daCam.Length; i++) moi[i] = daCam[i];
        daCam = moi;
    }

    public bool ConOTrong()
    {
        // After ChuanHoaO daCam is never null. With zero slots this returns false.
        ChuanHoaO();
        for (int i = 0; i < daCam.Length; i++)
            if (daCam[i] == null) return true;
        return false;
    }

    /// <summary>Cắm đá vào ô trống đầu tiên. false là hết chỗ.</summary>
    public bool CamDa(SVVatPham da)
    {
        if (da == null) return false;
        // There is no check on what da is. Any item, even the same instance twice, can be placed.
        ChuanHoaO();
        for (int i = 0; i < daCam.Length; i++)
        {
            if (daCam[i] == null)
            {
                daCam[i] = da;
                return true;
            }
        }
        return false;
    }

    /// <summary>Tổng một loại đá, ĐÃ nhân bậc.</summary>
    public float TongDa(SVChiSo loai)
    {
        // This reads daCam as stored, without ChuanHoaO. An array longer than SoO() still counts
        // every stone in it.
        if (daCam == null) return 0f;
        float tong = 0f;
        for (int i = 0; i < daCam.Length; i++)
        {
            SVVatPham da = daCam[i];
            if (da == null) continue;
            SVMon m = da.Goc();
            // Only DaChiSo stones of the requested stat count. DaBienHoa stones never add here.
            if (m == null || m.loai != SVLoai.DaChiSo || m.chiSo != loai) continue;
            tong += SurvivalConfig.GiaTriDa(m, da.bac);
        }
        return tong;
    }

    /// <summary>Có đang cắm đá biến hoá kiểu này không.</summary>
    public bool CoBienHoa(SVBienHoa bh)
    {
        // Like TongDa, this does not normalize first.
        if (daCam == null) return false;
        for (int i = 0; i < daCam.Length; i++)
        {
            SVVatPham da = daCam[i];
            if (da == null) continue;
            SVMon m = da.Goc();
            if (m != null && m.loai == SVLoai.DaBienHoa && m.bienHoa == bh) return true;
        }
        return false;
    }

    /// <summary>
    /// The array length is kept and every slot becomes null. The list holds stones in slot order
    /// and skips empty slots.
    /// </summary>
    public List<SVVatPham> RutHetDa()
    {
        List<SVVatPham> ra = new List<SVVatPham>();
        if (daCam == null) return ra;
        for (int i = 0; i < daCam.Length; i++)
        {
            if (daCam[i] != null) ra.Add(daCam[i]);
            daCam[i] = null;
        }
        return ra;
    }

    public string TenDayDu()
    {
        SVMon m = Goc();
        if (m == null) return "(lỗi)";
        string bac = SurvivalConfig.TenBac(this.bac);
        // Stones and consumables show only their name, with no tier in brackets.
        if (m.loai == SVLoai.DaChiSo || m.loai == SVLoai.DaBienHoa
            || m.loai == SVLoai.TieuHao) return m.ten;
        return m.ten + " [" + bac + "]";
    }
}
