using UnityEngine;
using FishNet.Object;
using System.Collections;
using TMPro; // Dùng cho Floating Text

public class WorldBossEffectManager : NetworkBehaviour
{
    [Header("In-World VFX Prefabs (Giong y het Pet)")]
    public GameObject attackVfxPrefab; // Hieu ung Tan cong
    public GameObject skillVfxPrefab;  // Hieu ung Ky Nang
    public GameObject blockVfxPrefab;  // Hieu ung Phong Ngu (Ket Khien)
    public GameObject healVfxPrefab;   // Hieu ung Hoi Mau

    [Header("UI Effects")]
    public GameObject floatingTextPrefab; // Prefab len số

    // Hàm tạo hiệu ứng tại vị trí cụ thể
    void SpawnVfx(GameObject prefab, Vector3 position, Vector3 offset)
    {
        // An unassigned prefab slot is skipped silently, so the sound still plays without a
        // visual.
        if (prefab != null)
        {
            GameObject vfx = Instantiate(prefab, position + offset, Quaternion.identity);
            // The lifetime is a fixed 2 seconds whatever the effect's own length, so longer
            // particle systems get cut off.
            Destroy(vfx, 2f); // Tự động hủy sau 2s
        }
    }

    [Header("VFX Offsets")]
    public Vector3 attackVfxOffset = Vector3.zero;
    public Vector3 skillVfxOffset = Vector3.zero;
    public Vector3 blockVfxOffset = Vector3.zero;
    public Vector3 healVfxOffset = Vector3.zero;

    // Hàm gửi lệnh từ Server ra Client để chạy VFX
    [ObserversRpc]
    public void RpcPlayAttackEffect(Vector3 pos)
    {
        GameAudioManager.PlayAt("attack", pos, gameObject, 14f);
        SpawnVfx(attackVfxPrefab, pos, attackVfxOffset);
    }

    [ObserversRpc]
    public void RpcPlaySkillEffect(Vector3 pos)
    {
        GameAudioManager.PlayAt("skill", pos, gameObject, 14f);
        SpawnVfx(skillVfxPrefab, pos, skillVfxOffset);
    }

    [ObserversRpc]
    public void RpcPlayBlockEffect(Vector3 pos)
    {
        GameAudioManager.PlayAt("block", pos, gameObject, 14f);
        SpawnVfx(blockVfxPrefab, pos, blockVfxOffset);
    }

    [ObserversRpc]
    public void RpcPlayHealEffect(Vector3 pos)
    {
        GameAudioManager.PlayAt("heal", pos, gameObject, 14f);
        SpawnVfx(healVfxPrefab, pos, healVfxOffset);
    }

    // ============================================================
    // CON PET TÍ HON đánh / đỡ / hồi.
    // Ai cũng thấy được, kể cả máy không mở bảng Thế giới.
    //
    // pet có giá trị null thì dùng hiệu ứng mặc định.
    // ============================================================

    // Dữ liệu của PET. Null nếu không có pet, lúc đó dùng hiệu ứng mặc định.
    private static PetBaseData DuLieuPet(WorldBossPetAvatar pet)
    {
        if (pet == null) return null;
        return PetCombatVisualizer.LayPet(pet.petBaseId.Value);
    }

    // Lấy transform hình vẽ của pet. Null nếu không có.
    private static Transform HinhPet(WorldBossPetAvatar pet)
    {
        if (pet == null) return null;
        // Takes the first SpriteRenderer found, the pet itself included. Inactive children are
        // skipped. Block and heal effects follow this transform.
        SpriteRenderer hinh = pet.GetComponentInChildren<SpriteRenderer>();
        return hinh != null ? hinh.transform : null;
    }

    [ObserversRpc]
    public void RpcPlayPetAttackEffect(Vector3 pos, bool lat = false,
                                       WorldBossPetAvatar pet = null)
    {
        GameAudioManager.PlayAt("attack", pos, gameObject, 14f);
        // Clients without a visualizer instance only hear the sound.
        if (PetCombatVisualizer.Instance != null)
            PetCombatVisualizer.Instance.PlayPetAttackVfx(pos, lat, DuLieuPet(pet));
    }

