/*
 * Holds the fixed constants and pure formulas behind the night hunt: which hours count as night, a
 * numeric id per night, base ghost stats, the soul sell price, and the upgrade tree. Each upgrade
 * effect reads a node's level through Level, which returns 0 for missing or negative entries and
 * caps at the node's maxLevel, then adds a fixed step per level to a base constant.
 * NormalizeUpgrades produces the same clamped levels as a fresh array of exactly UPGRADE_COUNT
 * entries.
 */
using System;

/// <summary>Hằng số và hàm tính gốc của Săn Ma.</summary>
public static class NightHunterConfig
{
    /// <summary>Giờ bắt đầu đêm.</summary>
    public const int NIGHT_START_HOUR = 18;
    /// <summary>Giờ kết thúc đêm (sáng hôm sau).</summary>
    public const int NIGHT_END_HOUR = 6;

    // ── Tinh thần ──
    public const float DREAD_MAX_BASE = 100f;
    public const float DREAD_REGEN_BASE = 6f;
    public const float DREAD_DRAIN_BASE = 8f;
    public const float DREAD_GNAW_PER_GHOST = 5f;
    public const float GNAW_RADIUS = 3.5f;
    public const int MAX_SIMULTANEOUS_BITERS = 4;
    public const float DREAD_WARN_THRESHOLD = 30f;

    // ── Dầu đèn ──
    public const float OIL_MAX_BASE = 100f;
    public const float OIL_BURN_BASE = 1f;
    public const float OIL_BURN_CHANNEL_EXTRA = 1.6f;
    public const float OIL_BURN_PER_HELD_GHOST = 0.35f;
    public const int OIL_BURN_HELD_GHOST_CAP = 4;
    public const float OIL_REGEN_BASE = 1.2f;

    // ── Đèn ──
    public const float LANTERN_RADIUS_BASE = 5f;
    public const float VISION_RADIUS = 2.2f;
    public const float LANTERN_ON_HEALTH_COST = 5f;
    public const float LIGHT_DPS_BASE = 26f;

    // ── Ma ──
    public const float GHOST_REGEN_PER_SEC = 8f;
    public const float GHOST_REGEN_DELAY = 1.2f;
    public const float GHOST_SLEEP_RADIUS = 22f;
    public const float GHOST_DIR_CHANGE_INTERVAL = 0.35f;

    // ── Ổ ma ──
    public const int NEST_MAX_HP = 4000;
    public const int NEST_MIN_CHANNELERS = 3;
    public const float NEST_WARD_DAMAGE_MULT = 0.1f;
    public const float NEST_REGEN_PER_SEC = 50f;

    // ── Giá hồn ──
    public const long DAILY_GOLD_TARGET = 100000L;
    public const float PRICE_MAX = 70f;
    public const float PRICE_MIN = 20f;
    /// <summary>
    /// Equals PRICE_MAX minus PRICE_MIN, so full saturation lands exactly on PRICE_MIN.
    /// </summary>
    public const float PRICE_SPAN = 50f;
    public const float SATURATION_PER_SOUL = 0.0002f;
    public const float SATURATION_DECAY_PER_HOUR = 0.1f;
    public const float POUCH_LOSS_BASE = 0.3f;

    /// <summary>
    /// Must match the eleven Node values and the eleven NODES entries, since both are indexed by
    /// the same position.
    /// </summary>
    public const int UPGRADE_COUNT = 11;

    /// <summary>
    /// The window wraps past midnight, so the test uses OR: hours 18 to 23 and 0 to 5 are night,
    /// and 6 to 17 are not.
    /// </summary>
    public static bool IsNightHour(int hour) => hour >= NIGHT_START_HOUR || hour < NIGHT_END_HOUR;

    public static int NightId(int year, int month, int day, int hour)
    {
        // Counts days on a calendar of 360-day years with 30-day months; year 1, month 1, day 1
        // gives 0.
        int d = (year - 1) * 360 + (month - 1) * 30 + (day - 1);
        if (hour >= NIGHT_START_HOUR) return d;
        // Hours before 6 belong to the previous evening's night, so day 2 at 03:00 gives 0, the
        // same id as day 1 at 20:00; daytime hours fall through to -1.
        if (hour < NIGHT_END_HOUR) return d - 1;
        return -1;
    }

    // ── Linh hồn ──

