/*
 * Draws a north-up map of the current zone into a Control and lets the player zoom it. Each _Draw
 * paints the ground outside the zone, the baked zone texture, camps and portals, and an edge fade.
 * The overlay comes last: its LayoutMarkers pass turns Markers into clustered, non-overlapping
 * positions in _placed, and those are then drawn. World positions become pixels through ToMap,
 * which uses Ppm and MapCenter: the mini view follows Player at a saved zoom step, while the full
 * view fits the whole zone. The zoom step is shared through GameSettings, so instances pick up
 * each other's changes through its Changed event.
 */
using System.Globalization;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Top-down mini map (north up). Zooms by wheel or buttons and follows the character; the
/// enlarged view fits the whole zone. Nearby markers of one kind merge into a counted cluster, and
/// markers are nudged apart so none overlap.</summary>
public partial class Minimap : Control
{
    /// <summary>Outer pixel size of the mini map square.</summary>
    public const float SizePx = 196;

    /// <summary>Markers of one kind closer than this (px) merge into one cluster.</summary>
    public const float ClusterPx = 15f;
    /// <summary>Radius of a cluster's count badge.</summary>
    public const float BadgeR = 5.2f;
    /// <summary>Minimum free space kept between two placed markers.</summary>
    public const float Gap = 1.5f;

    /// <summary>Metres → pixel multipliers, widest view first.</summary>
    private static readonly float[] Zooms = [0.35f, 0.55f, 0.85f, 1.3f, 2f];
    /// <summary>
    /// Ground colour beyond the zone for the map with id 1; other maps take theirs from
    /// BeyondColor.
    /// </summary>
    private static readonly Color EvveliaBeyond = new("252d1b");
    /// <summary>
    /// Shared by all instances and keyed by map id, so each map's blurred texture is built once;
    /// entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, ImageTexture> FogCache = new();
    /// <summary>
    /// Index into Zooms, where 0 is the widest view; loaded from GameSettings in _Ready.
    /// </summary>
    private int _zoom;
    /// <summary>
    /// Result of the last LayoutMarkers pass, read by DrawOverlay and the diagnostic counters;
    /// cleared and refilled on every draw.
    /// </summary>
    private readonly List<Placed> _placed = [];
    /// <summary>
    /// Scratch list of merged groups before placement, also cleared on each layout.
    /// </summary>
    private readonly List<Placed> _groups = [];

    /// <summary>
    /// Character position in world metres; it centres the mini view and positions the arrow, the
    /// view cone and the cleared area around them.
    /// </summary>
    public Vector2 Player { get; set; }
    /// <summary>
    /// Yaw in radians; 0 points the arrow straight up (north), see DrawOverlay.
    /// </summary>
    public float PlayerYaw { get; set; }
    /// <summary>
    /// Direction of the view cone in map space; a near-zero vector falls back to north when drawn.
    /// </summary>
    public Vector2 CameraForward { get; set; } = new(0, -1);
    /// <summary>
    /// Only picks the colour of Player markers.
    /// </summary>
    public Side MySide { get; set; } = Side.AkBoylar;
    /// <summary>World position and kind of each point-of-interest marker.</summary>
    public List<(Vector2 World, MapMarker Kind)> Markers { get; } = [];
    /// <summary>True for the enlarged full-map view.</summary>
    public bool FullView { get; init; }

