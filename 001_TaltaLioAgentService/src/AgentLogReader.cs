namespace TaltaLio.Agent.Service;

public static class AgentLogReader
{
    /// <summary>
    /// Beside the installer's other ProgramData paths, so the service account can write there.
    /// </summary>
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Miriro",
        "BackupAgent",
        "logs");

    public static IReadOnlyList<string> ReadRecentLogLines(string directory, int limit)
    {
        var newest = Directory.Exists(directory)
            ? new DirectoryInfo(directory).GetFiles("agent-*.log").OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (newest is null)
        {
            return [];
        }

        // Serilog keeps the current file open for writing, so it must be shared to be read.
        using var stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var lines = new Queue<string>();
        while (reader.ReadLine() is { } line)
        {
            lines.Enqueue(line);
            if (lines.Count > limit)
            {
                lines.Dequeue();
            }
        }

        return lines.ToArray();
    }
}
