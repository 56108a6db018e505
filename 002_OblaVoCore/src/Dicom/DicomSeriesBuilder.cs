/*
 * Turns a set of paths into DICOM studies that hold series of sorted slices. Load expands the
 * paths into candidate files, reads the ones that look like DICOM, drops repeated instances and
 * passes the rest to Build. It also reports the skipped files and the candidate count. Build
 * groups files by study key and series key, copies header fields from the first suitable file of
 * each group, expands every file into one slice per frame, and then sorts each series' slices.
 * Studies come back ordered by study date, then key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace OblaVo.Core.Dicom;

public static class DicomSeriesBuilder
{
    /// <summary>
    /// Blank entries are skipped. A path that is neither an existing directory nor an existing file
    /// is dropped and not counted. IO or access errors for one path are swallowed, so the other
    /// paths still load.
    /// </summary>
    public static DicomLoadResult Load(
        IEnumerable<string> caminhos,
        bool recursivo = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(caminhos);

        var arquivos = new List<string>();
        foreach (var caminho in caminhos)
        {
            if (string.IsNullOrWhiteSpace(caminho)) continue;
            try
            {
                if (Directory.Exists(caminho))
                {
                    // AttributesToSkip = 0 includes hidden and system files, which the default
                    // options leave out. IgnoreInaccessible skips unreadable subfolders instead of
                    // failing the whole scan.
                    var busca = new EnumerationOptions
                    {
                        RecurseSubdirectories = recursivo,
                        IgnoreInaccessible = true,
                        AttributesToSkip = 0,
                        MatchType = MatchType.Win32
                    };
                    arquivos.AddRange(Directory.EnumerateFiles(caminho, "*", busca));
                }
                else if (File.Exists(caminho))
                {
                    arquivos.Add(caminho);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Pasta inacessivel: segue com as demais.
            }
        }

        var lidos = new List<DicomFile>();
        var ignorados = new List<string>();
        // Case-insensitive set of the instance UIDs accepted so far. A file with a blank UID is
        // never treated as a duplicate.
        var uidsVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arquivo in arquivos)
        {
            // Cancellation is checked once per candidate file, before it is opened. It is not
            // checked during the directory scan above.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (!DicomFileReader.LooksLikeDicom(arquivo))
                {
                    ignorados.Add(arquivo);
                    continue;
                }
                var dicom = DicomFileReader.Read(arquivo);
                var sopInstance = dicom.MediaStorageSOPInstanceUID;
                // HashSet.Add returns false for a UID already seen. The first path in enumeration
                // order wins, and later copies are dropped without appearing in either list.
                if (!string.IsNullOrWhiteSpace(sopInstance) && !uidsVistos.Add(sopInstance))
                {
                    continue; // mesma instancia em dois caminhos: mantem a primeira.
                }
                lidos.Add(dicom);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Only these exception types mark a file as ignored; any other exception
                // propagates out of Load.
                ignorados.Add(arquivo);
            }
        }

        // The third value counts every candidate path, including ignored and duplicate files.
        return new DicomLoadResult(Build(lidos), ignorados, arquivos.Count);
    }

    /// <summary>
    /// Series are keyed by series key alone across all studies, so a series stays attached to the
    /// study of the file that created it.
    /// </summary>
    public static IReadOnlyList<DicomStudy> Build(IEnumerable<DicomFile> arquivos)
    {
        ArgumentNullException.ThrowIfNull(arquivos);

        var estudos = new Dictionary<string, DicomStudy>(StringComparer.OrdinalIgnoreCase);
        var series = new Dictionary<string, DicomSeries>(StringComparer.OrdinalIgnoreCase);

        foreach (var arquivo in arquivos)
        {
            var estudo = Obter(estudos, arquivo.StudyKey);
            var serie = Obter(series, arquivo.SeriesKey, estudo);
            // The study header comes from the first file that carries a StudyInstanceUID. While
            // the stored UID is still blank (for example, a whitespace-only UID trimmed to empty),
            // a later file overwrites all of these fields.
            if (string.IsNullOrWhiteSpace(estudo.StudyInstanceUID) && arquivo.Dataset.StudyInstanceUID != null)
            {
                estudo.StudyInstanceUID = arquivo.Dataset.StudyInstanceUID.Trim();
                estudo.PatientName = arquivo.Dataset.PatientName ?? string.Empty;
                estudo.PatientID = arquivo.Dataset.PatientID ?? string.Empty;
                estudo.PatientBirthDate = arquivo.Dataset.PatientBirthDate ?? string.Empty;
                estudo.PatientSex = arquivo.Dataset.PatientSex ?? string.Empty;
                estudo.StudyDate = arquivo.Dataset.StudyDate ?? string.Empty;
                estudo.StudyTime = arquivo.Dataset.StudyTime ?? string.Empty;
                estudo.StudyDescription = arquivo.Dataset.StudyDescription ?? string.Empty;
                estudo.AccessionNumber = arquivo.Dataset.AccessionNumber ?? string.Empty;
                estudo.Institution = arquivo.Dataset.InstitutionName ?? string.Empty;
                estudo.ReferringPhysician = arquivo.Dataset.ReferringPhysicianName ?? string.Empty;
            }
            // The series header comes from the first file of the series. If that file has no
            // SeriesInstanceUID, the field stays empty and the next file fills the header again.
            if (string.IsNullOrWhiteSpace(serie.SeriesInstanceUID))
            {
                var infoSerie = DicomImageInfo.FromDataset(
                    arquivo.Dataset,
                    arquivo.IsEncapsulated,
                    arquivo.IsBigEndian);
                serie.SeriesInstanceUID = arquivo.Dataset.SeriesInstanceUID ?? string.Empty;
                serie.Modality = arquivo.Dataset.Modality ?? string.Empty;
                serie.Description = arquivo.Dataset.SeriesDescription ?? string.Empty;
                serie.ProtocolName = arquivo.Dataset.ProtocolName ?? string.Empty;
                serie.BodyPart = arquivo.Dataset.BodyPartExamined ?? string.Empty;
                serie.SeriesNumber = arquivo.Dataset.SeriesNumber ?? string.Empty;
                serie.SopClassUID = arquivo.MediaStorageSOPClassUID ?? string.Empty;
                // Info is kept only when pixel data is reported, so a series without images has
                // null Info.
                serie.Info = infoSerie.HasPixelData ? infoSerie : null;
            }

            var info = DicomImageInfo.FromDataset(arquivo.Dataset, arquivo.IsEncapsulated, arquivo.IsBigEndian);
            // A NumberOfFrames of 0 or less still yields one slice per file. The position is
            // computed once per file, so all frames of one file share it.
            var frames = Math.Max(1, info.NumberOfFrames);
            var posicao = ComputePosition(arquivo);
            for (var frame = 0; frame < frames; frame++)
            {
                // Labels are 1-based: frame index 1 of 5 becomes "2/5". A single-frame slice uses
                // its file name.
                serie.Slices.Add(new DicomSlice
                {
                    File = arquivo,
                    FrameIndex = frame,
                    FrameCount = frames,
                    Position = posicao,
                    HasPosition = !double.IsNaN(posicao),
                    InstanceNumber = ParseInt(arquivo.Dataset.InstanceNumber),
                    Label = frames > 1
                        ? (frame + 1).ToString(CultureInfo.InvariantCulture) + "/" + frames.ToString(CultureInfo.InvariantCulture)
                        : Path.GetFileName(arquivo.FilePath)
                });
            }
            serie.TotalFrames += frames;
        }

        foreach (var serie in series.Values)
        {
            // Sorting waits until all files are added, because the slices of one series can arrive
            // in any order.
            serie.Slices.Sort(CompararCortes);
        }

        // StudyDate is compared as an ordinal string, so YYYYMMDD dates sort chronologically and
        // empty dates come first. The key breaks ties.
        return estudos.Values
            .OrderBy(estudo => estudo.StudyDate, StringComparer.Ordinal)
            .ThenBy(estudo => estudo.Key, StringComparer.Ordinal)
            .ToList();
    }

    private static DicomStudy Obter(Dictionary<string, DicomStudy> estudos, string chave)
    {
        if (!estudos.TryGetValue(chave, out var estudo))
        {
            estudo = new DicomStudy(chave);
            estudos[chave] = estudo;
        }
        return estudo;
    }

    /// <summary>
    /// A new series is appended to its study's Series list only when it is created, so each series
    /// appears there once.
    /// </summary>
    private static DicomSeries Obter(Dictionary<string, DicomSeries> series, string chave, DicomStudy estudo)
    {
        if (!series.TryGetValue(chave, out var serie))
        {
            serie = new DicomSeries(chave) { StudyKey = estudo.Key };
            series[chave] = serie;
            estudo.Series.Add(serie);
        }
        return serie;
    }

    /// <summary>
    /// Example: positions 10.0 and 10.0000005 differ by less than 1e-6, so the comparison falls
    /// through to instance number. If those also match, file name and then frame index settle the
    /// order.
    /// </summary>
    private static int CompararCortes(DicomSlice esquerda, DicomSlice direita)
    {
        if (esquerda.HasPosition && direita.HasPosition && Math.Abs(esquerda.Position - direita.Position) > 1e-6)
        {
            return esquerda.Position.CompareTo(direita.Position);
        }
        if (esquerda.InstanceNumber != direita.InstanceNumber)
        {
            return esquerda.InstanceNumber.CompareTo(direita.InstanceNumber);
        }
        var porArquivo = string.CompareOrdinal(esquerda.File.FileName, direita.File.FileName);
        return porArquivo != 0 ? porArquivo : esquerda.FrameIndex.CompareTo(direita.FrameIndex);
    }

    // Posicao do corte ao longo da normal da imagem (0020,0037) aplicada a
    // (0020,0032); na falta desses campos usa o Slice Location (0020,1041)
    // e, por ultimo, o numero da instancia.
    private static double ComputePosition(DicomFile arquivo)
    {
        var origem = arquivo.Dataset.GetDoubles(new DicomTag(0x0020, 0x0032));
        var orientacao = arquivo.Dataset.GetDoubles(new DicomTag(0x0020, 0x0037));
        if (origem.Count >= 3 && orientacao.Count >= 6)
        {
            // The cross product of the row cosines (first three values) and the column cosines
            // (last three) gives the slice normal. Its dot product with the origin is the distance
            // along that normal. For orientation 1,0,0,0,1,0 the normal is (0,0,1), so origin
            // (-120,-130,45.5) yields 45.5.
            var normalX = orientacao[1] * orientacao[5] - orientacao[2] * orientacao[4];
            var normalY = orientacao[2] * orientacao[3] - orientacao[0] * orientacao[5];
            var normalZ = orientacao[0] * orientacao[4] - orientacao[1] * orientacao[3];
            return origem[0] * normalX + origem[1] * normalY + origem[2] * normalZ;
        }
        var localizacao = arquivo.Dataset.GetDouble(new DicomTag(0x0020, 0x1041));
        if (localizacao != null) return localizacao.Value;
        var instancia = arquivo.Dataset.GetInt32(new DicomTag(0x0020, 0x0013));
        // The instance-number fallback still sets HasPosition to true. NaN is returned only when
        // all three fields are absent.
        return instancia != null ? instancia.Value : double.NaN;
    }

    /// <summary>
    /// Null, blank or non-integer text becomes 0, so slices without a parsable instance number tie
    /// and are ordered by file name.
    /// </summary>
    private static int ParseInt(string? valor)
    {
        return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }
}
