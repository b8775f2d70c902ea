using UnityEngine;

/// <summary>
/// Cấu hình fam dùng chung 2 vế (server validate, client hiển thị xem trước).
/// </summary>
public static class FamConfig
{
    // ---- Tạo fam
    public const int CREATE_COST_DIAMOND = 1000;
    public const int CHANGE_ICON_COST_DIAMOND = 500;   // đổi icon sau khi tạo
    public const int NAME_MIN = 2;
    public const int NAME_MAX = 16;
    public const int NOTICE_MAX = 200;
    public const int ICON_ID_MAX = 50;
    public const int JOIN_FEE_MIN = 1;
    public const int JOIN_FEE_MAX = 100000;

    // ---- Chức / hạn mức
    public const int MAX_DEPUTIES = 1;
    public const int ROLE_MEMBER = 0;
    public const int ROLE_DEPUTY = 1;
    public const int ROLE_LEADER = 2;

    // ---- Member cap — nâng khi LV fam đạt bậc (LEVELS_PER_RAISE), confirm client hiện gold+kc cần
    public const int BASE_MEMBER_CAP = 5;
    public const int CAP_STEP = 5;
    public const int CAP_MAX = 50;
    public const int LEVELS_PER_RAISE = 10;

    // ---- Kho vườn fam (dãy)
    public const string FARM_SCENE_NAME = "NongTraiFam";
    public const int PLOTS_PER_ROW = 5;
    public const int FARM_ROWS_MAX = 8;

    // ---- Kho vật nuôi fam (con)
    public const int FARM_ANIMAL_CAP_BASE = 5;
    public const int FARM_ANIMAL_CAP_PER_RAISE = 5;
    public static bool IsFamFarmScene(string sceneName)
    {
        return !string.IsNullOrEmpty(sceneName) && string.Equals(sceneName, FARM_SCENE_NAME, System.StringComparison.OrdinalIgnoreCase);
    }

    // ---- CP (điểm cổng fam)
    public const int CP_HARVEST_GOLD = 300;         // cứ 300 gold thu hoạch = 1 CP

    // ---- Kho fam (item backpack)
    public const int CP_WITHDRAW_GOLD = 100;        // rút item: CP = max(giá sỉ+1, trần 100g/CP)

    // ---- XP Guild (LEVEL FAM — vẽ fam; KHÔNG dùng được đại chiến)
    public const int GUILD_XP_CROP_HARVEST = 10;    // 1 cây thu hoạch = 10 XP fam
    public const int GUILD_XP_ANIMAL_HARVEST = 15;  // 1 con nông trường = 15 XP fam

    // ---- Donation
    public const int GOLD_PER_CP = 5000;            // 5000 gold = 1 CP
    public const int CP_PER_DIAMOND = 2;            // 1 diamond = 2 CP
    public const bool GUILD_XP_FROM_DONATION = false;   // Phase1: fam KHÔNG nhận XP từ donation

    // ---- XP + quỹ fam từ thu hoạch vườn
    public const int GOLD_PER_FARM_XP = 10;         // 10 gold = 1 fam xp

    // ---- Giới hạn hiển thị/quyên góp
    public const int DONATE_GOLD_MAX = 100000000;
    public const int DONATE_DIAMOND_MAX = 1000000;
    public const int DISTRIBUTE_MAX = 100000000;

    /// <summary>Tổng guildXp cần để đạt level (level 1 = 0).</summary>
    public static long GuildXpForLevel(int level)
    {
        if (level <= 1) return 0L;
        // Triangular total with 1000 XP per step: level 2 = 1000, level 3 = 3000, level 4 = 6000.
        // The math is done in long, and (level-1)*level is always even, so the division is exact.
        return 1000L * (level - 1) * level / 2L;
    }

    /// <summary>Level FAM dẫn xuất từ guildXp (tối đa 999).</summary>
    public static int GuildLevel(long xp)
    {
        if (xp <= 0L) return 1;
        int level = 1;
        while (level < 999 && xp >= GuildXpForLevel(level + 1)) level++;
        return level;
    }

    // ================= MỐC NÂNG (bậc = 1 lần nâng TỪ cap hiện tại) =================
    // LEVEL FAM — bậc 10,20,...: nâng cap thành viên +5.
    // Cả fam cần >= (bậc×10) fam level.

    /// <summary>Bậc nâng HIỆN TẠI từ memberCap (1=5→10, 2=10→15, …).</summary>
    public static int CapRaiseIndex(int currentCap)
    {
        // Cap 5 gives index 1 (raise to 10), cap 10 gives 2, and cap 50 gives 10. A cap below
        // BASE_MEMBER_CAP is clamped to 1.
        int k = (currentCap - BASE_MEMBER_CAP) / CAP_STEP + 1;
        return Mathf.Max(1, k);
    }

