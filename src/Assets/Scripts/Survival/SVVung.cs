using System.Collections.Generic;
using UnityEngine;

// Một vùng tồn tại một lúc trên bản đồ Sương Quên (lửa, lốc, kết giới...), cứ mỗi nhịp lại tác động lên ai đứng trong.
public class SVVung
{
    public int id;
    public string kieu = "";
    public string chu = "";
    public SVVatPham vuKhi;
    public Vector2 tam;
    public Vector2 vanToc;
    public bool bamChu;            // đi theo chủ
    public float banKinh;
    public float banKinhTrong;
    public float banKinhSat;       // tầm kéo về tâm, 0 = bằng bán kính
    public float gocNon;           // > 0: vùng hình nón
    public Vector2 huongNon;
    public float giay;
    public float tre;
    public float nhip;
    public float het;
    public float hanNhip;

    public float satThuong;
    public float chay;
    public float cham;
    public float giayCham;
    public float choang;
    public float day;
    public float keoVeTam;
    public float hoiPhanTram;
    public bool chiChu;            // chỉ hồi cho chủ
    public bool moiNguoiTrong;     // hồi cho mọi người đứng trong
    public bool motKe;             // mỗi nhịp chỉ chích kẻ gần tâm nhất
    public bool khongQuai;
    public float giayMoiKe;        // một kẻ chỉ bị dính lại sau bấy nhiêu giây
    public Dictionary<object, float> hanKe;

    public SVVung Sao()
    {
        var s = (SVVung)MemberwiseClone();
        s.hanKe = null;
        return s;
    }
}
