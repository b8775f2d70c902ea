using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// CrimeManager - Quan ly trung tam cho he thong canh sat va trom vuon
/// Don gian: Chi luu danh sach guard dang hoat dong de quyet dinh ai bat trom
/// </summary>
public class CrimeManager : MonoBehaviour
{
    public static CrimeManager Instance;

    private List<GuardNPC> activeGuards = new List<GuardNPC>();

    void Awake()
    {
        // The first instance wins. Later copies destroy their whole GameObject.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    // --- DANG KY GUARD ---

    public void RegisterGuard(GuardNPC guard)
    {
        // Registering the same guard twice is harmless.
        if (!activeGuards.Contains(guard)) activeGuards.Add(guard);
    }

    public void UnregisterGuard(GuardNPC guard)
    {
        if (activeGuards.Contains(guard)) activeGuards.Remove(guard);
    }

    // --- BAO TROM ---
    /// <summary>
    /// Xu ly trom vuon - guard dau tien cung scene nhin thay vi tri se bat
    /// </summary>
    public void NotifyOrchardTheft(PlayerStats thiefStats, Vector3 crimePosition)
    {
        if (thiefStats == null) return;
        // Drops guards that Unity has destroyed before looping.
        activeGuards.RemoveAll(g => g == null);

        // Tim guard cung scene nhin thay vi tri pham toi
        bool catchThief = false;
        foreach (var guard in activeGuards)
        {
            // Guards in another loaded scene never react.
            if (guard == null || guard.gameObject.scene != thiefStats.gameObject.scene) continue;

            if (guard.CanSeeTarget(crimePosition))
            {
                CrimeSystem crimeSys = thiefStats.GetComponent<CrimeSystem>();
                // Crime is added before OnCatchThief. ServerAddCrime may already start an arrest.
                if (crimeSys != null) crimeSys.ServerAddCrime(2, true);
                guard.OnCatchThief(thiefStats);
                catchThief = true;
                // Only the first guard in registration order that sees the spot acts.
                break;
            }
        }

        if (!catchThief)
        {
            Debug.Log($"[CrimeManager] {thiefStats.playerName.Value} da trom trot lot ma khong bi ai thay!");
        }
    }
}
