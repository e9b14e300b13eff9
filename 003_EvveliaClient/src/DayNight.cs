/*
 * Runs the day/night cycle. A clock built from a server-set base hour and day length advances with
 * the engine tick counter, and each frame that hour drives the directional light (sun by day, moon
 * by night), the Environment's ambient, fog and colour-adjustment values, sky shader parameters,
 * global shader parameters and a fill light near the player. SetTime aligns the clock and forces a
 * full write; Update runs every frame with the player position. Fixed mode pins night to zero and
 * returns early. Plateau mode uses its own palette with no weather or cave terms. Outside a
 * plateau, weather comes from Hava, and a cave factor from the player's distance to the cave
 * centre fades weather and sunlight.
 */
using System;
using Godot;
using Evvelia.Client;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Gündüz döngüsü; gökyüzü + ışık + dolgun sis aynı saatten türer.</summary>
public partial class DayNight : Node
{
    public DayNight() { }

    /// <summary>
    /// Game hour at the moment _baseAt was taken. Until SetTime runs, the defaults give 10:00 with
    /// 7200 real seconds per 24 game hours.
    /// </summary>
    private float _baseHour = 10f;
    private float _dayLength = 7200f;
    /// <summary>
    /// Engine-uptime seconds (Now) when _baseHour was recorded; it stays 0 before SetTime, so the
    /// clock counts from startup.
    /// </summary>
    private double _baseAt;
    private bool _synced;
    /// <summary>
    /// Seconds left before the sky shader may be rewritten. Update decrements it and UpdateSky
    /// resets it to 0.25 after each write.
    /// </summary>
    private double _skyTimer;

    /// <summary>Mağara merkezi — içeride hava (yağmur/sis) etkisi söner.</summary>
    public static readonly Vector3 CaveCenter =
        new(
            WorldBuilder.CaveCenter.X,
            0f,
            WorldBuilder.CaveCenter.Y
        );
    /// <summary>
    /// Copied from WorldBuilder; Apply ramps CaveFactor between CaveRadius-4 and CaveRadius+8.
    /// </summary>
    public static readonly float CaveRadius = WorldBuilder.CaveRadius;

    /// <summary>Sunucu vaktiyle (dayLengthSeconds) hizalanır — gündüz döngüsü oyun içinde sabittir.</summary>
    public void SetTime(float hour, float dayLengthSeconds)
    {
        _baseHour = hour;
        // Any day length of 1 second or less falls back to 7200, which keeps the division in Apply
        // away from zero.
        _dayLength = dayLengthSeconds > 1f ? dayLengthSeconds : 7200f;
        _baseAt = Now;
        _synced = true;
        // force=true skips the sky throttle and, in Fixed mode, makes the one-time rim and Painted
        // key writes. Vector3.Zero means no player position, so CaveFactor is kept and the fill
        // light is hidden.
        Apply(Vector3.Zero, force: true);
        PublishSun();
    }

    /// <summary>Gece/gündüz oranı 0..1 (statik erişim).</summary>
    public static float Night01 { get; private set; }

    /// <summary>Sis yoğunluğu ek katsayısı. Varsayılan 1.</summary>
    public static float FogScale { get; set; } = 1f;


    /// <summary>
    /// Env and Sun are dereferenced unconditionally in Apply and PublishSun, so both must be
    /// supplied before SetTime or Update is called.
    /// </summary>
    public Godot.Environment Env { get; init; } = null!;
    public DirectionalLight3D Sun { get; init; } = null!;
    public ShaderMaterial? SkyMaterial { get; init; }

    /// <summary>
    /// Routes Apply into ApplyPlateau: CaveFactor is forced to 0 and no weather is read.
    /// </summary>
    public bool Plateau { get; init; }

    /// <summary>
    /// Only the plateau path writes to this material.
    /// </summary>
    public ShaderMaterial? Mist { get; set; }

    /// <summary>
    /// When set, Apply computes Hour and then stops, leaving light and environment as they were
    /// apart from the night values.
    /// </summary>
    public bool Fixed { get; init; }

    public float Hour { get; private set; } = 10f;

