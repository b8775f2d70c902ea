// The start and login area's part of the scenes: the hub's PlayerInput (the control mode that the settings panel switches).
using UnityEngine;

public static partial class Scenes
{
    static void Start(string scene)
    {
        if (scene == First) new GameObject("PlayerInput").AddComponent<PlayerInput>();
    }
}
