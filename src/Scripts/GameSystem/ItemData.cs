using System.Collections.Generic;
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "NewItem", menuName = "GameData/Item")]
public class ItemData : ScriptableObject
{
    private static Dictionary<string, ItemData> itemCache; // [Tối ưu] Cache dữ liệu quan trọng

    // Các thư mục trong Resources chứa ItemData.
    public static readonly string[] THU_MUC_VAT_PHAM = { "Items", "Cook" };

    public static void InitializeCache()
    {
        // The cache is rebuilt only when it is null or empty. If both folders hold no ItemData, it
        // stays empty and every FindItem call repeats the Resources load.
        if (itemCache != null && itemCache.Count > 0) return;

        // Keys ignore case, so "Apple" and "apple" resolve to the same asset.
        itemCache = new Dictionary<string, ItemData>(StringComparer.OrdinalIgnoreCase);

        int tongSo = 0;
        foreach (string thuMuc in THU_MUC_VAT_PHAM)
        {
            if (string.IsNullOrEmpty(thuMuc)) continue;

            // Folders load in array order, "Items" then "Cook". On any key collision, the later
            // folder's asset wins.
            ItemData[] list = Resources.LoadAll<ItemData>(thuMuc);
            if (list == null) continue;

            foreach (ItemData item in list)
            {
                if (item == null) continue;
                // Đăng ký theo cả tên asset (`name`) lẫn tên hiển thị (`itemName`).
                if (!string.IsNullOrEmpty(item.name)) itemCache[item.name] = item;
                if (!string.IsNullOrEmpty(item.itemName)) itemCache[item.itemName] = item;
            }
            // This counts the loaded array, including null entries skipped above. It does not
            // count distinct keys, so the logged total can differ from the dictionary size.
            tongSo += list.Length;
        }

        Debug.Log($"[ItemData] Da khoi tao cache voi {tongSo} vat pham " +
                  $"tu {THU_MUC_VAT_PHAM.Length} thu muc: {string.Join(", ", THU_MUC_VAT_PHAM)}.");
    }

    // Phương thức static để tìm ItemData bằng tên hoặc tên hiển thị (có cache)
    public static ItemData FindItem(string nameOrItemName)
    {
        // Null or empty input returns before the cache is touched, so it never triggers a load.
        if (string.IsNullOrEmpty(nameOrItemName)) return null;

        // The first lookup builds the cache, so no separate setup call is needed before FindItem.
        InitializeCache();

        if (itemCache != null && itemCache.TryGetValue(nameOrItemName, out ItemData data))
        {
            return data;
        }
        return null;
    }
    public string itemName;
    public Sprite icon;

    /// <summary>
    /// Unity stores enum fields as their integer value. Add new values only at the end, because
    /// inserting one shifts the meaning of every saved asset after it.
    /// </summary>
    public enum ItemCategory
    {
        Material,
        Seed,
        Product,
        Trap_Normal,      // Bẫy Thường (Mồi trần bẫy thú)
        Trap_VIP,         // Bẫy VIP (Mồi bẫy thú)
        AnimalCage,       // Lồng Thú
        Gem_Green,        // Ngọc Lục Bảo
        Gem_Red,          // Ngọc Hồng Ngọc
        Gem_Yellow,       // Ngọc Hoàng Ngọc
        Gem_Rainbow,      // Ngọc Thất Sắc
        Gem_Blue,         // Ngọc Lam Bảo
        FishTrap_Normal,  // Rọ Cá Thường
        FishTrap_VIP      // Rọ Cá VIP (88s)
    }

    public enum EquipType
    {
        None,
        Title,  // Danh hiệu (Animator Controller)
        Wing,   // Cánh (Animator Controller)
        Aura,   // Hào raldavex/Aura (Animator Controller)
        Outfit,  // Bộ từ (Animator Controller)
        Special, // Trang bị Đặc biệt (Vòng tròn phép thuật)
    }

    // Loại vật phẩm lên Bảng sự kiện.
    public enum EventItemKind
    {
        None,
        SpringFlower,  // Hoa Mùa Xuân
        AutumnFish     // Cá Mùa Thu
    }


