using System;
using System.Collections.Generic;
using Godot;

namespace Evvelia.Client
{
    /// <summary>
    /// Skeleton modifier that layers procedural adjustments on top of whatever the AnimationPlayer
    /// posed this frame. On a human-shaped skeleton (found by its pelvis, thighs, calves and feet) it
    /// blends the lower body toward an authored clip, dips the pelvis for a crouch and re-solves the
    /// legs so the feet stay where they belong; other skeletons drive their feet through their own
    /// chain. Every body can flinch away from a hit and turn its head and neck by an extra yaw.
    /// </summary>
    public partial class AnimRig : SkeletonModifier3D
    {
        Skeleton3D _skel;
        Node3D _ground;
        int[] _lower = System.Array.Empty<int>();
        int _pelvis = -1, _spine = -1, _neck = -1, _head = -1;
        bool _humanoid;
        (int LThigh, int LCalf, int LFoot)[] _legs = System.Array.Empty<(int, int, int)>();
        public Animation LowerClip;
        public float LowerTime;
        public float LowerWeight;
        public float HeadYaw;
        public bool SlopeFeet;
        float _crouchDepth, _crouchT = -1f;
        (int, int, int)[] _feet = System.Array.Empty<(int, int, int)>();
        int _hips = -1;
        readonly float[] _ankleRest = new float[2];
        public readonly bool[] Planted = new bool[2];
        readonly float[] _lockW = new float[2];
        readonly bool[] _locked = new bool[2];
        readonly Vector3[] _lockAt = new Vector3[2];
        public bool FootLock;
        float _pelvisE, _stompT = -1f, _stompDepth;
        (int, float)[] _flinch = System.Array.Empty<(int, float)>();
        float _flinchT = -1f, _flinchAngle;
        Vector3 _flinchAxis;
        int _flinchHead = -1;
        public float CrouchNow { get; private set; }
        public const float CrouchSeconds = 0.4f;
        public const float StompDown = 0.06f, StompUp = 0.32f;
        const float SwingClear = 0.02f, SquashMin = 0.94f, StretchMax = 1.05f;
        public const float FlinchRise = 0.08f, FlinchRecover = 0.20f;
        const float ReleaseSeconds = 0.12f;
        static readonly Dictionary<ulong, Dictionary<int, (int Rot, int Pos)>> TrackCache = new();

        public static bool Disabled;

        public static AnimRig Attach(Skeleton3D skel, Node3D ground, bool humanoid, bool giant = false)
        {
            // The rig starts inactive. The caller switches it on while Needed is true.
            var rig = new AnimRig { Name = "AnimRig", _skel = skel, _ground = ground, _humanoid = humanoid, Active = false, Giant = giant };
            rig.Init();
            // InitFlinch must run after Init, because Init can clear _humanoid and the flinch bone
            // list depends on it.
            rig.InitFlinch();
            if (!humanoid) rig.InitFeet();
            skel.AddChild(rig);
            return rig;
        }

        void Init()
        {
            int B(string n) => _skel.FindBone(n);
            _head = B("Head");
            _neck = B("neck_01") is var n && n >= 0 ? n : B("Neck");
            if (!_humanoid) return;
            _pelvis = B("pelvis");
            _spine = B("spine_01");
            var legs = new List<(int, int, int)>();
            foreach (var side in new[] { "l", "r" })
            {
                int th = B("thigh_" + side);
                if (th < 0) continue;
                int ca = B("calf_" + side);
                if (ca < 0) continue;
                int fo = B("foot_" + side);
                if (fo < 0) continue;
                legs.Add((th, ca, fo));
            }
            _legs = legs.ToArray();
            // Anything short of a pelvis plus exactly two full leg chains falls back to the
            // non-human path. This also decides which flinch bone list InitFlinch picks later.
            if (_pelvis < 0 || _legs.Length != 2) { _humanoid = false; return; }
            var lower = new List<int> { _pelvis };
            for (int i = 0; i < _skel.GetBoneCount(); i++)
            {
                // Walks from each bone up to the root. A bone joins the lower body if it, or any
                // ancestor, is a thigh. The pelvis was added up front.
                for (int p = i; p >= 0; p = _skel.GetBoneParent(p))
                    if (Array.Exists(_legs, l => l.LThigh == p)) { lower.Add(i); break; }
            }
            _lower = lower.ToArray();
        }

