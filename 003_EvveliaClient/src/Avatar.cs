/*
 * Dresses a remote player avatar from a gear look and, when the low-cost setting is on, folds its
 * skinned body meshes and armor bone attachments into at most two merged meshes. SetAppearance
 * picks weapons, path and armor, or defaults derived from Level. SetArmor and SetPath both lead to
 * Redress, which calls UnmergeLow, frees the old armor nodes, dresses again and queues a merge
 * request. DrainMergeQueue serves that shared static queue at most once per process frame within a
 * time budget. MergeLow gathers compatible surfaces, builds the meshes through MeshFor, then hides
 * the original meshes and parks the merged attachments. Static caches of surface arrays, bind
 * remaps and built meshes are shared by all avatars, and each is emptied all at once when it
 * reaches its size limit.
 */
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using System;
using System.Linq;

namespace Evvelia.Client;

/// <summary>
/// Oyuncu/NPC görseli.
/// </summary>
public partial class Avatar : Node3D
{
    private ArmorLook? _armorLook;
    /// <summary>
    /// The path id wanted now; _dressedPath below is the one the current armor nodes were built
    /// with, so SetArmor can tell when a redress is needed.
    /// </summary>
    private string? _armorPath;
    private string? _dressedPath;
    private GearLook? _look;
    /// <summary>
    /// Parent node of the merged meshes under the skeleton; MergeLow returns early while it is set,
    /// so a second merge cannot stack on the first.
    /// </summary>
    private Node3D? _merged;
    /// <summary>
    /// Total surfaces of the merged meshes added by MergeLow; it is read through MergedSurfaces,
    /// which reports 0 while _merged is null.
    /// </summary>
    private int _mergedSurfaces;
    /// <summary>
    /// Hidden holder for the bone attachments that MergeLow moves out of the skeleton; it is
    /// created once and re-added as a child if it has lost its parent.
    /// </summary>
    private Node3D? _park;
    private Skeleton3D? _mergedSkel;
    /// <summary>
    /// Prevents the same avatar from being enqueued twice; DrainMergeQueue clears it when it
    /// dequeues the avatar.
    /// </summary>
    private bool _mergeQueued;
    /// <summary>
    /// Milliseconds of merge work allowed per drained frame; the budget is checked before each
    /// dequeue, so a single MergeLow can run past it.
    /// </summary>
    private const double MergeBudgetMs = 4d;
    public const uint PickLayer = 2u;
    private Label3D? _marker;
    private ShaderMaterial? _palette;
    private float _markerBob;
    private float _enrageT;
    private Node3D? _visual;
    private Label3D? _nameplate;
    private Label3D? _castLabel;
    private HpBar3D? _bar;
    private MeshInstance3D? _ring;
    private Color _nameColor;
    private Color _baseNameColor;
    private Label3D? _speech;
    private double _speechLeft;
    private Sprite3D? _boyTamga;
    private string? _castName;
    private double _castLeft;
    private float _bob;
    private ModelAnimator? _anim;
    private Vector3 _lastPos;
    private bool _hasLastPos;
    private bool _hasLastYaw;
    private float _lastYaw;
    private const float RigDistance = 40f;
    private const float SlopeDistance = 25f;
    private float _speed;
    private MoveState _moveState;
    private double _attackCooldown;
    private bool _attackAlt;
    private bool _friendly;
    private MeshInstance3D? _cape;
    private Label3D? _titlePlate;
    private static ArrayMesh? _capeMesh;
    public const float ImpactLead = 0.14f;
    private const float AttackClipSeconds = 1.3f;
    private const float SkillClipSeconds = 1.6f;
    private string? _holdClip;
    public const double SpeechSeconds = 6d;
    private float _footOffset;
    private const float LowRigDistance = 15f;
    private const float LowBlobScale = 1.2f;
    private MeshInstance3D? _blob;
    private bool _lowApplied;
    private static bool _nodeHook;
    private const float LowNearAnim = 3f;
    private const float LowMidHz = 20f;
    private const float LowFarHz = 10f;
    private static PlaneMesh? _blobMesh;
    private static ShaderMaterial? _blobMat;
    private static ShaderMaterial? _blobMatLow;
    private Skeleton3D? _etekSkel;
    private bool _etekApplied;
    private double _etekTime;
    private const float EtekFollow = 0.6f;
    private const float HorseLayerDb = -7f;
    public const float StompShakeDistance = 16f;
    private const float StompDustDistance = 32f;
    private float _horsePrev;
    private ulong _hoofBeatAt;
    public static Action<Avatar, int, string, float>? HoofBeatProbe;
    private const float HoofWalkDb = -1.5f;
    private ItemRarity _lootRarity;
    private Node3D? _lootFx;
    private MeshInstance3D? _lootBagMesh;
    private StandardMaterial3D? _lootBagGlow;
    private OmniLight3D? _lootLight;
    private float _lootSeed;
    private Node3D? _lootBag;
    public const float LootPillarMinPx = 6f;
    public const float LootHaloMinPx = 64f;
    public const float LootGlowMinPx = 80f;
    public const float LootBagMinPx = 28f;
    public const float LootPunchNear = 6f;
    public const float LootPunchFar = 14f;
    private static Shader? _lootShader;
    private static CylinderMesh? _lootPillar;
    private static PlaneMesh? _lootDisc;
    private static QuadMesh? _lootHalo;
    private MeshInstance3D? _lootPillarNode;
    public const double JumpGrace = 0.2;
    public const double JumpLoopAt = 0.4;
    private bool _jumpMounted;
    private bool _jumpInAir;
    private bool _jumpPending;
    private bool _jumpLooping;
    private Action<bool>? _onLand;
    private Node3D? _kzHair;
    private Node3D? _kzAura;
    private float _kzT;
    private Node3D? _m24Aura;
    public const string HorseModel = "res://assets/mounts/at.glb";
    public const float MountedLift = 1.25f;
    public const float HorseWalkSpeed = 3.6f;
    public const float HorseGallopSpeed = 6f;
    public const float HorseGallopFrom = 5.4f;
    private Node3D? _modelRoot;
    private Node3D? _horse;
    private Node3D? _riderSeat;
    private AnimationPlayer? _horseAp;
    public const float MountBlend = 0.4f;
    public const float MountSide = 0.9f;
    private Transform3D _hopFrom;
    private CpuParticles3D? _hoofDust;
    private YeleSalinim? _mane;
    private const float CoatValueCap = 0.484f;
    private const float ManeValueCap = 0.388f;
    private float _horseWalkContact;
    private float _horseGallopContact;
    private Node3D? _nodeFull;
    private Node3D? _nodeRemnant;
    private CpuParticles3D? _nodeGlint;
    private CpuParticles3D? _gatherBurst;
    private double _gatherAnimLeft;
    private double _gatherAnimNext;
    public const float ReviveSeconds = 0.5f;
    private const float PaleGlow = 0.9f;
    private const float PaleLift = 0.34f;
    private const float PaleAlpha = 0.3f;
    private bool _deathLookWanted;
    private bool _deathLookShown;
    private CpuParticles3D? _soul;
    private Tween? _reviveTween;
    private const float PlateY = 0.74f;
    private Label3D? _subPlate;
    private Sprite3D? _roleIcon;
    private ShaderMaterial? _ringMat;
    private bool _hovered;
    private bool _targeted;
    private bool _targetHostile;
    private MeshInstance3D? _sideRing;
    private ShaderMaterial? _sideRingMat;
    private float _sideRingCheck;
    public const int MaxPlates = 10;
    public const float FullPlateRange = 12f;
    public const float FoePlateRange = 30f;
    private bool _barYield;
    public const float SubMinPx = 11f;
    public const float BarMinPx = 40f;
    public const float BarMaxPx = 68f;
    public const float NameMaxPx = 15f;
    public const float NameMinPx = 11f;
    private const string RingShaderCode = """
        shader_type spatial;
        render_mode unshaded, blend_mix, depth_draw_never, cull_disabled, shadows_disabled;
        uniform vec4 color : source_color = vec4(1.0);
        uniform float dashes = 0.0;    // >0: kesikli halka (düşman); renkten bağımsız biçim farkı
        uniform float strength = 1.0;  // 1 seçili, ~0.45 fare üstünde
        uniform float pulse = 1.0;
        uniform float thin = 1.0;      // 1 seçim halkası; < 1 ince taraf halkası (parti/düşman)
        void fragment() {
            vec2 p = UV * 2.0 - 1.0;
            float r = length(p);
            float t = TIME * 2.8;
            float rad = 0.78 + 0.035 * sin(t) * pulse;
            float w = (0.06 + 0.012 * sin(t) * pulse) * thin;
            float ring = 1.0 - smoothstep(w * 0.35, w, abs(r - rad));
            float halo = (1.0 - smoothstep(0.0, 0.26, abs(r - rad))) * 0.38 * thin;
            float inner = smoothstep(0.25, rad, r) * (1.0 - smoothstep(rad - 0.02, rad, r)) * 0.14 * thin;
            if (dashes > 0.0) {
                float a = atan(p.y, p.x) + TIME * 0.35;
                float s = 0.5 + 0.5 * cos(a * dashes);
                ring *= smoothstep(0.2, 0.5, s);
                // dört yönde içe bakan küçük çentikler
                float a4 = abs(fract((atan(p.y, p.x) / 6.2831853) * 4.0 + 0.5) - 0.5);
                float notch = (1.0 - smoothstep(0.015, 0.03, a4)) * (1.0 - smoothstep(0.0, 0.08, abs(r - (rad - 0.11))));
                ring = max(ring, notch);
            }
            float edge = 1.0 - smoothstep(0.94, 1.0, r);
            ALBEDO = color.rgb * (1.0 + ring * 0.35);
            ALPHA = clamp(ring + halo + inner, 0.0, 1.0) * edge * color.a * strength * (0.88 + 0.12 * sin(t) * pulse);
        }
        """;
    private static Shader? _ringShader;
    private const float MarkerInkHalf = 0.36f;
    private float _markerY;
    private const float PlateGapPx = 5f;
    private const float MaxPlateLift = 2.5f;
    private float _plateLift;
    private float _plateLiftWant;
    private float _plateTextW;
    private float _subTextW;
    private Node3D? _postFalcon;
    private float _falconT;
    private float _flash;
    private Tween? _flashTween;
    public const float FlinchLight = 0.2f;
    public const float FlinchHeavy = 0.3f;
    public const float HitStopSeconds = 0.05f;
    public const float BigFallHeight = 3.4f;
    private bool _tilted;
    private const float CorpseBoneHeight = 0.165f;
    public const string WeaponKit = "res://assets/weapons/silahlar.glb";
    public const double ArmedSeconds = 10d;
    private CharacterClass? _gearClass;
    private double _armedLeft;
    private bool _gearArmed;
    private bool _gearFrozen;
    private Node3D? _bow;
    private MeshInstance3D? _stringUp;
    private MeshInstance3D? _stringDown;
    private Node3D? _nockedArrow;
    private Skeleton3D? _skel;
    private static StandardMaterial3D? _stringMat;
    private const float ScabbardCounter = 0.7f;
    private MeshInstance3D? _objGlow;
    private float _objGlowT;
    /// <summary>
    /// Avatars waiting for MergeLow, shared by all instances and served in arrival order.
    /// </summary>
    private static readonly System.Collections.Generic.Queue<Avatar> MergeQueue = new();
    /// <summary>
    /// Process frame of the last drain; starting at ulong.MaxValue lets the very first drain run.
    /// </summary>
    private static ulong _mergeDrainFrame = ulong.MaxValue;
    /// <summary>
    /// Built meshes keyed by the signature string from MeshFor; two avatars with identical pieces
    /// share one mesh.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, ArrayMesh> MergeCache = new();
    /// <summary>
    /// Surface arrays keyed by mesh instance id and surface index, so RemapBinds does not fetch the
    /// same arrays twice.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(ulong, int), Godot.Collections.Array> ArraysCache = new();
    /// <summary>
    /// Remap results keyed by the instance ids of the reference skin, the other skin and the mesh;
    /// null results are stored as well, so a failed remap is not attempted again.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(ulong, ulong, ulong), int[]?> RemapCache = new();
    /// <summary>Avatars in the tree; declutter works over this set.</summary>
    private static readonly System.Collections.Generic.HashSet<Avatar> Plated = new();
    /// <summary>Screen rects placed by the last declutter pass, and their owners at the same index.</summary>
    private static readonly System.Collections.Generic.List<Rect2> PlacedPlates = new();
    private static readonly System.Collections.Generic.List<Avatar> PlacedOwners = new();
    private static readonly System.Collections.Generic.List<(Avatar A, float Dist, Rect2 R, float PxPerM)> PlateCands = new();
    private static ulong _declutterFrame = ulong.MaxValue;
    /// <summary>Target/hover overlays by colour, hover, foe shade and value cap (null = shaders missing).</summary>
    private static readonly System.Collections.Generic.Dictionary<(Color, bool, float, float), ShaderMaterial?> Overlays = new();
    private static StandardMaterial3D? _deadMat;
    /// <summary>Grey death tone for bodies without a skeleton.</summary>
    private static StandardMaterial3D DeadMaterial => _deadMat ??= new StandardMaterial3D { AlbedoColor = new Color("5c5b58"), Roughness = 1f };
    /// <summary>Tests: loot markers keep their base size.</summary>
    public static bool LootScaleOff { get; set; }
    /// <summary>Hoof beats are looked ahead by this many frames, so the sound lands with the hoof.</summary>
    private const float HoofLead = 1.5f;
    /// <summary>Rider root on the horse's seat node (the seat marks the rider's root).</summary>
    private static readonly Vector3 RiderOffset = Vector3.Zero;
    /// <summary>A pole, rod or axe held in the right fist, shaft along the forearm.</summary>
    private static readonly Basis PoleInHand = Basis.FromEuler(new Vector3(0, 0, -Mathf.Pi / 2 + 0.4f), EulerOrder.Yxz);
    /// <summary>Weapon grips in the hand bone's rest frame (bow in the left fist, sword or staff in
    /// the right, shield strapped on the left forearm).</summary>
    private static readonly Transform3D LeftGrip = new(Basis.FromEuler(new Vector3(0, 0, Mathf.Pi / 2)), new Vector3(0.02f, 0.08f, 0.02f));
    private static readonly Transform3D RightGrip = new(Basis.FromEuler(new Vector3(0, 0, -Mathf.Pi / 2)), new Vector3(-0.02f, 0.08f, 0.02f));
    private static readonly Transform3D ShieldGrip = new(Basis.FromEuler(new Vector3(0, Mathf.Pi / 2, 0)), new Vector3(0.06f, 0.02f, 0f));
    /// <summary>Bow string in the bow's space: the limb tips and the string's rest point between
    /// them, behind the grip (the draw pulls towards −Z).</summary>
    private static readonly Vector3 KneeUp = new(0f, 0.62f, -0.1f);
    private static readonly Vector3 KneeDown = new(0f, -0.5f, -0.1f);
    private static readonly Vector3 StringRest = new(0f, 0.06f, -0.1f);
    /// <summary>Glint colours of the resource nodes.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Color> NodeColors = new()
    {
        ["sifali_ot"] = new Color("b8f08a"),
        ["demir_cevheri"] = new Color("ffc080"),
        ["kayin_odunu"] = new Color("f0d8a8"),
        ["kara_tas"] = new Color("b898ff"),
    };

