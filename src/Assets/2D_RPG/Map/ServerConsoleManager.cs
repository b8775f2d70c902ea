using UnityEngine;
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Component này dành riêng cho quá trình build Server ẩn (Headless).
/// - Tự động vô hiệu hóa phím tắt bấm nút Enter/QuickEdit cổ điển của CMD.
/// - Tránh lỗi Unity bị treo khi treo Server trên Windows VPS 24/7.
/// </summary>
public class ServerConsoleManager : MonoBehaviour
{
    private void Start()
    {
        // Chỉ chạy cấu hình này trên bản Build Player (Server ẩn), không chạy dưới Editor
        if (Application.isEditor) return;

        DisableQuickEdit();
    }

    // Tắt chế độ đánh dấu văn bản QuickEdit của màn hình đen CMD Windows
    private void DisableQuickEdit()
    {
        // Off Windows, the kernel32 calls throw instead of returning, and the catch turns that
        // into a warning.
        try
        {
            // -10 selects standard input. Zero means the process has no console handle, so nothing
            // is changed.
            IntPtr consoleHandle = GetStdHandle(STD_INPUT_HANDLE);
            if (consoleHandle == IntPtr.Zero) return;

            uint consoleMode;
            if (GetConsoleMode(consoleHandle, out consoleMode))
            {
                // Xóa cờ ENABLE_QUICK_EDIT_MODE khỏi chế độ console
                consoleMode &= ~ENABLE_QUICK_EDIT;
                // Every other mode bit is written back unchanged, and only 0x0040 is cleared.
                SetConsoleMode(consoleHandle, consoleMode);
                Debug.Log("[ServerConsoleManager] Disabled QuickEdit Mode successfully to prevent VPS sleep.");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ServerConsoleManager] Could not disable QuickEdit mode: " + ex.Message);
        }
    }

    // ================= Win32 API =================
    private const uint ENABLE_QUICK_EDIT = 0x0040;
    private const int STD_INPUT_HANDLE = -10;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);
}
