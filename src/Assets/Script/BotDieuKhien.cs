/*
 * Static shared Vector2 direction: a single global value that any code can read or write.
 */
using UnityEngine;

public static class BotDieuKhien
{
    public static Vector2 Huong;
}
