/*
 * Stores several game features in MySQL: lottery tickets and draws, survival-mode daily scores and
 * pending rewards, seven-day login reward JSON, clone JSON, and dig-mode card counts and
 * inventories. Each public method opens its own connection from connectionString and runs
 * parameterized SQL. Most methods first call a table-setup method on that same connection. The
 * using blocks close the connection on every path, including early returns. Exceptions are caught
 * and logged through Debug, and the method returns a neutral value (0, an empty list, "", false or
 * null) instead of throwing. Survival rewards are written by ranking code and later read and
 * zeroed by the login path.
 */
using MySql.Data.MySqlClient;
using UnityEngine;
using System;
using System.Collections.Generic;

public partial class DatabaseManager : MonoBehaviour
{
    // ==========================================
    // XỔ SỐ ĐẶC BIỆT (LOTTERY)
    // ==========================================

    // Đếm số vé 1 người đã mua cho 1 kỳ quay cụ thể (để kiểm tra giới hạn vé/ngày)
    public int CountTicketsForDraw(string username, int targetAbsDay)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            // On any exception the method logs and returns int.MaxValue rather than 0. A check
            // such as count >= limit is therefore true when the read fails.
            try
            {
                conn.Open();
                // EnsureLotteryTables runs on the freshly opened connection before any SQL touches
                // lottery_tickets. The other lottery methods here follow the same order.
                EnsureLotteryTables(conn);
                string sql = "SELECT COUNT(*) FROM lottery_tickets WHERE username=@u AND target_abs_day=@d;";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@d", targetAbsDay);
                    // COUNT(*) always returns exactly one row, so ExecuteScalar is never empty
                    // here. A player with no tickets for that day gets 0.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception e) { Debug.LogError("[Lottery DB] CountTicketsForDraw error: " + e.Message); return int.MaxValue; }
        }
    }

    // Mua 1 hoặc nhiều vé xổ số (mỗi "number" là 1 dãy số, lưu thành 1 dòng vé riêng).
    // Trả về số vé thực tế đã được ghi nhận.
    public int BuyLotteryTickets(string username, string charName, int targetAbsDay, List<string> numbers)
    {
        // A null or empty list returns 0 before any connection is opened, so nothing is written.
        if (numbers == null || numbers.Count == 0) return 0;
        int inserted = 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                // One UTC Unix-seconds timestamp is taken before the loop, so every ticket in one
                // purchase shares the same buy_unix_time.
                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // All inserts share one transaction. For three numbers, three rows are inserted
                // and inserted reaches 3, but they become durable only at Commit. If the second
                // insert throws, the catch sets inserted to 0 and the uncommitted transaction is
                // disposed, which rolls back the first row too.
                using (MySqlTransaction tx = conn.BeginTransaction())
                {
                    string sql = @"
                        INSERT INTO lottery_tickets
                            (username, char_name, target_abs_day, ticket_number, buy_unix_time)
                        VALUES (@u, @c, @d, @num, @now);
                    ";
                    foreach (string num in numbers)
                    {
                        // A new command is built per number and bound to tx so it joins the
                        // transaction. Each ExecuteNonQuery adds its affected-row count, 1 per
                        // successful insert, to inserted.
                        using (MySqlCommand cmd = new MySqlCommand(sql, conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@u", username);
                            cmd.Parameters.AddWithValue("@c", charName ?? "");
                            cmd.Parameters.AddWithValue("@d", targetAbsDay);
                            // Each entry becomes its own row with no format or duplicate check
                            // here, so the same number passed twice yields two tickets.
                            cmd.Parameters.AddWithValue("@num", num);
                            cmd.Parameters.AddWithValue("@now", nowUnix);
                            inserted += cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
            catch (Exception e) { Debug.LogError("[Lottery DB] BuyLotteryTickets error: " + e.Message); inserted = 0; }
        }
        return inserted;
    }

    // Lấy vé của chính người chơi (mới nhất trước).
    public List<LotteryTicketRecord> GetMyTickets(string username, int limit)
    {
        // On an exception the list is returned with whatever rows were read before the failure,
        // usually none.
        List<LotteryTicketRecord> result = new List<LotteryTicketRecord>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                string sql = @"
                    SELECT ticket_id, ticket_number, target_abs_day, prize_tier, prize_amount, claimed
                    FROM lottery_tickets
                    WHERE username = @u
                    ORDER BY ticket_id DESC
                    LIMIT @lim;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    // Math.Max clamps the limit to at least 1, so a limit of 0 or -5 still asks
                    // for up to one row.
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // username is copied from the parameter rather than read from a
                            // column. prize_amount and claimed go through Convert, so any nonzero
                            // claimed value becomes true.
                            result.Add(new LotteryTicketRecord
                            {
                                ticketId     = reader.GetInt32("ticket_id"),
                                username     = username,
                                ticketNumber = reader.GetString("ticket_number"),
                                targetAbsDay = reader.GetInt32("target_abs_day"),
                                prizeTier    = reader.GetInt32("prize_tier"),
                                prizeAmount  = Convert.ToInt64(reader["prize_amount"]),
                                claimed      = Convert.ToInt32(reader["claimed"]) != 0
                            });
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[Lottery DB] GetMyTickets error: " + e.Message); }
        }
        return result;
    }

    // Nhan TAT CA thuong lottery chua nhan cua nguoi choi trong 1 lan (transaction).
    // Chi tinh cac ve co prize_amount > 0.
    // Tra ve tong tien vua nhan; 0 neu khong co gi (hoac loi -> rollback).
    public long ClaimAllLotteryPrizes(string username)
    {
        // total is returned only after a successful Commit. Every other path, including
        // exceptions, returns 0.
        long total = 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                using (MySqlTransaction tx = conn.BeginTransaction())
                {
                    // COALESCE turns the NULL sum of zero matching rows into 0. FOR UPDATE locks
                    // the matching rows inside this transaction, so a concurrent claim on the same
                    // rows waits until this one commits or rolls back.
                    string sumSql = @"
                        SELECT COALESCE(SUM(prize_amount), 0)
                        FROM lottery_tickets
                        WHERE username = @u AND claimed = 0 AND prize_tier >= 0 AND prize_amount > 0
                        FOR UPDATE;
                    ";
                    using (MySqlCommand cmd = new MySqlCommand(sumSql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        // Example: unclaimed tickets with prize_amount 100, 0 and 250 give total
                        // 350. The 0 ticket fails prize_amount > 0 and stays unclaimed.
                        total = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // With nothing to claim, the rollback releases the locks and 0 is returned
                    // before any row changes.
                    if (total <= 0)
                    {
                        tx.Rollback();
                        return 0;
                    }

                    // The WHERE clause repeats the sum query's filter, so the rows marked claimed
                    // are exactly the rows whose amounts were summed. In the example two rows
                    // change and 350 is returned.
                    string updSql = @"
                        UPDATE lottery_tickets
                        SET claimed = 1
                        WHERE username = @u AND claimed = 0 AND prize_tier >= 0 AND prize_amount > 0;
                    ";
                    int updated;
                    using (MySqlCommand cmd = new MySqlCommand(updSql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        updated = cmd.ExecuteNonQuery();
                    }
                    // If no row was updated, the summed total is discarded and 0 is returned. A
                    // nonzero result is therefore always paired with rows marked claimed.
                    if (updated <= 0) { tx.Rollback(); return 0; }

                    tx.Commit();
                }
            }
            catch (Exception e)
            {
                // An exception before Commit leaves the transaction uncommitted, so disposing it
                // rolls back both the lock and any claimed flags, and the caller gets 0.
                Debug.LogError("[Lottery DB] ClaimAllLotteryPrizes error: " + e.Message);
                return 0;
            }
        }
        return total;
    }

    // Lấy lịch sử các kỳ quay gần đây (mới nhất trước)
    public List<LotteryDrawRecord> GetRecentDraws(int limit)
    {
        List<LotteryDrawRecord> result = new List<LotteryDrawRecord>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLotteryTables(conn);
                // Rows are sorted by draw_abs_day descending, so the latest draw day comes first.
                string sql = @"
                    SELECT draw_id, draw_abs_day, game_year, game_month, game_day,
                           winning_number, jackpot_amount, jackpot_won, total_tickets, total_payout
                    FROM lottery_draws
                    ORDER BY draw_abs_day DESC
                    LIMIT @lim;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    // The same clamp as GetMyTickets applies: any limit below 1 becomes 1.
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Money columns are read as 64-bit values through Convert.ToInt64, and
                            // jackpot_won becomes true for any nonzero value.
                            result.Add(new LotteryDrawRecord
                            {
                                drawId        = reader.GetInt32("draw_id"),
                                drawAbsDay    = reader.GetInt32("draw_abs_day"),
                                gameYear      = reader.GetInt32("game_year"),
                                gameMonth     = reader.GetInt32("game_month"),
                                gameDay       = reader.GetInt32("game_day"),
                                winningNumber = reader.GetString("winning_number"),
                                jackpotAmount = Convert.ToInt64(reader["jackpot_amount"]),
                                jackpotWon    = Convert.ToInt32(reader["jackpot_won"]) != 0,
                                totalTickets  = reader.GetInt32("total_tickets"),
                                totalPayout   = Convert.ToInt64(reader["total_payout"])
                            });
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[Lottery DB] GetRecentDraws error: " + e.Message); }
        }
        return result;
    }

    // ---------------------------------------------------------
    // Chế độ sinh tồn: BXH + thưởng
    // ---------------------------------------------------------
    private void EnsureSurvivalTables(MySqlConnection conn)
    {
        // Unlike the other setup methods here, this one keeps no done flag, so the CREATE
        // statements and the column check run on every survival call. survival_daily is keyed by
        // (username, ngay), one score row per player per day. survival_reward holds one row per
        // username with coins and one pending item.
        string sql = @"
            CREATE TABLE IF NOT EXISTS survival_daily (
                username VARCHAR(50) NOT NULL,
                ngay     INT         NOT NULL,
                ten      VARCHAR(64),
                diem     INT         NOT NULL DEFAULT 0,
                PRIMARY KEY (username, ngay)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS survival_reward (
                username VARCHAR(50) PRIMARY KEY,
                xu       INT NOT NULL DEFAULT 0,
                hao_raldavex VARCHAR(64) NOT NULL DEFAULT '',
                hq_ngay   INT NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        // Both CREATE TABLE statements run in one command, and IF NOT EXISTS makes repeat calls
        // leave existing tables unchanged.
        using (MySqlCommand cmd = new MySqlCommand(sql, conn)) cmd.ExecuteNonQuery();
        // Migration: nếu bảng cũ chưa có cột hao_raldavex / hq_ngay -> thêm vào.
        try
        {
            // SHOW COLUMNS returns a row only when hao_raldavex exists, so co is true exactly when
            // the column is already present.
            bool co = false;
            using (MySqlCommand cmd = new MySqlCommand("SHOW COLUMNS FROM survival_reward LIKE 'hao_raldavex';", conn))
            using (MySqlDataReader rd = cmd.ExecuteReader())
                co = rd.Read();
            if (!co)
            {
                // Both columns are added in one ALTER with NOT NULL defaults, so existing rows get
                // '' and 0. Errors in this block are logged as warnings and swallowed, so the
                // caller's own query still runs.
                using (MySqlCommand cmd = new MySqlCommand("ALTER TABLE survival_reward ADD COLUMN hao_raldavex VARCHAR(64) NOT NULL DEFAULT '', ADD COLUMN hq_ngay INT NOT NULL DEFAULT 0;", conn))
                    cmd.ExecuteNonQuery();
                UnityEngine.Debug.Log("[SinhTon DB] Da them 2 cot hao raldavex vao survival_reward.");
            }
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[SinhTon DB] Va cot hao raldavex: " + e.Message); }
    }

    // Ghi NỢ hào raldavex (item + tổng ngày) vào DB cho 1 người chơi xếp hạng.
    // Sẽ bị LayVaXoaNoHaoRaldavexSinhTon lấy + xóa lúc người đó đăng nhập tiếp theo.
    public void GhiNoHaoRaldavexSinhTon(string username, string tenItem, int soNgay)
    {
        // An empty username, an empty item name or a nonpositive day count returns without
        // touching the database.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(tenItem) || soNgay <= 0) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                // The upsert replaces rather than adds. A player holding ("A", 3) who is written
                // ("B", 5) ends with ("B", 5). An existing row keeps its xu; a new row starts with
                // xu 0.
                string sql = @"
                    INSERT INTO survival_reward (username, xu, hao_raldavex, hq_ngay) VALUES (@u, 0, @h, @n)
                    ON DUPLICATE KEY UPDATE hao_raldavex = @h, hq_ngay = @n;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@h", tenItem);
                    cmd.Parameters.AddWithValue("@n", soNgay);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[SinhTon DB] GhiNoHaoRaldavex error: " + e.Message); }
        }
    }

    // Đọc nợ hào raldavex và XÓA NGAY (tránh cộng 2 lần nếu người chơi logout/login nhanh liên tục).
    public void LayVaXoaNoHaoRaldavexSinhTon(string username, out string tenItem, out int soNgay)
    {
        // The outputs are set before any check, so empty input, a missing row and an exception all
        // yield "" and 0.
        tenItem = "";
        soNgay = 0;
        if (string.IsNullOrEmpty(username)) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("SELECT hao_raldavex, hq_ngay FROM survival_reward WHERE username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    using (MySqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            // NULL columns read as "" and 0. A missing row skips this block and
                            // leaves the defaults.
                            tenItem = rd.IsDBNull(0) ? "" : rd.GetString(0);
                            soNgay = rd.IsDBNull(1) ? 0 : rd.GetInt32(1);
                        }
                    }
                }
                // The row is cleared only when soNgay > 0. A stored item name with hq_ngay 0 is
                // still returned in tenItem but is not cleared.
                if (soNgay > 0)
                {
                    // Clearing right after the read means a second call returns "" and 0, so each
                    // stored debt is handed out once.
                    using (MySqlCommand cmd = new MySqlCommand("UPDATE survival_reward SET hao_raldavex='', hq_ngay=0 WHERE username=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[SinhTon DB] LayNoHaoRaldavex error: " + e.Message); }
        }
    }

    /// <summary>
    /// survival_daily is upserted on (username, ngay), replacing the stored score. Saving 120 and
    /// then 80 for the same day leaves 80. A null name is stored as "".
    /// </summary>
    public void LuuDiemSinhTon(string username, int ngay, string ten, int diem)
    {
        if (string.IsNullOrEmpty(username)) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                string sql = @"
                    INSERT INTO survival_daily (username, ngay, ten, diem) VALUES (@u, @n, @t, @d)
                    ON DUPLICATE KEY UPDATE ten = @t, diem = @d;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@n", ngay);
                    cmd.Parameters.AddWithValue("@t", ten ?? "");
                    cmd.Parameters.AddWithValue("@d", diem);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[SinhTon DB] LuuDiem error: " + e.Message); }
        }
    }

    /// <summary>
    /// Each row for day ngay becomes (username, (ten, diem)). No ORDER BY is used, so callers must
    /// rank the list themselves. No rows and an error both give an empty list.
    /// </summary>
    public List<KeyValuePair<string, KeyValuePair<string, int>>> NapDiemSinhTon(int ngay)
    {
        var ds = new List<KeyValuePair<string, KeyValuePair<string, int>>>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                string sql = "SELECT username, ten, diem FROM survival_daily WHERE ngay=@n;";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@n", ngay);
                    using (MySqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            string u = rd.GetString(0);
                            string t = rd.IsDBNull(1) ? "" : rd.GetString(1);
                            int d = rd.GetInt32(2);
                            ds.Add(new KeyValuePair<string, KeyValuePair<string, int>>(u, new KeyValuePair<string, int>(t, d)));
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[SinhTon DB] NapDiem error: " + e.Message); }
        }
        return ds;
    }

    // Dọn BXH cũ (xóa mọi ngày <= ngay).
    public void XoaBangSinhTonNgay(int ngay)
    {
        // ngay <= @n removes the given day and all earlier ones: ngay 10 deletes days 9 and 10 and
        // keeps 11. Pending rewards in survival_reward are not touched.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                string sqlD = "DELETE FROM survival_daily WHERE ngay<=@n;";
                using (MySqlCommand cmd = new MySqlCommand(sqlD, conn))
                {
                    cmd.Parameters.AddWithValue("@n", ngay);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[SinhTon DB] XoaBang error: " + e.Message); }
        }
    }

    // Cộng xu thưởng cho người chơi (người chơi này có thể KHÔNG online).
    public void CongXuSinhTonChoNhan(string username, int xu)
    {
        // An empty username or a zero or negative amount returns without writing.
        if (string.IsNullOrEmpty(username) || xu <= 0) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                // The upsert accumulates: 50 and then 30 leaves 80 stored until LayVaXoaXuSinhTon
                // takes it. A new row gets the default '' and 0 for the item columns.
                string sql = @"
                    INSERT INTO survival_reward (username, xu) VALUES (@u, @x)
                    ON DUPLICATE KEY UPDATE xu = xu + @x;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@x", xu);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[SinhTon DB] CongXuChoNhan error: " + e.Message); }
        }
    }

    // Lấy và XÓA xu thưởng sinh tồn lưu trữ lúc đăng nhập
    public int LayVaXoaXuSinhTon(string username)
    {
        if (string.IsNullOrEmpty(username)) return 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureSurvivalTables(conn);
                int xu = 0;
                // Đọc
                string selectSql = "SELECT xu FROM survival_reward WHERE username=@u;";
                using (MySqlCommand cmd = new MySqlCommand(selectSql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    // ExecuteScalar gives null when no row exists and DBNull when the column is
                    // NULL. Both leave xu at 0.
                    object res = cmd.ExecuteScalar();
                    if (res != null && res != DBNull.Value) xu = Convert.ToInt32(res);
                }
                // Xóa nếu có xu
                if (xu > 0)
                {
                    // The write is skipped when nothing is pending. After it the stored coins are
                    // 0, so the same coins are returned only once.
                    string delSql = "UPDATE survival_reward SET xu=0 WHERE username=@u;";
                    using (MySqlCommand cmd = new MySqlCommand(delSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                // If the UPDATE throws after the read, the catch returns 0 and the coins stay
                // stored for a later call.
                return xu;
            }
            catch (Exception e) { Debug.LogError("[SinhTon DB] LayVaXoaXu error: " + e.Message); return 0; }
        }
    }

    // ==========================================
    // PHẦN THƯỞNG ĐIỂM DANH 7 NGÀY
    // Server lưu nguyên chuỗi JSON theo username.
    // Bảng riêng login7_player (không đụng bảng accounts), tự tạo nếu chưa có.
    // ==========================================
    private void EnsureLoginRewardTables(MySqlConnection conn)
    {
        // The done flag is set only after the CREATE succeeds. The statement runs once per
        // instance, and a failed attempt is retried on the next call.
        if (xong_EnsureLoginRewardTables) return;
        string sql = @"
            CREATE TABLE IF NOT EXISTS login7_player (
                username VARCHAR(50) PRIMARY KEY,
                data     TEXT
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (MySqlCommand cmd = new MySqlCommand(sql, conn)) cmd.ExecuteNonQuery();
        xong_EnsureLoginRewardTables = true;
    }

    // Trả false nếu lỗi kết nối/khởi tạo DB — để bên gọi tự giữ nguyên dữ liệu hiện có (KHÔNG reset ngày nhận).
    // Trả true + json rỗng nếu người chơi chưa từng có dòng nào trong DB -> coi là phiên hiện tại bắt đầu mới.
    public bool TryLoadLoginReward(string username, out string json)
    {
        json = "";
        // An empty username returns false without a query, the same signal as a database failure.
        if (string.IsNullOrEmpty(username)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLoginRewardTables(conn);
                string sql = "SELECT data FROM login7_player WHERE username=@u;";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object r = cmd.ExecuteScalar();
                    // A missing row and NULL data both give "" with true. Only exceptions give
                    // false, which lets callers tell a new player from an unreachable database.
                    json = (r != null && r != DBNull.Value) ? r.ToString() : "";
                    return true;
                }
            }
            catch (Exception e) { Debug.LogError("[DiemDanh DB] LoadLoginReward error: " + e.Message); return false; }
        }
    }

    // Trả true khi ghi DB thành công theo username.
    public bool SaveLoginReward(string username, string json)
    {
        // An empty username returns false without writing.
        if (string.IsNullOrEmpty(username)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureLoginRewardTables(conn);
                // The whole JSON string for the username is replaced on each save, and null json
                // is stored as "". True is returned only after ExecuteNonQuery finishes without an
                // exception.
                string sql = @"
                    INSERT INTO login7_player (username, data) VALUES (@u, @d)
                    ON DUPLICATE KEY UPDATE data = @d;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@d", json ?? "");
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e) { Debug.LogError("[DiemDanh DB] SaveLoginReward error: " + e.Message); return false; }
        }
    }

    // ==========================================
    // PHÂN THÂN (CLONE) - bảng clone_player
    // Mỗi account lưu 1 chuỗi JSON phân thân; trường coPhanThan cho biết có đang có phân thân.
    // Tự tạo bảng nếu chưa có.
    // ==========================================
    private void EnsureCloneTables(MySqlConnection conn)
    {
        // This uses the same run-once flag pattern as EnsureLoginRewardTables, set only after the
        // CREATE succeeds.
        if (xong_EnsureCloneTables) return;
        string sql = @"
            CREATE TABLE IF NOT EXISTS clone_player (
                username VARCHAR(50) PRIMARY KEY,
                data     TEXT
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (MySqlCommand cmd = new MySqlCommand(sql, conn)) cmd.ExecuteNonQuery();
        xong_EnsureCloneTables = true;
    }

    /// <summary>
    /// The success flag from TryLoadClone is discarded, so "" here can mean no row, an empty
    /// username or a database error.
    /// </summary>
    public string LoadClone(string username)
    {
        string json;
        TryLoadClone(username, out json);
        return json;
    }

    // Trả về true nếu truy vấn hợp lệ (dù không có dữ liệu — lúc đó json = ""),
    // false nếu lỗi DB hoặc username rỗng.
    public bool TryLoadClone(string username, out string json)
    {
        json = "";
        if (string.IsNullOrEmpty(username)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureCloneTables(conn);
                string sql = "SELECT data FROM clone_player WHERE username=@u;";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    object r = cmd.ExecuteScalar();
                    // A missing row and NULL data both yield "" with true. Only an exception,
                    // after the empty-username check, yields false.
                    json = (r != null && r != DBNull.Value) ? r.ToString() : "";
                    return true;
                }
            }
            catch (Exception e) { Debug.LogError("[Clone DB] LoadClone error: " + e.Message); return false; }
        }
    }

    // Account này có đang có phân thân không (coPhanThan = true).
    // null = lỗi DB, false = chưa có dữ liệu hoặc không có phân thân.
    public bool? CloneCoRoiKhong(string username)
    {
        string json;
        if (!TryLoadClone(username, out json)) return null;           // lỗi DB
        if (string.IsNullOrEmpty(json)) return false;                  // chưa có dữ liệu
        // This is a plain substring test on the raw text, so it matches only the compact form
        // "coPhanThan":true with no spaces, wherever it appears in the string.
        return json.Contains("\"coPhanThan\":true");
    }

    public bool SaveClone(string username, string json)
    {
        if (string.IsNullOrEmpty(username)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureCloneTables(conn);
                // This upsert replaces the whole clone JSON for the username, and null json is
                // stored as "".
                string sql = @"
                    INSERT INTO clone_player (username, data) VALUES (@u, @d)
                    ON DUPLICATE KEY UPDATE data = @d;
                ";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    cmd.Parameters.AddWithValue("@d", json ?? "");
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e) { Debug.LogError("[Clone DB] SaveClone error: " + e.Message); return false; }
        }
    }

    // Lấy toàn bộ clone có coPhanThan = true và không có "nghe":0,
    // trả về cặp (username, json).
    public List<KeyValuePair<string,string>> LoadAllActiveClones()
    {
        var list = new List<KeyValuePair<string,string>>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureCloneTables(conn);
                // In this verbatim string "" is one quote character, so MySQL sees LIKE
                // '%"coPhanThan":true%'. A row is kept when that text appears and the text
                // "nghe":0 appears nowhere in data.
                string sql = @"SELECT username, data FROM clone_player
                             WHERE data LIKE '%""coPhanThan"":true%'
                               AND data NOT LIKE '%""nghe"":0%';";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // ?.ToString() and the emptiness check drop rows with missing username or
                        // data. DBNull.ToString() is "", so NULL data is also skipped.
                        string u = r["username"]?.ToString();
                        string d = r["data"]?.ToString();
                        if (!string.IsNullOrEmpty(u) && !string.IsNullOrEmpty(d))
                            list.Add(new KeyValuePair<string,string>(u, d));
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[Clone DB] LoadAllActiveClones error: " + e.Message); }
        }
        return list;
    }

    // ==========================================
    // CHẾ ĐỘ ĐÀO ĐẤT
    // pet_card_state = card_id VARCHAR(80) PRIMARY KEY + issued INT + held INT
    // dig_player = username VARCHAR(50) PRIMARY KEY + data TEXT
    // Tự tạo bảng nếu chưa có.
    // ==========================================
    private void EnsureDigTables(MySqlConnection conn)
    {
        // The run-once flag pattern is used again. pet_card_state holds issued and held counters
        // per card_id, defaulting to 0, and dig_player holds one JSON text per username.
        if (xong_EnsureDigTables) return;
        string sql = @"
            CREATE TABLE IF NOT EXISTS pet_card_state (
                card_id VARCHAR(80) PRIMARY KEY,
                issued  INT NOT NULL DEFAULT 0,
                held    INT NOT NULL DEFAULT 0
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS dig_player (
                username VARCHAR(50) PRIMARY KEY,
                data     TEXT
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ";
        using (MySqlCommand cmd = new MySqlCommand(sql, conn)) cmd.ExecuteNonQuery();
        xong_EnsureDigTables = true;
    }

    // Toàn bộ bảng số thẻ, theo card_id
    public Dictionary<string, PetCardStateRow> LoadAllCardState()
    {
        var result = new Dictionary<string, PetCardStateRow>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureDigTables(conn);
                string sql = "SELECT card_id, issued, held FROM pet_card_state;";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // card_id is the primary key, so each id appears once and the indexer
                        // never overwrites an earlier row. issued and held are read through
                        // Convert.ToInt32.
                        string id = r["card_id"].ToString();
                        result[id] = new PetCardStateRow
                        {
                            cardId = id,
                            issued = Convert.ToInt32(r["issued"]),
                            held = Convert.ToInt32(r["held"])
                        };
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[Dig DB] LoadAllCardState error: " + e.Message); }
        }
        return result;
    }

    // InventoryData (JSON) của mọi account có dữ liệu túi đồ
    public List<string> LoadAllInventoryJson()
    {
        var result = new List<string>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // This reads the accounts table directly and calls no setup method. If accounts is
                // missing, the exception is logged and an empty list is returned. NULL and '' are
                // filtered in SQL and checked again below.
                string sql = "SELECT inventory_data FROM accounts WHERE inventory_data IS NOT NULL AND inventory_data <> '';";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string j = r["inventory_data"] != DBNull.Value ? r["inventory_data"].ToString() : "";
                        if (!string.IsNullOrEmpty(j)) result.Add(j);
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[Dig DB] LoadAllInventoryJson error: " + e.Message); }
        }
        return result;
    }
}
