using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Words.Replacing;

namespace PelbeTec.Words;

/// <summary>
/// A Word range = a scope of OpenXML. Reads the scope's text and performs
/// Word-style find and replace inside it.
/// </summary>
public sealed class Range
{
    /// <summary>
    /// Kept equal to ControlChar.LineBreakChar so '&amp;l' in a find pattern matches the text
    /// produced for line-break leaves.
    /// </summary>
    private const char LineBreakChar = ControlChar.LineBreakChar;
    /// <summary>
    /// Private-use characters stand in for replacement control sequences until Materialize turns
    /// them into structure; replacement text that already holds these characters is realized the
    /// same way.
    /// </summary>
    private const char ParaMark = '\uE000';
    private const char LineMark = '\uE001';
    private const char AmpMark = '\uE002';

    private static readonly char[] AllMarks = { ParaMark, LineMark, AmpMark };
    private readonly OpenXmlElement _scope;
    private readonly Document _doc;
    // Header and footer parts, searched besides the main scope (document-wide ranges only).
    private readonly List<OpenXmlElement> _extraScopes;

    internal Range(OpenXmlElement scope, Document doc)
    {
        _scope = scope;
        _doc = doc;
    }

    /// <summary>
    /// Document-wide range: the body plus every header and footer part.
    /// </summary>
    internal Range(Document doc)
        : this(doc.DocEl, doc)
    {
        // The chained constructor leaves _extraScopes null, which Run reads as "no header or
        // footer scopes".
        _doc = doc;
        _extraScopes = new List<OpenXmlElement>();
        try
        {
            var mdp = doc.Package?.MainDocumentPart;
            if (mdp != null)
            {
                foreach (var hp in mdp.HeaderParts) if (hp.Header != null) _extraScopes.Add(hp.Header);
                foreach (var fp in mdp.FooterParts) if (fp.Footer != null) _extraScopes.Add(fp.Footer);
            }
        }
        catch { /* no resolvable part relationships → body-only scope */ }
    }

    public string Text => _scope?.InnerText ?? "";

    /// <summary>VBA <c>Range.Bookmarks</c>.</summary>
    public BookmarkCollection Bookmarks => new BookmarkCollection(_scope);

    // =====================================================================
    // Find/Replace — VBA semantics
    // =====================================================================
    public int Replace(string find, string replace)
    {
        return Replace(find, replace, null);
    }

    public int Replace(string find, string replace, FindReplaceOptions? o)
    {
        // A find text starting with '&p' only matches at the start of a paragraph,
        // and then the replacement must start with '&p' as well.
        bool atStart = find != null && find.StartsWith("&p", StringComparison.Ordinal)
                       && !find.StartsWith("&p&", StringComparison.Ordinal);
        // A pattern holding '&p' anywhere else cannot be matched within one paragraph's text, so
        // the call reports zero replacements.
        string search = Escape(atStart ? find!.Substring(2) : find, out bool crossPara);
        if (crossPara)
            return 0;
        if (atStart)
        {
            // Both sides must begin with '&p'; otherwise nothing is replaced, so the paragraph
            // start is never removed or added without its counterpart.
            if (replace == null || !replace.StartsWith("&p", StringComparison.Ordinal))
                return 0;
            replace = replace.Substring(2);
        }
        // MatchCase defaults to false, so literal finds ignore case unless the options say
        // otherwise.
        return Run(MakeLiteral(search, o?.MatchCase ?? false, atStart), replace, o);
    }

    /// <param name="find">A .NET <see cref="Regex"/>; its options are the caller's.</param>
    public int Replace(Regex find, string replace)
    {
        return Run(MakeRegex(find), replace, null);
    }

    public int Replace(Regex find, string replace, FindReplaceOptions o)
    {
        return Run(MakeRegex(find), replace, o);
    }

    // --------------- control-char escape ---------------

