/*
 * The user's settings, kept in settings.json beside the engine's downloads.json. DownloadEngine
 * clamps ParallelFiles and Connections itself, so the values are stored as the user typed them.
 */
using System.Text.Json;

namespace FetchlineWindows;

internal sealed record FetchlineSettings
{
    public string DownloadFolder { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public int ParallelFiles { get; init; } = 3;
    public int Connections { get; init; } = 8;
    public int SplitThresholdMb { get; init; } = 20;

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fetchline", "settings.json");

    public static FetchlineSettings Load()
    {
        // Like the download list, a missing or unreadable file gives the defaults.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<FetchlineSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
        }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
