/*
 * Holds the survival mode's balance numbers and a few helpers that read them. The tier helpers
 * clamp the tier enum to 0..3 before indexing four-entry tables, so every per-tier table must stay
 * in tier order with four entries. BocBac rolls a tier from cumulative percentage weights, and its
 * overload raises the result to a floor tier. Other helpers derive armor-reduced damage, starting
 * health, upgrade thresholds and projectile speed from the constants here.
 */
using UnityEngine;

/// <summary>
/// Mọi con số cân bằng của chế độ sinh tồn nằm tập trung ở đây.
/// </summary>
public static class SurvivalConfig
{
    // ═══ Luồng trận ═══
    public const string TEN_SCENE = "SinhTon";
    public const int NGUOI_TOI_THIEU = 3;
    public const float SUC_KHOE_MOI_TRAN = 20f;
    public const float GAY_BANG_CHAM = 0.30f;
    public const float GAY_BANG_GIAY = 1.5f;
    public const int NGUOI_TOI_DA = 24;
    public const float GIAY_DEM_NGUOC = 60f;
    public const float GIAY_CHUAN_BI = 20f;
    /// <summary>
    /// 15 * 60 gives a 900-second match, and every ring stage below starts before that (the last at
    /// 855).
    /// </summary>
    public const float GIAY_MOT_TRAN = 15 * 60f;
    public const float GIAY_KET_THUC = 15f;
    public const float GIAY_DON_DEP = 5f;

    // ═══ Bản đồ ═══
    public static readonly Vector2 TAM_BAN_DO = new Vector2(1000, -1000);
    public const float CO_BAN_DO = 96f;

    /// <summary>
    /// Used by MauKhoiDau: at 1.0 the farm health carries over in full, so 140 on the farm starts
    /// the match at 100 + 40 * 1 = 140.
    /// </summary>
    public const float HE_SO_MAU_MANG_SANG = 1.0f;

    // ═══ Người chơi ═══
    public const float MAU_NEN = 100;
    public const float MP_KHOI_DAU = 100;
    public const float MP_HOI_MOI_GIAY = 4;
    public const float GIAY_NGUNG_HOI_MP = 1.5f;

    // ═══ Chiến đấu ═══
    public const float SAT_THUONG_TAY_KHONG = 6;
    public const float TI_LE_CHI_MANG_NEN = 0.05f;
    public const float NHAN_CHI_MANG_NEN = 1.5f;

    // ═══ Vòng bo ═══
    public const float TOC_CHAY_NEN = 3.4f;
    public const float NGUONG_DON_NANG = 50;
    public const float GIAY_MIEN_SAU_DON = 0.4f;
    public const float GIAY_MIEN_TROI = 3f;
    /// <summary>
    /// Stages are listed in rising start time (180 to 855 seconds) with the remaining fraction
    /// shrinking from 0.70 to 0.03 and the per-second health fraction growing, so they should stay
    /// in that order.
    /// </summary>
    public static readonly VongSuong[] CAC_VONG = new VongSuong[]
    {
        new VongSuong { giayBatDau = 180f, phanConLai = 0.70f, phanMauMoiGiay = 0.010f, giayTuocDa = 14f },
        new VongSuong { giayBatDau = 420f, phanConLai = 0.45f, phanMauMoiGiay = 0.015f, giayTuocDa = 11f },
        new VongSuong { giayBatDau = 660f, phanConLai = 0.22f, phanMauMoiGiay = 0.025f, giayTuocDa = 8f  },
        new VongSuong { giayBatDau = 780f, phanConLai = 0.09f, phanMauMoiGiay = 0.035f, giayTuocDa = 5f  },
        new VongSuong { giayBatDau = 855f, phanConLai = 0.03f, phanMauMoiGiay = 0.055f, giayTuocDa = 3f  },
    };
    /// <summary>
    /// Both times fall between ring stage starts: 330 lies between 180 and 420, and 570 between 420
    /// and 660.
    /// </summary>
    public static readonly float[] GIAY_TIEP_TE = new float[] { 330f, 570f };

