/*
 * Contract for an object with a destination transform, a distance query and a pass check that
 * returns a reason.
 */
using UnityEngine;


public interface ICongTucThoi
{

    GameObject gameObject { get; }

    Transform DiemDenCong { get; }


    float KhoangCachToi(Vector3 vt);


    bool ChoQua(PlayerStats ai, out string lyDo);
}
