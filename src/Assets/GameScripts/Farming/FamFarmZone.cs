/*
 * Holds one fam farm area in the scene: it groups the FarmPlot children into rows ordered left to
 * right and caches them on first use. Callers read those rows by index or as one flattened list.
 * The zone also supplies spawn points, a barn bounds test and the list of its networked children.
 * famId is not serialized, so it is set at runtime.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Một khu nông trại riêng, đặt vào từng khu trong scene theo số thứ tự.
///
/// Khu có fam chiếm thì <see cref="famId"/> là mã fam đó; bằng 0 là chưa có fam nào.
/// Các ô đất được gom thành hàng, lấy từ <see cref="rowRoots"/> hoặc tự dò theo vị trí.
/// </summary>
public class FamFarmZone : MonoBehaviour
{
    [Header("Số thứ tự khu đất (mỗi khu trong scene một số khác nhau)")]
    public int zoneIndex;

    [Header("Tham chiếu")]
    [Tooltip("Vị trí người chơi hiện ra khi vào nông trại")]
    public Transform spawnAnchor;
    [Tooltip("Vùng chuồng trại — vật nuôi chỉ đi lại trong này")]
    public BoxCollider2D barnArea;
    [Tooltip("Cái cọc nâng cấp của khu này")]
    public FamFarmStake stake;
    [Tooltip("Các hàng đất, mỗi hàng chứa 5 ô FarmPlot. Bỏ trống thì tự dò theo vị trí.")]
    public List<Transform> rowRoots = new List<Transform>();

    /// <summary>Mã fam đang chiếm khu này. 0 = chưa ai ở, không phải nông trại của fam nào.</summary>
    [NonSerialized]
    public int famId;

    List<List<FarmPlot>> rows;

    void Awake()
    {
        BuildRowCache();
    }

    /// <summary>
    /// With rowRoots set, rows follow the list order; null roots and roots with no plots are
    /// skipped, so RowCount can be lower than rowRoots.Count.
    /// </summary>
    void BuildRowCache()
    {
        rows = new List<List<FarmPlot>>();
        if (rowRoots != null && rowRoots.Count > 0)
        {
            foreach (var root in rowRoots)
            {
                if (root == null) continue;
                List<FarmPlot> l = new List<FarmPlot>(root.GetComponentsInChildren<FarmPlot>(true));
                l.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
                if (l.Count > 0) rows.Add(l);
            }
            // The position scan below never runs when rowRoots has entries, even if every entry is
            // null, which gives zero rows.
            return;
        }

        FarmPlot[] all = GetComponentsInChildren<FarmPlot>(true);
        var dict = new Dictionary<int, List<FarmPlot>>();
        foreach (FarmPlot p in all)
        {
            // Plots are bucketed by twice their y, rounded: y 1.1 gives 2 and y 1.2 gives 2 (same
            // row), but y 1.3 gives 3, a new row.
            int key = Mathf.RoundToInt(p.transform.position.y * 2f);
            if (!dict.TryGetValue(key, out var l))
            {
                l = new List<FarmPlot>();
                dict[key] = l;
            }
            l.Add(p);
        }
        var keys = new List<int>(dict.Keys);
        // Descending keys make the highest row index 0.
        keys.Sort((a, b) => b.CompareTo(a));
        foreach (int k in keys)
        {
            var l = dict[k];
            l.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
            rows.Add(l);
        }
    }

    public int RowCount
    {
        get
        {
            // The cache is rebuilt here if Awake has not run yet.
            if (rows == null) BuildRowCache();
            return rows.Count;
        }
    }

    public List<FarmPlot> GetRow(int index)
    {
        if (rows == null) BuildRowCache();
        // An out-of-range index returns null instead of throwing.
        if (index < 0 || index >= rows.Count) return null;
        return rows[index];
    }

    public List<FarmPlot> GetAllPlotsOrdered()
    {
        if (rows == null) BuildRowCache();
        List<FarmPlot> all = new List<FarmPlot>();
        foreach (var row in rows) all.AddRange(row);
        return all;
    }

    public List<NetworkObject> CollectNetworkObjects()
    {
        List<NetworkObject> list = new List<NetworkObject>();
        // Inactive children are included, as is this object itself if it carries a NetworkObject.
        NetworkObject[] nos = GetComponentsInChildren<NetworkObject>(true);
        foreach (NetworkObject n in nos)
            if (n != null) list.Add(n);
        return list;
    }

    public Vector3 GetSpawnPosition()
    {
        if (spawnAnchor != null) return spawnAnchor.position;
        return transform.position;
    }

    public Vector3 GetBarnSpawnPosition()
    {
        if (barnArea == null) return GetSpawnPosition();
        Bounds b = barnArea.bounds;
        // A random point inside the barn bounds with z set to 0; without a barn it falls back to
        // the player spawn point.
        float x = UnityEngine.Random.Range(b.min.x, b.max.x);
        float y = UnityEngine.Random.Range(b.min.y, b.max.y);
        return new Vector3(x, y, 0f);
    }

    public bool ContainsPosition(Vector3 pos)
    {
        if (barnArea != null)
        {
            Bounds b = barnArea.bounds;
            // z is replaced with the bounds center so only x and y decide; with no barnArea every
            // position is outside.
            if (b.Contains(new Vector3(pos.x, pos.y, barnArea.bounds.center.z))) return true;
        }
        return false;
    }
}
