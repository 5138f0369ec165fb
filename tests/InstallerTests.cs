/*
 * Runs the SolteZo installer as a child dotnet process to check its help output and its refusal to
 * install off Windows. It also calls InstallerOptions.Parse directly to pin down how repeated,
 * unknown and incomplete arguments are handled.
 */
using System.Diagnostics;

namespace TaltaLio.Tests;

public sealed class InstallerTests
{
    [Fact]
    public async Task HelpPrintsUsageAndInstallRefusesOffWindows()
    {
        var (helpCode, helpOutput) = await RunInstallerAsync("--help", "--quiet");
        Assert.Equal(0, helpCode);
        Assert.Contains("--server-url <url>", helpOutput);

        // The test expects to run on a non-Windows host, where an install attempt exits with code
        // 1.
        var (installCode, installOutput) = await RunInstallerAsync("--quiet");
        Assert.Equal(1, installCode);
        Assert.Contains("This installer only supports Windows.", installOutput);
    }

    [Fact]
    public void ParseFollowsItsRules()
    {
        // A repeated option keeps its last value, the unknown flag is skipped, and a trailing
        // "--server-url" without a value leaves the default server URL in place.
        var options = InstallerOptions.Parse(["--company-name", "First", "--unknown", "--company-name", "Last", "--quiet", "--server-url"]);
        Assert.Equal("Last", options.CompanyName);
        Assert.Equal("https://backup.example", options.ServerBaseUrl);
        Assert.True(options.Quiet);
        Assert.False(options.ShowHelp);

        Assert.True(InstallerOptions.Parse(["-h"]).ShowHelp);
        // "-h" and "/?" are both accepted as help switches.
        Assert.True(InstallerOptions.Parse(["/?"]).ShowHelp);
    }

    private static async Task<(int ExitCode, string Output)> RunInstallerAsync(params string[] arguments)
    {
        // Standard error is captured with standard output, so messages written to either stream
        // can be matched.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolteZo.dll"));
        arguments.ToList().ForEach(startInfo.ArgumentList.Add);
        using var process = Process.Start(startInfo)!;
        // Both streams are read to the end before WaitForExitAsync, so the exit code belongs to a
        // process that has finished writing.
        var output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }
}
