using UnityEngine;

/// <summary>
/// Kiểm tra va chạm với vật cản trong bản đồ, dựa trên các collider thuộc
/// layer <see cref="LAYER"/>.
/// </summary>
public static class SurvivalVaCham
{
    public const string LAYER = "VatCan";

    static bool daNhac;
    /// <summary>
    /// -1 means not looked up yet, and 0 means the layer is missing. The result is cached after the
    /// first call.
    /// </summary>
    static int mask = -1;

    const float LUI_GOC = 0.36f;

    static int Mask()
    {
        if (mask >= 0) return mask;
        int n = LayerMask.NameToLayer(LAYER);
        if (n < 0)
        {
            Debug.LogWarning("[SinhTon] Không có layer '" + LAYER +
                "' — vật cản sẽ không chặn được ai. Thêm layer đó trong " +
                "Project Settings ▸ Tags and Layers.");
            // With mask 0 every check passes through: BiChe is false, DiemChan and Truot return
            // den, and Vuong is false.
            mask = 0;
        }
        else mask = 1 << n;
        return mask;
    }

    /// <summary>
    /// Có vật cản nằm giữa không. Dùng cho AI ngắm, để quái không bắn/ném
    /// xuyên tường.
    ///
    /// Điểm bắt đầu được dời đi <see cref="LUI_GOC"/> về phía đích.
    /// </summary>
    public static bool BiChe(Vector2 tu, Vector2 den)
    {
        int m = Mask();
        if (m == 0) return false;
        Vector2 d = den - tu;
        float L = d.magnitude;
        // Targets within LUI_GOC are never blocked. From (0,0) to (2,0), the line runs from
        // (0.36,0) to (2,0).
        if (L <= LUI_GOC) return false;
        return Physics2D.Linecast(tu + d / L * LUI_GOC, den, m).collider != null;
    }

    /// <summary>
    /// Cho viên đạn/kỹ năng bay TỚI VẬT CẢN thay vì xuyên qua. Trả điểm chạm
    /// gần nhất, lùi lại 0.1 đơn vị; không chạm gì thì trả về đích.
    /// </summary>
    public static Vector2 DiemChan(Vector2 tu, Vector2 den)
    {
        int m = Mask();
        if (m == 0) return den;
        Vector2 d = den - tu;
        float L = d.magnitude;
        if (L <= LUI_GOC) return den;
        RaycastHit2D h = Physics2D.Linecast(tu + d / L * LUI_GOC, den, m);
        // A hit at (1.5,0) while moving along +x returns (1.4,0).
        return h.collider != null ? h.point - d / L * 0.1f : den;
    }

    /// <summary>Vòng tròn quanh điểm này có chạm vật cản không.</summary>
    public static bool Vuong(Vector2 diem, float banKinh)
    {
        int m = Mask();
        return m != 0 && Physics2D.OverlapCircle(diem, banKinh, m) != null;
    }

    /// <summary>
    /// Đi từ <paramref name="tu"/> tới <paramref name="den"/>; đụng vật cản thì
    /// thử chỉ đi theo trục ngang, rồi chỉ theo trục dọc, không được thì đứng yên.
    /// </summary>
    public static Vector2 Truot(Vector2 tu, Vector2 den, float banKinh)
    {
        if (Mask() == 0) return den;
        // Only the end point is tested, not the path in between.
        if (!Vuong(den, banKinh)) return den;

        // The horizontal move is tried first, so sliding diagonally into a corner keeps x.
        Vector2 chiNgang = new Vector2(den.x, tu.y);
        if (!Vuong(chiNgang, banKinh)) return chiNgang;

        Vector2 chiDoc = new Vector2(tu.x, den.y);
        if (!Vuong(chiDoc, banKinh)) return chiDoc;

        return tu;
    }

    /// <summary>
    /// Gỡ kẹt cho điểm: tìm chỗ trống trên các vòng tròn ngày càng xa. Không
    /// tìm được thì trả về nguyên điểm và cảnh báo một lần.
    /// </summary>
    public static Vector2 GoKet(Vector2 diem, float banKinh)
    {
        if (!Vuong(diem, banKinh)) return diem;

        // Rings grow by 0.6×banKinh up to 8×banKinh. That is about 12 rings of 12 points each.
        for (float ban = banKinh; ban <= banKinh * 8f; ban += banKinh * 0.6f)
        {
            for (int k = 0; k < 12; k++)
            {
                // Twelve directions, 30° apart, starting along +x.
                float goc = k / 12f * Mathf.PI * 2f;
                Vector2 ung = diem + new Vector2(Mathf.Cos(goc), Mathf.Sin(goc)) * ban;
                if (!Vuong(ung, banKinh)) return ung;
            }
        }

        // Warns once per run, across all calls.
        if (!daNhac)
        {
            daNhac = true;
            Debug.LogWarning("[SinhTon] Không tìm được chỗ trống để gỡ kẹt. " +
                             "Bản đồ có vùng bị vật cản bịt kín quá rộng?");
        }
        return diem;
    }
}
