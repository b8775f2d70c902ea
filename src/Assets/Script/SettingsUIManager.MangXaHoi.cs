/*
 * Builds the two link cards on the Settings panel from the MangXaHoi config: each card is a box
 * placed by a rectangle measured from the panel's top-left corner, with a title and a row of
 * clickable icons. The icons are centred as a group, each opens its own link through MangXaHoi.Mo,
 * and each has its name under it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Bảng Cài đặt: hai thẻ link MẠNG XÃ HỘI (trái) và CỘNG ĐỒNG (phải) lấy từ Resources/MangXaHoi.
public partial class SettingsUIManager : MonoBehaviour
{
    const float CO_ICON = 72f;

    private void DungMangXaHoi()
    {
        MangXaHoi cfg = MangXaHoi.Lay();
        // Nothing is built without a panel or a config, or when GameAudioManager.IsServerProcess
        // is set.
        if (panelSettings == null || cfg == null || GameAudioManager.IsServerProcess) return;
        DungTheLink(THE_TRAI, "TheMangXaHoi", L.T("MẠNG XÃ HỘI"), cfg.theTrai);
        DungTheLink(THE_PHAI, "TheCongDong", L.T("CỘNG ĐỒNG"), cfg.thePhai);
    }

    // vung: toạ độ tính từ góc trái-trên của panel Cài đặt.
    private void DungTheLink(Rect vung, string ten, string tieuDe, MangXaHoi.Muc[] muc)
    {
        RectTransform the = GiaoDienChung.Hop(panelSettings.transform, ten, Vector2.zero, vung.size);
        // Anchor and pivot both sit at the top-left, so anchoredPosition measures from the panel's
        // top-left corner. The y value is negated because UI y grows upward.
        the.anchorMin = the.anchorMax = the.pivot = new Vector2(0f, 1f);
        the.anchoredPosition = new Vector2(vung.x, -vung.y);
        GiaoDienChung.Chu(the, "TieuDe", tieuDe, new Vector2(0f, vung.height / 2f - 14f), new Vector2(vung.width, 26f),
            20f, GiaoDienChung.NAU_NEN, TextAlignmentOptions.Center, true);
        if (muc == null) return;
        int so = 0;
        foreach (MangXaHoi.Muc m in muc) if (m != null && m.hien) so++;
        // Only visible entries count. Example: a 300-wide card with 3 icons gives a step of
        // min(96, 100) = 96, so x starts at -96 and the icons sit at -96, 0 and 96. With 5 icons
        // the step is min(96, 60) = 60 and x starts at -120.
        float buoc = so > 0 ? Mathf.Min(CO_ICON + 24f, vung.width / so) : 0f, x = -(so - 1) * buoc / 2f;
        foreach (MangXaHoi.Muc m in muc)
        {
            if (m == null || !m.hien) continue;
            // Each button's listener captures this entry's own link.
            string link = m.link;
            Image icon = GiaoDienChung.Anh(the, "Link_" + m.ten, new Vector2(x, -6f), new Vector2(CO_ICON, CO_ICON), m.icon, raycast: true);
            icon.preserveAspect = true;
            icon.gameObject.AddComponent<Button>().onClick.AddListener(() => MangXaHoi.Mo(link));
            GiaoDienChung.Chu(the, "Ten_" + m.ten, m.ten, new Vector2(x, -vung.height / 2f + 12f), new Vector2(buoc, 22f),
                16f, GiaoDienChung.NAU, TextAlignmentOptions.Center, false);
            x += buoc;
        }
    }
}
