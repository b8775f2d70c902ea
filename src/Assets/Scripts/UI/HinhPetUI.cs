/*
 * Shows one pet's icon as a child Image on a UI card. KhoiTao only stores the scale, foot point
 * and size cap, so it has to run before Dung for them to affect the layout. Dung makes the child
 * Image on its first call, then reuses it. It loads the PetBaseData for the id from Resources and
 * hides the Image when the id is empty or has no icon.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Hình một con pet trên giao diện (thẻ talnetix danh): ảnh của PetBaseData trong Resources/Pets.</summary>
public class HinhPetUI : MonoBehaviour
{
    public float pxMoiDonVi = 28f;
    public Vector2 viTriChan;
    public Vector2 coToiDa = new Vector2(100f, 100f);
    public string petId = "";
    private Image anh;

    public void KhoiTao(float pxMoiDonViThe, Vector2 chan, float rongToiDa, float caoToiDa)
    {
        pxMoiDonVi = pxMoiDonViThe;
        viTriChan = chan;
        coToiDa = new Vector2(rongToiDa, caoToiDa);
    }

    public void Dung(string ma)
    {
        petId = ma ?? "";
        if (anh == null)
        {
            var go = new GameObject("Pet", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            anh = go.AddComponent<Image>();
            anh.preserveAspect = true;
            anh.raycastTarget = false;
        }
        PetBaseData pet = string.IsNullOrEmpty(petId) ? null : Resources.Load<PetBaseData>("Pets/" + petId);
        anh.sprite = pet != null ? pet.icon : null;
        anh.enabled = anh.sprite != null;
        // Each side is capped at two world units or the set maximum, whichever is smaller. For
        // example, 28 px per unit against a 100×100 maximum gives 56×56, and preserveAspect keeps
        // the icon undistorted inside that box.
        anh.rectTransform.sizeDelta = new Vector2(Mathf.Min(coToiDa.x, 2f * pxMoiDonVi), Mathf.Min(coToiDa.y, 2f * pxMoiDonVi));
        // With the default centred pivot, raising the Image by half its height puts its bottom
        // edge on the foot point.
        anh.rectTransform.anchoredPosition = viTriChan + new Vector2(0f, anh.rectTransform.sizeDelta.y * 0.5f);
    }
}
