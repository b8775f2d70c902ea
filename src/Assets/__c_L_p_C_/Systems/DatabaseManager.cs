/*
 * Stores market prices, player wallets, potion-buff strings, night-hunter soul data and guild
 * ("fam") records in MySQL for this partial DatabaseManager. Every public method opens its own
 * MySqlConnection from connectionString. It then calls the matching Ensure helper on that
 * connection so the tables exist before its parameterized SQL runs, and it logs failures with
 * Debug.LogError instead of throwing. SaveMarketToken, LuuThuoc and SaveNightHunter hand their
 * work as a delegate to XepHangGhi, while every read and the other writes run directly in the
 * call. Table creation is remembered in the xong_ flags shared across calls, so the CREATE
 * statements are sent again only while a flag is still false. CreateFam and DeleteFam wrap several
 * statements in one transaction so related fam rows change together.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

using UnityEngine;
public partial class DatabaseManager : MonoBehaviour
{
    public void SaveMarketToken(int tokenId, long price, string historyJson)
    {
        // The whole open-and-upsert sequence is passed as a lambda to XepHangGhi, so any error is
        // caught and logged inside it and nothing is reported back to the caller.
        XepHangGhi(() =>
        {
            using (var conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // EnsureMarketTables is called before the statement on the same open
                    // connection, the same order every method here uses with its Ensure helper.
                    EnsureMarketTables(conn);
                    // Upsert: a new token_id gets a row, and if the insert hits an existing key,
                    // only price and history are overwritten.
                    using (var cmd = new MySqlCommand(@"INSERT INTO blackmarket_state (token_id, price, history)
                                 VALUES (@id, @p, @h)
                                 ON DUPLICATE KEY UPDATE price=@p, history=@h;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", tokenId);
                        cmd.Parameters.AddWithValue("@p", price);
                        // A null history is stored as an empty string rather than SQL NULL.
                        cmd.Parameters.AddWithValue("@h", historyJson ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Market DB] SaveToken: " + ex.Message); }
            }
        });
    }

    public long[] LoadWallet(string username)
    {
        // Holds three balances, indexes 0 to 2 matching columns tok0 to tok2. They stay 0 when the
        // user has no row, so an unknown user reads as the wallet {0, 0, 0}.
        long[] w = new long[3];
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureMarketTables(conn);
                using (var cmd = new MySqlCommand("SELECT tok0, tok1, tok2 FROM blackmarket_wallets WHERE username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    using (var r = cmd.ExecuteReader())
                        if (r.Read())
                        {
                            // Only the first matching row is read. Convert.ToInt64 throws on a
                            // NULL column, and that lands in the catch and makes the result null.
                            w[0] = Convert.ToInt64(r["tok0"]);
                            w[1] = Convert.ToInt64(r["tok1"]);
                            w[2] = Convert.ToInt64(r["tok2"]);
                        }
                }
            }
            catch (Exception ex) { Debug.LogError("[Market DB] LoadWallet: " + ex.Message); return null; }
        }
        // Reached only without an exception, so the result is either the loaded balances or all
        // zeros. A database error returns null earlier, so callers must check for null before
        // indexing.
        return w;
    }

    public void SaveWallet(string username, long[] w, string charName = "")
    {
        // Requires at least three elements. A null or shorter array is skipped without a log, and
        // elements past index 2 are not stored.
        if (w == null || w.Length < 3) return;
        // Unlike SaveMarketToken, this write opens its connection directly in the call instead of
        // going through XepHangGhi, so the caller waits until the statement finishes.
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureMarketTables(conn);
                // Upsert keyed on username: the first save inserts, and later saves overwrite
                // char_name and all three balances. The array must therefore hold full totals, not
                // changes; for example, w = {5, 0, 2} stores tok0=5, tok1=0, tok2=2 whatever was
                // there before.
                using (var cmd = new MySqlCommand(@"INSERT INTO blackmarket_wallets (username, char_name, tok0, tok1, tok2)
                             VALUES (@u, @n, @a, @b, @c)
                             ON DUPLICATE KEY UPDATE char_name=@n, tok0=@a, tok1=@b, tok2=@c;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    // charName defaults to empty, and the update branch also sets char_name, so a
                    // call that omits it overwrites a stored name with ''.
                    cmd.Parameters.AddWithValue("@n", charName ?? "");
                    cmd.Parameters.AddWithValue("@a", w[0]);
                    cmd.Parameters.AddWithValue("@b", w[1]);
                    cmd.Parameters.AddWithValue("@c", w[2]);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[Market DB] SaveWallet: " + ex.Message); }
        }
    }

    /// <summary>Tạo bảng buff thuốc nếu chưa có (lazy, dùng 1 lần).</summary>
    void EnsureThuocTable(MySqlConnection conn)
    {
        // The flag is set only after CREATE TABLE succeeds. If ExecuteNonQuery throws, the flag
        // stays false and the next call tries creation again.
        if (xong_EnsureThuocTable) return;
        using (var c = new MySqlCommand(@"
            CREATE TABLE IF NOT EXISTS player_buffs (
                username VARCHAR(50) PRIMARY KEY,
                data     TEXT
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ", conn))
            c.ExecuteNonQuery();
        xong_EnsureThuocTable = true;
    }

    /// <summary>Đọc buff thuốc của 1 user. Trả về chuỗi data (rỗng nếu không có).</summary>
    public string DocThuoc(string username)
    {
        // A null or empty username returns "" without touching the database, the same value as a
        // missing row or a failed query.
        if (string.IsNullOrEmpty(username)) return "";
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureThuocTable(conn);
                using (var cmd = new MySqlCommand(
                    "SELECT data FROM player_buffs WHERE username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    // ExecuteScalar yields null when no row matches and DBNull when the data
                    // column is NULL, and both map to "".
                    object result = cmd.ExecuteScalar();
                    return (result == null || result == DBNull.Value) ? "" : result.ToString();
                }
            }
            catch (Exception ex) { Debug.LogError("[Thuoc DB] DocThuoc: " + ex.Message); }
        }
        // Reached only when the query threw; the error is logged and the caller sees "" as if the
        // user had no buffs.
        return "";
    }

    /// <summary>Ghi/xóa buff thuốc. data rỗng: xóa bản ghi.</summary>
    public void LuuThuoc(string username, string data)
    {
        // The username check runs inside the delegate, so an empty username still hands a delegate
        // to XepHangGhi, but that delegate returns before opening any connection.
        XepHangGhi(() =>
        {
            if (string.IsNullOrEmpty(username)) return;
            using (var conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    EnsureThuocTable(conn);
                    // A null or empty data value selects DELETE, so clearing buffs removes the row
                    // rather than storing an empty string; DocThuoc reads "" in both cases.
                    using (var cmd = new MySqlCommand(
                        string.IsNullOrEmpty(data)
                            ? "DELETE FROM player_buffs WHERE username=@u;"
                            : @"INSERT INTO player_buffs (username, data) VALUES (@u, @d)
                            ON DUPLICATE KEY UPDATE data=@d;", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        // @d is bound only for the upsert text, because the DELETE statement has
                        // no @d placeholder.
                        if (!string.IsNullOrEmpty(data))
                            cmd.Parameters.AddWithValue("@d", data);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[Thuoc DB] LuuThuoc: " + ex.Message); }
            }
        });
    }

    //  TẦNG ĐÊM (Linh hồn + lock đêm)

    /// <summary> Tạo bảng linh hồn / tăng cường nếu chưa có. Lazy: chỉ chạy 1 lần. </summary>
    void EnsureNightHunterTable(MySqlConnection conn)
    {
        // Same lazy pattern: the flag is set after a successful CREATE, so a failed creation is
        // retried on the next call.
        if (xong_EnsureNightHunterTable) return;
        // last_locked_night defaults to -1, the same value LoadNightHunter reports for an account
        // with no row.
        using (var c = new MySqlCommand(@"
            CREATE TABLE IF NOT EXISTS night_hunter (
                username          VARCHAR(50) PRIMARY KEY,
                char_name         VARCHAR(50) NOT NULL DEFAULT '',
                souls             BIGINT      NOT NULL DEFAULT 0,
                upgrades          TEXT,
                last_locked_night INT         NOT NULL DEFAULT -1
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ", conn))
            c.ExecuteNonQuery();
        xong_EnsureNightHunterTable = true;
    }

    /// <summary> Đọc linh hồn / upgrades / lock của 1 account. Không có: trả về mặc định. Lỗi DB: trả về false. </summary>
    public bool LoadNightHunter(string username, out long souls, out string upgradesJson,
                                out int lastLockedNight)
    {
        // The out parameters get their defaults first, so every return path leaves them set: souls
        // 0, upgrades "", lock -1.
        souls = 0; upgradesJson = ""; lastLockedNight = -1;
        // An empty username is treated like a missing row and reports success with the defaults,
        // not an error.
        if (string.IsNullOrEmpty(username)) return true;
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureNightHunterTable(conn);
                using (var cmd = new MySqlCommand(
                    "SELECT souls, upgrades, last_locked_night FROM night_hunter WHERE username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@u", username);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            souls = Convert.ToInt64(r["souls"]);
                            // upgrades is the only nullable column in the table, so it is checked
                            // with IsDBNull and mapped to "".
                            upgradesJson = r.IsDBNull(r.GetOrdinal("upgrades")) ? "" : r.GetString("upgrades");
                            lastLockedNight = Convert.ToInt32(r["last_locked_night"]);
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[NightHunter DB] LoadNightHunter: " + ex.Message); return false; }
        }
        // true covers both a loaded row and a missing row, which callers can tell apart only by
        // the defaults. false means a database error, and the out values may then hold defaults or
        // partly read values.
        return true;
    }

    /// <summary> Ghi (upsert) linh hồn / upgrades / lock. </summary>
    public void SaveNightHunter(string username, string charName, long souls,
                                string upgradesJson, int lastLockedNight)
    {
        // As in LuuThuoc, the whole write, including the username check, runs inside the delegate
        // given to XepHangGhi.
        XepHangGhi(() =>
        {
            if (string.IsNullOrEmpty(username)) return;
            using (var conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    EnsureNightHunterTable(conn);
                    // Upsert keyed on username that replaces every stored field, so souls and
                    // lastLockedNight must be full current values. A null charName or upgradesJson
                    // is stored as ''.
                    using (var cmd = new MySqlCommand(@"INSERT INTO night_hunter (username, char_name, souls, upgrades, last_locked_night)
                                 VALUES (@u, @n, @s, @g, @l)
                                 ON DUPLICATE KEY UPDATE char_name=@n, souls=@s, upgrades=@g, last_locked_night=@l;", conn))
                    {
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.Parameters.AddWithValue("@n", charName ?? "");
                        cmd.Parameters.AddWithValue("@s", souls);
                        cmd.Parameters.AddWithValue("@g", upgradesJson ?? "");
                        cmd.Parameters.AddWithValue("@l", lastLockedNight);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex) { Debug.LogError("[NightHunter DB] SaveNightHunter: " + ex.Message); }
            }
        });
    }

    //  BANG (Bang hội + Nông trại bang)

    /// <summary> Tạo 5 bảng bang nếu chưa có (lazy, chỉ chạy 1 lần). </summary>
    void EnsureFamTables(MySqlConnection conn)
    {
        // xong_EnsureFamTables is set even if the ALTER below fails, because that failure is
        // swallowed; only a failure of the CREATE batch leaves it false.
        if (xong_EnsureFamTables) return;
        // All five CREATE statements go in one command text. fams.fam_name carries the unique key
        // uq_fam_name that CreateFam uses to detect duplicate names, and fam_members allows one
        // row per username, so a user belongs to at most one fam.
        using (var cmd = new MySqlCommand(@"
            CREATE TABLE IF NOT EXISTS fams (
                fam_id       INT AUTO_INCREMENT PRIMARY KEY,
                fam_name     VARCHAR(32)  NOT NULL,
                leader_user  VARCHAR(50)  NOT NULL,
                icon_id      VARCHAR(50)  NOT NULL DEFAULT '',
                guild_xp     BIGINT       NOT NULL DEFAULT 0,
                member_cap   INT          NOT NULL DEFAULT 5,
                join_fee     INT          NOT NULL DEFAULT 1,
                notice       VARCHAR(255) NOT NULL DEFAULT '',
                farm_rows    INT          NOT NULL DEFAULT 1,
                farm_zone    INT          NOT NULL DEFAULT -1,
                farm_gold    BIGINT       NOT NULL DEFAULT 0,
                farm_xp      BIGINT       NOT NULL DEFAULT 0,
                dona_gold    BIGINT       NOT NULL DEFAULT 0,
                dona_diamond BIGINT       NOT NULL DEFAULT 0,
                created_time BIGINT       NOT NULL DEFAULT 0,
                UNIQUE KEY uq_fam_name (fam_name)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fam_members (
                username           VARCHAR(50) PRIMARY KEY,
                char_name          VARCHAR(50) NOT NULL DEFAULT '',
                fam_id             INT         NOT NULL,
                role               TINYINT     NOT NULL DEFAULT 0,
                contribution       BIGINT      NOT NULL DEFAULT 0,
                total_contribution BIGINT      NOT NULL DEFAULT 0,
                join_time          BIGINT      NOT NULL DEFAULT 0,
                INDEX idx_fam (fam_id)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fam_applications (
                fam_id     INT         NOT NULL,
                username   VARCHAR(50) NOT NULL,
                char_name  VARCHAR(50) NOT NULL DEFAULT '',
                paid_fee   INT         NOT NULL DEFAULT 0,
                apply_time BIGINT      NOT NULL DEFAULT 0,
                PRIMARY KEY (fam_id, username),
                INDEX idx_user (username)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fam_warehouse (
                fam_id    INT          NOT NULL,
                item_name VARCHAR(100) NOT NULL,
                amount    INT          NOT NULL DEFAULT 0,
                PRIMARY KEY (fam_id, item_name)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fam_farm_state (
                fam_id       INT PRIMARY KEY,
                plots_json   MEDIUMTEXT,
                animals_json MEDIUMTEXT
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ", conn))
            cmd.ExecuteNonQuery();
        // Migration cho DB đã tạo trước khi có icon_id: ADD COLUMN nếu thiếu (lỗi nếu đã có: bỏ qua).
        try
        {
            // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a fams table
            // created without icon_id gets the column only here. Without it, reading r["icon_id"]
            // in LoadAllFams and the UPDATE in SaveFam would fail.
            using (var alt = new MySqlCommand(
                "ALTER TABLE fams ADD COLUMN IF NOT EXISTS icon_id VARCHAR(50) NOT NULL DEFAULT '';", conn))
                alt.ExecuteNonQuery();
        }
        catch { /* cột đã tồn tại hoặc MySQL bản cũ không hỗ trợ IF NOT EXISTS */ }
        xong_EnsureFamTables = true;
    }

    /// <summary> Nạp mọi hàng của bảng fams. </summary>
    public List<FamRecord> LoadAllFams()
    {
        // The list is created before the try, so a failure logs and returns whatever rows were
        // already added, possibly none. An empty list does not show whether the table is empty or
        // the read failed.
        var list = new List<FamRecord>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                // SELECT * is read by column name, so the names in EnsureFamTables and these
                // indexers must stay in step.
                using (var cmd = new MySqlCommand("SELECT * FROM fams;", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new FamRecord
                        {
                            famId = Convert.ToInt32(r["fam_id"]),
                            famName = r["fam_name"].ToString(),
                            leaderUser = r["leader_user"].ToString(),
                            iconId = r["icon_id"] == DBNull.Value ? "" : r["icon_id"].ToString(),
                            guildXp = Convert.ToInt64(r["guild_xp"]),
                            memberCap = Convert.ToInt32(r["member_cap"]),
                            joinFee = Convert.ToInt32(r["join_fee"]),
                            notice = r["notice"].ToString(),
                            farmRows = Convert.ToInt32(r["farm_rows"]),
                            farmZone = Convert.ToInt32(r["farm_zone"]),
                            farmGold = Convert.ToInt64(r["farm_gold"]),
                            farmXp = Convert.ToInt64(r["farm_xp"]),
                            donaGold = Convert.ToInt64(r["dona_gold"]),
                            donaDiamond = Convert.ToInt64(r["dona_diamond"]),
                            createdTime = Convert.ToInt64(r["created_time"])
                        });
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] LoadAllFams: " + ex.Message); }
        }
        return list;
    }

    /// <summary> Nạp mọi hàng của bảng fam_members. </summary>
    public List<FamMemberRec> LoadAllFamMembers()
    {
        // Same pattern as LoadAllFams: one FamMemberRec per row, with role read from the stored
        // TINYINT; 2 is the value CreateFam writes for a leader.
        var list = new List<FamMemberRec>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                using (var cmd = new MySqlCommand("SELECT * FROM fam_members;", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new FamMemberRec
                        {
                            username = r["username"].ToString(),
                            charName = r["char_name"].ToString(),
                            famId = Convert.ToInt32(r["fam_id"]),
                            role = Convert.ToInt32(r["role"]),
                            contribution = Convert.ToInt64(r["contribution"]),
                            totalContribution = Convert.ToInt64(r["total_contribution"]),
                            joinTime = Convert.ToInt64(r["join_time"])
                        });
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] LoadAllFamMembers: " + ex.Message); }
        }
        return list;
    }

    /// <summary> Nạp mọi đơn xin gia nhập bang. </summary>
    public List<FamAppRec> LoadAllFamApplications()
    {
        // One FamAppRec per stored row. Because the key is (fam_id, username), one user can hold
        // applications to several fams at once.
        var list = new List<FamAppRec>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                using (var cmd = new MySqlCommand("SELECT * FROM fam_applications;", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new FamAppRec
                        {
                            famId = Convert.ToInt32(r["fam_id"]),
                            username = r["username"].ToString(),
                            charName = r["char_name"].ToString(),
                            paidFee = Convert.ToInt32(r["paid_fee"]),
                            applyTime = Convert.ToInt64(r["apply_time"])
                        });
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] LoadAllFamApplications: " + ex.Message); }
        }
        return list;
    }

    /// <summary> Nạp mọi hàng kho bang: (famId, itemName, amount). </summary>
    public List<KeyValuePair<int, KeyValuePair<string, int>>> LoadAllFamWarehouse()
    {
        // Each row becomes a nested pair whose Key is fam_id and whose Value is (item_name,
        // amount). A fam 7 holding two different items yields two entries with Key 7, so grouping
        // by fam is left to the caller.
        var list = new List<KeyValuePair<int, KeyValuePair<string, int>>>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                using (var cmd = new MySqlCommand("SELECT fam_id, item_name, amount FROM fam_warehouse;", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int fid = Convert.ToInt32(r["fam_id"]);
                        string item = r["item_name"].ToString();
                        int amt = Convert.ToInt32(r["amount"]);
                        list.Add(new KeyValuePair<int, KeyValuePair<string, int>>(
                            fid, new KeyValuePair<string, int>(item, amt)));
                    }
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] LoadAllFamWarehouse: " + ex.Message); }
        }
        return list;
    }

    /// <summary> Nạp trạng thái nông trại bang: (famId, [plotsJson, animalsJson]). </summary>
    public List<KeyValuePair<int, string[]>> LoadAllFamFarmState()
    {
        // Each entry's Value is a two-element array: index 0 is plots_json and index 1 is
        // animals_json, each "" when its column is NULL.
        var list = new List<KeyValuePair<int, string[]>>();
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                using (var cmd = new MySqlCommand("SELECT fam_id, plots_json, animals_json FROM fam_farm_state;", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int fid = Convert.ToInt32(r["fam_id"]);
                        string pj = r.IsDBNull(r.GetOrdinal("plots_json")) ? "" : r.GetString("plots_json");
                        string aj = r.IsDBNull(r.GetOrdinal("animals_json")) ? "" : r.GetString("animals_json");
                        list.Add(new KeyValuePair<int, string[]>(fid, new[] { pj, aj }));
                    }
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] LoadAllFamFarmState: " + ex.Message); }
        }
        return list;
    }

    /// <summary> CreateFam: thêm fams (tên UNIQUE) + thành viên CLAN_LEADER. Trả về id mới, -1 nếu trùng tên, 0 nếu lỗi. </summary>
    public int CreateFam(string famName, string leaderUser, string leaderChar, int joinFee, string iconId)
    {
        // Returns three kinds of value: the new positive fam_id on success, -1 when the name
        // collides, and 0 for any other failure, including a failure to open the connection or
        // create the tables.
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                // One Unix-seconds timestamp is shared by the fam's created_time and the leader's
                // join_time.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Both inserts share this transaction, so a fam row is never committed without its
                // leader row, and any failure rolls both back.
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        int newId;
                        using (var cmd = new MySqlCommand(
                            @"INSERT INTO fams (fam_name, leader_user, join_fee, created_time, icon_id)
                                     VALUES (@n, @u, @f, @t, @ic);", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@n", famName);
                            cmd.Parameters.AddWithValue("@u", leaderUser);
                            cmd.Parameters.AddWithValue("@f", joinFee);
                            cmd.Parameters.AddWithValue("@t", now);
                            cmd.Parameters.AddWithValue("@ic", iconId ?? "");
                            cmd.ExecuteNonQuery();
                            // LastInsertedId is the AUTO_INCREMENT fam_id, read as a long and cast
                            // to int.
                            newId = (int)cmd.LastInsertedId;
                        }
                        // A non-positive id means no usable row, so the transaction is rolled back
                        // and 0 is returned like other failures.
                        if (newId <= 0) { tx.Rollback(); return 0; }
                        // Leader = thành viên CLAN_LEADER ngay (tránh bang "không có đại nguyên soái").
                        using (var cmd2 = new MySqlCommand(
                            @"INSERT INTO fam_members (username, char_name, fam_id, role, join_time)
                                      VALUES (@u, @c, @i, 2, @t)
                                      ON DUPLICATE KEY UPDATE char_name=@c, fam_id=@i, role=2,
                                                              contribution=0, total_contribution=0, join_time=@t;", conn, tx))
                        {
                            // The upsert makes the leader role 2 in the new fam even if the user
                            // already had a fam_members row. That moves them out of their old fam,
                            // resets contribution and total_contribution to 0, and leaves the old
                            // fam with no row for them.
                            cmd2.Parameters.AddWithValue("@u", leaderUser);
                            cmd2.Parameters.AddWithValue("@c", leaderChar ?? "");
                            cmd2.Parameters.AddWithValue("@i", newId);
                            cmd2.Parameters.AddWithValue("@t", now);
                            cmd2.ExecuteNonQuery();
                        }
                        // Commit happens only after both inserts have succeeded.
                        tx.Commit();
                        return newId;
                    }
                    catch (MySqlException sqlEx)
                    {
                        tx.Rollback();
                        // The member insert takes the update path on duplicates, so error 1062
                        // here can only come from the fams insert.
                        if (sqlEx.Number == 1062) return -1; // Duplicate entry: tên bang đã tồn tại.
                        Debug.LogError("[Fam DB] CreateFam: " + sqlEx.Message);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception also rolls back and reports 0, without the -1
                        // duplicate signal.
                        tx.Rollback();
                        Debug.LogError("[Fam DB] CreateFam: " + ex.Message);
                        return 0;
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] CreateFam (kết nối): " + ex.Message); return 0; }
        }
    }

    /// <summary> SaveFam: ghi các cột của hàng fams (UPDATE theo fam_id). </summary>
    public void SaveFam(FamRecord f)
    {
        // Null records and ids of 0 or below are skipped, while CreateFam only ever returns
        // positive ids. An id with no matching row makes the UPDATE change nothing, and no error
        // is logged.
        if (f == null || f.famId <= 0) return;
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                // fam_name and created_time are not in the SET list, so this method cannot change
                // them. Every other column is overwritten from f, so f must hold the full current
                // state.
                using (var cmd = new MySqlCommand(
                    @"UPDATE fams SET guild_xp=@x, member_cap=@c, join_fee=@f, notice=@n,
                                    farm_rows=@r, farm_zone=@z, farm_gold=@fg, farm_xp=@fx,
                                    dona_gold=@dg, dona_diamond=@dd, leader_user=@l, icon_id=@ic
                             WHERE fam_id=@i;", conn))
                {
                    // Parameters bind by name, so the order of these AddWithValue calls need not
                    // follow the SQL.
                    cmd.Parameters.AddWithValue("@ic", f.iconId ?? "");
                    cmd.Parameters.AddWithValue("@x", f.guildXp);
                    cmd.Parameters.AddWithValue("@c", f.memberCap);
                    cmd.Parameters.AddWithValue("@f", f.joinFee);
                    cmd.Parameters.AddWithValue("@n", f.notice ?? "");
                    cmd.Parameters.AddWithValue("@r", f.farmRows);
                    cmd.Parameters.AddWithValue("@z", f.farmZone);
                    cmd.Parameters.AddWithValue("@fg", f.farmGold);
                    cmd.Parameters.AddWithValue("@fx", f.farmXp);
                    cmd.Parameters.AddWithValue("@dg", f.donaGold);
                    cmd.Parameters.AddWithValue("@dd", f.donaDiamond);
                    cmd.Parameters.AddWithValue("@l", f.leaderUser ?? "");
                    cmd.Parameters.AddWithValue("@i", f.famId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] SaveFam: " + ex.Message); }
        }
    }

    /// <summary> DeleteFam: xóa bang khỏi 5 bảng trong giao tác. </summary>
    public void DeleteFam(int famId)
    {
        // Same guard as SaveFam: ids of 0 or below are ignored without a log.
        if (famId <= 0) return;
        using (var conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                EnsureFamTables(conn);
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        // Child tables are cleared before the fams row itself. No foreign keys are
                        // declared, so the transaction, not the schema, makes the five deletes
                        // all-or-nothing.
                        string[] sqls = {
                            "DELETE FROM fam_members     WHERE fam_id=@i;",
                            "DELETE FROM fam_applications WHERE fam_id=@i;",
                            "DELETE FROM fam_warehouse   WHERE fam_id=@i;",
                            "DELETE FROM fam_farm_state  WHERE fam_id=@i;",
                            "DELETE FROM fams            WHERE fam_id=@i;" };
                        // Each statement gets its own command bound to the same connection, the
                        // same transaction and the same @i value.
                        foreach (var s in sqls)
                            using (var cmd = new MySqlCommand(s, conn, tx))
                            {
                                cmd.Parameters.AddWithValue("@i", famId);
                                cmd.ExecuteNonQuery();
                            }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failed delete rolls back every earlier delete in the loop, leaving the
                        // fam intact, and the caller gets no signal besides the log.
                        tx.Rollback();
                        Debug.LogError("[Fam DB] DeleteFam: " + ex.Message);
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[Fam DB] DeleteFam (kết nối): " + ex.Message); }
        }
    }
}
