/*
 * Exposes a calendar service with connected accounts: callers check IsConfigured and
 * ConfigurationError, connect or disconnect accounts by id, fetch an agenda, and listen to
 * AccountsChanged; each async call takes a cancellation token.
 */
using System.Text.Json;

namespace LanraRio.Core;

public interface IGoogleCalendarService
{
    event EventHandler AccountsChanged;
    bool IsConfigured { get; }
    string ConfigurationError { get; }
    IReadOnlyList<GoogleCalendarAccount> Accounts { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    Task DisconnectAsync(string accountId, CancellationToken cancellationToken);
    Task<GoogleAgendaResult> GetAgendaAsync(CancellationToken cancellationToken);
}
