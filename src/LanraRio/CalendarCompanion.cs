using System.Data;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanraRio;

/// <summary>
/// Keeps its own agenda copy for the next-event text and reminders, refreshed with the same
/// throttle rules as the calendar view.
/// </summary>
public sealed class CalendarCompanion : IDisposable
{
    private readonly IGoogleCalendarService service;
    private readonly Func<DateTimeOffset> clock;
    private readonly CancellationTokenSource cancellation = new();
    private readonly HashSet<string> reminded = new(StringComparer.Ordinal);
    /// <summary>
    /// Captures the constructing thread's dispatcher. AccountsChanged is marshalled back to that
    /// thread.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private IReadOnlyList<GoogleAgendaEvent> agenda = Array.Empty<GoogleAgendaEvent>();
    private DateTimeOffset nextRefresh; private bool loading; private bool disposed; private int revision;
    public string Status { get; private set; } = "";
    /// <summary>
    /// Takes the first timed event that has not ended. This relies on the agenda being sorted by
    /// start in RefreshAsync.
    /// </summary>
    public GoogleAgendaEvent? Next => agenda.FirstOrDefault(item => !item.AllDay && item.End > clock());

    public CalendarCompanion(IGoogleCalendarService service, Func<DateTimeOffset>? clock = null)
    {
        this.service = service; this.clock = clock ?? (() => DateTimeOffset.Now);
        service.AccountsChanged += AccountsChanged;
    }

    private void AccountsChanged(object? sender, EventArgs e)
    {
        if (!dispatcher.CheckAccess()) { dispatcher.InvokeAsync(() => AccountsChanged(sender, e)); return; }
        if (disposed) return;
        revision++; agenda = Array.Empty<GoogleAgendaEvent>(); nextRefresh = DateTimeOffset.MinValue;
    }

    public async Task RefreshAsync(bool enabled)
    {
        // nextRefresh starts at its default (MinValue), so the first call always fetches.
        if (disposed || !enabled || loading || clock() < nextRefresh) return;
        if (service.Accounts.Count == 0) { agenda = Array.Empty<GoogleAgendaEvent>(); Status = ""; return; }
        loading = true; int current = revision;
        try
        {
            var result = await service.GetAgendaAsync(cancellation.Token);
            // Accounts changed during the fetch, so this result belongs to the old account set.
            if (disposed || current != revision) return;
            agenda = result.Events.OrderBy(item => item.Start).ToArray(); Status = string.Join("\n", result.Warnings);
            nextRefresh = clock().AddMinutes(result.Warnings.Count > 0 ? 1 : 2);
        }
        catch (OperationCanceledException) when (disposed) { }
        catch (Exception ex)
        {
            Trace.TraceWarning("Actualisation du prochain rendez-vous impossible ({0}).", ex.GetType().Name);
            Status = "Agenda non actualisé. Vérifiez votre connexion ou reconnectez le compte Google.";
            nextRefresh = clock().AddMinutes(1);
        }
        finally { loading = false; }
    }

    public IEnumerable<GoogleAgendaEvent> DueReminders()
    {
        var now = clock();
        foreach (var item in agenda.Where(item => !item.AllDay && item.Start > now && item.Start <= now.AddMinutes(10)))
        {
            // The start time is part of the key, so a rescheduled event is reminded again.
            var key = item.AccountId + ":" + item.Id + ":" + item.Start.ToUnixTimeSeconds();
            // Each key is yielded only once for the lifetime of this instance.
            if (!reminded.Add(key)) continue;
            yield return item;
        }
        // Pruning runs only when a caller enumerates to the end, because this is an iterator.
        // Above 2048 keys, only keys of events still in the agenda are kept.
        if (reminded.Count > 2048) reminded.IntersectWith(agenda.Select(item => item.AccountId + ":" + item.Id + ":" + item.Start.ToUnixTimeSeconds()));
    }

    public string CompactText()
    {
        var next = Next; if (next is null) return "";
        var lead = next.Start - clock();
        // A lead of zero or less means the event has started. Next already excludes events that
        // have ended.
        string time = lead <= TimeSpan.Zero ? "En cours" : lead.TotalMinutes < 60 ? $"Dans {Math.Ceiling(lead.TotalMinutes):0} min" : next.Start.ToString("ddd HH:mm");
        return time + " · " + next.Title;
    }
    /// <summary>
    /// Accepts only https on the default port with no user info. Hosts are the listed ones or any
    /// subdomain of zoom.us.
    /// </summary>
    public static bool IsMeetingLink(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort && (uri.Host == "meet.google.com" || uri.Host == "teams.microsoft.com" || uri.Host == "teams.live.com" || uri.Host == "zoom.us" || uri.Host.EndsWith(".zoom.us", StringComparison.OrdinalIgnoreCase));
    public void Dispose() { disposed = true; service.AccountsChanged -= AccountsChanged; cancellation.Cancel(); cancellation.Dispose(); }
}
