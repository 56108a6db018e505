using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>Image is null when nothing could be decoded; FileAvailable tells a missing file apart.</summary>
public sealed record MediaPreviewResult(BitmapSource? Image, bool FileAvailable, string Status);

/// <summary>
/// Miniaturas e imagens das mídias do procedimento: imagens decodificadas direto do arquivo,
/// vídeos por um quadro extraído com o ffmpeg.
/// </summary>
public sealed class MediaPresentationService : IMediaPresentationService
{
    private const int ThumbnailWidth = 320;
    private const string MissingFile = "Arquivo não encontrado neste computador.";

    /// <summary>
    /// Returns the full path of the asset's local file; throws ArgumentException when the stored
    /// path is blank or not absolute, so no relative path is resolved against the working folder.
    /// </summary>
    public static string ValidateLocalMediaPath(MediaAssetUiModel asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var path = asset.FilePath?.Trim() ?? string.Empty;
        if (path.Length == 0 || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Caminho local da mídia inválido.", nameof(asset));
        return Path.GetFullPath(path);
    }

    public Task<MediaPreviewResult> LoadThumbnailAsync(MediaAssetUiModel asset, CancellationToken cancellationToken)
        => LoadAsync(asset, ThumbnailWidth, cancellationToken);

    public Task<MediaPreviewResult> LoadImageAsync(MediaAssetUiModel asset, CancellationToken cancellationToken)
        => LoadAsync(asset, 0, cancellationToken);

    private static async Task<MediaPreviewResult> LoadAsync(MediaAssetUiModel asset, int width, CancellationToken cancellationToken)
    {
        var path = ValidateLocalMediaPath(asset);
        if (!File.Exists(path))
            return new MediaPreviewResult(null, false, MissingFile);

        byte[] bytes;
        if (asset.IsVideo)
        {
            using var frame = new MemoryStream();
            List<string> arguments = ["-hide_banner", "-loglevel", "error", "-i", path, "-frames:v", "1"];
            if (width > 0)
                arguments.AddRange(["-vf", $"scale={width}:-2"]);
            arguments.AddRange(["-f", "image2pipe", "-c:v", "png", "-"]);
            await MediaRepairService.RunFfmpegAsync(arguments, cancellationToken, frame).ConfigureAwait(false);
            bytes = frame.ToArray();
            if (bytes.Length == 0)
                return new MediaPreviewResult(null, true, "Miniatura do vídeo indisponível. O arquivo original não foi alterado.");
        }
        else
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }

        return new MediaPreviewResult(Decode(bytes, width), true, asset.IsVideo ? "Vídeo disponível" : "Imagem disponível");
    }

    /// <summary>Kept apart so only this method loads the WPF imaging types.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BitmapSource Decode(byte[] bytes, int width)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        if (width > 0)
            image.DecodePixelWidth = width;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
