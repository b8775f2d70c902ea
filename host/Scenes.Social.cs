// The social area's scene content: the hub's chat, friends, fam, bug-report and player-info panels; Ông Tơ in the Đất Kỷ Niệm plaza.
using UnityEngine;

public static partial class Scenes
{
    // Where Ông Tơ stands in the Đất Kỷ Niệm plaza.
    public static Vector3 OngTo => Center(MapIndex("DatKyNiem"));

    static void Social(string scene)
    {
        if (scene == "DatKyNiem") new GameObject("NPC_OngTo") { transform = { position = OngTo } }.AddComponent<NPC_OngTo>();
        if (scene != First) return;
        Canvas("ChatCanvas").AddComponent<ChatUIManager>();
        var social = Canvas("SocialCanvas").AddComponent<SocialUIManager>();
        social.socialPanel = Panel(social.gameObject, "SocialPanel");
        social.friendsText = Text(social.socialPanel, "FriendsText");
        social.pendingText = Text(social.socialPanel, "PendingText");
        Canvas("FamCanvas").AddComponent<FamPanelUI>();
        Canvas("BugReportCanvas").AddComponent<BugReportUI>();
        new GameObject("PlayerInfoManager").AddComponent<PlayerInfoManager>();
        Canvas("PlayerInfoCanvas").AddComponent<PlayerInfoPanelUI>();
    }
}
