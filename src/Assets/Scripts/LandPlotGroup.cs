using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Một mảnh đất cho thuê (lãnh địa) gồm nhiều ô FarmPlot con.
/// Server giữ người thuê + hạn thuê / hạn ân hạn; SyncVar tự đồng bộ tới mọi client.
/// Chưa ai thuê thì các ô bên trong bị khoá.
/// </summary>
public class LandPlotGroup : NetworkBehaviour
{
    [Tooltip("Mã mảnh đất, trùng cột plot_group_id trong bảng land_rentals")]
    public string plotGroupId;

    [Tooltip("Các ô đất thuộc mảnh này (để trống thì tự lấy các FarmPlot con)")]
    public List<FarmPlot> farmPlots = new List<FarmPlot>();

    public readonly SyncVar<bool> isRented = new SyncVar<bool>(false);
    public readonly SyncVar<string> tenantUsername = new SyncVar<string>("");
    public readonly SyncVar<string> tenantCharname = new SyncVar<string>("");
    public readonly SyncVar<int> rentEndDay = new SyncVar<int>();
    public readonly SyncVar<int> rentEndMonth = new SyncVar<int>();
    public readonly SyncVar<int> rentEndYear = new SyncVar<int>();
    public readonly SyncVar<int> graceEndDay = new SyncVar<int>();
    public readonly SyncVar<int> graceEndMonth = new SyncVar<int>();
    public readonly SyncVar<int> graceEndYear = new SyncVar<int>();

    public override void Awake()
    {
        base.Awake();
        if (farmPlots.Count == 0) farmPlots.AddRange(GetComponentsInChildren<FarmPlot>(true));
    }

    /// <summary>[Server] Ghi hợp đồng thuê lên mảnh đất và mở khoá các ô.</summary>
    public void ApplyRentalData(string tName, string tCharname, int rentDay, int rentMonth,
        int graceDay, int graceMonth, int rentYear, int graceYear)
    {
        tenantUsername.Value = tName ?? "";
        tenantCharname.Value = tCharname ?? "";
        rentEndDay.Value = rentDay;
        rentEndMonth.Value = rentMonth;
        rentEndYear.Value = rentYear;
        graceEndDay.Value = graceDay;
        graceEndMonth.Value = graceMonth;
        graceEndYear.Value = graceYear;
        isRented.Value = true;
        foreach (FarmPlot p in farmPlots)
            if (p != null && p.currentState.Value == FarmPlot.PlotState.Locked)
                p.currentState.Value = FarmPlot.PlotState.Raw;
    }

    /// <summary>[Server] Tịch thu đất hết hạn: xoá người thuê, dọn cây và khoá lại các ô.</summary>
    public void EvictRental()
    {
        isRented.Value = false;
        tenantUsername.Value = "";
        tenantCharname.Value = "";
        foreach (FarmPlot p in farmPlots)
        {
            if (p == null) continue;
            p.currentState.Value = FarmPlot.PlotState.Locked;
            p.currentStage.Value = 0;
            p.isWatered.Value = false;
            p.plantedSeedName.Value = "";
            p.cropOwnerID.Value = "";
            p.cropOwnerName.Value = "";
        }
    }

    public bool IsOwner(string username)
    {
        return isRented.Value && !string.IsNullOrEmpty(username)
            && string.Equals(tenantUsername.Value, username, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsOwnerByCharName(string charName)
    {
        return isRented.Value && !string.IsNullOrEmpty(charName) && tenantCharname.Value == charName;
    }

    /// <summary>Số ngày game còn lại tới hạn thuê (0 khi đã quá hạn, đang trong ân hạn).</summary>
    public int GetDaysRemaining()
    {
        if (!isRented.Value) return 0;
        int het = LandRentalManager.ToAbsoluteDay(rentEndYear.Value, rentEndMonth.Value, rentEndDay.Value);
        return Mathf.Max(0, het - LandRentalManager.TodayAbsolute());
    }
}

namespace MyFarm.Economy
{
}