    /// <summary>The monster template (empty for every other kind).</summary>
    public string MonsterTemplate => Kind == EntityKind.Monster ? TemplateId : "";

    /// <summary>Son uygulanan görünüm (yoksa null).</summary>
    public GearLook? Appearance => _look;

    /// <summary>
    /// The path id currently requested, which can differ from the one actually dressed until
    /// Redress runs.
    /// </summary>
    public string? PathId => _armorPath;

    /// <summary>Görünümü uygular: silahlar, zırh yolu ve zırh; görünümden zırh çıkmazsa
    /// seviyeye göre varsayılan donanım giydirilir.</summary>
    public void SetAppearance(GearLook? look)
    {
        // Only remote players with a loaded model are dressed here; the local player and other
        // kinds return without storing the look.
        if (_modelRoot is null || Kind != EntityKind.Player || IsLocal) return;
        _look = look;
        // A null look, or one that Armor.FromLook turns into no armor, drops the stored look and
        // falls back to a rarity from Level for both hands and the level's default armor.
        ArmorLook? ok = look is null ? null : Armor.FromLook(look);
        if (ok is null)
        {
            _look = null;
            ItemRarity r = RarityForLevel(Level);
            BuildGear(Class, r, r);
            SetArmor(Armor.FromLevel(Level));
            return;
        }
        // Weapon rarities come from the look: a missing right value becomes the enum default, and
        // a missing left value copies the right.
        var ws = Armor.WeaponsOf(look!);
        BuildGear(Class, ws.R.GetValueOrDefault(), ws.L ?? ws.R.GetValueOrDefault());
        // The path is stored before SetArmor, so SetArmor's same-armor check compares against the
        // new path and redresses if only the path changed.
        _armorPath = Armor.PathOf(look!);
        SetArmor(ok.Value);
    }

