using System.Diagnostics;
using Evvelia.Client;
using Godot;

namespace Evvelia.Tests;

/// <summary>The client in this process: booted by the engine host (autoloads, main scene) under
/// the stand-in's tree, stepped frame by frame by the test. One at a time (static engine state).</summary>
sealed class ClientTree : IDisposable
{
    public ClientTree(string gameArgs = "", string? dataHome = null)
    {
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome = dataHome ?? Repo.TempDir());
        var args = new[] { "--path", Repo.Client, "--" }.Concat(gameArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        Tree = GodotHost.Host.Boot(args, out _, out _) ?? throw new InvalidOperationException("no project");
    }

    public SceneTree Tree { get; }
    public string DataHome { get; }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) { Tree.Iterate(1.0 / 60); Thread.Sleep(2); }
    }

    /// <summary>Steps frames (in real time, so network replies arrive) until the condition holds.</summary>
    public void Until(Func<bool> done, double seconds = 20, string what = "condition")
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException($"{what} not reached in {seconds} s");
            Tree.Iterate(1.0 / 60);
            Thread.Sleep(5);
        }
    }

    public IEnumerable<Node> All(Node? from = null)
    {
        var root = from ?? Tree.Root;
        yield return root;
        foreach (var c in root.GetChildren(true))
            foreach (var d in All(c)) yield return d;
    }

    public T Find<T>(Func<T, bool>? match = null) where T : Node =>
        All().OfType<T>().FirstOrDefault(n => match?.Invoke(n) ?? true)
        ?? throw new InvalidOperationException($"no {typeof(T).Name} found");

    public Button Button(string text) => Find<Button>(b => b.Text == text && b.IsVisibleInTree());
    public void Press(string text) => Button(text).EmitSignal(BaseButton.SignalName.Pressed);
    public bool Shows(string text) => All().OfType<Label>().Any(l => l.IsVisibleInTree() && l.Text.Contains(text));

    /// <summary>The visible text field whose placeholder starts so.</summary>
    public LineEdit Field(string placeholderStart) =>
        Find<LineEdit>(l => l.IsVisibleInTree() && l.PlaceholderText.StartsWith(placeholderStart));

    /// <summary>A key press through the root viewport, then a few frames.</summary>
    public void Key(Godot.Key key, int frames = 2)
    {
        Tree.Root.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        Step(frames);
    }

    /// <summary>A key pressed or released as the engine's input state sees it (held keys, movement).</summary>
    public void Hold(Godot.Key key, bool pressed) =>
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });

    /// <summary>A GM command, as the chat's /gm sends it.</summary>
    public void Gm(string command) => Net.I.Send(new Evvelia.Shared.Protocol.GmCommand(command));

    /// <summary>Waits for the login screen and fills in the server, the user name and the password.</summary>
    public void LoginScreen(string url, string user, string password = "parola123")
    {
        Until(() => Tree.CurrentScene is Login, what: "login screen");
        Step(3);
        Field("http").Text = url;
        Field("küçük harf").Text = user;
        Field("en az").Text = password;
    }

    /// <summary>From the login screen to the character list, registering first when asked.</summary>
    public void SignIn(string url, string user, bool register = true)
    {
        LoginScreen(url, user);
        if (register)
        {
            Press("Kayıt ol");
            Until(() => Shows("Kayıt tamam"), what: "registration");
        }
        Press("Giriş yap");
        Until(() => Tree.CurrentScene is CharacterSelect, what: "character select");
    }

    /// <summary>From the main menu: signs in (registering first when asked), creates the account's first
    /// character and enters the world with it; returns once the World is the current scene.</summary>
    public void EnterWorld(string url, string user, string name, bool register = true)
    {
        Press("Oyna");
        SignIn(url, user, register);
        Until(() => Shows("Henüz karakterin yok"), what: "empty character list");
        Field("3–16").Text = name;
        Press("Oluştur");
        Until(() => Find<ItemList>().ItemCount == 1, what: "created character");
        Press("Oyuna gir");
        Until(() => Tree.CurrentScene is World, 30, "world");
    }

    public void Dispose()
    {
        Tree.Finish();
        MessageQueue.Flush();
    }
}
