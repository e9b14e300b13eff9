using System;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// A world-space HP bar: a near-black frame carrying a colored fill over a
/// ghost that holds the previous reading and drains toward it after a short
/// pause.
/// </summary>
public partial class HpBar3D : Node3D
{
    public const float Width = 1.0f;
    public const float BarHeight = 0.10f;

    private readonly MeshInstance3D _fill;
    private readonly MeshInstance3D _ghost;
    private readonly StandardMaterial3D _fillMat, _ghostMat, _bgMat;

    /// <summary>
    /// Seconds left before the trail starts draining; counts down only while the trail is above the
    /// fill.
    /// </summary>
    private double _hold;
    /// <summary>
    /// False until the first SetRatio, so the first reading snaps instead of animating from full.
    /// </summary>
    private bool _primed;
    private float _target = 1f, _shown = 1f, _trail = 1f;
    private float _fade = 1f;

    public HpBar3D()
    {
        _bgMat = Flat(new Color(0.05f, 0.04f, 0.03f, 0.85f));
        AddChild(new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(Width + 0.04f, BarHeight + 0.04f) },
            MaterialOverride = _bgMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        // Copy before changing alpha, since Color is a value type and HudStyle.Trail stays
        // untouched.
        var trailColor = HudStyle.Trail; trailColor.A = 0.9f;
        _ghostMat = Flat(trailColor);
        _ghost = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(Width, BarHeight) },
            MaterialOverride = _ghostMat,
            Position = new Vector3(0, 0, 0.005f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        AddChild(_ghost);
        _fillMat = Flat(new Color("d0453a"));
        _fill = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(Width, BarHeight) },
            MaterialOverride = _fillMat,
            Position = new Vector3(0, 0, 0.01f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_fill);
    }

    // Simple CanvasItem-style bars — flat colour, no shading — so they read
    // as instrumentation, not lit objects in the world.
    private static StandardMaterial3D Flat(Color c) => new StandardMaterial3D
    {
        AlbedoColor = c,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    /// <summary>
    /// Keeps the current fade as alpha so a recolour never undoes fading.
    /// </summary>
    public void SetColor(Color c) => _fillMat.AlbedoColor = new Color(c.R, c.G, c.B, _fade);

    public float ShownRatio => _shown;
    public float TrailRatio => _trail;
    public float Fade
    {
        get => _fade;
        set
        {
            // Snap to a 32-step grid so tiny changes don't touch the materials.
            value = Mathf.Round(Mathf.Clamp(value, 0f, 1f) * 32f) / 32f;
            if (Mathf.IsEqualApprox(value, _fade)) return;
            _fade = value;
            // Fading is opacity over the colour already there.
            var c = _fillMat.AlbedoColor; c.A = value;             _fillMat.AlbedoColor = c;
            c = _ghostMat.AlbedoColor; c.A = 0.9f * value;         _ghostMat.AlbedoColor = c;
            c = _bgMat.AlbedoColor; c.A = 0.85f * value;           _bgMat.AlbedoColor = c;
        }
    }

    public void SetRatio(float ratio)
    {
        ratio = Mathf.Clamp(ratio, 0f, 1f);
        if (!_primed || ratio <= 0f)
        {
            // The first reading and any zero reading skip easing: the fill jumps and the ghost
            // keeps whatever it held.
            _primed = true; _target = _shown = ratio;
            _trail = ratio <= 0f ? Mathf.Max(_trail, ratio) : ratio;
            if (ratio <= 0f) _hold = 0.35;  // the kill linger
            Layout();
            return;
        }
        if (ratio < _target)
        {
            // On a new hit, a trail that had dropped below the fill is pulled back up so the ghost
            // starts at the old reading.
            if (_trail < _shown) _trail = _shown;
            _hold = 0.4;
        }
        // Heals only move the target; the fill eases up and the trail is dragged up with it in
        // _Process.
        _target = ratio;
    }

    /// <summary>Grow into the new ratio: <see cref="_shown"/> eases to the
    /// target, <see cref="_trail"/> stalls for the hold time and then drains
    /// toward it.</summary>
    public override void _Process(double delta)
    {
        // Face the camera every frame — the node holds no rotation to lose.
        var cam = GetViewport()?.GetCamera3D();
        if (cam != null)
            // Orthonormalized strips the camera's scale; the bar keeps its own.
            GlobalBasis = cam.GlobalBasis.Orthonormalized()
                * Basis.FromScale(Scale);

        float dt = (float)delta;
        bool dirty = false;  // Layout() retessellates both quad meshes

        // MoveToward lands exactly on its target, so a channel that has
        // settled is skipped and no layout is rebuilt for it.
        if (!Mathf.IsEqualApprox(_shown, _target))
        {
            // Step is the larger of a flat 0.6 per second and ten times the gap, e.g. a 0.5 gap at
            // 60 fps moves about 0.083 that frame.
            _shown = Mathf.MoveToward(_shown, _target,
                Math.Max(0.6f * dt, Math.Abs(_target - _shown) * 10f * dt));
            dirty = true;
        }
        if (_trail > _shown)
        {
            // The hold only counts down while there is a trail to show, so a pending pause
            // survives until a drop exists.
            if (_hold > 0) _hold -= delta;
            else
                _trail = Mathf.MoveToward(_trail, _shown,
                    Math.Max(0.25f * dt, (_trail - _shown) * 3f * dt));
            dirty = true;
        }
        else if (_trail < _shown)
        {
            _trail = _shown; dirty = true;
        }
        if (dirty) Layout();
    }

    private void Layout()
    {
        _fill.Visible = _shown > 0.001f;
        // A quad scaled to zero would be degenerate, so the scale floors at 0.001 while the fill
        // is hidden.
        _fill.Scale = new Vector3(Mathf.Max(_shown, 0.001f), 1, 1);
        // Shift left by half the missing width so the bar stays anchored at its left edge, e.g.
        // ratio 0.6 moves the centre to -0.2.
        _fill.Position = new Vector3(-(1 - _shown) * Width / 2f, 0, 0.01f);
        // The ghost is shown only when the trail leads the fill by a visible margin; a sliver
        // under 0.002 stays hidden.
        _ghost.Visible = _trail > _shown + 0.002f;
        if (_ghost.Visible)
        {
            _ghost.Scale = new Vector3(_trail, 1, 1);
            _ghost.Position = new Vector3(-(1 - _trail) * Width / 2f, 0, 0.005f);
        }
    }
}
