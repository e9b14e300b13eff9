using System;
using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Kameranın çevresindeki örtü dizini: sahnedeki katı pervanelerin (ve yakındaki
/// avatarların) kutuları. Kol bununla kısalır (<see cref="Clip"/>), kare bununla
/// tartılır (<see cref="Coverage"/>).
///
/// Each occluder is a box in its node's own space (the mesh's AABB) with the
/// node's transform, so a turned wall stays a thin wall. Static boxes are read
/// once from the world and kept in a 16 m grid over X/Z; avatars are upright
/// boxes of their height and body radius, re-read on <see cref="Refresh"/>.
/// </summary>
public sealed class CameraOccluders
{
    /// <summary>One occluder: the box in local space and the world-to-local transform.</summary>
    private struct Box
    {
        public Aabb Local;
        public Transform3D ToLocal;
        public Vector3 Center;     // world centre of the box
        public float Radius;       // world bounding-sphere radius
    }

    private sealed class Body
    {
        public Avatar Avatar = null!;
        public Box Box;
        public Vector3 Seen;       // position at the last refresh
    }

    private const float Cell = 16f;
    // Meshes lower than this (grass, decals, puddles, water and flat ground) and wider than
    // MaxSpan (terrain, sky and ground slabs) never stand between the eye and the focus.
    private const float MinHeight = 0.4f;
    private const float MaxSpan = 48f;

    private readonly List<Box> _static = new();
    private readonly Dictionary<(int, int), List<int>> _grid = new();
    private readonly Dictionary<ulong, Body> _bodies = new();
    private readonly List<int> _near = new();
    private int[] _stamp = Array.Empty<int>();
    private int _query;

    /// <summary>Static boxes plus avatar boxes.</summary>
    public int Count => _static.Count + _bodies.Count;

    /// <summary>Mesh nodes found without a mesh to read (art missing), left out of the index.</summary>
    public int MissingMeshes { get; private set; }

    /// <summary>
    /// Reads every solid mesh under <paramref name="parent"/> once. Avatars already in the
    /// tree are added as avatars; HUD layers and the camera are skipped.
    /// </summary>
    public static CameraOccluders Collect(Node parent)
    {
        var occ = new CameraOccluders();
        foreach (var child in parent.GetChildren())
            occ.Walk(child);
        occ._stamp = new int[occ._static.Count];
        return occ;
    }

    private void Walk(Node n)
    {
        switch (n)
        {
            case Avatar a: AddAvatar(a); return;
            case CanvasLayer or Control or Camera3D: return;
            case Node3D { Visible: false }: return;
            case Node3D { Name: var name } when name.ToString().StartsWith("Zemin", StringComparison.Ordinal): return;
            case MeshInstance3D mi:
                if (mi.Mesh is null) MissingMeshes++;
                else if (mi.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off)
                    AddStatic(mi.GlobalTransform, mi.Mesh.GetAabb());
                break;
            case MultiMeshInstance3D mm:
                if (mm.Multimesh?.Mesh is not { } mesh) MissingMeshes++;
                else if (mm.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off)
                {
                    var box = mesh.GetAabb();
                    var count = mm.Multimesh.VisibleInstanceCount >= 0
                        ? Math.Min(mm.Multimesh.VisibleInstanceCount, mm.Multimesh.InstanceCount) : mm.Multimesh.InstanceCount;
                    for (int i = 0; i < count; i++)
                        AddStatic(mm.GlobalTransform * mm.Multimesh.GetInstanceTransform(i), box);
                }
                break;
        }
        foreach (var child in n.GetChildren())
            Walk(child);
    }

    private static Box MakeBox(Transform3D xform, Aabb local)
    {
        var world = xform * local;
        return new Box
        {
            Local = local,
            ToLocal = xform.AffineInverse(),
            Center = world.GetCenter(),
            Radius = world.Size.Length() * 0.5f,
        };
    }

    private void AddStatic(Transform3D xform, Aabb local)
    {
        var world = xform * local;
        if (world.Size.Y < MinHeight || world.Size.X > MaxSpan || world.Size.Z > MaxSpan) return;
        int index = _static.Count;
        _static.Add(MakeBox(xform, local));
        var (x0, z0) = CellOf(world.Position);
        var (x1, z1) = CellOf(world.End);
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                if (!_grid.TryGetValue((x, z), out var list)) _grid[(x, z)] = list = new List<int>();
                list.Add(index);
            }
    }

    private static (int, int) CellOf(Vector3 p) => (Mathf.FloorToInt(p.X / Cell), Mathf.FloorToInt(p.Z / Cell));

    private static Box AvatarBox(Avatar a)
    {
        var r = Mathf.Max(0.2f, a.BodyRadius);
        return MakeBox(new Transform3D(Basis.Identity, a.GlobalPosition),
            new Aabb(new Vector3(-r, 0f, -r), new Vector3(2f * r, a.Height, 2f * r)));
    }

    /// <summary>Adds an avatar's body; the player's own avatar is never an occluder. Returns how
    /// many boxes were added (0 or 1).</summary>
    public int AddAvatar(Avatar a)
    {
        if (a.IsLocal || !a.IsInsideTree()) return 0;
        _bodies[a.GetInstanceId()] = new Body { Avatar = a, Box = AvatarBox(a), Seen = a.GlobalPosition };
        return 1;
    }

    public void RemoveAvatar(ulong instanceId) => _bodies.Remove(instanceId);

    /// <summary>
    /// Re-reads the avatar boxes. True when the court changed: an avatar is gone or moved more
    /// than a metre since the last refresh.
    /// </summary>
    public bool Refresh()
    {
        bool changed = false;
        List<ulong>? gone = null;
        foreach (var (id, b) in _bodies)
        {
            if (!GodotObject.IsInstanceValid(b.Avatar) || !b.Avatar.IsInsideTree())
            {
                (gone ??= new List<ulong>()).Add(id);
                continue;
            }
            b.Box = AvatarBox(b.Avatar);
            if (b.Avatar.GlobalPosition.DistanceSquaredTo(b.Seen) > 1f)
            {
                b.Seen = b.Avatar.GlobalPosition;
                changed = true;
            }
        }
        if (gone != null)
        {
            foreach (var id in gone) _bodies.Remove(id);
            changed = true;
        }
        return changed;
    }

    /// <summary>Static boxes whose cells touch the X/Z square of half-size <paramref name="r"/>
    /// around <paramref name="c"/>, each once.</summary>
    private List<int> Near(Vector3 c, float r)
    {
        _near.Clear();
        if (++_query == int.MaxValue) { _query = 1; Array.Clear(_stamp); }
        var (x0, z0) = CellOf(c - new Vector3(r, 0f, r));
        var (x1, z1) = CellOf(c + new Vector3(r, 0f, r));
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                if (!_grid.TryGetValue((x, z), out var list)) continue;
                foreach (var i in list)
                {
                    if (_stamp[i] == _query) continue;
                    _stamp[i] = _query;
                    var b = _static[i];
                    if (b.Center.DistanceTo(c) <= r + b.Radius) _near.Add(i);
                }
            }
        return _near;
    }

    private static bool Contains(in Box b, Vector3 world)
    {
        var p = b.ToLocal * world;
        var lo = b.Local.Position;
        var hi = b.Local.End;
        return p.X >= lo.X && p.X <= hi.X && p.Y >= lo.Y && p.Y <= hi.Y && p.Z >= lo.Z && p.Z <= hi.Z;
    }

    /// <summary>
    /// Where the segment from <paramref name="a"/> to <paramref name="b"/> (world) first enters the
    /// box, as a fraction of the segment (0 when it starts inside); 1 or more when it misses.
    /// </summary>
    private static float Enter(in Box box, Vector3 a, Vector3 b)
    {
        var p = box.ToLocal * a;
        var d = box.ToLocal * b - p;
        var lo = box.Local.Position;
        var hi = box.Local.End;
        float t0 = 0f, t1 = 1f;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = p[axis], v = d[axis];
            if (Mathf.Abs(v) < 1e-6f)
            {
                if (o < lo[axis] || o > hi[axis]) return 1f;
                continue;
            }
            float ta = (lo[axis] - o) / v, tb = (hi[axis] - o) / v;
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = Mathf.Max(t0, ta);
            t1 = Mathf.Min(t1, tb);
            if (t0 > t1) return 1f;
        }
        return t0;
    }

    /// <summary>
    /// The clear fraction of the segment from <paramref name="focus"/> to <paramref name="probe"/>:
    /// 1 when nothing stands on it, else where the first occluder begins. Boxes that hold the
    /// focus itself are not in the way.
    /// </summary>
    public float Clip(Vector3 focus, Vector3 probe)
    {
        float best = 1f;
        var mid = (focus + probe) * 0.5f;
        var half = focus.DistanceTo(probe) * 0.5f;
        foreach (var i in Near(mid, half))
        {
            var b = _static[i];
            if (Contains(b, focus)) continue;
            best = Mathf.Min(best, Enter(b, focus, probe));
        }
        foreach (var body in _bodies.Values)
        {
            if (Contains(body.Box, focus)) continue;
            best = Mathf.Min(best, Enter(body.Box, focus, probe));
        }
        return best;
    }

    /// <summary>
    /// The share of a <paramref name="w"/>×<paramref name="h"/> grid of view rays, from the eye to
    /// the focus plane <paramref name="dist"/> ahead, that meet an occluder first. Counting stops
    /// once more than <paramref name="stopAfter"/> rays are covered; the share counted so far is
    /// then returned (already past the caller's limit).
    /// </summary>
    public float Coverage(Transform3D eye, float fovDeg, float aspect, float dist, int w, int h,
        int stopAfter = int.MaxValue)
    {
        if (w <= 0 || h <= 0 || dist <= 0f) return 0f;
        var tan = Mathf.Tan(Mathf.DegToRad(fovDeg) * 0.5f);
        var focus = eye * new Vector3(0f, 0f, -dist);
        // The far corners of the frustum lie this far from the eye.
        var reach = dist * Mathf.Sqrt(1f + tan * tan * (1f + aspect * aspect));
        var boxes = new List<Box>();
        foreach (var i in Near(eye.Origin, reach))
            if (!Contains(_static[i], focus)) boxes.Add(_static[i]);
        foreach (var body in _bodies.Values)
            if (body.Box.Center.DistanceTo(eye.Origin) <= reach + body.Box.Radius && !Contains(body.Box, focus))
                boxes.Add(body.Box);
        if (boxes.Count == 0) return 0f;

        int covered = 0, total = w * h;
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                float u = ((i + 0.5f) / w * 2f - 1f) * tan * aspect;
                float v = (1f - (j + 0.5f) / h * 2f) * tan;
                var end = eye * (new Vector3(u, v, -1f) * dist);
                foreach (var b in boxes)
                    if (Enter(b, eye.Origin, end) < 1f)
                    {
                        covered++;
                        break;
                    }
                if (covered > stopAfter) return covered / (float)total;
            }
        return covered / (float)total;
    }

    /// <summary>
    /// Judges a camera frame on <paramref name="target"/> (the feet): how much of the view is
    /// covered, how much of the body is seen, and the boom against the wanted one.
    /// </summary>
    public View Measure(Transform3D cam, float fovDeg, float aspect, Vector3 target, float dist, float wanted)
    {
        var cover = Coverage(cam, fovDeg, aspect, dist, 16, 9);
        int seen = 0;
        for (int k = 0; k < BodySamples; k++)
        {
            var p = target + Vector3.Up * (0.2f + k * 0.35f);
            if (Clip(p, cam.Origin) >= 1f) seen++;
        }
        return new View(cover, seen / (float)BodySamples, dist, wanted);
    }

    private const int BodySamples = 5;

    /// <summary>
    /// One judged frame. Ok: at least three of the five body points are in sight and no more than
    /// 15 % of the view is covered. The default (nothing measured) is not Ok.
    /// </summary>
    public readonly struct View
    {
        public readonly float Cover;
        public readonly float Body;
        public readonly float Reach;
        public readonly float Wanted;
        public readonly bool Ok;

        public View(float cover, float body, float reach, float wanted)
        {
            Cover = cover; Body = body; Reach = reach; Wanted = wanted;
            Ok = body >= 0.6f && cover <= 0.15f;
        }

        public override string ToString() =>
            $"örtü %{Cover * 100f:0}, gövde %{Body * 100f:0}, kol {Reach:0.0}/{Wanted:0.0} m{(Ok ? "" : " — kötü kare")}";
    }
}
