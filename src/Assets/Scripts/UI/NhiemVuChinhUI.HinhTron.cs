using UnityEngine;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Sprite hình tròn trắng 128x128, viền khử răng cưa, tạo một lần rồi dùng lại.
    /// Viền 63 px mỗi phía để co giãn dạng sliced mà không méo mép.
    /// </summary>
    private static Sprite HinhTron()
    {
        if (hinhTron != null)
        {
            return hinhTron;
        }

        const int kichThuoc = 128;
        Texture2D texture = new Texture2D(kichThuoc, kichThuoc, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;

        Color32[] diemAnh = new Color32[kichThuoc * kichThuoc];
        float banKinh = kichThuoc / 2f;
        for (int y = 0; y < kichThuoc; y++)
        {
            // Sampling at pixel centres (+0.5) keeps the disc symmetric about the texture centre
            // at 64.
            float dy = y + 0.5f - banKinh;
            for (int x = 0; x < kichThuoc; x++)
            {
                float dx = x + 0.5f - banKinh;
                float khoangCach = Mathf.Sqrt(dx * dx + dy * dy);
                // Gives a one-pixel soft edge. A pixel centre 63.5 from the middle gets (64 -
                // 63.5) * 255 = 127 alpha, and anything 64 or more away gets 0.
                byte doTrong = (byte)(Mathf.Clamp01(banKinh - khoangCach) * 255f);
                diemAnh[y * kichThuoc + x] = new Color32(255, 255, 255, doTrong);
            }
        }

        texture.SetPixels32(diemAnh);
        // The texture is non-readable after this, so its pixels cannot be changed later.
        texture.Apply(false, true);

        hinhTron = Sprite.Create(
            texture,
            new Rect(0f, 0f, kichThuoc, kichThuoc),
            new Vector2(0.5f, 0.5f),
            100f,
            0u,
            SpriteMeshType.FullRect,
            new Vector4(63f, 63f, 63f, 63f));
        return hinhTron;
    }
}
