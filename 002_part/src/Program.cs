/*
 * Installs an agent as a Windows service plus a UI, taking both from a zip resource embedded in
 * this executable. Startup parses the options, stops early for help or non-Windows hosts, and
 * relaunches itself through the UAC prompt when not elevated. Install then runs a fixed sequence:
 * ensure the Visual C++ runtime, stop the UI processes and any existing service, unpack the zip to
 * a temporary folder, copy its service and ui folders into the install directory, write
 * appsettings.json, register and start the service with sc.exe, and add a Start menu shortcut.
 * Temporary files are removed in a finally block whether or not a step fails, and most exit paths
 * go through Exit, which may pause for a key.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

return RunInstaller(args);

static int RunInstaller(string[] args)
{
    var options = InstallerOptions.Parse(args);
    if (options.ShowHelp)
    {
        PrintHelp();
        return Exit(0, options);
    }

    if (!OperatingSystem.IsWindows())
    {
        Console.Error.WriteLine("This installer only supports Windows.");
        return Exit(1, options);
    }

    // When not elevated, the same arguments are handed to a new elevated copy and this process
    // returns 0 at once, without the pause from Exit, so the console can close while the elevated
    // copy runs.
    if (!IsAdministrator())
    {
        try
        {
            Console.WriteLine("Administrator permission is required. Opening UAC prompt...");
            RestartAsAdministrator(args);
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Could not open the Administrator prompt: {exception.Message}");
            return Exit(1, options);
        }
    }

    try
    {
        Install(options);
        Console.WriteLine("Miriro Backup Agent installed and started.");
        Console.WriteLine($"Server API: {options.ServerBaseUrl}");
        return Exit(0, options);
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine(exception.Message);
        return Exit(1, options);
    }
}

static bool IsAdministrator()
{
    using var identity = WindowsIdentity.GetCurrent();
    var principal = new WindowsPrincipal(identity);
    return principal.IsInRole(WindowsBuiltInRole.Administrator);
}

static void PrintHelp()
{
    Console.WriteLine(
        """
        SolteZo

        Usage:
          SolteZo.exe [options]

        Options:
          --company-name <name>       Company name shown in the console.
          --server-url <url>          Management API URL.
          --duplicati-url <url>       Local Duplicati URL.
          --install-dir <path>        Install directory.
          --quiet                     Do not pause before closing.
          --help                      Show help.
        """);
}

// The order matters: running UI processes and the old service are stopped before CopyDirectory
// overwrites files they may still hold open. The service is only created after appsettings.json is
// written, so its first start reads the new settings.
static void Install(InstallerOptions options)
{
    var installDir = options.InstallDir;
    var serviceDir = Path.Combine(installDir, "service");
    var uiDir = Path.Combine(installDir, "ui");
    // Each temp name carries a new GUID in N format, which is 32 hex digits with no dashes, so
    // repeated or parallel runs never share a zip or extraction folder.
    var zipPath = Path.Combine(Path.GetTempPath(), $"miriro-agent-{Guid.NewGuid():N}.zip");
    var extractDir = Path.Combine(Path.GetTempPath(), $"miriro-agent-{Guid.NewGuid():N}");

    Directory.CreateDirectory(installDir);
    Directory.CreateDirectory(extractDir);

    try
    {
        EnsureVisualCppRuntime();
        StopRunningProcesses();
        StopAndDeleteService();
        ExtractEmbeddedPackage(zipPath);
        // The third argument lets extraction overwrite existing files, although extractDir is
        // freshly named and empty here.
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir, true);
        CopyDirectory(Path.Combine(extractDir, "service"), serviceDir);
        CopyDirectory(Path.Combine(extractDir, "ui"), uiDir);
        WriteProductionAppSettings(serviceDir, options);
        CreateService(serviceDir);
        CreateDesktopShortcut(uiDir);
    }
    finally
    {
        TryDelete(zipPath);
        TryDeleteDirectory(extractDir);
    }
}

// The resource name must match exactly, or the method throws before any file is created.
static void ExtractEmbeddedPackage(string outputPath)
{
    var assembly = Assembly.GetExecutingAssembly();
    using var source = assembly.GetManifestResourceStream("agent-package.zip")
        ?? throw new InvalidOperationException("Embedded agent package was not found.");
    using var target = File.Create(outputPath);
    source.CopyTo(target);
}

// Values already in the service's appsettings.json win over command-line options, so on a
// reinstall --server-url or --company-name is ignored once that key exists. The file is read after
// CopyDirectory has run, so an appsettings.json shipped in the package replaces the previous one
// before it is read.
static void WriteProductionAppSettings(string serviceDir, InstallerOptions options)
{
    var appSettingsPath = Path.Combine(serviceDir, "appsettings.json");
    const string duplicatiInstallDir = @"C:\Program Files\Duplicati 2";
    var existingSettings = ReadExistingAppSettings(appSettingsPath);
    var companyName = ReadSetting(existingSettings, "Agent", "CompanyName") ?? options.CompanyName;
    var secretStorePath = ReadSetting(existingSettings, "Agent", "SecretStorePath")
        ?? @"C:\ProgramData\Miriro\BackupAgent\secrets.dpapi.json";
    var localCachePath = ReadSetting(existingSettings, "Agent", "LocalCachePath")
        ?? @"C:\ProgramData\Miriro\BackupAgent\agent-cache.sqlite";
    var serverBaseUrl = ReadSetting(existingSettings, "Server", "BaseUrl") ?? options.ServerBaseUrl;
    var duplicatiHostUrl = ReadSetting(existingSettings, "Duplicati", "HostUrl") ?? options.DuplicatiHostUrl;
    var duplicatiServerDataFolder = ReadSetting(existingSettings, "Duplicati", "ServerDataFolder")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Duplicati");

    var settings = new
    {
        Agent = new
        {
            CompanyName = companyName,
            LocalApiUrl = "http://127.0.0.1:5390",
            SecretStorePath = secretStorePath,
            LocalCachePath = localCachePath
        },
        Server = new
        {
            BaseUrl = serverBaseUrl
        },
        Monitoring = new
        {
            EnableWindowsEventLog = true,
            EnableSmartDiskMonitoring = true,
            SnapshotIntervalSeconds = 360
        },
        Duplicati = new
        {
            EnableLocalLogIngestion = true,
            LogMaxEntriesPerPoll = 25,
            LogMaxAgeDays = 90,
            HostUrl = duplicatiHostUrl,
            InstallPath = duplicatiInstallDir,
            ServerUtilPath = Path.Combine(duplicatiInstallDir, "Duplicati.CommandLine.ServerUtil.exe"),
            ServerDataFolder = duplicatiServerDataFolder
        }
    };

    var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    });
    File.WriteAllText(appSettingsPath, json);
}

// Returns null for a missing file or malformed JSON, so every ReadSetting call falls back to its
// default. Other read errors, such as access denied, still propagate.
static JsonDocument? ReadExistingAppSettings(string appSettingsPath)
{
    if (!File.Exists(appSettingsPath))
    {
        return null;
    }

    try
    {
        return JsonDocument.Parse(File.ReadAllText(appSettingsPath));
    }
    catch (JsonException)
    {
        return null;
    }
}

// Only a value one level deep, at section then key, is found; a missing section, a section that is
// not an object, or a missing key all give null.
static string? ReadSetting(JsonDocument? document, string section, string key)
{
    if (document is null)
    {
        return null;
    }

    if (document.RootElement.TryGetProperty(section, out var sectionValue) &&
        sectionValue.ValueKind == JsonValueKind.Object &&
        sectionValue.TryGetProperty(key, out var value))
    {
        // Non-string values come back as their JSON text, so a number 360 is returned as "360".
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    return null;
}

static void CreateService(string serviceDir)
{
    const string serviceName = "MiriroBackupAgent";
    var exePath = Path.Combine(serviceDir, "TaltaLio.Agent.Service.exe");
    if (!File.Exists(exePath))
    {
        throw new FileNotFoundException("Agent service executable was not found.", exePath);
    }

    // sc.exe expects a space after each "name=". The escaped quotes put the path in quotes inside
    // the binPath value, so a path under Program Files keeps its spaces and binPath becomes
    // "C:\Program Files\...\TaltaLio.Agent.Service.exe" with its own quotes.
    Run("sc.exe", $"create {serviceName} binPath= \"\\\"{exePath}\\\"\" DisplayName= \"Miriro Backup Agent\" start= auto");
    Run("sc.exe", $"description {serviceName} \"Monitors Windows health and controls Duplicati for Miriro Backup Console.\"");
    // After a failure the service is restarted after 60000 ms, up to three times, and the failure
    // count resets after 60 seconds without failure.
    Run("sc.exe", $"failure {serviceName} reset= 60 actions= restart/60000/restart/60000/restart/60000");
    // This check runs after the service is registered, so if it throws the service stays installed
    // but stopped.
    if (IsPortListening(5390))
    {
        throw new InvalidOperationException("Cannot start the agent because local port 5390 is already in use. Close any existing Miriro Backup Agent/dev agent process, then run this installer again.");
    }

    Run("sc.exe", $"start {serviceName}");
}

static void StopAndDeleteService()
{
    const string serviceName = "MiriroBackupAgent";
    if (!ServiceExists(serviceName))
    {
        return;
    }

    // Stop and delete ignore exit codes, because the service may already be stopped or marked for
    // deletion.
    Run("sc.exe", $"stop {serviceName}", ignoreExitCode: true);
    WaitForServiceStopped(serviceName, TimeSpan.FromSeconds(20));
    Run("sc.exe", $"delete {serviceName}", ignoreExitCode: true);
    // The pause gives the service manager time to finish removing the old entry before
    // CreateService registers the same name again.
    Thread.Sleep(TimeSpan.FromSeconds(2));

    // Any service process still alive after the stop is killed along with its child processes, and
    // errors for a process are swallowed so one failure does not end the loop.
    foreach (var process in Process.GetProcessesByName("TaltaLio.Agent.Service"))
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5_000);
            }
        }
        catch
        {
        }
    }
}

static void EnsureVisualCppRuntime()
{
    var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
    // The runtime counts as present when this DLL exists in the system folder; otherwise the
    // redistributable is downloaded and run.
    if (File.Exists(Path.Combine(systemDir, "vcruntime140_1.dll")))
    {
        return;
    }

    var installerPath = Path.Combine(Path.GetTempPath(), $"vc-redist-x64-{Guid.NewGuid():N}.exe");

    try
    {
        Console.WriteLine("Microsoft Visual C++ runtime is missing. Installing prerequisite...");
        using var httpClient = new HttpClient();
        var bytes = httpClient.GetByteArrayAsync("https://aka.ms/vs/17/release/vc_redist.x64.exe").GetAwaiter().GetResult();
        File.WriteAllBytes(installerPath, bytes);

        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/install /quiet /norestart",
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        })!;

        process.WaitForExit();
        // Exit codes 0, 1638 and 3010 are all accepted as success; any other code throws with the
        // installer's captured output.
        if (process.ExitCode is not (0 or 1638 or 3010))
        {
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            throw new InvalidOperationException($"Microsoft Visual C++ runtime installation failed with exit code {process.ExitCode}.{Environment.NewLine}{stdout}{stderr}");
        }

        Console.WriteLine("Microsoft Visual C++ runtime prerequisite is ready.");
    }
    finally
    {
        TryDelete(installerPath);
    }
}

static void StopRunningProcesses()
{
    string[] processNames =
    [
        "miriro_backup_agent",
        "MiriroBackupAgent"
    ];

    foreach (var processName in processNames)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                if (process.HasExited)
                {
                    continue;
                }

                Console.WriteLine($"Closing Miriro Backup Agent UI process {process.Id}...");
                // A graceful close is tried first. If there is no main window to close or the
                // process is still running after 5 seconds, it is killed along with its children.
                if (!process.CloseMainWindow() || !process.WaitForExit(5_000))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5_000);
                }
            }
            catch
            {
            }
        }
    }
}

// Polls sc query every 500 ms until either output marker appears; with the 20 second timeout that
// is about 40 polls. It returns quietly at the deadline, so a service that never stops still goes
// on to the delete step.
static void WaitForServiceStopped(string serviceName, TimeSpan timeout)
{
    var deadline = DateTime.UtcNow.Add(timeout);
    while (DateTime.UtcNow < deadline)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "sc.exe",
            Arguments = $"query {serviceName}",
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        })!;

        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("FAILED 1060", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Thread.Sleep(500);
    }
}

static bool ServiceExists(string serviceName)
{
    using var process = Process.Start(new ProcessStartInfo
    {
        FileName = "sc.exe",
        Arguments = $"query {serviceName}",
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false
    })!;

    process.WaitForExit();
    // Any non-zero exit from sc query, including for an unknown service, is treated as the service
    // not existing.
    return process.ExitCode == 0;
}

// The shortcut goes into the all-users Programs folder of the Start menu, not onto a desktop, and
// is silently skipped when the UI executable is missing from the package.
static void CreateDesktopShortcut(string uiDir)
{
    var uiExe = Path.Combine(uiDir, "miriro_backup_agent.exe");
    if (!File.Exists(uiExe))
    {
        return;
    }

    var shortcutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        "Miriro Backup Agent.lnk");

    // WScript.Shell is created through COM by its ProgID and used through dynamic, so member names
    // such as CreateShortcut and TargetPath are only checked at run time.
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
    dynamic shortcut = shell.CreateShortcut(shortcutPath);
    shortcut.TargetPath = uiExe;
    shortcut.WorkingDirectory = uiDir;
    shortcut.Description = "Open Miriro Backup Agent";
    shortcut.Save();
}

// Copies every file below sourceDir, keeping its relative layout and overwriting files of the same
// name. Files already in the destination with no match in the source are left in place, and a
// missing source folder throws.
static void CopyDirectory(string sourceDir, string destinationDir)
{
    if (!Directory.Exists(sourceDir))
    {
        throw new DirectoryNotFoundException(sourceDir);
    }

    Directory.CreateDirectory(destinationDir);
    foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
    {
        var relativePath = Path.GetRelativePath(sourceDir, file);
        var targetPath = Path.Combine(destinationDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        File.Copy(file, targetPath, overwrite: true);
    }
}

// Waits for the process and, unless ignoreExitCode is set, turns any non-zero exit code into an
// exception that holds the command line and its output.
static void Run(string fileName, string arguments, bool ignoreExitCode = false)
{
    using var process = Process.Start(new ProcessStartInfo
    {
        FileName = fileName,
        Arguments = arguments,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false
    })!;

    process.WaitForExit();
    if (!ignoreExitCode && process.ExitCode != 0)
    {
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        throw new InvalidOperationException($"{fileName} {arguments} failed with exit code {process.ExitCode}.{Environment.NewLine}{stdout}{stderr}");
    }
}

static bool IsPortListening(int port)
{
    using var process = Process.Start(new ProcessStartInfo
    {
        FileName = "netstat.exe",
        Arguments = "-ano",
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false
    })!;

    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return output
        .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
        .Any(line => line.Contains($":{port} ", StringComparison.OrdinalIgnoreCase) &&
            line.Contains("LISTENING", StringComparison.OrdinalIgnoreCase));
}

static void RestartAsAdministrator(string[] args)
{
    // Environment.ProcessPath points at the running executable; the assembly location is used only
    // when it is null.
    var executable = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
    var escapedArgs = string.Join(" ", args.Select(EscapeArgument));

    // UseShellExecute must be true for the runas verb to show the elevation prompt.
    Process.Start(new ProcessStartInfo
    {
        FileName = executable,
        Arguments = escapedArgs,
        UseShellExecute = true,
        Verb = "runas"
    });
}

// Arguments without spaces or quotes pass through unchanged. Others are wrapped in quotes with
// inner quotes backslash-escaped and the backslashes before a quote or the end doubled, so
// "--company-name" followed by "A B" arrives as one value and a closing "\" stays a backslash.
static string EscapeArgument(string value)
{
    if (!value.Contains(' ') && !value.Contains('"'))
    {
        return value;
    }

    // Example: the value C:\My dir\ has a space, the trailing backslash before the end is doubled,
    // and the result is "C:\My dir\\"; a value a b"c becomes "a b\"c".
    var escaped = Regex.Replace(
        value,
        @"(\\*)(""|$)",
        match => match.Groups[1].Value + match.Groups[1].Value + (match.Groups[2].Length > 0 ? "\\\"" : ""));
    return "\"" + escaped + "\"";
}

// Cleanup is best effort: any error is swallowed so a locked temp file never hides the install
// result.
static void TryDelete(string path)
{
    try
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
    catch
    {
    }
}

static void TryDeleteDirectory(string path)
{
    try
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }
    catch
    {
    }
}

static int Exit(int code, InstallerOptions options)
{
    // The pause is skipped with --quiet or when there is no interactive session, where ReadKey
    // could not get a key.
    if (!options.Quiet && Environment.UserInteractive)
    {
        Console.WriteLine();
        Console.WriteLine("Press any key to close this installer...");
        Console.ReadKey(intercept: true);
    }

    return code;
}

internal sealed record InstallerOptions(
    string InstallDir,
    string CompanyName,
    string ServerBaseUrl,
    string DuplicatiHostUrl,
    bool Quiet,
    bool ShowHelp)
{
    public static InstallerOptions Parse(string[] args)
    {
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Miriro",
            "BackupAgent");
        var companyName = "Local endpoint";
        var serverBaseUrl = "https://backup.example";
        var duplicatiHostUrl = "http://127.0.0.1:8200/";
        var quiet = false;
        var showHelp = false;

        // Unknown arguments are ignored and a later repeat of an option replaces the earlier
        // value. A value option given as the last argument fails its when clause and is skipped,
        // so ["--server-url"] keeps the default URL.
        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--company-name" when index + 1 < args.Length:
                    companyName = args[++index];
                    break;
                case "--server-url" when index + 1 < args.Length:
                    serverBaseUrl = args[++index];
                    break;
                case "--duplicati-url" when index + 1 < args.Length:
                    duplicatiHostUrl = args[++index];
                    break;
                case "--install-dir" when index + 1 < args.Length:
                    installDir = args[++index];
                    break;
                case "--quiet":
                    quiet = true;
                    break;
                case "--help" or "-h" or "/?":
                    showHelp = true;
                    break;
            }
        }

        return new InstallerOptions(installDir, companyName, serverBaseUrl, duplicatiHostUrl, quiet, showHelp);
    }
}
