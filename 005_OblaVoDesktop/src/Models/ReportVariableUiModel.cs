/*
 * Report token paired with a label, and ToString returns the label.
 */
namespace OblaVo.Desktop.Models;

public sealed record ReportVariableUiModel(
    string Token,
    string Label)
{
    public override string ToString()
    {
        return Label;
    }
}