        /// <summary>Start one dip: down over the first 18% of <see cref="CrouchSeconds"/>, back up
        /// over the rest, not symmetric — quick in, relaxed out reads as a bow rather than a
        /// blink.</summary>
        public void Crouch(float depth) { if (!_humanoid) return; _crouchT = 0; _crouchDepth = depth; }

        /// <summary>False while there's nothing to put on top of a running pose, so the caller can
        /// leave the rig off entirely.</summary>
        public bool Needed => LowerWeight > 0.001f && LowerClip != null || Mathf.Abs(HeadYaw) > 0.002f || _crouchT >= 0 || SlopeFeet || FlinchNeeded
            // The landing squash's release and a grounded nudge's settle ride on top of the base
            // blend — without this, a rig that's currently released (or has nothing else to do)
            // stops evaluating and the pelvis sticks wherever it landed.
            || _feet.Length == 2 && (FootLock || _stompT >= 0 || Mathf.Abs(_pelvisE) > 0.002f || _lockW[0] + _lockW[1] > 0.001f);

        public override void _ProcessModificationWithDelta(double delta)
        {
            float dt = (float)delta;
            if (_crouchT >= 0)
            {
                _crouchT += dt;
                // After CrouchSeconds the dip ends, with _crouchT back at -1, and CrouchNow reads
                // 0 this same frame.
                if (_crouchT > CrouchSeconds) _crouchT = -1;
            }
            var inv = _skel.GlobalTransform.AffineInverse();
            var up = (inv.Basis * Vector3.Up).Normalized();
            // This factor turns world lengths into skeleton units. For a skeleton scaled 2x in the
            // world, the inverse halves lengths and upS is 0.5, so a 0.1 m dip becomes 0.05
            // skeleton units.
            var upS = (inv.Basis * Vector3.Up).Length();
            Vector3[] tips = null;
            CrouchNow = 0;
            if (_crouchT >= 0)
            {
                float p = _crouchT / CrouchSeconds;
                // Quick dip, slow rise. At p = 0.09 the dip is half depth, and at 0.18 it is full.
                // At p = 0.59 the rise is (0.59 - 0.18) / 0.82 = 0.5, smoothstep gives 0.5, so the
                // dip is half depth again.
                CrouchNow = _crouchDepth * (p < 0.18f ? p / 0.18f : 1f - Mathf.SmoothStep(0, 1, (p - 0.18f) / 0.82f));
            }
            // Non-human feet are handled before everything else, so the flinch below tilts the
            // planted pose.
            if (!_humanoid && _feet.Length == 2) ProcessFeet(dt, inv, up, upS);
            var clip = LowerClip;
            if (_humanoid && clip != null && LowerWeight > 0.001f) ApplyLower(clip);
            if (_humanoid && (CrouchNow > 0.001f || SlopeFeet))
            {
                tips = new Vector3[_legs.Length];
                for (int i = 0; i < _legs.Length; i++) tips[i] = _skel.GetBoneGlobalPose(_legs[i].LFoot).Origin;
                if (SlopeFeet)
                {
                    float surf = _ground.GlobalPosition.Y;
                    var toSkel = _skel.GlobalTransform;
                    for (int i = 0; i < tips.Length; i++)
                    {
                        var w = toSkel * tips[i];
                        // The terrain offset from the ground node is limited to between 0.08 below
                        // and 0.3 above it, so a cliff edge cannot fling a foot far away.
                        float drop = Mathf.Clamp(WorldBuilder.HeightAt(w.X, w.Z) - surf, -0.08f, 0.3f);
                        tips[i] += up * drop * upS;
                    }
                }
                if (CrouchNow > 0.001f)
                {
                    var p = _skel.GetBonePosePosition(_pelvis);
                    int ppar = _skel.GetBoneParent(_pelvis);
                    // Pose positions are relative to the parent bone, so world-down is turned into
                    // the parent's frame first. Without that, a tilted parent would push the
                    // pelvis sideways.
                    var shift = (ppar < 0 ? -up : _skel.GetBoneGlobalPose(ppar).Basis.Inverse() * -up);
                    _skel.SetBonePosePosition(_pelvis, p + shift * CrouchNow * upS);
                }
                // The targets were read before the pelvis dropped, so solving the legs pulls the
                // feet back to where they stood before the dip, or onto the slope.
                foreach (var leg in _legs) SolveLeg(leg, tips[Array.IndexOf(_legs, leg)]);
            }
            // Flinch goes on top of the solved legs.
            ApplyFlinch(dt, inv);
            if (Mathf.Abs(HeadYaw) > 0.002f)
            {
                // The yaw is split between neck (40%) and head (60%) so the two read as one turn;
                // without a neck the head takes all of it.
                if (_neck >= 0) Turn(_neck, up, HeadYaw * 0.4f);
                // With a neck, the head takes 60% of the yaw. Without one, it takes all of it.
                if (_head >= 0) Turn(_head, up, HeadYaw * (_neck >= 0 ? 0.6f : 1f));
            }
        }

