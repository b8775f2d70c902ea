using UnityEngine;
public class HalloweenConfig : ScriptableObject { public static HalloweenConfig Lay() => null; }
