/// <summary>
/// Item categories numbered 0 to 5, from VuKhi to TieuHao.
/// </summary>
public enum SVLoai
{
    VuKhi = 0,     
    KyNang = 1,
    Giap = 2,
    DaChiSo = 3,
    DaBienHoa = 4,
    TieuHao = 5,
}
