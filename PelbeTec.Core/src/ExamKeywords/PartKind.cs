namespace PelbeTec.ExamKeywords
{
    /// <summary>
    /// Exam section kinds; reordering members changes their underlying int values.
    /// </summary>
    public enum PartKind
    {
        Choice,//单项选择
        TrueFalse,//判断
        ShortAnswer,//简单题
        Essay,//论述题
    }
}
