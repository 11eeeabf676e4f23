/*
 * Gives a window the dark or light title bar of the current theme through DWM's immersive dark mode
 * attribute. The attribute needs the window's native handle, so callers run Apply at
 * SourceInitialized or later.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Evdebex.App.Shell;

/// <summary>Pencerenin başlık çubuğunu temaya uydurur (DWM).</summary>
internal static partial class WindowEffects
{
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE since Windows 10 20H1.</summary>
    private const int DarkModeAttribute = 20;

    /// <summary>The same attribute's number on Windows 10 builds before 20H1.</summary>
    private const int DarkModeAttributeBefore20H1 = 19;

    public static void Apply(Window window, bool isDark)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        int value = isDark ? 1 : 0;
        // A non-zero HRESULT means the attribute number is unknown to this build; the older number
        // is tried then.
        if (DwmSetWindowAttribute(handle, DarkModeAttribute, ref value, sizeof(int)) != 0)
        {
            DwmSetWindowAttribute(handle, DarkModeAttributeBefore20H1, ref value, sizeof(int));
        }
    }

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