    /// <summary>
    /// Last sky-shader inputs that were written; starting at -1 guarantees the first UpdateSky call
    /// passes the change check.
    /// </summary>
    private float _lastNight = -1, _lastDusk = -1, _lastOvercast = -1;
    /// <summary>
    /// Uses GameConstants' own hour test, which is separate from the smooth NightFactor curve.
    /// </summary>
    public bool Night => GameConstants.IsNight(Hour);

    /// <summary>Gece gündüz oranı 0..1 (0 gündüz, 1 gece).</summary>
    public float NightFactor { get; private set; }

    /// <summary>Mağara içi oranı 0..1 — oyuncunun mağara merkezine uzaklığından.</summary>
    public float CaveFactor { get; private set; }

    /// <summary>Yağmur yoğunluğu 0..1.</summary>
    public float Rain { get; private set; }

    /// <summary>Ek hava sisi 0..1 — günlük hava deseninden (Hava sınıfı).</summary>
    public float WeatherFog { get; private set; }

    /// <summary>Kapalı hava (yağmur kadar çökertmez) = bulut/parlaklık.</summary>
    private float Overcast => Mathf.Max(Rain, 0.55f * WeatherFog);

    /// <summary>Saat sunucuyla hizalandı mı.</summary>
    public bool Synced => _synced;

    // HOT PATH: her kare.
    public void Update(double delta, Vector3 player)
    {
        // Decremented before Apply so UpdateSky sees this frame's elapsed time.
        _skyTimer -= delta;
        Apply(player, force: false);
        PublishSun();
    }

    /// <summary>
    /// Seconds since engine start, as a double built from the millisecond tick count.
    /// </summary>
    private static double Now => Time.GetTicksMsec() / 1000.0;

    private void PublishSun()
    {
        // GlobalBasis is only valid inside the scene tree. A directional light shines along its -Z
        // axis, so +Z points toward the light; at night the light is turned to the moon, so
        // sun_dir follows the moon.
        if (Sun.IsInsideTree())
            RenderingServer.GlobalShaderParameterSet(
                "sun_dir", Sun.GlobalBasis.Z);
    }

