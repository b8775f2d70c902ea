/*
 * Summon state message with id, byte kind, position, direction, state and health.
 */
using UnityEngine;

public struct SVTrieuHoiMsg
{
    public int id;
    public byte kieu;

    public Vector2 viTri;
    public Vector2 huong;   
    public byte trangThai;  
    public byte mau;
}
