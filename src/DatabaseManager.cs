/*
 * Stores a game server's account, world and village-election data in MySQL, and every query runs
 * on a fresh connection built from connectionString. A player save goes through GhiCoThuTu, keyed
 * by "acc:" plus the username, and then into GhiPlayerData. GhiPlayerData hashes each text blob
 * and writes only the columns whose hash differs from a per-user fingerprint held in vanTay; that
 * fingerprint moves forward only after a successful UPDATE. World state and the election budget
 * are handed to XepHangGhi, donations run on Task.Run, and the other methods run on the caller's
 * thread. Exceptions are caught and logged, and reads fall back to placeholder values ("{}", empty
 * strings, empty lists or default) instead of throwing.
 */
using UnityEngine;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using FishNet.Object; 
using System;
using System.Text;
using System.Security.Cryptography;

public partial class DatabaseManager : MonoBehaviour
{
    /// <summary>
    /// Returns the fixed success string at the end and an explanatory message string in every other
    /// case, so callers compare the returned text rather than test a flag.
    /// </summary>
    public string ChangePassword(string user, string oldPass, string newPass)
    {
        // A null or empty value in any of the three fields returns before any database work is
        // done.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(oldPass) || string.IsNullOrEmpty(newPass)) return "Vui lòng nhập đầy đủ thông tin!";
        // Only the new password's length is checked: "abc12" has five characters and is rejected,
        // while "abc123" passes.
        if (newPass.Length < 6) return "Mật khẩu mới phải chứa ít nhất 6 ký tự!";

        // The stored value is the output of BamMatKhauCoMuoi, not the typed text, and it is
        // computed before the connection opens.
        string newHash = BamMatKhauCoMuoi(newPass);

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                
                // 1. Kiểm tra tài khoản có tồn tại và mật khẩu cũ có khớp không
                using (MySqlCommand checkCmd = new MySqlCommand("SELECT password FROM accounts WHERE username = @user", conn))
                {
                    // ExecuteScalar gives null when no account row matches, and the as-cast also
                    // gives null for DBNull, so in both cases KhopMatKhau receives null as the
                    // stored value.
                    checkCmd.Parameters.AddWithValue("@user", user);
                    
                    // Whatever KhopMatKhau returns is the only gate between the lookup and the
                    // UPDATE below.
                    if (!KhopMatKhau(oldPass, checkCmd.ExecuteScalar() as string)) return "Tài khoản hoặc mật khẩu cũ không chính xác!";
                }

                // 2. Cập nhật mật khẩu mới
                using (MySqlCommand updateCmd = new MySqlCommand("UPDATE accounts SET password = @newPass WHERE username = @user", conn))
                {
                    updateCmd.Parameters.AddWithValue("@newPass", newHash);
                    updateCmd.Parameters.AddWithValue("@user", user);
                    // The affected-row count is ignored, so success is reported as soon as the
                    // statement runs without throwing.
                    updateCmd.ExecuteNonQuery();
                }

                return "Thành công";
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[DatabaseManager] Lỗi đổi mật khẩu: " + ex.Message);
                // The raw exception message goes back to the caller as well as to the log.
                return "Lỗi hệ thống: " + ex.Message;
            }
            finally
            {
                // The using block would also dispose the connection; this Close runs on every
                // path, including the early return at the password check.
                conn.Close();
            }
        }
    }

    /// <summary>
    /// Diff-mode save: only the blob columns whose content hash has changed since this user's last
    /// successful write are sent.
    /// </summary>
    public void SavePlayerData(string user, int level, float currentXP, float currentHealth, 
        int coins, int diamonds, 
        string invData, string deliveryData, string mailData, string cookingData, string miningData, string skillData, string petsData,
        int crimePoints = 0, int crimeNgay = -1)
    {
        // The "acc:" prefix plus the username is the key passed to GhiCoThuTu, and the write body
        // is captured in a lambda that carries all arguments. The trailing false selects diff
        // mode, both in the lambda and in the call itself.
        GhiCoThuTu("acc:" + user, () => GhiPlayerData(user, level, currentXP, currentHealth, coins, diamonds,
            invData, deliveryData, mailData, cookingData, miningData, skillData, petsData, crimePoints, crimeNgay, false), false);
    }

    /// <summary>
    /// Bản KHÔNG Diff: ghi thẳng mọi cột bỏ qua so sánh hash.
    /// </summary>
    public void SavePlayerDataNgay(string user, int level, float currentXP, float currentHealth, 
        int coins, int diamonds, 
        string invData, string deliveryData, string mailData, string cookingData, string miningData, string skillData, string petsData,
        int crimePoints = 0, int crimeNgay = -1)
    {
        // Same as SavePlayerData, except that true is passed both to GhiPlayerData (forcing every
        // column) and to GhiCoThuTu.
        GhiCoThuTu("acc:" + user, () => GhiPlayerData(user, level, currentXP, currentHealth, coins, diamonds,
            invData, deliveryData, mailData, cookingData, miningData, skillData, petsData, crimePoints, crimeNgay, true), true);
    }

    // Thân thực tế của lần ghi (chạy trên luồng ghi tuần tự).
    private void GhiPlayerData(string user, int level, float currentXP, float currentHealth,
        int coins, int diamonds,
        string invData, string deliveryData, string mailData, string cookingData, string miningData, string skillData, string petsData,
        int crimePoints, int crimeNgay, bool ghiDuMoiCot)
    {
        // A save with a null or empty username is dropped silently, with no log entry.
        if (string.IsNullOrEmpty(user)) return;

        // Bam turns each blob into an int fingerprint; comparing these fingerprints against the
        // stored ones in vanTay decides which columns go into the UPDATE.
        int cInv = Bam(invData), cDel = Bam(deliveryData), cMail = Bam(mailData),
            cCook = Bam(cookingData), cMin = Bam(miningData), cSk = Bam(skillData), cPet = Bam(petsData);

        VanTayGhi v;
        // The lock covers both the dictionary and the fingerprint fields, because saves for
        // different users can reach this method on other threads.
        lock (vanTay)
        {
            // A user's first save creates a fingerprint entry, which then stays in vanTay for
            // later saves.
            if (!vanTay.TryGetValue(user, out v))
            {
                v = new VanTayGhi();
                vanTay[user] = v;
            }
            // Ghi đủ mọi cột: xóa vân tay cũ để mọi cột đều khác hash hiện tại.
            if (ghiDuMoiCot) { v.inv = v.delivery = v.mail = v.cooking = v.mining = v.skill = v.pets = 0; 
                // Cột có hash bằng 0 cũng phải được ghi
                if (cInv == 0) v.inv = -1; 
                // Worked case: when cDel is 0 and the fingerprint was just reset to 0, the test 0
                // != 0 would drop delivery_data from the UPDATE. Setting -1 makes it 0 != -1, so
                // the column is written.
                if (cDel == 0) v.delivery = -1; 
                if (cMail == 0) v.mail = -1; 
                if (cCook == 0) v.cooking = -1; 
                if (cMin == 0) v.mining = -1; 
                if (cSk == 0) v.skill = -1; 
                if (cPet == 0) v.pets = -1; 
            }
        }
        // These six scalar columns are written on every save, in both modes, because they are not
        // hashed.
        List<string> sets = new List<string> { "level=@lvl", "current_xp=@xp", "current_health=@hp", "coins=@coin", "diamonds=@gem", "crime_points=@crime" };
        // With crimeNgay at its default of -1, crime_ngay is left out and the stored value stays
        // as it is.
        if (crimeNgay >= 0) sets.Add("crime_ngay=@cngay");
        // Each blob column is included only when its current hash differs from the fingerprint.
        // For example, a stored value of 12345 against a current 12345 is skipped, while 12345
        // against 67890 is written.
        if (cInv != v.inv) sets.Add("inventory_data=@inv");
        if (cDel != v.delivery) sets.Add("delivery_data=@delivery");
        if (cMail != v.mail) sets.Add("mail_data=@mail");
        if (cCook != v.cooking) sets.Add("cooking_data=@cooking");
        if (cMin != v.mining) sets.Add("mining_data=@mining");
        if (cSk != v.skill) sets.Add("skill_data=@skill");
        if (cPet != v.pets) sets.Add("pets_data=@pets");

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Only fixed column fragments are joined into the SQL, and all values travel as
                // parameters. When no blob changed, the result is "UPDATE accounts SET level=@lvl,
                // current_xp=@xp, current_health=@hp, coins=@coin, diamonds=@gem,
                // crime_points=@crime WHERE username=@user".
                string query = "UPDATE accounts SET " + string.Join(", ", sets) + " WHERE username=@user";
                using (MySqlCommand command = new MySqlCommand(query, conn))
                {
                    command.Parameters.AddWithValue("@lvl", level);
                    command.Parameters.AddWithValue("@xp", currentXP);
                    command.Parameters.AddWithValue("@hp", currentHealth);
                    command.Parameters.AddWithValue("@coin", coins);
                    command.Parameters.AddWithValue("@gem", diamonds);
                    command.Parameters.AddWithValue("@crime", crimePoints);
                    // Bound on every call, but it has an effect only when crime_ngay=@cngay was
                    // added to the SET list above.
                    command.Parameters.AddWithValue("@cngay", crimeNgay);
                    command.Parameters.AddWithValue("@user", user);
                    // These conditions repeat the ones that built the SET list, so every blob
                    // placeholder in the query gets a value. A null blob is stored as an empty
                    // string.
                    if (cInv != v.inv) command.Parameters.AddWithValue("@inv", invData ?? "");
                    if (cDel != v.delivery) command.Parameters.AddWithValue("@delivery", deliveryData ?? "");
                    if (cMail != v.mail) command.Parameters.AddWithValue("@mail", mailData ?? "");
                    if (cCook != v.cooking) command.Parameters.AddWithValue("@cooking", cookingData ?? "");
                    if (cMin != v.mining) command.Parameters.AddWithValue("@mining", miningData ?? "");
                    if (cSk != v.skill) command.Parameters.AddWithValue("@skill", skillData ?? "");
                    if (cPet != v.pets) command.Parameters.AddWithValue("@pets", petsData ?? "");

                    // The affected-row count is not checked, so an unknown username updates
                    // nothing and the fingerprints below still advance.
                    command.ExecuteNonQuery();
                    // Fingerprints advance only after ExecuteNonQuery returns. If it throws, the
                    // old values remain, and the next diff save sends the changed columns again.
                    lock (vanTay) { v.inv = cInv; v.delivery = cDel; v.mail = cMail; v.cooking = cCook; v.mining = cMin; v.skill = cSk; v.pets = cPet; }
                }
            }
            catch (System.Exception ex)
            {
                // The failure is only logged; the caller of SavePlayerData gets no signal and the
                // save is not retried here.
                Debug.LogError("[DatabaseManager] Loi luu tru du lieu nhan vat (" + user + "): " + ex.Message);
            }
            finally
            {
                conn.Close();
            }
        }
    }

    /// <summary>
    /// The write is handed to XepHangGhi, so this method returns before the database is touched.
    /// </summary>
    public void SaveWorldState(string farm, string livestock, string market, string trap, string time, string shop, string spawner, string wheel, string bossData)
    {
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // Upsert on the single row id = 1: the first save inserts it and every later
                    // save overwrites all nine columns.
                    using (MySqlCommand command = new MySqlCommand(
                        @"INSERT INTO server_state (id, farm_data, livestock_data, market_data, trap_data, time_data, shop_data, spawner_data, wheel_data, boss_data) 
                                     VALUES (1, @farm, @live, @market, @trap, @time, @shop, @spawn, @wheel, @boss)
                                     ON DUPLICATE KEY UPDATE 
                                     farm_data=@farm, livestock_data=@live, market_data=@market, trap_data=@trap, time_data=@time, shop_data=@shop, spawner_data=@spawn, wheel_data=@wheel, boss_data=@boss",
                        conn))
                    {
                        // A null section is stored as "{}", matching the fallback LoadWorldState
                        // uses for NULL columns.
                        command.Parameters.AddWithValue("@farm", farm ?? "{}");
                        command.Parameters.AddWithValue("@live", livestock ?? "{}");
                        command.Parameters.AddWithValue("@market", market ?? "{}");
                        command.Parameters.AddWithValue("@trap", trap ?? "{}");
                        command.Parameters.AddWithValue("@time", time ?? "{}");
                        command.Parameters.AddWithValue("@shop", shop ?? "{}");
                        command.Parameters.AddWithValue("@spawn", spawner ?? "{}");
                        command.Parameters.AddWithValue("@wheel", wheel ?? "{}");
                        command.Parameters.AddWithValue("@boss", bossData ?? "{}");

                        command.ExecuteNonQuery();
                        Debug.Log("[DatabaseManager] Đã lưu trạng thái thế giới thành công!");
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("[DatabaseManager] Lỗi lưu trạng thái thế giới: " + ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        });
    }

    /// <summary>
    /// Tải đồng bộ trạng thái thế giới từ bảng server_state.
    /// </summary>
    public WorldStateResult LoadWorldState()
    {
        // Starts with success false and "{}" in every section, so callers always receive usable
        // strings even when nothing is read.
        WorldStateResult r = new WorldStateResult { success = false, farmData = "{}", livestockData = "{}", marketData = "{}", trapData = "{}", timeData = "{}", shopData = "{}", spawnerData = "{}", wheelData = "{}", bossData = "{}" };
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand command = new MySqlCommand("SELECT farm_data, livestock_data, market_data, trap_data, time_data, shop_data, spawner_data, wheel_data, boss_data FROM server_state WHERE id = 1", conn))
                {
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // With no row for id 1, success stays false and dbError is not touched
                        // here; only the catch block sets dbError, which lets callers tell "never
                        // saved" apart from "database failed".
                        if (reader.Read())
                        {
                            r.success = true;
                            // A NULL column reads back as "{}", as for every section below.
                            r.farmData = reader["farm_data"] != System.DBNull.Value ? reader["farm_data"].ToString() : "{}";
                            r.livestockData = reader["livestock_data"] != System.DBNull.Value ? reader["livestock_data"].ToString() : "{}";
                            r.marketData = reader["market_data"] != System.DBNull.Value ? reader["market_data"].ToString() : "{}";
                            r.trapData = reader["trap_data"] != System.DBNull.Value ? reader["trap_data"].ToString() : "{}";
                            r.timeData = reader["time_data"] != System.DBNull.Value ? reader["time_data"].ToString() : "{}";
                            r.shopData = reader["shop_data"] != System.DBNull.Value ? reader["shop_data"].ToString() : "{}";
                            r.spawnerData = reader["spawner_data"] != System.DBNull.Value ? reader["spawner_data"].ToString() : "{}";
                            r.wheelData = reader["wheel_data"] != System.DBNull.Value ? reader["wheel_data"].ToString() : "{}";
                            r.bossData = reader["boss_data"] != System.DBNull.Value ? reader["boss_data"].ToString() : "{}";
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Fields already copied before the exception keep their read values; the others
                // keep their "{}" defaults.
                r.dbError = true;
                Debug.LogError("[DatabaseManager] Lỗi tải trạng thái thế giới: " + ex.Message);
            }
            finally { conn.Close(); }
        }
        return r;
    }

    /// <summary>
    /// Gửi thư thưởng khi hoàn thành Dự án/Cống hiến ngoại tuyến cho nhân vật (Offline Reward)
    /// </summary>
    public void AddOfflineProjectReward(string username, string title, string content, int coinsReward, int diamondsReward = 0)
    {
        // Runs directly on the caller's thread rather than through XepHangGhi or GhiCoThuTu.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Kiểm tra xem tài khoản này có tồn tại trong CSDL không
                string checkQuery = "SELECT mail_data, diamonds FROM accounts WHERE username = @user";
                string currentMailData = "";
                using (MySqlCommand checkCmd = new MySqlCommand(checkQuery, conn))
                {
                    checkCmd.Parameters.AddWithValue("@user", username);
                    using (MySqlDataReader reader = checkCmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A NULL mail_data is treated as an empty string, which leads to a
                            // fresh mail container below.
                            currentMailData = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            if (!reader.IsDBNull(1)) reader.GetInt32(1);
                        }
                        else
                        {
                            Debug.LogWarning("[DatabaseManager] Không tìm thấy tài khoản '" + username + "' để trao thưởng ngoại tuyến.");
                            // Returning inside the using block still disposes the connection; no
                            // reward is stored for an unknown account.
                            return;
                        }
                    }
                }

                // Phân tách mảng thư hiện tại
                PlaytimeSave saveObj = null;
                // An empty string, "{}" or "[]" all count as "no saved mail" and skip parsing.
                if (!string.IsNullOrEmpty(currentMailData) && currentMailData != "{}" && currentMailData != "[]")
                {
                    try
                    {
                        // If parsing throws, saveObj stays null, so mail_data is rebuilt from a
                        // fresh container below.
                        saveObj = JsonUtility.FromJson<PlaytimeSave>(currentMailData);
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError("[DatabaseManager] Lỗi giải mã mail JSON ngoại tuyến: " + ex.Message);
                    }
                }

                if (saveObj == null)
                {
                    saveObj = new PlaytimeSave();
                    // The fresh container is stamped with the server's local date in yyyy-MM-dd
                    // form and zero played seconds.
                    saveObj.lastLoginDate = System.DateTime.Now.ToString("yyyy-MM-dd");
                    saveObj.totalPlayedSeconds = 0;
                    saveObj.savedMails = new List<MailData>();
                }

                // Tạo thư thưởng mới
                MailData newMail = new MailData
                {
                    mailID = System.Guid.NewGuid().ToString(),
                    title = title,
                    content = content,
                    itemName = "",
                    itemAmount = 0,
                    coins = coinsReward,
                    diamonds = diamondsReward,
                    isClaimed = false
                };
                // Each reward gets a new GUID as mailID, so two rewards with identical titles
                // remain separate, unclaimed entries.
                saveObj.savedMails.Add(newMail);

                // Tuần tự hóa dữ liệu mail
                string finalMailJson = JsonUtility.ToJson(saveObj);

                // Cập nhật vào CSDL
                string updateQuery = "UPDATE accounts SET mail_data = @mail WHERE username = @user";
                using (MySqlCommand updateCmd = new MySqlCommand(updateQuery, conn))
                {
                    // The whole serialized container replaces mail_data, not just the new mail.
                    updateCmd.Parameters.AddWithValue("@mail", finalMailJson);
                    updateCmd.Parameters.AddWithValue("@user", username);
                    updateCmd.ExecuteNonQuery();
                }

                Debug.Log($"[DatabaseManager] Đã gửi thư thưởng ngoại tuyến cho '{username}' (thư mang {coinsReward} xu, {diamondsReward} Kim Cương).");
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[DatabaseManager] Lỗi khi trao thưởng ngoại tuyến cho '" + username + "': " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when ExecuteNonQuery reports at least one row. It returns false for an
    /// empty username, a zero count or any exception.
    /// </summary>
    public bool UpdateMinigameData(string user, string jsonData)
    {
        if (string.IsNullOrEmpty(user)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = "UPDATE accounts SET minigame_data = @data WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    // jsonData is passed as given; a null value is not replaced with a placeholder
                    // here.
                    cmd.Parameters.AddWithValue("@data", jsonData);
                    cmd.Parameters.AddWithValue("@user", user);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[DatabaseManager] Lỗi lưu minigame_data cho user " + user + ": " + ex.Message);
                return false;
            }
        }
    }

    // =========================================================================
    // CHIẾN DỊCH BẦU CỬ THỊ TRƯỞNG NGÔI LÀNG
    // =========================================================================

    /// <summary>Tải/khởi tạo kỳ bầu cử cho một mùa (năm + tháng bắt đầu).</summary>
    public ElectionData GetOrCreateElection(int year, int monthStart)
    {
        // Creates the season row if needed, then reads it back on the same connection; returns
        // default(ElectionData) if either step fails or no row comes back.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Tạo nếu chưa có — giai đoạn 1 làm mặc định.
                using (MySqlCommand create = new MySqlCommand(
                    "INSERT IGNORE INTO farm_election (season_year, season_month_start, phase) VALUES (@y, @m, 1)", conn))
                {
                    create.Parameters.AddWithValue("@y", year);
                    create.Parameters.AddWithValue("@m", monthStart);
                    // INSERT IGNORE skips rows that would break a unique key, so with a unique key
                    // over the season columns a repeated call leaves the existing row (its phase,
                    // budget and mayor) untouched.
                    create.ExecuteNonQuery();
                }

                // ReadElectionRow reads these columns by name, so this list and the one in
                // GetLatestElectionData must both keep every column it uses.
                string cols = "id,season_year,season_month_start,phase,budget,mayor_username,mayor_char_name,mayor_votes,impeach_votes,tax_rate,voted_users,impeached_users,is_impeached,giveaway_json";
                using (MySqlCommand sel = new MySqlCommand($"SELECT {cols} FROM farm_election WHERE season_year=@y AND season_month_start=@m", conn))
                {
                    sel.Parameters.AddWithValue("@y", year);
                    sel.Parameters.AddWithValue("@m", monthStart);
                    using (MySqlDataReader r = sel.ExecuteReader())
                    {
                        // Only the first matching row is read.
                        if (r.Read()) return ReadElectionRow(r);
                    }
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] GetOrCreateElection: " + ex.Message); }
        }
        // Reached after a logged exception or when the SELECT returns nothing; callers need to
        // check for default.
        return default;
    }

    /// <summary>Tải kỳ bầu cử GẦN NHẤT theo id (dùng khi chỉ cần trạng thái hiện tại).</summary>
    public ElectionData GetLatestElectionData()
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string cols = "id,season_year,season_month_start,phase,budget,mayor_username,mayor_char_name,mayor_votes,impeach_votes,tax_rate,voted_users,impeached_users,is_impeached,giveaway_json";
                // The latest election is the one with the highest id, not the latest season_year
                // and month.
                using (MySqlCommand sel = new MySqlCommand($"SELECT {cols} FROM farm_election ORDER BY id DESC LIMIT 1", conn))
                {
                    using (MySqlDataReader r = sel.ExecuteReader()) { if (r.Read()) return ReadElectionRow(r); }
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] GetLatestElectionData: " + ex.Message); }
        }
        return default;
    }

    private ElectionData ReadElectionRow(MySqlDataReader r)
    {
        // Only the text columns are null-checked and turned into "". A NULL in an integer or float
        // column makes the GetInt32, GetInt64 or GetFloat call throw, which the calling method
        // catches before returning default.
        return new ElectionData
        {
            id = r.GetInt32("id"),
            seasonYear = r.GetInt32("season_year"),
            seasonMonthStart = r.GetInt32("season_month_start"),
            phase = r.GetInt32("phase"),
            budget = r.GetInt64("budget"),
            mayorUsername = r.IsDBNull(r.GetOrdinal("mayor_username")) ? "" : r.GetString("mayor_username"),
            mayorCharName = r.IsDBNull(r.GetOrdinal("mayor_char_name")) ? "" : r.GetString("mayor_char_name"),
            mayorVotes = r.GetInt32("mayor_votes"),
            impeachVotes = r.GetInt32("impeach_votes"),
            taxRate = r.GetFloat("tax_rate"),
            votedUsersJson = r.IsDBNull(r.GetOrdinal("voted_users")) ? "" : r.GetString("voted_users"),
            impeachedUsersJson = r.IsDBNull(r.GetOrdinal("impeached_users")) ? "" : r.GetString("impeached_users"),
            isImpeached = r.GetInt32("is_impeached"),
            giveawayJson = r.IsDBNull(r.GetOrdinal("giveaway_json")) ? "" : r.GetString("giveaway_json"),
        };
    }

    /// <summary>Quyên góp Xu Vàng của ứng viên; thêm/cộng dồn vào bảng ứng viên.</summary>
    public void AddDonationToElection(int electionId, string username, string charName, long amount)
    {
        // Fire-and-forget on the thread pool: the caller is not told whether the donation was
        // stored, and failures are only logged.
        System.Threading.Tasks.Task.Run(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // Upsert on the candidate row. For a first donation of 500 the row is inserted
                    // with 500; a later 200 makes donated_coins 700 and refreshes char_name to the
                    // latest value.
                    using (MySqlCommand upsert = new MySqlCommand(
                        @"INSERT INTO farm_election_candidates (election_id, username, char_name, donated_coins)
                                 VALUES (@eid, @user, @cname, @amount)
                                 ON DUPLICATE KEY UPDATE donated_coins = donated_coins + @amount, char_name = @cname", conn))
                    {
                        upsert.Parameters.AddWithValue("@eid", electionId);
                        upsert.Parameters.AddWithValue("@user", username);
                        upsert.Parameters.AddWithValue("@cname", charName);
                        upsert.Parameters.AddWithValue("@amount", amount);
                        upsert.ExecuteNonQuery();
                    }
                }
                catch (System.Exception ex) { Debug.LogError("[Election DB] AddDonation: " + ex.Message); }
            }
        });
    }

    /// <summary>Lấy top N ứng viên kỳ bầu cử, xếp theo số phiếu (byVotes=true) hoặc Xu Vàng đã quyên góp.</summary>
    public List<CandidateData> GetTopCandidates(int electionId, int top, bool byVotes = false)
    {
        List<CandidateData> list = new List<CandidateData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The ORDER BY text comes only from these two fixed strings, which is why it can
                // be interpolated into the query. In vote mode, candidates with equal votes are
                // ranked by donated coins.
                string order = byVotes ? "votes_received DESC, donated_coins DESC" : "donated_coins DESC";
                using (MySqlCommand sel = new MySqlCommand(
                    $"SELECT username, char_name, donated_coins, votes_received FROM farm_election_candidates WHERE election_id=@eid ORDER BY {order} LIMIT @top", conn))
                {
                    sel.Parameters.AddWithValue("@eid", electionId);
                    // The row limit is bound as a parameter; top caps how many candidates are
                    // returned.
                    sel.Parameters.AddWithValue("@top", top);
                    using (MySqlDataReader r = sel.ExecuteReader())
                    {
                        // If reading fails partway, the rows already added are still returned
                        // after the error is logged.
                        while (r.Read())
                        {
                            list.Add(new CandidateData
                            {
                                username = r.GetString("username"),
                                charName = r.GetString("char_name"),
                                donatedCoins = r.GetInt64("donated_coins"),
                                votesReceived = r.GetInt32("votes_received"),
                            });
                        }
                    }
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] GetTopCandidates: " + ex.Message); }
        }
        // An empty list means either no candidates or a logged failure.
        return list;
    }

    /// <summary>Ghi nhận 1 lá phiếu bầu (cộng votes_received cho ứng viên).</summary>
    public void CastVote(int electionId, string voterCharName, string candidateUsername)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Adds exactly one vote. If the candidate has no row for this election, nothing is
                // updated and no error is raised.
                using (MySqlCommand upd = new MySqlCommand(
                    "UPDATE farm_election_candidates SET votes_received = votes_received + 1 WHERE election_id=@eid AND username=@user", conn))
                {
                    upd.Parameters.AddWithValue("@eid", electionId);
                    upd.Parameters.AddWithValue("@user", candidateUsername);
                    upd.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] CastVote: " + ex.Message); }
        }
    }

    /// <summary>Cập nhật giai đoạn kỳ bầu cử.</summary>
    public void SetElectionPhase(int electionId, int phase)
    {
        // ElectionSimpleUpdate receives the column name "phase" and the new value.
        ElectionSimpleUpdate(electionId, "phase", phase);
    }

    /// <summary>Cập nhật ngân sách (Xu Vàng) của kỳ bầu cử.</summary>
    public void SetElectionBudget(int electionId, long budget)
    {
        // Unlike the other election setters, the budget write is queued through XepHangGhi and
        // applied after this method returns.
        XepHangGhi(() =>
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (MySqlCommand u = new MySqlCommand("UPDATE farm_election SET budget=@v WHERE id=@id", conn))
                    {
                        u.Parameters.AddWithValue("@v", budget);
                        u.Parameters.AddWithValue("@id", electionId);
                        u.ExecuteNonQuery();
                    }
                }
                catch (System.Exception ex) { Debug.LogError("[Election DB] SetBudget: " + ex.Message); }
            }
        });
    }

    /// <summary>Ghi danh Thị trưởng đắc cử và số phiếu.</summary>
    public void SetElectionMayor(int electionId, string username, string charName, int votes)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // Replaces all three mayor fields in a single statement, so they always change
                // together.
                using (MySqlCommand u = new MySqlCommand("UPDATE farm_election SET mayor_username=@u, mayor_char_name=@c, mayor_votes=@v WHERE id=@id", conn))
                {
                    u.Parameters.AddWithValue("@u", username);
                    u.Parameters.AddWithValue("@c", charName);
                    u.Parameters.AddWithValue("@v", votes);
                    u.Parameters.AddWithValue("@id", electionId);
                    u.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] SetMayor: " + ex.Message); }
        }
    }

    /// <summary>Cập nhật thuế suất cư dân.</summary>
    public void SetElectionTaxRate(int electionId, float rate)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The rate is stored as given, with no range check here.
                using (MySqlCommand u = new MySqlCommand("UPDATE farm_election SET tax_rate=@v WHERE id=@id", conn))
                {
                    u.Parameters.AddWithValue("@v", rate);
                    u.Parameters.AddWithValue("@id", electionId);
                    u.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] SetTaxRate: " + ex.Message); }
        }
    }

    /// <summary>Đánh dấu Thị trưởng đã bị luận tội.</summary>
    public void SetElectionImpeached(int electionId)
    {
        // Writes 1 to is_impeached; nothing shown here resets it to 0.
        ElectionSimpleUpdate(electionId, "is_impeached", 1);
    }

    /// <summary>Cập nhật danh sách người đã bỏ phiếu (JSON) của kỳ bầu cử.</summary>
    public void UpdateElectionVoters(int electionId, string json)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand u = new MySqlCommand("UPDATE farm_election SET voted_users=@v WHERE id=@id", conn))
                {
                    // The whole voter list is replaced by the supplied JSON.
                    u.Parameters.AddWithValue("@v", json);
                    u.Parameters.AddWithValue("@id", electionId);
                    u.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] UpdateVoters: " + ex.Message); }
        }
    }

    /// <summary>Cập nhật danh sách người đã luận tội (JSON) kèm số phiếu luận tội đếm từ danh sách.</summary>
    public void UpdateElectionImpeachers(int electionId, string json)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand u = new MySqlCommand("UPDATE farm_election SET impeached_users=@v, impeach_votes=@vc WHERE id=@id", conn))
                {
                    u.Parameters.AddWithValue("@v", json);
                    // The count is half the number of pieces left after splitting on double
                    // quotes. For ["a","b"] the split gives 5 pieces, and 5 / 2 = 2. An empty
                    // string gives 0 directly, and "[]" gives 1 piece, so 1 / 2 = 0.
                    u.Parameters.AddWithValue("@vc", json == "" ? 0 : json.Split('"').Length / 2);
                    u.Parameters.AddWithValue("@id", electionId);
                    u.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex) { Debug.LogError("[Election DB] UpdateImpeachers: " + ex.Message); }
        }
    }

    /// <summary>Cập nhật tổng phiếu luận tội đạt được.</summary>
    public void UpdateImpeachVoteCount(int electionId, int count)
    {
        // Overwrites impeach_votes with the given count, replacing any value
        // UpdateElectionImpeachers derived from the JSON list.
        ElectionSimpleUpdate(electionId, "impeach_votes", count);
    }
}
