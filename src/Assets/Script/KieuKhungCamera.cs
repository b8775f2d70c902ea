/*
 * Camera framing mode choices; TuDong is first, so it is the default.
 */
using UnityEngine;

public enum KieuKhungCamera
{

    TuDong,


    DungSoCuaCong,
    DungMapBoundsCuaMap
}
