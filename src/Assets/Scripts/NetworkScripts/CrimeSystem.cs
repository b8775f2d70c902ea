using FishNet.Object;
using UnityEngine;

/// <summary>
/// CrimeSystem - Quan ly diem toi ac, tu dong bat giam khi day diem.
/// Cach dung:
///   1. Gan vao Player Prefab
///   2. Khi bi bat -> goi "ServerAddCrime" de tang diem -> neu diem >= max -> tu dong dua vao Nha Tu
///   3. Khi tha -> goi "ServerReleasePrisoner" de dua ve binh to
/// </summary>
[RequireComponent(typeof(PlayerStats))]
[RequireComponent(typeof(PlayerTeleport))]
public class CrimeSystem : NetworkBehaviour
{
    [Header("Cau hinh Bat Giam")]
    [Tooltip("Ten Scene Nha Tu can chuyen den khi bi bat")]
    public string prisonSceneName = "NhaTu";
    [Tooltip("Vi tri spawn trong Nha Tu")]
    public Vector3 prisonSpawnPosition = Vector3.zero;

    // --- Cached reference ---
    private PlayerStats stats;
    private PlayerTeleport teleport;

    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
        teleport = GetComponent<PlayerTeleport>();
    }

    /// <summary>
    /// Tang diem toi ac.
    /// Neu diem >= maxCrimePoints -> tu dong bat giam.
    /// </summary>
    /// <param name="points">So diem toi cong them</param>
    public void ServerAddCrime(int points, bool countsAsCrimeToday = true)
    {
        // On clients this call does nothing.
        if (!base.IsServerInitialized) return;
        if (stats == null) return;

        // Diem cong them co the duoc giam qua DaKham
        if (points > 0)
        {
            // Only increases go through DaKham. Negative values lower the total unchanged.
            points = DaKham.GiamToiAc(stats, points);
        }

        // For example, 95 + 10 with max 100 gives 100. The total never drops below 0.
        stats.crimePoints.Value = Mathf.Clamp(stats.crimePoints.Value + points, 0, stats.maxCrimePoints);

        // Danh dau da pham toi trong ngay
        if (countsAsCrimeToday)
            stats.committedCrimeThisDay = true;

        // The logged amount is the value after the DaKham reduction.
        Debug.Log($"[CrimeSystem] {stats.playerName.Value} +{points} diem toi ac. Tong: {stats.crimePoints.Value}/{stats.maxCrimePoints}");

        // --- Bi bat chi khi toi ac >= max ---
        if (stats.crimePoints.Value >= stats.maxCrimePoints)
        {
            TriggerArrest();
        }
    }

    /// <summary>
    /// Tha tu do: Dua player ve Binh To, reset diem toi ac.
    /// </summary>
    public void ServerReleasePrisoner()
    {
        if (!base.IsServerInitialized) return;
        if (stats == null) return;

        // Points are reset and saved before the teleport, so the released player loads with 0.
        stats.crimePoints.Value = 0;
        stats.isImprisoned.Value = false;
        stats.SaveToDatabase();
        Debug.Log($"[CrimeSystem] {stats.playerName.Value} da duoc tha tu do. Diem toi ac dat ve 0.");

        // Dua ve Binh To (Scene SampleScene - diem bat dau game)
        if (teleport != null)
        {
            teleport.ServerTeleportTo("SampleScene",
                PlayerTeleport.ScatterAround(Vector3.zero, 0.7f));
        }
    }

    /// <summary>
    /// Dua vao Scene Nha Tu.
    /// </summary>
  private void TriggerArrest()
    {
        // An arrest that is already running is not saved, registered or teleported a second time.
        if (stats.isImprisoned.Value) return;
        stats.isImprisoned.Value = true;
        // Saved before registering and teleporting.
        stats.SaveToDatabase(); // luu vao DB ngay
        if (PrisonManager.Instance != null) PrisonManager.Instance.RegisterInmate(stats); // ban an bat dau tu luc bi bat
        Debug.Log($"[CrimeSystem] {stats.playerName.Value} DAY DIEM TOI AC! Dang chuyen vao Nha Tu...");

        // Teleport qua Scene Nha Tu bang PlayerTeleport
        if (teleport != null)
        {
            teleport.ServerTeleportTo(prisonSceneName,
                PlayerTeleport.ScatterAround(prisonSpawnPosition, 0.7f));
        }
        else
        {
            Debug.LogError("[CrimeSystem] Khong tim thay PlayerTeleport tren Player Prefab!");
        }
    }
}
