/*
 * Sets a WinUI window's opening size and holds it to a DPI-scaled minimum by subclassing its
 * native window. The constructor hooks ProcessMessage through comctl32, removes the hook when the
 * window closes, then centres the window in its display's work area. ProcessMessage rewrites
 * WM_GETMINMAXINFO and passes every other message to DefSubclassProc.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace PageBridge.Windows;

internal sealed class WindowSizing
{
    private readonly nint handle;
    /// <summary>
    /// Keeps the delegate given to native code referenced, so it is not collected while the
    /// subclass still calls it.
    /// </summary>
    private readonly SubclassProc procedure;
    private readonly Window window;
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("comctl32.dll")] private static extern bool SetWindowSubclass(nint hwnd, SubclassProc callback, nuint id, nuint data);
    [DllImport("comctl32.dll")] private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc callback, nuint id);
    [DllImport("comctl32.dll")] private static extern nint DefSubclassProc(nint hwnd, uint message, nuint wparam, nint lparam);

    public WindowSizing(Window window, double scale)
    {
        this.window = window;
        handle = WindowNative.GetWindowHandle(window); procedure = ProcessMessage;
        _ = SetWindowSubclass(handle, procedure, 1, 0); window.Closed += (_, _) => RemoveWindowSubclass(handle, procedure, 1);
        var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // At scale 1.5 on a 1920-wide work area, width is min(1896, 2220) = 1896, leaving a
        // 12-pixel gap each side after centring.
        var w = Math.Min(area.Width - 24, (int)Math.Round(1480 * scale));
        var h = Math.Min(area.Height - 24, (int)Math.Round(960 * scale));
        window.AppWindow.MoveAndResize(new(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h));
    }

    private nint ProcessMessage(nint hwnd, uint message, nuint wparam, nint lparam, nuint id, nuint data)
    {
        if (message == 0x0024) // WM_GETMINMAXINFO
        {
            var info = Marshal.PtrToStructure<MinMaxInfo>(lparam);
            // At 144 DPI the factor is 1.5, giving a 1650×1110 minimum. Clamping to 96 keeps the
            // factor at least 1.
            var dpi = Math.Max(96, GetDpiForWindow(hwnd)) / 96.0;
            var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            info.MinTrackSize = new() { X = Math.Min(area.Width, (int)(1100 * dpi)),
                Y = Math.Min(area.Height, (int)(740 * dpi)) };
            // Copies the edited struct back into the caller's buffer and returns 0 without default
            // handling.
            Marshal.StructureToPtr(info, lparam, false); return 0;
        }
        return DefSubclassProc(hwnd, message, wparam, lparam);
    }

    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        /// <summary>
        /// Field order must match native MINMAXINFO, since it is marshalled straight from lparam.
        /// </summary>
        public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
    }
    private delegate nint SubclassProc(nint hwnd, uint message, nuint wparam, nint lparam, nuint id, nuint data);
}
