using System.Security.Cryptography;
using System.Text;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;

namespace LanraRio;

public sealed partial class GoogleCalendarService
{
    /// <summary>
    /// Browser sign-in with PKCE, then the account (ID token's sub and e-mail) is added or its token
    /// replaced under a new generation, so that tasks still holding the old one cannot write it back.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        EnsureConfigured();
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This is 32 random bytes written as 64 hex characters. Google echoes it in the ID
            // token, and ReadIdToken compares it to tie the answer to this sign-in.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on either the caller's token or the authorization timeout.
            // The catch below tells the two apart.
            timeout.CancelAfter(options.AuthorizationTimeout);
            StoredGoogleAccount account;
            try
            {
                using var flow = CreateFlow(nonce: nonce);
                var receiver = options.CodeReceiverFactory();
                var redirectUri = receiver.RedirectUri;
                // codeVerifier never leaves this method until the token exchange, which is what
                // PKCE relies on.
                var request = flow.CreateAuthorizationCodeRequest(redirectUri, out var codeVerifier);
                var answer = await receiver.ReceiveCodeAsync(request, timeout.Token).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(answer.Error) || string.IsNullOrEmpty(answer.Code))
                {
                    throw new GoogleCalendarException(answer.Error == "access_denied"
                        ? "Connexion Google refusée : l'autorisation n'a pas été accordée."
                        : "Google n'a pas renvoyé d'autorisation valide. Réessayez la connexion.");
                }
                var token = await flow.ExchangeCodeForTokenAsync("lanrario", answer.Code, codeVerifier, redirectUri, timeout.Token).ConfigureAwait(false);
                var (id, email) = ReadIdToken(token.IdToken, nonce, options.Client!.ClientId);
                // Without a refresh token, the account could not be read once the access token
                // expires. It is refused rather than stored.
                if (string.IsNullOrWhiteSpace(token.RefreshToken))
                {
                    throw new GoogleCalendarException("Google n'a pas accordé d'accès durable à l'agenda. Retirez l'accès de LanraRio dans votre compte Google puis reconnectez-vous.");
                }
                account = new(id, email, token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeout.IsCancellationRequested)
            {
                throw new GoogleCalendarException("La connexion Google a expiré avant la fin de l'autorisation dans le navigateur. Réessayez.");
            }
            catch (TokenResponseException)
            {
                throw new GoogleCalendarException("Google a refusé l'échange d'autorisation. Réessayez la connexion.");
            }
            lock (stateLock)
            {
                // This is the last cancellation point. After Save the account counts as connected.
                cancellationToken.ThrowIfCancellationRequested();
                // The account is keyed by the ID token's sub. A known sub is replaced in place,
                // keeping list order, and a new one is appended.
                var updated = stored.Any(item => item.Id == account.Id)
                    ? stored.Select(item => item.Id == account.Id ? account : item).ToList()
                    : [.. stored, account];
                // Save runs before stored is reassigned, so a failing Save leaves memory matching
                // the file.
                store.Save(updated);
                stored = updated;
                PublishAccounts();
            }
        }
        finally
        {
            gate.Release();
        }
        // The event is raised outside gate and stateLock, so handlers can call back into the
        // service.
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The ID token comes straight from Google's token endpoint over TLS: only its claims are checked.</summary>
    private static (string Id, string Email) ReadIdToken(string? idToken, string nonce, string clientId)
    {
        GoogleJsonWebSignature.Payload? payload = null;
        var parts = idToken?.Split('.');
        if (parts is { Length: 3 })
        {
            try
            {
                // This converts base64url to base64 and restores padding. A length of 10 gets (4 -
                // 2) % 4 = 2 '=' characters, and a length of 12 gets none.
                var text = parts[1].Replace('-', '+').Replace('_', '/');
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
                payload = NewtonsoftJsonSerializer.Instance.Deserialize<GoogleJsonWebSignature.Payload>(json);
            }
            catch (Exception error) when (error is FormatException or Newtonsoft.Json.JsonException) { }
        }
        if (payload is null || string.IsNullOrWhiteSpace(payload.Subject) || string.IsNullOrWhiteSpace(payload.Email))
            throw new GoogleCalendarException("Google n'a pas renvoyé l'identité du compte. Réessayez la connexion.");
        // aud may hold several values, and this client's id must be among them.
        if (payload.Nonce != nonce || !payload.AudienceAsList.Contains(clientId))
            throw new GoogleCalendarException("La réponse de Google ne correspond pas à cette connexion. Réessayez.");
        return (payload.Subject, payload.Email);
    }
}
