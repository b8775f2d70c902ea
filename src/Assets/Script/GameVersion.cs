/*
 * Build number 27 as a compile-time constant, plus broadcasts carrying a client build and
 * latest-build info.
 */
using FishNet.Broadcast;

public static class GameVersion
{

    public const int BUILD = 27;
}

public struct GameVersionRequestBroadcast : IBroadcast
{
    public int clientBuild;
}

public struct GameVersionInfoBroadcast : IBroadcast
{
    public int latestBuild;
    public string downloadLink;
    public string message;
}
