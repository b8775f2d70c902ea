/*
 * Dropped item message: an id, a 2D position and an SVMonMsg.
 */
using UnityEngine;

public struct SVDoRoiMsg
{
    public int id;
    public Vector2 viTri;
    public SVMonMsg mon;
}