    // ═══ Quái bản đồ ═══
    public const float TI_LE_QUAI_BAN = 0.35f;
    public const float HE_SO_MAU_QUAI_BAN = 0.7f;
    public const float NHIP_DANH_NANG = 0.8f;
    public const float LUC_DAY_NANG = 1.9f;
    public const float TI_LE_QUAI = 0.75f;
    public const float TI_LE_TRUM = 1.15f;

    // ═══ Hình học chiến đấu ═══
    public const float BAN_KINH_TRUNG_NGUOI = 0.42f;
    public const float NUA_RONG_DAN = 0.22f;
    public const float MIN_DINH_NUA_RONG = 0.9f;

    /// <summary>
    /// Maps a projectile effect name to one of the flight speed constants declared further down.
    /// Null, empty or unknown names return 0, so a caller gets no speed for an unlisted effect.
    /// </summary>
    public static float TocBayHinh(string fx)
    {
        if (string.IsNullOrEmpty(fx)) return 0f;
        // Biến thể "_x" dùng chung tốc bay với bản gốc.
        if (fx.EndsWith("_x")) fx = fx.Substring(0, fx.Length - 2);
        switch (fx)
        {
            case "ten": case "ten_no": return TEN_TOC_BAY;
            case "dan_no": return DAN_NO_TOC_BAY;
            case "phitieu": case "phitieu_co": return PHI_TIEU_TOC_BAY;
            case "cao_su": return CAO_SU_TOC_BAY;
            default: return 0f;
        }
    }

    // ═══ Tốc bay vũ khí ═══
    public const float MOC_TOC_BAY = 24f;
    public const float MOC_TOC_KEO = 13f;

    public const float LUOI_TOC_BAY = 12f;
    public const float TEN_TOC_BAY = 20f;
    public const float DAN_NO_TOC_BAY = 26f;
    public const float PHI_TIEU_TOC_BAY = 16f;
    public const float CAO_SU_TOC_BAY = 15f;
    /// <summary>
    /// The clamp maps any tier value outside 0..3 to the nearest end, so (SVBac)7 reads index 3 and
    /// gets multiplier 2, while a negative value reads index 0.
    /// </summary>
    public static float HeSoBac(SVBac b) { return HE_SO_BAC[Mathf.Clamp((int)b, 0, 3)]; }
    public static int SoOTheoBac(SVBac b) { return SO_O_BAC[Mathf.Clamp((int)b, 0, 3)]; }
    public static string TenBac(SVBac b) { return TEN_BAC[Mathf.Clamp((int)b, 0, 3)]; }
    public static Color MauCuaBac(SVBac b) { return MAU_BAC[Mathf.Clamp((int)b, 0, 3)]; }

    /// <summary>Giá trị đá của món theo bậc: Hiếm lấy mức 1, Cổ lấy mức 2, còn lại mức 0.</summary>
    public static float GiaTriDa(SVMon mon, SVBac bac)
    {
        // The item needs at least three stone values, and a null item or short array yields 0
        // instead of an index error.
        if (mon == null || mon.mucDa == null || mon.mucDa.Length < 3) return 0f;
        // With mucDa {a, b, c}, Hiem reads b, Co reads c, and every other tier reads a.
        return bac == SVBac.Hiem ? mon.mucDa[1] : bac == SVBac.Co ? mon.mucDa[2] : mon.mucDa[0];
    }

    /// <summary>
    /// Phần giảm hồi chiêu theo bậc: 10% mỗi bậc.
    /// </summary>
    public static float GiamHoiChieuBac(SVBac b) { return GIAM_HOI_CHIEU_BAC[Mathf.Clamp((int)b, 0, 3)]; }

    /// <summary>
    /// Ngưỡng luyện lên bậc tiếp theo, tính theo bậc đang cầm; vũ khí và kỹ năng có mốc khác nhau.
    /// Bậc Cổ không luyện tiếp (trả 0).
    /// </summary>
    public static float NguongLuyen(SVMon g, SVBac bac)
    {
        // Tier 3 and above has no next tier and returns 0, while tiers 0 to 2 index the
        // three-entry threshold arrays. A weapon at tier 1 therefore needs 350.
        if (g == null || (int)bac >= 3) return 0f;
        if (g.loai == SVLoai.KyNang) return LUYEN_KY_NANG[(int)bac];
        if (g.loai == SVLoai.VuKhi) return LUYEN_VU_KHI[(int)bac];
        // Item kinds other than skill or weapon have no upgrade threshold.
        return 0f;
    }