    /// <summary>
    /// This is stored by integer value like ItemCategory, so new types belong at the end only.
    /// </summary>
    public enum ItemType
    {
        Material,
        Consumable,
        Seed,
        Equipment, // Trang bị
        Pet,       // Pet
        Title,     // Danh hiệu
        PetCard    // Thẻ sưu tầm pet
    }

    // Kiểu xoay của vật bay quanh người (ô Special).
    public enum KieuBaySpecial
    {
        LacNhe,
        TuXoay,
        HuongTheoDuong,
        DungYen
    }

    // Đồ nuôi thú cưỡi: kẹo, đá thăng sao, thuốc nhuộm, cuộn dây.
    public enum LoaiDoNuoiThu
    {
        Khong,
        KeoMau,
        KeoSucBen,
        KeoHoiSuc,
        KeoTriTue,
        KeoMatVang,
        KeoGio,
        KeoNguSac,
        DaThangSao,
        ThuocNhuom,
        CuonDayMau
    }

    // Hiệu ứng sưu tầm.
    public enum LoaiSuuTam
    {
        Khong,
        DauChan,
        KhungChat,
        Ten
    }

    [Header("Phân loại danh mục")]
    public ItemCategory category;

    [Header("Phân loại Sự kiện (chỉ chọn cho Hoa/Cá dùng để nộp)")]
    [Tooltip("Để None nếu vật phẩm không dùng nộp sự kiện. Chọn SpringFlower cho hoa Mùa Xuân, AutumnFish cho cá Mùa Thu.")]
    public EventItemKind eventKind = EventItemKind.None;

    /// <summary>
    /// If this field is never set, the price falls back to 5.
    /// </summary>
    public int sellPrice = 5; // Mặc định 5 nếu quên nhập
    [Header("Giá trị Cửa hàng")]
    public int buyPrice;

    [Header("Phân loại Vật phẩm")]
    public ItemType type;
    [Header("Phân loại Trang bị (Nếu có)")]
    public EquipType equipType = EquipType.None;

    [Header("Liên kết Dữ liệu (Tùy chọn)")]
    [Tooltip("Nếu đây là vật phẩm Pet, kéo file PetBaseData vào đây để Code không cần tìm kiếm bằng chữ.")]
    public PetBaseData petReference;

    // --- Thẻ sưu tầm pet ---
    [Header("THẺ PET (chỉ dùng khi Phân loại = PetCard)")]
    [Tooltip("Bậc hiếm của thẻ. Quyết định màu viền, khoảng giá và tỉ lệ rơi.")]
    public PetCardRarity cardRarity;

    /// <summary>
    /// This is only the declared ceiling. The shipped count is tracked on the server.
    /// </summary>
    [Tooltip("Tổng số bản của loại thẻ này trên TOÀN SERVER. Phát hết là không bao giờ có thêm. Server đếm ở bảng pet_card_state, con số ở đây chỉ là mức trần khai báo.")]
    public int cardQuota = 0;

    [Tooltip("Tên con pet in trên thẻ (để hiển thị). Bỏ trống thì lấy theo itemName.")]
    public string cardPetName;

    [Tooltip("Prefab hiệu ứng khi người chơi bấm khoe thẻ. ĐỂ TRỐNG cũng được — lúc đó tự dùng hiệu ứng mặc định của bậc, nên không bị chặn khi chưa làm art.")]
    public GameObject cardEffectPrefab;

    // ============================================================
    // --- Máy đào ---
    // Bấm DÙNG trong ba lô là bắt đầu đào. Dùng cờ riêng thay vì thêm giá trị
    // mới vào ItemCategory: enum này lưu theo số thứ tự, thêm vào là rủi ro
    // đổi loại hàng loạt vật phẩm cũ.
    // ============================================================
    [Header("MÁY ĐÀO (chỉ bật cho đúng một vật phẩm)")]
    [Tooltip("Bật cho vật phẩm Máy Đào. Bấm DÙNG món này trong ba lô sẽ bắt đầu đào ở điểm đang đứng.\n\nDùng cờ riêng thay vì thêm giá trị mới vào ItemCategory: enum lưu theo số thứ tự, thêm vào là rủi ro đổi loại hàng loạt vật phẩm cũ.")]
    public bool laMayDao = false;

