using System;
using System.Collections.Generic;
using System.Linq;
using Evvelia.Shared.Zone;

namespace Evvelia.Shared.Collision;

/// <summary>
/// Bölgenin yatay (x, z) çarpışma geometrisi. The server simulates movement with it and the client
/// predicts with the same code, so both agree on where an entity may stand.
/// <list type="bullet">
/// <item>circle: <c>Center</c>, <c>Radius</c>.</item>
/// <item>segment: a wall from <c>From</c> to <c>To</c>, <c>Thickness</c> wide, with rounded ends.</item>
/// <item>box: <c>Center</c>, <c>Size</c> = full (x, z) extents before turning, <c>Rotation</c> = yaw in
/// radians (Godot: local +X is world (cos, −sin)).</item>
/// <item>ring: a round wall whose middle line has <c>Radius</c>, <c>Thickness</c> wide; an optional
/// <see cref="GapDef"/> opens it toward the point <c>Gap.Toward</c>, <c>Gap.HalfAngle</c> radians to
/// each side.</item>
/// </list>
/// An obstacle without a center of its own but with <c>AttachTo</c> sits at that obstacle's center
/// plus <c>Offset</c>. Obstacles of unknown kind or with missing points are ignored.
/// </summary>
public sealed class ZoneGeometry
{
    // Overlaps up to this depth count as touching, not blocked, so a circle resting against a wall
    // can slide along it despite float rounding.
    private const float Skin = 1e-4f;
    // Bisection steps when finding the contact point; 12 halvings of a sub-step are far below a
    // millimetre.
    private const int ContactIterations = 12;
    // Obstacles are bucketed in a grid of 16 m cells (at most 256 a side, larger cells on bigger
    // maps), so a query only looks at the obstacles near it.
    private const float MinCellSize = 16f;
    private const int MaxCells = 256;

    private readonly Shape[] _shapes;
    private readonly int[][] _cells;
    private readonly float _gridX, _gridZ, _cellSize;
    private readonly int _cols, _rows;

    public ZoneGeometry(ZoneLayout layout) : this(layout.Obstacles) { }

    public ZoneGeometry(IEnumerable<ObstacleDef> obstacles)
    {
        Obstacles = obstacles.ToList();
        var byId = new Dictionary<string, ObstacleDef>();
        foreach (var o in Obstacles)
            if (!string.IsNullOrEmpty(o.Id)) byId.TryAdd(o.Id, o);
        var shapes = new List<Shape>();
        foreach (var o in Obstacles)
            if (Build(o, byId) is { } s) shapes.Add(s);
        _shapes = shapes.ToArray();

        if (_shapes.Length == 0)
        {
            _cells = [];
            _cellSize = MinCellSize;
            return;
        }
        float minX = _shapes.Min(sh => sh.MinX), maxX = _shapes.Max(sh => sh.MaxX);
        float minZ = _shapes.Min(sh => sh.MinZ), maxZ = _shapes.Max(sh => sh.MaxZ);
        _gridX = minX;
        _gridZ = minZ;
        _cellSize = MathF.Max(MinCellSize, MathF.Max(maxX - minX, maxZ - minZ) / MaxCells);
        _cols = Math.Min(MaxCells, (int)((maxX - minX) / _cellSize) + 1);
        _rows = Math.Min(MaxCells, (int)((maxZ - minZ) / _cellSize) + 1);
        var buckets = new List<int>?[_cols * _rows];
        for (int i = 0; i < _shapes.Length; i++)
        {
            var (c0, c1, r0, r1) = CellRange(_shapes[i].MinX, _shapes[i].MaxX, _shapes[i].MinZ, _shapes[i].MaxZ);
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    (buckets[r * _cols + c] ??= new()).Add(i);
        }
        _cells = buckets.Select(b => b?.ToArray() ?? []).ToArray();
    }

