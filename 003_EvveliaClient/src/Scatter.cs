/*
 * Collects placements through Add and turns them into scene nodes with one later Build call; Frost
 * and Ash should be set before Build, since Tinted and Windy read them there. Add seats each
 * transform on the terrain, sinking it by slope, and files it under kit, model and grid cell.
 * Build walks those groups, fetches each kit's meshes and makes one MultiMesh per mesh with wind
 * shaders and tint overrides. Lod kinds then try shader dithering driven by a per-frame camera
 * position; everything else, including failed dithers, gets plain visibility ranges. The material
 * and mesh caches are static, so all instances share them.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Evvelia.Client;

/// <summary>
/// Places GLB meshes and kit pieces in model space, each seated on the ground at its own feet. Items are grouped into
/// one MultiMesh per kit, model and grid cell under the <c>Dagitim</c> node. Each group fades in and out by distance.
/// </summary>
public sealed class Scatter
{
	/// <summary>
	/// Compared by value everywhere below. VisibleTo or VisibleFrom of 0 means no end or begin
	/// range. Without IsCrag, Crag would equal Far field for field.
	/// </summary>
	public readonly record struct Kind(float VisibleTo, bool Shadows, float Cell, float VisibleFrom = 0f, bool Lod = false)
	{
		/// <summary>Keeps crags distinct from other kinds that share the same distance and cell values.</summary>
		internal bool IsCrag { get; init; }
	}

	/// <summary>
	/// Half width of the dither band around a swap distance. TreeNear ends and TreeFar starts at
	/// 105, so both fade over 97 to 113.
	/// </summary>
	public const float LodSwapHalf = 8f;

	/// <summary>
	/// Static switches read at Build time; only a value above zero counts.
	/// </summary>
	public static float Frost { get; set; }
	public static float Ash { get; set; }

	public static readonly Kind Tree = new(340f, true, 64f);
	public static readonly Kind Rock = new(240f, true, 64f);
	public static readonly Kind TreeNear = new(105f, true, 64f, Lod: true);

	/// <summary>
	/// Starts where TreeNear stops and never casts shadows.
	/// </summary>
	public static readonly Kind TreeFar = new(640f, false, 128f, 105f, Lod: true);
	public static readonly Kind DecorFar = new(0f, false, 128f, 90f, Lod: true);
	public static readonly Kind Horizon = new(0f, false, 128f, 40f, Lod: true);
	public static readonly Kind Crag = new(0f, false, 128f, 0f, Lod: false) { IsCrag = true };

	public static readonly Kind Landmark = new(0f, true, 64f, 0f, Lod: false);
	public static readonly Kind Bush = new(120f, false, 32f, 0f, Lod: false);

	public static readonly Kind Prop = new(160f, true, 64f, 0f, Lod: false);
	public static readonly Kind Border = new(200f, false, 64f, 0f, Lod: false);

	public static readonly Kind Small = new(50f, false, 24f, 0f, Lod: false);
	/// <summary>Grass range follows <see cref="GameSettings"/>'s grass distance instead of <see cref="Kind.VisibleTo"/>.</summary>
	public static readonly Kind Grass = new(62f, false, 24f, 0f, Lod: false);

	public static readonly Kind Far = new(0f, false, 128f, 0f, Lod: false);
	/// <summary>
	/// Keyed by model name only and reached only for single-surface fence models; a null result is
	/// stored too, so a fence without a StandardMaterial3D is not checked again.
	/// </summary>
	private static readonly Dictionary<string, Godot.Material> TintCache = new();
	/// <summary>
	/// The Kind kept is the one from the first Add for a key; later adds to the same kit, model and
	/// cell reuse it.
	/// </summary>
	private readonly Dictionary<(string Kit, string Model, int X, int Z), (Kind Kind, List<Transform3D> Xf)> _groups = new();

	public void Add(string kit, string model, Transform3D xf, Kind kind)
	{
		// The ground is sampled at the incoming position, before the lean or lift change the
		// transform.
		float x = xf.Origin.X, z = xf.Origin.Z;
		// Sink scales with size, taken from the X axis length and capped at 3, so a 5x item sinks
		// as if it were 3x.
		float baseScale = Mathf.Min(xf.Basis.X.Length(), 3f);
		// Sink depth grows with the slope. Rocks, landmarks and crags lean towards the ground normal, but only 55% of
		// the way, so a whole line of them does not tip over the same way.
		float u = kind == Far ? 0f : WorldBuilder.Gradient(x, z);
		// Only these kinds lean and sink fully; others sink at 45% of the slope.
		bool setIn = kind == Rock || kind == Landmark || kind == Crag;
		if (setIn && u > 0.04f)
		{
			Vector3 n = WorldBuilder.GroundNormal(x, z);
			// The target up axis lies 55% of the way from the ground normal back to world up. It
			// is applied on the left, in world space, before the item's own rotation.
			var lean = new Quaternion(Vector3.Up, n.Slerp(Vector3.Up, 0.55f)).Normalized();
			xf.Basis = new Basis(lean) * xf.Basis;
		}
		// The incoming Y is treated as an offset above the ground. For slope 0.1 and scale 2, a
		// rock sinks 0.2 and a bush 0.09.
		xf.Origin += new Vector3(0f, WorldBuilder.GroundAt(x, z) - u * (setIn ? 1f : 0.45f) * baseScale, 0f);
		// Floor keeps negative cells distinct: with a 64 cell, x = -10 falls in cell -1 and x =
		// 130 in cell 2.
		var key = (kit, model, (int)Mathf.Floor(xf.Origin.X / kind.Cell), (int)Mathf.Floor(xf.Origin.Z / kind.Cell));
		if (!_groups.TryGetValue(key, out var g))
			_groups[key] = g = (kind, new List<Transform3D>());
		g.Xf.Add(xf);
	}

	/// <summary>
	/// Returns a whole-node override or null, which keeps the mesh's own materials. Checks run in
	/// order and the first match wins, so with Ash set "uzak_kaya" gets ash rock, not snow.
	/// </summary>
	private static Material Tinted(Mesh mesh, string model, Kind kind)
	{
		if (Ash > 0f)
		{
			if (model.StartsWith("Rock_", StringComparison.Ordinal) || model.StartsWith("kaya_", StringComparison.Ordinal)
				|| model == "uzak_kaya" || model.StartsWith("Pebble_", StringComparison.Ordinal))
				return WorldBuilder.AshRock(mesh.SurfaceGetMaterial(0), kind == Crag ? 0.5f : 0.38f);
			if (model.StartsWith("kuru_", StringComparison.Ordinal) || model.StartsWith("uzak_kuru", StringComparison.Ordinal))
				return WorldBuilder.ZoneTreeTint(mesh, dead: true);
		}
		if (Frost > 0f && (model == "uzak_cam" || model == "uzak_ardic"))
			return WorldBuilder.ZoneTreeTint(mesh, dead: false);
		if (Frost > 0f && model == "uzak_kaya")
			return WorldBuilder.SnowRock(mesh.SurfaceGetMaterial(0), 0.4f, 34f);
		if (Frost > 0f && kind != Far)
		{
			// Under frost, "kaya_" pieces and landmark "Rock_" pieces use the pile stone when one
			// exists, and otherwise fall through to snow rock below.
			if (model.StartsWith("kaya_", StringComparison.Ordinal)
				|| kind == Landmark && model.StartsWith("Rock_", StringComparison.Ordinal))
				if (WorldBuilder.PileStone() is { } pile) return pile;
		}
		if (Frost > 0f && (model.StartsWith("Rock_", StringComparison.Ordinal)
			|| model.StartsWith("Pebble_", StringComparison.Ordinal) || model.StartsWith("kaya_", StringComparison.Ordinal)))
			return WorldBuilder.SnowRock(mesh.SurfaceGetMaterial(0), kind == Far ? 0.36f : kind == Landmark ? 0.42f : 0.4f,
				kind == Far ? 34f : 9f);
		// Only single-surface fence models reach the brown tint.
		if (!model.StartsWith("fence", StringComparison.Ordinal) || mesh.GetSurfaceCount() != 1) return null;
		if (TintCache.TryGetValue(model, out var cached)) return cached;
		Godot.Material m = null;
		if (mesh.SurfaceGetMaterial(0) is StandardMaterial3D t)
		{
			// A shallow copy, so the shared source material keeps its colour.
			var copy = (StandardMaterial3D)t.Duplicate(false);
			copy.AlbedoColor = new Color(0.5f, 0.42f, 0.36f, 1f);
			m = copy;
		}
		return TintCache[model] = m;
	}

	/// <summary>
	/// Keyed by mesh instance id and model, with "#kirag" added to the model under frost so frozen
	/// and normal variants stay apart.
	/// </summary>
	private static readonly Dictionary<(ulong Mesh, string Model), Mesh> WindMeshes = new();

	/// <summary>
	/// Swaps the surfaces of grass, flowers, bushes and trees for wind-sway shader materials. Tree foliage surfaces
	/// each get their own crown centre. Results are cached by mesh handle and model, separately for frost.
	/// </summary>
	private static Mesh Windy(Mesh mesh, string model)
	{
		// Meshes that are not ArrayMesh pass through uncached.
		if (mesh is not ArrayMesh) return mesh;

		bool kirag = Frost > 0f;
		if (WindMeshes.TryGetValue((mesh.GetInstanceId(), kirag ? model + "#kirag" : model), out var hit)) return hit;

		bool grass = model.StartsWith("Grass_", StringComparison.Ordinal);
		bool flower = model.StartsWith("Flower_", StringComparison.Ordinal);
		bool bush = model.StartsWith("Bush_", StringComparison.Ordinal) || model == "Plant_1" || model == "Fern_1";
		bool tree = model.StartsWith("CommonTree", StringComparison.Ordinal) || model.StartsWith("Pine", StringComparison.Ordinal)
			|| model.StartsWith("Birch", StringComparison.Ordinal) || model.StartsWith("TwistedTree", StringComparison.Ordinal)
			|| model.StartsWith("kayin_", StringComparison.Ordinal) || model.StartsWith("cam_", StringComparison.Ordinal) || model.StartsWith("ardic_", StringComparison.Ordinal) || model.StartsWith("anit_", StringComparison.Ordinal);

		// Trees starting with "kayin_" and "anit_1" sway most at 0.36, "ardic_" least at 0.12. The
		// bucket letter goes into the Look.Wind name, so leaves with different leans get different
		// names.
		float lean = model.StartsWith("kayin_", StringComparison.Ordinal) || model == "anit_1" ? 0.36f
			: model.StartsWith("ardic_", StringComparison.Ordinal) ? 0.12f : 0.17f;
		string bucket = lean > 0.3f ? "a" : (lean < 0.15f ? "b" : "c");
		var src = mesh;
		if (grass || flower || bush || tree)
		{
			// Materials are swapped on a shallow duplicate, so the source mesh keeps its own. If
			// no surface changes, the duplicate is dropped and the original is cached.
			var dup = (ArrayMesh)mesh.Duplicate(false);
			bool any = false;
			for (int s = 0; s < dup.GetSurfaceCount(); s++)
			{
				var sm = dup.SurfaceGetMaterial(s);
				string sn = sm?.ResourceName ?? "";
				ShaderMaterial next = null;
				Look.Crown? crown = null;
				// Each foliage surface of a tree gets its own crown centre.
				if (tree && sn.StartsWith("Leaves", StringComparison.Ordinal))
				{
					bool firtina = model.StartsWith("kayin_", StringComparison.Ordinal) || model == "anit_1";
					crown = new Look.Crown(SurfaceCenter(dup, s), firtina ? 0.65f : 0f, 0.45f, firtina ? 0.35f : 0.2f);
				}
				// The first matching branch wins, so grass, flower and bush rules beat the leaves
				// rules. Leaves surfaces of any other model sway, but only tree models pass a
				// crown. Non-leaf tree surfaces such as bark keep their material.
				if (grass && kirag) next = Look.Wind(sm, "grass_kirag", 0.1f, 0.6f, new Color(0.56f, 0.64f, 0.5f, 1f), 0f, 1.4f, 0.35f);
				else if (grass) next = Look.Wind(sm, "grass", 0.16f, 0.9f, new Color(0.72f, 0.68f, 0.42f, 1f), 0f, 1.4f);
				else if (flower && kirag) next = Look.Wind(sm, "flower_kirag", 0.08f, 0.6f, new Color(0.9f, 0.92f, 1f, 1f), 0f, 1.4f, 0.15f);
				else if (flower && sn == "Flowers") next = Look.Wind(sm, "flower_bas", 0.06f, 0.5f, new Color("f0e6cc"), 0f, 1.4f, top: 0.35f);
				else if (flower) next = Look.Wind(sm, "flower", 0.06f, 0.5f, Colors.White, 0f, 1.4f);
				else if (bush && sn == "Leaves") next = Look.Wind(sm, "bush_yaprak", 0.06f, 1.4f, new Color(0.34f, 0.4f, 0.22f, 1f), 0.6f, 1.5f);
				else if (bush) next = Look.Wind(sm, "bush", 0.06f, 1.4f, sn.Contains("Twisted") ? new Color(0.62f, 0.68f, 0.42f, 1f) : new Color(0.92f, 0.94f, 0.85f, 1f), sn.Contains("Twisted") ? 0.9f : 0f, 1.5f);
				else if (sn.StartsWith("Leaves", StringComparison.Ordinal) && kirag) next = Look.Wind(sm, "leaves_kirag" + bucket, lean * 0.8f, 9f, new Color(0.7f, 0.82f, 0.86f, 1f), 0f, 2f, 0.55f, 0f, 0.5f, crown: crown);
				else if (sn.StartsWith("Leaves_evvelia", StringComparison.Ordinal)) next = Look.Wind(sm, "leaves_o" + bucket, lean, 9f, new Color(0.93f, 0.95f, 0.88f, 1f), 0f, 2f, 0f, 0f, 0.6f, crown: crown);
				else if (sn.StartsWith("Leaves", StringComparison.Ordinal)) next = Look.Wind(sm, "leaves", 0.22f, 9f, Colors.White, 0f, 2f, crown: crown);
				if (next != null)
				{
					dup.SurfaceSetMaterial(s, next);
					any = true;
				}
			}
			if (any) src = dup;
		}
		WindMeshes[(mesh.GetInstanceId(), kirag ? model + "#kirag" : model)] = src;
		return src;
	}

	/// <summary>
	/// Sets up dithered distance fading for a LOD group and replaces its standard material with a card material.
	/// Returns false when a surface cannot be handled that way.
	/// </summary>
	private static bool DitherLod(MultiMeshInstance3D mmi, Kind kind)
	{
		var m = mmi.Multimesh.Mesh;
		if (m == null) return false;
		Godot.Material cards = null;
		// Every surface must pass. Surfaces already on the foliage_tac shader, with no override,
		// are left alone. Any other surface needs a single-surface StandardMaterial3D with a card
		// from Painted.TreeLod, or the whole call returns false.
		for (int s = 0; s < m.GetSurfaceCount(); s++)
		{
			var src = mmi.MaterialOverride ?? m.SurfaceGetMaterial(s);
			if (src is ShaderMaterial existing && existing.Shader is { } sh
				&& sh.ResourcePath == "res://shaders/foliage_tac.gdshader" && mmi.MaterialOverride == null)
				continue;
			if (src is StandardMaterial3D m3 && m.GetSurfaceCount() == 1
				&& Painted.TreeLod(m3, Painted.SurfaceHasColor(m, 0)) is { } card)
				cards = card;
			else return false;
		}
		// The override is set only after every surface passed, so a false return leaves the node
		// untouched.
		if (cards is not null) mmi.MaterialOverride = cards;
		HookLodCamera();
		// TreeFar gives a near band of 97..113 and a far band of 544..640 (640 times 0.85).
		// DecorFar has a near band of 82..98 and no far band.
		var near = kind.VisibleFrom > 0f ? new Vector2(kind.VisibleFrom - LodSwapHalf, kind.VisibleFrom + LodSwapHalf) : Vector2.Zero;
		var far = kind.VisibleTo > 0f ? (kind == TreeNear ? new Vector2(kind.VisibleTo - LodSwapHalf, kind.VisibleTo + LodSwapHalf) : new Vector2(kind.VisibleTo * (kind.Shadows ? 0.9f : 0.85f), kind.VisibleTo)) : Vector2.Zero;
		mmi.SetInstanceShaderParameter("lod_bant", new Vector4(near.X, near.Y, far.X, far.Y));
		var box = mmi.Multimesh.GetAabb();
		// Widens the node's own range by half the group's horizontal diagonal plus 2, so the node
		// stays drawn while the shader fades its instances; a 64 by 64 group pads about 47.3.
		float pad = new Vector2(box.Size.X, box.Size.Z).Length() * 0.5f + 2f;
		// Fading comes from the shader's lod_bant band, so engine fading is off.
		mmi.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
		if (near.X > 0f) mmi.VisibilityRangeBegin = Mathf.Max(0f, near.X - pad);
		if (far.Y > 0f) mmi.VisibilityRangeEnd = far.Y + pad;
		mmi.SetMeta("lod_titresim", true);
		return true;
	}

	private static bool _lodHooked;

	/// <summary>
	/// Subscribes once for the whole program. Before each frame is drawn, the handler pushes the
	/// active camera position into the global lod_kamera parameter that dithered groups read.
	/// </summary>
	private static void HookLodCamera()
	{
		if (_lodHooked) return;
		_lodHooked = true;
		RenderingServer.FramePreDraw += () =>
		{
			if (Engine.GetMainLoop() is SceneTree st && st.Root.GetCamera3D() is { } cam && GodotObject.IsInstanceValid(cam))
				LodCamera(cam.GlobalPosition);
		};
	}

	public static void LodCamera(Vector3 at) => RenderingServer.GlobalShaderParameterSet("lod_kamera", at);

	/// <summary>
	/// Returns the centre of the surface's vertex bounding box, or (0, 6, 0) when it has no
	/// vertices.
	/// </summary>
	private static Vector3 SurfaceCenter(ArrayMesh mesh, int s)
	{
		var v = mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
		if (v.Length == 0) return new Vector3(0f, 6f, 0f);
		var box = new Aabb(v[0], Vector3.Zero);
		foreach (var p in v) box = box.Expand(p);
		return box.GetCenter();
	}

	/// <summary>
	/// Returns the number of placed transforms, counted once per group however many kit meshes it
	/// spawns.
	/// </summary>
	public int Build(Node3D root)
	{
		var layer = new Node3D { Name = "Dagitim" };
		root.AddChild(layer);
		int placed = 0;

		foreach (var ((kit, model, gx, gz), (kind, xfs)) in _groups)
		{
			foreach (var probe in Models.KitMeshes(kit, model))
			{
				var mesh = probe.Mesh;
				var local = probe.Local;
				var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = Windy(mesh, model), InstanceCount = xfs.Count };
				// The piece's local offset is applied first, inside the model, then the placement
				// transform.
				for (int i = 0; i < xfs.Count; i++) mm.SetInstanceTransform(i, xfs[i] * local);
				var node = new MultiMeshInstance3D
				{
					Name = $"{model}_{gx}_{gz}",
					Multimesh = mm,
					CastShadow = kind.Shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
					MaterialOverride = Tinted(mesh, model, kind),
				};
				// Short-circuit: only Lod kinds try dithering, and a failed attempt falls through
				// to plain ranges below.
				if (kind.Lod && DitherLod(node, kind))
					layer.AddChild(node);
				else
				{
					if (kind.VisibleFrom > 0f)
					{
						node.VisibilityRangeBegin = kind.VisibleFrom;
						// Fades in over 16 units past the begin distance.
						node.VisibilityRangeBeginMargin = 16f;
						node.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
					}
					if (kind.VisibleTo > 0f)
					{
						// Grass follows the player's own distance setting; everything else keeps its fixed distance.
						float to = kind == Grass ? GameSettings.GrassValues.Range : kind.VisibleTo;
						if (kind == Grass) node.SetMeta("grass", true);
						node.VisibilityRangeEnd = to;
						// Tree at 340 gets a 34 margin, Bush at 120 an 18 margin.
						node.VisibilityRangeEndMargin = to * (kind.Shadows ? 0.1f : 0.15f);
						// Shadow-casting non-Lod kinds such as Rock, Tree and Prop cut off at the
						// range end without fading.
						if (!kind.Shadows || kind.Lod)
							node.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
					}
					layer.AddChild(node);
				}
			}
			// Counted even when the kit yields no meshes for this model.
			placed += xfs.Count;
		}
		return placed;
	}
}
