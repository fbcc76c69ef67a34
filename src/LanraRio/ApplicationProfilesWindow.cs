/*
 * Shows an editable list of per-process profiles kept in Settings.Current.ApplicationProfiles,
 * where each profile pairs a process name with a mode and a monitor device. Adding, changing or
 * removing a profile edits that shared list in place, then calls Save, which writes the settings
 * and asks the island window to reapply them. After an add or a removal, Render discards every row
 * and rebuilds the rows from the list.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanraRio;

public sealed class ApplicationProfilesWindow : Window
{
    private readonly StackPanel rows = new();

    public ApplicationProfilesWindow()
    {
        UiTheme.Apply(this);
        Title = "LanraRio — Profils par application";
        Width = 560; Height = 650; MinWidth = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(5, 5, 8)); Foreground = Brushes.White;
        var root = new StackPanel { Margin = new Thickness(22) };
        root.Children.Add(new TextBlock { Text = "PROFILS PAR APPLICATION", FontSize = 20, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock
        {
            Text = "Nom exact du processus. Le mode manuel global reste prioritaire." + "\nL’écran du profil est temporaire : votre préférence générale est conservée.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 14)
        });
        var process = new TextBox { ToolTip = "Nom du processus, par exemple cs2.exe" };
        var add = new Button { Content = "Ajouter un profil", Margin = new Thickness(0, 8, 0, 16) };
        // The name is normalized before the empty and duplicate checks, so the duplicate lookup
        // compares normalized forms. The text box is cleared only when a profile is actually
        // added.
        add.Click += (_, _) => { var name = ActivityModeController.NormalizeProcess(process.Text); if (name.Length == 0) MessageBox.Show("Saisissez un nom de processus.", "LanraRio"); else if (ApplicationProfileResolver.Find(Settings.Current, name) is not null) MessageBox.Show("Un profil existe déjà pour ce processus.", "LanraRio"); else { Settings.Current.ApplicationProfiles.Add(new ApplicationProfile { ProcessName = name }); process.Clear(); Save(); Render(); } };
        root.Children.Add(process); root.Children.Add(add); root.Children.Add(rows);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Render();
    }
    /// <summary>
    /// Only I/O and access errors are caught and shown; any other exception propagates to the
    /// caller. When no island window instance exists, the settings are still saved.
    /// </summary>
    private static void Save() { try { Settings.Current.Save(); IslandWindow.Instance?.Apply(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show("Impossible d’enregistrer les profils : " + ex.Message, "LanraRio"); } }
    private void Render()
    {
        rows.Children.Clear();
        foreach (var profile in Settings.Current.ApplicationProfiles.ToArray())
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(new TextBlock { Text = profile.ProcessName, FontWeight = FontWeights.SemiBold });
            // The selection is set before the handler is attached, so building a row never
            // triggers a save. A stored mode outside these four strings leaves the box empty.
            var modes = new ComboBox { ItemsSource = new[] { "Auto", "Normal", "Gaming", "Developer" }, SelectedItem = profile.Mode, Margin = new Thickness(0, 6, 0, 6) };
            modes.SelectionChanged += (_, _) => { if (modes.SelectedItem is string mode) { profile.Mode = mode; Save(); } };
            panel.Children.Add(modes);
            // The first entry has an empty device and zero bounds and stands for the general
            // screen, so choosing it stores an empty MonitorDevice.
            var monitors = new[] { new DisplayMonitor("", "Écran général", 0, 0, 0, 0) }.Concat(DesktopPlacement.Monitors()).ToArray();
            // If the stored device is no longer listed, the row shows the general entry, but the
            // stored value stays unchanged until the user picks one.
            var monitor = new ComboBox { ItemsSource = monitors, SelectedItem = monitors.FirstOrDefault(item => item.Device == profile.MonitorDevice) ?? monitors[0] };
            monitor.SelectionChanged += (_, _) => { if (monitor.SelectedItem is DisplayMonitor selected) { profile.MonitorDevice = selected.Device; Save(); } };
            panel.Children.Add(monitor);
            var remove = new Button { Content = "Supprimer", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            // The profile captured by this row is removed by reference.
            remove.Click += (_, _) => { Settings.Current.ApplicationProfiles.Remove(profile); Save(); Render(); };
            panel.Children.Add(remove); rows.Children.Add(panel);
        }
    }
}
