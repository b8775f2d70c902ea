/*
 * Server-side MySQL access for seasonal event points, land rentals, farm workers and honor
 * leaderboards, written as members of the partial DatabaseManager. Each database call opens its
 * own connection from connectionString, runs parameterized commands, and wraps the work in a
 * try/catch that logs the error and returns a fallback (null, false, 0, an empty string or
 * whatever list was built so far) instead of throwing. Event rows carry last_year_participated, so
 * reads, spends and leaderboards only count points stamped with the caller's year. Rentals and
 * workers are never deleted: expiring sets is_active to 0, and every lookup filters on is_active =
 * 1. Winter point gains also feed the cumulative lifetime_honor_points table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MySql.Data.MySqlClient;

public partial class DatabaseManager : MonoBehaviour
{
    // ==========================================================
    // 🌟 HÀM LẤY PHẦN THƯỞNG CỦA BẢN THÂN (Dành cho UI sảnh)
    // ==========================================================
    public AutumnTopData GetUserAutumnData(string username, int currentYear)
    {
        // Two queries share one connection: the first computes the rank and the second loads
        // points and the claim flag. Null is returned when the user has no row for this year, when
        // the points are zero or less, or on any error. Callers therefore cannot tell "not
        // participating" from "database failure".
        int rank = 0; int points = 0; bool claimed = false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                // The rank is one plus the number of same-year rows with strictly more points, so
                // tied players share a rank. For example, if others have 50, 40 and 40 and the
                // user has 40, the count is 1 and the rank is 2. If the user has no row, the
                // subquery yields NULL, the count is 0 and rank becomes 1, but the second query
                // then returns null anyway.
                using (MySqlCommand cmdRank = new MySqlCommand("SELECT COUNT(*) FROM autumn_event_points WHERE last_year_participated = @year AND points > (SELECT points FROM autumn_event_points WHERE username = @user AND last_year_participated = @year)", conn)) {
                    cmdRank.Parameters.AddWithValue("@year", currentYear); cmdRank.Parameters.AddWithValue("@user", username);
                    object res = cmdRank.ExecuteScalar(); if (res != null && res != DBNull.Value) rank = Convert.ToInt32(res) + 1;
                }
                using (MySqlCommand cmdData = new MySqlCommand("SELECT points, reward_claimed FROM autumn_event_points WHERE username = @user AND last_year_participated = @year", conn)) {
                    cmdData.Parameters.AddWithValue("@user", username); cmdData.Parameters.AddWithValue("@year", currentYear);
                    using (MySqlDataReader r = cmdData.ExecuteReader()) {
                        // Reading the row by column name relies on points and reward_claimed not
                        // being NULL; a NULL there throws inside the try and the method returns
                        // null.
                        if (r.Read()) { points = r.GetInt32("points"); claimed = r.GetBoolean("reward_claimed"); } 
                        else return null;
                    }
                }
            } catch(Exception ex) { Debug.LogError("[AutumnEvent DB] Lỗi lấy dữ liệu user: " + ex.Message); return null; }
        }
        // Nếu điểm > 0 thì mới coi là có tham gia
        if (points > 0) return new AutumnTopData { rank = rank, username = username, points = points, reward_claimed = claimed };
        return null;
    }

    // ==========================================================
    // 💸 HÀM NHẬN THƯỞNG
    // ==========================================================
    public bool ClaimAutumnReward(string username, int currentYear)
    {
        // The claim is a single conditional UPDATE, so checking and setting the flag happen
        // atomically in the database. A second call for the same user and year matches no row and
        // returns false. False is also returned when there is no row for that year or the command
        // fails.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand("UPDATE autumn_event_points SET reward_claimed = TRUE WHERE username = @user AND last_year_participated = @year AND reward_claimed = FALSE", conn)) {
                    cmd.Parameters.AddWithValue("@user", username); cmd.Parameters.AddWithValue("@year", currentYear);
                    return cmd.ExecuteNonQuery() > 0; // Trả về true nếu update thành công (nhận được)
                }
            } catch(Exception ex) { Debug.LogError("[AutumnEvent DB] Lỗi nhận quà: " + ex.Message); return false; }
        }
    }

    // ==========================================================
    // ❄️ MINI GAMES: SỰ KIỆN MÙA ĐÔNG (LÂU ĐÀI BĂNG GIÁ)
    // ==========================================================

    public int GetWinterPoints(string username, int currentYear)
    {
        // The row is looked up by username only, and the year is checked in C#. Points whose
        // stored year is older than currentYear read as 0 without being cleared; AddWinterPoints
        // resets them on the next gain. Errors are logged and also yield 0, so the result never
        // distinguishes "no points" from "query failed".
        int points = 0;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand("SELECT points, last_year_participated FROM winter_event_points WHERE username = @user", conn)) {
                    cmd.Parameters.AddWithValue("@user", username);
                    using (MySqlDataReader r = cmd.ExecuteReader()) {
                        if (r.Read()) {
                            // A NULL year is treated as 0, which is always older than any real
                            // current year, so such a row reports 0 points.
                            int lastYear = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                            if (lastYear >= currentYear) { // Nếu năm rớt điểm là năm nay thì mới tính là điểm hiện tại
                                points = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                            }
                        }
                    }
                }
            } catch(Exception ex) { Debug.LogError("[WinterEvent DB] Lỗi GetWinterPoints: " + ex.Message); }
        }
        return points;
    }

    /// <summary>
    /// Upserts the player's winter points for the given year and then adds the same amount to the
    /// lifetime total. The lifetime call only runs if the upsert did not throw, because an
    /// exception jumps straight to the catch.
    /// </summary>
    public void AddWinterPoints(string username, int addPoints, int currentYear)
    {
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                // The update branch runs only when the insert collides with an existing unique or
                // primary key on the winter table. MySQL evaluates these assignments left to
                // right, so the IF still sees the old last_year_participated; swapping the two
                // assignments would make the reset never fire. Example: a stored row of 30 points
                // from year Y-1, called with 10 for year Y, becomes 10 points in Y; a second call
                // of 10 in Y makes it 20.
                using (MySqlCommand cmd = new MySqlCommand(@"
                    INSERT INTO winter_event_points (username, points, last_year_participated) 
                    VALUES (@user, @points, @year)
                    ON DUPLICATE KEY UPDATE 
                        points = IF(last_year_participated < @year, @points, points + @points),
                        last_year_participated = @year
                ", conn)) {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@points", addPoints);
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    cmd.ExecuteNonQuery();
                }
                // AddLifetimeHonorPoints ignores non-positive amounts, so a zero or negative
                // addPoints changes only the yearly row.
                AddLifetimeHonorPoints(username, addPoints); // Cộng luôn vào xếp hạng 5 năm
            } catch(Exception ex) { Debug.LogError("[WinterEvent DB] Lỗi AddWinterPoints: " + ex.Message); }
        }
    }

    /// <summary>
    /// Deducts winter points only if the player has enough for the current year. A negative cost is
    /// refused up front, since subtracting it would add points.
    /// </summary>
    public bool SpendWinterPoints(string username, int cost, int currentYear)
    {
        if (cost < 0) {
            Debug.LogError($"[WinterEvent DB] Từ chối trừ điểm ÂM ({cost}) cho '{username}'.");
            return false;
        }

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try {
                conn.Open();
                // The balance check and the subtraction are one statement, so concurrent spends
                // cannot both pass the check and drive the balance below zero. The year condition
                // means points from an earlier year cannot be spent even if the row still holds
                // them.
                using (MySqlCommand cmd = new MySqlCommand("UPDATE winter_event_points SET points = points - @cost WHERE username = @user AND points >= @cost AND last_year_participated = @year", conn)) {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@cost", cost);
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    // Zero affected rows covers three cases: not enough points, no row, and a row
                    // from another year. The caller only sees false for all of them.
                    return cmd.ExecuteNonQuery() > 0; // Trả về true nếu trừ đủ điểm, false nếu không đủ điểm
                }
            } catch(Exception ex) { Debug.LogError("[WinterEvent DB] Lỗi SpendWinterPoints: " + ex.Message); return false; }
        }
    }

    // ==========================================================
    // 🏡 HỆ THỐNG THUÊ NHÀ/ĐẤT (RENT LAND)
    // ==========================================================

    /// <summary>Tạo bảng land_rentals nếu chưa tồn tại. Gọi 1 lần khi kết nối server.</summary>
    public void CreateLandRentalTable()
    {
        // Creates the rentals table and then adds the two year columns to tables created before
        // those columns existed. Dates are stored as separate day, month and year integers rather
        // than as a DATE column.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS `land_rentals` (
                    `id`               INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `plot_group_id`    VARCHAR(50)  NOT NULL COMMENT 'ID định danh mảnh đất (đặt trong Inspector)',
                    `tenant_username`  VARCHAR(100) NOT NULL COMMENT 'Tên đăng nhập người thuê',
                    `tenant_charname`  VARCHAR(100) NOT NULL DEFAULT '' COMMENT 'Tên nhân vật hiển thị',
                    `rent_start_day`   INT          NOT NULL,
                    `rent_start_month` INT          NOT NULL,
                    `rent_end_day`     INT          NOT NULL,
                    `rent_end_month`   INT          NOT NULL,
                    `grace_end_day`    INT          NOT NULL,
                    `grace_end_month`  INT          NOT NULL,
                    `rent_end_year`    INT          NOT NULL DEFAULT 0,
                    `grace_end_year`   INT          NOT NULL DEFAULT 0,
                    `is_active`        TINYINT(1)   NOT NULL DEFAULT 1,
                    `created_at`       DATETIME     DEFAULT CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;", conn))
                    cmd.ExecuteNonQuery();

                // Thêm cột năm nếu bảng đã tồn tại trước đó (migration an toàn)
                try {
                    // The column additions run in their own try, so if that ALTER syntax fails
                    // only a warning is logged and the outer method still reports the table ready.
                    // A freshly created table already has both columns, so IF NOT EXISTS makes
                    // these statements no-ops there.
                    using (MySqlCommand m1 = new MySqlCommand("ALTER TABLE `land_rentals` ADD COLUMN IF NOT EXISTS `rent_end_year` INT NOT NULL DEFAULT 0", conn))
                        m1.ExecuteNonQuery();
                    using (MySqlCommand m2 = new MySqlCommand("ALTER TABLE `land_rentals` ADD COLUMN IF NOT EXISTS `grace_end_year` INT NOT NULL DEFAULT 0", conn))
                        m2.ExecuteNonQuery();
                } catch (Exception mex) { Debug.LogWarning("[LandRental DB] Bỏ qua thêm cột năm: " + mex.Message); }

                // This message is also reached when the column migration was skipped with a
                // warning.
                Debug.Log("[LandRental DB] Bảng land_rentals đã sẵn sàng.");
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] Lỗi tạo bảng: " + ex.Message); }
        }
    }

    /// <summary>Trả về plotGroupId của đất người chơi này đang thuê, hoặc "" nếu chưa thuê.</summary>
    public string GetPlayerLandPlotId(string tenantUsername)
    {
        // ExecuteScalar yields null when no active row exists, which falls through to the
        // empty-string return; errors also produce "". If more than one active row exists for the
        // tenant, LIMIT 1 returns an unspecified one of them.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT plot_group_id FROM land_rentals WHERE tenant_username = @u AND is_active = 1 LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@u", tenantUsername);
                    object result = cmd.ExecuteScalar();
                    // plot_group_id is declared NOT NULL, so a found row never yields DBNull here.
                    if (result != null) return result.ToString();
                }
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] GetPlayerLandPlotId: " + ex.Message); }
        }
        return "";
    }

    /// <summary>Tải tất cả hợp đồng còn hiệu lực (isActive = true) lúc server khởi động.</summary>
    public List<LandRentalRecord> LoadAllActiveRentals()
    {
        // An empty list means no active contracts, while null means the query failed; callers can
        // use this to tell the two apart.
        var records = new List<LandRentalRecord>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // IFNULL makes the year columns read as 0 even if a row holds NULL, so
                // Convert.ToInt32 below does not fail on DBNull. Start day and month are not
                // selected, so loaded records leave those fields at their defaults.
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT plot_group_id, tenant_username, tenant_charname, " +
                    "rent_end_day, rent_end_month, grace_end_day, grace_end_month, " +
                    "IFNULL(rent_end_year,0) AS rent_end_year, IFNULL(grace_end_year,0) AS grace_end_year " +
                    "FROM land_rentals WHERE is_active = 1", conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // isActive is set to true without being read from the row, since the WHERE
                        // clause already limits results to active rows.
                        records.Add(new LandRentalRecord
                        {
                            isActive       = true,
                            plotGroupId    = r["plot_group_id"].ToString(),
                            tenantUsername = r["tenant_username"].ToString(),
                            tenantCharname = r["tenant_charname"].ToString(),
                            rentEndDay     = Convert.ToInt32(r["rent_end_day"]),
                            rentEndMonth   = Convert.ToInt32(r["rent_end_month"]),
                            graceEndDay    = Convert.ToInt32(r["grace_end_day"]),
                            graceEndMonth  = Convert.ToInt32(r["grace_end_month"]),
                            rentEndYear    = Convert.ToInt32(r["rent_end_year"]),
                            graceEndYear   = Convert.ToInt32(r["grace_end_year"]),
                        });
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] LoadAllActiveRentals: " + ex.Message); return null; }
        }
        return records;
    }

    /// <summary>Ghi hợp đồng thuê mới lên DB sau khi đã trừ xu thành công.</summary>
     public bool RentLand(string plotGroupId, string tenantUsername, string tenantCharname,
                          int startDay, int startMonth, int endDay, int endMonth,
                          int graceDay, int graceMonth, int endYear, int graceYear)
    {
        // Inserts a new active contract row and returns true only when the insert did not throw.
        // Nothing here checks for an existing active contract on the same plot or tenant;
        // ClearActiveRentalsOfUser is the separate step for clearing a tenant's earlier rows.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO land_rentals
                    (plot_group_id, tenant_username, tenant_charname, rent_start_day, rent_start_month,
                     rent_end_day, rent_end_month, grace_end_day, grace_end_month,
                     rent_end_year, grace_end_year, is_active)
                    VALUES (@pgid, @user, @cname, @sd, @sm, @ed, @em, @gd, @gm, @ey, @gy, 1)", conn))
                {
                    // The eleven parameters map one-to-one onto the VALUES list; is_active is
                    // fixed to 1 in the SQL rather than passed in.
                    cmd.Parameters.AddWithValue("@pgid", plotGroupId);
                    cmd.Parameters.AddWithValue("@user", tenantUsername);
                    cmd.Parameters.AddWithValue("@cname", tenantCharname);
                    cmd.Parameters.AddWithValue("@sd", startDay);
                    cmd.Parameters.AddWithValue("@sm", startMonth);
                    cmd.Parameters.AddWithValue("@ed", endDay);
                    cmd.Parameters.AddWithValue("@em", endMonth);
                    cmd.Parameters.AddWithValue("@gd", graceDay);
                    cmd.Parameters.AddWithValue("@gm", graceMonth);
                    cmd.Parameters.AddWithValue("@ey", endYear);
                    cmd.Parameters.AddWithValue("@gy", graceYear);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] RentLand: " + ex.Message); return false; }
        }
    }

    /// <summary>Cập nhật ngày hết hạn sau khi gia hạn thuê đất.</summary>
    public bool RenewLand(string plotGroupId, string tenantUsername,
                          int newEndDay, int newEndMonth, int newGraceDay, int newGraceMonth,
                          int newEndYear, int newGraceYear)
    {
        // Only the end and grace dates change; the start date and tenant name stay as first
        // rented. The contract must still be active and belong to this tenant, otherwise no row
        // matches and false is returned.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    @"UPDATE land_rentals SET
                    rent_end_day=@ed, rent_end_month=@em, grace_end_day=@gd, grace_end_month=@gm,
                    rent_end_year=@ey, grace_end_year=@gy
                    WHERE plot_group_id=@pgid AND tenant_username=@user AND is_active=1", conn))
                {
                    cmd.Parameters.AddWithValue("@pgid", plotGroupId);
                    cmd.Parameters.AddWithValue("@user", tenantUsername);
                    cmd.Parameters.AddWithValue("@ed", newEndDay);
                    cmd.Parameters.AddWithValue("@em", newEndMonth);
                    cmd.Parameters.AddWithValue("@gd", newGraceDay);
                    cmd.Parameters.AddWithValue("@gm", newGraceMonth);
                    cmd.Parameters.AddWithValue("@ey", newEndYear);
                    cmd.Parameters.AddWithValue("@gy", newGraceYear);
                    // More than zero affected rows means at least one matching active contract was
                    // rewritten.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] RenewLand: " + ex.Message); return false; }
        }
    }

    /// <summary>
    /// Xóa mọi hợp đồng thuê đất hiện đang active của tenantUsername.
    /// Dùng khi người chơi bắt đầu hợp đồng mới (không phải gia hạn) để tránh xung đột.
    /// </summary>
    public void ClearActiveRentalsOfUser(string tenantUsername)
    {
        // Rows are soft-deactivated rather than deleted, so they remain in the table but vanish
        // from every is_active = 1 query. A tenant with no active rows is a no-op and logs
        // nothing.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE land_rentals SET is_active=0 WHERE tenant_username=@u AND is_active=1", conn))
                {
                    cmd.Parameters.AddWithValue("@u", tenantUsername);
                    int affected = cmd.ExecuteNonQuery();
                    // The affected count is only logged, not returned, so callers cannot learn
                    // whether anything was cleared.
                    if (affected > 0)
                        Debug.Log($"[LandRental DB] Don {affected} hop dong ma cua '{tenantUsername}'.");
                }
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] ClearActiveRentalsOfUser: " + ex.Message); }
        }
    }

    /// <summary>Đánh dấu hợp đồng hết hạn: isActive = 0.</summary>
    public void ExpireLand(string plotGroupId)
    {
        // Matches on the plot alone, so every active contract on that plot is closed whichever
        // tenant holds it. Calling it again, or for an unknown plot, affects nothing and raises no
        // error.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE land_rentals SET is_active=0 WHERE plot_group_id=@pgid AND is_active=1", conn))
                {
                    cmd.Parameters.AddWithValue("@pgid", plotGroupId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[LandRental DB] ExpireLand: " + ex.Message); }
        }
    }

    // ==========================================
    // 👷 MODULE CÔNG NHÂN CANH TÁC
    // ==========================================

    /// <summary>Tạo bảng farm_workers nếu chưa tồn tại.</summary>
    public void CreateFarmWorkerTable()
    {
        // Creates the workers table. worker_id is UNIQUE, so inserting the same id twice fails in
        // SaveWorker. Unlike land_rentals, hire and expiry dates here have day and month columns
        // but no year columns.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    @"CREATE TABLE IF NOT EXISTS `farm_workers` (
                    `id`               INT           NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `worker_id`        VARCHAR(50)   NOT NULL UNIQUE COMMENT 'UUID sinh ra luc thue',
                    `owner_username`   VARCHAR(100)  NOT NULL,
                    `owner_charname`   VARCHAR(100)  NOT NULL,
                    `worker_type`      TINYINT       NOT NULL DEFAULT 0 COMMENT '0=Xu/Land, 1=KimCuong/SimpleScene',
                    `hire_day`         INT           NOT NULL,
                    `hire_month`       INT           NOT NULL,
                    `expire_day`       INT           NOT NULL,
                    `expire_month`     INT           NOT NULL,
                    `plot_group_id`    VARCHAR(50)   NOT NULL DEFAULT '',
                    `is_active`        TINYINT(1)    NOT NULL DEFAULT 1,
                    `backpack_json`    TEXT          NOT NULL DEFAULT '[]',
                    `created_at`       DATETIME      DEFAULT CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;", conn))
                    cmd.ExecuteNonQuery();
                // Only reached if CREATE TABLE succeeded; a failure is logged by the catch
                // instead.
                Debug.Log("[FarmWorker DB] Bang farm_workers da san sang.");
            }
            catch (Exception ex) { Debug.LogError("[FarmWorker DB] Loi tao bang: " + ex.Message); }
        }
    }

    /// <summary>Ghi worker mới vào DB sau khi thuê thành công.</summary>
    public bool SaveWorker(FarmWorkerSaveData data)
    {
        // Inserts one active worker from the save data and returns true if the insert did not
        // throw. A duplicate workerId breaks the UNIQUE constraint and returns false.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    @"INSERT INTO farm_workers
                    (worker_id, owner_username, owner_charname, worker_type,
                     hire_day, hire_month, expire_day, expire_month, plot_group_id, is_active, backpack_json)
                    VALUES (@wid, @user, @cname, @type, @hd, @hm, @ed, @em, @pgid, 1, @bpjson)", conn))
                {
                    // Each parameter maps directly onto a column of the INSERT; is_active is fixed
                    // to 1 in the SQL.
                    cmd.Parameters.AddWithValue("@wid",    data.workerId);
                    cmd.Parameters.AddWithValue("@user",   data.ownerUsername);
                    cmd.Parameters.AddWithValue("@cname",  data.ownerCharname);
                    cmd.Parameters.AddWithValue("@type",   data.workerType);
                    cmd.Parameters.AddWithValue("@hd",     data.hireDay);
                    cmd.Parameters.AddWithValue("@hm",     data.hireMonth);
                    cmd.Parameters.AddWithValue("@ed",     data.expireDay);
                    cmd.Parameters.AddWithValue("@em",     data.expireMonth);
                    cmd.Parameters.AddWithValue("@pgid",   data.plotGroupId);
                    cmd.Parameters.AddWithValue("@bpjson", data.backpackJson);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex) { Debug.LogError("[FarmWorker DB] SaveWorker: " + ex.Message); return false; }
        }
    }

    /// <summary>Cập nhật nội dung balo của worker vào DB (gọi định kỳ).</summary>
    public bool UpdateWorkerBackpack(string workerId, string backpackJson)
    {
        // Overwrites the whole backpack JSON string; nothing is merged with the stored value.
        // Inactive or unknown workers match no row and return false, so a backpack cannot be
        // written after ExpireWorker.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE farm_workers SET backpack_json=@bpjson WHERE worker_id=@wid AND is_active=1", conn))
                {
                    cmd.Parameters.AddWithValue("@bpjson", backpackJson);
                    cmd.Parameters.AddWithValue("@wid",    workerId);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex) { Debug.LogError("[FarmWorker DB] UpdateWorkerBackpack: " + ex.Message); return false; }
        }
    }

    /// <summary>Đánh dấu worker không còn hợp lệ (hết hạn hoặc đã bị trục xuất).</summary>
    public void ExpireWorker(string workerId)
    {
        // No is_active condition, so expiring an already inactive or unknown worker silently
        // affects nothing. The row and its backpack_json are kept.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE farm_workers SET is_active=0 WHERE worker_id=@wid", conn))
                {
                    cmd.Parameters.AddWithValue("@wid", workerId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Debug.LogError("[FarmWorker DB] ExpireWorker: " + ex.Message); }
        }
    }

    /// <summary>Tải toàn bộ worker còn hiệu lực lúc server khởi động.</summary>
    public List<FarmWorkerSaveData> LoadAllActiveWorkers()
    {
        // The list is created before the try, so if reading fails partway it still holds the rows
        // read before the error, and an empty list is returned if the query fails outright.
        // Callers cannot tell a failure apart from having no workers, unlike LoadAllActiveRentals,
        // which returns null.
        var list = new List<FarmWorkerSaveData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    @"SELECT worker_id, owner_username, owner_charname, worker_type,
                    hire_day, hire_month, expire_day, expire_month, plot_group_id, backpack_json
                    FROM farm_workers WHERE is_active=1", conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new FarmWorkerSaveData
                        {
                            workerId       = r["worker_id"].ToString(),
                            ownerUsername  = r["owner_username"].ToString(),
                            ownerCharname  = r["owner_charname"].ToString(),
                            workerType     = Convert.ToInt32(r["worker_type"]),
                            hireDay        = Convert.ToInt32(r["hire_day"]),
                            hireMonth      = Convert.ToInt32(r["hire_month"]),
                            expireDay      = Convert.ToInt32(r["expire_day"]),
                            expireMonth    = Convert.ToInt32(r["expire_month"]),
                            plotGroupId    = r["plot_group_id"].ToString(),
                            backpackJson   = r["backpack_json"].ToString(),
                        });
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[FarmWorker DB] LoadAllActiveWorkers: " + ex.Message); }
        }
        return list;
    }

    /// <summary>Đếm số worker đang active của một người chơi.</summary>
    public int CountActiveWorkersByOwner(string ownerUsername)
    {
        // Returns 0 both when the owner has no active workers and when the query fails, so a
        // caller enforcing a per-owner limit would allow a hire during a database error.
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM farm_workers WHERE owner_username=@user AND is_active=1", conn))
                {
                    cmd.Parameters.AddWithValue("@user", ownerUsername);
                    object res = cmd.ExecuteScalar();
                    return res != null ? Convert.ToInt32(res) : 0;
                }
            }
            catch (Exception ex) { Debug.LogError("[FarmWorker DB] CountActiveWorkers: " + ex.Message); return 0; }
        }
    }

    // ==========================================================
    // 📊 FETCH YEARLY & LIFETIME LEADERBOARDS
    // ==========================================================

    public System.Collections.Generic.List<SpringTopData> GetSpringTop10(int currentYear)
    {
        // Returns at most ten players with positive spring points for the given year, highest
        // first. Rows read before an error stay in the returned list.
        var list = new System.Collections.Generic.List<SpringTopData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                // The LEFT JOIN keeps players who have no matching account row, and their
                // char_name comes back NULL. Both sides are forced to the same collation, so the
                // string comparison does not fail if the two columns were defined with different
                // collations.
                string query = @"
                    SELECT e.username, a.char_name, e.points 
                    FROM spring_event_points e 
                    LEFT JOIN accounts a ON e.username COLLATE utf8mb4_unicode_ci = a.username COLLATE utf8mb4_unicode_ci
                    WHERE e.last_year_participated = @year AND e.points > 0 
                    ORDER BY e.points DESC LIMIT 10";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        // Ranks are assigned by position, so tied players get consecutive ranks
                        // (for example 1, 2, 3 for 50, 40, 40), unlike GetUserAutumnData, which
                        // gives ties the same rank. The SQL sets no order among equal points.
                        int rank = 1;
                        while (r.Read())
                        {
                            list.Add(new SpringTopData {
                                rank = rank++,
                                username = r.GetString("username"),
                                charName = r.IsDBNull(r.GetOrdinal("char_name")) ? "" : r.GetString("char_name"),
                                points = r.GetInt32("points")
                            });
                        }
                    }
                }
            }
            catch(Exception ex) { Debug.LogError("[YearlyHonor] GetSpringTop10 error: " + ex.Message); }
        }
        // Returns an empty list when there are no qualifying rows or when the query fails before
        // reading anything.
        return list;
    }

    /// <summary>
    /// Same query shape and ranking as GetSpringTop10, but read from winter_event_points, the table
    /// AddWinterPoints and SpendWinterPoints maintain. A player whose stored year is older is
    /// excluded here even though the row still holds points.
    /// </summary>
    public System.Collections.Generic.List<WinterTopData> GetWinterTop10(int currentYear)
    {
        var list = new System.Collections.Generic.List<WinterTopData>();
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string query = @"
                    SELECT e.username, a.char_name, e.points 
                    FROM winter_event_points e 
                    LEFT JOIN accounts a ON e.username COLLATE utf8mb4_unicode_ci = a.username COLLATE utf8mb4_unicode_ci
                    WHERE e.last_year_participated = @year AND e.points > 0 
                    ORDER BY e.points DESC LIMIT 10";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@year", currentYear);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        int rank = 1;
                        while (r.Read())
                        {
                            list.Add(new WinterTopData {
                                rank = rank++,
                                username = r.GetString("username"),
                                charName = r.IsDBNull(r.GetOrdinal("char_name")) ? "" : r.GetString("char_name"),
                                points = r.GetInt32("points")
                            });
                        }
                    }
                }
            }
            catch(Exception ex) { Debug.LogError("[YearlyHonor] GetWinterTop10 error: " + ex.Message); }
        }
        return list;
    }

    /// <summary>
    /// The write is passed to XepHangGhi as a lambda, so the guard, the table check and the upsert
    /// all run whenever that lambda is invoked, not necessarily before this method returns. The
    /// lambda catches its own errors, so a failed lifetime write is only logged.
    /// </summary>
    public void AddLifetimeHonorPoints(string username, int addPoints)
    {
        XepHangGhi(() => {
            // Zero, negative, null or empty inputs are ignored before any connection is opened.
            if (addPoints <= 0 || string.IsNullOrEmpty(username)) return;
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
            try
            {
                conn.Open();
                // The table check runs on the same open connection before the upsert, so a missing
                // table is created first instead of making the INSERT fail.
                EnsureHonorTables(conn); // Đảm bảo bảng tồn tại trước khi cộng
                // There is no year column here: points keep adding up across years. For example,
                // 10 on a new username creates 10, and a further 15 makes it 25.
                using (MySqlCommand cmd = new MySqlCommand(@"
                    INSERT INTO lifetime_honor_points (username, total_points)
                    VALUES (@user, @points)
                    ON DUPLICATE KEY UPDATE total_points = total_points + @points;
                ", conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@points", addPoints);
                    cmd.ExecuteNonQuery();
                }
            }
            catch(Exception ex) { Debug.LogError("[LifetimeHonor] Add error: " + ex.Message); }
        }
        });
    }
}
