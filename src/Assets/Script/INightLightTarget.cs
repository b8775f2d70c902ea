/*
 * Server-side contract for objects that take light from a PlayerNightHunter and expose aliveness,
 * position and scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;


public interface INightLightTarget
{


    void ServerTakeLight(float amount, PlayerNightHunter src);


    bool ServerIsAlive();


    Vector3 TargetPosition { get; }


    Scene TargetScene { get; }
}
