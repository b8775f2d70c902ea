/*
 * Answers a client's arena request on the server. It gathers that player's registration, rank and
 * claim status, plus the month's matches, registrations and standings and the previous month's
 * standings, from DatabaseManager. Everything is sent back only to the requesting connection
 * through TargetReceiveArenaData, which hands it to ArenaUIManager.
 */
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;

public class ArenaNetworkManager : NetworkBehaviour
{
    public static ArenaNetworkManager Instance;

    public override void OnStartNetwork()
    {
        base.OnStartNetwork();
        // Each start overwrites Instance, so the most recently started manager wins.
        Instance = this;
        
        // The first start detaches the object to the scene root and adds the marker component, so
        // later starts skip the reparenting.
        if (GetComponent<ArenaNetworkManagerPersister>() == null)
        {
            transform.SetParent(null);
            gameObject.AddComponent<ArenaNetworkManagerPersister>();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdRequestArenaData(int month, int year, NetworkConnection conn = null)
    {
        if (DatabaseManager.Instance == null) return;

        PlayerStats myStats = conn.FirstObject.GetComponent<PlayerStats>();
        if (myStats == null) return;
        string myName = myStats.playerName.Value;

        ArenaUIDataPayload payload = new ArenaUIDataPayload();
        payload.month = month;
        payload.year = year;

        payload.isRegistered = DatabaseManager.Instance.IsRegisteredForArena(month, year, myName);
        payload.myRank = DatabaseManager.Instance.GetPlayerArenaRank(month, year, myName);
        
        var regs = DatabaseManager.Instance.GetArenaRegistrations(month, year);
        
        // Claimed if any registration with this player's name is marked as having claimed its
        // reward.
        payload.hasClaimed = false;
        foreach(var r in regs) {
            if (r.ownerName == myName && r.hasClaimedReward) {
                payload.hasClaimed = true;
                break;
            }
        }

        // Month 1 of year Y wraps to month 12 of Y-1. Otherwise it is the same year and month - 1.
        int prevMonth = month > 1 ? month - 1 : 12;
        int prevYear = month > 1 ? year : year - 1;
        payload.prevStandings = DatabaseManager.Instance.GetArenaStandings(prevMonth, prevYear);
        payload.allMatches = DatabaseManager.Instance.GetArenaMatches(month, year, -1);
        payload.allRegs = regs;
        payload.standings = DatabaseManager.Instance.GetArenaStandings(month, year);
        
        TargetReceiveArenaData(conn, payload);
    }

    [TargetRpc]
    public void TargetReceiveArenaData(NetworkConnection conn, ArenaUIDataPayload payload)
    {
        if (ArenaUIManager.Instance != null)
            ArenaUIManager.Instance.OnReceiveArenaData(payload);
    }
}
