// The start: plays the host's part for the plug-in. It loads the plug-in as BepInEx's chainloader
// does, builds a level from the script on standard input, runs frames of the stand-in frame loop
// and prints what the HUD drew. Usage: dotnet run --project example [config folder] < level.txt
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Enemies;
using GameData;
using Player;
using UnityEngine;

var host = new Host(Console.Out);
host.Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
for (string line; (line = Console.ReadLine()) != null;) host.Run(line);

/// <summary>
/// One level script command a line; '#' starts a comment:
///   screen W H                          screen size in pixels
///   player X Y Z DX DY DZ               local player's eye and where the camera looks
///   noplayer                            no local player
///   enemy KEY ID RAW X Y Z HEALTH MAX [HEAD]  enemy with data-block id and raw name, standing at
///                                       X Y Z; with HEAD a body that high and a head limb on
///                                       top, else a 1.8 m body
///   wall X Y Z SX SY SZ                 a blocking box centred at X Y Z
///   damage KEY AMOUNT | kill KEY        hurt or kill an enemy
///   press KEY                           a key (KeyCode name) pressed in the next frame
///   frames N [SECONDS]                  run N frames, 1/60 s each unless given
/// </summary>
public sealed class Host
{
    private readonly TextWriter _output;
    private readonly Dictionary<string, EnemyAgent> _enemies = new();
    private PlayerAgent _player;
    private int _frame;

    public Host(TextWriter output) { _output = output; }

    /// <summary>Loads the plug-in in a new, empty level, as the chainloader does at game start.</summary>
    public void Start(string configPath)
    {
        FrameLoop.Reset();
        PlayerManager.LocalPlayerAgent = null;
        CameraManager.Current = null;
        Paths.ConfigPath = configPath;
        Type type = Assembly.Load("EnemyHealthBar").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        ((BasePlugin)Activator.CreateInstance(type)).Load();
    }

    public void Run(string line)
    {
        string[] a = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        switch (a[0])
        {
            case "screen": Screen.SetResolution(Int(a[1]), Int(a[2]), true); break;
            case "player": Aim(Vec(a, 1), Vec(a, 4)); break;
            case "noplayer": PlayerManager.LocalPlayerAgent = null; break;
            case "enemy": AddEnemy(a); break;
            case "wall":
                var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                wall.transform.position = Vec(a, 1);
                wall.size = Vec(a, 4);
                break;
            case "damage": _enemies[a[1]].Damage.Health -= Float(a[2]); break;
            case "kill": _enemies[a[1]].m_alive = false; _enemies[a[1]].Damage.Health = 0f; break;
            case "press": Input.Press(Enum.Parse<KeyCode>(a[1], true)); break;
            case "frames":
                for (int i = Int(a[1]); i > 0; i--) Frame(a.Length > 2 ? Float(a[2]) : 1f / 60f);
                break;
            default: throw new FormatException("unknown command: " + line);
        }
    }

    private void Aim(Vector3 eye, Vector3 look)
    {
        if (_player == null)
        {
            _player = new GameObject("Player").AddComponent<PlayerAgent>();
            var camera = new GameObject("FPSCamera");
            camera.transform.parent = _player.transform;
            _player.FPSCamera = camera.AddComponent<FPSCamera>();
            CameraManager.Current = camera.AddComponent<Camera>();
        }
        PlayerManager.LocalPlayerAgent = _player;
        FPSCamera fps = _player.FPSCamera;
        fps.transform.position = fps.CameraRayPos = eye;
        fps.transform.forward = fps.CameraRayDir = look;
    }

    private void AddEnemy(string[] a)
    {
        var body = new GameObject(a[1]) { layer = LayerManager.LAYER_ENEMY_DAMAGABLE };
        body.transform.position = Vec(a, 4);
        var enemy = body.AddComponent<EnemyAgent>();
        enemy.EnemyDataID = uint.Parse(a[2], CultureInfo.InvariantCulture);
        enemy.Damage = new Dam_EnemyDamageBase { Health = Float(a[7]), HealthMax = Float(a[8]) };
        GameDataBlockBase<EnemyDataBlock>.AddBlock(new EnemyDataBlock { persistentID = enemy.EnemyDataID, name = a[3] });

        float height = a.Length > 9 ? Float(a[9]) : 1.8f;
        var collider = body.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, height * 0.5f, 0f);
        collider.size = new Vector3(0.8f, height, 0.8f);
        body.AddComponent<Renderer>().bounds = new Bounds(body.transform.position + collider.center, collider.size);
        if (a.Length > 9)
        {
            var head = new GameObject("Head") { layer = LayerManager.LAYER_ENEMY_DAMAGABLE };
            head.transform.parent = body.transform;
            head.AddComponent<SphereCollider>().radius = 0.2f;
            head.transform.position = body.transform.position + new Vector3(0f, height, 0f);
            enemy.m_headLimb = head.AddComponent<Dam_EnemyDamageLimb>();
        }
        _enemies[a[1]] = enemy;
    }

    private void Frame(float seconds)
    {
        FrameLoop.Run(seconds);
        _frame++;
        if (GUI.Drawn.Count == 0) return;
        _output.WriteLine(FormattableString.Invariant($"frame {_frame} t={Time.unscaledTime:0.000}"));
        foreach (GUIDrawn d in GUI.Drawn)
        {
            Color c = d.Color;
            string what = d.Text == null ? "rect" : $"label \"{d.Text}\" size={d.FontSize}";
            _output.WriteLine(FormattableString.Invariant(
                $"  {what} x={d.Rect.x:0.0} y={d.Rect.y:0.0} w={d.Rect.width:0.0} h={d.Rect.height:0.0} rgb=({c.r:0.00},{c.g:0.00},{c.b:0.00}) alpha={c.a:0.000}"));
        }
    }

    private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 Vec(string[] a, int i) => new(Float(a[i]), Float(a[i + 1]), Float(a[i + 2]));
}
