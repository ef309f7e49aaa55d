/*
 * Fakes the account service in memory so the self-check can drive the account client through
 * sign-up, verification, login and both queues without a network. Each request is routed on the
 * part of its path from "account/" onwards. Registration and resend only raise a flag, and login
 * answers EMAIL_UNVERIFIED until verify-email has received the expected code. The guest free-queue
 * routes answer without any token, while every other route demands the fixed bearer token or
 * returns 401. Both queues are lists that live as long as the handler, and one counter numbers new
 * items in either of them.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace YoutubeDownloader;

/// <summary>
/// The self-check's in-process account service: answers AccountClient's routes for one synthetic
/// premium account (nickname "test", verified with the code "synthetic-code") without a network.
/// The guest's free queue already holds one video; queueing the same video again gives its id back.
/// </summary>
internal sealed class AccountClientTestHandler : HttpMessageHandler
{
    private const string Token = "synthetic-token";
    private const string Code = "synthetic-code";
    private bool _verified;
    /// <summary>
    /// Shared by both queues: each added item takes the current value, and the counter is then
    /// incremented.
    /// </summary>
    private long _nextId = 12;
    private readonly List<AccountQueueItem> _queue = [];
    private readonly List<AccountQueueItem> _freeQueue = [new(13, "MtN1YnoL46Q", "Invitado", "video", "mp4", "2026-01-01T00:00:00Z")];

    /// <summary>Set once the service was asked to send a verification code.</summary>
    public bool VerificationRequested { get; private set; }

    /// <summary>True while every free-queue request came without a bearer token.</summary>
    public bool FreeQueueUnauthenticated { get; private set; } = true;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Keeps the path from "account/" on, so "/api/account/login" routes as "account/login".
        // When "/account/" is absent, IndexOf gives −1 and the whole path is kept with its leading
        // slash, so it matches no route.
        var route = request.RequestUri!.AbsolutePath.Substring(request.RequestUri.AbsolutePath.IndexOf("/account/", StringComparison.Ordinal) + 1);
        // Only requests that carry content get a parsed body, and the routes that use body! expect
        // the client to have sent JSON. JsonDocument.Parse throws on a body that is not valid
        // JSON.
        using var body = request.Content is null ? null : JsonDocument.Parse(await request.Content.ReadAsStringAsync());
        // Only the header's parameter is compared, so any scheme that carries the token counts as
        // authorized.
        var authorized = request.Headers.Authorization?.Parameter == Token;
        // Any Authorization header on a free-queue route clears the flag, and nothing sets it back
        // to true.
        if (route.StartsWith("account/free-queue", StringComparison.Ordinal) && request.Headers.Authorization is not null) FreeQueueUnauthenticated = false;
        object account = new { id = 1, email = "test@example.com", nickname = "test", premiumUntil = "2099-12-31T00:00:00Z" };
        switch (route)
        {
            // These routes are answered before the token check, so a guest can reach them.
            case "account/register":
            case "account/resend-verification":
                VerificationRequested = true;
                return Json(new { verificationRequired = true, message = "Revisa tu correo para verificar la cuenta." });
            case "account/verify-email":
                // The posted JSON must have a "token" property; GetProperty throws if it is
                // missing. A wrong code leaves the account unverified.
                if (body!.RootElement.GetProperty("token").GetString() != Code) return Error(HttpStatusCode.BadRequest, "Código inválido.");
                _verified = true;
                return Json(new { });
            case "account/login":
                // Login succeeds only after a successful verify-email. It returns the fixed token
                // together with the synthetic account.
                return !_verified ? Error(HttpStatusCode.Forbidden, "Verifica tu correo.", "EMAIL_UNVERIFIED") : Json(new { token = Token, account });
            case "account/free-queue":
                return Json(new { entries = _freeQueue });
            case "account/free-queue/add":
                return Json(new { added = Add(_freeQueue, body!) });
            case "account/free-queue/remove":
                return Remove(_freeQueue, body!);
        }
        // Every route below requires the fixed token; unknown routes that carry the token get 404.
        if (!authorized) return Error(HttpStatusCode.Unauthorized, "Sesión inválida.");
        // Quota always reports 1 of 3 used, with the reset at the next UTC midnight.
        return route switch
        {
            "account/me" => Json(new { account }),
            "account/quota" => Json(new { premium = true, used = 1, limit = 3, remaining = 2, resetAt = DateTimeOffset.UtcNow.Date.AddDays(1) }),
            "account/payments" => Json(new { entries = new[] { new { amountMinor = 5000, currency = "USD", reference = "synthetic-payment", recordedAt = "2026-01-01T00:00:00Z", premiumUntil = "2099-12-31T00:00:00Z" } } }),
            "account/history" => Json(new { entries = Array.Empty<object>() }),
            "account/queue" => Json(new { entries = _queue }),
            "account/queue/add" => Json(new { added = Add(_queue, body!) }),
            "account/queue/remove" => Remove(_queue, body!),
            "account/logout" => Json(new { }),
            _ => Error(HttpStatusCode.NotFound, "Ruta desconocida."),
        };
    }

    /// <summary>Stores the posted items under new ids; an item already queued keeps its id.</summary>
    private long[] Add(List<AccountQueueItem> queue, JsonDocument body) =>
        [.. body.RootElement.GetProperty("items").EnumerateArray().Select(item =>
        {
            // Web defaults let camelCase names such as "videoId" bind to the record's properties.
            var input = item.Deserialize<AccountQueueInput>(Web)!;
            // An item is a duplicate when it has the same video, format and extension. Example:
            // posting the seeded video with format "video" and ext "mp4" returns 13 and adds
            // nothing, while the same video as "audio" becomes a new item.
            var existing = queue.Find(entry => entry.VideoId == input.VideoId && entry.Format == input.Format && entry.Ext == input.Ext);
            if (existing is not null) return existing.Id;
            queue.Add(new(_nextId, input.VideoId, input.Title, input.Format, input.Ext, "2026-01-01T00:00:00Z"));
            return _nextId++;
        })];

    private static HttpResponseMessage Remove(List<AccountQueueItem> queue, JsonDocument body)
    {
        // Removes every entry with that id; when none matches, the answer is 404 instead of an
        // empty success.
        var id = body.RootElement.GetProperty("id").GetInt64();
        return queue.RemoveAll(entry => entry.Id == id) > 0 ? Json(new { }) : Error(HttpStatusCode.NotFound, "No está en la cola.");
    }

    /// <summary>
    /// The same web defaults (camelCase names, case-insensitive reads) serve both the responses and
    /// Add's deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, Web), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Errors are JSON objects {error, code}, and code serializes as null when it is not given.
    /// </summary>
    private static HttpResponseMessage Error(HttpStatusCode status, string error, string? code = null) => Json(new { error, code }, status);
}
