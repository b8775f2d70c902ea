using UnityEngine;

public partial class PlayerStats
{
    // ─────────────────────────────────────────────────────────────────────────
    //  DÙNG CHUNG CHO CÁC SỰ KIỆN                                          @Server
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Trừ <paramref name="mau"/> sức khoẻ nếu còn đủ (luôn chừa lại một chút); không đủ thì không trừ, trả false.</summary>
    public bool ServerTruSucKhoe(float mau)
    {
        if (mau <= 0f) return true;
        if (CurrentHealth <= mau) return false;
        CurrentHealth -= mau;
        if (Owner != null && Owner.IsValid) TargetForceUpdateHealthUI(Owner, CurrentHealth, maxHealth);
        return true;
    }

    /// <summary>Chặn bấm dồn các vé sự kiện (Vé Giảm Tội Ác, Vé Dịch Chuyển).</summary>
    private bool VeChanSpam(float giay = 0.3f)
    {
        if (Time.unscaledTime < _hanVe) return true;
        _hanVe = Time.unscaledTime + giay;
        return false;
    }
}
