using System.Data;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PelbeTec.Core.DocumentEngine.Legacy;

/// <summary>
/// Writes the engine's answer and mixing tables as .xlsx workbooks.
/// </summary>
public static class ExcelHelper
{
    /// <summary>
    /// Writes one sheet (named after the table) to a new .xlsx at <paramref name="path"/>,
    /// replacing any file there: the column captions as the first row, then one row per data row.
    /// Numbers, and texts written the way a number prints (e.g. "12" but not "012"), become number
    /// cells; everything else is text.
    /// </summary>
    public static void SaveExcel(string path, DataTable table)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = doc.AddWorkbookPart();
        var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        sheetPart.Worksheet = new Worksheet(sheetData);

        var header = new Row { RowIndex = 1 };
        for (int c = 0; c < table.Columns.Count; c++)
            header.Append(TextCell(CellRef(c, 1), table.Columns[c].Caption));
        sheetData.Append(header);

        uint rowIndex = 2;
        foreach (DataRow dataRow in table.Rows)
        {
            var row = new Row { RowIndex = rowIndex };
            for (int c = 0; c < table.Columns.Count; c++)
            {
                object value = dataRow[c];
                if (value is DBNull) continue;
                string cellRef = CellRef(c, rowIndex);
                row.Append(IsNumber(value, out string number)
                    ? new Cell { CellReference = cellRef, DataType = CellValues.Number, CellValue = new CellValue(number) }
                    : TextCell(cellRef, Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));
            }
            sheetData.Append(row);
            rowIndex++;
        }

        workbookPart.Workbook = new Workbook(new Sheets(new Sheet
        {
            Id = workbookPart.GetIdOfPart(sheetPart),
            SheetId = 1,
            Name = string.IsNullOrEmpty(table.TableName) ? "Sheet1" : table.TableName,
        }));
        workbookPart.Workbook.Save();
    }

    private static Cell TextCell(string cellRef, string text) => new()
    {
        CellReference = cellRef,
        DataType = CellValues.InlineString,
        InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }),
    };

    private static bool IsNumber(object value, out string number)
    {
        number = "";
        switch (value)
        {
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                number = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                return true;
            case string s when decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)
                               && d.ToString(CultureInfo.InvariantCulture) == s:
                number = s;
                return true;
            default:
                return false;
        }
    }

    // Column index 0 → "A", 26 → "AA".
    private static string CellRef(int column, uint row)
    {
        string letters = "";
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
            letters = (char)('A' + (n - 1) % 26) + letters;
        return letters + row.ToString(CultureInfo.InvariantCulture);
    }
}
