// Stand-in for the sign-in server (device sign-in), used by runs and tests in place of the real
// server; not part of the product. It keeps its sessions and tokens in memory:
//   POST /api/device/start          → {deviceCode, userCode, expiresIn, interval}
//   POST /api/device/poll {deviceCode} → {status, interval, token?, account?}; status is pending until
//        the code is approved or denied on the page, slow_down when polled sooner than the interval
//        (which then grows by the slow-down step), expired after expiresIn seconds
//   GET  /api/me (Authorization: Bearer token) → the account of a token it issued, else 401
//   GET  /device[?code=…] → a page to approve or deny a user code; POST /device (code, action, email)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTec.Stubs;

public sealed class SignInStandIn : IDisposable
{
    public sealed class Options
    {
        /// <summary>0 picks a free port.</summary>
        public int Port { get; set; } = 5080;
        public int Interval { get; set; } = 5;
        public int ExpiresIn { get; set; } = 600;
        public int SlowDownStep { get; set; } = 5;
    }

    private enum GrantState { Pending, Approved, Denied }

    private sealed class Grant
    {
        public required string DeviceCode { get; init; }
        public required string UserCode { get; init; }
        public DateTime Created { get; init; }
        public DateTime LastPoll { get; set; }
        public int Interval { get; set; }
        public GrantState State { get; set; }
        public object? Account { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string UserCodeLetters = "BCDFGHJKLMNPQRSTVWXZ";

    private readonly Options _options;
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Grant> _byDevice = new();
    private readonly ConcurrentDictionary<string, Grant> _byUser = new();
    private readonly ConcurrentDictionary<string, object> _tokens = new();
    private readonly Lock _lock = new();

    public Uri BaseAddress { get; }

    private SignInStandIn(Options options, int port)
    {
        _options = options;
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static SignInStandIn Start(Options options)
    {
        var port = options.Port;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new SignInStandIn(options, port);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            switch (request.HttpMethod, request.Url!.AbsolutePath.TrimEnd('/'))
            {
                case ("POST", "/api/device/start"):
                    await WriteJson(response, 200, StartGrant());
                    break;
                case ("POST", "/api/device/poll"):
                    using (var body = await JsonDocument.ParseAsync(request.InputStream))
                    {
                        var deviceCode = body.RootElement.TryGetProperty("deviceCode", out var d) ? d.GetString() ?? "" : "";
                        await WriteJson(response, 200, Poll(deviceCode));
                    }
                    break;
                case ("GET", "/api/me"):
                    var auth = request.Headers["Authorization"] ?? "";
                    if (auth.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.TryGetValue(auth[7..], out var account))
                        await WriteJson(response, 200, account);
                    else
                        await WriteJson(response, 401, new { error = "invalid_token" });
                    break;
                case ("GET", "/device"):
                    await WriteHtml(response, DevicePage(request.QueryString["code"] ?? "", null));
                    break;
                case ("POST", "/device"):
                    string form;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        form = await reader.ReadToEndAsync();
                    var fields = ParseForm(form);
                    await WriteHtml(response, Decide(fields.GetValueOrDefault("code", ""),
                        fields.GetValueOrDefault("action", ""), fields.GetValueOrDefault("email", "")));
                    break;
                default:
                    await WriteJson(response, 404, new { error = "not_found" });
                    break;
            }
        }
        catch (Exception ex)
        {
            try { await WriteJson(response, 400, new { error = ex.Message }); } catch { }
        }
    }

    private object StartGrant()
    {
        var now = DateTime.UtcNow;
        Grant grant;
        do
        {
            var letters = new char[8];
            for (var i = 0; i < letters.Length; i++)
                letters[i] = UserCodeLetters[RandomNumberGenerator.GetInt32(UserCodeLetters.Length)];
            grant = new Grant
            {
                DeviceCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant(),
                UserCode = new string(letters, 0, 4) + "-" + new string(letters, 4, 4),
                Created = now,
                LastPoll = now,
                Interval = _options.Interval,
            };
        } while (!_byUser.TryAdd(Normalize(grant.UserCode), grant));
        _byDevice[grant.DeviceCode] = grant;
        return new { deviceCode = grant.DeviceCode, userCode = grant.UserCode, expiresIn = _options.ExpiresIn, interval = grant.Interval };
    }

