/*
 * Two report export targets; Word is zero and so the default.
 */
namespace OblaVo.Desktop.Models;

public enum ReportExportFormat
{
    Word,
    Pdf
}
