/*
 * A networked falling-rock hazard. When it spawns, the server tells every observer to show a
 * warning shadow and drop the rock visual from 10 units up. After delayTime, the server damages
 * players within damageRadius and tells observers to snap the rock to the ground. It despawns the
 * object half a second later. Pure clients also place the rock above the shadow and hide it when
 * they start.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

public class FallingRock : NetworkBehaviour
{
    [Header("Cấu hình Đá Rơi")]
    public float delayTime = 2f;
    public float damageRadius = 1.5f;
    public float damage = 25f;
    public float fallSpeed = 10f;

    [Header("Hiệu ứng / UI")]
    public GameObject warningShadow;
    public GameObject rockVisual;

    public override void OnStartServer()
    {
        base.OnStartServer();
        StartCoroutine(RockSequenceServer());
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // A host is both server and client and already runs the server sequence, so only pure
        // clients do this initial visual setup.
        if (!IsServer) StartCoroutine(RockSequenceClient());
    }

    private System.Collections.IEnumerator RockSequenceServer()
    {
        // Báo cho mọi máy bắt đầu chạy cảnh báo (rung bùng, bóng hiện)
        RpcStartWarning();

        // Đếm giờ đúng bằng delayTime
        yield return new WaitForSeconds(delayTime);

        // Gây sát thương
        DealDamage();

        // BÁO TIN CHO MỌI MÁY DỊCH CHUYỂN VỀ 0 (Nổi bụi)
        RpcRockCrash();

        // Đợi thêm chút thời gian cho bụi tan rồi xóa (Despawn)
        yield return new WaitForSeconds(0.5f);
        Despawn();
    }

    private System.Collections.IEnumerator RockSequenceClient()
    {
        if (warningShadow != null) warningShadow.SetActive(true);
        if (rockVisual != null)
        {
            rockVisual.transform.localPosition = new Vector3(0, 10, 0);
            // The rock stays hidden until RpcStartWarning shows it at the same height.
            rockVisual.SetActive(false);
        }
        yield return null;
    }

    [ObserversRpc]
    private void RpcStartWarning()
    {
        GameAudioManager.PlayAt("rock_fall", transform.position, gameObject, 14f);
        if (warningShadow != null) warningShadow.SetActive(true);

        if (rockVisual != null)
        {
            rockVisual.SetActive(true);
            rockVisual.transform.localPosition = new Vector3(0, 10, 0);
        }

        // Each observer animates over the same delayTime the server waits, and RpcRockCrash then
        // forces the landed position.
        StartCoroutine(FallAnimationRoutine());
    }

    [ObserversRpc]
    private void RpcRockCrash()
    {
        GameAudioManager.PlayAt("rock_crash", transform.position, gameObject, 14f);
        if (warningShadow != null) warningShadow.SetActive(false);
        if (rockVisual != null) rockVisual.transform.localPosition = Vector3.zero;
    }

    private System.Collections.IEnumerator FallAnimationRoutine()
    {
        if (rockVisual == null) yield break;

        Vector3 startPos = rockVisual.transform.localPosition;
        Vector3 endPos = Vector3.zero;
        float elapsed = 0f;

        while (elapsed < delayTime)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / delayTime;
            // Squaring t makes the fall accelerate. With delayTime 2, at elapsed 1 t is 0.5, so
            // the rock has covered 25% of the drop and sits at y 7.5.
            rockVisual.transform.localPosition = Vector3.Lerp(startPos, endPos, t * t);
            yield return null;
        }

        rockVisual.transform.localPosition = endPos;
    }

    private void DealDamage()
    {
        Collider2D[] hitList = Physics2D.OverlapCircleAll(transform.position, damageRadius);
        foreach (Collider2D col in hitList)
        {
            PlayerStats player = col.GetComponent<PlayerStats>();
            if (player != null)
            {
                // ServerNhanDon is called once for each collider in the circle that has a
                // PlayerStats component.
                player.ServerNhanDon(damage);
            }
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, damageRadius);
    }
}
