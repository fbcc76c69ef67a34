/*
 * Builds the settings window as one scrolling stack of controls, each bound to a property of
 * Settings.Current through a getter and setter pair. The builders (Check, Slide, Choice, Text,
 * Order) read the value once when they create the control. On every user change they write the
 * value back and call Save, which persists the settings and re-applies them to the open island.
 * Render clears and rebuilds the whole stack, which is how imported values become visible. City
 * searches use a cancellation source that the Closed handler cancels.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanraRio;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// TabOrder stores integer indices into this array. Every index the order list holds must fall
    /// inside it, or rendering the tab order throws.
    /// </summary>
    private static readonly string[] TabNames = ["Accueil", "Minuteur", "Presse-papiers", "Applications", "Météo", "Google Calendar", "Modes"];
    /// <summary>
    /// WidgetOrder stores these keys. An identifier missing here makes the indexer throw while the
    /// order list is drawn.
    /// </summary>
    private static readonly Dictionary<string, string> WidgetNames = new() { ["Media"] = "Musique", ["Stats"] = "Système", ["Notes"] = "Notes" };
    private readonly WeatherService weather;
    private readonly IGoogleCalendarService calendarService;
    /// <summary>
    /// Cancelled when the window closes, so a city search still in flight stops.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly StackPanel root = new() { Margin = new Thickness(22) };
    /// <summary>
    /// Each access reads Settings.Current again, so no reference to it is kept between events.
    /// </summary>
    private static Settings S => Settings.Current;

    public SettingsWindow(WeatherService? weatherService, IGoogleCalendarService calendarService)
    {
        // A caller may pass null, and the window then creates its own service for searches.
        weather = weatherService ?? new WeatherService();
        this.calendarService = calendarService;
        UiTheme.Apply(this);
        Title = "LanraRio — Paramètres";
        Width = 580; Height = 760; MinWidth = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(5, 5, 8)); Foreground = Brushes.White;
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Closed += (_, _) => closing.Cancel();
        Render();
    }

    private void Render()
    {
        // Clearing first lets Render run again after an import without duplicating every section.
        root.Children.Clear();
        root.Children.Add(new TextBlock { Text = "PARAMÈTRES", FontSize = 20, FontWeight = FontWeights.SemiBold });

        Heading("APPARENCE");
        // Text stores the value only when IsHexColor accepts it. Invalid input leaves the previous
        // colour in place.
        Text("Couleur d’accent (#RRGGBB)", () => S.Accent, v => S.Accent = v, Settings.IsHexColor);
        Text("Couleur de fond (#RRGGBB)", () => S.Background, v => S.Background = v, Settings.IsHexColor);
        Slide("Opacité", .3, 1, .05, "P0", () => S.Opacity, v => S.Opacity = v);
        Slide("Arrondi des coins", 6, 40, 1, "0' px'", () => S.CornerRadius, v => S.CornerRadius = v);
        Slide("Taille du texte", .8, 1.6, .05, "0.00'×'", () => S.TextScale, v => S.TextScale = v);
        Choice("Disposition des widgets", [("Auto", "Automatique"), ("Cards", "Cartes côte à côte"), ("Stack", "Empilés")], () => S.Layout, v => S.Layout = v);

        Heading("TAILLES");
        Slide("Largeur réduite", 120, 320, 1, "0' px'", () => S.CollapsedW, v => S.CollapsedW = v);
        Slide("Hauteur réduite", 24, 60, 1, "0' px'", () => S.CollapsedH, v => S.CollapsedH = v);
        Slide("Largeur ouverte", 360, 900, 1, "0' px'", () => S.ExpandedW, v => S.ExpandedW = v);
        Slide("Hauteur ouverte", 120, 400, 1, "0' px'", () => S.ExpandedH, v => S.ExpandedH = v);
        Slide("Distance du haut de l’écran", 0, 40, 1, "0' px'", () => S.TopOffset, v => S.TopOffset = v);

        Heading("ÉCRAN");
        // The empty value stands for the primary screen. The monitor list is read once per Render,
        // so a screen connected later appears only after a rebuild.
        Choice("Écran", [("", "Écran principal"), .. DesktopPlacement.Monitors().Select(m => (m.Device, m.Name))], () => S.MonitorDevice, v => S.MonitorDevice = v);
        Slide("Position horizontale (0 % = gauche, 100 % = droite)", 0, 1, .01, "P0", () => S.HorizontalPosition, v => S.HorizontalPosition = v);

        Heading("COMPORTEMENT");
        Check("Ouvrir au survol", () => S.ExpandOnHover, v => S.ExpandOnHover = v);
        Check("Toujours au premier plan", () => S.AlwaysOnTop, v => S.AlwaysOnTop = v);
        Check("Masquer pendant les applications en plein écran", () => S.HideInFullscreen, v => S.HideInFullscreen = v);
        Check("Réduire les animations", () => S.ReduceMotion, v => S.ReduceMotion = v);
        Slide("Vitesse des animations", .05, .5, .01, "0.00", () => S.Speed, v => S.Speed = v);
        Check("Raccourcis globaux : Ctrl+Alt+Espace ouvre/ferme l’island, Ctrl+Alt+K ouvre les commandes", () => S.GlobalShortcut, v => S.GlobalShortcut = v);
        // Startup has its own builder because the registration can fail and must then be undone
        // before anything is saved.
        Startup();

        Heading("HORLOGE");
        Check("Afficher l’horloge", () => S.ShowClock, v => S.ShowClock = v);
        Check("Format 24 heures", () => S.Use24h, v => S.Use24h = v);
        Check("Afficher les secondes", () => S.ShowSeconds, v => S.ShowSeconds = v);
        Check("Afficher la date", () => S.ShowDate, v => S.ShowDate = v);

        Heading("WIDGETS");
        Check("Musique", () => S.ShowMedia, v => S.ShowMedia = v);
        Check("Système (processeur, mémoire)", () => S.ShowStats, v => S.ShowStats = v);
        Check("Notes", () => S.ShowNotes, v => S.ShowNotes = v);
        Check("Batterie", () => S.ShowBattery, v => S.ShowBattery = v);
        // Widget order items are string keys, labelled through WidgetNames.
        Order("Ordre des widgets", () => S.WidgetOrder, id => WidgetNames[id]);

        Heading("ONGLETS");
        Check("Minuteur", () => S.ShowTimerTab, v => S.ShowTimerTab = v);
        Check("Presse-papiers (historique et onglet)", () => S.ClipEnabled, v => S.ClipEnabled = v);
        Check("Applications", () => S.ShowAppsTab, v => S.ShowAppsTab = v);
        Check("Météo", () => S.ShowWeather, v => S.ShowWeather = v);
        Check("Google Calendar", () => S.ShowCalendarTab, v => S.ShowCalendarTab = v);
        // Tab order items are indices, labelled through TabNames.
        Order("Ordre des onglets", () => S.TabOrder, index => TabNames[index]);

        Heading("TEXTE COMPACT");
        Choice("Contenu de l’island réduite", [("Auto", "Automatique"), ("Weather", "Météo"), ("Media", "Musique"), ("Timer", "Minuteur"), ("None", "Aucun")], () => S.CompactMode, v => S.CompactMode = v);

        Heading("NOTIFICATIONS");
        Check("Afficher les notifications", () => S.NotifyEnabled, v => S.NotifyEnabled = v);
        Slide("Durée d’affichage", 1, 6, .5, "0.0' s'", () => S.NotifySeconds, v => S.NotifySeconds = v);

        Heading("PRESSE-PAPIERS");
        // The slider produces doubles, so the count is rounded before it is stored as an int.
        Slide("Éléments conservés", 5, 50, 1, "0", () => S.ClipMax, v => S.ClipMax = (int)Math.Round(v));

        Heading("MODE D’ACTIVITÉ");
        Choice("Mode", [(Settings.ActivityModes.Auto, "Automatique"), (Settings.ActivityModes.Normal, "Normal"), (Settings.ActivityModes.Gaming, "Gaming"), (Settings.ActivityModes.Developer, "Developer")], () => S.ActivityMode, v => S.ActivityMode = v);
        Check("Overlay de jeu", () => S.GamingOverlayEnabled, v => S.GamingOverlayEnabled = v);
        Check("Détection automatique de RTSS (RivaTuner Statistics Server)", () => S.RtssAutoDetection, v => S.RtssAutoDetection = v);
        Text("Processus de jeu (séparés par ;)", () => S.GamingProcesses, v => S.GamingProcesses = v);
        Text("Processus de développement (séparés par ;)", () => S.DeveloperProcesses, v => S.DeveloperProcesses = v);
        Add(new Button { Content = "Profils par application…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) }, () => new ApplicationProfilesWindow { Owner = this }.Show());

        Heading("RACCOURCIS D’APPLICATIONS");
        Apps();
        Heading("MÉTÉO");
        Weather();

        Heading("GOOGLE CALENDAR");
        root.Children.Add(new GoogleCalendarView(calendarService, false));
        Check("Rappel 10 minutes avant", () => S.CalendarReminders, v => S.CalendarReminders = v);
        Check("Prochain rendez-vous dans le texte compact", () => S.CalendarCompact, v => S.CalendarCompact = v);

        Heading("PROFIL VISUEL");
        Add(new Button { Content = "Exporter le profil visuel", HorizontalAlignment = HorizontalAlignment.Left }, ExportProfile);
        Add(new Button { Content = "Importer un profil visuel", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) }, ImportProfile);
    }

    /// <summary>
    /// Writes the settings, then re-applies them to the island window if one exists. Only file and
    /// access errors are caught and shown. Any other exception from Save or Apply propagates to the
    /// event handler that called it.
    /// </summary>
    private static void Save()
    {
        // Apply runs only after the write succeeded. The null-conditional skips it when no island
        // window exists.
        try { S.Save(); IslandWindow.Instance?.Apply(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show("Impossible d’enregistrer les paramètres : " + ex.Message, "LanraRio"); }
    }

    private void Heading(string text) => root.Children.Add(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(150, 156, 172)), Margin = new Thickness(0, 22, 0, 4) });
    private void Caption(string text) => root.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 3) });
    private void Add(Button button, Action click) { button.Click += (_, _) => click(); root.Children.Add(button); }

    private void Check(string label, Func<bool> get, Action<bool> set)
    {
        // The label is a wrapping TextBlock, so long captions such as the shortcut text wrap
        // instead of widening the window.
        var box = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = get(), Margin = new Thickness(0, 4, 0, 4) };
        // Click is raised by user clicks, not by setting IsChecked, so the initial value above
        // causes no save.
        box.Click += (_, _) => { set(box.IsChecked == true); Save(); };
        root.Children.Add(box);
    }

    private void Slide(string label, double min, double max, double step, string format, Func<double> get, Action<double> set)
    {
        var caption = new TextBlock { Margin = new Thickness(0, 8, 0, 2) };
        // Snapping keeps every user value on Minimum plus a multiple of step. For opacity that
        // gives 0.3, 0.35, 0.4 and so on up to 1.
        var slider = new Slider { Maximum = max, Minimum = min, Value = get(), TickFrequency = step, IsSnapToTickEnabled = true };
        // The format decides the caption. In "0' px'" the quoted part is literal, so 42 shows as
        // "42 px". "P0" shows 0.85 as a whole percentage, 85.
        void Show() => caption.Text = label + " : " + slider.Value.ToString(format);
        Show();
        // The handler is attached after Value is set, so the initial value never calls set or
        // Save, even if the slider coerced it into range. Each snapped step while dragging saves
        // the settings.
        slider.ValueChanged += (_, _) => { set(slider.Value); Show(); Save(); };
        root.Children.Add(caption); root.Children.Add(slider);
    }

    private void Choice(string label, (string Value, string Text)[] items, Func<string> get, Action<string> set)
    {
        Caption(label);
        // SelectedIndex is -1 when the stored value matches no item, so the box shows nothing
        // until the user picks one.
        var combo = new ComboBox { ItemsSource = items.Select(item => item.Text).ToArray(), SelectedIndex = Array.FindIndex(items, item => item.Value == get()) };
        // The check skips events that leave nothing selected, so no value is stored for them.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { set(items[combo.SelectedIndex].Value); Save(); } };
        root.Children.Add(combo);
    }

    private void Text(string label, Func<string> get, Action<string> set, Func<string, bool>? valid = null)
    {
        Caption(label);
        var box = new TextBox { Text = get(), TextWrapping = TextWrapping.Wrap };
        box.TextChanged += (_, _) =>
        {
            // Invalid text only turns the border salmon. The last valid value stays stored and
            // nothing is saved. Without a validator, valid?.Invoke yields null rather than false,
            // so every edit is accepted.
            if (valid?.Invoke(box.Text) == false) { box.BorderBrush = Brushes.Salmon; return; }
            // Clearing the local value brings back the border brush from the theme style.
            box.ClearValue(BorderBrushProperty); set(box.Text); Save();
        };
        root.Children.Add(box);
    }

    /// <summary>
    /// Docking to the right puts the first-added button furthest right, so the buttons are added in
    /// reverse order to show in tuple order. The text block, added last, fills the remaining width
    /// and ends in an ellipsis when it is too long.
    /// </summary>
    private static DockPanel Row(string text, params (string Content, string Tip, bool Enabled, Action Click)[] buttons)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        foreach (var (content, tip, enabled, click) in Enumerable.Reverse(buttons))
        {
            var button = new Button { Content = content, ToolTip = tip, IsEnabled = enabled, MinWidth = 32, Margin = new Thickness(6, 0, 0, 0) };
            button.Click += (_, _) => click();
            DockPanel.SetDock(button, Dock.Right); row.Children.Add(button);
        }
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return row;
    }

    // Every Save() normalizes the order lists into new lists: read the current one at each move.
    private void Order<T>(string label, Func<List<T>> list, Func<T, string> name)
    {
        Caption(label);
        var rows = new StackPanel();
        // Fill rebuilds every row after each move, because labels and the enabled state of the
        // arrows depend on position.
        void Fill()
        {
            rows.Children.Clear();
            var items = list();
            for (var i = 0; i < items.Count; i++)
            {
                // Copies the loop variable so each row's closures keep their own position.
                var index = i;
                // Swaps the item with its neighbour in a freshly read list. For example, index 2
                // with offset -1 swaps entries 2 and 1. The up arrow is disabled on the first row
                // and the down arrow on the last, so index + offset stays in range.
                void Move(int offset) { var current = list(); (current[index], current[index + offset]) = (current[index + offset], current[index]); Save(); Fill(); }
                rows.Children.Add(Row(name(items[index]), ("▲", "Monter", index > 0, () => Move(-1)), ("▼", "Descendre", index < items.Count - 1, () => Move(1))));
            }
        }
        Fill();
        root.Children.Add(rows);
    }

    /// <summary>
    /// Applies the startup registration immediately, before saving anything.
    /// </summary>
    private void Startup()
    {
        var box = new CheckBox { Content = "Démarrer avec Windows", IsChecked = S.StartWithWindows, Margin = new Thickness(0, 4, 0, 4) };
        box.Click += (_, _) =>
        {
            S.StartWithWindows = box.IsChecked == true;
            try { S.UpdateStartupRegistration(); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // On failure the flag and checkbox go back to their previous state. For example, a
                // failed enable returns both to false, and the method returns before Save.
                S.StartWithWindows = !S.StartWithWindows; box.IsChecked = S.StartWithWindows;
                MessageBox.Show("Impossible de modifier le démarrage avec Windows : " + ex.Message, "LanraRio");
                return;
            }
            // Saving happens only after the registration call succeeded.
            Save();
        };
        root.Children.Add(box);
    }

    private void Apps()
    {
        var rows = new StackPanel();
        void Fill()
        {
            rows.Children.Clear();
            if (S.Apps.Count == 0) rows.Children.Add(new TextBlock { Text = "Aucune application.", Opacity = .7 });
            // Each row's button removes that exact item instance, saves, and rebuilds the list.
            foreach (var app in S.Apps.ToArray())
                rows.Children.Add(Row(app.Name, ("Supprimer", app.Path, true, () => { S.Apps.Remove(app); Save(); Fill(); })));
        }
        Fill();
        root.Children.Add(rows);
        Add(new Button { Content = "Ajouter une application", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) }, () =>
        {
            // With DereferenceLinks off, choosing a .lnk keeps the shortcut's own path instead of
            // its target.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Applications et raccourcis (*.exe;*.lnk)|*.exe;*.lnk", DereferenceLinks = false };
            if (dialog.ShowDialog(this) != true) return;
            // The displayed name is the file name without its extension, so "Editor.lnk" is listed
            // as "Editor".
            S.Apps.Add(new AppItem { Name = Path.GetFileNameWithoutExtension(dialog.FileName), Path = dialog.FileName });
            Save(); Fill();
        });
    }

    private void Weather()
    {
        var current = new TextBlock { Text = "Ville actuelle : " + (S.WeatherCity?.Name ?? "aucune"), Margin = new Thickness(0, 0, 0, 6) };
        var city = new TextBox { ToolTip = "Nom de la ville" };
        var search = new Button { Content = "Rechercher", Margin = new Thickness(8, 0, 0, 0) };
        var bar = new DockPanel(); DockPanel.SetDock(search, Dock.Right); bar.Children.Add(search); bar.Children.Add(city);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        var results = new ListBox { DisplayMemberPath = nameof(WeatherLocation.Name), MaxHeight = 160 };
        // Choosing a result stores it as the weather city and saves at once. Events with no
        // selected location, such as when a new result list replaces the old one, are ignored.
        results.SelectionChanged += (_, _) =>
        {
            if (results.SelectedItem is not WeatherLocation location) return;
            S.WeatherCity = location; current.Text = "Ville actuelle : " + location.Name; Save();
        };
        // The button stays disabled during the request so two searches never overlap. The finally
        // block turns it back on in every case.
        search.Click += async (_, _) =>
        {
            var name = city.Text.Trim();
            if (name.Length == 0) { status.Text = "Saisissez un nom de ville."; return; }
            search.IsEnabled = false; status.Text = "Recherche…";
            try
            {
                // Closing the window cancels this request, and the cancellation is then handled by
                // the catch below as an OperationCanceledException.
                var found = await weather.SearchAsync(name, closing.Token);
                results.ItemsSource = found;
                status.Text = found.Count == 0 ? "Aucune ville trouvée." : "Choisissez votre ville dans la liste.";
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                Trace.TraceWarning("Recherche de ville impossible : " + ex.Message);
                status.Text = "Recherche impossible. Vérifiez votre connexion puis réessayez.";
            }
            finally { search.IsEnabled = true; }
        };
        // The controls are added after everything is wired, in this order: current city, search
        // bar, status, results.
        foreach (var element in new UIElement[] { current, bar, status, results }) root.Children.Add(element);
    }

    private void ExportProfile()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Profil visuel (*.json)|*.json", FileName = "LanraRio-profil.json" };
        if (dialog.ShowDialog(this) != true) return;
        // File errors are reported in a message box rather than thrown.
        try { AppearanceProfile.From(S).Write(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show("Impossible d’exporter le profil visuel : " + ex.Message, "LanraRio"); }
    }

    private void ImportProfile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Profil visuel (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        // A file that Read or Apply rejects is reported, and the method returns before anything is
        // saved.
        try { AppearanceProfile.Read(dialog.FileName).Apply(S); }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Profil visuel refusé : " + ex.Message, "LanraRio");
            return;
        }
        // The controls only read their values when created, so Render rebuilds them all to show
        // the imported values.
        Save(); Render();
    }
}
