using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTec.Core.Services;

/// <summary>A saved sign-in: the token, its account and when the server last accepted it.</summary>
public sealed record SavedSession(string Token, DesktopAccountInfo? Account, DateTimeOffset VerifiedAt);

/// <summary>
/// The signed-in session, kept in one file under the settings folder. The whole file goes through
/// the protector, so neither the token nor the time of the last check is plain or can be edited.
/// </summary>
public sealed class SessionStore
{
    public const string FileName = "session.dat";

    /// <summary>How long a session stays usable while the server cannot be reached, counted from its last accepted check.</summary>
    public static readonly TimeSpan OfflinePeriod = TimeSpan.FromDays(7);

    private readonly ISecretProtector _protector;
    private readonly TimeProvider _time;

    public string FilePath { get; }

    public SessionStore(string folder, ISecretProtector protector, TimeProvider? time = null)
    {
        FilePath = Path.Combine(folder, FileName);
        _protector = protector;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The app's store: the settings folder, with the protector keyed in that folder.</summary>
    public static SessionStore CreateDefault() =>
        new(AppServices.SettingPath, new LocalKeySecretProtector(AppServices.SettingPath));

    /// <summary>Null when nothing is saved or the file cannot be opened (another machine, user or key, or changed).</summary>
    public SavedSession? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = _protector.Unprotect(File.ReadAllBytes(FilePath));
            var session = JsonSerializer.Deserialize<SavedSession>(json);
            return string.IsNullOrEmpty(session?.Token) ? null : session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Saves a session the server has just accepted (an approval or a valid check).</summary>
    public void Save(string token, DesktopAccountInfo? account)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new SavedSession(token, account, _time.GetUtcNow()));
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, _protector.Protect(json));
    }

    public void Clear() => File.Delete(FilePath);

    /// <summary>
    /// The start-up check of the saved session: NeedSignIn with nothing saved; SignedIn when the
    /// server accepts the token; SessionEnded (and the session removed) when it rejects it;
    /// SignedInOffline when it cannot be reached within <see cref="OfflinePeriod"/> of the last
    /// accepted check, OfflineExpired after it.
    /// </summary>
    public async Task<SessionRestore> RestoreAsync(DesktopAuthClient client, CancellationToken ct = default)
    {
        var saved = Load();
        if (saved is null) return SessionRestore.NeedSignIn;

        var check = await client.CheckTokenAsync(saved.Token, ct).ConfigureAwait(false);
        switch (check.Status)
        {
            case TokenCheckStatus.Valid:
                Save(saved.Token, check.Account ?? saved.Account);
                return SessionRestore.SignedIn;
            case TokenCheckStatus.Rejected:
                Clear();
                return SessionRestore.SessionEnded;
            default:
                if (_time.GetUtcNow() - saved.VerifiedAt > OfflinePeriod)
                    return SessionRestore.OfflineExpired;
                return SessionRestore.SignedInOffline;
        }
    }
}
