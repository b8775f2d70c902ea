using UnityEngine;

/// <summary>
/// Đồ hoạ của một người chơi: phát hoạt ảnh theo trạng thái, hoặc tô màu
/// tạm khi chưa có bộ hoạt ảnh.
/// </summary>
public class SurvivalVisual : MonoBehaviour
{
    /// <summary>
    /// Code = group×4 + direction (0 down, 1 up, 2 left, 3 right). For example DI + 3 = 7 gives
    /// "walk_RIGHT".
    /// </summary>
    public const byte DUNG      = 0;   // + H
    public const byte DI        = 4;   // + H
    public const byte DANH      = 8;   // + H
    /// <summary>
    /// HON and CHET have no direction. They are checked before the division, so 14 and 15 give "".
    /// </summary>
    public const byte HON       = 12;
    public const byte CHET      = 13;
    public const byte BAN       = 16;  // + H
    public const byte NEM       = 20;  // + H
    public const byte TRUNG     = 24;  // + H
    public const byte KHIEN_DUNG = 28; // + H
    public const byte KHIEN_DI  = 32;  // + H

    /// <summary>
    /// The order must match the direction offsets 0–3.
    /// </summary>
    static readonly string[] HUONG = { "DOWN", "UP", "LEFT", "RIGHT" };

    [Tooltip("Năm bộ Animator Controller, mỗi màu một bộ (color_1 → color_5).\n\n"
             + "Bỏ trống hết cũng chạy được: nhân vật thành ô vuông năm màu để test luật chơi.")]
    public RuntimeAnimatorController[] boMau = new RuntimeAnimatorController[5];

    [Header("Hoạt ảnh")]
    [Tooltip("Animator trên chính object này. Để trống thì tự tìm.")]
    public Animator hoatAnh;

    [Header("Khi chưa có đồ hoạ")]
    [Tooltip("Ảnh thân. Để trống thì tự tìm SpriteRenderer.")]
    public SpriteRenderer anhThan;

    /// <summary>
    /// Empty means nothing has been played yet on the current controller.
    /// </summary>
    string tenDangDien = "";

    int mauHienTai = 1;
    static readonly Color[] MAU_TAM =
    {
        new Color(0.92f, 0.36f, 0.30f), new Color(0.30f, 0.62f, 0.92f),
        new Color(0.42f, 0.80f, 0.45f), new Color(0.94f, 0.78f, 0.30f),
        new Color(0.72f, 0.45f, 0.88f)
    };

    void Awake()
    {
        if (hoatAnh == null) hoatAnh = GetComponent<Animator>();
        if (anhThan == null) anhThan = GetComponent<SpriteRenderer>();
    }

    public void DatMau(int mau1Den5)
    {
        // Out-of-range values are clamped: 0 becomes 1, 9 becomes 5.
        mauHienTai = Mathf.Clamp(mau1Den5, 1, 5);
        int i = mauHienTai - 1;
        if (boMau != null && i < boMau.Length && boMau[i] != null && hoatAnh != null)
        {
            hoatAnh.runtimeAnimatorController = boMau[i];
            tenDangDien = "";       // bộ mới, phải phát lại từ đầu
            return;
        }
        // The fallback tint is applied only when this color has no controller.
        if (anhThan != null) anhThan.color = MAU_TAM[i];
    }

    /// <summary>
    /// Trạng thái giữ nguyên nếu đúng là cái đang phát — không cần gọi mỗi khung.
    /// </summary>
    public void Dien(byte trangThai)
    {
        string ten = TenState(trangThai);
        if (string.IsNullOrEmpty(ten) || ten == tenDangDien) return;
        // The name is recorded before the Animator check. A state asked for without a controller
        // counts as playing until DatMau clears it.
        tenDangDien = ten;

        if (hoatAnh == null || hoatAnh.runtimeAnimatorController == null) return;
        hoatAnh.Play(ten);
    }

    /// <summary>
    /// Phát lại từ đầu, kể cả khi đang phát đúng trạng thái này.
    /// </summary>
    public void DienLai(byte trangThai)
    {
        string ten = TenState(trangThai);
        if (string.IsNullOrEmpty(ten)) return;
        tenDangDien = ten;
        if (hoatAnh == null || hoatAnh.runtimeAnimatorController == null) return;
        // Layer 0 at normalized time 0 restarts the clip.
        hoatAnh.Play(ten, 0, 0f);
    }

    /// <summary>Đổi mã trạng thái ra tên state trong Animator.</summary>
    static string TenState(byte t)
    {
        if (t == HON) return "idle_" + HUONG[0];
        if (t == CHET) return "death";

        // Codes 36 and above give group 9 or more and fall to "".
        int nhom = t / 4;      // 0..8
        int h = t % 4;         // 0 xuống · 1 lên · 2 trái · 3 phải
        if (h < 0 || h >= HUONG.Length) return "";
        switch (nhom)
        {
            case 0: return "idle_" + HUONG[h];
            case 1: return "walk_" + HUONG[h];
            case 2: return "attack_" + HUONG[h];
            case 4: return "bow_" + HUONG[h];
            case 5: return "throw_" + HUONG[h];
            case 6: return "hit_" + HUONG[h];
            case 7: return "shield_block_" + HUONG[h];
            case 8: return "shield_walk_" + HUONG[h];
            default: return "";
        }
    }
}
