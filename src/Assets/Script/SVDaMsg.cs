/*
 * Gem message: a code string, a byte tier and an int id.
 */
using FishNet.Broadcast;
using UnityEngine;

public struct SVDaMsg
{
    public string ma;
    public byte bac;
    public int maRieng;
}
