using BrasaVan.Sustainability.Contracts.Export;
using OfficeOpenXml;

namespace BrasaVan.Core.Services;

/// <summary>Workbook sweep through the export text guard.</summary>
public static class ExportWorkbookGuard
{
    /// <summary>Clean every formula-free string cell in place. Returns cells changed.</summary>
    public static int Sweep(ExcelPackage package)
    {
        // Counts only cells whose text was actually replaced.
        int n = 0;
        foreach (var ws in package.Workbook.Worksheets)
        {
            // An empty worksheet has no Dimension, and reading its Address would fail.
            if (ws.Dimension == null) continue;
            foreach (var c in ws.Cells[ws.Dimension.Address])
            {
                if (!(c.Value is string s)) continue;
                if (!string.IsNullOrEmpty(c.Formula)) continue;   // never overwrite a formula
                string cleaned = ExportTextGuard.Clean(s);
                // A cell is rewritten and counted only when Clean returns a different string
                // instance; an equal but new instance still counts.
                if (!ReferenceEquals(cleaned, s))
                {
                    c.Value = cleaned;
                    n++;
                }
            }
        }
        return n;
    }
}
