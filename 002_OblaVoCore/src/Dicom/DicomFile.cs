/*
 * Holds a decoded DICOM file: the file meta group and the main dataset as two separate
 * collections, plus the transfer syntax and layout flags the reader sets while parsing. The
 * derived UID and key properties read from these datasets, preferring meta-group values where they
 * exist and falling back to the main dataset.
 */
namespace OblaVo.Core.Dicom;

/// <summary>
/// Um arquivo DICOM já decodificado: File Meta Information + dataset principal.
/// </summary>
public sealed class DicomFile
{
    public DicomFile(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public long FileSize { get; init; }

    public DicomDataset Meta { get; } = new();
    public DicomDataset Dataset { get; } = new();

    /// <summary>
    /// Stays implicit VR little endian unless the reader replaces it with a UID from the meta group
    /// or a guess for raw datasets.
    /// </summary>
    public string TransferSyntaxUID { get; set; } = DicomTransferSyntax.ImplicitVrLittleEndian;

    public bool HasPreamble { get; set; }

    /// <summary>Arquivo sem cabeçalho DICM (raro, mas aceito).</summary>
    public bool IsRawDataset { get; set; }

    public bool IsBigEndian { get; set; }
    public bool IsEncapsulated => DicomTransferSyntax.IsEncapsulated(TransferSyntaxUID);
    public string TransferSyntaxName => DicomTransferSyntax.Describe(TransferSyntaxUID);

    /// <summary>
    /// The meta group's (0002,0002) value wins when present; the next line applies the same rule to
    /// (0002,0003).
    /// </summary>
    public string MediaStorageSOPClassUID => Meta.GetString(new DicomTag(0x0002, 0x0002)) ?? Dataset.SOPClassUID;
    public string MediaStorageSOPInstanceUID => Meta.GetString(new DicomTag(0x0002, 0x0003)) ?? Dataset.SOPInstanceUID;

    /// <summary>Chave da série para agrupar instâncias do mesmo estudo/gravação.</summary>
    public string SeriesKey =>
        string.IsNullOrWhiteSpace(Dataset.SeriesInstanceUID)
            ? (Path.GetDirectoryName(FilePath) ?? FilePath).ToUpperInvariant()
            : Dataset.SeriesInstanceUID.Trim();

    /// <summary>
    /// Falls back to SeriesKey. A file with no study UID therefore groups by its series UID, or,
    /// failing that, by its uppercased folder path.
    /// </summary>
    public string StudyKey
    {
        get
        {
            string uidDoEstudo = Dataset.StudyInstanceUID;
            return string.IsNullOrWhiteSpace(uidDoEstudo) ? SeriesKey : uidDoEstudo.Trim();
        }
    }

    public override string ToString() => FileName + " [" + Dataset.Modality + "]";
}
