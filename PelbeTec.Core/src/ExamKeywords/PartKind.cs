namespace PelbeTec.ExamKeywords
{
    /// <summary>
    /// Exam section kinds; reordering members changes their underlying int values.
    /// </summary>
    public enum PartKind
    {
        Choice,//multiple choice
        TrueFalse,//true or false
        ShortAnswer,//short answer
        Essay,//essay
    }
}
