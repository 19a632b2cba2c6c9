// Stand-in for EPPlus 5+ (namespace OfficeOpenXml), which no registry here serves: the members the
// project calls, reading .xlsx through ClosedXML. Like EPPlus, it refuses to read a workbook while
// no LicenseContext is set.
using ClosedXML.Excel;

namespace OfficeOpenXml;

public enum LicenseContext
{
    NonCommercial,
    Commercial
}

/// <summary>
/// An .xlsx package over a stream that the caller owns; the workbook is read on first use.
/// </summary>
public sealed class ExcelPackage(Stream stream) : IDisposable
{
    private ExcelWorkbook? _workbook;

    public static LicenseContext? LicenseContext { get; set; }

    public ExcelWorkbook Workbook => _workbook ??= LicenseContext is null
        ? throw new InvalidOperationException("Set ExcelPackage.LicenseContext before reading a workbook.")
        : new ExcelWorkbook(new XLWorkbook(stream));

    public void Dispose() => _workbook?.Book.Dispose();
}

public sealed class ExcelWorkbook
{
    internal ExcelWorkbook(XLWorkbook book)
    {
        Book = book;
        Worksheets = book.Worksheets.Select(x => new ExcelWorksheet(x)).ToList();
    }

    internal XLWorkbook Book { get; }

    public IReadOnlyList<ExcelWorksheet> Worksheets { get; }
}

public sealed class ExcelWorksheet
{
    internal ExcelWorksheet(IXLWorksheet sheet) => Sheet = sheet;

    internal IXLWorksheet Sheet { get; }
}
