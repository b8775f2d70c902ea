/*
 * Bundles one arena screen's data: the month and year, the viewer's registration, rank and claim
 * status, and lists of previous standings, matches, registrations and current standings.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using FishNet.Managing;
using FishNet.Broadcast;
using FishNet;
public struct ArenaUIDataPayload
{
    public int month;
    public int year;
    public bool isRegistered;
    public int myRank;
    public bool hasClaimed;
    public List<DatabaseManager.ArenaStandingData> prevStandings;
    public List<DatabaseManager.ArenaMatchData> allMatches;
    public List<DatabaseManager.ArenaRegistrationData> allRegs;
    public List<DatabaseManager.ArenaStandingData> standings;
}