    /// <summary>Máu khởi đầu trận từ máu ở nông trại; không có thì lấy máu nền.</summary>
    public static float MauKhoiDau(float mauNongTrai)
    {
        // A zero or negative farm value counts as none recorded and falls back to base health 100.
        if (mauNongTrai <= 0f) return MAU_NEN;
        // Moves from the base toward the farm value by the factor. Farm health 60 gives 100 + (60
        // - 100) * 1 = 60.
        return MAU_NEN + (mauNongTrai - MAU_NEN) * HE_SO_MAU_MANG_SANG;
    }

    /// <summary>Sát thương còn lại sau giáp.</summary>
    public static float SauGiap(float satThuong, float giap)
    {
        // Armor divides damage by (100 + armor) / 100, so 100 armor halves it: 50 * 100 / 200 =
        // 25. Zero or negative armor leaves damage unchanged.
        if (giap <= 0f) return satThuong;
        return satThuong * 100f / (100f + giap);
    }

    /// <summary>Cuộn bậc theo tỉ lệ phần trăm TI_LE_BAC.</summary>
    public static SVBac BocBac()
    {
        // The roll walks the cumulative weights 58, 86, 97, 100. A roll of 90 passes 58 and 86 and
        // stops at 97, returning tier 2.
        float cuon = Random.Range(0f, 100f);
        float cong = 0f;
        for (int i = 0; i < TI_LE_BAC.Length; i++)
        {
            cong += TI_LE_BAC[i];
            if (cuon <= cong) return (SVBac)i;
        }
        // Only reached if the weights sum to less than the roll, which is why TI_LE_BAC must total
        // 100.
        return SVBac.Thuong;
    }

    /// <summary>Cuộn bậc nhưng không thấp hơn bậc sàn.</summary>
    public static SVBac BocBac(SVBac san)
    {
        SVBac bac = BocBac();
        // A tier below the floor is lifted to the floor rather than rerolled. With floor 2 the
        // floor tier comes out 58 + 28 + 11 = 97% of the time.
        if ((int)bac >= (int)san) return bac;
        return san;
    }

    // Ngưỡng luyện vũ khí: thường 150, khá 350, hiếm 700. Kỹ năng: 5/12/22.
    public static readonly float[] LUYEN_VU_KHI = new float[] { 150f, 350f, 700f };
    public static readonly float[] LUYEN_KY_NANG = new float[] { 5f, 12f, 22f };
    /// <summary>
    /// Four entries, indexed by the clamped tier through GiamHoiChieuBac: 0% at tier 0 up to 30% at
    /// tier 3.
    /// </summary>
    private static readonly float[] GIAM_HOI_CHIEU_BAC = new float[] { 0f, 0.10f, 0.20f, 0.30f };
    /// <summary>
    /// Multiplier per tier, read through HeSoBac with the same 0..3 clamp.
    /// </summary>
    private static readonly float[] HE_SO_BAC = new float[] { 1f, 1.25f, 1.55f, 2f };
    private static readonly int[] SO_O_BAC = new int[] { 0, 1, 2, 3 };
    /// <summary>
    /// The roll range is 0 to 100, so a sum below 100 would send the leftover rolls to the fallback
    /// tier.
    /// </summary>
    public static readonly float[] TI_LE_BAC = new float[] { 58f, 28f, 11f, 3f }; // cộng = 100, cuộn theo %
    private static readonly string[] TEN_BAC = new string[] { "Thường", "Khá", "Hiếm", "Cổ" };
    public static readonly Color[] MAU_BAC = new Color[]
    {
        new Color(0.62f, 0.66f, 0.70f), // Thường
        new Color(0.28f, 0.58f, 0.82f), // Khá
        new Color(0.56f, 0.36f, 0.78f), // Hiếm
        new Color(0.85f, 0.56f, 0.16f), // Cổ
    };

