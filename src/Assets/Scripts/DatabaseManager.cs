/*
 * Stores and reads, in MySQL, the pet arena standings, giftcode redemptions and yearly spring,
 * summer and autumn event progress for the DatabaseManager MonoBehaviour. Each database method
 * opens its own short-lived connection from the shared connectionString and runs parameterised
 * commands. On an exception it logs through Debug.LogError and returns a neutral value (empty
 * collection, 0, false or null) instead of throwing. The arena flow upserts running standings
 * during a month; FinalizeArenaRankings then writes final_rank, which GetPlayerArenaRank reads
 * back. The event tables keep a stored year next to each user's progress and treat rows from an
 * older year as empty.
 */
using UnityEngine;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

public partial class DatabaseManager : MonoBehaviour
{
    public void UpsertArenaStanding(int month, int year, int regId, string ownerName, string petBaseId, int points, int wins, int draws, int losses)
    {
        // The using block disposes the connection even when the catch below swallows the
        // exception, so no connection outlives the call.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Which row counts as a duplicate depends on the table's unique key. On a match
                // only points and the three result counts are replaced, so owner_name and
                // pet_base_id keep the values from the first insert. The values are absolute
                // totals rather than increments, so the caller must pass the full current tally.
                string query = @"INSERT INTO pet_arena_standings
                    (month, year, reg_id, owner_name, pet_base_id, points, wins, draws, losses)
                    VALUES (@m, @y, @rid, @owner, @base, @pts, @w, @d, @l)
                    ON DUPLICATE KEY UPDATE
                    points=@pts, wins=@w, draws=@d, losses=@l";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    cmd.Parameters.AddWithValue("@rid", regId);
                    cmd.Parameters.AddWithValue("@owner", ownerName);
                    cmd.Parameters.AddWithValue("@base", petBaseId);
                    cmd.Parameters.AddWithValue("@pts", points);
                    cmd.Parameters.AddWithValue("@w", wins);
                    cmd.Parameters.AddWithValue("@d", draws);
                    cmd.Parameters.AddWithValue("@l", losses);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[DB Arena] Lỗi cập nhật bảng điểm: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns every standing row for the month, best first: higher points, then more wins. Rows
    /// equal on both keys come back in whatever order the database picks.
    /// </summary>
    public List<ArenaStandingData> GetArenaStandings(int month, int year)
    {
        // The list is created outside the try, so a failure part-way through reading returns the
        // rows gathered so far instead of an empty list.
        List<ArenaStandingData> list = new List<ArenaStandingData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Uses the same ORDER BY as FinalizeArenaRankings, so the displayed order and the
                // final_rank values agree for rows that are not tied.
                string query = "SELECT * FROM pet_arena_standings WHERE month=@m AND year=@y ORDER BY points DESC, wins DESC";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new ArenaStandingData
                            {
                                id = r.GetInt32("id"), month = r.GetInt32("month"), year = r.GetInt32("year"),
                                regId = r.GetInt32("reg_id"), ownerName = r.GetString("owner_name"), petBaseId = r.GetString("pet_base_id"),
                                points = r.GetInt32("points"), wins = r.GetInt32("wins"), draws = r.GetInt32("draws"), losses = r.GetInt32("losses"), finalRank = r.GetInt32("final_rank")
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[DB Arena] Lỗi lấy bảng điểm: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Writes 1-based final_rank values in standings order. For example, rows with (points, wins)
    /// of (30, 5), (30, 7) and (20, 9) get ranks 2, 1 and 3. Rows tied on both keys still receive
    /// distinct consecutive ranks. Each update is a separate command outside any transaction, so if
    /// one throws, the ranks already written stay in place.
    /// </summary>
    public void FinalizeArenaRankings(int month, int year)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sel = "SELECT id FROM pet_arena_standings WHERE month=@m AND year=@y ORDER BY points DESC, wins DESC";
                List<int> ids = new List<int>();
                using (MySqlCommand cmd = new MySqlCommand(sel, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    // All ids are collected and the reader is disposed before any UPDATE runs,
                    // because a MySQL connection cannot execute another command while a data
                    // reader is still open on it.
                    using (MySqlDataReader r = cmd.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt32("id"));
                }
                for (int i = 0; i < ids.Count; i++)
                {
                    string up = "UPDATE pet_arena_standings SET final_rank=@rank WHERE id=@id";
                    using (MySqlCommand cmd = new MySqlCommand(up, conn))
                    {
                        // i + 1 turns the zero-based list position into a rank that starts at 1.
                        cmd.Parameters.AddWithValue("@rank", i + 1);
                        cmd.Parameters.AddWithValue("@id", ids[i]);
                        cmd.ExecuteNonQuery();
                    }
                }
                Debug.Log($"[DB Arena] Đã xếp hạng cuối cùng tháng {month}/{year}");
            }
            catch (Exception ex) { Debug.LogError("[DB Arena] Lỗi tổng kết hạng: " + ex.Message); }
        }
    }

    /// <summary>
    /// Writes to the registration table, not the standings table. Every registration row for that
    /// owner in that month and year is flagged; if none match, nothing changes and no error is
    /// logged.
    /// </summary>
    public void MarkArenaRewardClaimed(int month, int year, string ownerName)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "UPDATE pet_arena_registration SET has_claimed_reward=1 WHERE month=@m AND year=@y AND owner_name=@o";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    cmd.Parameters.AddWithValue("@o", ownerName);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[DB Arena] Lỗi đánh dấu nhận thưởng: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns the owner's final_rank, or 0 when no row exists or anything fails. If an owner has
    /// several rows for the month, LIMIT 1 without ORDER BY returns any one of them.
    /// </summary>
    public int GetPlayerArenaRank(int month, int year, string ownerName)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "SELECT final_rank FROM pet_arena_standings WHERE month=@m AND year=@y AND owner_name=@o LIMIT 1";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    cmd.Parameters.AddWithValue("@o", ownerName);
                    object res = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches. A NULL final_rank arrives as
                    // DBNull, which Convert.ToInt32 rejects, so that case ends in the catch and
                    // also yields 0.
                    return res != null ? Convert.ToInt32(res) : 0;
                }
            }
            catch (Exception ex) { Debug.LogError("[DB Arena] Lỗi lấy hạng người chơi: " + ex.Message); return 0; }
        }
    }

    /// <summary>
    /// A schedule counts as created as soon as a single match row exists for the month. A database
    /// error also returns false, so callers cannot tell a failure from a missing schedule.
    /// </summary>
    public bool IsArenaScheduleCreated(int month, int year)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "SELECT COUNT(*) FROM pet_arena_matches WHERE month=@m AND year=@y";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception ex) { Debug.LogError("[DB Arena] Lỗi kiểm tra lịch đấu: " + ex.Message); return false; }
        }
    }

    // ====================== GIFTCODE SYSTEM ======================

    /// <summary>
    /// Redeem a giftcode for a player.
    /// Returns true and fills the reward if successful, or false with an error message if not.
    /// </summary>
    public bool RedeemGiftcode(string username, string code, out GiftcodeReward reward, out string errorMsg)
    {
        // Both out parameters are assigned before any return, as C# requires. Once the code row
        // has been read, reward keeps its values even when a later check returns false.
        reward = new GiftcodeReward();
        errorMsg = "";

        // A null or empty username or code fails immediately, without opening a connection.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(code))
        {
            errorMsg = "Lỗi dữ liệu đầu vào.";
            return false;
        }

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();

                // 1. Check if giftcode exists
                string selectGcQuery = "SELECT * FROM giftcodes WHERE code = @code";
                // A max_uses of 0 means the code has no use limit (see the check in step 2).
                int maxUses = 0;
                int currentUses = 0;

                using (MySqlCommand cmd = new MySqlCommand(selectGcQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@code", code);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // Convert.ToInt32 throws on a NULL column value, which sends the call
                            // to the outer catch and its connection error message.
                            maxUses = Convert.ToInt32(r["max_uses"]);
                            currentUses = Convert.ToInt32(r["current_uses"]);
                            reward.coins = Convert.ToInt32(r["coins"]);
                            reward.diamonds = Convert.ToInt32(r["diamonds"]);
                            reward.xp = Convert.ToInt32(r["xp"]);
                            // A NULL message becomes an empty string rather than null.
                            reward.message = r["message"] != DBNull.Value ? r["message"].ToString() : "";
                        }
                        else
                        {
                            errorMsg = "Mã quà tặng không tồn tại hoặc sai chính tả.";
                            // Returning inside the reader's using still disposes the reader and
                            // the connection.
                            return false;
                        }
                    }
                }

                // 2. Check if code has reached max uses
                if (maxUses > 0 && currentUses >= maxUses)
                {
                    errorMsg = "Mã quà tặng này đã hết lượt sử dụng.";
                    return false;
                }

                // 3. Check if player already redeemed this code
                string checkUserGcQuery = "SELECT COUNT(*) FROM user_giftcodes WHERE username = @user AND code = @code";
                using (MySqlCommand cmd = new MySqlCommand(checkUserGcQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@code", code);
                    // Any existing row for this user and code counts as used, whatever the count.
                    int alreadyUsed = Convert.ToInt32(cmd.ExecuteScalar());
                    if (alreadyUsed > 0)
                    {
                        errorMsg = "Bạn đã sử dụng mã quà tặng này rồi.";
                        return false;
                    }
                }

                // 4. Execute the redeem operations in a transaction
                using (MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Insert into user_giftcodes
                        string insertUserGcQuery = "INSERT INTO user_giftcodes (username, code) VALUES (@user, @code)";
                        // Passing the transaction makes this insert part of it, so it is undone
                        // together with the counter update if either command fails.
                        using (MySqlCommand cmd = new MySqlCommand(insertUserGcQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@user", username);
                            cmd.Parameters.AddWithValue("@code", code);
                            cmd.ExecuteNonQuery();
                        }

                        // Increment current_uses
                        string updateGcQuery = "UPDATE giftcodes SET current_uses = current_uses + 1 WHERE code = @code";
                        using (MySqlCommand cmd = new MySqlCommand(updateGcQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@code", code);
                            cmd.ExecuteNonQuery();
                        }

                        // Commit makes the record row and the counter increment permanent
                        // together; until then neither is visible as done.
                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes whichever of the two commands already ran, so a failed
                        // redemption leaves neither the user record nor the incremented counter.
                        transaction.Rollback();
                        errorMsg = "Lỗi xử lý cơ sở dữ liệu khi nhận quà.";
                        Debug.LogError("[Giftcode] Lỗi transaction: " + ex.Message);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers a failed Open and any error in steps 1 to 3; all of them
                // report the same connection message to the player.
                errorMsg = "Không thể kết nối đến máy chủ cơ sở dữ liệu.";
                Debug.LogError("[Giftcode] Lỗi kết nối DB: " + ex.Message);
                return false;
            }
        }
    }

    // ====================== SPRING EVENT SYSTEM ======================

    /// <summary>
    /// Lấy điểm sự kiện mùa xuân của người chơi trong năm hiện tại.
    /// Tự động tạo bản ghi nếu chưa tồn tại.
    /// </summary>
    public int GetSpringEventPoints(string username, int currentYear)
    {
        // An empty username returns 0 without touching the database or creating a row.
        if (string.IsNullOrEmpty(username)) return 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "SELECT points, last_year_participated FROM spring_event_points WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        // A missing row falls through to the insert below; a found row always
                        // returns from inside this block.
                        if (r.Read())
                        {
                            int points = Convert.ToInt32(r["points"]);
                            // Convert.ToInt32 throws on NULL, so a NULL year or points value ends
                            // in the catch and returns 0.
                            int lastYear = Convert.ToInt32(r["last_year_participated"]);
                            // Reset điểm nếu là năm mới (exchange sự kiện mỗi năm)
                            if (currentYear > lastYear)
                            {
                                // Đóng reader trước khi cập nhật điểm
                                r.Close();
                                // UpdateSpringEventPoints opens its own connection, so the read
                                // side here only needs the reader closed before calling it.
                                UpdateSpringEventPoints(username, 0, currentYear);
                                return 0;
                            }
                            return points;
                        }
                    }
                }

                // Chưa có bản ghi → tạo mới
                string insertQuery = "INSERT INTO spring_event_points (username, points, last_year_participated) VALUES (@user, 0, @year)";
                using (MySqlCommand cmd = new MySqlCommand(insertQuery, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    cmd.ExecuteNonQuery();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Debug.LogError("[SpringEvent DB] Lỗi lấy điểm: " + ex.Message);
                return 0;
            }
        }
    }

    /// <summary>
    /// Cộng điểm sự kiện vào tài khoản người chơi.
    /// </summary>
    public void AddSpringEventPoints(string username, int addPoints, int currentYear)
    {
        // Reading first applies any new-year reset before the sum is written. For example, 40
        // stored points plus 15 added writes 55. Only the 15 added points go to the lifetime honor
        // total, not the new sum.
        int cur = GetSpringEventPoints(username, currentYear);
        UpdateSpringEventPoints(username, cur + addPoints, currentYear);
        AddLifetimeHonorPoints(username, addPoints);
    }

    /// <summary>
    /// Trừ điểm sự kiện khi trao đổi quà.
    /// </summary>
    public bool DeductSpringEventPoints(string username, int deductPoints, int currentYear)
    {
        // Chặn trừ điểm âm (sẽ làm tăng điểm vô tội vạ trên DB)
        if (deductPoints < 0)
        {
            Debug.LogError($"[SpringEvent DB] Từ chối trừ điểm ÂM ({deductPoints}) cho '{username}'.");
            return false;
        }

        // The read also performs the yearly reset, so stale points from an earlier year can never
        // be spent.
        int cur = GetSpringEventPoints(username, currentYear);
        // With 30 points, deducting 30 succeeds and leaves 0, while deducting 31 returns false and
        // writes nothing. Deducting 0 succeeds and rewrites the same value.
        if (cur >= deductPoints)
        {
            UpdateSpringEventPoints(username, cur - deductPoints, currentYear);
            return true; // Thành công
        }
        return false; // Thất bại (Không đủ điểm)
    }

    /// <summary>
    /// Only changes an existing row. With no row for the username the UPDATE matches nothing, and
    /// errors are logged without being reported to the caller.
    /// </summary>
    private void UpdateSpringEventPoints(string username, int points, int year)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "UPDATE spring_event_points SET points = @points, last_year_participated = @year WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@points", points);
                    cmd.Parameters.AddWithValue("@year", year);
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[SpringEvent DB] Lỗi cập nhật điểm: " + ex.Message);
            }
        }
    }

    // ====================== SUMMER EVENT SYSTEM ======================

    public void CreateSummerEventTable()
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Username is the primary key, so each player has a single row across all years.
                // The year column says which year food_list, food_count and reward_claimed belong
                // to.
                string query = "CREATE TABLE IF NOT EXISTS summer_event_foods (" +
                               "username VARCHAR(50) PRIMARY KEY, " +
                               "food_list TEXT, " +
                               "food_count INT DEFAULT 0, " +
                               "last_submit_time BIGINT DEFAULT 0, " +
                               "year INT DEFAULT 0, " +
                               "reward_claimed BOOLEAN DEFAULT FALSE" +
                               ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[SummerEvent DB] Lỗi tạo bảng: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Adds one food code to the player's list for the year. It returns false when the code is
    /// already in the list or on any error, and true after the row is written and one lifetime
    /// honor point is added.
    /// </summary>
    public bool SubmitSummerFood(string username, string foodCode, int currentYear, long timestamp)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "SELECT food_list, year FROM summer_event_foods WHERE username = @user";
                string currentFoods = "";
                bool userExists = false;

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            userExists = true;
                            int dbYear = r.GetInt32("year");
                            // A row from an older year is treated as an empty list, so the next
                            // write starts the new year fresh. A stored year equal to or newer
                            // than currentYear keeps its list.
                            if (dbYear < currentYear) currentFoods = ""; // Reset if year changed
                            else currentFoods = r.IsDBNull(r.GetOrdinal("food_list")) ? "" : r.GetString("food_list");
                        }
                    }
                }

                // Empty entries are dropped, so "F1,,F2" becomes [F1, F2], and an empty string
                // becomes an empty list.
                List<string> foodList = new List<string>(currentFoods.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries));
                // List.Contains compares strings exactly, so codes that differ only in letter case
                // count as different foods.
                if (foodList.Contains(foodCode)) return false; // Already submitted

                foodList.Add(foodCode);
                // For example, a stored "F1,F2" plus "F3" becomes "F1,F2,F3" with food_count 3, so
                // the count always matches the list length.
                string newFoodList = string.Join(",", foodList);
                int newFoodCount = foodList.Count;

                if (userExists)
                {
                    // MySQL applies single-table UPDATE assignments from left to right.
                    // reward_claimed is therefore evaluated while year still holds the old value,
                    // clearing the claim only when the row moves into a newer year. Placing year =
                    // @yr earlier would stop that reset from ever firing.
                    string up = "UPDATE summer_event_foods SET food_list = @flist, food_count = @count, last_submit_time = @time, reward_claimed = IF(year < @yr, FALSE, reward_claimed), year = @yr WHERE username = @user";
                    using (MySqlCommand cmd = new MySqlCommand(up, conn))
                    {
                        cmd.Parameters.AddWithValue("@flist", newFoodList);
                        cmd.Parameters.AddWithValue("@count", newFoodCount);
                        cmd.Parameters.AddWithValue("@time", timestamp);
                        cmd.Parameters.AddWithValue("@yr", currentYear);
                        cmd.Parameters.AddWithValue("@user", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // First submission for this username; reward_claimed starts FALSE for the new
                    // year.
                    string iq = "INSERT INTO summer_event_foods (username, food_list, food_count, last_submit_time, year, reward_claimed) VALUES (@user, @flist, @count, @time, @yr, FALSE)";
                    using (MySqlCommand cmd = new MySqlCommand(iq, conn))
                    {
                        cmd.Parameters.AddWithValue("@user", username);
                        cmd.Parameters.AddWithValue("@flist", newFoodList);
                        cmd.Parameters.AddWithValue("@count", newFoodCount);
                        cmd.Parameters.AddWithValue("@time", timestamp);
                        cmd.Parameters.AddWithValue("@yr", currentYear);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Each accepted submission adds exactly one lifetime honor point. Rejected
                // duplicates return earlier and add none.
                AddLifetimeHonorPoints(username, 1);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[SummerEvent DB] Lỗi nộp món ăn: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Ranks the year's players by food count. Among equal counts, the earlier last_submit_time
    /// ranks higher.
    /// </summary>
    public List<SummerTopData> GetSummerTop10(int currentYear)
    {
        List<SummerTopData> topList = new List<SummerTopData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The LEFT JOIN keeps event rows that have no matching account, with an empty
                // charName. The COLLATE clauses make both sides of the comparison use a single
                // collation, so it does not depend on each table's own setting.
                string query = "SELECT e.username, a.char_name, e.food_count, e.last_submit_time " +
                               "FROM summer_event_foods e " +
                               "LEFT JOIN accounts a ON e.username COLLATE utf8mb4_unicode_ci = a.username COLLATE utf8mb4_unicode_ci " +
                               "WHERE e.year = @yr " +
                               "ORDER BY e.food_count DESC, e.last_submit_time ASC LIMIT 10";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@yr", currentYear);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        // Rank comes from read order starting at 1, so players tied on both keys
                        // still get distinct ranks.
                        int rank = 1;
                        while (r.Read())
                        {
                            SummerTopData data = new SummerTopData
                            {
                                username = r.GetString("username"),
                                charName = r.IsDBNull(r.GetOrdinal("char_name")) ? "" : r.GetString("char_name"),
                                foodCount = r.GetInt32("food_count"),
                                lastSubmitTime = r.GetInt64("last_submit_time"),
                                rank = rank
                            };
                            topList.Add(data);
                            rank++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[SummerEvent DB] Lỗi lấy top 10: " + ex.Message);
            }
        }
        return topList;
    }

    /// <summary>
    /// Scans every row for the year in the same order as GetSummerTop10, counting until the
    /// username matches. A player in the third row gets rank 3, even when that is outside the top
    /// ten. Returns null when the player has no row for this year or on error; charName is never
    /// filled here.
    /// </summary>
    public SummerTopData GetUserSummerData(string username, int currentYear)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Get user rank by first ordering by foodCount DESC, time ASC
                string query = "SELECT username, food_count, last_submit_time, reward_claimed FROM summer_event_foods WHERE year = @yr ORDER BY food_count DESC, last_submit_time ASC";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@yr", currentYear);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        int rank = 1;
                        while (r.Read())
                        {
                            string u = r.GetString("username");
                            // This is an exact C# string comparison, which can be stricter than
                            // the database collation used when the rows were ordered.
                            if (u == username)
                            {
                                return new SummerTopData {
                                    username = u,
                                    foodCount = r.GetInt32("food_count"),
                                    lastSubmitTime = r.GetInt64("last_submit_time"),
                                    rank = rank,
                                    rewardClaimed = r.GetBoolean("reward_claimed")
                                };
                            }
                            rank++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[SummerEvent DB] Lỗi get user data: " + ex.Message);
            }
        }
        return null;
    }

    /// <summary>
    /// Flips the year's reward flag from false to true once. It returns false when there is no row
    /// for this user and year, when the reward was already claimed, or on error.
    /// </summary>
    public bool ClaimSummerReward(string username, int currentYear)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Verify the reward has not been claimed yet
                string query = "SELECT reward_claimed FROM summer_event_foods WHERE username = @user AND year = @yr";
                // Starting at true means only a value read back as false lets the claim proceed.
                bool claimed = true;
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@yr", currentYear);
                    object res = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches username and year, including
                    // a row still stamped with an older year.
                    if (res != null) claimed = Convert.ToBoolean(res);
                    else return false;
                }
                if (claimed) return false;

                string up = "UPDATE summer_event_foods SET reward_claimed = TRUE WHERE username = @user AND year = @yr";
                using (MySqlCommand cmd = new MySqlCommand(up, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@yr", currentYear);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[SummerEvent DB] Lỗi claim reward: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the food codes stored for currentYear, or an empty set. The stored year must equal
    /// currentYear exactly, unlike SubmitSummerFood, which also keeps a list whose year is newer.
    /// </summary>
    public HashSet<string> GetUserSubmittedFoods(string username, int currentYear)
    {
        HashSet<string> foodSet = new HashSet<string>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "SELECT food_list, year FROM summer_event_foods WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read() && r.GetInt32("year") == currentYear && !r.IsDBNull(r.GetOrdinal("food_list")))
                        {
                            string str = r.GetString("food_list");
                            // Duplicate codes in the stored string collapse into one entry in the
                            // set.
                            string[] arr = str.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var food in arr) foodSet.Add(food);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[SummerEvent DB] Lỗi get submitted foods: " + ex.Message);
            }
        }
        return foodSet;
    }

    // ====================== AUTUMN EVENT SYSTEM ======================

    public void CreateAutumnEventTable()
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // One row per username. last_year_participated decides whether the stored points
                // and reward_claimed still count for the current year.
                string query = "CREATE TABLE IF NOT EXISTS autumn_event_points (" +
                               "username VARCHAR(50) PRIMARY KEY, " +
                               "points INT DEFAULT 0, " +
                               "last_year_participated INT DEFAULT 0, " +
                               "reward_claimed BOOLEAN DEFAULT FALSE" +
                               ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
                using (MySqlCommand cmd = new MySqlCommand(query, conn)) cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Debug.LogError("[AutumnEvent DB] Lỗi tạo bảng: " + ex.Message); }
        }
    }

    /// <summary>
    /// Read-only. A row from an older year reports 0 without being rewritten, so the stored value
    /// is only replaced on the next AddAutumnEventPoints. A missing row or an error also gives 0.
    /// </summary>
    public int GetAutumnEventPoints(string username, int currentYear)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string q = "SELECT points, last_year_participated FROM autumn_event_points WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            int points = r.GetInt32("points");
                            int lastYear = r.GetInt32("last_year_participated");
                            if (lastYear < currentYear) return 0; // Reset for new year
                            return points;
                        }
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AutumnEvent DB] Lỗi đọc điểm: " + ex.Message);
                return 0;
            }
        }
    }

    public void AddAutumnEventPoints(string username, int addPoints, int currentYear)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Upsert
                string up = @"
                    INSERT INTO autumn_event_points (username, points, last_year_participated) 
                    VALUES (@user, @points, @year)
                    ON DUPLICATE KEY UPDATE 
                        points = IF(last_year_participated < @year, @points, points + @points),
                        reward_claimed = IF(last_year_participated < @year, FALSE, reward_claimed),
                        last_year_participated = @year
                ";
                using (MySqlCommand cmd = new MySqlCommand(up, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@points", addPoints);
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    cmd.ExecuteNonQuery();
                }
                // Runs only after the upsert succeeded; an exception from ExecuteNonQuery skips it
                // and goes straight to the catch.
                AddLifetimeHonorPoints(username, addPoints);
            }
            catch (Exception ex)
            {
                Debug.LogError("[AutumnEvent DB] Lỗi cộng điểm: " + ex.Message);
            }
        }
    }

    public List<AutumnTopData> GetAutumnTop10(int currentYear)
    {
        List<AutumnTopData> topList = new List<AutumnTopData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Only rows stamped with the current year and holding positive points are listed.
                // Rows with equal points come back in whatever order the database picks.
                string query = "SELECT e.username, a.char_name, e.points " +
                               "FROM autumn_event_points e " +
                               "LEFT JOIN accounts a ON e.username COLLATE utf8mb4_unicode_ci = a.username COLLATE utf8mb4_unicode_ci " +
                               "WHERE e.last_year_participated = @year AND e.points > 0 " +
                               "ORDER BY e.points DESC LIMIT 10";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        int rank = 1;
                        while (r.Read())
                        {
                            topList.Add(new AutumnTopData
                            {
                                rank = rank++,
                                username = r.GetString("username"),
                                charName = r.IsDBNull(r.GetOrdinal("char_name")) ? "" : r.GetString("char_name"),
                                points = r.GetInt32("points")
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[AutumnEvent DB] Lỗi lấy top 10: " + ex.Message); }
        }
        return topList;
    }
}
