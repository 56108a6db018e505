using System.Diagnostics;

namespace OblaVo.Tests;

public sealed class VirtualCameraSetupTests
{
    [Theory]
    [InlineData("reinstall", 64)]
    [InlineData("install", 10)]
    public void SetupProgramExitCodes(string action, int expected)
    {
        var root = Directory.CreateTempSubdirectory("oblavo-setup-").FullName;
        var setup = Path.Combine(AppContext.BaseDirectory, "OblaVo.VirtualCamera.Setup.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { setup, action, "--root", root, "--log", Path.Combine(root, "setup.log") })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        Assert.Equal(expected, process.ExitCode);
    }
}
