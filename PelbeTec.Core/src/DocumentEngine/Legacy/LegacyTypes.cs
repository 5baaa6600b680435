/*
 * Plain data holders for one question range: the question's node list, its answers, and per-answer
 * flags, score and id.
 */
using PelbeTec.Words;
namespace PelbeTec.Core.DocumentEngine.Legacy;

public class QuestionRangeContent
{
    /// <summary>
    /// Starts null, as does answers; only AnswerContent creates its list in its constructor.
    /// </summary>
    public System.Collections.Generic.List<Node> contents;
    public System.Collections.Generic.List<AnswerContent> answers;
    public string qtype = "";
}

public class AnswerContent
{
    public System.Collections.Generic.List<Node> contents;
    public bool isFixed;
    public bool isCorrect;
    public float score;
    public int id;
    public AnswerContent()
    {
        contents = new System.Collections.Generic.List<Node>();
    }
}
