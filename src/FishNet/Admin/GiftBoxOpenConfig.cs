/*
 * Holds designer-tuned settings for the gift box opening animation as a ScriptableObject asset.
 * The fields cover three areas: playback of the box frames, the horizontally scrolling item strip
 * and its spin timings, and the font for the text.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Tinh chỉnh hoạt ảnh mở Hộp quà.
/// Tạo: Assets ▸ Create ▸ GameData ▸ Gift Box Open Config.
/// Đặt tại Resources/GiftBoxOpenConfig.asset để được nạp tự động.
/// </summary>
[CreateAssetMenu(fileName = "GiftBoxOpenConfig", menuName = "GameData/Gift Box Open Config")]
public class GiftBoxOpenConfig : ScriptableObject
{
    /// <summary>
    /// Resources path without extension, matching the asset name Resources/GiftBoxOpenConfig.asset.
    /// </summary>
    public const string DUONG_DAN_RESOURCES = "GiftBoxOpenConfig";

    [Header("Hoạt ảnh hộp quà")]
    [Tooltip("Các khung hình hộp quà theo thứ tự (mohopqua1 → 16). Khung cuối là lúc nắp bật ra.")]
    public Sprite[] boxFrames;

    /// <summary>
    /// Unity's Object-to-bool conversion makes an unassigned or destroyed first sprite count as
    /// invalid. Frames after the first are not checked.
    /// </summary>
    public bool HopLe => boxFrames != null && boxFrames.Length > 0 && boxFrames[0];

    [Tooltip("Số khung mỗi giây của hoạt ảnh hộp.")]
    [Range(4f, 30f)]
    public float boxFps = 14f;

    [Tooltip("Cỡ hộp quà trên màn hình (pixel, theo khung chuẩn 1920×1080).")]
    public float boxSize = 300f;

    [Header("Dải vật phẩm chạy ngang")]
    [Tooltip("Cỡ một ô vật phẩm (pixel).")]
    public float cellSize = 140f;

    [Tooltip("Khoảng cách giữa hai ô.")]
    public float cellSpacing = 14f;

    /// <summary>
    /// With an odd count there is a single centre cell. For example, 7 leaves three cells on each
    /// side.
    /// </summary>
    [Tooltip("Số ô hiện được trong khung nhìn (nên để số lẻ để có ô chính giữa).")]
    [Range(3, 11)]
    public int visibleCells = 7;

    [Tooltip("Thời gian chạy của LẦN QUAY ĐẦU (giây).")]
    [Range(1.5f, 10f)]
    public float firstSpinDuration = 4.2f;

    [Tooltip("Thời gian chạy của các lần trúng THÊM sau đó (giây) — ngắn hơn cho đỡ sốt ruột.")]
    [Range(1f, 8f)]
    public float nextSpinDuration = 2.8f;

    [Tooltip("Dải chạy qua ít nhất bấy nhiêu ô rồi mới dừng.")]
    [Range(10, 80)]
    public int minCellsPassed = 30;

    [Tooltip("Giữ ô vừa trúng sáng lên trong bấy nhiêu giây rồi mới quay tiếp / đóng.")]
    [Range(0.3f, 4f)]
    public float highlightHold = 1.3f;

    [Header("Chữ")]
    [Tooltip("Font có dấu tiếng Việt. Để trống thì dùng font mặc định của TextMeshPro.")]
    public TMP_FontAsset font;
}
