/*
 * The jobs of shared/JOBS.md through DownloadEngine, against TestServer on 127.0.0.1. All tests
 * share one downloads.json, so they stay in this one class, which xunit runs one test at a time.
 */
using Xunit;

namespace FetchlineWindows.Tests;

/// <summary>
/// Each test gets a new TestServer through the field initializer and its own download folder, and
/// the server is disposed after the test.
/// </summary>
public sealed class DownloadEngineTests : IDisposable
{
    private const int Megabyte = 1024 * 1024;
    /// <summary>
    /// The process id in the name keeps separate test processes from sharing the list or part
    /// files.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "fetchline-tests-" + Environment.ProcessId);
    private readonly TestServer _server = new();
    private readonly FetchlineSettings _settings;

    static DownloadEngineTests()
    {
        // The list file lives under ApplicationData, which on Linux is $XDG_CONFIG_HOME when that
        // folder exists, and part files under the temp folder, $TMPDIR; both are kept in Root.
        Directory.CreateDirectory(Path.Combine(Root, "Fetchline"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("TMPDIR", Root);
    }

    public DownloadEngineTests()
    {
        // File.Delete does nothing when the file is missing, so every test starts with an engine
        // whose list is empty.
        File.Delete(Path.Combine(Root, "Fetchline", "downloads.json"));
        // A fresh folder per test means the name clash test sees only the report.txt it writes
        // itself.
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        // With a threshold of 1 MB and four connections, a file of 1 MB or more is split into four
        // parts, which the request counts in the tests rely on.
        _settings = new FetchlineSettings { DownloadFolder = folder, ParallelFiles = 3, Connections = 4, SplitThresholdMb = 1 };
    }

    public void Dispose() => _server.Dispose();

    private static async Task WaitFor(Func<bool> condition, string what)
    {
        // Up to 1000 polls of 20 ms, about 20 seconds; the check after the loop runs once more, so
        // a condition that turns true on the last poll still passes.
        for (var i = 0; i < 1000 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition(), "waited in vain for " + what);
    }

    private static Task WaitFor(DownloadItem item, TransferStatus status) =>
        WaitFor(() => item.Status == status, $"{item.FileName} {status} (is {item.Status}, {item.ErrorMessage})");

    private static Task WaitForBytes(DownloadItem item) =>
        WaitFor(() => item.Status == TransferStatus.Downloading && item.ReceivedBytes > 0, "the first bytes");

    /// <summary>A 1 MB download from the slowed server, once its first bytes are in.</summary>
    private async Task<(DownloadEngine Engine, DownloadItem Item, byte[] Data)> Running(string path)
    {
        // At 50 ms per 16 KB chunk, each 256 KB part of a 1 MB file takes about 16 chunks, roughly
        // 800 ms, which leaves time to pause or cancel it halfway.
        _server.Delay = 50;
        var data = _server.Put(path, Megabyte);
        var engine = new DownloadEngine(_settings);
        var item = engine.Add(_server.BaseUrl + path)!;
        await WaitForBytes(item);
        return (engine, item, data);
    }

    private static string[] PartFiles(DownloadItem item) => item.Parts.Select(x => x.TemporaryPath).Where(File.Exists).ToArray();

    [Fact]
    public async Task RangedFileAtTheThresholdIsSplitDownloadedAndJoined()
    {
        // 1 MB plus 123 bytes lies above the 1 MB threshold, so the file is split; the 1000 byte
        // file lies below it.
        var data = _server.Put("/big.bin", Megabyte + 123);
        var small = _server.Put("/small.bin", 1000);
        var engine = new DownloadEngine(_settings);

        var item = engine.Add(_server.BaseUrl + "/big.bin")!;
        var single = engine.Add(_server.BaseUrl + "/small.bin")!;
        await WaitFor(item, TransferStatus.Completed);
        await WaitFor(single, TransferStatus.Completed);

        Assert.Equal(data, File.ReadAllBytes(engine.DestinationFor(item)));
        Assert.Equal(data.Length, item.ReceivedBytes);
        // The probe asks for bytes 0-0; then each of the four parts asks for its own range.
        Assert.Equal(5, _server.Requests.Count(x => x.StartsWith("/big.bin bytes=")));
        // Below the threshold one plain GET follows the probe.
        Assert.Equal(small, File.ReadAllBytes(engine.DestinationFor(single)));
        // TestServer logs a GET without a Range header as the path followed by an empty range,
        // hence the trailing space.
        Assert.Contains("/small.bin ", _server.Requests);
    }

    [Fact]
    public async Task ServerWithoutRangesGetsOnePlainDownload()
    {
        // With ranges off the server ignores Range and If-Range and answers 200 with the whole
        // body.
        _server.Ranges = false;
        var data = _server.Put("/plain.bin", Megabyte + 5);
        var engine = new DownloadEngine(_settings);

        var item = engine.Add(_server.BaseUrl + "/plain.bin")!;
        await WaitFor(item, TransferStatus.Completed);

        Assert.False(item.SupportsRanges);
        Assert.Equal(data, File.ReadAllBytes(engine.DestinationFor(item)));
        // Only entries equal to "/plain.bin " count, so a probe logged with its range is not
        // matched; the file must come from exactly one plain GET.
        Assert.Single(_server.Requests, "/plain.bin ");
    }

    [Fact]
    public async Task WhatIsNoDownloadIsRefused()
    {
        var engine = new DownloadEngine(_settings);

        // Blank input returns null, while an unknown scheme or plain text throws at once; a
        // missing path is accepted and fails later from the server's 404.
        Assert.Null(engine.Add("   "));
        Assert.Throws<ArgumentException>(() => engine.Add("ftp://example.invalid/a.bin"));
        Assert.Throws<ArgumentException>(() => engine.Add("not a link"));
        var missing = engine.Add(_server.BaseUrl + "/missing.bin")!;
        await WaitFor(missing, TransferStatus.Failed);
        Assert.Contains("HTTP 404", missing.ErrorMessage);
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task MagnetLinkGoesToTheLinkHandler()
    {
        // A handler of the test's own stands first on PATH and writes down what it was handed.
        var bin = Path.Combine(Root, "bin");
        var record = Path.Combine(Root, "handed.txt");
        Directory.CreateDirectory(bin);
        File.Delete(record);
        // The script writes its first argument and a newline, which is why the expected text ends
        // in "\n"; the PATH change lasts for the rest of the process.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{record}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var engine = new DownloadEngine(_settings);

        Assert.Null(engine.Add("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567"));

        // The handler runs as another process, so the test polls until the record holds text.
        await WaitFor(() => File.Exists(record) && File.ReadAllText(record).Length > 0, "the handler");
        Assert.Equal("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567\n", File.ReadAllText(record));
        Assert.Empty(engine.Items);
    }

    [Fact]
    public async Task PauseKeepsThePartsAndStartResumesFromThem()
    {
        var (engine, item, data) = await Running("/pause.bin");
        engine.Pause(item);
        await WaitFor(item, TransferStatus.Paused);
        Assert.NotEmpty(PartFiles(item));
        // Taken after Paused, when no part is still receiving.
        var kept = item.ReceivedBytes;

        _server.Delay = 0;
        engine.Start(item);
        await WaitFor(item, TransferStatus.Completed);
        Assert.Equal(data, File.ReadAllBytes(engine.DestinationFor(item)));
        // After the probe and the four first ranges, the resumed ranges ask only for what the
        // part files did not hold yet.
        var resumed = _server.Requests.Skip(5).Select(x => x.Split('=', '-')).Sum(x => long.Parse(x[2]) - long.Parse(x[1]) + 1);
        // For example "/pause.bin bytes=262144-524287" splits on '=' and '-' into the path, 262144
        // and 524287, a range of 262144 bytes; the resumed ranges must add up to exactly what was
        // still missing.
        Assert.Equal(data.Length - kept, resumed);
    }

    [Fact]
    public async Task CancelOfARunningDownloadDeletesItsParts()
    {
        var (engine, item, _) = await Running("/cancel.bin");
        // The paths are read while the download runs, so they name files that exist before the
        // cancel.
        var parts = PartFiles(item);
        engine.Cancel(item);
        await WaitFor(item, TransferStatus.Cancelled);

        Assert.NotEmpty(parts);
        Assert.DoesNotContain(parts, File.Exists);
        // Cancel resets the count of received bytes as well as deleting the parts.
        Assert.Equal(0, item.ReceivedBytes);
    }

    [Fact]
    public async Task RemoveDropsTheItemAndKeepsAFinishedFile()
    {
        _server.Put("/done.bin", 2000);
        var engine = new DownloadEngine(_settings);
        var item = engine.Add(_server.BaseUrl + "/done.bin")!;
        await WaitFor(item, TransferStatus.Completed);

        engine.Remove(item);

        Assert.Empty(engine.Items);
        // DestinationFor still answers for a removed item, and the finished file stays on disk.
        Assert.True(File.Exists(engine.DestinationFor(item)));
    }

    [Fact]
    public async Task TheListSurvivesARestartAndResumes()
    {
        var (engine, running, data) = await Running("/restart.bin");

        engine.Dispose();
        // Disposing the engine leaves the running item Paused, which is the state saved to the
        // list.
        await WaitFor(running, TransferStatus.Paused);
        // The second engine reads the same downloads.json, since the list file sits under Root for
        // every engine.
        var again = new DownloadEngine(_settings);

        var item = Assert.Single(again.Items);
        Assert.Equal((running.Id, TransferStatus.Paused, 4), (item.Id, item.Status, item.Parts.Count));
        Assert.True(item.ReceivedBytes > 0);
        // The saved count must match the part files on disk, or a resume would ask for the wrong
        // ranges.
        Assert.Equal(item.Parts.Sum(x => new FileInfo(x.TemporaryPath).Length), item.ReceivedBytes);
        _server.Delay = 0;
        again.Start(item);
        await WaitFor(item, TransferStatus.Completed);
        Assert.Equal(data, File.ReadAllBytes(again.DestinationFor(item)));
    }

    [Fact]
    public async Task ParallelFilesLimitsRunsAndSavedSettingsApplyToLaterRuns()
    {
        _server.Delay = 50;
        foreach (var name in new[] { "a", "b", "c", "d" })
            _server.Put($"/{name}.bin", 4 * Megabyte);
        var engine = new DownloadEngine(_settings with { ParallelFiles = 1 });

        var first = engine.Add(_server.BaseUrl + "/a.bin")!;
        var second = engine.Add(_server.BaseUrl + "/b.bin")!;
        await WaitForBytes(first);
        // A 4 MB file at this delay takes seconds per part, so after 300 ms the first still runs
        // and the second must still wait.
        await Task.Delay(300);
        Assert.Equal(TransferStatus.Queued, second.Status);
        // A second Start of the waiting item and its removal leave no run behind to fetch b.bin.
        engine.Start(second);
        engine.Remove(second);
        engine.Cancel(first);

        // The new limit goes through settings.json, as the console hands it on.
        (_settings with { ParallelFiles = 2 }).Save();
        engine.UpdateSettings(FetchlineSettings.Load());
        var third = engine.Add(_server.BaseUrl + "/c.bin")!;
        var fourth = engine.Add(_server.BaseUrl + "/d.bin")!;
        await WaitFor(() => third.Status == fourth.Status && fourth.Status == TransferStatus.Downloading, "two runs at once");
        // Even after the first slot frees, b.bin is never requested.
        Assert.DoesNotContain(_server.Requests, x => x.StartsWith("/b.bin"));
        // Both runs are cancelled so that no transfer is left going when the server is disposed.
        engine.Cancel(third);
        engine.Cancel(fourth);
    }

    [Fact]
    public async Task FileNamesAreDecodedTakenFromTheServerAndNeverOverwrite()
    {
        // The server keys files by the raw path, so the name is stored percent encoded, as the
        // client sends it.
        _server.Put("/%E6%96%87%E4%BB%B6%20a.txt", 10);
        _server.Put("/get?id=1", 10, "attachment; filename=\"report.txt\"");
        var engine = new DownloadEngine(_settings);
        Directory.CreateDirectory(_settings.DownloadFolder);
        // A file already in the folder under the name the server gives, whose text is checked
        // afterwards.
        File.WriteAllText(Path.Combine(_settings.DownloadFolder, "report.txt"), "mine");

        var decoded = engine.Add(_server.BaseUrl + "/%E6%96%87%E4%BB%B6%20a.txt")!;
        var named = engine.Add(_server.BaseUrl + "/get?id=1")!;
        await WaitFor(decoded, TransferStatus.Completed);
        await WaitFor(named, TransferStatus.Completed);

        Assert.Equal("文件 a.txt", decoded.FileName);
        // Content-Disposition wins over the URL, and the name already taken gets " (1)".
        Assert.Equal("report (1).txt", named.FileName);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_settings.DownloadFolder, "report.txt")));
    }

    [Fact]
    public async Task AFileChangedOnTheServerFailsTheResumeAndKeepsTheParts()
    {
        var (engine, item, _) = await Running("/changed.bin");
        engine.Pause(item);
        await WaitFor(item, TransferStatus.Paused);

        // A new Put gives new bytes and a new ETag, so the If-Range of the resumed parts no longer
        // matches and the server answers 200 with the whole file.
        _server.Put("/changed.bin", Megabyte);
        engine.Start(item);
        await WaitFor(item, TransferStatus.Failed);

        // "分段" means segment; the failure names the parts, and the kept part files are asserted on
        // the next line.
        Assert.Contains("分段", item.ErrorMessage);
        Assert.NotEmpty(PartFiles(item));
    }
}
