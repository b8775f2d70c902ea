using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;

/// <summary>
/// PlayerVisibility — ẩn / hiện nhân vật theo trạng thái ở trong MỎ.
///
/// Trạng thái "đang ở trong mỏ" lưu trong SyncVar isInMine, do server ghi và đồng bộ
/// đến mọi client. Trên mỗi client:
///   • nhân vật của CHÍNH MÌNH luôn hiện;
///   • nếu chính mình đang ở trong mỏ thì mọi nhân vật khác bị ẩn;
///   • nếu không, nhân vật khác bị ẩn khi người đó đang ở trong mỏ.
/// Việc ẩn chỉ tắt Renderer / Canvas (kể cả của thú cưng) và ghi nhớ trạng thái cũ
/// để khôi phục khi hiện lại.
/// </summary>
public class PlayerVisibility : NetworkBehaviour
{
    [Header("Giao diện hình ảnh")]
    [Tooltip("SpriteRenderer chính của nhân vật. Để trống cũng được — script tự quét TOÀN BỘ hình ảnh trong nhân vật, không riêng ô này.")]
    public SpriteRenderer playerSprite;

    [Tooltip("Bao lâu quét lại một lần (giây). Cần lặp vì trang bị và thú cưng được tạo ra SAU, không có sẵn lúc vừa vào mỏ.")]
    public float rescanInterval = 0.5f;

    // ------- TRẠNG THÁI ĐỒNG BỘ -------------------------------------------
    // Server ghi, mọi client nhận; là cờ quyết định nhân vật có bị ẩn hay không.
    public readonly SyncVar<bool> isInMine = new SyncVar<bool>(false);

    private bool isHidden;
    private float rescanTimer;

    // Trạng thái bật / tắt ban đầu của từng Renderer / Canvas trước khi bị ẩn.
    private readonly Dictionary<Renderer, bool> savedRenderers = new Dictionary<Renderer, bool>();
    private readonly Dictionary<Canvas, bool>   savedCanvases  = new Dictionary<Canvas, bool>();

    public override void Awake()
    {
        base.Awake();

        if (playerSprite == null)
        {
            playerSprite = GetComponent<SpriteRenderer>();
            if (playerSprite == null) playerSprite = GetComponentInChildren<SpriteRenderer>(true);
        }

        isInMine.OnChange += OnMineStateChanged;
    }

    private void OnDestroy()
    {
        isInMine.OnChange -= OnMineStateChanged;
    }

    // Khi đang ẩn, quét lại định kỳ để ẩn cả những hình ảnh được tạo ra sau.
    private void Update()
    {
        // Only non-owned characters are ever hidden, so the owner's own copy skips the periodic
        // rescan entirely.
        if (!isHidden || IsOwner) return;
        rescanTimer += Time.deltaTime;
        if (rescanTimer < rescanInterval) return;
        rescanTimer = 0f;
        // Re-running the hide picks up equipment and pets spawned after the hide began.
        // Already-saved entries keep their first recorded state.
        ApplyHide();
    }

    // ------- TELEPORT → XIN SERVER ĐỔI TRẠNG THÁI ----------------------------
    public void SetMineState(bool state)
    {
        // Chỉ client sở hữu nhân vật mới gửi yêu cầu lên server.
        if (IsOwner)
            CmdSetMineState(state);
    }

    [ServerRpc]
    private void CmdSetMineState(bool state)
    {
        // Chỉ cho bật trạng thái trong mỏ khi đang đứng gần một cổng vào mỏ.
        if (state && !GanCongVaoMo())
        {
            Debug.LogWarning($"[PlayerVisibility] {name}: xin bật trạng thái trong mỏ khi không ở gần cổng mỏ — bỏ qua.");
            return;
        }
        // Leaving the mine (false) is accepted from any position. Only entering is checked against
        // portals.
        isInMine.Value = state;
    }

    /// <summary>
    /// Có đứng GẦN MỘT CỔNG VÀO MỎ (hoặc gần điểm đến của cổng đó) không.
    /// </summary>
    private bool GanCongVaoMo()
    {
        Vector2 viTri = transform.position;
        TeleportPortal[] cua = Object.FindObjectsByType<TeleportPortal>(FindObjectsSortMode.None);
        for (int i = 0; i < cua.Length; i++)
        {
            TeleportPortal c = cua[i];
            if (c == null || !c.isEnteringMine) continue;

            Collider2D col = c.GetComponent<Collider2D>();
            // Đo đến ĐIỂM GẦN NHẤT của cổng nếu có Collider2D.
            float kc = col != null ? Vector2.Distance(col.ClosestPoint(viTri), viTri)
                                   : Vector2.Distance(c.transform.position, viTri);
            // A distance of 4 or less counts as near. For example, a point 3.5 from the collider's
            // closest edge passes.
            if (kc <= 4f) return true;

            // Hoặc đang đứng ở điểm đến của cổng.
            if (c.destination != null
                && Vector2.Distance(c.destination.position, viTri) <= 4f)
                return true;
        }
        return false;
    }

    /// <summary>Server: đặt trạng thái trực tiếp.</summary>
    [Server]
    public void ServerSetMineState(bool state)
    {
        isInMine.Value = state;
    }

