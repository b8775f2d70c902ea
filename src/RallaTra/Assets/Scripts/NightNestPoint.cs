using UnityEngine;

/// <summary>
/// Điểm đặt của một Ổ Ma trong vùng săn.
/// </summary>
public class NightNestPoint : MonoBehaviour
{
}
