/*
 * Stores fam and football-tournament data in MySQL for DatabaseManager: fam members, applications,
 * warehouse items and farm state, coin and diamond changes and mail for offline accounts, and
 * tournaments, teams and matches. Each method opens its own MySqlConnection from connectionString,
 * runs parameterized commands and disposes the connection on exit. Exceptions are caught and
 * logged, so callers get null, 0, an empty or partial list, or nothing at all instead of an
 * exception. Some writes are wrapped in a delegate passed to XepHangGhi, so their input checks run
 * only when that delegate runs. The football methods call EnsureFootballTables first, and it uses
 * the shared xong_EnsureFootballTables flag so the CREATE batch succeeds at most once.
 */
using UnityEngine;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using UnityEngine.SceneManagement;

public partial class DatabaseManager : MonoBehaviour
{
    // ================== BẢNG BANG HỘI ==================
    public void UpsertFamMember(FamMemberRec m)
    {
        // A null record or an empty username returns without opening a connection, because
        // username is the first column of the row.
        if (m == null || string.IsNullOrEmpty(m.username)) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                // EnsureFamTables runs on the open connection before every fam query in this file,
                // so the fam tables are in place before any statement that uses them.
                conn.Open(); EnsureFamTables(conn);
                // If the insert collides with an existing key, every listed column is overwritten
                // with the record's values. The stored row always ends up as a full copy of the
                // record, not a merge with the old one.
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO fam_members (username, char_name, fam_id, role, contribution, total_contribution, join_time)
                             VALUES (@u, @c, @i, @r, @p, @tp, @t)
                             ON DUPLICATE KEY UPDATE char_name=@c, fam_id=@i, role=@r,
                                                     contribution=@p, total_contribution=@tp, join_time=@t;", conn))
                {
                    // A null charName is stored as an empty string.
                    cmd.Parameters.AddWithValue("@u", m.username); cmd.Parameters.AddWithValue("@c", m.charName ?? "");
                    cmd.Parameters.AddWithValue("@i", m.famId); cmd.Parameters.AddWithValue("@r", m.role);
                    cmd.Parameters.AddWithValue("@p", m.contribution); cmd.Parameters.AddWithValue("@tp", m.totalContribution);
                    cmd.Parameters.AddWithValue("@t", m.joinTime); cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[Fam DB] UpsertFamMember: " + e.Message); }
        }
    }