    public static void GhostStats(NightGhostType type, out int hp, out int soulMin, out int soulMax, out float wanderSpeed, out float chaseSpeed)
    {
        switch (type)
        {
            case NightGhostType.Shadow:
                hp = 280; soulMin = 35; soulMax = 60; wanderSpeed = 1.4f; chaseSpeed = 2.2f; return;
            case NightGhostType.Ancient:
                hp = 480; soulMin = 110; soulMax = 180; wanderSpeed = 0.85f; chaseSpeed = 1.4f; return;
            // Any type other than Shadow or Ancient gets these base stats, including Wisp.
            default:
                hp = 150; soulMin = 12; soulMax = 20; wanderSpeed = 1.1f; chaseSpeed = 1.8f; return;
        }
    }

    public static int SoulPrice(float saturation)
    {
        // Saturation is clamped to 0..1 and the price falls linearly: s = 0.5 gives 70 - 25 = 45,
        // s = 1 gives 20, so the result stays within 20..70.
        float s = saturation < 0f ? 0f : (saturation > 1f ? 1f : saturation);
        float p = PRICE_MAX - PRICE_SPAN * s;
        if (p < PRICE_MIN) p = PRICE_MIN;
        if (p > PRICE_MAX) p = PRICE_MAX;
        // Math.Round without a mode rounds midpoints to the even integer, so 45.5 becomes 46 and
        // 44.5 becomes 44.
        return (int)Math.Round((double)p);
    }

    // ── Bảng nâng cấp: 3 nhánh, 11 nút ──

    public static readonly int[] UPGRADE_COST_BY_LEVEL = { 500, 2000, 8000, 32000, 128000 };

    /// <summary>
    /// Indexed by NodeDef.branch, which runs 0 to 2.
    /// </summary>
    public static readonly string[] BRANCH_NAMES = { "◆ ĐÈN", "◆ TINH THẦN", "◆ THỢ SĂN" };

    /// <summary>
    /// Each value is also the position of its node in NODES and in every upgrades array; Level and
    /// NormalizeUpgrades rely on this match.
    /// </summary>
    public enum Node
    {
        OilCapacity = 0,
        LightRadius = 1,
        OilRegen = 2,
        MultiChannel = 3,
        DreadCapacity = 4,
        DreadResist = 5,
        DreadRegen = 6,
        GnawResist = 7,
        LightDamage = 8,
        PouchProtect = 9,
        Merchant = 10,
    }

    /// <summary>
    /// Instances live in a static array and their fields are public, so a change to one entry is
    /// seen by every caller.
    /// </summary>
    public class NodeDef
    {
        public Node id;
        public int branch;
        public string name;
        public string effect;
        public int maxLevel;
    }

    /// <summary>
    /// Entry order has to follow the Node values, because GetNode looks a node up by its index.
    /// </summary>
    public static readonly NodeDef[] NODES =
    {
        new NodeDef { id = Node.OilCapacity,   branch = 0, name = "Bình dầu lớn",  effect = "+15 dầu tối đa",          maxLevel = 5 },
        new NodeDef { id = Node.LightRadius,   branch = 0, name = "Vòng sáng rộng", effect = "+0.8 bán kính sáng",      maxLevel = 5 },
        new NodeDef { id = Node.OilRegen,      branch = 0, name = "Bấc tốt",       effect = "+0.15 hồi dầu/giây",      maxLevel = 3 },
        new NodeDef { id = Node.MultiChannel,  branch = 0, name = "Đa soi",        effect = "+1 ma bắt cùng lúc",      maxLevel = 2 },
        new NodeDef { id = Node.DreadCapacity, branch = 1, name = "Gan lì",        effect = "+15 tinh thần tối đa",    maxLevel = 5 },
        new NodeDef { id = Node.DreadResist,   branch = 1, name = "Vững tâm",      effect = "-0.6 tụt/giây trong tối", maxLevel = 5 },
        new NodeDef { id = Node.DreadRegen,    branch = 1, name = "Trấn tĩnh",     effect = "+1.5 hồi/giây",           maxLevel = 3 },
        new NodeDef { id = Node.GnawResist,    branch = 1, name = "Điềm nhiên",    effect = "-0.8 gặm mỗi ma",         maxLevel = 3 },
        new NodeDef { id = Node.LightDamage,   branch = 2, name = "Tay nghề",      effect = "+8 sát thương đèn/giây",  maxLevel = 5 },
        new NodeDef { id = Node.PouchProtect,  branch = 2, name = "Túi hồn bền",   effect = "-6% hồn rơi khi bị đẩy",  maxLevel = 5 },
        new NodeDef { id = Node.Merchant,      branch = 2, name = "Con buôn",      effect = "+4% giá bán hồn",         maxLevel = 3 },
    };

