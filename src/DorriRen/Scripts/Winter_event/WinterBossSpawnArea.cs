/*
 * Marks a boss spawn point and draws its radius in the editor.
 */
using UnityEngine;

public class WinterBossSpawnArea : MonoBehaviour
{
    public float radius = 10f;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
