/*
 * Moves an object's sorting group in front of or behind the player, depending on whether the
 * player stands above the object's foot line.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Đặt vật trước/sau người chơi theo chân vật.</summary>
public class XepLopTheoNguoi : MonoBehaviour
{
    private SortingGroup sg;
    private float chanY;
    private float han;

    private void Awake()
    {
        if (Application.isBatchMode)
        {
            enabled = false;
            return;
        }
        sg = GetComponent<SortingGroup>();
        if (sg == null)
            sg = gameObject.AddComponent<SortingGroup>();
        sg.sortingOrder = 4;
        chanY = transform.position.y;
        foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (r.sprite != null)
            {
                // The foot line sits 0.4 above the bottom of the first child sprite found; if none
                // is found, it is the object's own y at Awake.
                chanY = r.bounds.min.y + 0.4f;
                return;
            }
        }
    }

    private void Update()
    {
        // The check runs only every 0.15 s of unscaled time, so it keeps working when time scale
        // is zero.
        if (Time.unscaledTime < han) return;
        han = Time.unscaledTime + 0.15f;
        PlayerStats nguoi = PlayerStats.Instance;
        if (nguoi == null) return;
        sg.sortingOrder = nguoi.transform.position.y > chanY ? 7 : 4;
    }
}
