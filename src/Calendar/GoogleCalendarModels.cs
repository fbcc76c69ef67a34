/*
 * Immutable records that carry calendar accounts, OAuth client credentials and agenda events, plus
 * an exception type that holds only a message. The result record returns events and warning
 * strings together in one value.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
namespace LanraRio.Calendar;

public class GoogleCalendarException(string message) : Exception(message);

internal sealed record GoogleOAuthClient(string ClientId, string ClientSecret);

public sealed record GoogleCalendarAccount(string Id, string Email);

/// <summary>
/// Each event carries its own account id and email, so one list can mix events from several
/// accounts. MeetingLink is null when not given.
/// </summary>
public sealed record GoogleAgendaEvent(
    string Id,
    string AccountId,
    string AccountEmail,
    string CalendarName,
    string Title,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool AllDay,
    string Location,
    string HtmlLink,
    string? MeetingLink = null);

public sealed record GoogleAgendaResult(
    IReadOnlyList<GoogleAgendaEvent> Events,
    IReadOnlyList<string> Warnings);
