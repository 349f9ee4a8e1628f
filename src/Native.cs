/*
 * Wraps two Windows shell services: dark, custom-coloured title bars applied through the DWM
 * window-attribute call, and opening a file or folder with its associated program.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LantaTix;

public static class Native
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Dark caption bar so the window matches the rest of the app.</summary>
    public static void DarkTitleBar(Window window)
    {
        void Set()
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A zero handle means the native window does not exist yet, so there is nothing to
            // style.
            if (hwnd == 0) return;
            var dark = 1;
            DwmSetWindowAttribute(hwnd, 20, ref dark, 4);               // USE_IMMERSIVE_DARK_MODE
            var caption = 0x130A06; DwmSetWindowAttribute(hwnd, 35, ref caption, 4);  // color, 0x00BBGGRR
            var text = 0xBCA28A;   DwmSetWindowAttribute(hwnd, 36, ref text, 4);
            var border = 0x462C1B; DwmSetWindowAttribute(hwnd, 34, ref border, 4);
        }

        // Styles the window at once if it already has a handle, and otherwise waits for
        // SourceInitialized, when the handle first exists.
        if (new WindowInteropHelper(window).Handle != 0) Set();
        else window.SourceInitialized += (_, _) => Set();
    }

    public static void Open(string target)
    {
        try
        {
            // UseShellExecute lets the shell pick the program for the path, and any failure to
            // launch is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch { }
    }
}
