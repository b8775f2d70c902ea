using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Hệ thống đá khảm.
/// 
/// - Đá chỉ số: cộng vào chỉ số trang bị khi tính chỉ số, không lưu vào
///   trang bị.
/// - Đá đặc biệt: hiệu ứng đặc thù, mỗi loại chỉ tính 1 lần dù mang nhiều món cùng loại.
/// 
/// Đá được nạp từ các thư mục trong ItemData.THU_MUC_VAT_PHAM.
/// </summary>
public static class DaKham
{
    static List<ItemData> tatCaDa;

    // =========================================================
    // TÌM ĐÁ
    // =========================================================
    public static List<ItemData> TatCaDa()
    {
        // The list is built once and cached. Callers receive the shared list itself, so changing
        // it alters every later lookup.
        if (tatCaDa != null) return tatCaDa;
        tatCaDa = new List<ItemData>();
        foreach (string thuMuc in ItemData.THU_MUC_VAT_PHAM)
        {
            if (string.IsNullOrEmpty(thuMuc)) continue;
            ItemData[] loaded = Resources.LoadAll<ItemData>(thuMuc);
            foreach (ItemData it in loaded)
            {
                // Contains drops the same asset when it is loaded from more than one folder.
                if (it != null && it.LaDaKham() && !tatCaDa.Contains(it))
                    tatCaDa.Add(it);
            }
        }
        return tatCaDa;
    }

    /// <summary>Tìm viên đá chỉ số theo loại và cấp.</summary>
    public static ItemData TimDaChiSo(LoaiDaKham loai, int cap)
    {
        // When two stones share a type and level, the first one in load order wins.
        foreach (ItemData it in TatCaDa())
            if (it.loaiDaKham == loai && it.capDaKham == cap) return it;
        return null;
    }

    /// <summary>Danh sách các viên đá đặc biệt có ở trong game.</summary>
    public static List<ItemData> TatCaDaDacBiet()
    {
        List<ItemData> kq = new List<ItemData>();
        foreach (ItemData it in TatCaDa())
            if (it.LaDaDacBiet()) kq.Add(it);
        return kq;
    }

    // ----- Lưu đá theo tên asset -----
    public static string TenLuu(ItemData da)
    {
        if (da == null) return "";
        // The asset name is what daChiSo and daDacBiet store and what ItemData.FindItem is given
        // later. Renaming a stone asset changes what saved items resolve to.
        return da.name;
    }

    /// <summary>Giá trị hiển thị của 1 viên đá chỉ số (% hoặc số, theo loại).</summary>
    public static float GiaTri(ItemData da)
    {
        if (da == null || !da.LaDaChiSo()) return 0f;
        DaKhamConfig cfg = DaKhamConfig.Lay();
        // Each stat type reads its own per-level table. Any type not listed here yields 0.
        switch (da.loaiDaKham)
        {
            case LoaiDaKham.Mau:           return DaKhamConfig.TheoCap(cfg.giaTriMau, da.capDaKham, 0f);
            case LoaiDaKham.MauPhanTram:   return DaKhamConfig.TheoCap(cfg.giaTriMauPT, da.capDaKham, 0f);
            case LoaiDaKham.HoiMau:        return DaKhamConfig.TheoCap(cfg.giaTriHoiMau, da.capDaKham, 0f);
            case LoaiDaKham.KinhNghiem:    return DaKhamConfig.TheoCap(cfg.giaTriKinhNghiem, da.capDaKham, 0f);
            case LoaiDaKham.GiaBan:        return DaKhamConfig.TheoCap(cfg.giaTriGiaBan, da.capDaKham, 0f);
        }
        return 0f;
    }

