/*
 * Runs DesktopAuthClient and SessionStore against a SignInStandIn server started for each test.
 * Start records every server and client in _owned, so Dispose shuts them down before deleting the
 * session folder. Decide acts as the user: it fetches the verification page and posts approve or
 * deny. The tests cover the device-flow outcomes (approved, denied, expired, slowed down) and how
 * SessionStore.RestoreAsync chooses between signed in, ended, offline and expired, with
 * ShiftedTime moving the store's clock forward.
 */
using System.Diagnostics;
using System.Text;
using PelbeTec.Core.Services;
using PelbeTec.Stubs;
using Xunit;

namespace PelbeTec.Core.Tests;

/// <summary>The device sign-in client and the session rules against the stand-in server (stubs/SignInServer).</summary>
public sealed class SignInTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelbetec-signin-").FullName;
    private readonly List<IDisposable> _owned = [];

    public void Dispose()
    {
        foreach (var item in _owned) item.Dispose();
        Directory.Delete(_folder, true);
    }

    private (SignInStandIn Server, DesktopAuthClient Client) Start(int expires = 60)
    {
        // Port 0 lets the system pick a free port. Interval 1 and SlowDownStep 1 keep polling
        // short, and ExpiresIn sets how long a code lives.
        var server = SignInStandIn.Start(new SignInStandIn.Options { Port = 0, Interval = 1, ExpiresIn = expires, SlowDownStep = 1 });
        var client = new DesktopAuthClient(server.BaseAddress);
        _owned.Add(server);
        _owned.Add(client);
        return (server, client);
    }

    /// <summary>
    /// The store and its protector both work in _folder, so each test starts without saved state.
    /// </summary>
    private SessionStore Store(TimeProvider? time = null) => new(_folder, new LocalKeySecretProtector(_folder), time);

    /// <summary>What the user does on the stand-in's page: approve or deny the code.</summary>
    private static async Task Decide(DesktopAuthClient client, DeviceAuthStart start, string action)
    {
        using var http = new HttpClient();
        // The page must show the user code before the decision is posted.
        var page = await http.GetStringAsync(client.VerificationUrl(start.UserCode));
        Assert.Contains(start.UserCode, page);
        using var answer = await http.PostAsync(new Uri(client.BaseAddress!, "device"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["code"] = start.UserCode, ["action"] = action, ["email"] = "gv@example.test" }));
        answer.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Approved_code_gives_a_protected_session_that_restores_signed_in()
    {
        var (server, _) = Start();
        // FromSettings takes the server URL from this environment variable.
        Environment.SetEnvironmentVariable(DesktopAuthClient.ServerUrlVariable, server.BaseAddress.AbsoluteUri);
        using var client = DesktopAuthClient.FromSettings();

        var start = await client.StartAsync();
        await Decide(client, start, "approve");
        var result = await client.WaitForApprovalAsync(start);

        Assert.Equal(DevicePollStatus.Approved, result.Status);
        Assert.Equal("gv@example.test", result.Account?.Email);
        Store().Save(result.Token!, result.Account);
        // The saved file must not contain the token as plain bytes; Latin1 maps every byte to one
        // char, so the search sees the raw file.
        Assert.DoesNotContain(result.Token!, Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(_folder, SessionStore.FileName))));

        var store = Store();
        // A fresh store reads the saved file, and RestoreAsync checks the token with the server.
        Assert.Equal(SessionRestore.SignedIn, await store.RestoreAsync(client));
        Assert.Equal("gv@example.test", store.Load()?.Account?.Email);
    }

    [Theory]
    [InlineData("deny", 60, DevicePollStatus.Denied)]
    [InlineData(null, 1, DevicePollStatus.Expired)]
    public async Task Denied_or_unanswered_code_ends_without_a_token(string? action, int expires, DevicePollStatus expected)
    {
        var (_, client) = Start(expires);
        var start = await client.StartAsync();
        // With a null action the code is never answered, so its expiry of 1 runs out.
        if (action is not null) await Decide(client, start, action);

        var result = await client.WaitForApprovalAsync(start);

        Assert.Equal(expected, result.Status);
        Assert.Null(result.Token);
    }

    [Fact]
    public async Task Polling_too_fast_is_slowed_down_to_the_servers_interval()
    {
        var (_, client) = Start();
        var start = await client.StartAsync();
        await Decide(client, start, "approve");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var clock = Stopwatch.StartNew();

        // A client told to poll at once gets slow_down (interval 1 + 1) and must wait before the next poll.
        var result = await client.WaitForApprovalAsync(start with { Interval = 0 }, timeout.Token);

        Assert.Equal(DevicePollStatus.Approved, result.Status);
        // The lower bound of 1.9 allows timer slack around the two-second wait; the upper bound
        // and the 20-second cancel stop a stuck poll from stalling the run.
        Assert.InRange(clock.Elapsed.TotalSeconds, 1.9, 10);
    }

    [Fact]
    public async Task Rejected_token_ends_the_session_and_forgets_it()
    {
        var (_, client) = Start();
        var store = Store();
        // The server rejects this token on check because it never issued it.
        store.Save("a-token-the-server-never-issued", null);

        Assert.Equal(SessionRestore.SessionEnded, await store.RestoreAsync(client));
        Assert.False(File.Exists(store.FilePath));
        // The rejection deleted the file, so the next restore finds no session at all.
        Assert.Equal(SessionRestore.NeedSignIn, await store.RestoreAsync(client));
    }

    [Theory]
    [InlineData(6, SessionRestore.SignedInOffline)]
    [InlineData(8, SessionRestore.OfflineExpired)]
    public async Task Unreachable_server_keeps_the_session_only_for_the_offline_period(int daysLater, SessionRestore expected)
    {
        var (server, client) = Start();
        var time = new ShiftedTime();
        var store = Store(time);
        store.Save("saved-token", null);
        // Stopping the server makes the token check unreachable while the session file stays on
        // disk.
        server.Dispose();
        // The cases put 6 days inside the offline period and 8 days outside it.
        time.Shift = TimeSpan.FromDays(daysLater);

        Assert.Equal(TokenCheckStatus.Unreachable, (await client.CheckTokenAsync("saved-token")).Status);
        Assert.Equal(expected, await store.RestoreAsync(client));
    }

    private sealed class ShiftedTime : TimeProvider
    {
        public TimeSpan Shift { get; set; }
        /// <summary>
        /// Only GetUtcNow is shifted; other members of TimeProvider keep the base behaviour.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Shift;
    }
}