    /// <param name="full">Enlarged view: no zoom controls, ignores the mouse.</param>
    /// <param name="sidePx">Outer pixel size.</param>
    public Minimap(bool full = false, float sidePx = SizePx)
    {
        FullView = full;
        CustomMinimumSize = new Vector2(sidePx, sidePx);
        // Clips markers and the mirrored surroundings to the square.
        ClipContents = true;
        TextureFilter = TextureFilterEnum.Linear;
        // The full view ignores the mouse so clicks pass through it; the mini view stops them so
        // _GuiInput can handle clicks and the wheel.
        MouseFilter = full ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        TooltipText = full ? ""
            : Texts.MinimapTooltip;
        // The full view gets no zoom buttons, since Ppm fixes its scale.
        if (full)
            return;

        // +/− bottom-right, away from the compass.
        VBoxContainer zoomBox = new() { MouseFilter = MouseFilterEnum.Ignore };
        zoomBox.AddThemeConstantOverride("separation", 2);
        // One loop builds both buttons; each lambda captures its own delta, so + steps in by one
        // and - steps out by one.
        foreach ((string glyph, int delta) in new[] { ("+", 1), ("-", -1) })
        {
            Button b = new()
            {
                Text = glyph, FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(24, 24),
                TooltipText = delta > 0 ? "Yakınlaştır" : "Uzaklaştır",
            };
            b.AddThemeFontSizeOverride("font_size", 14);
            b.Pressed += () => Zoom(delta);
            zoomBox.AddChild(b);
        }
        AddChild(zoomBox);
        // Pinned to the bottom-right corner with a 4 px margin; growing toward the start makes any
        // extra size extend up and left, so the box stays in the corner.
        zoomBox.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight, LayoutPresetMode.Minsize, 4);
        zoomBox.GrowHorizontal = GrowDirection.Begin;
        zoomBox.GrowVertical = GrowDirection.Begin;
    }

    /// <summary>
    /// Steps the zoom index by delta, clamped to the Zooms range. A redraw is queued even when the
    /// step is clamped, but the setting is written and saved only on a real change. Example: at
    /// index 4 with delta 1, next stays 4 and nothing is saved.
    /// </summary>
    public void Zoom(int delta)
    {
        int next = Math.Clamp(_zoom + delta, 0, Zooms.Length - 1);
        QueueRedraw();
        if (next == _zoom)
            return;
        _zoom = next;
        GameSettings.MinimapZoom = next;
        GameSettings.SaveLayout();
    }

    /// <summary>
    /// Subscribes before reading, so the current saved zoom is applied at once. It unsubscribes on
    /// leaving the tree so the event stops calling this node.
    /// </summary>
    public override void _Ready()
    {
        // Another minimap (world map open/close) may have changed the saved zoom while this one was hidden.
        GameSettings.Changed += OnSettingsChanged;
        OnSettingsChanged();
        TreeExiting += () => GameSettings.Changed -= OnSettingsChanged;
    }

    private void OnSettingsChanged()
    {
        // Clamped because the saved value may lie outside the Zooms range.
        _zoom = Math.Clamp(GameSettings.MinimapZoom, 0, Zooms.Length - 1);
        QueueRedraw();
    }

    /// <summary>Left click → world map. The wheel zooms.</summary>
    public event Action? Clicked;
    /// <summary>
    /// Only the mini view receives input, since the full view ignores the mouse. A left press
    /// raises Clicked and is consumed; wheel up zooms in and wheel down zooms out.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Clicked?.Invoke();
            AcceptEvent();
            return;
        }
        if (e is InputEventMouseButton w && w.Pressed
            && w.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {
            Zoom(w.ButtonIndex == MouseButton.WheelUp ? 1 : -1);
            AcceptEvent();
        }
    }

    /// <summary>World → control pixels at the current zoom. Mini view is North-up *and* camera-following
    /// (<see cref="MapCenter"/> = player); the enlarged view fits the whole world and recentres on the map
    /// centre instead.</summary>
    private float Ppm => FullView
        ? Mathf.Min(Size.X, Size.Y) / WorldBuilder.Size
        : Zooms[_zoom];
    /// <summary>
    /// The full view centres on the middle of the square world. Ppm there is min(width, height) /
    /// WorldBuilder.Size, so the zone just fills the shorter side: a 600 px view of a 1000 m world
    /// gives 0.6 px per metre.
    /// </summary>
    private Vector2 MapCenter => FullView
        ? new Vector2(WorldBuilder.Size, WorldBuilder.Size) / 2f
        : Player;
    /// <summary>
    /// Example: a 196 px mini view at zoom index 0 (0.35 px/m) with the player at (500, 500) maps
    /// world (520, 500) to (98 + 20 × 0.35, 98) = (105, 98).
    /// </summary>
    private Vector2 ToMap(Vector2 world) => Size / 2f + (world - MapCenter) * Ppm;

    /// <summary>
    /// The painting order matters: surroundings first, then the zone texture, camps and portals,
    /// the feathered edge over those, and the overlay last so markers, arrow and frame sit on top.
    /// </summary>
    public override void _Draw()
    {
        Vector2 size = Size;
        float ppm = Ppm;
        float side = WorldBuilder.Size;
        bool evvelia = WorldBuilder.MapId == 1;
        // Screen rectangle of the whole zone, from the world origin to (side, side) metres.
        Rect2 zone = new(ToMap(Vector2.Zero), new Vector2(side, side) * ppm);
        Color beyond = evvelia ? EvveliaBeyond : BeyondColor(WorldBuilder.Layout.Theme);
        DrawBeyond(size, beyond, zone);
        DrawTextureRect(MapBake.Get().Texture, zone, false);
        // Camps and the cave label are drawn only on the map with id 1. The cave label needs at
        // least 0.55 px per metre and sits below the cave wall's scaled radius.
        if (evvelia)
        {
            Camp(WorldBuilder.AkStart, new Color("dfe7f0"), new Color("6fa8d8"), "Ak");
            Camp(WorldBuilder.BozkurtStart, new Color("b9aea0"), new Color("a3302a"), "Bozkurt");
            if (ppm >= 0.55f)
                Label(ToMap(WorldBuilder.CaveCenter) + new Vector2(0, WorldBuilder.CaveWallRadius * ppm + 12),
                    Texts.MapCave, new Color("d8cbb4"));
        }
        DrawPortals(ppm);
        Feather(zone, beyond);
        DrawOverlay(size, ppm);
    }

    /// <summary>Ground colour outside the zone, by zone theme.</summary>
    private static Color BeyondColor(string theme) => theme switch
    {
        "zindan" => new Color("141016"),
        "gok" => new Color("39463a"),
        _ => new Color("221c26"),
    };

    /// <summary>A small, blurred copy of the baked zone, cached per map.</summary>
    private static ImageTexture FogTexture(MapBake.Baked baked)
    {
        // Built once per map id; later calls return the cached texture even if the baked image for
        // that id changes.
        if (FogCache.TryGetValue(baked.MapId, out ImageTexture? cached))
            return cached;
        // Duplicated so that resizing leaves the baked image itself untouched.
        Image small = (Image)baked.Image.Duplicate();
        // The target side is a tenth of the baked side, clamped to 24..96 px: 512 gives 51, 2048
        // gives 96, and 100 gives 24. Stretching this small image over the zone produces the blur.
        int side = Mathf.Clamp(baked.Side / 10, 24, 96);
        small.Resize(side, side, Image.Interpolation.Trilinear);
        return FogCache[baked.MapId] = ImageTexture.CreateFromImage(small);
    }

    /// <summary>Outside the zone: the zone's own ground mirrored into the neighbouring tiles, veiled and
    /// hatched with diagonal lines that move with the player.</summary>
    private void DrawBeyond(Vector2 size, Color baseColor, Rect2 zone)
    {
        // Fills the whole control first, so any area no mirrored tile covers still shows the base
        // colour.
        DrawRect(new Rect2(Vector2.Zero, size), baseColor);
        ImageTexture fog = FogTexture(MapBake.Get());
        Rect2 view = new(Vector2.Zero, size);
        // Visits the eight neighbours of the zone; (0, 0) is the zone itself and is skipped.
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0)
                    continue;
                // For a positive offset the origin sits one zone width past the far edge, and the
                // flipped tile is drawn back toward the zone until it touches that edge. For a
                // negative offset the origin is the near edge, and the flip extends the tile
                // outward. Either way the texture mirrors across the shared edge.
                Vector2 origin = new(
                    dx > 0 ? zone.End.X + zone.Size.X : zone.Position.X,
                    dy > 0 ? zone.End.Y + zone.Size.Y : zone.Position.Y);
                Vector2 flip = new(dx == 0 ? 1f : -1f, dy == 0 ? 1f : -1f);
                // Abs normalises the negative size produced by the flip before the visibility
                // test; tiles entirely outside the view are skipped.
                if (!new Rect2(origin, zone.Size * flip).Abs().Intersects(view))
                    continue;
                DrawSetTransform(origin, 0f, flip);
                DrawTextureRect(fog, new Rect2(Vector2.Zero, zone.Size), false, new Color(0.85f, 0.9f, 0.9f));
            }
        }
        // Resets the transform so later drawing is not affected by the last tile's flip.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        Color veil = baseColor;
        veil.A = 0.5f;
        // A half-opaque veil dims the mirrored ground to set it apart from the zone.
        DrawRect(view, veil);

        float ppm = Ppm;
        // Spacing scales with zoom but never falls below 7 px.
        float spacing = Mathf.Max(7f, 14f * ppm);
        // PosMod keeps the shift within [0, spacing), so the stripes slide with the player's
        // position along the diagonal.
        float shift = Mathf.PosMod((Player.X + Player.Y) * ppm, spacing);
        Color hatch = baseColor.Lightened(0.12f);
        hatch.A = 0.22f;
        // Each line rises at 45 degrees from the bottom edge to the top; starting at -height -
        // shift makes the first lines cover the bottom-left corner.
        for (float x = -size.Y - shift; x < size.X; x += spacing)
            DrawLine(new Vector2(x, size.Y), new Vector2(x + size.Y, 0f), hatch, 1f);
    }

    /// <summary>Soft inner fade along the zone edge, then a dashed gold outline.</summary>
    private void Feather(Rect2 zone, Color beyond)
    {
        // Seven 2 px strokes step inward by 2 px with alpha falling off quadratically: the
        // outermost ring is about 0.52 and the innermost about 0.003.
        for (int i = 0; i < 7; i++)
        {
            float t = (i + 0.5f) / 7f;
            Color ring = beyond;
            ring.A = 0.6f * (1f - t) * (1f - t);
            DrawRect(zone.Grow(-i * 2f - 1f), ring, false, 2f);
        }
        Color dash = HudStyle.Gold;
        dash.A = 0.55f;
        HudStyle.DrawDashedRect(this, zone, dash, 1f, 4f);
    }

    /// <summary>
    /// Skips portals whose position is not a two-element list. Each portal gets a ring of at least
    /// 4 px radius and a centre dot, coloured by whether Visual is exit, and its name only at 0.55
    /// px per metre or more.
    /// </summary>
    private void DrawPortals(float ppm)
    {
        foreach (var portal in WorldBuilder.Layout.Portals)
        {
            List<float> pos = portal.Position;
            if (pos == null || pos.Count != 2)
                continue;
            Vector2 at = ToMap(new Vector2(pos[0], pos[1]));
            Color color = portal.Visual == "exit" ? new Color("ffd98a") : new Color("d9a6ff");
            DrawArc(at, Mathf.Max(4f, portal.Radius * ppm * 0.8f), 0f, Mathf.Tau, 20, color, 2f);
            DrawCircle(at, 2.5f, color);
            if (ppm >= 0.55f)
                Label(at + new Vector2(0, -10), portal.Name, color);
        }
    }

    /// <summary>View cone, markers, the player arrow, the frame and the north letter.</summary>
    private void DrawOverlay(Vector2 size, float ppm)
    {
        // The player's pixel position, which is also the obstacle centre LayoutMarkers keeps
        // clear.
        Vector2 me = ToMap(Player);
        // Avoids normalising a zero vector by falling back to north.
        Vector2 forward = CameraForward.LengthSquared() > 0.0001f
            ? CameraForward.Normalized()
            : new Vector2(0, -1);
        // A triangle 60 px long, opening 0.55 rad to each side of forward.
        Vector2[] cone = [me, me + forward.Rotated(-0.55f) * 60f, me + forward.Rotated(0.55f) * 60f];
        DrawColoredPolygon(cone, new Color(1f, 0.95f, 0.75f, 0.07f));

        // Layout runs on every draw, so _placed and the counters always match the current frame.
        LayoutMarkers(me);
        foreach (Placed placed in _placed)
        {
            Marker(placed.P, placed.Kind);
            if (placed.N > 1)
                Badge(placed.Badge, placed.N);
        }

        // Yaw 0 gives facing (0, -1), straight up, and a growing yaw turns it toward -X; across is
        // facing turned 90 degrees, used for the arrow's wings.
        Vector2 facing = new(-Mathf.Sin(PlayerYaw), -Mathf.Cos(PlayerYaw));
        Vector2 across = new(-facing.Y, facing.X);
        Vector2 tip = me + facing * 8f;
        Vector2[] arrow = [tip, me - facing * 5f + across * 5.5f, me - facing * 2f, me - facing * 5f - across * 5.5f];
        DrawCircle(me, 8.5f, new Color(0, 0, 0, 0.5f));
        DrawColoredPolygon(arrow, new Color("ffe9a8"));
        // Repeats the tip to close the outline.
        Vector2[] arrowOutline = [.. arrow, tip];
        DrawPolyline(arrowOutline, new Color(0, 0, 0, 0.85f), 1.2f);

        Rect2 frame = new(Vector2.Zero, size);
        // Nine 1 px strokes stepping inward darken the rim and fade quadratically.
        for (int i = 0; i < 9; i++)
        {
            float t = i / 9f;
            DrawRect(frame.Grow(-i - 0.5f), new Color(0.03f, 0.025f, 0.02f, 0.38f * (1f - t) * (1f - t)), false, 1f);
        }
        DrawRect(frame, new Color(0.79f, 0.7f, 0.48f, 0.9f), false, 1.5f);
        HudStyle.DrawTrim(this, frame, 9f);
        // North letter at top centre; the map is never rotated.
        Label(new Vector2(size.X / 2f, 12f), "K", Ui.Accent);
    }

    /// <summary>
    /// Camp at a 3D world point, projected by its X and Z; the radius is 26 m scaled, but at least
    /// 5 px.
    /// </summary>
    private void Camp(Vector3 at, Color fill, Color trim, string name)
    {
        Vector2 pos = ToMap(new Vector2(at.X, at.Z));
        float radius = Mathf.Max(5f, 26f * Ppm);
        DrawCircle(pos, radius, new Color(fill, 0.35f));
        DrawArc(pos, radius, 0f, Mathf.Tau, 32, trim, 2f);
        // The smallest entry in Zooms is 0.35, so camp names always show in the mini view; in the
        // full view they show only if the fitted scale reaches 0.35.
        if (Ppm >= 0.35f)
            Label(pos + new Vector2(0, radius + 11f), name, fill);
    }

    /// <summary>Outlined text centred horizontally on <paramref name="at"/>.</summary>
    private void Label(Vector2 at, string text, Color color)
    {
        // Without a bold font nothing is drawn.
        Font font = Ui.BoldFont;
        if (font == null)
            return;
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, 11).X;
        // Shifted left by half the width to centre the text, and moved 4 px below at.
        Vector2 pos = at - new Vector2(width / 2f, -4f);
        // The size-3 outline is drawn first, then the fill on top.
        DrawStringOutline(font, pos, text, HorizontalAlignment.Left, -1, 11, 3, new Color(0, 0, 0, 0.85f));
        DrawString(font, pos, text, HorizontalAlignment.Left, -1, 11, color);
    }

    /// <summary>Placed markers and how many of them are clusters.</summary>
    public (int, int) ClusterStats => (_placed.Count, _placed.Count(c => c.N > 1));
    /// <summary>Placed markers that still overlap one another after the last layout.</summary>
    public int OverlapCount { get; private set; }
    /// <summary>Cluster badges that overlap another badge, a marker or the player after the last layout.</summary>
    public int BadgeOverlapCount { get; private set; }
    /// <summary>Markers that found no free spot in the last layout.</summary>
    public int HiddenCount { get; private set; }

    /// <summary>Lower is placed first.</summary>
    private static int Priority(MapMarker k) => k switch
    {
        MapMarker.Goal => 0,
        MapMarker.QuestReady => 1,
        MapMarker.QuestAvailable => 2,
        MapMarker.Boss => 3,
        MapMarker.Party => 4,
        MapMarker.Merchant => 5,
        MapMarker.QuestGiver => 6,
        MapMarker.Hostile => 7,
        MapMarker.Player => 8,
        MapMarker.Resource => 9,
        _ => 10,
    };

    /// <summary>
    /// Base marker radius in pixels, used for spacing; Boss's 8 matches the 8 px backing circle
    /// drawn in Marker.
    /// </summary>
    private static float Radius(MapMarker k) => k switch
    {
        MapMarker.Boss => 8f,
        MapMarker.Goal => 7f,
        MapMarker.QuestAvailable or MapMarker.QuestReady => 6.5f,
        MapMarker.Party => 5.5f,
        MapMarker.Hostile or MapMarker.Merchant or MapMarker.QuestGiver => 4.8f,
        MapMarker.Player => 4.4f,
        _ => 3.8f,
    };

    /// <summary>Pins, clusters and spreads the markers into <see cref="_placed"/>, keeping clear of the
    /// player at <paramref name="center"/>.</summary>
    private void LayoutMarkers(Vector2 center)
    {
        // Phase one pins each marker to the view and merges it into the first group of its kind
        // within ClusterPx.
        _groups.Clear();
        _placed.Clear();
        foreach ((Vector2 world, MapMarker kind) in Markers)
        {
            // Markers that Pin rejects are dropped before clustering and are not counted in
            // HiddenCount.
            if (Pin(ToMap(world), kind) is not { } at)
                continue;
            bool merged = false;
            for (int i = 0; i < _groups.Count; i++)
            {
                Placed group = _groups[i];
                // Party members and quest goals are never merged.
                if (group.Kind != kind || group.Kind is MapMarker.Party or MapMarker.Goal)
                    continue;
                // Distance is measured to the group's current mean, so the group centre shifts as
                // members join.
                if (group.P.DistanceTo(at) > ClusterPx)
                    continue;
                // Running mean: a group at (10, 10) with N = 1 that absorbs (20, 10) becomes (15,
                // 10) with N = 2.
                _groups[i] = group with { P = (group.P * group.N + at) / (group.N + 1), N = group.N + 1 };
                merged = true;
                break;
            }
            if (!merged)
                _groups.Add(new Placed(at, kind, 1, Radius(kind)));
        }
        // Phase two sorts by Priority, breaking ties left to right, so high-priority kinds claim
        // space first.
        _groups.Sort((a, b) => Priority(a.Kind) == Priority(b.Kind)
            ? a.P.X.CompareTo(b.P.X)
            : Priority(a.Kind).CompareTo(Priority(b.Kind)));

        // Phase three places groups greedily. The player arrow is a 9 px obstacle from the start,
        // and the inner rect keeps markers 5 px from the border.
        HiddenCount = 0;
        List<(Vector2 At, float R)> obstacles = [(center, 9f)];
        Rect2 inner = new Rect2(Vector2.Zero, Size).Grow(-5f);
        foreach (Placed group in _groups)
        {
            // Clusters get 1 px more room than single markers.
            float radius = group.N > 1 ? group.R + 1f : group.R;
            // Searching with radius + Gap against obstacles that are also padded by Gap keeps at
            // least two Gaps between placed markers. A group that finds no spot is hidden and
            // counted.
            if (FreeSpot(group.P, radius + Gap, obstacles, inner, group.N > 1) is not { } spot)
            {
                HiddenCount++;
                continue;
            }
            Vector2 badge = Vector2.Zero;
            if (group.N > 1)
            {
                // The same offset FreeSpot tested (r - Gap equals radius here), so the badge lands
                // on the corner found free; it then blocks 6.7 px for later markers.
                badge = spot.At + BadgeOffset(spot.Corner) * radius;
                obstacles.Add((badge, 6.7f));
            }
            _placed.Add(group with { P = spot.At, R = radius, Badge = badge });
            obstacles.Add((spot.At, radius + Gap));
        }

        // Phase four only counts and moves nothing. It counts pairs closer than their summed radii
        // minus a 0.5 px tolerance, and badges touching another badge, a marker or the arrow's 8.5
        // px backing circle.
        int overlaps = 0, badgeOverlaps = 0;
        for (int i = 0; i < _placed.Count; i++)
        {
            for (int j = i + 1; j < _placed.Count; j++)
            {
                if (_placed[i].P.DistanceTo(_placed[j].P) < _placed[i].R + _placed[j].R - 0.5f)
                    overlaps++;
            }
            if (_placed[i].N < 2)
                continue;
            // The badge is drawn as a circle of BadgeR (Badge), so it is tested as one: a square
            // reaches past the circle that the layout keeps clear and counted overlaps nobody sees.
            Vector2 badgeAt = _placed[i].Badge;
            for (int j = 0; j < _placed.Count; j++)
            {
                if (j == i)
                    continue;
                Placed other = _placed[j];
                // The j > i check counts each badge pair once.
                if (other.N > 1 && j > i && badgeAt.DistanceTo(other.Badge) < 2f * BadgeR - 0.5f)
                    badgeOverlaps++;
                if (badgeAt.DistanceTo(other.P) < BadgeR + other.R - 0.5f)
                    badgeOverlaps++;
            }
            if (badgeAt.DistanceTo(center) < BadgeR + 8.5f)
                badgeOverlaps++;
        }
        OverlapCount = overlaps;
        BadgeOverlapCount = badgeOverlaps;
    }

    /// <summary>Direction of a cluster badge from its marker, per corner.</summary>
    private static Vector2 BadgeOffset(int corner) => corner switch
    {
        0 => new Vector2(0.75f, -0.75f),
        1 => new Vector2(-0.75f, -0.75f),
        2 => new Vector2(0.75f, 0.75f),
        _ => new Vector2(-0.75f, 0.75f),
    };

    /// <summary>The marker's position on the map; off-map quest and party markers are pinned to the
    /// edge, any other off-map marker gives null.</summary>
    private Vector2? Pin(Vector2 p, MapMarker kind)
    {
        // Inside a 4 px inset the marker stays where it is.
        Rect2 inner = new Rect2(Vector2.Zero, Size).Grow(-4f);
        if (inner.HasPoint(p))
            return p;
        // Only QuestReady, Party and Goal are pinned; any other kind outside the view is dropped.
        if (kind is not (MapMarker.QuestReady or MapMarker.Party or MapMarker.Goal))
            return null;
        Vector2 mid = Size / 2f;
        Vector2 offset = p - mid;
        // Scales the offset from centre down so the point lands 6 px inside the nearer edge; the
        // 0.001 floor avoids dividing by zero on an axis. Example: in a 196 px view an offset of
        // (202, 0) gives scale = 92 / 202 ≈ 0.455, so the pin lands at (190, 98).
        float scale = Mathf.Min(
            (Size.X / 2f - 6f) / Mathf.Max(Mathf.Abs(offset.X), 0.001f),
            (Size.Y / 2f - 6f) / Mathf.Max(Mathf.Abs(offset.Y), 0.001f));
        // Min(1, scale) never pushes a point outward.
        return mid + offset * Mathf.Min(1f, scale);
    }

    /// <summary>
    /// Touching circles count as free, since the test is strictly less-than.
    /// </summary>
    private static bool Free(Vector2 p, float r, List<(Vector2 At, float R)> obstacles)
    {
        foreach ((Vector2 at, float radius) in obstacles)
        {
            if (p.DistanceTo(at) < r + radius)
                return false;
        }
        return true;
    }

    /// <summary>The wanted spot if free, else the first free one on rings around it; with
    /// <paramref name="badge"/> also a free corner for the count badge.</summary>
    private static (Vector2 At, int Corner)? FreeSpot(Vector2 want, float r, List<(Vector2 At, float R)> obstacles,
        Rect2 inner, bool badge)
    {
        (Vector2 At, int Corner)? Try(Vector2 p)
        {
            // A spot must lie inside inner and clear every obstacle. Clusters also need one of the
            // four corners free for a 6.7 px badge, tried in order 0 to 3.
            if (!inner.HasPoint(p) || !Free(p, r, obstacles))
                return null;
            if (!badge)
                return (p, 0);
            for (int corner = 0; corner < 4; corner++)
            {
                Vector2 at = p + BadgeOffset(corner) * (r - Gap);
                if (inner.HasPoint(at) && Free(at, 6.7f, obstacles))
                    return (p, corner);
            }
            return null;
        }

        if (Try(want) is { } direct)
            return direct;
        // Tries up to 48 candidates on 4 rings of 12 angles, each ring rotated by 0.37 of a step
        // so the rings don't line up. Each ring sits r × 0.9 + ring × 4.2 from the wanted spot;
        // for r = 6 that is 9.6 px on ring 1 and 22.2 px on ring 4.
        for (int ring = 1; ring <= 4; ring++)
        {
            for (int step = 0; step < 12; step++)
            {
                float angle = (step + ring * 0.37f) / 12f * Mathf.Tau;
                if (Try(want + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (r * 0.9f + ring * 4.2f)) is { } spot)
                    return spot;
            }
        }
        // Null when every candidate is blocked; the caller then hides the marker.
        return null;
    }

    /// <summary>
    /// Counts above 9 show as 9+. The text is centred horizontally and nudged down by a fraction of
    /// its height to sit in the BadgeR circle.
    /// </summary>
    private void Badge(Vector2 at, int n)
    {
        Font font = Ui.BoldFont ?? ThemeDB.FallbackFont;
        string text = n > 9 ? "9+" : n.ToString(CultureInfo.InvariantCulture);
        DrawCircle(at, BadgeR, new Color(0, 0, 0, 0.85f));
        Vector2 textSize = font.GetStringSize(text, HorizontalAlignment.Left, -1, 10);
        DrawString(font, at + new Vector2(-textSize.X / 2f, textSize.Y * 0.35f), text,
            HorizontalAlignment.Left, -1, 10, new Color("ffe9a8"));
    }

    /// <summary>
    /// Draws the glyph for one kind at p. Kinds without a case draw nothing, though Radius still
    /// reserves 3.8 px of space for them.
    /// </summary>
    private void Marker(Vector2 p, MapMarker kind)
    {
        Color outline = new(0, 0, 0, 0.85f);
        switch (kind)
        {
            case MapMarker.Hostile:
            {
                Vector2[] tri = [p + new Vector2(-4.2f, -3f), p + new Vector2(4.2f, -3f), p + new Vector2(0, 4.2f)];
                DrawColoredPolygon(tri, HudStyle.MarkHostile);
                Vector2[] closed = [.. tri, tri[0]];
                DrawPolyline(closed, outline, 1.2f, true);
                return;
            }
            case MapMarker.Boss:
            {
                DrawCircle(p, 8f, new Color(0, 0, 0, 0.55f));
                Vector2[] tri = [p + new Vector2(-6.5f, -4.5f), p + new Vector2(6.5f, -4.5f), p + new Vector2(0, 6.5f)];
                DrawColoredPolygon(tri, new Color("ff5a2a"));
                Vector2[] closed = [.. tri, tri[0]];
                DrawPolyline(closed, new Color("ffe9a8"), 1.5f, true);
                DrawCircle(p + new Vector2(0, -7f), 1.8f, new Color("ffe9a8"));
                return;
            }
            case MapMarker.Merchant:
                DrawCircle(p, 4.6f, outline);
                DrawCircle(p, 3.7f, HudStyle.Gold);
                DrawRect(new Rect2(p - new Vector2(1.2f, 1.2f), new Vector2(2.4f, 2.4f)), HudStyle.BronzeDark);
                return;
            case MapMarker.QuestAvailable:
            case MapMarker.QuestReady:
            {
                bool ready = kind == MapMarker.QuestReady;
                DrawCircle(p, 6.5f, outline);
                DrawCircle(p, 5.5f, ready ? new Color("ffd75e") : new Color("5a3d12"));
                DrawArc(p, 5.5f, 0f, Mathf.Tau, 16, new Color("ffd75e"), 1.2f, true);
                // QuestReady shows ? on a filled disc, QuestAvailable shows ! on a dark one.
                Label(p - new Vector2(0, 7.5f), ready ? "?" : "!", ready ? new Color("3a2508") : new Color("ffd75e"));
                return;
            }
            case MapMarker.QuestGiver:
                DrawCircle(p, 4.5f, outline);
                DrawCircle(p, 3.5f, new Color("c9b37a"));
                return;
            case MapMarker.Party:
                DrawCircle(p, 5.5f, outline);
                DrawCircle(p, 4.5f, HudStyle.MarkParty);
                DrawArc(p, 4.5f, 0f, Mathf.Tau, 14, Colors.White, 1.2f, true);
                return;
            case MapMarker.Player:
                DrawCircle(p, 4f, outline);
                // Player markers take their colour from MySide.
                DrawCircle(p, 3f, MySide == Side.AkBoylar ? new Color("9fc8ec") : new Color("e08a6a"));
                return;
            case MapMarker.Loot:
                DrawCircle(p, 3.5f, outline);
                DrawCircle(p, 2.5f, new Color("ffd36b"));
                return;
            case MapMarker.Resource:
            {
                Vector2[] diamond = [p + new Vector2(0, -3.5f), p + new Vector2(3f, 0), p + new Vector2(0, 3.5f), p + new Vector2(-3f, 0)];
                DrawColoredPolygon(diamond, new Color("9fe07a"));
                Vector2[] closed = [.. diamond, diamond[0]];
                DrawPolyline(closed, outline, 1f);
                return;
            }
            case MapMarker.Goal:
            {
                Vector2[] diamond = [p + new Vector2(0, -7f), p + new Vector2(6f, 0), p + new Vector2(0, 7f), p + new Vector2(-6f, 0)];
                DrawColoredPolygon(diamond, new Color("ffd75e"));
                Vector2[] closed = [.. diamond, diamond[0]];
                DrawPolyline(closed, outline, 1.2f);
                return;
            }
            default:
                return;
        }
    }

    /// <summary>A marker or cluster after layout: screen position, kind, count, radius and badge position.</summary>
    private readonly record struct Placed(Vector2 P, MapMarker Kind, int N, float R, Vector2 Badge = default);
}