    /// <summary>The grid cells (columns c0..c1, rows r0..r1) that cover a rectangle, clamped to the grid.</summary>
    private (int C0, int C1, int R0, int R1) CellRange(float minX, float maxX, float minZ, float maxZ) => (
        Math.Clamp((int)MathF.Floor((minX - _gridX) / _cellSize), 0, _cols - 1),
        Math.Clamp((int)MathF.Floor((maxX - _gridX) / _cellSize), 0, _cols - 1),
        Math.Clamp((int)MathF.Floor((minZ - _gridZ) / _cellSize), 0, _rows - 1),
        Math.Clamp((int)MathF.Floor((maxZ - _gridZ) / _cellSize), 0, _rows - 1));

    /// <summary>The obstacle definitions this geometry was built from.</summary>
    public IReadOnlyList<ObstacleDef> Obstacles { get; }

    /// <summary>Does a circle of <paramref name="radius"/> at (x, z) overlap any obstacle?</summary>
    public bool IsBlocked(float x, float z, float radius) => Overlap(x, z, radius, out _, out _) > Skin;

    /// <summary>
    /// Moves a circle from (fromX, fromZ) toward (toX, toZ). Where an obstacle is in the way the
    /// circle goes up to it and then slides along its surface with the rest of the move, instead
    /// of stopping. The move is cut into sub-steps no longer than the radius, so it cannot jump
    /// through a thin wall. A circle that starts inside an obstacle may move anywhere that is not
    /// deeper in, so it can walk out.
    /// </summary>
    public (float X, float Z) MoveWithSlide(float fromX, float fromZ, float toX, float toZ, float radius)
    {
        if (!float.IsFinite(toX) || !float.IsFinite(toZ)) return (fromX, fromZ);
        float dx = toX - fromX;
        float dz = toZ - fromZ;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        if (!(length > 0f)) return (fromX, fromZ);

        float start = Overlap(fromX, fromZ, radius, out _, out _);
        if (start > Skin)
            return Overlap(toX, toZ, radius, out _, out _) <= start ? (toX, toZ) : (fromX, fromZ);

        // A point (radius 0) still gets 0.25 m sub-steps.
        float maxStep = radius > 0f ? radius : 0.25f;
        int steps = Math.Clamp((int)MathF.Ceiling(length / maxStep), 1, 4096);
        float sx = dx / steps;
        float sz = dz / steps;
        float x = fromX;
        float z = fromZ;
        bool clear = true;
        for (int i = 0; i < steps; i++)
            (x, z) = Step(x, z, sx, sz, radius, ref clear);
        // An unobstructed move ends exactly on the target, without the sub-steps' rounding.
        return clear ? (toX, toZ) : (x, z);
    }

    /// <summary>
    /// One sub-step: go straight if free, else up to the contact point and slide the rest along
    /// the surface. Up to three contacts are handled, enough for an inner corner.
    /// </summary>
    private (float X, float Z) Step(float x, float z, float sx, float sz, float radius, ref bool clear)
    {
        for (int contact = 0; contact < 3; contact++)
        {
            if (!IsBlocked(x + sx, z + sz, radius)) return (x + sx, z + sz);
            clear = false;
            var (free, blocked) = Contact(x, z, sx, sz, radius);
            // The normal is read just past the contact, where the obstacle in the way is the
            // deepest one; at the contact itself a wall being slid along could tie with it.
            Overlap(x + sx * blocked, z + sz * blocked, radius, out float nx, out float nz);
            x += sx * free;
            z += sz * free;
            sx *= 1f - free;
            sz *= 1f - free;
            // The rest of the move loses its part pointing into the obstacle, so what is left runs
            // along the surface: a wall along x hit at 45° keeps only the x part.
            float into = sx * nx + sz * nz;
            if (into < 0f)
            {
                sx -= into * nx;
                sz -= into * nz;
            }
            if (sx * sx + sz * sz < 1e-12f) break;
        }
        return (x, z);
    }

    /// <summary>
    /// Bisection along (x, z) + t·(sx, sz), where (x, z) is free and t = 1 is blocked: the last free
    /// fraction and the first blocked one, 1/4096 apart.
    /// </summary>
    private (float Free, float Blocked) Contact(float x, float z, float sx, float sz, float radius)
    {
        float lo = 0f;
        float hi = 1f;
        for (int i = 0; i < ContactIterations; i++)
        {
            float mid = (lo + hi) * 0.5f;
            if (IsBlocked(x + sx * mid, z + sz * mid, radius)) hi = mid;
            else lo = mid;
        }
        return (lo, hi);
    }

