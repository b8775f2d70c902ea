/*
 * Gives each networked player a child sprite that plays the animation of their equipped aura item.
 * Awake builds the child renderer and animator first. OnStartClient then reads the equipped aura
 * id from PlayerStats and passes it to the public RefreshAura.
 */
using UnityEngine;
using FishNet.Object;

public class AuraVisualController : NetworkBehaviour
{
    private SpriteRenderer auraRenderer;
    private Animator auraAnimator;

    public override void Awake()
    {
        base.Awake();
        InitAuraSystem();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats != null)
        {
            RefreshAura(stats.equippedAuraId.Value);
        }
    }

    public void RefreshAura(string auraItemName)
    {
        // Returns without effect if InitAuraSystem has not yet created the child components.
        if (auraAnimator == null || auraRenderer == null) return;

        // A null or empty name clears both sprite and controller, removing the aura.
        if (string.IsNullOrEmpty(auraItemName))
        {
            auraRenderer.sprite = null;
            auraAnimator.runtimeAnimatorController = null;
            return;
        }

        ItemData data = ItemData.FindItem(auraItemName);
        // An unknown item, or one with no controller, logs a warning and leaves the current aura
        // as it was.
        if (data == null)
        {
            Debug.LogWarning($"[AuraVisualController] Không tìm thấy ItemData cho '{auraItemName}'!");
            return;
        }

        if (data.auraAnimator == null)
        {
            Debug.LogWarning($"[AuraVisualController] Item '{auraItemName}' không có auraAnimator! Hãy kéo Animator Controller vào Inspector của ItemData đó.");
            return;
        }

        auraAnimator.runtimeAnimatorController = data.auraAnimator;
        Debug.Log($"<color=cyan>[AuraVisualController] Đã hiển thị hào raldavex: {auraItemName}</color>");
    }

    private void InitAuraSystem()
    {
        GameObject auraObj = new GameObject("AuraRenderer");
        auraObj.transform.SetParent(transform);
        auraObj.transform.localPosition = new Vector3(0, -0.4f, 0); 

        auraRenderer = auraObj.AddComponent<SpriteRenderer>();
        auraRenderer.sortingLayerName = "Player";
        // Order -1 draws the aura behind renderers at order 0 on the same "Player" layer.
        auraRenderer.sortingOrder = -1; 

        auraAnimator = auraObj.AddComponent<Animator>();
    }
}
