using UnityEngine;

/// <summary>
/// Holds no fields or methods, so attaching it changes nothing at runtime.
/// </summary>
public class ShatterRunner : MonoBehaviour
{
}
