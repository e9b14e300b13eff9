using Godot;

namespace Evvelia.Client;

/// Graceful shutdown: closes the server connection (so other players see us really disconnect),
/// stops audio, frees the current scene and waits a short moment for queued frees + a GC pass
/// before the tree quits.
public static class Shutdown
{
  /// True once a quit is in flight, so re-entry from a second close gesture is a no-op.
  public static bool Quitting { get; private set; }

  /// Begin the multi-stage quit sequence on the current SceneTree.
  public static void Quit(SceneTree tree, int code = 0)
  {
    // A second close gesture returns here, so only one timer and one Finish ever run.
    if (Quitting) return;
    Quitting = true;
    // 1) Close any live server connection so other players see us leave.
    Net.I?.CloseConnection();
    // 2) Silence the mixer so a quit doesn't tail off into background noise.
    Audio.I?.StopAll();
    // 3) Queue-free the current scene root so its node tree begins teardown NOW, before tree.quit().
    var load = tree.CurrentScene;
    // The scene may already be freed during shutdown, so validity is checked before queuing it.
    if (load != null && GodotObject.IsInstanceValid(load)) load.QueueFree();
    // 4) Defer the actual quit (~200 ms) — this lets queued QueueFree calls drain
    // and resources release cleanly, instead of being killed mid-tear-down.
    tree.CreateTimer(0.2).Timeout += () => Finish(tree, code);
  }

  /// <summary>
  /// Runs once from the timer, after queued frees have had frames to drain.
  /// </summary>
  private static void Finish(SceneTree tree, int code)
  {
    Models.Release();
    // Two passes catch objects whose finalizers free further objects only on the next collection.
    for (int i = 0; i < 2; i++) { System.GC.Collect(); System.GC.WaitForPendingFinalizers(); } // flush pending disposal before teardown
    tree.Quit(code);
  }
}
