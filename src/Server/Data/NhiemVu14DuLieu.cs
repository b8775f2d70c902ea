/*
 * Generates and grades rhythm patterns for a three-stage tapping task. For a given stage, BocMau
 * builds the gaps in milliseconds between strikes. Cham then compares a player's gaps against that
 * pattern within a tolerance.
 */
using System;

// Nhịp Búa Thợ Rèn — dữ liệu chuỗi NV phụ 5 (rèn dao, nhớ nhịp).
public static class NhiemVu14DuLieu
{
    public const string TEN = "Nhịp Búa Thợ Rèn";
    public const string NGUOI_GIAO = "NPC_UpgradeEquipment";
    public const string TEN_NGUOI_GIAO = "Thợ Rèn";
    public static readonly string[] CONG_DOAN = { "Rèn lưỡi", "Rèn chuôi", "Tôi nước" };
    public static readonly int[] SO_NHAT = { 4, 6, 8 };
    /// <summary>
    /// Gap values in ms: stages 0 and 1 draw only from the first two, and stage 2 draws from all
    /// three.
    /// </summary>
    public static readonly int[] KHOANG = { 300, 600, 900 };

    /// <summary>Mẫu khoảng cách (ms) giữa các nhát cho một công đoạn 0..2; không để mọi khoảng bằng nhau.</summary>
    public static int[] BocMau(System.Random rd, int cd)
    {
        // The stage is clamped to 0..2 for the strike count, and there is one fewer gap than
        // strikes: stage 1 has 6 strikes, so 5 gaps.
        int so = SO_NHAT[Math.Max(0, Math.Min(cd, SO_NHAT.Length - 1))] - 1;
        int loai = cd >= 2 ? 3 : 2;
        var ms = new int[so];
        bool deu;
        // Redraw until at least one gap differs from the first, so a pattern is never perfectly
        // even.
        do
        {
            for (int i = 0; i < so; i++) ms[i] = KHOANG[rd.Next(loai)];
            deu = true;
            for (int i = 1; i < so; i++) if (ms[i] != ms[0]) { deu = false; break; }
        } while (deu);
        return ms;
    }

    /// <summary>-1 đúng · -2 sai số nhát · >=0 chỉ số nhát đầu tiên lệch quá mức cho phép.</summary>
    public static int Cham(System.Collections.Generic.IList<int> mau, System.Collections.Generic.IList<int> go, int saiMs, float saiTiLe)
    {
        // A null list or a different count returns -2 before any timing is checked.
        if (mau == null || go == null || go.Count != mau.Count) return -2;
        for (int i = 0; i < mau.Count; i++)
        {
            // The tolerance is the larger of a fixed and a proportional margin. With saiMs 80 and
            // saiTiLe 0.2, a 600 ms gap allows 120 ms, while a 300 ms gap allows 80 ms.
            float cho = Math.Max(saiMs, mau[i] * saiTiLe);
            if (Math.Abs(go[i] - mau[i]) > cho) return i;
        }
        return -1;
    }

    public static readonly string[] LOI_GIAO =
    {
        "Cháu đấy à? Ta đang định rèn một con dao làm quà cho Trưởng Làng, mà tay ta dạo này run quá.",
        "Rèn đồ là rèn bằng nhịp. Ta gõ trước, cháu nghe cho kỹ rồi gõ lại y hệt. Nhanh chậm thế nào thì gõ thế ấy.",
        "Ba công đoạn: rèn lưỡi, rèn chuôi, rồi tôi nước. Thanh sắt nguội nhanh lắm, chậm tay là phải nung lại từ đầu đấy!",
    };
    public static readonly string[] LOI_KET =
    {
        "Xèo...! Nghe tiếng nước là biết thép tôi chuẩn rồi. Con dao này đẹp hơn mọi con ta rèn mấy năm nay.",
        "Tay cháu có nhịp lắm, theo nghề rèn được đấy. Cầm lấy tiền công!",
        "À, Ông Lão Lang Thang dưới Nhà Tù hay kể chuyện ngày xưa đổi một cái kẹp tóc lấy được con bò. Cháu xuống nghe thử, ông đang tìm người nối nghiệp đấy.",
    };
    public const string LOI_DANG = "Lò đỏ rồi. Cháu sẵn sàng thì vào lò, nghe ta gõ mẫu rồi gõ lại đúng nhịp nhé.";
    public const string LOI_DA_XONG = "Trưởng Làng dùng con dao cháu rèn để cắt bánh hôm hội đấy, khen mãi.";
}
