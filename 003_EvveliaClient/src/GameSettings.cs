/*
 * Holds the client's settings in static properties, reads them from and writes them to one Godot
 * ConfigFile, and pushes them into the window, the root viewport, the rendering server and the
 * current scene. Load clamps each stored value to its valid index or range and falls back to a
 * default when a key is absent. Save and SaveLayout read the existing file first and overwrite
 * only their own keys. Apply sets window, viewport and shadow atlases, then hands scene-level work
 * to ApplyToScene, updates volumes and raises Changed last. Many derived tuples are keyed by
 * Quality, Shadows or ViewDistance, so the settings window only stores indices.
 */
using System;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Client ayarları — Godot'un user:// yolundaki ConfigFile'a kaydedilir, açılışta okunur.
/// Kalite ayarları (gölge / görüş / AA) bir ön ayara (Düşük / Orta / Yüksek) bağlıdır.
/// Uygulama, ışık/kamera/postprocess'e dokunan her yerde tek bir noktadan geçer (Apply).
/// </summary>
public static class GameSettings
{
    /// <summary>
    /// Indexed by WindowMode: Apply maps 0 to Windowed, 1 to Fullscreen and 2 to
    /// ExclusiveFullscreen.
    /// </summary>
    public static readonly string[] WindowModes = { "Pencere", "Kenarsız tam ekran", "Tam ekran" };
    /// <summary>
    /// Indexed by Resolution; Apply uses it only in windowed mode, shrunk to fit the usable screen
    /// area.
    /// </summary>
    public static readonly Vector2I[] Resolutions =
    {
        new(1280, 720), new(1366, 768), new(1600, 900), new(1920, 1080), new(2560, 1440),
    };
    /// <summary>
    /// Indexed by Shadows; 0 turns directional shadows off and sets the positional atlas to 0,
    /// higher levels pick atlas size and filter quality.
    /// </summary>
    public static readonly string[] ShadowLevels = { "Kapalı", "Düşük", "Orta", "Yüksek" };
    public static readonly string[] ViewDistances = { "Yakın", "Orta", "Uzak" };
    public static readonly string[] AntiAliasModes = { "Kapalı", "FXAA", "MSAA 2×", "MSAA 4×" };
    public static readonly string[] QualityNames = { "Düşük", "Orta", "Yüksek" };
    public static readonly string[] QualityKeys = { "dusuk", "orta", "yuksek" };

    /// <summary>
    /// Load clamps this and Resolution to the bounds of their arrays, so Apply can index
    /// Resolutions directly.
    /// </summary>
    public static int WindowMode { get; set; }
    public static int Resolution { get; set; }
    public static bool VSync { get; set; } = true;
    /// <summary>
    /// Load clamps this to 0.5–1; Apply writes it to the root viewport's Scaling3DScale.
    /// </summary>
    public static float RenderScale { get; set; } = 1f;
    public static int Shadows { get; set; } = 2;      // gölge seviyesi (indeks)
    public static int ViewDistance { get; set; } = 2; // Yakın/Orta/Uzak
    public static int AntiAlias { get; set; } = 2;    // anti-alias (indeks)
    /// <summary>
    /// Load reads Quality separately from Shadows, ViewDistance and AntiAlias, so a saved file can
    /// hold a mix that no preset produces.
    /// </summary>
    public static int Quality { get; set; } = 1;      // 0 Düşük · 1 Orta · 2 Yüksek — tek ön ayar
    /// <summary>Boyama; her kalite ön ayarında açılır.</summary>
    public static bool Painting { get; set; } = true;

    public static float MasterVolume { get; set; } = 0.8f;
    public static float SfxVolume { get; set; } = 1f;
    public static float UiVolume { get; set; } = 0.8f;
    public static float MusicVolume { get; set; } = 0.6f;
    public static float AmbientVolume { get; set; } = 0.8f;

    public static bool LowCost => Quality == 0;

    /// <summary>Açıkken kalite ayarları dosyadan okunmaz ve dosyaya yazılmaz.</summary>
    public static bool QualityOverride { get; set; } = false;

