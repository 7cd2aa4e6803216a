/*
 * The console start: loads the settings, creates the engine (which loads the saved list) and runs
 * one typed command a line. Quit, end of input and Ctrl+C all dispose the engine, which saves the
 * list, so no way of closing loses it. An error from a command is printed and the console goes on.
 */
namespace FetchlineWindows;

internal static class Program
{
    /// <summary>
    /// Help text printed once at start; it lists the same commands the switch below handles, and
    /// the limits it shows for parallel and connections are only what the user is told, since
    /// Change stores any integer.
    /// </summary>
    private const string Help = """
        Fetchline 下载管理器。每行输入一条命令：
          <链接>                  添加 HTTP/HTTPS 下载（磁力 / ed2k 链接交给系统的链接处理程序）
          list                    列出下载
          pause N / start N       暂停 / 开始或继续第 N 项（序号见最近一次 list）
          cancel N / remove N     取消 / 从列表移除第 N 项
          set folder 路径         新下载的保存文件夹
          set parallel N          同时下载的文件数（1..8）
          set connections N       每个文件的连接数（1..16）
          set threshold MB        达到此大小才分段下载
          quit                    保存列表并退出
        """;

    private static void Main()
    {
        var settings = FetchlineSettings.Load();
        // The using declaration disposes the engine when Main returns; the Ctrl+C handler leaves
        // the event's Cancel unset, so the process still ends once that Dispose has run.
        using var engine = new DownloadEngine(settings);
        Console.CancelKeyPress += (_, _) => engine.Dispose();
        Console.WriteLine(Help);
        // Empty until the first list, so any item command typed before it finds no item and gets
        // the usage message.
        DownloadItem[] shown = [];

        while (Console.ReadLine() is { } line && line.Trim() != "quit")
        {
            // The limit of three keeps a folder path with spaces whole, for example "set folder
            // D:\My Files" gives "set", "folder" and "D:\My Files", while repeated spaces make no
            // empty words.
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A blank line gives the command "" and reaches the default case, where Add returns
            // null for it, so nothing is printed.
            var command = words.Length > 0 ? words[0] : "";
            // Item commands take N from the latest list, so the numbers stay what the user saw.
            var item = words.Length == 2 && int.TryParse(words[1], out var n) && n >= 1 && n <= shown.Length ? shown[n - 1] : null;
            try
            {
                switch (command)
                {
                    case "list":
                        // The spread copies the engine's items into a new array, so the numbers
                        // keep pointing at the same items until the next list, even after a
                        // remove.
                        shown = [.. engine.Items];
                        for (var i = 0; i < shown.Length; i++)
                            Console.WriteLine(Describe(engine, i + 1, shown[i]));
                        if (shown.Length == 0)
                            Console.WriteLine("列表为空。");
                        break;
                    // The when guard covers all four patterns of the or, so each item command
                    // without a valid number stops here, for example "pause 0", "pause 4" with
                    // three items shown, or "pause 1 x"; this is why the later cases may use
                    // item!.
                    case "pause" or "start" or "cancel" or "remove" when item is null:
                        Console.WriteLine("请在命令后写上 list 中的序号，例如 pause 1。");
                        break;
                    case "pause":
                        engine.Pause(item!);
                        break;
                    case "start":
                        engine.Start(item!);
                        break;
                    case "cancel":
                        engine.Cancel(item!);
                        break;
                    case "remove":
                        engine.Remove(item!);
                        break;
                    case "set":
                        // Change throws before Save on bad input, so nothing is stored or handed
                        // to the engine, and the catch prints the usage text.
                        settings = Change(settings, words);
                        settings.Save();
                        engine.UpdateSettings(settings);
                        Console.WriteLine($"已保存设置：文件夹 {settings.DownloadFolder}，同时 {settings.ParallelFiles} 个文件，每个 {settings.Connections} 个连接，分段阈值 {settings.SplitThresholdMb} MB。");
                        break;
                    default:
                        // Add returns null for blank input and for magnet links, and throws
                        // ArgumentException for other schemes or text that is no link; the catch
                        // below prints that.
                        if (engine.Add(line) is { } added)
                            Console.WriteLine($"已添加：{added.FileName}");
                        break;
                }
            }
            catch (Exception error)
            {
                // Only the message is printed, so one bad command never ends the loop.
                Console.WriteLine(error.Message);
            }
        }
    }

    private static string Describe(DownloadEngine engine, int number, DownloadItem item)
    {
        var status = item.Status switch
        {
            TransferStatus.Queued => "排队中",
            TransferStatus.Checking => "检查中",
            TransferStatus.Downloading => "下载中",
            TransferStatus.Paused => "已暂停",
            TransferStatus.Completed => "已完成",
            TransferStatus.Failed => "失败",
            _ => "已取消"
        };
        // For example, item 2 with 524288 of 1048576 bytes at 204800 bytes per second reads "2.
        // [下载中] name  524,288 / 1,048,576 字节  200 KB/s" in an English culture; an unknown total
        // shows "?".
        var text = $"{number}. [{status}] {item.FileName}  {item.ReceivedBytes:N0} / {item.TotalBytes?.ToString("N0") ?? "?"} 字节  {item.SpeedBytesPerSecond / 1024:N0} KB/s";
        if (item.ErrorMessage is not null)
            text += $"  错误：{item.ErrorMessage}";
        if (item.Status == TransferStatus.Completed)
            text += $"  文件：{engine.DestinationFor(item)}";
        return text;
    }

    /// <summary>
    /// The folder case is tested first because its value is no number; the other three need exactly
    /// three words with an integer last, so "set folder" alone, or "set parallel x", throws the
    /// usage text.
    /// </summary>
    private static FetchlineSettings Change(FetchlineSettings settings, string[] words)
    {
        if (words.Length == 3 && words[1] == "folder")
            return settings with { DownloadFolder = words[2] };
        if (words.Length != 3 || !int.TryParse(words[2], out var value))
            throw new ArgumentException("用法：set folder 路径 | set parallel N | set connections N | set threshold MB");
        return words[1] switch
        {
            "parallel" => settings with { ParallelFiles = value },
            "connections" => settings with { Connections = value },
            "threshold" => settings with { SplitThresholdMb = value },
            _ => throw new ArgumentException("未知的设置项：" + words[1])
        };
    }
}
