using UnityEngine;

/// <summary>
/// Một món đồ / vũ khí trong game.
///
/// HÌNH của ô đồ:
///
///   1. anh trực tiếp → kéo thẳng vào Inspector. Tốt nhất.
///   2. icon = "shotgun"           → tên file trong Assets/Resources/SurvivalIcons, không cần đuôi .png
///   3. Màu theo bậc               → luôn có, đảm bảo không lỗi.
///
/// Bệnh hay gặp: để ảnh ngoài Assets/Resources/SurvivalIcons rồi tưởng tìm theo tên được —
/// Unity không đưa vào game; phải vào Assets/Resources/SurvivalIcons.
///
/// </summary>
[CreateAssetMenu(fileName = "sv_mon_moi", menuName = "NongTrai/Suong Quen/Mon do")]
public class SVMonAsset : ScriptableObject
{
    [Tooltip("Toàn bộ chỉ số của món. Rê chuột vào từng ô để xem nó là gì.")]
    public SVMon mon = new SVMon();

    [Header("Ảnh")]
    [Tooltip("Kéo thẳng ảnh icon vào đây.\n\nĐể trống thì hệ thống quay về tìm file theo tên trong Resources/SurvivalIcons (ô 'Icon' ở trên). Không có cả hai thì ô đồ tự tô màu theo bậc — không bao giờ lỗi.")]
    public Sprite anh;

    /// <summary>
    /// An asset counts as valid only if it has a mon and a non-empty ma.
    /// </summary>
    public bool HopLe { get { return mon != null && !string.IsNullOrEmpty(mon.ma); } }
}