    [Tooltip("Bật cho vật phẩm Bản Đồ Kho Báu. Bấm DÙNG món này trong ba lô sẽ mở thêm điểm đào, khỏi phải chạy về chỗ NPC Thợ Đào.")]
    public bool laBanDoKhoBau = false;

    [Tooltip("Bật cho vật phẩm Còi Gọi Phân Thân. Bấm DÙNG để phân thân ra theo mình, bấm lần nữa để nó lui về.\n\nLui về KHÔNG phải nghỉ việc: phân thân vẫn giữ nghề, giữ máu, và vẫn làm việc bình thường khi bạn offline — chỉ là không lẽo đẽo theo lúc bạn đang chơi.\n\nCòi KHÔNG bị mất khi dùng.")]
    public bool laCoiPhanThan = false;

    [Header("THÚ CƯỠI (chỉ điền cho thú cưỡi)")]
    [Tooltip("Dữ liệu ảnh thú cưỡi do tool 'Thú Cưỡi ▸ Dựng thú cưỡi' tạo. Để trống với mọi vật phẩm khác.")]
    public ThuCuoiData thuCuoi;

    [Tooltip("Dữ liệu bóng bay / diều do tool 'Thú Cưỡi ▸ Dựng bóng bay & diều' tạo. Bấm Dùng = chọn quả này, nút bóng bay góc dưới để cầm / cất. Để trống với mọi vật phẩm khác.")]
    public BongBayData bongBay;

    // -- Đồ nuôi thú: kẹo, đá thăng sao, thuốc nhuộm, cuộn dây --
    [Tooltip("Kẹo / đá thăng sao / thuốc nhuộm / cuộn dây — tool 'Thú Cưỡi ▸ Dựng đồ nuôi thú' điền. Để Khong với vật phẩm khác.")]
    public LoaiDoNuoiThu doNuoiThu = LoaiDoNuoiThu.Khong;

    [Tooltip("Số màu (thuốc nhuộm / cuộn dây).")]
    public int doNuoiThuSo = 0;

    [Tooltip("Hiệu ứng sưu tầm — tool 'Thú Cưỡi ▸ Dựng hiệu ứng sưu tầm' điền. Để Khong với vật phẩm khác.")]
    public LoaiSuuTam suuTam = LoaiSuuTam.Khong;

    [Tooltip("Số hiệu ứng trong loại (1..). Bảng kiểu nằm trong SuuTamVisual.")]
    public int suuTamSo = 0;

    [Header("Thông tin bổ sung")]
    [TextArea(2, 5)]
    public string itemDescription;

    [Header("Thuộc tính Tiêu hao")]
    public float healthRestoreAmount;

    [Header("Cài đặt Số lượng")]
    // [Tối ưu] Thêm cờ để phân biệt vật phẩm có thể cộng dồn (gỗ, thuốc) và riêng lẻ
    public bool isStackable = true;
    public int maxStack = 99;

    // Khác None: món này có giá tăng x2 khi đúng mùa bán.
    [Header("Mùa được giá (x2 giá bán)")]
    public Season bestSeason = Season.None;

    public float timePerStage = 21600f; // 6 tiếng/giai đoạn
    [Header("Cài đặt Trồng trọt (Nếu là Hạt giống)")]
    public Sprite[] growthStages;
    /// <summary>
    /// The harvest yield range runs from minYield to maxYield. ownerBonusYield is a separate value.
    /// </summary>
    public int minYield = 1;
    public int maxYield = 3;
    public int ownerBonusYield = 2;
    public Sprite deadCropSprite;
    public ItemData harvestItem;

