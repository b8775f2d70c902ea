using UnityEngine;

/// <summary>
/// Đi theo người dẫn trong cặp kết duyên – tự bước theo, cõng, nhảy tới khi cách xa.
/// </summary>
public static class KetDuyenDiTheo
{
    private static PlayerStats dan; // người đang dẫn – cache, không dò lại mỗi khung hình
    private static string tenDan = "";
    private static float timLai; // nhớ lần dò hụt – không quét FindObjectsByType mỗi khung hình

    private static PlayerStats NguoiDan(PlayerStats toi)
    {
        if (toi == null || string.IsNullOrEmpty(toi.kdTheoSau.Value)) { dan = null; tenDan = ""; return null; }
        // cache còn trong cùng map thì dùng luôn.
        if (dan != null && tenDan == toi.kdTheoSau.Value && dan.gameObject.scene == toi.gameObject.scene) return dan;
        // dò vừa hụt thì nghỉ lát – nếu không mỗi khung hình quét lại cả bản đồ.
        if (Time.unscaledTime < timLai) return null;
        timLai = Time.unscaledTime + 0.5f;
        tenDan = toi.kdTheoSau.Value;
        dan = null;
        foreach (var p in Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (p == null || p.playerName.Value != tenDan || p.gameObject.scene != toi.gameObject.scene) continue;
            dan = p;
            break;
        }
        return dan;
    }

    /// <summary>Tự bước theo người dẫn: tự nhấn phím thì buông tay; không thì giữ vị trí ngay sau người dẫn.</summary>
    public static void XuLy(PlayerStats toi, Vector2 viTri, ref Vector2 moveInput)
    {
        if (toi == null || string.IsNullOrEmpty(toi.kdTheoSau.Value)) return;
        if (moveInput.sqrMagnitude > 0.01f)
        {
            // Tự nhấn phím → buông tay, cách 1 giây nhắn một lần.
            if (Time.unscaledTime > daBaoBuong)
            {
                daBaoBuong = Time.unscaledTime + 1f;
                toi.CmdKdBuongTay();
            }
            return;
        }
        var p = NguoiDan(toi);
        if (p == null || toi.kdKieuTheo.Value == KetDuyenConfig.HD_CONG) return; // đang cõng thì không tự bước
        Vector2 muc = (Vector2)p.transform.position + new Vector2(-0.55f, 0f);
        Vector2 hu = muc - viTri;
        float d = hu.magnitude;
        if (d > 0.35f) moveInput = hu / d;
    }

    /// <summary>Vị trí khi được cõng: ngay trên người dẫn.</summary>
    public static bool ViTriCong(PlayerStats toi, out Vector2 viTri)
    {
        viTri = default;
        if (toi == null || toi.kdKieuTheo.Value != KetDuyenConfig.HD_CONG || string.IsNullOrEmpty(toi.kdTheoSau.Value)) return false;
        var p = NguoiDan(toi);
        if (p == null) return false;
        viTri = (Vector2)p.transform.position + new Vector2(0f, 0.45f);
        return true;
    }

    /// <summary>Đang nắm tay mà cách người dẫn quá xa thì nhảy tới.</summary>
    public static bool CanNhay(PlayerStats toi, Vector2 viTri, out Vector2 dich)
    {
        dich = default;
        if (toi == null || toi.kdKieuTheo.Value != KetDuyenConfig.HD_NAM_TAY) return false;
        var p = NguoiDan(toi);
        if (p == null) return false;
        dich = (Vector2)p.transform.position + new Vector2(-0.55f, 0f);
        return (dich - viTri).sqrMagnitude > 16f;
    }

    private static float daBaoBuong; // lúc sớm nhất được nhắn buông tay lần kế
}
