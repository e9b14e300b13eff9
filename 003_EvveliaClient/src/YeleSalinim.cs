/*
 * Adds a procedural sway to a mane bone chain after the skeleton's pose is computed. `Attach`
 * finds the named bones, picks a lean sign for each from its rest orientation, and adds the
 * modifier under the skeleton. Each update differentiates the first bone's world position into
 * smoothed velocity, acceleration and horizontal speed. These become a target lean that two damped
 * springs follow, the second trailing the first. The spring angles are applied on top of the
 * current pose rotation.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Evvelia.Client;

/// <summary>
/// YeleSalinim (horse mane chain: Yele.1, Yele.2), a two-bone spring — it leans with acceleration and speed and springs back.
/// </summary>
public partial class YeleSalinim : SkeletonModifier3D {
    /// <summary>Names of the bones the spring acts on.</summary>
    private static readonly string[] Bones = { "Yele.1", "Yele.2" };
    /// <summary>
    /// Per-bone spring natural frequency (rad/s) and damping ratio; both ratios are below 1, so the
    /// springs overshoot and settle.
    /// </summary>
    private static readonly float[] Omega = { 22f, 15f };
    private static readonly float[] Zeta = { 0.45f, 0.4f };
    public const float MaxLean = 0.6f; // ≈34.4°
    private int[] _bones = System.Array.Empty<int>();
    private float[] _sign = System.Array.Empty<float>();
    private float[] _theta = System.Array.Empty<float>();
    private float[] _vel = System.Array.Empty<float>();
    private Node3D _body;
    private Vector3 _lastPos, _vSmooth, _aSmooth;
    private float _speed, _t;
    /// <summary>
    /// Counts the frames on which motion history was reset; tracking starts once it reaches 2.
    /// </summary>
    private int _primed;

    public float Lean(int i) => i < _theta.Length ? Mathf.RadToDeg(_theta[i]) : 0f;

    public static YeleSalinim Attach(Skeleton3D skel, Node3D body) {
        var bones = new List<int>();
        var signs = new List<float>();
        foreach (var n in Bones) {
            int i = skel.FindBone(n);
            if (i < 0)
                continue;
            Basis ir = skel.GetBoneGlobalRest(i).Basis;
            // Takes the rest axis (X or Z) that points more vertically and flips it upward, so
            // that the sign of `w.X` is fixed per rig and the lean leans the same way on either
            // bone.
            Vector3 x = Mathf.Abs(ir.X.Normalized().Y) > Mathf.Abs(ir.Z.Normalized().Y) ? ir.X : ir.Z;
            if (x.Y < 0f)
                x = -x;
            Vector3 w = ir.Y.Cross(x);
            bones.Add(i);
            signs.Add(w.X >= 0f ? 1f : -1f);
        }
        if (bones.Count == 0)
            return null;
        var m = new YeleSalinim { Name = nameof(YeleSalinim), _bones = bones.ToArray(), _sign = signs.ToArray(), _body = body };
        m._theta = new float[bones.Count];
        m._vel = new float[bones.Count];
        skel.AddChild(m);
        return m;
    }

    public override void _ProcessModificationWithDelta(double delta) {
        // Capping the step at 50 ms keeps the explicit spring integration stable after a frame
        // hitch.
        float dt = Mathf.Min((float)delta, 0.05f);
        if (dt <= 0f || GetSkeleton() is not Skeleton3D skel || _bones.Length == 0)
            return;
        Transform3D world = skel.GlobalTransform;
        Vector3 pos = world * skel.GetBoneGlobalPose(_bones[0]).Origin;
        Vector3 clientPos = _body.GlobalPosition;
        if (_primed < 2 || pos.DistanceSquaredTo(_lastPos) > 4f) {
            // Right after spawning and on a teleport (a move over 2 m) the acceleration is fake, so the frame is skipped
            _vSmooth = Vector3.Zero; _aSmooth = Vector3.Zero; _lastPos = pos; _primed++;
            return;
        }
        Vector3 v = (pos - _lastPos) / dt;
        _lastPos = pos;
        // Frame-rate independent smoothing: at 60 fps, kv = 1 − e^(−0.5) ≈ 0.39 per frame.
        // Acceleration and speed use the same form with slower rates.
        float kv = 1f - Mathf.Exp(-dt * 30f);
        Vector3 v0 = _vSmooth;
        _vSmooth = _vSmooth.Lerp(v, kv);
        _aSmooth = _aSmooth.Lerp((_vSmooth - v0) / dt, 1f - Mathf.Exp(-dt * 20f));
        _speed = Mathf.Lerp(_speed, new Vector2(_vSmooth.X, _vSmooth.Z).Length(), 1f - Mathf.Exp(-dt * 4f));
        var cam = GetViewport()?.GetCamera3D();
        // Beyond 40 m (1600 = 40²) the springs and pose writes are skipped. The smoothing above
        // still runs, so motion state is current when the camera comes back.
        if (cam != null && cam.GlobalPosition.DistanceSquaredTo(clientPos) > 1600f)
            return;
        _t += dt;

        Vector3 right = world.Basis.X.Normalized(), fwd = world.Basis.Y.Normalized();
        // Accelerations are converted to units of g. The axes are the skeleton's basis X and Y.
        float aFwd = -_aSmooth.Dot(right) / 9.8f;
        float aRight = _aSmooth.Dot(fwd) / 9.8f;
        float run = Mathf.Clamp(_speed / 6f, 0f, 1f);
        float bob = run * (0.07f * Mathf.Sin(_t * 9.1f) + 0.04f * Mathf.Sin(_t * 14.3f + 1.3f));
        // Target lean — tanh saturates it smoothly within ±MaxLean
        float lean = MaxLean * Mathf.Tanh((aFwd * 0.45f + aRight * 0.25f + 0.1f * run + bob) / MaxLean);

        for (int i = 0; i < _bones.Length; i++) {
            // Bone 0 follows the target directly. Bone 1 chases 80% of bone 0's current angle plus
            // part of the target, so it lags and whips.
            float lead = i == 0 ? lean : Mathf.Clamp(_theta[0] * 0.8f + lean * 0.45f, -MaxLean, MaxLean);
            float w = Omega[i];
            // Damped spring w²·(target − θ) − 2ζw·θ′. Velocity is updated first and the new value
            // moves θ, which keeps the integration stable.
            _vel[i] += (w * w * (lead - _theta[i]) - 2f * Zeta[i] * w * _vel[i]) * dt;
            _theta[i] = Mathf.Clamp(_theta[i] + _vel[i] * dt, -MaxLean, MaxLean);
            int bi = _bones[i];
            // The lean is multiplied onto the current pose rotation, so it adds to the animation;
            // normalizing stops the quaternion drifting.
            skel.SetBonePoseRotation(bi, (skel.GetBonePoseRotation(bi) * new Quaternion(Vector3.Up, _theta[i] * _sign[i])).Normalized());
        }
    }
}
