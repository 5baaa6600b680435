using System;
using System.Collections.Generic;
using PelbeTec.Words;

namespace PelbeTec.Core.DocumentEngine.Legacy
{
    /// <summary>
    /// Question block from legacy exam documents; type defaults to "1", while topic, level and
    /// score start as empty strings.
    /// </summary>
    public class QuestionRange
    {
        public int id;
        public List<QuestionRangeContent> subQuestions;
        public String type = "1";
        public String topic = "";
        public string level = "";
        public String score = "";
        /**
         * When multiple-choice questions are generated, the options of different sub-questions may need mixing
         */
        public Boolean mixChildren;
        public List<Node> contents;

    }
}