    /// <summary>Bir kalite düzeyinin gölge / görüş / AA dökümü.</summary>
    public static void SetQualityPreset(int q)
    {
        // Out-of-range input is clamped, e.g. 5 becomes 2 and -1 becomes 0. Yüksek only raises
        // Shadows to 3; view distance and AA stay at the Orta values. Nothing is applied here;
        // callers must run Apply afterwards.
        Quality = Math.Clamp(q, 0, QualityNames.Length - 1);
        Painting = true;
        (Shadows, ViewDistance, AntiAlias) = Quality switch
        {
            0 => (1, 1, 1),
            1 => (2, 2, 2),
            _ => (3, 2, 2),
        };
    }

    /// <summary>Çim tarlasının kapsamı ve menzili — düzey başına bir çift.</summary>
    public static (float Cover, float Range) GrassValues => Quality switch
    {
        0 => (0.35f, 38f),
        1 => (0.80f, 58f),
        _ => (1.00f, 78f),
    };

    public static (float Cover, float Range) CarpetValues => Quality switch
    {
        0 => (2.6f, 16f),
        1 => (6.5f, 34f),
        _ => (8f, 46f),
    };

    /// <summary>Skill VFX düzeyi.</summary>
    public static (float Density, float Energy) VfxValues => Quality switch
    {
        0 => (0.5f, 1.15f),
        1 => (1.0f, 2.2f),
        _ => (1.4f, 2.6f),
    };

    /// <summary>
    /// Keyed by Shadows, not Quality. Level 0 falls into the default arm, but ApplyToScene switches
    /// directional shadows off in that case, so its range is never used.
    /// </summary>
    public static (float Range, DirectionalLight3D.ShadowMode Mode) ShadowValues => Shadows switch
    {
        1 => (45f, DirectionalLight3D.ShadowMode.Orthogonal),
        2 => (100f, DirectionalLight3D.ShadowMode.Parallel4Splits),
        _ => (150f, DirectionalLight3D.ShadowMode.Parallel4Splits),
    };

    public static float CameraSensitivity { get; set; } = 1f;
    public static bool InvertY { get; set; } = false;

    public static bool ShowNameplates  { get; set; } = true;
    public static bool ShowOwnNameplate { get; set; } = false;
    public static bool DamageNumbers   { get; set; } = true;
    public static bool CameraShake     { get; set; } = true;
    public static bool TutorialHints   { get; set; } = true;
    /// <summary>Action bar 2: otomatik / her zaman / kapalı.</summary>
    public static readonly string[] SecondBarModes = { "Otomatik", "Her zaman", "Kapalı" };
    /// <summary>
    /// 0 Otomatik, 1 Her zaman, 2 Kapalı; SecondActionBar is true for both 0 and 1.
    /// </summary>
    public static int SecondBarMode { get; set; } = 0;
    public static bool SecondActionBar => SecondBarMode != 2;
    public static bool ActionBarLock  { get; set; } = true;
    public static bool BarPercent      { get; set; } = false;

    public static float UiScale        { get; set; } = 1f;

    /// <summary>Açıkken Apply pencere kipine, boyutuna ve UI ölçeğine dokunmaz.</summary>
    public static bool LockWindow { get; set; } = false;

    /// <summary>
    /// Default is a zero-size rect at the origin, which is also what ResetLayout restores; Load
    /// clamps each component to 0–8192.
    /// </summary>
    public static Rect2 ChatRect { get; set; }
    public static int ChatFilter { get; set; }

    /// <summary>Sürüklenen pencerelerin son yeri.</summary>
    public static System.Collections.Generic.Dictionary<string, Vector2> WindowPositions { get; } = new();

    public static int MinimapZoom { get; set; } = 2;

    /// <summary>
    /// The "gok" theme raises the far plane to at least 1800, e.g. view distance Yakın gives
    /// Max(200, 1800) = 1800; other themes use the view distance as is.
    /// </summary>
    public static float CameraFar => WorldBuilder.Layout.Theme == "gok"
        ? Mathf.Max(ViewDistanceValues.Distance, 1800f)
        : ViewDistanceValues.Distance;