    private object Poll(string deviceCode)
    {
        if (!_byDevice.TryGetValue(deviceCode, out var grant))
            return new { status = "expired", interval = _options.Interval };
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (IsExpired(grant, now))
            {
                Remove(grant);
                return new { status = "expired", interval = grant.Interval };
            }
            if ((now - grant.LastPoll).TotalSeconds < grant.Interval)
            {
                grant.LastPoll = now;
                grant.Interval += _options.SlowDownStep;
                return new { status = "slow_down", interval = grant.Interval };
            }
            grant.LastPoll = now;
            switch (grant.State)
            {
                case GrantState.Approved:
                    Remove(grant);
                    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                    _tokens[token] = grant.Account!;
                    return new { status = "approved", interval = grant.Interval, token, account = grant.Account };
                case GrantState.Denied:
                    Remove(grant);
                    return new { status = "denied", interval = grant.Interval };
                default:
                    return new { status = "pending", interval = grant.Interval };
            }
        }
    }

    private string Decide(string userCode, string action, string email)
    {
        if (!_byUser.TryGetValue(Normalize(userCode), out var grant))
            return DevicePage(userCode, "Unknown or used code.");
        lock (_lock)
        {
            if (IsExpired(grant, DateTime.UtcNow))
                return DevicePage(userCode, "This code has expired.");
            if (grant.State != GrantState.Pending)
                return DevicePage(userCode, "This code was already decided.");
            if (action == "deny")
            {
                grant.State = GrantState.Denied;
                return Page("Denied", "<p>The sign-in request was denied. You can close this page.</p>");
            }
            if (action != "approve")
                return DevicePage(userCode, "Choose Approve or Deny.");
            email = string.IsNullOrWhiteSpace(email) ? "teacher@example.test" : email.Trim();
            grant.Account = new
            {
                name = email.Split('@')[0],
                email,
                planId = 0,
                planName = "Free",
                planValidTo = DateTime.UtcNow.AddYears(1).ToString("yyyy-MM-dd"),
            };
            grant.State = GrantState.Approved;
            return Page("Approved", $"<p>Signed in as {WebUtility.HtmlEncode(email)}. Go back to the app.</p>");
        }
    }

    private bool IsExpired(Grant grant, DateTime now) => (now - grant.Created).TotalSeconds >= _options.ExpiresIn;

    private void Remove(Grant grant)
    {
        _byDevice.TryRemove(grant.DeviceCode, out _);
        _byUser.TryRemove(Normalize(grant.UserCode), out _);
    }

    private static string Normalize(string userCode) =>
        new(userCode.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string DevicePage(string code, string? message) => Page("Approve sign-in",
        (message is null ? "" : $"<p><b>{WebUtility.HtmlEncode(message)}</b></p>") +
        "<form method=\"post\" action=\"/device\">" +
        $"<p><label>Code <input name=\"code\" value=\"{WebUtility.HtmlEncode(code)}\"></label></p>" +
        "<p><label>E-mail <input name=\"email\" value=\"teacher@example.test\"></label></p>" +
        "<p><button name=\"action\" value=\"approve\">Approve</button> " +
        "<button name=\"action\" value=\"deny\">Deny</button></p></form>");

    private static string Page(string title, string body) =>
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
        $"<body><h1>{title}</h1><p><i>Stand-in sign-in server</i></p>{body}</body></html>";

    private static Dictionary<string, string> ParseForm(string form) =>
        form.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");

    private static async Task WriteJson(HttpListenerResponse response, int status, object value) =>
        await Write(response, status, "application/json", JsonSerializer.Serialize(value, Json));

    private static Task WriteHtml(HttpListenerResponse response, string html) => Write(response, 200, "text/html; charset=utf-8", html);

    private static async Task Write(HttpListenerResponse response, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }
}
