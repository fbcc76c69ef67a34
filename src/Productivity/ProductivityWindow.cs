/*
 * Window over the shared ProductivityWorkspace with three sections: tasks with optional due times,
 * favourite project folders with Git, build, test and launch actions, and Pomodoro durations with
 * session history. Each action calls a workspace method through Try, which shows expected failures
 * in a message box instead of throwing. Render then rebuilds the three lists from the workspace.
 * Project commands go through Run, which allows one at a time, and both the cancel button and
 * closing the window cancel the one in progress. If the workspace cannot load, the constructor
 * shows the error and returns before building any section.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

public sealed class ProductivityWindow : Window
{
    /// <summary>
    /// Starts a countdown of the given length elsewhere and reports whether it started. A session
    /// is recorded only when it returns true.
    /// </summary>
    private readonly Func<int, bool> startFocus;
    /// <summary>
    /// Marked null! because the constructor can return early after a load error. In that case no
    /// handler that reads the field is ever attached.
    /// </summary>
    private readonly ProductivityWorkspace workspace = null!;
    private readonly StackPanel taskRows = new(), projectRows = new(), historyRows = new();
    private readonly TextBlock outcome = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4) };
    private readonly TextBox output = new()
    {
        IsReadOnly = true, FontFamily = new FontFamily("Consolas"), Height = 220, TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly Button cancel = new() { Content = "Annuler", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox focusMinutes = new() { Width = 60, Margin = new Thickness(0, 0, 16, 0) }, breakMinutes = new() { Width = 60, Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Set while a command runs. Run uses it as the busy flag.
    /// </summary>
    private CancellationTokenSource? running;

    public ProductivityWindow(Func<int, bool> startFocus)
    {
        this.startFocus = startFocus;
        UiTheme.Apply(this);
        Title = "LanraRio — Espace productivité et projets";
        Width = 640; Height = 780; MinWidth = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(5, 5, 8)); Foreground = Brushes.White;
        var root = new StackPanel { Margin = new Thickness(22) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(new TextBlock { Text = "ESPACE PRODUCTIVITÉ", FontSize = 20, FontWeight = FontWeights.SemiBold });
        // Loading the shared workspace can fail for the three exception types below, and the error
        // is then shown inside the window.
        try { workspace = ProductivityWorkspace.Shared; }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Espace productivité indisponible ({0}).", ex.GetType().Name);
            root.Children.Add(new TextBlock { Text = ex.Message, Foreground = Brushes.Salmon, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 6) });
            root.Children.Add(Note("Fichier : " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraRio", "productivity.json")));
            return;
        }

        Heading(root, "Tâches");
        var title = new TextBox { ToolTip = "Titre de la tâche" };
        var date = new DatePicker { Width = 150, ToolTip = "Date d’échéance facultative" };
        var time = new TextBox { Width = 70, Margin = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Heure d’échéance facultative (HH:mm)" };
        var add = Small("Ajouter la tâche", () =>
        {
            // TryDue checks the date and time first, so invalid input stops before any task is
            // added. The fields are cleared only when the task was added.
            if (TryDue(date.SelectedDate, time.Text, out var due) && Try(() => workspace.AddTask(title.Text, due))) { title.Clear(); date.SelectedDate = null; time.Clear(); Render(); }
        });
        root.Children.Add(Note("Titre")); root.Children.Add(title);
        root.Children.Add(Note("Échéance facultative : date et heure (HH:mm)")); root.Children.Add(Row(date, time, add));
        root.Children.Add(taskRows);

        Heading(root, "Projets favoris");
        root.Children.Add(Row(
            Small("Ajouter un dossier…", AddProject),
            Small("Changer d’IDE…", () => Choose("votre IDE", workspace.ConfigureIde)),
            Small("Changer de terminal…", () => Choose("votre terminal", workspace.ConfigureTerminal))));
        root.Children.Add(projectRows);
        cancel.Click += (_, _) => running?.Cancel();
        root.Children.Add(outcome); root.Children.Add(output); root.Children.Add(cancel);

        Heading(root, "Pomodoro");
        // Durations are shown in the current culture, and int.TryParse in SaveDurations reads them
        // back in that same culture.
        focusMinutes.Text = workspace.FocusMinutes.ToString(CultureInfo.CurrentCulture);
        breakMinutes.Text = workspace.BreakMinutes.ToString(CultureInfo.CurrentCulture);
        root.Children.Add(Row(Note("Concentration (min)"), focusMinutes, Note("Pause (min)"), breakMinutes, Small("Enregistrer les durées", () => SaveDurations())));
        root.Children.Add(Row(Small("Démarrer une concentration", () => Start(false)), Small("Démarrer une pause", () => Start(true))));
        root.Children.Add(new TextBlock { Text = "Historique", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
        root.Children.Add(historyRows);
        root.Children.Add(Small("Effacer l’historique", () =>
        {
            // The history is cleared only after the user confirms.
            if (MessageBox.Show("Effacer tout l’historique des sessions ?", "LanraRio", MessageBoxButton.YesNo) == MessageBoxResult.Yes && Try(workspace.ClearHistory)) Render();
        }));
        // Closing cancels a running command. Run's finally block then resets the busy state.
        Closed += (_, _) => running?.Cancel();
        Render();
    }

    private void Render()
    {
        taskRows.Children.Clear(); projectRows.Children.Clear(); historyRows.Children.Clear();
        foreach (var task in workspace.Tasks)
        {
            // The due time is shown in local time with day-first formatting.
            var text = task.Title + (task.DueAt is { } due ? "\nÉchéance : " + due.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) : "");
            var done = new CheckBox { IsChecked = task.Completed, VerticalAlignment = VerticalAlignment.Center, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } };
            // Render runs even when the change fails, so the checkbox returns to the stored state.
            done.Click += (_, _) => { Try(() => workspace.SetTaskCompleted(task.Id, done.IsChecked == true)); Render(); };
            var remove = Small("Supprimer", () => { Try(() => workspace.DeleteTask(task.Id)); Render(); });
            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(remove, Dock.Right); line.Children.Add(remove); line.Children.Add(done);
            taskRows.Children.Add(line);
        }
        if (taskRows.Children.Count == 0) taskRows.Children.Add(Note("Aucune tâche."));

        projectRows.Children.Add(Note($"IDE : {workspace.IdeExecutable ?? "non choisi"} · Terminal : {workspace.TerminalExecutable ?? "non choisi"}"));
        foreach (var project in workspace.Projects)
        {
            // Kept in a local so every button closure in this row uses this project's folder.
            var folder = project.Folder;
            projectRows.Children.Add(new TextBlock { Text = project.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
            projectRows.Children.Add(Note(folder));
            projectRows.Children.Add(Row(
                Small("Statut Git", () => Run("Statut Git", token => workspace.GetGitStatusAsync(folder, token))),
                Small("Compiler", () => Run("Compilation", token => workspace.RunBuildAsync(folder, WorkspaceBuildCommand.Build, token))),
                Small("Tester", () => Run("Tests", token => workspace.RunBuildAsync(folder, WorkspaceBuildCommand.Test, token))),
                Small("Ouvrir dans l’IDE", () => { if (workspace.IdeExecutable is not null || Choose("votre IDE", workspace.ConfigureIde)) Try(() => workspace.OpenIde(folder)); }),
                Small("Ouvrir un terminal", () => { if (workspace.TerminalExecutable is not null || Choose("votre terminal", workspace.ConfigureTerminal)) Try(() => workspace.OpenTerminal(folder)); }),
                Small("Retirer", () => { Try(() => workspace.DeleteProject(project.Id)); Render(); })));
        }

        // Sessions are listed in the reverse of their stored order.
        foreach (var entry in workspace.History.Reverse())
            historyRows.Children.Add(Note($"{entry.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)} · {entry.Minutes} min · {(entry.IsBreak ? "Pause" : "Concentration")}{(entry.Completed ? " · terminée" : "")}"));
        if (historyRows.Children.Count == 0) historyRows.Children.Add(Note("Aucune session enregistrée."));
    }

    /// <summary>
    /// With no date and no time it succeeds with a null due date. A time without a date is refused.
    /// "H:mm" accepts one- or two-digit hours, so "9:05" on a chosen day gives that day at 09:05.
    /// </summary>
    private static bool TryDue(DateTime? day, string text, out DateTimeOffset? due)
    {
        due = null; text = text.Trim();
        if (day is null)
        {
            if (text.Length == 0) return true;
            MessageBox.Show("Choisissez une date pour l’heure d’échéance.", "LanraRio"); return false;
        }
        // The TimeOfDay of MinValue is zero, so a date without a time gives midnight.
        var at = DateTime.MinValue;
        if (text.Length > 0 && !DateTime.TryParseExact(text, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
        {
            MessageBox.Show("Heure invalide : saisissez-la au format HH:mm, par exemple 14:30.", "LanraRio"); return false;
        }
        // A date value with unspecified kind is treated as local time, so the offset is the local
        // one.
        due = new DateTimeOffset(day.Value.Date + at.TimeOfDay);
        return true;
    }

    private void AddProject()
    {
        var dialog = new OpenFolderDialog { Title = "Choisir le dossier du projet" };
        if (dialog.ShowDialog(this) == true && Try(() => workspace.AddProject(dialog.FolderName))) Render();
    }

    private bool Choose(string what, Action<string> configure)
    {
        var dialog = new OpenFileDialog { Title = "Choisir " + what, Filter = "Programmes (*.exe)|*.exe" };
        if (dialog.ShowDialog(this) != true || !Try(() => configure(dialog.FileName))) return false;
        Render(); return true;
    }

    /// <summary>
    /// An async void handler: control returns to the caller at the first await. Exceptions outside
    /// the catch filter are not caught here.
    /// </summary>
    private async void Run(string label, Func<CancellationToken, Task<WorkspaceProcessResult>> operation)
    {
        if (running is not null) { MessageBox.Show("Une opération est déjà en cours : annulez-la ou attendez sa fin.", "LanraRio"); return; }
        // The source is disposed when the method ends, after the finally block has already cleared
        // running.
        using var cancellation = running = new CancellationTokenSource();
        cancel.IsEnabled = true; output.Clear(); outcome.Text = label + " en cours…";
        try
        {
            var result = await operation(cancellation.Token);
            output.Text = result.Output; output.ScrollToEnd();
            // Outcomes are checked in order: cancelled, then timed out, then exit code. Exit code
            // 1, for example, gives "échec (code de sortie 1)".
            var ending = result.Cancelled ? "annulé" : result.TimedOut ? "délai dépassé" : result.ExitCode is int code ? (code == 0 ? "réussi" : "échec") + $" (code de sortie {code})" : "fin inconnue";
            outcome.Text = $"{label} : {ending}{(result.OutputTruncated ? " · sortie tronquée" : "")}";
        }
        catch (Exception ex) when (ex is TimeoutException or AggregateException || Refused(ex))
        {
            outcome.Text = label + " : échec.";
            Show(ex);
        }
        finally { running = null; cancel.IsEnabled = false; }
    }

    private bool SaveDurations()
    {
        // Both fields must parse as integers. No range is checked here; ConfigurePomodoro decides,
        // and a refusal is shown through Try.
        if (int.TryParse(focusMinutes.Text.Trim(), out var focus) && int.TryParse(breakMinutes.Text.Trim(), out var pause)) return Try(() => workspace.ConfigurePomodoro(focus, pause));
        MessageBox.Show("Saisissez les durées en minutes entières, de 1 à 180.", "LanraRio"); return false;
    }

    private void Start(bool isBreak)
    {
        // Saves what is on screen first, so the session uses the durations typed in the fields.
        if (!SaveDurations()) return;
        int minutes = isBreak ? workspace.BreakMinutes : workspace.FocusMinutes;
        var started = DateTimeOffset.Now;
        // The session is recorded as not completed only after the countdown has started, with the
        // start time taken just before the callback.
        if (startFocus(minutes)) { Try(() => workspace.RecordPomodoro(started, minutes, isBreak, completed: false)); Render(); }
    }

    /// <summary>
    /// The exception types treated as expected refusals. Any other exception passes through Try.
    /// </summary>
    private static bool Refused(Exception ex) =>
        ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException or Win32Exception;

    private static void Show(Exception ex)
    {
        Trace.TraceWarning("Espace productivité : {0}.", ex.GetType().Name);
        MessageBox.Show(ex.Message, "LanraRio");
    }

    /// <summary>
    /// Returns false after showing the message, which lets callers skip clearing inputs or
    /// redrawing.
    /// </summary>
    private static bool Try(Action action)
    {
        try { action(); return true; }
        catch (Exception ex) when (Refused(ex)) { Show(ex); return false; }
    }

    private static void Heading(Panel parent, string text) =>
        parent.Children.Add(new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 22, 0, 8) });

    private static TextBlock Note(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2) };

    private static Button Small(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 4, 8, 4) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A WrapPanel lets rows of buttons move onto a new line when the window is narrow.
    /// </summary>
    private static WrapPanel Row(params UIElement[] items)
    {
        var row = new WrapPanel();
        foreach (var item in items) row.Children.Add(item);
        return row;
    }
}
