/*
 * Runs the server-side land rental system: it finds the LandPlotGroup objects in its own scene,
 * locks their farm plots, and loads active contracts from the database into them. It checks for
 * expired contracts after that load and again on each in-game day change. Clients call the rent
 * and renew RPCs. Each RPC validates the request, prices it from how many other plots are rented,
 * debits coins or diamonds, and writes to the database. Only after a successful write does it
 * update the group's synced fields. It refunds the payment if the write fails. Dates use a fixed
 * calendar of 30-day months and 12-month years, via ToAbsoluteDay and CalcFutureDate.
 */
using FishNet.Connection;
using FishNet.Object;
using System.Collections.Generic;
using MyFarm.Economy;
using UnityEngine;

/// <summary>
/// Quản lý việc thuê đất nông trại (server-side).
///
/// Cách hoạt động:
///   - Server kiểm tra DB để biết ai đang thuê mảnh nào.
///   - Giá thuê tăng theo số mảnh đang có người thuê.
///   - Sau khi thuê thành công: lưu DB + cập nhật LandPlotGroup.
///   - Mỗi ngày game: check hết hạn, tự động tịch thu nếu cần.
/// </summary>
public class LandRentalManager : NetworkBehaviour
{
    /// <summary>
    /// Singleton set in Awake. The slot UI and the static date helpers reach the manager through
    /// it.
    /// </summary>
    public static LandRentalManager Instance;

    /// <summary>
    /// GetRentPriceCoins interpolates geometrically between this floor and giaThueCaoNhat. It uses
    /// the floor when no other plot is rented and the ceiling when every other plot is rented.
    /// </summary>
    [Header("Cau hinh gia thue — tang theo so manh dang co nguoi thue")]
    [Label("Giá khi đất còn trống hết (xu)")]
    public int giaThueThapNhat = 29000;
    [Label("Giá khi chỉ còn 1 mảnh (xu)")]
    public int giaThueCaoNhat = 145000;
    /// <summary>
    /// Divisor for the diamond price. The result is rounded up, then raised to at least
    /// kimCuongToiThieu.
    /// </summary>
    [Label("Bao nhiêu xu đổi 1 kim cương")]
    public int xuMoiKimCuong = 10000;
    [Label("Giá kim cương tối thiểu")]
    public int kimCuongToiThieu = 3;

    /// <summary>
    /// Added by CalcFutureDate to the start date, or to the old end date on renewal, to get the
    /// rent end date.
    /// </summary>
    [Tooltip("So ngay thue (1 thang game = 30 ngay)")]
    public int rentDurationDays = 30;

    /// <summary>
    /// Added to the rent end date to get the grace end date. CheckExpirations only evicts once
    /// today is past that grace end.
    /// </summary>
    [Tooltip("So ngay an han sau khi het han (5 ngay) truoc khi bi tich thu")]
    public int gracePeriodDays = 5;

    [Header("Tham chieu")]
    [Tooltip("Tat ca LandPlotGroup trong scene Land")]
    public List<LandPlotGroup> allPlotGroups = new List<LandPlotGroup>();

    // Chưa nạp được hợp đồng từ DB thì chưa cho thuê (tránh cho thuê lại mảnh đang có người thuê)
    private bool daNapHopDong;

    // ═══════════════════════════════════════════════════════════
    // LIFECYCLE
    // ═══════════════════════════════════════════════════════════

    public override void Awake()
    {
        base.Awake();
        // The first instance wins, and any later copy destroys its whole GameObject.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);

        // Tự scan scene nếu Inspector chưa kéo thả mảnh đất
        if (allPlotGroups.Count == 0)
        {
            // Inactive groups are included, so plots that are disabled at startup still get locked
            // and priced.
            foreach (var g in FindObjectsByType<LandPlotGroup>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Keeps only groups in this manager's scene. Plot counts, and so prices, ignore
                // groups in other loaded scenes.
                if (g == null || g.gameObject.scene != gameObject.scene) continue;
                allPlotGroups.Add(g);
            }
            Debug.Log($"[LandRentalManager] Tim thay {allPlotGroups.Count} manh dat trong scene '{gameObject.scene.name}'.");
        }
    }

    /// <summary>
    /// Plots are locked before contracts are loaded, so nothing stays editable while the load runs.
    /// ApplyRentalData then presumably reopens rented groups.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();