    public void SetPath(string? pathId)
    {
        // An unchanged path does nothing; a new path rebuilds at once only if armor was already
        // applied, otherwise it is just kept for the next SetArmor.
        if (_armorPath == pathId) return;
        _armorPath = pathId;
        if (_armorLook is { } a) Redress(a);
    }

    /// <summary>Giyili zırh.</summary>
    public ArmorLook? CurrentArmor => _armorLook;

    /// <summary>
    /// Counts the nodes that Armor.Dress returned for the current armor.
    /// </summary>
    public int ArmorPieces => _armorNodes.Count;

    /// <summary>Zırhı uygular; aynı zırh ve yol zaten giyiliyse bir şey yapmaz.</summary>
    public void SetArmor(ArmorLook look)
    {
        // Skips only for a player with a model that already wears an equal look with the same
        // path; otherwise Redress runs, and Redress itself returns early without a model or for
        // non-players.
        if (_modelRoot is not null && Kind == EntityKind.Player && _armorLook == look && _dressedPath == _armorPath)
            return; // gereksiz yeniden kurmadan kaçın
        Redress(look);
    }

    private void Redress(ArmorLook look)
    {
        if (_modelRoot is null || Kind != EntityKind.Player) return;
        // Any merged body is undone before the armor nodes are freed, because MergeLow may have
        // hidden the original meshes and moved attachments to the park.
        UnmergeLow(); // eski birleşik görünümü sök
        _etek.Clear(); // etekler yeniden toplanacak
        // Nodes are queued for freeing rather than freed at once; IsInstanceValid skips nodes that
        // are already gone.
        foreach (Node n in _armorNodes)
            if (GodotObject.IsInstanceValid(n)) n.QueueFree();
        _armorNodes.Clear();
        _armorLook = look;
        // Recording the path used here lets SetArmor skip a later call with the same armor and
        // path.
        _dressedPath = _armorPath;
        _armorNodes.AddRange(Armor.Dress(_modelRoot, Class, Side, look, _armorPath));
        CollectEtek();
        // A new merge is requested after dressing; RequestMerge does nothing unless the low-cost
        // setting is on.
        RequestMerge();
    }