    /// <summary>
    /// The deepest overlap of a circle with any obstacle (≤ 0 when clear), and that obstacle's
    /// outward surface normal at the circle.
    /// </summary>
    private float Overlap(float x, float z, float radius, out float nx, out float nz)
    {
        float best = float.NegativeInfinity;
        nx = 1f;
        nz = 0f;
        if (_shapes.Length == 0 || !float.IsFinite(x) || !float.IsFinite(z)) return best;
        float r = MathF.Max(0f, radius);
        var (c0, c1, r0, r1) = CellRange(x - r, x + r, z - r, z + r);
        for (int row = r0; row <= r1; row++)
            for (int col = c0; col <= c1; col++)
                foreach (int i in _cells[row * _cols + col])
                {
                    // An obstacle spanning several cells may be looked at twice; that only repeats work.
                    ref readonly var s = ref _shapes[i];
                    // Bounding-box test first; it rejects most obstacles in the cell.
                    if (x + r < s.MinX || x - r > s.MaxX || z + r < s.MinZ || z - r > s.MaxZ) continue;
                    float depth = r - s.Distance(x, z, out float sx, out float sz);
                    if (depth > best)
                    {
                        best = depth;
                        nx = sx;
                        nz = sz;
                    }
                }
        return best;
    }

    private static Shape? Build(ObstacleDef o, Dictionary<string, ObstacleDef> byId)
    {
        var (cx, cz) = CenterOf(o, byId);
        switch (o.Kind)
        {
            case ObstacleDef.Circle:
                if (!Finite(cx, cz) || !(o.Radius > 0f)) return null;
                return Shape.Circle(cx, cz, o.Radius);

            case ObstacleDef.Segment:
            {
                var (ax, az) = ObstacleDef.Xz(o.From);
                var (bx, bz) = ObstacleDef.Xz(o.To);
                if (!Finite(ax, az) || !Finite(bx, bz)) return null;
                return Shape.Segment(ax, az, bx, bz, MathF.Max(0f, o.Thickness) / 2f);
            }

            case ObstacleDef.Box:
            {
                var (sx, sz) = ObstacleDef.Xz(o.Size);
                if (!Finite(cx, cz) || !(sx > 0f) || !(sz > 0f)) return null;
                return Shape.Box(cx, cz, sx / 2f, sz / 2f, o.Rotation);
            }

            case ObstacleDef.Ring:
            {
                if (!Finite(cx, cz) || !(o.Radius > 0f)) return null;
                float half = MathF.Max(0f, o.Thickness) / 2f;
                float gapAngle = 0f;
                float gapHalf = 0f;
                if (o.Gap is { HalfAngle: > 0f } gap)
                {
                    var (tx, tz) = ObstacleDef.Xz(gap.Toward);
                    if (Finite(tx, tz) && (tx != cx || tz != cz))
                    {
                        gapAngle = MathF.Atan2(tz - cz, tx - cx);
                        gapHalf = gap.HalfAngle;
                    }
                }
                // A gap as wide as the whole ring leaves no wall.
                if (gapHalf >= MathF.PI) return null;
                return Shape.Ring(cx, cz, o.Radius, half, gapAngle, gapHalf);
            }

            default:
                return null;
        }
    }

    /// <summary>The obstacle's own center, or its AttachTo obstacle's center plus Offset.</summary>
    private static (float X, float Z) CenterOf(ObstacleDef o, Dictionary<string, ObstacleDef> byId)
    {
        var own = ObstacleDef.Xz(o.Center);
        if (Finite(own.X, own.Z) || string.IsNullOrEmpty(o.AttachTo)) return own;
        if (!byId.TryGetValue(o.AttachTo, out var anchor) || anchor == o) return own;
        var (ax, az) = ObstacleDef.Xz(anchor.Center);
        if (!Finite(ax, az) && anchor.Kind == ObstacleDef.Segment)
        {
            // A wall anchors at its midpoint.
            var (fx, fz) = ObstacleDef.Xz(anchor.From);
            var (tx, tz) = ObstacleDef.Xz(anchor.To);
            (ax, az) = ((fx + tx) / 2f, (fz + tz) / 2f);
        }
        var (ox, oz) = ObstacleDef.Xz(o.Offset);
        return Finite(ox, oz) ? (ax + ox, az + oz) : (ax, az);
    }

