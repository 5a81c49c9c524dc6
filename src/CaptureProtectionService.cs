using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace InvisibleNotesDemo;

/// <summary>
/// Keeps the program's windows out of screen captures and shared screens.
/// </summary>
public static class CaptureProtectionService
{
    private const uint WdaExcludeFromCapture = 0x00000011;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    public static void ProtectAllNow()
    {
        foreach (Window window in Application.Current.Windows)
        {
            var handle = new WindowInteropHelper(window).Handle;

            // A window whose handle doesn't exist yet is protected by its own SourceInitialized.
            if (handle == IntPtr.Zero)
            {
                continue;
            }

            SetWindowDisplayAffinity(handle, WdaExcludeFromCapture);
        }
    }
}