    // ═══ UI túi nhỏ ═══
    public const int SO_O_BA_LO = 24;
    public const int SO_O_NHANH = 10;
    public const int SO_O_VU_KHI = 2;
    public const int SO_O_KY_NANG = 2;
    public const int SO_MON_DE_GHEP = 2;
    public const int SO_DA_DE_GHEP = 3;

    // ═══ Luyện ═══
    public const float LUYEN_HE_SO_QUAI = 0.5f;
    public const float LUYEN_HA_NGUOI = 80f;
    public const float GIAY_GIAO_TRANH = 6f;

    // ═══ Tốc bay vũ khí ném/phóng ═══
    public const float DAI_DAO_TOC_BAY = 14f;
    public const float DAI_DAO_TAM_BAY = 6f;
    public const float KIEM_KHI_TAM = 5f, KIEM_KHI_TOC_BAY = 18f;
    public const float THUONG_TOC_BAY = 18f, THUONG_GIAY_CAM = 1f;
    public const float BUA_TOC_BAY = 16f, BUA_TAM_BAY = 5f;
    public const float DAO_BO_TAM_TIM = 4f;
    public const float DAO_BO_TOC = 14f;

    // ═══ Xích ═══
    public const float XICH_TOC_BAY = 22f, XICH_TOC_KEO = 12f;
    public const float XICH_DUNG_CACH = 1f;

    // ═══ Đao ═══
    public const float DAO_LAO = 1.3f;
    public const float DAO_GIAY_LAO = 0.18f;
    public const float BUA_TRE_DAP = 0.45f;
    public const float BAN_KINH_THAN = 0.34f;

    // ═══ Hồn ═══
    public const float HON_SAT_THUONG_BOM = 45f;
    public const float HON_BAN_KINH_BOM = 2.5f;
    public const float HON_HOI_CHIEU = 12f;
    public const float HON_TRE_NO = 3f;
    public const float HON_TOC_BAY = 4.6f;
    public const int HON_BOM_TOI_DA = 1;

    // ═══ Điểm ═══
    public const int DIEM_MOI_30_GIAY = 5;
    public const int DIEM_HA_NGUOI = 40;
    public const int DIEM_HA_DAN_DAU = 55;
    public const int DIEM_HA_TRUM = 25;
    public const int DIEM_MO_KET_CO = 15;
    public const int DIEM_DUNG_NHAT = 100;
    public const int NHIP_CHIEN_DAU = 20;

    // ═══ Nộ ═══
    public const float NO_TOI_DA = 100;
    public const float NO_MOI_ST_NGUOI = 0.25f;
    public const float NO_MOI_ST_QUAI = 0.125f;
    public const float NO_MOI_ST_NHAN = 0.2f;
    public const float NO_MO_RUONG = 3f;
    public const float NO_MO_KET_CO = 10f;
    public const float NO_HA_NGUOI = 25f;
    public const float GIAY_BAO_TRUOC_SUONG = 30f;
    public const float GIAY_CO_BO = 25f;

    // ═══ Rương/cây/nhân vật ═══
    public const int SO_RUONG_GO = 70;
    public const int SO_RUONG_SAT = 12;
    public const int SO_KET_CO = 4;
    public const int SO_QUAI = 25;
    public const int SO_TRUM = 3;
    public const float GIAY_MO_RUONG_GO = 1f;
    public const float GIAY_MO_RUONG_SAT = 3f;
    public const float GIAY_MO_KET_CO = 6f;
    /// <summary>
    /// 9 * 60 + 30 gives 570 seconds.
    /// </summary>
    public const float GIAY_TRUM_HOI_SINH = 9f * 60f + 30f;
    public const bool RUONG_DAU_LUON_RA_VU_KHI = true;

    public const float TAM_THAY_DO_ROI = 18f;

    public struct VongSuong
    {
        public float giayBatDau;
        public float phanConLai;
        public float phanMauMoiGiay;
        public float giayTuocDa;
    }
}
