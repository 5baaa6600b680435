/*
 * Lists three results of checking a token: valid, rejected, or unreachable.
 */
namespace PelbeTec.Core.Services;

public enum TokenCheckStatus
{
    Valid,
    Rejected,
    Unreachable,
}
