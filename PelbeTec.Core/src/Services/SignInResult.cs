/*
 * Lists five outcomes of a sign-in attempt, including cancellation and failure.
 */
namespace PelbeTec.Core.Services;

public enum SignInResult
{
    Approved,
    Denied,
    Expired,
    Cancelled,
    Failed,
}
