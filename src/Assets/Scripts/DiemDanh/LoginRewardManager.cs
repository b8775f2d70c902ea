using System;
using System.Text;
using UnityEngine;

// =============================================================
// BỘ NÃO CÙNG CẤP HAI BÊN — server và client cùng biết: qua ngày,
// đọc kho quà, bốc món tháng này, ghép gói tin, cấp thưởng.
//
// Đặt đúng MỘT cái trong scene.
// =============================================================
public class LoginRewardManager : MonoBehaviour
{
    public static LoginRewardManager Instance { get; private set; }
    /// <summary>
    /// A second copy destroys itself. The object is moved to the scene root first because
    /// DontDestroyOnLoad only applies to root objects.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    // ---------------------------------------------------------
    // Qua ngày = ĐỔI NGÀY (00:00 theo đồng hồ máy).
    // Không phải 24 giờ trôi qua kể từ lần nhận trước.
    // ---------------------------------------------------------
    public static string ThangNay() { var d = DateTime.Now; return $"{d.Year:D4}-{d.Month:D2}"; }
    /// <summary>
    /// The date comes from the local clock. LoginRewardSave compares it as a plain string, so this
    /// exact format must stay unchanged.
    /// </summary>
    public static string NgayNay()  => DateTime.Now.ToString("yyyy-MM-dd");

    // ---------------------------------------------------------
    // Bốc bộ quà của THÁNG HIỆN TẠI.
    // Hạt ngẫu nhiên năm*100 + tháng → mọi máy bốc ra CÙNG một bộ,
    // nên client hiển thị đúng cái server sẽ trao. Không phải lưu net.
    // ---------------------------------------------------------
    readonly LoginRewardConfig.PhanThuong[] boQuaThangNay = new LoginRewardConfig.PhanThuong[7];
    string  thangDaBoc = "";

    /// <summary>
    /// The picks are recomputed only when the month string changes. A change to phienBanBoc or to
    /// the pools made while running shows up only at the next month change.
    /// </summary>
    public LoginRewardConfig.PhanThuong[] BoQuaThangNay()
    {
        string thang = ThangNay();
        if (thang != thangDaBoc) BocChoThang(thang);
        return boQuaThangNay;
    }

    void BocChoThang(string thang)
    {
        thangDaBoc = thang;
        // Cleared first so that days with an empty pool, or a missing config, come out null
        // instead of keeping last month's pick.
        for (int i = 0; i < 7; i++) boQuaThangNay[i] = null;

        var cf = LoginRewardConfig.Lay();
        if (cf == null || cf.khoTheoNgay == null) return;

        var now = DateTime.Now;
        int hat = now.Year * 100 + now.Month + cf.phienBanBoc * 1000000;

        // BỐC TRÊN BẢN SAO, trả lại sau đó.
        // Lưu trạng thái Random rồi trả lại — không thì mọi lần quay khác trong game cũng bị cố định theo hạt.
        var truoc = UnityEngine.Random.state;
        UnityEngine.Random.InitState(hat);

        // Each non-empty day takes one draw from the seeded sequence, in day order. An empty day
        // takes none, so filling an earlier day changes the picks of every later day.
        for (int n = 0; n < 7 && n < cf.khoTheoNgay.Length; n++)
        {
            var kho = cf.khoTheoNgay[n];
            if (kho == null || kho.kho == null || kho.kho.Count == 0) continue;
            // The int overload excludes the upper bound, so every entry in the pool can be picked.
            boQuaThangNay[n] = kho.kho[UnityEngine.Random.Range(0, kho.kho.Count)];
        }

        UnityEngine.Random.state = truoc;
        Debug.Log($"[DiemDanh] Đã bốc bộ quà tháng {thang} (hạt {hat}).");
    }

    // Món của ngày `ngay` trong tháng này
    public LoginRewardConfig.PhanThuong QuaCuaNgay(int ngay)
    {
        // Days outside 1..7 return null, which VuongMac reports as unconfigured.
        if (ngay < 1 || ngay > 7) return null;
        return BoQuaThangNay()[ngay - 1];
    }

    // Ô trống = chưa cấu hình món nào.
    public static bool LaNgayTrong(LoginRewardConfig.PhanThuong qua)
    {
        // Items and equipment count as empty only when vatPham is null. A quantity of 0 still
        // counts, because granting raises it to 1.
        if (qua == null) return true;
        switch (qua.loai)
        {
            case LoginRewardConfig.LoaiThuong.Vang:     return qua.vang     <= 0;
            case LoginRewardConfig.LoaiThuong.KimCuong: return qua.kimCuong <= 0;
            default:                                    return qua.vatPham == null;
        }
    }

    // =========================================================
    // VƯỚNG MẮC BA LÔ
    // Gọi ở cả hai bên: server quyết định, client báo trước để bạn khỏi nhìn nút tối mà
    // không hiểu vì sao. Sửa xong nhận lại được, mốc vẫn còn.
    // =========================================================

