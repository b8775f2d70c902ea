-- Tables that src/ reads and writes but never creates. The game creates its other tables itself
-- when DatabaseManager wakes, and adds these columns there too (so they are not here):
--   accounts: chest_data, minigame_data, banned_until, ban_reason, crime_ngay (EnsureColumnsExist),
--     pet_dungeon_data/_floor/_time/_pet (TaoCotHamNguc), achievement_data/_points (TaoBangThanhTuu),
--     huong_dan (TaoCotHuongDan), nv_chinh (TaoCotNhiemVuChinh);
--   server_state: boss_data (EnsureColumnsExist).
-- Loaded on every CI run: each statement must be safe to repeat.

-- Player accounts: src/GameClient/DatabaseManager.cs (register, login), src/DatabaseManager.cs (save), src/Assets/Scripts/Database/DatabaseManager.cs, src/Bayou/Script/Data/DatabaseManager.cs, src/Assets/Scripts/XoaSachDuLieu.cs
CREATE TABLE IF NOT EXISTS `accounts` (
    `username`       VARCHAR(50) NOT NULL,
    `password`       VARCHAR(64) NOT NULL,
    `char_name`      VARCHAR(50) NOT NULL DEFAULT '',
    `gender`         TINYINT     NOT NULL DEFAULT 0,
    `is_admin`       TINYINT     NOT NULL DEFAULT 0,
    `level`          INT         NOT NULL DEFAULT 1,
    `current_xp`     FLOAT       NOT NULL DEFAULT 0,
    `current_health` FLOAT       NOT NULL DEFAULT 100,
    `coins`          INT         NOT NULL DEFAULT 0,
    `diamonds`       INT         NOT NULL DEFAULT 0,
    `crime_points`   INT         NOT NULL DEFAULT 0,
    `inventory_data` LONGTEXT    NULL,
    `delivery_data`  LONGTEXT    NULL,
    `mail_data`      LONGTEXT    NULL,
    `cooking_data`   LONGTEXT    NULL,
    `mining_data`    LONGTEXT    NULL,
    `skill_data`     LONGTEXT    NULL,
    `pets_data`      LONGTEXT    NULL,
    PRIMARY KEY (`username`),
    KEY `idx_char_name` (`char_name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- World state, one row id=1: src/DatabaseManager.cs (SaveWorldState/LoadWorldState, called by WorldSaveManager)
CREATE TABLE IF NOT EXISTS `server_state` (
    `id`             INT      NOT NULL,
    `farm_data`      LONGTEXT NULL,
    `livestock_data` LONGTEXT NULL,
    `market_data`    LONGTEXT NULL,
    `trap_data`      LONGTEXT NULL,
    `time_data`      LONGTEXT NULL,
    `shop_data`      LONGTEXT NULL,
    `spawner_data`   LONGTEXT NULL,
    `wheel_data`     LONGTEXT NULL,
    PRIMARY KEY (`id`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Friends by character name, status 0 = request sent by player1, 1 = friends: src/Assets/Scrips/Server/DatabaseManager.cs (PlayerFriendManager)
CREATE TABLE IF NOT EXISTS `friendships` (
    `player1_name` VARCHAR(50) NOT NULL,
    `player2_name` VARCHAR(50) NOT NULL,
    `status`       TINYINT     NOT NULL DEFAULT 0,
    PRIMARY KEY (`player1_name`, `player2_name`),
    KEY `idx_player2` (`player2_name`, `status`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Gift codes made by the admins (max_uses 0 = unlimited): src/Assets/Scripts/DatabaseManager.cs (RedeemGiftcode, PlayerGiftcodeManager); kept by XoaSachDuLieu
CREATE TABLE IF NOT EXISTS `giftcodes` (
    `code`         VARCHAR(50)  NOT NULL,
    `max_uses`     INT          NOT NULL DEFAULT 0,
    `current_uses` INT          NOT NULL DEFAULT 0,
    `coins`        INT          NOT NULL DEFAULT 0,
    `diamonds`     INT          NOT NULL DEFAULT 0,
    `xp`           INT          NOT NULL DEFAULT 0,
    `message`      VARCHAR(255) NULL,
    PRIMARY KEY (`code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Which account has redeemed which gift code: src/Assets/Scripts/DatabaseManager.cs (RedeemGiftcode)
CREATE TABLE IF NOT EXISTS `user_giftcodes` (
    `username` VARCHAR(50) NOT NULL,
    `code`     VARCHAR(50) NOT NULL,
    PRIMARY KEY (`username`, `code`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Spring event points per account and year: src/Assets/Scripts/DatabaseManager.cs (PlayerSpringEvent), src/Assets/Scripts/Server/MySQL/DB_YearlyHonor.cs (GetSpringTop10)
CREATE TABLE IF NOT EXISTS `spring_event_points` (
    `username`               VARCHAR(50) NOT NULL,
    `points`                 INT         NOT NULL DEFAULT 0,
    `last_year_participated` INT         NOT NULL DEFAULT 0,
    PRIMARY KEY (`username`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Winter event points per account and year: src/Assets/Scripts/Server/MySQL/DB_YearlyHonor.cs (PlayerWinterEvent, GetWinterTop10)
CREATE TABLE IF NOT EXISTS `winter_event_points` (
    `username`               VARCHAR(50) NOT NULL,
    `points`                 INT         NOT NULL DEFAULT 0,
    `last_year_participated` INT         NOT NULL DEFAULT 0,
    PRIMARY KEY (`username`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Pet arena entries per month: src/Assets/Scrips/Server/DatabaseManager.cs, src/Assets/Scripts/DatabaseManager.cs (MarkArenaRewardClaimed)
CREATE TABLE IF NOT EXISTS `pet_arena_registration` (
    `id`                     INT         NOT NULL AUTO_INCREMENT,
    `month`                  INT         NOT NULL,
    `year`                   INT         NOT NULL,
    `owner_name`             VARCHAR(50) NOT NULL,
    `pet_uid`                VARCHAR(64) NOT NULL DEFAULT '',
    `pet_base_id`            VARCHAR(64) NOT NULL DEFAULT '',
    `pet_level`              INT         NOT NULL DEFAULT 1,
    `pet_star`               INT         NOT NULL DEFAULT 0,
    `pet_hp`                 INT         NOT NULL DEFAULT 0,
    `pet_atk`                INT         NOT NULL DEFAULT 0,
    `pet_def`                INT         NOT NULL DEFAULT 0,
    `pet_crit`               FLOAT       NOT NULL DEFAULT 0,
    `pet_skill_charge`       INT         NOT NULL DEFAULT 0,
    `total_wins_snapshot`    INT         NOT NULL DEFAULT 0,
    `total_matches_snapshot` INT         NOT NULL DEFAULT 0,
    `has_claimed_reward`     TINYINT     NOT NULL DEFAULT 0,
    PRIMARY KEY (`id`),
    KEY `idx_month_owner` (`year`, `month`, `owner_name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Pet arena fixtures and results (winner_reg_id 0 = none yet): src/Assets/Scrips/Server/DatabaseManager.cs, src/Assets/Scripts/DatabaseManager.cs (IsArenaScheduleCreated)
CREATE TABLE IF NOT EXISTS `pet_arena_matches` (
    `id`            INT     NOT NULL AUTO_INCREMENT,
    `month`         INT     NOT NULL,
    `year`          INT     NOT NULL,
    `round_number`  INT     NOT NULL DEFAULT 0,
    `reg_id_1`      INT     NOT NULL DEFAULT 0,
    `reg_id_2`      INT     NOT NULL DEFAULT 0,
    `winner_reg_id` INT     NOT NULL DEFAULT 0,
    `is_draw`       TINYINT NOT NULL DEFAULT 0,
    `simulated`     TINYINT NOT NULL DEFAULT 0,
    PRIMARY KEY (`id`),
    KEY `idx_month_round` (`year`, `month`, `round_number`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;

-- Pet arena table per month, one row per entry (upserted on month+year+reg_id): src/Assets/Scripts/DatabaseManager.cs (ArenaNetworkManager, PlayerStats.TrangBiVaDauTruong.cs)
CREATE TABLE IF NOT EXISTS `pet_arena_standings` (
    `id`          INT         NOT NULL AUTO_INCREMENT,
    `month`       INT         NOT NULL,
    `year`        INT         NOT NULL,
    `reg_id`      INT         NOT NULL,
    `owner_name`  VARCHAR(50) NOT NULL DEFAULT '',
    `pet_base_id` VARCHAR(64) NOT NULL DEFAULT '',
    `points`      INT         NOT NULL DEFAULT 0,
    `wins`        INT         NOT NULL DEFAULT 0,
    `draws`       INT         NOT NULL DEFAULT 0,
    `losses`      INT         NOT NULL DEFAULT 0,
    `final_rank`  INT         NOT NULL DEFAULT 0,
    PRIMARY KEY (`id`),
    UNIQUE KEY `uq_month_reg` (`year`, `month`, `reg_id`),
    KEY `idx_month_owner` (`year`, `month`, `owner_name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
