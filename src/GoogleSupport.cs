/*
 * Holds the settings, persisted account records and browser callback receiver used by the calendar
 * service. GoogleAccountStore keeps the whole account list in one file encrypted with Windows
 * DPAPI for the current user. Load checks every record before returning the list. Save writes to a
 * temporary file and then moves it over the target. GoogleBrowserCodeReceiver wraps the library's
 * loopback receiver and shows a fixed French confirmation page.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

internal sealed class GoogleCalendarServiceOptions
{
    public GoogleOAuthClient? Client { get; init; }
    public string? ConfigurationError { get; init; }
    public string StorePath { get; init; } = GoogleCalendarService.DefaultStorePath;
    /// <summary>
    /// The clock and the receiver factory can be replaced, for example in tests, so that neither
    /// the real time nor a real browser sign-in is required.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.Now;
    public Func<ICodeReceiver> CodeReceiverFactory { get; init; } = () => new GoogleBrowserCodeReceiver();
    public HttpMessageHandler? HttpHandler { get; init; }
    public TimeSpan AuthorizationTimeout { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan AgendaWindow { get; init; } = TimeSpan.FromDays(7);
    public int CalendarPageSize { get; init; } = 250;
    public int MaxCalendarPages { get; init; } = 10;
    public int MaxCalendarsPerAccount { get; init; } = 50;
    public int EventPageSize { get; init; } = 250;
    public int MaxEventPagesPerCalendar { get; init; } = 4;
    public int MaxEvents { get; init; } = 500;
    public bool DisableRetries { get; init; }
}

internal sealed record StoredGoogleAccount(string Id, string Email, TokenResponse Token)
{
    /// <summary>
    /// Each newly constructed record gets a fresh 32-character hex value. A deserialized record
    /// keeps the stored value when one is present.
    /// </summary>
    public string Generation { get; init; } = Guid.NewGuid().ToString("N");
}

internal sealed class GoogleAccountStore
{
    /// <summary>
    /// Extra DPAPI entropy. Changing these bytes makes existing files fail to decrypt, which then
    /// surfaces as the unreadable-connections error.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LanraRio.GoogleCalendar.v1");
    private readonly string path;

    /// <summary>
    /// The path is resolved once, so a later change of working directory does not move the store.
    /// </summary>
    public GoogleAccountStore(string path) => this.path = Path.GetFullPath(path);

    public IReadOnlyList<StoredGoogleAccount> Load()
    {
        byte[]? cleartext = null;
        try
        {
            cleartext = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            var accounts = JsonSerializer.Deserialize<List<StoredGoogleAccount>>(cleartext) ?? throw new JsonException();
            // A record is rejected if it is null, has a blank id or email, or lacks a token or
            // refresh token. The list is also rejected when ids repeat under ordinal comparison.
            // Any failure is rethrown as JsonException so it reaches the unreadable-file message.
            if (accounts.Any(item => item is null || string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Email) || item.Token is null || string.IsNullOrWhiteSpace(item.Token.RefreshToken)) ||
                accounts.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != accounts.Count)
            {
                throw new JsonException();
            }

            return accounts;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder means no accounts have been saved yet.
            return [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // The protected file is left in place so the user can restore or remove it.
            throw new GoogleCalendarException("Les connexions Google enregistrées sont illisibles. Le fichier protégé a été conservé ; restaurez-le ou retirez-le avant de reconnecter vos comptes.");
        }
        finally
        {
            // The decrypted JSON is wiped whether loading succeeded or failed.
            if (cleartext is not null) CryptographicOperations.ZeroMemory(cleartext);
        }
    }

    public void Save(IReadOnlyList<StoredGoogleAccount> accounts)
    {
        var cleartext = JsonSerializer.SerializeToUtf8Bytes(accounts);
        // A unique name beside the target keeps the later move inside the same directory.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var protectedBytes = ProtectedData.Protect(cleartext, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporaryPath, protectedBytes);
            // The target is replaced only after the full write succeeds, so a failed write leaves
            // the previous file intact.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new GoogleCalendarException("Impossible d'enregistrer les connexions Google protégées sur cet appareil.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(cleartext);
            // Removes the temporary file when the move did not happen.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}

internal sealed class GoogleBrowserCodeReceiver : ICodeReceiver
{
    /// <summary>
    /// ForceLoopbackIp makes the redirect URI use the loopback IP address instead of the localhost
    /// name.
    /// </summary>
    private readonly LocalServerCodeReceiver receiver = new(BrowserResponse, LocalServerCodeReceiver.CallbackUriChooserStrategy.ForceLoopbackIp);

    private const string BrowserResponse = """
        <!doctype html><html lang="fr"><meta charset="utf-8"><title>LanraRio</title><body style="background:#080a0d;color:white;font-family:system-ui;padding:48px"><h1>LanraRio</h1><p>Retour Google reçu. Revenez dans LanraRio pour terminer la connexion.</p></body></html>
        """;

    public string RedirectUri => receiver.RedirectUri;
    public Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken cancellationToken) => receiver.ReceiveCodeAsync(url, cancellationToken);
}
