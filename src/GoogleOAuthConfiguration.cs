/*
 * Reads the client credentials bundled as a JSON resource in the assembly and returns either a
 * client built from them or a French error message, never both. LoadEmbedded opens the manifest
 * resource and hands the stream to Parse. A missing resource yields MissingMessage, and unreadable
 * content yields InvalidMessage. Parse accepts only the desktop "installed" section.
 */
using System.Text.Json;

internal static class GoogleOAuthConfiguration
{
    public const string ResourceName = "LanraRio.GoogleOAuth.json";
    public const string MissingMessage = "La connexion Google n'est pas configurée dans cette version d'LanraRio (identifiants OAuth de l'application absents).";
    public const string InvalidMessage = "La configuration OAuth Google intégrée à LanraRio est illisible ou incomplète.";
    public const string NotDesktopMessage = "La configuration OAuth Google intégrée à LanraRio doit être un client de type « Application de bureau ».";

    public static (GoogleOAuthClient? Client, string? Error) LoadEmbedded()
    {
        try
        {
            using var stream = typeof(GoogleOAuthConfiguration).Assembly.GetManifestResourceStream(ResourceName);
            return stream is null
                ? (null, MissingMessage)
                : Parse(stream);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return (null, InvalidMessage);
        }
    }

    public static (GoogleOAuthClient? Client, string? Error) Parse(Stream stream)
    {
        try
        {
            using var document = JsonDocument.Parse(stream);
            // Only the "installed" section is accepted; a root that lacks it but has "web" gets
            // the desktop-specific message, and any other shape gets the generic one.
            if (!document.RootElement.TryGetProperty("installed", out var installed))
                return (null, document.RootElement.TryGetProperty("web", out _) ? NotDesktopMessage : InvalidMessage);

            // A missing key makes GetProperty throw KeyNotFoundException, and a non-string value
            // makes GetString throw InvalidOperationException; both end in InvalidMessage through
            // the catch below.
            var clientId = installed.GetProperty("client_id").GetString();
            var clientSecret = installed.GetProperty("client_secret").GetString();
            // Blank or whitespace-only values are rejected; accepted values are trimmed, so " abc
            // " becomes "abc".
            return string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret)
                ? (null, InvalidMessage)
                : (new GoogleOAuthClient(clientId.Trim(), clientSecret.Trim()), null);
        }
        catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (null, InvalidMessage);
        }
    }
}
