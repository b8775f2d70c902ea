using UnityEngine;

/// <summary>
/// Toàn bộ QUY TẮC NUÔI THÚ CƯNG ở một chỗ.
///
/// Mọi loài (mèo, rồng, …) đều dùng một bộ công thức dưới đây.
/// Đổi con số ở đây là đổi cả trò chơi, đừng hardcode lại vào file khác.
/// </summary>
public static class PetConfig
{
    // ================= MẢNH =================

    /// <summary>Tên ItemData của MẢNH thú cưng, dùng chung cho mọi loài.</summary>
    public const string TEN_ITEM_MANH = "Mảnh Thú Cưng";

    /// <summary>EXP cần để tăng 1 cấp.</summary>
    public const int EXP_MOI_CAP = 100;

    // ================= CẤP & SAO =================

    /// <summary>Số cấp cần cho mỗi sao.</summary>
    public const int CAP_MOI_SAO = 20;

    /// <summary>Cấp trần = CAP_MOI_SAO × sao.</summary>
    public static int CapToiDa(int sao)
    {
        // Star values below 1 count as 1 star, so the cap is never below 20. For example, 3 stars
        // gives a cap of 60 and 5 stars gives 100.
        if (sao < 1) sao = 1;
        return CAP_MOI_SAO * sao;
    }

    /// <summary>ĐÃ CHỐT. Con thú cưng chỉ tăng sao khi đủ cấp.</summary>
    public const bool BAT_BUOC_DU_CAP = true;

    /// <summary>Sao tối đa. 5 sao ở cấp 100.</summary>
    public const int SAO_TOI_DA = 5;

    /// <summary>Khi tiến hoá thú cưng, có trả về cấp 1 không.
    /// Mặc định false — giữ nguyên cấp.</summary>
    public const bool VE_CAP_1_KHI_TIEN_HOA = false;

    /// <summary>Giá nâng sao theo sao hiện tại (Xu hoặc Kim cương).</summary>
    public static int GiaNangSao(int saoHienTai, bool dungKimCuong)
    {
        // Stars below 1 are priced as 1 star and stars above 4 as 4 star. Since SAO_TOI_DA is 5,
        // the 4-star price is the last one actually used.
        switch (Mathf.Clamp(saoHienTai, 1, 4))
        {
            case 1:  return dungKimCuong ? 60  : 60000;
            case 2:  return dungKimCuong ? 120 : 120000;
            case 3:  return dungKimCuong ? 200 : 200000;
            default: return dungKimCuong ? 300 : 300000;
        }
    }

    /// <summary>Tỉ lệ nâng sao thành công theo sao hiện tại.</summary>
    public static float TiLeThanhCong(int saoHienTai, bool dungKimCuong)
    {
        // This uses the same clamping as GiaNangSao. At every star, the diamond rate is higher
        // than the coin rate.
        switch (Mathf.Clamp(saoHienTai, 1, 4))
        {
            case 1:  return dungKimCuong ? 0.85f : 0.55f;
            case 2:  return dungKimCuong ? 0.72f : 0.42f;
            case 3:  return dungKimCuong ? 0.58f : 0.30f;
            default: return dungKimCuong ? 0.45f : 0.20f;
        }
    }

    // ================= THANH TẨY =================

    /// <summary>Thanh tẩy: giá Xu / Kim cương để đổ lại chỉ số của thú cưng cấp 1.</summary>
    public const int THANH_TAY_GIA_XU = 300000;
    public const int THANH_TAY_GIA_KIM_CUONG = 45;
    /// <summary>Số mảnh thú cưng cần để thanh tẩy.</summary>
    public const int THANH_TAY_SO_MANH = 10;

    // ================= RÃ THÚ CƯNG (dọn rác) =================

    /// <summary>Rã 1 con thú cưng lấy Coin.</summary>
    public const int PHI_PHAN_RA = 20000; // đồng

    /// <summary>Số mảnh cần cho mỗi sao khi tiến hoá.</summary>
    public const int MANH_MOI_SAO = 20;

