using UnityEngine;
public class TrungThuConfig : ScriptableObject { public static TrungThuConfig Lay() => null; }
