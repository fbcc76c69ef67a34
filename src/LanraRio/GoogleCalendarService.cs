/*
 * Gathers upcoming events from every connected Google account into one sorted agenda with
 * warnings, and lets an account be disconnected. The constructor loads stored accounts and tokens
 * from a local file; a load failure is kept in storeError and then blocks both reading and
 * disconnecting. GetAgendaAsync and DisconnectAsync run one at a time behind a one-slot semaphore,
 * while the stored list is swapped as a whole under stateLock, which AccountTokenStore also takes
 * to save refreshed tokens during a read. Each account's calendar list is paged, then each
 * calendar's events are paged and parsed; per-account and per-calendar failures become warnings,
 * and limits on pages, calendars and events end the read early with a warning.
 */
using System.Net.Http;
using System.Text.Json;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace LanraRio;

/// <summary>
/// Official Google client wrapper used by LanraRio.
///
/// - https://developers.google.com/workspace/calendar/api/v3/reference/calendarList/list
///   calendarList.list is authorized by https://www.googleapis.com/auth/calendar.calendarlist.readonly.
///   The API is paginated, returning a partial first page and nextPageToken.
///   Hidden, deleted and inaccessible entries are excluded by filters or checked by callers.
///
/// - https://developers.google.com/workspace/calendar/api/v3/reference/events/list
///   events.list is authorized by https://www.googleapis.com/auth/calendar.events.readonly.
///   singleEvents expands recurring events into instances, while timeMin/timeMax select
///   instances overlapping the agenda window. Cancelled and deleted entries are filtered;
///   conferenceData.entryPoints contains the meeting entry points.
/// </summary>
public sealed partial class GoogleCalendarService : IGoogleCalendarService
{
    /// <summary>
    /// Token file location under the user's local application data folder.
    /// </summary>
    internal static readonly string DefaultStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraRio", "google-accounts.dat");
    /// <summary>
    /// Lazy builds the single shared instance on first access to Shared, using the embedded OAuth
    /// client configuration.
    /// </summary>
    private static readonly Lazy<GoogleCalendarService> shared = new(() => new());
    public static GoogleCalendarService Shared => shared.Value;
    /// <summary>
    /// Read-only scopes for the calendar list and events, plus openid and email; every flow built
    /// by CreateFlow requests these.
    /// </summary>
    internal static readonly string[] Scopes =
    [
        CalendarService.Scope.CalendarCalendarlistReadonly,
        CalendarService.Scope.CalendarEventsReadonly,
        "openid",
        "email"
    ];

    /// <summary>
    /// Lets a broker store access only the token belonging to this application session. If the user
    /// disconnects and later recreates the same account, the old abandoned task must not recreate it.
    /// </summary>
    internal sealed class AccountTokenStore : IDataStore
    {
        /// <summary>
        /// id and generation together select the one stored entry this store may update, so a
        /// re-added account with a new generation is out of reach of an older session.
        /// </summary>
        private readonly GoogleCalendarService owner;
        private readonly string id;
        private readonly string generation;

        public AccountTokenStore(GoogleCalendarService owner, string id, string generation)
        {
            this.owner = owner;
            this.id = id;
            this.generation = generation;
        }