        void Turn(int bone, Vector3 axis, float angle)
        {
            var g = _skel.GetBoneGlobalPose(bone);
            // Rotating the global basis about an axis given in skeleton space keeps the bone's
            // origin in place. Only its orientation and its children swing.
            _skel.SetBoneGlobalPose(bone, new Transform3D(new Basis(axis, angle) * g.Basis, g.Origin));
        }

        // Blend the lower-body bones (pelvis and everything under the thighs) toward the clip's
        // pose at LowerTime by LowerWeight, then give spine_01 back the global rotation it had
        // before, so the upper body keeps its own orientation.
        void ApplyLower(Animation clip)
        {
            var tracks = LowerTracks(clip);
            // The spine's global pose is taken before the blend, because moving the pelvis would
            // carry the whole upper body with it.
            var prev = _spine >= 0 ? _skel.GetBoneGlobalPose(_spine) : default;
            // Weights above 1 are capped, so the clip is never overshot.
            float t = Mathf.Min(1f, LowerWeight);
            foreach (var b in _lower)
            {
                if (!tracks.TryGetValue(b, out var tr)) continue;
                if (tr.Rot >= 0)
                {
                    // Both sides are normalized before the slerp, since the posed and sampled
                    // quaternions may drift off unit length.
                    _skel.SetBonePoseRotation(b, _skel.GetBonePoseRotation(b).Normalized()
                        .Slerp(clip.RotationTrackInterpolate(tr.Rot, LowerTime).Normalized(), t));
                }
                if (tr.Pos >= 0)
                    _skel.SetBonePosePosition(b, _skel.GetBonePosePosition(b).Lerp(clip.PositionTrackInterpolate(tr.Pos, LowerTime), t));
            }
            if (_spine >= 0)
            {
                var g = _skel.GetBoneGlobalPose(_spine);
                _skel.SetBoneGlobalPose(_spine, new Transform3D(prev.Basis, g.Origin));
            }
        }