    // ============================================================
    // ĐÁ KHẢM = loại riêng của ItemData, đánh dấu bằng `loaiDaKham`.
    // ============================================================
    [Header("ĐÁ KHẢM (chỉ điền cho đá)")]
    [Tooltip("Để 'Khong Phai' với mọi vật phẩm không phải đá khảm.")]
    public LoaiDaKham loaiDaKham = LoaiDaKham.KhongPhai;

    /// <summary>
    /// The inspector limits this to 1–5. Special stones ignore it.
    /// </summary>
    [Tooltip("Cấp của đá CHỈ SỐ (1–5). Đá đặc biệt không có cấp, ô này bỏ qua.")]
    [Range(1, 5)]
    public int capDaKham = 1;

    [Tooltip("Chỉ dùng khi Loai Da Kham = Dac Biet.")]
    public DaDacBiet daDacBiet = DaDacBiet.Khong;

    // ============================================================
    // Thẻ rèn — giảm cấp trang bị quá cao về cấp người mặc được.
    // ============================================================
    [Header("THẺ THỢ RÈN (chỉ điền cho thẻ)")]
    [Tooltip("Để 'Khong Phai' với mọi vật phẩm không phải thẻ rèn.")]
    public LoaiTheRen loaiTheRen = LoaiTheRen.KhongPhai;

