using Godot;

namespace Evvelia.Client;

/// <summary>
/// Third-person camera aimed at a point a little above the avatar. Owns its
/// own yaw/pitch so it still swings when the avatar is idle. Wheel zooms.
///
/// Every step (<see cref="Follow"/>) is, in order:
///   placed by <see cref="Place"/> (terrain and prop pull-in),
///   occluder set refreshed on the throttle, then
///   * the framing re-decided (<see cref="FrameReach"/>) when the look moved,
///     at most every <see cref="FrameEvery"/> seconds, or on a snap;
///   * pulled in quickly toward a shorter boom, let out slowly toward a longer
///     one, never past the terrain limit.
/// Snap re-settles the distance at once (turn off / re-seat, not every frame).
/// </summary>
public partial class OrbitCamera : Camera3D
{
    public const float DefaultDistance = 7.5f;
    public const float DefaultFov = 64f;
    public const float MinDistance = 3.0f;
    public const float MaxDistance = 30.0f;

    public const float MinPitch = -0.20f;
    public const float MaxPitch = 1.35f;
    public const float Sensitivity = 0.006f;

    public float Yaw { get; set; } = MathF.PI * 1.25f;
    public float Pitch { get; set; } = 0.45f;
    public float Distance { get; set; } = DefaultDistance;

    // ---------------------------------------------------------------------
    // Mounted look — the focus point rises and the boom lengthens, blended in
    // through _mountBlend.
    // ---------------------------------------------------------------------
    public const float MountLift = 1.1f;
    public const float MountExtraDistance = 2.5f;

    public bool Mounted { get; set; }

    private float _mountBlend;

    // ---------------------------------------------------------------------
    // Decided camera.
    //
    // The framing is decided when the look actually moves (or on a snap), not
    // every frame. In between the camera only glides (PullInTau), so fading or
    // passing an obstruction is smooth rather than a cut.
    // ---------------------------------------------------------------------
    public const float PullInTau = 0.05f;          // s — pull-in glide time constant
    public const float PropMargin = 0.30f;         // stood-off gap in front of a prop
    public const float ProbeRadius = 0.22f;        // side probes around the boom end
    public const float FrameCover = 0.06f;         // <6 % occluded — under it the camera takes no notice
    public const float FrameStep = 0.35f;          // resolution of the clear distance
    public const float MinFrameReach = 1.6f;       // FrameReach never searches closer than this
    public const float FrameEvery = 0.10f;         // re-decide at most this often

    // Coverage grid sampled by FrameReach.
    private const int FrameW = 12;
    private const int FrameH = 7;

    /// Time left until the framing may be re-decided.
    private float _frameT;

    /// The focus, direction and boom the framing was last decided for.
    private float _frameBase;
    private Vector3 _frameFocus;
    private Vector3 _frameDir;

    /// Target of the last settle, and when its window closes.
    private Vector3? _settleTarget;
    private ulong _settleUntil;
    private float _refreshT;
    private float _entryYaw;   // yaw before the settle, the start of the entry search
    private float _settledYaw, _settledPitch, _settledDistance;

    private float _trauma;
    private float _shakeT;

    /// Visible boom: pulled in fast, let out slowly — a spring, not a teleport.
    private float _reach = 30f;
    /// Decided frame reach; +inf when the look is already clear.
    private float _frameReach = float.PositiveInfinity;
    private bool _snap = true;

    public CameraOccluders Occluders { get; private set; }