    public void DeleteFamMember(string username)
    {
        // An empty username returns without touching the database. A name that matches no row
        // deletes nothing and raises no error.
        if (string.IsNullOrEmpty(username)) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFamTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM fam_members WHERE username=@u;", conn))
                { cmd.Parameters.AddWithValue("@u", username); cmd.ExecuteNonQuery(); }
            }
            catch (Exception e) { Debug.LogError("[Fam DB] DeleteFamMember: " + e.Message); }
        }
    }

    public void InsertFamApplication(FamAppRec a)
    {
        // A null application or an empty username is skipped. On a key collision the name, fee and
        // time are replaced, so a repeat application overwrites the earlier one.
        if (a == null || string.IsNullOrEmpty(a.username)) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFamTables(conn);
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO fam_applications (fam_id, username, char_name, paid_fee, apply_time)
                             VALUES (@i, @u, @c, @f, @t)
                             ON DUPLICATE KEY UPDATE char_name=@c, paid_fee=@f, apply_time=@t;", conn))
                {
                    cmd.Parameters.AddWithValue("@i", a.famId); cmd.Parameters.AddWithValue("@u", a.username);
                    cmd.Parameters.AddWithValue("@c", a.charName ?? ""); cmd.Parameters.AddWithValue("@f", a.paidFee);
                    cmd.Parameters.AddWithValue("@t", a.applyTime); cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[Fam DB] InsertFamApplication: " + e.Message); }
        }
    }

    public void DeleteFamApplication(int famId, string username)
    {
        // Only an empty username is checked. famId is sent as given, so a non-matching id deletes
        // nothing.
        if (string.IsNullOrEmpty(username)) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFamTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM fam_applications WHERE fam_id=@i AND username=@u;", conn))
                {
                    cmd.Parameters.AddWithValue("@i", famId); cmd.Parameters.AddWithValue("@u", username);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[Fam DB] DeleteFamApplication: " + e.Message); }
        }
    }

    /// <summary>
    /// The work runs as a delegate passed to XepHangGhi, so the famId and item-name checks below
    /// run when that delegate executes, not when this method is called.
    /// </summary>
    public void SaveFamWarehouseItem(int famId, string itemName, int amount)
    {
        // Ghi qua hàng đợi để không chặn luồng game.
        XepHangGhi(() =>
        {
            // A famId of 0 or below, or an empty item name, drops the write and logs nothing.
            if (famId <= 0 || string.IsNullOrEmpty(itemName)) return;
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open(); EnsureFamTables(conn);
                    // An amount of zero or less removes the item row instead of storing a
                    // non-positive count. For example, amount 0 for an item deletes it, and the
                    // return skips the upsert.
                    if (amount <= 0)
                    {
                        using (MySqlCommand cmd = new MySqlCommand("DELETE FROM fam_warehouse WHERE fam_id=@i AND item_name=@n;", conn))
                        { cmd.Parameters.AddWithValue("@i", famId); cmd.Parameters.AddWithValue("@n", itemName); cmd.ExecuteNonQuery(); }
                        return;
                    }
                    // The amount is an absolute value, not a delta. If 12 are stored and amount is
                    // 5, the row ends with 5, so callers must pass the new total.
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"INSERT INTO fam_warehouse (fam_id, item_name, amount)
                                 VALUES (@i, @n, @a)
                                 ON DUPLICATE KEY UPDATE amount=@a;", conn))
                    {
                        cmd.Parameters.AddWithValue("@i", famId); cmd.Parameters.AddWithValue("@n", itemName);
                        cmd.Parameters.AddWithValue("@a", amount); cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e) { Debug.LogError("[Fam DB] SaveFamWarehouseItem: " + e.Message); }
            }
        });
    }

    /// <summary>Cộng/trừ xu và kim cương của một tài khoản OFFLINE.
    /// Trừ sẽ không cho xuống dưới 0. Chạy qua hàng đợi ghi.</summary>
    public void AddOfflineCurrency(string username, int addCoins, int addDiamonds)
    {
        // Both checks below run inside the delegate. A call with zero coins and zero diamonds
        // never opens a connection.
        XepHangGhi(() =>
        {
            if (string.IsNullOrEmpty(username)) return;
            if (addCoins == 0 && addDiamonds == 0) return;
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // GREATEST clamps each balance at 0. With 30 coins and addCoins = -50, coins
                    // becomes GREATEST(-20, 0) = 0. An unknown username matches no row and changes
                    // nothing.
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"UPDATE accounts
                                 SET coins    = GREATEST(coins + @c, 0),
                                     diamonds = GREATEST(diamonds + @d, 0)
                                 WHERE username=@u;", conn))
                    {
                        cmd.Parameters.AddWithValue("@c", addCoins);
                        cmd.Parameters.AddWithValue("@d", addDiamonds);
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e) { Debug.LogError("[Fam DB] AddOfflineCurrency: " + e.Message); }
            }
        });
    }

    /// <summary>Gửi THƯ kèm quà vào hộp thư ingame của một nhân vật OFFLINE. Đọc-sửa-ghi cột JSON
    /// accounts.mail_data theo định dạng PlayerMailbox (MailData.itemName/itemAmount).
    /// Nếu người nhận đang online, ta gửi luôn qua PlayerMailbox.</summary>
    public void GuiThuVatPhamOffline(string tenNhanVat, string tieuDe, string noiDung,
                                     string tenVatPham, int soLuong, int xu = 0, int kimCuong = 0)
    {
        // An empty name skips the online lookup and goes to the queued path, whose delegate then
        // returns at its own name check.
        if (!string.IsNullOrEmpty(tenNhanVat))
        {
            PlayerMailbox nguoiNhanOnline = null;
            try
            {
                // Scans every live PlayerStats and takes the first server-initialized one whose
                // synced playerName equals the target name. That player's PlayerMailbox becomes
                // the online recipient.
                foreach (var ps in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                {
                    if (ps != null && ps.IsServerInitialized && ps.playerName.Value == tenNhanVat)
                    {
                        nguoiNhanOnline = ps.GetComponent<PlayerMailbox>();
                        break;
                    }
                }
            }
            catch (UnityEngine.UnityException) { nguoiNhanOnline = null; }
            // An online recipient gets the mail directly through SendMail, and the return means
            // nothing is written to accounts.mail_data.
            if (nguoiNhanOnline != null)
            {
                // An item counts only with a non-empty name and a positive amount. Without one,
                // the mail goes out only if coins or diamonds are positive, and the item fields
                // are sent as "" and 0.
                bool coVatPham = !string.IsNullOrEmpty(tenVatPham) && soLuong > 0;
                if (!coVatPham && xu <= 0 && kimCuong <= 0) return;
                nguoiNhanOnline.SendMail(tieuDe, noiDung, xu, kimCuong,
                    coVatPham ? tenVatPham : "", coVatPham ? soLuong : 0);
                return;
            }
        }
        // The offline path repeats the same checks inside the delegate because it runs later and
        // on its own.
        XepHangGhi(() =>
        {
            if (string.IsNullOrEmpty(tenNhanVat)) return;
            bool coVatPham = !string.IsNullOrEmpty(tenVatPham) && soLuong > 0;
            if (!coVatPham && xu <= 0 && kimCuong <= 0) return;
            // When there is no item, the captured item name and amount are reset to "" and 0, so a
            // stray amount never appears on a mail without an item.
            if (!coVatPham) { tenVatPham = ""; soLuong = 0; }
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    string username = null; string dataCu = "";
                    // The character is found by char_name and only the first match is used. Its
                    // username becomes the key for the write-back below.
                    using (MySqlCommand cmdFind = new MySqlCommand("SELECT username, mail_data FROM accounts WHERE char_name = @cn LIMIT 1", conn))
                    {
                        cmdFind.Parameters.AddWithValue("@cn", tenNhanVat);
                        using (MySqlDataReader r = cmdFind.ExecuteReader())
                        {
                            // If no account has that character name, a warning is logged and
                            // nothing is written.
                            if (!r.Read()) { Debug.LogWarning($"[DB] Không thấy nhân vật '{tenNhanVat}' để gửi thư."); return; }
                            username = r.GetString(0); dataCu = r.IsDBNull(1) ? "" : r.GetString(1);
                        }
                    }
                    PlaytimeSave save = null;
                    // A null, empty, "{}" or "[]" mailbox is treated as no saved data and gets a
                    // fresh PlaytimeSave.
                    if (!string.IsNullOrEmpty(dataCu) && dataCu != "{}" && dataCu != "[]")
                    {
                        try { save = JsonUtility.FromJson<PlaytimeSave>(dataCu); }
                        catch (Exception pe) { Debug.LogError($"[DB] Hộp thư của '{username}' không đọc được, bỏ gửi: {pe.Message}"); return; }
                    }
                    // A new save starts with today's local date as yyyy-MM-dd and zero played
                    // seconds.
                    if (save == null) save = new PlaytimeSave { lastLoginDate = DateTime.Now.ToString("yyyy-MM-dd"), totalPlayedSeconds = 0f };
                    if (save.savedMails == null) save.savedMails = new List<MailData>();
                    // The new mail is appended after any existing mails with a fresh GUID as its
                    // id and isClaimed false. Earlier mails in the save are kept.
                    save.savedMails.Add(new MailData
                    {
                        mailID = Guid.NewGuid().ToString(), title = tieuDe, content = noiDung,
                        itemName = tenVatPham, itemAmount = soLuong, coins = xu, diamonds = kimCuong, isClaimed = false
                    });
                    // The whole PlaytimeSave is serialized and written back, so every field read
                    // from mail_data is saved along with the added mail.
                    using (MySqlCommand cmd = new MySqlCommand("UPDATE accounts SET mail_data = @m WHERE username = @u", conn))
                    {
                        cmd.Parameters.AddWithValue("@m", JsonUtility.ToJson(save));
                        cmd.Parameters.AddWithValue("@u", username);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e) { Debug.LogError("[DB] GuiThuVatPhamOffline: " + e.Message); }
            }
        });
    }

    /// <summary>
    /// Queued through XepHangGhi. A famId of 0 or below drops the write.
    /// </summary>
    public void SaveFamFarmState(int famId, string plotsJson, string animalsJson)
    {
        XepHangGhi(() =>
        {
            if (famId <= 0) return;
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open(); EnsureFamTables(conn);
                    // Keeps one row per fam_id, going by the upsert. Both JSON columns are
                    // replaced together on each save, and a null argument is stored as an empty
                    // string.
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"INSERT INTO fam_farm_state (fam_id, plots_json, animals_json)
                                 VALUES (@i, @p, @a)
                                 ON DUPLICATE KEY UPDATE plots_json=@p, animals_json=@a;", conn))
                    {
                        cmd.Parameters.AddWithValue("@i", famId);
                        cmd.Parameters.AddWithValue("@p", plotsJson ?? "");
                        cmd.Parameters.AddWithValue("@a", animalsJson ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e) { Debug.LogError("[Fam DB] SaveFamFarmState: " + e.Message); }
            }
        });
    }

    // ================== BẢNG GIẢI BÓNG ĐÁ ==================
    void EnsureFootballTables(MySqlConnection conn)
    {
        // Once the flag is set, later calls skip the CREATE batch. The flag is set only after
        // ExecuteNonQuery returns, so a failed batch is tried again on the next call.
        if (xong_EnsureFootballTables) return;
        // All four CREATE TABLE IF NOT EXISTS statements go out in one command. uq_ngay allows one
        // tournament per day/month/year, uq_giai_fam allows one team per fam per tournament, and
        // team ids of -1 in fb_matches mark an empty slot until it is filled.
        using (MySqlCommand cmd = new MySqlCommand(@"
            CREATE TABLE IF NOT EXISTS fb_tournaments (
                tour_id         INT AUTO_INCREMENT PRIMARY KEY,
                day             INT NOT NULL,
                month           INT NOT NULL,
                year            INT NOT NULL,
                state           TINYINT NOT NULL DEFAULT 0,
                champion_fam    INT NOT NULL DEFAULT 0,
                top_scorer_user VARCHAR(50) NOT NULL DEFAULT '',
                created_time    BIGINT NOT NULL DEFAULT 0,
                UNIQUE KEY uq_ngay (day, month, year)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fb_teams (
                team_id    INT AUTO_INCREMENT PRIMARY KEY,
                tour_id    INT NOT NULL,
                fam_id     INT NOT NULL,
                fam_name   VARCHAR(32) NOT NULL DEFAULT '',
                fam_icon   VARCHAR(50) NOT NULL DEFAULT '',
                players    TEXT,
                seed       INT NOT NULL DEFAULT 0,
                eliminated TINYINT NOT NULL DEFAULT 0,
                UNIQUE KEY uq_giai_fam (tour_id, fam_id),
                INDEX idx_giai (tour_id)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fb_matches (
                match_id  INT AUTO_INCREMENT PRIMARY KEY,
                tour_id   INT NOT NULL,
                round     INT NOT NULL,
                slot      INT NOT NULL,
                pitch     INT NOT NULL DEFAULT 0,
                team1_id  INT NOT NULL DEFAULT -1,
                team2_id  INT NOT NULL DEFAULT -1,
                score1    INT NOT NULL DEFAULT 0,
                score2    INT NOT NULL DEFAULT 0,
                winner_team_id INT NOT NULL DEFAULT -1,
                state     TINYINT NOT NULL DEFAULT 0,
                INDEX idx_giai_vong (tour_id, round)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

            CREATE TABLE IF NOT EXISTS fb_scorers (
                tour_id   INT NOT NULL,
                username  VARCHAR(50) NOT NULL,
                char_name VARCHAR(50) NOT NULL DEFAULT '',
                fam_id    INT NOT NULL DEFAULT 0,
                goals     INT NOT NULL DEFAULT 0,
                PRIMARY KEY (tour_id, username)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
        ", conn)) { cmd.ExecuteNonQuery(); }
        xong_EnsureFootballTables = true;
    }

    // ---- Giải đấu ----
    public FbTournament LoadTournament(int day, int month, int year)
    {
        // Returns null both when no tournament exists for the date and when the query fails, so
        // callers cannot tell the two apart.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM fb_tournaments WHERE day=@d AND month=@m AND year=@y;", conn))
                {
                    cmd.Parameters.AddWithValue("@d", day); cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        // Because of uq_ngay, at most one row can match, so only the first row is
                        // read.
                        if (!r.Read()) return null;
                        return new FbTournament
                        {
                            tourId = Convert.ToInt32(r["tour_id"]),
                            day = Convert.ToInt32(r["day"]), month = Convert.ToInt32(r["month"]), year = Convert.ToInt32(r["year"]),
                            state = Convert.ToInt32(r["state"]),
                            championFamId = Convert.ToInt32(r["champion_fam"]),
                            topScorerUser = r["top_scorer_user"].ToString(),
                            createdTime = Convert.ToInt64(r["created_time"])
                        };
                    }
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] LoadTournament: " + e.Message); return null; }
        }
    }

    /// <summary>
    /// Returns the new tour_id, or 0 on failure. A second tournament for the same date breaks
    /// uq_ngay, which logs an error and returns 0.
    /// </summary>
    public int CreateTournament(int day, int month, int year)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO fb_tournaments (day, month, year, state, created_time)
                             VALUES (@d, @m, @y, 0, @t);", conn))
                {
                    cmd.Parameters.AddWithValue("@d", day); cmd.Parameters.AddWithValue("@m", month);
                    cmd.Parameters.AddWithValue("@y", year);
                    // created_time is stored as Unix seconds in UTC. The state starts at 0, and
                    // champion and top scorer take their column defaults.
                    cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    cmd.ExecuteNonQuery();
                    // LastInsertedId is the AUTO_INCREMENT tour_id produced by this insert on this
                    // connection.
                    return (int)cmd.LastInsertedId;
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] CreateTournament: " + e.Message); return 0; }
        }
    }

    /// <summary>
    /// Needs a positive tourId, that is, one from CreateTournament or LoadTournament. Only state,
    /// champion and top scorer change; the date and created_time stay fixed.
    /// </summary>
    public void SaveTournament(FbTournament t)
    {
        if (t == null || t.tourId <= 0) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand(
                    @"UPDATE fb_tournaments SET state=@s, champion_fam=@c, top_scorer_user=@u
                             WHERE tour_id=@i;", conn))
                {
                    cmd.Parameters.AddWithValue("@s", t.state); cmd.Parameters.AddWithValue("@c", t.championFamId);
                    cmd.Parameters.AddWithValue("@u", t.topScorerUser ?? ""); cmd.Parameters.AddWithValue("@i", t.tourId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] SaveTournament: " + e.Message); }
        }
    }

    // ---- Đội ----
    public int InsertTeam(FbTeam team)
    {
        // Returns the new team_id, or 0 for a null team, a failure, or a duplicate registration.
        if (team == null) return 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO fb_teams (tour_id, fam_id, fam_name, fam_icon, players, seed)
                             VALUES (@t, @f, @n, @ic, @p, @s);", conn))
                {
                    cmd.Parameters.AddWithValue("@t", team.tourId); cmd.Parameters.AddWithValue("@f", team.famId);
                    cmd.Parameters.AddWithValue("@n", team.famName ?? ""); cmd.Parameters.AddWithValue("@ic", team.famIcon ?? "");
                    // Player names are joined with '|', and LoadTeams splits them on the same
                    // character. A null array is stored as an empty string, and a name containing
                    // '|' would load back as two entries.
                    cmd.Parameters.AddWithValue("@p", string.Join("|", team.players ?? new string[0]));
                    // eliminated is not written here, so a new team starts at the column default
                    // of 0.
                    cmd.Parameters.AddWithValue("@s", team.seed);
                    cmd.ExecuteNonQuery();
                    return (int)cmd.LastInsertedId;
                }
            }
            catch (MySqlException me) { if (me.Number == 1062) return 0; Debug.LogError("[Football DB] InsertTeam: " + me.Message); return 0; }
            catch (Exception e) { Debug.LogError("[Football DB] InsertTeam: " + e.Message); return 0; }
        }
    }

    /// <summary>
    /// Deletes by tournament and fam rather than team_id. It does not touch fb_matches rows that
    /// still point to the team's id.
    /// </summary>
    public void DeleteTeam(int tourId, int famId)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM fb_teams WHERE tour_id=@t AND fam_id=@f;", conn))
                { cmd.Parameters.AddWithValue("@t", tourId); cmd.Parameters.AddWithValue("@f", famId); cmd.ExecuteNonQuery(); }
            }
            catch (Exception e) { Debug.LogError("[Football DB] DeleteTeam: " + e.Message); }
        }
    }

    /// <summary>
    /// The list is created before the connection opens, so a failure returns an empty list, or the
    /// rows read before the error.
    /// </summary>
    public List<FbTeam> LoadTeams(int tourId)
    {
        List<FbTeam> list = new List<FbTeam>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                // Rows come sorted by seed, with team_id breaking ties, so teams with equal seeds
                // keep their insert order.
                using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM fb_teams WHERE tour_id=@t ORDER BY seed, team_id;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tourId);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // A NULL or empty players column loads as an empty array. Otherwise
                            // "a|b" becomes {"a", "b"}.
                            string ps = r["players"] == DBNull.Value ? "" : r["players"].ToString();
                            list.Add(new FbTeam
                            {
                                teamId = Convert.ToInt32(r["team_id"]), tourId = Convert.ToInt32(r["tour_id"]),
                                famId = Convert.ToInt32(r["fam_id"]), famName = r["fam_name"].ToString(), famIcon = r["fam_icon"].ToString(),
                                players = string.IsNullOrEmpty(ps) ? new string[0] : ps.Split('|'),
                                seed = Convert.ToInt32(r["seed"]), eliminated = Convert.ToInt32(r["eliminated"]) != 0
                            });
                        }
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] LoadTeams: " + e.Message); }
        }
        return list;
    }

    /// <summary>
    /// Needs a positive teamId from InsertTeam or LoadTeams. Only seed and eliminated are updated,
    /// with the bool stored as 1 or 0.
    /// </summary>
    public void SaveTeamSeedAndState(FbTeam t)
    {
        if (t == null || t.teamId <= 0) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand("UPDATE fb_teams SET seed=@s, eliminated=@e WHERE team_id=@i;", conn))
                {
                    cmd.Parameters.AddWithValue("@s", t.seed); cmd.Parameters.AddWithValue("@e", t.eliminated ? 1 : 0);
                    cmd.Parameters.AddWithValue("@i", t.teamId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] SaveTeamSeedAndState: " + e.Message); }
        }
    }

    // ---- Trận ----
    public int InsertMatch(FbMatch m)
    {
        // Returns the new match_id, or 0 for a null match or a failure.
        if (m == null) return 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                // Scores and winner are not written here, so a new match starts at 0–0 with
                // winner_team_id -1.
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO fb_matches (tour_id, round, slot, pitch, team1_id, team2_id, state)
                             VALUES (@t, @r, @sl, @p, @a, @b, @st);", conn))
                {
                    cmd.Parameters.AddWithValue("@t", m.tourId); cmd.Parameters.AddWithValue("@r", m.round);
                    cmd.Parameters.AddWithValue("@sl", m.slot); cmd.Parameters.AddWithValue("@p", m.pitch);
                    cmd.Parameters.AddWithValue("@a", m.team1Id); cmd.Parameters.AddWithValue("@b", m.team2Id);
                    cmd.Parameters.AddWithValue("@st", m.state);
                    cmd.ExecuteNonQuery();
                    return (int)cmd.LastInsertedId;
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] InsertMatch: " + e.Message); return 0; }
        }
    }

    /// <summary>
    /// Needs a positive matchId. Tournament, round and slot stay fixed, while pitch, both teams,
    /// both scores, winner and state are overwritten from the object.
    /// </summary>
    public void SaveMatch(FbMatch m)
    {
        if (m == null || m.matchId <= 0) return;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                using (MySqlCommand cmd = new MySqlCommand(
                    @"UPDATE fb_matches SET pitch=@p, team1_id=@a, team2_id=@b,
                                    score1=@s1, score2=@s2, winner_team_id=@w, state=@st
                             WHERE match_id=@i;", conn))
                {
                    cmd.Parameters.AddWithValue("@p", m.pitch); cmd.Parameters.AddWithValue("@a", m.team1Id);
                    cmd.Parameters.AddWithValue("@b", m.team2Id); cmd.Parameters.AddWithValue("@s1", m.score1);
                    cmd.Parameters.AddWithValue("@s2", m.score2); cmd.Parameters.AddWithValue("@w", m.winnerTeamId);
                    cmd.Parameters.AddWithValue("@st", m.state); cmd.Parameters.AddWithValue("@i", m.matchId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] SaveMatch: " + e.Message); }
        }
    }

    /// <summary>
    /// The list is created before the query, so a failure yields an empty list, or the matches read
    /// before the error.
    /// </summary>
    public List<FbMatch> LoadMatches(int tourId)
    {
        List<FbMatch> list = new List<FbMatch>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open(); EnsureFootballTables(conn);
                // Rows are sorted by round and then slot, so the list walks the bracket one round
                // at a time.
                using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM fb_matches WHERE tour_id=@t ORDER BY round, slot;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tourId);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new FbMatch
                            {
                                matchId = Convert.ToInt32(r["match_id"]), tourId = Convert.ToInt32(r["tour_id"]),
                                round = Convert.ToInt32(r["round"]), slot = Convert.ToInt32(r["slot"]), pitch = Convert.ToInt32(r["pitch"]),
                                team1Id = Convert.ToInt32(r["team1_id"]), team2Id = Convert.ToInt32(r["team2_id"]),
                                score1 = Convert.ToInt32(r["score1"]), score2 = Convert.ToInt32(r["score2"]),
                                winnerTeamId = Convert.ToInt32(r["winner_team_id"]), state = Convert.ToInt32(r["state"])
                            });
                }
            }
            catch (Exception e) { Debug.LogError("[Football DB] LoadMatches: " + e.Message); }
        }
        return list;
    }
}
