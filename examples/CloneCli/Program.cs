// Does MainPage's part of a clone from the command line: takes a URL, a mode (Page or
// HugoStaticWebsite) and a folder, and runs CloneRunner with a progress that prints each message.
using SoldaLix.Tools.WebsiteCloner.Core;
using SoldaLix.Tools.WebsiteCloner.Core.Stages;
using SoldaLix.Tools.WebsiteCloner.Maui;

if (args.Length != 3
    || !HttpUrlParser.TryParse(args[0], out var url)
    || !Enum.TryParse<CloneMode>(args[1], ignoreCase: true, out var mode)
    || !DestinationFolderSettings.TryNormalize(args[2], out var folder))
{
    Console.Error.WriteLine("usage: CloneCli <http(s) URL> <Page|HugoStaticWebsite> <destination folder>");
    return 2;
}

try
{
    await new CloneRunner().RunAsync(url!, mode, new DirectoryInfo(folder), new PrintingProgress(), CancellationToken.None);
    Console.WriteLine("Complete");
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

/// <summary>
/// Prints each report as it comes, in order.
/// </summary>
internal sealed class PrintingProgress : IProgress<CloneProgress>
{
    public void Report(CloneProgress value) => Console.WriteLine($"[{value.Stage}] {value.Message}");
}
