namespace OblaVo.CaptureHost;

internal static class Program
{
    // The worker modes are checked first: the capture host's own options refuse unknown tokens.
    public static Task<int> Main(string[] args) => args.FirstOrDefault() switch
    {
        "--thumbnail" => Task.FromResult(MediaThumbnailWorker.Run()),
        "--frames" => Task.FromResult(MediaThumbnailWorker.RunFrames()),
        _ => CaptureHostProgram.RunAsync(args)
    };
}
