using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LanraRio;

/// <summary>Un écran ; ses bornes sont en pixels physiques.</summary>
public sealed record DisplayMonitor(string Device, string Name, int Left, int Top, int Width, int Height)
{
    public override string ToString() => Name;
}

/// <summary>Écrans du bureau et position de l'île sur l'un d'eux.</summary>
public static class DesktopPlacement
{
    /// <summary>Les écrans connectés, le principal en premier. Lu à chaque appel : suit les changements d'affichage.</summary>
    public static IReadOnlyList<DisplayMonitor> Monitors()
    {
        var found = new List<(MONITORINFOEX Info, bool Primary)>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new MONITORINFOEX { Size = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(monitor, ref info)) found.Add((info, (info.Flags & MonitorPrimary) != 0));
            return true;
        }, 0);
        return found.OrderByDescending(item => item.Primary).Select((item, index) =>
        {
            var r = item.Info.Monitor;
            return new DisplayMonitor(item.Info.Device, $"Écran {index + 1}{(item.Primary ? " (principal)" : "")} · {r.R - r.L}×{r.B - r.T}", r.L, r.T, r.R - r.L, r.B - r.T);
        }).ToArray();
    }

    /// <summary>L'écran de ce nom de périphérique, sinon le principal.</summary>
    public static DisplayMonitor Selected(string device)
    {
        var monitors = Monitors();
        return monitors.FirstOrDefault(monitor => monitor.Device == device) ?? monitors[0];
    }

    /// <summary>Bord gauche à <paramref name="horizontal"/> (0 à gauche, 1 à droite) de la place libre, haut à <paramref name="top"/> unités WPF sous le haut de l'écran.</summary>
    public static void Place(Window window, DisplayMonitor monitor, double horizontal, double top)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        var handle = new WindowInteropHelper(window).Handle;
        var rect = default(Native.RECT);
        bool native = handle != 0 && Native.GetWindowRect(handle, out rect);
        int width = native ? rect.R - rect.L : Pixels((double.IsNaN(window.Width) ? window.ActualWidth : window.Width) * dpi.DpiScaleX);
        int x = monitor.Left + Pixels(Math.Clamp(horizontal, 0, 1) * Math.Max(0, monitor.Width - width));
        int y = monitor.Top + Pixels(top * dpi.DpiScaleY);
        // Left et Top se rapportent au DPI de l'écran principal : la fenêtre native est placée en pixels physiques.
        if (!native) { window.Left = x / dpi.DpiScaleX; window.Top = y / dpi.DpiScaleY; }
        else if (rect.L != x || rect.T != y) SetWindowPos(handle, 0, x, y, 0, 0, NoSize | NoZOrder | NoActivate);
    }

    /// <summary>Donne tout de suite à la fenêtre native la taille animée de Width et Height.</summary>
    public static void SynchronizeSize(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 || !Native.GetWindowRect(handle, out var rect)) return;
        var dpi = VisualTreeHelper.GetDpi(window);
        int width = Pixels(window.Width * dpi.DpiScaleX), height = Pixels(window.Height * dpi.DpiScaleY);
        if (rect.R - rect.L != width || rect.B - rect.T != height) SetWindowPos(handle, 0, 0, 0, width, height, NoMove | NoZOrder | NoActivate);
    }

    // Arrondi de WPF pour la taille native, afin que les deux ne se contredisent pas.
    static int Pixels(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    const uint NoSize = 0x1, NoMove = 0x2, NoZOrder = 0x4, NoActivate = 0x10, MonitorPrimary = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEX
    {
        public int Size;
        public Native.RECT Monitor, Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32")]
    static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    [DllImport("user32")]
    static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
}
