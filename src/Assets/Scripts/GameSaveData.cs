/*
 * Holds no logic: each class is a flat set of public fields that JsonUtility writes and reads as a
 * whole. The world wrappers (farm, livestock, traps, drops, shop, market) only gather per-object
 * records into lists. Most per-object records find their object again by sceneName plus posX/posY,
 * with no separate id. Every list field starts as an empty list, so a newly built wrapper
 * serializes with empty arrays rather than missing ones.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Các gói dữ liệu lưu (JsonUtility ↔ cột JSON trong MySQL).
/// Thế giới (bảng world_state, WorldSaveManager): giờ game, ô đất, máng ăn, vật nuôi, chợ/dự án thị trấn,
/// bẫy thú, quầy NPC, vật phẩm rơi. Người chơi (bảng accounts): nhiệm vụ giao hàng, nấu ăn, kỹ năng, minigame.
/// Chỉ trường public của lớp [Serializable] được ghi — đổi tên trường là mất dữ liệu cũ.
/// </summary>
namespace GameSave
{
    // =====================================================================
    // THẾ GIỚI
    // =====================================================================

    [Serializable]
    public class TimeSaveData
    {
        /// <summary>
        /// Calendar parts are stored as separate ints; nothing here checks their ranges or how they
        /// combine.
        /// </summary>
        public int minute;
        public int hour;
        public int day;
        public int month;
        public int year;
    }

    [Serializable]
    public class FarmPlotSaveData
    {
        /// <summary>
        /// Position plus sceneName is the only key for a plot, so two plots at the same coordinates
        /// in one scene give records these fields cannot tell apart.
        /// </summary>
        public float posX, posY;
        public string sceneName;
        /// <summary>
        /// The plot state is kept as a plain int, so its values must stay stable for old saves to
        /// read back correctly.
        /// </summary>
        public int state;
        public bool isWatered;
        public int currentStage;
        /// <summary>
        /// Keeps both an id and a display name for the owner; only the code that fills the record
        /// decides which one is used for lookups.
        /// </summary>
        public string ownerID;
        public string ownerName;
        public string seedName;
        /// <summary>
        /// A double, unlike the float positions, for the growth time counter.
        /// </summary>
        public double elapsedTime;
    }

    [Serializable]
    public class WorldFarmSaveData
    {
        public List<FarmPlotSaveData> plots = new List<FarmPlotSaveData>();
    }

    [Serializable]
    public class TroughSaveData
    {
        public float posX, posY;
        public string sceneName;
        public int currentFood;
    }

    [Serializable]
    public class AnimalSaveData
    {
        public string prefabName;
        public float posX, posY;
        public string sceneName;
        public bool isAdult;
        public bool hasPettedToday;
        public bool hasEatenToday;
        public bool isProductReady;
        public bool isNextProductPoor;
        public int harvestsRemaining;
        public int livingDays;
        public string ownerAccount;
        public string ownerName;
        /// <summary>
        /// Names of who has petted the animal are stored as a list, so the list itself allows
        /// duplicates.
        /// </summary>
        public List<string> petters = new List<string>();
    }

    [Serializable]
    public class WorldLivestockSaveData
    {
        public List<TroughSaveData> troughs = new List<TroughSaveData>();
        public List<AnimalSaveData> animals = new List<AnimalSaveData>();
    }

    [Serializable]
    public class TownProjectSaveData
    {
        public string projectName;
        public int currentCoins;
        public bool isCompleted;
    }

    [Serializable]
    public class ContributorSaveData
    {
        public string username;
        public int amount;
    }

    [Serializable]
    public class ProjectContributionSaveData
    {
        /// <summary>
        /// Points to its project by an int, not by projectName, so the two lists are linked only
        /// through that number.
        /// </summary>
        public int projectIndex;
        public List<ContributorSaveData> contributions = new List<ContributorSaveData>();
    }

    [Serializable]
    public class MarketSaveData
    {
        public int maxAnimalCapacity;
        public List<TownProjectSaveData> projects = new List<TownProjectSaveData>();
        public List<ProjectContributionSaveData> projectContributions = new List<ProjectContributionSaveData>();
    }

    [Serializable]
    public class TrapSaveData
    {
        public float posX, posY;
        public string sceneName;
        public bool isVip;
        public string ownerId;
        public bool isTriggered;
        /// <summary>
        /// The trapped animal and the trapped pet are each stored as an int index, not by name.
        /// </summary>
        public int trappedAnimalIndex;
        public int trappedPetIndex;
        public float trappedElapsedDays;
        public float elapsedGameDays;
        /// <summary>
        /// A double absolute day value kept beside the two float day counters.
        /// </summary>
        public double lastSavedAbsoluteDays;
    }

    [Serializable]
    public class WorldTrapSaveData
    {
        public List<TrapSaveData> traps = new List<TrapSaveData>();
    }

    [Serializable]
    public class NPCShopSlotSaveData
    {
        public string itemName;
        public int price;
    }

    [Serializable]
    public class MysteryShopSlotSaveData
    {
        public string itemName;
        public int price;
        public int currentStock;
    }

    [Serializable]
    public class WorldShopSaveData
    {
        public int lastUpdatedDay;
        /// <summary>
        /// Stored as a bare int next to lastUpdatedDay; the shop code that fills it gives it its
        /// meaning.
        /// </summary>
        public int ngayTuyetDoi;
        public List<string> daMuaBiAn = new List<string>();
        public List<NPCShopSlotSaveData> normalShop = new List<NPCShopSlotSaveData>();
        public List<MysteryShopSlotSaveData> mysteryShop = new List<MysteryShopSlotSaveData>();
    }

    [Serializable]
    public class SpawnerItemSaveData
    {
        public float posX, posY;
        public string sceneName;
        public string itemName;
        public int amount;
        public int daysAlive;
        public int hoursTillExpire;
        public float expirationHour;
    }

    [Serializable]
    public class WorldSpawnerSaveData
    {
        public List<SpawnerItemSaveData> activeDrops = new List<SpawnerItemSaveData>();
    }

    // =====================================================================
    // NGƯỜI CHƠI
    // =====================================================================

    [Serializable]
    public class QuestSaveData
    {
        public string nextQuestAvailableTime;
        /// <summary>
        /// DeliveryQuest is defined elsewhere; for these quests to be saved, it must itself be
        /// serializable with public fields.
        /// </summary>
        public List<DeliveryQuest> activeQuests = new List<DeliveryQuest>();
    }

    [Serializable]
    public class CookingSaveData
    {
        public List<string> unlockedRecipes = new List<string>();
    }

    [Serializable]
    public class SkillLevelSaveData
    {
        public string skillName;
        public int level;
    }

    [Serializable]
    public class SkillSaveData
    {
        public int skillPoints;
        public List<SkillLevelSaveData> skills = new List<SkillLevelSaveData>();
    }

    /// <summary>Lượt chơi minigame trong ngày (reset khi sang ngày thật mới) + tiền thắng trong ngày.</summary>
    [Serializable]
    public class MinigameSaveData
    {
        public string lastPlayDate;
        /// <summary>
        /// Starts as six zeroed counters. Code that indexes it must stay within 0–5.
        /// </summary>
        public int[] playCounts = new int[6];
        /// <summary>
        /// Long rather than int, so daily winnings can exceed int range.
        /// </summary>
        public long pvpGoldWonToday;
        public long soulGoldWonToday;
    }
}
