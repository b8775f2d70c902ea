/// <summary>
/// NV40 — "Kỳ Thi Làng": 5 vòng, mỗi vòng là một đề sinh từ hạt giống của các câu đố cũ:
/// 0 quả cầu (NV34) · 1 xe bò (NV35) · 2 bánh răng (NV36) · 3 lẻn kho (NV37) · 4 đám cháy (NV39).
/// </summary>
public static class NhiemVu40De
{
    public const int SO_VONG = 5;

    /// <summary>Đề của vòng này sinh được từ hạt giống không.</summary>
    public static bool CoDe(int vong, int seed)
    {
        switch (vong)
        {
            case 0: return NhiemVu34De.Tao(seed) != null;
            case 1: return NhiemVu35De.Tao(seed) != null;
            case 2: return NhiemVu36De.Tao(seed) != null;
            case 3: return NhiemVu37De.Tao(seed) != null;
            case 4: return NhiemVu39De.Tao(seed) != null;
            default: return false;
        }
    }

    /// <summary>Chấm bài nộp của một vòng.</summary>
    public static bool Cham(int vong, int seed, int[] tl)
    {
        if (tl == null || seed == 0) return false;
        switch (vong)
        {
            case 0: { var d = NhiemVu34De.Tao(seed); return d != null && tl.Length == 1 && tl[0] == d.trom; }
            case 1: { var d = NhiemVu35De.Tao(seed); return d != null && NhiemVu35De.MoPhong(d, tl).dat; }
            case 2: { var d = NhiemVu36De.Tao(seed); return d != null && NhiemVu36De.MoPhong(d, tl).Dat; }
            case 3: { var d = NhiemVu37De.Tao(seed); return d != null && NhiemVu37De.Chay(d, tl).ketQua == 2; }
            case 4: { var d = NhiemVu39De.Tao(seed); return d != null && tl.Length == 2 && NhiemVu39De.SoVoiThat(d, NhiemVu39De.Lan(d, tl[0], tl[1])).Dung; }
            default: return false;
        }
    }
}
