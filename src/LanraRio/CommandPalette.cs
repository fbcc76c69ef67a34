using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanraRio;

/// <summary>
/// Keywords are only used for matching and are never displayed.
/// </summary>
public sealed record IslandCommand(string Title, string Keywords, Action Execute);

public sealed class CommandPalette : Window
{
    private readonly IReadOnlyList<IslandCommand> commands;
    private readonly TextBox query = new() { Margin = new Thickness(0, 12, 0, 12), FontSize = 16 };
    private readonly ListBox results = new()
    {
        DisplayMemberPath = nameof(IslandCommand.Title), MinHeight = 180,
        Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(9, 9, 12)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(43, 43, 50)), Padding = new Thickness(6)
    };

    public CommandPalette(IReadOnlyList<IslandCommand> commands)
    {
        this.commands = commands;
        UiTheme.Apply(this);
        Title = "LanraRio — Commandes"; Width = 580; Height = 440; MinWidth = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = new SolidColorBrush(Color.FromRgb(5, 5, 8)); Foreground = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "COMMANDES RAPIDES", FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(query);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header); root.Children.Add(results); Content = root;
        AutomationProperties.SetName(query, "Rechercher une commande");
        query.TextChanged += (_, _) => Refresh(); results.MouseDoubleClick += (_, _) => RunSelected();
        PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            if (e.Key == Key.Enter) { RunSelected(); e.Handled = true; }
            if (e.Key is Key.Up or Key.Down)
            {
                // Clamped, so Up at the first item and Down at the last one leave the selection
                // unchanged.
                results.SelectedIndex = Math.Clamp(results.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, Math.Max(0, results.Items.Count - 1));
                if (results.SelectedItem is not null) results.ScrollIntoView(results.SelectedItem); e.Handled = true;
            }
        };
        // Populated before the window is shown, so the full list appears with the first command
        // selected.
        Loaded += (_, _) => query.Focus(); Refresh();
    }

    /// <summary>
    /// Every space-separated word must appear in the title or keywords, in any order, ignoring
    /// case. An empty or blank query matches every command.
    /// </summary>
    public static IEnumerable<IslandCommand> Filter(IEnumerable<IslandCommand> commands, string query)
        => commands.Where(command => query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
            (command.Title + " " + command.Keywords).Contains(word, StringComparison.CurrentCultureIgnoreCase)));

    /// <summary>
    /// The first result is preselected, so Enter runs it right away.
    /// </summary>
    private void Refresh() { results.ItemsSource = Filter(commands, query.Text).ToArray(); results.SelectedIndex = results.Items.Count > 0 ? 0 : -1; }

    private void RunSelected()
    {
        // The palette closes before the command runs, so it is gone even if the command fails.
        if (results.SelectedItem is not IslandCommand command) return; Close();
        // Only these exception types are reported to the user; any other exception propagates.
        try { command.Execute(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Commande LanraRio impossible ({0}).", ex.GetType().Name);
            MessageBox.Show("Impossible d’exécuter cette commande. Vérifiez la ressource et ses autorisations.", "LanraRio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
