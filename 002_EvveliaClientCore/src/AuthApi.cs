/*
 * Registers and logs in users by posting JSON to the server's HTTP auth endpoints, separate from
 * the UDP game connection. Both calls pass the response through EnsureOk, which turns any
 * non-success status into an AuthException carrying the status and an error code. Login then reads
 * the body as a LoginResponse.
 */
using System.Net;
using System.Net.Http.Json;
using Evvelia.Shared.Protocol;

namespace Evvelia.ClientCore;

/// <summary>
/// Sunucunun HTTP kimlik doğrulama uçları — oyun trafiği UDP'den, kayıt/giriş HTTP'den geçer.
/// Durumsuz istemci — tüm durum çağıranda.
/// </summary>
public sealed class AuthApi
{
    private readonly HttpClient _http;

    public AuthApi(HttpClient http) => _http = http;

    /// <param name="baseUrl">Örn. <c>http://127.0.0.1:7777</c> (sonunda <c>/</c> olmadan).</param>
    public AuthApi(string baseUrl)
        : this(new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(15) }) { }

    public async Task RegisterAsync(string username, string password, CancellationToken ct = default)
    {
        using var res = await _http.PostAsJsonAsync("/auth/register", new RegisterRequest(username, password), ct)
            .ConfigureAwait(false);
        await EnsureOk(res, ct).ConfigureAwait(false);
    }

    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        using var res = await _http.PostAsJsonAsync("/auth/login", new LoginRequest(username, password), ct)
            .ConfigureAwait(false);
        await EnsureOk(res, ct).ConfigureAwait(false);
        // A success status with a JSON null body yields null here, so it is reported as an
        // AuthException with code empty_response and that success status.
        return await res.Content.ReadFromJsonAsync<LoginResponse>(ct).ConfigureAwait(false)
            ?? throw new AuthException(res.StatusCode, "empty_response", "Sunucu boş yanıt döndü.");
    }

    private static async Task EnsureOk(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        ErrorResponse? err = null;
        // A body that is empty, not valid JSON, or of a non-JSON content type is ignored, so the
        // status-based fallback below still applies.
        try { err = await res.Content.ReadFromJsonAsync<ErrorResponse>(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException) { /* boş/bozuk gövde */ }
        // Without a parsable error body, the code falls back to the numeric status. For example, a
        // 503 gives code "503" and the reason phrase as the message.
        throw new AuthException(res.StatusCode, err?.Code ?? ((int)res.StatusCode).ToString(), err?.Message ?? res.ReasonPhrase ?? "HTTP hatası");
    }
}

/// <summary>Sunucu auth'tan dönen hata — HTTP durumu ve sunucunun hata kodu.</summary>
public sealed class AuthException : Exception
{
    public AuthException(HttpStatusCode status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public HttpStatusCode Status { get; }
    public string Code { get; }
}
