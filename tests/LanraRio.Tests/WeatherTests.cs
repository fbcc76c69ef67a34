/*
 * Tests drive WeatherService through a fake HTTP handler that records each request URL and replies
 * with a fixed status and a body. One test checks that a forecast reply becomes a current reading
 * with hourly and daily figures while the culture is fr-FR. Another checks that city search builds
 * place names and skips missing regions. A theory checks that bad replies end in one of a few
 * exception types.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace LanraRio.Tests;

public sealed class WeatherTests
{
    /// <summary>
    /// The expected reading drops the 13:00 slot, which is before the current time of 14:15, and
    /// turns the null precipitation at 15:00 into 0.
    /// </summary>
    private const string Forecast = """
        {"current":{"time":"2025-01-10T14:15","temperature_2m":7.4,"apparent_temperature":4.6,"weather_code":3,"wind_speed_10m":18.2},
         "hourly":{"time":["2025-01-10T13:00","2025-01-10T14:00","2025-01-10T15:00"],"temperature_2m":[7.1,7.4,6.9],"precipitation_probability":[5,20,null]},
         "daily":{"time":["2025-01-10","2025-01-11"],"temperature_2m_max":[8.3,9.0],"temperature_2m_min":[2.1,3.0]}}
        """;

    [Fact]
    public async Task CurrentWeatherIsReadFromOneForecastRequestInThePlacesTime()
    {
        var handler = new Answer(HttpStatusCode.OK, Forecast);
        var culture = CultureInfo.CurrentCulture;
        // Under fr-FR the URL must still print 48.85 with a dot, and the description is expected
        // in French; the finally block restores the culture for other tests.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            var reading = await new WeatherService(handler).GetCurrentAsync(new WeatherLocation("Paris, Île-de-France, France", 48.85, 2.35), default);
            // A single recorded request shows that current, hourly and daily data come from one
            // call.
            var url = Assert.Single(handler.Requests);
            Assert.StartsWith("https://api.open-meteo.com/v1/forecast?latitude=48.85&longitude=2.35&", url);
            Assert.Contains("timezone=auto", url);
            Assert.Contains("current=temperature_2m,apparent_temperature,weather_code,wind_speed_10m", url);
            // The daily minimum 2.1 and maximum 8.3 are the first daily entries, those for
            // 2025-01-10, the current day.
            Assert.Equal(("\uE753", "Couvert", 7.4, 4.6, 18.2, (double?)2.1, (double?)8.3),
                (reading.Glyph, reading.Description, reading.Temperature, reading.FeelsLike, reading.WindSpeed, reading.DailyMinimumTemperature, reading.DailyMaximumTemperature));
            Assert.Equal([new WeatherHour(new DateTime(2025, 1, 10, 14, 0, 0), 7.4, 20), new WeatherHour(new DateTime(2025, 1, 10, 15, 0, 0), 6.9, 0)], reading.HourlyForecast);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task CitySearchNamesPlacesAndSkipsWhatIsMissing()
    {
        var handler = new Answer(HttpStatusCode.OK, """
            {"results":[{"name":"Saint-Étienne","latitude":45.43,"longitude":4.39,"admin1":"Auvergne-Rhône-Alpes","country":"France"},
                        {"name":"Monaco","latitude":43.73,"longitude":7.42,"country":"Monaco"}]}
            """);
        var service = new WeatherService(handler);

        var places = await service.SearchAsync(" Saint-Étienne ", default);

        Assert.Equal([new WeatherLocation("Saint-Étienne, Auvergne-Rhône-Alpes, France", 45.43, 4.39), new WeatherLocation("Monaco", 43.73, 7.42)], places);
        // The spaces around the query are trimmed, and É is percent-encoded as its UTF-8 bytes
        // %C3%89.
        Assert.Equal("https://geocoding-api.open-meteo.com/v1/search?name=Saint-%C3%89tienne&count=10&language=fr&format=json", Assert.Single(handler.Requests));
        // A blank query returns an empty list without a request, so the count stays at one.
        Assert.Empty(await service.SearchAsync("  ", default));
        Assert.Single(handler.Requests);
        // A reply with no results array gives an empty list, not an error.
        handler.Body = """{"generationtime_ms":0.2}""";
        Assert.Empty(await service.SearchAsync("Zzzx", default));
    }

    /// <summary>
    /// The cases are an HTTP error status, truncated JSON, a missing current block and a time that
    /// is not in ISO form.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":true,"reason":"Latitude must be in range of -90 to 90°."}""")]
    [InlineData(HttpStatusCode.OK, """{"current":{"time":"2025-01-10T14:15",""")]
    [InlineData(HttpStatusCode.OK, """{"hourly":{},"daily":{}}""")]
    [InlineData(HttpStatusCode.OK, """{"current":{"time":"10/01/2025 14h"},"hourly":{},"daily":{}}""")]
    public async Task MalformedForecastEndsInAnExceptionTheIslandCatches(HttpStatusCode status, string body)
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new WeatherService(new Answer(status, body)).GetCurrentAsync(new WeatherLocation("Paris", 48.85, 2.35), default));
        // The type name is the failure message, so an unexpected exception is named.
        Assert.True(error is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException, error.GetType().Name);
    }

    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];
        public string Body { get; set; } = body;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.AbsoluteUri);
            // Body is read at send time, so changing it affects only later requests.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(Body, Encoding.UTF8, "application/json") });
        }
    }
}