    /// <summary>Level FAM tối thiểu để nâng bậc k (cả fam phải đạt, không riêng user).</summary>
    public static int CapRequiredLevel(int k)
    {
        // The whole fam must reach this level, e.g. k=1 needs level 10 and k=3 needs level 30.
        return k * LEVELS_PER_RAISE;
    }

    public static long CapRaiseGold(int k)
    {
        // Grows with k squared: k=1 costs 1,050,000 and k=2 costs 4,200,000.
        return 1050000L * k * k;
    }

    public static long CapRaiseDiamond(int k)
    {
        // Grows linearly: k=1 costs 200 and k=3 costs 600.
        return 200L * k;
    }

    /// <summary>Gold mở row (bậc R = từ Farm Row).</summary>
    public static long FarmRowGold(int currentRows)
    {
        // Zero or negative row counts are priced as 1 row. Rows 1 cost 2,100,000 and rows 3 cost
        // 18,900,000.
        int R = Mathf.Max(1, currentRows);
        return 2100000L * R * R;
    }

    /// <summary>Fam XP vẽ thêm cho fam khi hái gold (1 FarmXp = 10 gold).</summary>
    public static long FarmXpFromGold(long gold)
    {
        if (gold <= 0L) return 0L;
        // Any positive amount yields at least 1 XP: 5 gold gives 1, and 25 gold gives 2.
        return System.Math.Max(1L, gold / GOLD_PER_FARM_XP);
    }

    /// <summary>CP được cộng cho thành viên khi hái gold (1 CP mỗi 300 gold, tối thiểu 1).</summary>
    public static long HarvestCp(long gold)
    {
        // There is no lower guard, so any gold below 600, including zero, yields 1 CP. 900 gold
        // gives 3.
        return System.Math.Max(1L, gold / CP_HARVEST_GOLD);
    }

    /// <summary>CP thu vào khi rút 1 item trong kho fam (trần 100 gold/CP).</summary>
    public static int WithdrawCpCost(ItemData item)
    {
        // A null item costs 2, the same as an item with sellPrice 0.
        if (item == null) return 2;
        int maxSell = Mathf.CeilToInt(item.sellPrice / (float)CP_WITHDRAW_GOLD);
        // sellPrice 250 gives max(1+1, 3) = 3. sellPrice 1000 gives max(3+1, 10) = 10.
        return Mathf.Max((int)HarvestCp(item.sellPrice) + 1, maxSell);
    }

    /// <summary>Cap con nông trường theo memberCap (5 + 5/lần nâng chung).</summary>
    public static int FarmAnimalCap(int memberCap)
    {
        // Uses the same raise count as the member cap: cap 15 means 2 raises, which gives 5 + 10 =
        // 15 animals.
        int raises = Mathf.Max(0, (memberCap - BASE_MEMBER_CAP) / CAP_STEP);
        return FARM_ANIMAL_CAP_BASE + FARM_ANIMAL_CAP_PER_RAISE * raises;
    }

    /// <summary>Đổi tiền thường → CP: 1 CP cho mỗi 5000 gold.</summary>
    public static long CpForGold(long gold)
    {
        // Integer division drops the remainder, so 9999 gold gives 1 CP.
        return gold / GOLD_PER_CP;
    }

    /// <summary>Đổi kim cương → CP: 1 diamond = 2 CP.</summary>
    public static long CpForDiamond(long diamond)
    {
        return diamond * CP_PER_DIAMOND;
    }

    public static string RoleName(int role)
    {
        switch (role)
        {
            case ROLE_LEADER: return "Chủ fam";
            case ROLE_DEPUTY: return "Phó fam";
            // Any unknown role value is shown as a plain member.
            default: return "Thành viên";
        }
    }

    /// <summary>Validate tên fam (2-16 ký tự). Trả về thông báo lỗi hoặc null nếu hợp lệ.</summary>
    public static string ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Bạn chưa nhập tên fam!";
        // Trimming happens before the length check, so leading and trailing spaces do not count
        // toward NAME_MIN or NAME_MAX.
        name = name.Trim();
        if (name.Length < NAME_MIN) return "Tên fam phải có ít nhất " + NAME_MIN + " ký tự!";
        if (name.Length > NAME_MAX) return "Tên fam tối đa " + NAME_MAX + " ký tự!";
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            // char.IsLetterOrDigit accepts Unicode letters, so accented Vietnamese characters
            // pass.
            if (!char.IsLetterOrDigit(ch) && ch != ' ' && ch != '_')
                return "Tên fam chỉ được dùng chữ, số, dấu cách và gạch dưới!";
        }
        return null;
    }

    /// <summary>Cắt thông báo về giới hạn độ dài + bỏ ký tự xuống dòng.</summary>
    public static string ClampNotice(string notice)
    {
        if (string.IsNullOrEmpty(notice)) return "";
        // CR and LF are turned into spaces before Trim, so trailing newlines are removed along
        // with the spaces.
        notice = notice.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The cut comes after trimming, so the result is at most NOTICE_MAX characters.
        if (notice.Length > NOTICE_MAX) notice = notice.Substring(0, NOTICE_MAX);
        return notice;
    }
}

