using UnityEngine;

/// <summary>
/// Điểm sinh cây trong khu vườn (dùng cho OrchardManager)
/// </summary>
public class OrchardSpawnPoint : MonoBehaviour
{
    [HideInInspector]
    public bool isOccupied = false;

    private void OnDrawGizmos()
    {
        // The gizmo shows red for an occupied point and green for a free one.
        Gizmos.color = isOccupied ? Color.red : Color.green;
        Gizmos.DrawWireSphere(transform.position, 0.4f);
    }
}
