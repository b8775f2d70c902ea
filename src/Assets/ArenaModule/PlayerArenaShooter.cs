using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections;

/// <summary>
/// Module PvP chế độ đấu trường (gắn vào prefab PLAYER).
///  - Đăng ký = trả kim cương, phải CỞI HẾT trang bị; rời scene đăng ký là hủy.
///  - Đã đăng ký: chạm rùa / người đã đăng ký / clone đang thi đấu để bắn.
/// BẢO MẬT:
///  - Giá tiền: server áp.
///  - Bắn: server kiểm tra đã đăng ký, máu>0, cooldown, cùng scene, khoảng cách.
/// </summary>
public class PlayerArenaShooter : NetworkBehaviour
{
    public static PlayerArenaShooter Local { get; private set; }

    [Header("Cấu hình")]
    [Label("Giá đăng ký (kim cương)")] public int registerCost = 5;

    [Tooltip("Prefab viên đạn (chỉ hình ảnh, có animation của bạn). KHÔNG cần NetworkObject.")]
    [Label("Prefab viên đạn")] public GameObject bulletPrefab;

    [Label("Tầm bắn")] public float shootRange = 6f;

    [Label("Hồi chiêu bắn (giây)")] public float shotCooldown = 1f;

    [Label("Sát thương lên người")] public int playerDamage = 2;

    [Tooltip("Thanh máu (Slider) trên đầu người chơi. Gán thì dùng slider; để trống thì tự vẽ thanh bằng code.")]
    [Label("Thanh máu (Slider)")] public Slider hpSlider;

    [Label("Thời gian đạn bay")] public float bulletFlyTime = 0.16f;

    public readonly SyncVar<bool> registered = new SyncVar<bool>(false);

    float nextShot;
    int registeredScene;              // scene lúc đăng ký
    NetworkObject currentTarget;

