/*
 * Converts a Word test into a six-column question table. Each question becomes a row with its
 * index, a "Q." code, imported content, answer key, type label and level, and part and passage
 * headings get rows of their own. ConvertDeThi picks one of three parsers. Each parser normalises
 * paragraph breaks, sorts body nodes into an index list of question starts, parts, passage tags
 * and close tags, and builds rows from the spans between entries. AddQuestionRow strips titles,
 * finds options with FindRun, reads the key from underline, red text, highlight, bold, tags or an
 * answer line, and clears those marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using PelbeTec.Core;
using PelbeTec.ExamKeywords;
using PelbeTec.Words;
using PelbeTec.Words.Drawing;
using PelbeTec.Words.Tables;
using PelbeTec.Words.Replacing;
namespace PelbeTec.Core.DocumentEngine.Legacy
{
    /// <summary>
    /// Holds the conversion logic. The instance methods run the parsers. The static members do node
    /// surgery on runs and paragraphs, and detect option markers and their formatting. Parser state
    /// lives in locals of each method. The instance only keeps the logs list and a counting
    /// callback.
    /// </summary>
    public class ConvertHelper
    {
        const string preFix = "Q";
        /// <summary>
        /// Type codes for passage parts: PartPr is a &lt;pr&gt; block, and PartMixedPr is an
        /// &lt;mpr&gt; or &lt;dvt&gt; block. They share one int space with question types 1–4, 99
        /// for &lt;ud&gt;, 0 for a question start and 101 for a close tag in the parsers' index
        /// lists.
        /// </summary>
        const int PartPr = 100, PartMixedPr = 102;
        /// <summary>
        /// Appends count cells to the row. Each cell may hold one paragraph with one empty run. The
        /// parsers pass addParagraph false and addRun true. That still creates the paragraph,
        /// because addRun alone passes the outer test, so FirstParagraph.Runs[0] exists later for
        /// the header labels.
        /// </summary>
        public static void AddCells(Row node, int count, bool addParagraph = true, bool addRun = true)
        {
            for (int c = 0; c < count; c++)
            {
                Cell cell = new Cell(node.Document);
                node.Cells.Add(cell);
                if (addParagraph || addRun)
                {
                    Paragraph p = new Paragraph(node.Document);
                    cell.AppendChild(p);
                    if (addRun)
                    {
                        Run run = new Run(node.Document);
                        p.AppendChild(run);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces automatic list numbering with literal text. Letter and arabic lists get their
        /// computed labels, and every other list item gets its bullet glyph. The paragraph array is
        /// taken before any edit, and both groups are collected before any numbering is removed.
        /// </summary>
        public static void ConvertBulletToText(Document src)
        {
            // Convert bullet items to text
            var paragraphs = src.GetChildNodes(NodeType.Paragraph, true).ToArray();
            // Holds letter and arabic items keyed by list id, in document order. Each paragraph's
            // position in its list is the counter used for its label.
            var listsParagraphs = new Dictionary<int, List<Paragraph>>();
            var otherParagraphs = new List<Paragraph>();

            foreach (Paragraph para in paragraphs)
            {
                ListFormat listFormat = para.ListFormat;

                // Only real list items with a resolved list and level are collected. Plain
                // paragraphs and items without a level are left alone.
                if (para.IsListItem && listFormat.List != null && listFormat.ListLevel != null)
                {
                    if (listFormat.ListLevel.NumberStyle == NumberStyle.UpperLetter || listFormat.ListLevel.NumberStyle == NumberStyle.LowerLetter || listFormat.ListLevel.NumberStyle == NumberStyle.Arabic)
                    {
                        if (!listsParagraphs.ContainsKey(listFormat.List.ListId))
                        {
                            listsParagraphs[listFormat.List.ListId] = new List<Paragraph>();
                        }
                        listsParagraphs[listFormat.List.ListId].Add(para);
                    }
                    else
                    {
                        otherParagraphs.Add(para);
                    }
                }
            }

            // The counter i runs over every collected paragraph sharing the list id, whatever its
            // level, and is added to StartAt. Example: UpperLetter with StartAt 1 and format
            // "\x0000." gives "A. " for i = 0 and "C. " for i = 2.
            foreach (var listId in listsParagraphs.Keys)
            {
                string s = "";
                var lp = listsParagraphs[listId];
                for (int i = 0; i < lp.Count; i++)
                {
                    Paragraph para = lp[i];
                    if (para.ListFormat.ListLevel.NumberStyle == NumberStyle.UpperLetter)
                    {
                        // The \x0000 placeholder in NumberFormat is replaced by the character at
                        // offset StartAt - 1 + i from 'A'. Any surrounding punctuation in the
                        // format is kept, and one space is appended.
                        s = (para.ListFormat.ListLevel.NumberFormat.Replace("\x0000", ((char)(65 + ((para.ListFormat.ListLevel.StartAt - 1) + i))).ToString())) + " ";
                    }
                    else if (para.ListFormat.ListLevel.NumberStyle == NumberStyle.LowerLetter)
                    {
                        // Same computation as the upper-case branch, but counted from 'a'. So
                        // StartAt 2 with format "\x0000)" gives "b) " for the first collected
                        // item.
                        s = (para.ListFormat.ListLevel.NumberFormat.Replace("\x0000", ((char)(97 + ((para.ListFormat.ListLevel.StartAt - 1) + i))).ToString())) + " ";
                    }
                    else
                    {
                        // Arabic items substitute the number StartAt + i. So StartAt 3 with format
                        // "\x0000." gives "3. ", "4. " and so on.
                        s = (para.ListFormat.ListLevel.NumberFormat.Replace("\x0000", ((para.ListFormat.ListLevel.StartAt + i)).ToString())) + " ";
                    }

                    // Numbering is removed before the literal label is written, so the paragraph
                    // does not show both an automatic and a typed label.
                    para.ListFormat.RemoveNumbers();
                    PrependLabel(para, s);
                }
            }

            foreach (var para in otherParagraphs)
            {
                // The bullet text is the level's NumberFormat with placeholders removed and
                // trimmed. A null format counts as empty.
                string bulletStr = (para.ListFormat.ListLevel.NumberFormat ?? "")
                    .Replace("\x0000", "").Trim();
                para.ListFormat.RemoveNumbers();
                // When no visible glyph remains, the item only loses its numbering and gets no
                // typed label.
                if (bulletStr.Length == 0)
                    continue;
                // Replace Symbol-font bullet chars (private use area, e.g. U+F0B7) with a plain bullet
                if (bulletStr.Length == 1 && bulletStr[0] >= 0xE000 && bulletStr[0] <= 0xF8FF)
                    bulletStr = "•";
                PrependLabel(para, bulletStr + " ");
            }
        }


        /// <summary>
        /// Writes the label at the front of the paragraph. It goes into the first run when that is
        /// a text run, otherwise into a new run inserted before the first child. It then reapplies
        /// name, size, bold and underline from the recorded Font objects. Each font goes to its
        /// run, shifted by the number of runs the insertion added.
        /// </summary>
        private static void PrependLabel(Paragraph paragraph, string s)
        {
            // Snapshot fonts so we can restore them after insertion
            Font[] savedFonts = new Font[paragraph.Runs.Count];
            for (int i = 0; i < paragraph.Runs.Count; i++)
                savedFonts[i] = paragraph.Runs[i].Font;

            // Extend existing leading non-shape run, or insert a new one
            Run firstRun = paragraph.FirstChild as Run;
            // A run holding a shape is never extended. A separate label run is inserted ahead of
            // it instead.
            if (firstRun != null && !firstRun.HasShape)
                firstRun.Text = s + firstRun.Text;
            else
            {
                Run labelRun = new Run(paragraph.Document, s);
                paragraph.InsertBefore(labelRun, paragraph.FirstChild);
            }

            // Restore font properties, offset by the number of runs the insertion added.
            int newCharCount = paragraph.Runs.Count - savedFonts.Length;
            for (int i = 0; i < savedFonts.Length; i++)
            {
                int idx = i + newCharCount;
                // The range check keeps the shifted index inside the current run list, so a
                // changed run count cannot index past the end.
                if (idx >= 0 && idx < paragraph.Runs.Count)
                {
                    paragraph.Runs[idx].Font.Name      = savedFonts[i].Name;
                    paragraph.Runs[idx].Font.Size      = savedFonts[i].Size;
                    paragraph.Runs[idx].Font.Bold      = savedFonts[i].Bold;
                    paragraph.Runs[idx].Font.Underline = savedFonts[i].Underline;
                }
            }
        }

        /// <summary>
        /// Trims trailing whitespace from a paragraph by walking its direct children from the end.
        /// Blank runs are removed, and the last run with text loses its trailing tabs and spaces.
        /// The walk stops at a non-run child, at a run with a shape, or at the first run that still
        /// has text.
        /// </summary>
        private static void RemoveSpace(Paragraph p)
        {
            var runs = p.GetChildNodes(NodeType.Any, false).ToArray();
            for (int i = runs.Length - 1; i >= 0; i--)
            {
                // A non-run child such as a field or math node ends the walk, so whitespace before
                // it is kept.
                if (runs[i] is not Run) break;
                Run currentRun = (Run)runs[i];
                if (currentRun.HasShape) break;
                // A run of only spaces and tabs is removed whole, and the walk moves on to the run
                // before it.
                if (currentRun.Text.Trim().Replace("\t", "") == "")
                {
                    currentRun.Remove();
                    continue;
                }
                // A run that does not end in a tab or space already ends the trailing whitespace,
                // so the walk stops there.
                if (!currentRun.Text.EndsWith("\t") & !currentRun.Text.EndsWith(" ")) break;
                String text = currentRun.Text;
                // Tabs and spaces are trimmed in two alternating rounds. An ending such as " \t "
                // or "\t \t" is removed, while a longer mix keeps its earlier part. Example: "B.
                // foo \t" becomes "B. foo".
                text = text.TrimEnd('\t');
                text = text.TrimEnd(' ');
                text = text.TrimEnd('\t');
                text = text.TrimEnd(' ');
                if (text.Length == 0)
                {
                    currentRun.Remove();
                    continue;
                }
                else
                {
                    currentRun.Text = text;
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes the leading text matched by regex from a paragraph, run or table. It returns
        /// true when a paragraph or run was changed. In a paragraph, runs are joined one by one
        /// until the joined text matches, with leading whitespace and \x15 removed. Every earlier
        /// run is then removed, and the part of the match inside the current run is cut off. The
        /// arithmetic assumes the match starts at the beginning of that trimmed text, as the
        /// ^-anchored title regexes do.
        /// </summary>
        public static bool RemoveFirstText(Node node, Regex regex, bool trimStart)
        {
            if (node.NodeType == NodeType.Paragraph)
            {
                List<Run> runs = ((Paragraph)node).Runs.ToList();
                string text = "";
                for (int i = 0; i < runs.Count; i++)
                {
                    Run run = runs[i];
                    string str = text;
                    text += run.Text;
                    // The match is tried after each added run, so the run where the match first
                    // becomes complete is the one that gets cut.
                    Match m = regex.Match(text.TrimStart().TrimStart('\x15'));
                    if (m.Success)
                    {
                        for (int j = 0; j < i; j++)
                        {
                            runs[j].Remove();
                        }
                        // len is how much of the match lay in earlier runs. Example: runs "Câu "
                        // and "1: x" with match "Câu 1:" (6 characters) give len 4, so
                        // Substring(2) leaves " x", which trimStart turns into "x". When len is 0
                        // the run is trimmed first, so its leading spaces are not counted in the
                        // cut.
                        int len = str.TrimStart().TrimStart('\x15').Length;
                        run.Text = ((len == 0) ? run.Text.TrimStart() : run.Text).Substring(m.Value.Length - len);
                        if (trimStart) run.Text = run.Text.TrimStart();
                        return true;
                    }
                }
            }
            else if (node.NodeType == NodeType.Table)
            {
                // In a table only the first paragraph with visible text is processed. The loop
                // ends there even when that paragraph does not match.
                foreach (Paragraph p in ((Table)node).GetChildNodes(NodeType.Paragraph, true))
                {
                    if (p.GetText().Trim().Length > 0)
                    {
                        RemoveFirstText(p, regex, trimStart);
                        break;
                    }
                }
            }
            else if (node.NodeType == NodeType.Run)
            {
                Run run = (Run)node;
                string text = run.Text;
                // A single run is matched against its trimmed text and cut by the match length
                // after leading whitespace is removed. With trimStart, a leading \x15 is also
                // dropped from what remains.
                Match m = regex.Match(text.TrimStart().TrimStart('\x15'));
                if (m.Success)
                {
                    run.Text = text.TrimStart().Substring(m.Value.Length);
                    if (trimStart) run.Text = run.Text.TrimStart().TrimStart('\x15');
                    return true;
                }
            }
            return false;
        }

        // Splits the paragraph at the first match of the regex; the matched text starts a new paragraph.
        public static void MoveToNewParagraph(CompositeNode node, Regex regex)
        {
            // A paragraph is split at most once per call. Any other composite node is walked
            // recursively over its direct children, so a call on a cell reaches its paragraphs,
            // including those inside nested tables.
            if (node.NodeType == NodeType.Paragraph)
            {
                Paragraph p = (Paragraph)node;
                List<Node> nodes = p.GetChildNodes(NodeType.Any, false).ToList();
                string text = "";
                int startIndex = 0;
                // text collects the runs since startIndex. A non-run child such as a shape or math
                // object resets it, so a match never spans one. Bookmark starts and ends are
                // skipped without resetting.
                for (int i = 0; i < nodes.Count; i++)
                {
                    var n = nodes[i];
                    if (n.NodeType == NodeType.BookmarkStart || n.NodeType == NodeType.BookmarkEnd) continue;
                    if (n.NodeType == NodeType.Run)
                    {
                        Run r = (Run)n;
                        text += r.Text;
                        // The regex is tested on the joined text after each run, so the split
                        // happens at the first run where a match becomes possible.
                        Match m = regex.Match(text);
                        if (!m.Success) continue;
                        string s = "";
                        int ind = m.Index;
                        // When several joined runs match, the code walks back from the current
                        // run, prepending each run's text, until that suffix alone matches. That
                        // run is where the match begins, and ind becomes the match offset inside
                        // it.
                        if (i > startIndex)
                        {
                            for (int j = i; j >= startIndex; j--)
                            {
                                s = nodes[j].GetText() + s;
                                m = regex.Match(s);
                                if (m.Success)
                                {
                                    ind = m.Index;
                                    startIndex = i;
                                    r = (Run)nodes[j];
                                    break;
                                }
                            }
                        }
                        // The run is cut at the match. The text from the match on, with leading
                        // whitespace removed, moves to the new paragraph, and the part before it
                        // stays with trailing whitespace removed. Example: regex \t\s?B\. on "A.
                        // 1\tB. 2" leaves "A. 1" and moves "B. 2".
                        text = r.Text.Substring(ind).TrimStart();
                        r.Text = r.Text.Substring(0, ind).TrimEnd();
                        // Every sibling after the cut run is detached in order and collected, so
                        // the moved part keeps its sequence of runs, shapes and bookmarks.
                        List<Node> nextNodes = new List<Node>();
                        n = r.NextSibling;
                        while (n != null)
                        {
                            Node next = n;
                            nextNodes.Add(n);
                            n = n.NextSibling;
                            next.Remove();
                        }
                        if (r.NextSibling != null && r.NextSibling.NodeType == NodeType.Run)
                        {
                            r = (Run)r.NextSibling;
                            r.Text = text + r.Text;
                        }
                        else
                        {
                            r = new Run(r.Document, text);
                            nextNodes.Insert(0, r);
                        }
                        // The new paragraph is built with default formatting rather than a copy of
                        // the original's. It is inserted right after the original in the same
                        // parent.
                        Paragraph newP = new Paragraph(node.Document);
                        node.ParentNode.InsertAfter(newP, node);
                        foreach (var n1 in nextNodes)
                        {
                            newP.AppendChild(n1);
                        }
                        return;
                    }
                    text = "";
                    startIndex = i;
                }
            }
            else
            {
                foreach (var n in node.GetChildNodes(NodeType.Any, false))
                {
                    if (n is CompositeNode) MoveToNewParagraph((CompositeNode)n, regex);
                }
            }

        }
        //Nếu không tìm thấy find thì không xóa và hiển thị cả đoạn.
        public static void RemoveFirstTextTo(Node node, string find, bool trimStart)
        {
            // Runs are joined until find appears. Earlier runs are removed, and the current run
            // keeps the text after the first character of find, so find is expected to be one
            // character such as ">". Example: runs "<g" and "2>Part" give j = 3 and len = 2,
            // leaving "Part". When find never appears, nothing changes.
            if (node.NodeType == NodeType.Paragraph)
            {
                List<Run> runs = ((Paragraph)node).Runs.ToList();
                string text = "";
                for (int i = 0; i < runs.Count; i++)
                {
                    Run run = runs[i];
                    string str = text;
                    text += run.Text;
                    int j = text.IndexOf(find);
                    if (j >= 0)
                    {
                        for (int jj = 0; jj < i; jj++)
                        {
                            runs[jj].Remove();
                        }
                        int len = str.Length;
                        run.Text = run.Text.Substring(j - len + 1);
                        if (trimStart) run.Text = run.Text.TrimStart();
                        // An emptied run is removed unless it holds a shape, so a run that held
                        // only the tag disappears.
                        if (run.Text.Length == 0 && !run.HasShape) run.Remove();
                        break;
                    }
                }
            }
            // A single run is cut after the first occurrence of find in its text. A paragraph node
            // has a different node type and does not enter this branch.
            if (node.NodeType == NodeType.Run)
            {
                Run run = (Run)node;
                string text = run.Text;
                int j = text.IndexOf(find);
                if (j >= 0)
                {
                    run.Text = text.TrimStart().Substring(j + 1);
                    if (trimStart) run.Text = run.Text.TrimStart();
                    if (run.Text.Length == 0 && !run.HasShape) run.Remove();
                }

            }
        }

        // Text answer line of a multiple-choice question, e.g. "Chọn đáp án: B".
        private static readonly Regex regexMcqAnswerLine = WordKeywords.McqAnswerLine;

        /// <summary>
        /// Last resort for a choice question's key. It finds the first paragraph in the cell that
        /// matches McqAnswerLine and keeps only the letters A–D from group 1, in upper case. That
        /// paragraph is removed and the letters are returned, so a group of "b, C" yields "BC". A
        /// match without such letters is passed over, and "" is returned when nothing qualifies.
        /// </summary>
        private string ExtractMcqAnswerByText(Cell contentCell)
        {
            foreach (var para in contentCell.GetChildNodes(NodeType.Paragraph, true).ToArray())
            {
                // The text is trimmed, a trailing \x07 is dropped, and the result is trimmed again
                // before matching.
                string trimmed = para.GetText().Trim().TrimEnd('\x07').Trim();
                Match m = regexMcqAnswerLine.Match(trimmed);
                if (m.Success)
                {
                    string answer = new string(m.Groups[1].Value
                        .Where(c => char.ToUpperInvariant(c) >= 'A' && char.ToUpperInvariant(c) <= 'D')
                        .Select(char.ToUpperInvariant)
                        .ToArray());
                    if (answer.Length > 0)
                    {
                        para.Remove();
                        return answer;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Builds one table row for a question: index, "Q." code, content, key, type and level
        /// cells. stt is incremented at the end. type selects how options and keys are read: 2
        /// yields a Đ/S string, 3 and 4 take the key from a marker line or a label, and others take
        /// a single letter. asTitle 0 means options A–F, otherwise a–f. asSign is the separator
        /// after the letter. A null regexTitle switches to tag-based option reading.
        /// </summary>
        public PelbeTec.Words.Tables.Row AddQuestionRow(int type, int asTitle, string asSign, Table table, List<Node> importQuestionNodes, Regex regexTitle, Regex regexTitle0, Regex regexTitle2, Regex regexTitle3, ref int stt, ref int subSTT)
        {
            Row r = new Row(table.Document);
            table.Rows.Add(r);

            Cell c = new Cell(table.Document);
            r.Cells.Add(c);

            Paragraph p = new Paragraph(table.Document);
            c.AppendChild(p);

            p.AppendChild(new Run(table.Document, stt.ToString()));

            c = new Cell(table.Document);
            r.Cells.Add(c);

            p = new Paragraph(table.Document);
            c.AppendChild(p);

            // The code cell zero-pads the index to four digits, so stt 7 gives "Q.0007".
            p.AppendChild(new Run(table.Document, "Q." + FixLen(stt.ToString(), 4)));

            // The content cell is filled while still detached, and FindAnswerLabel below searches
            // it before it joins the row. It becomes the third cell when it is added after the
            // import loop.
            Cell contentCell = new Cell(table.Document);

            // Answer labels may be followed by an ASCII or a full-width colon, with or without a space.
            Run FindAnswerLabel(string label, bool startWith, bool caseCompare) =>
                FindRun(contentCell, label + ":", null, startWith, false, caseCompare)
                ?? FindRun(contentCell, label + " :", null, startWith, false, caseCompare)
                ?? FindRun(contentCell, label + "：", null, startWith, false, caseCompare)
                ?? FindRun(contentCell, label + " ：", null, startWith, false, caseCompare);

            // found makes only the first node that carries a title lose it. score and multiScore
            // collect the values written into the key cell.
            bool found = false;
            string score = "";
            string multiScore = "";
            foreach (var node in importQuestionNodes)
            {
                // Each node is imported into the output document with destination styles. All
                // edits below act on the imported node n, not on the list entry.
                Node n = table.Document.ImportNode(node, true, ImportFormatMode.UseDestinationStyles);
                contentCell.GetChildNodes(NodeType.Any, false).Add(n);
                // Reset the indentation of imported paragraphs.
                if (n.NodeType == NodeType.Paragraph)
                {
                    var para = (Paragraph)n;
                    para.ParagraphFormat.FirstLineIndent = 0;
                    para.ParagraphFormat.LeftIndent = 0;
                }
                // With title regexes, the title prefix is stripped from the first node whose
                // trimmed text, with a leading \x15 removed, matches. regexTitle is tried first.
                // Otherwise regexTitle0 or regexTitle3 selects the node, and the cut prefers
                // regexTitle2 when a parenthesised score is present, then regexTitle3, then
                // regexTitle0.
                if (regexTitle != null)
                {
                    logs.Add("Regex: regtitle");
                    if (!found && regexTitle.IsMatch(n.Range.Text.Trim().TrimStart('\x15')))
                    {
                        found = true;
                        logs.Add("Remove first: regtitle");
                        RemoveFirstText(n, regexTitle, true);
                        logs.Add("End rem");
                    }
                    else
                    {
                        logs.Add("Regex: regtitle0");
                        if (!found && (regexTitle0 != null && regexTitle0.IsMatch(n.Range.Text.Trim().TrimStart('\x15'))
                            || regexTitle3 != null && regexTitle3.IsMatch(n.Range.Text.Trim().TrimStart('\x15'))))
                        {
                            found = true;
                            logs.Add("Regex: regtitle2");
                            Match m = regexTitle2.Match(n.Range.Text.Trim().TrimStart('\x15'));
                            if (m.Success)
                            {
                                // The score text runs from the first "(" up to the next ")",
                                // without the closing bracket, and is parsed by
                                // TestHelper.GetScoreFromText. For "Câu 1 (0,5):" it passes
                                // "(0,5".
                                int idx = m.Value.IndexOf("("), idx0 = m.Value.IndexOf(")", idx);
                                double score0 = TestHelper.GetScoreFromText(m.Value.Substring(idx, idx0 - idx));
                                score = score0.ToString();
                                logs.Add("Remove first: regtitle2");
                                RemoveFirstText(n, regexTitle2, true);
                                logs.Add("End rm");
                            }
                            else
                            {
                                Match m3 = regexTitle3.Match(n.Range.Text.Trim().TrimStart('\x15'));
                                if (m3.Success)
                                {
                                    logs.Add("Remove first: regtitle3");
                                    // multiScore is the text between the first "<" and the next
                                    // ">". So "<2>:" stores "2", and the key cell later ends with
                                    // "<2>".
                                    int idx1 = m3.Value.IndexOf("<"), idx2 = m3.Value.IndexOf(">", idx1);
                                    multiScore = m3.Value.Substring(idx1 + 1, idx2 - idx1 - 1);
                                    RemoveFirstText(n, regexTitle3, true);
                                }
                                else
                                {
                                    logs.Add("Remove first: regtitle0");
                                    RemoveFirstText(n, regexTitle0, true);
                                    logs.Add("End rm");
                                }
                            }
                        }
                    }
                }
            }

            r.Cells.Add(contentCell);
            // Non-breaking spaces become plain spaces, so the marker searches below, which look
            // for spaces and tabs, also see them.
            contentCell.Range.Replace("\xA0", " ");
            contentCell.Range.Replace(".", ".");
            var lNodes = new List<Node>();
            string result = "";

            // True/false questions always use lowercase option letters with ")" as the separator,
            // whatever asTitle and asSign say. fromAsc and toAsc bound the letters scanned below,
            // for example a to f.
            if (type == 2) asTitle = 1;
            char fromAsc = (asTitle == 0 && type != 2 ? 'A' : 'a');
            char toAsc = (asTitle == 0 && type != 2 ? 'F' : 'f');

            if (type == 2) asSign = ")";
            // answerEnderP is the paragraph of the last option found. Later FindRun calls start
            // from it, so options are found in order and several options on one line stay
            // reachable.
            Paragraph answerEnderP = null;
            int realAnswerCount = 0;

            // With title regexes, option markers are located letter by letter, and the first
            // missing letter ends the scan. With A–D present the loop stops at E. If C is missing
            // it stops at C and D is not read.
            if (regexTitle != null)
            {
                logs.Add("Find answers");
                int countBold = 0;
                for (char asc = fromAsc; asc <= toAsc; asc++)
                {
                    // Search order: the marker at the start of a paragraph. Then, for letters up
                    // to D, the marker after three spaces or a tab anywhere in a paragraph. Then a
                    // "#"-prefixed marker anywhere.
                    Run run = FindRun(contentCell, asc + asSign, answerEnderP, true, false);
                    if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                    {
                        run = FindRun(contentCell, asc + asSign, answerEnderP, false, true);
                    }
                    if (run == null)
                        run = FindRun(contentCell, "#" + asc + asSign, answerEnderP, false, true);
                    if (run != null)
                    {
                        // For short-answer and essay types, the first marker paragraph found
                        // supplies the key: its text after the marker. That paragraph and every
                        // following sibling are then removed.
                        if (type == 3 || type == 4)
                        {
                            //Lấy câu trả lời và xóa giải thích của câu trả lời
                            result = run.ParentParagraph.GetText().Trim().Substring((asc + asSign).Length);
                            Node nd = run.ParentParagraph;
                            while (nd != null)
                            {
                                Node next = nd;
                                nd = nd.NextSibling;
                                next.Remove();
                            }
                            break;
                        }
                        else
                        {
                            // realAnswerCount counts options found. It is compared later with
                            // countBold to decide whether bold marks an answer.
                            realAnswerCount++;
                            answerEnderP = run.ParentParagraph;
                            // Lấy phương án đáp án
                            bool highlight = false;
                            // When FindRun returns the run that completes a split marker, that run
                            // starts with the separator. The code steps back over non-run siblings
                            // to the previous run, so run holds the letter. Example: runs "A" and
                            // "." return "." first, then "A".
                            bool isAns = run.Text.StartsWith(asSign);
                            Node nodeRun = run;
                            while (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType != NodeType.Run)
                            {
                                nodeRun = nodeRun.PreviousSibling;
                            }
                            if (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType == NodeType.Run)
                                nodeRun = nodeRun.PreviousSibling;
                            run = (Run)nodeRun;
                            // An option is marked when its letter run is underlined or red in a
                            // context with several text colours (RedMarker). For non-true/false
                            // types the mark is cleared from the letter run. When the run is the
                            // bare letter, it is also cleared from a following separator run under
                            // three characters and from a blank run after that.
                            if (run.Font.Underline != Underline.None || RedMarker(run))
                            {
                                highlight = true;
                                if (type != 2)
                                {
                                    run.Font.Underline = Underline.None;
                                    run.Font.Color = run.Document.Styles.DefaultFont.Color;
                                    run.Font.HighlightColor = System.Drawing.Color.White;
                                    if (run.Text.Trim() == asc.ToString() || run.Text.Trim() == "#" + asc)
                                    {
                                        if (run.NextSibling != null && run.NextSibling.NodeType == NodeType.Run && ((Run)run.NextSibling).Text.Length < 3)
                                        {
                                            ((Run)run.NextSibling).Font.Underline = Underline.None;
                                            ((Run)run.NextSibling).Font.Color = run.Document.Styles.DefaultFont.Color;
                                            ((Run)run.NextSibling).Font.HighlightColor = System.Drawing.Color.White;
                                        }
                                    }
                                    if (run.Text.Trim() == asc.ToString() || run.Text.Trim() == "#" + asc)
                                    {
                                        if (run.NextSibling != null
                                        && run.NextSibling.NextSibling != null
                                        && run.NextSibling.NextSibling.NodeType == NodeType.Run
                                        && ((Run)run.NextSibling.NextSibling).Text.Trim() == "")
                                        {
                                            ((Run)run.NextSibling.NextSibling).Font.Underline = Underline.None;
                                            ((Run)run.NextSibling.NextSibling).Font.Color = run.Document.Styles.DefaultFont.Color;
                                            ((Run)run.NextSibling.NextSibling).Font.HighlightColor = System.Drawing.Color.White;
                                        }
                                    }
                                }
                            }

                            // boldRun is the option text. When the letter run is at most three
                            // characters, it steps up to two runs ahead. countBold counts options
                            // whose text run is bold.
                            Run boldRun = run;
                            if (run.Text.Length <= 3 && run.NextSibling != null && run.NextSibling.NodeType == NodeType.Run)
                            {
                                boldRun = (Run)run.NextSibling;
                                if (boldRun.NextSibling != null && boldRun.NextSibling.NodeType == NodeType.Run)
                                {
                                    boldRun = (Run)boldRun.NextSibling;
                                }
                            }
                            if (boldRun != null && boldRun.Font.Bold)
                            {
                                countBold++;
                            }
                            if (highlight)
                            {
                                // A marked option sets the key to its uppercase letter, replacing
                                // any earlier one. True/false instead appends Đ for a marked
                                // option and S for an unmarked one.
                                result = (type == 2 ? result + "Đ" : char.ToUpper(asc).ToString());

                                if (type != 2)
                                {
                                    // For a single-answer type, the underline is removed from the
                                    // whole paragraph only when at least 90% of its trimmed
                                    // characters are underlined, e.g. 19 of 20. With 10 of 20 the
                                    // underline stays as content. A paragraph without text gives
                                    // 0/0, which is NaN, so the test is false.
                                    int count = 0, totalCount = 0;
                                    foreach (Run r1 in run.ParentParagraph.Runs)
                                    {
                                        if (r1.Font.Underline != Underline.None)
                                        {
                                            count += r1.Text.Trim().Length;
                                        }
                                        totalCount += r1.Text.Trim().Length;

                                        r1.Font.Color = r1.Document.Styles.DefaultFont.Color;
                                        r1.Font.HighlightColor = System.Drawing.Color.White;

                                    }
                                    if (IsMultiOptionParagraph(run.ParentParagraph))
                                    {
                                        // Several options on one line: only unmark the marker run.
                                        run.Font.Underline = Underline.None;
                                    }
                                    else if ((double)count / (double)totalCount >= 0.9)
                                    {
                                        foreach (Run r1 in run.ParentParagraph.Runs)
                                        {
                                            if (r1.Font.Underline != Underline.None)
                                            {
                                                r1.Font.Underline = Underline.None;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (type == 2)
                            {
                                result += "S";
                            }

                            // A letter run followed by a run that is only the separator is merged
                            // into one run such as "A.", keeping a trailing space. Later prefix
                            // checks then see the marker in one piece.
                            if (run.Text == asc.ToString()
                                && run.NextSibling != null
                                && run.NextSibling.NodeType == NodeType.Run
                                && ((Run)run.NextSibling).Text.Trim() == asSign)
                            {
                                string str = asc + asSign;
                                if (((Run)run.NextSibling).Text.EndsWith(" ")) str += " ";
                                run.Text = str;
                                ((Run)run.NextSibling).Remove();
                            }
                        }
                    }
                    else
                    {
                        // When no marker is found for the first letter of a short-answer or essay
                        // question, the code looks for an answer label. It tries fixed spellings,
                        // each with four colon variants, then the texts from
                        // WordKeywords.AnswerLabelTexts.
                        if ((type == 3 || type == 4) && asc == fromAsc)
                        {
                            run = FindAnswerLabel("Đáp án", true, false);
                            if (run == null) run = FindAnswerLabel("ĐÁP ÁN", true, false);
                            if (run == null) run = FindAnswerLabel("Đáp Án", false, true);
                            if (run == null) run = FindAnswerLabel("Đáp số", false, true);
                            if (run == null) run = FindAnswerLabel("Trả lời", false, true);
                            if (run == null) run = FindAnswerLabel("Answer", true, false);
                            if (run == null)
                                foreach (string al in WordKeywords.AnswerLabelTexts(true))
                                { run = FindAnswerLabel(al, true, false); if (run != null) break; }
                            if (run != null)
                            {
                                // Text is collected from the label run through the following runs.
                                // When the paragraph's end is reached with some text, the last
                                // node is removed, its paragraph too if emptied, and the loop
                                // ends. Visited runs and then the label paragraph are removed. The
                                // key is the text after the first ':' with solution labels
                                // removed, so "Đáp án: 12" gives "12".
                                Node nodeRun = run;
                                Paragraph labelParagraph = nodeRun.ParentParagraph;
                                Node n = nodeRun;
                                while (true)
                                {
                                    Node current = n;
                                    if (n != null) result += n.GetText();
                                    if (result.Length > 0 && (n.NodeType == NodeType.Paragraph || n.NextSibling == null))
                                    {
                                        n = current.ParentNode;
                                        current.Remove();
                                        if (n.NodeType == NodeType.Paragraph && ((Paragraph)n).GetChildNodes(NodeType.Any, false).Count == 0)
                                            n.Remove();
                                        break;
                                    }
                                    if (n.NextSibling == null && n.ParentNode.NodeType == NodeType.Paragraph)
                                    {
                                        n = n.ParentNode;
                                    }
                                    n = n.NextSibling;
                                    current.Remove();
                                }
                                if (labelParagraph.ParentNode != null) labelParagraph.Remove();
                                int idx = result.IndexOf(":");
                                result = result.Substring(idx + 1);
                                result = WordKeywords.RemoveSolutionLabels(result).Trim();
                            }
                        }
                        // A missing letter always ends the letter loop, so letters after a gap are
                        // never searched in this pass.
                        break;
                    }
                }
                //Chuyển dòng trước A.B.C.D.E. nếu dòng đó cách trước đó 1 tab hoặc 3 dấu cách
                if (type == 1 || type == 2 || IsPrPart(type) || type==99)
                {
                    // For choice, true/false, passage and <ud> types, options that share a line
                    // are split into their own paragraphs. Each call splits a paragraph at most
                    // once, so "A. 1\tB. 2\tC. 3" becomes three paragraphs through the B call and
                    // then the C call.
                    logs.Add("Enter B,C,D");
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?B\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?C\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?D\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?E\\."));
                    MoveToNewParagraph(contentCell, new Regex("   B\\."));
                    MoveToNewParagraph(contentCell, new Regex("   C\\."));
                    MoveToNewParagraph(contentCell, new Regex("   D\\."));
                    MoveToNewParagraph(contentCell, new Regex("   E\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?#B\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?#C\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?#D\\."));
                    MoveToNewParagraph(contentCell, new Regex("\t\\s?#E\\."));
                    MoveToNewParagraph(contentCell, new Regex("   #B\\."));
                    MoveToNewParagraph(contentCell, new Regex("   #C\\."));
                    MoveToNewParagraph(contentCell, new Regex("   #D\\."));
                    MoveToNewParagraph(contentCell, new Regex("   #E\\."));
                    // The other answer styles ("A)", "a.", "a)") split before their own markers.
                    if (fromAsc != 'A' || asSign != ".")
                        for (char ch = (char)(fromAsc + 1); ch <= fromAsc + 4; ch++)
                            foreach (string lead in new[] { "\t\\s?", "   ", "\t\\s?#", "   #" })
                                MoveToNewParagraph(contentCell, new Regex(lead + ch + Regex.Escape(asSign)));

                    //Replace space

                    logs.Add("Rep space A,B,C,D");
                    // Line breaks before A–E markers, with or without "#", become paragraph
                    // breaks. Spaces or a tab between a paragraph break and a marker are removed.
                    // Matching is case-sensitive.
                    for (char ch = 'A'; ch <= 'E'; ch++)
                    {
                        contentCell.Range.Replace("&l" + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&l\t" + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p\t" + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p " + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p  " + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p   " + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });

                        contentCell.Range.Replace("&l#" + ch + ".", "&p#" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&l\t#" + ch + ".", "&p#" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p\t#" + ch + ".", "&p#" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p #" + ch + ".", "&p#" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p  #" + ch + ".", "&p#" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p   #" + ch + ".", "&p#" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                    }

                    // Fallback passes run while no key was found, or for true/false while there is
                    // no Đ. Each pass saves the current result in str and restores it when the
                    // pass itself finds nothing.
                    if ((type != 2 && result == "") || (type == 2 && (!result.Contains("Đ"))))
                    {
                        string str = result;
                        result = "";
                        answerEnderP = null;
                        for (char asc = fromAsc; asc <= toAsc; asc++)
                        {
                            logs.Add("Find highlight:" + asc);
                            // Each fallback pass searches the letters again from the start of the
                            // cell with the same three-step order, now on the split paragraphs.
                            Run run = FindRun(contentCell, asc + asSign, answerEnderP, true, false);
                            if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                            {
                                run = FindRun(contentCell, asc + asSign, answerEnderP, false, true);
                            }
                            if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                                run = FindRun(contentCell, "#" + asc + asSign, answerEnderP, false, true);
                            if (run != null)
                            {
                                bool isAns = run.Text.StartsWith(asSign);
                                Node nodeRun = run;
                                while (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType != NodeType.Run)
                                {
                                    nodeRun = nodeRun.PreviousSibling;
                                }
                                if (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType == NodeType.Run)
                                    nodeRun = nodeRun.PreviousSibling;

                                run = (Run)nodeRun;
                                answerEnderP = run.ParentParagraph;
                                // Highlight pass: characters are counted in runs whose highlight
                                // is not grey-like. Grey-like means R is within 100 of both G and
                                // B. White (255,255,255) is skipped, while yellow (255,255,0)
                                // counts because |R−B| is 255. At least 30% of the paragraph must
                                // be highlighted. In a multi-option paragraph, only the letter
                                // run's own highlight without underline decides.
                                int count = 0, totalCount = 0;
                                foreach (Run r1 in run.ParentParagraph.Runs)
                                {
                                    totalCount += r1.Text.Length;
                                    if (Math.Abs(r1.Font.HighlightColor.R - r1.Font.HighlightColor.G) <= 100 && Math.Abs(r1.Font.HighlightColor.R - r1.Font.HighlightColor.B) <= 100)
                                    {
                                        continue;
                                    }
                                    count += r1.Text.Length;
                                }
                                bool markerHighlighted = run.Font.Underline == Underline.None &&
                                   (Math.Abs(run.Font.HighlightColor.R - run.Font.HighlightColor.G) > 100 ||
                                   Math.Abs(run.Font.HighlightColor.R - run.Font.HighlightColor.B) > 100);
                                if (IsMultiOptionParagraph(run.ParentParagraph)
                                    ? markerHighlighted
                                    : (double)count / (double)totalCount >= 0.3)
                                {
                                    // A hit clears bold and highlight from every run of that
                                    // paragraph, so the mark does not carry into the output.
                                    result = (type == 2 ? result + "Đ" : char.ToUpper(asc).ToString());
                                    foreach (Run r1 in run.ParentParagraph.Runs)
                                    {
                                        r1.Font.Bold = false;
                                        r1.Font.HighlightColor = System.Drawing.Color.White;
                                    }
                                }
                                else if (type == 2) result += "S";
                            }
                            logs.Add("End");
                        }
                        if (str.Length > 0 && result.Length == 0) result = str;
                    }

                    if ((type != 2 && result == "") || (type == 2 && (!result.Contains("Đ"))))
                    {
                        string str = result;

                        result = "";
                        answerEnderP = null;
                        for (char asc = fromAsc; asc <= toAsc; asc++)
                        {
                            logs.Add("Find bold:" + asc);
                            Run run = FindRun(contentCell, asc + asSign, answerEnderP, true, false);
                            if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                            {
                                run = FindRun(contentCell, asc + asSign, answerEnderP, false, true);
                            }
                            if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                                run = FindRun(contentCell, "#" + asc + asSign, answerEnderP, false, true);
                            if (run != null)
                            {
                                bool isAns = run.Text.StartsWith(asSign);
                                Node nodeRun = run;
                                while (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType != NodeType.Run)
                                {
                                    nodeRun = nodeRun.PreviousSibling;
                                }
                                if (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType == NodeType.Run)
                                    nodeRun = nodeRun.PreviousSibling;
                                run = (Run)nodeRun;
                                answerEnderP = run.ParentParagraph;
                                // Bold pass: at least 70% of the trimmed characters must be bold,
                                // e.g. 14 of 20, and the paragraph must not hold several options.
                                // A hit clears bold, colour and highlight in the paragraph.
                                // Whitespace-only paragraphs, with a total of 0, are skipped.
                                int count = 0, totalCount = 0;
                                foreach (Run r1 in run.ParentParagraph.Runs)
                                {
                                    if (r1.Font.Bold)
                                    {
                                        count += r1.Text.Trim().Length;
                                    }
                                    totalCount += r1.Text.Trim().Length;
                                }
                                if (!IsMultiOptionParagraph(run.ParentParagraph) && totalCount > 0 && (double)count / (double)totalCount >= 0.7)
                                {
                                    result = (type == 2 ? result + "Đ" : char.ToUpper(asc).ToString());
                                    foreach (Run r1 in run.ParentParagraph.Runs)
                                    {
                                        if (r1.Font.Bold)
                                        {
                                            r1.Font.Bold = false;
                                        }
                                        r1.Font.Color = r1.Document.Styles.DefaultFont.Color;
                                        r1.Font.HighlightColor = System.Drawing.Color.White;
                                    }
                                }
                                else if (type == 2) result += "S";
                            }
                        }
                        if (str.Length > 0 && result.Length == 0) result = str;
                    }

                    // Fall back to underlined answers.
                    if ((type != 2 && result == "") || (type == 2 && (!result.Contains("Đ"))))
                    {
                        string str = result;

                        result = "";
                        answerEnderP = null;
                        for (char asc = fromAsc; asc <= toAsc; asc++)
                        {
                            logs.Add("Find underline:" + asc);
                            Run run = FindRun(contentCell, asc + asSign, answerEnderP, true, false);
                            if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                            {
                                run = FindRun(contentCell, asc + asSign, answerEnderP, false, true);
                            }
                            if (run == null && asc <= (asTitle == 0 ? 'D' : 'd'))
                                run = FindRun(contentCell, "#" + asc + asSign, answerEnderP, false, true);
                            if (run != null)
                            {
                                bool isAns = run.Text.StartsWith(asSign);
                                Node nodeRun = run;
                                while (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType != NodeType.Run)
                                {
                                    nodeRun = nodeRun.PreviousSibling;
                                }
                                if (isAns && nodeRun.PreviousSibling != null && nodeRun.PreviousSibling.NodeType == NodeType.Run)
                                    nodeRun = nodeRun.PreviousSibling;
                                run = (Run)nodeRun;
                                // Underline pass: an option is marked when its letter run alone is
                                // underlined (UnderlinedMarker), or when at least 75% of the
                                // trimmed characters are underlined. Every run's colour is reset
                                // to the default while counting, whether or not the option is a
                                // hit.
                                bool isUnder = UnderlinedMarker(run, asc, asSign);
                                bool multi = IsMultiOptionParagraph(run.ParentParagraph);
                                int count = 0, totalCount = 0;
                                foreach (Run r1 in run.ParentParagraph.Runs)
                                {
                                    if (r1.Font.Underline != Underline.None)
                                    {
                                        count += r1.Text.Trim().Length;
                                    }
                                    totalCount += r1.Text.Trim().Length;
                                    r1.Font.Color = r1.Document.Styles.DefaultFont.Color;
                                }
                                if (isUnder || (double)count / (double)totalCount >= 0.75)
                                {
                                    result = (type == 2 ? result + "Đ" : char.ToUpper(asc).ToString());
                                    // In a multi-option paragraph only the letter run is unmarked,
                                    // so the underlining of neighbouring options is left for their
                                    // own checks.
                                    if (multi)
                                    {
                                        // Several options on one line: only unmark the marker run.
                                        run.Font.Underline = Underline.None;
                                        run.Font.HighlightColor = System.Drawing.Color.White;
                                    }
                                    else
                                    {
                                        // Unmark every underlined run of the answer paragraph.
                                        foreach (Run r1 in run.ParentParagraph.Runs)
                                        {
                                            if (r1.Font.Underline != Underline.None)
                                            {
                                                r1.Font.Underline = Underline.None;
                                                r1.Font.HighlightColor = System.Drawing.Color.White;
                                            }
                                        }
                                    }
                                }
                                else if (type == 2) result += "S";
                            }
                            logs.Add("End");
                        }

                        // Fall back to a single underlined answer letter anywhere in the cell.
                        if (result.Length == 0 && type != 2)
                        {
                            char fromCh = char.ToUpper(fromAsc), toCh = char.ToUpper(toAsc);
                            foreach (Run ur in contentCell.GetChildNodes(NodeType.Run, true))
                            {
                                if (ur.Font.Underline == Underline.None) continue;
                                string rt = ur.Text.Trim().Trim('.', ')', '#', ' ');
                                if (rt.Length != 1) continue;
                                char upper = char.ToUpper(rt[0]);
                                if (upper < fromCh || upper > toCh) continue;
                                result = rt.ToUpper();
                                logs.Add("Find underline (tab-grid):" + result);
                                if (IsMultiOptionParagraph(ur.ParentParagraph))
                                {
                                    ur.Font.Underline = Underline.None;
                                    break;
                                }
                                foreach (Run r1 in ur.ParentParagraph.Runs)
                                {
                                    if (r1.Font.Underline != Underline.None)
                                        r1.Font.Underline = Underline.None;
                                }
                                break;
                            }
                        }

                        if (str.Length > 0 && result.Length == 0) result = str;
                    }
                    // Top-level paragraphs with blank text and no drawing, non-text-box shape or
                    // math object are removed.
                    foreach (var emptyP in contentCell.GetChildNodes(NodeType.Any, false).ToArray())
                    {
                        if (emptyP.NodeType == NodeType.Paragraph && emptyP.Range.Text.Trim().Length == 0 && !HasVisibleContentExtended((Paragraph)emptyP))
                        {
                            emptyP.Remove();
                        }
                    }

                    logs.Add("Remove first space A,B,C");
                    // Option paragraphs that begin with A.–E. after leading whitespace lose their
                    // leading blank runs and the leading whitespace of their first text run. A
                    // shape run stops the trim.
                    foreach (var node in contentCell.GetChildNodes(NodeType.Any, false))
                    {
                        if (node.NodeType == NodeType.Paragraph)
                        {
                            string str = node.GetText(), strTrim = str.TrimStart();
                            if (strTrim.TrimStart().StartsWith("A.") || strTrim.TrimStart().StartsWith("B.") || strTrim.TrimStart().StartsWith("C.") || strTrim.TrimStart().StartsWith("D.") || strTrim.TrimStart().StartsWith("E."))
                            {
                                if (strTrim.Length != str.Length)
                                {
                                    foreach (var run in ((Paragraph)node).Runs.ToArray())
                                    {
                                        if (run.HasShape) break;
                                        if (run.Text.Trim().Length == 0)
                                        {
                                            run.Remove();
                                            continue;
                                        }
                                        else
                                        {
                                            run.Text = run.Text.TrimStart();
                                            break;
                                        }
                                    }
                                }
                                // When some but not all options had bold text, bold is removed
                                // from every A.–E. paragraph. When no option or every option was
                                // bold, bold is left as it is.
                                if (countBold < realAnswerCount && countBold > 0)
                                {
                                    foreach (var run in ((Paragraph)node).Runs.ToArray())
                                    {
                                        run.Font.Bold = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // True/false with fewer than two key characters: options that follow the character
                // with code 11 inside a paragraph are split off. Options a–d are then read in
                // order from the cell's top-level nodes.
                if (type == 2 && result.Trim().Length < 2)
                {
                    logs.Add("Find DS Answer");
                    string s = Regex.Escape(((char)11).ToString());
                    MoveToNewParagraph(contentCell, new Regex(s + "a\\)"));
                    MoveToNewParagraph(contentCell, new Regex(s + "b\\)"));
                    MoveToNewParagraph(contentCell, new Regex(s + "c\\)"));
                    MoveToNewParagraph(contentCell, new Regex(s + "d\\)"));
                    MoveToNewParagraph(contentCell, new Regex(s + "a\\."));
                    MoveToNewParagraph(contentCell, new Regex(s + "b\\."));
                    MoveToNewParagraph(contentCell, new Regex(s + "c\\."));
                    MoveToNewParagraph(contentCell, new Regex(s + "d\\."));
                    char asc = 'a';
                    lNodes = contentCell.GetChildNodes(NodeType.Any, false).ToList();
                    int endNodeIdx = lNodes.Count;
                    List<Table> tables = new List<Table>();
                    string str = result;
                    result = "";

                    // Each top-level paragraph or run whose text, after leading spaces, tabs and
                    // one "#", starts with the next expected letter in either case plus ")" or "."
                    // adds a result character. It adds Đ when the first or second run is
                    // underlined or red, otherwise S. Example: a) plain, b) underlined, c) plain
                    // gives "SĐS".
                    for (int i = 0; i < lNodes.Count; i++)
                    {
                        Node node = lNodes[i];
                        if (node.NodeType == NodeType.Paragraph || node.NodeType == NodeType.Run)
                        {
                            string strN = node.GetText();
                            strN = strN.TrimStart(' ').TrimStart('\t');
                            if (strN.StartsWith("#")) strN = strN.Substring(1).TrimStart();
                            if (strN.StartsWith(asc + ")") || strN.StartsWith(asc + ".") || strN.StartsWith(asc.ToString().ToUpper() + ")") || strN.StartsWith(asc.ToString().ToUpper() + "."))
                            {
                                bool isTrue = false;
                                if (node.NodeType == NodeType.Paragraph)
                                {
                                    var para = (Paragraph)node;
                                    Run r0 = para.Runs[0];
                                    if (r0.Font.Underline != Underline.None || RedMarker(r0))
                                    {
                                        isTrue = true;
                                    }
                                    if (!isTrue && r0.NextSibling != null && r0.NextSibling.NodeType == NodeType.Run)
                                    {
                                        r0 = (Run)r0.NextSibling;
                                        if (r0.Font.Underline != Underline.None || RedMarker(r0))
                                        {
                                            isTrue = true;
                                        }
                                    }
                                    // The mark is cleared from the marking run. In the bare-letter
                                    // case it is also cleared from a one-character separator run
                                    // and a following blank run, and every run's colour is reset.
                                    if (isTrue)
                                    {
                                        r0.Font.Underline = Underline.None;
                                        r0.Font.Color = r0.Document.Styles.DefaultFont.Color;
                                        if (r0.Text.Trim() == asc.ToString() && r0.NextSibling != null && r0.NextSibling.NodeType == NodeType.Run
                                            && ((Run)r0.NextSibling).Text.Length == 1)
                                        {
                                            ((Run)r0.NextSibling).Font.Underline = Underline.None;
                                        }
                                        if (r0.Text.Trim() == asc.ToString() && r0.NextSibling != null && r0.NextSibling.NextSibling != null
                                            && r0.NextSibling.NextSibling.NodeType == NodeType.Run && ((Run)r0.NextSibling.NextSibling).Text.Trim() == "")
                                        {
                                            ((Run)r0.NextSibling.NextSibling).Font.Underline = Underline.None;
                                            ((Run)r0.NextSibling.NextSibling).Font.Color = r0.Document.Styles.DefaultFont.Color;
                                            ((Run)r0.NextSibling.NextSibling).Font.HighlightColor = System.Drawing.Color.White;
                                        }
                                        foreach (Run r1 in para.Runs)
                                        {
                                            r1.Font.Color = r0.Document.Styles.DefaultFont.Color;
                                        }
                                    }
                                }
                                result += (isTrue ? "Đ" : "S");
                                asc++;
                            }
                        }
                        if (node.NodeType == NodeType.Table) tables.Add((Table)node);
                        // When the last original node is reached with nothing found, the
                        // paragraphs of every cell in the collected tables are appended. The loop
                        // bound grows with the list, so those paragraphs are read next. endNodeIdx
                        // keeps the original count, so the append happens once.
                        if (result.Length == 0 && i == endNodeIdx - 1)
                        {
                            int j = i + 1;
                            foreach (var t in tables)
                            {
                                foreach (Row row in t.Rows)
                                {
                                    foreach (Cell cell in row.Cells)
                                    {
                                        Node[] nodes = cell.GetChildNodes(NodeType.Paragraph, false).ToArray();
                                        lNodes.InsertRange(j, nodes);
                                        j += nodes.Length;
                                    }
                                }
                            }
                        }
                    }
                    // A pass that read no options restores the earlier result, so a key found
                    // before this block survives.
                    if (str.Length > 0 && result.Length == 0) result = str;
                    logs.Add("Replace manual enter answers");
                    // Line breaks before lowercase markers with "." or ")" become paragraph
                    // breaks. The uppercase A–E replacements are repeated for this branch.
                    contentCell.Range.Replace("&la.", "&pa.", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&lb.", "&pb.", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&lc.", "&pc.", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&ld.", "&pd.", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&le.", "&pe.", new FindReplaceOptions() { MatchCase = true });

                    contentCell.Range.Replace("&la)", "&pa)", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&lb)", "&pb)", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&lc)", "&pc)", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&ld)", "&pd)", new FindReplaceOptions() { MatchCase = true });
                    contentCell.Range.Replace("&le)", "&pe)", new FindReplaceOptions() { MatchCase = true });

                    for (char ch = 'A'; ch <= 'E'; ch++)
                    {
                        contentCell.Range.Replace("&l" + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&l\t" + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p\t" + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p " + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p  " + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                        contentCell.Range.Replace("&p   " + ch + ".", "&p" + ch + ".", new FindReplaceOptions() { MatchCase = true });
                    }
                }
                else if (type == 2)
                {
                    // When the key already has two or more characters, RemoveTrueFalseMarks only
                    // clears underline and colour on the marked option paragraphs.
                    RemoveTrueFalseMarks(contentCell);
                }
            }
            else
            {
                // Symbol format, without title regexes. Top-level paragraphs starting with <$>,
                // <Đ>, <D>, <T>, <F> or <S> are options, relabelled A., B. and so on in order.
                // <Đ>, <D> and <T>, or an underlined or red tag run, mark an option true.
                // True/false collects Đ/S per option, and type 1 collects comma-joined letters
                // such as "A,C".
                logs.Add("Find Symbol");
                char asc = 'A';
                result = "";
                foreach (var node in contentCell.GetChildNodes(NodeType.Any, false).ToArray())
                {
                    if (node.NodeType == NodeType.Paragraph)
                    {
                        Paragraph para = (Paragraph)node;
                        if (para.FirstChild != null && para.FirstChild.NodeType == NodeType.Run)
                        {
                            string str = para.GetText().TrimStart(' ').TrimStart('\t');
                            if (str.StartsWith("<$>") || str.StartsWith("<Đ>") || str.StartsWith("<D>") || str.StartsWith("<T>") || str.StartsWith("<F>") || str.StartsWith("<S>"))
                            {
                                //Remove tag
                                Node nd = para.FirstChild;
                                Run run = (Run)nd;
                                // Runs before the one holding '>' are removed, and the run with
                                // '>' keeps what follows it after the new label. When '>' ends the
                                // run, the first three characters of its trimmed text are dropped
                                // instead, so a run "<$>" becomes "A. ".
                                while (nd != null && nd.NodeType == NodeType.Run)
                                {
                                    run = (Run)nd;
                                    int idx = run.Text.IndexOf(">");
                                    if (idx >= 0)
                                    {
                                        if (idx + 1 < run.Text.Length)
                                        {
                                            run.Text = asc + ". " + run.Text.Substring(idx + 1).TrimStart();
                                        }
                                        else
                                        {
                                            run.Text = asc + ". " + run.Text.TrimStart(' ').TrimStart('\t').Substring(3);
                                        }
                                        break;
                                    }
                                    nd = nd.NextSibling;
                                    run.Remove();

                                }
                                bool isTrue = false;
                                if (str.StartsWith("<Đ>") || str.StartsWith("<D>") || str.StartsWith("<T>"))
                                {
                                    isTrue = true;
                                }
                                // run here is the run that held '>', so underline or red on it
                                // also marks the option.
                                if (run.Font.Underline != Underline.None || RedMarker(run))
                                {
                                    isTrue = true;
                                }
                                if (isTrue)
                                {
                                    run.Font.Underline = Underline.None;
                                    run.Font.Color = para.Document.Styles.DefaultFont.Color;

                                    foreach (Run r1 in para.Runs)
                                    {
                                        r1.Font.Color = para.Document.Styles.DefaultFont.Color;
                                    }
                                }
                                if (type == 2)
                                {
                                    result += isTrue ? "Đ" : "S";
                                }
                                else if (type == 1)
                                {
                                    if (isTrue)
                                        result = result +
                                        (result.Length > 0 ? "," : "") + asc;
                                }
                                asc++;
                            }
                            else if (str.StartsWith("<"))
                            {
                                //Remove tag
                                Node nd = para.FirstChild;
                                // Other leading tags are stripped. Runs up to the one holding '>'
                                // are removed, and that run keeps only the text after '>'. An
                                // emptied run is removed, then the paragraph too if it has no
                                // children left.
                                while (nd != null && nd.NodeType == NodeType.Run)
                                {
                                    Run run = (Run)nd;
                                    int idx = run.Text.IndexOf(">");
                                    if (idx >= 0)
                                    {
                                        if (idx + 1 < run.Text.Length)
                                        {
                                            run.Text = run.Text.Substring(idx + 1).TrimStart();
                                        }
                                        else
                                        {
                                            run.Text = "";
                                        }
                                        if (run.Text.Length == 0)
                                        {
                                            run.Remove();
                                            if (para.GetChildNodes(NodeType.Any, false).Count == 0)
                                            {
                                                para.Remove();
                                            }
                                        }
                                        break;
                                    }
                                    nd = nd.NextSibling;
                                    run.Remove();

                                }

                            }
                        }
                    }
                }
            }

            // From the first "A." paragraph on, paragraphs made only of blank runs are removed. A
            // paragraph with a non-run child, any text or a shape is kept, and hasContent is true for
            // those kept paragraphs. Blank lines in the stem before the options are untouched.
            var ps = contentCell.Paragraphs.ToArray();
            bool start = false;
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].GetText().Trim().StartsWith("A."))
                {
                    start = true;
                }
                if (start)
                {
                    bool hasContent = false;
                    for (int j = 0; j < ps[i].GetChildNodes(NodeType.Any, false).Count; j++)
                    {
                        if (ps[i].GetChildNodes(NodeType.Any, false)[j].NodeType != NodeType.Run)
                        {
                            hasContent = true;
                            break;
                        }
                        if (((Run)ps[i].GetChildNodes(NodeType.Any, false)[j]).Text.Trim().Length > 0 ||
                            ((Run)ps[i].GetChildNodes(NodeType.Any, false)[j]).HasShape)
                        {
                            hasContent = true;
                            break;
                        }
                    }
                    if (!hasContent)
                        ps[i].Remove();
                }
            }
            // Trailing cleanup walks from the last top-level node backwards. Each trailing
            // paragraph loses indents and tab stops, plus its trailing blank runs that hold no
            // shape. The walk stops at the first paragraph that still ends in text or a non-run
            // child, or at a non-paragraph node. A wholly blank paragraph is emptied but stays.
            var lp = contentCell.GetChildNodes(NodeType.Any, false).ToList();
            logs.Add("Trim end");
            for (int i = lp.Count - 1; i >= 0; i--)
            {
                if (lp[i].NodeType != NodeType.Paragraph) break;
                Paragraph para = (Paragraph)lp[i];
                para.ParagraphFormat.LeftIndent = 0;
                para.ParagraphFormat.FirstLineIndent = 0;
                para.ParagraphFormat.TabStops.Clear();
                var children = para.GetChildNodes(NodeType.Any, false).ToArray();
                bool hasText = false;
                for (int j = children.Length - 1; j >= 0; j--)
                {
                    if (children[j].NodeType == NodeType.Run)
                    {
                        if (children[j].GetText().Trim().Length == 0 && !((Run)children[j]).HasShape)
                        {
                            children[j].Remove();
                            continue;
                        }
                        hasText = true;
                        break;
                    }
                    else
                    {
                        hasText = true;
                        break;
                    }
                }
                if (hasText) break;
            }
            // Fall back to a textual answer line.
            if (type != 2 && type != 3 && type != 4 && string.IsNullOrEmpty(result))
                result = ExtractMcqAnswerByText(contentCell);
            // Key cell
            Cell keyCell = new Cell(table.Document);
            r.Cells.Add(keyCell);
            Paragraph pKey = new Paragraph(table.Document);
            keyCell.AppendChild(pKey);
            // The key text is result, then ":" and the score when one was read, then multiScore in
            // angle brackets. So "B", "2" and "1" give "B:2<1>". The score comes from
            // double.ToString, so its decimal separator follows the current culture.
            pKey.AppendChild(new Run(table.Document, result + (score.Length > 0 ? ":" + score : "") + (multiScore.Length > 0 ? ("<" + multiScore + ">") : "")));

            // Type cell
            Cell typeCell = new Cell(table.Document);
            r.Cells.Add(typeCell);
            Paragraph pType = new Paragraph(table.Document);
            typeCell.AppendChild(pType);
            // Type labels: 99 gives GC, 4 gives TL, 3 gives ĐT and 2 gives ĐS. Any other type,
            // including choice and passage types, leaves the cell empty.
            pType.AppendChild(new Run(table.Document, type == 99 ? "GC" : (type == 4 ? "TL" : (type == 3 ? "ĐT" : (type == 2 ? "ĐS" : "")))));

            // Level cell
            Cell levelCell = new Cell(table.Document);
            r.Cells.Add(levelCell);
            Paragraph pLevel = new Paragraph(table.Document);
            levelCell.AppendChild(pLevel);
            // Every question row gets level "1".
            pLevel.AppendChild(new Run(table.Document, "1"));

            // stt is advanced through the ref parameter, so the caller's next row gets the next
            // index.
            stt++;

            answerEnderP = null;
            // Choice questions only: options are normalised after the row is complete. The first
            // option paragraph loses its indents. Each option paragraph found in order loses
            // trailing whitespace via RemoveSpace, and the scan ends at the first missing letter.
            if (type == 1)
            {
                var runAs = FindRun(contentCell, fromAsc + asSign, answerEnderP, true, false);
                if (runAs == null) runAs = FindRun(contentCell, fromAsc + asSign, answerEnderP, false, false);
                if (runAs != null)
                {
                    answerEnderP = runAs.ParentParagraph;
                    answerEnderP.ParagraphFormat.FirstLineIndent = 0;
                    answerEnderP.ParagraphFormat.LeftIndent = 0;
                    answerEnderP = null;
                    for (char asc = fromAsc; asc <= toAsc; asc++)
                    {
                        var run = FindRun(contentCell, asc + asSign, answerEnderP, true, false);
                        if (run == null) run = FindRun(contentCell, asc + asSign, answerEnderP, false, false);
                        if (run == null) break;
                        RemoveSpace(run.ParentParagraph);
                    }
                    // Pass one: option paragraphs whose text has whitespace before the marker lose
                    // their leading blank runs, and the first text run is trimmed. j moves past
                    // each fixed paragraph, so later letters are searched after it. A non-run
                    // child stops the trim.
                    int j = 0;
                    NodeCollection nodes = contentCell.GetChildNodes(NodeType.Paragraph, true);
                    for (char asc = fromAsc; asc <= toAsc; asc++)
                    {
                        for (int i = j; i < nodes.Count; i++)
                        {
                            Paragraph p2 = (Paragraph)nodes[i];
                            string marker, text;
                            marker = asc + asSign;
                            text = p2.GetText();
                            // text[0] != marker[0] means the text starts with whitespace before the
                            // marker.
                            if (text.TrimStart().StartsWith(marker) && text[0] != marker[0])
                            {
                                var cNodes = p2.GetChildNodes(NodeType.Any, false).ToArray();
                                foreach (var childNode in cNodes)
                                {
                                    if (childNode is not Run) break;
                                    Run run = (Run)childNode;
                                    text = run.Text;
                                    if (childNode == cNodes[0])
                                    {
                                        text = text.TrimStart();
                                    }
                                    if (text.Length > 0)
                                    {
                                        run.Text = text;
                                        j = i + 1;
                                        break;
                                    }
                                    run.Remove();
                                }
                            }
                        }
                    }

                    // Pass two relabels each paragraph starting exactly with the marker to an
                    // uppercase letter plus ". ". Runs before the run that completes the marker
                    // are removed, keeping shape runs and reducing len by the removed text. The
                    // marker is then cut from that run. Example: a single run "b) Paris" with
                    // fromAsc 'a' becomes "B.  Paris", keeping the source's space after the new
                    // label.
                    j = 0;
                    for (char asc = fromAsc; asc <= toAsc; asc++)
                    {
                        for (int i = j; i < nodes.Count; i++)
                        {
                            Paragraph p2 = (Paragraph)nodes[i];
                            string str;
                            str = asc + asSign;
                            if (p2.GetText().StartsWith(str))
                            {
                                int len = str.Length;
                                var runs = new List<Run>(p2.Runs.ToArray());
                                string text = "";
                                int idx = -1;
                                for (int k = 0; k < runs.Count; k++)
                                {
                                    text += runs[k].Text;
                                    if (text.StartsWith(str))
                                    {
                                        idx = k;
                                        for (int j1 = k - 1; j1 >= 0; j1--)
                                        {
                                            if (runs[j1].HasShape)
                                            {
                                                continue;
                                            }
                                            len -= runs[j1].Text.Length;
                                            runs[j1].Remove();
                                            runs.RemoveAt(j1);
                                            idx--;
                                        }
                                        break;
                                    }
                                }
                                // When len exceeds the run's text, the whole run text is replaced
                                // by the label. If shape runs were kept before it, the relabelled
                                // run is moved in front of them, so the paragraph starts with the
                                // label.
                                if (idx >= 0 && idx < runs.Count)
                                {
                                    string firstStr = ((char)(asc - fromAsc + 'A')) + ". ";
                                    string lastStr = runs[idx].Text;
                                    if (len > lastStr.Length)
                                    {
                                        lastStr = "";
                                    }
                                    else
                                    {
                                        lastStr = lastStr.Substring(len);
                                    }
                                    runs[idx].Text = firstStr + lastStr;
                                    if (idx > 0)
                                    {
                                        Run rt = runs[idx];
                                        rt.Remove();
                                        p2.InsertBefore(rt, runs[0]);
                                    }
                                    j = i + 1;
                                }

                            }
                        }
                    }
                }
            }

            // Centres the index, key, type and level cells of the new row.
            CenterNarrowColumns(r);
            return r;
        }
        /// <summary>
        /// Centres text in compact metadata columns (index / key / type / level) so short
        /// values don't hug the left cell border.
        /// </summary>
        public static void CenterNarrowColumns(Row row)
        {
            // The loop stops at the first column index beyond the row's cell count, so a row of
            // four cells centres only columns 0 and 3. Every paragraph in a centred cell is
            // aligned, including paragraphs in nested tables.
            if (row == null) return;
            int[] centerCols = { 0, 3, 4, 5 };
            foreach (int ci in centerCols)
            {
                if (ci >= row.Cells.Count) break;
                foreach (Node n in row.Cells[ci].GetChildNodes(NodeType.Paragraph, true))
                    ((Paragraph)n).ParagraphFormat.Alignment = ParagraphAlignment.Center;
            }
        }
        /// <summary>
        /// A node is visible when its trimmed text is non-empty. A blank paragraph defers to
        /// HasVisibleContentExtended. Any other composite node counts when it contains a shape or
        /// drawing at any depth. Null nodes and blank non-composite nodes are not visible.
        /// </summary>
        public static bool HasVisibleNode(Node node)
        {
            if (node == null) return false;
            if (node.GetText().Trim().Length > 0) return true;

            if (node is Paragraph p) return HasVisibleContentExtended(p);
            if (node is CompositeNode cn)
                return cn.GetChildNodes(NodeType.Shape, true).Count > 0
                    || cn.GetChildNodes(NodeType.Drawing, true).Count > 0;
            return false;
        }
        /// <summary>
        /// A paragraph has visible content when it holds, at any depth, a drawing, a shape that has
        /// an image or is not a text box, or a math object. Text is not considered. A text box
        /// without an image does not count.
        /// </summary>
        public static bool HasVisibleContentExtended(Paragraph paragraph)
        {
            if (paragraph == null) return false;

            if (paragraph.GetChildNodes(NodeType.Drawing, true).Count > 0) return true;

            if (paragraph.GetChildNodes(NodeType.Shape, true)
                          .OfType<Shape>()
                          .Any(s => s.HasImage || s.ShapeType != ShapeType.TextBox))
                return true;

            if (paragraph.GetChildNodes(NodeType.OfficeMath, true).Count > 0) return true;

            return false;
        }

        /// <summary>
        /// Splits a run in two at position. The original keeps the text before it, and a full clone
        /// inserted right after it gets the rest with the same formatting. position must lie
        /// between 0 and the text length; "ABCD" at 1 leaves "A" and returns "BCD".
        /// </summary>
        private static Run SplitRun(Run run, int position)
        {
            // Clone the run.
            Run afterRun = (Run)run.Clone(true);
            afterRun.Text = run.Text.Substring(position);
            run.Text = run.Text.Substring(0, position);

            // Insert the new run into the document.
            run.ParentNode.InsertAfter(afterRun, run);
            return afterRun;
        }
        /// <summary>
        /// True only for a non-empty string made entirely of ASCII digits: "12" gives true, "" and
        /// "1a" give false. Length is not limited, so "999" also passes.
        /// </summary>
        bool IsByte(string st)
        {
            for (int i = 0; i < st.Length; i++)
            {
                if (st[i] < '0' || st[i] > '9') return false;
            }
            return st.Length > 0;
        }
        /// <summary>
        /// Passage part types are PartPr and PartMixedPr. &lt;mpr&gt; and &lt;dvt&gt; open a mixed
        /// passage, and &lt;pr&gt; opens a plain one. Tags are matched by prefix, so "&lt;/pr&gt;
        /// text" still counts as a close tag.
        /// </summary>
        static bool IsPrPart(int type) => type == PartPr || type == PartMixedPr;
        static bool IsMixedPrOpenTag(string text) => text.StartsWith("<mpr>") || text.StartsWith("<dvt>");
        static bool IsPrOpenTag(string text) => text.StartsWith("<pr>") || IsMixedPrOpenTag(text);
        static bool IsPrCloseTag(string text) => text.StartsWith("</pr>") || text.StartsWith("</mpr>") || text.StartsWith("</dvt>");
        /// <summary>
        /// Gives the tag prefix to search for when stripping a passage tag. A mixed passage uses
        /// whichever of &lt;dvt or &lt;mpr starts the paragraph, and other types use &lt;pr.
        /// </summary>
        static string PrTagPrefix(int type, Paragraph p) =>
            type == PartMixedPr
                ? (p.GetText().TrimStart().StartsWith("<dvt") ? "<dvt" : "<mpr")
                : "<pr";
        // A close marker followed by more content on its own paragraph: strip the tag and keep the rest.
        static bool StripCloseTagKeepRest(Node node, string text)
        {
            // Returns true when the close tag was removed from a paragraph with content after it
            // and the remainder does not start with another close tag. Callers then step their
            // index back, so the same node is classified again. Example: "</pr> Câu 5: x" becomes
            // "Câu 5: x" and is read as a question. A close tag alone on its line returns false
            // and stays.
            if (node.NodeType != NodeType.Paragraph) return false;
            if (text.Substring(text.IndexOf('>') + 1).Trim().Length == 0) return false;
            RemoveFirstTextTo(node, ">", true);
            return !IsPrCloseTag(node.GetText().Trim());
        }
        static void AppendLeftover(Table table, Row row, Document doc, List<Node> nodes)
        {
            // Adds imported copies of the nodes after a close tag to the content cell of the last
            // row. It skips a null row, the header row, and nodes that are themselves close tags.
            // When the kept text was classified as a question or part, its entry shares the close
            // tag's index, so the range passed here is empty.
            if (row == null || row == table.FirstRow) return;
            foreach (Node n in nodes)
                if (!IsPrCloseTag(n.GetText().Trim()))
                    row.Cells[2].AppendChild(doc.ImportNode(n, true, ImportFormatMode.UseDestinationStyles));
        }

        // Words may leave the tag and its first content run on one body paragraph. Break them apart
        // now so every open and close mark can become its own metadata row.
        static void SplitPrTagLines(Document src, bool closeTagsOnly)
        {
            // A tag preceded by a line break, a line break plus a tab, or a line break plus a
            // space starts a new paragraph instead. With closeTagsOnly, only </pr, </mpr and </dvt
            // are handled.
            foreach (var tag in closeTagsOnly
                         ? new[] { "</pr", "</mpr", "</dvt" }
                         : new[] { "<pr", "</pr", "<mpr", "</mpr", "<dvt", "</dvt" })
            {
                src.Range.Replace("&l" + tag, "&p" + tag);
                src.Range.Replace("&l\t" + tag, "&p" + tag);
                src.Range.Replace("&l " + tag, "&p" + tag);
            }
            // A part tag may share a paragraph with a passage-open tag: "<g+N><pr>".
            SplitPartAndPassageTags(src);
        }

        // For any paragraph whose text begins with a tag that is immediately followed by <pr>/<mpr>/<dvt>
        // on the same line, insert a paragraph break so the first tag stands on its own paragraph.
        static void SplitPartAndPassageTags(Document src)
        {
            // Example: "<g2><pr> text" gets a new paragraph "<g2>" before it, and the original is
            // cut after its first '>' to "<pr> text". One tag is split off per paragraph, from a
            // paragraph list taken before any insertion.
            foreach (var p in src.GetChildNodes(NodeType.Paragraph, true).ToArray())
            {
                string text = p.GetText().TrimStart();
                var m = RegTagThenPassageTag.Match(text);
                if (!m.Success) continue;
                var np = new Paragraph(src);
                np.Runs.Add(new Run(src, m.Groups[1].Value));
                p.ParentNode.InsertBefore(np, p);
                RemoveFirstTextTo(p, ">", true);
            }
        }

        /// <summary>
        /// RegPrOpenTag finds a passage open tag at the start of text. RegTagThenPassageTag
        /// captures in group 1 a leading tag that is followed, after optional whitespace, by
        /// &lt;pr&gt;, &lt;mpr&gt; or &lt;dvt&gt;.
        /// </summary>
        static readonly Regex RegPrOpenTag = new Regex("^<(pr|mpr|dvt)");
        static readonly Regex RegTagThenPassageTag = new Regex("^(<[^<>]*>)\\s*<(pr|mpr|dvt)>");

        /// <summary>
        /// Parses a document whose questions start with qsTitle followed by a number. It edits the
        /// source in place: paragraph breaks before titles and tags, and option tables unwrapped.
        /// It then builds a new document with a translated header row. Every body node is
        /// classified into an index list, and each span between consecutive entries becomes one
        /// row.
        /// </summary>
        private Document ConvertDeThiNormal(Document src, string qsTitle, int asTitle, string asSign, string lang)
        {
            // q drops trailing whitespace. When qsTitle had some, the number must follow at least
            // one separator, otherwise it may follow directly. So "Câu " requires "Câu 12", while
            // "Câu" also accepts "Câu12". The optional group accepts number prefixes such as
            // "No.", "Nr", "n°" or "nomor" in any case.
            string q = qsTitle.TrimEnd();
            string space = "[ |\xA0|\\s|\t]";
            // Titles recognised as question titles use their own number pattern.
            bool keywordTitle = WordKeywords.IsNewQuestionTitle(q);
            string regStr = keywordTitle
                ? WordKeywords.TitleNumberPattern(q)
                : Regex.Escape(q) + space + (q.Length != qsTitle.Length ? "+" : "?")
                    + "(?i:(?:\\s*(?:n\\s*[°º˚]|n\\.\\s*[°º˚]?|nr\\.?|no\\.?|nomor|n[uú]m(?:ero|\\.)?)\\s*)?)[0-9]+";
            // Keyword titles match case-insensitively with culture-invariant rules. Other titles
            // match exactly as written.
            var regOpt = keywordTitle
                ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
                : RegexOptions.None;
            // Non-Vietnamese titles may have a space and a full-width colon after the number.
            string regStr0 = regStr + (WordKeywords.IsVietnameseQuestionTitle(q) ? "[:|.]" : "[ \\u00A0]?[:：|.]");
            Regex regexTitle = new Regex("^" + regStr, regOpt);
            // the question-number marker: "Câu 1:"
            Regex regexTitle0 = new Regex("^" + regStr0, regOpt);
            // the tag-escape marker: "<1>:" / "<1>."
            Regex regexTitle3 = new Regex("^" + Regex.Escape("<") + "[0-9]+" + Regex.Escape(">") + regStr0, regOpt);
            // the question title with a per-question score: "Câu 1 (…):" / "Câu 1 (0,5):"
            Regex regexTitle2 = new Regex("^" + regStr + space + "?\\(.*[0-9][,|\\.]?[0-9]?.*\\)[" + Regex.Escape(":") + "|" + Regex.Escape(".") + "]", regOpt);
            // stt numbers the question rows from 1 across all parts of the document.
            int stt = 1;
            // A line break before the title becomes a paragraph break, so every question title
            // starts its own paragraph. For keyword titles, the upper-case, lower-case and folded
            // spellings are split too.
            src.Range.Replace("&l" + q, "&p" + q);
            if (keywordTitle)
            {
                // Also split before the other spellings of the title.
                string folded = WordKeywords.Fold(q);
                string[] altQs = { q.ToUpperInvariant(), q.ToLowerInvariant(), folded,
                    char.ToUpperInvariant(folded[0]) + folded.Substring(1) };
                foreach (string alt in altQs)
                    if (alt != q)
                        src.Range.Replace("&l" + alt, "&p" + alt);
            }
            // Start each part tag on its own paragraph.
            src.Range.Replace("&l<g", "&p<g");
            src.Range.Replace("&l\t<g", "&p<g");
            src.Range.Replace("&l <g", "&p<g");
            SplitPrTagLines(src, false);
            // <ud tags get their own paragraphs as well, after SplitPrTagLines has split the
            // passage tags.
            src.Range.Replace("&l<ud", "&p<ud");
            src.Range.Replace("&l\t<ud", "&p<ud");
            src.Range.Replace("&l <ud", "&p<ud");
            Document doc = new Document();
            var nodesCol = src.GetChildNodes(NodeType.Body, true);
            logs.Add("Convert answer table to text");
            // Option tables: every table at any depth in each body is scanned cell by cell for
            // markers in order. A cell starting with the expected marker advances the letter. Up
            // to three more markers after a tab, a tab with one or two spaces, or three spaces
            // advance it again. Example: a cell "A. 1\tB. 2" counts 2, and C is expected next.
            for (int br = 0; br < nodesCol.Count; br++)
            {
                var nodes = ((Body)nodesCol[br]).GetChildNodes(NodeType.Table, true).ToList();
                for (int i = 0; i < nodes.Count; i++)
                {
                    int countIn = 0;
                    char asc = asTitle == 0 ? 'A' : 'a';
                    Table t = (Table)nodes[i];
                    for (int j = 0; j < t.Rows.Count; j++)
                        foreach (Cell c in t.Rows[j].Cells)
                        {
                            // Skip empty cells.
                            string s1 = c.Range.Text.Trim();
                            if (string.IsNullOrEmpty(s1)) continue;
                            if (s1.StartsWith(asc + asSign))
                            {
                                asc++;
                                countIn++;
                            }
                            if (s1.Contains("\t" + asc + asSign) || s1.Contains("\t " + asc + asSign) || s1.Contains("\t  " + asc + asSign) || s1.Contains("   " + asc + asSign))
                            {
                                asc = (char)(asc + 1);
                                countIn++;
                            }
                            if (s1.Contains("\t" + asc + asSign) || s1.Contains("\t " + asc + asSign) || s1.Contains("\t  " + asc + asSign) || s1.Contains("   " + asc + asSign))
                            {
                                asc = (char)(asc + 1);
                                countIn++;
                            }
                            if (s1.Contains("\t" + asc + asSign) || s1.Contains("\t " + asc + asSign) || s1.Contains("\t  " + asc + asSign) || s1.Contains("   " + asc + asSign))
                            {
                                asc = (char)(asc + 1);
                                countIn++;
                            }
                        }
                    // Four or more markers unwrap the table: every cell's children move, in order,
                    // in front of the table, and the table is removed. The options then become
                    // body paragraphs. A table with three markers or fewer stays.
                    if (countIn > 3)
                    {
                        for (int j = 0; j < t.Rows.Count; j++)
                        {
                            foreach (Cell c in t.Rows[j].Cells)
                            {
                                foreach (Node nd in c.GetChildNodes(NodeType.Any, false).ToArray())
                                {
                                    nd.Remove();
                                    t.ParentNode.InsertBefore(nd, t);
                                }
                            }
                        }
                        t.Remove();
                    }
                }
            }
            // The output starts with a header row of six cells whose labels come from
            // LegacyShims.Translate for lang. Every data row uses the same six-column layout.
            Table tablec = new Table(doc);
            doc.FirstSection.Body.AppendChild(tablec);
            Row rowc = new Row(doc);
            tablec.Rows.Add(rowc);
            AddCells(rowc, 6, false, true);
            tablec.PreferredWidth = PreferredWidth.FromPercent(100);
            rowc.Cells[0].FirstParagraph.Runs[0].Text = LegacyShims.Translate("index_col_label", lang);
            rowc.Cells[1].FirstParagraph.Runs[0].Text = LegacyShims.Translate("code_col_label", lang);
            rowc.Cells[2].FirstParagraph.Runs[0].Text = LegacyShims.Translate("content_col_label", lang);
            rowc.Cells[3].FirstParagraph.Runs[0].Text = LegacyShims.Translate("key_col_label", lang);
            rowc.Cells[4].FirstParagraph.Runs[0].Text = LegacyShims.Translate("type_col_label", lang);
            rowc.Cells[5].FirstParagraph.Runs[0].Text = LegacyShims.Translate("level_col_label", lang);
            // Landscape pages with margins of 36, 0.5-wide single black borders and a default cell
            // margin value of 108.
            doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            doc.FirstSection.PageSetup.TopMargin = 36;
            doc.FirstSection.PageSetup.LeftMargin = 36;
            doc.FirstSection.PageSetup.RightMargin = 36;
            doc.FirstSection.PageSetup.BottomMargin = 36;
            tablec.SetBorders(LineStyle.Single, 0.5, System.Drawing.Color.Black);
            tablec.SetDefaultCellMargins(108);
            CenterNarrowColumns(rowc);
            for (int t = 0; t < 6; t++)
            {
                rowc.Cells[t].CellFormat.Borders.LineStyle = LineStyle.Single;
                rowc.Cells[t].CellFormat.Borders.LineWidth = 0.5;
            }
            // qtp is passed as subSTT to AddQuestionRow. lastQsNumber holds the highest number
            // read from a bare title, and romanNumerals lists the part numerals I–VI matched in
            // upper case.
            int qtp = 1;
            int lastQsNumber = 0;
            string[] romanNumerals = new string[] { "i", "ii", "iii", "iv", "v", "vi" };
            // addPart becomes true when a section body has a paragraph starting with "<g", or when
            // the source has a passage open tag or "<ud". Without any tags, a plain line after
            // options may start a part.
            bool addPart = false;
            foreach (var sc in src.Sections)
            {
                addPart = TestHelper.FindRange(sc.Body, new Regex("^" + Regex.Escape("<g"))) != null;
                if (addPart) break;
            }
            if (!addPart)
            {
                addPart = TestHelper.FindRange(src, RegPrOpenTag) != null;
            }
            if (!addPart)
            {
                addPart = TestHelper.FindRange(src, new Regex("^" + Regex.Escape("<ud"))) != null;
            }

            // Option line patterns: optional leading whitespace and "#", a letter and an optional
            // space, then "." for A–F, or "." or ")" for a–g. Inside a question, such a line is
            // treated as an option, not as a part heading.
            var answerRegs = new List<Regex>()
            {
                new Regex("^\\s?[#]?A[ ]?\\."),
                new Regex("^\\s?[#]?B[ ]?\\."),
                new Regex("^\\s?[#]?C[ ]?\\."),
                new Regex("^\\s?[#]?D[ ]?\\."),
                new Regex("^\\s?[#]?E[ ]?\\."),
                new Regex("^\\s?[#]?F[ ]?\\."),
                new Regex("^\\s?[#]?F[ ]?\\."),
                new Regex("^\\s?[#]?a[ ]?[\\.|)]"),
                new Regex("^\\s?[#]?b[ ]?[\\.|)]"),
                new Regex("^\\s?[#]?c[ ]?[\\.|)]"),
                new Regex("^\\s?[#]?d[ ]?[\\.|)]"),
                new Regex("^\\s?[#]?e[ ]?[\\.|)]"),
                new Regex("^\\s?[#]?f[ ]?[\\.|)]"),
                new Regex("^\\s?[#]?g[ ]?[\\.|)]")
            };
            // regDiv matches text containing a non-negative number in parentheses without leading
            // zeros: "(3)" matches, "(03)" does not.
            Regex regDiv = new Regex(@".*\((0|[1-9][0-9]*)\).*");
            // findQS is true before the first question and after an option line, when a plain
            // heading may start a part. partHasStarted is true while a part heading's lines are
            // read. inQs is true inside a question, where option lines are looked for.
            bool findQS = true;
            bool partHasStarted = false;
            bool inQs = false;
            var lNodes = new List<Node>();
            // Collect the body nodes, expanding content controls into their children.
            foreach (var sc in src.Sections)
            {
                foreach (var n in sc.Body.GetChildNodes(NodeType.Any, false))
                {
                    // Only one level is expanded, so a content control nested inside another stays
                    // a single node.
                    if (n.NodeType == NodeType.StructuredDocumentTag)
                    {
                        lNodes.AddRange(((CompositeNode)n).GetChildNodes(NodeType.Any, false));
                    }
                    else
                    {
                        lNodes.Add(n);
                    }
                }
            }
            logs.Add("Add question nodes");
            // lidx holds pairs {node index, kind}. The kinds are 0 for a question start, 1–4 for
            // part types, 99 for <ud>, PartPr or PartMixedPr for a passage, and 101 for a close
            // tag. Each entry's span runs to the next entry's index. nextType is the type of the
            // latest part heading.
            List<int[]> lidx = new List<int[]>();
            int nextType = 1;
            for (int i = 0; i < lNodes.Count; i++)
            {
                // s is the node text with leading whitespace and character 21 removed, tabs turned
                // into spaces and repeated spaces collapsed; the collapse stops after 51 rounds.
                // Blank nodes add no entry and stay in the previous entry's span.
                string s = lNodes[i].GetText().TrimStart().TrimStart((char)21);
                if (s.Length == 0) continue;
                while (s.IndexOf("\t") > 0)
                {
                    s = s.Replace("\t", " ");
                }

                // Normalize duplicate spaces before part and answer detection.
                int c = 0;
                while (s.IndexOf("  ") > 0)
                {
                    c++;
                    s = s.Replace("  ", " ");
                    if (c > 50) break;
                }
                // "[<br>]" nodes are removed from the list itself, so they belong to no row.
                if (s.Trim() == "[<br>]")
                {
                    lNodes.RemoveAt(i);
                    i--;
                    continue;
                }
                // asc is the key for keyword tests: s passed through LegacyShims.ConvertAsc, with
                // spaces, hyphens, en dashes and slashes removed, in lower case.
                string asc = LegacyShims.ConvertAsc(s).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                if (IsPrCloseTag(s))
                {
                    lidx.Add(new int[] { i, 101 });
                    // When the close tag had text after it, i steps back so the same node is
                    // classified again without the tag.
                    if (StripCloseTagKeepRest(lNodes[i], s)) i--;
                } // close-tag paragraph: drop, keep any rest
                // Part tags; "<#g" marks a fixed part heading.
                else if (s.StartsWith("<#g") || s.StartsWith("<g") || s.StartsWith("<g0") ||
                    s.StartsWith("<g2") || s.StartsWith("<g1") || s.StartsWith("<g3") ||
                    s.StartsWith("<gr>") || IsPrOpenTag(s) || s.StartsWith("<ud>"))
                {
                    // A part tag ends any question and opens a part. Its type comes from the text
                    // between '<' and the first '>', split on '#': g2 gives 2, g1 gives 3, g3#2
                    // gives 2, g3#3 gives 3, pr gives PartPr, mpr or dvt gives PartMixedPr, ud
                    // gives 99, and anything else gives 1. "<#g2>" splits into two pieces, so it
                    // gets 1 here.
                    inQs = false;
                    addPart = true;
                    partHasStarted = true;
                    int idx = s.IndexOf(">");
                    if (idx > 0)
                    {
                        string[] ss = s.Substring(1, idx - 1).Split('#');
                        int type = 1;
                        string s1 = (ss.FirstOrDefault(x => x.Length > 0) ?? "").ToLower();
                        if (ss.Length == 2)
                        {
                            if (s1 == "g3" && ss[1].Trim() == "2") type = 2;
                            else if (s1 == "g3" && ss[1].Trim() == "3") type = 3;
                        }
                        else if (s1 == "g2")
                        {
                            type = 2;
                        }
                        else if (s1 == "g1")
                        {
                            type = 3;
                        }
                        else if (ss.Length == 1 && ss[0] == "pr")
                        {
                            type = PartPr;
                        }
                        else if (ss.Length == 1 && (ss[0] == "mpr" || ss[0] == "dvt"))
                        {
                            type = PartMixedPr;
                        }
                        else if (ss.Length == 1 && ss[0] == "ud")
                        {
                            type = 99;
                        }
                        lidx.Add(new int[] { i, type });
                        // A type 1 tag is refined by scanning forward from the tag line for a
                        // true/false, essay or short-answer keyword. The scan stops before a
                        // question title, which is then classified normally, and adds an entry for
                        // any passage open tag it passes.
                        if (type == 1)
                        {
                            while (true)
                            {
                                if (IsPartDungSai(asc))
                                {
                                    lidx[lidx.Count - 1][1] = 2;
                                    break;
                                }
                                else if (IsPartTuLuan(asc))
                                {
                                    lidx[lidx.Count - 1][1] = 4;
                                    break;
                                }
                                else if (IsPartTraLoiNgan(asc))
                                {
                                    lidx[lidx.Count - 1][1] = 3;
                                    break;
                                }
                                else if (regexTitle0.IsMatch(s) || regexTitle.IsMatch(s) || regexTitle2.IsMatch(s) || regexTitle3.IsMatch(s))
                                {
                                    i--;
                                    break;
                                }
                                if (i >= lNodes.Count - 1) break;
                                i++;
                                s = lNodes[i].GetText().Trim();
                                if (IsPrOpenTag(s))
                                {
                                    lidx.Add(new int[] { i, IsMixedPrOpenTag(s) ? PartMixedPr : PartPr });
                                }
                                asc = LegacyShims.ConvertAsc(s.ToLower()).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "");
                            }
                        }
                    }
                }
                else
                {
                    // A question starts at a title followed by ":" or ".", at a "<n>" tag title,
                    // or at a bare title whose number is exactly one more than the last seen.
                    // Example: after "Câu 4:", "Câu 5 text" starts a question, but "Câu 9 text"
                    // stays inside question 4.
                    Match m = regexTitle0.Match(s);
                    Match mR = regexTitle3.Match(s);
                    Match m1 = regexTitle.Match(s);
                    if (mR.Success || m.Success || m1.Success && (int)TestHelper.GetScoreFromText(m1.Value) == lastQsNumber + 1)
                    {
                        // Track the highest question number seen so far.
                        if (m1.Success)
                            lastQsNumber = Math.Max((int)TestHelper.GetScoreFromText(m1.Value), lastQsNumber);
                        lidx.Add(new int[] { i, 0 });
                        findQS = false;
                        partHasStarted = false;
                        inQs = true;
                    }
                    else if (!partHasStarted)
                    {
                        // Outside a part heading: inside a question, an option line sets findQS,
                        // so the next plain line may be read as a part heading.
                        bool isFind = false;
                        if (inQs)
                        {
                            foreach (Regex reg in answerRegs)
                            {
                                if (reg.IsMatch(s))
                                {
                                    isFind = true;
                                    findQS = true;
                                    break;
                                }
                            }
                        }
                        if (!isFind)
                        {
                            // A part heading is recognised by a part number token, by a keyword,
                            // or, while findQS holds, by a numeral I–VI followed by ":", "." or
                            // "/" with an optional space. A line starting with an answer or
                            // solution label ends the question instead. Without tags, a plain line
                            // after options becomes a part unless the last part was short-answer
                            // or essay.
                            bool isPart = false;
                            string partNumber = "";
                            string token;
                            if (WordKeywords.TryReadPartNumberToken(s, out token)) partNumber = token;
                            else if (findQS)
                            {
                                foreach (string t in romanNumerals)
                                {
                                    if (s.StartsWith(t.ToUpper() + ":") || s.StartsWith(t.ToUpper() + ".") || s.StartsWith(t.ToUpper() + "/")
                                    || s.StartsWith(t.ToUpper() + " :") || s.StartsWith(t.ToUpper() + " .") || s.StartsWith(t.ToUpper() + " /"))
                                    {
                                        isPart = true;
                                        break;
                                    }
                                }
                            }
                            if (!WordKeywords.StartsWithAnswerOrSolution(asc))
                            {
                                if (!addPart && nextType != 3 && nextType != 4 && findQS || IsPartDungSai(asc) || IsPartTuLuan(asc) || IsPartTraLoiNgan(asc) || IsPartCauHoiLuaChon(asc) || int.TryParse(partNumber, out _) || romanNumerals.Contains(partNumber))
                                    isPart = true;
                            }
                            else
                                inQs = false;
                            // A part heading gathers lines into its title until a keyword fixes
                            // its type, or a passage tag or question title is reached. Those
                            // stopping lines are classified again. A title over 50 characters that
                            // holds a number in parentheses turns the part into a passage
                            // (PartPr).
                            if (isPart)
                            {
                                inQs = false;
                                partHasStarted = true;
                                lidx.Add(new int[] { i, 1 });
                                string title = "";
                                while (true)
                                {
                                    if (IsPartDungSai(asc))
                                    {
                                        lidx[lidx.Count - 1][1] = 2;
                                        break;
                                    }
                                    else if (IsPartTuLuan(asc))
                                    {
                                        lidx[lidx.Count - 1][1] = 4;
                                        break;
                                    }
                                    else if (IsPartTraLoiNgan(asc))
                                    {
                                        lidx[lidx.Count - 1][1] = 3;
                                        break;
                                    }
                                    // A <pr>/</pr> that trails a part title is left to the main loop.
                                    if (IsPrOpenTag(s) || IsPrCloseTag(s))
                                    {
                                        i--;
                                        break;
                                    }
                                    else if (regexTitle.IsMatch(s))
                                    {
                                        if (title.Length > 50 && lidx[lidx.Count - 1][1] == 1 && regDiv.IsMatch(title))
                                        {
                                            lidx[lidx.Count - 1][1] = PartPr;
                                        }
                                        i--;
                                        break;
                                    }
                                    title += s;
                                    if (i >= lNodes.Count - 1) break;
                                    i++;
                                    s = lNodes[i].GetText().Trim();
                                }
                                nextType = lidx[lidx.Count - 1][1];
                            }
                            else
                            {
                                // A plain line that is neither option nor heading clears findQS,
                                // so later plain lines are not read as headings until another
                                // option line appears.
                                findQS = false;
                            }
                        }
                        else
                        {
                            partHasStarted = false;
                        }
                    }
                }
            }
            logs.Add("Add question rows");
            // Row building: qsType is the type given to questions and comes from the latest
            // non-passage part. passageOpen is true after a passage part until a close tag,
            // another part or the last question arrives; then the type cell of the last row
            // written is set to END.
            int qsType = 1;
            bool passageOpen = false;
            for (int x = 0; x < lidx.Count; x++)
            {
                int from = lidx[x][0];
                int type = lidx[x][1];
                // Each entry's nodes run from its index to the next entry's index, or to the end
                // of the list for the last entry.
                int to = (x == lidx.Count - 1 ? lNodes.Count : lidx[x + 1][0]);
                if (type == 101)
                {
                    logs.Add("Close PR package");
                    if (passageOpen)
                    {
                        rowc.Cells[4].FirstParagraph.Runs.Clear();

                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                    }
                    passageOpen = false;
                    // Text left after a close tag is attached to the previous row, not given a row
                    // of its own.
                    AppendLeftover(tablec, rowc, doc, lNodes.GetRange(from, to - from));
                }
                else if (type == 0)
                {
                    logs.Add("Add qs:" + stt);
                    // The colon form regexTitle0 is passed in AddQuestionRow's regexTitle slot,
                    // and the bare regexTitle in its regexTitle0 slot. So inside AddQuestionRow
                    // the colon form is tried first when stripping the title.
                    rowc = AddQuestionRow(qsType, asTitle, asSign, tablec, lNodes.GetRange(from, to - from), regexTitle0, regexTitle, regexTitle2, regexTitle3, ref stt, ref qtp);
                    logs.Add("End:" + stt);
                    if (passageOpen && x == lidx.Count - 1)
                    {
                        rowc.Cells[4].FirstParagraph.Runs.Clear();

                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                    }
                }
                else
                {
                    logs.Add("Add Part");
                    if (x > 0 && passageOpen)
                    {
                        rowc.Cells[4].FirstParagraph.Runs.Clear();

                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                    }
                    passageOpen = false;
                    // A part row: content cell 2 receives the part's nodes, and leading blank
                    // nodes without visible content are skipped. The tag is cut from the first
                    // paragraph that holds it, and that paragraph is removed if nothing remains.
                    rowc = new Row(doc);
                    tablec.Rows.Add(rowc);
                    AddCells(rowc, 6, false, true);
                    rowc.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                    bool isFirst = true;
                    foreach (Node n in lNodes.GetRange(from, to - from))
                    {
                        // Keep blank part descriptions when they contain images or other visible content.
                        if (n.GetText().Trim().Length == 0 && isFirst && !HasVisibleNode(n)) continue;
                        Node n1 = doc.ImportNode(n, true, ImportFormatMode.UseDestinationStyles);
                        rowc.Cells[2].GetChildNodes(NodeType.Any, false).Add(n1);
                        if (isFirst && n1.NodeType == NodeType.Paragraph)
                        {
                            Paragraph p = (Paragraph)n1;
                            string str = "<g";
                            if (IsPrPart(type)) str = PrTagPrefix(type, p);
                            else if (type == 99) str = "<ud";
                            Run run = FindRun(p, str, null);
                            if (run == null)
                            {
                                run = FindRun(p, "<#", null);
                            }
                            if (run != null)
                            {
                                // When the tag run contains '>', the text after it stays. When the
                                // tag spans runs, RemoveFirstTextTo removes runs up to the one
                                // holding '>'.
                                int idx = run.Text.IndexOf(">");
                                if (idx > 0)
                                {
                                    run.Text = run.Text.Substring(idx + 1);
                                    if (String.IsNullOrWhiteSpace(run.Text))
                                    {
                                        run.Remove();
                                    }
                                }
                                else
                                {
                                    RemoveFirstTextTo(p, ">", true);
                                }
                                if (p.GetChildNodes(NodeType.Any, false).Count == 0)
                                {
                                    p.Remove();
                                }
                                isFirst = false;
                            }
                        }
                    }
                    // Type cell: MPR for a mixed passage, PR for a plain passage, FGR when the
                    // source line begins with <#g, otherwise GR.
                    rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, type == PartMixedPr ? "MPR" : type == PartPr ? "PR"
                        : (IsFixedPartHeading(lNodes[from]) ? "FGR" : "GR")));
                    CenterNarrowColumns(rowc);
                    // A passage leaves qsType unchanged, so its questions keep the type of the
                    // enclosing part.
                    if (IsPrPart(type))
                        passageOpen = true;
                    else
                        qsType = type;
                    logs.Add("End part");
                }
            }
            doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            doc.FirstSection.PageSetup.TopMargin = 36;
            doc.FirstSection.PageSetup.LeftMargin = 36;
            doc.FirstSection.PageSetup.RightMargin = 36;
            doc.FirstSection.PageSetup.BottomMargin = 36;
            tablec.PreferredWidth = PreferredWidth.FromPercent(100);
            return doc;
        }

        /// <summary>
        /// Parses a document whose question titles begin with "#". Preparation, table unwrapping
        /// and row building follow the title-based parser. The differences: "TL:" answer blocks are
        /// dropped, option tables count only cell-start markers, any "#" line starts a question, a
        /// line over 300 characters can open a part, and part keywords refine only to true/false or
        /// short-answer.
        /// </summary>
        private Document ConvertDeThiPelbeTec(Document src, int asTitle, string asSign, string lang)
        {
            // Only the "#" prefix marks a question. AddQuestionRow receives this regex alone and
            // strips the "#".
            string prefix = "#";
            Regex regexTitle = new Regex("^" + prefix);
            int stt = 1;
            Document doc = new Document();
            src.Range.Replace("&l<g", "&p<g");
            src.Range.Replace("&l\t<g", "&p<g");
            src.Range.Replace("&l <g", "&p<g");
            SplitPrTagLines(src, false);
            var nodesCol = src.GetChildNodes(NodeType.Body, true);
            for (int br = 0; br < nodesCol.Count; br++)
            {
                // Only markers at the start of a cell are counted here. Four or more unwrap the
                // table as in the title-based parser.
                var nodes = ((Body)nodesCol[br]).GetChildNodes(NodeType.Table, true).ToList();
                for (int i = 0; i < nodes.Count; i++)
                {
                    int countIn = 0;
                    char asc = asTitle == 0 ? 'A' : 'a';
                    Table t = (Table)nodes[i];
                    for (int j = 0; j < t.Rows.Count; j++)
                        foreach (Cell c in t.Rows[j].Cells)
                        {
                            string s1 = c.Range.Text.Trim();
                            if (string.IsNullOrEmpty(s1)) continue;
                            if (s1.StartsWith(asc + asSign))
                            {
                                asc++;
                                countIn++;
                            }
                        }
                    if (countIn > 3)
                    {
                        for (int j = 0; j < t.Rows.Count; j++)
                        {
                            foreach (Cell c in t.Rows[j].Cells)
                            {
                                foreach (Node nd in c.GetChildNodes(NodeType.Any, false).ToArray())
                                {
                                    nd.Remove();
                                    t.ParentNode.InsertBefore(nd, t);
                                }
                            }
                        }
                        t.Remove();
                    }
                }
            }
            Table tablec = new Table(doc);
            doc.FirstSection.Body.AppendChild(tablec);
            Row rowc = new Row(doc);
            tablec.Rows.Add(rowc);
            AddCells(rowc, 6, false, true);
            tablec.PreferredWidth = PreferredWidth.FromPercent(100);
            rowc.Cells[0].FirstParagraph.Runs[0].Text = LegacyShims.Translate("index_col_label", lang);
            rowc.Cells[1].FirstParagraph.Runs[0].Text = LegacyShims.Translate("code_col_label", lang);
            rowc.Cells[2].FirstParagraph.Runs[0].Text = LegacyShims.Translate("content_col_label", lang);
            rowc.Cells[3].FirstParagraph.Runs[0].Text = LegacyShims.Translate("key_col_label", lang);
            rowc.Cells[4].FirstParagraph.Runs[0].Text = LegacyShims.Translate("type_col_label", lang);
            rowc.Cells[5].FirstParagraph.Runs[0].Text = LegacyShims.Translate("level_col_label", lang);
            doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            doc.FirstSection.PageSetup.TopMargin = 36;
            doc.FirstSection.PageSetup.LeftMargin = 36;
            doc.FirstSection.PageSetup.RightMargin = 36;
            doc.FirstSection.PageSetup.BottomMargin = 36;
            tablec.SetBorders(LineStyle.Single, 0.5, System.Drawing.Color.Black);
            tablec.SetDefaultCellMargins(108);
            CenterNarrowColumns(rowc);
            for (int t = 0; t < 6; t++)
            {
                rowc.Cells[t].CellFormat.Borders.LineStyle = LineStyle.Single;
                rowc.Cells[t].CellFormat.Borders.LineWidth = 0.5;
            }
            int qtp = 1;
            string[] romanNumerals = new string[] { "i", "ii", "iii", "iv", "v", "vi" };
            bool addPart = TestHelper.FindRange(doc, new Regex("^" + Regex.Escape("<g"))) != null;
            if (!addPart)
            {
                addPart = TestHelper.FindRange(doc, RegPrOpenTag) != null;
            }
            if (!addPart)
            {
                addPart = TestHelper.FindRange(doc, new Regex("^" + Regex.Escape("<ud"))) != null;
            }

            Regex regA = new Regex("^\\s?[#]?A[ ]?\\.");
            Regex regB = new Regex("^\\s?[#]?B[ ]?\\.");
            Regex regC = new Regex("^\\s?[#]?C[ ]?\\.");
            Regex regD = new Regex("^\\s?[#]?D[ ]?\\.");
            Regex rega = new Regex("^\\s?[#]?a[ ]?[\\.|)]");
            Regex regb = new Regex("^\\s?[#]?b[ ]?[\\.|)]");
            Regex regc = new Regex("^\\s?[#]?c[ ]?[\\.|)]");
            Regex regd = new Regex("^\\s?[#]?d[ ]?[\\.|)]");
            Regex regDiv = new Regex(@".*\((0|[1-9][0-9]*)\).*");
            bool findQS = true;
            bool partHasStarted = false;
            var lNodes = new List<Node>();
            foreach (var sc in src.Sections)
            {
                foreach (var n in sc.Body.GetChildNodes(NodeType.Any, false))
                {
                    if (n.NodeType == NodeType.StructuredDocumentTag)
                    {
                        lNodes.AddRange(((CompositeNode)n).GetChildNodes(NodeType.Any, false));
                    }
                    else
                    {
                        lNodes.Add(n);
                    }
                }
            }
            List<int[]> lidx = new List<int[]>();
            for (int i = 0; i < lNodes.Count; i++)
            {
                string s = lNodes[i].GetText().Trim();
                if (s.Length == 0) continue;
                // Tab replacement and space collapsing each stop after 31 rounds.
                int c = 0;
                while (s.IndexOf("\t") > 0)
                {
                    s = s.Replace("\t", " ");
                    c++;
                    if (c > 30) break;
                }
                c = 0;
                while (s.IndexOf("  ") > 0)
                {
                    s = s.Replace("  ", " ");
                    c++;
                    if (c > 30) break;
                }
                if (s.Trim() == "[<br>]")
                {
                    lNodes.RemoveAt(i);
                    i--;
                }
                else if (s.Trim().StartsWith("TL:"))
                {
                    // Drop the answer block up to the next question or passage tag.
                    lNodes.RemoveAt(i);
                    // After the "TL:" line is removed, the following lines are removed until one
                    // starts with "#" or a passage open or close tag. i is then stepped back, so
                    // that line is classified next.
                    while (i > 0 && i < lNodes.Count)
                    {
                        s = lNodes[i].GetText();
                        if (regexTitle.IsMatch(s) || IsPrOpenTag(s.TrimStart()) || IsPrCloseTag(s.TrimStart()))
                        {
                            i--;
                            break;
                        }
                        lNodes.RemoveAt(i);
                    }
                }
                else if (IsPrCloseTag(s))
                {
                    lidx.Add(new int[] { i, 101 });
                    // A close tag with text after it is classified again without the tag, as in
                    // the title-based parser.
                    if (StripCloseTagKeepRest(lNodes[i], s)) i--;
                }
                else if (s.StartsWith("<#g") || s.StartsWith("<g") || s.StartsWith("<g0") ||
                    s.StartsWith("<g2") || s.StartsWith("<g1") || s.StartsWith("<g3") ||
                    s.StartsWith("<gr>") || IsPrOpenTag(s) || s.StartsWith("<ud>"))
                {
                    addPart = true;
                    partHasStarted = true;
                    int idx = s.IndexOf(">");
                    if (idx > 0)
                    {
                        string[] ss = s.Substring(1, idx - 1).Split('#');
                        int type = 1;
                        if (ss.Length == 2)
                        {
                            if (ss[0].Trim() == "g3" && ss[1].Trim() == "2") type = 2;
                            else if (ss[0].Trim() == "g3" && ss[1].Trim() == "3") type = 3;
                        }
                        else if (ss[0].Trim() == "g2")
                        {
                            type = 2;
                        }
                        else if (ss[0].Trim() == "g1")
                        {
                            type = 3;
                        }
                        else if (ss.Length == 1 && ss[0] == "pr")
                        {
                            type = PartPr;
                        }
                        else if (ss.Length == 1 && (ss[0] == "mpr" || ss[0] == "dvt"))
                        {
                            type = PartMixedPr;
                        }
                        else if (ss.Length == 1 && ss[0] == "ud")
                        {
                            type = 99;
                        }
                        lidx.Add(new int[] { i, type });
                        // A type 1 tag is refined with the keyword key of each line from the tag
                        // on. A "#" question line stops the scan and is classified again.
                        if (type == 1)
                        {
                            while (true)
                            {
                                string s0 = LegacyShims.ConvertAsc(s).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                if (IsPartDungSai(s0))
                                {
                                    lidx[lidx.Count - 1][1] = 2;
                                    break;
                                }
                                else if (IsPartTraLoiNgan(s0))
                                {
                                    lidx[lidx.Count - 1][1] = 3;
                                    break;
                                }
                                else if (regexTitle.IsMatch(s))
                                {
                                    i--;
                                    break;
                                }
                                if (i >= lNodes.Count - 1) break;
                                i++;
                                s = lNodes[i].GetText().Trim();
                            }
                        }
                    }
                }
                else if (regexTitle.Match(s).Success)
                {
                    // Any line starting with "#" starts a question. No number sequence is checked
                    // in this format.
                    lidx.Add(new int[] { i, 0 });
                    findQS = false;
                    partHasStarted = false;
                }
                else if (!partHasStarted)
                {
                    bool isFind = false;
                    // Options A–D and a–d, with an optional "#", set findQS so that a following
                    // plain line may be read as a part heading.
                    if (regA.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (regB.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (regC.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (regD.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (rega.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (regb.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (regc.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    else if (regd.IsMatch(s))
                    {
                        isFind = true;
                        findQS = true;
                    }
                    if (!isFind)
                    {
                        bool isPart = false;
                        string partNumber = "";
                        string token;
                        if (WordKeywords.TryReadPartNumberToken(s, out token)) partNumber = token;
                        else if (findQS)
                        {
                            foreach (string t in romanNumerals)
                            {
                                if (s.StartsWith(t.ToUpper() + ":") || s.StartsWith(t.ToUpper() + ".") || s.StartsWith(t.ToUpper() + "/")
                                || s.StartsWith(t.ToUpper() + " :") || s.StartsWith(t.ToUpper() + " .") || s.StartsWith(t.ToUpper() + " /"))
                                {
                                    isPart = true;
                                    break;
                                }
                            }
                        }
                        // The keyword key is built as in the title-based parser, but only for
                        // lines that are not option lines.
                        string asc = LegacyShims.ConvertAsc(s).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                        // A line over 300 characters seen before any question or after a
                        // question's options, a part keyword, or a part number starts a part. The
                        // keyword loop below only recognises true/false and short-answer parts.
                        if (findQS && s.Length > 300 || IsPartCauHoiLuaChon(asc) || IsPartDungSai(asc) || IsPartTraLoiNgan(asc) || int.TryParse(partNumber, out _) || romanNumerals.Contains(partNumber))
                            isPart = true;
                        if (isPart)
                        {
                            partHasStarted = true;
                            lidx.Add(new int[] { i, 1 });
                            string title = "";
                            while (true)
                            {
                                if (IsPartDungSai(asc))
                                {
                                    lidx[lidx.Count - 1][1] = 2;
                                    break;
                                }
                                else if (IsPartTraLoiNgan(asc))
                                {
                                    lidx[lidx.Count - 1][1] = 3;
                                    break;
                                }
                                if (IsPrOpenTag(s) || IsPrCloseTag(s))
                                {
                                    i--;
                                    break;
                                }
                                else if (regexTitle.IsMatch(s))
                                {
                                    if (title.Length > 50 && lidx[lidx.Count - 1][1] == 1 && regDiv.IsMatch(title))
                                    {
                                        lidx[lidx.Count - 1][1] = PartPr;
                                    }
                                    i--;
                                    break;
                                }
                                title += s;
                                if (i >= lNodes.Count - 1) break;
                                i++;
                                s = lNodes[i].GetText().Trim();
                            }
                        }
                    }
                    else
                    {
                        partHasStarted = false;
                    }
                }
            }
            int qsType = 1;
            bool passageOpen = false;
            for (int x = 0; x < lidx.Count; x++)
            {
                int from = lidx[x][0];
                int type = lidx[x][1];
                int to = (x == lidx.Count - 1 ? lNodes.Count : lidx[x + 1][0]);
                if (type == 101)
                {
                    if (passageOpen)
                    {
                        rowc.Cells[4].FirstParagraph.Runs.Clear();

                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                    }
                    passageOpen = false;
                    AppendLeftover(tablec, rowc, doc, lNodes.GetRange(from, to - from));
                }
                else if (type == 0)
                {
                    // Question rows pass only the "#" regex. Score brackets and "<n>" tags are
                    // therefore not read for this format.
                    rowc = AddQuestionRow(qsType, asTitle, asSign, tablec, lNodes.GetRange(from, to - from), regexTitle, null, null, null, ref stt, ref qtp);
                    if (passageOpen && x == lidx.Count - 1)
                    {
                        rowc.Cells[4].FirstParagraph.Runs.Clear();

                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                    }
                }
                else
                {
                    if (x > 0 && passageOpen)
                    {
                        rowc.Cells[4].FirstParagraph.Runs.Clear();

                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                    }
                    passageOpen = false;
                    rowc = new Row(doc);
                    tablec.Rows.Add(rowc);
                    AddCells(rowc, 6, false, true);
                    rowc.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                    bool isFirst = true;
                    foreach (Node n in lNodes.GetRange(from, to - from))
                    {
                        // Keep blank part descriptions when they contain images or other visible content.
                        if (n.GetText().Trim().Length == 0 && isFirst && !HasVisibleNode(n)) continue;
                        Node n1 = doc.ImportNode(n, true, ImportFormatMode.UseDestinationStyles);
                        rowc.Cells[2].GetChildNodes(NodeType.Any, false).Add(n1);
                        if (isFirst && n1.NodeType == NodeType.Paragraph)
                        {
                            Paragraph p = (Paragraph)n1;
                            string str = "<g";
                            if (IsPrPart(type)) str = PrTagPrefix(type, p);
                            else if (type == 99) str = "<ud";
                            Run run = FindRun(p, str, null);
                            if (run == null)
                            {
                                run = FindRun(p, "<#", null);
                            }
                            if (run != null)
                            {
                                int idx = run.Text.IndexOf(">");
                                if (idx > 0)
                                {
                                    run.Text = run.Text.Substring(idx + 1);
                                    if (String.IsNullOrWhiteSpace(run.Text))
                                    {
                                        run.Remove();
                                    }
                                }
                                else
                                {
                                    RemoveFirstTextTo(p, ">", true);
                                }
                                if (p.GetChildNodes(NodeType.Any, false).Count == 0)
                                {
                                    p.Remove();
                                }
                                isFirst = false;
                            }
                        }
                    }
                    rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, type == PartMixedPr ? "MPR" : type == PartPr ? "PR"
                        : (IsFixedPartHeading(lNodes[from]) ? "FGR" : "GR")));
                    CenterNarrowColumns(rowc);
                    if (IsPrPart(type))
                        passageOpen = true;
                    else
                        qsType = type;
                }
            }
            doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            doc.FirstSection.PageSetup.TopMargin = 36;
            doc.FirstSection.PageSetup.LeftMargin = 36;
            doc.FirstSection.PageSetup.RightMargin = 36;
            doc.FirstSection.PageSetup.BottomMargin = 36;
            tablec.PreferredWidth = PreferredWidth.FromPercent(100);
            return doc;
        }

        // A line opened with <#g> is a fixed part heading.
        static bool IsFixedPartHeading(PelbeTec.Words.Node node) =>
            node.GetText().TrimStart().StartsWith("<#g");

        static string StripFixedPartMark(string asc) => asc.ToLower().Replace("<#g", "<g");

        private bool IsPartDungSai(string asc)
        {
            asc = StripFixedPartMark(asc);
            return WordKeywords.IsPartOfKind(asc, PartKind.TrueFalse, false) || asc.ToLower().StartsWith("<g2");
        }
        private bool IsPartTraLoiNgan(string asc)
        {
            asc = StripFixedPartMark(asc);
            return WordKeywords.IsPartOfKind(asc, PartKind.ShortAnswer, false) || asc.ToLower().StartsWith("<g1");
        }
        // Essay part.
        private bool IsPartTuLuan(string asc)
        {
            asc = StripFixedPartMark(asc);
            return WordKeywords.IsPartOfKind(asc, PartKind.Essay, false) || asc.StartsWith("<g4");
        }
        private bool IsPartCauHoiLuaChon(string asc)
        {
            return WordKeywords.IsPartOfKind(asc, PartKind.Choice, false) || asc.ToLower().StartsWith("<g");
        }

        /// <summary>
        /// Parses tag-marked documents. Each section is handled on its own: option tags such as
        /// &lt;$&gt; and &lt;Đ&gt; mark options, and other leading tags mark question starts. Close
        /// tags are dropped from the node list. A passage is ended only when another passage part
        /// follows, by setting END on the previous row's type cell. Question rows use
        /// AddQuestionRow without title regexes.
        /// </summary>
        private Document ConvertDeThiSymbol(Document src, string qsTitle, int asTitle, string asSign, string lang)
        {
            int stt = 1;
            Document doc = new Document();
            // Explicit passage end markers get their own paragraphs.
            SplitPrTagLines(src, true);
            src.GetChildNodes(NodeType.Body, true);
            Table tablec = new Table(doc);
            doc.FirstSection.Body.AppendChild(tablec);
            Row rowc = new Row(doc);
            tablec.Rows.Add(rowc);
            AddCells(rowc, 6, false, true);
            tablec.PreferredWidth = PreferredWidth.FromPercent(100);
            rowc.Cells[0].FirstParagraph.Runs[0].Text = LegacyShims.Translate("index_col_label", lang);
            rowc.Cells[1].FirstParagraph.Runs[0].Text = LegacyShims.Translate("code_col_label", lang);
            rowc.Cells[2].FirstParagraph.Runs[0].Text = LegacyShims.Translate("content_col_label", lang);
            rowc.Cells[3].FirstParagraph.Runs[0].Text = LegacyShims.Translate("key_col_label", lang);
            rowc.Cells[4].FirstParagraph.Runs[0].Text = LegacyShims.Translate("type_col_label", lang);
            rowc.Cells[5].FirstParagraph.Runs[0].Text = LegacyShims.Translate("level_col_label", lang);
            doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            doc.FirstSection.PageSetup.TopMargin = 36;
            doc.FirstSection.PageSetup.LeftMargin = 36;
            doc.FirstSection.PageSetup.RightMargin = 36;
            doc.FirstSection.PageSetup.BottomMargin = 36;
            tablec.SetBorders(LineStyle.Single, 0.5, System.Drawing.Color.Black);
            tablec.SetDefaultCellMargins(108);
            CenterNarrowColumns(rowc);
            for (int t = 0; t < 6; t++)
            {
                rowc.Cells[t].CellFormat.Borders.LineStyle = LineStyle.Single;
                rowc.Cells[t].CellFormat.Borders.LineWidth = 0.5;
            }

            // The same output table and header layout are used, and stt runs on across all
            // sections.
            int qtp = 1;
            foreach (var sc in src.Sections)
            {
                // The section's body children, with content controls expanded one level, form the
                // node list. lidx is rebuilt for each section.
                var lNodes = sc.Body.GetChildNodes(NodeType.Any, false);
                var lstnodes = new List<Node>();
                List<int[]> lidx = new List<int[]>();
                foreach (var node in lNodes)
                {
                    if (node.NodeType == NodeType.StructuredDocumentTag)
                    {
                        lstnodes.AddRange(((CompositeNode)node).GetChildNodes(NodeType.Any, false));
                    }
                    else
                    {
                        lstnodes.Add(node);
                    }
                }
                for (int i = 0; i < lstnodes.Count; i++)
                {
                    string s = lstnodes[i].GetText().Trim();
                    // Close tags are removed from the list, so they fall into no span and produce
                    // no row.
                    if (IsPrCloseTag(s))
                    {
                        lstnodes.RemoveAt(i);
                        i--;
                        continue;
                    }
                    // Part tags here are <g1, <g2, <g3, <g>, <gr>, passage open tags and <ud>. The
                    // type mapping has no ud case, so <ud> gets type 1. For type 1 the keyword
                    // test looks only at the tag line's key. The scan runs to the next line
                    // starting with '<', which is then classified again.
                    if (s.StartsWith("<g2") || s.StartsWith("<g1") || s.StartsWith("<g3") || s.StartsWith("<g>")
                    || s.StartsWith("<gr>") || IsPrOpenTag(s) || s.StartsWith("<ud>"))
                    {
                        int idx = s.IndexOf(">");
                        if (idx > 0)
                        {
                            string[] ss = s.Substring(1, idx - 1).Split('#');
                            int type = 1;
                            if (ss.Length == 2)
                            {
                                if (ss[0].Trim() == "g3" && ss[1].Trim() == "2") type = 2;
                                else if (ss[0].Trim() == "g3" && ss[1].Trim() == "3") type = 3;
                            }
                            else if (ss[0].Trim() == "g2")
                            {
                                type = 2;
                            }
                            else if (ss[0].Trim() == "g1")
                            {
                                type = 3;
                            }
                            else if (ss.Length == 1 && ss[0] == "pr")
                            {
                                type = PartPr;
                            }
                            else if (ss.Length == 1 && (ss[0] == "mpr" || ss[0] == "dvt"))
                            {
                                type = PartMixedPr;
                            }
                            lidx.Add(new int[] { i, type });
                            if (type == 1)
                            {
                                string s0 = LegacyShims.ConvertAsc(s).Replace(" ", "").Replace("-", "").Replace("–", "").Replace("/", "").ToLower();
                                int tagLine = i;
                                while (true)
                                {
                                    if (IsPartDungSai(s0))
                                    {
                                        lidx[lidx.Count - 1][1] = 2;
                                        break;
                                    }
                                    else if (IsPartTraLoiNgan(s0))
                                    {
                                        lidx[lidx.Count - 1][1] = 3;
                                        break;
                                    }
                                    else if (i > tagLine && s.ToLower().StartsWith("<"))
                                    {
                                        i--;
                                        break;
                                    }
                                    if (i >= lstnodes.Count - 1) break;
                                    i++;
                                    s = lstnodes[i].GetText().Trim();
                                }
                            }
                        }
                    }
                    else if (s.Trim().StartsWith("<") && !s.Trim().StartsWith("<$>") && !s.Trim().StartsWith("<Đ>")
                        && !s.Trim().StartsWith("<D>") && !s.Trim().StartsWith("<T>") && !s.Trim().StartsWith("<F>") && !s.Trim().StartsWith("<S>"))
                    {
                        // Any other leading tag that is not an option tag starts a question. "<#>"
                        // gives a short-answer question. Otherwise lines are scanned from here to
                        // the first option tag: <Đ>, <D>, <T>, <F> or <S> make it true/false, <$>
                        // keeps choice, and a part tag ends the scan with choice.
                        int type = 1;
                        if (s.Trim().StartsWith("<#>"))
                        {
                            type = 3;//Trả lời ngắn
                        }
                        else
                            for (int j = i; j < lstnodes.Count; j++)
                            {
                                s = lstnodes[j].GetText().Trim();
                                if (s.StartsWith("<g2") || s.StartsWith("<g1") || s.StartsWith("<g3") || s.StartsWith("<g>")
                                || s.StartsWith("<gr>") || IsPrOpenTag(s) || s.StartsWith("<ud>"))
                                {
                                    j--;
                                    break;
                                }
                                else if (s.Trim().StartsWith("<Đ>") || s.Trim().StartsWith("<D>")
                                || s.Trim().StartsWith("<T>") || s.Trim().StartsWith("<F>") || s.Trim().StartsWith("<S>"))
                                {
                                    type = 2;//Dung sai
                                    break;
                                }
                                else if (s.Trim().StartsWith("<$>"))
                                {
                                    type = 1;
                                    break;
                                }
                            }
                        // Type 0 starts a question; the question's own type rides along.
                        lidx.Add(new int[] { i, 0, type });
                    }
                }
                // Rows are built from the spans between entries. The third element of a question
                // entry carries that question's type.
                for (int i = 0; i < lidx.Count; i++)
                {
                    int from = lidx[i][0];
                    int type = lidx[i][1];
                    int to = (i == lidx.Count - 1 ? lstnodes.Count : lidx[i + 1][0]);
                    if (type == 0)
                    {
                        rowc = AddQuestionRow(lidx[i][2], asTitle, asSign, tablec, lstnodes.GetRange(from, to - from), null, null, null, null, ref stt, ref qtp);
                    }
                    else
                    {
                        // A passage part after earlier rows marks the previous row's type cell END
                        // before its own row is added.
                        if (i > 0 && IsPrPart(type))
                        {
                            rowc.Cells[4].FirstParagraph.Runs.Clear();

                            rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, "END"));
                        }
                        rowc = new Row(doc);
                        tablec.Rows.Add(rowc);
                        AddCells(rowc, 6, false, true);
                        rowc.Cells[2].GetChildNodes(NodeType.Any, false).Clear();
                        bool isFirst = true;
                        foreach (Node n in lstnodes.GetRange(from, to - from))
                        {
                            Node n1 = doc.ImportNode(n, true, ImportFormatMode.UseDestinationStyles);
                            rowc.Cells[2].GetChildNodes(NodeType.Any, false).Add(n1);
                            if (isFirst && n1.NodeType == NodeType.Paragraph)
                            {
                                Paragraph p = (Paragraph)n1;
                                string str = "<g";
                                if (IsPrPart(type)) str = PrTagPrefix(type, p);
                                else if (type == 99) str = "<ud";
                                Run run = FindRun(p, str, null);
                                if (run != null)
                                {
                                    int idx = run.Text.IndexOf(">");
                                    if (idx > 0)
                                    {
                                        run.Text = run.Text.Substring(idx + 1);
                                        if (String.IsNullOrWhiteSpace(run.Text))
                                        {
                                            run.Remove();
                                        }
                                    }
                                    else
                                    {
                                        // When the tag spans several runs, runs are gathered up to
                                        // the one containing '>'. That run keeps the text after
                                        // '>', the earlier tag runs are removed, and an emptied
                                        // last run is removed too. Without any '>', nothing is
                                        // cut.
                                        List<Run> tagRuns = new List<Run>();
                                        tagRuns.Add(run);
                                        bool found = false;
                                        while (run.NextSibling != null && run.NextSibling.NodeType == NodeType.Run)
                                        {
                                            run = (Run)(run.NextSibling);
                                            tagRuns.Add(run);
                                            if (run.Text.IndexOf(">", StringComparison.Ordinal) > -1)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (found)
                                        {
                                            int idx2 = tagRuns[tagRuns.Count - 1].Text.IndexOf(">");
                                            tagRuns[tagRuns.Count - 1].Text = tagRuns[tagRuns.Count - 1].Text.Substring(idx2 + 1);
                                            for (int j = 0; j < tagRuns.Count - 1; j++)
                                            {
                                                tagRuns[j].Remove();
                                            }
                                            if (String.IsNullOrWhiteSpace(tagRuns[tagRuns.Count - 1].Text))
                                            {
                                                tagRuns[tagRuns.Count - 1].Remove();
                                            }
                                        }
                                    }
                                    if (p.GetChildNodes(NodeType.Any, false).Count == 0)
                                    {
                                        p.Remove();
                                    }
                                    isFirst = false;
                                }
                            }
                        }
                        rowc.Cells[4].FirstParagraph.Runs.Add(new PelbeTec.Words.Run(doc, type == PartMixedPr ? "MPR" : type == PartPr ? "PR"
                            : (IsFixedPartHeading(lstnodes[from]) ? "FGR" : "GR")));
                        CenterNarrowColumns(rowc);
                    }
                }
            }
            doc.FirstSection.PageSetup.Orientation = Orientation.Landscape;
            doc.FirstSection.PageSetup.TopMargin = 36;
            doc.FirstSection.PageSetup.LeftMargin = 36;
            doc.FirstSection.PageSetup.RightMargin = 36;
            doc.FirstSection.PageSetup.BottomMargin = 36;
            tablec.PreferredWidth = PreferredWidth.FromPercent(100);
            return doc;
        }

        /// <summary>
        /// Chooses the parser. With an empty title, more than ten "#" occurrences found by
        /// TestHelper.FindCount select the "#" format; otherwise a range starting with "&lt;$&gt;"
        /// selects the tag format. Every other case, including any non-empty title, uses the
        /// title-based parser.
        /// </summary>
        public Document ConvertDeThi(Document src, string qsTitle, int asTitle, string asSign, string lang)
        {
            if (qsTitle.Length == 0)
            {
                logs.Add("find count #");
                if (TestHelper.FindCount(src, "#") > 10)
                {
                    logs.Add("Convert pelbetec format");
                    return ConvertDeThiPelbeTec(src, asTitle, asSign, lang);
                }
                else
                {
                    logs.Add("find symbol");
                    if (TestHelper.FindRange(src, new Regex("^" + Regex.Escape("<$>"))) != null)//symbol file
                    {
                        logs.Add("Convert symbol format");
                        return ConvertDeThiSymbol(src, qsTitle, asTitle, asSign, lang);
                    }
                }
            }
            logs.Add("Convert normal");
            return ConvertDeThiNormal(src, qsTitle, asTitle, asSign, lang);
        }
        /// <summary>
        /// Progress messages are appended during conversion. Nothing in this class clears the list,
        /// so an instance reused for several documents keeps all their messages.
        /// </summary>
        public List<string> logs = new List<string>();
        /// <summary>
        /// Replace callback that skips every match while counting it. A Replace call with it counts
        /// occurrences without changing the text.
        /// </summary>
        private class SearchOnlyCallback : IReplacingCallback
        {
            private int mOccurrences = 0;
            public ReplaceAction Replacing(ReplacingArgs args)
            {
                mOccurrences++;
                return ReplaceAction.Skip;
            }
            public int Occurrences => mOccurrences;
        }
        private ConvertHelper.SearchOnlyCallback callback = new ConvertHelper.SearchOnlyCallback();
        /// <summary>
        /// True when Replace reported at least one replacement.
        /// </summary>
        private static bool ReplaceAll(PelbeTec.Words.Range rg, string findText, string replaceText) =>
            rg.Replace(findText, replaceText) > 0;
        /// <summary>
        /// Left-pads stt with zeros to len characters, so ("7", 4) gives "0007". Longer strings are
        /// returned unchanged. len minus the string's length must not exceed 24, the length of the
        /// zero string.
        /// </summary>
        private static string FixLen(string stt, int len)
        {
            if (stt.Length > len) return stt;
            return "000000000000000000000000".Substring(0, len - stt.Length) + stt;
        }
        /// <summary>
        /// True when a paragraph carries more than one answer option marker ("A. ... B. ... C. ...").
        /// </summary>
        private static bool IsMultiOptionParagraph(Paragraph p)
        {
            if (p == null) return false;
            string t = p.GetText();
            if (string.IsNullOrEmpty(t)) return false;
            // A marker is an uppercase A–E with "." or ")", optionally after "#", at the start of
            // the text or after a tab or space. Example: "A. 3\tB. 4" has two markers and returns
            // true, while "A. Paris" has one. Lowercase markers never count.
            return Regex.Matches(t, @"(?:^|[\t ])#?[A-E][.)]").Count >= 2;
        }
        /// <summary>An answer marker whose option letter is underlined on the run itself
        /// ('#C.', 'C.' underlined).</summary>
        private static bool UnderlinedMarker(Run r, char ch, string asSign)
        {
            // The run must be underlined. After trimming and removing one leading "#", it must
            // hold the letter ch in any case, alone or followed only by asSign, "." or ")".
            // Example: underlined "#C." for 'C' is true, while "C. Paris" is false because more
            // text follows.
            if (r == null || r.Font.Underline == Underline.None) return false;
            string t = r.Text.Trim();
            if (t.Length == 0) return false;
            if (t.StartsWith("#")) t = t.Substring(1).TrimStart();
            if (t.Length == 0 || char.ToUpper(t[0]) != char.ToUpper(ch)) return false;
            string rest = t.Substring(1).Trim();
            return rest.Length == 0 || rest == asSign || rest == "." || rest == ")";
        }
        private static void RemoveTrueFalseMarks(Cell contentCell)
        {
            // Top-level paragraphs starting, after spaces, tabs and one "#", with a–f in either
            // case plus ")" or "." count as marked when one of their first two runs is underlined
            // or red. All are collected before any change, so RedMarker sees the original colours.
            // Then every run of each marked paragraph loses underline and takes the default font
            // colour.
            var paragraphs = new List<Run[]>();
            foreach (Paragraph p in contentCell.GetChildNodes(NodeType.Paragraph, false))
            {
                string trimmed = p.GetText().TrimStart(' ', '\t');
                if (trimmed.StartsWith("#")) trimmed = trimmed.Substring(1).TrimStart();
                if (trimmed.Length < 2 || char.ToLowerInvariant(trimmed[0]) < 'a' || char.ToLowerInvariant(trimmed[0]) > 'f'
                    || trimmed[1] != ')' && trimmed[1] != '.') continue;
                var runs = p.Runs.Cast<Run>().ToArray();
                if (runs.Take(2).Any(run => run.Font.Underline != Underline.None || RedMarker(run)))
                    paragraphs.Add(runs);
            }
            foreach (Run[] paragraph in paragraphs)
                foreach (Run r in paragraph)
                {
                    r.Font.Underline = Underline.None;
                    r.Font.Color = r.Document.Styles.DefaultFont.Color;
                }
        }
        /// <summary>True when the run is red inside a cell (or paragraph) whose text uses more than one colour.</summary>
        private static bool RedMarker(Run r)
        {
            // The nearest enclosing cell is the context, or the run's paragraph outside tables.
            // Red counts only when that context uses at least two text colours. It then means R
            // exceeds both G and B by more than 60: (200,40,40) qualifies, (150,100,100) does not.
            CompositeNode cell = null;
            for (Node parent = r.ParentNode; parent != null; parent = parent.ParentNode)
                if (parent.NodeType == NodeType.Cell) { cell = (CompositeNode)parent; break; }
            if (cell == null) cell = r.ParentParagraph;

            if (cell == null || !HasDistinguishingColor(cell)) return false;
            var color = r.Font.Color;
            return color.R > color.G + 60 && color.R > color.B + 60;
        }

        /// True when the cell's inline text has at least 2 distinct font colors — the signal that the
        /// distinguishing color encodes an answer, not just table formatting.
        private static bool HasDistinguishingColor(CompositeNode cell)
        {
            // Colours are packed as 0xRRGGBB, ignoring alpha. Whitespace-only runs are skipped,
            // and the scan stops at the second distinct value. Example: black text with one red
            // run returns true, and a cell entirely in one colour returns false.
            var colors = new HashSet<int>();
            foreach (Run r in cell.GetChildNodes(NodeType.Run, true))
            {
                if (string.IsNullOrWhiteSpace(r.Text)) continue;
                System.Drawing.Color c = r.Font.Color;
                colors.Add((c.R << 16) | (c.G << 8) | c.B);
                if (colors.Count >= 2) return true;
            }
            return false;
        }
        /// <summary>
        /// Finds the run where text appears in the paragraphs of node, searched at any depth,
        /// starting at startParagraph inclusive when given. With startWith the text must begin the
        /// paragraph after leading whitespace; otherwise it may appear anywhere after earlier runs'
        /// text. spaceBefore requires it first or after three spaces or a tab. caseCompare false
        /// ignores case culture-aware. Null when nothing matches.
        /// </summary>
        private static Run FindRun(CompositeNode node, string text, Paragraph startParagraph, bool startWith = true, bool spaceBefore = false, bool caseCompare = true)
        {
            var pNodes = node.NodeType == NodeType.Paragraph ? new Node[] { node } : node.GetChildNodes(NodeType.Paragraph, true).ToArray();
            bool started = startParagraph == null;
            foreach (Paragraph p in pNodes)
            {
                // Paragraphs without runs are skipped before the start check.
                if (p.Runs.Count == 0) continue;
                if (startParagraph != null && startParagraph == p)
                {
                    started = true;
                }
                if (!started) continue;
                List<Run> rr = new List<Run>();
                string str = "";
                foreach (Run r in p.Runs)
                {
                    string strr = r.Text.Trim();
                    if (startWith)
                    {
                        // str is the paragraph text so far, and the run that completes the marker
                        // is returned. Example: runs "A", "." and " Paris" with text "A." return
                        // the "." run. That is why callers step back when the found run starts
                        // with the separator.
                        str += r.Text;
                        if (str.TrimStart().StartsWith(text, caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!spaceBefore || r.PreviousSibling == null || (r.PreviousSibling.NodeType == NodeType.Run && (((Run)r.PreviousSibling).Text.EndsWith("   ") || ((Run)r.PreviousSibling).Text.EndsWith("\t"))))
                            {
                                return r;
                            }
                        }
                        // rr tracks runs whose trimmed text is a prefix of the marker, to catch a
                        // marker split over runs. Once a following run is added, their joined
                        // text, with the first run's leading whitespace removed, is tested, and
                        // the first of those runs is returned.
                        if (strr.Length > 0)
                        {
                            if (text.StartsWith(strr, caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                            {
                                rr.Add(r);
                                continue;
                            }
                        }
                        if (rr.Count == 0) continue;
                        rr.Add(r);
                        strr = "";
                        for (int i = 0; i < rr.Count; i++)
                        {
                            if (i == 0)
                            {
                                strr += rr[i].Text.TrimStart('\t').TrimStart(' ').TrimStart('\t').TrimStart(' ');
                            }
                            else
                            {
                                strr += rr[i].Text;
                            }
                        }
                        if (strr.StartsWith(text, caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                        {
                            return rr[0];
                        }
                        continue;
                    }
                    // Anywhere mode: index is where this run starts in str, so a match beginning
                    // in earlier runs is ignored here. A match right after '#' is ignored unless
                    // the marker itself starts with '#', so "#B." is not taken for "B.".
                    int index = str.Length;
                    str += r.Text;
                    int idx = str.IndexOf(text, caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase);
                    // A '#' right before the match belongs to another marker.
                    if (idx > 0 && !text.StartsWith("#") && str[idx - 1] == '#') idx = -1;
                    if (idx >= 0 && idx < index) idx = -1;
                    // Position rules: at the paragraph start, the run must be first or follow a
                    // run ending in three spaces or a tab. Elsewhere, with spaceBefore, the
                    // previous character must be a tab, or past index 3 the three previous
                    // characters must be spaces. Example: "1\tB. x" accepts "B." at 2, while "AB.
                    // x" does not.
                    if (idx == 0 && (!spaceBefore || r.PreviousSibling == null ||
                        (r.PreviousSibling.NodeType == NodeType.Run && (((Run)r.PreviousSibling).Text.EndsWith("   ") || ((Run)r.PreviousSibling).Text.EndsWith("\t")))) ||
                        idx > 0 && (!spaceBefore || (idx > 3 && str[idx - 1] == ' ' && str[idx - 2] == ' ' && str[idx - 3] == ' ' || str[idx - 1] == '\t')))
                    {
                        return r;
                    }
                    if (strr.Length > 0)
                    {
                        if (text.StartsWith(strr, caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                        {
                            rr.Add(r);
                            continue;
                        }
                    }
                    if (rr.Count > 0)
                    {
                        rr.Add(r);
                        strr = "";
                        for (int i = 0; i < rr.Count; i++)
                        {
                            if (i == 0)
                            {
                                strr += rr[i].Text.TrimStart('\t').TrimStart(' ').TrimStart('\t').TrimStart(' ');
                            }
                            else
                            {
                                strr += rr[i].Text;
                            }
                        }
                        if (strr.StartsWith(text, caseCompare ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!spaceBefore || rr[0].PreviousSibling == null || (rr[0].PreviousSibling.NodeType == NodeType.Run && (((Run)rr[0].PreviousSibling).Text.EndsWith("   ") || ((Run)rr[0].PreviousSibling).Text.EndsWith("\t"))))
                            {
                                return rr[0];
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