        /// <summary>Map our skeleton's bone indices to the clip's rotation and position tracks by
        /// bone name; built once per clip and skeleton size, then cached.</summary>
        Dictionary<int, (int Rot, int Pos)> LowerTracks(Animation clip)
        {
            // The key mixes the clip's instance id with the bone count shifted into the top 16
            // bits, so one clip on skeletons with different bone counts gets a separate map. The
            // cache is static and shared by every rig.
            ulong key = clip.GetInstanceId() ^ ((ulong)_skel.GetBoneCount() << 48);
            if (TrackCache.TryGetValue(key, out var map)) return map;
            map = new Dictionary<int, (int, int)>();
            for (int t = 0; t < clip.GetTrackCount(); t++)
            {
                var ty = clip.TrackGetType(t);
                if (ty != Animation.TrackType.Rotation3D && ty != Animation.TrackType.Position3D) continue;
                // The bone name is the subname part of the track path. Tracks for bones this
                // skeleton lacks are dropped.
                int b = _skel.FindBone(clip.TrackGetPath(t).GetConcatenatedSubNames());
                if (b < 0) continue;
                (int Rot, int Pos) cur = map.GetValueOrDefault(b, (-1, -1));
                // A bone can have one rotation track and one position track. Each fills its own
                // slot, and -1 means no track.
                map[b] = ty == Animation.TrackType.Rotation3D ? (t, cur.Pos) : (cur.Rot, t);
            }
            return TrackCache[key] = map;
        }

        void SolveLeg((int LThigh, int LCalf, int LFoot) leg, Vector3 target)
        {
            var tg = _skel.GetBoneGlobalPose(leg.LThigh);
            var cg = _skel.GetBoneGlobalPose(leg.LCalf);
            var fg = _skel.GetBoneGlobalPose(leg.LFoot);
            var hip = tg.Origin; var knee = cg.Origin; var foot = fg.Origin;
            float l1 = (knee - hip).Length(), l2 = (foot - knee).Length();
            if (l1 < 1e-5f || l2 < 1e-5f) return;
            var tgt = (target - hip).Length();
            // The distance is held inside the reachable range. Stopping at 0.999 of full length
            // keeps the knee from locking straight, which would leave no bend plane.
            tgt = Mathf.Clamp(tgt, Mathf.Abs(l1 - l2) + 1e-4f, (l1 + l2) * 0.999f);
            // Keep the authored knee bend: pick the leg-plane normal from the current knee triangle;
            // if the leg is straight, fall back to the thigh's local X.
            var n = (knee - hip).Cross(foot - knee);
            if (n.LengthSquared() < 1e-10f) n = tg.Basis.X;
            n = n.Normalized();
            // Bend the shank about the knee by the change in knee angle; of the two directions, take
            // the one that ends up closest to the knee angle that reaches the target.
            float cosJoint = Mathf.Clamp((l1 * l1 + l2 * l2 - tgt * tgt) / (2f * l1 * l2), -1f, 1f);
            float cosNow = (hip - knee).Normalized().AngleTo((foot - knee).Normalized());
            float kneeAngle = Mathf.Acos(cosJoint);
            float delta = kneeAngle - cosNow;
            var q1 = new Basis(n, delta);
            var q2 = new Basis(n, -delta);
            var k1 = knee + q1 * (foot - knee);
            var k2 = knee + q2 * (foot - knee);
            var idealDir = (hip - knee).Normalized();
            var kickV = (target - hip).Normalized();
            float err1 = Mathf.Abs(idealDir.AngleTo((k1 - knee).Normalized()) - kneeAngle);
            float err2 = Mathf.Abs(idealDir.AngleTo((k2 - knee).Normalized()) - kneeAngle);
            Basis bestRot;
            Vector3 bestK;
            // When both errors are equal, the positive rotation wins.
            if (err1 <= err2) { bestRot = q1; bestK = k1; }
            else { bestRot = q2; bestK = k2; }
            // calf: bend at the knee
            _skel.SetBoneGlobalPose(leg.LCalf, new Transform3D(bestRot * cg.Basis, knee));
            var a = (bestK - hip).Normalized();
            var b = kickV;
            var c = a.Cross(b);
            // thigh: shortest swing that carries the bent foot position onto (target - hip).
            if (c.LengthSquared() > 1e-10f)
            {
                var aim = new Basis(c.Normalized(), a.AngleTo(b));
                _skel.SetBoneGlobalPose(leg.LThigh, new Transform3D(aim * tg.Basis, hip));
            }
            // The foot keeps its previous global rotation at its new position.
            var after = _skel.GetBoneGlobalPose(leg.LFoot);
            // The calf and thigh swings carried the foot's rotation along with them. Restoring the
            // old basis keeps the sole's angle as it was.
            _skel.SetBoneGlobalPose(leg.LFoot, new Transform3D(fg.Basis, after.Origin));
        }

