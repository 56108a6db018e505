namespace OblaVo.Desktop.Services;

/// <summary>
/// Lê a miniatura de um vídeo em um processo separado (OblaVo.CaptureHost --thumbnail), para que um
/// arquivo danificado não trave nem derrube o aplicativo. Devolve um PNG ou null.
/// </summary>
internal static class IsolatedVideoThumbnailReader
{
    private const string ResponsePrefix = "OBLAVO_THUMBNAIL_V1:";

    public static async Task<byte[]?> ReadAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        var lines = await CaptureHostUiService.RunWorkerAsync("--thumbnail", videoPath, cancellationToken).ConfigureAwait(false);
        var response = lines.FirstOrDefault(line => line.StartsWith(ResponsePrefix, StringComparison.Ordinal));
        return response is null ? null : Convert.FromBase64String(response[ResponsePrefix.Length..]);
    }
}
