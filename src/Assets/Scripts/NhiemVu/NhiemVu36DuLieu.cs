/// <summary>NV36 — "Bánh Răng Tháp Đồng Hồ": lời thoại của Thợ Rèn (đề và mô phỏng ở NhiemVu36De).</summary>
public static class NhiemVu36DuLieu
{
    public const string NGUOI_GIAO = "NPC_UpgradeEquipment";
    public const string TEN_NGUOI_GIAO = "Thợ Rèn";

    public static readonly string[] LOI_GIAO =
    {
        "Đồng hồ Đình Làng chạy loạn cả rồi: kim phút quay như chong chóng, kim giờ thì đứng im.",
        "Ta đã rèn lại cả hộp bánh răng, chỉ còn lắp cho đúng. Cháu lắp giúp ta: kim phút quay 12 vòng thì kim giờ đúng 1 vòng."
    };
    public static readonly string[] LOI_KET = { "Tích tắc, tích tắc... đúng giờ từng phút! Cả làng lại nghe chuông đúng giờ rồi.", "Quà của ta đây, cháu khéo tay lắm." };
}
