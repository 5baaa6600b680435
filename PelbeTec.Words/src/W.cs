/*
 * Declares the shared enumerations and the two callback interfaces used by drawing,
 * find-and-replace, saving and table code, grouped into nested namespaces. No logic or state lives
 * here.
 */
namespace PelbeTec.Words {

namespace Drawing {
    /// <summary>
    /// Enum members number from zero in declared order. Unknown is first in ImageType but last in
    /// ShapeType, so only ImageType defaults to Unknown.
    /// </summary>
    public enum ImageType { Unknown, Wmf, Emf, Jpeg, Png, Bmp, Gif }
    public enum ShapeType { TextBox, Image, OleObject, Unknown }
}

namespace Replacing {
    public enum ReplaceAction { Replace, Skip, Stop }
    public interface IReplacingCallback {
        ReplaceAction Replacing(ReplacingArgs args);
    }
}

namespace Saving {
    public enum CssStyleSheetType { Inline, Embedded, External }
    public enum HtmlOfficeMathOutputMode { Image, MathML, Text }
    public interface IImageSavingCallback {
        void ImageSaving(ImageSavingArgs args);
    }
}

namespace Tables {
    public enum CellVerticalAlignment { Top, Center, Bottom }
    public enum CellMerge { None, First, Previous }
    public enum LineStyle { None, Single, Double, Dotted, Dashed }
    public enum WdBorderType {
        wdBorderTop, wdBorderLeft, wdBorderBottom, wdBorderRight
    }
}
}