        // ---------------- feet ----------------

        /// <summary>Whether both foot chains were found.</summary>
        public bool HasFeet => _feet.Length == 2;
        /// <summary>
        /// The rest height is stored in ground-local units. Multiplying by the ground's Y scale
        /// turns it into world height.
        /// </summary>
        public float AnkleRest(int side) => !HasFeet ? 0 : _ankleRest[side] * (_ground.GlobalTransform.Basis.Y.Length());

        public float PelvisNow { get; private set; }
        public float StompNow { get; private set; }

        void InitFeet()
        {
            int lFoot = _skel.FindBone("Foot.L"), rFoot = _skel.FindBone("Foot.R");
            if (lFoot < 0 || rFoot < 0) return;
            int lAnkle = _skel.GetBoneParent(lFoot), rAnkle = _skel.GetBoneParent(rFoot);
            if (lAnkle < 0 || rAnkle < 0) return;
            int lShin = _skel.GetBoneParent(lAnkle), rShin = _skel.GetBoneParent(rAnkle);
            if (lShin < 0 || rShin < 0) return;
            // Either both ankles hang from one shared parent, which is then the hips, or the two
            // shins share a parent one step further up; any other shape gets no foot handling.
            if (lShin == rShin)
            {
                // Here the ankles hang straight off the shared parent, so the middle slot of each
                // chain is -1.
                _hips = lShin;
                _feet = new[] { (lAnkle, -1, lFoot), (rAnkle, -1, rFoot) };
            }
            else
            {
                int lUp = _skel.GetBoneParent(lShin), rUp = _skel.GetBoneParent(rShin);
                // Both shins need the same grandparent. Otherwise _feet stays empty and HasFeet is
                // false.
                if (lUp < 0 || lUp != rUp) return;
                _hips = lUp;
                _feet = new[] { (lShin, lAnkle, lFoot), (rShin, rAnkle, rFoot) };
            }
            var toSkel = Models.RelativeTo(_ground, _skel);
            // This records each foot's rest height above the ground node, in the ground's own
            // space, measured once at rest pose.
            for (int s = 0; s < 2; s++) _ankleRest[s] = (toSkel * _skel.GetBoneGlobalRest(_feet[s].Item3)).Origin.Y;
        }