        /// <summary>
        /// The key is ignored; the entry is found by id and generation, and if it is gone the write
        /// throws instead of recreating the account.
        /// </summary>
        public Task StoreAsync<T>(string key, T value)
        {
            if (value is not TokenResponse token) throw new InvalidOperationException("Unsupported token type.");
            lock (owner.stateLock)
            {
                var current = owner.stored.FirstOrDefault(item => item.Id == id && item.Generation == generation)
                    ?? throw new GoogleCalendarException("Cette connexion Google n'est plus active.");
                // A refresh response can arrive without a refresh token, so the previous one is
                // kept and the account stays refreshable.
                token.RefreshToken ??= current.Token.RefreshToken;
                // A new list is built and saved before it replaces stored, so a failed save leaves
                // memory unchanged and anyone holding the old list is unaffected; id and email do
                // not change, so accounts is not republished.
                var updated = owner.stored.Select(item => item.Id == id ? item with { Token = token } : item).ToList();
                owner.store.Save(updated);
                owner.stored = updated;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The token is handed straight to UserCredential in GetAgendaAsync, so reads return
        /// nothing and deletes do nothing here; this store only receives writes.
        /// </summary>
        public Task<T?> GetAsync<T>(string key) => Task.FromResult<T?>(default);
        public Task DeleteAsync<T>(string key) => Task.CompletedTask;
        public Task ClearAsync() => throw new NotSupportedException();
    }

    private readonly GoogleCalendarServiceOptions options;
    private readonly GoogleAccountStore store;
    /// <summary>
    /// Serializes DisconnectAsync and GetAgendaAsync so a disconnect never lands in the middle of a
    /// read.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards replacement of stored, shared with AccountTokenStore.StoreAsync.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Replaced as a whole, never changed in place, so a copy taken earlier stays consistent.
    /// </summary>
    private List<StoredGoogleAccount> stored = [];
    private readonly IHttpClientFactory httpFactory;
    /// <summary>
    /// Snapshot of id and email only, read through Volatile without taking any lock.
    /// </summary>
    private GoogleCalendarAccount[] accounts = [];
    private string? storeError;

    /// <summary>
    /// Settings hosts one shared calendar client across all open windows. Reading the
    /// installed account list must not contact Google or touch OAuth token refresh.
    /// </summary>
    public IReadOnlyList<GoogleCalendarAccount> Accounts => Array.AsReadOnly(Volatile.Read(ref accounts));
    /// <summary>
    /// Raised only after a disconnect actually removed an entry.
    /// </summary>
    public event EventHandler? AccountsChanged;

    public GoogleCalendarService() : this(DefaultOptions()) { }

    private static GoogleCalendarServiceOptions DefaultOptions()
    {
        // Either a client or an error text comes back; both are kept so IsConfigured and
        // ConfigurationError can report the outcome.
        var (client, error) = GoogleOAuthConfiguration.LoadEmbedded();
        return new() { Client = client, ConfigurationError = error };
    }

    internal GoogleCalendarService(GoogleCalendarServiceOptions options)
    {
        this.options = options;
        store = new(options.StorePath);
        // An HttpHandler in the options replaces all networking for the OAuth flow and the API
        // clients.
        httpFactory = options.HttpHandler is null
            ? new HttpClientFactory()
            : new TestableHttpFactory(options.HttpHandler);
        // Only GoogleCalendarException is caught; its message blocks later calls, and the account
        // list stays empty.
        try { stored = store.Load().ToList(); PublishAccounts(); }
        catch (GoogleCalendarException exception) { storeError = exception.Message; }
    }

    public bool IsConfigured => options.Client is not null && options.ConfigurationError is null && storeError is null;
    /// <summary>
    /// A configuration error is reported in preference to a store error.
    /// </summary>
    public string? ConfigurationError => options.ConfigurationError ?? storeError;

    private void EnsureConfigured()
    {
        if (!IsConfigured)
        {
            // Falls back to the standard missing message when no client was loaded but no error
            // text was given.
            throw new GoogleCalendarException(ConfigurationError ?? GoogleOAuthConfiguration.MissingMessage);
        }
    }

    /// <summary>
    /// Tokens and generations are left out; Volatile.Write pairs with the Volatile.Read in
    /// Accounts.
    /// </summary>
    private void PublishAccounts() => Volatile.Write(ref accounts, [.. stored.Select(item => new GoogleCalendarAccount(item.Id, item.Email))]);

    /// <summary>
    /// One flow per account read; the prompt forces account choice and consent, and the shared HTTP
    /// factory is reused.
    /// </summary>
    private PkceGoogleAuthorizationCodeFlow CreateFlow(IDataStore? dataStore = null, string? nonce = null) => new(new()
    {
        ClientSecrets = new() { ClientId = options.Client!.ClientId, ClientSecret = options.Client.ClientSecret },
        Scopes = Scopes,
        Prompt = "select_account consent",
        Nonce = nonce,
        DataStore = dataStore,
        HttpClientFactory = httpFactory
    });

    public async Task DisconnectAsync(string accountId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool changed = false;
        try
        {
            if (storeError is not null) throw new GoogleCalendarException(storeError);
            lock (stateLock)
            {
                // Removes every entry with this id; if nothing matched, nothing is saved and no
                // event is raised.
                var updated = stored.Where(item => item.Id != accountId).ToList();
                if (updated.Count != stored.Count)
                {
                    // Cancellation is honoured only before the save, never between saving and
                    // updating memory.
                    cancellationToken.ThrowIfCancellationRequested();
                    store.Save(updated);
                    stored = updated;
                    PublishAccounts();
                    changed = true;
                }
            }
        }
        finally
        {
            gate.Release();
        }
        // Raised after the gate is released, so a handler that starts another read does not wait
        // on this call.
        if (changed) AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only calendarList and events are called. Private extended properties, attendee lists,
    /// descriptions, calendar tokens, raw responses and account details are not exposed.
    /// </summary>
    public async Task<GoogleAgendaResult> GetAgendaAsync(CancellationToken cancellationToken)
    {
        // Checked before waiting on the gate, so an unconfigured service fails at once.
        EnsureConfigured();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = new List<GoogleAgendaEvent>();
            var warnings = new List<string>();
            var now = options.Clock();
            // For example, a clock at 09:00 with a seven-day window reads events overlapping 09:00
            // through 09:00 seven days later.
            var until = now.Add(options.AgendaWindow);

            // Iterates a copy of the list as it is now; once MaxEvents is reached, later accounts
            // are skipped without a warning from this loop.
            foreach (var account in stored.ToArray())
            {
                if (result.Count >= options.MaxEvents) break;
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // The credential starts from the stored token; any refresh is written back
                    // through the generation-bound store.
                    using var credentialFlow = CreateFlow(new AccountTokenStore(this, account.Id, account.Generation));
                    var credential = new UserCredential(credentialFlow, account.Id, account.Token);
                    using var api = new CalendarService(new BaseClientService.Initializer
                    {
                        HttpClientInitializer = credential,
                        HttpClientFactory = httpFactory,
                        ApplicationName = "LanraRio",
                        DefaultExponentialBackOffPolicy = options.DisableRetries
                            ? ExponentialBackOffPolicy.None
                            : ExponentialBackOffPolicy.UnsuccessfulResponse503
                    });
                    // Each request on this client gives up after 30 seconds.
                    api.HttpClient.Timeout = TimeSpan.FromSeconds(30);
                    await ReadCalendarsAsync(api, account, now, until, result, warnings, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception exception) when (IsExpected(exception))
                {
                    // A TokenResponseException means the token could not be refreshed, so the user
                    // is asked to reconnect; unexpected exceptions end the whole read.
                    warnings.Add(exception is TokenResponseException
                        ? $"Le compte {account.Email} doit être reconnecté. Retirez-le puis ajoutez-le à nouveau."
                        : $"Le compte {account.Email} n'a pas pu être synchronisé. Vérifiez Internet et vos autorisations.");
                }
            }
            // Sorted by start, then title in the current culture; identical warnings from several
            // calendars or accounts appear once.
            return new([.. result.OrderBy(item => item.Start).ThenBy(item => item.Title, StringComparer.CurrentCulture)],
                [.. warnings.Distinct()]);
        }
        finally { gate.Release(); }
    }

    private async Task ReadCalendarsAsync(CalendarService api, StoredGoogleAccount account, DateTimeOffset now,
        DateTimeOffset until, List<GoogleAgendaEvent> result, List<string> warnings, CancellationToken token)
    {
        string? calendarPageToken = null;
        var calendarCount = 0;
        // Reads at most MaxCalendarPages pages of the calendar list for this account.
        for (var page = 0; page < options.MaxCalendarPages; page++)
        {
            var calendarRequest = api.CalendarList.List();
            calendarRequest.MaxResults = options.CalendarPageSize;
            calendarRequest.PageToken = calendarPageToken;
            calendarRequest.ShowDeleted = false;
            calendarRequest.ShowHidden = false;
            var calendars = await calendarRequest.ExecuteAsync(token).ConfigureAwait(false);
            foreach (var calendar in calendars.Items ?? [])
            {
                // Deleted, hidden, free/busy-only or no-access entries, and any without an id, are
                // skipped and are not counted.
                if (calendar.Deleted == true || calendar.Hidden == true ||
                    calendar.AccessRole is "freeBusyReader" or "none" || string.IsNullOrEmpty(calendar.Id)) continue;
                // Only usable calendars count; with a limit of 3, the fourth usable calendar adds
                // the warning and stops this account.
                if (++calendarCount > options.MaxCalendarsPerAccount)
                {
                    warnings.Add("Trop d'agendas : seule une partie de vos agendas est affichée.");
                    return;
                }
                // A failing calendar only adds a warning, and the remaining calendars are still
                // read.
                try { await ReadEventsAsync(api, account, calendar, now, until, result, warnings, token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception) when (IsExpected(exception))
                {
                    warnings.Add(exception is TokenResponseException
                        ? $"Le compte {account.Email} doit être reconnecté."
                        : $"Certains agendas de {account.Email} n'ont pas pu être chargés. Les événements affichés peuvent être incomplets.");
                }
                // result is shared by all accounts, so this limit applies to the whole agenda.
                if (result.Count >= options.MaxEvents)
                {
                    warnings.Add("Agenda volumineux : seule une partie des événements est affichée. Consultez Google Calendar pour tout voir.");
                    return;
                }
            }
            calendarPageToken = calendars.NextPageToken;
            // An empty token marks the last page.
            if (string.IsNullOrEmpty(calendarPageToken)) return;
        }
        // Reached only when the page limit runs out while Google still reports more pages.
        warnings.Add("Trop d'agendas : la liste affichée est partielle.");
    }

    private async Task ReadEventsAsync(CalendarService api, StoredGoogleAccount account,
        CalendarListEntry calendar, DateTimeOffset now, DateTimeOffset until,
        List<GoogleAgendaEvent> result, List<string> warnings, CancellationToken token)
    {
        string? pageToken = null;
        // Events are skipped when their id repeats across the pages of this calendar.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < options.MaxEventPagesPerCalendar; page++)
        {
            var request = api.Events.List(calendar.Id);
            request.TimeMinDateTimeOffset = now;
            request.TimeMaxDateTimeOffset = until;
            request.SingleEvents = true;
            request.ShowDeleted = false;
            // Ordering by start time is accepted by the API only when SingleEvents is true.
            request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
            request.MaxResults = options.EventPageSize;
            request.PageToken = pageToken;
            var events = await request.ExecuteAsync(token).ConfigureAwait(false);
            foreach (var item in events.Items ?? [])
            {
                try
                {
                    var parsed = ParseEvent(item, account, calendar, now, until);
                    if (parsed is not null && seen.Add(parsed.Id)) result.Add(parsed);
                }
                catch (Exception exception) when (exception is FormatException or ArgumentException
                    or TimeZoneNotFoundException or InvalidTimeZoneException)
                {
                    // An unreadable event is skipped with a warning while the rest of the page is
                    // still read.
                    warnings.Add("Certains événements contiennent des dates illisibles et n'ont pas pu être affichés.");
                }
                // Checked after every event so the global limit is not overshot.
                if (result.Count >= options.MaxEvents) return;
            }
            pageToken = events.NextPageToken;
            if (string.IsNullOrEmpty(pageToken)) return;
        }
        // Reached only when this calendar's page limit runs out with pages left.
        warnings.Add("Un agenda contient beaucoup d'événements : sa liste est partielle.");
    }

    internal static GoogleAgendaEvent? ParseEvent(Event item,
        StoredGoogleAccount account, CalendarListEntry calendar,
        DateTimeOffset now, DateTimeOffset until)
    {
        // Cancelled events, events the user declined, and events without a start or end are
        // dropped.
        if (item.Status == "cancelled" || item.Attendees?.Any(person => person.Self == true && person.ResponseStatus == "declined") == true ||
            item.Start is null || item.End is null) return null;
        // All-day when Start has a date; End is parsed with the same flag.
        var allDay = !string.IsNullOrWhiteSpace(item.Start.Date);
        var start = EventDate(item.Start, calendar.TimeZone, allDay);
        var end = EventDate(item.End, calendar.TimeZone, allDay);
        // Kept only when it overlaps the window and has positive length; with now at 10:00, an
        // event from 09:00 to 11:00 is kept, while one from 08:00 to 10:00 is dropped because its
        // end equals now.
        if (end <= now || start >= until || end <= start) return null;
        // The user's renamed calendar title wins over the calendar's own name; the meeting link is
        // the first video entry point that IsMeetingLink accepts.
        return new(item.Id ?? "", account.Id, account.Email, calendar.SummaryOverride ?? calendar.Summary ?? "Agenda",
            string.IsNullOrWhiteSpace(item.Summary) ? "Événement sans titre" : item.Summary, start, end,
            allDay, item.Location, item.HtmlLink, item.ConferenceData?.EntryPoints?.FirstOrDefault(entry =>
                entry.EntryPointType == "video" && CalendarCompanion.IsMeetingLink(entry.Uri))?.Uri);
    }

    /// <summary>
    /// Timed values with a parsed offset are converted to local time; otherwise the text is read as
    /// a wall-clock time in the event's zone, then the calendar's zone, then UTC.
    /// </summary>
    private static DateTimeOffset EventDate(EventDateTime value, string? calendarZone, bool allDay)
    {
        if (!allDay && value.DateTimeDateTimeOffset is { } exact) return exact.ToLocalTime();
        var text = allDay ? value.Date : value.DateTimeRaw;
        if (text is null) throw new FormatException();
        // An all-day date parses as midnight of that day.
        var local = DateTime.SpecifyKind(DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
        var zone = string.IsNullOrWhiteSpace(value.TimeZone ?? calendarZone)
            ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(value.TimeZone ?? calendarZone!);
        // A wall-clock time skipped by a daylight saving jump is moved forward an hour, so 02:30
        // on a day that jumps from 02:00 to 03:00 becomes 03:30.
        if (zone.IsInvalidTime(local)) local = local.AddHours(1);
        return new(local, zone.GetUtcOffset(local));
    }

    /// <summary>
    /// Exceptions listed here become warnings for one account or calendar; any other exception
    /// stops the whole agenda read.
    /// </summary>
    private static bool IsExpected(Exception ex) =>
        ex is GoogleApiException or TokenResponseException or HttpRequestException or IOException or OperationCanceledException
            or GoogleCalendarException or JsonException or FormatException or TimeZoneNotFoundException or InvalidTimeZoneException;

    private sealed class TestableHttpFactory(HttpMessageHandler handler) : HttpClientFactory
    {
        /// <summary>
        /// Every client the library creates gets its own wrapper around the one injected handler.
        /// </summary>
        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => new BorrowedHandler(handler);
    }

    private sealed class BorrowedHandler(HttpMessageHandler handler) : HttpMessageHandler
    {
        /// <summary>
        /// disposeHandler is false, so disposing an API client or flow after each account leaves
        /// the shared injected handler usable.
        /// </summary>
        private readonly HttpMessageInvoker invoker = new(handler, disposeHandler: false);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            invoker.SendAsync(request, cancellationToken);
        protected override void Dispose(bool disposing)
        {
            if (disposing) invoker.Dispose();
            base.Dispose(disposing);
        }
    }
}
