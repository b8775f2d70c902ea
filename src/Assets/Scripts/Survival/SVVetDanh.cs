using System.Collections.Generic;
using UnityEngine;

// Một vết đánh trong trận Sương Quên: hình, chỗ, sát thương và các hiệu ứng kèm theo khi trúng.
public class SVVetDanh
{
    public SVHinh hinh;
    public Vector2 goc;
    public Vector2 huong = Vector2.down;
    public float tam;
    public float banKinh;
    public float banKinhTrong;
    public float gocQuet;
    public float nuaRong;
    public float satThuong;
    public float tre;
    public string fx = "";
    public bool phu;            // vết phụ, biến hoá không gắn thêm gói nổ
    public bool veChu;          // bay quay về chủ
    public bool khongDoi;       // phản đòn không dội được
    public bool xuyenTuong;
    public bool boQuaGiap;
    public bool chacChiMang;
    public int xuyen;

    // Trạng thái gây cho người trúng
    public float troi;
    public float cham;
    public float giayCham;
    public float choang;
    public float chay;
    public int doc;
    public bool dongBang;
    public bool demBang;
    public float day;
    public float dayRa;
    public float hut;
    public float keo;

    // Nảy sang kẻ khác
    public int nay;
    public int nayNguoi;
    public float nayTam;
    public float nayHeSo;
    public string nayFx = "";
    public List<object> daTrung;

    // Nổ tại điểm trúng
    public float noBanKinh;
    public float noSatThuong;
    public float noTre;
    public float noChay;
    public string noFx = "";

    public bool lanMin;
    public List<SVVetDanh> theoDich;   // vết nổ thêm tại chỗ trúng
    public SVVung vungKhiNo;           // vùng để lại khi nổ

    public SVVetDanh Sao()
    {
        var s = (SVVetDanh)MemberwiseClone();
        if (theoDich != null) s.theoDich = theoDich.ConvertAll(v => v.Sao());
        if (daTrung != null) s.daTrung = new List<object>(daTrung);
        return s;
    }
}