        // 1. Khóa ngay tất cả plot bên trong mảnh chưa được ai thuê.
        // Dù LandPlotGroup chưa thấy trên Client kịp, Client vẫn không chỉnh sửa được.
        foreach (var group in allPlotGroups)
        {
            if (group == null) continue;
            // Plots whose isRestored is true are skipped and keep their current state.
            foreach (var p in group.farmPlots)
                if (p != null && !p.isRestored) p.currentState.Value = FarmPlot.PlotState.Locked;
        }

        // 2. Load tenant từ DB lên các LandPlotGroup trong scene
        LoadAllRentalsFromDB();
        // Đăng ký đổi ngày
        if (global::TimeManager.Instance != null)
            global::TimeManager.OnDayChanged += OnGameDayChanged;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Unsubscribes under the same TimeManager check used when subscribing in OnStartServer.
        if (global::TimeManager.Instance != null)
            global::TimeManager.OnDayChanged -= OnGameDayChanged;
    }

    // ═══════════════════════════════════════════════════════════
    // LOAD RENTALS
    // ═══════════════════════════════════════════════════════════

    void LoadAllRentalsFromDB()
    {
        // Returning early here leaves daNapHopDong false. RentLandServerRpc then retries the load
        // and refuses rentals until a load succeeds.
        if (DatabaseManager.Instance == null) return;

        var rentals = DatabaseManager.Instance.LoadAllActiveRentals();
        if (rentals == null) return;
        // Set only once a rental list exists, even an empty one. This is what allows new rentals
        // from then on.
        daNapHopDong = true;
        foreach (var rental in rentals)
        {
            // Tìm LandPlotGroup theo ID
            LandPlotGroup group = FindGroupById(rental.plotGroupId);
            if (group == null)
            {
                Debug.LogWarning($"[LandRentalManager] Khong tim thay LandPlotGroup co ID '{rental.plotGroupId}' trong scene!");
                continue;
            }
            // Rentals whose ID matches no group in allPlotGroups were skipped above, so their
            // database rows stay untouched here.
            group.ApplyRentalData(
                rental.tenantUsername, rental.tenantCharname,
                rental.rentEndDay, rental.rentEndMonth,
                rental.graceEndDay, rental.graceEndMonth,
                rental.rentEndYear, rental.graceEndYear);
        }

        // Vừa load xong mới biết ai thuê, chạy ngay kiểm tra hết hạn
        CheckExpirations();

        Debug.Log($"[LandRentalManager] Da load {rentals.Count} manh dat dang duoc thue.");
    }

    // ═══════════════════════════════════════════════════════════
    // GAME DAY CHANGED — Check hết hạn
    // ═══════════════════════════════════════════════════════════

    void OnGameDayChanged(int newDay)
    {
        CheckExpirations();
    }

    /// <summary>
    /// Compares absolute day numbers so that month and year rollovers compare correctly.
    /// </summary>
    void CheckExpirations()
    {
        if (global::TimeManager.Instance == null) return;

        int todayAbs = TodayAbsolute();
        foreach (var group in allPlotGroups)
        {
            if (group == null || !group.isRented.Value) continue;

            int graceEndAbs = ToAbsoluteDay(group.graceEndYear.Value, group.graceEndMonth.Value, group.graceEndDay.Value);
            // The comparison is strict, so the tenant keeps the plot through the grace end day
            // itself and loses it the day after.
            if (todayAbs > graceEndAbs)
            {
                Debug.Log($"[LandRentalManager] Dat '{group.plotGroupId}' da het han grace period. Tich thu!");
                // The in-scene state is cleared first. The database update is skipped silently if
                // DatabaseManager is missing.
                group.EvictRental();
                DatabaseManager.Instance?.ExpireLand(group.plotGroupId);
            }
        }
    }

    // ═══════════════════════════════════════════════════════════
    // TÍNH GIÁ
    // ═══════════════════════════════════════════════════════════

    public int CountRentedExcept(string boQuaId)
    {
        // Counts rented groups other than the one being priced, so a plot's own rental does not
        // raise its renewal price.
        int count = 0;
        foreach (var g in allPlotGroups)
            if (g != null && g.isRented.Value && g.plotGroupId != boQuaId) count++;
        return count;
    }

    /// <summary>
    /// For 5 groups with 2 others rented: rate = 2/4 = 0.5, and raw = 29000 × 5^0.5 ≈ 64846, which
    /// rounds to 65000. With none rented the price is 29000, and with all 4 others rented it is
    /// 145000. tong is at least 2 to avoid dividing by zero.
    /// </summary>
    public int GetRentPriceCoins(string plotGroupId)
    {
        int tong = Mathf.Max(2, allPlotGroups.Count);
        float rate = Mathf.Clamp01((float)CountRentedExcept(plotGroupId) / (tong - 1));
        float lo  = Mathf.Max(1, giaThueThapNhat);
        float hi  = Mathf.Max(lo, giaThueCaoNhat);
        float raw = lo * Mathf.Pow(hi / lo, rate);
        // Rounds to the nearest 1000 coins, with a floor of 1000.
        return Mathf.Max(1, Mathf.RoundToInt(raw / 1000f)) * 1000;
    }

    public int GetRentPriceDiamonds(string plotGroupId)
    {
        int coins    = GetRentPriceCoins(plotGroupId);
        // For example, 65000 coins / 10000 = 6.5, rounded up to 7 diamonds. 29000 coins gives 3,
        // which also meets the default minimum of 3.
        int diamonds = Mathf.CeilToInt((float)coins / Mathf.Max(1, xuMoiKimCuong));
        return Mathf.Max(kimCuongToiThieu, diamonds);
    }

    // ═══════════════════════════════════════════════════════════
    // SERVER RPC: THUÊ ĐẤT MỚI
    // ═══════════════════════════════════════════════════════════

    [ServerRpc(RequireOwnership = false)]
    public void RentLandServerRpc(string plotGroupId, bool useDiamonds, NetworkConnection conn = null)
    {
        // Any client may call this because ownership is not required. FishNet fills conn with the
        // caller's connection. These silent returns send no result back to the client.
        if (DatabaseManager.Instance == null || global::TimeManager.Instance == null) return;

        PlayerStats stats = GetPlayerStats(conn);
        if (stats == null) return;

        LandPlotGroup group = FindGroupById(plotGroupId);
        if (group == null) { TargetRentResult(conn, false, "Khong tim thay manh dat nay!"); return; }
        // Retries the database load in case it failed at server start. Without a load, isRented
        // could be false for a plot that is really under contract.
        if (!daNapHopDong) LoadAllRentalsFromDB(); // lúc khởi động nạp lỗi: nạp lại
        if (!daNapHopDong) { TargetRentResult(conn, false, "Lỗi hệ thống, vui lòng thử lại!"); return; }
        if (group.isRented.Value) { TargetRentResult(conn, false, "Mảnh đất này đã có người thuê rồi!"); return; }

        // Mỗi người chỉ được 1 mảnh
        string myPlot = DatabaseManager.Instance.GetPlayerLandPlotId(stats.accountUsername);
        // Enforces one plot per account. A database pointer to a plot this user no longer holds is
        // treated as stale: it is cleared, and the rental proceeds.
        if (!string.IsNullOrEmpty(myPlot))
        {
            // Nếu mảnh đang trỏ tới vẫn là của chính mình thì mới chặn
            var currentGroup = FindGroupById(myPlot);
            bool stillMine = currentGroup != null &&
                             currentGroup.isRented.Value &&
                             currentGroup.tenantUsername.Value == stats.accountUsername;
            if (stillMine)
            {
                TargetRentResult(conn, false, $"Bạn đang thuê mảnh đất '{myPlot}' rồi!\nMỗi người chỉ được thuê một mảnh.");
                return;
            }
            // Mảnh cũ không còn thuộc mình → DB bị kẹt, dọn dẹp rồi cho thuê mới
            DatabaseManager.Instance.ClearActiveRentalsOfUser(stats.accountUsername);
            Debug.Log($"[LandRentalManager] Don hop dong ma cua {stats.accountUsername} (manh '{myPlot}' da trong), cho thue lai.");
        }

        // Tính giá
        int giaCoins    = GetRentPriceCoins(plotGroupId);
        // The price is computed before any debit. The target plot is not rented at this point, so
        // this equals the price the slot UI showed.
        int giaKimCuong = GetRentPriceDiamonds(plotGroupId);

        // Kiểm tra và trừ tiền
        if (useDiamonds)
        {
            if (stats.diamonds.Value < giaKimCuong) { TargetRentResult(conn, false, $"Bạn cần {giaKimCuong} kim cương để thuê đất này!"); return; }
            // Money is taken before the database write, and the failure branch below refunds it.
            stats.SpendDiamonds(giaKimCuong);
        }
        else
        {
            if (stats.coins.Value < giaCoins) { TargetRentResult(conn, false, $"Bạn cần {giaCoins:N0} xu để thuê đất này!"); return; }
            stats.SpendCoins(giaCoins);
        }

        // Tính ngày hết hạn theo ngày game hiện tại
        int startDay   = global::TimeManager.Instance.currentDay.Value;
        int startMonth = global::TimeManager.Instance.currentMonth.Value;
        int startYear  = global::TimeManager.Instance.currentYear.Value;
        // Rent end is today plus rentDurationDays. Grace end is then chained from the rent end.
        CalcFutureDate(startDay, startMonth, startYear, rentDurationDays, out int rentDay, out int rentMonth, out int rentYear);
        CalcFutureDate(rentDay,  rentMonth,  rentYear,  gracePeriodDays,  out int graceDay, out int graceMonth, out int graceYear);

        string tName    = stats.accountUsername;
        string tCharname = stats.playerName.Value;

        // Lưu DB
        bool ok = DatabaseManager.Instance.RentLand(plotGroupId, tName, tCharname,
            startDay, startMonth, rentDay, rentMonth, graceDay, graceMonth, rentYear, graceYear);

        // The database write must succeed before the group is updated, so the scene never shows a
        // rental the database lacks.
        if (!ok)
        {
            // Hoàn tiền nếu DB lỗi
            if (useDiamonds) stats.AddDiamonds(giaKimCuong);
            else stats.AddCoins(giaCoins);
            TargetRentResult(conn, false, "Lỗi hệ thống. Đã hoàn tiền, vui lòng thử lại!");
            return;
        }

        // Áp dụng lên LandPlotGroup (tự broadcast đến mọi client)
        group.ApplyRentalData(tName, tCharname, rentDay, rentMonth, graceDay, graceMonth, rentYear, graceYear);

        // The message shows day and month only, not the year.
        TargetRentResult(conn, true, $"Thuê đất thành công! Hạn sử dụng: {rentDay}/{rentMonth}");
    }

    // ═══════════════════════════════════════════════════════════
    // SERVER RPC: GIA HẠN
    // ═══════════════════════════════════════════════════════════

    [ServerRpc(RequireOwnership = false)]
    public void RenewLandServerRpc(string plotGroupId, bool useDiamonds, NetworkConnection conn = null)
    {
        // Renewal is priced the same way as a new rental, because CountRentedExcept leaves this
        // plot out.
        if (DatabaseManager.Instance == null || global::TimeManager.Instance == null) return;

        PlayerStats stats = GetPlayerStats(conn);
        if (stats == null) return;

        LandPlotGroup group = FindGroupById(plotGroupId);
        if (group == null) { TargetRentResult(conn, false, "Khong tim thay manh dat nay!"); return; }
        // Ownership is checked by account username, whereas the slot UI shows the renew buttons
        // based on character name.
        if (!group.IsOwner(stats.accountUsername)) { TargetRentResult(conn, false, "Đây không phải mảnh đất của bạn!"); return; }

        // Tính giá
        int giaCoins    = GetRentPriceCoins(plotGroupId);
        int giaKimCuong = GetRentPriceDiamonds(plotGroupId);

        // Kiểm tra và trừ tiền
        if (useDiamonds)
        {
            if (stats.diamonds.Value < giaKimCuong) { TargetRentResult(conn, false, $"Bạn cần {giaKimCuong} kim cương để gia hạn!"); return; }
            stats.SpendDiamonds(giaKimCuong);
        }
        else
        {
            if (stats.coins.Value < giaCoins) { TargetRentResult(conn, false, $"Bạn cần {giaCoins:N0} xu để gia hạn!"); return; }
            stats.SpendCoins(giaCoins);
        }

        // Tính từ hiện tại nếu đã quá hạn
        int oldRentDay   = group.rentEndDay.Value;
        // If the rent end has passed, the extension counts from today. For example, an end of day
        // 10 month 3 renewed on day 12 month 3 gives a new end of day 12 month 4. Renewing on day
        // 8 instead gives day 10 month 4.
        int oldRentMonth = group.rentEndMonth.Value;
        int oldRentYear  = group.rentEndYear.Value;
        int todayDay   = global::TimeManager.Instance.currentDay.Value;
        int todayMonth = global::TimeManager.Instance.currentMonth.Value;
        int todayYear  = global::TimeManager.Instance.currentYear.Value;

        int todayAbs  = TodayAbsolute();
        int expiredAbs = ToAbsoluteDay(oldRentYear, oldRentMonth, oldRentDay);
        if (todayAbs > expiredAbs)
        {
            oldRentDay = todayDay; oldRentMonth = todayMonth; oldRentYear = todayYear;
        }

        // The new grace end is chained from the new rent end, exactly as in RentLandServerRpc.
        CalcFutureDate(oldRentDay, oldRentMonth, oldRentYear, rentDurationDays, out int newRentDay, out int newRentMonth, out int newRentYear);
        CalcFutureDate(newRentDay, newRentMonth, newRentYear, gracePeriodDays,  out int newGraceDay, out int newGraceMonth, out int newGraceYear);

        // Lưu DB
        bool ok = DatabaseManager.Instance.RenewLand(plotGroupId, stats.accountUsername,
            newRentDay, newRentMonth, newGraceDay, newGraceMonth, newRentYear, newGraceYear);

        // If the database write fails, the payment is refunded and the group's dates are left
        // unchanged.
        if (!ok)
        {
            // Hoàn tiền nếu DB lỗi
            if (useDiamonds) stats.AddDiamonds(giaKimCuong);
            else stats.AddCoins(giaCoins);
            TargetRentResult(conn, false, "Lỗi hệ thống khi gia hạn. Đã hoàn tiền, vui lòng thử lại!");
            return;
        }

        // Áp dụng
        group.rentEndDay.Value    = newRentDay;
        group.rentEndMonth.Value  = newRentMonth;
        group.rentEndYear.Value   = newRentYear;
        group.graceEndDay.Value   = newGraceDay;
        group.graceEndMonth.Value = newGraceMonth;
        group.graceEndYear.Value  = newGraceYear;

        TargetRentResult(conn, true, $"Gia han thanh cong! Han moi: {newRentDay}/{newRentMonth}");
    }

    // ═══════════════════════════════════════════════════════════
    // TARGET RPC: KẾT QUẢ TRẢ VỀ
    // ═══════════════════════════════════════════════════════════

    [TargetRpc]
    private void TargetRentResult(NetworkConnection conn, bool success, string message)
    {
        // Runs on the client that owns conn. It prefers the rental panel, and falls back to a
        // general notice when no panel exists.
        Debug.Log($"[LandRental] Ket qua: {(success ? "Thanh cong" : "That bai")} — {message}");
        if (LandRentalUI.Instance != null)
            LandRentalUI.Instance.ShowResult(success, message);
        else
            GameNotice.Show(message, success ? GameNotice.Kind.Success : GameNotice.Kind.Error);
    }

    // ═══════════════════════════════════════════════════════════
    // HELPERS
    // ═══════════════════════════════════════════════════════════

    LandPlotGroup FindGroupById(string id)
    {
        // Linear scan that returns the first match, so if IDs are duplicated, the later groups are
        // never found.
        foreach (var g in allPlotGroups)
            if (g != null && g.plotGroupId == id) return g;
        return null;
    }

    PlayerStats GetPlayerStats(NetworkConnection conn)
    {
        // Treats the connection's first spawned object as the player, and expects a PlayerStats
        // component on it.
        if (conn == null || conn.FirstObject == null) return null;
        return conn.FirstObject.GetComponent<PlayerStats>();
    }

    // ─── DATE HELPERS ────────────────────────────────────────

    public static int ToAbsoluteDay(int year, int month, int day)
    {
        // Nếu year <= 0 (chưa có dữ liệu trong DB), dùng năm hiện tại của game
        if (year <= 0 && global::TimeManager.Instance != null)
            year = global::TimeManager.Instance.currentYear.Value;
        // Uses a fixed calendar of 30-day months and 12-month years. For example, year 1, month 2,
        // day 5 gives (12 + 1) × 30 + 5 = 395.
        return (year * 12 + (month - 1)) * 30 + day;
    }

    public static int TodayAbsolute()
    {
        var tm = global::TimeManager.Instance;
        // Without a TimeManager, today counts as day 0.
        if (tm == null) return 0;
        return ToAbsoluteDay(tm.currentYear.Value, tm.currentMonth.Value, tm.currentDay.Value);
    }

    void CalcFutureDate(int startDay, int startMonth, int startYear, int addDays,
        out int resultDay, out int resultMonth, out int resultYear)
    {
        // Nếu startYear <= 0, dùng năm hiện tại của game
        if (startYear <= 0 && global::TimeManager.Instance != null)
            startYear = global::TimeManager.Instance.currentYear.Value;
        // The -1 and +1 convert the 1-based day to and from a 0-based offset. For example, year 1,
        // month 12, day 20 plus 30 days: 710 + 29 = 739, giving day 20, month 1, year 2.
        int abs = ToAbsoluteDay(startYear, startMonth, startDay) + addDays - 1;
        resultDay   = (abs % 30) + 1;
        int totalMonths = abs / 30;
        resultMonth = (totalMonths % 12) + 1;
        resultYear  = totalMonths / 12;
    }
}