    [ObserversRpc]
    public void RpcPlayPetSkillEffect(Vector3 pos, WorldBossPetAvatar pet = null)
    {
        GameAudioManager.PlayAt("skill", pos, gameObject, 14f);
        if (PetCombatVisualizer.Instance != null)
            PetCombatVisualizer.Instance.PlayPetSkillVfxTrenBoss(
                pos + lechChieuPetTrenBoss, thuTuVeChieuPetTrenBoss, DuLieuPet(pet));
    }

    [Header("Chiêu của PET nổ lên mình BOSS")]
    [Tooltip("Hạ hiệu ứng xuống so với tâm boss. Thân boss cao 3.84 ô, tâm ở giữa.")]
    public Vector3 lechChieuPetTrenBoss = new Vector3(0f, -1.3f, 0f);

    /// <summary>
    /// This must stay below the boss body's sorting order, or the effect draws in front of the
    /// boss.
    /// </summary>
    [Tooltip("Thứ tự vẽ. Thân boss ở 3, nên 2 là nằm sau lưng boss.")]
    public int thuTuVeChieuPetTrenBoss = 2;

    [ObserversRpc]
    public void RpcPlayPetBlockEffect(Vector3 pos, WorldBossPetAvatar pet = null)
    {
        GameAudioManager.PlayAt("block", pos, gameObject, 14f);
        if (PetCombatVisualizer.Instance != null)
            PetCombatVisualizer.Instance.PlayPetBlockVfx(
                pos, DuLieuPet(pet), HinhPet(pet));
    }

    [ObserversRpc]
    public void RpcPlayPetHealEffect(Vector3 pos, WorldBossPetAvatar pet = null)
    {
        GameAudioManager.PlayAt("heal", pos, gameObject, 14f);
        if (PetCombatVisualizer.Instance != null)
            PetCombatVisualizer.Instance.PlayPetHealVfx(
                pos, DuLieuPet(pet), HinhPet(pet));
    }

    [ObserversRpc]
    public void RpcShowFloatingText(Vector3 position, string msg, Color color, float scale = 1f, float yOffset = 1.5f)
    {
        if (floatingTextPrefab != null)
        {
            GameObject obj = Instantiate(floatingTextPrefab, position + new Vector3(0, yOffset, 0), Quaternion.identity);
            // Multiplies the prefab's own scale instead of replacing it.
            obj.transform.localScale *= scale;
            
            // Tìm component TextMeshProUGUI bên trong Prefab
            TextMeshProUGUI tmp = obj.GetComponentInChildren<TextMeshProUGUI>();
            // Without a TextMeshProUGUI child, the prefab's default text still floats and is
            // destroyed.
            if (tmp != null)
            {
                tmp.text = msg;
                tmp.color = color;
            }

            // The coroutine runs on this manager, not on the text. If this component is disabled,
            // the text stops rising but is still destroyed at 1.5 s.
            StartCoroutine(FloatText(obj.transform, 1.5f));
            // Keep this equal to the coroutine lifetime. A longer delay leaves text frozen at the
            // top, and a shorter one ends the motion early.
            Destroy(obj, 1.5f);
        }
    }

    IEnumerator FloatText(Transform txtTransform, float lifetime)
    {
        float elapsed = 0f;
        Vector3 start = txtTransform.position;
        Vector3 end = start + new Vector3(0, 1f, 0); // Bay lên 1 đơn vị

        while(elapsed < lifetime)
        {
            // On the last frame elapsed can pass lifetime. Lerp clamps t to 1, so the text ends
            // exactly 1 unit up.
            elapsed += Time.deltaTime;
            // Destroy may land before the loop ends. A destroyed Unity object compares equal to
            // null, so this check stops the writes.
            if (txtTransform != null)
            {
                txtTransform.position = Vector3.Lerp(start, end, elapsed / lifetime);
            }
            yield return null;
        }
    }
}
