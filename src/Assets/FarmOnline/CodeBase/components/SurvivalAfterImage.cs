using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Vệt dư ảnh (afterimage) khi nhân vật di chuyển nhanh.
///
/// Cách làm:
///   1. Khi bật, cứ mỗi ~0.035s chụp lại sprite hiện tại của nhân vật.
///   2. Bản chụp KHÔNG gắn vào nhân vật — thả lại ở chỗ vừa đi qua, đứng im, rồi tan dần
///      (alpha giảm + thu nhỏ chút). Nhiều bản chụp liên tiếp = hình ảnh "kéo sau lưng".
///
/// Pool bản chụp: bật kéo dài vài giây thì số bản chụp cứ tăng lên. Tái dùng để không
/// tạo GameObject mỗi lần chụp.
/// </summary>
public class SurvivalAfterImage : MonoBehaviour
{
    /// <summary>
    /// A single host is created on the first Bat call and kept across scene loads.
    /// </summary>
    static SurvivalAfterImage May;

    /// <summary>Bật trong `giay` giây: mỗi ~0.035s chụp một bản mờ tại chỗ nhân vật vừa đi qua.</summary>
    public static void Bat(SpriteRenderer than, float giay, Color mau)
    {
        if (than == null) return;
        if (May == null)
        {
            GameObject go = new GameObject("SurvivalAfterImage");
            May = go.AddComponent<SurvivalAfterImage>();
            DontDestroyOnLoad(go);
        }
        // Each call starts its own coroutine. Overlapping calls run side by side and drop
        // snapshots from each.
        May.StartCoroutine(May.NhaVet(than, giay, mau));
    }

    IEnumerator NhaVet(SpriteRenderer than, float giay, Color mau)
    {
        float het = Time.time + giay;
        while (Time.time < het)
        {
            if (than == null) yield break;
            if (than.enabled && than.sprite != null)
                ChupMot(than, mau, 0.42f);
            // Chụp với khoảng cách 0.035s — chỗ nhanh nhiều bóng (đúng hình ảnh mong muốn).
            yield return new WaitForSeconds(0.035f);
        }
    }

    void ChupMot(SpriteRenderer than, Color mau, float songTong)
    {
        Bong b = LayRoi();
        Transform T = than.transform;
        b.go.transform.SetPositionAndRotation(T.position, T.rotation);
        // The host keeps a default transform, so copying the world scale into the local scale
        // keeps the size.
        b.go.transform.localScale = T.lossyScale;
        b.go.SetActive(true);
        b.anh.sprite = than.sprite;
        b.anh.flipX = than.flipX;
        b.anh.flipY = than.flipY;
        // One order below the character, so the snapshot draws behind it.
        b.anh.sortingOrder = than.sortingOrder - 1;
        b.anh.sharedMaterial = than.sharedMaterial;
        b.mauDau = mau;
        b.anh.color = mau;
        b.songTong = songTong;
        b.hetSong = Time.time + songTong;
    }

    Bong LayRoi()
    {
        foreach (Bong b in kho)
            if (b.go != null && !b.go.activeSelf) return b;          // tái dùng bản chụp đã tan
        GameObject go = new GameObject("bong");
        go.transform.SetParent(transform, false);
        Bong moi = new Bong { go = go, anh = go.AddComponent<SpriteRenderer>() };
        kho.Add(moi);
        return moi;
    }

    /// <summary>Mỗi bản chụp: hiện trọn rồi mờ dần + co lại → cuối cùng tắt. Độ mờ giảm theo
    /// bình phương thời gian còn lại nên phần đuôi tan nhanh hơn.</summary>
    void Update()
    {
        for (int i = 0; i < kho.Count; i++)
        {
            Bong b = kho[i];
            if (b.go == null || !b.go.activeSelf) continue;
            float conLai = b.hetSong - Time.time;
            if (conLai <= 0f) { b.go.SetActive(false); continue; }
            // Alpha goes down as p². With 0.42 s of life, at 0.21 s left it is a quarter of the
            // start value.
            float p = conLai / b.songTong;          // 1 → 0
            Color mau = b.mauDau;
            mau.a = b.mauDau.a * p * p;
            b.anh.color = mau;
            // Shrinking per frame compounds. Over 0.42 s the snapshot ends about 14% smaller.
            b.go.transform.localScale *= (1f - Time.deltaTime * 0.35f);   // co dần khi tan
        }
    }

    readonly List<Bong> kho = new List<Bong>();
    class Bong { public GameObject go; public SpriteRenderer anh; public float hetSong, songTong; public Color mauDau; }
}
