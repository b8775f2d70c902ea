using UnityEngine;

/// <summary>
/// Ví thân quái Sương Quên: mỗi loại quái một tên (trùng tên bộ hoạt ảnh trong
/// Resources/SurvivalQuaiAnim) và cỡ thân. Chọn theo số nhận dạng, nên mọi máy ra cùng một con.
/// </summary>
public static class SurvivalQuaiThan
{
    public struct Than
    {
        public string ten;
        public float nuaRong;   // nửa bề ngang thân ở cỡ 1
        public float nuaCao;    // nửa chiều cao thân ở cỡ 1
    }

    private static readonly Than[] VI =
    {
        new Than { ten = "slime",   nuaRong = 0.55f, nuaCao = 0.45f },
        new Than { ten = "soi",     nuaRong = 0.70f, nuaCao = 0.50f },
        new Than { ten = "boxuong", nuaRong = 0.45f, nuaCao = 0.90f },
        new Than { ten = "nhen",    nuaRong = 0.80f, nuaCao = 0.45f },
        new Than { ten = "golem",   nuaRong = 0.85f, nuaCao = 1.00f },
    };

    /// Thân của con quái mang số nhận dạng này.
    public static bool Lay(int soNhanDang, out Than than)
    {
        than = VI[Mathf.Abs(soNhanDang % VI.Length)];
        return true;
    }

    /// Bán kính trúng đòn của thân ở cỡ đang vẽ.
    public static float BanKinhTrung(Than than, float co)
    {
        return Mathf.Max(0.3f, than.nuaRong) * co;
    }
}
