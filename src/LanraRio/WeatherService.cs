/*
 * Fetches current conditions, an hourly forecast and daily extremes from the Open-Meteo forecast
 * endpoint, and searches places through its geocoding endpoint. Both requests go through
 * GetJsonAsync, which throws on a non-success status and returns a parsed document that the caller
 * disposes. Two switch tables turn weather codes into a glyph and a French description. A missing
 * property makes GetProperty throw, and that exception is left to the caller.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace LanraRio;

public sealed record WeatherLocation(string Name, double Latitude, double Longitude);

public sealed record WeatherHour(DateTime Time, double Temperature, int RainProbability);

public sealed record WeatherReading(string Glyph, string Description, double Temperature, double FeelsLike, double WindSpeed,
    double? DailyMinimumTemperature, double? DailyMaximumTemperature, IReadOnlyList<WeatherHour> HourlyForecast);

/// <summary>Météo du lieu choisi et recherche de villes sur Open-Meteo (sans clé, CC BY 4.0).</summary>
public sealed class WeatherService
{
    private readonly HttpClient client;

    public WeatherService() : this(new HttpClientHandler()) { }

    /// <summary>
    /// The 20-second timeout applies to each request.
    /// </summary>
    public WeatherService(HttpMessageHandler handler) => client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<WeatherReading> GetCurrentAsync(WeatherLocation location, CancellationToken token)
    {
        // Formatting with the invariant culture keeps a dot as decimal separator, so a latitude
        // prints as 48.85 even under a French culture.
        var url = string.Create(CultureInfo.InvariantCulture,
            $"https://api.open-meteo.com/v1/forecast?latitude={location.Latitude}&longitude={location.Longitude}&current=temperature_2m,apparent_temperature,weather_code,wind_speed_10m&hourly=temperature_2m,precipitation_probability&daily=temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=2");
        using var document = await GetJsonAsync(url, token);
        var root = document.RootElement;
        var current = root.GetProperty("current");
        var hourly = root.GetProperty("hourly");
        var daily = root.GetProperty("daily");
        var now = ParseTime(current.GetProperty("time"));
        // Cuts the current location time down to the hour, so 14:37 becomes 14:00 and the hour in
        // progress stays in the forecast.
        var thisHour = now.Date.AddHours(now.Hour);
        // Zip pairs the three arrays by position and stops at the shortest one. A null rain
        // probability becomes 0. Other values are rounded to the nearest integer, with ties going
        // to the even number, so 12.5 gives 12.
        var hours = hourly.GetProperty("time").EnumerateArray()
            .Zip(hourly.GetProperty("temperature_2m").EnumerateArray(), hourly.GetProperty("precipitation_probability").EnumerateArray())
            .Select(item => new WeatherHour(ParseTime(item.First), item.Second.GetDouble(),
                item.Third.ValueKind == JsonValueKind.Null ? 0 : (int)Math.Round(item.Third.GetDouble())))
            .Where(hour => hour.Time >= thisHour)
            .ToList();
        var code = current.GetProperty("weather_code").GetInt32();
        return new WeatherReading(Glyph(code), Describe(code), current.GetProperty("temperature_2m").GetDouble(),
            current.GetProperty("apparent_temperature").GetDouble(), current.GetProperty("wind_speed_10m").GetDouble(),
            FirstOrNull(daily.GetProperty("temperature_2m_min")), FirstOrNull(daily.GetProperty("temperature_2m_max")), hours);
    }

    public async Task<IReadOnlyList<WeatherLocation>> SearchAsync(string name, CancellationToken token)
    {
        // Blank input returns an empty list without sending a request.
        if (string.IsNullOrWhiteSpace(name)) return [];
        using var document = await GetJsonAsync(
            $"https://geocoding-api.open-meteo.com/v1/search?name={Uri.EscapeDataString(name.Trim())}&count=10&language=fr&format=json", token);
        // A missing "results" property is handled as an empty result.
        if (!document.RootElement.TryGetProperty("results", out var results)) return [];
        return results.EnumerateArray().Select(place => new WeatherLocation(
            string.Join(", ", new[] { place.GetProperty("name").GetString(), Text(place, "admin1"), Text(place, "country") }
                .Where(part => !string.IsNullOrWhiteSpace(part)).Distinct()),
            place.GetProperty("latitude").GetDouble(), place.GetProperty("longitude").GetDouble())).ToList();
    }

    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken token)
    {
        using var response = await client.GetAsync(url, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // Returned without being disposed; each caller disposes it with using var.
        return await JsonDocument.ParseAsync(stream, default, token);
    }

    /// <summary>
    /// Expects minutes and no seconds. Any other shape throws FormatException.
    /// </summary>
    private static DateTime ParseTime(JsonElement value) =>
        DateTime.ParseExact(value.GetString() ?? "", "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty array yields a default element whose kind is Undefined, so the pattern fails and
    /// the result is null, as it is for a null first value.
    /// </summary>
    private static double? FirstOrNull(JsonElement values) =>
        values.EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.Number } first ? first.GetDouble() : null;

    /// <summary>
    /// Returns null when the property is absent or not a string.
    /// </summary>
    private static string? Text(JsonElement place, string property) =>
        place.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    // Glyphes Segoe MDL2 Assets : Brightness, Cloud, Drop, Frigid, LightningBolt, Unknown.
    private static string Glyph(int code) => code switch
    {
        0 or 1 => "\uE706",
        2 or 3 or 45 or 48 => "\uE753",
        >= 51 and <= 67 or >= 80 and <= 82 => "\uEB42",
        >= 71 and <= 77 or 85 or 86 => "\uE9CA",
        >= 95 and <= 99 => "\uE945",
        _ => "\uE9CE"
    };

    /// <summary>
    /// Codes not listed here, such as 4 or 50, get the unknown-conditions text.
    /// </summary>
    private static string Describe(int code) => code switch
    {
        0 => "Ciel dégagé",
        1 => "Plutôt dégagé",
        2 => "Partiellement nuageux",
        3 => "Couvert",
        45 => "Brouillard",
        48 => "Brouillard givrant",
        51 => "Bruine légère",
        53 => "Bruine modérée",
        55 => "Bruine dense",
        56 or 57 => "Bruine verglaçante",
        61 => "Pluie faible",
        63 => "Pluie modérée",
        65 => "Pluie forte",
        66 or 67 => "Pluie verglaçante",
        71 => "Neige faible",
        73 => "Neige modérée",
        75 => "Neige forte",
        77 => "Grains de neige",
        80 => "Averses faibles",
        81 => "Averses modérées",
        82 => "Averses violentes",
        85 or 86 => "Averses de neige",
        95 => "Orage",
        96 or 99 => "Orage avec grêle",
        _ => "Conditions inconnues"
    };
}