// ============ ROW CLASSES ============

/// <summary>Records fam_Manager — mỗi fam 1 row.</summary>
public class FamRecord
{
    public int famId;
    public string famName = "";
    public string leaderUser = "";
    public string iconId = "";
    public int memberCap = 5;
    public int joinFee = 1;
    public long guildXp;       // LEVEL fam — vẽ fam, KHÔNG dùng đại chiến
    public string notice = "";
    public int farmRows = 1;
    /// <summary>
    /// -1 means the fam has no zone yet.
    /// </summary>
    public int farmZone = -1;  // -1 = chưa xếp

    // ---- Kho (GOLD người chơi) — riêng khỏi guildXp
    public long farmGold;      // quỹ nạp tiền thường
    public long farmXp;        // mỗi 10 gold = 1 farm xp vẽ fam
    public long donaGold;
    public long donaDiamond;
    public long createdTime;

    /// <summary>Level FAM dẫn xuất từ guildXp, không lưu riêng.</summary>
    public int Level
    {
        // Computed from guildXp on every read, so it never drifts from the stored XP.
        get { return FamConfig.GuildLevel(guildXp); }
    }
}

/// <summary>Records fam_Member — 1 row / user.</summary>
public class FamMemberRec
{
    public int famId;
    public string username = "";
    public string charName = "";
    public int role = FamConfig.ROLE_MEMBER;
    public long contribution;
    public long totalContribution;
    public long joinTime;
}

/// <summary>Records fam_Application — 1 row / user đang chờ duyệt.</summary>
public class FamAppRec
{
    public int famId;
    public string username = "";
    public string charName = "";
    public int paidFee;
    public long applyTime;
}

/// <summary>Thông tin fam gửi về client (JSON).</summary>
[System.Serializable]
public class FamInfoData
{
    public int famId;
    public string famName = "";
    public string leaderName = "";
    public string notice = "";
    public string iconId = "";
    public int level;          // VẼ fam — dẫn xuất
    public long guildXp;
    public long xpCurLevel;
    public long xpNextLevel;
    public int memberCap;
    public int memberCount;
    public int joinFee;
    public int appCount;
    public int farmRows;       // số dãy đã mở
    public long farmGold;      // Đại Quỹ Fam (gold thường)
    public long farmXp;
    public long donaGold;
    public long donaDiamond;
    public int myRole;
    public long myCp;
    public long capGold;       // gold nâng cap lần kế
    public long capDiamond;    // diamond nâng cap lần kế
    public int capReqLevel;    // level fam tối thiểu
    public bool capMaxed;
    public long rowGold;
    public bool rowMaxed;
}

/// <summary>1 dòng thành viên trong dialog.</summary>
[System.Serializable]
public class FamMemberRow
{
    public string user = "";
    public string name = "";
    public int role;
    public long cp;
    public long totalCp;
    public bool online;
    public bool isMe;
}

[System.Serializable]
public class FamMemberList
{
    public FamMemberRow[] rows;
}

/// <summary>1 dòng đơn xin vào fam.</summary>
[System.Serializable]
public class FamAppRow
{
    public string user = "";
    public string name = "";
    public int fee;
}

[System.Serializable]
public class FamAppList
{
    public FamAppRow[] rows;
}

/// <summary>1 dòng kho từ thiện fam.</summary>
[System.Serializable]
public class FamItemRow
{
    public string item = "";
    public int amount;
    public int cp;             // CP nhận khi rút 1
}

[System.Serializable]
public class FamWarehouseList
{
    public FamItemRow[] rows;
    public long myCp;
}

/// <summary>1 dòng fam cho màn Duyệt Fam (dialog).</summary>
[System.Serializable]
public class FamBrowseRow
{
    public int famId;
    public string famName = "";
    public int level;          // VẼ fam — không dùng chiến
    public int memberCount;
    public int memberCap;
    public int joinFee;
    public string leaderName = "";
    public string iconId = "";
    public bool applied;       // user hiện tại đã nộp đơn chưa
}

[System.Serializable]
public class FamBrowseList
{
    public FamBrowseRow[] rows;
}

/// <summary>1 dòng BXH fam.</summary>
[System.Serializable]
public class FamLbRow
{
    public int famId;
    public string famName = "";
    public int level;
    public long guildXp;
    public string leaderName = "";
    public int memberCount;
    public int farmRows;
    public string iconId = "";
}

[System.Serializable]
public class FamLbList
{
    public FamLbRow[] rows;
}
