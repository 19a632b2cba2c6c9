// Stand-in for the Core.ExcelProcessing library, which no registry serves: import results and
// reading typed rows of a worksheet whose first row holds the column headers.
using System.Reflection;
using Core.ExcelProcessing;
using OfficeOpenXml;

namespace Core.ExcelProcessing
{
    /// <summary>
    /// Outcome of an import; Errors are keyed by the sheet's row number, then by field.
    /// </summary>
    public class ExcelImportResult
    {
        public Dictionary<uint, Dictionary<string, string[]>> Errors { get; } = new();

        public uint TotalCount { get; set; }

        public uint AffectedCount { get; set; }
    }

    /// <summary>
    /// The header text of the column that fills the property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ColumnNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    /// <summary>
    /// The cell text is trimmed before it is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DefaultTrimmingAttribute : Attribute
    {
    }
}

namespace Core.ExcelProcessing.Reading
{
    public static class WorksheetReadingExtensions
    {
        /// <summary>
        /// Yields each non-empty row below the header row with its sheet row number; data rows
        /// start at 2.
        /// </summary>
        public static IEnumerable<(uint RowIndex, T Row)> EnumerateRows<T>(this ExcelWorksheet worksheet) where T : new()
        {
            var sheet = worksheet.Sheet;
            var headers = new Dictionary<string, int>();
            foreach (var cell in sheet.Row(1).CellsUsed())
            {
                headers.TryAdd(cell.GetString(), cell.Address.ColumnNumber);
            }

            var columns = typeof(T).GetProperties()
                .Select(x => (Property: x, Header: x.GetCustomAttribute<ColumnNameAttribute>()?.Name,
                    Trim: x.IsDefined(typeof(DefaultTrimmingAttribute))))
                .Where(x => x.Header != null && headers.ContainsKey(x.Header))
                .ToList();

            var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
            for (var rowNumber = 2; rowNumber <= lastRow; rowNumber++)
            {
                if (sheet.Row(rowNumber).IsEmpty())
                {
                    continue;
                }

                var row = new T();
                foreach (var (property, header, trim) in columns)
                {
                    var text = sheet.Cell(rowNumber, headers[header!]).GetString();
                    property.SetValue(row, trim ? text.Trim() : text);
                }

                yield return ((uint)rowNumber, row);
            }
        }
    }
}
