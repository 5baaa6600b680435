/*
 * Lists five statuses a device poll can report, from Pending to Approved.
 */
namespace PelbeTec.Core.Services;

public enum DevicePollStatus
{
    Pending,
    SlowDown,
    Expired,
    Denied,
    Approved,
}
