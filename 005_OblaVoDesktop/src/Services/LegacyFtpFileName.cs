/*
 * Builds the remote file name for an uploaded photo or video and rejects any input it cannot name.
 * The ids are checked first, then the extension against the media kind. A stored name that already
 * has the minute-timestamp, name, procedure and sequence shape is validated and kept as its stem.
 * Any other name has its capture time read from a photo or video name pattern, or taken from the
 * caller's fallback, and the stem is rebuilt from that time, the sanitized patient name, the
 * procedure id and the sequence. "_0_" and the cloud id are then appended, and the result is
 * limited to 255 characters.
 */
using System;

using System.Globalization;

using System.IO;

using System.Linq;

using System.Text.RegularExpressions;



namespace OblaVo.Desktop.Services;



internal static class LegacyFtpFileName

{

    /// <summary>
    /// The name part between timestamp and procedure may be empty, and it is never compared with
    /// the patient name.
    /// </summary>
    private static readonly Regex Original = new("^(?<time>[0-9]{8}-[0-9]{4})_[A-Za-z0-9]*_(?<procedure>[0-9]+)_(?<sequence>[0-9]+)$", RegexOptions.CultureInvariant);

    private static readonly Regex Photo = new("^foto-(?<time>[0-9]{8}-[0-9]{6}-[0-9]{3})-[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The trailing 32-hex group is optional, and the timestamp here is treated as UTC when parsed
    /// below.
    /// </summary>
    private static readonly Regex Video = new("^video-(?<procedure>[0-9]+)_(?<time>[0-9]{8}_[0-9]{6}_[0-9]{3})_[0-9]{4,}(?:_[0-9a-fA-F]{32})?$", RegexOptions.CultureInvariant);



    public static string Build(string storedName, string patientName, long procedureId, Core.Models.UploadMediaKind kind, long sequence, long cloudId, TimeZoneInfo? localTimeZone = null, DateTime? capturedLocalFallback = null)

    {

        if (procedureId <= 0 || cloudId <= 0)

        {

            throw Failure("cloud_procedure_missing");

        }



        if (string.IsNullOrWhiteSpace(storedName))

        {

            throw Failure("cloud_media_missing");

        }



        var name = Path.GetFileName(storedName);

        var extension = Path.GetExtension(name);

        var format = kind switch

        {

            Core.Models.UploadMediaKind.Photo => ".jpg",

            Core.Models.UploadMediaKind.Video => ".mp4",

            _ => throw Failure("cloud_media_type_unsupported")

        };



        if (!string.Equals(extension, format, StringComparison.OrdinalIgnoreCase))

        {

            throw Failure("cloud_media_format_unsupported");

        }



        // The extension is known to be exactly ".jpg" or ".mp4" in any casing, so four characters
        // are cut from the end.
        var stem = name[..^extension.Length];

        var original = Original.Match(stem);

        if (original.Success)

        {

            // Only the procedure must equal procedureId; the embedded sequence need only be
            // positive, and the time must be a real calendar value, not just eight plus four
            // digits.
            if (!MatchesId(original.Groups["procedure"].Value, procedureId)

                || !PositiveNumber(original.Groups["sequence"].Value)

                || !DateTime.TryParseExact(original.Groups["time"].Value, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))

            {

                throw Failure("cloud_media_name_invalid");

            }

        }

        else

        {

            // The sequence argument matters only when the stem is rebuilt, so a positive value is
            // demanded only on this path.
            if (sequence <= 0)

            {

                throw Failure("cloud_media_sequence_missing");

            }



            var photo = Photo.Match(stem);

            var video = Video.Match(stem);

            DateTime captured;

            // Photo timestamps are used as they stand; video timestamps are converted from UTC
            // into localTimeZone, or the machine's local zone when none is given.
            if (kind == Core.Models.UploadMediaKind.Photo

                && photo.Success

                && DateTime.TryParseExact(

                    photo.Groups["time"].Value,

                    "yyyyMMdd-HHmmss-fff",

                    CultureInfo.InvariantCulture,

                    DateTimeStyles.None,

                    out captured))

            {

                // keep the exact capture instant

            }

            else if (kind == Core.Models.UploadMediaKind.Video

                && video.Success

                && MatchesId(video.Groups["procedure"].Value, procedureId)

                && DateTime.TryParseExact(

                    video.Groups["time"].Value,

                    "yyyyMMdd_HHmmss_fff",

                    CultureInfo.InvariantCulture,

                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,

                    out var capturedUtc))

            {

                captured = TimeZoneInfo.ConvertTimeFromUtc(capturedUtc, localTimeZone ?? TimeZoneInfo.Local);

            }

            else

            {

                // Reached when no pattern matches, when the pattern does not suit the kind, when a
                // video's procedure differs, or when the time does not parse.
                captured = capturedLocalFallback ?? throw Failure("cloud_media_name_unsupported");

            }



            stem = string.Format(

                CultureInfo.InvariantCulture,

                "{0}_{1}_{2}_{3}",

                captured.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture),

                SanitizePatientName(patientName),

                procedureId,

                sequence);

        }



        // Stem "S_Cafe1_42_3", cloud id 7 and ".JPG" give "S_Cafe1_42_3_0_7.JPG"; the extension
        // keeps its original casing.
        var result = stem + "_0_" + cloudId.ToString(CultureInfo.InvariantCulture) + extension;

        if (result.Length > 255)

        {

            throw Failure("cloud_media_name_too_long");

        }



        return result;

    }



    /// <summary>
    /// Maps the listed accented Latin letters to plain ASCII and drops every other character that
    /// is not an ASCII letter or digit, spaces included: "Café 1" becomes "Cafe1". A blank or
    /// all-symbol name yields an empty string rather than an error.
    /// </summary>
    internal static string SanitizePatientName(string value)

    {

        if (value == null)

        {

            throw Failure("cloud_patient_name_missing");

        }



        var output = new System.Text.StringBuilder();

        foreach (var raw in value.Trim())

        {

            var item = raw switch

            {

                'à' or 'á' or 'â' or 'ã' or 'ä' => 'a',

                'è' or 'é' or 'ê' or 'ë' => 'e',

                'ì' or 'í' or 'ï' => 'i',

                'ò' or 'ó' or 'ô' or 'õ' or 'ö' => 'o',

                'ù' or 'ú' or 'ü' => 'u',

                'ç' => 'c',

                'À' or 'Á' or 'Â' or 'Ã' or 'Ä' => 'A',

                'È' or 'É' or 'Ê' or 'Ë' => 'E',

                'Ì' or 'Í' or 'Ï' => 'I',

                'Ò' or 'Ó' or 'Ô' or 'Õ' or 'Ö' => 'O',

                'Ù' or 'Ú' or 'Ü' => 'U',

                'Ç' => 'C',

                _ => raw

            };



            if ((item is >= 'A' and <= 'Z') || (item is >= 'a' and <= 'z') || (item is >= '0' and <= '9'))

            {

                output.Append(item);

            }

        }



        return output.ToString();

    }



    /// <summary>
    /// NumberStyles.None rejects signs and whitespace but allows leading zeros, so "042" matches
    /// 42; digits beyond the long range fail the parse.
    /// </summary>
    internal static bool MatchesId(string value, long expected) => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed == expected;

    private static bool PositiveNumber(string value) => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0;



    /// <summary>
    /// Every rejection becomes this exception, carrying its code and false.
    /// </summary>
    private static Core.Uploads.UploadTransportException Failure(string code) => new(code, false);

}
