using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cổng tính năng: tắt tạm một trò chơi / tính năng phía máy chủ mà không sửa code.
/// Danh sách tính năng đang tắt nằm trong Resources/GameFeatureGate.asset; không có file = mọi tính năng đều mở.
/// Server hỏi <see cref="Blocked"/> trước khi chạy; bị tắt thì người gọi được báo và lệnh dừng.
/// </summary>
[CreateAssetMenu(fileName = "GameFeatureGate", menuName = "NongTrai/Cổng tính năng")]
public class GameFeatureGate : ScriptableObject
{
    const string DUONG_DAN = "GameFeatureGate";

    [Tooltip("Các tính năng đang TẮT. Bỏ khỏi danh sách là mở lại.")]
    public List<GameFeature> tinhNangTat = new List<GameFeature>();

    static GameFeatureGate cache;
    static bool daTim;

    static GameFeatureGate Lay()
    {
        if (!daTim) { cache = Resources.Load<GameFeatureGate>(DUONG_DAN); daTim = true; }
        return cache;
    }

    /// <summary>Tính năng đang bị tắt? Nếu tắt thì báo cho người chơi (nếu có).</summary>
    public static bool Blocked(GameFeature tinhNang, PlayerStats nguoi)
    {
        GameFeatureGate g = Lay();
        if (g == null || g.tinhNangTat == null || !g.tinhNangTat.Contains(tinhNang)) return false;
        if (nguoi != null)
            nguoi.TargetNotifyClient(nguoi.Owner, L.S("Tính năng này đang tạm khoá. Bạn quay lại sau nhé!"));
        return true;
    }
}
