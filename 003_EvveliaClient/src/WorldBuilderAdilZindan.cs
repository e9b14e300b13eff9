/*
 * Builds the dungeon's decoration and lights from the wall segments in Layout.Obstacles.
 * DungeonFaces and DungeonDoors work out wall faces and door gaps from those segments.
 * BuildDungeonDressing turns them into batches of transforms: wall cladding, ember trays, arches,
 * broken stones, and floor stones spread by area. It also places the single focus pieces: the
 * entry tamga, wall plaques, the cage and the altars. Batches go through AddMultiCells, which
 * splits them by 32 m cells, while single props are added as children of one "ZindanIci" holder
 * node. Low quality skips the cladding, floor stones, broken stones, puddles and the entry light.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared.Zone;

namespace Evvelia.Client;

/// <summary>
/// Zindan bölgesinin iç süslemesi: duvar kaplamaları, kemerler, tamga levhaları ve ışıklar.
/// </summary>
public static partial class WorldBuilder
{
    /// <summary>Zindan duvarlarının açık alana bakan yüzleri (başlangıç, yön, normal, uzunluk, kalınlık).</summary>
    static IEnumerable<(Vector3 At, Vector3 Dir, Vector3 Normal, float Length, float Thick)> DungeonFaces()
    {
        // Only two-point "segment" obstacles drawn as "dungeon_wall" count as walls, here and in
        // DungeonDoors.
        foreach (ObstacleDef o in Layout.Obstacles)
        {
            if (o.Visual != "dungeon_wall" || o.Kind != "segment" || o.From is not { Count: 2 } || o.To is not { Count: 2 }) continue;
            Vector3 a = new(o.From[0], 0f, o.From[1]);
            Vector3 b = new(o.To[0], 0f, o.To[1]);
            float len = a.DistanceTo(b);
            Vector3 dir = (b - a).Normalized();
            // Perpendicular to dir in the XZ plane. For a wall from (0,0) to (10,0), dir is
            // (1,0,0) and n0 is (0,0,-1).
            Vector3 n0 = new(dir.Z, 0f, -dir.X);
            foreach (float yon in new[] { 1f, -1f })
            {
                Vector3 n = n0 * yon;
                // The probe starts at the wall midpoint, moved past half the thickness plus 0.5 m
                // toward this side; with thickness 1 on the example wall that is (5,0,-1).
                Vector3 yüz = (a + b) / 2f + n * (o.Thickness / 2f + 0.5f);
                bool boşluk = false;
                // The probe steps 1 m at a time up to 59 m along the normal and stops at the first
                // point Geometry.IsBlocked reports. A side with no such point within that range is
                // not yielded.
                for (float t = 1f; t < 60f && !boşluk; t++)
                    boşluk = Geometry.IsBlocked(yüz.X + n.X * t, yüz.Z + n.Z * t, 0.1f);
                // At is the wall start moved onto this side's surface, so At + Dir * d runs along
                // the face for d in [0, Length].
                if (boşluk) yield return (a + n * (o.Thickness / 2f), dir, n, len, o.Thickness);
            }
        }
    }

    /// <summary>Aynı hizadaki iki duvar arasındaki 4–10 m'lik kapı boşlukları. alongX=true: duvar X ekseni boyunca.</summary>
    static List<(Vector3 At, bool AlongN)> DungeonDoors()
    {
        List<(Vector2, Vector2)> segs = Layout.Obstacles.Where(o => o.Visual == "dungeon_wall" && o.Kind == "segment"
            && o.From is { Count: 2 } && o.To is { Count: 2 })
            .Select(o => (new Vector2(o.From[0], o.From[1]), new Vector2(o.To[0], o.To[1]))).ToList();
        var doors = new List<(Vector3, bool)>();
        foreach (bool alongX in new[] { true, false })
        {
            // A pass keeps only walls parallel to its axis; diagonal segments fall out of both
            // passes. Each wall becomes (line coordinate, start, end) with start ≤ end, sorted by
            // line and then start, so neighbours on one line sit next to each other.
            var closed = segs.Where(s => alongX ? Mathf.IsEqualApprox(s.Item1.Y, s.Item2.Y) : Mathf.IsEqualApprox(s.Item1.X, s.Item2.X))
                .Select(s => alongX ? (s.Item1.Y, Mathf.Min(s.Item1.X, s.Item2.X), Mathf.Max(s.Item1.X, s.Item2.X))
                                    : (s.Item1.X, Mathf.Min(s.Item1.Y, s.Item2.Y), Mathf.Max(s.Item1.Y, s.Item2.Y)))
                .OrderBy(s => s.Item1).ThenBy(s => s.Item2).ToList();
            for (int i = 0; i + 1 < closed.Count; i++)
            {
                var (α, _, βUc) = closed[i];
                var (αSag, αRight, _) = closed[i + 1];
                // Only neighbours in sorted order are compared. Walls at z=50 spanning 0–20 and
                // 26–40 leave a 6 m gap and give a door at (23,0,50). Overlaps give a negative gap
                // and are skipped.
                if (!Mathf.IsEqualApprox(α, αSag) || αRight - βUc is < 4f or > 10f) continue;
                float orta = (βUc + αRight) / 2f;
                doors.Add((alongX ? new Vector3(orta, 0f, α) : new Vector3(α, 0f, orta), alongX));
            }
        }
        return doors;
    }

    /// <summary>
    /// The yaw atan2(normal.X, normal.Z) turns local +Z onto the normal. sx scales local X, which
    /// then runs along the wall, before the rotation.
    /// </summary>
    static Transform3D FaceXf(Vector3 at, Vector3 normal, float sx = 1f) =>
        new(Basis.FromEuler(new Vector3(0f, Mathf.Atan2(normal.X, normal.Z), 0f)) * Basis.FromScale(new Vector3(sx, 1f, 1f)), at);

    /// <summary>Zindan mimarisi: kaplama, zemin taşları, kor tablaları, kemer/eşik, kırık taşlar,
    /// tamga levhaları, kafes ve sunaklar.</summary>
    static void BuildDungeonDressing(Node3D root, RandomNumberGenerator rng)
    {
        // With no dungeon kit resource, nothing is built, not even the holder node.
        if (!ResourceLoader.Exists(ZindanKit, "")) return;
        bool düşük = GameSettings.Quality == 0;
        var holder = new Node3D { Name = "ZindanIci" };
        root.AddChild(holder);
        Material stone = StoneMaterial(new Color(0.85f, 0.8f, 0.86f), 0.3f);

        // Duvar kaplaması dilimleri (üç çeşit) + kor tablaları.
        var dilimler = new[] { new List<Transform3D>(), new List<Transform3D>(), new List<Transform3D>() };
        var tablalar = new List<Transform3D>();
        foreach (var (at, dir, n, length, _) in DungeonFaces())
        {
            int sonraki = rng.RandiRange(0, 1);
            // Slots are 5 m wide and centred every 6 m (3, 9, 15…), and every other slot is
            // skipped from a random start parity. For length 20 and parity 0, slices cover 0.5–5.5
            // and 12.5–17.5. The last slice is clipped at length + 1 and dropped if under 1 m.
            for (float x = 3f; x - 2.5f < length + 0.5f; x += 6f)
            {
                if (sonraki++ % 2 == 1) continue;
                float u = x - 2.5f;
                float v = Mathf.Min(x + 2.5f, length + 1f);
                if (v - u < 1f) continue;
                Vector3 merkez = OnGround(at + dir * ((u + v) / 2f));
                // A full 5 m slice gets sx 1, and a clipped one narrows in proportion. It is sunk
                // 0.05 m.
                dilimler[rng.RandiRange(0, 2)].Add(FaceXf(merkez - new Vector3(0f, 0.05f, 0f), n, (v - u) / 5f));
            }
            // Trays start 21 m in and repeat every 18 m while more than 2 m from the end. A 60 m
            // face gets trays at 21, 39 and 57.
            for (float x = 21f; x < length - 2f; x += 18f)
            {
                Vector3 pos = OnGround(at + dir * x) + n * 0.14f + new Vector3(0f, 0.9f, 0f);
                tablalar.Add(new Transform3D(
                    new Basis(Vector3.Up, Mathf.Atan2(n.X, n.Z)),
                    pos));
            }
        }
        // Slices are computed and random numbers drawn even on low quality; only the adding is
        // skipped.
        for (int i = 0; i < 3 && !düşük; i++) AddMultiCells(holder, ZindanKit, $"kaplama_{i + 1}", dilimler[i], stone);

        // Zemin taşları, alan hesabıyla (45 m² başına bir tane)
        if (!düşük)
        {
            var taslar = new List<Transform3D>();
            // Walls are grouped by the Id text before the first '_', with "koridor" ids left out.
            // Each group's bounding box, shrunk 2.5 m per side, is the area to scatter over.
            foreach (var g in Layout.Obstacles.Where(o => o.Kind == "segment" && o.From is { Count: 2 } && o.To is { Count: 2 }
                && !o.Id.StartsWith("koridor")).GroupBy(o => o.Id.Split('_')[0]))
            {
                float x1 = g.Min(o => Mathf.Min(o.From[0], o.To[0])) + 2.5f;
                float x2 = g.Max(o => Mathf.Max(o.From[0], o.To[0])) - 2.5f;
                float z1 = g.Min(o => Mathf.Min(o.From[1], o.To[1])) + 2.5f;
                float z2 = g.Max(o => Mathf.Max(o.From[1], o.To[1])) - 2.5f;
                // The count runs down from area/45 while positive, so a fraction adds one try. A
                // 20×15 box gives 6.67, so 7 tries. Blocked points are dropped without a retry.
                for (float n = (x2 - x1) * (z2 - z1) / 45f; n > 0f; n--)
                {
                    var p = new Vector2(rng.RandfRange(x1, x2), rng.RandfRange(z1, z2));
                    if (Geometry.IsBlocked(p.X, p.Y, 1f)) continue;
                    float k = rng.RandfRange(1.6f, 3f);
                    taslar.Add(new Transform3D(
                        Basis.FromEuler(new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f)) * Basis.FromScale(new Vector3(k, k * 0.4f, k)),
                        OnGround(new Vector3(p.X, 0f, p.Y)) - new Vector3(0f, 0.02f, 0f)));
                }
            }
            AddMultiCells(holder, "res://assets/nature/nature.glb", "Pebble_Square_5", taslar, stone);
        }

        // The hollow (with the model's own material) and the ember stone share the same tray
        // transforms, so they overlap.
        AddMultiCells(holder,ZindanKit, "kor_oyuk", tablalar, null);
        AddMultiCells(holder,ZindanKit, "kor_tasi", tablalar, KorMaterial());

        var kemerler = new List<Transform3D>();
        foreach (var (p, ns) in DungeonDoors())
            kemerler.Add(new Transform3D(Basis.FromEuler(new Vector3(0f, ns ? 0f : Mathf.Pi / 2, 0f)), OnGround(p)));
        AddMultiCells(holder,ZindanKit, "kemer", kemerler, stone);
        AddMultiCells(holder,ZindanKit, "esik", kemerler, stone);

        // Doğum noktasının önündeki giriş tamgası.
        Vector2 doğum = Layout.Respawn is { Count: 2 } r ? new Vector2(r[0], r[1]) : new Vector2(ChunkMeters, 236f);
        BuildDungeonEntryFocus(holder, rng, doğum, düşük);

        if (!düşük)
        {
            // Duvar diplerinde kırık taşlar, kapı ağızları hariç
            var closed = DungeonDoors();
            var path = new[] { new List<Transform3D>(), new List<Transform3D>(), new List<Transform3D>() };
            foreach (var (at, dir, n, length, _) in DungeonFaces())
            {
                // The stones start 5–9 m in, with random 10–15 m steps, and stop 4 m before the
                // end. Each sits 0.9–1.3 m out from the face.
                for (float x = rng.RandfRange(5f, 9f); x < length - 4f; x += rng.RandfRange(10f, 15f))
                {
                    Vector3 pos = OnGround(at + dir * x) + n * rng.RandfRange(0.9f, 1.3f);
                    // This check keeps door mouths clear: any stone within 5.5 m (XZ) of a door
                    // position is skipped.
                    if (closed.Any(d => new Vector2(d.At.X, d.At.Z).DistanceTo(new Vector2(pos.X, pos.Z)) < 5.5f)) continue;
                    if (Geometry.IsBlocked(pos.X, pos.Z, 0.5f)) continue;
                    float k = rng.RandfRange(0.9f, 1.35f);
                    Transform3D đ = new(
                        Basis.FromEuler(new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f) * 1).Scaled(Vector3.One * k), pos);
                    path[rng.RandiRange(0, 2)].Add(đ);
                }
            }
            for (int i = 0; i < 3; i++) AddMultiCells(holder,ZindanKit, $"kirik_tas_{i + 1}", path[i], stone);
        }

        // Tamga levhaları: girişin karşısındaki kısa duvar ve uzun salon duvarları
        foreach (var (at, dir, n, length, _) in DungeonFaces())
        {
            float c = length / 2f;
            // The plaque snaps to the 6 m slot grid used by the cladding, clamped 3 m from each
            // end. For length 14, c = 7 and round(4/6) = 1 give 9.
            Vector3 mihrap = at + dir * Mathf.Clamp(Mathf.Round((c - 3f) / 6f) * 6f + 3f, 3f, length - 3f);
            // The short-wall plaque goes only on a +Z-facing face shorter than 16 m whose midpoint
            // Z is within 3 m of spawn Z − 14. It is placed 3.6 m up, with no light.
            if (n.Z > 0.9f && Mathf.Abs((at + dir * (length / 2f)).Z - (doğum.Y - 14f)) < 3f && length < 16f)
                Focus(holder, "tamga_levha", OnGround(mihrap) + n * 0.08f + new Vector3(0f, 3.6f, 0f), n, 1f, 0f);
            if (n.Z > 0.9f && length > 50f)
            {
                // Uzun duvarda 18 m aralığına oturan, yüksekte ve ışıklı levha
                float gc = Mathf.Round((c - 15f) / 18f);
                // Long walls snap to an 18 m grid offset by 15 m. For length 60, c = 30 and
                // round(15/18) = 1 put the plaque at 33.
                mihrap = at + dir * Mathf.Clamp(gc * 18f + 15f, 3f, length - 3f);
                Focus(holder, "tamga_levha", OnGround(mihrap) + n * 0.08f + new Vector3(0f, 4.6f, 0f), n, 1.2f, 2.6f);
            }
        }

        // Birinci salon: asılı demir kafes, zinciri ve soğuk ışık
        if (Layout.Obstacles.FirstOrDefault(o => o.Id == "salon1_guney_b") is { From: { Count: 2 } dogu })
        {
            // The cage hangs over X = ChunkMeters, 5 m before the Z of that wall's From point.
            Vector3 ovaMerkezi = new(ChunkMeters, 0f, dogu[1] - 5f);
            var yay = Models.Prop(ZindanKit, "kafes", 1f, false);
            if (yay is not null)
            {
                yay.Position = OnGround(ovaMerkezi) + new Vector3(0f, 5.3f, 0f);
                yay.Rotation = new Vector3(0f, 0.4f, 0f);
                holder.AddChild(yay);
                // The chain cylinder is 2.1 m tall and centred 1.15 m above the cage origin, so it
                // spans from 0.1 to 2.2 m above it.
                holder.AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.035f, BottomRadius = 0.035f, Height = 2.1f, RadialSegments = 6, Rings = 1 },
                    MaterialOverride = Mat("2a2624", 0.6f), Position = yay.Position + new Vector3(0f, 1.15f, 0f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            }
            // The light is added even when the cage model is missing.
            holder.AddChild(new OmniLight3D { LightColor = new Color("b8c4d8"), LightEnergy = 1.2f, OmniRange = 11f,
                Position = OnGround(ovaMerkezi) + new Vector3(0f, 4.4f, 1.5f), Name = "KemikIsigi" });
        }
        if (Layout.Obstacles.FirstOrDefault(o => o.Id == "salon2_bati") is { From: { Count: 2 } batida }
            && Layout.Obstacles.FirstOrDefault(o => o.Id == "salon2_dogu") is { From: { Count: 2 } batida2 })
        {
            // İkinci salonun iki yan duvarında sunak ve Erlik ışığı
            foreach (var (z, işaret) in new[] { (batida[0] + 2.9f, 1f), (batida2[0] - 2.9f, -1f) })
            {
                // Here z carries an X coordinate: 2.9 m in from the west wall's From X and 2.9 m
                // back from the east one's, at Z = 101.
                Vector3 konum = new(z, 0f, 101f);
                // atan2(işaret, 0) is π/2 for 1 and −π/2 for −1, so the two altars get opposite
                // yaw values.
                Place(holder, Models.Prop(ZindanKit, "sunak", 1f, true), OnGround(konum), Mathf.Atan2(işaret, 0f));
                holder.AddChild(ErlikLight(OnGround(konum) + new Vector3(işaret * 1.2f, 2.2f, 0f), 2.2f, 10f));
            }
        }
    }

    private static void BuildDungeonEntryFocus(Node3D holder, RandomNumberGenerator rng, Vector2 spawn, bool low)
    {
        // The anchor lies 10.4 m toward −Z from the spawn point.
        var anchor = new Vector3(spawn.X, 0f, spawn.Y - 10.4f);
        var slab = Models.Prop(ZindanKit, "tamga_levha", 1f, false);
        // Slab and relief are added only when both models load; otherwise neither appears, and
        // neither does the light.
        if (slab != null)
        {
            var reliefModel = Models.Prop(ZindanKit, "tamga_kabartma", 1f, false);
            if (reliefModel != null)
            {
                // The −π/2 turn about X lays both pieces flat with local +Z pointing up. The
                // relief's Z scale of 0.34 against the slab's 0.24 makes it stand above the slab.
                var slabBasis = Basis.FromEuler(new Vector3(-Mathf.Pi / 2f, 0f, 0f)) * Basis.FromScale(new Vector3(1.55f, 1.55f, 0.24f));
                var reliefBasis = Basis.FromEuler(new Vector3(-Mathf.Pi / 2f, 0f, 0f)) * Basis.FromScale(new Vector3(1.55f, 1.55f, 0.34f));
                slab.Transform = new Transform3D(slabBasis, OnGround(anchor) + new Vector3(0f, 0.03f, 0f));
                reliefModel.Transform = new Transform3D(reliefBasis, OnGround(anchor) + new Vector3(0f, 0.03f, 0f));
                foreach (var mesh in reliefModel.GetChildren(false).OfType<MeshInstance3D>()) mesh.MaterialOverride = TamgaMaterial();
                holder.AddChild(slab);
                holder.AddChild(reliefModel);
                if (!low) holder.AddChild(ErlikLight(OnGround(anchor) + new Vector3(0f, 1.3f, 0f), 3.6f, DomeReachExtra));
            }
        }
        if (low) return;
        // There are four tries at random angles, 2.8–6.5 m from the anchor. A try blocked within
        // 1.8 m makes no puddle.
        for (int i = 0; i < 4; i++)
        {
            float angle = rng.RandfRange(0f, Mathf.Tau);
            Vector2 at = new Vector2(anchor.X, anchor.Z) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * rng.RandfRange(2.8f, 6.5f);
            if (Geometry.IsBlocked(at.X, at.Y, 1.8f)) continue;
            holder.AddChild(new MeshInstance3D
            {
                Mesh = PuddleMesh(rng, rng.RandfRange(1.1f, 2.1f)),
                MaterialOverride = PuddleZindanMaterial(),
                Position = OnGround(new Vector3(at.X, 0f, at.Y)) + new Vector3(0f, 0.03f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Name = "Birikinti",
            });
        }
    }

    private static void AddMultiCells(Node3D root,string kit, string model, List<Transform3D> list, Material mat, float cell = 32f)
    {
        // Transforms are grouped by 32 m cells on floor(X/cell) and floor(Z/cell), and AddMulti
        // runs once per cell; origin (70, −5) falls in cell (2, −1). An empty list makes no calls.
        foreach (var group in list.GroupBy(t => (Mathf.FloorToInt(t.Origin.X / cell), Mathf.FloorToInt(t.Origin.Z / cell))))
            AddMulti(root,kit, model, group.ToList(), mat, false);
    }

    private static void Focus(Node3D holder, string model, Vector3 at, Vector3 normal, float scale, float lightEnergy)
    {
        var m = Models.Prop(ZindanKit, model, scale, false);
        // If the plaque model is missing, its relief and light are skipped too.
        if (m is null) return;
        m.Position = at;
        m.Rotation = new Vector3(0f, Mathf.Atan2(normal.X, normal.Z), 0f);
        holder.AddChild(m);
        var tamga = Models.Prop(ZindanKit, "tamga_kabartma", scale, false);
        if (tamga is not null)
        {
            tamga.Position = at;
            tamga.Rotation = m.Rotation;
            foreach (var mesh in tamga.GetChildren(false).OfType<MeshInstance3D>()) mesh.MaterialOverride = TamgaMaterial();
            holder.AddChild(tamga);
        }
        // The light sits 1.6 m out along the normal with range 8 × scale; an energy of 0 means no
        // light.
        if (lightEnergy > 0f)
            holder.AddChild(ErlikLight(at + normal * 1.6f, lightEnergy, 8f * scale));
    }
}
