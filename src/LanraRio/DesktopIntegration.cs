using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace LanraRio;

/// <summary>Raccourcis globaux, icône de la zone de notification et changements d'affichage de l'île (à créer à SourceInitialized).</summary>
public sealed class DesktopIntegration : IDisposable
{
    const int ToggleId = 1, CommandsId = 2;
    const int WmHotKey = 0x0312, WmDisplayChange = 0x007E, WmDpiChanged = 0x02E0, WmSettingChange = 0x001A, WmPowerBroadcast = 0x0218;
    const int SpiSetWorkArea = 0x002F, PbtResumeAutomatic = 0x0012;
    const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000, VkSpace = 0x20, VkK = 0x4B;

    readonly Window window;
    readonly nint handle;
    readonly HwndSource source;
    readonly Action toggle, displayChanged, openCommands;
    readonly Forms.NotifyIcon icon;
    readonly System.Drawing.Icon? ownIcon;
    bool shortcutsEnabled;

    public DesktopIntegration(Window window, Action toggle, Action openSettings, Action displayChanged, Action quit, Action openCommands)
    {
        this.window = window; this.toggle = toggle; this.displayChanged = displayChanged; this.openCommands = openCommands;
        handle = new WindowInteropHelper(window).Handle;
        // The HwndSource exists only once the window handle has been created. Constructing this
        // earlier fails here, before any hook or tray icon is set up.
        source = HwndSource.FromHwnd(handle) ?? throw new InvalidOperationException("DesktopIntegration se crée à SourceInitialized.");
        source.AddHook(Hook);
        try { ownIcon = Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null; }
        catch (Exception ex) when (ex is IOException or ArgumentException) { Trace.TraceWarning("Icône de LanraRio illisible : " + ex.Message); }
        var menu = new Forms.ContextMenuStrip();
        // Après la fermeture du menu, pour que la fenêtre ouverte prenne bien le premier plan.
        menu.Items.Add("Paramètres", null, (_, _) => Later(openSettings));
        menu.Items.Add("Commandes", null, (_, _) => Later(openCommands));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => Later(quit));
        icon = new Forms.NotifyIcon { Icon = ownIcon ?? System.Drawing.SystemIcons.Application, Text = "LanraRio", ContextMenuStrip = menu, Visible = true };
        icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) toggle(); };
    }

    /// <summary>Raccourcis globaux : Ctrl+Alt+Espace ouvre ou referme l'île, Ctrl+Alt+K ouvre la palette de commandes.</summary>
    public void UpdateShortcut(bool enabled)
    {
        // Repeated calls with the same value do nothing. shortcutsEnabled becomes true even when a
        // registration fails, so disabling still unregisters both ids.
        if (enabled == shortcutsEnabled) return;
        shortcutsEnabled = enabled;
        if (!enabled) { UnregisterHotKey(handle, ToggleId); UnregisterHotKey(handle, CommandsId); return; }
        // ModNoRepeat stops a held-down shortcut from calling toggle over and over.
        if (!RegisterHotKey(handle, ToggleId, ModControl | ModAlt | ModNoRepeat, VkSpace))
            Trace.TraceWarning("Raccourci Ctrl+Alt+Espace indisponible (erreur {0}) : déjà pris par une autre application ?", Marshal.GetLastWin32Error());
        if (!RegisterHotKey(handle, CommandsId, ModControl | ModAlt | ModNoRepeat, VkK))
            Trace.TraceWarning("Raccourci Ctrl+Alt+K indisponible (erreur {0}) : déjà pris par une autre application ?", Marshal.GetLastWin32Error());
    }

    nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            // For WM_HOTKEY, wParam is the id given to RegisterHotKey, which tells the two
            // shortcuts apart.
            case WmHotKey when wParam == ToggleId: toggle(); handled = true; break;
            case WmHotKey when wParam == CommandsId: openCommands(); handled = true; break;
            // Différé : WPF doit d'abord appliquer le nouveau DPI (WM_DPICHANGED passe par ce crochet avant lui).
            case WmDisplayChange or WmDpiChanged:
            // Only work-area changes, such as the taskbar moving or resizing, matter here. Other
            // system setting changes are ignored.
            case WmSettingChange when wParam == SpiSetWorkArea:
            case WmPowerBroadcast when wParam == PbtResumeAutomatic:
                Later(displayChanged); break;
        }
        return 0;
    }

    void Later(Action action) => window.Dispatcher.BeginInvoke(action);

    public void Dispose()
    {
        UpdateShortcut(false);
        // The window may already have destroyed its source. RemoveHook is skipped in that case.
        if (!source.IsDisposed) source.RemoveHook(Hook);
        icon.Visible = false;
        // The menu is created in the constructor, so it is disposed here along with the icon.
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
        ownIcon?.Dispose();
    }

    [DllImport("user32", SetLastError = true)]
    static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32")]
    static extern bool UnregisterHotKey(nint window, int id);
}
