// Stand-in for the Godot engine's player (the host's part): reads project.godot, adds the
// autoloads in order, starts the main scene, hands the arguments after "--" to the game, runs
// frames until SceneTree.Quit and exits with its code. Nothing is rendered.
//
// Usage: GodotHost [--path DIR] [--max-fps N] [--fixed-fps N] [--display] [--resolution WxH] -- <game arguments>
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot;

return GodotHost.Host.Main(args);

namespace GodotHost
{
    /// <summary>The host's part, callable from tests too: <see cref="Boot"/> sets the engine up and
    /// starts the game; <see cref="Main"/> also runs the frames.</summary>
    public static class Host
    {
        public static int Main(string[] args)
        {
            var tree = Boot(args, out int maxFps, out int fixedFps);
            if (tree == null) return 1;

            // A close request (Ctrl+C, SIGTERM) reaches the nodes as NOTIFICATION_WM_CLOSE_REQUEST.
            int closeRequests = 0;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; Interlocked.Increment(ref closeRequests); };
            using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; Interlocked.Increment(ref closeRequests); });

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!tree.QuitRequested)
            {
                if (Interlocked.Exchange(ref closeRequests, 0) > 0)
                {
                    tree.Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
                    if (tree.AutoAcceptQuit) tree.Quit();
                }
                double now = clock.Elapsed.TotalSeconds;
                double delta = fixedFps > 0 ? 1.0 / fixedFps : Math.Max(now - last, 1e-6);
                last = now;
                tree.Iterate(delta * Engine.TimeScale);
                int cap = Engine.MaxFps > 0 ? Engine.MaxFps : maxFps;
                if (cap > 0 && fixedFps == 0)
                {
                    double wait = 1.0 / cap - (clock.Elapsed.TotalSeconds - now);
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
            tree.Finish();
            Console.Out.Flush();
            return tree.ExitCode;
        }

        /// <summary>Reads project.godot, sets res:// and user://, adds the autoloads and the main
        /// scene; null when there is no project.</summary>
        public static SceneTree? Boot(string[] args, out int maxFps, out int fixedFps)
        {
            // Only "--" marks where the game's own arguments begin. Godot also accepts "++" as
            // that marker, but this stub treats "++" as an ordinary host argument.
            int split = Array.IndexOf(args, "--");
            var hostArgs = split >= 0 ? args[..split] : args;
            var gameArgs = split >= 0 ? args[(split + 1)..] : Array.Empty<string>();
            string? Opt(string name) { int i = Array.IndexOf(hostArgs, name); return i >= 0 && i + 1 < hostArgs.Length ? hostArgs[i + 1] : null; }
            maxFps = int.TryParse(Opt("--max-fps"), out int mf) ? mf : 60;
            fixedFps = int.TryParse(Opt("--fixed-fps"), out int ff) ? ff : 0;
            string project = Opt("--path") ?? FindProject();
            string projectFile = Path.Combine(project, "project.godot");
            if (!File.Exists(projectFile))
            {
                Console.Error.WriteLine($"ERROR: no project.godot in '{project}' (use --path).");
                return null;
            }
            var settings = ReadProjectFile(projectFile);
            string appName = settings.GetValueOrDefault("application/config/name", "Godot");

            ProjectSettings.ResPath = Path.GetFullPath(project);
            string dataHome = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
                ? x : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            ProjectSettings.UserPath = Path.Combine(dataHome, "godot", "app_userdata", appName);
            Directory.CreateDirectory(ProjectSettings.UserPath);
            foreach (var (k, v) in settings) ProjectSettings.SetSetting(k, v);

            OS.CmdlineArgs = args;
            OS.UserArgs = gameArgs;
            DisplayServer.Drawing = hostArgs.Contains("--display");

            var scripts = AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { Assembly.Load("Evvelia.Client") })
                .Where(a => a != typeof(Node).Assembly)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
                .Where(t => typeof(Node).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

            // A scene is not loaded from a .tscn: res://scenes/X.tscn is a new instance of the script class X.
            Node? MakeScene(string path)
            {
                if (!path.EndsWith(".tscn") || !scripts.TryGetValue(Path.GetFileNameWithoutExtension(path), out var t)) return null;
                var n = (Node)Activator.CreateInstance(t)!;
                n.Name = t.Name;
                n.SceneFilePath = path;
                // Every Control scene root is stretched to fill the window here, whereas Godot
                // keeps the anchors and offsets saved in the scene.
                if (n is Control c) c.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                return n;
            }
            SceneTree.SceneFactory = MakeScene;

            FrameSync.Install();
            var tree = new SceneTree();
            if (Opt("--resolution") is { } res && Regex.Match(res, @"^(\d+)x(\d+)$") is { Success: true } m)
                tree.Root.Size = new Vector2I(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            tree.Root.Title = appName;
            tree.Initialize();

            // Autoloads, in the order project.godot lists them ("*res://scripts/Net.cs": the class of that file).
            foreach (var (key, value) in settings.Where(kv => kv.Key.StartsWith("autoload/")))
            {
                string name = key["autoload/".Length..];
                string script = Path.GetFileNameWithoutExtension(value.TrimStart('*'));
                if (!scripts.TryGetValue(script, out var t))
                {
                    Console.Error.WriteLine($"ERROR: autoload '{name}': no class for '{value}'.");
                    continue;
                }
                var node = (Node)Activator.CreateInstance(t)!;
                node.Name = name;
                tree.Root.AddChild(node);
            }

            string mainScene = settings.GetValueOrDefault("application/run/main_scene", "");
            if (MakeScene(mainScene) is { } main)
            {
                tree.Root.AddChild(main);
                tree.CurrentScene = main;
            }
            else Console.Error.WriteLine($"ERROR: cannot open main scene '{mainScene}'.");
            return tree;
        }

        static string FindProject()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return d.FullName;
                    var client = Path.Combine(d.FullName, "003_EvveliaClient");
                    if (File.Exists(Path.Combine(client, "project.godot"))) return client;
                }
            return Directory.GetCurrentDirectory();
        }

        // project.godot is Godot's ConfigFile text: [section] then key=value; values keep their quotes off.
        static Dictionary<string, string> ReadProjectFile(string path)
        {
            var result = new Dictionary<string, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';') continue;
                if (line[0] == '[') { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var value = line[(eq + 1)..].Trim();
                // Each value is kept as raw text with only its surrounding quotes removed. Godot
                // parses it as a Variant, so escapes, arrays and numbers are not decoded here.
                if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
                result[(section.Length > 0 ? section + "/" : "") + line[..eq].Trim()] = value;
            }
            return result;
        }
    }
}
