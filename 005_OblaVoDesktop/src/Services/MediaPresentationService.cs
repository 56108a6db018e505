using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Image is null when nothing could be decoded; FileAvailable tells a missing file apart. Built with
/// initializers, so a result without an image never loads the WPF imaging types.
/// </summary>
public sealed record MediaPreviewResult
{
    public BitmapSource? Image { get; init; }
    public bool FileAvailable { get; init; }
    public string Status { get; init; } = string.Empty;
}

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

    private static Task<MediaPreviewResult> LoadAsync(MediaAssetUiModel asset, int width, CancellationToken cancellationToken)
    {
        var path = ValidateLocalMediaPath(asset);
        return File.Exists(path)
            ? DecodeFileAsync(asset, path, width, cancellationToken)
            : Task.FromResult(new MediaPreviewResult { FileAvailable = false, Status = MissingFile });
    }

    private static async Task<MediaPreviewResult> DecodeFileAsync(MediaAssetUiModel asset, string path, int width, CancellationToken cancellationToken)
    {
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
                return new MediaPreviewResult { FileAvailable = true, Status = "Miniatura do vídeo indisponível. O arquivo original não foi alterado." };
        }
        else
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }

        return new MediaPreviewResult { Image = Decode(bytes, width), FileAvailable = true, Status = asset.IsVideo ? "Vídeo disponível" : "Imagem disponível" };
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