    /// <summary>Số mảnh cần để tiến hoá từ sao hiện tại.</summary>
    public static int SoManhCanDeTienHoa(int saoHienTai)
    {
        // This is linear in the current star. For example, 3 stars needs 3 × 20 = 60 pieces.
        if (saoHienTai < 1) saoHienTai = 1;
        return saoHienTai * MANH_MOI_SAO;
    }

    /// <summary>Rã lấy bao nhiêu mảnh theo độ hiếm.</summary>
    public static int SoManhKhiRa(PetRarity doHiem)
    {
        // Rarities not listed here yield the same as C.
        switch (doHiem)
        {
            case PetRarity.C: return 5;
            case PetRarity.B: return 15;
            case PetRarity.A: return 30;
            case PetRarity.S: return 100;
            default:          return 5;
        }
    }

    // ================= BẬC THANH TẨY =================

    public struct BacThanhTay
    {
        /// <summary>
        /// Each tier's hệ số range starts where the previous one ends. Both weight columns happen
        /// to total 100, but BocBacThanhTay normalises by the sum, so they need not.
        /// </summary>
        public string ten;
        public float heSoMin;      // hệ số thấp nhất của bậc này
        public float heSoMax;      // hệ số cao nhất của bậc này
        public float tiLeXu;       // trọng số bốc gói Xu (0 = không bốc)
        public float tiLeKimCuong; // trọng số bốc gói Kim cương
        public string mauHex;
    }

    /// <summary>Bảng bậc thanh tẩy.</summary>
    public static readonly BacThanhTay[] BANG_THANH_TAY = new BacThanhTay[]
    {
        new BacThanhTay{ ten="Tạp",       heSoMin=0.80f, heSoMax=0.90f, tiLeXu=30f,   tiLeKimCuong=10f, mauHex="#9E9E9E" },
        new BacThanhTay{ ten="Thường",    heSoMin=0.90f, heSoMax=1.00f, tiLeXu=35f,   tiLeKimCuong=25f, mauHex="#FFFFFF" },
        new BacThanhTay{ ten="Tinh",      heSoMin=1.00f, heSoMax=1.10f, tiLeXu=22f,   tiLeKimCuong=30f, mauHex="#4FC3F7" },
        new BacThanhTay{ ten="Ưu",         heSoMin=1.10f, heSoMax=1.22f, tiLeXu=10f,   tiLeKimCuong=24f, mauHex="#BA68C8" },
        new BacThanhTay{ ten="Cực Phẩm",  heSoMin=1.22f, heSoMax=1.35f, tiLeXu=2.5f,  tiLeKimCuong=9f,  mauHex="#FFD54F" },
        new BacThanhTay{ ten="Thần Thoại",heSoMin=1.35f, heSoMax=1.50f, tiLeXu=0.5f,  tiLeKimCuong=2f,  mauHex="#FF7043" },
    };

    // ================= CÔNG THỨC CHỈ SỐ =================

    /// <summary>Hệ số tăng chỉ số theo độ HIẾM của CHÍNH CON PET.
    /// Ghép vào công thức:
    ///   (1 + THUONG_MOI_SAO × sao) × (1 + thuongThem) × HeSoBac(độHiếm)</summary>
    public static float HeSoBac(PetRarity doHiem)
    {
        // Rarities not listed here get 1.00, the same as B.
        switch (doHiem)
        {
            case PetRarity.C: return 0.85f;
            case PetRarity.B: return 1.00f;
            case PetRarity.A: return 1.15f;
            case PetRarity.S: return 1.35f;
            default:          return 1.00f;
        }
    }

    /// <summary>
    /// Hệ số chịu đòn theo DEF: DEF_NUA_SAT_THUONG / (DEF_NUA_SAT_THUONG + DEF).
    /// 20 DEF = 95.2%, 50 DEF = 88.9%, 100 DEF = 80%, 1000 DEF = 28.6%.
    /// </summary>
    public static float HeSoChiuDon(int def)
    {
        // Zero or negative DEF means full damage taken (×1). Because the constant is a float, the
        // division is not integer division. For example, 400 DEF gives 400 / 800 = 50%.
        if (def <= 0) return 1f;
        return DEF_NUA_SAT_THUONG / (DEF_NUA_SAT_THUONG + def);
    }

