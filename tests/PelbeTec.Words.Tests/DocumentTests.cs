/*
 * Checks the PelbeTec.Words object model against real .docx packages. Areas covered are building,
 * saving and reopening, node moves in the live tree, and find-and-replace through bodies and
 * headers. Imports, appended documents, HTML and RTF loading, formatting round trips, schema order
 * of written properties, bookmarks, cursor-based building and hyperlink relationships are covered
 * too. Fixtures come either from DocumentBuilder or straight from the OpenXml SDK, so the loader
 * sees known markup. Several results are reopened with the SDK or checked by OpenXmlValidator. In
 * GetText, "\r" ends a paragraph and "\a" ends a cell or row, while plain-text saving uses "\r\n".
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using PelbeTec.Words;
using PelbeTec.Words.Loading;
using PelbeTec.Words.Replacing;
using PelbeTec.Words.Tables;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words.Tests;

public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives a unique folder with this prefix, deleted recursively in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("words-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A .docx with a primary header holding a placeholder, written with the OpenXml SDK.</summary>
    private string MakeDocxWithHeader(string headerText, params string[] paragraphs)
    {
        string path = Path.Combine(_dir, Guid.NewGuid() + ".docx");
        // The package is disposed as the method returns, which writes the file before any caller
        // opens the path.
        using var pkg = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = pkg.AddMainDocumentPart();
        var header = main.AddNewPart<HeaderPart>();
        header.Header = new W.Header(new W.Paragraph(new W.Run(new W.Text(headerText))));
        // Preserve keeps leading and trailing spaces in the paragraph text.
        var body = new W.Body(paragraphs.Select(t => new W.Paragraph(new W.Run(new W.Text(t) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))));
        // The sectPr, with its default header reference, is appended after the paragraphs, since
        // it must close the body.
        body.AppendChild(new W.SectionProperties(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = main.GetIdOfPart(header) }));
        main.Document = new W.Document(body);
        return path;
    }

    /// <summary>A .docx whose main part <paramref name="fill"/> writes.</summary>
    private string MakeDocx(Action<MainDocumentPart> fill)
    {
        string path = Path.Combine(_dir, Guid.NewGuid() + ".docx");
        using var pkg = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // fill must set main.Document; closing the package on return persists whatever it wrote.
        fill(pkg.AddMainDocumentPart());
        return path;
    }

    /// <summary>
    /// The null-forgiving operator assumes the first section has a primary header, which every
    /// header fixture here provides.
    /// </summary>
    private static string HeaderText(Document doc) => doc.FirstSection.HeadersFooters[HeaderFooterType.HeaderPrimary]!.Range.Text;

    [Fact]
    public void BuiltDocument_SavedAndReopened_KeepsTextTableFormattingAndMerges()
    {
        var doc = new Document();
        var b = new DocumentBuilder(doc);
        b.Writeln("Câu 1. Plain");
        b.Font.Bold = true;
        b.Write("Bold");
        b.Font.ClearFormatting();
        b.Font.Underline = Underline.Single;
        b.Writeln(" under");
        b.Font.ClearFormatting();
        b.StartTable();
        // A1 opens a vertical merge that the first cell of the second row continues with Previous.
        b.InsertCell().CellFormat.VerticalMerge = CellMerge.First;
        b.Write("A1");
        b.InsertCell();
        b.Write("B1");
        b.EndRow();
        b.InsertCell().CellFormat.VerticalMerge = CellMerge.Previous;
        b.InsertCell();
        b.Write("B2");
        b.EndTable();
        ((Run)doc.GetChild(NodeType.Run, 0, true)).Font.HighlightColor = Color.Yellow;
        string path = Path.Combine(_dir, "built.docx");
        doc.Save(path);

        var back = new Document(path);
        // Writeln leaves an empty paragraph before the table, hence "\r\r". Each cell ends with
        // "\a" and each row adds one more, so the empty continuation cell shows as a bare "\a".
        Assert.Equal("Câu 1. Plain\rBold under\r\rA1\aB1\a\a\aB2\a\a", back.GetText());
        // In document order the runs are "Câu 1. Plain", "Bold" and " under", and the yellow
        // highlight was set on the first.
        var runs = back.GetChildNodes(NodeType.Run, true).Cast<Run>().ToList();
        Assert.Equal(Color.Yellow, runs[0].Font.HighlightColor);
        Assert.True(runs[1].Font.Bold);
        Assert.Equal(Underline.Single, runs[2].Font.Underline);
        var table = (Table)back.GetChild(NodeType.Table, 0, true);
        Assert.Equal("B1\a", table.Rows[0].Cells[1].GetText());
        Assert.Equal(CellMerge.First, table.Rows[0].FirstCell!.CellFormat.VerticalMerge);
        // Reaching the second row through NextSibling checks that sibling navigation agrees with
        // the Rows collection.
        Assert.Equal(CellMerge.Previous, ((Row)table.FirstRow!.NextSibling).FirstCell!.CellFormat.VerticalMerge);
        Assert.Equal(CellMerge.None, table.Rows[1].Cells[1].CellFormat.VerticalMerge);
        Assert.Equal("B2", table.Rows[1].Cells[1].FirstParagraph.Runs[0].Text);
        Assert.Equal("\aB2\a\a", table.Rows[1].Cells[1].ParentRow.GetText());
        // In plain text each of the four cells is one line, the empty merged cell an empty line,
        // and row ends add nothing.
        Assert.Equal("Câu 1. Plain\r\nBold under\r\n\r\nA1\r\nB1\r\n\r\nB2\r\n", back.ToString(SaveFormat.PlainText));
    }

    [Fact]
    public void Nodes_MoveInsertAndClearThroughTheLiveTree()
    {
        var doc = new Document(MakeDocxWithHeader("H", "one", "two", "three"));
        var body = doc.FirstSection.Body;
        var paras = body.GetChildNodes(NodeType.Paragraph, false);
        Assert.Equal(3, paras.Count);
        var three = paras[2];
        // After this move the order is three, one, two.
        body.InsertBefore(three, paras[0]);                       // moved, not copied
        Assert.Equal("three\rone\rtwo\r", doc.GetText());
        Assert.Null(body.LastChild.NextSibling);                  // the body's sectPr is no node
        Assert.Equal(NodeType.Body, body.FirstChild.ParentNode.NodeType);

        var p = new Paragraph(doc);
        p.AppendChild(new Run(doc, "four"));
        body.AppendChild(p);                                      // goes ahead of the sectPr
        // Index 1 at this point is "one", since "four" went last.
        body.GetChildNodes(NodeType.Paragraph, false)[1].Remove();
        Assert.Equal("three\rtwo\rfour\r", doc.GetText());

        var cell = new Cell(doc);
        cell.AppendChild(p.Clone(true));
        cell.AppendChild(new Paragraph(doc));
        Assert.Equal(2, cell.Paragraphs.Count());
        // Clearing the child-node list detaches the paragraphs from the cell itself, so
        // FirstParagraph becomes null.
        cell.GetChildNodes(NodeType.Paragraph, false).Clear();
        Assert.Null(cell.FirstParagraph);
        Assert.Equal("three\rtwo\rfour\r", doc.GetText());     // the clone was detached from the body
    }

    /// <summary>
    /// Records each match and numbers its replacement. The first match is skipped, so "Câu 1"
    /// stays, "Câu 2" becomes "#2" and "Câu 3" becomes "#3".
    /// </summary>
    private sealed class SkipFirst : IReplacingCallback
    {
        public List<string?> Seen { get; } = new();
        public ReplaceAction Replacing(ReplacingArgs args)
        {
            Seen.Add(args.Match);
            args.Replacement = "#" + Seen.Count;
            return Seen.Count == 1 ? ReplaceAction.Skip : ReplaceAction.Replace;
        }
    }

    [Fact]
    public void RangeReplace_StringRegexAndCallback_ReachHeadersAndSurviveSaving()
    {
        var doc = new Document(MakeDocxWithHeader("Mã đề: {MA}", "Câu 1: {ma} và {MA}", "Câu 22: x", "Câu 3: y"));
        // Three matches: the header's "{MA}" plus the body's "{ma}" and "{MA}".
        Assert.Equal(3, doc.Range.Replace("{MA}", "101"));        // case ignored, header included
        Assert.Equal(1, doc.FirstSection.Body.Range.Replace(new Regex("Câu 22"), "Câu 2"));
        var cb = new SkipFirst();
        // The count includes the skipped match, and the callback's replacement overrides the empty
        // string passed here.
        Assert.Equal(3, doc.Range.Replace(new Regex(@"Câu \d"), "", new FindReplaceOptions { ReplacingCallback = cb }));
        Assert.Equal(new[] { "Câu 1", "Câu 2", "Câu 3" }, cb.Seen);
        string path = Path.Combine(_dir, "replaced.docx");
        doc.Save(path);

        var back = new Document(path);
        Assert.Equal("Câu 1: 101 và 101\r#2: x\r#3: y\r", back.GetText());
        Assert.Equal("Mã đề: 101", HeaderText(back));
    }

    [Fact]
    public void ImportNodeAndAppendDocument_CarryContentHeadersAndSections()
    {
        var dst = new Document(MakeDocxWithHeader("Header A", "first"));
        var src = new Document(MakeDocxWithHeader("Header B", "second", "third"));
        // The rename is done before the import, so the imported copy carries "2nd".
        src.FirstSection.Body.FirstChild.Range.Replace("second", "2nd");

        // ImportNode returns a copy owned by dst; the source node stays in src.
        var imported = dst.ImportNode(src.FirstSection.Body.FirstChild, true, ImportFormatMode.KeepSourceFormatting);
        Assert.Same(dst, imported.Document);
        dst.FirstSection.Body.AppendChild(imported);
        Assert.Equal("2nd\rthird\r", src.GetText());              // the source keeps its node

        // The appended document arrives as a second section, while the first section keeps "Header
        // A".
        dst.AppendDocument(src, ImportFormatMode.UseDestinationStyles);
        string path = Path.Combine(_dir, "merged.docx");
        dst.Save(path);

        var back = new Document(path);
        Assert.Equal("first\r2nd\r2nd\rthird\r", back.GetText());
        Assert.Equal(2, back.Sections.Count);
        Assert.Equal("Header A", HeaderText(back));
        // Replacing with the same text finds exactly one match, which shows the second section's
        // header part was saved.
        Assert.Equal(1, back.Range.Replace("Header B", "Header B"));   // the source's header part came along
        Assert.Equal("2nd\rthird\r", back.LastSection.Body.GetText());
    }

    [Fact]
    public void HtmlAndRtfStreams_LoadAsDocuments()
    {
        const string html = "<table><tr><td>Câu</td><td><b>Lỗi</b></td></tr><tr><td>1</td><td>thiếu đáp án</td></tr></table>";
        using var hs = new MemoryStream(Encoding.UTF8.GetBytes(html));
        var doc = new Document(hs, new HtmlLoadOptions { LoadFormat = LoadFormat.Html });
        var table = (Table)doc.GetChild(NodeType.Table, 0, true);
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("thiếu đáp án\a", table.Rows[1].Cells[1].GetText());
        Assert.True(((Run)table.Rows[0].Cells[1].GetChild(NodeType.Run, 0, true)).Font.Bold);

        const string rtf = @"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\froman Times New Roman;}}\f0\fs26\b Line one\par C\u226?u 2\tab x\b0}";
        using var rs = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
        var fromRtf = new Document(rs);
        Assert.Equal("Line one\r\nCâu 2\tx", fromRtf.ToString(SaveFormat.PlainText).TrimEnd());
        Assert.True(((Run)fromRtf.GetChild(NodeType.Run, 0, true)).Font.Bold);
    }

    [Fact]
    public void Formatting_GreenHighlightParagraphMarkAndDefaultSectionStart_ReadBackAfterSaving()
    {
        var doc = new Document(MakeDocxWithHeader("H", "one"));
        Assert.Equal(SectionStart.NewPage, doc.FirstSection.PageSetup.SectionStart);   // no w:type: next page
        var p = (Paragraph)doc.GetChild(NodeType.Paragraph, 0, true);
        p.Runs[0].Font.HighlightColor = Color.Green;
        // Bold and size set through the paragraph's style must survive saving and reopening.
        p.ParagraphFormat.Style.Font.Bold = true;
        p.ParagraphFormat.Style.Font.Size = 14;
        string path = Path.Combine(_dir, "marks.docx");
        doc.Save(path);

        var back = (Paragraph)new Document(path).GetChild(NodeType.Paragraph, 0, true);
        Assert.Equal(Color.Green, back.Runs[0].Font.HighlightColor);
        Assert.True(back.ParagraphFormat.Style.Font.Bold);
        Assert.Equal(14, back.ParagraphFormat.Style.Font.Size);
    }

    [Fact]
    public void SectionTypeMergeBordersAndMargins_KeepSchemaOrder()
    {
        // The fixture already holds table properties, a grid, cell alignment and a sectPr with a
        // docGrid. The settings below must therefore insert their elements among existing ones in
        // schema order.
        var doc = new Document(MakeDocx(main =>
        {
            var header = main.AddNewPart<HeaderPart>();
            header.Header = new W.Header(new W.Paragraph());
            main.Document = new W.Document(new W.Body(
                new W.Table(new W.TableProperties(new W.TableLook { Val = "04A0" }), new W.TableGrid(new W.GridColumn { Width = "2000" }),
                    new W.TableRow(new W.TableCell(new W.TableCellProperties(new W.TableCellVerticalAlignment { Val = W.TableVerticalAlignmentValues.Center }), new W.Paragraph()))),
                new W.Paragraph(),
                new W.SectionProperties(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = main.GetIdOfPart(header) }, new W.DocGrid { LinePitch = 360 })));
        }));
        doc.FirstSection.PageSetup.SectionStart = SectionStart.Continuous;
        doc.FirstSection.PageSetup.RestartPageNumbering = true;
        var table = (Table)doc.GetChild(NodeType.Table, 0, true);
        table.FirstRow!.FirstCell!.CellFormat.HorizontalMerge = CellMerge.First;
        table.SetDefaultCellMargins();
        table.SetBorders(LineStyle.Single, 0.5, Color.Black);
        string path = Path.Combine(_dir, "ordered.docx");
        doc.Save(path);

        using var pkg = WordprocessingDocument.Open(path, false);
        // Errors are mapped to "element: description", so a failure names the offending node.
        Assert.Empty(new OpenXmlValidator().Validate(pkg).Select(e => e.Node?.LocalName + ": " + e.Description));
        Assert.Equal(SectionStart.Continuous, new Document(path).FirstSection.PageSetup.SectionStart);
    }

    [Fact]
    public void BookmarkAcrossParagraphsAndBuilderAtAMovedCursor_KeepTextInOrder()
    {
        // The bookmark opens after "a" in the first paragraph and closes before "tail" in the
        // second.
        var doc = new Document(MakeDocx(main => main.Document = new W.Document(new W.Body(
            new W.Paragraph(new W.Run(new W.Text("a")), new W.BookmarkStart { Id = "1", Name = "bm" }, new W.Run(new W.Text("one"))),
            new W.Paragraph(new W.Run(new W.Text("two")), new W.BookmarkEnd { Id = "1" }, new W.Run(new W.Text("tail")))))));
        Assert.Equal("onetwo", doc.Range.Bookmarks["bm"]!.Text);
        // Setting the text replaces the whole span across both paragraphs, merging them into "aX"
        // followed by the second paragraph's "tail".
        doc.Range.Bookmarks["bm"]!.Text = "X";
        Assert.Equal("aX\rtail\r", doc.GetText());

        var built = new Document(MakeDocxWithHeader("H", "one", "two", "three"));
        var b = new DocumentBuilder(built);
        // The cursor lands at the end of "two". "x" is appended there, "y" gets its own paragraph,
        // and the inserted HTML adds two paragraphs and two one-cell tables before "three".
        b.MoveTo(built.FirstSection.Body.GetChildNodes(NodeType.Paragraph, false)[1]);
        b.Writeln("x");
        b.Writeln("y");
        b.InsertHtml("<p>p1</p><p>p2</p><table><tr><td>t1</td></tr></table><table><tr><td>t2</td></tr></table>");
        Assert.Equal("one\rtwox\ry\rp1\rp2\rt1\a\at2\a\athree\r", built.GetText());
    }

    [Fact]
    public void AppendDocument_HeaderAndBodyHyperlinksKeepTheirRelationships()
    {
        var src = new Document(MakeDocx(main =>
        {
            var header = main.AddNewPart<HeaderPart>();
            // An external hyperlink relationship with a fixed id, owned by the header part rather
            // than the main part.
            header.AddHyperlinkRelationship(new Uri("https://example.com/"), true, "rIdLink");
            header.Header = new W.Header(new W.Paragraph(new W.Hyperlink(new W.Run(new W.Text("link"))) { Id = "rIdLink" }));
            main.AddHyperlinkRelationship(new Uri("https://example.org/"), true, "rIdBody");
            main.Document = new W.Document(new W.Body(new W.Paragraph(new W.Hyperlink(new W.Run(new W.Text("second"))) { Id = "rIdBody" }),
                new W.SectionProperties(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = main.GetIdOfPart(header) })));
        }));
        var dst = new Document(MakeDocxWithHeader("Header A", "first"));
        dst.AppendDocument(src, ImportFormatMode.UseDestinationStyles);
        string path = Path.Combine(_dir, "linked.docx");
        dst.Save(path);

        using var pkg = WordprocessingDocument.Open(path, false);
        // The appended header is found by its text, and its relationship must still resolve to the
        // same target.
        var part = pkg.MainDocumentPart!.HeaderParts.Single(h => h.Header.InnerText == "link");
        Assert.Equal("https://example.com/", part.HyperlinkRelationships.Single(r => r.Id == "rIdLink").Uri.ToString());
        // The body hyperlink's id is read from the saved file instead of being assumed, then
        // resolved in the main part's relationships.
        var id = pkg.MainDocumentPart.Document.Body!.Descendants<W.Hyperlink>().Single().Id!.Value;
        Assert.Equal("https://example.org/", pkg.MainDocumentPart.HyperlinkRelationships.Single(r => r.Id == id).Uri.ToString());
    }
}
