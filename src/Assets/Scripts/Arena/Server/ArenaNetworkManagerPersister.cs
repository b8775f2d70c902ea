/*
 * Empty marker; its presence stops ArenaNetworkManager reparenting again.
 */
using UnityEngine;

public class ArenaNetworkManagerPersister : MonoBehaviour
{
    private void Awake()
    {
    }
}
