namespace OblaVo.Core.Media;

/// <summary>
/// Allow/deny lists and content-validation rules for complementary files attached to a procedure
/// (reports, exams, imaging, import logs). The intent is "common medical and administrative documents"
/// rather than any arbitrary binary: executables, scripts and installers are always blocked,
/// and header bytes must match the declared extension.
/// </summary>
public static class ComplementaryFilePolicy
{
    /// <summary>Extensions accepted when importing complementary files (lowercase, with a leading dot).</summary>
    public static readonly IReadOnlyList<string> AllowedExtensions =
    [
        ".mp4",
        ".webm",
        ".mov",
        ".mkv",
        ".avi",
        ".m4v",
        ".mpg",
        ".mpeg",
        ".wmv",
        ".flv",
        ".jpg",
        ".jpeg",
        ".png",
        ".gif",
        ".bmp",
        ".webp",
        ".tif",
        ".tiff",
        ".heic",
        ".pdf",
        ".doc",
        ".docx",
        ".xls",
        ".xlsx",
        ".ppt",
        ".pptx",
        ".odt",
        ".ods",
        ".odp",
        ".txt",
        ".rtf",
        ".csv",
        ".xml",
        ".json",
        ".dcm",
        ".dicom",
        ".ima",
        ".zip",
        ".rar",
        ".7z",
    ];

    /// <summary>Executables, scripts, installers and other formats that are always refused.</summary>
    public static readonly IReadOnlyList<string> BlockedExtensions =
    [
        ".exe",
        ".msi",
        ".msp",
        ".bat",
        ".cmd",
        ".com",
        ".scr",
        ".pif",
        ".cpl",
        ".dll",
        ".sys",
        ".drv",
        ".ocx",
        ".vbs",
        ".vbe",
        ".js",
        ".jse",
        ".wsf",
        ".wsh",
        ".ps1",
        ".psm1",
        ".psd1",
        ".hta",
        ".reg",
        ".lnk",
        ".url",
        ".jar",
        ".apk",
        ".sh",
        ".bash",
        ".py",
        ".pyc",
        ".php",
        ".asp",
        ".aspx",
        ".jsp",
        ".cgi",
        ".pl",
        ".iso",
        ".img",
        ".vhd",
        ".vhdx",
        ".torrent",
        ".cab",
        ".inf",
        ".gadget",
    ];

    /// <summary>Human-readable summary of what is accepted.</summary>
    public const string AllowedDescription =
        "Videos (MP4, MOV, MKV, AVI, WMV...), imagens (JPG, PNG, GIF, BMP, WEBP, TIFF), PDF, Word/Excel/PowerPoint, OpenDocument, TXT/RTF/CSV, DICOM (DCM/DICOM/IMA) e pacotes ZIP/RAR/7Z.";

    /// <summary>Human-readable summary of the blocked families.</summary>
    public const string BlockedDescription =
        "Programas e scripts (EXE, MSI, BAT, CMD, VBS, PS1, DLL e afins) sao bloqueados.";

    /// <summary>Returns <c>true</c> when the extension points to an executable, script or installer.</summary>
    public static bool IsBlockedExtension(string extension)
    {
        return Contains(BlockedExtensions, extension);
    }

    /// <summary>Returns <c>true</c> when the extension is on the complementary-file allow list.</summary>
    public static bool IsAllowedExtension(string extension)
    {
        return Contains(AllowedExtensions, extension);
    }

