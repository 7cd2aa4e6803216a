/*
 * Keeps a saved list of download items and moves each one through probing, splitting into
 * byte-range parts, downloading the parts in parallel into temporary files, and joining them in
 * the destination folder. Add checks a link and calls Start, which clears the item's flags,
 * creates a new cancellation source and launches RunAsync. RunAsync waits on a semaphore that
 * limits how many files run at once, probes only when the item has no parts yet, downloads every
 * part at the same time, and then calls AssembleAsync. Pause and Cancel both cancel the token, and
 * the PauseRequested/CancelRequested flags decide in RunAsync's handler whether part files are
 * kept or deleted. State is read from a JSON file at construction and written by SaveState and
 * Dispose.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FetchlineWindows;

internal sealed class DownloadEngine : IDisposable
{
    /// <summary>
    /// All items share one client. The infinite timeout means only cancellation ends a long
    /// transfer, and with decompression off the byte counts match the requested ranges and the
    /// bytes on disk.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.None,
        AllowAutoRedirect = true
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// Keyed by item Id. It is written by LoadDownloads, Add and Remove and read by Items and
    /// SaveState.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DownloadItem> _items = new();
    private SemaphoreSlim _parallelGate;

    public FetchlineSettings Settings { get; private set; }
    /// <summary>
    /// Returns a new snapshot array on each call. Downloading items come first because true sorts
    /// before false in descending order, then items are ordered by file name.
    /// </summary>
    public IReadOnlyCollection<DownloadItem> Items => _items.Values
        .OrderByDescending(x => x.Status == TransferStatus.Downloading)
        .ThenBy(x => x.FileName)
        .ToArray();

    public DownloadEngine(FetchlineSettings settings)
    {
        Settings = settings;
        // Caps how many files download at once, clamped to 1..8. For example, ParallelFiles 0
        // gives 1 and 20 gives 8.
        _parallelGate = new SemaphoreSlim(Math.Clamp(settings.ParallelFiles, 1, 8));
        LoadDownloads();
    }

    private static string TaskFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fetchline", "downloads.json");

    private void LoadDownloads()
    {
        try
        {
            // A missing file means nothing was saved. A corrupt file or a read error is swallowed
            // by the empty catch, which leaves the list empty or partly filled.
            if (!File.Exists(TaskFilePath))
                return;
            var saved = JsonSerializer.Deserialize<List<DownloadItem>>(File.ReadAllText(TaskFilePath)) ?? [];
            foreach (var item in saved)
            {
                // No transfer survives a restart, so anything that was in flight comes back as
                // Paused and must be started again.
                if (item.Status is TransferStatus.Queued or TransferStatus.Checking or TransferStatus.Downloading)
                    item.Status = TransferStatus.Paused;
                item.SpeedBytesPerSecond = 0;
                // Progress comes from each part file's real length on disk, not the saved count,
                // so resume offsets match what was actually written.
                foreach (var part in item.Parts)
                    part.Downloaded = File.Exists(part.TemporaryPath) ? new FileInfo(part.TemporaryPath).Length : 0;

                // A completed item reports its known total size.
                // Interrupted items resume from their part files, so their received
                // byte count must always come from those part files.
                if (item.Status != TransferStatus.Completed)
                    item.ReceivedBytes = item.Parts.Sum(x => x.Downloaded);
                else if (item.TotalBytes is { } totalBytes)
                    item.ReceivedBytes = totalBytes;

                // If the file holds duplicate ids, the last one wins.
                _items[item.Id] = item;
            }
        }
        catch
        {
        }
    }

    public void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TaskFilePath)!);
            // Running items are saved too, so their part lists and ETag/LastModified values are
            // what LoadDownloads later resumes from.
            var serialized = JsonSerializer.Serialize(_items.Values.ToArray(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(TaskFilePath, serialized);
        }
        catch
        {
        }
    }

    public void UpdateSettings(FetchlineSettings settings)
    {
        Settings = settings;
        // Runs already inside RunAsync keep the semaphore they captured and release that one. Only
        // runs started later see the new limit.
        _parallelGate = new SemaphoreSlim(Math.Clamp(settings.ParallelFiles, 1, 8));
    }

    public DownloadItem? Add(string source)
    {
        source = source.Trim();
        if (source.Length == 0)
            return null;
        // Magnet and ed2k links are not downloaded here. They are opened with the shell's
        // associated handler and return null, the same as empty input.
        if (source.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) || source.StartsWith("ed2k://", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(source) { UseShellExecute = true });
            return null;
        }
        // Only absolute http/https URLs pass. Anything else throws ArgumentException with a
        // message meant for the user.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("请输入有效的 HTTP/HTTPS 文件直链，或磁力 / ed2k 链接。", nameof(source));

        Directory.CreateDirectory(Settings.DownloadFolder);
        // The folder is recorded when the item is added, so changing the download folder setting
        // later does not move existing items.
        var item = new DownloadItem
        {
            Source = uri.AbsoluteUri,
            FileName = GuessFileName(uri),
            DestinationFolder = Settings.DownloadFolder
        };
        _items[item.Id] = item;
        Start(item);
        return item;
    }

    public void Start(DownloadItem item)
    {
        // Only idle items can start, so calling Start on a running or finished item does nothing
        // and one item never gets two RunAsync loops. A Queued item that already has a cancellation
        // source is waiting in RunAsync for a free slot, so it counts as running.
        if (item.Status is not (TransferStatus.Queued or TransferStatus.Paused or TransferStatus.Failed)
            || item is { Status: TransferStatus.Queued, Cancellation: not null }) return;
        item.PauseRequested = false;
        item.Status = TransferStatus.Queued;
        item.CancelRequested = false;
        item.ErrorMessage = null;
        item.Cancellation?.Dispose();
        item.Cancellation = new CancellationTokenSource();
        _ = RunAsync(item, item.Cancellation.Token);
    }

    public void Pause(DownloadItem item)
    {
        // Pause only sends a signal. RunAsync's cancellation handler sets Paused and keeps the
        // part files because CancelRequested is still false.
        if (item.Status is not (TransferStatus.Checking or TransferStatus.Downloading or TransferStatus.Queued))
            return;
        item.PauseRequested = true;
        item.Cancellation?.Cancel();
    }

    public void Cancel(DownloadItem item)
    {
        if (item.Status is TransferStatus.Completed or TransferStatus.Cancelled)
            return;

        item.CancelRequested = true;
        item.PauseRequested = false;
        // A paused or failed item has nothing running, so cleanup happens right here. For a
        // running item, its task does the cleanup when it sees the cancellation.
        if (item.Status is TransferStatus.Paused or TransferStatus.Failed)
        {
            RemoveTemporaryFiles(item);
            item.ReceivedBytes = 0;
            item.Status = TransferStatus.Cancelled;
            return;
        }

        item.Cancellation?.Cancel();
    }

    public void Remove(DownloadItem item)
    {
        // Running items cannot be removed. Completed items keep their output file, while any other
        // item has its part files deleted. A Queued item's run is still waiting for a slot, so it
        // is cancelled and never downloads after the item has left the list.
        if (item.Status is TransferStatus.Checking or TransferStatus.Downloading)
            return;

        _items.TryRemove(item.Id, out _);
        if (item.Status == TransferStatus.Queued)
            Cancel(item);
        if (item.Status != TransferStatus.Completed)
            RemoveTemporaryFiles(item);
    }

    public string DestinationFor(DownloadItem item) => Path.Combine(item.DestinationFolder, item.FileName);

    private async Task RunAsync(DownloadItem item, CancellationToken token)
    {
        // The semaphore is captured so the finally block releases the same one it entered, even if
        // UpdateSettings replaces _parallelGate in the meantime.
        var gate = _parallelGate;
        var entered = false;
        try
        {
            await gate.WaitAsync(token);
            // entered is set only after the wait succeeds, so a cancellation while queued does not
            // release a slot that was never taken.
            entered = true;
            token.ThrowIfCancellationRequested();

            // Items resumed from saved state already have parts, so probing and splitting happen
            // only once. Their stored ETag/LastModified from that first probe then guard every
            // resumed range.
            if (item.Parts.Count == 0)
            {
                item.Status = TransferStatus.Checking;
                var probe = await ProbeAsync(item.Source, token);
                item.TotalBytes = probe.Length;
                item.SupportsRanges = probe.SupportsRanges;
                item.ETag = probe.ETag;
                item.LastModified = probe.LastModified;
                if (!string.IsNullOrWhiteSpace(probe.FileName))
                    item.FileName = SafeFileName(probe.FileName);
                // The file is split only when the probe showed range support, the size is known,
                // and the size is at least the threshold. For example, with a 20 MB threshold and
                // Connections 32, a 100 MB ranged file gets 16 parts, while a 5 MB file gets 1.
                var count = probe.SupportsRanges && probe.Length is > 0 && probe.Length >= Settings.SplitThresholdMb * 1024L * 1024L
                    ? Math.Clamp(Settings.Connections, 1, 16)
                    : 1;
                MakeParts(item, count);
            }

            item.Status = TransferStatus.Downloading;
            // Resets the speed sample's starting point so the first reading counts only bytes from
            // this run, not bytes already on disk.
            lock (item.SpeedGate)
            {
                item.SpeedSampleTime = Environment.TickCount64;
                item.SpeedSampleBytes = item.ReceivedBytes;
                item.SpeedBytesPerSecond = 0;
            }
            // WhenAll waits for every part. A failure in one part surfaces only after the others
            // end, and all part files stay on disk for a retry.
            await Task.WhenAll(item.Parts.Select(part => DownloadPartAsync(item, part, token)));
            // If the parts finished but the token was cancelled, the run is still treated as a
            // pause or cancel instead of being assembled.
            token.ThrowIfCancellationRequested();
            item.Status = TransferStatus.Checking;
            await AssembleAsync(item, token);
            item.Status = TransferStatus.Completed;
            item.SpeedBytesPerSecond = 0;
        }
        catch (OperationCanceledException)
        {
            item.SpeedBytesPerSecond = 0;
            // Cancel sets this flag before cancelling, so the same exception means either cancel
            // (delete parts and reset the count) or pause (keep everything).
            if (item.CancelRequested)
            {
                RemoveTemporaryFiles(item);
                item.Status = TransferStatus.Cancelled;
                item.ReceivedBytes = 0;
            }
            else
            {
                item.Status = TransferStatus.Paused;
            }
        }
        catch (Exception error)
        {
            // Part files are kept on failure, so Start can resume from them.
            item.ErrorMessage = error.Message;
            item.Status = TransferStatus.Failed;
            item.SpeedBytesPerSecond = 0;
        }
        finally
        {
            if (entered)
                gate.Release();
        }
    }

    private async Task<ProbeResult> ProbeAsync(string source, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        // 0-0 is intentionally minimal. It detects range support and type without
        // downloading the file.
        request.Headers.Range = new RangeHeaderValue(0, 0);
        // Asks for identity encoding so reported lengths are raw file bytes.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"服务器返回 HTTP {(int)response.StatusCode}。请检查链接。", null, response.StatusCode);
        // Ranges count as supported only if the server answered 206 with exactly bytes 0-0. A 200
        // means the Range header was ignored.
        var supports = response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange is { From: 0, To: 0 };
        // The Content-Range total wins; for example, "bytes 0-0/5000" gives 5000. On a 200 the
        // code falls back to Content-Length, and the result is null if neither header is present.
        var length = response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength;
        // Prefers Content-Disposition's filename* and then filename. Otherwise it uses the
        // percent-decoded last segment of the final URL after redirects, as GuessFileName does.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName
            ?? Uri.UnescapeDataString(Path.GetFileName(response.RequestMessage?.RequestUri?.AbsolutePath) ?? "");
        return new ProbeResult(length, supports, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified, fileName);
    }

    private static void MakeParts(DownloadItem item, int connections)
    {
        // An unknown size or a single connection gives one open-ended part whose End of
        // long.MaxValue means "read until the stream ends".
        var total = item.TotalBytes ?? -1;
        if (connections <= 1 || total <= 0)
        {
            item.Parts.Add(new DownloadPart
            {
                Index = 0,
                Start = 0,
                End = total > 0 ? total - 1 : long.MaxValue,
                TemporaryPath = Path.Combine(Path.GetTempPath(), "Fetchline", item.Id.ToString("N"), "part-0")
            });
        }
        else
        {
            // There are never more parts than bytes. Each part is ceil(total/connections) bytes,
            // and the last part is trimmed. For example, total 5 with 4 connections gives size 2
            // and ranges 0-1, 2-3, 4-4; at i=3 the start is 6, past the end, so the loop stops.
            connections = (int)Math.Min(connections, Math.Max(1, total));
            var size = (long)Math.Ceiling(total / (double)connections);
            for (var i = 0; i < connections; i++)
            {
                var start = i * size;
                var end = Math.Min(total - 1, start + size - 1);
                if (start > end)
                    break;
                item.Parts.Add(new DownloadPart
                {
                    Index = i,
                    Start = start,
                    End = end,
                    TemporaryPath = Path.Combine(Path.GetTempPath(), "Fetchline", item.Id.ToString("N"), $"part-{i}")
                });
            }
        }
        foreach (var p in item.Parts)
        {
            // Every part lives in a folder named by the item Id under the system temp folder. Any
            // leftover file already at that path is counted as downloaded.
            Directory.CreateDirectory(Path.GetDirectoryName(p.TemporaryPath)!);
            p.Downloaded = File.Exists(p.TemporaryPath) ? new FileInfo(p.TemporaryPath).Length : 0;
        }
        item.ReceivedBytes = item.Parts.Sum(x => x.Downloaded);
    }

    private async Task DownloadPartAsync(DownloadItem item, DownloadPart part, CancellationToken token)
    {
        // A part could already be complete if the app exited after writing it.
        if (part.End != long.MaxValue && part.Downloaded >= part.End - part.Start + 1)
            return;

        if (!item.SupportsRanges && part.Downloaded > 0)
        {
            // Without range support the part cannot resume, so start it again from 0
            File.Delete(part.TemporaryPath);
            part.Downloaded = 0;
            RecalculateReceived(item);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, item.Source);
        // Multi-part downloads always need a range. A single part needs one only when resuming, so
        // a fresh single download is a plain GET that also works on servers without range support.
        var useRange = item.Parts.Count > 1 || part.Downloaded > 0;

        if (useRange)
        {
            // Resumes at Start plus Downloaded, and an open-ended part sends no end. For example,
            // part 0-999 with 400 bytes written requests 400-999.
            request.Headers.Range = new RangeHeaderValue(part.Start + part.Downloaded, part.End == long.MaxValue ? null : part.End);
            // If-Range makes the server send the whole file with a 200 if the file changed since
            // the probe. The PartialContent check below turns that into an error instead of
            // appending the wrong bytes.
            if (item.ETag is not null && EntityTagHeaderValue.TryParse(item.ETag, out var etag))
                request.Headers.IfRange = new RangeConditionHeaderValue(etag);
            else if (item.LastModified is not null)
                request.Headers.IfRange = new RangeConditionHeaderValue(item.LastModified.Value);
        }

        request.Headers.AcceptEncoding.ParseAdd("identity");

        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"服务器返回 HTTP {(int)response.StatusCode}。", null, response.StatusCode);
        if (useRange && response.StatusCode != HttpStatusCode.PartialContent)
            throw new InvalidDataException("服务器没有返回请求的文件分段。已保留已下载部分，请重试或改用单连接。 ");

        await using var input = await response.Content.ReadAsStreamAsync(token);
        // Append to existing file if resuming
        var mode = part.Downloaded > 0 ? FileMode.Append : FileMode.Create;
        await using var output = new FileStream(part.TemporaryPath, mode, FileAccess.Write, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[128 * 1024];
        while (true)
        {
            var read = await input.ReadAsync(buffer, token);
            // The loop ends at end of stream. A body that is too short is detected after the loop.
            if (read == 0)
                break;
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            part.Downloaded += read;
            RecalculateReceived(item);
            // Speed is measured across all of the item's parts over windows of at least 500 ms,
            // under SpeedGate because parts run concurrently. For example, 3,000,000 bytes in 750
            // ms gives 4,000,000 bytes per second.
            var now = Environment.TickCount64;
            lock (item.SpeedGate)
            {
                var elapsed = now - item.SpeedSampleTime;
                if (elapsed >= 500)
                {
                    var received = Math.Max(0, item.ReceivedBytes - item.SpeedSampleBytes);
                    item.SpeedBytesPerSecond = received * 1000.0 / Math.Max(1, elapsed);
                    item.SpeedSampleTime = now;
                    item.SpeedSampleBytes = item.ReceivedBytes;
                }
            }
        }

        // An open-ended part has no expected length, so any normal end of stream counts as
        // complete.
        if (part.End != long.MaxValue && part.Downloaded < (part.End - part.Start + 1))
            throw new EndOfStreamException("连接中断。已保留已下载部分，可以继续重试。");
    }

    /// <summary>
    /// ReceivedBytes is recomputed from the part counts instead of being incremented, so it always
    /// equals their sum at that moment.
    /// </summary>
    private static void RecalculateReceived(DownloadItem item) => item.ReceivedBytes = item.Parts.Sum(x => x.Downloaded);

    private static async Task AssembleAsync(DownloadItem item, CancellationToken token)
    {
        var destination = UniqueDestination(item.DestinationFolder, item.FileName);
        // Parts are joined into a temporary file in the destination folder, so an unfinished join
        // never appears under the final name and the move stays within one folder.
        var tempOutput = Path.Combine(item.DestinationFolder, $".brarilix-{Guid.NewGuid():N}.tmp");

        try
        {
            await using (var output = new FileStream(tempOutput, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                // Sorting by Start writes the bytes in file order whatever the order of the list.
                foreach (var part in item.Parts.OrderBy(x => x.Start))
                {
                    token.ThrowIfCancellationRequested();
                    await using var input = new FileStream(part.TemporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    await input.CopyToAsync(output, token);
                }
                await output.FlushAsync(token);
            }

            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // File.Move without overwrite throws if the target appeared after it was
                    // chosen. In that case a new unique name is picked and the move retried; other
                    // IO errors propagate.
                    File.Move(tempOutput, destination);
                    break;
                }
                catch (IOException) when (File.Exists(destination))
                {
                    destination = UniqueDestination(item.DestinationFolder, item.FileName);
                }
            }

            // The final name may carry a " (n)" suffix from UniqueDestination.
            item.FileName = Path.GetFileName(destination);
            item.ReceivedBytes = item.TotalBytes ?? new FileInfo(destination).Length;
            item.SpeedBytesPerSecond = 0;
            // This also clears Parts, so a completed item has no parts left.
            RemoveTemporaryFiles(item);
        }
        finally
        {
            // Runs on failure or cancellation too, so no half-joined file is left behind. After a
            // successful move the temporary path no longer exists.
            if (File.Exists(tempOutput)) File.Delete(tempOutput);
        }
    }

    private static string UniqueDestination(string folder, string fileName)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path))
            return path;
        // Adds a counter before the extension. For example, if "report.pdf" and "report (1).pdf"
        // both exist, the result is "report (2).pdf".
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var index = 1;
        while (true)
        {
            path = Path.Combine(folder, $"{stem} ({index}){extension}");
            if (!File.Exists(path))
                return path;
            index++;
        }
    }

    private static string GuessFileName(Uri uri)
    {
        // Uses the percent-decoded last path segment. For example, "/files/a%20b.zip" gives "a
        // b.zip", and a bare "/" falls back to "download".
        var raw = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
        return SafeFileName(string.IsNullOrWhiteSpace(raw) ? "download" : raw);
    }

    private static string SafeFileName(string name)
    {
        // Strips surrounding quotes that header file names can keep, then replaces each invalid
        // character with an underscore. For example, "a:b?.txt" becomes "a_b_.txt".
        name = name.Trim().Trim('"');
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(name) ? "download" : name;
    }

    private static void RemoveTemporaryFiles(DownloadItem item)
    {
        foreach (var part in item.Parts)
        {
            // Errors are ignored for each file, so one file that cannot be deleted does not stop
            // the rest from being removed.
            try { if (File.Exists(part.TemporaryPath)) File.Delete(part.TemporaryPath); } catch { }
        }
        if (item.Parts.Count > 0)
        {
            try
            {
                var folder = Path.GetDirectoryName(item.Parts[0].TemporaryPath);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch { }
        }
        // With no parts left, the next run of this item probes and splits again from scratch.
        item.Parts.Clear();
    }

    public void Dispose()
    {
        // State is saved before the cancellations, so running items are stored with their part
        // lists. LoadDownloads turns their statuses into Paused on the next start.
        SaveState();
        foreach (var item in _items.Values)
            item.Cancellation?.Cancel();
    }

    /// <summary>
    /// Length is null when the server reports no size, and FileName is null when neither the header
    /// nor the URL provides one.
    /// </summary>
    private sealed record ProbeResult(long? Length, bool SupportsRanges, string? ETag, DateTimeOffset? LastModified, string? FileName);
}