    // =========================================================
    // ĐÁ CHỈ SỐ: cộng vào chỉ số của 1 món - KHÔNG lưu.
    // =========================================================
    /// <summary>
    /// Cộng giá trị các đá chỉ số vào tổng chỉ số. Máu tối đa là số cộng thêm, các loại còn lại
    /// là tỉ lệ cộng thêm (vd 0.05 = +5%). Đá đặc biệt trên món KHÔNG có giá trị cộng ở đây.
    /// </summary>
    public static void CongChiSoDa(InventoryItemData mon,
        ref float hp, ref float hpPct, ref float regen, ref float exp, ref float sell)
    {
        if (mon == null || mon.daChiSo == null) return;
        foreach (string nameDa in mon.daChiSo)
        {
            // Names that no longer resolve, or that resolve to a non-stat stone, are skipped.
            // Stale save data therefore adds nothing.
            ItemData da = ItemData.FindItem(nameDa);
            if (da == null || !da.LaDaChiSo()) continue;
            float v = GiaTri(da);
            switch (da.loaiDaKham)
            {
                // hp is a flat amount. The other totals are fractions, where 0.05 means +5%.
                case LoaiDaKham.Mau:           hp += v;
                    break;
                case LoaiDaKham.MauPhanTram:   hpPct += v;
                    break;
                case LoaiDaKham.HoiMau:        regen += v;
                    break;
                case LoaiDaKham.KinhNghiem:    exp += v;
                    break;
                case LoaiDaKham.GiaBan:        sell += v;
                    break;
            }
        }
    }

    /// <summary>So sánh 2 món xem có CÙNG đá không (để gộp vào ô giống nhau).</summary>
    public static bool CungDa(InventoryItemData a, InventoryItemData b)
    {
        // Tên đá đặc biệt
        string dacBietA = a.daDacBiet ?? "";
        // Both items must be non-null. A null special name and an empty one compare as equal.
        string dacBietB = b.daDacBiet ?? "";
        if (dacBietA != dacBietB) return false;

        // Danh sách đá chỉ số (theo tên)
        int soA = a.SoDaChiSo, soB = b.SoDaChiSo;
        if (soA != soB) return false;
        // Order matters, so the same stones in a different order count as different and are not
        // stacked.
        for (int i = 0; i < soA; i++)
            if (a.daChiSo[i] != b.daChiSo[i]) return false;
        return true;
    }

    // =========================================================
    // ĐÁ ĐẶC BIỆT
    // =========================================================
    public static DaDacBiet DacBietCua(InventoryItemData mon)
    {
        if (mon == null || string.IsNullOrEmpty(mon.daDacBiet)) return DaDacBiet.Khong;
        ItemData it = ItemData.FindItem(mon.daDacBiet);
        // A name that fails to resolve, or that is not a special stone, counts as none.
        if (it == null || !it.LaDaDacBiet()) return DaDacBiet.Khong;
        return it.daDacBiet;
    }

    /// <summary>Món trang bị chưa từng bị đổi chỉ số: không nâng cấp, không đá.</summary>
    public static bool LaDoTrang(ItemData it, InventoryItemData mon)
    {
        if (it == null || it.type != ItemData.ItemType.Equipment || mon == null) return false;
        // Any upgrade, any stone, any expiry, or a cleared random-only flag disqualifies the item.
        if (!mon.useRandomStatsOnly || mon.upgradeLevel != 0 || mon.CoDaNao || mon.expireAbsDay != 0)
            return false;
        // Every random bonus must be exactly 0.
        return mon.randMaxHealth == 0f && mon.randHealthPercent == 0f && mon.randHealthRegenPercent == 0f
            && mon.randExpPercent == 0f && mon.randSellPricePercent == 0f;
    }

    public static bool Co(PlayerStats p, DaDacBiet loai)
    {
        // This returns false for a null player or an unset set, so callers may pass null.
        return p != null && p.daDacBietDangDeo != null && p.daDacBietDangDeo.Contains(loai);
    }

