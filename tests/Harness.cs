using System.Text.RegularExpressions;
using UnityEngine;

// The plug-in keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in through the example host in a fresh config folder and captures the console log.</summary>
public abstract class Harness : IDisposable
{
    protected const float Ink = 0.94f, Track = 0.086f, Ghost = 0.66f, Shadow = 0.043f;
    protected static readonly string[] Level =
    {
        "screen 1920 1080", "player 0 1.6 0  0 0 1", "enemy a 30 Striker_Bullrush 0 0 10 120 120 2.2",
    };

    protected readonly string ConfigDir = Directory.CreateTempSubdirectory("enemyhealthbar").FullName;
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;
    private Host _host;

    protected Harness() { Console.SetOut(_log); }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(ConfigDir, true);
    }

    protected string Log => _log.ToString();
    protected string CfgPath => Path.Combine(ConfigDir, "SelroTra.GTFOEnemyHealthBar.cfg");

    /// <summary>Starts the plug-in (again, as a new game start) and runs the script lines.</summary>
    protected void Start(params string[] script)
    {
        _host = new Host(TextWriter.Null);
        _host.Start(ConfigDir);
        Run(script);
    }

    protected void Run(params string[] script) { foreach (string line in script) _host.Run(line); }

    protected void Set(string key, string value)
        => File.WriteAllText(CfgPath, Regex.Replace(File.ReadAllText(CfgPath), "(?m)^" + key + " = .*$", key + " = " + value));

    /// <summary>The rectangles of the last frame in the colour whose red part is given.</summary>
    protected static GUIDrawn[] Rects(float red) => GUI.Drawn.Where(d => d.Text == null && MathF.Abs(d.Color.r - red) < 0.001f).ToArray();
    protected static string[] Labels => GUI.Drawn.Where(d => d.Text != null).Select(d => d.Text).Distinct().ToArray();
}