    /// <summary>
    /// Shadows 0 gives 4 steps, 1 gives 8, and 2 and 3 both give 12; ApplyToScene sends this as the
    /// terrain_shadow global shader parameter.
    /// </summary>
    public static int TerrainShadowSteps => Shadows == 0 ? 4 : Shadows == 1 ? 8 : 12;

    /// <summary>
    /// Shorter view distance comes with a larger fog multiplier (Yakın 2.4, Uzak 1), passed on to
    /// DayNight.FogScale.
    /// </summary>
    public static (float Distance, float FogScale) ViewDistanceValues => ViewDistance switch
    {
        0 => (200f, 2.4f),
        1 => (360f, 1.5f),
        _ => (600f, 1f),
    };

    public static void ResetGraphics()
    {
        // SetQualityPreset(1) yields Shadows, ViewDistance and AntiAlias of 2, matching the
        // property defaults; nothing is applied until Apply runs.
        WindowMode = 0; Resolution = 0; VSync = true; RenderScale = 1; SetQualityPreset(1);
    }

    public static void ResetAudio()
    {
        MasterVolume = 0.8f; MusicVolume = 0.6f; SfxVolume = 1f; UiVolume = 0.8f; AmbientVolume = 0.8f;
    }

    public static void ResetGameplay()
    {
        CameraSensitivity = 1f; InvertY = false; ShowNameplates = true;
        ShowOwnNameplate = false; DamageNumbers = true; TutorialHints = true;
        UiScale = 1f; SecondBarMode = 0; ActionBarLock = true; BarPercent = false;
        CameraShake = true;
        // A gameplay reset also wipes the chat rect, chat filter, minimap zoom and dragged window
        // positions.
        ResetLayout();
    }

    /// <summary>Arayüzü ilk haline döndür.</summary>
    public static void ResetLayout()
    {
        ChatRect = default;
        ChatFilter = 0;
        MinimapZoom = 2;
        // WindowPositions has only a getter, so it is emptied in place rather than replaced.
        WindowPositions.Clear();
    }

    // --- Dosya ---
    public const string File = "user://settings.cfg";

