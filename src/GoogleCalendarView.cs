/*
 * A WPF control that lists the connected Google accounts from an IGoogleCalendarService. When
 * showAgenda is true it also shows a seven-day strip and a paged list of agenda events. Loaded,
 * button clicks and the service's AccountsChanged event all lead into ChangeAccountAsync or
 * RefreshAsync, which run on the dispatcher and then rebuild the UI through RenderAccounts and
 * RenderEvents; RenderEvents calls RenderDays. Shared fields coordinate the calls: busy blocks
 * overlapping connect and disconnect operations, agendaRequest marks a fetch in flight, and
 * revision is bumped on account changes, on account operations and on unload so that an older
 * fetch drops its result. Every operation's token is linked to lifetime, which exists only between
 * Loaded and Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

public sealed class GoogleCalendarView : UserControl
{
    /// <summary>
    /// Source of the account list, the configuration state, connect and disconnect, and agenda
    /// data. It is read on every render.
    /// </summary>
    private readonly IGoogleCalendarService service;
    private readonly bool showAgenda;
    private readonly StackPanel content = new();
    private readonly StackPanel accounts = new();
    private readonly StackPanel events = new();
    /// <summary>
    /// Holds seven day buttons that RenderDays creates on its first call and updates in place
    /// afterwards.
    /// </summary>
    private readonly UniformGrid days = new() { Rows = 1, Columns = 7, Margin = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// The hero texts are filled by RenderDays from the selected day, or from today when no day is
    /// selected.
    /// </summary>
    private readonly TextBlock heroDay = new() { FontSize = 42, FontWeight = FontWeights.Light, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock heroMonth = new() { FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock heroDate = new() { FontSize = 11, Foreground = Muted, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock agendaTitle = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock eventCount = new() { FontSize = 10, Foreground = Accent, Margin = new Thickness(0, 3, 0, 0) };
    private readonly Button allDays = new() { Content = "Tout", Padding = new Thickness(10, 5, 10, 5), FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Button connect = new() { Content = "Ajouter un compte Google", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button cancel = new() { Content = "Annuler", Visibility = Visibility.Collapsed, Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button refresh = new() { Content = "Actualiser", Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button previous = new() { Content = "Précédent" };
    private readonly Button next = new() { Content = "Suivant" };
    private readonly TextBlock pageLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
    private readonly StackPanel navigation = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Non-null only while the control is loaded. OnLoaded uses it to avoid subscribing twice, and
    /// cancelling it cancels every linked operation and fetch token.
    /// </summary>
    private CancellationTokenSource lifetime;
    /// <summary>
    /// Token source of the running connect or disconnect, if any; the Annuler button cancels it.
    /// </summary>
    private CancellationTokenSource operation;
    /// <summary>
    /// Non-null while an agenda fetch is running. While it is set, the refresh button stays
    /// disabled and further refresh calls return early.
    /// </summary>
    private CancellationTokenSource agendaRequest;
    /// <summary>
    /// Last agenda that was fetched and accepted. A failed refresh keeps it, but an account change
    /// replaces it with an empty list.
    /// </summary>
    private IReadOnlyList<GoogleAgendaEvent> agenda = Array.Empty<GoogleAgendaEvent>();
    /// <summary>
    /// Earliest time a non-forced refresh may run. RenderEvents also reads MinValue as "not synced
    /// yet", which holds before the first accepted fetch and after an account change.
    /// </summary>
    private DateTimeOffset nextRefresh = DateTimeOffset.MinValue;
    private bool busy;
    /// <summary>
    /// True when the last fetch returned warnings or threw; it selects the "incomplete" empty-state
    /// text.
    /// </summary>
    private bool incomplete;
    /// <summary>
    /// Zero-based page of three events. The Précédent and Suivant handlers change it freely, and
    /// RenderEvents clamps it back into range.
    /// </summary>
    private int page;
    /// <summary>
    /// Generation counter. A fetch records it at the start and ignores its result if it changed
    /// meanwhile.
    /// </summary>
    private long revision;
    /// <summary>
    /// First of the seven shown days. RenderDays moves it to today whenever the date has changed.
    /// </summary>
    private DateTime firstDay = DateTime.Today;
    /// <summary>
    /// Null shows events from all seven days; otherwise only events that OccursOn this day.
    /// </summary>
    private DateTime? selectedDay;

    // With showAgenda false the view is reduced to the lightweight accounts panel.
    public GoogleCalendarView(IGoogleCalendarService service, bool showAgenda = true)
    {
        this.service = service;
        this.showAgenda = showAgenda;
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        Content = content;
        // Children are added in display order, so the header card, day strip, agenda header,
        // events and navigation all sit above status and accounts.
        if (showAgenda)
        {
            BuildDashboard();
            content.Children.Add(days);
            DockPanel current = new() { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(allDays, Dock.Right);
            current.Children.Add(allDays);
            StackPanel header = new();
            header.Children.Add(agendaTitle);
            header.Children.Add(eventCount);
            current.Children.Add(header);
            content.Children.Add(current);
            content.Children.Add(events);
            navigation.Children.Add(previous);
            navigation.Children.Add(pageLabel);
            navigation.Children.Add(next);
            content.Children.Add(navigation);
        }
        else
        {
            content.Children.Add(new TextBlock { Text = "Vos comptes Google", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        }
        content.Children.Add(status);
        content.Children.Add(new Border { Height = 1, Background = Outline, Margin = new Thickness(0, 3, 0, 8) });
        content.Children.Add(accounts);
        WrapPanel actions = new() { Margin = new Thickness(0, 8, 0, 0) };
        // The chained assignment gives all three action buttons the same font size.
        connect.FontSize = refresh.FontSize = cancel.FontSize = 11;
        connect.BorderBrush = Accent;
        connect.Background = Brush(8, 24, 40);
        if (showAgenda) actions.Children.Add(refresh);
        actions.Children.Add(connect);
        actions.Children.Add(cancel);
        content.Children.Add(actions);
        content.Children.Add(new TextBlock { Text = "Lecture seule · Connexion sécurisée dans le navigateur", TextWrapping = TextWrapping.Wrap, FontSize = 10, Foreground = Muted, Margin = new Thickness(0, 10, 0, 0) });
        NameControl(connect, "Ajouter un compte Google"); NameControl(refresh, "Actualiser Google Calendar"); NameControl(cancel, "Annuler la connexion Google"); NameControl(previous, "Événements précédents"); NameControl(next, "Événements suivants"); NameControl(allDays, "Afficher tous les événements");
        // Clearing the day filter also resets to the first page, because the filtered count
        // changes.
        allDays.Click += (_, _) => { selectedDay = null; page = 0; RenderEvents(); };
        connect.Click += async (_, _) => await ChangeAccountAsync(null);
        cancel.Click += (_, _) => operation?.Cancel();
        refresh.Click += async (_, _) => await RefreshAsync(true);
        previous.Click += (_, _) => { page--; RenderEvents(); };
        next.Click += (_, _) => { page++; RenderEvents(); };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Renders once before Loaded so the control is not blank. RenderEvents returns at once
        // when showAgenda is false.
        RenderAccounts();
        RenderEvents();
    }

    /// <summary>
    /// Each read builds a new SolidColorBrush, so no two controls share a brush instance.
    /// </summary>
    private static Brush Muted => new SolidColorBrush(Color.FromRgb(156, 163, 178));
    private static Brush Accent => Brush(22, 140, 255);
    private static Brush Outline => Brush(33, 39, 51);

    private static Brush Brush(byte red, byte green, byte blue) => new SolidColorBrush(Color.FromRgb(red, green, blue));

    private static void NameControl(DependencyObject control, string name) => AutomationProperties.SetName(control, name);

    /// <summary>
    /// Builds the rounded header card: a label, the large day number beside month and weekday
    /// texts, and a gradient wordmark in the right column. Only the hero TextBlocks are kept as
    /// fields, and RenderDays later writes their text.
    /// </summary>
    private void BuildDashboard()
    {
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel identity = new();
        identity.Children.Add(new TextBlock { Text = "GOOGLE CALENDAR", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Accent, Margin = new Thickness(0, 0, 0, 7) });
        Grid date = new();
        date.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        date.ColumnDefinitions.Add(new ColumnDefinition());
        heroDay.Margin = new Thickness(0, 0, 12, 0);
        date.Children.Add(heroDay);
        StackPanel dateText = new() { VerticalAlignment = VerticalAlignment.Center };
        dateText.Children.Add(heroMonth);
        dateText.Children.Add(heroDate);
        Grid.SetColumn(dateText, 1);
        date.Children.Add(dateText);
        identity.Children.Add(date);
        header.Children.Add(identity);
        TextBlock wordmark = new()
        {
            Text = "X", FontSize = 32, FontWeight = FontWeights.Light, FontStyle = FontStyles.Italic,
            Foreground = new LinearGradientBrush(Color.FromRgb(154, 102, 255), Color.FromRgb(22, 140, 255), 45),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 0, 0, 0)
        };
        NameControl(wordmark, "LanraRio");
        Grid.SetColumn(wordmark, 1);
        header.Children.Add(wordmark);
        Border calendar = new()
        {
            Background = Brushes.Black, BorderBrush = new LinearGradientBrush(Color.FromRgb(22, 140, 255), Color.FromRgb(58, 35, 86), 25),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
            Padding = new Thickness(14, 10, 14, 10), Child = header
        };
        NameControl(calendar, "En-tête du calendrier");
        content.Children.Add(calendar);
    }

    private void RenderDays()
    {
        // When the date has changed since the last render, for example after midnight, the strip
        // moves to today. A selected day that falls outside the new seven-day window is dropped:
        // with firstDay moving from the 10th to the 11th, a selection of the 10th becomes null.
        if (firstDay != DateTime.Today) { firstDay = DateTime.Today; if (selectedDay is DateTime stale && (stale < firstDay || stale > firstDay.AddDays(6))) selectedDay = null; }
        CultureInfo culture = CultureInfo.CurrentCulture;
        DateTime focus = selectedDay ?? firstDay;
        heroDay.Text = focus.ToString("dd", culture);
        heroMonth.Text = culture.TextInfo.ToTitleCase(focus.ToString("MMMM yyyy", culture));
        heroDate.Text = (focus == DateTime.Today ? "Aujourd’hui · " : "") + focus.ToString("dddd", culture);
        NameControl(days, $"Sept jours du {firstDay:D} au {firstDay.AddDays(6):D}");
        for (int offset = 0; offset < 7; offset++)
        {
            DateTime day = firstDay.AddDays(offset);
            // hasEvents scans the whole agenda once per day, so the dots reflect every loaded
            // event, not just the current page.
            bool selected = selectedDay is { } value && value == day, current = day == DateTime.Today, hasEvents = agenda.Any(item => OccursOn(item, day));
            StackPanel chip = new();
            // TrimEnd removes the trailing period that some cultures put on abbreviated day names,
            // such as French.
            chip.Children.Add(new TextBlock { Text = day.ToString("ddd", culture).TrimEnd('.'), Foreground = selected ? Brushes.White : Muted, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center });
            chip.Children.Add(new TextBlock { Text = day.ToString("dd", culture), FontSize = 16, FontWeight = selected || current ? FontWeights.SemiBold : FontWeights.Normal, Foreground = selected || current ? Brushes.White : Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) });
            chip.Children.Add(new Border { Width = 4, Height = 4, CornerRadius = new CornerRadius(2), Background = hasEvents ? (selected ? Brushes.White : Accent) : Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center });
            // On the first call Children is empty, so all seven buttons are created. Later calls
            // reuse them and only restyle them.
            bool created = offset >= days.Children.Count;
            Button button = created ? new Button() : (Button)days.Children[offset];
            button.Content = chip;
            button.Padding = new Thickness(0, 7, 0, 7);
            // A UniformGrid fills its full width ; its remaining padding keeps the gaps constant.
            button.Margin = new Thickness(offset == 0 ? 0 : 2, 0, offset == 6 ? 0 : 2, 0);
            button.Background = selected ? Brush(8, 39, 68) : Brush(9, 11, 16);
            button.BorderBrush = selected ? Accent : (current ? Brush(45, 80, 115) : Outline);
            button.BorderThickness = new Thickness(1);
            button.ToolTip = day.ToString("D", culture);
            button.Tag = day;
            if (created)
            {
                // The handler reads Tag rather than capturing day, because the button is reused
                // and its Tag is rewritten whenever firstDay moves.
                button.Click += (_, _) => { selectedDay = (DateTime)button.Tag; page = 0; RenderEvents(); };
                days.Children.Add(button);
            }
            NameControl(button, "Afficher le " + day.ToString("D", culture));
            AutomationProperties.SetItemStatus(button, selected ? "Sélectionné" : "Non sélectionné");
            AutomationProperties.SetHelpText(button, hasEvents ? "Des événements sont prévus ce jour." : "Aucun événement chargé pour ce jour.");
        }
        // The Tout button is highlighted exactly when no single day is selected.
        allDays.BorderBrush = selectedDay is null ? Accent : Outline;
        AutomationProperties.SetItemStatus(allDays, selectedDay is null ? "Sélectionné" : "Non sélectionné");
    }

    /// <summary>
    /// All-day events use their stored DateTime without zone conversion; timed events use local
    /// time. An event counts for a day if it starts before the next midnight and either ends after
    /// that day's midnight or starts on that day, which covers zero-length events. So an event from
    /// 23:00 to 01:00 counts on both days. An all-day event whose End is the following midnight
    /// counts only on its start day.
    /// </summary>
    private static bool OccursOn(GoogleAgendaEvent item, DateTime day)
    {
        DateTime start = item.AllDay ? item.Start.DateTime : item.Start.LocalDateTime;
        DateTime end = item.AllDay ? item.End.DateTime : item.End.LocalDateTime;
        return start < day.AddDays(1) && (end > day || start.Date == day);
    }

    /// <summary>
    /// Guarded by lifetime so repeated Loaded events do not subscribe twice. Each real load forces
    /// a refresh, bypassing the nextRefresh throttle.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (lifetime is not null) return;
        lifetime = new CancellationTokenSource();
        service.AccountsChanged += AccountsChanged;
        RenderAccounts();
        _ = RefreshAsync(true);
    }

    /// <summary>
    /// Bumping revision before cancelling means a fetch that completes anyway is discarded. Setting
    /// lifetime to null lets a later Loaded subscribe and refresh again, and makes pending
    /// dispatcher work return early.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        service.AccountsChanged -= AccountsChanged;
        revision++;
        agendaRequest?.Cancel();
        operation?.Cancel();
        lifetime?.Cancel();
        lifetime?.Dispose();
        lifetime = null;
    }

    /// <summary>
    /// The event may arrive on any thread, so the work is posted to the dispatcher. The old agenda
    /// is cleared and any fetch is cancelled so events from removed accounts never stay on screen.
    /// While busy, the refresh is skipped because ChangeAccountOnDispatcherAsync refreshes after a
    /// successful change.
    /// </summary>
    private void AccountsChanged(object sender, EventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        if (lifetime is null) return;
        revision++;
        agendaRequest?.Cancel();
        agenda = Array.Empty<GoogleAgendaEvent>();
        incomplete = false;
        page = 0;
        nextRefresh = DateTimeOffset.MinValue;
        RenderAccounts();
        RenderEvents();
        if (!busy) _ = RefreshAsync(true);
    });

    private void SetStatus(string message, bool error = false)
    {
        status.Text = message;
        status.Foreground = error ? new SolidColorBrush(Color.FromRgb(255, 160, 160)) : Muted;
    }

    /// <summary>
    /// Rebuilds every account row from service.Accounts. Disconnect buttons are disabled while
    /// busy, and refresh is disabled while a fetch is running.
    /// </summary>
    private void RenderAccounts()
    {
        accounts.Children.Clear();
        if (showAgenda) accounts.Children.Add(new TextBlock
        {
            Text = service.Accounts.Count == 0 ? "VOS COMPTES" : $"COMPTES CONNECTÉS · {service.Accounts.Count}",
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 3)
        });
        foreach (GoogleCalendarAccount account in service.Accounts)
        {
            DockPanel row = new() { Margin = new Thickness(0, 4, 0, 4) };
            Button remove = new() { Content = "Déconnecter", FontSize = 11, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(8, 0, 0, 0), IsEnabled = !busy };
            NameControl(remove, "Déconnecter " + account.Email);
            // Each row's handler captures its own account, so the click disconnects that account's
            // Id.
            remove.Click += async (_, _) => await ChangeAccountAsync(account.Id);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            Grid identity = new();
            identity.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); identity.ColumnDefinitions.Add(new ColumnDefinition());
            identity.Children.Add(new Border { Width = 5, Height = 5, CornerRadius = new CornerRadius(3), Background = Accent, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            TextBlock email = new() { Text = account.Email, Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = account.Email };
            Grid.SetColumn(email, 1); identity.Children.Add(email);
            row.Children.Add(identity);
            accounts.Children.Add(row);
        }
        connect.IsEnabled = service.IsConfigured && !busy;
        refresh.IsEnabled = service.IsConfigured && service.Accounts.Count > 0 && !busy && agendaRequest is null;
        string? configurationError = service.ConfigurationError;
        // A configuration error always wins. In accounts-only mode a hint is written only when
        // status is empty, so it does not overwrite the result of an operation.
        if (configurationError is not null) SetStatus(configurationError, true);
        else if (!showAgenda && !busy && status.Text.Length == 0) SetStatus(service.Accounts.Count == 0 ? "Connectez un compte pour retrouver vos prochains événements dans l’island." : "Les comptes restent connectés entre les démarrages.");
    }

    /// <summary>
    /// Unwrap returns the inner task, so awaiting this waits for the whole operation, not just for
    /// the dispatcher to start it.
    /// </summary>
    private Task ChangeAccountAsync(string? accountId) => Dispatcher.InvokeAsync(() => ChangeAccountOnDispatcherAsync(accountId)).Task.Unwrap();

    private async Task ChangeAccountOnDispatcherAsync(string? accountId)
    {
        // A second click during an operation, or a click after unload, is ignored.
        if (busy || lifetime is null) return;
        busy = true;
        // Bumping revision and cancelling the fetch makes sure an agenda loaded for the old
        // account set is never applied.
        revision++;
        agendaRequest?.Cancel();
        // Linked to lifetime, so either the Annuler button or an unload cancels the browser
        // sign-in or the disconnect.
        CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            operation = cancellation;
            bool succeeded = false;
            cancel.Visibility = Visibility.Visible;
            RenderAccounts(); SetStatus(accountId is null ? "Terminez la connexion et l’autorisation dans votre navigateur…" : "Déconnexion du compte…");
            try
            {
                if (accountId is null) await service.ConnectAsync(cancellation.Token); else await service.DisconnectAsync(accountId, cancellation.Token);
                // The service may return normally even though cancellation was requested; that
                // case is not counted as success.
                if (!cancellation.IsCancellationRequested) { succeeded = true; SetStatus(accountId is null ? "Compte Google connecté." : "Compte déconnecté de cet appareil."); }
            }
            catch (OperationCanceledException) { if (IsLoaded) SetStatus("Opération annulée. Vos comptes existants sont conservés."); }
            catch (GoogleCalendarException error) { Trace.TraceWarning("Opération Google Calendar refusée."); if (IsLoaded) SetStatus(error.Message, true); }
            catch (Exception error) { Trace.TraceWarning("Opération Google Calendar impossible ({0}).", error.GetType().Name); if (IsLoaded) SetStatus("Impossible de modifier la connexion Google. Vérifiez votre connexion et l’autorisation du compte, puis réessayez.", true); }
            finally { operation = null; busy = false; if (!succeeded) nextRefresh = DateTimeOffset.UtcNow.AddMinutes(1); cancel.Visibility = Visibility.Collapsed; RenderAccounts(); }
            // Runs after the inner finally because RefreshOnDispatcherAsync returns early while
            // busy is true.
            if (succeeded && IsLoaded && showAgenda) await RefreshAsync(true);
        }
        finally { cancellation?.Dispose(); }
    }

    /// <summary>
    /// force skips the nextRefresh throttle; it does not interrupt a fetch that is already running.
    /// </summary>
    public Task RefreshAsync(bool force = false) => Dispatcher.InvokeAsync(() => RefreshOnDispatcherAsync(force)).Task.Unwrap();

    private async Task RefreshOnDispatcherAsync(bool force)
    {
        // Refreshes are ignored in accounts-only mode, before load or after unload, and during a
        // connect or disconnect.
        if (!showAgenda || !IsLoaded || lifetime is null || busy) return;
        if (agendaRequest is not null)
        {
            // Clears the throttle so a later non-forced call is not held back. A running fetch
            // that completes normally sets nextRefresh again.
            if (force) nextRefresh = DateTimeOffset.MinValue;
            return;
        }
        if (!force && DateTimeOffset.UtcNow < nextRefresh) return;
        // With no configuration or no accounts there is nothing to fetch. The agenda is emptied
        // and the status prompts for a connection, or shows the configuration error in error
        // colour.
        if (!service.IsConfigured || service.Accounts.Count == 0)
        {
            agenda = Array.Empty<GoogleAgendaEvent>(); RenderEvents();
            SetStatus(service.ConfigurationError ?? "Connectez votre premier compte Google pour afficher votre agenda.", service.ConfigurationError is not null);
            return;
        }
        // Snapshot of the generation, compared after the await.
        long version = revision;
        CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            agendaRequest = cancellation;
            refresh.IsEnabled = false;
            SetStatus(agenda.Count > 0 ? "Actualisation… Les événements affichés peuvent être anciens." : "Chargement de vos agendas…");
            try
            {
                GoogleAgendaResult result = await service.GetAgendaAsync(cancellation.Token);
                // The result is dropped if the fetch was cancelled, if accounts changed meanwhile,
                // or if the control was unloaded.
                if (cancellation.IsCancellationRequested || version != revision || !IsLoaded) return;
                // Warnings mark the agenda as incomplete and bring the next automatic refresh
                // forward to one minute instead of two.
                agenda = result.Events; incomplete = result.Warnings.Count > 0; nextRefresh = DateTimeOffset.UtcNow.AddMinutes(result.Warnings.Count > 0 ? 1 : 2);
                RenderEvents(); SetStatus(result.Warnings.Count > 0 ? string.Join("\n", result.Warnings) : $"Actualisé à {DateTime.Now:HH:mm} · Sept prochains jours", result.Warnings.Count > 0);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception error)
            {
                Trace.TraceWarning("Actualisation Google Calendar impossible ({0}).", error.GetType().Name);
                // A stale agenda remains visible, but a new account or tab change must never display the old one.
                if (version == revision && IsLoaded)
                {
                    incomplete = true; RenderEvents();
                    SetStatus("Agenda indisponible. Vérifiez votre connexion ou reconnectez le compte. Les éventuels événements affichés ne sont pas à jour.", true);
                    nextRefresh = DateTimeOffset.UtcNow.AddMinutes(1);
                }
            }
            finally { agendaRequest = null; refresh.IsEnabled = !busy && service.IsConfigured && service.Accounts.Count > 0; }
            // An account change during the fetch bumps revision, and the RefreshAsync it queued
            // can return early because agendaRequest was still set. This reissue loads the agenda
            // for the new accounts once the old fetch has cleared agendaRequest.
            if (version != revision && IsLoaded && !busy) await RefreshAsync(true);
        }
        finally { cancellation?.Dispose(); }
    }

    /// <summary>
    /// Rebuilds the day strip and the current page of up to three events from agenda, selectedDay
    /// and page.
    /// </summary>
    private void RenderEvents()
    {
        if (!showAgenda) return;
        RenderDays();
        events.Children.Clear();
        // ToArray is needed when filtering so that filtered[0] and Count work on a list; with no
        // day selected the agenda is used as is.
        IReadOnlyList<GoogleAgendaEvent> filtered = selectedDay is { } day ? agenda.Where(item => OccursOn(item, day)).ToArray() : agenda;
        // Highest page index is (Count - 1) / 3. For 7 events that is 2, so page ends up between 0
        // and 2; for 0 events it is 0.
        page = Math.Clamp(page, 0, Math.Max(0, (filtered.Count - 1) / 3));
        navigation.Visibility = filtered.Count > 3 ? Visibility.Visible : Visibility.Collapsed;
        // (Count + 2) / 3 is the page count rounded up: 7 events give "x / 3" with pages of 3, 3
        // and 1, and Suivant stays enabled while (page + 1) * 3 < 7.
        previous.IsEnabled = page > 0; next.IsEnabled = (page + 1) * 3 < filtered.Count; pageLabel.Text = $"{page + 1} / {Math.Max(1, (filtered.Count + 2) / 3)}";
        agendaTitle.Text = selectedDay is { } shownDay ? shownDay.ToString("dddd d MMMM", CultureInfo.CurrentCulture) : "Votre agenda";
        eventCount.Text = $"{filtered.Count} événement{(filtered.Count == 1 ? "" : "s")} · {(selectedDay is null ? "À venir sur 7 jours" : "Journée sélectionnée")}";
        if (filtered.Count == 0)
        {
            StackPanel empty = new() { Margin = new Thickness(4) };
            empty.Children.Add(new TextBlock { Text = "\uE787", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 22, Foreground = Accent, Margin = new Thickness(0, 0, 0, 10) });
            // The message is chosen by the first match in this order: no accounts, incomplete
            // data, not yet synced, a selected day that is empty, then a quiet week. The line
            // below uses the same order.
            empty.Children.Add(new TextBlock { Text = service.Accounts.Count == 0 ? "Faites place à vos prochains moments." : incomplete ? "Votre agenda est momentanément incomplet." : nextRefresh == DateTimeOffset.MinValue ? "Votre agenda prend place." : selectedDay is not null ? "Une journée sans rendez-vous." : "Un peu de temps pour vous.", FontSize = 14, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            empty.Children.Add(new TextBlock { Text = service.Accounts.Count == 0 ? "Votre prochain rendez-vous commence ici." : incomplete ? "Certains agendas n’ont pas pu être chargés." : nextRefresh == DateTimeOffset.MinValue ? "Vos événements s’afficheront ici après synchronisation." : selectedDay is not null ? "Aucun événement prévu ce jour dans les agendas chargés." : "Aucun événement à venir dans les sept prochains jours.", TextWrapping = TextWrapping.Wrap, Foreground = Muted, FontSize = 11 });
            Border state = new() { Child = empty, Background = Brush(9, 11, 16), BorderBrush = Outline, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 4) };
            NameControl(state, "État vide du calendrier");
            events.Children.Add(state);
        }
        foreach (GoogleAgendaEvent item in filtered.Skip(page * 3).Take(3))
        {
            // All-day events keep their calendar date instead of being shifted to local time.
            DateTimeOffset shown = item.AllDay ? item.Start : item.Start.ToLocalTime();
            bool active = item.Start <= DateTimeOffset.Now && item.End > DateTimeOffset.Now;
            // Compares against the first event of the whole filtered list, so the highlight
            // appears only on page 0.
            bool first = ReferenceEquals(item, filtered[0]);
            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel badge = new() { Width = 36, VerticalAlignment = VerticalAlignment.Center };
            badge.Children.Add(new TextBlock { Text = shown.ToString("MMM", CultureInfo.CurrentCulture).ToUpper(CultureInfo.CurrentCulture), FontSize = 9, Foreground = first ? Accent : Muted, HorizontalAlignment = HorizontalAlignment.Center });
            badge.Children.Add(new TextBlock { Text = shown.ToString("dd"), FontSize = 23, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            row.Children.Add(new Border { Child = badge, CornerRadius = new CornerRadius(10), Background = first ? Brush(9, 29, 48) : Brush(17, 20, 27), BorderBrush = first ? Brush(25, 69, 106) : Outline, BorderThickness = new Thickness(1), Padding = new Thickness(3, 5, 3, 5), Margin = new Thickness(0, 0, 10, 0) });
            StackPanel details = new() { VerticalAlignment = VerticalAlignment.Center };
            details.Children.Add(new TextBlock { Text = item.Title, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = item.Title });
            details.Children.Add(new TextBlock { Text = EventTime(item), FontSize = 11, Foreground = active || first ? Accent : Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            details.Children.Add(new TextBlock { Text = item.CalendarName + " · " + item.AccountEmail, ToolTip = item.CalendarName + " · " + item.AccountEmail, Foreground = Muted, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0) });
            if (!string.IsNullOrWhiteSpace(item.Location)) details.Children.Add(new TextBlock { Text = item.Location, Foreground = Muted, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = item.Location });
            Grid.SetColumn(details, 1);
            row.Children.Add(details);
            // The row button is disabled unless the event link passes IsGoogleCalendarLink, so
            // Process.Start only receives checked links.
            bool link = IsGoogleCalendarLink(item.HtmlLink);
            Button open = new() { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6), Background = first ? Brush(8, 15, 24) : Brush(10, 12, 17), BorderBrush = first ? Brush(24, 88, 148) : Outline, BorderThickness = new Thickness(1), ToolTip = link ? "Ouvrir dans Google Calendar" : "Lien Google Calendar indisponible" };
            NameControl(open, "Ouvrir l’événement " + item.Title);
            open.IsEnabled = link;
            open.Click += (_, _) =>
            {
                // UseShellExecute hands the link to the shell so that the default browser opens
                // it.
                try { Process.Start(new ProcessStartInfo(item.HtmlLink) { UseShellExecute = true }); }
                catch (Exception error) { Trace.TraceWarning("Ouverture Google Calendar impossible ({0}).", error.GetType().Name); SetStatus("Impossible d’ouvrir le navigateur.", true); }
            };
            events.Children.Add(open);
        }
    }

    private static bool IsGoogleCalendarLink(string link)
    {
        return Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) &&
               uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort &&
               (uri.Host == "calendar.google.com" || uri.Host == "www.google.com" && uri.AbsolutePath.StartsWith("/calendar", StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds the time line for an event. Timed events get a local time range plus a status suffix;
    /// all-day events get a date or a date range.
    /// </summary>
    private static string EventTime(GoogleAgendaEvent item)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // All-day End is treated as the midnight after the last day, so one day is subtracted.
        // Start Monday and End Tuesday gives "Toute la journée"; End Thursday gives the range
        // Monday to Wednesday.
        if (item.AllDay) return item.Start.Date == item.End.AddDays(-1).Date ? $"{item.Start:ddd d MMM} · Toute la journée" : $"{item.Start:ddd d MMM} – {item.End.AddDays(-1):ddd d MMM} · Journées entières";
        DateTimeOffset start = item.Start.ToLocalTime(), end = item.End.ToLocalTime();
        // " · En cours" is added while the event runs, and " · Dans N min" when it starts within
        // the hour, with minutes rounded up: 90 seconds away gives "Dans 2 min".
        string suffix = item.Start <= now && item.End > now ? " · En cours" : item.Start > now && item.Start - now < TimeSpan.FromHours(1) ? $" · Dans {Math.Ceiling((item.Start - now).TotalMinutes):0} min" : "";
        // The end shows only its time when it falls on the same local date as the start, and its
        // date and time otherwise.
        return $"{start:ddd d MMM · HH:mm} – {(start.Date == end.Date ? end.ToString("HH:mm") : end.ToString("ddd d MMM HH:mm"))}{suffix}";
    }
}