    private void Apply(Vector3 player, bool force)
    {
        // Example: base 10, day 7200 s, 1800 s elapsed gives 10 + 24*1800/7200 = 16. Adding 24
        // before the second modulo keeps a negative first remainder in range, e.g. -2 becomes 22.
        Hour = (float)((_baseHour + 24.0 * (Now - _baseAt) / _dayLength) % 24.0 + 24.0) % 24f;
        if (Fixed)
        {
            Night01 = 0f;
            PublishNightBase(0f);
            // The rim colour and Painted keys are written only on forced calls; per-frame calls in
            // Fixed mode update nothing but Night01 and the night base.
            if (force) RenderingServer.GlobalShaderParameterSet(
                "rim_light", new Color(1f, 0.6f, 0.62f, 0.4f));
            if (force) Painted.SetKeys(
                new Color(1f, 0.74f, 0.52f), new Color(0.5f, 0.38f, 0.7f),
                0.9f, 0.3f);
            return;
        }
        // A sine of the hour: 0 at 6 and 18, 1 at noon, -1 at midnight. For example hour 9 gives
        // sin(pi/4) of about 0.707.
        float sunAlt = Mathf.Sin(Mathf.Pi * (Hour - 6f) / 12f);
        // Reaches 1 once sunAlt is at or below -0.45 and 0 once it is at or above -0.05.
        float night = 1f - Smooth(-0.45f, -0.05f, sunAlt);
        // Peaks at 1 when sunAlt is -0.06 and reaches 0 when |sunAlt+0.06| is 0.42 or more, so it
        // covers both dawn and dusk.
        float dusk = 1f - Smooth(0.0f, 0.42f, Mathf.Abs(sunAlt + 0.06f));
        // Rises between 4.3 and 5.9 and falls between 6.6 and 9. At hour 6.2 the first factor is 1
        // and the second 1-0, so morning is 1.
        float morning = Smooth(4.3f, 5.9f, Hour)
            * (1f - Smooth(6.6f, 9f, Hour));
        NightFactor = night;
        Night01 = night;

        var p2 = new Vector2(player.X - CaveCenter.X, player.Z - CaveCenter.Z);
        // Horizontal XZ distance to the cave centre. CaveFactor is 1 within CaveRadius-4 and 0
        // beyond CaveRadius+8.
        float d = p2.Length();
        // Oyuncu konumu yoksa CaveFactor bir önceki karede kalır.
        CaveFactor = Plateau ? 0f
            : player == Vector3.Zero ? CaveFactor
            : 1f - Smooth(CaveRadius - 4f, CaveRadius + 8f, d);

        // The plateau path returns before weather is sampled, so Rain and WeatherFog are not
        // written there.
        if (Plateau)
        {
            ApplyPlateau(player, sunAlt, night, dusk, morning, force);
            return;
        }

        // Hava: dünya saatine göre deterministik desen.
        var (rain, haze) = Hava.At(
            Hava.DayKey(Time.GetUnixTimeFromSystem(), Hour, _dayLength), Hour);
        // Rain and haze are scaled by 1-CaveFactor, so deep in the cave both are 0. The local
        // copies rain2 and fog2 feed every weather term below.
        Rain = rain;
        WeatherFog = haze;
        Rain *= 1f - CaveFactor;
        WeatherFog *= 1f - CaveFactor;
        float rain2 = Rain, fog2 = WeatherFog;

        // Sweeps from -110° at 5:00 to 110° at 19:00; at noon (12-5)/14 = 0.5 gives 0°.
        float azimuth = Mathf.Lerp(-110f, 110f, Mathf.Clamp((Hour - 5f) / 14f, 0f, 1f));
        // sunAlt > -0.2 holds between roughly hour 5.2 and 18.8; outside that window the light
        // becomes the moon.
        if (sunAlt > -0.2f)
        {
            // At least 5.5°, so the light never goes flat while sunAlt is near or below zero at
            // dusk.
            float elevation = Mathf.Max(
                Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(sunAlt, 0f, 1f))), 5.5f);
            Sun.RotationDegrees = new Vector3(-elevation, azimuth - 35f, 0f);
            float base_ = 1.6f * Smooth(-0.12f, 0.30f, sunAlt);
            // Takes the largest of the daytime ramp, the dusk boost and a 0.28*night floor.
            Sun.LightEnergy = Mathf.Max(
                Mathf.Max(base_, DuskSun(sunAlt, dusk)), 0.28f * night);
            Sun.LightColor = new Color(1f, 0.95f, 0.86f)
                .Lerp(new Color(1f, 0.62f, 0.36f), dusk * 0.85f)
                .Lerp(new Color(0.55f, 0.66f, 1f), night);
        }
        else
        {
            // Moon hour is offset 12 hours, so the moon follows the sun's path half a day later,
            // at 6 to 22 degrees elevation.
            float mh = (Hour + 12f) % 24f;
            float ms = Mathf.Sin(Mathf.Pi * (mh - 6f) / 12f);
            float moonAlt = MoonElevation(ms);
            Sun.RotationDegrees = new Vector3(-moonAlt,
                Mathf.Lerp(-110f, 110f, Mathf.Clamp((mh - 5f) / 14f, 0f, 1f)) + MoonYaw, 0f);
            Sun.LightEnergy = MoonEnergy;
            Sun.LightColor = MoonLight;
        }
        // The cave removes up to 90% of this light, and rain and haze then reduce it further (full
        // rain keeps 38%).
        Sun.LightEnergy *= 1f - 0.9f * CaveFactor;
        Sun.LightEnergy *= (1f - 0.62f * rain2) * (1f - 0.30f * fog2);
        Sun.ShadowOpacity = 1f - 0.45f * rain2 - 0.25f * fog2;
        Sun.LightColor = Sun.LightColor.Lerp(new Color(0.86f, 0.90f, 0.96f), 0.5f * rain2);

        // Nests dusk inside night inside cave; at full CaveFactor ambient energy reaches 1.2
        // whatever the hour.
        Env.AmbientLightEnergy = Mathf.Lerp(
            Mathf.Lerp(Mathf.Lerp(0.62f, 0.58f, dusk), NightAmbient, night), 1.2f, CaveFactor);
        Env.AmbientLightSkyContribution = Mathf.Lerp(0.72f, 0.85f, night)
            * (1f - CaveFactor);
        Env.AmbientLightColor = new Color(0.56f, 0.68f, 0.9f)
            .Lerp(new Color(0.6f, 0.58f, 0.9f), dusk * 0.85f)
            .Lerp(new Color(0.30f, 0.38f, 0.66f), night)
            .Lerp(new Color(0.5f, 0.42f, 0.56f), CaveFactor);
        Env.AdjustmentContrast = Mathf.Lerp(1.11f, 1.06f, night)
            * (1f - 0.04f * CaveFactor);
        Env.TonemapExposure = Mathf.Lerp(0.95f, 1.05f, night);
        Env.AdjustmentSaturation = Mathf.Lerp(1.0f, 0.78f, night)
            * (1f - 0.16f * rain2 - 0.08f * fog2);
        Env.AmbientLightEnergy *= 1f + 0.18f * rain2 + 0.10f * fog2;
        Env.AdjustmentBrightness = Mathf.Lerp(1f, 0.92f, night);
        // Day fog colour tinted toward morning and dusk hues, then darkened toward night on the
        // next line.
        Color fogDay = new Color("a8bccf")
            .Lerp(new Color("e3c9b0"), morning * 0.6f)
            .Lerp(new Color("d8a27e"), dusk * 0.7f);
        Color fog = fogDay.Lerp(new Color("1c2438"), night);
        // Yağmur sisiyle dolaşır — kapalı/puslu havada manzara silikleşir.
        Color rainFog = new Color("9eabb8");
        // Rain pulls fog toward grey (or dark blue at night) by up to 60%, and haze toward a pale
        // tone by up to 50%.
        fog = fog.Lerp(rainFog.Lerp(new Color("2a3248"), night), 0.6f * rain2);
        fog = fog.Lerp(new Color("d6d2c8").Lerp(new Color("2a3248"), night), 0.5f * fog2);
        Env.FogLightColor = fog.Lerp(new Color("231a14"), CaveFactor);
        Env.FogLightEnergy = Mathf.Lerp(0.9f, 0.45f, night)
            * (1f - 0.4f * CaveFactor);
        // Sum of day/night base scaled by FogScale, plus morning, rain and haze terms; the cave
        // lerps the whole sum toward 0.0075.
        Env.FogDensity = Mathf.Lerp(
            Mathf.Lerp(0.00105f, 0.0028f, night) * FogScale + 0.0012f * morning
                + 0.0042f * rain2 + 0.0042f * fog2, 0.0075f, CaveFactor);
        Env.FogAerialPerspective = Mathf.Lerp(0.34f + 0.10f * dusk, 0.38f, night)
            * (1f - CaveFactor);
        Env.FogSunScatter = (0.14f + 0.42f * dusk + 0.10f * morning) * (1f - night) * (1f - CaveFactor);
        // Capped at 0.8, so rain and haze combined cannot hide the sky fully.
        Env.FogSkyAffect = Mathf.Min(
            0.05f + 0.32f * night + 0.12f * morning + 0.40f * rain2 + 0.30f * fog2, 0.8f);
        Env.FogHeight = 1f + 2f * morning;
        Env.FogHeightDensity =
            (0.05f * morning + 0.015f * night + 0.025f * fog2 + 0.015f * rain2)
            * (1f - CaveFactor);
        // Volumetrik taban değeri env metadata'sından (vol_density) okunur.
        if (Env.VolumetricFogEnabled && Env.HasMeta("vol_density"))
        {
            // The vol_density meta must be a number convertible to float; the cave doubles the
            // resulting density.
            float volumetricBase = (float)Env.GetMeta("vol_density");
            Env.VolumetricFogDensity = volumetricBase
                * (0.5f + 1.2f * morning + 0.8f * dusk + 0.3f * night
                    + 0.5f * rain2 + 0.5f * fog2)
                * (1f + CaveFactor);
            Env.VolumetricFogAlbedo = fog.Lightened(0.2f);
            Env.VolumetricFogSkyAffect = 0.15f * (1f - 0.9f * dusk);
        }

        // The rim colour's alpha is a sum, e.g. 0.24 at clear noon and 0.44 at clear midnight.
        Color rim = new Color(0.95f, 0.9f, 0.78f)
            .Lerp(new Color(1f, 0.68f, 0.42f), dusk * 0.8f)
            .Lerp(new Color(0.55f, 0.68f, 1f), night)
            .Lerp(new Color(1f, 0.62f, 0.36f), CaveFactor)
            .Lerp(new Color(0.82f, 0.88f, 0.96f), 0.5f * rain2);
        rim.A = 0.24f + 0.12f * dusk + 0.20f * night + 0.16f * rain2 + 0.10f * fog2;
        RenderingServer.GlobalShaderParameterSet("rim_light", rim);

        // sv and xv are a warm/cool colour pair blended by the same dusk, night and cave factors
        // before going to Painted.SetKeys.
        Color sv = new Color(1f, 0.9f, 0.72f)
            .Lerp(new Color(1f, 0.74f, 0.5f), dusk * 0.8f)
            .Lerp(new Color(0.74f, 0.82f, 1f), night)
            .Lerp(new Color(1f, 0.76f, 0.52f), CaveFactor);
        Color xv = new Color(0.55f, 0.62f, 0.8f)
            .Lerp(new Color(0.6f, 0.5f, 0.72f), dusk * 0.6f)
            .Lerp(new Color(0.34f, 0.4f, 0.62f), night)
            .Lerp(new Color(0.45f, 0.36f, 0.5f), CaveFactor);
        Painted.SetKeys(sv, xv, 1f, 0.3f);

        // The fill and night base are reduced by the cave and by rain, so a rainy cave gets
        // neither.
        UpdateSky(sunAlt, night, dusk, force);
        UpdateFill(player, night * (1f - CaveFactor) * (1f - 0.5f * rain2));
        PublishNightBase(night * (1f - CaveFactor) * (1f - 0.4f * rain2));
    }

    private static readonly Color MoonLight = new("bdd1ff");
    private static readonly Color DuskZenith = new("5a6fa8");
    private static readonly Color DuskHorizon = new("f0a868");
    private static readonly Color DawnZenith = new("7f95c4");
    private static readonly Color DawnHorizon = new("f2c39a");

    /// <summary>
    /// ms is clamped to 0..1, giving 6 to 22 degrees.
    /// </summary>
    private static float MoonElevation(float ms) => 6f + 16f * Mathf.Clamp(ms, 0f, 1f);

    // Gece, oyuncunun üstünde yumuşak bir dolgu ışığı: ışıklarsız demirci/mağarada
    // taşlar kara dikey parçalar olmasın. Yakın + yumuşak sınır = sızıntı yok.
    private OmniLight3D? _fill;

    /// <summary>
    /// A 226° yaw offset added to the moon's azimuth.
    /// </summary>
    private const float MoonYaw = 45f + 181f;
    private const float MoonEnergy = 0.75f;
    private const float NightAmbient = 0.5f;
    private const float NightSkyEnergy = 0.4f;

    /// <summary>
    /// The light is created lazily, only once k reaches 0.02, and is parented to the Sun's parent.
    /// Energy is 2.6*k, e.g. k=0.5 gives 1.3, placed 2.6 units above the player.
    /// </summary>
    private void UpdateFill(Vector3 player, float k)
    {
        // LowCost'ta dolgu gizlenir.
        if (GameSettings.LowCost || player == Vector3.Zero
            || !Sun.IsInsideTree())
        {
            if (_fill != null) _fill.Visible = false;
            return;
        }
        if (_fill == null)
        {
            // During the day no node is created; it is hidden instead once it exists.
            if (k < 0.02f) return; // gündüz: oluşturma
            _fill = new OmniLight3D
            {
                Name = "GeceDolgu",
                LightColor = new Color(0.66f, 0.76f, 1f),
                OmniRange = 12f,
                OmniAttenuation = 0.9f,
                ShadowEnabled = false,
                LightSpecular = 0f,
                LightVolumetricFogEnergy = 0f,
            };
            Sun.GetParent().AddChild(_fill);
        }
        _fill.Visible = k >= 0.02f;
        _fill.LightEnergy = 2.6f * k;
        _fill.GlobalPosition = player + new Vector3(0, 2.6f, 0);
    }

    private float _lastBase = -1f;

    private void PublishNightBase(float k)
    {
        // Changes under 0.004 are skipped to avoid redundant global shader writes.
        if (Mathf.Abs(k - _lastBase) < 0.004f) return;
        _lastBase = k;
        RenderingServer.GlobalShaderParameterSet("gece_taban", k);
    }

    private void UpdateSky(float s, float night, float dusk, bool force)
    {
        // Runs only with a sky material. Without force it also waits for _skyTimer, so writes
        // happen at most every 0.25 s and only after a change.
        if (SkyMaterial is not { } sky) return;
        if (!force && _skyTimer > 0) return;
        // Durum değişmediyse aynı değerler yeniden yazılmaz.
        if (Mathf.Abs(night - _lastNight) <= 0.004f
            && Mathf.Abs(dusk - _lastDusk) <= 0.004f
            && Mathf.Abs(Overcast - _lastOvercast) <= 0.01f)
            return;
        _lastOvercast = Overcast; _skyTimer = 0.25;
        _lastNight = night;
        _lastDusk = dusk;
        sky.SetShaderParameter("overcast", Overcast);
        sky.SetShaderParameter("night", night);
        sky.SetShaderParameter("dusk", dusk);
        // Hours up to noon use the dawn palette and later hours the dusk palette.
        bool dawn = Hour <= 12f;
        sky.SetShaderParameter("dusk_zenith", dawn ? DawnZenith : DuskZenith);
        sky.SetShaderParameter("dusk_horizon", dawn ? DawnHorizon : DuskHorizon);
        sky.SetShaderParameter("sun_disc", s > -0.2f ? dusk * (1f - night) : 0f);
        // Smooth is given a > b here, so the value grows as the sun sinks: 0 at s=-0.2 and 1 at
        // s=-0.45, then scaled down by Overcast.
        sky.SetShaderParameter("moon_disc",
            (s > -0.2f ? 0f : Smooth(-0.2f, -0.45f, s)) * (1f - Overcast));
        sky.SetShaderParameter("night_energy", Mathf.Lerp(1f, NightSkyEnergy, night));
        sky.SetShaderParameter("sun_color",
            dawn ? new Color(1f, 0.8f, 0.58f) : new Color(1f, 0.72f, 0.42f));
    }

    /// <summary>Güneş alçalırken ufuk tarafı hafifçe dolgunlaşsın.</summary>
    private static float DuskSun(float s, float dusk)
        => 2.6f * dusk * Smooth(-0.2f, -0.05f, s);

    /// <summary>
    /// Mirrors Apply's sun/moon logic with brighter day light, a 7° minimum elevation and a fixed
    /// moon energy of 0.6. It has no cave or weather terms, tints the Mist material, and publishes
    /// a night base of 0.
    /// </summary>
    private void ApplyPlateau(Vector3 player, float s, float night, float dusk,
                              float morning, bool force)
    {
        // --- Güneş / Ay ---
        float azimuth = Mathf.Lerp(-110f, 110f, Mathf.Clamp((Hour - 5f) / 14f, 0f, 1f));
        Color moonCol = new(0.52f, 0.64f, 1f);
        if (s > -0.2f)
        {
            float el = Mathf.Max(
                Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(s, 0f, 1f))), 7f);
            Sun.RotationDegrees = new Vector3(-el, azimuth - 35f, 0f);
            float bright = 1.85f * Smooth(-0.12f, 0.30f, s);
            Sun.LightEnergy = Mathf.Max(
                Mathf.Max(bright, DuskSun(s, dusk)), 0.30f * night);
            Sun.LightColor = new Color(1f, 0.97f, 0.93f)
                .Lerp(new Color(1f, 0.62f, 0.4f), dusk * 0.8f)
                .Lerp(moonCol, night);
        }
        else
        {
            float mh = (Hour + 12f) % 24f;
            float ms = Mathf.Sin(Mathf.Pi * (mh - 6f) / 12f);
            float moonAlt = MoonElevation(ms);
            Sun.RotationDegrees = new Vector3(-moonAlt,
                Mathf.Lerp(-110f, 110f, Mathf.Clamp((mh - 5f) / 14f, 0f, 1f)) + MoonYaw, 0f);
            Sun.LightEnergy = 0.6f;
            Sun.LightColor = MoonLight;
        }

        Env.AmbientLightEnergy = Mathf.Lerp(Mathf.Lerp(0.6f, 0.5f, dusk), 0.4f, night);
        Env.AmbientLightSkyContribution = Mathf.Lerp(0.74f, 0.85f, night);
        Env.AmbientLightColor = new Color(0.58f, 0.7f, 0.96f)
            .Lerp(new Color(0.76f, 0.6f, 0.78f), dusk * 0.7f)
            .Lerp(new Color(0.30f, 0.4f, 0.7f), night);
        Env.AdjustmentContrast = Mathf.Lerp(1.10f, 1.06f, night);
        Env.FogSunScatter = (0.10f + 0.35f * dusk + 0.10f * morning) * (1f - night);
        Env.TonemapExposure = Mathf.Lerp(0.90f, 1.05f, night);
        Env.AdjustmentSaturation = Mathf.Lerp(1.02f, 0.74f, night);
        Env.AdjustmentBrightness = Mathf.Lerp(1f, 0.8f, night);

        Color fog = new Color("b2c8e2")
            .Lerp(new Color("d9d4d6"), morning * 0.6f)
            .Lerp(new Color("d49c80"), dusk * 0.6f)
            .Lerp(new Color("141c34"), night);
        Env.FogLightColor = fog;
        Env.FogLightEnergy = Mathf.Lerp(0.95f, 0.45f, night);
        Env.FogDensity = Mathf.Lerp(0.0007f, 0.0022f, night) * FogScale
            + 0.001f * morning;
        Env.FogAerialPerspective = Mathf.Lerp(0.14f, 0.30f, night);
        Env.FogSkyAffect = 0.03f + 0.28f * night + 0.10f * morning;
        Env.FogHeight = 1.2f + 1.5f * morning;
        Env.FogHeightDensity = 0.012f + 0.05f * morning + 0.02f * night;
        // Volumetrik taban değeri env metadata'sından (vol_density) okunur;
        // hacim tonu sis renginden türer.
        if (Env.VolumetricFogEnabled && Env.HasMeta("vol_density"))
        {
            float volumetricBase = (float)Env.GetMeta("vol_density");
            Env.VolumetricFogDensity = volumetricBase * (0.35f + 1.3f * morning + 0.6f * dusk + 0.3f * night);
            Env.VolumetricFogAlbedo = fog.Lightened(0.25f);
            Env.VolumetricFogSkyAffect = 0.15f * (1f - 0.9f * dusk);
        }
        // Mist is thickest in the morning: 0.16 midday, up to 0.46.
        if (Mist is { } mist)
        {
            mist.SetShaderParameter("density", 0.16f + 0.30f * morning + 0.08f * night + 0.06f * dusk);
            // NightSkyEnergy (0.4) is reused here as the blend weight toward the lightened fog
            // colour.
            mist.SetShaderParameter("color",
                new Color(0.86f, 0.90f, 0.95f).Lerp(fog.Lightened(0.35f), NightSkyEnergy)
                .Lerp(new Color(0.20f, 0.24f, 0.34f), night));
        }

        Color rim = new Color(0.88f, 0.92f, 1f)
            .Lerp(new Color(1f, 0.70f, 0.48f), dusk * 0.8f)
            .Lerp(new Color(0.55f, 0.70f, 1f), night);
        rim.A = 0.26f + 0.12f * dusk + 0.20f * night;
        RenderingServer.GlobalShaderParameterSet("rim_light", rim);
        Color sv = new Color(1f, 0.95f, 0.86f)
            .Lerp(new Color(1f, 0.76f, 0.54f), dusk * 0.8f)
            .Lerp(new Color(0.74f, 0.84f, 1f), night);
        Painted.SetKeys(sv, new Color(0.56f, 0.68f, 0.88f)
            .Lerp(new Color(0.36f, 0.44f, 0.66f), night), 1f, 0.22f);

        UpdateSky(s, night, dusk, force);
        UpdateFill(player, night);
        // The plateau always reports 0 for the night base, unlike the fill light, which still
        // tracks night.
        PublishNightBase(0f);
    }

    /// <summary>
    /// Smoothstep: clamps (x-a)/(b-a) to 0..1 and eases it. Example: a=-0.45, b=-0.05, x=-0.25
    /// gives t=0.5, result 0.5. With a &gt; b the ramp runs the other way.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    {
        float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
