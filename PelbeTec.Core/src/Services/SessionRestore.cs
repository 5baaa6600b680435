/*
 * Lists five outcomes of restoring a session, from SignedIn to OfflineExpired.
 */
namespace PelbeTec.Core.Services;

public enum SessionRestore
{
    SignedIn,
    SignedInOffline,
    NeedSignIn,
    SessionEnded,
    OfflineExpired,
}