    public static bool MapTatHieuUng(PlayerStats p)
    {
        if (p == null) return false;
        string scene = p.gameObject.scene.name;
        if (string.IsNullOrEmpty(scene)) return false;

        string[] maps = DaKhamConfig.Lay().mapTatHieuUngVung;
        if (maps == null) return false;

        for (int i = 0; i < maps.Length; i++)
            if (!string.IsNullOrEmpty(maps[i]) && string.Equals(maps[i], scene, System.StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }

    /// <summary>
    /// Kiểm tra có phải tắt thú cưỡi không: ở map Sinh Tồn, đang ở sân bóng,
    /// hoặc đã đăng ký thi đấu ở Arena.
    /// </summary>
    public static bool TatThuCuoi(PlayerStats p)
    {
        if (p == null) return false;

        string scene = p.gameObject.scene.name;

        if (string.Equals(scene, "SinhTon", System.StringComparison.OrdinalIgnoreCase))
            return true;

        PlayerFootball football = p.GetComponent<PlayerFootball>();
        // A negative pitch index means the player is not on a pitch.
        if (football != null && football.pitchIndex.Value >= 0)
            return true;

        // Arena registration only counts inside the Arena scene.
        if (string.Equals(scene, "Arena", System.StringComparison.OrdinalIgnoreCase))
        {
            PlayerArenaShooter shooter = p.GetComponent<PlayerArenaShooter>();
            if (shooter != null && shooter.registered.Value)
                return true;
        }

        return false;
    }

    /// <summary>Tính lại cờ đá đặc biệt của 1 người đang đeo (gọi khi đổi trang bị / respawn).</summary>
    public static void TinhDaDacBietDangDeo(PlayerStats p, InventorySaveData inv)
    {
        if (p == null) return;
        if (p.daDacBietDangDeo == null) p.daDacBietDangDeo = new HashSet<DaDacBiet>();
        // The set is cleared before the inventory checks, so a missing inventory leaves no special
        // stones active.
        p.daDacBietDangDeo.Clear();
        if (inv == null || inv.equippedItems == null || inv.equippedItemsData == null) return;
        // The loop walks only the shorter of the two parallel arrays. An empty slot name is
        // skipped even if its data holds a stone.
        for (int i = 0; i < inv.equippedItems.Length && i < inv.equippedItemsData.Length; i++)
        {
            if (string.IsNullOrEmpty(inv.equippedItems[i])) continue;
            DaDacBiet loai = DacBietCua(inv.equippedItemsData[i]);
            // The HashSet keeps each type once, so wearing several items with the same stone
            // counts once.
            if (loai != DaDacBiet.Khong) p.daDacBietDangDeo.Add(loai);
        }
    }

    /// <summary>Cộng tỉ lệ từ đá May Mắn và thuốc May Mắn; kết quả giới hạn trong 0–100%.</summary>
    public static float CongMayMan(PlayerStats p, float tiLePhanTram)
    {
        if (Co(p, DaDacBiet.MayMan))
            tiLePhanTram += DaKhamConfig.Lay().mayManCongTiLe;

        // The potion bonus applies even when the stone is not worn.
        if (p != null)
            tiLePhanTram += p.ThuocManh(LoaiThuoc.MayMan);

        // The clamp is applied after both bonuses. A 95% base plus a 10% stone gives 100%, and
        // negative totals become 0.
        return Mathf.Clamp(tiLePhanTram, 0f, 100f);
    }

    /// <summary>Đá May Mắn cho cơ hội bốc lại theo tỉ lệ cấu hình.</summary>
    public static bool DuocBocLai(PlayerStats p)
    {
        // This uses the stone's bonus rate as the chance of a re-roll, with its own random draw.
        return Co(p, DaDacBiet.MayMan) && Random.Range(0f, 100f) < DaKhamConfig.Lay().mayManCongTiLe;
    }

    /// <summary>Thử tỉ lệ có tính cả phần cộng May Mắn.</summary>
    public static bool ThuTiLe(PlayerStats p, float tiLeGoc)
    {
        float roll = Random.Range(0f, 100f);
        // The roll is drawn once and compared against both thresholds. With a base of 30% and a
        // 10% bonus, rolls from 0 to 30 pass without the effect, and rolls from 30 up to 40 pass
        // with it.
        bool coBuffMayMan = roll < CongMayMan(p, tiLeGoc);

        // Chỉ bật hiệu ứng khi roll nằm trong phần thưởng chỉ đến từ May Mắn.
        if (coBuffMayMan && roll >= Mathf.Clamp(tiLeGoc, 0f, 100f) && p != null)
            p.ServerHieuUngDau(HieuUngDau.MayMan);

        return coBuffMayMan;
    }

    /// <summary>Bật hiệu ứng May Mắn khi được bốc lại.</summary>
    public static void BaoMayManBocLai(PlayerStats p)
    {
        if (p != null)
            p.ServerHieuUngDau(HieuUngDau.MayMan);
    }

    /// <summary>Giảm điểm tội ác nhận vào nếu mang đá Ẩn Xả. Luôn để lại ít nhất 1 điểm.</summary>
    public static int GiamToiAc(PlayerStats p, int diem)
    {
        if (diem <= 0 || !Co(p, DaDacBiet.AnXa)) return diem;

        float tiLe = DaKhamConfig.Lay().anXaGiamToiAcPhanTram / 100f;
        // For example, 7 points with a 50% cut gives 3.5, which RoundToInt rounds to 4. A cut of
        // 100% or more still leaves 1.
        return Mathf.Max(1, Mathf.RoundToInt(diem * (1f - tiLe)));
    }

    /// <summary>Giảm giờ tù cho tù nhân mang đá Ẩn Xả. Luôn để lại tối thiểu 1 giờ.</summary>
    public static int GioTu(PlayerStats p, int gio)
    {
        // Sentences of 1 hour or less are returned as they are, so the stone never shortens them.
        if (gio <= 1 || !Co(p, DaDacBiet.AnXa)) return gio;

        float tiLe = DaKhamConfig.Lay().anXaGiamGioTuPhanTram / 100f;
        // For example, 5 hours with a 30% cut gives 3.5, which rounds to 4.
        return Mathf.Max(1, Mathf.RoundToInt(gio * (1f - tiLe)));
    }

    /// <summary>Giảm máu khi làm đất, gieo hạt hoặc tưới cây nếu có đá Bền Bỉ.</summary>
    public static float ChiPhiMau(PlayerStats p, float goc)
    {
        if (!Co(p, DaDacBiet.BenBi)) return goc;
        // Clamp01 keeps the cost between zero and the original. A configured cut above 100% gives
        // zero cost, and a negative one gives no reduction.
        return goc * (1f - Mathf.Clamp01(DaKhamConfig.Lay().benBiGiamMauPhanTram / 100f));
    }

    /// <summary>
    /// Đá Mùa Màng và Chăn Nuôi cho cơ hội nhận nhiều sản phẩm hơn.
    /// </summary>
    public static int ThemThuHoach(PlayerStats p, DaDacBiet loai)
    {
        DaKhamConfig cfg = DaKhamConfig.Lay();
        float tiLe = 0f;

        if (Co(p, loai))
            tiLe = loai == DaDacBiet.MuaMang ? cfg.muaMangTiLe : cfg.chanNuoiTiLe;

        // The MuaMang potion strength is added for either stone type, whether or not the stone is
        // worn.
        if (p != null)
            tiLe += p.ThuocManh(LoaiThuoc.MuaMang);

        if (tiLe <= 0f) return 0;

        int them = loai == DaDacBiet.MuaMang ? cfg.muaMangThem : cfg.chanNuoiThem;
        // A configured extra of zero or less still grants 1, so a successful roll always yields
        // something.
        if (them <= 0) them = 1;

        if (Random.Range(0f, 100f) >= tiLe) return 0;

        // p is non-null here, because tiLe can only be positive after Co or the potion check has
        // found a player.
        p.ServerHieuUngDau(loai == DaDacBiet.MuaMang ? HieuUngDau.MuaMang : HieuUngDau.ChanNuoi);
        return them;
    }

    /// <summary>Xử lý đá Canh Gác khi có người trộm đồ của người mang đá Canh Gác.</summary>
    public static void CanhGacBaoTrom(PlayerStats keTrom, string tenNhanVatChu, string taiKhoanChu, string taiSan)
    {
        if (keTrom == null) return;

        PlayerStats chu = TimNguoiChoi(tenNhanVatChu, taiKhoanChu);
        // Nothing happens when the owner is offline, when the owner and thief are the same player,
        // or when the owner lacks the stone.
        if (chu == null || chu == keTrom || !Co(chu, DaDacBiet.CanhGac)) return;

        // A negative setting is treated as 0. The effects and messages are still sent, showing +0.
        int them = Mathf.Max(0, DaKhamConfig.Lay().canhGacThemToiAc);
        CrimeSystem crime = keTrom.GetComponent<CrimeSystem>();
        if (crime != null && them > 0) crime.ServerAddCrime(them, true);

        // Bật hiệu ứng trên đầu cả hai và báo cho chủ nhân lẫn kẻ trộm
        keTrom.ServerHieuUngDau(HieuUngDau.CanhGac);
        chu.ServerHieuUngDau(HieuUngDau.CanhGac);

        // Each message goes only to a connection that is present and valid.
        if (chu.Owner != null && chu.Owner.IsValid)
            chu.TargetNotifyClient(chu.Owner,
                $"Đá Canh Gác: {keTrom.playerName.Value} vừa trộm {taiSan} của bạn! (+{them} tội ác cho kẻ trộm)");
        if (keTrom.Owner != null && keTrom.Owner.IsValid)
            keTrom.TargetNotifyClient(keTrom.Owner,
                $"Chủ nhân có Đá Canh Gác! Bạn bị thêm +{them} tội ác.");
    }

    /// <summary>Tìm người chơi đang online theo tên nhân vật hoặc tài khoản.</summary>
    public static PlayerStats TimNguoiChoi(string tenNhanVat, string taiKhoan)
    {
        if (string.IsNullOrEmpty(tenNhanVat) && string.IsNullOrEmpty(taiKhoan)) return null;

        // Every call scans all PlayerStats objects.
        PlayerStats[] tatCa = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        foreach (PlayerStats p in tatCa)
        {
            if (p == null) continue;
            // The first player in scan order that matches either the account or the name wins. The
            // account compare ignores case, while the name compare is exact.
            if (!string.IsNullOrEmpty(taiKhoan) && string.Equals(p.accountUsername, taiKhoan, System.StringComparison.OrdinalIgnoreCase))
                return p;
            if (!string.IsNullOrEmpty(tenNhanVat) && p.playerName.Value == tenNhanVat)
                return p;
        }
        return null;
    }

    /// <summary>Số phút game tuyệt đối (server-authoritative) - dùng cho hồi chiêu.</summary>
    public static long PhutGameTuyetDoi()
    {
        TimeManager tm = TimeManager.Instance;
        // Without a TimeManager this returns 0.
        if (tm == null) return 0L;
        // Long arithmetic avoids int overflow. For example, day 2 at 13:05 gives 2×1440 + 13×60 +
        // 5 = 3665.
        return PlayerStats.GetGameAbsoluteDay() * 24L * 60L
             + tm.currentHour.Value * 60L + tm.currentMinute.Value;
    }

    // =========================================================
    // MÔ TẢ
    // =========================================================
    public static string TenLoai(LoaiDaKham l)
    {
        switch (l)
        {
            case LoaiDaKham.Mau: return "Máu tối đa";
            case LoaiDaKham.MauPhanTram: return "% Máu tối đa";
            case LoaiDaKham.HoiMau: return "% Hồi máu/giờ";
            case LoaiDaKham.KinhNghiem: return "% Kinh nghiệm";
            case LoaiDaKham.GiaBan: return "% Giá bán";
            case LoaiDaKham.DacBiet: return "Đặc biệt";
        }
        return "";
    }

    public static string ChuGiaTri(ItemData da)
    {
        if (da == null || !da.LaDaChiSo()) return "";
        float v = GiaTri(da);
        if (da.loaiDaKham == LoaiDaKham.Mau)
            return "+" + v.ToString("0.#") + " Máu tối đa";
        // Fractions are shown as percents, so 0.05 becomes "+5% Kinh nghiệm". The number follows
        // the current culture's decimal separator.
        return "+" + (v * 100f).ToString("0.#") + TenLoai(da.loaiDaKham);
    }

    public static string MoTaDacBiet(DaDacBiet d)
    {
        DaKhamConfig c = DaKhamConfig.Lay();
        switch (d)
        {
            case DaDacBiet.HoiHam:
                // The floor fraction is shown as a percent, so 0.2 appears as 20.
                return "Người khác trong " + c.hoiHamBanKinh.ToString("0.#") + " ô bị mất " + c.hoiHamSatThuong.ToString("0") + " máu (mỗi người " + c.hoiHamHoiChieuPhutGame + " phút game một lần). Không hại người đeo, không làm ai tụt dưới " + (c.hoiHamSanMau * 100f).ToString("0") + "% máu.";
            case DaDacBiet.AnKe:
                return "Người khác cùng map nhặt đồ: " + c.anKeTiLe.ToString("0.#") + "% bạn nhận một bản sao. Tối đa " + c.anKeToiDaMoiNgay + " lần mỗi ngày game.";
            case DaDacBiet.NamCham:
                return "Tự hút đồ rơi trong " + c.namChamBanKinh.ToString("0.#") + " ô (trừ vườn cây công cộng).";
            case DaDacBiet.BenBi:
                return "Cuốc, gieo, tưới tốn ít máu hơn " + c.benBiGiamMauPhanTram.ToString("0") + "%.";
            case DaDacBiet.MuaMang:
                return "Thu hoạch cây: " + c.muaMangTiLe.ToString("0") + "% được thêm " + c.muaMangThem + " nông sản.";
            case DaDacBiet.ChanNuoi:
                return "Thu hoạch vật nuôi: " + c.chanNuoiTiLe.ToString("0") + "% được thêm " + c.chanNuoiThem + " sản phẩm (cả đồ tốt lẫn đồ cùi).";
            case DaDacBiet.HaoPhong:
                return "Người khác trong " + c.haoPhongBanKinh.ToString("0.#") + " ô được hồi " + c.haoPhongHoiMau.ToString("0") + " máu (mỗi người " + c.haoPhongHoiChieuPhutGame + " phút game một lần).";
            case DaDacBiet.CanhGac:
                return "Kẻ trộm cây / vật nuôi của bạn bị thêm " + c.canhGacThemToiAc + " tội ác, bạn được báo ngay.";
            case DaDacBiet.ThanhTay:
                return "Điểm tội ác giảm thêm " + c.thanhTayGiamMoiNgay + " mỗi ngày game.";
            case DaDacBiet.DemDen:
                return "Thợ Săn Ban Đêm: đèn tốn dầu ít hơn " + c.demDenGiamDauPhanTram.ToString("0") + "%.";
            case DaDacBiet.AnXa:
                return "Điểm tội ác nhận vào giảm " + c.anXaGiamToiAcPhanTram.ToString("0") + "%, thời gian ngồi tù giảm " + c.anXaGiamGioTuPhanTram.ToString("0") + "%.";
            case DaDacBiet.MayMan:
                return "+" + c.mayManCongTiLe.ToString("0.#") + "% ở mọi trò có tỉ lệ: mở hộp quà, nâng cấp, ép đá; vòng quay và phân giải có cơ hội bốc lại lấy món hiếm hơn.";
        }
        return "";
    }

    // ----- phần thân tooltip của trang bị -----
    public static string ChuDaTrenTrangBi(InventoryItemData mon)
    {
        if (mon == null || !mon.CoDaNao) return "";
        StringBuilder build = new StringBuilder();
        int soO = DaKhamConfig.Lay().soODaChiSo;
        // The count compares the stat stones stored against the configured slot count.
        build.Append("\n<color=#FFD37A>--- Đá khảm (" + mon.SoDaChiSo + "/" + soO + ") ---</color>");
        if (mon.daChiSo != null)
        {
            foreach (string nameDa in mon.daChiSo)
            {
                ItemData da = ItemData.FindItem(nameDa);
                // Names that cannot be resolved are still listed, using their raw stored name.
                build.Append(da != null ? "\n• " + da.itemName + ": " + ChuGiaTri(da) : "\n• " + nameDa);
            }
        }
        if (!string.IsNullOrEmpty(mon.daDacBiet))
        {
            ItemData da = ItemData.FindItem(mon.daDacBiet);
            build.Append("\n<color=#E7A6FF>★ " + (da != null ? da.itemName : mon.daDacBiet) + "</color>");
        }
        return build.ToString();
    }

    public static string ChuMoTaVienDa(ItemData da)
    {
        if (da == null || !da.LaDaKham()) return "";
        if (da.LaDaChiSo())
            return "\n\n<color=#FFD37A>Đá chỉ số cấp " + da.capDaKham + ": " + ChuGiaTri(da) + "</color>"
                 + "\n<color=#9AA4B2>Ép vào trang bị ở NPC Nâng Cấp (tab Khảm Đá). Khảm là vĩnh viễn.</color>";
        return "\n\n<color=#E7A6FF>Đá đặc biệt: " + MoTaDacBiet(da.daDacBiet) + "</color>"
             + "\n<color=#9AA4B2>Mỗi trang bị khảm 1 viên. Mặc nhiều món cùng loại chỉ tính 1.</color>";
    }
}
