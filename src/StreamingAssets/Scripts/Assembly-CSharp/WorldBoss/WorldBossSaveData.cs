/*
 * A serializable record of the boss's current HP, its last spawn date, and one flag.
 */
using System;
using UnityEngine;

[Serializable]
public class WorldBossSaveData
{
    public int currentHp;
    public int lastSpawnDay;
    public int lastSpawnMonth;
    public int lastSpawnYear;
    public bool goiBangBua;
}
