/*
 * Stores several server features in MySQL: the yearly honor leaderboard and its reward claims,
 * player bug reports with admin replies, trap fields that players post with an escrow for others
 * to claim, and black-market token state. Every public method opens its own connection from
 * connectionString and runs parameterized SQL. Each one catches exceptions, logs them and returns
 * an empty list, false, 0, null or a large count instead of throwing. The trap, honor and market
 * methods first call an Ensure method that creates their tables and sets an xong_ flag, while the
 * bug-report methods rely on CreateBugReportTable having run.
 */
using UnityEngine;
using UnityEngine.UI;
using MySql.Data.MySqlClient;
using FishNet;
using FishNet.Object;
using System.Collections.Generic;
using FishNet.Connection;
using System;
using System.Linq;

public partial class DatabaseManager : MonoBehaviour
{
    /// <summary>
    /// Both CREATE statements go out in one command text and use IF NOT EXISTS, so running this
    /// against a database that already has the tables leaves their data untouched.
    /// </summary>
    private void EnsureHonorTables(MySqlConnection conn)
    {
        if (xong_EnsureHonorTables) return;
        string sql = @"
            CREATE TABLE IF NOT EXISTS lifetime_honor_points (
                username     VARCHAR(50) PRIMARY KEY,
                total_points INT DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS yearly_event_rewards (
                username       VARCHAR(50) NOT NULL,
                year           INT         NOT NULL,
                reward_claimed TINYINT(1)  NOT NULL DEFAULT 0,
                claimed_at     TIMESTAMP   DEFAULT CURRENT_TIMESTAMP,
                PRIMARY KEY (username, year)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (var cmd = new MySqlCommand(sql, conn))
        {
            cmd.ExecuteNonQuery();
        }
        // The flag is set only after the command succeeds; if creation throws, the exception
        // reaches the caller's catch and the next call tries again.
        xong_EnsureHonorTables = true;
    }
    public List<YearlyTopData> GetYearlyTop10(int targetYear)
    {
        var result = new List<YearlyTopData>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // EnsureHonorTables runs on the freshly opened connection before the query, so the
                // tables exist on first use.
                EnsureHonorTables(conn);
                // Points come from lifetime_honor_points.total_points with no year filter;
                // targetYear only picks which yearly_event_rewards row is joined, so a player with
                // no row for that year reads as unclaimed. Both sides of the accounts join are
                // forced to utf8mb4_unicode_ci so usernames compare under one collation, and a
                // player with no account row gets a NULL char_name.
                string sql = @"
                    SELECT t.username, a.char_name, t.total_points as yearly_points,
                           COALESCE(r.reward_claimed, 0) as is_claimed
                    FROM lifetime_honor_points t
                    LEFT JOIN accounts a ON t.username COLLATE utf8mb4_unicode_ci = a.username COLLATE utf8mb4_unicode_ci
                    LEFT JOIN yearly_event_rewards r ON t.username = r.username AND r.year = @year
                    WHERE t.total_points > 0
                    ORDER BY yearly_points DESC, t.username ASC
                    LIMIT 10
                ";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@year", targetYear);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Rank is the row position, not a shared rank: with points 50, 50 and 40
                        // the two tied players get ranks 1 and 2 in username order and the third
                        // gets 3.
                        int rank = 1;
                        while (reader.Read())
                        {
                            // A NULL char_name from the left join becomes an empty string.
                            result.Add(new YearlyTopData
                            {
                                rank = rank++,
                                username = reader.GetString("username"),
                                charName = reader.IsDBNull(reader.GetOrdinal("char_name"))
                                               ? "" : reader.GetString("char_name"),
                                totalPoints = Convert.ToInt32(reader["yearly_points"]),
                                rewardClaimed = Convert.ToBoolean(reader["is_claimed"])
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[YearlyHonor] GetYearlyTop10 error: " + ex.Message); }
        }
        // If reading fails partway, the rows already added are still returned, so a short or empty
        // list does not by itself mean there are fewer players.
        return result;
    }
    public bool ClaimYearlyReward(string username, int year)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureHonorTables(conn);
                
                // The composite key (username, year) makes a repeat claim update the existing row
                // instead of adding one, so a player holds at most one claim row per year.
                string sql = @"
                    INSERT INTO yearly_event_rewards (username, year, reward_claimed)
                    VALUES (@user, @year, 1)
                    ON DUPLICATE KEY UPDATE reward_claimed = 1;
                ";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@year", year);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[YearlyHonor DB] ClaimYearlyReward error: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Unlike the other tables here, bug_reports is not created through an Ensure method with a
    /// flag; the bug-report methods below assume this has already run, and a failure here is only
    /// logged.
    /// </summary>
    public void CreateBugReportTable()
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                const string sql = @"
                    CREATE TABLE IF NOT EXISTS `bug_reports` (
                        `id`           INT AUTO_INCREMENT PRIMARY KEY,
                        `username`     VARCHAR(100) NOT NULL COMMENT 'Ten dang nhap',
                        `char_name`    VARCHAR(100) NOT NULL COMMENT 'Ten nhan vat',
                        `title`        VARCHAR(255) NOT NULL COMMENT 'Tieu de bao loi',
                        `content`      TEXT NOT NULL COMMENT 'Noi dung mo ta loi',
                        `status`       TINYINT DEFAULT 0 COMMENT '0=Cho xu ly, 1=Da tra loi',
                        `admin_reply`  TEXT DEFAULT NULL COMMENT 'Phan hoi cua admin',
                        `created_at`   DATETIME DEFAULT CURRENT_TIMESTAMP,
                        `replied_at`   DATETIME DEFAULT NULL
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
                ";
                using (var cmd = new MySqlCommand(sql, conn)) { cmd.ExecuteNonQuery(); }
                Debug.Log("[BugReport DB] Bảng bug_reports đã sẵn sàng.");
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] Lỗi tạo bảng: " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Counts the user's reports that are still at status 0.
    /// </summary>
    public int CountPendingBugReports(string username)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM bug_reports WHERE username=@u AND status=0", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    return System.Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] CountPending error: " + ex.Message);
                // On error it returns 999 rather than 0, so a caller comparing the count against a
                // small limit sees a value above it.
                return 999;
            }
        }
    }
    /// <summary>
    /// Status, created_at and the reply columns take their table defaults, so a new report starts
    /// at status 0 with no reply.
    /// </summary>
    public bool SubmitBugReport(string username, string charName, string title, string content)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                const string sql = "INSERT INTO bug_reports (username, char_name, title, content) VALUES (@u, @c, @t, @n)";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@c", charName);
                    cmd.Parameters.AddWithValue("@t", title);
                    cmd.Parameters.AddWithValue("@n", content);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] Submit error: " + ex.Message);
                return false;
            }
        }
    }
    /// <summary>
    /// Returns at most the user's 20 newest reports, ordered newest first by id.
    /// </summary>
    public List<BugReportData> GetMyBugReports(string username)
    {
        var list = new List<BugReportData>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Dates are formatted in SQL as day/month/year hour:minute text; replied_at stays
                // NULL until ReplyBugReport runs, and a NULL reads back as an empty repliedAt.
                const string sql = @"SELECT id, title, content, status, admin_reply, 
                             DATE_FORMAT(created_at,'%d/%m/%Y %H:%i') as created_fmt,
                             DATE_FORMAT(replied_at,'%d/%m/%Y %H:%i') as replied_fmt
                             FROM bug_reports WHERE username=@u ORDER BY id DESC LIMIT 20";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new BugReportData
                            {
                                id = r.GetInt32("id"),
                                title = r.GetString("title"),
                                content = r.GetString("content"),
                                status = r.GetByte("status"),
                                adminReply = r.IsDBNull(r.GetOrdinal("admin_reply")) ? "" : r.GetString("admin_reply"),
                                createdAt = r.IsDBNull(r.GetOrdinal("created_fmt")) ? "" : r.GetString("created_fmt"),
                                repliedAt = r.IsDBNull(r.GetOrdinal("replied_fmt")) ? "" : r.GetString("replied_fmt"),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] GetMy error: " + ex.Message);
            }
        }
        return list;
    }
    /// <summary>
    /// Stores the reply, sets status 1 and stamps replied_at. It returns false when no report has
    /// that id or on error, and replying again overwrites the earlier reply because the WHERE
    /// clause has no status check.
    /// </summary>
    public bool ReplyBugReport(int reportId, string reply)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                const string sql = @"UPDATE bug_reports
                             SET admin_reply=@r, status=1, replied_at=NOW()
                             WHERE id=@id;";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    // A null reply is saved as an empty string.
                    cmd.Parameters.AddWithValue("@r", reply ?? "");
                    cmd.Parameters.AddWithValue("@id", reportId);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] Reply error: " + ex.Message);
                return false;
            }
        }
    }
    /// <summary>
    /// Lists unanswered reports oldest first, for use on the admin side.
    /// </summary>
    public List<BugReportData> GetPendingBugReports(int limit = 30)
    {
        var list = new List<BugReportData>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                const string sql = @"SELECT id, char_name, title, content, status, admin_reply,
                                    created_at, replied_at
                             FROM bug_reports WHERE status=0 ORDER BY id ASC LIMIT @lim;";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    // The limit is clamped to 1..100, so 0 becomes 1 and 500 becomes 100.
                    cmd.Parameters.AddWithValue("@lim", Mathf.Clamp(limit, 1, 100));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Lấy ngày gửi thực tế thay vì để trống
                            string createdStr = "";
                            // Here created_at is turned into text by ToString on the returned
                            // value rather than by DATE_FORMAT as in GetMyBugReports, so its
                            // layout can differ from that method's.
                            if (reader["created_at"] != DBNull.Value)
                            {
                                createdStr = reader["created_at"].ToString();
                            }
                            // The title folds in the id and character name, so report 7 from
                            // character Kai titled Lag reads "[#7] Kai: Lag". Status and reply are
                            // fixed values because only status 0 rows are selected.
                            list.Add(new BugReportData
                            {
                                id = Convert.ToInt32(reader["id"]),
                                title = $"[#{reader["id"]}] {reader["char_name"]}: {reader["title"]}",
                                content = reader["content"].ToString(),
                                status = 0,
                                adminReply = "",
                                createdAt = createdStr,
                                repliedAt = ""
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] GetPending error: " + ex.Message);
            }
        }
        return list;
    }
    public bool DeleteBugReport(int reportId, string username)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Only a report owned by username and already answered (status 1) matches; pending
                // reports and other users' reports match no row and give false.
                const string sql = "DELETE FROM bug_reports WHERE id=@id AND username=@u AND status=1";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", reportId);
                    cmd.Parameters.AddWithValue("@u", username);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[BugReport DB] Delete error: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Status codes used by the methods below: 0 is the default and marks a field as listable, 1 is
    /// set by ClaimTrapField, 2 by WithdrawTrapField and 3 by ExpireOldTrapFields. Both indexes
    /// begin with the columns that the status and owner filters use.
    /// </summary>
    private void EnsureTrapTable(MySqlConnection conn)
    {
        if (xong_EnsureTrapTable) return;
        string sql = @"
            CREATE TABLE IF NOT EXISTS trap_fields (
                field_id     INT AUTO_INCREMENT PRIMARY KEY,
                owner_user   VARCHAR(50) NOT NULL,
                owner_name   VARCHAR(50) NOT NULL DEFAULT '',
                entry_fee    INT    NOT NULL DEFAULT 0,
                escrow       INT    NOT NULL DEFAULT 0,
                mine_mask    INT    NOT NULL DEFAULT 0,
                created_time BIGINT NOT NULL DEFAULT 0,
                status       TINYINT NOT NULL DEFAULT 0,
                played_by    VARCHAR(50) NOT NULL DEFAULT '',
                played_time  BIGINT NOT NULL DEFAULT 0,
                payout       INT    NOT NULL DEFAULT 0,
                INDEX idx_open  (status, entry_fee),
                INDEX idx_owner (owner_user, status)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (var cmd = new MySqlCommand(sql, conn))
        {
            cmd.ExecuteNonQuery();
        }
        xong_EnsureTrapTable = true;
    }
    /// <summary>
    /// Returns the new AUTO_INCREMENT field_id. Real ids start above 0, so the 0 returned on error
    /// cannot be mistaken for a field.
    /// </summary>
    public int CreateTrapField(string owner, string ownerName, int entryFee, int escrow, int mineMask)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                string sql = @"
                    INSERT INTO trap_fields (owner_user, owner_name, entry_fee, escrow, mine_mask, created_time)
                    VALUES (@u, @n, @e, @s, @m, @t);
                ";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", owner);
                    cmd.Parameters.AddWithValue("@n", ownerName ?? "");
                    cmd.Parameters.AddWithValue("@e", entryFee);
                    cmd.Parameters.AddWithValue("@s", escrow);
                    cmd.Parameters.AddWithValue("@m", mineMask);
                    // created_time is stored as UTC Unix seconds, the unit ExpireOldTrapFields
                    // compares against.
                    cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    cmd.ExecuteNonQuery();
                    return (int)cmd.LastInsertedId;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] Create error: " + ex.Message);
                return 0;
            }
        }
    }
    /// <summary>
    /// Counts the owner's fields still at status 0.
    /// </summary>
    public int CountOpenTrapFields(string owner)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                using (var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM trap_fields WHERE owner_user=@u AND status=0;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", owner);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] Count error: " + ex.Message);
                // On error it returns int.MaxValue, so any comparison with a per-owner cap comes
                // out as over the cap.
                return int.MaxValue;
            }
        }
    }
    public List<TrapFieldRecord> GetOpenTrapFields(int limit, string excludeUser)
    {
        var list = new List<TrapFieldRecord>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                // ORDER BY RAND() gives a different sample on each call. mine_mask is not selected
                // and mineMask is set to 0 below, so listings carry no mine layout; only
                // ClaimTrapField reads it.
                string sql = @"
                    SELECT field_id, owner_user, owner_name, entry_fee, escrow, created_time
                    FROM trap_fields
                    WHERE status = 0 AND owner_user <> @me
                    ORDER BY RAND()
                    LIMIT @lim;
                ";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    // A null excludeUser becomes an empty string, which excludes only rows whose
                    // owner_user is empty; a limit below 1 becomes 1.
                    cmd.Parameters.AddWithValue("@me", excludeUser ?? "");
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new TrapFieldRecord
                            {
                                fieldId = r.GetInt32("field_id"),
                                ownerUser = r.GetString("owner_user"),
                                ownerName = r.GetString("owner_name"),
                                entryFee = r.GetInt32("entry_fee"),
                                escrow = r.GetInt32("escrow"),
                                createdTime = Convert.ToInt64(r["created_time"]),
                                mineMask = 0
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] GetOpen error: " + ex.Message);
            }
        }
        return list;
    }
    public TrapFieldRecord ClaimTrapField(int fieldId, string playerUser)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                int affected;
                // The update matches only while status is still 0. If two players claim the same
                // field at once, one update changes the row and the other affects none, and that
                // player gets null at the check below.
                string updateSql = @"
                    UPDATE trap_fields
                    SET status = 1, played_by = @p, played_time = @t
                    WHERE field_id = @id AND status = 0;
                ";
                using (var cmd = new MySqlCommand(updateSql, conn))
                {
                    cmd.Parameters.AddWithValue("@p", playerUser ?? "");
                    cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    cmd.Parameters.AddWithValue("@id", fieldId);
                    affected = cmd.ExecuteNonQuery();
                }
                if (affected <= 0) return null;
                // The record is read after the update on the same connection; by then the row has
                // left status 0 and can no longer be listed, withdrawn or expired.
                string selectSql = @"
                    SELECT field_id, owner_user, owner_name, entry_fee, escrow, mine_mask, created_time
                    FROM trap_fields WHERE field_id = @id;
                ";
                using (var cmd = new MySqlCommand(selectSql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", fieldId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        return new TrapFieldRecord
                        {
                            fieldId = r.GetInt32("field_id"),
                            ownerUser = r.GetString("owner_user"),
                            ownerName = r.GetString("owner_name"),
                            entryFee = r.GetInt32("entry_fee"),
                            escrow = r.GetInt32("escrow"),
                            mineMask = r.GetInt32("mine_mask"),
                            createdTime = Convert.ToInt64(r["created_time"])
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] Claim error: " + ex.Message);
                return null;
            }
        }
    }
    /// <summary>
    /// Stores the payout only; it neither checks nor changes status, and any error is just logged.
    /// </summary>
    public void FinishTrapField(int fieldId, int payout)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                using (var cmd = new MySqlCommand("UPDATE trap_fields SET payout=@p WHERE field_id=@id;", conn))
                {
                    cmd.Parameters.AddWithValue("@p", payout);
                    cmd.Parameters.AddWithValue("@id", fieldId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] Finish error: " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Returns the escrow to hand back to the owner, or 0 when the field is not the owner's, is not
    /// open, or on error.
    /// </summary>
    public int WithdrawTrapField(int fieldId, string owner)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                // Escrow is read first, then the conditional update moves status from 0 to 2. If a
                // claim or expiry lands between the two commands, the update affects no row and 0
                // is returned, so the escrow is not handed out alongside that change. A field
                // whose escrow is 0 also returns 0, the same as a refusal.
                int escrow = 0;
                using (var cmd = new MySqlCommand(
                    "SELECT escrow FROM trap_fields WHERE field_id=@id AND owner_user=@u AND status=0;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", fieldId);
                    cmd.Parameters.AddWithValue("@u", owner);
                    object value = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches the id, owner and status.
                    if (value == null) return 0;
                    escrow = Convert.ToInt32(value);
                }
                using (var cmd = new MySqlCommand(
                    "UPDATE trap_fields SET status=2 WHERE field_id=@id AND owner_user=@u AND status=0;", conn))
                {
                    cmd.Parameters.AddWithValue("@id", fieldId);
                    cmd.Parameters.AddWithValue("@u", owner);
                    if (cmd.ExecuteNonQuery() <= 0) return 0;
                }
                return escrow;
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] Withdraw error: " + ex.Message);
                return 0;
            }
        }
    }
    /// <summary>
    /// Marks open fields created before olderThanUnix as status 3 and returns the ones it changed.
    /// It takes at most 50 per call, so a larger backlog needs repeated calls.
    /// </summary>
    public List<TrapFieldRecord> ExpireOldTrapFields(long olderThanUnix)
    {
        var expired = new List<TrapFieldRecord>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                var candidates = new List<TrapFieldRecord>();
                string sql = @"
                    SELECT field_id, owner_user, escrow
                    FROM trap_fields
                    WHERE status = 0 AND created_time < @t
                    LIMIT 50;
                ";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@t", olderThanUnix);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            candidates.Add(new TrapFieldRecord
                            {
                                fieldId = r.GetInt32("field_id"),
                                ownerUser = r.GetString("owner_user"),
                                escrow = r.GetInt32("escrow")
                            });
                        }
                    }
                }
                // Each update repeats status = 0, so a field claimed or withdrawn after the select
                // is skipped and not returned. The returned records hold only fieldId, ownerUser
                // and escrow.
                foreach (var field in candidates)
                {
                    using (var cmd = new MySqlCommand("UPDATE trap_fields SET status=3 WHERE field_id=@id AND status=0;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", field.fieldId);
                        if (cmd.ExecuteNonQuery() > 0) expired.Add(field);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] Expire error: " + ex.Message);
            }
        }
        return expired;
    }
    /// <summary>
    /// Lists the owner's open fields in id order; ownerUser is copied from the argument, while
    /// ownerName and mineMask are left empty.
    /// </summary>
    public List<TrapFieldRecord> GetMyTrapFields(string owner)
    {
        var list = new List<TrapFieldRecord>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureTrapTable(conn);
                string sql = @"
                    SELECT field_id, entry_fee, escrow, created_time
                    FROM trap_fields
                    WHERE owner_user = @u AND status = 0
                    ORDER BY field_id ASC;
                ";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", owner);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new TrapFieldRecord
                            {
                                fieldId = r.GetInt32("field_id"),
                                ownerUser = owner,
                                ownerName = "",
                                entryFee = r.GetInt32("entry_fee"),
                                escrow = r.GetInt32("escrow"),
                                createdTime = Convert.ToInt64(r["created_time"]),
                                mineMask = 0
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrapField DB] GetMy error: " + ex.Message);
            }
        }
        return list;
    }
    public void AddCoinsOffline(string username, int amount)
    {
        // The checks and the update sit inside a delegate handed to XepHangGhi, and they run when
        // that delegate is invoked.
        XepHangGhi(() =>
        {
            // Empty usernames and non-positive amounts are ignored; an unknown username updates no
            // row and raises no error.
            if (string.IsNullOrEmpty(username) || amount <= 0) return;
            using (var conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // The sum is computed in SQL as coins + @a, so it applies on top of whatever
                    // balance is stored when the update runs.
                    using (var cmd = new MySqlCommand("UPDATE accounts SET coins = coins + @a WHERE username = @u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@a", amount);
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[TrapField DB] AddCoinsOffline error: " + ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Creates three market tables: token price and history, per-user wallets with three token
    /// balances, and a trade log.
    /// </summary>
    private void EnsureMarketTables(MySqlConnection conn)
    {
        if (xong_EnsureMarketTables) return;
        string sql = @"
            CREATE TABLE IF NOT EXISTS blackmarket_state (
                token_id INT    PRIMARY KEY,
                price    BIGINT NOT NULL DEFAULT 0,
                history  TEXT
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS blackmarket_wallets (
                username  VARCHAR(50) PRIMARY KEY,
                char_name VARCHAR(50) NOT NULL DEFAULT '',
                tok0 BIGINT NOT NULL DEFAULT 0,
                tok1 BIGINT NOT NULL DEFAULT 0,
                tok2 BIGINT NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS blackmarket_trades (
                id        INT AUTO_INCREMENT PRIMARY KEY,
                username  VARCHAR(50) NOT NULL,
                char_name VARCHAR(50) NOT NULL DEFAULT '',
                token_id  INT    NOT NULL,
                kind      TINYINT NOT NULL,        -- 0 mua | 1 ban | 2 doi kim cuong
                amount    BIGINT NOT NULL DEFAULT 0,
                price     BIGINT NOT NULL DEFAULT 0,
                trade_time BIGINT NOT NULL DEFAULT 0,
                INDEX idx_recent (id)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (var cmd = new MySqlCommand(sql, conn)) cmd.ExecuteNonQuery();
        // upgrade cho DB cu: them cot ten neu bang da tao truoc khi co cot nay
        try { using (var alter = new MySqlCommand("ALTER TABLE blackmarket_wallets ADD COLUMN IF NOT EXISTS char_name VARCHAR(50) NOT NULL DEFAULT '';", conn)) alter.ExecuteNonQuery(); } catch { }
        // This line is reached even if the ALTER fails, because that error is discarded; a failing
        // CREATE throws before this point and leaves the flag false.
        xong_EnsureMarketTables = true;
    }
    /// <summary>
    /// Price -1 with empty history means either that no row exists for tokenId or that the read
    /// failed; a NULL history reads as an empty string.
    /// </summary>
    public void LoadMarketToken(int tokenId, out long price, out string historyJson)
    {
        price = -1; historyJson = "";
        using (var conn = new MySqlConnection(connectionString)) { try {
        conn.Open(); EnsureMarketTables(conn);
        using (var cmd = new MySqlCommand("SELECT price, history FROM blackmarket_state WHERE token_id=@id;", conn))
        {
            cmd.Parameters.AddWithValue("@id", tokenId);
            using (var reader = cmd.ExecuteReader()) if (reader.Read()) { price = System.Convert.ToInt64(reader["price"]); historyJson = reader.IsDBNull(reader.GetOrdinal("history")) ? "" : reader.GetString("history"); }
        } } catch (System.Exception e) { Debug.LogError("[Market DB] LoadToken: " + e.Message); } }
    }
}