    public static int UpgradeCost(int currentLevel)
    {
        if (currentLevel < 0) currentLevel = 0;
        // A negative level is treated as 0 and costs 500; level 5 and above keep costing the last
        // entry, 128000.
        if (currentLevel >= UPGRADE_COST_BY_LEVEL.Length) return UPGRADE_COST_BY_LEVEL[UPGRADE_COST_BY_LEVEL.Length - 1];
        return UPGRADE_COST_BY_LEVEL[currentLevel];
    }

    public static NodeDef GetNode(int index) => index >= 0 && index < NODES.Length ? NODES[index] : null;

    public static int Level(int[] upgrades, Node node)
    {
        int idx = (int)node;
        // A null or too-short array, or a negative stored value, counts as level 0 rather than
        // throwing.
        if (upgrades == null || idx < 0 || idx >= upgrades.Length) return 0;
        int v = upgrades[idx];
        if (v < 0) return 0;
        NodeDef nd = GetNode(idx);
        if (nd != null && v > nd.maxLevel) return nd.maxLevel;
        return v;
    }

    /// <summary>
    /// Always returns a new array; entries past UPGRADE_COUNT in src are dropped and missing ones
    /// become 0.
    /// </summary>
    public static int[] NormalizeUpgrades(int[] src)
    {
        int[] r = new int[UPGRADE_COUNT];
        for (int i = 0; i < UPGRADE_COUNT; i++)
        {
            int v = src != null && i < src.Length ? src[i] : 0;
            if (v < 0) v = 0;
            NodeDef nd = GetNode(i);
            if (nd != null && v > nd.maxLevel) v = nd.maxLevel;
            r[i] = v;
        }
        return r;
    }

    // ── Hiệu ứng nâng cấp ──

    public static float MaxDread(int[] up) => DREAD_MAX_BASE + Level(up, Node.DreadCapacity) * 15f;
    /// <summary>
    /// For example, OilCapacity at level 5 gives 100 + 75 = 175.
    /// </summary>
    public static float MaxOil(int[] up) => OIL_MAX_BASE + Level(up, Node.OilCapacity) * 15f;
    public static float LanternRadius(int[] up) => LANTERN_RADIUS_BASE + Level(up, Node.LightRadius) * 0.8f;
    public static float OilRegenRate(int[] up) => OIL_REGEN_BASE + Level(up, Node.OilRegen) * 0.15f;
    /// <summary>
    /// At the top DreadResist level 5 the rate is 8 - 3 = 5, so the 0.5 floor is not reached within
    /// the node's level range.
    /// </summary>
    public static float DreadDrainRate(int[] up) => Math.Max(0.5f, DREAD_DRAIN_BASE - Level(up, Node.DreadResist) * 0.6f);
    public static float DreadRegenRate(int[] up) => DREAD_REGEN_BASE + Level(up, Node.DreadRegen) * 1.5f;
    /// <summary>
    /// GnawResist at level 3 gives 5 - 2.4 = 2.6; the result is never below 0.3.
    /// </summary>
    public static float GnawPerGhost(int[] up) => Math.Max(POUCH_LOSS_BASE, DREAD_GNAW_PER_GHOST - Level(up, Node.GnawResist) * 0.8f);
    public static float LightDps(int[] up) => LIGHT_DPS_BASE + Level(up, Node.LightDamage) * 8f;
    /// <summary>
    /// Starts at one target and reaches three at MultiChannel's max level of 2.
    /// </summary>
    public static int MaxChannelTargets(int[] up) => 1 + Level(up, Node.MultiChannel);
    /// <summary>
    /// Drops by 0.06 per level, from 0.3 at level 0 to zero at level 5, and is floored at 0.
    /// </summary>
    public static float PouchLossRate(int[] up) => Math.Max(0f, POUCH_LOSS_BASE - Level(up, Node.PouchProtect) * 0.06f);
    /// <summary>0..0.12 — cộng vào giá bán.</summary>
    public static float SellBonus(int[] up) => Level(up, Node.Merchant) * 0.04f;
}
