/*
 * World chat broadcast carrying a sender name and message text.
 */
using FishNet.Broadcast;

public struct WorldChatBroadcastMsg : IBroadcast
{
    public string senderName;
    public string message;
}
