/*
 * Broadcast with one long field, sangDen, sent through FishNet's broadcast system.
 */
using FishNet.Broadcast;

public struct KdCauBroadcast : IBroadcast
{

    public long sangDen;
}
