// Installs, updates or repairs a game folder from a download server, as the launcher does:
//   dotnet run --project examples/Patch -- <base-url> <install-dir> <public-key-file> [--channel C] [--repair] [--limit MBps]
// Ctrl+C pauses; running it again resumes where it stopped.
using System.Globalization;
using QuaroZa.Patcher;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Patch <base-url> <install-dir> <public-key-file> [--channel C] [--repair] [--limit MBps]");
    return 2;
}
var baseUrl = new Uri(args[0]);
var key = new TrustedKey(File.ReadAllText(args[2]).Trim(), Path.GetFileName(args[2]));
string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
bool repair = args.Contains("--repair");

using var http = GamePatcher.CreateHttpClient("QuaroZaPatchExample/1.0");
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true; // let the run stop by itself, so what arrived stays staged
    cts.Cancel();
};

var patcher = new GamePatcher(new Installation(args[1]), ReleaseFeed.PcBase(baseUrl), http, Console.WriteLine);
try
{
    patcher.Recover();
    var release = await ReleaseFeed.FetchAsync(http, baseUrl, [key], cts.Token, Option("--channel", "live"));
    var plan = await patcher.PlanAsync(release, repair, cts.Token);
    var options = new PatchOptions();
    options.Limiter.BytesPerSecond = (long)(double.Parse(Option("--limit", "0"), CultureInfo.InvariantCulture) * 1024 * 1024);
    await patcher.ApplyAsync(plan, options, cts.Token);
    Console.WriteLine($"{release.Version} (seq {release.Seq}) is in place"); // the patcher's log has already given the stats
    return 0;
}
catch (OperationCanceledException)
{
    Console.WriteLine($"paused, run again to resume: {patcher.Stats}");
    return 3;
}
catch (PatchException e)
{
    Console.Error.WriteLine($"{e.Kind}: {e.Message}");
    return 1;
}
