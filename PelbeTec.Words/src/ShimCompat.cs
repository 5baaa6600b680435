namespace PelbeTec.Words;

/// <summary>Extension keeping translated call sites callable without the VBA object model.</summary>
public static class ShimCompat
{
    /// <summary>VBA <c>doc.ComputeStatistics(wdStatisticPages)</c> — there is no pagination in the
    /// package model, so this always reports 1 page.</summary>
    public static int GetPageCount(this Document doc) => 1;
}