    // ---------------------------------------------------------
    // Lỗi đang chặn việc nhận phần thưởng. "" = nhận được.
    // Server tự đọc từ PlayerStats nên client không thể nói dối tin này.
    // ---------------------------------------------------------
    public string VuongMac(PlayerStats st, LoginRewardConfig.PhanThuong qua)
    {
        if (st == null) return "Không tìm thấy nhân vật.";
        if (qua == null) return "Phần quà ngày này chưa được cấu hình.";

        switch (qua.loai)
        {
            case LoginRewardConfig.LoaiThuong.Vang:
            case LoginRewardConfig.LoaiThuong.KimCuong:
                return "";      // Xu/KC lưu theo tài khoản, không đụng ba lô nên không bao giờ vướng

            case LoginRewardConfig.LoaiThuong.TrangBi:
                if (qua.vatPham == null) return "Phần quà ngày này chưa được cấu hình.";
                if (!st.ServerHasFreeBagSlot()) return "Ba lô đầy! Dọn một ô trống rồi nhận lại.";
                return "";
        }

        if (qua.vatPham == null) return "Phần quà ngày này chưa được cấu hình.";
        // A quantity of zero or less is treated as 1, the same as in ServerTrao, so this check
        // matches what will actually be granted.
        int sl = Mathf.Max(1, qua.soLuong);
        if (st.ServerDuChoTrong(qua.vatPham, sl)) return "";
        int conLai = st.ServerChoTrongConLai(qua.vatPham, sl);
        return $"Ba lô không đủ chỗ cho {sl} {qua.vatPham.itemName} (chỉ còn chỗ cho {conLai}). "
             + "Dọn bớt rồi nhận lại — mốc vẫn còn nguyên.";
    }

    // ---------------------------------------------------------
    // SERVER: cấp phần thưởng. Gọi SAU khi đã kiểm mọi điều kiện và PHẢI GHI DÒNG MỐC TRƯỚC.
    // Mọi số nằm ở đây — client chỉ nhận gói tin rồi hiển thị.
    // ---------------------------------------------------------
    // "" = không có gì để trao (ngày trống). Khác với lỗi thật: hongThat=true là còn sót.
    public string ServerTrao(PlayerStats st, LoginRewardConfig.PhanThuong qua, out bool hongThat)
    {
        // An empty message with hongThat false means there was nothing to give. hongThat true
        // means a reward was due but not delivered.
        hongThat = false;
        if (st == null) { hongThat = true; return ""; }
        if (qua == null) return "";

        switch (qua.loai)
        {
            case LoginRewardConfig.LoaiThuong.Vang:
            {
                int capped = Mathf.Max(0, qua.vang);
                if (capped <= 0) return "";

                // CẮT theo đúng phần còn trống tới int.MaxValue; không cắt thì cộng vào sẽ tràn thành số âm.
                long chuaDung = (long)int.MaxValue - st.coins.Value;
                int  nhan     = (int)Math.Max(0, Math.Min(capped, chuaDung));
                if (nhan <= 0) { hongThat = true; return "Túi vàng đã chạm trần!"; }

                st.AddCoins(nhan);
                st.SaveToDatabase();
                return $"Nhận {nhan:N0} vàng!";
            }

            case LoginRewardConfig.LoaiThuong.KimCuong:
            {
                int kc = Mathf.Max(0, qua.kimCuong);
                if (kc <= 0) return "";
                st.AddDiamonds(kc);     // dùng AddDiamonds, không cộng thẳng biến
                st.SaveToDatabase();
                return $"Nhận {kc:N0} kim cương!";
            }

            case LoginRewardConfig.LoaiThuong.TrangBi:
            {
                string msg = TraoTrangBi(st, qua);
                // TraoTrangBi returns an empty string on every failure, so an empty message here
                // always means a failure.
                if (string.IsNullOrEmpty(msg)) hongThat = true;
                return msg;
            }
        }

        // Vật phẩm thường: KHÔNG ghi database ở đây, chỉ sửa số trong bộ nhớ
        if (qua.vatPham == null) return "";
        int sl = Mathf.Max(1, qua.soLuong);
        // The return value is how many were actually placed. A partial fit still counts as success
        // and reports only the placed amount.
        int daDat = st.ServerAddItem(qua.vatPham, sl);
        if (daDat <= 0) { hongThat = true; return ""; }

        // The client is told the placed amount, not the configured one.
        st.TargetAddItemToBackpack(st.Owner, qua.vatPham, daDat);
        return $"Nhận {daDat} {qua.vatPham.itemName}!";
    }

