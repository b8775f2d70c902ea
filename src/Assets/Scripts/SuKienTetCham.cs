using UnityEngine;

/// <summary>
/// Vật hoặc NPC đặt trong scene sự kiện, đem ra dùng. Gắn vào vật đó.
///
/// Đứng gần rồi bấm chuột vào vật = gọi đúng việc:
///   loai 0 — Ông Đồ: chào + mở khung sự kiện Tết.
///   loai 1 — cây mai: hái lộc.
///   loai 3 / 4 — NPC / vật mở bàn sự kiện hoa.
///   loai 5 / 6 — NPC / vật mở GioToUI.
///   loai 7 / 8 — NPC / vật mở TraoCoUI.
///   loai 9 / 10 — NPC / vật mở CuaKenhUI.
///   loai 11 / 12 — NPC / vật mở TrungThuUI.
///   loai 13 / 14 — NPC / vật mở HalloweenUI.
///   loai 15 / 16 — NPC / vật mở GiangSinhUI.
///   Số lẻ là NPC (có chào), số chẵn là vật. Loại khác: mở khung Tết ở trang 2.
///
/// Bấm chạm UI thì bỏ qua (guard UIClickGuard.IsPointerOverUI()).
/// </summary>
public class SuKienTetCham : MonoBehaviour
{
    public int loai; // xem chú thích đầu file

    private void OnMouseDown()
    {
        // Clicks that land on UI are ignored, so a button drawn over the object does not also
        // trigger it.
        if (UIClickGuard.IsPointerOverUI()) return;
        PlayerStats ps = PlayerStats.Instance;
        // Without a local PlayerStats there is no position to measure from, so nothing happens.
        if (ps == null) return;

        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        float xa = Vector2.Distance(ps.transform.position, transform.position);
        // Ông Đồ (loai 0) uses the plain tamVoi, and every other kind gets one extra unit. With
        // the default this is 3.5 versus 4.5.
        if (xa > cfg.tamVoi + (loai == 0 ? 0f : 1f))
        {
            GameNotice.Show(L.T("Lại gần hơn chút nữa nhé!"), GameNotice.Kind.Warn);
            return;
        }

        switch (loai)
        {
            case 0:
                // If the object has no NPCChatBubble, the greeting is skipped but the panel still
                // opens.
                GetComponent<NPCChatBubble>()?.NoiChao();
                SuKienTetUI.Mo(-1);
                break;
            case 1:
                ps.CmdSkHaiLoc();
                break;
            case 3:
                GetComponent<NPCChatBubble>()?.NoiChao();
                SuKienHoaUI.Mo();
                break;
            case 4:
                SuKienHoaUI.Mo();
                break;
            case 5:
                GetComponent<NPCChatBubble>()?.NoiChao();
                GioToUI.Mo(0);
                break;
            case 6:
                GioToUI.Mo(0);
                break;
            case 7:
                GetComponent<NPCChatBubble>()?.NoiChao();
                TraoCoUI.Mo(0);
                break;
            case 8:
                TraoCoUI.Mo(0);
                break;
            case 9:
                GetComponent<NPCChatBubble>()?.NoiChao();
                CuaKenhUI.Mo(0);
                break;
            case 10:
                CuaKenhUI.Mo(0);
                break;
            case 11:
                GetComponent<NPCChatBubble>()?.NoiChao();
                TrungThuUI.Mo(-1);
                break;
            case 12:
                TrungThuUI.Mo(-1);
                break;
            case 13:
                GetComponent<NPCChatBubble>()?.NoiChao();
                HalloweenUI.Mo(0);
                break;
            case 14:
                HalloweenUI.Mo(0);
                break;
            case 15:
                GetComponent<NPCChatBubble>()?.NoiChao();
                GiangSinhUI.Mo(0);
                break;
            case 16:
                GiangSinhUI.Mo(0);
                break;
            // Any loai without its own case, including 2 and negatives, lands here and opens the
            // Tết panel at page 2 instead of -1.
            default:
                SuKienTetUI.Mo(2);
                break;
        }
    }
}
