/*
 * Reads and writes MySQL tables for several server features: football scorer totals, a
 * black-market trade log and wallet rankings, a beggar donation fund with its donors, prison
 * inmates with remaining hours, and a lottery with draws, tickets and shared state. Each public
 * method opens its own connection from connectionString and first calls an Ensure helper for that
 * feature's tables. It then runs parameterized commands. Some writes are handed to XepHangGhi as a
 * delegate, while the others run directly on the caller. Errors are caught and logged with
 * Debug.LogError, so readers return empty or partial lists, defaults or fallback values instead of
 * throwing. For the lottery, TryCreateDraw supplies the draw id that ApplyDrawResults needs, after
 * GetPendingTickets has supplied the tickets to settle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MySql.Data.MySqlClient;
using FishNet.Object;

public partial class DatabaseManager : MonoBehaviour
{
    // ==========================================
    // II. BẢNG VUA PHÁ LƯỚI (FOOTBALL)
    // ==========================================

    public void AddScorerGoal(int tourId, string username, string charName, int famId, int goals)
    {
        // The whole body is passed to XepHangGhi as a delegate, so the username and goals checks
        // run inside it rather than at call time. The caller gets nothing back, and a database
        // error is only logged.
        XepHangGhi(delegate
        {
            // An empty username or a goals value of zero or below writes nothing. For example,
            // goals = 0 returns before any connection is opened.
            if (string.IsNullOrEmpty(username) || goals <= 0) return;
            using (MySqlConnection c = new MySqlConnection(connectionString))
            {
                try
                {
                    c.Open();
                    EnsureFootballTables(c);
                    // When the insert collides with an existing key, goals accumulate instead of
                    // being replaced. A player with 3 goals who scores 2 more ends with 5, and
                    // char_name and fam_id are overwritten with the latest values.
                    using (MySqlCommand cmd = new MySqlCommand(
                        "INSERT INTO fb_scorers (tour_id, username, char_name, fam_id, goals)\n" +
                        "                                 VALUES (@t, @u, @c, @f, @g)\n" +
                        "                                 ON DUPLICATE KEY UPDATE goals = goals + @g, char_name=@c, fam_id=@f;", c))
                    {
                        cmd.Parameters.AddWithValue("@t", tourId);
                        cmd.Parameters.AddWithValue("@u", username);
                        // A null character name is stored as an empty string so the parameter
                        // always carries a value.
                        cmd.Parameters.AddWithValue("@c", charName ?? "");
                        cmd.Parameters.AddWithValue("@f", famId);
                        cmd.Parameters.AddWithValue("@g", goals);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Football DB] AddScorerGoal: " + ex.Message); }
            }
        });
    }

    /// <summary>
    /// Returns every scorer row for one tournament, highest goals first. If an error happens
    /// mid-read, the rows read so far are still returned, so an empty list can mean no scorers or a
    /// failure.
    /// </summary>
    public List<FbScorer> LoadScorers(int tourId)
    {
        List<FbScorer> list = new List<FbScorer>();
        using (MySqlConnection connection = new MySqlConnection(connectionString))
        {
            try
            {
                connection.Open();
                EnsureFootballTables(connection);
                // Columns are read back by name below, so the order of columns returned by SELECT
                // * does not matter. Ties in goals have no defined order.
                string query = "SELECT * FROM fb_scorers WHERE tour_id=@t ORDER BY goals DESC;";
                using (MySqlCommand cmd = new MySqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@t", tourId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new FbScorer
                            {
                                tourId   = Convert.ToInt32(reader["tour_id"]),
                                username = reader["username"].ToString(),
                                charName = reader["char_name"].ToString(),
                                famId    = Convert.ToInt32(reader["fam_id"]),
                                goals    = Convert.ToInt32(reader["goals"])
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[Football DB] LoadScorers: " + ex.Message); }
        }
        return list;
    }

    // ==========================================
    // III. CHỢ ĐEN (BLACK MARKET)
    // ==========================================

    public void LogTrade(string username, string charName, int tokenId, int kind, long amount, long price)
    {
        // Runs directly on the caller rather than through XepHangGhi. Each call inserts one trade
        // row and then trims old rows with a second, separate command.
        using (MySqlConnection connection = new MySqlConnection(connectionString))
        {
            try
            {
                connection.Open();
                EnsureMarketTables(connection);
                string query = @"INSERT INTO blackmarket_trades
                             (username, char_name, token_id, kind, amount, price, trade_time)
                             VALUES (@u, @n, @t, @k, @a, @p, @tm);";
                using (MySqlCommand cmd = new MySqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@n", charName ?? "");
                    cmd.Parameters.AddWithValue("@t", tokenId);
                    cmd.Parameters.AddWithValue("@k", kind);
                    cmd.Parameters.AddWithValue("@a", amount);
                    cmd.Parameters.AddWithValue("@p", price);
                    // trade_time is stored as UTC Unix seconds.
                    cmd.Parameters.AddWithValue("@tm", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    cmd.ExecuteNonQuery();
                }
                // Dọn bản ghi giao dịch cũ (giữ ~500 dòng mới nhất)
                string cleanup = @"DELETE FROM blackmarket_trades WHERE id < (SELECT mx FROM (SELECT MAX(id)-500 AS mx FROM blackmarket_trades) t);";
                using (MySqlCommand cmd2 = new MySqlCommand(cleanup, connection))
                {
                    cmd2.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[Market DB] LogTrade: " + ex.Message); }
        }
    }

    public List<MarketHolder> GetTopHolders(int tokenColumn, int limit)
    {
        List<MarketHolder> list = new List<MarketHolder>();
        // The column name is spliced into the SQL text, but it can only be one of three fixed
        // strings. Any tokenColumn other than 0 or 1 maps to tok2, while the results still carry
        // the raw tokenColumn as tokenId.
        string col = tokenColumn == 0 ? "tok0" : (tokenColumn == 1 ? "tok1" : "tok2");
        using (MySqlConnection connection = new MySqlConnection(connectionString))
        {
            try
            {
                connection.Open();
                EnsureMarketTables(connection);
                string query = "SELECT username, char_name, " + col + @" AS amt
                              FROM blackmarket_wallets
                              WHERE " + col + @" > 0
                              ORDER BY " + col + @" DESC
                              LIMIT @lim;";
                using (MySqlCommand cmd = new MySqlCommand(query, connection))
                {
                    // The limit is clamped to at least 1, so 0 or -5 both fetch a single row.
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Ranks are 1-based and follow the DESC order, so the largest holder is
                        // rank 1.
                        int rank = 1;
                        while (reader.Read())
                        {
                            // The display name prefers char_name and falls back to username when
                            // char_name is NULL or empty.
                            string cname = reader.IsDBNull(reader.GetOrdinal("char_name")) ? "" : reader.GetString("char_name");
                            list.Add(new MarketHolder
                            {
                                rank = rank++,
                                tokenId = tokenColumn,
                                name = string.IsNullOrEmpty(cname) ? reader.GetString("username") : cname,
                                amount = Convert.ToInt64(reader["amt"])
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[Market DB] GetTopHolders: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Returns the newest trades first by descending id, with names resolved the same way as in
    /// GetTopHolders.
    /// </summary>
    public List<MarketTrade> GetRecentTrades(int limit)
    {
        List<MarketTrade> list = new List<MarketTrade>();
        using (MySqlConnection connection = new MySqlConnection(connectionString))
        {
            try
            {
                connection.Open();
                EnsureMarketTables(connection);
                string query = @"SELECT char_name, username, token_id, kind, amount, price
                             FROM blackmarket_trades
                             ORDER BY id DESC
                             LIMIT @lim;";
                using (MySqlCommand cmd = new MySqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string cname = reader.IsDBNull(reader.GetOrdinal("char_name")) ? "" : reader.GetString("char_name");
                            list.Add(new MarketTrade
                            {
                                name = string.IsNullOrEmpty(cname) ? reader.GetString("username") : cname,
                                tokenId = reader.GetInt32("token_id"),
                                kind = reader.GetByte("kind"),
                                amount = Convert.ToInt64(reader["amount"]),
                                price = Convert.ToInt64(reader["price"])
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[Market DB] GetRecentTrades: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Both CREATE statements go in one command. The flag is set only after they succeed, so a
    /// failure leaves it false and the next call tries again.
    /// </summary>
    private void EnsureBeggarTables(MySqlConnection conn)
    {
        if (xong_EnsureBeggarTables) return;
        string q = @"
            CREATE TABLE IF NOT EXISTS beggar_fund (
                id     INT    PRIMARY KEY,
                amount BIGINT NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS beggar_donors (
                username      VARCHAR(50) PRIMARY KEY,
                char_name     VARCHAR(50) NOT NULL DEFAULT '',
                total_donated BIGINT NOT NULL DEFAULT 0,
                updated_time  BIGINT NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (var cmd = new MySqlCommand(q, conn)) cmd.ExecuteNonQuery();
        xong_EnsureBeggarTables = true;
    }

    /// <summary>
    /// The fund lives in the single row with id 1. INSERT IGNORE seeds it with 0 when absent, so
    /// the SELECT always has a row to read. An error returns 0, which looks the same as an empty
    /// fund.
    /// </summary>
    public long GetBeggarFund()
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureBeggarTables(conn);
                using (var ins = new MySqlCommand(
                    "INSERT IGNORE INTO beggar_fund (id, amount) VALUES (1, 0);", conn))
                    ins.ExecuteNonQuery();

                using (var sel = new MySqlCommand(
                    "SELECT amount FROM beggar_fund WHERE id = 1;", conn))
                {
                    object val = sel.ExecuteScalar();
                    return val == null ? 0L : Convert.ToInt64(val);
                }
            }
            catch (Exception ex) { Debug.LogError("[Beggar DB] GetFund: " + ex.Message); return 0L; }
        }
    }

    public void SetBeggarFund(long amount)
    {
        // Overwrites the stored amount instead of adding to it, and runs through XepHangGhi with
        // errors only logged.
        XepHangGhi(delegate
        {
            using (var c = new MySqlConnection(connectionString))
            {
                try
                {
                    c.Open();
                    EnsureBeggarTables(c);
                    using (var cmd = new MySqlCommand(
                        "INSERT INTO beggar_fund (id, amount) VALUES (1, @a) ON DUPLICATE KEY UPDATE amount=@a;", c))
                    { cmd.Parameters.AddWithValue("@a", amount); cmd.ExecuteNonQuery(); }
                }
                catch (Exception ex) { Debug.LogError("[Beggar DB] SetFund: " + ex.Message); }
            }
        });
    }

    /// <summary>
    /// Runs directly and returns the donor's running total after this donation. A donor at 100 who
    /// gives 50 returns 150. char_name and updated_time are refreshed on every donation.
    /// </summary>
    public long AddBeggarDonation(string username, string charName, long amount)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureBeggarTables(conn);

                string q = @"
                    INSERT INTO beggar_donors (username, char_name, total_donated, updated_time)
                    VALUES (@u, @c, @a, @t)
                    ON DUPLICATE KEY UPDATE total_donated = total_donated + @a,
                                            char_name = @c, updated_time = @t;
                ";
                using (var cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@c", charName ?? "");
                    cmd.Parameters.AddWithValue("@a", amount);
                    cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    cmd.ExecuteNonQuery();
                }

                // Trả về tổng sau khi cộng
                using (var sel = new MySqlCommand(
                    "SELECT total_donated FROM beggar_donors WHERE username=@u;", conn))
                {
                    sel.Parameters.AddWithValue("@u", username);
                    object val = sel.ExecuteScalar();
                    // If no row is read back, the method falls back to this donation's amount. It
                    // also returns that amount on any exception, the same value a first-time donor
                    // would get.
                    return val == null ? amount : Convert.ToInt64(val);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[Beggar DB] AddDonation: " + ex.Message);
                return amount;
            }
        }
    }

    public long GetTopDonationTotal()
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureBeggarTables(conn);
                using (var cmd = new MySqlCommand(
                    "SELECT MAX(total_donated) FROM beggar_donors;", conn))
                {
                    object val = cmd.ExecuteScalar();
                    // MAX over an empty table yields SQL NULL, which arrives as DBNull.Value
                    // rather than null, hence both checks mapping to 0.
                    return (val == null || val == DBNull.Value) ? 0L : Convert.ToInt64(val);
                }
            }
            catch (Exception ex) { Debug.LogError("[Beggar DB] GetTop: " + ex.Message); return 0L; }
        }
    }

    public List<BeggarDonorData> GetBeggarLeaderboard(int limit)
    {
        List<BeggarDonorData> list = new List<BeggarDonorData>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureBeggarTables(conn);

                // Donors with a total of zero or less are left out. Equal totals rank the earlier
                // updated_time first, so of two donors at 500, the one who reached it sooner ranks
                // higher.
                string q = @"
                    SELECT username, char_name, total_donated
                    FROM beggar_donors
                    WHERE total_donated > 0
                    ORDER BY total_donated DESC, updated_time ASC
                    LIMIT @lim;
                ";
                using (var cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Rank is assigned in read order starting at 1, matching the ORDER BY.
                        int rank = 1;
                        while (reader.Read())
                            list.Add(new BeggarDonorData
                            {
                                rank = rank++,
                                username = reader.GetString("username"),
                                // char_name có thể NULL nếu chưa từng cập nhật → trả về chuỗi rỗng tại đây
                                charName = reader.IsDBNull(reader.GetOrdinal("char_name")) ? "" : reader.GetString("char_name"),
                                totalDonated = Convert.ToInt64(reader["total_donated"])
                            });
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[Beggar DB] Leaderboard: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// Uses the same once-per-instance flag pattern as EnsureBeggarTables, with the flag set only
    /// after the CREATE succeeds.
    /// </summary>
    private void EnsurePrisonTable(MySqlConnection conn)
    {
        if (xong_EnsurePrisonTable) return;

        string q = @"
            CREATE TABLE IF NOT EXISTS prison_inmates (
                username    VARCHAR(50) PRIMARY KEY,
                hours_left  INT    NOT NULL DEFAULT 0,
                jailed_time BIGINT NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (var cmd = new MySqlCommand(q, conn)) cmd.ExecuteNonQuery();
        xong_EnsurePrisonTable = true;
    }

    /// <summary>
    /// Builds a username-to-hours map of inmates with hours left above zero. Rows at zero or below
    /// are skipped, and an error returns whatever was read before it.
    /// </summary>
    public Dictionary<string, int> LoadAllInmates()
    {
        Dictionary<string, int> dict = new Dictionary<string, int>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsurePrisonTable(conn);
                using (var cmd = new MySqlCommand(
                    "SELECT username, hours_left FROM prison_inmates WHERE hours_left > 0;", conn))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        dict[reader.GetString("username")] = reader.GetInt32("hours_left");
            }
            catch (Exception ex) { Debug.LogError("[Prison DB] LoadAllInmates error: " + ex.Message); }
        }
        return dict;
    }

    public void SaveInmate(string username, int hoursLeft)
    {
        // Runs through XepHangGhi. An empty username is rejected inside the delegate, so nothing
        // is written.
        XepHangGhi(delegate
        {
            if (string.IsNullOrEmpty(username)) return;
            using (var c = new MySqlConnection(connectionString))
            {
                try
                {
                    c.Open();
                    EnsurePrisonTable(c);
                    // On an existing row only hours_left changes. jailed_time keeps the value from
                    // the first insert, so re-saving does not reset it.
                    string q = @"
                        INSERT INTO prison_inmates (username, hours_left, jailed_time)
                        VALUES (@u, @h, @t)
                        ON DUPLICATE KEY UPDATE hours_left = @h;
                    ";
                    using (var cmd = new MySqlCommand(q, c))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.Parameters.AddWithValue("@h", hoursLeft);
                        cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Prison DB] SaveInmate error: " + ex.Message); }
            }
        });
    }

    public void RemoveInmate(string username)
    {
        // Runs directly on the caller. Deleting a username with no row simply affects nothing.
        if (string.IsNullOrEmpty(username)) return;
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsurePrisonTable(conn);
                using (var cmd = new MySqlCommand(
                    "DELETE FROM prison_inmates WHERE username = @u;", conn))
                { cmd.Parameters.AddWithValue("@u", username); cmd.ExecuteNonQuery(); }
            }
            catch (Exception ex) { Debug.LogError("[Prison DB] RemoveInmate error: " + ex.Message); }
        }
    }

    private void EnsureLotteryTables(MySqlConnection conn)
    {
        if (xong_EnsureLotteryTables) return;
        // The unique key on draw_abs_day lets TryCreateDraw detect a day that was already drawn.
        // prize_tier defaults to -1, marking a ticket as not yet settled, which GetPendingTickets
        // and ApplyDrawResults filter on. lottery_state holds one row with id 1.
        string q = @"
            CREATE TABLE IF NOT EXISTS lottery_draws (
                draw_id        INT AUTO_INCREMENT PRIMARY KEY,
                draw_abs_day   INT         NOT NULL,
                game_year      INT         NOT NULL DEFAULT 0,
                game_month     INT         NOT NULL DEFAULT 0,
                game_day       INT         NOT NULL DEFAULT 0,
                winning_number VARCHAR(8)  NOT NULL DEFAULT '',
                jackpot_amount BIGINT      NOT NULL DEFAULT 0,
                jackpot_won    TINYINT(1)  NOT NULL DEFAULT 0,
                total_tickets  INT         NOT NULL DEFAULT 0,
                total_payout   BIGINT      NOT NULL DEFAULT 0,
                draw_unix_time BIGINT      NOT NULL DEFAULT 0,
                UNIQUE KEY uq_draw_day (draw_abs_day)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS lottery_tickets (
                ticket_id      INT AUTO_INCREMENT PRIMARY KEY,
                username       VARCHAR(50) NOT NULL,
                char_name      VARCHAR(50) NOT NULL DEFAULT '',
                target_abs_day INT         NOT NULL,
                draw_id        INT         NOT NULL DEFAULT 0,
                ticket_number  VARCHAR(8)  NOT NULL,
                buy_unix_time  BIGINT      NOT NULL DEFAULT 0,
                prize_tier     INT         NOT NULL DEFAULT -1,
                prize_amount   BIGINT      NOT NULL DEFAULT 0,
                claimed        TINYINT(1)  NOT NULL DEFAULT 0,
                INDEX idx_pending (target_abs_day, prize_tier),
                INDEX idx_user (username, claimed)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS lottery_state (
                id                INT    PRIMARY KEY,
                jackpot_pool      BIGINT NOT NULL DEFAULT 0,
                last_draw_abs_day INT    NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (var cmd = new MySqlCommand(q, conn)) cmd.ExecuteNonQuery();
        xong_EnsureLotteryTables = true;
    }

    public LotteryStateData GetLotteryState(long jackpotFloor)
    {
        // These defaults are returned unchanged if the connection or read fails.
        LotteryStateData data = new LotteryStateData { jackpotPool = jackpotFloor, lastDrawAbsDay = 0 };
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                // On first use, the state row is seeded with jackpotFloor as the pool. An existing
                // row is not raised to the floor: a stored pool of 10 with a floor of 1000 still
                // returns 10.
                using (var ins = new MySqlCommand(
                    "INSERT IGNORE INTO lottery_state (id, jackpot_pool, last_draw_abs_day) VALUES (1, @floor, 0);", conn))
                { ins.Parameters.AddWithValue("@floor", jackpotFloor); ins.ExecuteNonQuery(); }

                using (var sel = new MySqlCommand(
                    "SELECT jackpot_pool, last_draw_abs_day FROM lottery_state WHERE id = 1;", conn))
                using (var reader = sel.ExecuteReader())
                    if (reader.Read())
                    {
                        data.jackpotPool   = Convert.ToInt64(reader["jackpot_pool"]);
                        data.lastDrawAbsDay = Convert.ToInt32(reader["last_draw_abs_day"]);
                    }
            }
            catch (Exception ex) { Debug.LogError("[Lottery DB] GetLotteryState error: " + ex.Message); }
        }
        return data;
    }

    public void SaveLotteryState(long jackpotPool, int lastDrawAbsDay)
    {
        // Overwrites the pool and last draw day in row 1 through XepHangGhi, without comparing
        // them to the stored values.
        XepHangGhi(delegate
        {
            using (var c = new MySqlConnection(connectionString))
            {
                try
                {
                    c.Open();
                    EnsureLotteryTables(c);
                    string q = @"
                        INSERT INTO lottery_state (id, jackpot_pool, last_draw_abs_day)
                        VALUES (1, @pool, @day)
                        ON DUPLICATE KEY UPDATE jackpot_pool = @pool, last_draw_abs_day = @day;
                    ";
                    using (var cmd = new MySqlCommand(q, c))
                    {
                        cmd.Parameters.AddWithValue("@pool", jackpotPool);
                        cmd.Parameters.AddWithValue("@day", lastDrawAbsDay);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Lottery DB] SaveLotteryState error: " + ex.Message); }
            }
        });
    }

    public int TryCreateDraw(int drawAbsDay, int gameYear, int gameMonth, int gameDay,
                             string winningNumber, long jackpotAmount)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                string q = @"
                    INSERT IGNORE INTO lottery_draws
                        (draw_abs_day, game_year, game_month, game_day,
                         winning_number, jackpot_amount, draw_unix_time)
                    VALUES (@abs, @y, @m, @d, @num, @jack, @now);
                ";
                using (var cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@abs", drawAbsDay);
                    cmd.Parameters.AddWithValue("@y", gameYear);
                    cmd.Parameters.AddWithValue("@m", gameMonth);
                    cmd.Parameters.AddWithValue("@d", gameDay);
                    cmd.Parameters.AddWithValue("@num", winningNumber);
                    cmd.Parameters.AddWithValue("@jack", jackpotAmount);
                    cmd.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    // With INSERT IGNORE, a duplicate draw_abs_day inserts nothing, and
                    // ExecuteNonQuery reports 0 affected rows. That is how a repeated call for the
                    // same day is detected and answered with 0.
                    int inserted = cmd.ExecuteNonQuery();
                    if (inserted <= 0)
                    {
                        Debug.LogWarning($"[Lottery DB] Ngay {drawAbsDay} da quay roi, bo qua lan goi nay.");
                        return 0;
                    }
                    // Returns the new draw_id, narrowing LastInsertedId from long to int. Callers
                    // treat 0 as "no draw created", whether from a duplicate day or an error.
                    return (int)cmd.LastInsertedId;
                }
            }
            catch (Exception ex) { Debug.LogError("[Lottery DB] TryCreateDraw error: " + ex.Message); return 0; }
        }
    }

    public List<LotteryTicketRecord> GetPendingTickets(int uptoAbsDay)
    {
        List<LotteryTicketRecord> list = new List<LotteryTicketRecord>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                // Selects unsettled tickets whose target day is on or before uptoAbsDay, so
                // tickets left from earlier missed days are included. They come oldest first.
                string q = @"
                    SELECT ticket_id, username, char_name, ticket_number, target_abs_day
                    FROM lottery_tickets
                    WHERE prize_tier < 0 AND target_abs_day <= @day
                    ORDER BY ticket_id ASC;
                ";
                using (var cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@day", uptoAbsDay);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            list.Add(new LotteryTicketRecord
                            {
                                ticketId      = reader.GetInt32("ticket_id"),
                                username      = reader.GetString("username"),
                                charName      = reader.IsDBNull(reader.GetOrdinal("char_name")) ? "" : reader.GetString("char_name"),
                                ticketNumber  = reader.GetString("ticket_number"),
                                targetAbsDay  = reader.GetInt32("target_abs_day"),
                                prizeTier     = -1,
                                prizeAmount   = 0,
                                claimed       = false
                            });
                }
            }
            catch (Exception ex) { Debug.LogError("[Lottery DB] GetPendingTickets error: " + ex.Message); }
        }
        return list;
    }

    public void ApplyDrawResults(int drawId, List<LotteryTicketRecord> results,
                                 int totalTickets, long totalPayout, bool jackpotWon)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                // All ticket updates and the draw totals share one transaction. If any command
                // throws, Commit is never reached and disposing the transaction rolls everything
                // back, leaving the tickets pending.
                using (var tx = conn.BeginTransaction())
                {
                    // The prize_tier < 0 guard means a ticket already settled is not overwritten
                    // if the same results are applied twice.
                    string upd = @"
                        UPDATE lottery_tickets
                        SET draw_id = @draw, prize_tier = @tier, prize_amount = @amount
                        WHERE ticket_id = @id AND prize_tier < 0;
                    ";
                    // A fresh command is built for each ticket, bound to the same transaction. An
                    // empty list just updates the draw totals.
                    foreach (var r in results)
                        using (var cmd = new MySqlCommand(upd, conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@draw", drawId);
                            cmd.Parameters.AddWithValue("@tier", r.prizeTier);
                            cmd.Parameters.AddWithValue("@amount", r.prizeAmount);
                            cmd.Parameters.AddWithValue("@id", r.ticketId);
                            cmd.ExecuteNonQuery();
                        }

                    using (var updDraw = new MySqlCommand(@"
                        UPDATE lottery_draws
                        SET total_tickets = @cnt, total_payout = @pay, jackpot_won = @won
                        WHERE draw_id = @draw;
                    ", conn, tx))
                    {
                        updDraw.Parameters.AddWithValue("@cnt", totalTickets);
                        updDraw.Parameters.AddWithValue("@pay", totalPayout);
                        updDraw.Parameters.AddWithValue("@won", jackpotWon ? 1 : 0);
                        updDraw.Parameters.AddWithValue("@draw", drawId);
                        updDraw.ExecuteNonQuery();
                    }
                    // Only after this commit do the ticket prizes and draw totals become visible
                    // together.
                    tx.Commit();
                }
            }
            catch (Exception ex) { Debug.LogError("[Lottery DB] ApplyDrawResults error: " + ex.Message); }
        }
    }
}
