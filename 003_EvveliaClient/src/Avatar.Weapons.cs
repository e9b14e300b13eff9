using System;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Avatar : Node3D
{
    // ---------- Visuals ----------

    /// <summary>Dissolve overlay (green fade + rise upward) — overlay persists after it ends.</summary>
    private void StartDissolve()
    {
        // A body lifted from the grave keeps the arising overlay — the looks do not fight.
        DissolveStarted = true;
        if (GameSettings.LowCost && _modelRoot != null) Look.SetOverlay(_modelRoot, FullOverlay);
        if (_blob != null) _blob.Visible = false;
        CollectFxMeshes();
        Vfx.DeathDust(GlobalPosition, Height, BodyRadius, false);
        var tween = CreateTween();
        tween.SetParallel(true);
        // Fades over 0.35 s, which is faster than the 0.9 s sink, so the body is gone before it
        // finishes sinking.
        tween.TweenMethod(Callable.From<float>(SetFadeOut), 0f, 1f, 0.35);
        // The body sinks by at least 0.6 m, or 55% of its height if that is greater, while it
        // flattens over 0.9 s.
        tween.TweenProperty(_visual, "position:y", _visual.Position.Y - Mathf.Max(0.6f, Height * 0.55f), 0.9)
            .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
        tween.TweenProperty(_visual, "scale", _visual.Scale * new Vector3(1.08f, 0.35f, 1.08f), 0.9)
            .SetEase(Tween.EaseType.In);
        // Chain makes the free step wait until all the parallel tweens have finished.
        tween.Chain().TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>Short flinch when struck — backs off away from the threat.</summary>
    public void HitReact(Vector3 away, bool heavy)
    {
        // Dead bodies and rigs without an animator do not flinch.
        if (Dead || _anim?.Rig is not { } rig) return;
        rig.Flinch(away, heavy ? FlinchHeavy : FlinchLight);
    }

    /// <summary>Briefly freezes poses on blow land. While frozen, the body sinks into the ground
    /// — the corpse-settle ground snap builds up on its own.</summary>
    public void HitStop(float seconds = HitStopSeconds)
    {
        if (!Dead) _anim?.HitStop(seconds);
    }

    /// <summary>Seconds until the body starts sinking in its death clip — the seal waits for the blood.</summary>
    public float DeathRemaining => _anim?.DeathRemaining ?? 0f;

    /// <summary>While the corpse lies: normal from the ground-sample triangle, scaled by the rise the
    /// death clip already contains — chase raycasts never vote, the normal is their root cause.
    /// Even normal means exactly none of it stands. Finally, leftover rise is measured from the
    /// death-clip torso bone: even with an even normal, the clip itself can lift and tilt.</summary>
    private float SettleCorpse(float delta)
    {
        var up = Quaternion.Identity;
        var settleLift = 0f;
        if (Dead)
        {
            var foot = GlobalPosition;
            // The sample half-width grows with body height, but it stays between 0.5 and
            // 2.5 m. This keeps short bodies from reading terrain noise and tall bodies
            // from averaging over distant ground.
            var span = Mathf.Clamp(Height * 0.35f, 0.5f, 2.5f);
            // Central differences give the slope. For example, heights of 1.2 at +span and 0.8 at
            // -span with span 0.5 give gx = 0.4.
            var gx = (WorldBuilder.HeightAt(foot.X + span, foot.Z) - WorldBuilder.HeightAt(foot.X - span, foot.Z)) / (2f * span);
            var gz = (WorldBuilder.HeightAt(foot.X, foot.Z + span) - WorldBuilder.HeightAt(foot.X, foot.Z - span)) / (2f * span);
            var target = new Vector3(-gx, 1f, -gz).Normalized();
            // The world normal is brought into the avatar's local frame so that the tilt applied
            // to _visual matches the ground whatever the body's yaw.
            var local = (GlobalBasis.Orthonormalized().Inverse() * target).Normalized();
            // Near-flat ground keeps the identity rotation. It also skips building a rotation
            // between two almost equal vectors.
            if (local.Dot(Vector3.Up) < 0.9999f) up = new Quaternion(Vector3.Up, local);
            // The ground rise strictly comes from the body: a leftover model tilt or crouch must
            // not propagate as a wall, and one forward hit must not lift the whole corpse up.
            // No normal to measure — nothing was lifted, and the Y fallback would drive the rise.
            if (_anim?.TorsoWorld() is { } torso)
            {
                // Ground height at the torso as predicted by the foot plane, extrapolated with the
                // slopes gx and gz. The lift is the true terrain height there minus this plane
                // height.
                var restY = foot.Y + gx * (torso.X - foot.X) + gz * (torso.Z - foot.Z);
                settleLift = Mathf.Clamp(WorldBuilder.HeightAt(torso.X, torso.Z) - restY, -0.4f, 0.6f);
                // Final cut: once the clip has settled at 0, the bone is in its resting place —
                // whatever normal slipshod sampling still reports, the rise is measured from it.
                if (Kind == EntityKind.Monster && _anim.DeathRemaining <= 0.05f)
                {
                    // Torso height above the ground under it, scaled by target.Y so that on a
                    // slope only the part along the surface normal counts toward the resting
                    // height.
                    var rest = (torso.Y - _footOffset - WorldBuilder.HeightAt(torso.X, torso.Z)) * target.Y;
                    // target.Y is floored at 0.5 before dividing, so a steep slope cannot blow up
                    // the lift. The result is clamped to [-0.1, 0.15], which is tighter than the
                    // general [-0.4, 0.6] band.
                    settleLift = Mathf.Clamp((CorpseBoneHeight - rest) / Mathf.Max(target.Y, 0.5f), -0.1f, 0.15f);
                }
            }
        }
        else if (!_tilted)
        {
            // A living, untilted body does no work here and reports no lift.
            return 0f;
        }
        // Exponential smoothing that does not depend on frame rate: each frame closes 1 -
        // e^(-8·delta) of the remaining gap, so about 13% at 60 fps and about 24% at 30 fps, and
        // the same shape results either way.
        var next = _visual.Quaternion.Slerp(up, 1f - Mathf.Exp(-delta * 8f));
        _visual.Quaternion = next;
        // The tilt flag stays set until the slerp has fully returned to identity. While it is set,
        // a living body keeps easing upright through the path above.
        _tilted = !next.IsEqualApprox(Quaternion.Identity);
        // Once upright, the rotation snaps to exact identity so no tiny leftover tilt carries over
        // to the next frame.
        if (!Dead && !_tilted) _visual.Quaternion = Quaternion.Identity; // stood up — the previous ground no longer counts
        return settleLift;
    }

    /// <summary>Ground thud and slam effect when a huge body dies — a cleric drop does not toll the earth.</summary>
    private void ScheduleDeathThud()
    {
        // Only large bodies still playing a death clip get a thud, and it needs a tree to host the
        // tween.
        if (_anim == null || Height < BigFallHeight || !IsInsideTree() || _anim.DeathRemaining <= 0f) return;
        var tween = CreateTween();
        // The wait is at least 0.05 s even if the clip reports an earlier impact.
        tween.TweenInterval(Mathf.Max(0.05f, _anim.DeathImpactTime()));
        tween.TweenCallback(Callable.From(DeathThud));
    }

    private void DeathThud()
    {
        // The timer may outlive the death state or the node, so both are checked again when it
        // fires.
        if (!Dead || !IsInsideTree()) return;
        var pos = GlobalPosition;
        var strength = StompStrength;
        // The stomp is capped at 1 so strong bodies do not overdrive it.
        Footstep.Stomp(pos, Mathf.Min(1f, strength * 1.2f), IsLocal);
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return;
        const float near = 48f; // same scope as footsteps
        var d = cam.GlobalPosition.DistanceTo(pos);
        if (d < near)
        {
            var surf = Footstep.SurfaceAt(pos.X, pos.Z);
            var color = surf == StepSurface.Snow ? new Color(0.86f, 0.9f, 0.95f, 0.5f) : Vfx.DustSmoke;
            Vfx.Cloud(pos, color, 0.8f + Height * 0.22f, 10 + (int)(8f * strength));
            Vfx.GroundRing(pos + Vector3.Up * 0.05f, Vfx.DustSmoke,
                0.6f + Height * 0.25f, 0.5f, 1);
        }
        // Shake falls off linearly to zero at 22.4 m. For example, at 11.2 m it is 0.15·strength.
        if (cam is OrbitCamera orbit && d < 22.4f) orbit.Shake(0.3f * strength * (1f - d / 22.4f));
    }
    /// <summary>Are weapons out in hand — two strength levels (sword and shield) stand behind this.</summary>
    public bool WeaponsDrawn => _gearArmed;

    /// <summary>Does this character carry a class-specific weapon pair (sword / shield / bow).</summary>
    public bool HasWeapons => _gear.Count > 0;

    /// <summary>How many weapon models this character carries (replica left at home is excluded).</summary>
    public int GearPieces => _gear.Count;

    /// <summary>Is an arrow on the bow string — tests read whether the bow came out correctly.</summary>
    public bool ArrowNocked => _nockedArrow?.Visible ?? false;

    /// <summary>Weapon set tier GM panel shows — 0 akma, 1 nişanlı, 2 pırıltılı.</summary>
    public int GearTier => Tier(_gearRarity.Main);

    /// <summary>Which rarity weapons a character of this level holds — tier bands meet GM preview buckets.</summary>
    public static ItemRarity RarityForLevel(int level) => level switch
    {
        < 5 => ItemRarity.Common,
        < 12 => ItemRarity.Good,
        < 20 => ItemRarity.Rare,
        _ => ItemRarity.Epic,
    };

    private static int Tier(ItemRarity r) => r switch
    {
        ItemRarity.Common => 0,
        ItemRarity.Good => 1,
        _ => 2,
    };

    /// <summary>Picks the weapon set to given character's equipped weapons (>= 0 = rarity) — only
    /// monsters carry weapons; dressing changes in radar stop it, the set never swaps next to a
    /// body in only part.</summary>
    public void SetGear(ItemRarity? weapon, ItemRarity? offhand)
    {
        if (_modelRoot == null || Kind != EntityKind.Monster) return;
        // A missing offhand falls back to the main weapon's rarity, and that falls back to Common.
        BuildGear(Class, weapon ?? 0, offhand ?? weapon ?? 0);
    }

    private void Arm()
    {
        if (Kind == EntityKind.Monster) _armedLeft = ArmedSeconds;
    }

    /// <summary>Equips character weapons by class and rarity — bow + quiver, magician staff, melee: sword + shield.</summary>
    private void BuildGear(CharacterClass cls, ItemRarity main, ItemRarity off)
    {
        if (_modelRoot == null) return;
        // Rebuilding with the same class and rarities does nothing, so repeated calls do not churn
        // nodes.
        if (_gearClass == cls && _gearRarity == (main, off)) return;
        // Old pieces and their mounts are freed, and every string and arrow reference is cleared
        // before rebuilding. This keeps ProcessBow from touching freed nodes.
        foreach (var g in _gear) g.Node.QueueFree();
        foreach (var mount in _gearMounts) mount.QueueFree();
        _gear.Clear();
        _gearMounts.Clear();
        _bow = null;
        _stringUp = _stringDown = null;
        _nockedArrow = null;
        _gearClass = cls;
        _gearRarity = (main, off);
        var root = _modelRoot;
        _skel = root.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
        _handR = _skel?.FindBone("hand_r") ?? -1;
        var t = Tier(main); var ot = Tier(off);
        switch (cls)
        {
            case CharacterClass.Mergen:
            {
                var bow = Piece($"yay_{t}", main, "yay_isik");
                if (bow != null)
                {
                    _bow = bow;
                    AddBowString(bow);
                    Add(root, bow, "hand_l", LeftGrip, "spine_03", BowOnBack); // left wrist → left shoulder
                    var arrows = Piece("sadak", off);
                    if (arrows != null) Add(root, arrows, null, default, "spine_03", QuiverOnBack);
                }
                break;
            }
            case CharacterClass.Kam:
            {
                var staff = Piece($"asa_{t}", main, "asa_isik");
                if (staff != null) Add(root, staff, "hand_r", RightGrip, "spine_03", StaffOnBackKam, false, true);
                break;
            }
            default:
            {
                var sword = Piece($"kilic_{t}", main, "kilic_isik");
                if (sword != null) Add(root, sword, "hand_r", RightGrip, "pelvis", SwordAtHip);
                // The tier is capped at 1, so rarities from Rare upward share one model.
                var block = Piece($"kin_{Math.Min(t, 1)}", main);
                if (block != null) Add(root, block, null, default, "pelvis", SwordAtHip, true);
                // Mirror model's face texture — when mirrored, left hand shows enemy's Baykuş side.
                var face = Side == Shared.Side.BozkurtBoylari ? "kalkan_yuz_boz" : "kalkan_yuz_ak";
                var shield = Piece($"kalkan_{ot}", off, "kalkan_isik", face);
                if (shield != null) Add(root, shield, "hand_l", ShieldGrip, "spine_03", ShieldOnBack);
                break;
            }
        }
        // Fresh pieces take the current drawn or holstered state at once, and a mounted rider
        // always starts holstered.
        foreach (var g in _gear) g.Place(_gearArmed && !Mounted);
    }

    /// <summary>PBR quality by rarity — higher tiers get edge glow and stronger material.</summary>
    private static Node3D? Piece(string name, ItemRarity rarity, string? glow = null, string? extra = null)
    {
        var node = Models.Prop(WeaponKit, name, 1f, true);
        if (node == null) return null;
        node.Name = "Silah_" + name;
        // Replica EK glb is empty for items that have none — the base item is enough, nothing duplicates.
        if (extra != null && Models.Prop(WeaponKit, extra, 1f, true) is { } add) node.AddChild(add);
        // The glow layer is added only for Rare or higher. It uses one shared unshaded material
        // for all of its meshes.
        if (glow != null && rarity >= ItemRarity.Rare && Models.Prop(WeaponKit, glow, 1f, false) is { } em)
        {
            var col = ItemState.RarityColor(rarity).Lightened(0.25f);
            var mat = new StandardMaterial3D // unshaded — light glows in every situation
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = col,
                EmissionEnabled = true,
                Emission = col,
                EmissionEnergyMultiplier = 2.2f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            foreach (var mi in em.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                mi.MaterialOverride = mat;
            node.AddChild(em);
        }
        return node;
    }

    private void Add(Node3D model, Node3D node, string? handBone, Transform3D handLocal, string restBone, Func<Vector3, Transform3D> restAt, bool counterRotate = false, bool stowInOpenHandClips = false)
    {
        var gear = new GearPiece { Node = node, CounterRotate = counterRotate, StowInOpenHandClips = stowInOpenHandClips };
        if (handBone != null && Models.BoneRestXformInRoot(model, handBone) is { } handXform)
            gear.Hand = Mount(model, handBone, handXform * handLocal);
        // When the bone is missing, a default point 1.1 up from the root is used so the rest pose
        // still has a base.
        var restBase = Models.BoneRestInRoot(model, restBone) ?? new Vector3(0, 1.1f, 0);
        var rest = restAt(restBase);
        gear.RestBasis = rest.Basis;
        gear.Rest = Mount(model, restBone, rest);
        _gear.Add(gear);
    }

    /// <summary>
    /// Socket mounted on a skeleton bone — engine keeps the transform in bone world space
    /// (<c>bone_idx == -2</c>), so every animation clip (idle, run, draw) carries the weapon along.
    /// Empty if another mod already owns the bone; caller falls back.
    /// </summary>
    private Node3D? Mount(Node3D model, string bone, Transform3D desiredInRoot)
    {
        var mount = new Node3D { Name = "Yuva" };
        if (!Models.AttachToBone(model, bone, mount, desiredInRoot))
        {
            // A mount that failed to attach is freed at once, and null tells the caller there is
            // no socket.
            mount.Free();
            return null;
        }
        // The mount's parent is what gets tracked and freed on rebuild, not the mount itself.
        _gearMounts.Add(mount.GetParent()!);
        return mount;
    }

    /// <summary>Orthonormal coordinate frame: Y along up vector; X and Z by convention of mostly caller's hint.</summary>
    private static Basis Frame(Vector3 y, Vector3 zHint)
    {
        y = y.Normalized();
        var x = y.Cross(zHint).Normalized();
        // Z is x cross y, so the three axes form an orthonormal frame. The zHint must not be
        // parallel to y.
        return new Basis(x, y, x.Cross(y));
    }

    /// <summary>Grip pose with blade downward at hip (character hangs a sword).</summary>
    private static Transform3D SwordAtHip(Vector3 pelvis) => new(
        Frame(new Vector3(0.1f, -0.8f, -0.6f), new Vector3(0, -0.6f, 0.8f)),
        pelvis + new Vector3(0.2f, 0.02f, 0.1f));

    /// <summary>Shield carried on back: rotate 180° around Y so the front faces character's world forward (−Z).</summary>
    private static Transform3D ShieldOnBack(Vector3 spine) => new(
        Basis.Identity.Rotated(Vector3.Up, Mathf.Pi),
        spine + new Vector3(0, -0.06f, -0.17f));

    /// <summary>Bow at left shoulder with string toward right.</summary>
    private static Transform3D BowOnBack(Vector3 spine) => new(
        Frame(new Vector3(0.55f, 0.83f, 0), new Vector3(0, 0, 1)),
        spine + new Vector3(0, -0.06f, -0.17f));

    /// <summary>Quiver hung from right shoulder, bent to right hip.</summary>
    private static Transform3D QuiverOnBack(Vector3 spine) => new(
        Frame(new Vector3(-0.32f, 0.94f, -0.08f), new Vector3(0, 0, -1)),
        spine + new Vector3(-0.16f, 0.2f, -0.2f));

    /// <summary>Staff at right shoulder with spike up, butt end toward back.</summary>
    private static Transform3D StaffOnBackKam(Vector3 spine) => new(
        Frame(new Vector3(-0.5f, 0.86f, 0), new Vector3(0, 0, -1)),
        spine + new Vector3(0, -0.05f, -0.3f));

    /// <summary>String fibers under and over, arrow holder — draws back with hand.</summary>
    private void AddBowString(Node3D bow)
    {
        _stringMat ??= new StandardMaterial3D { AlbedoColor = new Color("d9cba6"), Roughness = 0.9f };
        var mesh = new CylinderMesh
        {
            TopRadius = 0.0028f, BottomRadius = 0.0028f, Height = 1f,
            RadialSegments = 4, Rings = 1,
        };
        _stringUp = new MeshInstance3D { Name = "KirisUst", Mesh = mesh, MaterialOverride = _stringMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        _stringDown = new MeshInstance3D { Name = "KirisAlt", Mesh = mesh, MaterialOverride = _stringMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        bow.AddChild(_stringUp);
        bow.AddChild(_stringDown);
        if (Models.Prop(WeaponKit, "ok", 1f, false) is { } arrow)
        {
            arrow.Visible = false; arrow.Name = "Ok";
            bow.AddChild(arrow);
            _nockedArrow = arrow;
        }
        SetString(StringRest);
    }

    /// <summary>Thin shaft between two points — along X, Z by whichever of Forward/Right contributes most.</summary>
    private static void Segment(MeshInstance3D seg, Vector3 a, Vector3 b)
    {
        var d = b - a;
        // The length is floored at 1 mm so a zero-length string does not divide by zero.
        var h = Mathf.Max(0.001f, d.Length());
        var yDir = d / h;
        // When the shaft runs almost along Forward, the cross product with Forward would
        // degenerate, so Right is used as the hint instead.
        var xHint = Mathf.Abs(yDir.Dot(Vector3.Forward)) > 0.95f ? Vector3.Right : Vector3.Forward;
        var x = xHint.Cross(yDir);
        var xDir = x.Normalized();
        var zDir = xDir.Cross(yDir);
        // The Y axis is scaled by the length because the cylinder mesh is 1 unit tall, so it
        // stretches exactly from a to b, centred at the midpoint.
        seg.Transform = new Transform3D(new Basis(xDir, yDir * h, zDir), (a + b) * 0.5f);
    }

    private void SetString(Vector3 pull)
    {
        if (_stringUp == null || _stringDown == null) return;
        Segment(_stringUp, KneeUp, pull);
        Segment(_stringDown, KneeDown, pull);
    }

    /// <summary>Clip passes string into hand and holds it behind body — bone reading ended, fiber
    /// must stay there.</summary>
    private static bool IsDrawClip(string clip) =>
        clip == "Bow_Draw" || clip == "Attack_Shoot" || clip == "Attack_Power";

    /// <summary>Wires bow string to the hand that holds it in the current clip. Former chase drove
    /// on last recorded position and produced a nail-like, straight arm; a point in bone space
    /// always draws the bow head-on (pull alone on -Z, perpendicular to center line in net),
    /// and the fiber passes through hand just as the fist sets it back at the ready. Holding a
    /// point does not move a single arrow unlike the replica glb — it is placed once.</summary>
    private void ProcessBow()
    {
        if (_bow == null || _anim == null) return;
        var target = StringRest;
        if (_gearArmed && !Mounted && _skel != null && _handR >= 0
            && IsDrawClip(_anim.AssignedClip) && _bow.IsInsideTree())
        {
            // A small offset in the hand bone's space places the string in the fist rather than at
            // the wrist joint.
            var hand = _skel.GlobalTransform * _skel.GetBoneGlobalPose(_handR) * new Vector3(-0.01f, 0.09f, 0);
            var p = _bow.GlobalTransform.AffineInverse() * hand;
            // Fiber only accompanies a hand actually holding it — unrelated arm clips can pass through the point.
            if (p.Z < StringRest.Z + 0.02f && p.Length() < 0.95f && Mathf.Abs(p.Y) < 0.3f) target = p;
        }
        SetString(target);
        if (_nockedArrow != null)
        {
            // The arrow shows only once the string has moved more than 6 cm from rest, so small
            // wobbles do not flash it.
            var pulled = target.DistanceTo(StringRest) > 0.06f;
            _nockedArrow.Visible = pulled;
            if (pulled)
            {
                // Arrowhead still points down the center line at Z, even while the hand is holding it at -Z.
                var aim = new Vector3(0.02f, 0.06f, 0.02f);
                _nockedArrow.Transform = new Transform3D(Basis.LookingAt(aim - target, Vector3.Up), target);
            }
        }
    }

    /// <summary>Updates visuals: attack/cast clips, weapons drawn/sheathed, bow string pull.</summary>
    private void ProcessWeapons(double delta)
    {
        if (_gear.Count == 0) return;
        // Hold used by the create wizard: weapon stays out of its hip scabbard while overlay is open.
        if (!_gearFrozen) _armedLeft = Math.Max(0, _armedLeft - delta);
        // Riding always forces weapons holstered.
        var want = (_armedLeft > 0 || _gearFrozen) && !Mounted;
        if (_anim != null) _anim.Combat = want && !_gearFrozen; // set hands at ready — to prevent dropping
        if (want != _gearArmed)
        {
            _gearArmed = want;
            // Pieces are re-placed only when the state flips, not every frame.
            foreach (var g in _gear) g.Place(want);
        }
        // This runs after the armed state is set, because the string reads _gearArmed.
        ProcessBow();       // post-process, overrides track
        ProcessGripFixes(); // shield 180° and sword scabbard counter-rotation
    }

    /// <summary>Clips universal spell pose at head: left hand flat out, context icon upward.
    /// While all that is playing, body-borne shield does not hang back out of arm — from there
    /// emblem does not seem as if it were flying on its own.</summary>
    private static bool IsOpenHandClip(string clip) =>
        clip == "Cast_1H" || clip == "Cast_1H_B" || clip == "Cast_Hold";

    private void ProcessGripFixes()
    {
        var open = IsOpenHandClip(_anim?.AssignedClip ?? "");
        foreach (var g in _gear)
        {
            // Shield stays with holstered sword in the same frame as the sword — no gap.
            if (g.StowInOpenHandClips && g.Stowed != open)
                { g.Stowed = open; g.Place(_gearArmed); }
            // Holstered: scabbard from Meshy has rotation baked in — set to identity,
            // bind pose offset straps from body side for good.
            if (g.CounterRotate && !_gearArmed && g.Node.Transform != Transform3D.Identity)
                g.Node.Transform = Transform3D.Identity;
            // Equipped: slot riding on hand carries only position; orientation recorded from rig.
            // Scabbard counter-rotation — device stays as if hand stayed standing on floor
            // (scabbard hangs with strap-axis up to ground).
            if (g.CounterRotate && g.Rest != null && _gearArmed && _modelRoot != null
                && g.Rest.IsInsideTree() && g.Node.IsInsideTree())
            {
                var orth = _modelRoot.GlobalBasis.Orthonormalized().Inverse();
                var restBasis = g.RestBasis.Orthonormalized();
                // This is the rotation the rest mount has gained relative to its bind basis,
                // measured in the model root's frame so that the whole body's yaw is not included.
                var delta = (orth * g.Rest.GlobalBasis.Orthonormalized() * restBasis.Inverse()).GetRotationQuaternion();
                // Only the ScabbardCounter fraction of the bone rotation is undone, so the piece
                // follows the body partly instead of staying fully locked.
                var counter = Quaternion.Identity.Slerp(delta.Inverse(), ScabbardCounter);
                // The counter rotation is conjugated by the rest basis so it acts about the
                // mount's own axes. Position is zeroed so the piece sits exactly at the mount.
                g.Node.Transform = new Transform3D(restBasis.Inverse() * new Basis(counter) * restBasis, Vector3.Zero);
            }
        }
    }

    /// <summary>Wizard hold: gear frozen, fiber out of hand. <c>on=false</c> releases.</summary>
    public void HoldWeapons(bool on)
    {
        _gearFrozen = on;
        // Releasing clears the timer, so weapons holster on the next frame.
        _armedLeft = on ? ArmedSeconds : 0;
    }

    /// <summary>GM refreshes weapon models — correct pair for dropped weapon rarities, no 10 s dance.</summary>
    public void ForceGear(ItemRarity main, ItemRarity off) => BuildGear(Class, main, off);

    /// <summary>Armor layer for town NPCs: San Ağası gets sword/shield, Kartalcı gets bow.</summary>
    private void AddNpcGear()
    {
        if (_modelRoot == null) return;
        if (IsSanAgasi || TemplateId.Contains("bekcisi", StringComparison.Ordinal))
            BuildGear(CharacterClass.Alp, ItemRarity.Rare, ItemRarity.Rare);
        else if (TemplateId.Contains("kartalci", StringComparison.Ordinal))
            BuildGear(CharacterClass.Mergen, ItemRarity.Good, ItemRarity.Good);
    }

    /// <summary>Does structure in question provide cover — crosshair reticle follows this ward.</summary>
    private bool IsWardTemplate => Kind == EntityKind.Monster
        && TemplateId is "balikci_ciragi" or "kirmizi_ip_tuzagi";

    private void ApplyFriendlyLook()
    {
        if (Kind != EntityKind.Monster || _nameplate == null) return;
        // Boss and ordinary hostile structures get different name tints.
        _nameColor = _friendly ? Ui.FriendlyNameColor : (IsBoss ? new Color("ff9a5a") : new Color("f08c7a"));
        _baseNameColor = _nameColor;
        // Death is final — GM flips guard side on corpse and it does not stand back up.
        if (!Dead) _nameplate.Modulate = _nameColor;
        _bar.SetColor(_friendly || IsWardTemplate ? Ui.FriendlyHpColor : Ui.HostileHpColor);
        UpdateNameplate();
        if (!_targeted && !_hovered && _modelRoot != null)
            Look.SetOverlay(_modelRoot, BaseOverlay); // look reflects current side
    }

    /// <summary>World object visual — each from low-poly asset. Unknown type falls back safely.</summary>
    private void BuildWorldObject()
    {
        // Plain and round wells use clean asset instead of messy source scan (wells place only pass
        // plain or bumpy well field). Trade bench stays messy source scan.
        var (glb, name, scale, height) = TemplateId switch
        {
            // Source scan is black heavy mass — bell shows canvas color and yellow cross.
            "ovaa" => ("res://assets/custom/yayla.glb", "ovaa", 0.95f, 2.5f),
            // Old source scan trade bench showed black shards under cover — base is now the 4-table stand.
            "sunak" => ("res://assets/custom/m23.glb", "dunya_sunak", 1.0f, 1.3f),
            "kazan" => ("res://assets/custom/m23.glb", "dunya_kazan", 1.0f, 1.6f),
            "kapi" => ("res://assets/custom/m23.glb", "dunya_kapi", 1.0f, 3.3f),
            "ocak" => ("res://assets/custom/m23.glb", "dunya_ocak", 1.0f, 1.0f), // clean asset; source scan sack badly damaged
            _ => ("", "", 1f, 1.6f),
        };
        // Unknown templates have an empty name and go straight to the stone pile.
        if (name != "" && Models.Prop(glb, name, scale, true) is { } prop)
        {
            // Rag asset hangs near empty base — set fabric against wind.
            _visual.AddChild(TemplateId == "ovaa" ? WorldBuilder.Ribbons(prop) : prop);
            // The height is overridden only when the asset actually loaded.
            Height = height;
            // Only the hearth and the cauldron get fire, and the cauldron's is smaller.
            if (TemplateId is "ocak" or "kazan") AddObjectFire(small: TemplateId == "kazan");
        }
        else
        {
            BuildStonePile(); // clean asset missing — wells pass still stone
        }
        // Off by default — GM holding magician merchant stool lights it; tests read Visible.
        _objGlow = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 1f, OuterRadius = 1.08f, Rings = 40, RingSegments = 4 },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(HudStyle.Gold.R * 1.3f, HudStyle.Gold.G * 1.2f, HudStyle.Gold.B * 0.8f, 0.45f),
                NoDepthTest = true,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            },
            Position = new Vector3(0, 0.07f, 0),
            Scale = new Vector3(BodyRadius * 1.2f, 0.05f, BodyRadius * 1.2f),
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Name = "Isik",
        };
        _visual.AddChild(_objGlow);
    }

    /// <summary>In wells: stacked stone pile if asset is missing — no random rock artifacts, ground from its own level.</summary>
    private void BuildStonePile()
    {
        Height = 1.6f;
        var stone = Mat(new Color("8a8478"), 0.95f);
        // Three stacked rings, each narrower by 0.15 and raised by its 0.45 height.
        for (var i = 0; i < 3; i++)
        {
            _visual.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh
                {
                    TopRadius = 0.55f - i * 0.15f,
                    BottomRadius = 0.7f - i * 0.15f,
                    Height = 0.45f,
                },
                MaterialOverride = stone,
                Position = new Vector3(0, 0.22f + i * 0.45f, 0),
            });
        }
    }

    /// <summary>Fire on a sack object — off by default; timed workshop reveals it while crafting.</summary>
    private void AddObjectFire(bool small)
    {
        var fire = WorldBuilder.Flames();
        fire.Amount = small ? 12 : 20;
        fire.EmissionSphereRadius = small ? 0.2f : 0.28f;
        fire.Position = new Vector3(0, small ? 0.2f : 0.15f, 0); // in mass hole below car
        _visual.AddChild(fire);
        _visual.AddChild(new FlickerLight
        {
            LightColor = new Color("ffa050"), BaseEnergy = small ? 0.9f : 1.4f, OmniRange = 6f,
            Position = new Vector3(0, 1.0f, 0),
        });
    }

    /// <summary>City object highlight: amber border line behind it. Border readability is on whenever on real screen.</summary>
    private void SetObjectHighlight(bool on)
    {
        if (_visual != null) Look.SetOverlay(_visual, Look.ObjectOverlay(on));
    }

    /// <summary>Object glow disc state — near magician merchant; GM decides.</summary>
    private void UpdateObjectGlow(bool usable)
    {
        if (_objGlow != null) _objGlow.Visible = usable;
    }

    /// <summary>Small pulsating glow on crafting object near highlight border.</summary>
    private void ProcessObjectGlow(double delta)
    {
        // Hidden glows do not advance the timer.
        if (_objGlow is not { Visible: true } glow) return;
        _objGlowT += (float)delta;
        // A ±8% pulse at about 0.41 Hz, which is 2.6 rad/s.
        var s = 1f + 0.08f * Mathf.Sin(_objGlowT * 2.6f);
        // The same base scale as at creation, times the pulse. Y stays flat.
        glow.Scale = new Vector3(BodyRadius * 1.2f * s, 0.05f, BodyRadius * 1.2f * s);
    }
}