    /// <summary>
    /// These sets match the asset name (this.name) with case-sensitive ordinal comparison, unlike
    /// the case-insensitive cache. Renaming an asset or changing its case drops it from its set.
    /// </summary>
    private static readonly HashSet<string> QUA_BANG_XEP_HANG = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "DH_Cudem", "Hq_Nguyetque", "Hq_Songnuoc", "Hq_Nuocmatho"
    };

    private static readonly HashSet<string> DO_CHE_TAO = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "Outfit_4mua", "Outfit_nuthanvutru", "Outfit_geisha", "Outfit_vucong",
        "Canh_Bongbong", "Canh_Ngusac", "Canh_Vutru", "Canh_Vang",
        "SPE_11", "SPE_19",
        "Hq_Cauvong", "Hq_7mau", "Hq_Kinh"
    };

    private static readonly HashSet<string> HANG_KIM_CUONG = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "Outfit_thansam", "Outfit_thiengioi", "Outfit_thanbien",
        "Outfit_thanchientranh", "Outfit_thantinhyeu", "Outfit_hoangturong",
        "Canh_Phuonghoang", "Canh_Lua", "Canh_Setvang", "Canh_Gaiden",
        "Hq_04", "Hq_Sndo", "Hq_Lua", "Hq_Setbao",
        "DH_Huyenthoai", "DH_Longvuong", "DH_Daigia", "DH_Loivuong",
        "SPE_28", "SPE_20", "SPE_06",
        "Outfit_congchua", "Outfit_numattrang", "Outfit_vuconglua",
        "Canh_Setxanh", "Canh_Hong", "Canh_Trang",
        "Hq_Thienthan", "Hq_Kimcuong", "Hq_Locxoay",
        "DH_Caothu", "DH_Daihiep", "DH_Ngoisao",
        "SPE_25", "SPE_04", "SPE_18"
    };

    public bool LaHangKimCuong() { return HANG_KIM_CUONG.Contains(this.name); }

    public int LoaiHuyChuongHamNguc()
    {
        // The match is on the exact asset name. Every other item, including other medals, returns
        // 0.
        switch (this.name)
        {
            case "HC_HamNguc_Cong": return 1;
            case "HC_HamNguc_Thu": return 2;
            case "HC_HamNguc_Mau": return 3;
            default: return 0;
        }
    }

    public bool LaQuaBangXepHang() { return QUA_BANG_XEP_HANG.Contains(this.name); }

    public bool LaDoCheTao() { return DO_CHE_TAO.Contains(this.name); }

    // --------------------------------------------------------
    // Helper: thú cưỡi / đồ nuôi thú / bóng bay. ĐỪNG ghi `type == ...` rải rác.
    // --------------------------------------------------------

    // True nếu vật phẩm đã gắn dữ liệu thú cưỡi (asset từ 'Thú Cưỡi ▸ ...').
    public bool LaThuCuoi() => thuCuoi != null;

    // True nếu vật phẩm đã gắn dữ liệu bóng bay / diều.
    public bool LaBongBay() => bongBay != null;

    public bool LaDoNuoiThu() => doNuoiThu != LoaiDoNuoiThu.Khong;
    /// <summary>
    /// Both parts are required. A kind set with suuTamSo at 0 is not treated as a collectible
    /// effect.
    /// </summary>
    public bool LaSuuTam() => suuTam != LoaiSuuTam.Khong && suuTamSo > 0;

    public bool LaDaKham() { return loaiDaKham != LoaiDaKham.KhongPhai; }

    public bool LaDaChiSo()
    {
        // Every stone kind except KhongPhai and DacBiet counts as a stat stone.
        return loaiDaKham != LoaiDaKham.KhongPhai && loaiDaKham != LoaiDaKham.DacBiet;
    }

    public bool LaDaDacBiet()
    {
        // A DacBiet stone with daDacBiet left at Khong still passes LaDaKham, but it is neither a
        // stat stone nor a special stone.
        return loaiDaKham == LoaiDaKham.DacBiet && daDacBiet != DaDacBiet.Khong;
    }

    public bool LaTheRen() { return loaiTheRen != LoaiTheRen.KhongPhai; }

    /// <summary>Vật phẩm này có được bỏ vào nồi nấu không?</summary>
    public bool CoTheNauDuoc()
    {
        // These flags are checked before type and override it. For example, a Material with
        // laMayDao set is not cookable. PetCard, Equipment, Pet and Title fall through to false.
        if (laMayDao || laBanDoKhoBau || isGiftBox || LaTheRen() || LaThuCuoi() || LaBongBay() || LaDoNuoiThu() || LaSuuTam()) return false;
        return type == ItemType.Material
            || type == ItemType.Consumable
            || type == ItemType.Seed;
    }

    /// <summary>
    /// The checks follow the same order as CoTheNauDuoc, so the message names the first reason an
    /// item is blocked. A cookable item only reaches the generic line at the end.
    /// </summary>
    public string LyDoKhongNauDuoc()
    {
        if (laMayDao)          return "Máy Đào là công cụ, không phải nguyên liệu nấu ăn!";
        if (laBanDoKhoBau)     return "Bản Đồ Kho Báu không bỏ vào nồi được!";
        if (isGiftBox)         return "Hộp quà phải mở ra chứ không nấu!";
        if (LaTheRen())         return "Thẻ của thợ rèn — mang tới lò rèn, đừng ném vào nồi!";
        if (LaThuCuoi())       return "Thú cưỡi là bạn đồng hành, không nấu được!";
        if (LaBongBay())       return "Bóng bay để cầm chơi, không nấu được!";
        if (LaDoNuoiThu())     return "Món này để nuôi thú cưỡi, không nấu được!";
        if (LaSuuTam())        return "Hiệu ứng sưu tầm — bấm Dùng để học, không nấu được!";
        if (type == ItemType.PetCard) return "Thẻ pet là đồ sưu tầm, đừng ném vào nồi!";
        if (type == ItemType.Equipment) return "Trang bị không phải là đồ ăn được!";
        if (type == ItemType.Pet)       return "Không thể cho thú cưng vào nồi!";
        if (type == ItemType.Title)     return "Danh hiệu thì nấu kiểu gì?";
        return "'" + itemName + "' không dùng để nấu ăn được.";
    }

    // --------------------------------------------------------
    // [THẺ PET] Helper dùng chung — để Inventory / SellManager / Shop
    // KHÔNG phải tự ghi `type == ItemType.PetCard` rải rác.
    // Đặt thế này để khi đổi cách nhận diện chỉ phải sửa đúng một chỗ.
    // --------------------------------------------------------
    public bool LaThePet()
    {
        return type == ItemType.PetCard;
    }

    // --------------------------------------------------------
    // Danh hiệu thành tựu — nhận diện theo tên asset.
    // Quy ước tên: `DH_TT_<mã>`, ví dụ `DH_TT_Thansam`.
    // --------------------------------------------------------
    public bool LaDanhHieuThanhTuu() { return name.StartsWith("DH_TT_", System.StringComparison.Ordinal); }

    public string TenPetHienThi()
    {
        // A name made only of whitespace counts as blank and falls back to itemName.
        if (!string.IsNullOrWhiteSpace(cardPetName)) return cardPetName;
        return itemName;
    }

    public int GetCurrentSellPrice()
    {
        int price = sellPrice;
        // With no best season, or with no TimeManager in the scene, the base price is returned
        // unchanged.
        if (bestSeason != Season.None && TimeManager.Instance != null)
        {
            // This compares against the exact Vietnamese season strings. Any other spelling from
            // GetCurrentSeason means the price is never doubled.
            string current = TimeManager.Instance.GetCurrentSeason();
            bool sellingSeason = false;
            switch (bestSeason)
            {
                case Season.Spring: sellingSeason = current == "Xuân"; break;
                case Season.Summer: sellingSeason = current == "Hạ"; break;
                case Season.Autumn: sellingSeason = current == "Thu"; break;
                case Season.Winter: sellingSeason = current == "Đông"; break;
            }
            // For example, sellPrice 5 in its best season sells for 10.
            if (sellingSeason) price *= 2;
        }
        return price;
    }

    [Header("Cài đặt Ngọc")]
    // 1: Ngọc Cơ Bản, 2: Ngọc Trung Cấp, 3: Ngọc Cao Cấp
    [Range(1f, 3f)] public int gemLevel = 1;
    // Phần thưởng hộp theo TỈ LỆ từng lần ra món.
    [Tooltip("% ra món thứ NHẤT. Thường để 100.")]
    [Range(0f, 100f)] public float tiLeLan1 = 100f;
    /// <summary>
    /// The tooltips say each extra roll happens only after the previous one succeeded, so the
    /// chances multiply. With the defaults, 100% × 66.6667% ≈ 66.7% of boxes give at least two
    /// items, and × 50% ≈ 33.3% give three.
    /// </summary>
    [Tooltip("% ra thêm món thứ HAI (chỉ xét khi đã ra món thứ nhất). 0 = hộp chỉ cho tối đa 1 món.")]
    [Range(0f, 100f)] public float tiLeLan2 = 66.6667f;
    [Tooltip("% ra thêm món thứ BA (chỉ xét khi đã ra món thứ hai). 0 = hộp chỉ cho tối đa 2 món.")]
    [Range(0f, 100f)] public float tiLeLan3 = 50f;

    [Header("Cài đặt Hộp Quà (Event)")]
    public bool isGiftBox;
    public List<GiftReward> possibleRewards;

    // Hoạt ảnh MỞ HỘP riêng của hộp này. Mảng rỗng → dùng hoạt ảnh chung.
    [Tooltip("Hoạt ảnh MỞ HỘP riêng của hộp này (khung đầu → nắp bật ra). Để trống thì dùng hoạt ảnh chung trong Resources/GiftBoxOpenConfig (hộp quà mùa đông).")]
    public Sprite[] khungMoHop;

    [Header("Các loại Thuốc Buff (Potion)")]
    public float buffDuration;
    public RuntimeAnimatorController gemAnimator; // Animation hiển thị trên ô đồ khi đeo Ngọc

    [Header("Chỉ số Thức ăn Pet (Pet Food)")]
    public int petExpProvide; // Lượng EXP pet nhận được

    [Header("===== TRANG BỊ =====")]

    [Tooltip("Animator Controller cho Danh hiệu (hiển thị trên đầu nhân vật)")]
    public RuntimeAnimatorController titleAnimator;

    [Tooltip("Animator Controller cho Cánh (hiển thị sau lưng)")]
    public RuntimeAnimatorController wingAnimator;

    [Tooltip("Animator Controller cho Hào Raldavex/Aura (hiển thị dưới chân)")]
    public RuntimeAnimatorController auraAnimator;

    [Tooltip("Animator Override Controller cho bộ từ (thực thể loại AnimatorOverrideController, ghi đè lên Animator gốc của nhân vật).")]
    public AnimatorOverrideController outfitAnimator;

    // Hoạt ảnh khoe của bộ đồ.
    [Tooltip("KÉO THẢ hoạt ảnh KHOE vào đây — đứng yên một lúc thì nhân vật tự diễn tại chỗ, hễ di chuyển là thôi.\n\nĐỂ TRỐNG với bộ đồ thường: bỏ qua hoàn toàn, không ảnh hưởng gì tới các hoạt ảnh khác.\n\nClip này phải nằm trong Animator của chính bộ đồ đó.")]
    public AnimationClip outfitClipKhoe;

    [HideInInspector] public string outfitStateKhoe = "";

    [Header("Ô SPECIAL — vật phẩm bay quanh người")]
    [Tooltip("Ảnh của vật bay. ĐỂ TRỐNG thì tự lấy Icon của vật phẩm — nên thường không cần điền.")]
    public Sprite specialSprite;

    [Tooltip("Animator Controller nếu ảnh có hoạt hoạ (nhấp nháy, vỗ cánh). ĐỂ TRỐNG cũng chạy — lúc đó là ảnh tĩnh bay vòng quanh.")]
    public RuntimeAnimatorController specialAnimator;

    [Tooltip("Chiều cao của vật bay tính bằng đơn vị thế giới (nhân vật cao khoảng 1). Ảnh bao nhiêu pixel cũng ra đúng cỡ này. Để 0 thì dùng mặc định của bộ điều khiển.")]
    public float specialCo = 0f;

    [Tooltip("Kiểu xoay khi bay quanh người.\n\n• Lắc nhẹ — bướm, nàng tiên, lông vũ, trái tim\n• Tự xoay — ngôi sao, bông tuyết, tinh thể, thiên hà\n• Hướng theo đường — MŨI CHỈ ĐÚNG HƯỚNG BAY, ngả nghiêng 3D. Tên lửa, sao băng\n• Đứng yên — mặt trăng, bong bóng, quả cầu")]
    public KieuBaySpecial specialKieuBay;

    [Tooltip("CHỈ dùng cho kiểu 'Hướng theo đường'. Ảnh gốc của bạn mũi chỉ về đâu?\n0 = chỉ sang PHẢI · 90 = chỉ LÊN · 180 = sang TRÁI · 270 = XUỐNG\n\nĐiền sai thì tên lửa bay ngang mà mũi chĩa lên trời.")]
    public float specialHuongAnhGoc;

    /// <summary>
    /// The inspector limits the count to 1–6.
    /// </summary>
    [Tooltip("Bay mấy cái cùng lúc, chia đều trên vòng. 1 là một cái, 3 là ba cái cách đều nhau.")]
    [Range(1, 6)] public int specialSoLuong = 1;

    [Header("Chỉ số Trang Bị (Equipment Stats)")]
    [Tooltip("+Máu tối đa (giá trị tuyệt đối)")]
    public float bonusMaxHealth;

    /// <summary>
    /// This is a fraction, not a percent. The range 0–2 allows up to +200%.
    /// </summary>
    [Tooltip("+% Máu tối đa (0.1 = +10%)")]
    [Range(0f, 2f)] public float bonusHealthPercent;

    /// <summary>
    /// This is a fraction of max health per in-game hour. For example, 0.05 with 400 max health
    /// restores 20 per hour.
    /// </summary>
    [Tooltip("% Máu hồi mỗi giờ trong game (0.05 = 5% máu tối đa / giờ)")]
    [Range(0f, 1f)] public float healthRegenPercent;

    /// <summary>
    /// This is a fraction. For example, 0.2 turns 100 EXP into 120.
    /// </summary>
    [Tooltip("+% Kinh nghiệm nhận được (0.2 = +20%)")]
    [Range(0f, 2f)] public float bonusExpPercent;

    /// <summary>
    /// This is a fraction. For example, 0.1 on a 50-coin crop gives 55.
    /// </summary>
    [Tooltip("+% Giá bán nông sản (0.1 = +10%)")]
    [Range(0f, 2f)] public float bonusSellPricePercent;
}