    /// <summary>Best-effort content type for clients that need to preview or download the file.</summary>
    public static string ResolveContentType(string extension)
    {
        // Unknown or empty extensions fall back to application/octet-stream.
        return Normalize(extension) switch
        {
            ".mp4" or ".m4v" => "video/mp4",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            ".mkv" => "video/x-matroska",
            ".avi" => "video/x-msvideo",
            ".mpg" or ".mpeg" => "video/mpeg",
            ".wmv" => "video/x-ms-wmv",
            ".flv" => "video/x-flv",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".tif" or ".tiff" => "image/tiff",
            ".heic" => "image/heic",
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".odt" => "application/vnd.oasis.opendocument.text",
            ".ods" => "application/vnd.oasis.opendocument.spreadsheet",
            ".odp" => "application/vnd.oasis.opendocument.presentation",
            ".txt" => "text/plain",
            ".rtf" => "application/rtf",
            ".csv" => "text/csv",
            ".xml" => "application/xml",
            ".json" => "application/json",
            ".zip" => "application/zip",
            ".rar" => "application/vnd.rar",
            ".7z" => "application/x-7z-compressed",
            ".ima" or ".dcm" or ".dicom" => "application/dicom",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Validates that the first bytes of a file are compatible with its declared extension. This guards
    /// the most common spoofing attempts, e.g. an executable renamed to .pdf. Returns <c>null</c> when
    /// accepted, or a human-readable reason when rejected or when the file cannot be read.
    /// </summary>
    public static string? ValidateFileContent(string filePath, string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        byte[] header;
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // At most 64 bytes are read; signature checks only use the leading bytes.
            header = new byte[64];
            var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            if (read < header.Length)
            {
                // The header is shrunk to the bytes actually read so short files are not padded
                // with zeros that could match a signature.
                Array.Resize(ref header, read);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Nao foi possivel ler o arquivo: {ex.Message}";
        }

        return ValidateHeader(header, extension);
    }

    /// <summary>
    /// Checks whether the leading bytes (magic bytes) are compatible with the declared extension. Returns
    /// <c>null</c> when accepted, or a human-readable reason when rejected.
    /// </summary>
    public static string? ValidateHeader(ReadOnlySpan<byte> header, string extension)
    {
        // Four bytes is the shortest read that the executable check and most signatures need;
        // shorter files are always refused.
        if (header.Length < 4)
        {
            return "Arquivo vazio ou invalido.";
        }

        // Never store native code, whatever else the bytes claim to be.
        if ((header[0] == 0x4D && header[1] == 0x5A) // MZ => Windows PE / DLL / EXE
            || (header[0] == 0x7F && header[1] == 0x45 && header[2] == 0x4C && header[3] == 0x46)) // ELF
        {
            return "Programa executavel detectado. Este tipo de arquivo e bloqueado no OblaVo.";
        }

        // Normalizing here lets callers pass extensions with or without the dot or in any case.
        var normalized = Normalize(extension);
        // Extensions with no signature check below are accepted on content; the lists decide
        // whether they are allowed at all.
        var match = normalized switch
        {
            ".pdf" => StartsWith(header, [0x25, 0x50, 0x44, 0x46]),
            ".jpg" or ".jpeg" => header[0] == 0xFF && header[1] == 0xD8,
            ".png" => StartsWith(header, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
            ".gif" => StartsWith(header, [0x47, 0x49, 0x46, 0x38]),
            ".bmp" => header[0] == 0x42 && header[1] == 0x4D,
            ".tif" or ".tiff" => StartsWith(header, [0x49, 0x49, 0x2A, 0x00])
                                  || StartsWith(header, [0x4D, 0x4D, 0x00, 0x2A]),
            ".webp" => IsRiffContainer(header, "WEBP"),
            ".avi" => IsRiffContainer(header, "AVI "),
            ".heic" => IsIsoBox(header),
            ".mp4" or ".m4v" or ".mov" => IsIsoBox(header),
            ".mkv" or ".webm" => StartsWith(header, [0x1A, 0x45, 0xDF, 0xA3]),
            ".mpg" or ".mpeg" => header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01,
            ".wmv" => StartsWith(header, [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11]),
            ".flv" => StartsWith(header, [0x46, 0x4C, 0x56]),
            ".ppt" or ".doc" or ".xls" => StartsWith(header, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]),
            ".odt" or ".ods" or ".odp" or ".zip" or ".docx" or ".xlsx" or ".pptx" => IsZipContainer(header),
            ".rar" => StartsWith(header, [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07]),
            ".7z" => StartsWith(header, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]),
            ".rtf" => StartsWith(header, [0x7B, 0x5C, 0x72, 0x74, 0x66]),
            ".dcm" or ".ima" or ".dicom" => true,
            _ => true, // Free-text formats (txt/csv/xml/json) already passed the executable-bytes check above.
        };

        return match switch
        {
            false => $"O conteudo do arquivo nao corresponde ao formato {normalized.TrimStart('.')}.",
            true => null,
        };
    }

    private static bool Contains(IReadOnlyList<string> values, string extension)
    {
        var normalized = Normalize(extension);
        // An empty or whitespace extension never matches either list.
        return normalized.Length > 0 && values.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    private static string Normalize(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        var normalized = extension.Trim().ToLowerInvariant();
        // Accepts "pdf" and ".pdf" alike, e.g. " PDF " becomes ".pdf".
        return normalized.StartsWith('.') ? normalized : "." + normalized;
    }

    private static bool StartsWith(ReadOnlySpan<byte> header, ReadOnlySpan<byte> expected)
    {
        if (header.Length < expected.Length)
        {
            return false;
        }

        for (var index = 0; index < expected.Length; index++)
        {
            if (header[index] != expected[index])
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsRiffContainer(ReadOnlySpan<byte> header, string kind)
    {
        // Twelve bytes are needed because the form type sits at offset 8, e.g. "WEBP" occupies
        // bytes 8 to 11.
        if (header.Length < 12 || !StartsWith(header, [0x52, 0x49, 0x46, 0x46]))
        {
            return false;
        }

        var expected = System.Text.Encoding.ASCII.GetBytes(kind);
        for (var index = 0; index < expected.Length; index++)
        {
            if (header[8 + index] != expected[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the box type is checked; the size field in bytes 0 to 3 is not validated.
    /// </summary>
    private static bool IsIsoBox(ReadOnlySpan<byte> header)
    {
        if (header.Length < 8)
        {
            return false;
        }

        // bytes 0-3 are the box size; bytes 4-7 are the box type ("ftyp", "moov", ...).
        var type = System.Text.Encoding.ASCII.GetString(header.Slice(4, 4));
        return type == "ftyp" || type == "moov";
    }

    private static bool IsZipContainer(ReadOnlySpan<byte> header)
    {
        // Any of the three local, end-of-directory or spanned signatures counts, so an empty
        // archive is also accepted.
        return StartsWith(header, [0x50, 0x4B, 0x03, 0x04])
               || StartsWith(header, [0x50, 0x4B, 0x05, 0x06])
               || StartsWith(header, [0x50, 0x4B, 0x07, 0x08]);
    }
}