    private static bool Finite(float x, float z) => float.IsFinite(x) && float.IsFinite(z);

    private enum ShapeKind : byte { Circle, Segment, Box, Ring }

    /// <summary>One obstacle reduced to numbers, with its bounding box.</summary>
    private readonly struct Shape
    {
        private readonly ShapeKind _kind;
        // Circle/box/ring: center in A. Segment: From in A, To in B.
        private readonly float _ax, _az, _bx, _bz;
        // Circle: radius. Segment/ring: half thickness. Box: half extents along x (_r) and z (_r2).
        private readonly float _r, _r2;
        // Ring: middle-line radius. Box: cos and sin of the yaw.
        private readonly float _ringRadius, _cos, _sin;
        // Ring gap: direction angle and half width, 0 = no gap.
        private readonly float _gapAngle, _gapHalf;

        public float MinX { get; }
        public float MaxX { get; }
        public float MinZ { get; }
        public float MaxZ { get; }

        private Shape(ShapeKind kind, float ax, float az, float bx, float bz, float r, float r2,
            float ringRadius, float cos, float sin, float gapAngle, float gapHalf,
            float minX, float maxX, float minZ, float maxZ)
        {
            _kind = kind;
            _ax = ax; _az = az; _bx = bx; _bz = bz;
            _r = r; _r2 = r2;
            _ringRadius = ringRadius; _cos = cos; _sin = sin;
            _gapAngle = gapAngle; _gapHalf = gapHalf;
            MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ;
        }

        public static Shape Circle(float cx, float cz, float r) =>
            new(ShapeKind.Circle, cx, cz, 0, 0, r, 0, 0, 0, 0, 0, 0, cx - r, cx + r, cz - r, cz + r);

        public static Shape Segment(float ax, float az, float bx, float bz, float half) =>
            new(ShapeKind.Segment, ax, az, bx, bz, half, 0, 0, 0, 0, 0, 0,
                MathF.Min(ax, bx) - half, MathF.Max(ax, bx) + half, MathF.Min(az, bz) - half, MathF.Max(az, bz) + half);

        public static Shape Box(float cx, float cz, float hx, float hz, float yaw)
        {
            float cos = MathF.Cos(yaw);
            float sin = MathF.Sin(yaw);
            // Half size of the turned box's bounding box.
            float ex = MathF.Abs(hx * cos) + MathF.Abs(hz * sin);
            float ez = MathF.Abs(hx * sin) + MathF.Abs(hz * cos);
            return new(ShapeKind.Box, cx, cz, 0, 0, hx, hz, 0, cos, sin, 0, 0, cx - ex, cx + ex, cz - ez, cz + ez);
        }

        public static Shape Ring(float cx, float cz, float radius, float half, float gapAngle, float gapHalf)
        {
            float e = radius + half;
            return new(ShapeKind.Ring, cx, cz, 0, 0, half, 0, radius, 0, 0, gapAngle, gapHalf, cx - e, cx + e, cz - e, cz + e);
        }

        /// <summary>
        /// Signed distance from (x, z) to the surface, negative inside, and the outward unit
        /// normal there.
        /// </summary>
        public float Distance(float x, float z, out float nx, out float nz)
        {
            switch (_kind)
            {
                case ShapeKind.Circle:
                    return PointDistance(x - _ax, z - _az, 1f, 0f, out nx, out nz) - _r;

                case ShapeKind.Segment:
                {
                    float ux = _bx - _ax;
                    float uz = _bz - _az;
                    float len2 = ux * ux + uz * uz;
                    float t = len2 > 0f ? Math.Clamp(((x - _ax) * ux + (z - _az) * uz) / len2, 0f, 1f) : 0f;
                    float qx = _ax + ux * t;
                    float qz = _az + uz * t;
                    // On the middle line itself the normal is taken across the wall.
                    float len = MathF.Sqrt(len2);
                    float px = len > 0f ? uz / len : 1f;
                    float pz = len > 0f ? -ux / len : 0f;
                    return PointDistance(x - qx, z - qz, px, pz, out nx, out nz) - _r;
                }

                case ShapeKind.Box:
                {
                    float dx = x - _ax;
                    float dz = z - _az;
                    // World → box space (the inverse of the yaw).
                    float lx = dx * _cos - dz * _sin;
                    float lz = dx * _sin + dz * _cos;
                    float qx = Math.Clamp(lx, -_r, _r);
                    float qz = Math.Clamp(lz, -_r2, _r2);
                    float lnx, lnz, dist;
                    if (qx != lx || qz != lz)
                    {
                        dist = PointDistance(lx - qx, lz - qz, 1f, 0f, out lnx, out lnz);
                    }
                    else
                    {
                        // Inside: leave through the nearest face.
                        float ex = _r - MathF.Abs(lx);
                        float ez = _r2 - MathF.Abs(lz);
                        if (ex <= ez) { dist = -ex; lnx = lx >= 0f ? 1f : -1f; lnz = 0f; }
                        else { dist = -ez; lnx = 0f; lnz = lz >= 0f ? 1f : -1f; }
                    }
                    // Box space → world.
                    nx = lnx * _cos + lnz * _sin;
                    nz = -lnx * _sin + lnz * _cos;
                    return dist;
                }

                default: // Ring
                {
                    float dx = x - _ax;
                    float dz = z - _az;
                    float d = MathF.Sqrt(dx * dx + dz * dz);
                    bool inGap = _gapHalf > 0f && d > 0f
                        && MathF.Abs(AngleDifference(MathF.Atan2(dz, dx), _gapAngle)) < _gapHalf;
                    if (!inGap)
                    {
                        if (d == 0f) { nx = 1f; nz = 0f; return _ringRadius - _r; }
                        // Outward from the wall: away from the center outside the middle line,
                        // toward it inside.
                        float sign = d >= _ringRadius ? 1f : -1f;
                        nx = sign * dx / d;
                        nz = sign * dz / d;
                        return MathF.Abs(d - _ringRadius) - _r;
                    }
                    // In the opening the nearest wall is one of the two wall ends.
                    float a1 = _gapAngle + _gapHalf;
                    float a2 = _gapAngle - _gapHalf;
                    float e1x = _ax + _ringRadius * MathF.Cos(a1), e1z = _az + _ringRadius * MathF.Sin(a1);
                    float e2x = _ax + _ringRadius * MathF.Cos(a2), e2z = _az + _ringRadius * MathF.Sin(a2);
                    float d1 = (x - e1x) * (x - e1x) + (z - e1z) * (z - e1z);
                    float d2 = (x - e2x) * (x - e2x) + (z - e2z) * (z - e2z);
                    var (ex, ez) = d1 <= d2 ? (e1x, e1z) : (e2x, e2z);
                    return PointDistance(x - ex, z - ez, 1f, 0f, out nx, out nz) - _r;
                }
            }
        }

        /// <summary>Length of (dx, dz) and its direction; the fallback direction when it is zero.</summary>
        private static float PointDistance(float dx, float dz, float fx, float fz, out float nx, out float nz)
        {
            float d = MathF.Sqrt(dx * dx + dz * dz);
            if (d > 0f) { nx = dx / d; nz = dz / d; }
            else { nx = fx; nz = fz; }
            return d;
        }

        /// <summary>a − b wrapped into (−π, π].</summary>
        private static float AngleDifference(float a, float b)
        {
            float d = (a - b) % MathF.Tau;
            if (d > MathF.PI) d -= MathF.Tau;
            else if (d <= -MathF.PI) d += MathF.Tau;
            return d;
        }
    }
}
