/*
 * Mutable report row holding a row number and its cell settings.
 */
namespace OblaVo.Desktop.Models;

public sealed class ReportRowSettings
{
    public int RowNumber { get; init; }

    public List<ReportCellSettings> Cells { get; init; }
        = new();
}
