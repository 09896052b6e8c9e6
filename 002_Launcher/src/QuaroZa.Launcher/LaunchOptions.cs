/*
 * Reads the launcher's command line in one pass, left to right: flags set a bool, and options that
 * take a value consume the argument after them.
 */
namespace QuaroZa.Launcher;

/// <summary>The launcher's command line; anything it doesn't know is left alone (Velopack adds its own).</summary>
public sealed class LaunchOptions
{
    public string? DataDir { get; private set; }
    public string? InstallDir { get; private set; }
    public string? BaseUrl { get; private set; }
    public bool NoSelfUpdate { get; private set; }
    public bool Offscreen { get; private set; }

    /// <summary>QA: run the screenshot tour under this name.</summary>
    public string? Tour { get; private set; }
    public string? ShotsDir { get; private set; }

    public static LaunchOptions Parse(string[] args)
    {
        var options = new LaunchOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Next moves i onto the value, so the loop skips it; a value-taking option given last
            // gets null. The value is not checked, so "--data-dir --offscreen" sets DataDir to
            // "--offscreen".
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            // A repeated option keeps its last value.
            switch (args[i])
            {
                case "--data-dir": options.DataDir = Next(); break;
                case "--install-dir": options.InstallDir = Next(); break;
                case "--base-url": options.BaseUrl = Next(); break;
                case "--no-self-update": options.NoSelfUpdate = true; break;
                case "--offscreen": options.Offscreen = true; break;
                case "--tour": options.Tour = Next(); break;
                case "--shots": options.ShotsDir = Next(); break;
            }
        }
        return options;
    }
}
