using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTec.Core.Services;

/// <summary>
/// The device sign-in client: starts a device session, polls it until it is decided, and checks a
/// saved token. The server speaks camelCase JSON:
/// POST api/device/start → DeviceAuthStart; POST api/device/poll {deviceCode} → DevicePollResult
/// (status pending / slow_down / expired / denied / approved); GET api/me with the bearer token →
/// DesktopAccountInfo, 401 for a token it does not accept. The user approves a code on the page
/// device?code=….
/// </summary>
public sealed class DesktopAuthClient : IDisposable
{
    /// <summary>The environment variable with the sign-in server's address; it wins over the settings file.</summary>
    public const string ServerUrlVariable = "PELBETEC_SIGNIN_URL";

    /// <summary>The settings file under AppServices.SettingPath: {"serverUrl": "http://host:port/"}.</summary>
    public const string SettingsFileName = "signin.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    private readonly HttpClient _http;

    /// <summary>Null when no server address is set: starting fails and token checks are Unreachable.</summary>
    public Uri? BaseAddress { get; }

    public DesktopAuthClient(Uri? baseAddress, HttpMessageHandler? handler = null)
    {
        // A trailing slash keeps a path in the address when the relative endpoints are joined to it.
        if (baseAddress is not null && !baseAddress.AbsoluteUri.EndsWith('/'))
            baseAddress = new Uri(baseAddress.AbsoluteUri + "/");
        BaseAddress = baseAddress;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>A client for the server named by the environment variable or the settings file.</summary>
    public static DesktopAuthClient FromSettings() => new(ServerAddressFromSettings());

    public static Uri? ServerAddressFromSettings()
    {
        var value = Environment.GetEnvironmentVariable(ServerUrlVariable);
        if (string.IsNullOrWhiteSpace(value))
        {
            try
            {
                var file = Path.Combine(AppServices.SettingPath, SettingsFileName);
                if (File.Exists(file))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    if (doc.RootElement.TryGetProperty("serverUrl", out var url))
                        value = url.GetString();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                value = null;
            }
        }
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>The page where the user approves or denies the code.</summary>
    public string VerificationUrl(string userCode) =>
        new Uri(Server, "device?code=" + Uri.EscapeDataString(userCode)).AbsoluteUri;

    public async Task<DeviceAuthStart> StartAsync(CancellationToken ct = default)
    {
        using var response = await _http.PostAsync(new Uri(Server, "api/device/start"), null, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DeviceAuthStart>(Json, ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("Empty answer from the sign-in server.");
    }

    /// <summary>One poll. Interval in the answer is the server's current interval in seconds.</summary>
    public async Task<DevicePollResult> PollAsync(string deviceCode, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(Server, "api/device/poll"), new { deviceCode }, Json, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DevicePollResult>(Json, ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("Empty answer from the sign-in server.");
    }

    /// <summary>
    /// Polls every interval until the session is Approved, Denied or Expired and returns that
    /// answer. SlowDown raises the interval to the server's (or by 5 seconds when it sends none).
    /// </summary>
    public async Task<DevicePollResult> WaitForApprovalAsync(DeviceAuthStart start, CancellationToken ct = default)
    {
        var interval = start.Interval;
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
            var result = await PollAsync(start.DeviceCode, ct).ConfigureAwait(false);
            switch (result.Status)
            {
                case DevicePollStatus.Pending:
                    break;
                case DevicePollStatus.SlowDown:
                    interval = result.Interval > interval ? result.Interval : interval + 5;
                    break;
                default:
                    return result;
            }
        }
    }

    /// <summary>
    /// Valid with the account when the server accepts the token, Rejected when it answers 401/403,
    /// Unreachable for anything else (no address, no connection, time-out, server error).
    /// </summary>
    public async Task<TokenCheckResult> CheckTokenAsync(string token, CancellationToken ct = default)
    {
        if (BaseAddress is null)
            return new TokenCheckResult(TokenCheckStatus.Unreachable);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, "api/me"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new TokenCheckResult(TokenCheckStatus.Rejected);
            if (!response.IsSuccessStatusCode)
                return new TokenCheckResult(TokenCheckStatus.Unreachable);
            var account = await response.Content.ReadFromJsonAsync<DesktopAccountInfo>(Json, ct).ConfigureAwait(false);
            return new TokenCheckResult(TokenCheckStatus.Valid, account);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            return new TokenCheckResult(TokenCheckStatus.Unreachable);
        }
    }

    private Uri Server => BaseAddress ?? throw new InvalidOperationException(
        $"No sign-in server is set: set {ServerUrlVariable} or \"serverUrl\" in {SettingsFileName} under {AppServices.SettingPath}.");

    public void Dispose() => _http.Dispose();
}
