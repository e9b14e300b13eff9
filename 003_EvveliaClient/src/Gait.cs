/*
 * Samples skeletal animation clips by posing bones from their rest transforms plus interpolated
 * position, rotation and scale tracks, composing them parent-first, and carrying the result into
 * the model root's space. Measure poses the whole skeleton 49 times and derives a ground speed
 * from the low points FootPoints picks, the phase where a left foot first becomes lowest, and a
 * strike phase. Steps and HoofSteps sample only the leg chains, more densely, and return contact
 * intervals for two feet or four hooves. Every result is cached in a static dictionary keyed by
 * the clip's instance id, so later calls return the stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Stride and contact-phase measurement from the animation curves, taken in
/// the model root's space.
/// </summary>
public static class Gait
{
    /// <summary>
    /// Measure results are keyed only by the animation's instance id, so the first skeleton
    /// measured with a clip decides the result returned for that clip on any skeleton.
    /// </summary>
    private static readonly Dictionary<ulong, Info> Cache = new();
    /// <summary>
    /// Shared by Steps and HoofSteps. Both keys mix in the bone count, and HoofSteps also mixes in
    /// a constant, so for the same clip and skeleton the two keys always differ.
    /// </summary>
    private static readonly Dictionary<ulong, Step[]> StepCache = new();
    /// <summary>
    /// Measure poses the clip at Samples + 1 evenly spaced times, from 0 to the clip length
    /// inclusive; a 1.2 s clip gets one pose every 0.025 s.
    /// </summary>
    private const int Samples = 48;

    /// <summary>
    /// A hoof within this height of its lowest position counts as planted.
    /// </summary>
    public const float HoofContactEps = 0.012f;

    /// <summary>
    /// How far above its lowest position a hoof has to rise before
    /// <see cref="HoofSteps"/> counts it as lifted.
    /// </summary>
    public const float HoofLiftEps = 0.04f;

    /// <summary>Gait of one animation.</summary>
    /// <param name="Speed">Ground speed in meters/second, 0 when no steady foot motion was found.</param>
    /// <param name="LeftContact">Phase in <c>[0,1]</c> at which a left foot first becomes the lowest.</param>
    /// <param name="Impact">Phase in <c>[0,1]</c> of the strike.</param>
    public readonly record struct Info(float Speed, float LeftContact, float Impact);

    /// <summary>A contact interval of one foot, as phases within the loop.</summary>
    public readonly record struct Step(int Side, float Down, float Up)
    {
        /// <summary>Whether <paramref name="phase"/> lies in this contact, which may wrap past the loop's end.</summary>
        public bool Contains(float phase)
        {
            // When Down > Up the interval wraps: Down 0.9 and Up 0.1 contain 0.95 and 0.05 but not
            // 0.5. Up is exclusive, so Down == Up contains nothing.
            return Down <= Up
                ? phase >= Down && phase < Up
                : phase >= Down || phase < Up;
        }
    }

    /// <summary>
    /// Gait of <paramref name="anim"/> on the model's own skeleton: the ground
    /// speed of its foot points, the phase at which a left foot is planted and
    /// the impact phase. Measured once per animation.
    /// </summary>
    public static Info Measure(Skeleton3D skel, Node3D modelRoot, Animation anim)
    {
        ulong key = anim.GetInstanceId();
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // Compute returns default (all zeros) for an empty skeleton, a clip of 0.05 s or less, or
        // a clip with no bone transform tracks, and that zero result is cached like any other.
        var measured = Compute(skel, modelRoot, anim);
        return Cache[key] = measured;
    }

    /// <summary>
    /// Poses every bone at each sample, then reads three values from the poses: a median of low
    /// foot-point horizontal speeds, the first sample where a left foot point becomes the lowest,
    /// and the sample of the largest hand spread or motion.
    /// </summary>
    private static Info Compute(Skeleton3D skel, Node3D modelRoot, Animation anim)
    {
        int n = skel.GetBoneCount();
        float len = (float)anim.Length;
        if (n == 0 || len <= 0.05f)
        {
            return default;
        }

        var tracks = new List<(int Idx, int Bone, Animation.TrackType Type)>();
        for (int t = 0; t < anim.GetTrackCount(); t++)
        {
            var type = anim.TrackGetType(t);
            if (type == Animation.TrackType.Position3D
                || type == Animation.TrackType.Rotation3D
                || type == Animation.TrackType.Scale3D)
            {
                // Tracks are matched to bones by the subname part of their node path; a track
                // naming no bone of this skeleton is dropped.
                int bone = skel.FindBone(anim.TrackGetPath(t).GetConcatenatedSubNames());
                if (bone >= 0)
                {
                    tracks.Add((t, bone, type));
                }
            }
        }
        if (tracks.Count == 0)
        {
            return default;
        }

        // Transform that carries skeleton-space poses into the model root's space; every position
        // recorded below is multiplied by it.
        var root = Models.RelativeTo(modelRoot, skel);
        var feet = FootPoints(skel, root);
        // Right-hand bone index, -1 when absent; it chooses which impact measure is used below.
        int handBone = skel.FindBone("hand_r");

        // Rest pose split into position, rotation and scale.
        var restPos = new Vector3[n];
        var restRot = new Quaternion[n];
        var restScale = new Vector3[n];
        for (int b = 0; b < n; b++)
        {
            var r = skel.GetBoneRest(b);
            restPos[b] = r.Origin;
            restRot[b] = r.Basis.GetRotationQuaternion();
            restScale[b] = r.Basis.Scale;
        }
        // Breadth-first from the roots, so the per-sample loop composes each parent before its
        // children.
        var order = BoneOrder(skel);
        var parents = Enumerable.Range(0, n).Select(skel.GetBoneParent).ToArray();
        // Bone origins and foot points in the model root's space, per sample.
        var org = new Vector3[Samples + 1, n];
        // Despite its name, this holds the FootPoints positions, per sample and per point, in root
        // space.
        var hand = new Vector3[Samples + 1, feet.Length];
        var pos = new Vector3[n];
        var rot = new Quaternion[n];
        var scale = new Vector3[n];
        var xf = new Transform3D[n];
        for (int i = 0; i <= Samples; i++)
        {
            float t = len * i / Samples;
            // Each sample restarts from the rest pose, so any component without a track keeps its
            // rest value rather than the previous sample's.
            Array.Copy(restPos, pos, n);
            Array.Copy(restRot, rot, n);
            Array.Copy(restScale, scale, n);
            foreach (var (idx, bone, type) in tracks)
            {
                if (type == Animation.TrackType.Position3D)
                {
                    pos[bone] = anim.PositionTrackInterpolate(idx, t);
                }
                else if (type == Animation.TrackType.Rotation3D)
                {
                    // Normalized so the Basis built from it is a pure rotation; scale comes only
                    // from the scale component.
                    rot[bone] = anim.RotationTrackInterpolate(idx, t).Normalized();
                }
                else
                {
                    scale[bone] = anim.ScaleTrackInterpolate(idx, t);
                }
            }
            foreach (int b in order)
            {
                xf[b] = new Transform3D(new Basis(rot[b]).Scaled(scale[b]), pos[b]);
                int par = parents[b];
                // The parent's global transform is already final for this sample because of the
                // breadth-first order; roots keep their local transform.
                xf[b] = par >= 0 ? xf[par] * xf[b] : xf[b];
                org[i, b] = (root * xf[b]).Origin;
            }
            for (int f = 0; f < feet.Length; f++)
            {
                // The offset is applied in the bone's global frame, so an offset point moves
                // rigidly with its bone.
                hand[i, f] = root * (xf[feet[f].Bone] * feet[f].Offset);
            }
        }

        // Ground speed over the frames where a foot point is near its lowest height.
        float dt = len / Samples;
        var fore = new List<float>();
        float left = -1;
        // The contact band is 0.02 divided by the root's Y scale, with the scale floored at 0.05;
        // a root scale of 0.5 gives a band of 0.04 in root space.
        float minHeight = 0.02f / Mathf.Max(0.05f, modelRoot.Scale.Y);
        for (int f = 0; f < feet.Length; f++)
        {
            float low = float.MaxValue;
            for (int i = 0; i <= Samples; i++)
            {
                low = Mathf.Min(low, hand[i, f].Y);
            }
            // Only pairs of consecutive samples that both lie in the band count. Each added value
            // is the horizontal distance a planted point slides in one step, divided by the step
            // time.
            for (int i = 0; i < Samples; i++)
            {
                if (hand[i, f].Y - low < minHeight && hand[i + 1, f].Y - low < minHeight)
                {
                    var d = hand[i + 1, f] - hand[i, f];
                    fore.Add(new Vector2(d.X, d.Z).Length() / dt);
                }
            }
        }

        // Left contact: the first frame at which a left foot point becomes the lowest.
        bool prev = false;
        // The first change from a non-left lowest point to a left one at i > 0 sets left. A left
        // point already lowest at sample 0 counts only when it becomes lowest again later. Without
        // such a change left stays -1, which the return clamps to 0.
        for (int i = 0; i < Samples && feet.Length > 0; i++)
        {
            int lowest = 0;
            for (int f = 1; f < feet.Length; f++)
            {
                // The strict comparison keeps the earlier foot point on ties.
                if (hand[i, f].Y < hand[i, lowest].Y)
                {
                    lowest = f;
                }
            }
            bool cur = feet[lowest].Left;
            if (cur && !prev && left < 0 && i > 0)
            {
                left = i / (float)Samples;
            }
            prev = cur;
        }

        fore.Sort();
        // Speed needs at least eight values whose p75 is no more than 1.6 times p25. With eight
        // sorted values, fore[2] = 1.0 and fore[6] = 1.5 pass and give fore[4], while fore[6] =
        // 2.0 gives 0.
        float speed = fore.Count >= 8 && fore[fore.Count * 3 / 4] <= 1.6f * fore[fore.Count / 4]
            ? fore[fore.Count / 2] : 0;

        // Setting the GAIT_DEBUG environment variable prints the chosen foot bones, with an
        // asterisk marking offset points, plus the value count, p25, the speed and the clip
        // length.
        if (OS.HasEnvironment("GAIT_DEBUG"))
        {
            string which = string.Join(",", feet.Select(f =>
                skel.GetBoneName(f.Bone) + (f.Offset == Vector3.Zero ? "" : "*")));
            GD.Print($"[gait] {anim.ResourceName} {skel.GetParent()?.Name}: feet={which} "
                + $"n={fore.Count} p25={(fore.Count > 0 ? fore[fore.Count / 4] : 0):0.00} "
                + $"speed={speed:0.00} len={len:0.00}");
        }

        // Impact: the frame where the striking hand moves fastest. Shoot, Power
        // and Bow clips are two-handed.
        int handL = skel.FindBone("hand_l");
        string an = anim.ResourceName.ToString();
        // Two-handed mode needs both hand bones and a clip name containing one of these words;
        // otherwise the right hand's motion is used.
        bool throws = handBone >= 0 && handL >= 0
            && (an.Contains("Shoot") || an.Contains("Power") || an.Contains("Bow"));
        float beat = -1, impact = 0.45f;
        // The scan starts at sample 4. Because i + 1 reaches at most 48, the Samples + 1 arrays
        // always hold the central difference.
        for (int i = 4; i < Samples; i++)
        {
            // Two-handed moves measure the spread between the hands; otherwise
            // the right hand's travel, or the fastest bone without one.
            float v;
            if (throws)
            {
                // The spread is a distance rather than a speed, so the peak falls where the hands
                // are farthest apart.
                v = (org[i, handBone] - org[i, handL]).Length();
            }
            else if (handBone >= 0)
            {
                // A central difference over two sample steps, proportional to the hand's speed at
                // sample i.
                v = (org[i + 1, handBone] - org[i - 1, handBone]).Length();
            }
            else
            {
                v = 0;
                for (int b = 0; b < n; b++)
                {
                    if (parents[b] >= 0)
                    {
                        v = Mathf.Max(v, (org[i + 1, b] - org[i - 1, b]).Length());
                    }
                }
            }
            // The strict > keeps the earliest of equal peaks, and beat starting at -1 makes sure
            // the first sample sets a value. Two-handed peaks are shifted one sample later, so a
            // peak at i = 20 gives 21/48 ≈ 0.44.
            if (v > beat)
            {
                (beat, impact) = (v, (i + (throws ? 1 : 0)) / (float)Samples);
            }
        }

        // Impact is clamped to [0.12, 0.8], so a peak at i = 4 (≈0.083) becomes 0.12.
        return new Info(speed, Mathf.Max(0, left), Mathf.Clamp(impact, 0.12f, 0.8f));
    }

    /// <summary>Lower-leg and hoof bone names of the four-legged rigs.</summary>
    public static readonly (string Lower, string Hoof)[] Hooves =
    {
        ("FrontLowLeg.L", "FrontFoot.L"), ("FrontLowLeg.R", "FrontFoot.R"),
        ("BackLowLeg.L", "BackFoot.L"), ("BackLowLeg.R", "BackFoot.R"),
    };

    /// <summary>Contact intervals of the left and right foot, cached per animation and skeleton.</summary>
    public static Step[] Steps(Skeleton3D skel, Node3D modelRoot, Animation anim)
    {
        // The bone count, shifted into the high bits, separates entries for the same clip on
        // skeletons with different bone counts.
        ulong key = anim.GetInstanceId() ^ ((ulong)skel.GetBoneCount() << 52);
        if (StepCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        return StepCache[key] = ComputeSteps(skel, modelRoot, anim);
    }

    /// <summary>
    /// Samples the Foot.L and Foot.R origins densely and marks the samples where a foot is low and
    /// moving backward against the rest toe direction. Each wrapped run of two or more marked
    /// samples becomes a Step, with side 0 for left and 1 for right.
    /// </summary>
    private static Step[] ComputeSteps(Skeleton3D skel, Node3D modelRoot, Animation anim)
    {
        var legs = new[] { skel.FindBone("Foot.L"), skel.FindBone("Foot.R") };
        var toes = new[] { skel.FindBone("Toe.L"), skel.FindBone("Toe.R") };
        float len = (float)anim.Length;
        // A missing foot or toe bone, or a clip of 0.05 s or less, gives an empty array, which is
        // cached as well.
        if (legs.Any(b => b < 0) || toes.Any(b => b < 0) || len <= 0.05f)
        {
            return Array.Empty<Step>();
        }

        // Only the feet's own chains have to be sampled: the contact test reads
        // the foot bones alone.
        int n = skel.GetBoneCount();
        var parents = Enumerable.Range(0, n).Select(skel.GetBoneParent).ToArray();
        var chain = new List<int>();
        foreach (int leg in legs)
        {
            for (int b = leg; b >= 0; b = parents[b])
            {
                if (!chain.Contains(b))
                {
                    chain.Add(b);
                }
            }
        }
        // Sorting by depth puts each parent before its children, so the composition below reads
        // finished parent transforms.
        chain.Sort((a, b) => Depth(parents, a).CompareTo(Depth(parents, b)));

        // Transform tracks on those chains.
        var tracks = new List<(int Idx, int Bone, Animation.TrackType Type)>();
        for (int t = 0; t < anim.GetTrackCount(); t++)
        {
            var type = anim.TrackGetType(t);
            if (type == Animation.TrackType.Position3D
                || type == Animation.TrackType.Rotation3D
                || type == Animation.TrackType.Scale3D)
            {
                int bone = skel.FindBone(anim.TrackGetPath(t).GetConcatenatedSubNames());
                if (bone >= 0 && chain.Contains(bone))
                {
                    tracks.Add((t, bone, type));
                }
            }
        }

        var root = Models.RelativeTo(modelRoot, skel);
        // Forward is the left foot-to-toe vector of the rest pose, flattened to the horizontal
        // plane. When that horizontal part is near zero, forward falls back to +Z.
        var d = (root * skel.GetBoneGlobalRest(toes[0])).Origin
              - (root * skel.GetBoneGlobalRest(legs[0])).Origin;
        var ahead = new Vector2(d.X, d.Z);
        if (ahead.LengthSquared() < 1e-8f)
        {
            ahead = new Vector2(0, 1);
        }
        ahead = ahead.Normalized();

        // About 120 samples per second, clamped to 60–480: a 1 s clip gets 120, a 0.3 s clip 60
        // and a 5 s clip 480.
        int samples = Mathf.Clamp(Mathf.RoundToInt(len * 120), 60, 480);
        var toe = new Vector3[2, samples];
        var bones = new Transform3D[n];
        for (int i = 0; i < samples; ++i)
        {
            float t = len * i / samples;
            foreach (int b in chain)
            {
                // Rest values are reread for each bone and sample, and each track is checked
                // against each chain bone, with later matching tracks overriding earlier ones.
                var r = skel.GetBoneRest(b);
                var p = r.Origin;
                var sc = r.Basis.Scale;
                var orient = r.Basis.GetRotationQuaternion();
                foreach (var (idx, bone, type) in tracks)
                {
                    if (bone == b)
                    {
                        if (type == Animation.TrackType.Position3D)
                        {
                            p = anim.PositionTrackInterpolate(idx, t);
                        }
                        else if (type == Animation.TrackType.Rotation3D)
                        {
                            orient = anim.RotationTrackInterpolate(idx, t).Normalized();
                        }
                        else
                        {
                            sc = anim.ScaleTrackInterpolate(idx, t);
                        }
                    }
                }
                var local = new Transform3D(new Basis(orient).Scaled(sc), p);
                // Chain roots keep their local transform, and the depth sort ensures
                // bones[parents[b]] is already set for this sample.
                bones[b] = parents[b] >= 0 ? bones[parents[b]] * local : local;
            }
            for (int s = 0; s < 2; ++s)
            {
                // The toe array holds the foot bones' origins; the toe bones serve only to set the
                // forward direction.
                toe[s, i] = (root * bones[legs[s]]).Origin;
            }
        }

        var steps = new List<Step>();
        for (int s = 0; s < 2; ++s)
        {
            // A foot is in contact in the lowest quarter of its travel while it
            // moves backward.
            float low = float.MaxValue, high = float.MinValue;
            for (int i = 0; i < samples; ++i)
            {
                low = Mathf.Min(low, toe[s, i].Y);
                high = Mathf.Max(high, toe[s, i].Y);
            }
            // The contact line sits a quarter of the way up the foot's height range, so low 0.0
            // and high 0.2 give 0.05.
            float contact = low + 0.25f * (high - low);
            var floor = new bool[samples];
            for (int i = 0; i < samples; ++i)
            {
                // The wrapped central difference treats the clip as a loop, so sample 0 compares
                // the last sample with sample 1.
                var across = toe[s, (i + 1) % samples] - toe[s, (i + samples - 1) % samples];
                floor[i] = toe[s, i].Y <= contact && new Vector2(across.X, across.Z).Dot(ahead) < 0;
            }
            // A foot that is never, or always, marked yields no steps for that side.
            if (floor.All(x => x) || !floor.Any(x => x))
            {
                continue;
            }
            // Starting the scan after an unmarked sample means each run is found at its first
            // sample, even when a run wraps past the loop's end.
            int start = Array.IndexOf(floor, false);
            for (int k = 1; k <= samples; ++k)
            {
                int i = (start + k) % samples;
                if (floor[i] && !floor[(i + samples - 1) % samples])
                {
                    int end = i, n2 = 0;
                    // end may run past samples - 1 as the run wraps, and n2 limits the walk to one
                    // loop.
                    while (floor[end % samples] && n2 < samples)
                    {
                        end++;
                        n2++;
                    }
                    // Single-sample runs are dropped. Up is the first unmarked sample: with 120
                    // samples, a run over 110–119 and 0–4 gives Down 110/120 and Up 5/120, a
                    // wrapped Step.
                    if (n2 >= 2)
                    {
                        steps.Add(new Step(s, (float)i / samples, (float)(end % samples) / samples));
                    }
                }
            }
        }
        // Steps of both sides are ordered by Down, so left and right contacts interleave by phase.
        steps.Sort((a, b) => a.Down.CompareTo(b.Down));
        return steps.ToArray();
    }

    /// <summary>
    /// Contact intervals of each of the four hooves over the clip: planted
    /// within <see cref="HoofContactEps"/> of its lowest height, lifted above
    /// <see cref="HoofLiftEps"/>. Cached per animation and skeleton.
    /// </summary>
    public static Step[] HoofSteps(Skeleton3D skel, Node3D modelRoot, Animation anim)
    {
        // The extra constant keeps this entry apart from the Steps entry for the same clip and
        // skeleton in the shared cache.
        ulong key = anim.GetInstanceId() ^ ((ulong)skel.GetBoneCount() << 52) ^ 0x5A5Aul;
        if (StepCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        return StepCache[key] = ComputeHoofSteps(skel, modelRoot, anim);
    }

    /// <summary>
    /// Samples the four lower-leg chains densely and follows the height of a point fixed to each
    /// lower leg at its hoof's rest position. A low enter line and a higher exit line give each
    /// hoof's contact intervals, with crossing phases interpolated between samples.
    /// </summary>
    private static Step[] ComputeHoofSteps(Skeleton3D skel, Node3D modelRoot, Animation anim)
    {
        var legs = Hooves.Select(h => skel.FindBone(h.Lower)).ToArray();
        var feet = Hooves.Select(h => skel.FindBone(h.Hoof)).ToArray();
        float len = (float)anim.Length;
        if (legs.Any(b => b < 0) || feet.Any(b => b < 0) || len <= 0.05f)
        {
            return Array.Empty<Step>();
        }

        // Each hoof's rest origin in its lower leg's space, so only the leg
        // chains need sampling.
        var depth = Enumerable.Range(0, 4).Select(i => skel.GetBoneGlobalRest(legs[i]).AffineInverse()
                                                * skel.GetBoneGlobalRest(feet[i]).Origin).ToArray();

        int n = skel.GetBoneCount();
        var parents = Enumerable.Range(0, n).Select(skel.GetBoneParent).ToArray();
        var chain = new List<int>();
        foreach (int leg in legs)
        {
            for (int b = leg; b >= 0; b = parents[b])
            {
                if (!chain.Contains(b))
                {
                    chain.Add(b);
                }
            }
        }
        chain.Sort((a, b) => Depth(parents, a).CompareTo(Depth(parents, b)));

        // Tracks are grouped by bone, so each chain bone reads only its own tracks per sample.
        var tracks = new Dictionary<int, List<(int Idx, Animation.TrackType Type)>>();
        for (int t = 0; t < anim.GetTrackCount(); t++)
        {
            var type = anim.TrackGetType(t);
            if (type == Animation.TrackType.Position3D
                || type == Animation.TrackType.Rotation3D
                || type == Animation.TrackType.Scale3D)
            {
                int bone = skel.FindBone(anim.TrackGetPath(t).GetConcatenatedSubNames());
                if (bone >= 0 && chain.Contains(bone))
                {
                    if (!tracks.TryGetValue(bone, out var list))
                    {
                        tracks[bone] = list = new List<(int Idx, Animation.TrackType Type)>();
                    }
                    list.Add((t, type));
                }
            }
        }

        var root = Models.RelativeTo(modelRoot, skel);
        // About 480 samples per second, clamped to 120–960: a 1 s clip gets 480 and a 0.2 s clip
        // 120.
        int samples = Mathf.Clamp(Mathf.RoundToInt(len * 480), 120, 960);
        var height = new float[4, samples];
        var bones = new Transform3D[n];
        for (int i = 0; i < samples; ++i)
        {
            float t = len * i / samples;
            foreach (int b in chain)
            {
                var r = skel.GetBoneRest(b);
                var p = r.Origin;
                var sc = r.Basis.Scale;
                var orient = r.Basis.GetRotationQuaternion();
                if (tracks.TryGetValue(b, out var list))
                {
                    foreach (var (idx, type) in list)
                    {
                        if (type == Animation.TrackType.Position3D)
                        {
                            p = anim.PositionTrackInterpolate(idx, t);
                        }
                        else if (type == Animation.TrackType.Rotation3D)
                        {
                            orient = anim.RotationTrackInterpolate(idx, t).Normalized();
                        }
                        else
                        {
                            sc = anim.ScaleTrackInterpolate(idx, t);
                        }
                    }
                }
                var local = new Transform3D(new Basis(orient).Scaled(sc), p);
                bones[b] = parents[b] >= 0 ? bones[parents[b]] * local : local;
            }
            for (int h = 0; h < 4; ++h)
            {
                // depth[h] is a point in the lower leg's rest space, so the hoof bone's own tracks
                // never affect this height.
                height[h, i] = (root * (bones[legs[h]] * depth[h])).Y;
            }
        }

        // Phase at which hoof h crosses line between samples i0 and i0 + 1.
        float Cross(int h, int i0, float line)
        {
            float before = height[h, i0 % samples], after = height[h, (i0 + 1) % samples];
            float span = Mathf.Abs(after - before) < 1e-9f ? 0 : Mathf.Clamp((before - line) / (before - after), 0, 1);
            // PosMod brings the phase back into [0, 1) when i0 + span reaches samples.
            return Mathf.PosMod((i0 + span) / samples, 1);
        }

        // A hoof is planted once it comes within the contact eps of its lowest
        // height, and lifted once it rises past the lift eps.
        float m = HoofContactEps / Mathf.Max(0.05f, modelRoot.Scale.Y);
        var steps = new List<Step>();
        for (int h = 0; h < 4; ++h)
        {
            float low = float.MaxValue;
            for (int i = 0; i < samples; ++i)
            {
                low = Mathf.Min(low, height[h, i]);
            }
            // The enter and exit lines differ, so small wobbles near the floor do not split one
            // contact. At root scale 1 they sit 0.012 and 0.04 above the lowest height; at scale
            // 0.5 both double.
            float thr = low + m;
            float lift = low + HoofLiftEps / Mathf.Max(0.05f, modelRoot.Scale.Y);

            // The clip loops, so scan once around from the hoof's highest sample.
            int start = 0;
            // The strict > picks the first highest sample. Starting there, the scan begins off the
            // floor, so a contact is never cut at the loop seam.
            for (int i = 1; i < samples; ++i)
            {
                if (height[h, i] > height[h, start])
                {
                    start = i;
                }
            }
            // A hoof that never rises above the lift line yields no steps.
            if (height[h, start] <= lift)
            {
                continue;
            }
            bool inside = false;
            float down = 0;
            for (int k = 1; k <= samples; ++k)
            {
                // i runs from start + 1 to start + samples, ending back at the highest sample, and
                // the indexes wrap with % samples.
                int i = start + k;
                float v = height[h, i % samples];
                if (!inside && v <= thr)
                {
                    // Down is where the enter line is crossed between the previous sample and this
                    // one.
                    down = Cross(h, i - 1, thr);
                    inside = true;
                }
                else if (inside && v > lift)
                {
                    inside = false;
                    // Up uses the lift line, so a contact lasts until the hoof rises above lift,
                    // not merely above the enter line.
                    steps.Add(new Step(h, down, Cross(h, i - 1, lift)));
                }
            }
            if (inside)
            {
                steps.Add(new Step(h, down, Cross(h, start - 1 + samples, lift)));
            }
        }
        steps.Sort((a, b) => a.Down.CompareTo(b.Down));
        // With GAIT_DEBUG set, each contact is printed with its Down and Up multiplied by the clip
        // length, in seconds.
        if (OS.HasEnvironment("GAIT_DEBUG"))
        {
            GD.Print($"[gait] toynak {anim.ResourceName} len={len:0.000}: "
                   + string.Join(" ", steps.Select(s => $"{s.Side}@{s.Down * len:0.000}-{s.Up * len:0.000}")));
        }
        return steps.ToArray();
    }

    /// <summary>
    /// Counts ancestors up to a root, so a root has depth 0; the chains are sorted by this count to
    /// put parents first.
    /// </summary>
    private static int Depth(int[] parents, int b)
    {
        int d = 0;
        while (parents[b] >= 0)
        {
            d++;
            b = parents[b];
        }
        return d;
    }

    private static List<int> BoneOrder(Skeleton3D skel)
    {
        int n = skel.GetBoneCount();
        var order = new List<int>(n);
        // The queue is seeded with every root, so each bone is listed after its parent.
        var q = new Queue<int>(Enumerable.Range(0, n).Where(b => skel.GetBoneParent(b) < 0));
        while (q.Count > 0)
        {
            int b = q.Dequeue();
            order.Add(b);
            foreach (int c in skel.GetBoneChildren(b))
            {
                q.Enqueue(c);
            }
        }
        return order;
    }

    /// <summary>
    /// Non-root bones whose rest height lies within the lowest stretch of the
    /// figure, with whether they are the left of a pair.
    /// </summary>
    public static (int Bone, Vector3 Offset, bool Left)[] FootPoints(Skeleton3D skel, Transform3D toRoot)
    {
        int n = skel.GetBoneCount();
        // Each bone's global rest is carried into root space by toRoot.
        var rest = Enumerable.Range(0, n).Select(b => toRoot * skel.GetBoneGlobalRest(b)).ToArray();
        // Despite the name, this holds every bone that has a parent, whether it has children or
        // not.
        var leaves = Enumerable.Range(0, n)
            .Where(b => skel.GetBoneParent(b) >= 0)
            .ToArray();
        if (leaves.Length == 0)
        {
            return Array.Empty<(int, Vector3, bool)>();
        }
        float top = leaves.Max(b => rest[b].Origin.Y);
        // The height runs from the highest non-root bone down to the lower of the root level and
        // the lowest bone, and is at least 0.01.
        float height = Mathf.Max(0.01f, top - Mathf.Min(0, leaves.Min(b => rest[b].Origin.Y)));

        // On a legged rig, a low childless bone pointing down is measured at the
        // point along its own axis that reaches the root's height.
        var plan = new List<(int Bone, Vector3 Offset, bool Left, float Y)>();
        // Legged means even the lowest non-root bone sits above 5% of the height, so the rest
        // pose's bones end above the root level.
        bool legged = leaves.Min(b => rest[b].Origin.Y) > 0.05f * height;
        foreach (int b in leaves)
        {
            string name = skel.GetBoneName(b).ToString();
            // Left is decided by the name suffix alone.
            bool left = name.EndsWith("_l") || name.EndsWith(".L") || name.EndsWith(".L_end");
            float y = rest[b].Origin.Y;
            var off = Vector3.Zero;
            var dir = rest[b].Basis.Y;
            if (legged && skel.GetBoneChildren(b).Length == 0
                && y < 0.4f * height && dir.Normalized().Y < -0.5f)
            {
                // Moving along the bone's Y axis by y / -dir.Y lowers the point by exactly y,
                // placing it at root level. For example, y = 0.1 and dir.Y = -0.8 give an offset
                // of 0.125.
                off = new Vector3(0, y / -dir.Y, 0);
                y = (rest[b] * off).Y;
            }
            plan.Add((b, off, left, y));
        }
        float low = plan.Min(p => p.Y);
        // Keeps the points within 15% of the height above the lowest one, so one foot can
        // contribute several bones.
        return plan.Where(p => p.Y <= low + 0.15f * height)
            .Select(p => (p.Bone, p.Offset, p.Left)).ToArray();
    }
}
