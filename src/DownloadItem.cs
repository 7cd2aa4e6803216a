/*
 * The saved state of one download and its byte-range parts. DownloadEngine writes the list of
 * items to downloads.json with System.Text.Json and reads it back at start, so what a resume needs
 * is a public property, while the run-time members are left out of the file.
 */
using System.Text.Json.Serialization;

namespace FetchlineWindows;

internal enum TransferStatus
{
    // Queued comes first so that a new item, which has the default value, can be started.
    Queued,
    Checking,
    Downloading,
    Paused,
    Completed,
    Failed,
    Cancelled
}

internal sealed class DownloadPart
{
    public int Index { get; set; }
    public long Start { get; set; }
    /// <summary>Inclusive; long.MaxValue means the part reads until the stream ends.</summary>
    public long End { get; set; }
    public string TemporaryPath { get; set; } = "";
    public long Downloaded { get; set; }
}

internal sealed class DownloadItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Source { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DestinationFolder { get; set; } = "";
    public TransferStatus Status { get; set; }
    public long? TotalBytes { get; set; }
    public long ReceivedBytes { get; set; }
    public bool SupportsRanges { get; set; }
    public string? ETag { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public string? ErrorMessage { get; set; }
    public List<DownloadPart> Parts { get; set; } = [];
    public double SpeedBytesPerSecond { get; set; }

    // Nothing below survives a restart: no transfer is running after a start, and the speed is
    // measured anew by each run.
    [JsonIgnore] public bool PauseRequested { get; set; }
    [JsonIgnore] public bool CancelRequested { get; set; }
    [JsonIgnore] public CancellationTokenSource? Cancellation { get; set; }
    [JsonIgnore] public object SpeedGate { get; } = new();
    [JsonIgnore] public long SpeedSampleTime { get; set; }
    [JsonIgnore] public long SpeedSampleBytes { get; set; }
}