    /// <summary>
    /// Unescape the VBA escape sequences in a Find pattern: '&amp;p' (crosses
    /// paragraph marks — flagged, apply skips), '&amp;l' (exact vertical tab),
    /// '&amp;&amp;' (literal ampersand). Any other '&amp;x' passes through verbatim.
    /// </summary>
    private static string Escape(string? find, out bool crossParagraph)
    {
        crossParagraph = false;
        // Null becomes the empty string, which MakeLiteral turns into no matches at all.
        if (string.IsNullOrEmpty(find) || find.IndexOf('&') < 0) return find ?? "";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < find.Length; i++)
        {
            // A trailing lone '&' has no following character and is copied as is.
            if (find[i] == '&' && i + 1 < find.Length)
            {
                char nx = find[i + 1];
                if (nx == 'l') { sb.Append(LineBreakChar); i++; continue; }
                if (nx == '&') { sb.Append('&'); i++; continue; }
                // Returns the raw pattern; the caller discards it once the flag is set.
                if (nx == 'p') { crossParagraph = true; return find; }
            }
            sb.Append(find[i]);
        }
        return sb.ToString();
    }

    // --------------- finders ---------------
    private static Func<string, IEnumerable<(int Index, int Length)>> MakeLiteral(
        string? find, bool matchCase, bool atStart = false)
    {
        return text =>
        {
            var list = new List<(int, int)>();
            if (string.IsNullOrEmpty(find)) return list;
            var comp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (atStart)
            {
                // Paragraph-start form: at most one match, at index 0.
                if (text.StartsWith(find, comp)) list.Add((0, find.Length));
                return list;
            }
            int i = 0;
            while ((i = text.IndexOf(find, i, comp)) >= 0)
            {
                list.Add((i, find.Length));
                // Scanning resumes after the match, so overlaps never count: "aaa" searched for
                // "aa" gives one match at 0.
                i += find.Length;
            }
            return list;
        };
    }

    private static Func<string, IEnumerable<(int Index, int Length)>> MakeRegex(Regex rx)
    {
        // Materialized with ToList so every match is taken before any splice edits the leaves.
        return text => rx.Matches(text).Cast<Match>().Select(m => (m.Index, m.Length)).ToList();
    }

    /// <summary>
    /// The text replace: map every paragraph's text leaves onto one concatenated
    /// string, find the matches, ask the callback per match, then splice the
    /// replacements back into the leaves and realize any control marks.
    /// </summary>
    private int Run(Func<string, IEnumerable<(int Index, int Length)>> finder, string? replacement, FindReplaceOptions? o)
    {
        int count = 0;
        var paragraphs = ParagraphsIn(_scope).ToList();
        if (_extraScopes != null)
            foreach (var extra in _extraScopes) paragraphs.AddRange(ParagraphsIn(extra));
        foreach (var para in paragraphs)
        {
            // Tabs and line breaks count as one character each ('\t' and vertical tab) so patterns
            // can span them; other run content is invisible to matching.
            var leaves = para.Descendants()
                .Where(e => e is Text || e is TabChar || IsLineBreak(e))
                .ToList();
            if (leaves.Count == 0) continue;

            var sb = new System.Text.StringBuilder();
            var map = new List<(OpenXmlElement Leaf, int Start, int Len)>();
            foreach (var leaf in leaves)
            {
                int start = sb.Length;
                // Example: leaves "ab", tab, "cd" map to (0,2), (2,1), (3,2) over the string
                // "ab\tcd".
                string text = leaf is Text t ? (t.Text ?? "") : (leaf is TabChar ? "\t" : LineBreakChar.ToString());
                sb.Append(text);
                map.Add((leaf, start, text.Length));
            }

            string original = sb.ToString();
            // Zero-length matches, which a regex can yield, are dropped because they would splice
            // nothing.
            var matches = finder(original).Where(m => m.Length > 0).OrderBy(m => m.Index).ToList();
            if (matches.Count == 0) continue;

            var plan = new List<(int Index, int Length, string Emitted)>();
            bool stopped = false;
            foreach (var m in matches)
            {
                string repl = replacement ?? "";
                ReplaceAction action = ReplaceAction.Replace;
                var cb = o?.ReplacingCallback;
                if (cb != null)
                {
                    var ev = new ReplacingArgs { Match = original.Substring(m.Index, m.Length), Replacement = repl };
                    action = cb.Replacing(ev);
                    // A callback that sets Replacement to null keeps the earlier replacement text.
                    repl = ev.Replacement ?? repl;
                }
                // Stop ends all work, including later paragraphs and scopes; replacements already
                // planned for this paragraph are still applied below.
                if (action == ReplaceAction.Stop) { stopped = true; break; }
                // Skip actions are counted too; only Stop is left out of the count.
                count++;
                if (action == ReplaceAction.Replace)
                    plan.Add((m.Index, m.Length, Marks(repl)));
            }

            // Splice right-to-left so earlier indices stay valid.
            foreach (var p in plan.OrderByDescending(x => x.Index))
                Splice(map, p.Index, p.Length, p.Emitted);

            // Replacements that carried control sequences were emitted as marks;
            // turn them into real structure in this paragraph.
            bool multiline = plan.Any(a => a.Emitted.IndexOfAny(AllMarks) >= 0);

            if (multiline)
            {
                // Runs after every splice of the paragraph, so all marks are realized in one pass,
                // including any in new paragraphs split off.
                Materialize(para);
            }
            if (stopped) break;
        }
        return count;
    }

    /// <summary>Re-cut original run text across the covered leaves: the first covered
    /// leaf gets the replacement, the other covered leaves lose their matched part.</summary>
    private static void Splice(List<(OpenXmlElement Leaf, int Start, int Len)> map, int start, int len, string repl)
    {
        int end = start + len;
        bool inserted = false;
        for (int i = 0; i < map.Count; i++)
        {
            var (leaf, s, l) = map[i];
            int e = s + l;
            // Half-open spans [s, e); a leaf ending exactly at the match start is not touched.
            if (e <= start || s >= end) continue; // no overlap
            int ov0 = System.Math.Max(start, s) - s;
            int ov1 = System.Math.Min(end, e) - s;
            if (leaf is Text txt)
            {
                string orig = txt.Text ?? "";
                string mid = inserted ? "" : repl;
                // The text after the match is kept only in the leaf where the match ends; earlier
                // covered leaves lose everything from the overlap onward.
                txt.Text = orig.Substring(0, ov0) + mid + (e >= end ? orig.Substring(ov1) : "");
                // Preserve keeps leading or trailing spaces that the cut may expose.
                txt.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                // An empty replacement never sets inserted, so every covered Text leaf is simply
                // trimmed.
                if (mid.Length > 0) inserted = true;
            }
            else
            {
                if (!inserted)
                {
                    // A tab or break inside the match is swapped for a Text holding the
                    // replacement, or just removed once the replacement is placed.
                    var nt = new Text(repl);
                    nt.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                    leaf.InsertAfterSelf(nt);
                    leaf.Remove();
                    inserted = true;
                }
                else
                {
                    leaf.Remove();
                }
            }
        }
    }

    /// <summary>A carriage return or a text-wrapping break counts as a line break.</summary>
    private static bool IsLineBreak(OpenXmlElement e) =>
        e is CarriageReturn ||
        (e is Break br && (br.Type == null || br.Type.Value == BreakValues.TextWrapping));

    /// <summary>Unescape the VBA replacement sequences into internal marks:
    /// '&amp;p' = paragraph mark (ParaMark, \uE000), '&amp;l' = line break
    /// (LineMark, \uE001), '&amp;&amp;' = literal ampersand (AmpMark, \uE002).</summary>
    private static string Marks(string? repl)
    {
        if (string.IsNullOrEmpty(repl) || repl.IndexOf('&') < 0) return repl ?? "";
        // '&&' is handled first so "&&p" gives a literal '&' followed by 'p', not an ampersand
        // before a paragraph mark.
        return repl.Replace("&&", AmpMark.ToString())
                   .Replace("&p", ParaMark.ToString())
                   .Replace("&l", LineMark.ToString());
    }

    /// <summary>Realize internal marks as paragraph/break structure. An ampersand mark
    /// becomes '&amp;', a line mark a w:br, and a paragraph mark splits the paragraph
    /// into a new one carrying the cloned pPr — unless nothing precedes it in the
    /// paragraph, in which case only the run is split.</summary>
    private static void Materialize(DocumentFormat.OpenXml.Wordprocessing.Paragraph first)
    {
        var queue = new Queue<DocumentFormat.OpenXml.Wordprocessing.Paragraph>();
        queue.Enqueue(first);
        while (queue.Count > 0)
        {
            var para = queue.Dequeue();
            DocumentFormat.OpenXml.Wordprocessing.Run? carry = null;
            while (true)
            {
                // First text leaf carrying a mark char in this paragraph.
                var txt = para.Descendants<Text>()
                    .FirstOrDefault(x => (x.Text ?? "").IndexOfAny(AllMarks) >= 0);
                // Each pass handles the leftmost mark, rescanning from the top, and ends once none
                // remain.
                if (txt == null) break;
                string val = txt.Text!;
                int idx = val.IndexOfAny(AllMarks);
                char ch = val[idx];
                string before = val.Substring(0, idx);
                string after = val.Substring(idx + 1);
                txt.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                if (ch == AmpMark)
                {
                    txt.Text = before + "&" + after;
                    continue;
                }
                txt.Text = before;
                if (ch == LineMark)
                {
                    var brk = new Break();
                    txt.InsertAfterSelf(brk);
                    if (after.Length > 0)
                    {
                        var t2 = new Text(after);
                        t2.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                        brk.InsertAfterSelf(t2);
                    }
                    continue;
                }
                // Paragraph: split at this text leaf's own position. The original run
                // stays and the remainder moves to a fresh run.
                if (!(txt.Parent is DocumentFormat.OpenXml.Wordprocessing.Run curRun) || curRun.Parent != para)
                {
                    txt.Text = before + after;
                    continue;
                }
                var newRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                if (curRun.RunProperties != null) newRun.AppendChild(curRun.RunProperties.CloneNode(true));
                if (after.Length > 0)
                {
                    var t2 = new Text(after);
                    t2.Space = new EnumValue<SpaceProcessingModeValues>(SpaceProcessingModeValues.Preserve);
                    newRun.AppendChild(t2);
                }
                // The tail of the current run moves with the remainder so content after the mark
                // stays in order.
                foreach (var rest in txt.ElementsAfter().ToList()) { rest.Remove(); newRun.AppendChild(rest); }
                curRun.InsertAfterSelf(newRun);
                // With no content ahead of it, the paragraph is not split and the mark only breaks
                // the run.
                if (HasContentBefore(para, newRun)) { carry = newRun; break; } // newRun starts a fresh paragraph
                // run-head form: no new paragraph — go on with the next mark.
            }
            if (carry == null) continue;
            // new paragraph carrying the remainder, with pPr cloned from para
            var np = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            if (para.ParagraphProperties != null) np.AppendChild(para.ParagraphProperties.CloneNode(true));
            // The carry run and all its following siblings move to the new paragraph; pPr stays as
            // the first child.
            foreach (var rest in carry.ElementsAfter().Prepend(carry).ToList()) { rest.Remove(); np.AppendChild(rest); }
            para.InsertAfterSelf(np);
            // The new paragraph is queued because its remainder may still hold more marks.
            queue.Enqueue(np);
        }
    }

    /// <summary>Does the paragraph hold any non-whitespace text, image, or math
    /// BEFORE the carry-run? (pPr is never content.) A blank head would otherwise
    /// open a phantom empty paragraph.</summary>
    private static bool HasContentBefore(DocumentFormat.OpenXml.Wordprocessing.Paragraph para, OpenXmlElement at)
    {
        foreach (var child in para.ChildElements)
        {
            if (ReferenceEquals(child, at)) return false;
            if (child is ParagraphProperties) continue;
            // Whitespace-only text does not count as content.
            if (child.Descendants<Text>().Any(x => !string.IsNullOrWhiteSpace(x.Text))) return true;
            if (child.Descendants().Any(x => x is DocumentFormat.OpenXml.Wordprocessing.Drawing || x is EmbeddedObject || x is Picture
                                            || x.LocalName == "oMath")) return true;
            // Math elements at the top level count as content even with no Text inside.
            if (child.LocalName == "oMath" || child.LocalName == "oMathPara") return true;
        }
        return false;
    }

    private static IEnumerable<DocumentFormat.OpenXml.Wordprocessing.Paragraph> ParagraphsIn(OpenXmlElement scope)
    {
        // A paragraph scope yields itself alone, since Descendants would skip it.
        if (scope is DocumentFormat.OpenXml.Wordprocessing.Paragraph sp) { yield return sp; yield break; }
        foreach (var p in scope.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            yield return p;
    }
}
