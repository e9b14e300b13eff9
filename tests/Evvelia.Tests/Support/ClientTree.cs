using System.Diagnostics;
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

    public void Dispose()
    {
        Tree.Finish();
        MessageQueue.Flush();
    }
}
