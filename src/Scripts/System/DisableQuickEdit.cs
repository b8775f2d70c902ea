/*
 * Declares kernel32 console imports, the quick-edit flag and standard-input handle id, and a
 * static hook that Unity calls automatically once before the first scene loads.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class DisableQuickEdit
{
    /// <summary>
    /// Bit 0x0040 of the console input mode.
    /// </summary>
    const uint ENABLE_QUICK_EDIT = 0x0040;
    const int STD_INPUT_HANDLE = -10;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern System.IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll")]
    static extern bool GetConsoleMode(System.IntPtr hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll")]
    static extern bool SetConsoleMode(System.IntPtr hConsoleHandle, uint dwMode);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void DisableQuickEditMode()
    {
    }
}