    public static void Load()
    {
        var cfg = new ConfigFile();
        float F(string s, string k, float o, float min, float max) =>
            Mathf.Clamp((float)cfg.GetValue(s, k, o).AsDouble(), min, max);
        int I(string s, string k, int q, int max) =>
            Math.Clamp(cfg.GetValue(s, k, q).AsInt32(), 0, max);
        bool B(string s, string k, bool t) => cfg.GetValue(s, k, t).AsBool();
        // The Load result is not checked; with no file, every GetValue returns the default passed
        // to it.
        cfg.Load(File);

        WindowMode = I("graphics", "window_mode", 0, WindowModes.Length - 1);
        Resolution = I("graphics", "resolution", 0, Resolutions.Length - 1);
        VSync = B("graphics", "vsync", true);
        RenderScale = F("graphics", "render_scale", 1f, 0.5f, 1f);
        // With the override on, whatever quality values are in memory survive the load.
        if (!QualityOverride)
        {
            Shadows = I("graphics", "shadows", 2, ShadowLevels.Length - 1);
            ViewDistance = I("graphics", "view_distance", 2, ViewDistances.Length - 1);
            AntiAlias = I("graphics", "antialias", 2, AntiAliasModes.Length - 1);
            Quality = I("graphics", "quality", 1, QualityNames.Length - 1);
            Painting = B("graphics", "painted", true);
        }
        MasterVolume = F("audio", "master_volume", 0.8f, 0f, 1f);
        SfxVolume = F("audio", "sfx_volume", 1f, 0f, 1f);
        UiVolume = F("audio", "ui_volume", 0.8f, 0f, 1f);
        MusicVolume = F("audio", "music_volume", 0.6f, 0f, 1f);
        AmbientVolume = F("audio", "ambient_volume", 0.8f, 0f, 1f);
        CameraSensitivity = F("gameplay", "camera_sensitivity", 1f, 0.25f, 2f);
        InvertY = B("gameplay", "invert_y", false);
        ShowNameplates = B("gameplay", "nameplates", true);
        ShowOwnNameplate = B("gameplay", "own_nameplate", false);
        DamageNumbers = B("gameplay", "damage_numbers", true);
        CameraShake = B("gameplay", "camera_shake", true);
        TutorialHints = B("gameplay", "tutorial_hints", true);
        // The newer integer key wins; otherwise the older bool action_bar2 maps true to 0
        // (Otomatik) and false to 2 (Kapalı).
        SecondBarMode = cfg.HasSectionKey("gameplay", "action_bar2_mode")
            ? I("gameplay", "action_bar2_mode", 0, 2)
            : (B("gameplay", "action_bar2", true) ? 0 : 2); // eski (bool) kayıt
        ActionBarLock = B("gameplay", "action_bar_lock", true);
        BarPercent = B("gameplay", "bar_percent", false);
        UiScale = F("gameplay", "ui_scale", 1f, 0.8f, 1.5f);
        ChatRect = new Rect2(
            F("layout", "chat_x", 0f, 0f, 8192f), F("layout", "chat_y", 0f, 0f, 8192f),
            F("layout", "chat_width", 0f, 0f, 8192f), F("layout", "chat_height", 0f, 0f, 8192f));
        ChatFilter = I("layout", "chat_filter", 0, 16);
        MinimapZoom = I("layout", "minimap_zoom", 2, 16);
        // Cleared first so windows missing from the file do not keep positions from an earlier
        // load.
        WindowPositions.Clear();
        if (cfg.HasSection("windows"))
            foreach (string name in cfg.GetSectionKeys("windows"))
            {
                // Each entry is an "x,y" string in invariant culture, e.g. "120,45" becomes (120,
                // 45); entries without exactly two parsable numbers are skipped.
                string[] xy = cfg.GetValue("windows", name, "").AsString().Split(',');
                if (xy.Length == 2
                    && float.TryParse(xy[0], System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xy[1], System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out float y))
                    WindowPositions[name] = new Vector2(x, y);
            }
        // Keybinds reads its own keys from the same already-loaded ConfigFile.
        Keybinds.Load(cfg);
    }

    public static void Save()
    {
        var c = new ConfigFile();
        c.Load(File); // diğer bölümlerin kalması için önce oku
        c.SetValue("graphics", "window_mode", WindowMode);
        c.SetValue("graphics", "resolution", Resolution);
        c.SetValue("graphics", "vsync", VSync);
        c.SetValue("graphics", "render_scale", RenderScale);
        // When the override is on, the quality keys read back from the file above are written out
        // unchanged.
        if (!QualityOverride)
        {
            c.SetValue("graphics", "shadows", Shadows);
            c.SetValue("graphics", "view_distance", ViewDistance);
            c.SetValue("graphics", "antialias", AntiAlias);
            c.SetValue("graphics", "quality", Quality);
            c.SetValue("graphics", "painted", Painting);
        }
        c.SetValue("audio", "master_volume", MasterVolume);
        c.SetValue("audio", "sfx_volume", SfxVolume);
        c.SetValue("audio", "ui_volume", UiVolume);
        c.SetValue("audio", "music_volume", MusicVolume);
        c.SetValue("audio", "ambient_volume", AmbientVolume);
        c.SetValue("gameplay", "camera_sensitivity", CameraSensitivity);
        c.SetValue("gameplay", "invert_y", InvertY);
        c.SetValue("gameplay", "nameplates", ShowNameplates);
        c.SetValue("gameplay", "own_nameplate", ShowOwnNameplate);
        c.SetValue("gameplay", "damage_numbers", DamageNumbers);
        c.SetValue("gameplay", "camera_shake", CameraShake);
        c.SetValue("gameplay", "tutorial_hints", TutorialHints);
        c.SetValue("gameplay", "action_bar2_mode", SecondBarMode);
        c.SetValue("gameplay", "action_bar_lock", ActionBarLock);
        c.SetValue("gameplay", "bar_percent", BarPercent);
        c.SetValue("gameplay", "ui_scale", UiScale);
        // Layout and keybinds are written into the same ConfigFile, so the whole file is saved
        // once.
        WriteLayout(c);
        Keybinds.Save(c);
        Error err = c.Save(File);
        // A failed write only pushes a warning; the in-memory settings stay as they are.
        if (err != Error.Ok) GD.PushWarning($"Ayarlar kaydedilemedi: {err}");
    }

