/*
 * Wraps a JSON-over-HTTP account service: sign-in or registration, email verification, profile,
 * quota, history, payments and two download queues. The constructor builds one HttpClient with a
 * checked base address and two headers that go on every request, one of them a per-device guest
 * key kept on disk. SignInAsync stores a bearer token and the profile. The account methods attach
 * that token through Authorized, which throws before sending if no sign-in has succeeded, and
 * SignOutAsync clears it. Every response passes through EnsureSuccessAsync, which turns a failure
 * status into an exception built from the JSON error body.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace YoutubeDownloader;

internal sealed class AccountClient : IDisposable
{
    /// <summary>
    /// Uses HTTPS and ends in '/', so it passes both constructor checks.
    /// </summary>
    public static Uri DefaultBaseUri { get; } = new("https://account-service.example/app/api/");
    private readonly HttpClient _http;
    /// <summary>
    /// Set only by a successful SignInAsync and cleared only by a successful SignOutAsync; null
    /// means Authorized refuses to build a request.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Filled by SignInAsync and RefreshProfileAsync, and reset to null together with the token on
    /// sign-out.
    /// </summary>
    public AccountProfile? Profile { get; private set; }

    public AccountClient(Uri baseUri, HttpMessageHandler? handler = null)
    {
        if (!baseUri.IsAbsoluteUri || baseUri.UserInfo.Length > 0 || baseUri.Query.Length > 0 || baseUri.Fragment.Length > 0 ||
            (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp || !IPAddress.TryParse(baseUri.Host, out var local) || !IPAddress.IsLoopback(local))))
            throw new ArgumentException("El servicio debe usar HTTPS o una dirección local de prueba.", nameof(baseUri));
        // Relative paths replace the last segment of a base without a trailing slash: "/app/api"
        // plus "account/login" resolves to "/app/account/login", not "/app/api/account/login".
        if (!baseUri.AbsolutePath.EndsWith('/')) throw new ArgumentException("La dirección debe terminar en /.", nameof(baseUri));
        // Redirects are off only for the default handler; a caller-supplied handler keeps its own
        // settings. With an infinite timeout, only the cancellation tokens can end a stalled
        // request.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = baseUri, Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.Add("X-SuperTube-Request", "1");
        // Read once here, so every request from this instance, including those without a bearer
        // token, carries the same guest key.
        _http.DefaultRequestHeaders.Add("X-SuperTube-Guest-Key", LoadGuestDeviceKey());
    }

    /// <summary>
    /// Returns the stored key if the file holds a well-formed one; otherwise it writes a new key
    /// over the file. If the folder or file can't be read or written, it returns a fresh key that
    /// is not saved, so the next run gets a different one.
    /// </summary>
    private static string LoadGuestDeviceKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvilio", "YoutubeDownloader");
        var path = Path.Combine(directory, "guest-device.key");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // The pattern matches the output of the generation step below, so a truncated or
                // edited file fails here and is replaced.
                if (Regex.IsMatch(existing, "^[A-Za-z0-9_-]{43}$")) return existing;
            }
            Directory.CreateDirectory(directory);
            // 32 bytes encode to 44 Base64 characters ending in one '='. Trimming it leaves 43,
            // and swapping '+' and '/' gives a URL-safe value that the pattern above accepts.
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            File.WriteAllText(path, key);
            return key;
        }
        catch (IOException) { return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        catch (UnauthorizedAccessException) { return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }

    public async Task<AccountProfile> SignInAsync(string email, string password, string? nickname = null, CancellationToken cancellationToken = default)
    {
        // A null nickname selects login, and any nickname, even an empty one, selects
        // registration. The nickname field is sent in both cases.
        using var request = new HttpRequestMessage(HttpMethod.Post, nickname is null ? "account/login" : "account/register")
        {
            Content = JsonContent.Create(new { email, password, nickname })
        };
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var login = await response.Content.ReadFromJsonAsync<AccountLogin>(cancellationToken) ?? throw new InvalidDataException("Respuesta de cuenta vacía.");
        // Checked before the token is stored, so an unverified account leaves the client signed
        // out.
        if (login.VerificationRequired)
            throw new EmailVerificationRequiredException(login.Message ?? "Verifica tu correo antes de iniciar sesión.");
        if (string.IsNullOrEmpty(login.Token) || login.Account is null) throw new InvalidDataException("Respuesta de cuenta inválida.");
        // The token and profile are stored only after the response has both, so a partial reply
        // changes no state.
        _token = login.Token; Profile = login.Account; return Profile;
    }

    public async Task VerifyEmailAsync(string token, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("account/verify-email", new { token }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task ResendVerificationAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("account/resend-verification", new { email, password }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<AccountUsage>> HistoryAsync(CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "account/history");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body or missing list gives an empty history, while the payment and queue calls
        // throw in that case.
        return (await response.Content.ReadFromJsonAsync<AccountHistory>(cancellationToken))?.Entries ?? [];
    }

    public async Task<AccountProfile> RefreshProfileAsync(CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "account/me");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var account = (await response.Content.ReadFromJsonAsync<AccountProfileResponse>(cancellationToken))?.Account
            ?? throw new InvalidDataException("Cuenta inválida.");
        Profile = account;
        return Profile;
    }

    public async Task<AccountQuota> QuotaAsync(CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "account/quota");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AccountQuota>(cancellationToken) ?? throw new InvalidDataException("Cuota inválida.");
    }

    public async Task<IReadOnlyList<AccountPayment>> PaymentsAsync(CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "account/payments");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AccountPayments>(cancellationToken))?.Entries ?? throw new InvalidDataException("Pagos inválidos.");
    }

    public async Task<IReadOnlyList<AccountQueueItem>> QueueAsync(CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "account/queue");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AccountQueueResponse>(cancellationToken))?.Entries ?? throw new InvalidDataException("Cola inválida.");
    }

    public async Task<IReadOnlyList<long>> EnqueueAsync(IReadOnlyList<AccountQueueInput> items, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "account/queue/add");
        request.Content = JsonContent.Create(new { items });
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var queue = await response.Content.ReadFromJsonAsync<AccountQueueResponse>(cancellationToken) ?? throw new InvalidDataException("Cola inválida.");
        // The service must return one id per submitted item. For example, three items with two ids
        // returned throws, even though the service may already have queued some of them.
        if (queue.Added is null || queue.Added.Length != items.Count) throw new InvalidDataException("No se confirmaron todos los elementos de la cola.");
        return queue.Added;
    }

    public async Task RemoveQueueItemAsync(long id, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "account/queue/remove");
        request.Content = JsonContent.Create(new { id });
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Sent without a bearer token, so only the default headers identify the caller. This also
    /// works when signed out.
    /// </summary>
    public async Task<IReadOnlyList<AccountQueueItem>> FreeQueueAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync("account/free-queue", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AccountQueueResponse>(cancellationToken))?.Entries
            ?? throw new InvalidDataException("Cola gratuita inválida.");
    }

    public async Task<IReadOnlyList<long>> EnqueueFreeAsync(IReadOnlyList<AccountQueueInput> items, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("account/free-queue/add", new { items }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var queue = await response.Content.ReadFromJsonAsync<AccountQueueResponse>(cancellationToken)
            ?? throw new InvalidDataException("Cola gratuita inválida.");
        if (queue.Added is null || queue.Added.Length != items.Count) throw new InvalidDataException("No se confirmaron todos los elementos de la cola gratuita.");
        return queue.Added;
    }

    public async Task RemoveFreeQueueItemAsync(long id, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("account/free-queue/remove", new { id }, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "account/logout");
        request.Content = JsonContent.Create(new { });
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Cleared only after the service confirms. If the logout request fails or is cancelled,
        // the token and profile stay in place.
        _token = null; Profile = null;
    }

    /// <summary>
    /// The token goes on each request rather than in the default headers, so the free-queue and
    /// verification calls never send it.
    /// </summary>
    private HttpRequestMessage Authorized(HttpMethod method, string path)
    {
        if (_token is null) throw new InvalidOperationException("Inicia sesión antes de continuar.");
        return new HttpRequestMessage(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) } };
    }

    /// <summary>
    /// An empty or non-JSON failure body is caught as a JsonException, which gives the status-code
    /// message: a 503 with no body yields "El servicio respondió 503.".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null, code = null;
        try
        {
            using var error = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
            if (error.RootElement.TryGetProperty("error", out var value)) message = value.GetString();
            if (error.RootElement.TryGetProperty("code", out var codeValue)) code = codeValue.GetString();
        }
        catch (JsonException) { }
        // These two service codes become the same verification exception that SignInAsync throws,
        // so callers handle an unverified email in one way wherever it is reported.
        if (code is "EMAIL_UNVERIFIED" or "EMAIL_DELIVERY_FAILED")
            throw new EmailVerificationRequiredException(message ?? "Verifica tu correo.");
        throw new HttpRequestException(message ?? $"El servicio respondió {(int)response.StatusCode}.");
    }

    /// <summary>
    /// HttpClient built over a handler disposes that handler too, including one passed to the
    /// constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
    private sealed record AccountLogin(string? Token, AccountProfile? Account, bool VerificationRequired = false, string? Message = null);
    private sealed record AccountHistory(AccountUsage[]? Entries);
    private sealed record AccountProfileResponse(AccountProfile? Account);
    private sealed record AccountPayments(AccountPayment[]? Entries);
    /// <summary>
    /// Shared by the queue list and queue add calls. List replies fill Entries, and add replies
    /// fill Added with the new item ids.
    /// </summary>
    private sealed record AccountQueueResponse(AccountQueueItem[]? Entries, long[]? Added);
}