        /// <summary>Non-human feet: a foot the animator marks as planted is pinned where it touched
        /// down (on the terrain under it) and let go again over <see cref="ReleaseSeconds"/>; a
        /// swinging foot keeps <see cref="SwingClear"/> above the ground. The hips come down as far
        /// as a pinned foot needs to stay within reach, plus any stomp dip.</summary>
        void ProcessFeet(float dt, Transform3D inv, Vector3 up, float upS)
        {
            var toWorld = _skel.GlobalTransform;
            float gy = _ground.GlobalTransform.Basis.Y.Length();
            StompNow = 0;
            if (_stompT >= 0)
            {
                _stompT += dt;
                // Down over StompDown, back up over StompUp, then the dip is over.
                if (_stompT > StompDown + StompUp) _stompT = -1;
                else StompNow = _stompDepth * (_stompT < StompDown
                    ? Mathf.SmoothStep(0, 1, _stompT / StompDown)
                    : 1 - Mathf.SmoothStep(0, 1, (_stompT - StompDown) / StompUp));
            }
            var want = new Vector3[2];
            float need = 0;
            for (int s = 0; s < 2; s++)
            {
                var (top, _, foot) = _feet[s];
                var posed = toWorld * _skel.GetBoneGlobalPose(foot).Origin;
                float rest = _ankleRest[s] * gy;
                bool plant = FootLock && Planted[s];
                // The touch-down spot is taken once, when the foot plants; it is kept while the
                // pin fades out, so a lifted foot eases back into its clip.
                if (plant && !_locked[s]) _lockAt[s] = posed;
                _locked[s] = plant;
                _lockW[s] = Mathf.MoveToward(_lockW[s], plant ? 1f : 0f, dt / ReleaseSeconds);
                var w = posed;
                if (_lockW[s] > 0.001f)
                    w = posed.Lerp(new Vector3(_lockAt[s].X, GroundY(_lockAt[s]) + rest, _lockAt[s].Z), _lockW[s]);
                else
                {
                    // A free foot is only ever lifted: onto the terrain, and clear of it mid-swing.
                    float floor = GroundY(posed) + rest + (FootLock ? SwingClear : 0);
                    if (w.Y < floor) w.Y = floor;
                }
                want[s] = w;
                // Reach is the posed leg length, stretched as far as AimLeg allows.
                var hip = toWorld * _skel.GetBoneGlobalPose(top).Origin;
                float reach = hip.DistanceTo(posed) * StretchMax;
                float d = hip.DistanceTo(w);
                if (d > reach) need = Mathf.Max(need, Mathf.Min(d - reach, rest + 0.3f));
            }
            // The hips settle towards what the pinned feet need instead of jumping there; a
            // near-zero error snaps to 0 so the rig can turn off.
            _pelvisE = Mathf.Lerp(_pelvisE, need, 1f - Mathf.Exp(-dt * 12f));
            if (Mathf.Abs(_pelvisE) < 0.002f && need == 0) _pelvisE = 0;
            PelvisNow = _pelvisE + StompNow;
            if (_hips >= 0 && PelvisNow > 0.0005f)
            {
                var p = _skel.GetBonePosePosition(_hips);
                int ppar = _skel.GetBoneParent(_hips);
                // As in the crouch: world-down turned into the parent's frame, in skeleton units.
                var shift = ppar < 0 ? -up : _skel.GetBoneGlobalPose(ppar).Basis.Inverse() * -up;
                _skel.SetBonePosePosition(_hips, p + shift * PelvisNow * upS);
            }
            // The targets were taken before the hips moved, so aiming the legs keeps the feet there.
            for (int s = 0; s < 2; s++) AimLeg(_feet[s].Item1, _feet[s].Item3, inv * want[s]);
        }

        /// <summary>One downward displacement of the pelvis, eased over <see cref="StompDown"/>
        /// then back over <see cref="StompUp"/>.</summary>
        public void Stomp(float depth) { if (!HasFeet || depth <= 0) return; _stompT = 0; _stompDepth = depth; }

        /// <summary>
        /// A locked foot reports its stored spot, with the height re-read from the terrain and the
        /// same clamp as GroundY. An unlocked foot reports the posed foot position minus its rest
        /// height.
        /// </summary>
        public Vector3 SoleWorld(int side) => !HasFeet ? _ground.GlobalPosition
            : _locked[side] ? new Vector3(_lockAt[side].X, GroundY(_lockAt[side]), _lockAt[side].Z)
            : _skel.GlobalTransform * _skel.GetBoneGlobalPose(_feet[side].Item3).Origin
                - Vector3.Up * _ankleRest[side] * _ground.GlobalTransform.Basis.Y.Length();