    public void HideBar()
    {
        // Requires _bar and _nameplate to exist already; the null-forgiving operators perform no
        // check.
        _bar!.Visible = false;
        _nameplate!.Visible = false;
    }

    /// <summary>Birleşik gövdedeki yüzey sayısı (birleşik gövde yoksa 0).</summary>
    public int MergedSurfaces => _merged is not null ? _mergedSurfaces : 0;

    /// <summary>Testler: kurulan / önbellekten alınan birleşik mesh sayısı (genel).</summary>
    public static int MergeBuilt { get; private set; }
    public static int MergeHits { get; private set; }

    /// <summary>Birleştirilebilir materyal mi: opak ya da alfa kesimli; shader materyalde
    /// karıştırma ve depth_draw_never yoksa.</summary>
    private static bool Mergeable(Material? m)
    {
        // Standard materials qualify only when opaque or alpha-scissored, so Alpha or
        // AlphaDepthPrePass transparency returns false.
        if (m is BaseMaterial3D s)
            return s.Transparency == BaseMaterial3D.TransparencyEnum.Disabled ||
                   s.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor;
        if (m is ShaderMaterial sm)
        {
            var sh = sm.Shader;
            // Shader materials are judged by a text search of their code: any "blend_" or
            // "depth_draw_never" rejects them, as does a missing shader; every other material type
            // returns false.
            return sh is not null && !sh.Code.Contains("blend_", StringComparison.Ordinal) &&
                   !sh.Code.Contains("depth_draw_never", StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>Düğüm ile durak arasındaki tüm atalar görünür mü.</summary>
    private static bool ShownUpTo(Node? n, Node stop)
    {
        // Walks the parents from n up to stop, excluding stop itself; any hidden Node3D on the way
        // returns false, while a null start or reaching the root without meeting stop returns
        // true.
        for (; n is not null && n != stop; n = n.GetParent())
            if (n is Node3D n3 && !n3.Visible) return false;
        return true;
    }


    /// <summary>Birleşik gövde iste (kare bütçeli kuyruk; yalnız düşük maliyet ayarında).</summary>
    private void RequestMerge()
    {
        // Skips when the avatar is already queued or when the low-cost setting is off.
        if (_mergeQueued || !GameSettings.LowCost) return;
        _mergeQueued = true;
        MergeQueue.Enqueue(this);
    }

    private static void DrainMergeQueue()
    {
        // Returns when nothing is waiting; the frame check means that several callers in one frame
        // drain the queue only once.
        if (MergeQueue.Count == 0) return;
        ulong frame = Engine.GetProcessFrames();
        if (frame == _mergeDrainFrame) return;
        _mergeDrainFrame = frame;
        ulong t0 = Time.GetTicksUsec();
        var retry = new System.Collections.Generic.List<Avatar>();
        // Time is checked before each dequeue, so at least one avatar is dequeued per drained
        // frame even if its merge alone exceeds the budget.
        while (MergeQueue.Count > 0 && (Time.GetTicksUsec() - t0) / 1000.0 < MergeBudgetMs)
        {
            Avatar a = MergeQueue.Dequeue();
            // Freed avatars are dropped without being queued again.
            if (!GodotObject.IsInstanceValid(a)) continue;
            a._mergeQueued = false;
            // Ağaçta olmayan avatar sonraki karede yeniden denenir.
            if (!a.IsInsideTree()) { retry.Add(a); continue; }
            a.MergeLow();
        }
        // Out-of-tree avatars are requeued only after the loop, so this frame's loop cannot pick
        // them up again; RequestMerge also re-checks the low-cost setting.
        foreach (Avatar a in retry) a.RequestMerge();
    }
    // ------------------------------------------ karakter birleştirme

    private void MergeLow()
    {
        // Returns when a merge already exists, when low cost is off, when there is no model, or
        // when the avatar is not living.
        if (!GameSettings.LowCost || _merged is not null || _modelRoot is null || !IsLiving) return;
        ResetEtek(); // etekler birleşik mesh'e girmeden önce yerlerine
        // The first Skeleton3D found in the model is used, and only its direct children are
        // considered for merging.
        Node? skelN = _modelRoot.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault();
        if (skelN is not Skeleton3D skel) return; // iskelet yok → birleştirme yok
        var skinned = skel.GetChildren(false).OfType<MeshInstance3D>().Where(m => m.Skin is not null).ToList();
        if (skinned.Count == 0) return;
        // The first skinned mesh's Skin is the reference that all merged surfaces are bound to;
        // meshes with any other skin must be remapped onto it.
        Skin refSkin = skinned[0].Skin!;
        var body = new MergeSet();
        var armor = new MergeSet();
        var hostN = new System.Collections.Generic.List<MeshInstance3D>();
        foreach (MeshInstance3D m in skinned)
        {
            Skin? skn = m.Skin;
            // Meshes queued for deletion, hidden meshes and those carrying the no_rim meta are
            // excluded.
            if (skn is null || m.IsQueuedForDeletion() || !m.Visible || m.HasMeta("no_rim")) continue;
            // Meshes with blend shapes, a non-identity local transform or a material override stay
            // separate; body entries are added with a null transform and bind -1.
            if (m.Mesh is not ArrayMesh am || am.GetBlendShapeCount() > 0) continue;
            if (!m.Transform.IsEqualApprox(Transform3D.Identity)) continue;
            if (m.MaterialOverride is not null) continue;
            // The same skin needs no map; a different skin must remap cleanly, otherwise the mesh
            // is skipped.
            int[]? map = ReferenceEquals(skn, refSkin) ? null : RemapBinds(refSkin, skn, am);
            if (!ReferenceEquals(skn, refSkin) && map is null) continue;
            bool ok = true;
            // Every surface must have a mergeable material, be a usable triangle surface and carry
            // bone data; a single failure skips the whole mesh.
            for (int s = 0; s < am.GetSurfaceCount() && ok; s++)
                ok = Mergeable(m.GetActiveMaterial(s)) && Usable(am, s) &&
                     (am.SurfaceGetFormat(s) & Mesh.ArrayFormat.FormatBones) != 0;
            if (!ok) continue;
            for (int s = 0; s < am.GetSurfaceCount(); s++)
                body.Add(m.GetActiveMaterial(s), am, s, null, -1, map);
            // Collected so these meshes can be hidden once the merged mesh is in place.
            hostN.Add(m);
        }
        var atts = new System.Collections.Generic.List<BoneAttachment3D>();
        foreach (BoneAttachment3D a in skel.GetChildren(false).OfType<BoneAttachment3D>())
        {
            // Only attachments with exactly one Node3D child whose name starts with Zirh_, Ek_ or
            // Giyim_ are merged, as rigid pieces.
            if (a.IsQueuedForDeletion() || a.GetChildCount(false) != 1) continue;
            if (a.GetChild(0, false) is not Node3D anchor) continue;
            string nm = anchor.Name.ToString();
            if (!nm.StartsWith("Zirh_", StringComparison.Ordinal) &&
                !nm.StartsWith("Ek_", StringComparison.Ordinal) &&
                !nm.StartsWith("Giyim_", StringComparison.Ordinal)) continue;
            int boneIdx = skel.FindBone(a.BoneName);
            int bind = -1;
            // Finds the reference skin bind for the attachment's bone, either by bone index or,
            // for binds without a bone index, by name; when there is no match, the attachment is
            // skipped.
            for (int b = 0; b < refSkin.GetBindCount() && boneIdx >= 0; b++)
                if (refSkin.GetBindBone(b) == boneIdx ||
                    (refSkin.GetBindBone(b) < 0 && refSkin.GetBindName(b) == (StringName)a.BoneName)) { bind = b; break; }
            if (bind < 0) continue;
            Transform3D bindInv = refSkin.GetBindPose(bind).AffineInverse();
            // Node3D olmayan alt düğüm içeren ek birleştirilmez
            if (a.FindChildren("*", "Node", true, false).Any(n => n is not MeshInstance3D && n is not Node3D))
                continue;
            // Only parts that are visible all the way up to the skeleton are gathered; if none are
            // visible, the attachment is left alone.
            var parts = a.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>()
                         .Where(m => ShownUpTo(m, skel)).ToList();
            if (parts.Count == 0) continue;
            bool ok = true;
            foreach (MeshInstance3D part in parts)
            {
                // A part that is not an ArrayMesh, has blend shapes or an overlay, or has an
                // unmergeable surface rejects the whole attachment, so an attachment is never half
                // merged; armor surfaces need no bone data.
                if (part.Mesh is not ArrayMesh pm || pm.GetBlendShapeCount() > 0 ||
                    part.MaterialOverlay is not null) { ok = false; break; }
                for (int s = 0; s < pm.GetSurfaceCount() && ok; s++)
                    ok = Mergeable(part.GetActiveMaterial(s)) && Usable(pm, s);
            }
            if (!ok) continue;
            foreach (MeshInstance3D part in parts)
            {
                var pm = (ArrayMesh)part.Mesh!;
                // The inverse bind pose is applied to the part's transform relative to the
                // attachment; with an identity bind pose, a part 0.1 m above the attachment keeps
                // that plain 0.1 m offset.
                Transform3D parentLocal = bindInv * Models.RelativeTo(a, part);
                for (int s = 0; s < pm.GetSurfaceCount(); s++)
                    armor.Add(part.GetActiveMaterial(s), pm, s, parentLocal, bind, null);
            }
            // Kept so the attachment can be moved to the park after a successful build.
            atts.Add(a);
        }
        // When nothing is mergeable, no merged node is created.
        if (body.Srcs.Count == 0 && armor.Srcs.Count == 0) return;
        // Önce tüm mesh'ler üretilir — biri üretilemezse sahne yarım kurulmaz.
        ArrayMesh? bodyMesh = body.Srcs.Count > 0 ? MeshFor(body, true) : null;
        // Only the body mesh gets LODs; the armor is built as a plain ArrayMesh.
        ArrayMesh? armorMesh = armor.Srcs.Count > 0 ? MeshFor(armor, false) : null;
        if ((body.Srcs.Count > 0 && bodyMesh is null) || (armor.Srcs.Count > 0 && armorMesh is null))
            return;
        // The overlay and cull margin are copied from the first merged body mesh; without a body
        // mesh they are none and zero.
        Material? ov = hostN.Count > 0 ? hostN[0].MaterialOverlay : null;
        float cull = hostN.Count > 0 ? hostN[0].ExtraCullMargin : 0f;
        _merged = new Node3D { Name = "LowBirlesik" };
        // The merged node is placed under the skeleton, so the Skeleton path ../.. from each
        // merged MeshInstance3D climbs through _merged to the skeleton.
        skel.AddChild(_merged);
        foreach ((MergeSet set, ArrayMesh? mesh, string name) in new[] { (body, bodyMesh, "Govde"), (armor, armorMesh, "Zirh") })
        {
            if (mesh is null) continue;
            var inst = new MeshInstance3D
            {
                Name = name, Mesh = mesh, Skin = refSkin, Skeleton = new NodePath("../.."),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverlay = ov, ExtraCullMargin = cull,
            };
            // Override materials follow the set's surface order, one per source group.
            for (int s = 0; s < set.Mats.Count; s++) inst.SetSurfaceOverrideMaterial(s, set.Mats[s]);
            _merged.AddChild(inst);
            // Adds to the count rather than resetting it; a body with 3 surfaces and armor with 2
            // give 5.
            _mergedSurfaces += mesh.GetSurfaceCount();
        }
        _mergedSkel = skel;
        // The park stays hidden, which keeps the moved attachments out of sight without freeing
        // them.
        if (_park is null) _park = new Node3D { Name = "LowPark", Visible = false };
        if (_park.GetParent() is null) AddChild(_park);
        // The original meshes are only hidden, not freed, and are recorded in _mergedHidden, just
        // as moved attachments are recorded in _mergedAtt.
        foreach (MeshInstance3D m in hostN) { m.Visible = false; _mergedHidden.Add(m); }
        foreach (BoneAttachment3D a in atts)
        {
            skel.RemoveChild(a);   // birleştirilen ekler gizli parka taşınır
            _park.AddChild(a);
            _mergedAtt.Add(a);
        }
    }

    /// <summary>Birleştirme kümesinden tek mesh üretir (imzaya göre önbellekli);
    /// lods=true ise LOD'lar da üretilir.</summary>
    private static ArrayMesh? MeshFor(MergeSet set, bool lods)
    {
        // Önbellek imzası: kaynak mesh, eşleme, yüzey, bind ve dönüşüm
        var sb = new System.Text.StringBuilder(lods ? "L" : "N");
        foreach (var g in set.Srcs)
        {
            sb.Append('G');
            foreach (var s in g)
                sb.Append(s.Mesh.GetInstanceId()).Append(s.Map is null ? "" : "m" + string.Join(',', s.Map))
                  .Append(':').Append(s.Surf).Append(':').Append(s.Bind).Append(':')
                  .Append(s.Xf?.ToString("F4") ?? "-").Append(';');
        }
        string sig = sb.ToString();
        // Cache hits are counted in MergeHits, and new builds in MergeBuilt.
        if (MergeCache.TryGetValue(sig, out var hit)) { MergeHits++; return hit; }
        ArrayMesh am;
        if (lods)
        {
            // ImporterMesh is used so GenerateLods can add LOD levels before the conversion to an
            // ArrayMesh; 25 and 60 are the normal merge and split angles in degrees.
            var im = new ImporterMesh();
            foreach (var g in set.Srcs)
            {
                Godot.Collections.Array? arr = BuildArrays(g);
                // If BuildArrays cannot build any group, the whole mesh fails and nothing is
                // cached.
                if (arr is null) return null;
                im.AddSurface(Mesh.PrimitiveType.Triangles, arr);
            }
            im.GenerateLods(25f, 60f, new Godot.Collections.Array());
            am = im.GetMesh();
        }
        else
        {
            am = new ArrayMesh();
            foreach (var g in set.Srcs)
            {
                Godot.Collections.Array? arr = BuildArrays(g);
                if (arr is null) return null;
                am.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
            }
        }
        // At 160 entries the cache is emptied entirely before the store, so the newly built mesh
        // is always kept.
        if (MergeCache.Count >= 160) MergeCache.Clear(); // önbellek sınırı
        MergeCache[sig] = am;
        MergeBuilt++;
        return am;
    }
    // ----------------------------- yüzey dizisi önbelleği

    private static Godot.Collections.Array SurfaceArrays(ArrayMesh m, int s)
    {
        // A hit returns the same array object each time, so every caller shares it.
        var key = (m.GetInstanceId(), s);
        if (ArraysCache.TryGetValue(key, out var hit)) return hit;
        // At 400 entries every cached array is dropped at once.
        if (ArraysCache.Count >= 400) ArraysCache.Clear();
        return ArraysCache[key] = m.SurfaceGetArrays(s);
    }
    // ----------------------------- bind eşleme

    private static bool NearPose(Transform3D a, Transform3D b)
        => a.Origin.DistanceTo(b.Origin) < 0.003f && a.Basis.X.DistanceTo(b.Basis.X) < 0.01f &&
           a.Basis.Y.DistanceTo(b.Basis.Y) < 0.01f && a.Basis.Z.DistanceTo(b.Basis.Z) < 0.01f;

    /// <summary>other deri bind'lerini refSkin'e eşler; kullanılan bir kemik eşlenemezse ya da
    /// bind pozu farklıysa null (önbellekli).</summary>
    private static int[]? RemapBinds(Skin refSkin, Skin other, ArrayMesh mesh)
    {
        // The key includes the mesh because the check depends on which bones that mesh actually
        // uses.
        var key = (refSkin.GetInstanceId(), other.GetInstanceId(), mesh.GetInstanceId());
        if (RemapCache.TryGetValue(key, out var cached)) return cached;
        var map = new int[other.GetBindCount()];
        // Maps each bind of the other skin to the first reference bind with the same bone index,
        // or with the same name when the bone index is negative; -1 marks no match.
        for (int io = 0; io < map.Length; io++)
        {
            int bo = other.GetBindBone(io);
            StringName sb = other.GetBindName(io);
            int found = -1;
            for (int ib = 0; ib < refSkin.GetBindCount() && found < 0; ib++)
                if (bo >= 0 ? refSkin.GetBindBone(ib) == bo : refSkin.GetBindName(ib) == sb) found = ib;
            map[io] = found;
        }
        int[]? result = map;
        for (int si = 0; si < mesh.GetSurfaceCount() && result is not null; si++)
        {
            Godot.Collections.Array arr = SurfaceArrays(mesh, si);
            // A surface without bone data cannot be remapped, so the whole result becomes null.
            if (arr[(int)Mesh.ArrayType.Bones].VariantType == Variant.Type.Nil)
                { result = null; break; }
            int[] b = arr[(int)Mesh.ArrayType.Bones].AsInt32Array();
            float[] w = arr[(int)Mesh.ArrayType.Weights].AsFloat32Array();
            var used = new System.Collections.Generic.HashSet<int>();
            // Each bone index with a weight of at least 0.0001 is checked once, however many
            // vertices use it; it fails when it is out of range, unmapped, or its two bind poses
            // differ by 3 mm or more in origin or by 0.01 or more on any basis axis.
            for (int vi = 0; vi < b.Length && result is not null; vi++)
            {
                if (w[vi] < 0.0001f || !used.Add(b[vi])) continue;
                int o = b[vi];
                if (o < 0 || o >= map.Length || map[o] < 0 ||
                    !NearPose(refSkin.GetBindPose(map[o]), other.GetBindPose(o)))
                    result = null;
            }
        }
        // Failures are cached as null too, and both skins keep the same result for this mesh
        // afterwards.
        RemapCache[key] = result;
        return result;
    }

    /// <summary>Birleştirmeye uygun yüzey: üçgenlerden oluşur ve 8 kemik ağırlığı kullanmaz.</summary>
    private static bool Usable(ArrayMesh mesh, int s)
        => mesh.SurfaceGetPrimitiveType(s) == Mesh.PrimitiveType.Triangles &&
           (mesh.SurfaceGetFormat(s) & Mesh.ArrayFormat.FlagUse8BoneWeights) == 0;
}
