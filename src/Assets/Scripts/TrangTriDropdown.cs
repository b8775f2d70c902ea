using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class TrangTriDropdown
{
    private const float CAO_DONG = 48f;           // cao mỗi dòng
    private const float VIEN = 4f;                  // viền quanh khung danh sách

	/// <summary>
	/// Restyles the dropdown's template, with at most soDongHienToiDa rows visible before
	/// scrolling. Lists built from the template after this call pick up the changes.
	/// </summary>
	public static void Ap(TMP_Dropdown dd, int soDongHienToiDa = 5)
	{
		if (dd == null || dd.template == null) return;

        Sprite nen = TcUi.The;
        GiaoDienChung gd = GiaoDienChung.Lay();
        bool nen24h = GiaoDienChung.CoC;

        // ===== FONT CHỮ danh sách =====
        if (dd.captionText != null) dd.captionText.color = nen24h ? GiaoDienChung.C_CHU : GiaoDienChung.NAU;

        // ===== KHUNG DANH SÁCH (template) =====
        RectTransform tpl = dd.template;
        // Khi CoC = true, nền khung do GiaoDienChung.DatAnh đặt
        Image bg = tpl.GetComponent<Image>();
        if (bg != null && nen24h)
            GiaoDienChung.DatAnh(bg, gd.theC, true);
        else if (bg != null)
        {
            // Bản QUÊ: áp nền lên KHUNG template sẵn có
            bg.sprite = nen;
            bg.type = nen != null ? Image.Type.Sliced : Image.Type.Simple;
            bg.color = GiaoDienChung.VANG;
        }

        // Viewport (Mask + nền) để thân danh sách khỏi tràn viền
        ScrollRect sr = tpl.GetComponent<ScrollRect>();
        // If there is no ScrollRect viewport, the template's first child is used as the viewport.
        RectTransform vp = (sr != null && sr.viewport != null) ? sr.viewport
                         : (tpl.childCount > 0 ? tpl.GetChild(0) as RectTransform : null);
        if (vp != null)
        {
            vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one;
            // The viewport is inset by VIEN on every side so rows stay inside the frame border.
            vp.offsetMin = new Vector2(VIEN, VIEN);
            vp.offsetMax = new Vector2(-VIEN, -VIEN);
            Image vbg = vp.GetComponent<Image>();
            if (vbg != null)
            { vbg.sprite = nen; vbg.type = nen != null ? Image.Type.Sliced : Image.Type.Simple; vbg.color = TcUi.NAU_SAM; }
            // Mask: bản 24h không vẽ nền mask (showMaskGraphic=false)
            Mask msk = vp.GetComponent<Mask>();
            if (msk != null) msk.showMaskGraphic = !nen24h;
        }

        // Ẩn thanh kéo khi ngắn
        int demOption = Mathf.Max(1, dd.options.Count);
        if (sr != null && sr.verticalScrollbar != null && demOption <= soDongHienToiDa)
        {
            sr.verticalScrollbar.gameObject.SetActive(false);
            // The scrollbar reference is cleared so the ScrollRect no longer drives the hidden
            // scrollbar.
            sr.verticalScrollbar = null;
        }

        // Cao khung = dòng × số dòng + mép + viền
        tpl.sizeDelta = new Vector2(tpl.sizeDelta.x, Mathf.Min(demOption, soDongHienToiDa) * CAO_DONG + 8f + VIEN);

        // ===== TỪNG DÒNG =====
        Toggle tg = dd.itemText != null ? dd.itemText.GetComponentInParent<Toggle>(true) : null;
        if (tg != null)
        {
            RectTransform itemRT = (RectTransform)tg.transform;
            itemRT.sizeDelta = new Vector2(itemRT.sizeDelta.x, CAO_DONG);
            // The item's parent is set to the same height so it matches one row.
            RectTransform itemParent = itemRT.parent as RectTransform;
            if (itemParent != null)
                itemParent.sizeDelta = new Vector2(itemParent.sizeDelta.x, CAO_DONG);

            // Nền cho ô
            Image bg2 = tg.targetGraphic as Image;
            if (bg2 != null)
            {
                Sprite khungLe = nen24h ? gd.nutKem : nen;   // quán24h: hồng-kem; bản quê giữ gỗ cũ
                bg2.sprite = khungLe;
                bg2.type = khungLe != null ? Image.Type.Sliced : Image.Type.Simple;
                bg2.color = Color.white;
                RectTransform bgRT = bg2.rectTransform;
                bgRT.anchorMin = Vector2.zero; bgRT.anchorMax = Vector2.one;
                // The row background is inset by 2 on each side so neighbouring rows show a gap.
                bgRT.offsetMin = new Vector2(2f, 2f);
                bgRT.offsetMax = new Vector2(-2f, -2f);
            }

            // Màu ô theo trạng thái trỏ/chọn
            ColorBlock cb = tg.colors;
            if (nen24h)
            {
                // TRẮNG THUẦN; rê/chọn chỉ sương rất nhẹ — không đổi sang vàng
                cb.normalColor      = new Color(1f, 1f, 1f);
                cb.highlightedColor = new Color(0.93f, 1f, 0.96f);
                cb.selectedColor    = new Color(0.86f, 0.96f, 0.92f);
                cb.pressedColor     = new Color(0.80f, 0.90f, 0.86f);
            }
            else
            {
                cb.normalColor      = new Color32(62, 38, 16, 255);
                cb.highlightedColor = new Color32(122, 82, 28, 255);
                cb.selectedColor    = new Color32(107, 69, 19, 255);
                cb.pressedColor     = new Color32(142, 99, 34, 255);
            }
            cb.colorMultiplier = 1f;
            cb.fadeDuration = 0.08f;
            tg.colors = cb;

            // Dấu chọn: 24h = C_NHAN; quê = TD
            if (tg.graphic != null)
                tg.graphic.color = nen24h ? GiaoDienChung.C_NHAN : GiaoDienChung.TD;
        }

        // Chữ dòng: 24h = chocolate; quê = kem
        if (dd.itemText != null)
        {
            dd.itemText.color = nen24h ? GiaoDienChung.C_CHU : GiaoDienChung.KEM;
            dd.itemText.fontSize = 24f;
            if (dd.captionText != null && dd.captionText.font != null)
                dd.itemText.font = dd.captionText.font;
            dd.itemText.alignment = TextAlignmentOptions.Left;
        }
	}
}