    // --- Arayüz düzeni ---
    private static void WriteLayout(ConfigFile cfg)
    {
        cfg.SetValue("layout", "chat_x", ChatRect.Position.X);
        cfg.SetValue("layout", "chat_y", ChatRect.Position.Y);
        cfg.SetValue("layout", "chat_width", ChatRect.Size.X);
        cfg.SetValue("layout", "chat_height", ChatRect.Size.Y);
        cfg.SetValue("layout", "chat_filter", ChatFilter);
        cfg.SetValue("layout", "minimap_zoom", MinimapZoom);
        // Erasing the section removes entries for windows no longer in WindowPositions. The "0"
        // format rounds to whole pixels, e.g. 120.6 is written as "121". Invariant culture keeps a
        // comma from acting as a decimal separator, which would break the split in Load.
        if (cfg.HasSection("windows")) cfg.EraseSection("windows");
        foreach (var (name, pos) in WindowPositions)
            cfg.SetValue("windows", name,
                $"{pos.X.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{pos.Y.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Writes only the layout and windows sections; every other key comes back unchanged from the
    /// file read first.
    /// </summary>
    public static void SaveLayout()
    {
        var c = new ConfigFile();
        c.Load(File);
        WriteLayout(c);
        Error err = c.Save(File);
        if (err != Error.Ok) GD.PushWarning($"Arayüz yerleşimi kaydedilemedi: {err}");
    }

    /// <summary>
    /// Raised at the end of Apply, after window, viewport, scene and volume updates.
    /// </summary>
    public static event System.Action Changed;

    /// <summary>Ayar penceresinden değiştirilince: uygula + kaydet.</summary>
    public static void ApplyAndSave(SceneTree tree) { Apply(tree); Save(); }

    public static void Apply(SceneTree tree)
    {
        // --- Pencere / çözünürlük / V-Sync ---
        var root = tree.Root;
        // Headless'ta pencere yok.
        bool headless = DisplayServer.GetName() == "headless";
        if (!LockWindow && !headless)
        {
            DisplayServer.WindowMode mode = WindowMode switch
            {
                1 => DisplayServer.WindowMode.Fullscreen,
                2 => DisplayServer.WindowMode.ExclusiveFullscreen,
                _ => DisplayServer.WindowMode.Windowed,
            };

            // The mode is set only when it differs from the current one, so reapplying does not
            // toggle the window.
            if (DisplayServer.WindowGetMode() != mode) DisplayServer.WindowSetMode(mode);
            if (mode == DisplayServer.WindowMode.Windowed)
            {
                Vector2I size = Resolutions[Resolution];
                // Pencere kullanılabilir ekran alanına sığsın.
                Rect2I usable = DisplayServer.ScreenGetUsableRect();
                Vector2I max = usable.Size;
                // The size is capped per axis, e.g. 2560×1440 on a 1920×1040 usable area becomes
                // 1920×1040.
                size = new Vector2I(Math.Min(size.X, max.X), Math.Min(size.Y, max.Y));
                if (DisplayServer.WindowGetSize() != size)
                {
                    DisplayServer.WindowSetSize(size);
                    usable = DisplayServer.ScreenGetUsableRect();
                    // Centred using the usable area read before the resize, e.g. max 1920×1040 and
                    // size 1280×720 give an offset of (320, 160) from the usable origin.
                    DisplayServer.WindowSetPosition(usable.Position + (max - size) / 2);
                }
            }
            DisplayServer.WindowSetVsyncMode(VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        }

        // UI scale is set even in headless mode; only LockWindow prevents it.
        if (!LockWindow) root.ContentScaleFactor = UiScale;

        // --- Sahne ölçeği ---
        root.Scaling3DScale = RenderScale;

        // --- Anti-alias ---
        root.Msaa3D = AntiAlias switch
        {
            2 => Viewport.Msaa.Msaa2X,
            3 => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Disabled,
        };
        // FXAA is used only for AntiAlias 1, and MSAA only for 2 and 3, so the two are never on
        // together.
        root.ScreenSpaceAA = AntiAlias == 1
            ? Viewport.ScreenSpaceAAEnum.Fxaa
            : Viewport.ScreenSpaceAAEnum.Disabled;

        // --- Gölge ---
        if (Shadows > 0)
        {
            // Directional atlas size and filter are left unchanged when Shadows is 0; only the
            // positional atlas is set to 0 below.
            int atlas = Shadows switch { 1 => 1024, 2 => 2048, _ => 4096 };
            RenderingServer.DirectionalShadowAtlasSetSize(atlas, true);
            RenderingServer.DirectionalSoftShadowFilterSetQuality(Shadows switch
            {
                1 => RenderingServer.ShadowQuality.Hard, 2 => RenderingServer.ShadowQuality.SoftLow, _ => RenderingServer.ShadowQuality.SoftMedium,
            });
        }
        root.PositionalShadowAtlasSize = Shadows switch { 0 => 0, 1 => 1024, 2 => 2048, _ => 4096 };

        Painted.SetEnabled(tree, Painting);

        // Scene-level settings are applied only when the tree has a current scene.
        if (tree.CurrentScene is Node scene) ApplyToScene(scene);

        Audio.ApplyVolumes();
        Changed?.Invoke();
    }

    /// <summary>Aktif sahnedeki ışık/kamera/postprocess ayarlarını düzeye göre günceller.</summary>
    public static void ApplyToScene(Node scene)
    {
        (float range, DirectionalLight3D.ShadowMode mode) = ShadowValues;
        // Searches recursively and includes nodes that are not owned by the scene, such as ones
        // added at runtime.
        foreach (Node n in scene.FindChildren("*", "DirectionalLight3D", true, false))
            if (n is DirectionalLight3D d)
            {
                d.ShadowEnabled = Shadows > 0;
                // Lights carrying the shadow_fixed meta keep their own range and mode but still
                // follow the on/off switch.
                if (!d.HasMeta("shadow_fixed"))
                {
                    d.DirectionalShadowMaxDistance = range;
                    d.DirectionalShadowMode = mode;
                }
            }
        DayNight.FogScale = ViewDistanceValues.FogScale;
        // Of the Camera3D nodes, only OrbitCamera instances get the far plane.
        foreach (Node n in scene.FindChildren("*", "Camera3D", true, false))
            if (n is OrbitCamera cam) cam.Far = CameraFar;

        // WorldEnvironment'larda postprocess burada.
        foreach (Node n in scene.FindChildren("*", "WorldEnvironment", true, false))
            if (n is WorldEnvironment we && we.Environment is Godot.Environment env)
                Look.ApplyQuality(env, Quality);

        float grassFar = GrassValues.Range;
        foreach (Node n in scene.FindChildren("*", "MultiMeshInstance3D", true, false))
            if (n is MultiMeshInstance3D m && m.HasMeta("grass"))
            {
                // The fade margin is 15% of the range, e.g. Orta's 58 gives a margin of 8.7.
                m.VisibilityRangeEnd = grassFar;
                m.VisibilityRangeEndMargin = grassFar * 0.15f;
            }
        RenderingServer.GlobalShaderParameterSet("terrain_shadow", TerrainShadowSteps);
        // Wind is switched off only at the lowest quality.
        RenderingServer.GlobalShaderParameterSet("wind_strength", Quality == 0 ? 0f : 1f);
        RenderingServer.GlobalShaderParameterSet("vfx_energy", VfxValues.Energy);
        FlameFx.ApplyQuality(scene);
        Painted.ApplyQuality(Quality, Painting);
        Avatar.ApplyQualityAll();
        // Carpets that are not yet ready are skipped here.
        foreach (Node n in scene.FindChildren("*", "GrassCarpet", true, false))
            if (n is GrassCarpet c && c.IsNodeReady()) c.Configure();
    }
}
