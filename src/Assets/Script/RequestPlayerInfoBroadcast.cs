/*
 * Broadcast carrying the character name whose player info is requested.
 */
using FishNet.Broadcast;

public struct RequestPlayerInfoBroadcast : IBroadcast { public string targetCharName; }
