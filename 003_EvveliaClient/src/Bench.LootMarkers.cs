/*
 * Takes benchmark measurements from the rendered viewport. MeasureLoot compares a caller-supplied
 * frame that shows loot with a newly drawn frame in which the loot avatars are hidden. It logs
 * gray-difference statistics inside a projected box for each loot avatar, then saves a 3x2 strip
 * of six later crops around all the boxes. MeasureValues samples the HSV value of the current
 * frame and logs its quantiles, its crushed and blown shares and the value at each visible
 * avatar's chest. It can also save a half-size value mask.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Bench : Node3D {
  /// <summary>
  /// img must be a capture of the same view with loot shown, at viewport size, because pixels are
  /// read at the same coordinates in img and in the bare frame.
  /// </summary>
  private async System.Threading.Tasks.Task MeasureLoot(Node3D world, string name, Image img) {
    var before = world.GetChildren().OfType<Avatar>().Where(a => a.Kind == EntityKind.Loot).ToList();
    foreach (var a in before) {
      a.Visible = false;
    }
    // Several process frames and then a post-draw wait let the hidden state reach a drawn frame
    // before the bare capture. Visibility is restored right after that capture.
    for (var i = 0; i < 3; i++) {
      await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
    var bare = GetViewport().GetTexture().GetImage();
    foreach (var a in before) {
      a.Visible = true;
    }
    Rect2I? union = null;
    foreach (var gan in before) {
      var at = gan.GlobalPosition;
      // Height in metres of the column measured above the loot. Low-cost mode uses 0.7 for every
      // rarity.
      var h = GameSettings.LowCost ? 0.7f : gan.LootRarity switch {
        ItemRarity.Legendary => 5.0f,
        ItemRarity.Epic => 3.8f,
        ItemRarity.Rare => 2.9f,
        _ => 0.7f,
      };
      var low = _cam.UnprojectPosition(at);
      var high = _cam.UnprojectPosition(at + Vector3.Up * h);
      // The box reaches 0.9 m to each side along the camera's right axis, so its width follows
      // distance and camera yaw.
      var left = _cam.UnprojectPosition(at + _cam.GlobalTransform.Basis.X * -0.9f).X;
      var right = _cam.UnprojectPosition(at + _cam.GlobalTransform.Basis.X * 0.9f).X;
      var x0 = (int)Mathf.Min(left, right);
      var x1 = (int)Mathf.Max(left, right);
      // The top is the higher of the column top and 6 px above the base, and the bottom is 10 px
      // below the base. Both sizes are at least 2. Example: base at y=400 and top at y=300 give y
      // 300..410, height 110.
      var rect = new Rect2I(x0, (int)Mathf.Min(high.Y, low.Y - 6), Math.Max(2, x1 - x0), Math.Max(2, (int)(low.Y + 10) - (int)Mathf.Min(high.Y, low.Y - 6)));
      var dbg = new System.Collections.Generic.List<float>();
      var dbgB = new System.Collections.Generic.List<float>();
      var dbgT = new System.Collections.Generic.List<float>();
      // The bounds are clipped to the image, so a box partly off screen counts only its visible
      // pixels.
      for (var y = Math.Max(0, rect.Position.Y); y < Math.Min(img.GetHeight(), rect.End.Y); y++) {
        for (var x = Math.Max(0, rect.Position.X); x < Math.Min(img.GetWidth(), rect.End.X); x++) {
          var d2 = Mathf.Abs(Gray(img.GetPixel(x, y)) - Gray(bare.GetPixel(x, y)));
          if (d2 <= 0.02f) {
            continue;
          }
          // Pixels lower than 0.8 m above the base go to the ground list and the rest to the
          // column list, since (low.Y - high.Y) / h is pixels per metre. Example: h=2.9, base 400,
          // top 300 give about 34.5 px/m, so the split falls near y=372.
          dbg.Add(d2);
          (y > low.Y - 0.8f * (low.Y - high.Y) / Mathf.Max(h, 0.1f) ? dbgB : dbgT).Add(d2);
        }
      }
      dbg.Sort();
      dbgB.Sort();
      dbgT.Sort();
      GD.Print(string.Format(Ci, "[bench] ganimet {0} {1,-6} mesafe={2:F1} m degisen_px={3} gri_fark_ortanca={4:F3} (yer {5:F3}/{6}px, sutun {7:F3}/{8}px) kutu={9}x{10}",
        name, gan.LootRarity, (_cam.GlobalPosition - at).Length(), dbg.Count, Median(dbg), Median(dbgB), dbgB.Count, Median(dbgT), dbgT.Count, rect.Size.X, rect.Size.Y));
      // The margin is 60% of the box width, at least 10 px. The union grows to cover every padded
      // box.
      var padded = rect.Grow(Math.Max(10, (int)(rect.Size.X * 0.6f)));
      union = union?.Merge(padded) ?? padded;
    }
    // With no loot avatars there is no window, so no strip is saved.
    if (union is not { } window) {
      return;
    }
    // Clipped to the frame so that GetRegion stays in bounds.
    window = window.Intersection(new Rect2I(0, 0, img.GetWidth(), img.GetHeight()));
    var frames = new System.Collections.Generic.List<Image>();
    for (var n = 0; n < 6; n++) {
      // Six captures a third of a second apart span about two seconds. The timer is created to run
      // even while the tree is paused.
      await ToSignal(GetTree().CreateTimer(1.0 / 3.0, true, false, false), Godot.SceneTreeTimer.SignalName.Timeout);
      await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
      frames.Add(GetViewport().GetTexture().GetImage().GetRegion(window));
    }
    var strip = Image.CreateEmpty(window.Size.X * 3, window.Size.Y * 2, false, img.GetFormat());
    for (var n = 0; n < frames.Count; n++) {
      // Frame n goes to column n % 3 and row n / 3, so frames 0–2 fill the top row and 3–5 the
      // bottom row.
      strip.BlitRect(frames[n], new Rect2I(Vector2I.Zero, window.Size), new Vector2I(n % 3 * window.Size.X, n / 3 * window.Size.Y));
    }
    strip.SavePng(System.IO.Path.Combine(Dir, $"{Prefix}{name}_serit.png"));
  }

  /// <summary>
  /// Weighted brightness (0.299 R + 0.587 G + 0.114 B), the same gray the world's loot capture
  /// uses, so the two logs compare.
  /// </summary>
  private static float Gray(Color c) => 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;

  /// <summary>
  /// Value (HSV V) of the drawn frame: its p5, median and p95, the share of crushed-black and
  /// blown-out pixels, and the median V at the chest of the visible avatars. With DebugValues
  /// (--deger-maske) the frame's V is also saved at half size, crushed pixels blue and blown ones
  /// red.
  /// </summary>
  private async System.Threading.Tasks.Task MeasureValues(Node3D world, string name, DayNight daynight) {
    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
    var img = GetViewport().GetTexture().GetImage();
    int w = img.GetWidth(), h = img.GetHeight();
    var vals = new System.Collections.Generic.List<float>();
    var mask = DebugValues ? Image.CreateEmpty(Math.Max(1, w / 2), Math.Max(1, h / 2), false, Image.Format.Rgb8) : null;
    int dark = 0, blown = 0;
    // Every second pixel each way: a quarter of the frame, one sample per mask pixel.
    for (var y = 0; y + 1 < h; y += 2) {
      for (var x = 0; x + 1 < w; x += 2) {
        var c = img.GetPixel(x, y);
        // V is the largest of the three channels.
        var v = Mathf.Max(c.R, Mathf.Max(c.G, c.B));
        vals.Add(v);
        if (v < 0.03f) {
          dark++;
        }
        if (v > 0.97f) {
          blown++;
        }
        mask?.SetPixel(x / 2, y / 2, v < 0.03f ? new Color(0.1f, 0.3f, 1f) : v > 0.97f ? new Color(1f, 0.15f, 0.1f) : new Color(v, v, v));
      }
    }
    var chars = new System.Collections.Generic.List<float>();
    foreach (var a in world.GetChildren().OfType<Avatar>()) {
      var chest = Chest(a);
      // Hidden avatars, those behind the camera and those projected outside the frame are skipped,
      // so the logged count covers only sampled chests.
      if (!a.Visible || _cam.IsPositionBehind(chest)) {
        continue;
      }
      var p = _cam.UnprojectPosition(chest);
      if (p.X < 0 || p.Y < 0 || p.X >= w || p.Y >= h) {
        continue;
      }
      // Reads a single pixel at the projected chest, not an area.
      var c = img.GetPixel((int)p.X, (int)p.Y);
      chars.Add(Mathf.Max(c.R, Mathf.Max(c.G, c.B)));
    }
    vals.Sort();
    // Max keeps the shares finite for an empty frame; the quantiles are NaN then.
    var n = Math.Max(1, vals.Count);
    GD.Print(string.Format(Ci, "[bench] deger {0} saat={1:F1} gece={2:F2} V p5={3:F2} ortanca={4:F2} p95={5:F2} simsiyah=%{6:F1} patlak=%{7:F1} karakter_V={8} ({9})",
      name, daynight.Hour, daynight.NightFactor, Q(0.05f), Q(0.5f), Q(0.95f), 100f * dark / n, 100f * blown / n,
      chars.Count > 0 ? Median(chars).ToString("F2", Ci) : "-", chars.Count));
    // The mask is written only when the directory call returns Ok.
    if (mask != null && DirAccess.MakeDirRecursiveAbsolute(Dir) == Error.Ok) {
      mask.SavePng(System.IO.Path.Combine(Dir, Prefix + name + "_deger.png"));
    }

    // Nearest-rank lookup on the sorted list at index floor((Count-1)*q). With 101 samples, p95
    // reads index 95.
    float Q(float q) => vals.Count == 0 ? float.NaN : vals[(int)((vals.Count - 1) * q)];
  }
}
