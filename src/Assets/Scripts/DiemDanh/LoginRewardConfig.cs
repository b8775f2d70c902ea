/*
 * Holds the designer-edited data for the 7-day login reward: a pool of candidate rewards for each
 * day, a reroll counter, and the ranges used to roll equipment stats. LoginRewardManager reads it
 * through Lay. Each month the manager seeds Random from the year, the month and phienBanBoc, then
 * picks one entry from each day's pool. Lay loads the asset once and keeps it in a static cache.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "LoginRewardConfig", menuName = "NongTrai/Cau Hinh Diem Danh 7 Ngay")]
public class LoginRewardConfig : ScriptableObject
{
    /// <summary>
    /// Lay passes this name to Resources.Load, so the asset must sit at the root of a Resources
    /// folder under exactly this name.
    /// </summary>
    public const string TEN_FILE = "LoginRewardConfig";

    public enum LoaiThuong
    {
        VatPham,
        Vang,
        KimCuong,
        TrangBi,
    }

    [System.Serializable]
    public class PhanThuong
    {
        [Tooltip("Loại phần thưởng. Trang Bị thì server tự quay chỉ số và hạn dùng.")]
        public LoaiThuong loai;

        [Tooltip("Vật phẩm trao. Dùng cho loại Vật Phẩm và Trang Bị.")]
        public ItemData vatPham;

        [Tooltip("Số lượng. Chỉ dùng cho loại Vật Phẩm.")]
        public int soLuong = 1;

        [Tooltip("Số vàng. Chỉ dùng cho loại Vàng.")]
        public int vang;

        [Tooltip("Số kim cương. Chỉ dùng cho loại Kim Cương.")]
        public int kimCuong;

        [Header("Chỉ dùng cho loại TRANG BỊ")]
        [Tooltip("Bật thì server quay chỉ số ngẫu nhiên và BỎ QUA chỉ số gốc của vật phẩm.\nTắt thì dùng đúng chỉ số ghi sẵn trong ItemData.")]
        public bool quayChiSo = true;

        [Tooltip("Hạn dùng tối thiểu, tính bằng NGÀY TRONG GAME. Để 0 cả hai ô = đồ vĩnh viễn.")]
        public int ngayToiThieu;

        [Tooltip("Hạn dùng tối đa, tính bằng NGÀY TRONG GAME.")]
        public int ngayToiDa;

        public string TenHienThi()
        {
            // Gold and diamond amounts use N0 grouping, so vang 12500 shows as "12,500 Vàng" (the
            // separator depends on the current culture).
            switch (loai)
            {
                case LoaiThuong.Vang:      return $"{vang:N0} Vàng";
                case LoaiThuong.KimCuong:  return $"{kimCuong:N0} Kim Cương";
                default:
                    if (vatPham == null) return "(chưa đặt)";
                    // The count suffix appears only for non-equipment with soLuong above 1, so 3
                    // Hat gives "Hat x3". Equipment always shows just the name.
                    return (loai != LoaiThuong.TrangBi && soLuong > 1)
                        ? $"{vatPham.itemName} x{soLuong}" : vatPham.itemName;
            }
        }
    }

    [System.Serializable]
    public class KhoNgay
    {
        [Tooltip("Ghi chú cho bạn dễ nhớ, ví dụ \"ngày xoàng\" hay \"ngày xịn\". Không hiện trong game.")]
        public string ghiChu = "";

        /// <summary>
        /// The manager picks an index with Random.Range(0, Count). An empty or null list leaves
        /// that day null, which shows as empty.
        /// </summary>
        [Tooltip("Bỏ bao nhiêu món cũng được. Server bốc MỘT món cho tháng này.\nĐể đúng một món = ngày đó cố định mãi mãi.")]
        public List<PhanThuong> kho = new();
    }

    [System.Serializable]
    public class KhoangChiSo
    {
        public float min;
        public float max;
    }

    [Header("Bốc lại")]
    [Tooltip("Tăng số này lên 1 nếu muốn bốc lại bộ quà của THÁNG HIỆN TẠI.\n\nCẩn thận: người đã nhận rồi thì giữ món cũ, người chưa nhận sẽ thấy món mới.")]
    public int phienBanBoc;

    [Header("Kho quà 7 ngày")]
    [Tooltip("Đúng 7 phần tử, tương ứng Ngày 1 tới Ngày 7.")]
    public KhoNgay[] khoTheoNgay = new KhoNgay[7];

    [Header("Dải chỉ số quay cho Trang Bị (đơn vị giống ItemData, 0.1 = 10%)")]
    public KhoangChiSo daiMaxHealth          = new() { min = 20f,   max = 60f   };
    public KhoangChiSo daiHealthPercent      = new() { min = 0.02f, max = 0.08f };
    public KhoangChiSo daiHealthRegen        = new() { min = 0.02f, max = 0.08f };
    public KhoangChiSo daiExpPercent         = new() { min = 0.02f, max = 0.08f };
    public KhoangChiSo daiSellPrice          = new() { min = 0.02f, max = 0.08f };

    [Tooltip("Mở ít nhất mấy dòng chỉ số.")]
    public int soDongToiThieu = 1;
    [Tooltip("Mở nhiều nhất mấy dòng chỉ số (tối đa 5).")]
    public int soDongToiDa = 3;

    static LoginRewardConfig cache;

    public static LoginRewardConfig Lay()
    {
        // A failed load leaves cache null, so each later call tries loading again and logs the
        // error again.
        if (cache != null) return cache;
        cache = Resources.Load<LoginRewardConfig>(TEN_FILE);
        if (cache == null)
            Debug.LogError("[DiemDanh] Chưa có file cấu hình 'Resources/LoginRewardConfig.asset'. Chuột phải trong Project > Create > NongTrai > Cau Hinh Diem Danh 7 Ngay.");
        return cache;
    }
}
