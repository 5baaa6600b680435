namespace PelbeTec.Words;

/// <summary>Extension methods on <see cref="Document"/>.</summary>
public static class DocumentExtensions
{
    /// <summary>VBA <c>doc.ComputeStatistics(wdStatisticPages)</c> — there is no pagination in the
    /// package model, so this always reports 1 page.</summary>
    public static int GetPageCount(this Document doc) => 1;
}
