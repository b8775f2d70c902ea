using UnityEngine;
using System.Collections;

/// <summary>
/// Plays dust at a mined point, then flies the item's sprite along an arc to the local player.
/// </summary>
public class MiningEffectManager : MonoBehaviour
{
    public static MiningEffectManager Instance;

    [Header("Cài đặt Hiệu ứng hạt")]
    [Tooltip("Particle System bụi đất đá được kích hoạt tại mỏ đá khi khai thác")]
    public GameObject dustParticlePrefab;

    [Header("Cài đặt Hoạt ảnh bay")]
    [Tooltip("Độ cao cực đại của quỹ đạo Parabol (mét)")]
    public float height = 2.5f;
    [Tooltip("Thời gian bay từ mỏ đến người chơi (giây)")]
    public float duration = 0.9f;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    /// <summary>
    /// The dust spawns even when no sprite is found; only the flying sprite is skipped.
    /// </summary>
    public void PlayMiningEffect(Vector3 startPos, string itemName)
    {
        // 1. Spawn bụi đất đá tại chỗ mỏ (tự hủy sau 2 giây)
        if (dustParticlePrefab != null)
        {
            GameObject dust = Instantiate(dustParticlePrefab, startPos, Quaternion.identity);
            Destroy(dust, 2f);
        }

        // 2. Tìm hình ảnh Item Sprite và tạo khối Float
        Sprite itemSprite = GetItemSprite(itemName);
        if (itemSprite == null)
        {
            Debug.LogWarning($"[Mining Effect] Không tìm thấy Sprite cho vật phẩm '{itemName}'.");
            return;
        }

        GameObject floatGO = new GameObject("Mining_Float_" + itemName);
        floatGO.transform.position = startPos;
        // Starts invisible at scale zero; the coroutine grows it from there.
        floatGO.transform.localScale = Vector3.zero;

        SpriteRenderer sr = floatGO.AddComponent<SpriteRenderer>();
        sr.sprite = itemSprite;
        sr.sortingOrder = 25; // Render cực cao trên cùng

        StartCoroutine(AnimateParabolicFloat(floatGO, sr, startPos));
    }

    private IEnumerator AnimateParabolicFloat(GameObject go, SpriteRenderer sr, Vector3 startPos)
    {
        float elapsed = 0f;

        // With a duration of zero or less the loop never runs and the object is destroyed at once.
        while (elapsed < duration)
        {
            if (go == null || PlayerStats.Instance == null) yield break;

            elapsed += Time.deltaTime;
            // On the last frame t can pass 1, e.g. 0.92 / 0.9 ≈ 1.02, which makes the arc and the
            // scale slightly negative for that frame.
            float t = elapsed / duration;

            // Bám dính vào vị trí Player hiện tại vì Player có thể đang di chuyển
            Vector3 targetPos = PlayerStats.Instance.transform.position;

            // Bay thẳng theo đường tọa độ từ mỏ tới Player
            Vector3 currentPos = Vector3.Lerp(startPos, targetPos, t);

            // Công thức toán học vẽ đường Parabol:
            // y offset = 4 * H * t * (1 - t). Đạt cực đại H tại t=0.5, về 0 tại t=0 và t=1.
            float arcHeight = height * 4f * t * (1f - t);
            currentPos.y += arcHeight;

            go.transform.position = currentPos;

            // Xoay quay liên tục cho sinh động
            go.transform.Rotate(0f, 0f, 150f * Time.deltaTime);

            // Hiệu ứng phóng đại/thu nhỏ mượt mà mang âm hưởng huyền bí
            float scaleFactor = Mathf.Sin(t * Mathf.PI) * 0.9f;
            go.transform.localScale = Vector3.one * scaleFactor;

            // Mờ dần trong suốt quãng bay tới Player
            Color col = sr.color;
            col.a = Mathf.Lerp(1f, 0f, t);
            sr.color = col;

            yield return null;
        }

        if (go != null)
        {
            Destroy(go);
        }
    }

    private Sprite GetItemSprite(string itemName)
    {
        // A null or empty name gives no sprite, so only the dust plays.
        if (string.IsNullOrEmpty(itemName)) return null;

        // 1. Tìm trong thư mục Resources
        ItemData item = Resources.Load<ItemData>("Items/" + itemName);
        if (item == null)
        {
            ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
            foreach (var i in allItems)
            {
                if (i.itemName.Equals(itemName, System.StringComparison.OrdinalIgnoreCase) ||
                    i.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                {
                    item = i;
                    break;
                }
            }
        }

        // 2. Dự phòng: Tìm trong QuestConfig.Instance.allAvailableItems
        if (item == null && QuestConfig.Instance != null && QuestConfig.Instance.allAvailableItems != null)
        {
            // Unlike the loop above, this fallback compares names exactly, with case.
            QuestItemPool pool = QuestConfig.Instance.allAvailableItems.Find(x => x.item != null && (x.item.itemName == itemName || x.item.name == itemName));
            if (pool != null)
            {
                item = pool.item;
            }
        }

        return item != null ? item.icon : null;
    }
}
