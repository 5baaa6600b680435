/*
 * Defines top-level enumerations for load and save formats, header and footer slots, node kinds,
 * and paragraph, section and tab formatting. It declares no behaviour or state.
 */
namespace PelbeTec.Words {
public enum LoadFormat { Auto, Doc, Docx, Rtf, Html, Text }
/// <summary>
/// Unknown is listed first, so a default SaveFormat is Unknown. The trailing comma after Png is
/// legal C# and adds no member.
/// </summary>
public enum SaveFormat {
    Unknown, Doc, Docx, Rtf, Html, PlainText, Pdf, Jpeg, Png,
}
public enum HeaderFooterType {
    HeaderPrimary, HeaderFirst, HeaderEven,
    FooterPrimary, FooterFirst, FooterEven,
}
public enum ImportFormatMode { UseDestinationStyles, KeepSourceFormatting, KeepDifferentStyles, Raw }
/// <summary>
/// Any is listed first, so it has the value zero and is the default NodeType.
/// </summary>
public enum NodeType {
    Any, Document, Section, Body, Paragraph, Run, Table, Row, Cell, Shape,
    OfficeMath, FieldStart, FieldEnd, FieldSeparator, BookmarkStart, BookmarkEnd,
    SpecialChar, GroupShape, Unknown, StructuredDocumentTag, Drawing, FormField,
}
public enum NumberStyle {
    Arabic, UppercaseRoman, LowercaseRoman, UpperLetter, LowerLetter, Bullet, None,
}
public enum Orientation { Portrait, Landscape }
public enum ParagraphAlignment { Left, Center, Right, Justify, Distributed }
public enum LineSpacingRule { AtLeast, Exactly, Multiple }
public enum Underline { None, Single }
public enum SectionStart { Continuous, NewColumn, NewPage, EvenPage, OddPage }
public enum TabAlignment { Left, Center, Right, Decimal, Bar, List }
public enum TabLeader { None, Dots, Dashes, Line, Heavy, MiddleDot }
}