    // ------- KHI TRẠNG THÁI ĐỔI ------------------------------------------
    private void OnMineStateChanged(bool oldState, bool newState, bool asServer)
    {
        UpdateVisibility();

        // Trạng thái của chính mình đổi: cập nhật lại mọi nhân vật khác.
        if (IsOwner)
        {
            PlayerVisibility[] tat_ca = Object.FindObjectsByType<PlayerVisibility>(FindObjectsSortMode.None);
            for (int i = 0; i < tat_ca.Length; i++)
            {
                // This character was already refreshed above.
                if (tat_ca[i] == this) continue;
                tat_ca[i].UpdateVisibility();
            }
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        UpdateVisibility();

        // Nhân vật của chính mình vừa vào: cập nhật mọi nhân vật đang có.
        if (!IsOwner) return;
        PlayerVisibility[] dang_co = Object.FindObjectsByType<PlayerVisibility>(FindObjectsSortMode.None);
        // The owner's own character is included and resolves to shown.
        for (int i = 0; i < dang_co.Length; i++) dang_co[i].UpdateVisibility();
    }

    public void UpdateVisibility()
    {
        // Nhân vật của CHÍNH MÌNH luôn hiện.
        if (IsOwner)
        {
            SetHidden(false);
            return;
        }

        // Tìm PlayerVisibility của nhân vật do client này sở hữu.
        PlayerVisibility myVis = null;
        // The character found here is treated as the local player. If it is missing, the scan
        // below falls back to whichever character this client owns.
        if (PlayerStats.Instance != null)
            myVis = PlayerStats.Instance.GetComponent<PlayerVisibility>();

        PlayerVisibility[] tat_ca = Object.FindObjectsByType<PlayerVisibility>(FindObjectsSortMode.None);

        if (myVis == null)
        {
            for (int i = 0; i < tat_ca.Length; i++)
            {
                if (!tat_ca[i].IsOwner) continue;
                myVis = tat_ca[i];
                break;
            }
        }

        // With no local character yet there is nothing to compare against, so everyone stays
        // visible.
        if (myVis == null)
        {
            // Chưa có nhân vật của chính mình: hiện tất cả.
            SetHidden(false);
            return;
        }

        // Chính mình trong mỏ: ẩn mọi người khác.
        // Ngược lại: ẩn người khác khi họ đang ở trong mỏ.
        if (myVis.isInMine.Value)
        {
            SetHidden(true);
            return;
        }
        // Reached only when the local player is outside the mine.
        SetHidden(isInMine.Value);
    }

    private void SetHidden(bool hide)
    {
        // Repeat calls with the same value do nothing, so the many UpdateVisibility triggers are
        // harmless. Restore also runs only on a real hidden-to-shown change.
        if (isHidden == hide) return;
        isHidden = hide;

        if (hide) ApplyHide();
        else ApplyShow();
    }

    private void ApplyHide()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null) continue;
            // Only the first state seen is stored. A later rescan would find this renderer already
            // disabled, and overwriting would make the show step leave it off.
            if (!savedRenderers.ContainsKey(r)) savedRenderers[r] = r.enabled;
            r.enabled = false;
        }

        // Canvas (tên, thanh máu...) cũng bị ẩn.
        Canvas[] canvases = GetComponentsInChildren<Canvas>(true);
        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas c = canvases[i];
            if (c == null) continue;
            // Same first-seen rule as for renderers. A canvas hidden by an earlier pass must not
            // be recorded as originally disabled.
            if (!savedCanvases.ContainsKey(c)) savedCanvases[c] = c.enabled;
            c.enabled = false;
        }

        // Pet renderers and canvases are not saved, so showing them again enables all of them,
        // whatever their earlier state.
        SetPetVisible(false);
    }

    private void ApplyShow()
    {
        var dsKeys = savedRenderers;
        foreach (var kvp in dsKeys)
        {
            // Keys destroyed while hidden compare equal to null in Unity and are skipped.
            if (kvp.Key == null) continue;
            kvp.Key.enabled = kvp.Value;
        }
        // Cleared so the next hide records fresh original states rather than stale ones.
        savedRenderers.Clear();

        var dsCanvas = savedCanvases;
        foreach (var kvp in dsCanvas)
        {
            if (kvp.Key == null) continue;
            kvp.Key.enabled = kvp.Value;
        }
        savedCanvases.Clear();

        SetPetVisible(true);
    }

    /// <summary>
    /// Bật / tắt HÌNH ẢNH của thú cưng đang đi theo. Chỉ đổi Renderer và Canvas.
    /// </summary>
    private void SetPetVisible(bool visible)
    {
        PlayerPetManager pm = GetComponent<PlayerPetManager>();
        if (pm == null || pm.currentVisualPet == null) return;

        Renderer[] rs = pm.currentVisualPet.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
            if (rs[i] != null) rs[i].enabled = visible;
        Canvas[] cas = pm.currentVisualPet.GetComponentsInChildren<Canvas>(true);
        for (int i = 0; i < cas.Length; i++)
            if (cas[i] != null) cas[i].enabled = visible;
    }
}
