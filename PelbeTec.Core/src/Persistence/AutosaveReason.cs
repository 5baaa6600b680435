/*
 * Names three autosave triggers: debounced, forced, and shutdown.
 */
namespace PelbeTec.Core.Persistence;

public enum AutosaveReason
{
    Debounced,
    Forced,
    Shutdown,
}
