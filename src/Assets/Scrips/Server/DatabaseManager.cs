/*
 * Gives the server's DatabaseManager its MySQL access for farm elections, per-account chest JSON,
 * startup schema setup, friendships and the monthly pet arena. Every method builds its own
 * MySqlConnection from connectionString, runs parameterised SQL and catches exceptions, logging
 * them through Debug and, where it returns a value, handing back a fallback such as false, -1,
 * null, "" or an empty list instead of throwing. EnsureColumnsExist adds missing columns and
 * creates the login log, election and candidate tables that the election methods here write to.
 * Friendships are one row per pair, with the sender in player1_name and status 0 until it is
 * accepted as 1. Arena data flows from registration rows to match rows saved per round, whose
 * results are then written back by match id.
 */
using MySql.Data.MySqlClient;
using UnityEngine;
using System;
using System.Net.Sockets;

using FishNet.Object;
using FishNet.Connection; 
using FishNet.Managing.Logging;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class DatabaseManager : MonoBehaviour
{
    // ============================================================
    // BẦU CỬ (ELECTION) DATABASE METHODS
    // ============================================================

    public void UpdateElectionGiveaway(int electionId, string json)
    {
        // Overwrites the giveaway_json text of one farm_election row, found by its id. A null json
        // is stored as an empty string, and an unknown id simply updates no row. Errors are only
        // logged, so the caller cannot tell whether the write happened.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand("UPDATE farm_election SET giveaway_json=@v WHERE id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@v", json ?? "");
                    cmd.Parameters.AddWithValue("@id", electionId);
                    cmd.ExecuteNonQuery();
                }
            } catch (Exception ex) { Debug.LogError("[Election DB] UpdateGiveaway: " + ex.Message); }
        }
    }

    /// <summary>
    /// Writes one integer into a named column of one farm_election row. A column name cannot be
    /// bound as a parameter, so it is spliced into the SQL text; the check below first limits it to
    /// letters, digits and underscores.
    /// </summary>
    private void ElectionSimpleUpdate(int electionId, string column, int value)
    {
        // The pattern needs at least one character, so null and "" both stop here. For example,
        // "mayor_votes" passes, while "mayor votes" or "a=1" fails the match and nothing is sent
        // to the database.
        if (column == null || !Regex.IsMatch(column, "^[A-Za-z0-9_]+$"))
        {
            Debug.LogError($"[Election DB] SimpleUpdate {column}: invalid column name");
            return;
        }
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand($"UPDATE farm_election SET {column}=@v WHERE id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@v", value);
                    cmd.Parameters.AddWithValue("@id", electionId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError($"[Election DB] SimpleUpdate {column}: {ex.Message}"); }
        }
    }

    // ============================================================
    // RƯƠNG NGÂN HÀNG (BANK VAULT) METHODS
    // ============================================================

    /// <summary>
    /// Đọc JSON rương từ cột chest_data trong bảng accounts.
    /// Trả về chuỗi rỗng nếu chưa có rương.
    /// </summary>
    public string LoadRuong(string username)
    {
        // An empty or null username returns "" without touching the database, which is the same
        // value as an account with no chest.
        if (string.IsNullOrEmpty(username)) return "";
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT chest_data FROM accounts WHERE username=@u LIMIT 1;";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object result = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no account row matches and DBNull when
                    // chest_data is NULL. Both become "", so an unknown username and an empty
                    // chest look alike to the caller.
                    return result != null && result != DBNull.Value ? result.ToString() : "";
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Rương DB] LoadRuong: {ex.Message}");
                return null; // null = lỗi kết nối (khác với "" = chưa có rương)
            }
        }
    }

    /// <summary>
    /// Lưu JSON rương vào accounts.chest_data.
    /// </summary>
    public void SaveRuong(string username, string json)
    {
        // Nothing is queued for an empty username. The write is handed to GhiCoThuTu under the key
        // "ruong:" plus the username, with false as its last argument. SaveRuongNgay below uses
        // the same key and the same SQL but passes true.
        if (string.IsNullOrEmpty(username)) return;
        GhiCoThuTu("ruong:" + username, () =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // Only updates an existing accounts row. If the username has no row, no row is
                    // created and no error is raised.
                    string sql = "UPDATE accounts SET chest_data=@d WHERE username=@u;";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@d", json ?? "");
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Rương DB] SaveRuong: {ex.Message}");
                }
            }
        }, false);
    }

    /// <summary>
    /// Runs the same UPDATE as SaveRuong under the same "ruong:" key. It differs only in the true
    /// passed to GhiCoThuTu and in its log tag.
    /// </summary>
    public void SaveRuongNgay(string username, string json)
    {
        if (string.IsNullOrEmpty(username)) return;
        GhiCoThuTu("ruong:" + username, () =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    string sql = "UPDATE accounts SET chest_data=@d WHERE username=@u;";
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@d", json ?? "");
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Rương DB] SaveRuongNgay: {ex.Message}");
                }
            }
        }, true);
    }

    // ========================================================================
    // KIỂM TRA VÀ XÂY DỰNG TỰ ĐỘNG CÁC CỘT MỞ RỘNG
    // ========================================================================
    private void EnsureColumnsExist()
    {
        // Runs every schema step on one connection. Each step sits in its own try, so a failed
        // step does not stop the rest, and most later steps reopen the connection if it is not
        // open.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            // 1. TỰ ĐỘNG CẬP NHẬT CỘT CHEST_DATA VÀO BẢNG ACCOUNTS
            try
            {
                conn.Open();
                // ADD COLUMN IF NOT EXISTS lets this step run again on every start. Where the
                // server rejects that syntax, the exception is only logged as a warning.
                using (MySqlCommand cmdAddChestCol = new MySqlCommand("ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `chest_data` LONGTEXT NULL", conn))
                {
                    cmdAddChestCol.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Rương DB] Tạo cột chest_data: {ex.Message}");
            }

            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                // Plain ADD COLUMN fails once boss_data exists, so on every start after the first
                // this throws and the empty catch swallows it.
                using (MySqlCommand cmdAddBossCol = new MySqlCommand("ALTER TABLE server_state ADD COLUMN boss_data LONGTEXT;", conn))
                {
                    cmdAddBossCol.ExecuteNonQuery();
                }
            }
            catch { 
                // Cột có thể đã tồn tại từ trước - bỏ qua
            }

            try
            {
                // Reuses the connection left open by the earlier steps. Like boss_data, it relies
                // on the empty catch when minigame_data already exists.
                using (MySqlCommand cmdAddMinigameCol = new MySqlCommand("ALTER TABLE accounts ADD COLUMN minigame_data LONGTEXT;", conn))
                {
                    cmdAddMinigameCol.ExecuteNonQuery();
                }
            }
            catch { 
                // Cột có thể đã tồn tại từ trước - bỏ qua
            }

            // 3. TỰ ĐỘNG CẬP NHẬT CỘT LƯU TRỮ THÔNG TIN CẤM VÀ LÝ DO CẤM TÀI KHOẢN
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                // Both ban columns are nullable with a NULL default, so existing accounts start
                // with no ban. They share one try, so a failure on banned_until also skips
                // ban_reason.
                using (MySqlCommand bCmd = new MySqlCommand("ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `banned_until` DATETIME NULL DEFAULT NULL", conn))
                {
                    bCmd.ExecuteNonQuery();
                }
                using (MySqlCommand rCmd = new MySqlCommand("ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `ban_reason` VARCHAR(255) NULL DEFAULT NULL", conn))
                {
                    rCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DatabaseManager] Bo qua them cot ban: {ex.Message}");
            }

            // 4. TỰ ĐỘNG CẬP NHẬT CỘT CRIME_NGAY
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                // Existing rows receive -1, because the column is NOT NULL with that default.
                using (MySqlCommand cCmd = new MySqlCommand("ALTER TABLE accounts ADD COLUMN IF NOT EXISTS `crime_ngay` INT NOT NULL DEFAULT -1", conn))
                {
                    cCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DatabaseManager] Bo qua them cot crime_ngay: {ex.Message}");
            }

            // 5. TỰ ĐỘNG TẠO BẢNG LƯU TRỮ LỊCH SỬ ĐĂNG NHẬP
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                // Creates the login log table with separate indexes on username, ip_address and
                // login_time. IF NOT EXISTS leaves an existing table untouched.
                using (MySqlCommand logCmd = new MySqlCommand(@"
                    CREATE TABLE IF NOT EXISTS `login_logs` (
                        `id`          INT AUTO_INCREMENT PRIMARY KEY,
                        `username`    VARCHAR(50) NOT NULL,
                        `ip_address`  VARCHAR(64) NOT NULL,
                        `login_time`  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                        INDEX `idx_username` (`username`),
                        INDEX `idx_ip` (`ip_address`),
                        INDEX `idx_time` (`login_time`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", conn))
                {
                    logCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DatabaseManager] Bo qua tao bang login_logs: {ex.Message}");
            }

            // 6. TỰ ĐỘNG TẠO BẢNG BẦU CỬ NÔNG TRẠI (FARM ELECTION)
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();

                // The unique key on (season_year, season_month_start) allows only one election row
                // per season start. A second insert for the same pair fails.
                using (MySqlCommand electionTableCmd = new MySqlCommand(@"
                    CREATE TABLE IF NOT EXISTS `farm_election` (
                        `id`                  INT AUTO_INCREMENT PRIMARY KEY,
                        `season_year`         INT NOT NULL,
                        `season_month_start`  INT NOT NULL,
                        `phase`               INT NOT NULL DEFAULT 1,
                        `budget`              BIGINT NOT NULL DEFAULT 0,
                        `mayor_username`      VARCHAR(50) DEFAULT NULL,
                        `mayor_char_name`     VARCHAR(50) DEFAULT NULL,
                        `mayor_votes`         INT NOT NULL DEFAULT 0,
                        `impeach_votes`       INT NOT NULL DEFAULT 0,
                        `tax_rate`            FLOAT NOT NULL DEFAULT 0,
                        `voted_users`         TEXT DEFAULT NULL,
                        `impeached_users`     TEXT DEFAULT NULL,
                        `is_impeached`        TINYINT NOT NULL DEFAULT 0,
                        `giveaway_json`       TEXT DEFAULT NULL,
                        `created_at`          TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                        UNIQUE KEY `unique_season` (`season_year`, `season_month_start`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", conn))
                {
                    electionTableCmd.ExecuteNonQuery();
                }
                // Safe column addition for existing tables (MySQL/MariaDB compat)
                try {
                    // CREATE TABLE IF NOT EXISTS does not change a table that already exists, so
                    // giveaway_json is added in a separate step. Its own try keeps a failure here
                    // from skipping the candidates table.
                    using (MySqlCommand alterCmd = new MySqlCommand("ALTER TABLE `farm_election` ADD COLUMN IF NOT EXISTS `giveaway_json` TEXT DEFAULT NULL", conn))
                        alterCmd.ExecuteNonQuery();
                } catch (Exception colEx) { Debug.LogWarning("[Election DB] Them cot giveaway_json: " + colEx.Message); }

                // Allows one candidate row per (election_id, username) pair, enforced by the
                // unique key. Donated coins and received votes start at 0.
                using (MySqlCommand candidateTableCmd = new MySqlCommand(@"
                    CREATE TABLE IF NOT EXISTS `farm_election_candidates` (
                        `id`             INT AUTO_INCREMENT PRIMARY KEY,
                        `election_id`    INT NOT NULL,
                        `username`       VARCHAR(50) NOT NULL,
                        `char_name`      VARCHAR(50) NOT NULL,
                        `donated_coins`  BIGINT NOT NULL DEFAULT 0,
                        `votes_received` INT NOT NULL DEFAULT 0,
                        UNIQUE KEY `unique_candidate` (`election_id`, `username`)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", conn))
                {
                    candidateTableCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Logged as an error rather than a warning, unlike the other steps, because it
                // covers creation of both election tables.
                Debug.LogError($"[DB] TAO BANG BAU CU THAT BAI: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Counts accounts with this char_name. An empty name or any database error returns false,
    /// which is the same answer as a name that is free.
    /// </summary>
    public bool CheckCharNameExists(string charName)
    {
        if (string.IsNullOrEmpty(charName)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT COUNT(*) FROM accounts WHERE char_name = @charName";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@charName", charName);
                    int count = System.Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi kiểm tra tồn tại charName '{charName}': {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the status of the friendship row linking the two names in either direction: 0 for a
    /// request inserted by SendFriendRequest, and 1 after AcceptFriendRequest. It returns -1 for an
    /// empty name, no matching row or a database error.
    /// </summary>
    public int GetFriendshipStatus(string player1, string player2)
    {
        if (string.IsNullOrEmpty(player1) || string.IsNullOrEmpty(player2)) return -1;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Both column orders are searched because a row stores the sender as player1_name
                // and the receiver as player2_name.
                string sql = "SELECT status FROM friendships WHERE (player1_name = @p1 AND player2_name = @p2) OR (player1_name = @p2 AND player2_name = @p1)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p1", player1);
                    cmd.Parameters.AddWithValue("@p2", player2);
                    object result = cmd.ExecuteScalar();
                    if (result != null)
                    {
                        return System.Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi lấy trạng thái bạn bè giữa '{player1}' và '{player2}': {ex.Message}");
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns player1_name of the linking row, which SendFriendRequest fills with the sender. It
    /// returns "" for empty input, no matching row or an error.
    /// </summary>
    public string GetFriendshipRequestSender(string player1, string player2)
    {
        if (string.IsNullOrEmpty(player1) || string.IsNullOrEmpty(player2)) return "";
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT player1_name FROM friendships WHERE (player1_name = @p1 AND player2_name = @p2) OR (player1_name = @p2 AND player2_name = @p1)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p1", player1);
                    cmd.Parameters.AddWithValue("@p2", player2);
                    object result = cmd.ExecuteScalar();
                    if (result != null)
                    {
                        return result.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi lấy người gửi lời mời giữa '{player1}' và '{player2}': {ex.Message}");
            }
        }
        return "";
    }

    /// <summary>
    /// Inserts a pending row (status 0) with the sender as player1_name. It returns true once the
    /// insert runs, and false on empty input or any database error.
    /// </summary>
    public bool SendFriendRequest(string sender, string receiver)
    {
        if (string.IsNullOrEmpty(sender) || string.IsNullOrEmpty(receiver)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "INSERT INTO friendships (player1_name, player2_name, status) VALUES (@sender, @receiver, 0)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@sender", sender);
                    cmd.Parameters.AddWithValue("@receiver", receiver);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi gửi lời mời kết bạn từ '{sender}' tới '{receiver}': {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Sets status to 1 on the row joining the pair in either direction, so the argument order does
    /// not decide which row is updated. It returns true only when the update reports affected rows.
    /// </summary>
    public bool AcceptFriendRequest(string sender, string receiver)
    {
        if (string.IsNullOrEmpty(sender) || string.IsNullOrEmpty(receiver)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "UPDATE friendships SET status = 1 WHERE (player1_name = @sender AND player2_name = @receiver) OR (player1_name = @receiver AND player2_name = @sender)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@sender", sender);
                    cmd.Parameters.AddWithValue("@receiver", receiver);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi chấp nhận kết bạn giữa '{sender}' và '{receiver}': {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Deletes the pair's row in either direction, whether it is pending or accepted. It returns
    /// false when nothing was deleted or an error occurred.
    /// </summary>
    public bool RemoveFriendship(string player1, string player2)
    {
        if (string.IsNullOrEmpty(player1) || string.IsNullOrEmpty(player2)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "DELETE FROM friendships WHERE (player1_name = @p1 AND player2_name = @p2) OR (player1_name = @p2 AND player2_name = @p1)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@p1", player1);
                    cmd.Parameters.AddWithValue("@p2", player2);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi xoá kết bạn giữa '{player1}' và '{player2}': {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the other name from each accepted (status 1) row involving charName. An empty list
    /// can mean no friends, empty input or an error.
    /// </summary>
    public System.Collections.Generic.List<string> GetFriendList(string charName)
    {
        System.Collections.Generic.List<string> friends = new System.Collections.Generic.List<string>();
        if (string.IsNullOrEmpty(charName)) return friends;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT player1_name, player2_name FROM friendships WHERE (player1_name = @name OR player2_name = @name) AND status = 1";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", charName);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string p1 = reader["player1_name"].ToString();
                            string p2 = reader["player2_name"].ToString();
                            // The comparison ignores case. For charName "an", a row ("An", "Binh")
                            // adds "Binh", and a row ("Binh", "an") also adds "Binh".
                            if (p1.Equals(charName, StringComparison.OrdinalIgnoreCase))
                            {
                                friends.Add(p2);
                            }
                            else
                            {
                                friends.Add(p1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi truy vấn danh sách bạn bè của '{charName}': {ex.Message}");
            }
        }
        return friends;
    }

    /// <summary>
    /// Lists the senders of pending requests addressed to charName. Requests that charName sent are
    /// not included, because only player2_name is matched.
    /// </summary>
    public System.Collections.Generic.List<string> GetPendingRequests(string charName)
    {
        System.Collections.Generic.List<string> pending = new System.Collections.Generic.List<string>();
        if (string.IsNullOrEmpty(charName)) return pending;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT player1_name FROM friendships WHERE player2_name = @name AND status = 0";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", charName);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            pending.Add(reader["player1_name"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DatabaseManager] Lỗi truy vấn lời mời kết bạn của '{charName}': {ex.Message}");
            }
        }
        return pending;
    }

    // ============================================================
    // ĐẤU TRƯỜNG THÚ CƯNG (PET ARENA) - DATABASE METHODS
    // ============================================================

    /// <summary>Ghi đăng ký thú cưng vào Đấu Trường. Trả về reg_id hoặc -1 nếu lỗi.</summary>
    public int RegisterPetForArena(
        int month, int year, string ownerName,
        string petUid, string petBaseId, int level, int star,
        int hp, int atk, int def, float crit, int skillCharge,
        int totalWins, int totalMatches)
    {
        // Inserts a snapshot of the pet's stats and its owner's win and match totals for the given
        // month and year, and returns the new row's id. It does not check for an earlier
        // registration; IsRegisteredForArena answers that.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = @"INSERT INTO pet_arena_registration
                    (month, year, owner_name, pet_uid, pet_base_id, pet_level, pet_star,
                     pet_hp, pet_atk, pet_def, pet_crit, pet_skill_charge,
                     total_wins_snapshot, total_matches_snapshot)
                    VALUES (@month, @year, @owner, @uid, @baseId, @level, @star,
                            @hp, @atk, @def, @crit, @skill, @wins, @matches)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@month", month);
                    cmd.Parameters.AddWithValue("@year", year);
                    cmd.Parameters.AddWithValue("@owner", ownerName);
                    cmd.Parameters.AddWithValue("@uid", petUid);
                    cmd.Parameters.AddWithValue("@baseId", petBaseId);
                    cmd.Parameters.AddWithValue("@level", level);
                    cmd.Parameters.AddWithValue("@star", star);
                    cmd.Parameters.AddWithValue("@hp", hp);
                    cmd.Parameters.AddWithValue("@atk", atk);
                    cmd.Parameters.AddWithValue("@def", def);
                    cmd.Parameters.AddWithValue("@crit", crit);
                    cmd.Parameters.AddWithValue("@skill", skillCharge);
                    cmd.Parameters.AddWithValue("@wins", totalWins);
                    cmd.Parameters.AddWithValue("@matches", totalMatches);
                    cmd.ExecuteNonQuery();
                    // LastInsertedId is the long auto-increment id of the new row, narrowed to int
                    // here.
                    return (int)cmd.LastInsertedId;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DB Arena] Lỗi đăng ký arena: " + ex.Message);
                return -1;
            }
        }
    }

    /// <summary>Kiểm tra người chơi đã đăng ký tháng này chưa.</summary>
    public bool IsRegisteredForArena(int month, int year, string ownerName)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Counts rows for this owner in that month and year and returns true for one or
                // more. A database error also returns false.
                string sql = "SELECT COUNT(*) FROM pet_arena_registration WHERE month=@m AND year=@y AND owner_name=@o";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    cmd.Parameters.AddWithValue("@o", ownerName);
                    return System.Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DB Arena] Lỗi kiểm tra đăng ký: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>Lấy toàn bộ danh sách đăng ký trong tháng.</summary>
    public List<ArenaRegistrationData> GetArenaRegistrations(int month, int year)
    {
        List<ArenaRegistrationData> list = new List<ArenaRegistrationData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Rows are ordered by id, which follows insertion order for the auto-increment
                // key, so the list comes back in registration order.
                string sql = "SELECT * FROM pet_arena_registration WHERE month=@m AND year=@y ORDER BY id";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // has_claimed_reward counts as true only when it is 1. If reading a
                            // row throws, the catch below keeps the rows already added, so the
                            // caller may receive a partial list.
                            list.Add(new ArenaRegistrationData
                            {
                                id = reader.GetInt32("id"),
                                month = reader.GetInt32("month"),
                                year = reader.GetInt32("year"),
                                ownerName = reader.GetString("owner_name"),
                                petUid = reader.GetString("pet_uid"),
                                petBaseId = reader.GetString("pet_base_id"),
                                petLevel = reader.GetInt32("pet_level"),
                                petStar = reader.GetInt32("pet_star"),
                                petHp = reader.GetInt32("pet_hp"),
                                petAtk = reader.GetInt32("pet_atk"),
                                petDef = reader.GetInt32("pet_def"),
                                petCrit = reader.GetFloat("pet_crit"),
                                petSkillCharge = reader.GetInt32("pet_skill_charge"),
                                totalWinsSnapshot = reader.GetInt32("total_wins_snapshot"),
                                totalMatchesSnapshot = reader.GetInt32("total_matches_snapshot"),
                                hasClaimedReward = reader.GetInt32("has_claimed_reward") == 1
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DB Arena] Lỗi lấy danh sách đăng ký: " + ex.Message);
            }
        }
        return list;
    }

    /// <summary>Lưu một trận đấu vào bảng pet_arena_matches.</summary>
    public void SaveArenaMatch(int month, int year, int round, int regId1, int regId2)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // New matches are inserted without result fields. UpdateArenaMatchResult fills
                // those in later, using the match id that GetArenaMatches returns.
                string sql = @"INSERT INTO pet_arena_matches (month, year, round_number, reg_id_1, reg_id_2)
                                 VALUES (@m, @y, @r, @id1, @id2)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    cmd.Parameters.AddWithValue("@r", round);
                    cmd.Parameters.AddWithValue("@id1", regId1);
                    cmd.Parameters.AddWithValue("@id2", regId2);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DB Arena] Lỗi lưu trận đấu: " + ex.Message);
            }
        }
    }

    /// <summary>Cập nhật kết quả trận đấu (thắng/thua/hòa).</summary>
    public void UpdateArenaMatchResult(int matchId, int winnerRegId, bool isDraw)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Marks the match as simulated. isDraw is stored as 1 or 0, and winnerRegId is
                // stored exactly as given, including in a draw.
                string sql = "UPDATE pet_arena_matches SET winner_reg_id=@w, is_draw=@d, simulated=1 WHERE id=@id";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@w", winnerRegId);
                    cmd.Parameters.AddWithValue("@d", isDraw ? 1 : 0);
                    cmd.Parameters.AddWithValue("@id", matchId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DB Arena] Lỗi cập nhật kết quả trận: " + ex.Message);
            }
        }
    }

    /// <summary>Lấy tất cả trận đấu của một tháng.</summary>
    public List<ArenaMatchData> GetArenaMatches(int month, int year, int round = -1)
    {
        List<ArenaMatchData> list = new List<ArenaMatchData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // A negative round, including the default -1, returns every round of the month
                // ordered by round and then id. For example, round 2 adds round_number=@r and
                // returns only round 2, ordered by id.
                string sql = round < 0
                    ? "SELECT * FROM pet_arena_matches WHERE month=@m AND year=@y ORDER BY round_number, id"
                    : "SELECT * FROM pet_arena_matches WHERE month=@m AND year=@y AND round_number=@r ORDER BY id";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    // @r is bound only when the chosen query text uses it.
                    if (round >= 0) cmd.Parameters.AddWithValue("@r", round);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // is_draw and simulated count as true only when their value is 1. As
                            // with registrations, an exception leaves the rows already read in the
                            // list.
                            list.Add(new ArenaMatchData
                            {
                                id = reader.GetInt32("id"),
                                month = reader.GetInt32("month"),
                                year = reader.GetInt32("year"),
                                roundNumber = reader.GetInt32("round_number"),
                                regId1 = reader.GetInt32("reg_id_1"),
                                regId2 = reader.GetInt32("reg_id_2"),
                                winnerRegId = reader.GetInt32("winner_reg_id"),
                                isDraw = reader.GetInt32("is_draw") == 1,
                                simulated = reader.GetInt32("simulated") == 1
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DB Arena] Lỗi lấy danh sách trận: " + ex.Message);
            }
        }
        return list;
    }

}