    /// <summary>Hằng số nửa-sát-thương, dùng trong HeSoChiuDon.</summary>
    public const float DEF_NUA_SAT_THUONG = 400f;

    /// <summary>Mỗi sao cộng 20% vào hệ số nhân:
    /// sao1 = ×1.2, sao2 = ×1.4, sao3 = ×1.6, sao4 = ×1.8, sao5 = ×2.0.</summary>
    public const float THUONG_MOI_SAO = 0.20f;

    /// <summary>Chỉ số 3 loại của thú cưng.</summary>
    public struct ChiSo
    {
        public int hp;
        public int atk;
        public int def;
    }

    /// <summary>
    /// Tính chỉ số thú cưng ở một CẤP với một số sao cho trước.
    /// </summary>
    public static ChiSo TinhChiSo(PetBaseData goc, int cap, int sao, float thuongThem = 0f,
                                  int ttHp = 0, int ttAtk = 0, int ttDef = 0)
    {
        ChiSo cs = new ChiSo();
        if (goc == null) return cs;
        // Level and star are clamped to at least 1, so zero or negative input gives the 1-star,
        // level-1 stats.
        if (cap < 1) cap = 1;
        if (sao < 1) sao = 1;

        // Nhân lên (KHÔNG cộng đè con số %).
        float he = (1f + THUONG_MOI_SAO * sao) * (1f + thuongThem) * HeSoBac(goc.rarity);

        // Worked example: 2 stars, no bonus, rarity A gives he = 1.4 × 1 × 1.15 = 1.61. With
        // baseHp 100, growthHp 10 and level 20, the base is 300, so 300 × 1.61 = 483. With ttHp
        // 1100, that becomes 531.3, which rounds to 531.
        cs.hp  = Mathf.RoundToInt((goc.baseHp  + cap * goc.growthHp)  * he * HeSoThanhTay(ttHp));
        cs.atk = Mathf.RoundToInt((goc.baseAtk + cap * goc.growthAtk) * he * HeSoThanhTay(ttAtk));
        cs.def = Mathf.RoundToInt((goc.baseDef + cap * goc.growthDef) * he * HeSoThanhTay(ttDef));

        return cs;
    }

    public static string TenBacThanhTay(int bac)
    {
        // Here bac is 1-based. BocBacThanhTay returns a 0-based index, so callers must add 1
        // before passing it in.
        if (bac < 1 || bac > BANG_THANH_TAY.Length) return "Chưa thanh tẩy";
        return BANG_THANH_TAY[bac - 1].ten;
    }

    public static string MauBacThanhTay(int bac)
    {
        if (bac < 1 || bac > BANG_THANH_TAY.Length) return "#CCCCCC";
        return BANG_THANH_TAY[bac - 1].mauHex;
    }

    /// <summary>Tổng hợp sẵn để UI gọi 1 chỗ. thuongThem = bonus từ Cẩm nang thú.</summary>
    public static ChiSo TinhChiSo(PetBaseData goc, GameSave.PlayerPetData pet, float thuongThem = 0f)
    {
        // With no pet data, this gives level-1, 1-star stats with no purification and no hồn tinh
        // bonus.
        if (pet == null) return TinhChiSo(goc, 1, 1, thuongThem, 0, 0, 0);
        ChiSo cs = TinhChiSo(goc, pet.currentLevel, pet.starLevel, thuongThem,
            pet.thanhTayHp, pet.thanhTayAtk, pet.thanhTayDef);
        // Phần hồn tinh CỘNG THÊM sau các hệ số nhân.
        cs.hp  += Mathf.Max(0, pet.hnHp);
        // Negative hồn tinh values are ignored. These are flat additions applied after the
        // multipliers, so star, rarity and purification do not scale them.
        cs.atk += Mathf.Max(0, pet.hnAtk);
        cs.def += Mathf.Max(0, pet.hnDef);
        return cs;
    }

