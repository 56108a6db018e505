/*
 * Runs the virtual camera setup program as a separate `dotnet` process against a temporary root
 * folder, then checks its exit codes and what it writes to standard output. `RunSetup` is the
 * single path for every case: it passes the action, `--root` and a `--log` file inside that root.
 * The verify test gives the setup one component DLL, then adds a shell-script probe and changes
 * its exit code between runs.
 */
using System.Diagnostics;

namespace OblaVo.Tests;

public sealed class VirtualCameraSetupTests
{
    [Theory]
    [InlineData("reinstall", 64)]
    [InlineData("install", 10)]
    public void SetupProgramExitCodes(string action, int expected)
    {
        // Each case gets its own new, empty temporary root, so the expected codes are those for a
        // root with nothing installed.
        Assert.Equal(expected, RunSetup(Directory.CreateTempSubdirectory("oblavo-setup-").FullName, action).ExitCode);
    }

    [Fact]
    public void VerifyRunsTheProbeFoundInTheRoot()
    {
        var root = Directory.CreateTempSubdirectory("oblavo-setup-").FullName;
        File.WriteAllText(Path.Combine(root, "OblaVo.VirtualCamera.x64.dll"), "componente");
        var probe = Path.Combine(root, "OblaVo.VirtualCamera.Probe.x64.exe");
        // Rewrites the probe as a POSIX shell script that exits with the given code and marks it
        // user-executable; File.SetUnixFileMode is not supported on Windows, so this test needs a
        // Unix host.
        void Probe(int exitCode)
        {
            File.WriteAllText(probe, $"#!/bin/sh\nexit {exitCode}\n");
            File.SetUnixFileMode(probe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // With the DLL present but no probe file yet, verify still ends with 12.
        Assert.Equal(12, RunSetup(root, "verify").ExitCode);
        Probe(0);
        var (exitCode, output) = RunSetup(root, "verify");
        Assert.Equal(0, exitCode);
        Assert.Contains("[x64] verificacao concluida com recebimento de video.", output);
        // Only the probe's exit code changes from the successful run, and verify goes back to 12.
        Probe(1);
        Assert.Equal(12, RunSetup(root, "verify").ExitCode);
    }

    private static (int ExitCode, string Output) RunSetup(string root, string action)
    {
        var setup = Path.Combine(AppContext.BaseDirectory, "OblaVo.VirtualCamera.Setup.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { setup, action, "--root", root, "--log", Path.Combine(root, "setup.log") })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        // Standard error is read to its end and discarded; only standard output is returned to the
        // callers.
        process.StandardError.ReadToEnd();
        // The child gets 60 seconds; if it is still running then, the assertion fails.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output);
    }
}