    public OrbitCamera()
    {
        Fov = DefaultFov;
        // 600 m is the ground slab's far edge, not a forgotten mesh.
        Far = 600f;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseMotion motion when (motion.ButtonMask & MouseButtonMask.Right) != 0:
                var sensitivity = Sensitivity * GameSettings.CameraSensitivity;
                Yaw -= motion.Relative.X * sensitivity;
                // Pitch is clamped to MinPitch..MaxPitch so the boom cannot flip over the top or
                // sink far below the focus.
                Pitch = Mathf.Clamp(Pitch + motion.Relative.Y * sensitivity * (GameSettings.InvertY ? -1 : 1),
                    MinPitch, MaxPitch);
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp }:
                // Zoom is multiplicative, 10 % per notch, so steps feel even at any distance. It
                // is clamped to MinDistance..MaxDistance.
                Distance = Mathf.Max(MinDistance, Distance * 0.9f);
                break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown }:
                Distance = Mathf.Min(MaxDistance, Distance * 1.1f);
                break;
        }
    }

    /// <summary>
    /// Re-decide thresholds: the focus moved more than 5 cm (0.0025 is 0.05 squared), the direction
    /// turned more than about 1.1° (cos ≈ 0.9998), or the boom changed by more than 5 cm.
    /// </summary>
    private bool Moved(Vector3 focus, Placement p) =>
        _frameFocus.DistanceSquaredTo(focus) > 0.0025f || _frameDir.Dot(p.Dir) < 0.9998f
        || Mathf.Abs(_frameBase - p.Reach) > 0.05f;

    /// <summary>
    /// The court around the look point: the parent's static occluders are
    /// collected once, avatars join and leave one at a time as they enter and
    /// exit the tree.
    /// </summary>
    public override void _Ready()
    {
        var parent = GetParent();
        if (parent is null) return;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        Occluders = CameraOccluders.Collect(parent);
        Net.I.AutoTest?.Log($"Kamera örtü dizini: {Occluders.Count} statik pervane, {sw.Elapsed.TotalMilliseconds:0} ms");

        parent.ChildEnteredTree += n =>
        {
            if (n is Avatar a)
                Callable.From(() => RegisterAvatar(a)).CallDeferred();
        };
        parent.ChildExitingTree += n =>
        {
            if (n is Avatar a)
                Occluders?.RemoveAvatar(a.GetInstanceId());
        };
    }

    private void RegisterAvatar(Avatar a)
    {
        if (Occluders is null || !GodotObject.IsInstanceValid(a)
            || Occluders.AddAvatar(a) == 0) return;   // a newcomer in the court can change the framing
        Resettle();
    }

    /// <summary>
    /// A changed court inside the settle window recomposes the settled camera
    /// once — the entry placement again, nothing solved per frame.
    /// </summary>
    private void Resettle()
    {
        // Acts only while a settle happened and its window is still open. Otherwise changes in the
        // court leave the camera alone.
        if (_settleTarget is not { } t || Time.GetTicksMsec() >= _settleUntil) return;
        // Only while the camera really holds the settled decision — a
        // hand-overridden one is the player's.
        if (!Mathf.IsEqualApprox(Yaw, _settledYaw) || !Mathf.IsEqualApprox(Pitch, _settledPitch)
            || !Mathf.IsEqualApprox(Distance, _settledDistance)) return;
        // The search restarts from the pre-settle yaw, not the already-settled one, so repeated
        // resettles do not drift around the target.
        Yaw = _settledYaw = EntryYaw(Occluders, FocusOf(t), _entryYaw, Pitch, Distance);
        Snap();
    }

    public void Snap() => _snap = true;

    /// <summary>
    /// Where to look, given where the avatar is. Also the focus the world is
    /// cleared for. Mounted, the point rises by <see cref="MountLift"/>.
    /// </summary>
    public Vector3 FocusOf(Vector3 target) =>
        new(target.X, target.Y + MinFrameReach + MountLift * _mountBlend, target.Z);

    public static Vector3 CameraAt(Vector3 focus, Vector3 dir, float reach)
    {
        var eye = focus + dir * reach;
        // Whatever the boom, the eye stays at least 0.4 above the ground under it.
        eye.Y = Mathf.Max(eye.Y, WorldBuilder.GroundAt(eye.X, eye.Z) + 0.4f);
        return eye;
    }

    /// <summary>
    /// The longest boom on this line, up to <paramref name="reach"/>, that frames
    /// the target: <paramref name="reach"/> itself when it is already clear,
    /// <see cref="MinFrameReach"/> when even that is blocked, otherwise a bisection
    /// between the two to within <see cref="FrameStep"/>.
    /// </summary>
    public static float FrameReach(CameraOccluders occ, Vector3 focus, Vector3 dir,
        float reach, float fovDeg, float aspect)
    {
        // With no occluders, or a boom already at or under the minimum, there is nothing to search
        // and the boom stands as given.
        if (occ == null || occ.Count == 0 || reach <= MinFrameReach) return reach;

        const int stop = 5;
        bool Clear(float r)
        {
            var eye = CameraAt(focus, dir, r);
            var basis = new Transform3D(Basis.Identity, eye).LookingAt(focus, Vector3.Up);
            return occ.Coverage(basis, fovDeg, aspect, eye.DistanceTo(focus), FrameW, FrameH, stop) <= FrameCover;
        }

        if (Clear(reach)) return reach;

        float lo = MinFrameReach, hi = reach;          // clear … not clear
        // When even the shortest boom is blocked, MinFrameReach is returned as the floor, not a
        // failure.
        if (!Clear(lo)) return lo;
        while (hi - lo > FrameStep)
            if (Clear(0.5f * (lo + hi))) lo = 0.5f * (lo + hi);
            else hi = 0.5f * (lo + hi);
        return lo;
    }

    /// <summary>Place the camera and decide its frame reach along the placed line.</summary>
    public static Placement PlaceFramed(CameraOccluders occ, Vector3 focus, float yaw,
        float pitch, float distance, float fovDeg, float aspect)
    {
        var placed = Place(occ, focus, yaw, pitch, distance);
        return placed with { Frame = FrameReach(occ, focus, placed.Dir, placed.Reach, fovDeg, aspect) };
    }

    /// <summary>
    /// Plain pitch/yaw offset with terrain and prop pull-in. Terrain: the boom
    /// is marched in sixteenths and stops short of the ground (and, under a
    /// ceiling, of the ceiling). Props: five probes — the centre and two
    /// diameters around the boom end — each stop <see cref="PropMargin"/> short
    /// of the nearest occluder.
    /// </summary>
    public static Placement Place(CameraOccluders occ, Vector3 focus, float yaw,
        float pitch, float distance)
    {
        var dir = DirOf(yaw, pitch);
        var wanted = distance;
        var closed_overhead = !float.IsPositiveInfinity(WorldBuilder.CeilingAt(focus.X, focus.Z));
        var terrain = wanted;
        for (var i = 1; i <= 16; i++)
        {
            var r = distance * i / 16f;
            var p = focus + dir * r;
            // A sample counts as blocked when it is within FrameStep of the ground, or above the
            // ceiling when the focus has one overhead.
            if (p.Y < WorldBuilder.GroundAt(p.X, p.Z) + FrameStep
                || (closed_overhead && p.Y > WorldBuilder.CeilingAt(p.X, p.Z)))
            {
                // Backs off one sixteenth from the first blocked sample, with a floor of 1.2.
                // Example: distance 8 hits at i = 4 (r = 2), giving terrain 1.5.
                terrain = Mathf.Max(1.2f, r - distance / 16f);
                break;
            }
        }

        var props = distance;
        if (occ != null && occ.Count > 0)
        {
            var right = new Vector3(Mathf.Cos(yaw), 0, -Mathf.Sin(yaw));
            var up = dir.Cross(right).Normalized();
            var target = focus + dir * distance;
            foreach (var side in new[]{Vector3.Zero, right, -right, up, -up})
            {
                var off = target + side * ProbeRadius;
                var visible = occ.Clip(focus, off);
                if (visible < 1f)
                    props = Mathf.Min(props, visible * distance - PropMargin);
            }
            // Floor of 0.8, so a prop touching the focus cannot collapse the boom to zero or
            // below.
            props = Mathf.Max(0.8f, props);
        }

        return new Placement(dir, distance, terrain, props);
    }

    public readonly record struct Placement(Vector3 Dir, float Wanted, float Terrain, float Props,
        float Frame = Mathf.Inf)
    {
        /// The shortest of them. `Frame` is +inf when the look is already clear.
        public float Reach => Mathf.Min(Mathf.Min(Wanted, Frame), Mathf.Min(Terrain, Props));
    }

    public static Vector3 DirOf(float yaw, float pitch) =>
        new(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));

    // ---------------------------------------------------------------------
    // Settled framing.
    //
    // Settling is one solve, not per-step steering: at arrival it picks the
    // camera direction once and holds it. _settledYaw / _settledPitch /
    // _settledDistance are that solve's output.
    // ---------------------------------------------------------------------

    /// <summary>Place the camera once around <paramref name="target"/> and snap to it.</summary>
    public void SettleAt(Vector3 target)
    {
        // Kept as the starting point for any resettle inside the window.
        _entryYaw = Yaw;
        _settleTarget = target;
        // The settle window lasts 4 s from arrival.
        _settleUntil = Time.GetTicksMsec() + 4000;
        Yaw = _settledYaw = EntryYaw(Occluders, FocusOf(target), Yaw, Pitch, Distance);
        _settledPitch = Pitch;
        _settledDistance = Distance;
        Snap();
        Follow(target);
    }

    public static float EntryYaw(CameraOccluders occ, Vector3 focus,
        float yaw, float pitch, float distance)
    {
        // An even rotation about the target, alternating sides in 15° steps:
        // the first yaw with a (nearly) full boom and a clear frame wins,
        // otherwise the lowest score of cover plus lost boom.
        var best_angle = yaw;
        var best = float.MaxValue;
        for (var k = 0; k <= 10; k++)
        {
            // Alternating offsets in 15° steps (0.2618 rad): k = 1 gives +15°, k = 2 gives −15°, k
            // = 3 gives +30°, and so on up to ±75° at k = 10. k = 0 is the current yaw.
            var yaw_try = yaw + (k == 0 ? 0f : ((k + 1) / 2) * 0.2618f * (k % 2 == 1 ? 1 : -1));
            var arc = Place(occ, focus, yaw_try, pitch, distance);
            var eye = focus + arc.Dir * arc.Reach;
            eye.Y = Mathf.Max(eye.Y, WorldBuilder.GroundAt(eye.X, eye.Z) + 0.4f);
            var cover = occ != null && occ.Count > 0
                ? occ.Coverage(new Transform3D(Basis.Identity, eye).LookingAt(focus, Vector3.Up),
                    70f, 16f / 9f, arc.Reach, 16, 9)
                : 0f;
            // Early accept: at least 95 % of the boom and at most 4 % cover ends the search at the
            // nearest such angle.
            if (arc.Reach >= distance * 0.95f && cover <= 0.04f)
                return yaw_try;

            // Example: cover 0.10 with the boom pulled from 7.5 to 6 scores 0.10 + 0.20 + k·0.01.
            // The k term breaks ties toward the smaller turn.
            var score = cover + (1f - arc.Reach / distance) + k * 0.01f;
            if (score < best)
            {
                best = score;
                best_angle = yaw_try;
            }
        }

        return best_angle;
    }

    public void Follow(Vector3 target)
    {
        var dt = (float)GetProcessDeltaTime();
        // The mount blend moves at 2.5 per second, so a full change takes 0.4 s.
        _mountBlend = Mathf.MoveToward(_mountBlend, Mounted ? 1f : 0f, dt * 2.5f);
        var focus = FocusOf(target);
        var distance = Distance + MountExtraDistance * _mountBlend;

        // The occluder set is refreshed at most every 0.25 s, not every frame.
        if ((_refreshT -= dt) <= 0f && Occluders != null)
        {
            _refreshT = 0.25f;
            if (Occluders.Refresh()) Resettle();
        }

        var placed = Place(Occluders, focus, Yaw, Pitch, distance);
        // Re-frames only when the throttle has run out and the look moved, but a snap bypasses
        // both. `&&` binds tighter than `||`, so `_snap` alone is enough.
        if ((_frameT -= dt) <= 0f && Moved(focus, placed) || _snap)
        {
            _frameT = FrameEvery;
            _frameFocus = focus;
            _frameDir = placed.Dir;
            _frameBase = placed.Reach;
            var size = GetViewport().GetVisibleRect().Size;
            // Max(1, height) keeps the aspect finite when the viewport has zero height.
            var frame = FrameReach(Occluders, focus, placed.Dir, placed.Reach, Fov, size.X / Mathf.Max(1f, size.Y));
            // A frame reach that is no shorter than the placed boom becomes +inf rather than the
            // number itself. Otherwise a stale value would cap the boom after the player zooms
            // out, until the next re-decide.
            _frameReach = frame >= placed.Reach - 0.001f ? float.PositiveInfinity : frame;
        }

        var want = Mathf.Min(placed.Reach, _frameReach);
        if (_snap)
        {
            _reach = want;
            _snap = false;
        }
        else if (want < _reach)
            _reach = Mathf.Lerp(_reach, want, 1f - Mathf.Exp(-dt / PullInTau));
        else
            _reach = Mathf.MoveToward(_reach, want, dt * 6f);
        // Applied after the glide as well, so neither a slow let-out nor a lagging pull-in ever
        // puts the eye below the terrain limit or past the wanted distance.
        _reach = Mathf.Min(_reach, Mathf.Min(placed.Terrain, distance));

        GlobalPosition = CameraAt(focus, placed.Dir, _reach);
        LookAt(focus, Vector3.Up);
        ApplyShake(dt);
    }

    public CameraOccluders.View MeasureNow(Vector3 target)
    {
        if (Occluders is null) return default;
        var size = GetViewport().GetVisibleRect().Size;
        var focus = FocusOf(target);
        return Occluders.Measure(GlobalTransform, Fov, size.X / Mathf.Max(1f, size.Y), target,
            GlobalPosition.DistanceTo(focus), Distance);
    }

    /// <summary>A brief push for a strike, a taken hit, a wound. Subtle (trauma
    /// stays at most 0.6). Ignored unless the player turned camera shake on.</summary>
    public void Shake(float amount)
    {
        if (!GameSettings.CameraShake || amount <= 0f) return;
        _trauma = Mathf.Min(0.6f, _trauma + amount);
    }

    /// <summary>
    /// The camera's current strain, 0 (none) to 0.6: the sum of the recent
    /// pushes that has not yet decayed.
    /// </summary>
    public float Trauma => _trauma;

    private void ApplyShake(float dt)
    {
        if (_trauma <= 0.001f)
        {
            // The offsets are cleared once when shaking ends, then left alone.
            if (HOffset != 0f || VOffset != 0f) HOffset = VOffset = 0f;
            _trauma = 0f;
            return;
        }

        _shakeT += dt * 38f;
        // Amplitude grows with the square of trauma: 0.6 gives about 0.115 and 0.3 gives about
        // 0.029, so small pushes stay faint.
        var amplitude = _trauma * _trauma * 0.32f;
        HOffset = amplitude * (Mathf.Sin(_shakeT * 1.13f) + 0.5f * Mathf.Sin(_shakeT * 2.71f + 1.3f));
        VOffset = amplitude * (Mathf.Sin(_shakeT * 0.97f + 2.1f) + 0.5f * Mathf.Sin(_shakeT * 2.33f));
        // Trauma decays at 2.2 per second, so the 0.6 cap dies out in about 0.27 s.
        _trauma = Mathf.Max(0, _trauma - dt * 2.2f);
    }

    /// <summary>
    /// The horizontal opposite of DirOf(Yaw, 0), pointing from the camera toward the focus, for
    /// movement input.
    /// </summary>
    public Vector3 FlatForward => new(-Mathf.Sin(Yaw), 0f, -Mathf.Cos(Yaw));
    public Vector3 FlatRight => new(Mathf.Cos(Yaw), 0f, -Mathf.Sin(Yaw));
}
