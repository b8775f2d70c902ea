/*
 * Effect message: a name, start and end points, a radius and a delay.
 */
using FishNet.Broadcast;
using UnityEngine;

public struct SVFxMsg
{
    public string ten;
    public Vector2 tu;
    public Vector2 den;
    public float banKinh;
    public float tre;   
}
