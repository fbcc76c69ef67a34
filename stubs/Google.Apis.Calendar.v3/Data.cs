// Stands in for Google.Apis.Calendar.v3 (its Data namespace): only the fields LanraRio reads.
#nullable disable
using System.Globalization;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class CalendarList
{
    [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
    [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
}

public class CalendarListEntry
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("summary")] public virtual string Summary { get; set; }
    [JsonProperty("summaryOverride")] public virtual string SummaryOverride { get; set; }
    [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
    [JsonProperty("accessRole")] public virtual string AccessRole { get; set; }
    [JsonProperty("deleted")] public virtual bool? Deleted { get; set; }
    [JsonProperty("hidden")] public virtual bool? Hidden { get; set; }
}

public class Events
{
    [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
    [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
}

public class Event
{
    [JsonProperty("id")] public virtual string Id { get; set; }
    [JsonProperty("status")] public virtual string Status { get; set; }
    [JsonProperty("summary")] public virtual string Summary { get; set; }
    [JsonProperty("location")] public virtual string Location { get; set; }
    [JsonProperty("htmlLink")] public virtual string HtmlLink { get; set; }
    [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
    [JsonProperty("end")] public virtual EventDateTime End { get; set; }
    [JsonProperty("attendees")] public virtual IList<EventAttendee> Attendees { get; set; }
    [JsonProperty("conferenceData")] public virtual ConferenceData ConferenceData { get; set; }
}

public class EventDateTime
{
    /// <summary>All-day events: "yyyy-mm-dd".</summary>
    [JsonProperty("date")] public virtual string Date { get; set; }
    /// <summary>The RFC 3339 text as the API sent it.</summary>
    [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
    [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }

    /// <summary><see cref="DateTimeRaw"/> read as an exact instant; null when absent or without an offset.</summary>
    [JsonIgnore]
    public virtual DateTimeOffset? DateTimeDateTimeOffset =>
        DateTimeRaw is null || DateTime.Parse(DateTimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).Kind == DateTimeKind.Unspecified
            ? null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture);
}

public class EventAttendee
{
    [JsonProperty("self")] public virtual bool? Self { get; set; }
    [JsonProperty("responseStatus")] public virtual string ResponseStatus { get; set; }
}

public class ConferenceData
{
    [JsonProperty("entryPoints")] public virtual IList<EntryPoint> EntryPoints { get; set; }
}

public class EntryPoint
{
    [JsonProperty("entryPointType")] public virtual string EntryPointType { get; set; }
    [JsonProperty("uri")] public virtual string Uri { get; set; }
}