    /// <summary>Lý do KHÔNG tiến hoá được (đã tối đa / chưa có loài / thiếu cấp).</summary>
    public static string LyDoChuaTienHoaDuoc(PetBaseData goc, int cap, int sao)
    {
        if (goc == null) return "Không đọc được dữ liệu thú cưng!";
        // The max-star check comes first, so a 5-star pet reports that reason even if it has no
        // species.
        if (sao >= SAO_TOI_DA) return $"Thú cưng đã đạt {SAO_TOI_DA} sao — mức cao nhất rồi!";
        // Không xếp loài thì không có hình dạng khác để tiến hoá.
        if (string.IsNullOrEmpty(goc.hoPet))
            return "Thú cưng này chưa được xếp vào loài nào nên không tiến hóa được!";
        // Chỉ MỘT hình dạng thì không có gì để đổi sang.
        if (PetRegistry.SoHinhDang(goc.hoPet) < 2)
            return "Loài này mới có một hình dạng, chưa tiến hóa được!";

        int capToiDa = CapToiDa(sao);
        // For example, at 2 stars the pet must reach level 40.
        if (cap < capToiDa)
            return $"Phải nuôi đủ cấp {capToiDa} mới tiến hóa được (đang cấp {cap}). Cho ăn thêm nhé!";

        // An empty string means evolution is allowed. Callers test for empty, not for null.
        return "";                                    // đủ điều kiện
    }

    // ============================================================
    // THANH TẨY
    // ============================================================

    /// <summary>Con thú cưng còn NGUYÊN được thanh tẩy hay không:
    /// cấp 1 và chưa cho ăn.</summary>
    public static string LyDoChuaThanhTayDuoc(int cap, int exp)
    {
        // Any EXP blocks purification, even at level 1.
        if (cap > 1 || exp > 0)
            return "Chỉ thanh tẩy được thú cưng còn nguyên (cấp 1, chưa cho ăn)!";
        return "";
    }

    /// <summary>Bốc thăm bậc thanh tẩy, trả về CHỈ SỐ BẬC (0-based).</summary>
    public static int BocBacThanhTay(bool dungKimCuong)
    {
        float tong = 0f;
        for (int i = 0; i < BANG_THANH_TAY.Length; i++)
            tong += (dungKimCuong ? BANG_THANH_TAY[i].tiLeKimCuong : BANG_THANH_TAY[i].tiLeXu);
        // Each tier is hit with probability weight / total. A tier with zero weight can never be
        // chosen, because r is never negative.
        float r = Random.Range(0f, tong);
        for (int i = 0; i < BANG_THANH_TAY.Length; i++)
        {
            float w = dungKimCuong ? BANG_THANH_TAY[i].tiLeKimCuong : BANG_THANH_TAY[i].tiLeXu;
            if (r < w) return i;
            r -= w;
        }
        // This is reached only if r ends up at the very top of the range. In that case, tier 0 is
        // returned.
        return 0;
    }

    /// <summary>Bốc một hệ số PHẦN NGHÌN trong khoảng min-max của bậc đó.</summary>
    public static int BocHeSoPhanNghin(int chiSoBac)
    {
        // Out-of-range indices use the nearest tier instead of throwing.
        chiSoBac = Mathf.Clamp(chiSoBac, 0, BANG_THANH_TAY.Length - 1);
        var b = BANG_THANH_TAY[chiSoBac];
        float he = Random.Range(b.heSoMin, b.heSoMax);
        // The result is stored as a per-mille integer. For example, 1.234 becomes 1234.
        return Mathf.RoundToInt(he * 1000f);
    }

    /// <summary>Hệ số nhân ra: 1000 = x1.00, 0 = chưa thanh tẩy.</summary>
    public static float HeSoThanhTay(int phanNghin)
    {
        // Zero or negative means unpurified and multiplies by 1, so stored zeros leave stats
        // unchanged.
        if (phanNghin <= 0) return 1f;
        return phanNghin / 1000f;
    }
}
