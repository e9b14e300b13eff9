/*
 * Adds the avatar's client-side extras: a boss aura, the horse a player rides, and the visuals of
 * gatherable resource nodes. SetMount either adds a horse through AddHorse or starts a dismount.
 * Each frame, ProcessMount picks the horse clip by speed and drives ProcessMountBlend. That blend
 * moves the rider model between standing under _visual and sitting under the horse's seat node.
 * The shared timers _mountT (below 1 while mounting) and _dismountT (0 or more while dismounting)
 * carry the hop, and RemoveHorse puts them back to 1 and -1. Resource nodes build a full and a
 * remnant variant and switch between them as availability changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Avatar
{
	/// <summary>
	/// Builds an "Aura" node under _visual with an additive flattened ring, a faint inner disc, an
	/// omni light and 40 particles. The karakus flag changes the colours, the radius (2.6 instead
	/// of 2.5) and the light height. It also makes the particles fall from 2.4 up instead of rising
	/// from 0.3.
	/// </summary>
	private void AddBossAura(bool karakus)
	{
		Color light = karakus ? new Color(0.9f, 0.45f, 2f) : new Color(0.35f, 0.9f, 2f);
		float r = karakus ? 2.6f : 2.5f;
		Node3D aura = new() { Name = "Aura" };
		// The torus is squashed to 4% in Y so it reads as a flat band. With r = 2.5 it spans radii
		// 2.3 to 2.6 and sits at a height of 0.12.
		aura.AddChild(new MeshInstance3D {
			Mesh = new TorusMesh { InnerRadius = r - 0.2f, OuterRadius = r + 0.1f, Rings = 48, RingSegments = 4 },
			MaterialOverride = new StandardMaterial3D {
				ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
				Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
				AlbedoColor = new Color(light.R, light.G, light.B, karakus ? 0.18f : 0.30f),
				CullMode = BaseMaterial3D.CullModeEnum.Disabled },
			Position = new Vector3(0f, 0.12f, 0f), Scale = new Vector3(1f, 0.04f, 1f),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
		// The disc has radius r - 0.2, so it fills the ring up to its inner edge, at a much lower
		// alpha.
		aura.AddChild(new MeshInstance3D {
			Mesh = new CylinderMesh { TopRadius = r - 0.2f, BottomRadius = r - 0.2f, Height = 0.01f, RadialSegments = 48 },
			MaterialOverride = new StandardMaterial3D {
				ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
				Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
				AlbedoColor = new Color(light.R, light.G, light.B, karakus ? 0.04f : 0.08f) },
			Position = new Vector3(0f, 0.10f, 0f),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
		OmniLight3D lamp = new() {
			LightColor = karakus ? new Color("9a6aff") : new Color("7ad0ff"),
			LightEnergy = 1.3f, OmniRange = 9f,
			Position = new Vector3(0f, karakus ? 2.6f : 2.2f, 0f) };
		aura.AddChild(lamp);
		Gradient grad = new();
		grad.SetColor(0, new Color(light.R * 0.5f, light.G * 0.5f, light.B * 0.5f, 0.85f));
		grad.SetColor(1, new Color(light.R * 0.5f, light.G * 0.5f, light.B * 0.5f, 0f));
		aura.AddChild(new CpuParticles3D {
			Amount = 40, Lifetime = karakus ? 3.2f : 3.6f,
			Mesh = new QuadMesh { Size = karakus ? new Vector2(0.07f, 0.2f) : new Vector2(0.11f, 0.11f),
				Material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
					BlendMode = BaseMaterial3D.BlendModeEnum.Add, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
					BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles, VertexColorUseAsAlbedo = true, AlbedoColor = light }},
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = r * 0.7f,
			Direction = karakus ? Vector3.Down : Vector3.Up, Spread = 25f,
			Gravity = new Vector3(0f, karakus ? -0.5f : 0.4f, 0f),
			InitialVelocityMin = 0.3f, InitialVelocityMax = 0.9f, ColorRamp = grad,
			Position = new Vector3(0f, karakus ? 2.4f : 0.3f, 0f) });
		_visual.AddChild(aura);
		_m24Aura = aura;
	}

	// ───────────────────────── at ─────────────────────────

	/// <summary>Bindiği atın kimliği (null = yaya).</summary>
	public string MountId { get; private set; }
	public bool Mounted => MountId != null;

	/// <summary>Binek geçişi.</summary>
	public void SetMount(string mountId)
	{
		// Only players ride. Passing the current id again does nothing.
		if (Kind != EntityKind.Player || mountId == MountId) return;
		// _dismountT is -1 when idle and between 0 and 1 while a dismount plays. At that point the
		// old horse is still attached.
		if (_dismountT >= 0f) RemoveHorse();              // iniş sürerken önce eski atı kaldır
		if (MountId != null) {
			// Going on foot keeps the horse for the dismount animation, which removes it when
			// done. Switching to another mount drops the old horse at once.
			if (mountId == null) StartDismount(); else RemoveHorse();
		}
		MountId = mountId;
		if (mountId != null) AddHorse(mountId);
		// Biniş yüksekliği gösterimde, sunucu pozisyonu yayaymış gibi sürer.
		float lift = Mounted ? MountedLift : 0f;
		// The three labels rise by MountedLift immediately, even while the mount hop is still
		// blending.
		_nameplate.Position = new Vector3(0, Height + PlateY + lift, 0);
		_castLabel.Position = new Vector3(0, Height + 1.05f + lift, 0);
		_bar.Position = new Vector3(0, Height + 0.3f + lift, 0);
	}

	/// <summary>Atın don mesh'inin adı; bilinmeyen binek = Boz.</summary>
	private static string CoatNode(string mountId) => mountId switch {
		"ak_at" => "At_ak",
		"kara_at" => "At_kara",
		_ => "At_boz",
	};

	/// <summary>
	/// Instantiates the horse, shows one coat and the side's saddle, measures its gaits, and sets
	/// up looping clips, sway and hoof dust. It starts the hop only when a rider model and seat
	/// exist. If the scene fails to load or its root is not a Node3D, it returns with MountId
	/// already set but no horse.
	/// </summary>
	private void AddHorse(string mountId)
	{
		if (Models.Scene(HorseModel)?.Instantiate() is not Node3D horse) return;
		horse.Name = "At";
		// Mesh +Z'ye bakıyor — 180° çevrilir.
		horse.RotationDegrees = new Vector3(0, 180f, 0);
		// Yalnız bu atın donu ve tarafın eyeri görünür; ak don karartılır.
		string keep = CoatNode(mountId);
		string saddle = Side == Side.BozkurtBoylari ? "Eyer_boz" : "Eyer_ak";
		// Every mesh is hidden except two. For "kara_at" on BozkurtBoylari only At_kara and
		// Eyer_boz stay visible, and an unknown mount id keeps At_boz.
		foreach (MeshInstance3D mi in horse.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>()) {
			mi.Visible = mi.Name == keep || mi.Name == saddle;
			if (mi.Visible && mi.Name == "At_ak") DimCoat(mi);
		}
		Models.Shadows(horse, true);
		MeasureHorse(horse);

		_visual.AddChild(horse);
		_horse = horse;
		_horseAp = horse.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
		// The gait clips are set to loop, so a clip started once by ProcessMount keeps cycling
		// instead of stopping at its end.
		if (_horseAp != null)
			foreach (string clip in new[] { "Idle", "Walk", "Gallop" })
				if (_horseAp.HasAnimation(clip))
					_horseAp.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
		// An empty name differs from any chosen clip, so the next ProcessMount always calls Play.
		_horseClip = "";
		_riderSeat = horse.FindChild("Binici", true, false) as Node3D;
		// Cleared first so that a horse without a skeleton does not keep the previous horse's mane
		// sway.
		_mane = null;
		if (horse.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() is Skeleton3D horseSkel) {
			KuyrukSalinim.Attach(horseSkel, horse);
			_mane = YeleSalinim.Attach(horseSkel, horse);
		}
		// Without a model root or seat node there is no hop: _mountT is left unchanged and the
		// rider model is not moved here.
		if (_modelRoot != null && _riderSeat != null) {
			// Biniş atlaması: model bulunduğu yerden oturağa yay çizerek geçer.
			_hopFrom = _modelRoot.Transform;
			_mountT = 0f;
			// The horse starts beside the rider. ProcessMountBlend then slides its X from
			// MountSide to 0.
			horse.Position = new Vector3(0.9f, 0f, 0f);
			if (NearCamera(60f)) Vfx.Cloud(
				GlobalPosition + GlobalBasis * new Vector3(0.9f, 0f, 0f), Vfx.DustSmoke, 1f, 8);
		}
		if (_anim != null) _anim.Riding = true;
		// Toynak tozu.
		_hoofDust = Vfx.HoofDust();
		horse.AddChild(_hoofDust);
	}

	/// <summary>İniş: model görsel köke geri alınır ve yay çizerek yere iner; at iniş bitince
	/// kaldırılır.</summary>
	private void StartDismount()
	{
		// With nothing to animate, the horse is removed immediately.
		if (_modelRoot == null || _horse == null) { RemoveHorse(); return; }
		// While seated, the root is a child of the seat node. Reparent keeps the global transform
		// by default, so the hop starts where the rider visibly sits, and _hopFrom is then read in
		// _visual space.
		if (_modelRoot.GetParent() != _visual) _modelRoot.Reparent(_visual); // dünya uzayında kalsın
		_hopFrom = _modelRoot.Transform;
		_dismountT = 0f;
		// ProcessMountBlend tests the mount branch first, so _mountT must be 1 for the dismount
		// branch to run.
		_mountT = 1f;
		if (_anim != null) _anim.Riding = false;
		if (_hoofDust != null) _hoofDust.Emitting = false;
	}

	/// <summary>Atlamanın bittiği ayakta duruş pozu; glTF +Z baktığı için 180° çevrilir.</summary>
	private static Transform3D Standing
	{
		get {
			// A 180° turn about Y with the seat's uniform scale and no offset. RemoveHorse writes
			// the same pose, so both ways off the horse end identically.
			var b = Basis.Identity.Rotated(Vector3.Up, Mathf.Pi);
			return new Transform3D(b.Scaled(Vector3.One * 0.9782608f), Vector3.Zero);
		}
	}
	/// <summary>Binici oturağının görsel kök uzayındaki hedef dönüşümü.</summary>
	private Transform3D SeatInVisual() => _visual.GlobalTransform.AffineInverse() * _riderSeat.GlobalTransform
		* new Transform3D(Basis.Identity.Scaled(Vector3.One * 0.9782608f), RiderOffset);

	/// <summary>
	/// Advances the hop by one frame. Each phase moves a 0..1 timer by dt / MountBlend and eases it
	/// with SmoothStep. It then interpolates the root transform and adds a sine arc that is zero at
	/// both ends, so the start and end poses are met exactly.
	/// </summary>
	private void ProcessMountBlend(float dt)
	{
		if (_horse == null || _modelRoot == null || _riderSeat == null) return;

		if (_mountT < 1f) { // biniş sürüyor
			_mountT = Mathf.Min(1f, _mountT + dt / MountBlend);
			float s = Mathf.SmoothStep(0f, 1f, _mountT);
			// The horse arrives 1.6 times faster than the rider. At _mountT = 0.5 the rider is at
			// the top of its 0.35 arc, while SmoothStep(0.8) = 0.896 leaves the horse at MountSide
			// × 0.104. The horse is fully in place from 0.625.
			_horse.Position = new Vector3(MountSide * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, _mountT * 1.6f))), 0f, 0f);
			if (_mountT >= 1f) {
				_horse.Position = Vector3.Zero;
				// On the landing frame the root becomes a child of the seat with its local
				// transform set directly, so from then on it moves with the seat. The return skips
				// the interpolation below.
				_modelRoot.Reparent(_riderSeat, false); // temas karesi: kök artık oturağa çocuk
				_modelRoot.Transform = new Transform3D(
					Basis.Identity.Scaled(Vector3.One * 0.9782608f), RiderOffset);
				return;
			}
			// SeatInVisual is recomputed each frame because the seat moves while the horse slides
			// in.
			var b = _hopFrom.InterpolateWith(SeatInVisual(), s);
			_modelRoot.Transform = b with { Origin = b.Origin + Vector3.Up * Mathf.Sin(s * Mathf.Pi) * 0.35f };
		} else if (_dismountT >= 0f) { // iniş sürüyor
			_dismountT = Mathf.Min(1f, _dismountT + dt / MountBlend);
			float s = Mathf.SmoothStep(0f, 1f, _dismountT);
			var b = _hopFrom.InterpolateWith(Standing, s);
			_modelRoot.Transform = b with { Origin = b.Origin + Vector3.Up * Mathf.Sin(s * Mathf.Pi) * 0.25f };
			// On the way off, the horse waits until _dismountT ≈ 0.286, where 1.4t − 0.4 turns
			// positive. It then slides out and reaches MountSide at 1.
			_horse.Position = new Vector3(MountSide * Mathf.SmoothStep(0f, 1f, Mathf.Max(0f, _dismountT * 1.4f - 0.4f)), 0f, 0f);
			if (_dismountT >= 1f) {
				// İniş bitti: bir toz bulutu.
				if (NearCamera(60f))
					Vfx.Cloud(_horse.GlobalPosition, Vfx.DustSmoke, 1f, 8);
				// After the snap to Standing, RemoveHorse finds the root already under _visual and
				// leaves its transform alone. It then frees the horse and resets _dismountT to -1.
				_modelRoot.Transform = Standing;
				RemoveHorse();
			}
		}
	}

	/// <summary>
	/// Caps each surface's brightest channel. Materials whose resource name starts with "yele" use
	/// ManeValueCap; all others use CoatValueCap. With albedo (0.9, 0.8, 0.6) and a cap of 0.6, k =
	/// 0.667 gives (0.6, 0.533, 0.4). Colours already under the cap keep k = 1.
	/// </summary>
	private static void DimCoat(MeshInstance3D mi)
	{
		for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++) {
			var src = (mi.GetSurfaceOverrideMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s)) as BaseMaterial3D;
			if (src == null) continue;
			float cap = src.ResourceName.StartsWith("yele", StringComparison.OrdinalIgnoreCase)
				? ManeValueCap : CoatValueCap;
			var c = src.AlbedoColor;
			// The 0.001 floor keeps a black albedo from dividing by zero.
			float k = Mathf.Min(1f, cap / Mathf.Max(0.001f, Mathf.Max(c.R, Mathf.Max(c.G, c.B))));
			// The copy becomes a per-surface override, so the material held by the mesh resource
			// stays unchanged for its other users.
			var m = (BaseMaterial3D)src.Duplicate();
			m.AlbedoColor = new Color(c.R * k, c.G * k, c.B * k, c.A);
			m.Roughness = 1.0f;          // keten/deri: hiç parlamaz
			m.MetallicSpecular = 0.25f;
			m.Metallic = 0f;
			m.EmissionEnabled = false;
			mi.SetSurfaceOverrideMaterial(s, m);
		}
	}

	/// <summary>
	/// Drops the horse at once. A rider still under the seat is pulled back under _visual and
	/// snapped to the standing pose. Then _mountT and _dismountT return to 1 and -1, the idle
	/// values that MountSettled and MountBlending read.
	/// </summary>
	private void RemoveHorse()
	{
		if (_modelRoot != null && _horse != null && _modelRoot.GetParent() != _visual) {
			_modelRoot.Reparent(_visual, false);
			_modelRoot.Transform = new Transform3D(
				Basis.Identity.Rotated(Vector3.Up, Mathf.Pi).Scaled(Vector3.One * 0.9782608f), Vector3.Zero);
		}

		if (_anim != null) _anim.Riding = false;
		_mountT = 1f;
		_dismountT = -1f;
		_hoofDust = null;
		// QueueFree deletes the horse at the end of the frame, taking the hoof dust child with it.
		_horse?.QueueFree();
		_horse = null;
		_horseAp = null;
		// _mane stays as it is; the Mane property returns null once _horse is null.
		_riderSeat = null;
	}

	/// <summary>Atın yürüyüşü: hıza göre klip ve oynatma hızı seçer.</summary>
	private void ProcessMount()
	{
		// From here, ProcessMountBlend runs only when the horse has an AnimationPlayer.
		if (_horseAp == null) return;
		ProcessMountBlend((float)GetProcessDeltaTime());
		if (_horseAp == null) return; // iniş bitip at kaldırılmış olabilir

		string clip;
		float scale;
		// A horse in the air and alive gallops at 1.15. A dead horse, or one slower than 0.35,
		// idles. Otherwise there is hysteresis: a galloping horse keeps galloping down to 4.59,
		// and a walking one starts galloping at HorseGallopFrom. If that were 5, speeds between
		// 4.59 and 5 keep whichever gait is playing.
		if (_jumpInAir && !Dead) { clip = "Gallop"; scale = 1.15f; } // havada her zaman
		else if (Dead || _speed < 0.35f) { clip = "Idle"; scale = 1f; }
		else if (_horseClip == "Gallop" ? _speed < 4.59f : _speed < HorseGallopFrom) {
			clip = "Walk";
			// Playback follows ground speed over the measured gait speed. With _horseWalk 1.6 and
			// _speed 2.4 the walk plays at 1.5, clamped to 0.45..1.8.
			scale = Mathf.Clamp(_speed / _horseWalk, 0.45f, 1.8f);
		} else {
			clip = "Gallop";
			scale = Mathf.Clamp(_speed / _horseGallop, 0.55f, 1.8f);
		}

		// Play runs only on a change, with a 0.25 s crossfade. If the clip is missing, _horseClip
		// keeps the old name and the old clip plays on at the new scale.
		if (clip != _horseClip && _horseAp.HasAnimation(clip)) {
			_horseClip = clip;
			_horseAp.Play(clip, 0.25, 1f);
		}
		_horseAp.SpeedScale = scale;
		if (_hoofDust != null) {
			// Dust needs a mounted, grounded, living and moving horse within 40 of the camera.
			// Walking emits at 0.45 speed.
			bool on = Mounted && !_jumpInAir && !Dead && clip != "Idle" && NearCamera(40f);
			if (_hoofDust.Emitting != on) _hoofDust.Emitting = on;
			_hoofDust.SpeedScale = clip == "Gallop" ? 1f : 0.45f;
		}
		HorseBeats();
	}

	/// <summary>Şu an oynayan at klibinin hız çarpanı (at yoksa 0).</summary>
	public float HorseClipScale => _horseAp?.SpeedScale ?? 0f;
	public (Gait.Step[] walk, Gait.Step[] gallop) HorseHoofSteps => (_horseWalkSteps, _horseGallopSteps);
	public (float walk, float gallop) HorseGait => (_horseWalk, _horseGallop);

	/// <summary>Klipleri bir kez ölçüp atın yürüyüş/dörtnal hızlarını, temas anlarını ve toynak
	/// adımlarını kurar.</summary>
	private void MeasureHorse(Node3D horse)
	{
		// Returns without touching the stored gait values when there is no AnimationPlayer or
		// skeleton, so earlier or default values stay.
		var ap = horse.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
		if (ap == null) return;
		var skel = horse.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
		if (skel == null) return;
		// Clip motion is measured relative to the AnimationPlayer's root node, falling back to the
		// horse itself.
		Node3D root = ap.GetNodeOrNull<Node3D>(ap.RootNode) ?? horse;

		Gait.Info MeasureGait(string clip)
		{
			var lib = ap.GetAnimationLibrary("");
			if (lib == null || !lib.HasAnimation(clip)) return default;
			return Gait.Measure(skel, root, lib.GetAnimation(clip));
		}

		Gait.Info walk = MeasureGait("Walk"), gallop = MeasureGait("Gallop");
		// Speeds are scaled by the root's X scale and kept only inside a plausible band: 1..8 for
		// walk, 3..20 for gallop. A walk measuring 0.5 at scale 1 leaves _horseWalk as it was.
		float speed = walk.Speed * root.Scale.X;
		if (speed > 1f && speed < 8f) _horseWalk = speed;
		float gall = gallop.Speed * root.Scale.X;
		if (gall > 3f && gall < 20f) _horseGallop = gall;
		_horseWalkContact = walk.LeftContact;
		_horseGallopContact = gallop.LeftContact;
		Gait.Step[] ScanHooves(string clip)
		{
			Godot.Animation anim = ap.GetAnimationLibrary("").GetAnimation(clip);
			return Gait.Steps(skel, root, anim);
		}
		_horseWalkSteps = ScanHooves("Walk");
		_horseGallopSteps = ScanHooves("Gallop");
	}

	/// <summary>Son 600 ms içinde vuran toynak adımının anahtarı, yoksa "".</summary>
	public string HoofPlaying => Time.GetTicksMsec() - _hoofBeatAt < 600 ? _hoofBeatKey : "";
	public bool HasHorse => _horse != null;
	public Node3D HorseNode => _horse;
	/// <summary>Binicinin iskeleti.</summary>
	public Skeleton3D RiderSkeleton => _modelRoot?.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
	/// <summary>Atın yele salınımı (at yoksa null).</summary>
	public YeleSalinim Mane => _horse != null ? _mane : null;
	public Node3D RiderSeat => _riderSeat;
	/// <summary>Binici oturakta, geçiş bitmiş.</summary>
	public bool MountSettled => _horse != null && _mountT >= 1f && _dismountT < 0f;
	/// <summary>Biniş ya da iniş geçişi sürüyor.</summary>
	public bool MountBlending => _mountT < 1f || _dismountT >= 0f;
	public string HorseClip => _horseClip;

	// ── Dogal kaynaklar ─────────────────────────────────────────────────────────

	private void BuildResourceNode(int hp)
	{
		// Seeding from EntityId gives the same node the same yaw and shape each time it is built,
		// as long as the calls on rng keep their order.
		var rng = new RandomNumberGenerator { Seed = (ulong)(EntityId * 2654435761) };
		_nodeFull = new Node3D { Name = "Dolu" };
		_nodeRemnant = new Node3D { Name = "Kalinti" };
		// Both variants sit under _visual and share its yaw, so hiding _nodeFull uncovers the
		// remnant at the same spot.
		_visual.AddChild(_nodeRemnant);
		_visual.AddChild(_nodeFull);
		_visual.Rotation = new Vector3(0, rng.RandfRange(0f, Mathf.Tau), 0);

		switch (TemplateId) {
			case "sifali_ot": BuildHerb(rng); _nodeFull.Scale = Vector3.One * 1.7f; _nodeRemnant.Scale = Vector3.One * 1.4f; Height = 1.2f; break;
			case "demir_cevheri": BuildOre(rng); Height = 1.3f; break;
			case "kayin_odunu": BuildLog(rng); Height = 1.1f; break;
			case "kara_tas": BuildDarkStone(rng); Height = 1.6f; break;
			default:
				_nodeFull.AddChild(Part(RockMesh(rng, 0.6f, 0.7f, 7, 4), Mat(new Color("8a8a80"), 0.9f)));
				Height = 1f;
				break;
		}

		// The glint hangs on the avatar itself, not on _visual, so the random yaw does not turn
		// it. It sits at 60% of the Height chosen above, and templates missing from NodeColors get
		// a default colour.
		_nodeGlint = Glint(NodeColors.GetValueOrDefault(TemplateId, new Color("f0e0a0")));
		_nodeGlint.Position = new Vector3(0, Height * 0.6f, 0);
		AddChild(_nodeGlint);
		_nameColor = new Color("b8e0a0");
		NodeAvailable = hp > 0;
	}

	public void SetNodeAvailable(bool available, bool instant = false)
	{
		NodeAvailable = available;
		Hp = available ? 1 : 0;
		// Hp mirrors availability as 1 or 0. An avatar that never built a full variant stops here.
		if (_nodeFull == null) return;
		_nodeFull.Visible = available;
		if (_nodeGlint != null) _nodeGlint.Emitting = available;
		// The burst plays only when a node becomes depleted and instant is false.
		if (!instant && !available) GatherBurst();
		_nameplate.Modulate = available ? _nameColor : new Color("8a8a80");
		UpdateNameplate();
	}

	/// <summary>Toplama: süre boyunca ilerleme çubuğu ve döngülü toplama animasyonu.</summary>
	public void StartGather(string label, float duration, string resourceId)
	{
		// An empty label skips the cast bar, but the gather animation still loops for the
		// duration. Unknown resource ids use Gather_Ore.
		if (label.Length > 0) {
			_castName = label;
			_castLeft = duration;
			_castLabel.Visible = true;
		}
		_gatherAnimLeft = duration;
		// A zero countdown starts the first clip on the next ProcessGatherAnim.
		_gatherAnimNext = 0;
		_gatherClip = resourceId switch {
			"sifali_ot" => "Gather_Herb",
			"kayin_odunu" => "Gather_Wood",
			_ => "Gather_Ore",
		};
	}

	public void StopGather()
	{
		_gatherAnimLeft = 0;
		StopCast();
	}

	/// <summary>Kaynak tükenince parçacık patlaması.</summary>
	public void GatherBurst()
	{
		if (Kind != EntityKind.ResourceNode) return;
		// Built once per avatar, then restarted on each later depletion.
		if (_gatherBurst == null) {
			Color tint = TemplateId switch {
				"sifali_ot" => new Color("7cc05a"),
				"demir_cevheri" => new Color("ffb060"),
				"kayin_odunu" => new Color("d8b07a"),
				"kara_tas" => new Color("9a70e0"),
				_ => new Color("d0d0c0"),
			};
			_gatherBurst = new CpuParticles3D {
				Amount = 10,
				Lifetime = 0.7f,
				OneShot = true,
			};
			_gatherBurst.Explosiveness = 0.9f;
			_gatherBurst.Emitting = false;
			_gatherBurst.Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.06f, 0.06f) };
			_gatherBurst.MaterialOverride = new StandardMaterial3D {
				AlbedoColor = tint,
				EmissionEnabled = TemplateId == "demir_cevheri" || TemplateId == "kara_tas",
				Emission = tint,
				EmissionEnergyMultiplier = 0.8f,
				Roughness = 0.8f,
			};
			_gatherBurst.Direction = Vector3.Up;
			_gatherBurst.Spread = 55f;
			_gatherBurst.Gravity = new Vector3(0, -6f, 0);
			_gatherBurst.InitialVelocityMin = 1.4f;
			_gatherBurst.InitialVelocityMax = 2.6f;
			_gatherBurst.ScaleAmountMin = 0.6f;
			_gatherBurst.ScaleAmountMax = 1.4f;
			_gatherBurst.Position = new Vector3(0, Height * 0.45f, 0);
			AddChild(_gatherBurst);
		}
		_gatherBurst.Restart();
	}

	private void ProcessGatherAnim(double delta)
	{
		// Replays the clip every clip length, but no sooner than every 0.5 s, until the duration
		// runs out. With duration 3 and a 1.2 s clip it starts at 0, 1.2 and 2.4. When the avatar
		// is dead or the clip is missing, the countdown is not reset, so it retries every frame.
		if (_gatherAnimLeft <= 0) return;
		_gatherAnimLeft -= delta;
		_gatherAnimNext -= delta;
		if (_gatherAnimNext > 0 || _anim == null || Dead) return;
		if (!_anim.Has(_gatherClip)) return;
		_gatherAnimNext = Mathf.Max(0.5f, _anim.Length(_gatherClip));
		_anim.OneShot(_gatherClip);
	}
	/// <summary>
	/// Builds 2–3 clusters: the first is centred at full size, and the rest are offset up to 0.45
	/// and scaled 0.55–0.8. Each cluster has 7–10 evenly spaced, jittered leaves and a few flowered
	/// stalks. The remnant is six short spikes in a 0.1 ring on a soil disc.
	/// </summary>
	private void BuildHerb(RandomNumberGenerator rng)
	{
		var leafMat = Mat(new Color("4f8f3a"), 0.85f);
		leafMat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
		var leafMat2 = Mat(new Color("78b04e"), 0.85f);
		leafMat2.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
		var stemMat = Mat(new Color("5b7a34"), 0.9f);
		var petalMat = Mat(new Color("f2ead0"), 0.7f);
		var centerMat = Mat(new Color("e8b83a"), 0.6f);

		int clusters = rng.RandiRange(2, 3);
		for (int c = 0; c < clusters; c++) {
			Vector3 c0 = c == 0 ? Vector3.Zero : new Vector3(rng.RandfRange(-0.45f, 0.45f), 0f, rng.RandfRange(-0.45f, 0.45f));
			float cscale = c == 0 ? 1f : rng.RandfRange(0.55f, 0.8f);
			int leaves = rng.RandiRange(7, 10);
			for (int i = 0; i < leaves; i++) {
				float az = Mathf.Tau * i / leaves + rng.RandfRange(-0.25f, 0.25f);
				float len = rng.RandfRange(0.35f, 0.55f) * cscale;
				float tilt = rng.RandfRange(0.45f, 0.95f);
				var leaf = Part(LeafMesh(len, len * 0.32f), i % 3 == 0 ? leafMat2 : leafMat);
				leaf.Position = c0;
				leaf.Rotation = new Vector3(tilt, az, 0);
				_nodeFull.AddChild(leaf);
			}
			int stalks = c == 0 ? rng.RandiRange(3, 4) : rng.RandiRange(1, 2);
			for (int s = 0; s < stalks; s++) {
				float h = rng.RandfRange(0.45f, 0.75f) * cscale;
				Vector3 off = new Vector3(rng.RandfRange(-0.12f, 0.12f), 0f, rng.RandfRange(-0.12f, 0.12f));
				Vector3 tilt = new(rng.RandfRange(-0.25f, 0.25f), 0f, rng.RandfRange(-0.25f, 0.25f));
				// The stalk node carries the tilt, so the stem, petals and centre placed in its
				// local space lean together.
				var st = new Node3D { Position = c0 + off, Rotation = tilt };
				st.AddChild(Part(new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.018f, Height = h, RadialSegments = 4, Rings = 1 }, stemMat, y: h * 0.5f));
				for (int p = 0; p < 5; p++) {
					float a = Mathf.Tau * p / 5f;
					var petal = Part(new SphereMesh { Radius = 0.035f, Height = 0.03f, RadialSegments = 5, Rings = 2 }, petalMat);
					petal.Position = new Vector3(Mathf.Cos(a) * 0.04f, h, Mathf.Sin(a) * 0.04f);
					st.AddChild(petal);
				}
				st.AddChild(Part(new SphereMesh { Radius = 0.025f, Height = 0.04f, RadialSegments = 5, Rings = 2 }, centerMat, y: h + 0.01f));
				_nodeFull.AddChild(st);
			}
		}
		// Tükenmiş hâli: kısa saplar ve toprak.
		var burrMat = Mat(new Color("8a8a5a"), 1f);
		for (int i = 0; i < 6; i++) {
			float a = Mathf.Tau * i / 6f + rng.RandfRange(-0.3f, 0.3f);
			var spike = Part(new CylinderMesh { TopRadius = 0.010f, BottomRadius = 0.016f, Height = 0.1f, RadialSegments = 4, Rings = 1 }, burrMat);
			spike.Position = new Vector3(Mathf.Cos(a) * 0.1f, 0.05f, Mathf.Sin(a) * 0.1f);
			spike.Rotation = new Vector3(rng.RandfRange(-0.3f, 0.3f), 0, rng.RandfRange(-0.3f, 0.3f));
			_nodeRemnant.AddChild(spike);
		}
		var soil = Part(new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.26f, Height = 0.03f, RadialSegments = 7, Rings = 1 },
			Mat(new Color("5a4632"), 1f));
		soil.Position = new Vector3(0, 0.012f, 0);
		_nodeRemnant.AddChild(soil);
	}
}
