/*
 * Holds an avatar's public state and its construction, and merges several skinned or bone-attached
 * mesh surfaces into a single surface. Create builds an avatar from network entity data and
 * CreateLocal builds one from a character summary; both pass their data to Build. BuildArrays
 * concatenates the source surfaces into one arrays set, moving vertices into a shared space,
 * giving any source that lacks an attribute a default value, and remapping bone indices.
 * UnmergeLow reverses a merge through the shared _merged, _mergedSurfaces, _mergedHidden,
 * _mergedAtt and _mergedSkel state: it frees the merged node, shows the hidden source meshes again
 * and moves the attachments back.
 */
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Tek üçüncü-şahıs karakter (hem karakter hem mob bu modeli kullanır; renk/görünüm
/// kind+class+side'tan gelir).
/// </summary>
public partial class Avatar : Node3D
{
    public long EntityId { get; private set; }
    public EntityKind Kind { get; private set; }
    public Side Side { get; private set; }
    public CharacterClass Class { get; private set; }
    /// <summary>Oyuncu vücut tipi; mob ve NPC'de 0.</summary>
    public byte BodyType { get; private set; }
    public int Level { get; private set; }
    public int Hp { get; private set; }
    public bool Dead { get; private set; }
    public bool IsLocal { get; private set; }
    /// <summary>Dünya bossu mu (şablon kimliğine göre).</summary>
    public bool IsBoss => Kind == EntityKind.Monster && TemplateId is "tepegoz" or "kemik_bekcisi" or "yek_anasi" or "kizil_ana" or "kara_ayaz" or "erlik_yasavulu" or "yalmavuz_han" or "ulu_karakus";
    /// <summary>Şablona göre gövde yarıçapı.</summary>
    public float BodyRadius => TemplateId switch
        {
        "kara_kurt" => 0.6f, "albasti" => 0.7f, "yelbegen" => 1.50f, "tepegoz" => 2.30f,
        "kara_yek" => 0.6f, "kormos" => 0.55f, "abasi" => 1.30f, "kemik_bekcisi" => 1.90f,
        "yek_anasi" => 1.30f, "erlik_yasavulu" => 1.60f, "kar_kurdu" => 0.65f,
        "kirag_ruhu" => 0.6f, "kara_kartal" => 0.9f, "bora_ruhu" => 0.9f, "balbal_bekcisi" => 1.4f, "cig_devi" => 2.1f, "yalmavuz_han" => 3.4f,
        "kizil_ana" => 1.50f, "ayaz_ruhu" => 0.75f, "kara_ayaz" => 1.9f, "ulu_karakus" => 2.2f,
        "balikci_ciragi" => 0.5f, "kirmizi_ip_tuzagi" => 1.1f,
        "ovaa" => 1.3f, "sunak" => 1.0f, "kazan" => 0.95f, "kapi" => 1.9f, "ocak" => 0.95f,
        "sifali_ot" => 0.6f, "demir_cevheri" => 0.95f, "kayin_odunu" => 1.1f, "kara_tas" => 0.9f,
        _ => Kind == EntityKind.Npc ? 2.2f : 0.6f,
    };
    /// <summary>Ortadaki soru/ünlem/kağıt/rozet.</summary>
    public QuestMarker Marker { get; private set; }
    /// <summary>Dünya bossu hiddete düştü.</summary>
    public bool Enraged { get; private set; }
    /// <summary>Yerel oyuncunun grubunda.</summary>
    public bool InMyParty { get; private set; }
    /// <summary>Oyuncunun boy (soy) adı.</summary>
    public string BoyName { get; private set; }
    public bool NodeAvailable { get; private set; } = true;
    public int BoyTamga { get; private set; }

    public ModelAnimator Animator => _anim;

    public string DisplayName { get; private set; } = "";
    public string TemplateId { get; private set; } = "";
    public int MaxHp { get; private set; } = 1;
    public float Height { get; private set; } = 1.8f;

    private readonly List<Node> _armorNodes = new();
    private readonly List<MeshInstance3D> _mergedHidden = new();
    private readonly List<BoneAttachment3D> _mergedAtt = new();
    private readonly List<(MeshInstance3D, Material)> _meshes = new();

    private string _gatherClip = "";
    private float _barYieldK = 1f;
    private float _plateShow = 1f;
    private Vector3 _barBaseScale = Vector3.One;
    private float _plateDim = 1f;
    private float _plateBaseA = 1f;
    private bool _plateKeep = true;
    private string _subHint = "";
    private string _subBase = "";
    private string _hoofBeatKey = "";
    /// <summary>
    /// Starting at negative infinity makes the current time minus this value infinite until a real
    /// time is stored.
    /// </summary>
    private double _impactAt = double.NegativeInfinity;
    /// <summary>
    /// X starts as NaN, and NaN compares unequal to every value, so an equality check against a
    /// real position fails until this field is assigned.
    /// </summary>
    private Vector3 _blobAt = new Vector3(float.NaN, 0, 0);
    private readonly List<(Node3D piece, Transform3D rest, int bone, float phase)> _etek = new();

    private Vector3 _lootBagBase = Vector3.One;
    private float _lootScaleKey = -1f;
    private readonly List<(MeshInstance3D, Vector3, float, float)> _lootScaled = new();
    private double _jumpStart = double.NegativeInfinity;
    private string _horseClip = "";
    private float _mountT = 1f;
    private float _dismountT = -1f;
    private float _horseWalk = HorseWalkSpeed;
    private float _horseGallop = HorseGallopSpeed;
    private Gait.Step[] _horseWalkSteps = System.Array.Empty<Gait.Step>();
    private Gait.Step[] _horseGallopSteps = System.Array.Empty<Gait.Step>();
    private (Color, float, bool, bool) _plateKey = (default(Color), -1f, false, false);
    private readonly List<GeometryInstance3D> _fxMeshes = new();
    private readonly List<GearPiece> _gear = new();
    private readonly List<Node> _gearMounts = new();
    private (ItemRarity Main, ItemRarity Off) _gearRarity = ((ItemRarity)255, (ItemRarity)255);
    private int _handR = -1;

    public bool Friendly
    {
        get => _friendly;
        // The look is reapplied only when the value actually changes, so setting the same value
        // again does nothing.
        set
        {
            if (_friendly == value) return;
            _friendly = value;
            ApplyFriendlyLook();
        }
    }

    public static Avatar Create(EntityInfo e, bool isLocal, byte bodyType = 0)
    {
        // Look and body type are kept only for players. A bodyType argument of 2 overrides an
        // entity body type of 1; an argument of 0 falls back to e.BodyType. Every non-player gets
        // 0.
        var a = new Avatar
        {
            Name = $"Varlik_{e.EntityId}",
            _look = e.Kind == EntityKind.Player ? e.Look : null,
            BodyType = e.Kind == EntityKind.Player ? (bodyType != 0 ? bodyType : e.BodyType) : (byte)0,
        };
        a.Build(e.EntityId, e.Name, e.Kind, e.Side, e.Class, e.TemplateId, e.Level, e.Hp, e.MaxHp, isLocal);
        // The boy, cosmetic and mount setters run only for players, and only after Build has
        // filled in the core fields.
        if (e.Kind == EntityKind.Player)
        {
            a.SetBoy(e.Boy, e.BoyTamga);
            a.SetCosmetic(e.Cape, e.Title);
            a.SetMount(e.Mount);
        }
        return a;
    }

    public static Avatar CreateLocal(long entityId, CharacterSummary c, byte bodyType = 0)
    {
        var a = new Avatar { Name = "Avatar_" + c.Name };
        a.BodyType = bodyType != 0 ? bodyType : c.BodyType;
        // The local avatar has an empty template and HP 1 of 1, and it gets no look, boy, cosmetic
        // or mount data here.
        a.Build(entityId, c.Name, EntityKind.Player, c.Side, c.Class, "", c.Level, 1, 1, true);
        return a;
    }

    /// <summary>
    /// A monster is hostile unless Friendly is set. A player is hostile only if its side is not
    /// None and differs from mySide. An NPC is never hostile.
    /// </summary>
    public bool IsHostileTo(Side mySide)
        => (Kind == EntityKind.Monster && !Friendly)
           || (Kind == EntityKind.Player && Side != mySide && Side != Side.None);

    /// <summary>
    /// The squared distance is compared with d*d, so no square root is taken; for d = 30 the
    /// threshold is 900. With no viewport or camera the method returns true.
    /// </summary>
    private bool NearCamera(float d)
    {
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return true;
        return cam.GlobalPosition.DistanceSquaredTo(GlobalPosition) < d * d;
    }

    private static Godot.Collections.Array BuildArrays(List<Src> list)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tangents = new List<float>();
        var colors = new List<Color>();
        var uvs = new List<Vector2>();
        var uv2s = new List<Vector2>();
        var bones = new List<int>();
        var weights = new List<float>();
        var indices = new List<int>();

        // The format is the union over all sources, so if any one source has normals, UVs and so
        // on, the merged surface carries them too. Sources without that attribute are padded below
        // so each array keeps one entry per vertex.
        Mesh.ArrayFormat format = 0;
        foreach (var src in list)
            format |= src.Mesh.SurfaceGetFormat(src.Surf);
        bool hasNormal = (format & Mesh.ArrayFormat.FormatNormal) != 0;
        bool hasTangent = (format & Mesh.ArrayFormat.FormatTangent) != 0;
        bool hasColor = (format & Mesh.ArrayFormat.FormatColor) != 0;
        bool hasUv = (format & Mesh.ArrayFormat.FormatTexUV) != 0;
        bool hasUv2 = (format & Mesh.ArrayFormat.FormatTexUV2) != 0;

        foreach (var src in list)
        {
            var arr = SurfaceArrays(src.Mesh, src.Surf);
            Vector3[] pos = arr[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            int count = pos.Length;
            // The vertex count before this source is appended becomes the offset for its indices.
            int baseIndex = verts.Count;
            Basis basis = src.Xf.HasValue ? src.Xf.Value.Basis : Basis.Identity;
            // Normals use the inverse-transpose of the basis, so they stay perpendicular to the
            // surface under non-uniform scale. Positions and tangents use the plain transform.
            Basis normalBasis = src.Xf.HasValue ? basis.Inverse().Transposed() : Basis.Identity;

            foreach (var v in pos)
                verts.Add(src.Xf.HasValue ? src.Xf.Value * v : v);

            if (hasNormal)
            {
                var nv = arr[(int)Mesh.ArrayType.Normal];
                if (nv.VariantType != Variant.Type.Nil)
                {
                    foreach (var n in nv.AsVector3Array())
                        normals.Add(src.Xf.HasValue ? (normalBasis * n).Normalized() : n);
                }
                else
                {
                    for (int k = 0; k < count; k++) normals.Add(Vector3.Up);
                }
            }

            if (hasTangent)
            {
                var tv = arr[(int)Mesh.ArrayType.Tangent];
                if (tv.VariantType != Variant.Type.Nil)
                {
                    float[] t = tv.AsFloat32Array();
                    // Tangents come in groups of four floats. The first three form the direction,
                    // which is transformed; the fourth, the sign, is copied unchanged. A trailing
                    // partial group is dropped.
                    for (int k = 0; k + 3 < t.Length; k += 4)
                    {
                        var dir = new Vector3(t[k], t[k + 1], t[k + 2]);
                        if (src.Xf.HasValue) dir = (basis * dir).Normalized();
                        tangents.Add(dir.X);
                        tangents.Add(dir.Y);
                        tangents.Add(dir.Z);
                        tangents.Add(t[k + 3]);
                    }
                }
                else
                {
                    // The default tangent is +X with a sign of 1, matching the per-vertex
                    // four-float layout.
                    for (int k = 0; k < count; k++)
                    {
                        tangents.Add(1f);
                        tangents.Add(0f);
                        tangents.Add(0f);
                        tangents.Add(1f);
                    }
                }
            }

            if (hasColor)
            {
                var cv = arr[(int)Mesh.ArrayType.Color];
                if (cv.VariantType != Variant.Type.Nil) colors.AddRange(cv.AsColorArray());
                else for (int k = 0; k < count; k++) colors.Add(Colors.White);
            }

            if (hasUv)
            {
                var uv = arr[(int)Mesh.ArrayType.TexUV];
                if (uv.VariantType != Variant.Type.Nil) uvs.AddRange(uv.AsVector2Array());
                else for (int k = 0; k < count; k++) uvs.Add(Vector2.Zero);
            }

            if (hasUv2)
            {
                var uv2 = arr[(int)Mesh.ArrayType.TexUV2];
                if (uv2.VariantType != Variant.Type.Nil) uv2s.AddRange(uv2.AsVector2Array());
                else for (int k = 0; k < count; k++) uv2s.Add(Vector2.Zero);
            }

            // A source with Bind of zero or more is rigidly attached to one bone. Each vertex gets
            // that bone with weight 1 and three empty influence slots, four entries in all.
            if (src.Bind >= 0)
            {
                for (int k = 0; k < count; k++)
                {
                    bones.Add(src.Bind);
                    bones.Add(0);
                    bones.Add(0);
                    bones.Add(0);
                    weights.Add(1f);
                    weights.Add(0f);
                    weights.Add(0f);
                    weights.Add(0f);
                }
            }
            else
            {
                var bv = arr[(int)Mesh.ArrayType.Bones];
                // If a skinned source has no bone data, the whole merge is abandoned and null is
                // returned, so callers must handle a null result.
                if (bv.VariantType == Variant.Type.Nil) return null;
                int[] raw = bv.AsInt32Array();
                int[] map = src.Map;
                if (map != null)
                {
                    foreach (int b in raw)
                        bones.Add(b >= 0 && b < map.Length ? map[b] : 0);
                }
                else
                {
                    bones.AddRange(raw);
                }
                // Weights are copied as they are, so they must stay aligned with the bone entries
                // added just above.
                weights.AddRange(arr[(int)Mesh.ArrayType.Weights].AsFloat32Array());
            }

            var iv = arr[(int)Mesh.ArrayType.Index];
            // Indices are shifted by baseIndex. If the first source has 100 vertices, index 0 of
            // the second source becomes 100.
            if (iv.VariantType != Variant.Type.Nil)
            {
                foreach (int idx in iv.AsInt32Array())
                    indices.Add(idx + baseIndex);
            }
            else
            {
                // A non-indexed source gets sequential indices, which makes the combined surface
                // fully indexed.
                for (int k = 0; k < count; k++) indices.Add(k + baseIndex);
            }
        }

        var result = new Godot.Collections.Array();
        // Resizing to Max leaves every slot nil, so attributes that no source supplies are left
        // out of the mesh.
        result.Resize((int)Mesh.ArrayType.Max);
        result[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        if (hasNormal) result[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        if (hasTangent) result[(int)Mesh.ArrayType.Tangent] = tangents.ToArray();
        if (hasColor) result[(int)Mesh.ArrayType.Color] = colors.ToArray();
        if (hasUv) result[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        if (hasUv2) result[(int)Mesh.ArrayType.TexUV2] = uv2s.ToArray();
        // Bones, weights and indices are always written because every source contributes them,
        // rigidly or skinned.
        result[(int)Mesh.ArrayType.Bones] = bones.ToArray();
        result[(int)Mesh.ArrayType.Weights] = weights.ToArray();
        result[(int)Mesh.ArrayType.Index] = indices.ToArray();
        return result;
    }

    private void UnmergeLow()
    {
        // With no merge in place there is nothing to undo, so repeated calls are harmless.
        if (_merged == null) return;
        // The node may already have been freed, so it is detached and queued for freeing only if
        // it is still valid. The fields below are reset either way.
        if (IsInstanceValid(_merged))
        {
            _merged.GetParent()?.RemoveChild(_merged);
            _merged.QueueFree();
        }
        _merged = null;
        _mergedSurfaces = 0;

        foreach (var mi in _mergedHidden)
        {
            // The source meshes hidden during the merge are shown again, skipping any that have
            // since been freed.
            if (IsInstanceValid(mi)) mi.Visible = true;
        }
        _mergedHidden.Clear();

        foreach (var att in _mergedAtt)
        {
            if (!IsInstanceValid(att)) continue;
            att.GetParent()?.RemoveChild(att);
            // Each attachment goes back under the saved skeleton if that skeleton still exists;
            // otherwise it is freed. This has to happen before _mergedSkel is cleared.
            if (_mergedSkel != null && IsInstanceValid(_mergedSkel))
                _mergedSkel.AddChild(att);
            else
                att.QueueFree();
        }
        _mergedAtt.Clear();
        _mergedSkel = null;
    }
}
