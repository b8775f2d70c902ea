using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Nút đóng (X) cho cửa sổ Shop/Submit Mùa Đông bên Ông Già Tuyết.
///
/// Tự nối onClick trong code — KHÔNG dính vào Inspector.
/// </summary>
[RequireComponent(typeof(Button))]
public class NutDongPanel : MonoBehaviour
{
    [Tooltip("Panel cần tắt. Để trống = object cha trực tiếp của nút.")]
    public GameObject panel;

    private void Awake()
    {
        // Wired in Awake, so each instance adds its listener once.
        GetComponent<Button>().onClick.AddListener(Dong);
    }

    /// <summary>
    /// When panel is unset, the button's direct parent is hidden instead.
    /// </summary>
    private void Dong()
    {
        (panel != null ? panel : transform.parent.gameObject).SetActive(false);
    }
}
