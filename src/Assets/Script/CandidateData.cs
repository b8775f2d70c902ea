/*
 * Serializable candidate records: a full one with donations and votes, and a lighter
 * name-and-votes sync form.
 */
using UnityEngine;
using System;
[Serializable]
public struct CandidateData
{
    public string username;
    public string charName;
    public long donatedCoins;
    public int votesReceived;
}

[Serializable]
public struct CandidateSyncData
{
    public string charName;
    public int votes;
}
