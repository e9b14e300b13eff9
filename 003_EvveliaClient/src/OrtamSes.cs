/*
 * Plays the ambient sound of an environment scene and of a hearth. OrtamSes finds the flock and
 * rain particle nodes under its Ortam and creates its 3D players in _Ready. About every 0.1 s it
 * sends rain, fog and cave values to Audio. A randomized countdown triggers Emit, which plays a
 * wind gust or an ember hiss near the camera depending on the theme, and may add a crane call from
 * the flock. The Calls, Gusts, Hisses and OcakSesi.Pops counters feed a single autotest log line,
 * written at about 20 s or on exit. OcakSesi keeps a fire loop running and times spark pops from
 * the density of its sibling spark emitter.
 */
using System;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Mekânın sesi: Gök'te rüzgâr savruluşları; Erlik'te kameranın çevresinde yere yakın köz
/// tıslamaları; görünür bir kuş sürüsü varsa ondan gelen turna çağrıları. Yağmur ölçeği
/// mağara payına göre ses motoruna iletilir.
/// </summary>
public partial class OrtamSes : Node
{
    /// <summary>
    /// Pipe-separated alternatives passed to Audio.Pick. The picked path is then loaded with
    /// Audio.Stream.
    /// </summary>
    private const string Turna = "turna_1|turna_2|turna_3";
    private const string Savrulma = "savrulma_1|savrulma_2";
    private const string Koz = "koz_tislama_1|koz_tislama_2|koz_tislama_3";
    /// <summary>
    /// The gust direction is normalized, so gusts always start exactly 9 m upwind of the camera.
    /// </summary>
    private static readonly Vector3 SnowWind = new Vector3(3.2f, 0f, 1.4f).Normalized();

    private AudioStreamPlayer3D _call, _near;
    private Node3D _flock;
    private GpuParticles3D _rainFx;
    /// <summary>
    /// _tick throttles updates to 0.1 s, _next counts the seconds until the next Emit, and _t is
    /// the total elapsed time.
    /// </summary>
    private double _tick, _next = 4, _t;
    /// <summary>
    /// The last rain value before cave attenuation, kept so it survives deep-cave frames.
    /// </summary>
    private float _rawRain;
    private bool _logged;

    public Ortam Ortam { get; init; } = null!;
    public int Calls { get; private set; }
    public int Gusts { get; private set; }
    public int Hisses { get; private set; }

    public override void _Ready()
    {
        Name = "OrtamSes";
        // Without an Ortam there is nothing to attach to, so _Process never runs.
        if (Ortam == null) { SetProcess(false); return; }
        // Ölçüm: otomatik testte --hava-yagmur yağmuru zorlar.
        if (Net.I.AutoTest != null && OS.GetCmdlineUserArgs().Contains("--hava-yagmur")) Hava.ForceRain = 1f;
        // Turna çağrıları sürünün kendisinden, savrulma/köz sesi bu düğümün çalıcısından gelir.
        _flock = Ortam.GetNodeOrNull<Node3D>("kus_suru");
        _rainFx = Ortam.GetNodeOrNull<GpuParticles3D>("yagmur");
        if (_flock != null)
        {
            // The large unit size and 150 m range let calls from a distant flock stay audible.
            _call = Player("TurnaCagrisi", 28, 150, 4500);
            _flock.AddChild(_call);
        }
        if (Ortam.Theme is "gok" or "erlik")
        {
            // Gok wind gusts get a larger unit size (10) than Erlik ember hisses (4), so they
            // carry farther.
            _near = Player(Ortam.Theme == "gok" ? "Savrulma" : "KozTislama", Ortam.Theme == "gok" ? 10 : 4, 40, 9000);
            AddChild(_near);
        }
        // The first emission comes 3 to 7 s after ready.
        _next = 3 + Random.Shared.NextDouble() * 4;
    }
    public override void _ExitTree()
    {
        if (!_logged && _t > 3) Log();
        // Zeroes rain, fog and cave in the audio engine, so weather sound does not outlive this
        // node.
        Audio.I?.SetWeather(0, 0, 0);
    }
    // Tek biçim — yoklama (t≈20 sn) ve çıkışta bir kez yazılır.
    private void Log()
    {
        // Set before the checks, so a log that could not be written is not retried every tick.
        _logged = true;
        var test = Net.I.AutoTest;
        if (test == null || Audio.I is not { } audio) return;
        test.Log($"Ortam sesi ({Ortam?.Theme}, {_t:0} sn): {audio.WeatherSummary}, turna {Calls}, savrulma {Gusts}, köz {Hisses}, ocak kıvılcımı {OcakSesi.Pops}, sürü {(_flock == null ? "yok" : _flock.Visible ? "görünür" : "gizli")}");
    }

    private static AudioStreamPlayer3D Player(string name, float unit, float max, float cutoff) =>
        new AudioStreamPlayer3D { Name = name, Bus = "Ambient", UnitSize = unit, MaxDistance = max,
            PanningStrength = 0.9f, AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            AttenuationFilterCutoffHz = cutoff, DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled };

    public override void _Process(double delta)
    {
        _t += delta;
        if ((_tick -= delta) > 0) return;
        // step covers the whole time since the last update, including overshoot. If _tick was 0.02
        // and delta is 0.05, _tick becomes -0.03 and step is 0.13.
        var step = 0.1 - _tick;
        _tick = 0.1;
        var audio = Audio.I;
        var clock = Ortam?.Clock;
        if (audio == null || clock == null) return;
        var cave = clock.CaveFactor;
        if (_rainFx != null)
        {
            // Derin mağarada son ham yağmur değeri korunur, ses mağara payıyla kısılır.
            if (cave < 0.97f) _rawRain = clock.Rain / (1 - cave);
            // The 0.97 guard keeps the division away from zero. For example, Rain 0.3 at cave 0.5
            // gives raw 0.6, and 0.6 × 0.75 = 0.45 is sent.
            audio.SetWeather(_rawRain * (1 - cave * cave), clock.WeatherFog, cave);
        }
        var camera = GetViewport()?.GetCamera3D();
        if (camera == null) return;
        // The countdown only advances while a camera exists.
        if ((_next -= step) <= 0) Emit(camera.GlobalPosition, clock);
        if (!_logged && _t > 20) Log();
    }

    private void Emit(Vector3 cam, DayNight clock)
    {
        var rng = Random.Shared;
        switch (Ortam.Theme)
        {
            case "gok":
                _next = 7 + rng.NextDouble() * 9;
                // Placed 9 m upwind and 1.2 m up, at -7 to -4 dB. Gusts only counts when a sound
                // actually played.
                if (Play(_near, Savrulma, cam - SnowWind * 9 + Vector3.Up * 1.2f, -7 + (float)rng.NextDouble() * 3)) Gusts++;
                break;
            case "erlik":
                // Köz tıslaması kameradan 3-10 m uzakta rastgele bir noktada, zeminin hemen üstünde.
                _next = 2.5 + rng.NextDouble() * 4.5;
                var a = (float)(rng.NextDouble() * Mathf.Tau);
                var d = 3 + (float)rng.NextDouble() * 7;
                var at = cam + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                at.Y = WorldBuilder.GroundAt(at.X, at.Z) + 0.2f;
                if (Play(_near, Koz, at, -12 + (float)rng.NextDouble() * 4)) Hisses++;
                break;
            // Other themes only reschedule, but crane calls below can still fire.
            default: _next = 6 + rng.NextDouble() * 8; break;
        }
        // The chance falls with fog: 0.75 in clear air, 0.35 at fog 1.
        if (_flock is { Visible: true } && _call != null && rng.NextDouble() < 0.75 - 0.4 * clock.WeatherFog)
        {
            if (Audio.Stream(Audio.Pick(Turna)) is { } s)
            {
                _call.Stream = s;
                _call.VolumeDb = -4 + (float)rng.NextDouble() * 3;
                _call.PitchScale = 0.94f + (float)rng.NextDouble() * 0.12f;
                _call.Play();
                Calls++;
            }
        }
    }

    private static bool Play(AudioStreamPlayer3D p, string spec, Vector3 at, float db)
    {
        // Returns false when there is no player, no picked path or no stream, so callers count
        // only real playback.
        if (p == null || Audio.Pick(spec) is not { } path || Audio.Stream(path) is not { } s) return false;
        p.Stream = s;
        p.GlobalPosition = at;
        p.VolumeDb = db;
        p.PitchScale = 0.92f + (float)Random.Shared.NextDouble() * 0.16f;
        p.Play();
        return true;
    }
}

/// <summary>
/// Ocağın sesi: sürekli ateş döngüsü ve yakındaki kıvılcım parçacıklarıyla orantılı,
/// duyulma mesafesi içinde çalan rastgele kıvılcım çıtırtıları.
/// </summary>
public partial class OcakSesi : Node3D
{
    public static int Pops { get; private set; }
    private const float Hear = 22;
    private AudioStreamPlayer3D _pop;
    private GpuParticles3D _sparks;
    private double _next = 1;

    public override void _Ready()
    {
        Name = "OcakSesi";
        // The fire loop plays whether or not spark particles exist.
        Audio.FireLoop(this, -6, "sfx/rec_campfire", 4, 30);
        _sparks = GetParent()?.GetNodeOrNull<GpuParticles3D>("OcakKivilcim");
        if (_sparks == null) return;
        _pop = new AudioStreamPlayer3D
        {
            Name = "Kivilcim", Bus = "SFX", UnitSize = 2.5f, MaxDistance = 30.8f,
            Position = new Vector3(0, 0.4f, 0), // alevin içinde, plakanın hemen üstünde
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            AttenuationFilterCutoffHz = 9000,
        };
        AddChild(_pop);
    }

    public override void _Process(double delta)
    {
        if (_sparks == null || _pop == null || (_next -= delta) > 0) return;
        // Daha çok kıvılcım = daha sık çıtırtı.
        var rate = _sparks.Amount / Mathf.Max(_sparks.Lifetime, 0.1) / 9;
        // Rescheduled before the camera and visibility checks, so hidden sparks are polled at the
        // same pace instead of every frame. A rate floor of 0.1 caps the interval at 16 s.
        _next = (0.4 + Random.Shared.NextDouble() * 1.2) / Mathf.Max(rate, 0.1);
        var camera = GetViewport()?.GetCamera3D();
        if (camera == null || !_sparks.Emitting || !_sparks.IsVisibleInTree()) return;
        // Pops are heard only within 22 m, or within the particles' visibility range end if that
        // is set and smaller.
        if (camera.GlobalPosition.DistanceTo(_sparks.GlobalPosition) >
            Mathf.Min(Hear, _sparks.VisibilityRangeEnd > 0 ? _sparks.VisibilityRangeEnd : Hear)) return;
        if (Audio.Stream(Audio.Pick("kivilcim_1|kivilcim_2|kivilcim_3")) is { } s)
        {
            _pop.Stream = s;
            _pop.VolumeDb = -14 + (float)Random.Shared.NextDouble() * 6;
            _pop.PitchScale = 0.9f + (float)Random.Shared.NextDouble() * 0.25f;
            _pop.Play();
            Pops++;
        }
    }
}
