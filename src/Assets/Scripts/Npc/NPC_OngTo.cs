using System.Collections.Generic;
using UnityEngine;

// Ông Tơ – NPC se duyên. Click vào có lời thoại rotation (bong bóng) và mở bảng Kết Duyên.
[RequireComponent(typeof(BoxCollider2D))]
public class NPC_OngTo : MonoBehaviour
{
    [Tooltip("Phải đứng trong tầm này mới mở được bảng.")]
    public float tamTuongTac = 3f;

    private NPCChatBubble bong;

    // Mọi Ông Tơ đang bật, để tìm theo scene.
    private static readonly List<NPC_OngTo> tatCa = new List<NPC_OngTo>();

    private static readonly string[] CAU_RAO =
    {
        "Duyên do trời định, chỉ do ta se!",
        "Ai muốn se chỉ hồng thì lại đây với lão.",
        "Hai đứa nắm tay nhau đi dạo trông đẹp đôi chưa kìa!",
        "Thất Tịch năm nay có bắc nổi Cầu Ô Thước không đây?",
    };

    private static readonly string[] CAU_CHAO =
    {
        "Cháu tìm được người ấy chưa? Lão có nhẫn đây.",
        "Sợi chỉ đỏ này buộc rồi là khó gỡ lắm đấy!",
        "Làm lễ ở đây cho cả làng cùng chung vui nhé.",
    };

    void Awake()
    {
        bong = NPCChatBubble.GanVao(gameObject, CAU_RAO, CAU_CHAO);
    }

    // Ông Tơ tự nói 1 câu qua bong bóng.
    public void Noi(string cau)
    {
        // Awake may not have run yet, or GanVao may have given null; this fallback also searches
        // inactive children.
        if (bong == null) bong = GetComponentInChildren<NPCChatBubble>(true);
        if (bong != null) bong.Noi(cau);
    }

    void OnEnable()
    {
        // Guards against registering the same instance twice, so the list never holds duplicates.
        if (!tatCa.Contains(this)) tatCa.Add(this);
    }

    void OnDisable()
    {
        tatCa.Remove(this);
    }

    // Tìm Ông Tơ của đúng cái scene đó.
    public static NPC_OngTo TimTrongScene(UnityEngine.SceneManagement.Scene s)
    {
        // Returns the first match in registration order. The null check skips instances Unity has
        // already destroyed.
        foreach (NPC_OngTo o in tatCa)
            if (o != null && o.gameObject.scene == s) return o;
        return null;
    }

    public static NPC_OngTo TimTheoTenScene(string ten)
    {
        foreach (NPC_OngTo o in tatCa)
            if (o != null && o.gameObject.scene.name == ten) return o;
        return null;
    }

    void OnMouseDown()
    {
        // Clicks that land on UI are ignored and never reach the NPC.
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;
        // Distance is measured in 2D, so z is ignored.
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > tamTuongTac)
        {
            GameNotice.Show(L.T("Lại gần Ông Tơ hơn nhé!"), GameNotice.Kind.Info);
            return;
        }
        KetDuyenUI.MoOngTo();
        if (bong != null) bong.NoiChao();   // mở bảng thì chào
    }
}
