/*
 * Plain settable carriers for find-and-replace: case and whole-word flags, an optional callback,
 * and a match/replacement pair.
 */
namespace PelbeTec.Words.Replacing;

public sealed class FindReplaceOptions
{
    public bool MatchCase              { get; set; }
    public bool FindWholeWordsOnly     { get; set; }
    public IReplacingCallback? ReplacingCallback { get; set; }
}

public sealed class ReplacingArgs
{
    public string? Match       { get; set; }
    public string? Replacement { get; set; }
}
