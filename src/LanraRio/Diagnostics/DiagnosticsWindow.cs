/*
 * Builds a diagnostics window in code: a title, a wrapping status text and three buttons stacked
 * in a scrolling panel. The status text is filled by the local Refresh function, which runs once
 * during construction and again on each click of the first button. Each run queries the calendar
 * service, the foreground activity, the RTSS FPS reader and the monitor list. The two other
 * buttons open the local logs or a browser page through SafeOpen, so a failed launch shows a
 * message box instead of throwing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Fenêtre de diagnostic des intégrations.
/// Aucune donnée personnelle, note, URL privée, session ou agenda n’y est écrite.
/// </summary>
public sealed class DiagnosticsWindow : Window
{
    public DiagnosticsWindow(IGoogleCalendarService calendar)
    {
        UiTheme.Apply(this);
        Title = "LanraRio — Diagnostic";
        Width = 560; Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 5, 8));
        Foreground = System.Windows.Media.Brushes.White;

        var panel = new StackPanel { Margin=new Thickness(22) };
        panel.Children.Add(new TextBlock { Text="ÉTAT DES INTÉGRATIONS", FontSize=20, FontWeight=FontWeights.SemiBold });
        var status = new TextBlock { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,16,0,16) };
        panel.Children.Add(status);
        var refresh = new Button { Content="Vérifier à nouveau", Margin=new Thickness(0,0,0,8) }; refresh.Click += (_,_) => Refresh();
        panel.Children.Add(refresh);
        var logs = new Button { Content="Ouvrir les journaux locaux", Margin=new Thickness(0,0,0,8) }; logs.Click += (_,_) => SafeOpen(AppInfo.OpenLogs); panel.Children.Add(logs);
        var releases = new Button { Content="Versions sur GitHub (navigateur)" }; releases.Click += (_,_) => SafeOpen(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://releases.example/LanraRio-App/releases") { UseShellExecute=true })); panel.Children.Add(releases);
        Content = new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        // Refresh is a local function that captures status and calendar, so this first fill has to
        // come after status is created and added to the panel.
        Refresh();

        void Refresh()
        {
            var foreground = new WindowsActivitySource().Read();
            // Only the Status text of the reading is displayed, and it describes whichever process
            // is in the foreground at the moment Refresh runs.
            var fps = new RtssFpsSource().Read(foreground.ProcessId, foreground.ProcessName);
            status.Text =
                $"LanraRio {AppInfo.Version} · {(Environment.Is64BitProcess ? "64 bits" : "32 bits")}\n\n" +
                $"Google OAuth : {(calendar.IsConfigured ? "configuré" : calendar.ConfigurationError ?? "non configuré")}\n" +
                $"Comptes Google connectés : {calendar.Accounts.Count}\n\n" +
                $"RTSS : {fps.Status}\n\n" +
                $"Écrans disponibles : {DesktopPlacement.Monitors().Count}\n\n" +
                "Les journaux ne contiennent pas vos notes, votre agenda ni vos jetons.\n" +
                "Les mises à jour automatiques signées ne sont pas configurées : installation manuelle uniquement.";
        }
    }

    /// <summary>
    /// Only IO, access and Win32 launch errors are turned into a message box; any other exception
    /// from the action still propagates to the click handler.
    /// </summary>
    private static void SafeOpen(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { MessageBox.Show("Impossible d’ouvrir cette ressource : " + ex.Message, "LanraRio"); }
    }
}
