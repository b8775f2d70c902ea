/*
 * Holds the fixed text for the village exam main quest: its name, the giver's identifier and
 * display name, dialogue before and after, and rule strings with format slots. Nothing here
 * computes or keeps state; callers read the constants and arrays and fill the slots themselves.
 */
using UnityEngine;

/// <summary>
/// Kỳ Thi Trạng Nguyên (nhiệm vụ chính).
/// Năm vòng thi, mỗi vòng dựng trên một chuyện người chơi đã gặp trước đó,
/// khó hơn và có hạn giờ.
/// </summary>
public static class NhiemVu40DuLieu
{
    public const string TEN = "Kỳ Thi Trạng Nguyên";
    /// <summary>
    /// Identifier of the giver, distinct from the shown name in TEN_NGUOI_GIAO on the next line.
    /// </summary>
    public const string NGUOI_GIAO = "NPCMayorInteraction";
    public const string TEN_NGUOI_GIAO = "Trưởng Làng";

    public const string LOI_DANG =
        "Phòng thi ở trong bảng Nhiệm Vụ. Vòng nào làm trước cũng được, "
        + "nhưng đã bấm vào thi là đồng hồ chạy, đóng bảng hay thoát game đồng hồ vẫn chạy.";

    public const string LOI_DA_XONG =
        "Ngày nào cũng có người hỏi ta Trạng Nguyên của làng là ai. Ta cứ chỉ về phía bạn.";

    /// <summary>
    /// Format string with one slot, {0}, for the remaining wait, inserted as text so the caller
    /// chooses the units.
    /// </summary>
    public const string LOI_CHO =
        "Kỳ thi sau còn {0} nữa mới mở (tính từ lúc hỏng).";

    /// <summary>
    /// Three slots in order: {0} minutes per round, {1} rounds that must pass out of five, {2}
    /// failed rounds that end the exam. The total of five is written into the text, so it does not
    /// follow the slot values.
    /// </summary>
    public const string LUAT =
        "5 vòng · mỗi vòng {0} phút · mỗi vòng nộp MỘT lần · đỗ {1}/5 vòng là đỗ · "
        + "trượt {2} vòng là hỏng kỳ thi, chờ 24 giờ, đề mới hết.";

    /// <summary>
    /// Plain text with no slots; the quotes around the button label are escaped inside the literal.
    /// </summary>
    public const string THI_BAO =
        "PHÒNG THI: bảng không báo đúng sai. Tự kiểm thật kỹ rồi bấm \"Nộp bài\", "
        + "mỗi vòng chỉ nộp được một lần.";

    public const string MEO =
        "Mẹo: vòng nào chắc tay thì làm trước. Hết giờ máy tự nộp bài đang làm dở, "
        + "nên cứ điền đáp án sớm rồi kiểm lại sau.";

    /// <summary>
    /// Four lines shown in order; readonly fixes only the array reference, so any caller could
    /// still reassign its elements.
    /// </summary>
    public static readonly string[] LOI_GIAO =
    {
        "Dạo này đi đâu ta cũng nghe nhắc tên bạn: lật tẩy Bóng Sương, "
            + "sửa đồng hồ Đình Làng, chỉ huy kéo co, truy ra đám cháy... Ta nghe mà mát cả ruột.",
        "Làng mình xưa nay có lệ: ai gỡ được nhiều chuyện rối thì được mở Kỳ Thi Trạng Nguyên. "
            + "Đỗ rồi thì cả làng mở tiệc mừng.",
        "Đề thi có năm vòng, toàn những chuyện bạn từng gặp, nhưng khó hơn và có hạn giờ. "
            + "Mỗi vòng chỉ được nộp bài MỘT lần, bảng cũng không báo đúng hay sai.",
        "Đỗ bốn trên năm vòng là đỗ Trạng. Trượt hai vòng là hỏng kỳ thi, "
            + "phải chờ sang ngày hôm sau mới thi lại, đề mới hết. Bạn sẵn sàng chưa?",
    };

    /// <summary>
    /// Closing lines in order; the last one sends the player on to the next task.
    /// </summary>
    public static readonly string[] LOI_KET =
    {
        "Đỗ rồi! Đỗ Trạng Nguyên rồi! Cả làng sẽ mở tiệc mừng ba ngày ba đêm.",
        "Từ hôm đầu đi chào từng người trong làng tới giờ, bạn đã đi một chặng dài. "
            + "Đây là phần thưởng của làng, bạn nhận lấy.",
        "Mà khoan, còn một chuyện lớn hơn: năm nay làng tròn trăm năm, ta muốn mở Đại Lễ Mùa Gặt. "
            + "Việc nhiều lắm, trước hết bạn sang Đồng Đất giúp Quản Lý Đất đổ đầy kho thóc.",
    };

    // Tên năm vòng thi.
    public static readonly string[] VONG = { "Quả Cầu Tua Lại", "Chuyến Xe Bò",
        "Bánh Răng Đồng Hồ", "Lẻn Vào Kho", "Truy Nguồn Đám Cháy" };

    // Điều khó thêm của từng vòng.
    public static readonly string[] KHAC =
    {
        "Một đêm, chỉ được chỉ mặt MỘT lần.",
        "Đơn khó, rất ít cách xếp kịp. Bảng không báo kịp hay trễ.",
        "Máy nhiều bánh hơn. Không được quay thử.",
        "Kho rộng, đường dài. Không được lùi bước, bị chó thấy là trượt.",
        "Vệt cháy lớn. Chỉ được mô phỏng {0} lần, bảng không đếm ô thừa thiếu.",
    };
}
