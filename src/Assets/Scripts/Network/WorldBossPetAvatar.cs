using System.Collections;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WorldBossPetAvatar : NetworkBehaviour
{
    [Tooltip("Giữ hoạt ảnh đánh bấy nhiêu giây rồi mới về Idle.")]
    public float giayDonDanh = 0.8f;
    private const string TEN_STATE_DANH = "attack";
    private const string TEN_STATE_DUNG = "Idle";

    [Header("Thứ tự vẽ trong trận boss")]
    [Tooltip(
        "Thứ tự vẽ của THÂN con pet khi vào đấu boss.\n\n" +
        "Sân boss có ba lớp tilemap vật cản ở thứ tự 1, 2, 3 phủ kín chỗ boss đứng. " +
        "Prefab pet để thứ tự 1 (đúng cho nông trại, vì nhân vật ở 0-1) nên vào đây là bị ba lớp đó che " +
        "mất hút.\n\nCả chồng lớp hiện tại:\n" +
        "  3  tilemap vật cản · thân boss\n" +
        "  4  hiệu ứng CỦA BOSS (nổ trên mình pet — phải nằm DƯỚI pet)\n" +
        "  5  bóng pet\n" +
        "  6  thân pet   <-- ô này\n" +
        "  7  hiệu ứng của pet\n" +
        " 10  thanh máu boss")]
    public int thuTuVeThan = 6;

    [Tooltip(
        "Pet đứng cách TÂM boss bao nhiêu ô lưới khi vào trận.\n\n" +
        "Thân boss rộng tới mép ±1.98 ô, pet rộng ±0.61 ô — cộng lại 2.59 ô là vừa chạm nhau. " +
        "Bản đầu để 2.0 nên pet nằm lọt hẳn trong hình boss.\n\n" +
        "Để 3.4 thì còn chừa khoảng hở ~0.8 ô, nhìn ra hai con riêng biệt.")]
    [Min(0.5f)]
    public float khoangCachToiBoss = 3.4f;

    [Header("UI & Visuals")]
    public Slider hpSlider;
    public TextMeshProUGUI txtName;
    public Transform modelHolder;

    // -------- SYNCED STATS --------
    public readonly SyncVar<int> currentHp = new SyncVar<int>();
    public readonly SyncVar<int> maxHp = new SyncVar<int>();
    public readonly SyncVar<int> atk = new SyncVar<int>();
    public readonly SyncVar<int> def = new SyncVar<int>();
    public readonly SyncVar<string> ownerName = new SyncVar<string>();
    public readonly SyncVar<string> petBaseId = new SyncVar<string>();

    public PlayerPetManager ownerPetManager;
    public Transform targetBoss;

    private float moveSpeed = 3f;
    private SpriteRenderer anhThanPet;
    private bool reachedBoss;
    private int soLanNhayDo;
    private Color mauGocNhayDo;

    // ---------------------------------------------------------
    // Khởi tạo
    // ---------------------------------------------------------
    public override void Awake()
    {
        base.Awake();
        // Subscribed in Awake so changes are caught from the first sync onward.
        currentHp.OnChange += OnHpChanged;
        petBaseId.OnChange += OnPetIdChanged;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Vẽ đè lên lớp tilemap vật cản của sân boss: nâng canvas thanh máu lên
        // ít nhất bằng thứ tự vẽ của thân pet.
        var canvas = GetComponentInChildren<Canvas>(true);
        // This only raises the canvas. A canvas already drawn at or above the body order is left
        // alone.
        if (canvas != null && canvas.sortingOrder < thuTuVeThan)
        {
            canvas.overrideSorting = true;
            canvas.sortingOrder = thuTuVeThan;
        }

        if (WorldBossManager.Instance != null && WorldBossManager.Instance.bossSpawnPoint != null)
        {
            targetBoss = WorldBossManager.Instance.bossSpawnPoint;
        }

        // Handles an id that was already set when the object started on this client. Later changes
        // go through OnPetIdChanged.
        if (!string.IsNullOrEmpty(petBaseId.Value))
        {
            SpawnVisual(petBaseId.Value);
        }
    }

    // ---------------------------------------------------------
    // Quay mặt về phía boss
    // ---------------------------------------------------------
    private void QuayMatVeBoss()
    {
        if (anhThanPet == null || targetBoss == null) return;
        float dx = targetBoss.position.x - transform.position.x;
        if (Mathf.Abs(dx) < 0.05f) return; // đang đứng gần đúng chỗ boss → giữ nguyên, tránh rung hướng
        anhThanPet.flipX = dx > 0f;
    }

    void Update()
    {
        // Quay mặt về phía boss mỗi khung hình
        QuayMatVeBoss();

        // Quản lý di chuyển tới chỗ đứng cạnh boss
        if (targetBoss != null && !reachedBoss)
        {
            float distance = Vector2.Distance(transform.position, targetBoss.position);
            // There are three zones with a 0.15 band. Farther than khoangCachToiBoss, the pet
            // walks in; more than 0.15 closer, it backs out; in between, it stops. With 3.4 the
            // pet settles between 3.25 and 3.4.
            if (distance > khoangCachToiBoss)
            {
                transform.position = Vector2.MoveTowards(transform.position, targetBoss.position, moveSpeed * Time.deltaTime);
            }
            else if (distance < khoangCachToiBoss - 0.15f)
            {
                // Pet đã lọt vào trong hình boss rồi. Kéo lùi theo đúng hướng nó đang
                // đứng chứ không kéo thẳng ra mép ngoài, để không nhảy vọt sang phía bên kia.
                Vector2 huong = (Vector2)transform.position - (Vector2)targetBoss.position;
                // A zero offset has no direction to normalize, so the pet backs out to the right.
                if (huong.sqrMagnitude < 0.0001f) huong = Vector2.right;
                Vector2 noiDung = (Vector2)targetBoss.position + huong.normalized * khoangCachToiBoss;
                transform.position = Vector2.MoveTowards(transform.position, noiDung, moveSpeed * Time.deltaTime);
            }
            else
            {
                // Nothing here clears this flag, so once in place the pet no longer moves.
                reachedBoss = true;
            }
        }
    }

    private void OnHpChanged(int oldHp, int newHp, bool asServer)
    {
        if (!asServer && hpSlider != null)
        {
            // The maximum is read from maxHp on every HP change.
            hpSlider.maxValue = maxHp.Value;
            hpSlider.value = newHp;
        }
    }

    private void OnPetIdChanged(string oldId, string newId, bool asServer)
    {
        if (!asServer && !string.IsNullOrEmpty(newId))
        {
            SpawnVisual(newId);
        }
    }

    private void SpawnVisual(string newId)
    {
        if (txtName != null) txtName.text = ownerName.Value;
        
        if (modelHolder == null) modelHolder = transform;
        
        // ---------------------------------------------------------
        // Xoá các con cũ, giữ lại thanh HP, tên và canvas đã dựng sẵn trong prefab.
        // ---------------------------------------------------------
        foreach (Transform child in modelHolder)
        {
            // Keeps the health bar, the name and any canvas child; everything else is a previous
            // model. Destroy takes effect at the end of the frame, so removing children inside
            // this loop is allowed.
            if (child.gameObject != hpSlider?.gameObject && 
                child.gameObject != txtName?.gameObject &&
                child.GetComponent<Canvas>() == null)
            {
                Destroy(child.gameObject);
            }
        }
        
        PetBaseData bd = Resources.Load<PetBaseData>($"Pets/{newId}");
        if (bd != null && bd.prefab != null)
        {
            GameObject inst = Instantiate(bd.prefab, modelHolder);
            inst.transform.localPosition = Vector3.zero;
            var follower = inst.GetComponent<PetFollower>();
            if (follower != null)
            {
                // The follower component is removed from the copy, and the model stays at the
                // holder's origin.
                Destroy(follower);
            }

            // Không thì pet bị ba lớp tilemap vật cản (thứ tự 1-3) vẽ đè khi đứng cạnh boss.
            NangThuTuVe(inst);

            anhThanPet = inst.GetComponent<SpriteRenderer>();
            QuayMatVeBoss();
        }
    }

    // Cộng thứ tự vẽ lên MỌI sprite của con pet, giữ nguyên khoảng cách thứ tự giữa
    // thân và các phần đi kèm đã được prefab tính sẵn. Cộng dồn chứ không đặt cứng số.
    private void NangThuTuVe(GameObject inst)
    {
        var thanChinh = inst.GetComponent<SpriteRenderer>();
        int goc = thanChinh != null ? thanChinh.sortingOrder : 0;
        // Example: a root body at 1 with a shadow at 0 and thuTuVeThan 6 gives +5, so the body
        // lands on 6 and the shadow on 5, as in the stack. A root without a SpriteRenderer counts
        // as 0.
        int luongCong = thuTuVeThan - goc;
        if (luongCong == 0) return;

        foreach (var sr in inst.GetComponentsInChildren<SpriteRenderer>(true))
            sr.sortingOrder += luongCong;
    }

    // ---------------------------------------------------------
    // Hoạt ảnh đòn đánh trong trận boss
    // ---------------------------------------------------------

    [ObserversRpc]
    public void RpcPlayAttackAnim()
    {
        if (modelHolder == null) return;

        Animator anim = modelHolder.GetComponentInChildren<Animator>();
        if (anim == null || anim.runtimeAnimatorController == null) return;

        // Layer -1 and time 0 restart the clip from the beginning even when it is already playing.
        anim.Play(TEN_STATE_DANH, -1, 0f);
        StartCoroutine(VeIdleSauDon(anim));
    }

    IEnumerator VeIdleSauDon(Animator anim)
    {
        yield return new WaitForSeconds(giayDonDanh);
        if (anim != null && anim.runtimeAnimatorController != null)
        {
            // Ép hẳn về Idle (không chạy theo chuyển trạng thái) để khỏi kẹt đòn đánh
            anim.Play(TEN_STATE_DUNG, -1, 0f);
        }
    }

    // Pet trúng đòn: nháy đỏ và hiệu ứng trúng đòn trên thân pet
    [ObserversRpc]
    public void RpcPlayHitAnim()
    {
        if (modelHolder == null) return;

        SpriteRenderer sr = modelHolder.GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            StartCoroutine(NhayDo(sr));
            HieuUngNhanVat.ChopTrungDon(sr.gameObject);
        }
    }

    IEnumerator NhayDo(SpriteRenderer sr)
    {
        // Counts overlapping flashes. Only the first one saves the colour and only the last one
        // restores it, so red is never saved as the original. Two hits 0.1 s apart take the count
        // to 1, then 2, then 1, then 0, which restores the colour.
        if (soLanNhayDo++ == 0) mauGocNhayDo = sr.color;
        sr.color = Color.red;
        yield return new WaitForSeconds(0.15f);
        // sr may be destroyed during the wait, for example when SpawnVisual replaces the model.
        if (--soLanNhayDo == 0 && sr != null) sr.color = mauGocNhayDo;
    }
}
