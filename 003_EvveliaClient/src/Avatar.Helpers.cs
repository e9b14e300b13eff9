/*
 * Helpers for Avatar that attach boxes and loaded props as children of _visual, build a glowing
 * transparent material, read gait data from a rig's animation clips, and group mesh surfaces by
 * shared material for merging. Each prop helper loads through Models.Prop with shadows kept and
 * skips silently when no prop comes back. GearPiece moves a gear node between a hand parent and a
 * rest parent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Evvelia.Client;

public partial class Avatar : Node3D
{
    // Mesh-source record for cross-model group merging.
    private readonly record struct Src(
        ArrayMesh Mesh, int Surf, System.Nullable<Transform3D> Xf, int Bind,
        int[] Map = null);

    /// <summary>
    /// Rotation is set only when rotDeg is given; otherwise the box keeps its default orientation.
    /// </summary>
    private void AddBox(Vector3 size, Vector3 pos, Material m,
        System.Nullable<Vector3> rotDeg = null)
    {
        var mi = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size }, MaterialOverride = m,
            Position = pos,
        };
        if (rotDeg.HasValue) mi.RotationDegrees = (Vector3)rotDeg;
        _visual.AddChild(mi);
    }

    /// <summary>
    /// Albedo takes the hex colour with its alpha replaced, and alpha transparency is enabled so
    /// that alpha is actually used. Emission uses the same hex colour, scaled by energy.
    /// </summary>
    internal static StandardMaterial3D GlowMaterial(string hex, float alpha,
        float energy)
    {
        return new StandardMaterial3D
        {
            AlbedoColor = new Color(hex) with { A = alpha },
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, Emission = new Color(hex),
            EmissionEnergyMultiplier = energy, Roughness = 0.4f,
        };
    }

    void AddProp(string kit, string name, Vector3 pos, int yawDeg, float scale)
    {
        var p = Models.Prop(kit, name, scale, keepShadow: true);
        // A null result from Models.Prop adds nothing.
        if (p == null) return;
        p.Position = pos;
        p.RotationDegrees = new Vector3(0, yawDeg, 0);
        _visual.AddChild(p);
    }

    void AddSocketProp(string model, Vector3 pos, float yawDeg, float scale = 1)
    {
        var p = Models.Prop("res://assets/props/fantasy_props.glb",
            model, scale, keepShadow: true);
        if (p == null) return;
        p.Position = pos;
        p.RotationDegrees = new Vector3(0, yawDeg, 0);
        _visual.AddChild(p);
    }

    void AddFantasyProp(string model, Vector3 pos, float yawDeg, float scale = 1)
    {
        var p = Models.Prop("res://assets/props/fantasy_props.glb",
            model, scale, keepShadow: true);
        if (p == null) return;
        p.Position = pos;
        p.RotationDegrees = new Vector3(0, yawDeg, 0);
        _visual.AddChild(p);
    }

    void AddCustomProp(string name, Vector3 pos, float yawDeg, float scale)
    {
        var p = Models.Prop("res://assets/custom/m23.glb", name, scale,
            keepShadow: true);
        if (p == null) return;
        p.Position = pos;
        p.RotationDegrees = new Vector3(0, yawDeg, 0);
        _visual.AddChild(p);
    }

    /// <summary>
    /// When the rig's player lacks the clip, Gait.Measure is not called and a default Info is
    /// returned.
    /// </summary>
    static Gait.Info MeasureGait(string clip, ref Rig a)
        => a.ap.HasAnimation(clip)
            ? Gait.Measure(a.skel, a.root, a.ap.GetAnimation(clip)) : default;

    /// <summary>
    /// A missing clip yields an empty step array rather than calling Gait.HoofSteps.
    /// </summary>
    static Gait.Step[] ClipHoofSteps(string clip, ref Rig a)
        => a.ap.HasAnimation(clip)
            ? Gait.HoofSteps(a.skel, a.root, a.ap.GetAnimation(clip))
            : System.Array.Empty<Gait.Step>();

    void AddUlakProp(string name, Vector3 pos, float yawDeg, float scale = 1)
    {
        var p = Models.Prop("res://assets/custom/ulak.glb", name, scale,
            keepShadow: true);
        if (p == null) return;
        p.Position = pos;
        p.RotationDegrees = new Vector3(0, yawDeg, 0);
        _visual.AddChild(p);
    }

    /// <summary>
    /// Surfaces are grouped by material instance id, so only the same material object shares a
    /// group, and Mats[g] pairs with Srcs[g]. Adding surfaces with materials A, B, A gives group 0
    /// (A, two sources) and group 1 (B).
    /// </summary>
    private sealed class MergeSet
    {
        public readonly List<Material> Mats = new();
        public readonly List<List<Src>> Srcs = new();
        private readonly Dictionary<ulong, int> _groupOf = new();
        public void Add(Material mat, ArrayMesh mesh, int surf,
            System.Nullable<Transform3D> xf, int bind, int[] map = null)
        {
            var key = mat.GetInstanceId();
            if (!_groupOf.TryGetValue(key, out var g))
            {
                // The new group index equals the current count, which keeps Mats and Srcs aligned.
                _groupOf[key] = g = Srcs.Count;
                Srcs.Add(new List<Src>());
                Mats.Add(mat);
            }
            Srcs[g].Add(new Src(mesh, surf, xf, bind, map));
        }
    }
    private sealed class GearPiece
    {
        public required Node3D Node;
        public Node3D Hand, Rest;
        public bool CounterRotate, StowInOpenHandClips;
        public bool Stowed;
        public Basis RestBasis = Basis.Identity;
        public void Place(bool armed)
        {
            // Hand is chosen only when armed, not stowed and Hand is set; otherwise Rest is used,
            // falling back to Hand when Rest is null. For example, armed with Stowed true picks
            // Rest.
            var p = (armed && !Stowed && Hand != null) ? Hand : (Rest ?? Hand);
            // Returning early when already parented avoids resetting the transform on repeated
            // calls.
            if (p == null || Node.GetParent() == p) return;
            Node.GetParent()?.RemoveChild(Node);
            p.AddChild(Node);
            // The identity transform snaps the node onto the new parent's origin and axes.
            Node.Transform = Transform3D.Identity;
        }
    }
}
