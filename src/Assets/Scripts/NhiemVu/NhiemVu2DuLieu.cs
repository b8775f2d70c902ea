/*
 * Static data for the stolen-seed quest: five witnesses, each with two dialogue lines and the
 * codes of the three evidence items they mention, plus fifteen evidence items, five of them
 * numbered 1 to 5 in the order of the crime. The lookup helpers search these arrays by code. Anh
 * loads and caches one sprite per evidence code. Cham grades a five-slot answer in three passes:
 * first each code must exist and come from a different witness, then every chosen item must be
 * relevant, and last the slots must follow the order 1 to 5.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NV2 — "Ai Trộm Hạt Giống?": nghe 5 nhân chứng, mỗi người kể 3 vật lạ; chọn đúng 1 vật chứng của mỗi người
/// rồi xếp 5 món theo thứ tự xảy ra (kẻ trộm là Lão Ngư Mùa Thu).
/// </summary>
public static class NhiemVu2DuLieu
{
    /// <summary>
    /// A witness is matched by ma, the string that TimNhanChung compares against; vat lists the
    /// three evidence codes that NhanChungCuaVat maps back to this witness.
    /// </summary>
    public class NhanChung
    {
        public string ma, ten, scene;
        public string[] loi;
        public int[] vat;   // mã vật chứng người này kể
    }

    public class VatChung
    {
        public int ma;
        public string ten, ghiChu, anh;
        /// <summary>
        /// Entries in VAT that leave out thu get the int default of 0, so only the five items that
        /// set it count toward the answer.
        /// </summary>
        public int thu;     // thứ tự trong vụ án (1..5); 0 = chẳng liên quan
    }

    public static readonly string[] TL_GIAO =
    {
        "Cháu ơi, đêm qua kho hạt giống của làng bị trộm sạch! Mùa tới lấy gì mà gieo đây...",
        "Sáng nay có năm người thấy chuyện lạ. Cháu đi hỏi từng người, ghi hết vào Sổ Vật Chứng.",
        "Nghe đủ rồi về đây, xếp lại năm vật chứng từ chuyện xảy ra SỚM NHẤT tới MUỘN NHẤT cho ta xem."
    };

    public static readonly string[] TL_KET =
    {
        "Đúng rồi! Dấu ủng bùn sông, lưỡi câu cạy khoá, hạt rơi ra bến, mái chèo, rồi giỏ cá đầy hạt... là Lão Ngư!",
        "Lão khai là muốn gieo một vườn rau ven sông cho cá ăn. Thôi thì trả hạt lại, làng cho lão một góc đất.",
        "Cháu giỏi lắm! Đây là quà của làng."
    };

    public static readonly NhanChung[] NHAN_CHUNG =
    {
        new NhanChung { ma = "NPCShopInteraction", ten = "Thương Nhân Bán Đồ", scene = "City", vat = new[] { 1, 2, 3 },
            loi = new[] { "Năm giờ sáng ta ra mở cửa hàng, đi ngang kho hạt thì thấy dấu ủng lấm bùn sông ngay trước cửa.", "À, hôm qua ta cũng đánh rơi cái cân đồng, với lại có con mèo nằm trên nóc kho." } },
        new NhanChung { ma = "NPC_FarmWorkerShop", ten = "Người Quản Lý Nhân Công", scene = "SampleScene", vat = new[] { 4, 5, 6 },
            loi = new[] { "Sáu giờ ta dẫn nhân công đi làm thì ổ khoá kho đã bị cạy. Kẹt trong ổ là một cái lưỡi câu!", "Ngoài ra thì có cái xẻng ai bỏ quên, với đống rơm bị gió thổi tung." } },
        new NhanChung { ma = "NPCSpringEventInteraction", ten = "Cô Hoa Mùa Xuân", scene = "City", vat = new[] { 7, 8, 9 },
            loi = new[] { "Bảy giờ cô đi hái hoa, thấy hạt giống rơi vãi thành một vệt dài ra tận bến sông.", "Cô còn nhặt được cái lược gỗ, với thấy một tổ chim rơi dưới gốc cây." } },
        new NhanChung { ma = "NPC_UpgradeEquipment", ten = "Thợ Rèn", scene = "City", vat = new[] { 10, 11, 12 },
            loi = new[] { "Tám giờ ta ra bến lấy nước tôi thép, thấy cái mái chèo còn ướt, dính đầy hạt giống.", "Hôm đó còn có cái đe bị ai dời chỗ, với con thuyền giấy của lũ trẻ trôi qua." } },
        new NhanChung { ma = "NPC_WinterEvent", ten = "Bà Tuyết Mùa Đông", scene = "City", vat = new[] { 13, 14, 15 },
            loi = new[] { "Chín giờ bà đi chợ, gặp giỏ cá của Lão Ngư để ngoài hiên. Trong giỏ toàn hạt giống, chẳng có con cá nào!", "Bà cũng thấy cuộn len của bà lăn mất, với cái ô rách ai vứt ở góc chợ." } },
    };

    public static readonly VatChung[] VAT =
    {
        new VatChung { ma = 1, ten = "Dấu ủng bùn sông", ghiChu = "Trước cửa kho, lúc 5 giờ sáng.", anh = "v_dauung", thu = 1 },
        new VatChung { ma = 2, ten = "Cái cân đồng", ghiChu = "Thương Nhân đánh rơi từ hôm qua.", anh = "v_can" },
        new VatChung { ma = 3, ten = "Con mèo trên nóc kho", ghiChu = "Ngày nào nó cũng nằm đó.", anh = "v_meo" },
        new VatChung { ma = 4, ten = "Lưỡi câu trong ổ khoá", ghiChu = "Kẹt trong ổ khoá bị cạy, lúc 6 giờ.", anh = "v_luoicau", thu = 2 },
        new VatChung { ma = 5, ten = "Cái xẻng bỏ quên", ghiChu = "Của nhân công để quên từ chiều.", anh = "v_xeng" },
        new VatChung { ma = 6, ten = "Đống rơm tung toé", ghiChu = "Gió đêm thổi tung.", anh = "v_rom" },
        new VatChung { ma = 7, ten = "Vệt hạt ra bến sông", ghiChu = "Rơi vãi tới tận bến, lúc 7 giờ.", anh = "v_vethat", thu = 3 },
        new VatChung { ma = 8, ten = "Cái lược gỗ", ghiChu = "Của một cô bé trong làng.", anh = "v_luoc" },
        new VatChung { ma = 9, ten = "Tổ chim rơi", ghiChu = "Cành cây gãy vì gió.", anh = "v_tochim" },
        new VatChung { ma = 10, ten = "Mái chèo dính hạt", ghiChu = "Còn ướt ở bến, lúc 8 giờ.", anh = "v_maicheo", thu = 4 },
        new VatChung { ma = 11, ten = "Cái đe bị dời", ghiChu = "Thợ Rèn tự dời hôm trước rồi quên.", anh = "v_de" },
        new VatChung { ma = 12, ten = "Thuyền giấy", ghiChu = "Đồ chơi của lũ trẻ.", anh = "v_thuyengiay" },
        new VatChung { ma = 13, ten = "Giỏ cá đầy hạt giống", ghiChu = "Giỏ của Lão Ngư, lúc 9 giờ.", anh = "v_gioca", thu = 5 },
        new VatChung { ma = 14, ten = "Cuộn len lăn mất", ghiChu = "Của Bà Tuyết, mèo vờn.", anh = "v_len" },
        new VatChung { ma = 15, ten = "Cái ô rách", ghiChu = "Ai vứt ở góc chợ.", anh = "v_o" },
    };

    /// <summary>
    /// Keyed by evidence code; a failed load stores null here, and Anh reloads that code on its
    /// next call.
    /// </summary>
    static readonly Dictionary<int, Sprite> anh = new Dictionary<int, Sprite>();

    public static NhanChung TimNhanChung(string ma)
    {
        // Linear, case-sensitive match on ma that returns the first hit, or null when no witness
        // has the code.
        foreach (var nc in NHAN_CHUNG) if (nc.ma == ma) return nc;
        return null;
    }

    public static VatChung TimVat(int ma)
    {
        // Returns the first item whose ma matches, or null for codes outside 1 to 15.
        foreach (var v in VAT) if (v.ma == ma) return v;
        return null;
    }

    /// <summary>Vật chứng này do nhân chứng thứ mấy kể (-1 nếu không có).</summary>
    public static int NhanChungCuaVat(int ma)
    {
        // Returns the index in NHAN_CHUNG, not the witness code; for example, code 7 is in the
        // third witness's vat, so the result is 2.
        for (int i = 0; i < NHAN_CHUNG.Length; i++)
            if (System.Array.IndexOf(NHAN_CHUNG[i].vat, ma) >= 0) return i;
        return -1;
    }

    public static Sprite Anh(int ma)
    {
        // Only a non-null cached sprite counts as a hit; a cached null falls through to another
        // load.
        if (anh.TryGetValue(ma, out var co) && co != null) return co;
        var v = TimVat(ma);
        // An unknown code skips the load and yields null; otherwise the path is the quest folder
        // plus the item's anh name.
        var sp = v != null ? Resources.Load<Sprite>("NhiemVuChinh/Nv2/" + v.anh) : null;
        anh[ma] = sp;
        return sp;
    }

    /// <summary>Chấm 5 ô: 0 đúng · 1 có món không liên quan · 2 sai thứ tự · 3 thiếu / trùng người.</summary>
    public static int Cham(int[] chon)
    {
        // Both null and a wrong slot count are reported as the missing or duplicate-witness
        // result.
        if (chon == null || chon.Length != 5) return 3;
        var nguoi = new HashSet<int>();
        foreach (int m in chon)
            if (TimVat(m) == null || !nguoi.Add(NhanChungCuaVat(m))) return 3;
        // Runs only after every code was found, so TimVat cannot return null here; an irrelevant
        // item returns 1 before order is checked.
        foreach (int m in chon) if (TimVat(m).thu == 0) return 1;
        // Slot i must hold the item with thu i+1; {1,4,7,10,13} passes, while {4,1,7,10,13} fails
        // at slot 0 and returns 2.
        for (int i = 0; i < 5; i++) if (TimVat(chon[i]).thu != i + 1) return 2;
        return 0;
    }
}