    string TraoTrangBi(PlayerStats st, LoginRewardConfig.PhanThuong qua)
    {
        var cf = LoginRewardConfig.Lay();
        if (cf == null) return "";

        // Mỗi món trang bị có chỉ số riêng nên dựng sẵn,
        // và dùng ServerAddUniqueItem chứ đừng gọi ServerAddItem.
        var mon = new InventoryItemData
        {
            itemName = !string.IsNullOrEmpty(qua.vatPham.itemName) ? qua.vatPham.itemName : qua.vatPham.name,
            amount = 1,
        };

        string hanMsg = "";
        int dMin = Mathf.Max(0, qua.ngayToiThieu);
        // dMax is raised to at least dMin, and both at 0 means permanent. Example: min 0 and max 5
        // rolls 1..5. Min 3 and max 1 always gives 3.
        int dMax = Mathf.Max(dMin, qua.ngayToiDa);
        if (dMax > 0)
        {
            // This roll and the stat rolls run outside BocChoThang, so they use the game's normal
            // Random stream and differ on every grant.
            int ngay = UnityEngine.Random.Range(Mathf.Max(1, dMin), dMax + 1);
            mon.expireAbsDay = PlayerStats.CalcExpireAbsDay(ngay);
            if (mon.expireAbsDay <= 0) return "";   // không tính được mốc thì đừng phát đồ sống mãi ngoài ý muốn
            hanMsg = $"\nHạn dùng: {ngay} ngày trong game.";
        }

        if (qua.quayChiSo)
        {
            mon.useRandomStatsOnly = true;          // bỏ chỉ số gốc của vật phẩm
            // The stat lines come before the expiry line in the message.
            hanMsg = QuayChiSo(cf, mon) + hanMsg;
        }

        if (!st.ServerAddUniqueItem(mon)) return "";   // không thêm được vào ba lô

        // Lưu XUỐNG DATABASE ngay
        st.SaveToDatabase();

        return $"Nhận {mon.itemName}!" + hanMsg;
    }

    // Mở ngẫu nhiên 1..5 dòng chỉ số cho món.
    string QuayChiSo(LoginRewardConfig cf, InventoryItemData mon)
    {
        // Example: min 0 and max 9 becomes 1..5. Min 4 and max 2 always opens 4 lines.
        int toi = Mathf.Clamp(cf.soDongToiThieu, 1, 5);
        int toida = Mathf.Clamp(cf.soDongToiDa, toi, 5);
        int soDong = UnityEngine.Random.Range(toi, toida + 1);

        var dong = new[] {
            "maxHealth", "healthPercent", "healthRegen", "expPercent", "sell"
        };

        // Xáo rồi lấy đầu hàng — không được bốc 2 lần cùng dòng
        for (int i = dong.Length - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (dong[i], dong[j]) = (dong[j], dong[i]);
        }

        var sb = new StringBuilder();
        sb.Append($"\nMở được {soDong} dòng chỉ số:");

        for (int i = 0; i < soDong; i++)
        {
            switch (dong[i])
            {
                case "maxHealth":
                    // Max HP is rounded to a whole number. The other lines are fractions that are
                    // shown multiplied by 100.
                    mon.randMaxHealth = Mathf.Round(Quay(cf.daiMaxHealth));
                    sb.Append($"\n+ {mon.randMaxHealth:F0} HP tối đa"); break;
                case "healthPercent":
                    mon.randHealthPercent = Quay(cf.daiHealthPercent);
                    sb.Append($"\n+ {mon.randHealthPercent * 100f:F1}% HP tối đa"); break;
                case "healthRegen":
                    mon.randHealthRegenPercent = Quay(cf.daiHealthRegen);
                    sb.Append($"\n+ {mon.randHealthRegenPercent * 100f:F1}% HP hồi/giờ"); break;
                case "expPercent":
                    mon.randExpPercent = Quay(cf.daiExpPercent);
                    sb.Append($"\n+ {mon.randExpPercent * 100f:F1}% Kinh nghiệm"); break;
                case "sell":
                    mon.randSellPricePercent = Quay(cf.daiSellPrice);
                    sb.Append($"\n+ {mon.randSellPricePercent * 100f:F1}% Giá bán"); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// When max is not above min, the fixed value min is returned. A null range gives 0.
    /// </summary>
    static float Quay(LoginRewardConfig.KhoangChiSo k)
        => (k == null || k.max <= k.min) ? (k != null ? k.min : 0f)
                                         : UnityEngine.Random.Range(k.min, k.max);

    // =========================================================
    // TRẠNG THÁI → GÓI TIN
    // =========================================================
    public LoginRewardStateMsg DungGoiTin(LoginRewardSave d)
    {
        string homNay = NgayNay();
        var ngay = new LoginRewardSlotMsg[7];
        var bo = BoQuaThangNay();
        for (int i = 0; i < 7; i++)
        {
            var q = bo[i];
            ngay[i] = new LoginRewardSlotMsg
            {
                ngay      = i + 1,
                tenMon    = q != null ? q.TenHienThi() : "(trống)",
                tenFileIcon = q != null && q.vatPham != null ? q.vatPham.name : "",
                loai      = q != null ? (int)q.loai : (int)LoginRewardConfig.LoaiThuong.VatPham,
                daNhan    = d != null && d.DaNhanMoc(i + 1),
            };
        }

        return new LoginRewardStateMsg
        {
            dangMo      = true,
            mocKeTiep   = d != null ? d.MocKeTiep() : 1,
            nhanDuocNgay = d != null && d.CoTheNhanNgay(homNay),
            thang       = ThangNay(),
            cacNgay     = ngay,
        };
    }
}
