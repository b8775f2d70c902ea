using UnityEngine;
using System.Collections;

public class VisualEffectManager : MonoBehaviour
{
    public static VisualEffectManager Instance;

    [Header("Sprites Công Cụ (UI/Editor)")]
    public Sprite hoeSprite;
    public Sprite wateringCanSprite;
    public Sprite fertilizerSprite;
    public Sprite shovelSprite;
    public Sprite defaultSeedSprite;

    private void Awake()
    {
        // The first instance wins and later copies destroy their GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Hiệu ứng lúc Sử dụng Cuốc, Bình tưới, Phân bón trên cây
    /// </summary>
    public void PlayToolEffect(Vector3 pos, string toolType)
    {
        Sprite sprite = GetToolSprite(toolType);
        // If the tool has no sprite, no effect object is created at all.
        if (sprite == null) return;

        GameObject effectObj = new GameObject("Effect_Tool_" + toolType);
        // Lifted 0.4 above the target and moved to z −1 so it sits in front of the tile.
        effectObj.transform.position = pos + new Vector3(0, 0.4f, -1f);
        effectObj.transform.localScale = Vector3.one * 0.8f;
        
        SpriteRenderer sr = effectObj.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = 15; // Hiển thị trên mảnh đất và cây trồng

        StartCoroutine(AnimateToolSwing(effectObj, sr));
    }

    private IEnumerator AnimateToolSwing(GameObject go, SpriteRenderer sr)
    {
        float duration = 0.4f;
        float elapsed = 0f;

        Vector3 startRot = new Vector3(0, 0, 45f);
        Vector3 endRot = new Vector3(0, 0, -30f);

        // On the last frame t can pass 1. Lerp clamps it, so the sprite ends at −30 degrees and
        // fully transparent just before it is destroyed.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            
            // Xoay như thể đang bị dùng để đập hoặc múc nước
            go.transform.eulerAngles = Vector3.Lerp(startRot, endRot, t);
            
            // Mờ dần
            Color c = sr.color;
            c.a = Mathf.Lerp(1f, 0f, t);
            sr.color = c;

            yield return null;
        }

        Destroy(go);
    }

    /// <summary>
    /// Hiệu ứng khi vãi hạt giống ra đất
    /// </summary>
    public void PlaySeedEffect(Vector3 pos, string seedName)
    {
        // Three seeds, each with its own random velocity, so they scatter instead of stacking.
        for (int i = 0; i < 3; i++)
        {
            GameObject go = new GameObject("Effect_Seed_" + i);
            go.transform.position = pos + new Vector3(0, 0.2f, -1f);
            go.transform.localScale = Vector3.one * 0.3f;
            
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = defaultSeedSprite;
            sr.sortingOrder = 16;

            // An upward speed of 3 to 5 under gravity 9.8 peaks after about 0.31 to 0.51 seconds,
            // so most seeds rise and then fall within their 0.5-second life.
            Vector3 velocity = new Vector3(Random.Range(-1.5f, 1.5f), Random.Range(3f, 5f), 0f);
            StartCoroutine(AnimateSeedArc(go, sr, velocity));
        }
    }

    private IEnumerator AnimateSeedArc(GameObject go, SpriteRenderer sr, Vector3 velocity)
    {
        float duration = 0.5f;
        float elapsed = 0f;
        float gravity = -9.8f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Velocity is updated before position each frame, so gravity affects this frame's
            // movement.
            velocity.y += gravity * Time.deltaTime;
            go.transform.position += velocity * Time.deltaTime;

            float t = elapsed / duration;
            Color c = sr.color;
            c.a = Mathf.Lerp(1f, 0f, t);
            sr.color = c;

            yield return null;
        }

        Destroy(go);
    }

    /// <summary>
    /// Hiệu ứng bay sản phẩm lên lúc thu hải hoạch thành công
    /// </summary>
    public void PlayHarvestEffect(Vector3 pos, string itemName)
    {
        Sprite itemSprite = GetItemSprite(itemName);
        if (itemSprite == null) return;

        GameObject go = new GameObject("Effect_Harvest_" + itemName);
        go.transform.position = pos + new Vector3(0, 0.5f, -1f);
        // Starts at zero scale so the first frame does not flash at full size.
        go.transform.localScale = Vector3.zero;
        
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = itemSprite;
        sr.sortingOrder = 18; // Hiển thị đè lên trên mọi vật

        StartCoroutine(AnimateHarvestFloat(go, sr));
    }

    private IEnumerator AnimateHarvestFloat(GameObject go, SpriteRenderer sr)
    {
        float duration = 0.8f;
        float elapsed = 0f;

        Vector3 startPos = go.transform.position;
        Vector3 endPos = startPos + new Vector3(0, 1.5f, 0); // Bay lên trên cao

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            // Bay từ dưới lên trên
            go.transform.position = Vector3.Lerp(startPos, endPos, t);
            
            // Hiệu ứng xoay nhẹ
            go.transform.Rotate(0, 0, 120f * Time.deltaTime);

            // Phóng to rồi thu nhỏ dần (Pop bounce)
            float scaleFactor = Mathf.Sin(t * Mathf.PI) * 1.1f;
            // The sine over t gives a scale of 0 at the start, 1.1 at t = 0.5, and back toward 0
            // at t = 1.
            go.transform.localScale = Vector3.one * scaleFactor;

            // Mờ dần
            Color c = sr.color;
            c.a = Mathf.Lerp(1f, 0f, t);
            sr.color = c;

            yield return null;
        }

        Destroy(go);
    }

    private Sprite GetToolSprite(string toolType)
    {
        switch (toolType)
        {
            case "Hoe": return hoeSprite;
            case "WateringCan": return wateringCanSprite;
            case "Fertilizer": return fertilizerSprite;
            case "Shovel": return shovelSprite;
            // Unknown tool names fall back to the seed sprite, so they still animate as long as
            // that sprite is set.
            default: return defaultSeedSprite;
        }
    }

    /// <summary>
    /// Tìm ảnh của một vật phẩm từ dữ liệu ItemData trong Resources
    /// </summary>
    private Sprite GetItemSprite(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return null;

        // Tìm trong thư mục Resources/Items
        ItemData data = Resources.Load<ItemData>("Items/" + itemName);
        if (data == null)
        {
            // Thử tìm trong tất cả ItemData loaded
            ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
            foreach (var item in allItems)
            {
                if (item.itemName.Equals(itemName, System.StringComparison.OrdinalIgnoreCase) || item.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                {
                    data = item;
                    break;
                }
            }
        }

        // An item found without an icon returns null, and PlayHarvestEffect then skips the effect.
        if (data != null)
        {
            return data.icon;
        }

        return null;
    }
}
