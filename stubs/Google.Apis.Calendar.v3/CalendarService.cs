// Stands in for Google.Apis.Calendar.v3, which no registry serves here: only what LanraRio calls.
#nullable disable
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

public class CalendarService : BaseClientService
{
    public static class Scope
    {
        public const string CalendarCalendarlistReadonly = "https://www.googleapis.com/auth/calendar.calendarlist.readonly";
        public const string CalendarEventsReadonly = "https://www.googleapis.com/auth/calendar.events.readonly";
    }

    /// <summary>
    /// Only CalendarList and Events are built here, whereas the library's service also exposes
    /// other resources such as Calendars, Acl and Settings.
    /// </summary>
    public CalendarService(Initializer initializer) : base(initializer)
    {
        CalendarList = new(this);
        Events = new(this);
    }

    public override string Name => "calendar";
    public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
    public override string BasePath => "calendar/v3/";
    public override IList<string> Features => [];
    public virtual CalendarListResource CalendarList { get; }
    public virtual EventsResource Events { get; }
}

/// <summary>A GET request whose parameters are its properties marked with [RequestParameter].</summary>
public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
{
    protected CalendarRequest(IClientService service) : base(service) => InitParameters();

    public override string HttpMethod => "GET";

    /// <summary>
    /// Only the properties' own parameters are registered here, unlike the library's Calendar base
    /// request, which also registers standard ones such as alt, fields, key and prettyPrint.
    /// </summary>
    protected override void InitParameters()
    {
        base.InitParameters();
        foreach (var property in GetType().GetProperties())
        {
            if (Attribute.GetCustomAttribute(property, typeof(RequestParameterAttribute)) is not RequestParameterAttribute parameter) continue;
            var path = parameter.Type == RequestParameterType.Path;
            RequestParameters.Add(parameter.Name, new Parameter { Name = parameter.Name, IsRequired = path, ParameterType = path ? "path" : "query" });
        }
    }
}

public class CalendarListResource(IClientService service)
{
    public virtual ListRequest List() => new(service);

    public class ListRequest(IClientService service) : CalendarRequest<Data.CalendarList>(service)
    {
        [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
        [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
        [RequestParameter("showDeleted", RequestParameterType.Query)] public virtual bool? ShowDeleted { get; set; }
        [RequestParameter("showHidden", RequestParameterType.Query)] public virtual bool? ShowHidden { get; set; }
        public override string MethodName => "list";
        public override string RestPath => "users/me/calendarList";
    }
}

public class EventsResource(IClientService service)
{
    public virtual ListRequest List(string calendarId) => new(service, calendarId);

    public class ListRequest(IClientService service, string calendarId) : CalendarRequest<Data.Events>(service)
    {
        /// <summary>
        /// Only startTime is defined in this stub, while the library's enum also has Updated.
        /// </summary>
        public enum OrderByEnum { [StringValue("startTime")] StartTime }

        [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; } = calendarId;
        [RequestParameter("timeMin", RequestParameterType.Query)] public virtual string TimeMinRaw { get; set; }
        [RequestParameter("timeMax", RequestParameterType.Query)] public virtual string TimeMaxRaw { get; set; }
        public virtual DateTimeOffset? TimeMinDateTimeOffset
        {
            get => Utilities.GetDateTimeOffsetFromString(TimeMinRaw);
            set => TimeMinRaw = Utilities.GetStringFromDateTimeOffset(value);
        }
        public virtual DateTimeOffset? TimeMaxDateTimeOffset
        {
            get => Utilities.GetDateTimeOffsetFromString(TimeMaxRaw);
            set => TimeMaxRaw = Utilities.GetStringFromDateTimeOffset(value);
        }
        [RequestParameter("singleEvents", RequestParameterType.Query)] public virtual bool? SingleEvents { get; set; }
        [RequestParameter("showDeleted", RequestParameterType.Query)] public virtual bool? ShowDeleted { get; set; }
        [RequestParameter("orderBy", RequestParameterType.Query)] public virtual OrderByEnum? OrderBy { get; set; }
        [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
        [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
        public override string MethodName => "list";
        public override string RestPath => "calendars/{calendarId}/events";
    }
}