        float GroundY(Vector3 at)
        {
            float surf = _ground.GlobalPosition.Y;
            return surf + Mathf.Clamp(WorldBuilder.HeightAt(at.X, at.Z) - surf, -0.08f, 0.3f);
        }

        /// <summary>Aim <paramref name="top"/> so <paramref name="foot"/> points at the target,
        /// stretch or squash it within <see cref="SquashMin"/>..<see cref="StretchMax"/> to reach,
        /// and keep the foot's own global rotation at its new position.</summary>
        void AimLeg(int top, int foot, Vector3 target)
        {
            var fg = _skel.GetBoneGlobalPose(foot);
            var hip = _skel.GetBoneGlobalPose(top).Origin;
            Turn(top, foot, hip, target);
            var seg = _skel.GetBoneGlobalPose(foot).Origin - hip;
            // For example, a target 1.1 from the hip with a segment of 1.0 gives 1.1, which is
            // clamped to 1.05. The foot then falls short rather than the limb stretching further.
            float f = Mathf.Clamp((target - hip).Length() / Mathf.Max(1e-6f, seg.Length()), SquashMin, StretchMax);
            if (Mathf.Abs(f - 1) > 1e-4f)
            {
                var s = _skel.GetBonePoseScale(top);
                _skel.SetBonePoseScale(top, new Vector3(s.X, s.Y * f, s.Z));
                // Scaling along the bone's Y can move the foot off the aimed line when the foot
                // does not lie on that axis, so the aim is redone.
                Turn(top, foot, hip, target);
            }
            var after = _skel.GetBoneGlobalPose(foot);
            _skel.SetBoneGlobalPose(foot, new Transform3D(fg.Basis, after.Origin));
        }

        /// <summary>Rotate <paramref name="top"/>'s whole global pose by the shortest arc that
        /// carries <paramref name="foot"/>'s direction from <paramref name="hip"/> onto the
        /// direction of <paramref name="target"/>.</summary>
        void Turn(int top, int foot, Vector3 hip, Vector3 target)
        {
            var have = _skel.GetBoneGlobalPose(foot).Origin - hip;
            var aim = target - hip;
            var c = have.Cross(aim);
            // This does nothing for zero-length vectors, or when the foot already points at the
            // target.
            if (have.LengthSquared() < 1e-10f || aim.LengthSquared() < 1e-10f || c.LengthSquared() < 1e-14f) return;
            var g = _skel.GetBoneGlobalPose(top);
            _skel.SetBoneGlobalPose(top, new Transform3D(new Basis(c.Normalized(), have.AngleTo(aim)) * g.Basis, g.Origin));
        }

        // ---------------- flinch ----------------

        public float FlinchNow { get; private set; }
        public float FlinchHeadShift { get; private set; }
        /// <summary>A large body: without a humanoid skeleton it flinches through Body and Head
        /// only, and always at half the angle.</summary>
        public bool Giant { get; set; }
        public bool CanFlinch => _flinch.Length != 0;
        bool FlinchNeeded => _flinchT >= 0;

        void InitFlinch()
        {
            var spec = _humanoid
                ? new[] { ("spine_01", .30f), ("spine_02", .30f), ("spine_03", 0.20f), ("neck_01", .10f), ("Head", .10f) }
                : Giant
                ? new[] { ("Body", .7f), ("Head", .3f) }
                : new[] { ("Torso3", .25f), ("Neck1", .30f), ("Neck2", 0.20f), ("Abdomen", .30f), ("Torso", .35f), ("Neck", .15f), ("spine_02", .35f), ("spine_03", .30f), ("neck_01", .10f), ("Head", 0.20f) };
            var list = new List<(int, float)>();
            foreach (var (name, w) in spec)
            {
                int b = _skel.FindBone(name);
                // A bone found under two names keeps only its first weight.
                if (b >= 0 && list.TrueForAll(x => x.Item1 != b)) list.Add((b, w));
            }
            float sum = 0; foreach (var (_, w) in list) sum += w;
            // Weights are normalized to sum to 1. A giant with only Body found gets the whole
            // angle on Body.
            _flinch = sum > 0 ? Array.ConvertAll(list.ToArray(), x => (x.Item1, x.Item2 / sum)) : Array.ConvertAll(Array.Empty<(int, float)>(), x => x);
            _flinchHead = _skel.FindBone("Head");
            // Without a Head bone, the last bone in the flinch list stands in for measuring the
            // head shift.
            if (_flinchHead < 0 && _flinch.Length > 0) _flinchHead = _flinch[^1].Item1;
        }

