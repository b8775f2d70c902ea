using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine;

public class PhongToKhiRe : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public RectTransform doi;

    /// <summary>
    /// muc is the current scale and dich is the target. Hovering aims at 1.12.
    /// </summary>
    private float muc = 1f, dich = 1f;

    public void OnPointerEnter(PointerEventData e) => dich = 1.12f;
    public void OnPointerExit(PointerEventData e) => dich = 1f;

    // Bị tắt THÌ trả về 1.0 ngay, không bao giờ để ai kẹt dở dang 1 nửa.
    void OnDisable()
    {
        muc = dich = 1f;
        if (doi != null) doi.localScale = Vector3.one;
    }

    void Update()
    {
        if (Mathf.Approximately(muc, dich) || doi == null) return;
        // Moves 1.5 per unscaled second, so 1 to 1.12 takes about 0.08 s, even while timeScale is
        // 0.
        muc = Mathf.MoveTowards(muc, dich, Time.unscaledDeltaTime * 1.5f);
        doi.localScale = new Vector3(muc, muc, 1f);
    }
}