    PlayerStats stats;
    SpriteRenderer bodyRenderer;
    Transform hpFillPivot;
    GameObject hpBarRoot;
    int flashCount;
    Color flashOrig;

    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
    }

    // ================= VÒNG ĐỜI =================

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Only the owning client sets Local. Other players' copies never replace it.
        if (IsOwner) Local = this;

        bodyRenderer = GetComponentInChildren<SpriteRenderer>();   // hình nhân vật chính
        BuildHpBar();

        registered.OnChange += OnRegisteredChanged;
        if (stats != null) stats.currentHealth.OnChange += OnHpChanged;

        ApplyRegisteredVisual(registered.Value);
        UpdateHpBar();
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;      // qua cửa ra khỏi trung tâm = hủy đăng ký
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        if (Local == this) Local = null;
        registered.OnChange -= OnRegisteredChanged;
        if (stats != null) stats.currentHealth.OnChange -= OnHpChanged;
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
    }

    // Rời trung tâm (qua cửa sang scene khác) = hủy đăng ký, tính lại chỉ số.
    void OnSceneChanged(Scene _a, Scene _b)
    {
        // Only the owner sends this. Other clients' copies ignore their own scene changes.
        if (IsOwner && registered.Value) CmdUnregister();
    }

    // Đăng ký sống theo SCENE: rời scene lúc đăng ký là hủy đăng ký ngay
    // (server kiểm mỗi frame) + tính lại chỉ số.
    void Update()
    {
        // This check runs only on the server. registeredScene is only ever set by CmdRegister
        // there.
        if (!IsServerInitialized || !registered.Value) return;
        // The scene handle is compared with the one stored at registration. Moving to any other
        // scene clears registration even without the client's command.
        if ((int)gameObject.scene.handle != registeredScene)
        {
            registered.Value = false;
            TinhLaiChiSo();
        }
    }

    void TinhLaiChiSo()
    {
        if (stats != null) stats.RecalculateEquipmentStats(stats.serverInventoryJson);
    }

    [ServerRpc]
    public void CmdRegister()
    {
        // A second register request returns here, before any diamonds are spent.
        if (stats == null || registered.Value) return;

        // Phải CỞI HẾT trang bị mới được đăng ký.
        if (HasStatEquipment(stats))
        {
            // The equipment check comes before the diamond check, so a refused player is never
            // charged.
            stats.TargetNotifyClient(Owner, "Phải CỞI HẾT trang bị mới đăng ký được!");
            return;
        }

        if (stats.diamonds.Value < registerCost)
        {
            stats.TargetNotifyClient(Owner, $"Cần {registerCost} kim cương để đăng ký!");
            return;
        }

        stats.SpendDiamonds(registerCost);
        stats.SaveToDatabase();

        // Registration is granted only after the diamonds are spent and saved.
        registered.Value = true;
        registeredScene = (int)gameObject.scene.handle;       // nhớ scene lúc đăng ký

        // Stats are recalculated after registered turns true, then health is refilled on top of
        // that result.
        stats.RecalculateEquipmentStats(stats.serverInventoryJson);
        stats.Heal(9999f);
        stats.TargetNotifyClient(Owner, "Đăng ký thành công! Đi bắt rùa nào.");
    }

    [ServerRpc]
    public void CmdUnregister()
    {
        if (!registered.Value) return;
        registered.Value = false;
        TinhLaiChiSo();                  // tính lại chỉ số
    }

    bool HasStatEquipment(PlayerStats s)
    {
        // Null or empty inventory JSON counts as no equipment. So does JSON that fails to parse,
        // because the catch returns false.
        if (string.IsNullOrEmpty(s.serverInventoryJson)) return false;
        try
        {
            InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(s.serverInventoryJson);
            if (data != null && data.equippedItems != null)
                foreach (string id in data.equippedItems)
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    ItemData item = ItemData.FindItem(id);
                    // Only items of type Equipment block registration. Empty ids and unknown ids
                    // are ignored.
                    if (item != null && item.type == ItemData.ItemType.Equipment) return true;
                }
        }
        catch { }
        return false;
    }

    // ============= BẮN (chạm con trỏ) =============

    // Bắn vào một đối tượng đã chạm trúng (rùa hoặc người).
    // BẢO MẬT: server tự kiểm tra điều kiện bắn.
    public void FireAt(NetworkObject target)
    {
        // This is a client-side gate only. CmdShoot repeats the checks on the server.
        if (!registered.Value || target == null) return;
        // The target is remembered so FireAtCurrent can repeat the shot.
        currentTarget = target;
        CmdShoot(target);
    }

    // Bắn lại vào mục tiêu đang chọn.
    public void FireAtCurrent()
    {
        if (currentTarget != null) FireAt(currentTarget);
    }

    [ServerRpc]
    void CmdShoot(NetworkObject target)
    {
        if (!registered.Value || stats == null || stats.CurrentHealth <= 0) return;
        if (Time.time < nextShot || target == null) return;

        // Cùng scene + trong tầm
        if (target.gameObject.scene != gameObject.scene) return;
        // Range is measured with server positions. With the default 6, a target 6.1 away is
        // refused and the cooldown is not started.
        if (Vector3.Distance(transform.position, target.transform.position) > shootRange) return;

        // The cooldown starts before the target type is known. A target that is none of turtle,
        // registered player or fighting clone still uses up the shot.
        nextShot = Time.time + shotCooldown;

        bool hitPlayer = false;
        ArenaTurtle turtle = target.GetComponent<ArenaTurtle>();
        if (turtle != null)
        {
            turtle.ServerHit(stats);
        }
        else
        {
            PlayerArenaShooter other = target.GetComponent<PlayerArenaShooter>();
            PlayerStats otherStats = target.GetComponent<PlayerStats>();
            // otherStats != stats stops a registered player from damaging itself.
            if (other != null && other.registered.Value
                && otherStats != null && otherStats != stats)
            {
                otherStats.ServerNhanDon(playerDamage);
                hitPlayer = true;
            }
            else
            {
                // Clone người thường cũng đánh trả được.
                ClonePuppet clone = target.GetComponent<ClonePuppet>();
                if (clone != null && clone.DangThiDau)
                {   // server trừ máu (clone không có PlayerStats)
                    // CloneManager is notified only when SrvAnDon returns true.
                    if (clone.SrvAnDon(playerDamage) && CloneManager.Instance != null)
                        CloneManager.Instance.ServerPhanThanGucODau(clone);
                    hitPlayer = true;
                }
                else
                    return;
            }
        }

        // Turtle hits pass null, so only player and clone hits flash a victim.
        RpcShotFx(transform.position, target.transform.position, hitPlayer,
                  hitPlayer ? target : null);
    }

    // Hiệu ứng đạn bay cho mọi người (kèm âm thanh & nháy đỏ người trúng).
    [ObserversRpc]
    void RpcShotFx(Vector3 from, Vector3 to, bool hitPlayer, NetworkObject hitObj)
    {
        // This runs on every observer, so everyone nearby hears the shot.
        GameAudioManager.PlayAt("shoot", from, gameObject, 14f);
        if (bulletPrefab != null) StartCoroutine(BulletFly(from, to));
        if (hitPlayer && hitObj != null)
        {
            var victim = hitObj.GetComponent<PlayerArenaShooter>();
            if (victim != null) victim.FlashHit();
        }
    }

    IEnumerator BulletFly(Vector3 from, Vector3 to)
    {
        var bullet = Instantiate(bulletPrefab, from, Quaternion.identity);
        VetBay.Gan(bullet, new Color(1f, 0.9f, 0.5f), 0.1f, 0.1f, 59);

        Vector3 d = to - from;
        // When from and to nearly coincide, the bullet keeps its identity rotation.
        if (d.sqrMagnitude > 0.0001f)
            bullet.transform.rotation =
                Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);

        float t = 0f;
        // If bulletFlyTime is 0 or less the loop never runs, and the bullet is destroyed at once.
        while (t < bulletFlyTime)
        {
            t += Time.deltaTime;
            // On the last frame t / bulletFlyTime can exceed 1. Vector3.Lerp clamps it, so the
            // bullet stops exactly at to.
            bullet.transform.position = Vector3.Lerp(from, to, t / bulletFlyTime);
            yield return null;
        }
        Destroy(bullet);
    }

    public void FlashHit()
    {
        // Chỉ chủ nhân vật bị trúng đòn nghe tiếng "bị đòn".
        if (IsOwner) GameAudioManager.Play("hurt", 1f, 1f);

        if (bodyRenderer != null) StartCoroutine(FlashRed());
    }

    IEnumerator FlashRed()
    {
        // Only the first of overlapping flashes records the colour. A second hit 0.03 s in, while
        // the body is red, reuses the stored colour instead of saving red as the original.
        if (flashCount++ == 0) flashOrig = bodyRenderer.color;
        Color orig = flashOrig;
        for (int i = 0; i < 3; i++)
        {
            bodyRenderer.color = Color.red;
            yield return new WaitForSeconds(0.06f);
            bodyRenderer.color = orig;
            yield return new WaitForSeconds(0.06f);
        }
        bodyRenderer.color = orig;
        flashCount--;
    }

    // ================= VISUAL =================

    void OnRegisteredChanged(bool prev, bool next, bool asServer)
    {
        ApplyRegisteredVisual(next);
    }

    void OnHpChanged(float prev, float next, bool asServer)
    {
        UpdateHpBar();
    }

    void ApplyRegisteredVisual(bool reg)
    {
        // Ẩn tên khi đang đấu; hiện thanh máu.
        var nameUI = GetComponentInChildren<PlayerNameUI>(true);
        if (nameUI != null && nameUI.nameText != null)
            nameUI.nameText.enabled = !reg;

        if (hpSlider != null) hpSlider.gameObject.SetActive(reg);
        else if (hpBarRoot != null) hpBarRoot.SetActive(reg);

        UpdateHpBar();
    }

    void UpdateHpBar()
    {
        if (stats == null) return;
        // A maxHealth of 0 or less falls back to 100, which avoids dividing by zero.
        float max = stats.maxHealth > 0 ? stats.maxHealth : 100f;
        if (hpSlider != null)
        {
            hpSlider.maxValue = max;
            hpSlider.value = stats.CurrentHealth;
        }
        else if (hpFillPivot != null)
            hpFillPivot.localScale = new Vector3(
                Mathf.Clamp01(stats.CurrentHealth / max), 1f, 1f);
    }

    void BuildHpBar()
    {
        if (hpSlider != null) return;        // đã gắn thanh máu riêng — thôi

        hpBarRoot = new GameObject("ArenaHpBar");
        hpBarRoot.transform.SetParent(transform, false);
        hpBarRoot.transform.localPosition = new Vector3(0f, 0.85f, 0f);

        // The background is 0.92 by 0.14 and the fill is 0.9 by 0.1, leaving a dark border. Orders
        // 200 and 201 draw the fill above it.
        MakeQuad(hpBarRoot.transform, new Color(0, 0, 0, 0.7f),
                 new Vector3(0.92f, 0.14f, 1f), Vector3.zero, 200);
        hpFillPivot = new GameObject("FillPivot").transform;
        hpFillPivot.SetParent(hpBarRoot.transform, false);
        // The pivot sits at the fill's left edge: quad offset +0.45 and width 0.9. Scaling the
        // pivot's x therefore shrinks the bar toward the left.
        hpFillPivot.localPosition = new Vector3(-0.45f, 0f, 0f);
        MakeQuad(hpFillPivot, new Color(0.35f, 0.85f, 0.4f),
                 new Vector3(0.9f, 0.1f, 1f), new Vector3(0.45f, 0f, 0f), 201);

        // The bar stays hidden until ApplyRegisteredVisual shows it for a registered player.
        hpBarRoot.SetActive(false);
    }

    void MakeQuad(Transform parent, Color col, Vector3 scale, Vector3 localPos, int order)
    {
        var q = new GameObject("q");
        q.transform.SetParent(parent, false);
        q.transform.localPosition = localPos;
        q.transform.localScale = scale;
        var sr = q.AddComponent<SpriteRenderer>();
        sr.sprite = WhiteSprite();
        sr.color = col;
        sr.sortingOrder = order;
    }

    static Sprite _white;
    static Sprite WhiteSprite()
    {
        if (_white != null) return _white;
        var t = new Texture2D(1, 1);
        t.SetPixel(0, 0, Color.white);
        t.Apply();
        // A 1 by 1 texture at 1 pixel per unit gives a sprite 1 unit wide, so MakeQuad's scale
        // equals its size in units. The sprite is cached and shared by every instance.
        _white = Sprite.Create(t, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        return _white;
    }

    // ================= NHẤN/CHẠM VÀO NGƯỜI = BẮN =================

    void OnMouseDown()
    {
        // Bỏ qua click nếu con trỏ đang nằm trên UI.
        if (UIClickGuard.IsPointerOverUI()) return;
        // Chỉ bắn khi mình đã đăng ký và không bấm vào chính mình.
        var local = Local;
        // The local player must be registered and must not click its own character.
        if (local == null || !local.registered.Value || this == local) return;
        if (!registered.Value) return;              // chỉ bắn người đã đăng ký
        local.FireAt(NetworkObject);
    }

    // Client id hiện tại.
    public static int LocalClientId()
    {
        if (FishNet.InstanceFinder.ClientManager != null
            && FishNet.InstanceFinder.ClientManager.Connection != null)
            return FishNet.InstanceFinder.ClientManager.Connection.ClientId;
        // -1 means no client connection exists.
        return -1;
    }
}