        /// <summary>Lift and rotate about a horizontal axis through the chest, away from the
        /// impact. Cancels whatever is running — a second hit does not queue behind the first.</summary>
        public void Flinch(Vector3 away, float angle)
        {
            if (_flinch.Length == 0) return;
            away.Y = 0;
            if (away.LengthSquared() < 1e-6f) return;
            // A hit with no horizontal direction gives no tilt axis, so it is ignored.
            var axis = Vector3.Up.Cross(away.Normalized());
            if (axis.LengthSquared() < 1e-6f) return;
            // A hit landing mid-flinch keeps at least the angle still in flight, so the pose never
            // loses magnitude in one jump.
            float carry = _flinchT >= 0 ? _flinchAngle * FlinchEnvelope(_flinchT) : 0;
            _flinchAxis = axis.Normalized();
            // The giant halving applies to the new hit only. The carried angle is kept as it is.
            _flinchAngle = Mathf.Max(angle * (Giant ? .5f : 1), carry);
            _flinchT = 0;
        }

        /// <summary>0→1→0, fast in and slower out; 0 once finished. <paramref name="t"/> is seconds
        /// since the hit.</summary>
        public static float FlinchEnvelope(float t)
        {
            if (t <= 0) return 0;
            // A quarter sine gives the rise. At t = 0.04 the value is sin(π/4), about 0.71.
            if (t < FlinchRise) return Mathf.Sin(t / FlinchRise * Mathf.Pi * .5f);
            // The rise lasts 0.08 s and the recovery 0.20 s, so the whole flinch is over after
            // 0.28 s.
            float u = (t - FlinchRise) / FlinchRecover;
            return u >= 1 ? 0 : 1 - Mathf.SmoothStep(0, 1, u);
        }

        /// <summary>Abandon an in-flight flinch at once.</summary>
        public void StopFlinch() => _flinchT = -1;

        void ApplyFlinch(float dt, Transform3D inv)
        {
            FlinchNow = 0; FlinchHeadShift = 0;
            if (_flinchT < 0) return;
            _flinchT += dt;
            // Past the end of the envelope the flinch clears itself, so Needed can turn false.
            if (_flinchT > FlinchRise + FlinchRecover) { _flinchT = -1; return; }
            float env = _flinchAngle * FlinchEnvelope(_flinchT);
            // Near-zero angles skip the bone writes, and FlinchNow stays 0.
            if (env < 1e-4f) return;
            // The axis was stored in world space and is turned into skeleton space here.
            var here = (inv.Basis * _flinchAxis).Normalized();
            var head0 = _flinchHead >= 0 ? _skel.GetBoneGlobalPose(_flinchHead).Origin : Vector3.Zero;
            // Each bone turns by its share of the angle. The shares sum to the full angle down the
            // chain.
            foreach (var (b, w) in _flinch) Turn(b, here, env * w);
            FlinchNow = env;
            if (_flinchHead >= 0)
            {
                float upS = (inv.Basis * Vector3.Up).Length();
                // Dividing by upS turns the skeleton-space head movement back into world units.
                FlinchHeadShift = (_skel.GetBoneGlobalPose(_flinchHead).Origin - head0).Length() / Mathf.Max(upS, 1e-5f);
            }
        }
    }
}
