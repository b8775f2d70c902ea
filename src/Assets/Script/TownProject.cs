/*
 * Serializable town project with a kind, a zone to unlock, an animal capacity bonus, a coin target
 * and progress, and a completion flag.
 */
using UnityEngine;
using System;

[Serializable]
public struct TownProject
{
    public string projectName;
    public ProjectType projectType;
    public int zoneIDToUnlock;
    public int bonusAnimalCapacity;
    public int targetCoins;
    public int currentCoins;
    public bool isCompleted;
}
