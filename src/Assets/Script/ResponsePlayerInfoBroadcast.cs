/*
 * Broadcast carrying a PlayerEquipmentInfo value back as the info reply.
 */
using FishNet.Broadcast;

public struct ResponsePlayerInfoBroadcast : IBroadcast { public PlayerEquipmentInfo info; }
