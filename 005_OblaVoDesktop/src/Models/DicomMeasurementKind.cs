/*
 * Four measurement kinds, with Length as the default zero value.
 */
namespace OblaVo.Desktop.Models;

public enum DicomMeasurementKind
{
    Length,
    Angle,
    Region,
    Annotation
}
