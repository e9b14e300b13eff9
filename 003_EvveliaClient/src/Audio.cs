using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Sound system: SFX / music / UI / ambience buses.
///
///   * music is a ROW of named moods with crossfades, never one looping file;
///   * combat pressure is a LAYER: the battle loop mixes IN on top of the
///     current exploration track instead of switching tracks;
///   * ambience is a SEPARATE bed from music with its own time-of-day rows,
///     plus rain and fog beds and an occasional eagle call by day;
///   * Duck lowers music and ambience together;
///   * a short per-name cooldown keeps one sound from stacking on itself.
///
/// Positional sounds use a bounded pool of AudioStreamPlayer3D. Voices beyond
/// MaxHearDistance from the camera are skipped; when the pool is full the voice
/// farthest from the camera is taken, unless the new sound is even farther.
/// Non-positional sounds take a free voice or the oldest playing one.
/// </summary>
public partial class Audio : Node
{
    public const string MusicBus   = "Music";
    public const string SfxBus     = "SFX";
    public const string UiBus      = "UI";
    public const string AmbientBus = "Ambient";
    public const string RainBus    = "Yagmur";

    public const int MaxVoices3D = 24;
    public const int MaxVoices2D = 10;

    /// <summary>Beyond this distance from the camera a positional voice is
    /// skipped rather than played.</summary>
    public const float MaxHearDistance = 55f;

    private readonly List<AudioStreamPlayer3D> _voices3 = [];
    private readonly List<AudioStreamPlayer>   _voices2 = [];

    private readonly Dictionary<Node, ulong> _startedAt = [];
    private readonly Dictionary<string, ulong> _lastStart = [];

    public int Played { get; private set; }
    public int Stolen { get; private set; }
    public int Culled { get; private set; }
    public int ActiveVoices =>
        _voices3.Count(v => v.Playing) + _voices2.Count(v => v.Playing);

    public MusicMood Mood { get; private set; }
    public AmbientMood Ambient { get; private set; } = AmbientMood.None;
    public bool CombatLayer => _combatOn;

    private const string Dir = "res://assets/audio/";

    private static readonly Dictionary<string, AudioStream?> Cache = [];

    public static Audio? I { get; private set; }

    public override void _EnterTree() => I = this;
    public override void _ExitTree()
    {
        StopAll();
        // Only clears the static handle if it still points at this node, in case a newer one
        // replaced it.
        if (ReferenceEquals(I, this))
            I = null;
    }

    public void StopAll()
    {
        foreach (Node c in GetChildren())
        {
            if (c is AudioStreamPlayer p) { p.Stop(); p.Stream = null; }
            else if (c is AudioStreamPlayer3D p3) { p3.Stop(); p3.Stream = null; }
        }
        // The cache is static, so clearing it here affects every instance.
        Cache.Clear();
    }

    public override void _Ready()
    {
        // Always keeps audio and fades running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;

        EnsureBuses();

        for (int i = 0; i < MaxVoices3D; i++)
        {
            var p = new AudioStreamPlayer3D
            {
                Name              = $"Ses3B_{i}",
                Bus               = SfxBus,
                UnitSize          = 9f,
                MaxDistance       = MaxHearDistance,
                MaxDb             = 3f,
                AttenuationModel  = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                AttenuationFilterCutoffHz = 9000f,
                AttenuationFilterDb       = -12f,
                PanningStrength   = 0.8f,
            };
            AddChild(p);
            _voices3.Add(p);
        }
        for (int i = 0; i < MaxVoices2D; i++)
        {
            var p = new AudioStreamPlayer { Name = $"Ses2B_{i}", Bus = SfxBus };
            AddChild(p);
            _voices2.Add(p);
        }

        for (int i = 0; i < 2; i++)
        {
            _music[i] = new Channel(new AudioStreamPlayer { Name = $"Muzik_{i}", Bus = MusicBus }, this);
            _ambient[i] = new Channel(new AudioStreamPlayer { Name = $"Ortam_{i}", Bus = AmbientBus }, this);
            _layer[i] = new Channel(new AudioStreamPlayer { Name = $"OrtamKatmani_{i}", Bus = AmbientBus }, this);
        }
        _combat = new Channel(new AudioStreamPlayer { Name = "SavasKatmani", Bus = MusicBus }, this);
        // The rain player sends to the rain bus, so the roof filter touches only the rain.
        _rain = new Channel(new AudioStreamPlayer { Name = RainBus, Bus = RainBus }, this) { Rate = 0.35f };
        _fog = new Channel(new AudioStreamPlayer { Name = "Sis", Bus = AmbientBus }, this) { Rate = 0.25f };
    }

    /// <summary>
    /// Master / Music / SFX / UI / Ambient buses, regardless of what bus_layout.tres says.
    /// </summary>
    public static void EnsureBuses()
    {
        string[] wanted = [MusicBus, SfxBus, UiBus, AmbientBus];
        foreach (string name in wanted)
        {
            // Buses that already exist are left as they are; only missing ones are added, at the
            // end, sending to Master.
            if (AudioServer.GetBusIndex(name) >= 0) continue;
            AudioServer.AddBus();
            int idx = AudioServer.BusCount - 1;
            AudioServer.SetBusName(idx, name);
            AudioServer.SetBusSend(idx, "Master");
        }
        // Rain is an ambient send with a roof low-pass on it; SetWeather
        // enables the filter by how much roof is overhead.
        if (AudioServer.GetBusIndex(RainBus) < 0)
        {
            AudioServer.AddBus();
            int idx = AudioServer.BusCount - 1;
            AudioServer.SetBusName(idx, RainBus);
            AudioServer.SetBusSend(idx, AmbientBus);
            AudioServer.AddBusEffect(idx, new AudioEffectLowPassFilter
            {
                CutoffHz = 20000f, Resonance = 0.5f,
            });
            // The rain low-pass stays bypassed until SetWeather reports a roof.
            AudioServer.SetBusEffectEnabled(idx, 0, false);
        }

        // SFX bus gets a small-room reverb, disabled by default so footsteps
        // and UI stay dry. SetIndoor toggles only the reverb FX (index 0).
        int sfx = AudioServer.GetBusIndex(SfxBus);
        // The reverb goes in only on a bus with no effects, so it stays at slot 0, where SetIndoor
        // expects it.
        if (AudioServer.GetBusEffectCount(sfx) == 0)
        {
            AudioServer.AddBusEffect(sfx, new AudioEffectReverb
            {
                RoomSize = 0.7f, Damping = 0.55f, Spread = 0.8f,
                Wet = 0.16f, Dry = 1f, PredelayMsec = 35f,
            });
            AudioServer.SetBusEffectEnabled(sfx, 0, false);
        }
        ApplyVolumes();
    }

    public static void ApplyVolumes()
    {
        float Db(float v) => Mathf.LinearToDb(Mathf.Max(v, 0.0001f));

        // Bus 0 is Master.
        AudioServer.SetBusVolumeDb(0, Db(GameSettings.MasterVolume));
        // Db floors the linear value at 0.0001, which is -80 dB; anything at 0.001 or less is
        // muted outright.
        AudioServer.SetBusMute(0, GameSettings.MasterVolume <= 0.001f);

        foreach ((string name, float linear) in new[]
        {
            (MusicBus, GameSettings.MusicVolume),
            (SfxBus, GameSettings.SfxVolume),
            (UiBus, GameSettings.UiVolume),
            (AmbientBus, GameSettings.AmbientVolume),
        })
        {
            int idx = AudioServer.GetBusIndex(name);
            if (idx < 0) continue;
            AudioServer.SetBusVolumeDb(idx, Db(linear));
            AudioServer.SetBusMute(idx, linear <= 0.001f);
        }
    }

    /// <summary>
    /// "a|b|c" -> one of them at random, so variants of a sound alternate.
    /// </summary>
    public static string? Pick(string? spec)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        if (!spec.Contains('|')) return spec;
        // Empty entries are dropped, so "a||b" or "a|" picks only among real names; "|" alone
        // gives null.
        string[] all = spec.Split('|', System.StringSplitOptions.RemoveEmptyEntries
                                     | System.StringSplitOptions.TrimEntries);
        return all.Length == 0
            ? null
            : all[System.Random.Shared.Next(all.Length)];
    }

    /// <summary>
    /// res:// OGG stream. Plain names are looked up in assets/audio/sfx/<name>.ogg
    /// first, then flat in assets/audio/.
    /// </summary>
    public static AudioStream? Stream(string name)
    {
        if (Cache.TryGetValue(name, out AudioStream? hit)) return hit;
        AudioStream? s = null;
        // Names with their own directory (music/..., ambient/...) are a full
        // path apart from the extension.
        string[] dirs = name.Contains('/')
            ? [Dir + name + ".ogg"]
            : [Dir + "sfx/" + name + ".ogg", Dir + name + ".ogg"];
        foreach (string dir in dirs)
            if (ResourceLoader.Exists(dir)) { s = GD.Load<AudioStream>(dir); break; }
        // Missing-asset cues remain cached as null so frame-driven callers do not
        // retry ResourceLoader every time the same row is absent.
        Cache[name] = s;
        return s;
    }

    public static bool Exists(string name) => Stream(name) is not null;

    /// <summary>Same OGG, loop flag set. Ambience and weather rows must not
    /// cut out when the file end arrives.</summary>
    private static AudioStream? LoopStream(string name)
    {
        AudioStream? s = Stream(name);
        if (s is AudioStreamOggVorbis ogg) ogg.Loop = true;
        return s;
    }

    /// <param name="volumeDb">Gain relative to the sample's own level.</param>
    public bool Play(string? spec, float volumeDb = 0f, string bus = SfxBus,
                     float pitch = 1f, float jitter = 0.03f)
    {
        string? pick = Pick(spec);
        if (pick is null) return false;
        AudioStream? s = Stream(pick);
        // Only streams that load reach the throttle, so a missing sound never stamps the cooldown.
        if (s is null || Throttled(pick)) return false;

        AudioStreamPlayer node = _voices2.FirstOrDefault(v => !v.Playing)
                                 ?? Oldest(_voices2);

        // A voice already playing counts as stolen; Oldest goes by _startedAt, and a voice never
        // started counts as 0.
        if (node.Playing) Stolen++;
        node.Stop();
        node.Stream     = s;
        node.Bus        = bus;
        node.VolumeDb   = volumeDb;
        node.PitchScale = Jitter(pitch, jitter);
        node.Play();
        _startedAt[node] = Time.GetTicksMsec();
        Played++;
        return true;
    }

    public bool PlayAt(Vector3 at, string? spec, float volumeDb = 0f,
                       float pitch = 1f, float jitter = 0.05f)
    {
        string? pick = Pick(spec);
        if (pick is null) return false;
        AudioStream? s = Stream(pick);
        if (s is null) return false;

        Camera3D? cam = GetViewport()?.GetCamera3D();
        // With no 3D camera the sound plays flat, 6 dB lower, through the 2D pool.
        if (cam is null) return Play(pick, volumeDb - 6f, SfxBus, pitch, jitter);

        float dist = cam.GlobalPosition.DistanceTo(at);
        if (dist > MaxHearDistance) { Culled++; return false; }
        // The throttle is checked after culling, so a culled sound does not stamp the cooldown.
        if (Throttled(pick)) return false;

        AudioStreamPlayer3D? node = _voices3.FirstOrDefault(v => !v.Playing);
        if (node is null)
        {
            // A full pool gives up the voice farthest from the camera, unless the new sound would
            // be farther still.
            AudioStreamPlayer3D far = _voices3.MaxBy(v => v.GlobalPosition.DistanceTo(cam.GlobalPosition))!;
            if (far.GlobalPosition.DistanceTo(cam.GlobalPosition) < dist)
            {
                Culled++;
                return false;
            }
            node = far;
            Stolen++;
        }

        node.Stop();
        node.Stream        = s;
        node.GlobalPosition = at;
        node.VolumeDb      = volumeDb;
        node.PitchScale    = Jitter(pitch, jitter);
        node.Play();
        _startedAt[node] = Time.GetTicksMsec();
        Played++;
        return true;
    }

    private T Oldest<T>(List<T> list) where T : Node =>
        list.MinBy(v => _startedAt.GetValueOrDefault(v))!;

    private bool Throttled(string name, int ms = 35)
    {
        ulong now = Time.GetTicksMsec();
        // Ticks are unsigned milliseconds, so now - last is a plain elapsed time; a name started
        // again within 35 ms is refused and keeps its earlier stamp.
        if (_lastStart.TryGetValue(name, out ulong last) && now - last < (ulong)ms) return true;
        _lastStart[name] = now;
        return false;
    }

    private static float Jitter(float pitch, float jitter) =>
        pitch * (1f + ((float)System.Random.Shared.NextDouble() * 2f - 1f) * jitter);

    // ---- the channels ---------------------------------------------------

    private readonly Channel[] _music = new Channel[2];
    private readonly Channel[] _ambient = new Channel[2];
    private readonly Channel[] _layer = new Channel[2];
    private Channel _combat;
    private Channel _rain;
    private Channel _fog;
    private int _musicCur, _ambientCur, _layerCur;
    private bool _combatOn;
    private int _combatStarts;

    // ---- music ----------------------------------------------------------

    /// <summary>Crossfades to the music of the given mood.</summary>
    public void SetMusic(MusicMood mood, float fade = 3f)
    {
        if (mood == Mood) return;
        Mood = mood;
        // Each change is kept for Summary as a chain of moods; the list is never trimmed.
        _moods.Add(mood.ToString());
        (string? track, float db, bool fromStart) = MoodTrack(mood);
        Crossfade(_music, ref _musicCur, track, db, fade, fromStart);
        // A mood that carries its own battle arrangement has no exploration to fight in.
        if (mood is MusicMood.Menu or MusicMood.Erlik or MusicMood.War)
            SetCombat(false);
    }

    private static (string? track, float db, bool fromStart) MoodTrack(MusicMood m) => m switch
    {
        MusicMood.Menu    => ("music/menu_theme", -1f, true),
        MusicMood.Day     => ("music/evvelia_day", 0f, false),
        MusicMood.Night   => ("music/evvelia_night", 0f, false),
        MusicMood.Erlik   => ("music/erlik_esigi", -1f, false),
        MusicMood.Dungeon => ("music/dungeon", 0f, false),
        MusicMood.War     => ("music/border_war", -2f, false),
        MusicMood.Yayla      => ("music/yayla_day", 0f, false),
        MusicMood.YaylaNight => ("music/yayla_night", 0f, false),
        MusicMood.Yalmavuz => ("music/yalmavuz_boss", -1f, false),
        _ => (null, 0f, false),
    };

    public void SetAmbient(AmbientMood mood, float fade = 4f)
    {
        if (mood == Ambient) return;
        Ambient = mood;
        (string? track, float db) = AmbientTrack(mood);
        Crossfade(_ambient, ref _ambientCur, track, db, fade);
        (string? layer, float ldb) = LayerTrack(mood);
        Crossfade(_layer, ref _layerCur, layer, ldb, fade);
    }

    private static (string? track, float db) AmbientTrack(AmbientMood m) => m switch
    {
        AmbientMood.SteppeDay   => ("ambient/amb_steppe_day", 0f),
        AmbientMood.SteppeNight => ("ambient/amb_steppe_night", -1f),
        AmbientMood.Erlik       => ("ambient/amb_erlik", 0f),
        AmbientMood.Cave        => ("ambient/amb_cave", 0f),
        AmbientMood.Yayla       => ("ambient/amb_yayla_wind", 0f),
        AmbientMood.YaylaNight  => ("ambient/amb_yayla_night", -1f),
        _ => (null, 0f),
    };

    private static (string? track, float db) LayerTrack(AmbientMood m) => m switch
    {
        AmbientMood.SteppeDay   => ("ambient/amb_wind_birds", -4f),  // birds over the wind bed
        AmbientMood.SteppeNight => ("ambient/amb_wind_high", -5f),   // night field wind
        _ => (null, 0f),
    };

    /// <summary>
    /// Fades the current channel of the pair out and the track in on the other.
    /// A track still fading out on the other channel is simply brought back.
    /// </summary>
    private void Crossfade(Channel[] pair, ref int cur, string? track, float db,
                           float fade, bool fromStart = false)
    {
        // The fade is clamped to at least 0.05 s, so the rate is at most 20 per second; a 3 s fade
        // gives about 0.333 level per second.
        float rate = 1f / Mathf.Max(fade, 0.05f);
        Channel other = pair[cur ^ 1];
        // The other channel still holding this track and still playing means it is mid fade-out;
        // reversing both fades avoids a restart and a jump to a new random offset.
        if (track is not null && other.Track == track && other.P.Playing)
        {
            pair[cur].Target = 0f;
            pair[cur].Rate = rate;
            // Flipping cur before the return keeps cur pointing at the channel that is fading in,
            // so the next crossfade fades this one out.
            cur ^= 1;
            other.Target = 1f;
            other.Rate = rate;
            return;
        }
        // The current channel always fades out, even when the new track is null or fails to load,
        // so an unknown mood or a missing file ends in silence.
        pair[cur].Target = 0f;
        pair[cur].Rate = rate;
        if (track is null) return;
        AudioStream? s = LoopStream(track);
        if (s is null) return;
        // The flip happens only once a stream is loaded; with no stream, cur stays put and the
        // next call fades the same channel again.
        cur ^= 1;
        Channel next = pair[cur];
        // The incoming channel may still hold a nearly faded old track; Stop replaces it outright
        // before the new stream starts at level 0.
        next.P.Stop();
        next.P.Stream = s;
        next.Track = track;
        next.Gain = Mathf.DbToLinear(db);
        next.Level = 0f;
        next.Target = 1f;
        next.Rate = rate;
        next.P.VolumeDb = -80f;
        float offset = fromStart
            ? 0f
            : (float)(System.Random.Shared.NextDouble() * System.Math.Max(0, s.GetLength() - 5));
        next.P.Play(offset);
    }

    /// <summary>
    /// Battle layer. On top of the exploration track, never instead of it,
    /// so a fight does not restart the music bed.
    /// </summary>
    public void SetCombat(bool on)
    {
        // No combat layer in the menu, at Erlik or in the border war:
        // those moods carry their own arrangement.
        if (Mood is MusicMood.Menu or MusicMood.Erlik or MusicMood.War) on = false;
        // Turning combat on counts only on an off-to-on change.
        if (on == _combatOn) return;
        _combatOn = on;
        if (on) _combatStarts++;
        _combat.Target = on ? 1f : 0f;
        // Charge up over a second and a half; relax over five.
        _combat.Rate = on ? 1f / 1.5f : 1f / 5f;
        if (on && !_combat.P.Playing)
        {
            AudioStream? s = LoopStream("music/combat_layer");
            // If the stream is missing, combat still counts as on, but nothing plays.
            if (s is null) return;
            _combat.P.Stream = s;
            _combat.Track = "music/combat_layer";
            // -3 dB under the exploration row. Additive layer, not a song.
            _combat.Gain = Mathf.DbToLinear(-3f);
            // A layer still fading out keeps playing and only turns back up, with no new offset.
            _combat.P.Play((float)(System.Random.Shared.NextDouble() * System.Math.Max(0, s.GetLength() - 5)));
        }
    }

    // ---- weather --------------------------------------------------------

    /// <summary>Rain and fog targets 0..1. Muffle 0..1 is how much roof is
    /// overhead: it lowers the rain bed and low-passes the rain bus.</summary>
    public void SetWeather(float rain, float fog, float muffle = 0f)
    {
        _weatherRain = Mathf.Clamp(rain, 0f, 1f);
        _weatherFog = Mathf.Clamp(fog, 0f, 1f);
        // The 0.7 power lifts light rain; 0.25 comes out near 0.38. A full roof keeps 30 percent
        // of the bed.
        WeatherTarget(_rain, "ambient/amb_yagmur",
            Mathf.Pow(_weatherRain, 0.7f) * (1f - 0.7f * muffle), -2f);
        // Fog over rain would double up; fade the fog bed by the rain.
        WeatherTarget(_fog, "ambient/amb_sis",
            _weatherFog * (1f - _weatherRain), -1f);

        // Roof low-pass: full rain over open ground, under a roof the drips
        // stay but read as distant rustle instead of a storm over your head.
        muffle = Mathf.Snapped(Mathf.Clamp(muffle, 0f, 1f), 0.02f);
        // _rainMuffle starts at -1, so the first call always sets the filter.
        if (muffle == _rainMuffle) return;
        _rainMuffle = muffle;
        int idx = AudioServer.GetBusIndex(RainBus);
        if (idx < 0 || AudioServer.GetBusEffectCount(idx) == 0) return;
        AudioServer.SetBusEffectEnabled(idx, 0, muffle > 0f);
        if (AudioServer.GetBusEffect(idx, 0) is AudioEffectLowPassFilter lpf)
            lpf.CutoffHz = Mathf.Lerp(16000f, 650f, Mathf.Sqrt(muffle));
    }

    private float _weatherRain, _weatherFog, _rainMuffle = -1f;

    private static void WeatherTarget(Channel ch, string track, float target, float db)
    {
        ch.Target = target;
        // A bed that is already playing only gets a new target; a zero target starts nothing.
        if (target <= 0.001f || ch.P.Playing) return;
        AudioStream? s = LoopStream(track);
        if (s is null) return;
        ch.P.Stream = s;
        ch.Track = track;
        ch.Gain = Mathf.DbToLinear(db);
        ch.Level = 0f;
        ch.P.VolumeDb = -80f;
        ch.P.Play((float)(System.Random.Shared.NextDouble() * System.Math.Max(0, s.GetLength() - 2)));
    }

    public string WeatherSummary =>
        $"yağmur={_weatherRain:0.00} (düzey {_rain?.Level ?? 0:0.00}) " +
        $"sis={_weatherFog:0.00} (düzey {_fog?.Level ?? 0:0.00})";

    // ---- lifecycle ------------------------------------------------------

    /// <summary>Returning to the main menu: stop the campaign and fall quiet.</summary>
    public void EnterMenu()
    {
        SetMusic(MusicMood.Menu, 2.5f);
        SetAmbient(AmbientMood.None, 2f);
        SetWeather(0f, 0f, 0f);
        SetCombat(false);
        SetIndoor(false);
        Duck(1f);
    }

    /// <summary>Single-line readout for the playtest log.</summary>
    public string Summary => $"müzik={Mood} ortam={Ambient} " +
        $"geçişler={string.Join(">", _moods)} " +
        $"savaş_katmanı={_combatStarts}× çalınan={Played} " +
        $"kesilen={Stolen} uzak={Culled} " +
        $"yüklenen={Cache.Count(c => c.Value is not null)} " +
        $"eksik={Cache.Count(c => c.Value is null)}";

    /// <summary>Lowers music and ambience; 1 is full level.</summary>
    public void Duck(float level) => _duckTarget = Mathf.Clamp(level, 0f, 1f);
    private float _duck = 1f, _duckTarget = 1f, _combatDuck = 1f;

    /// <summary>Reverberation effect on the effect bus.</summary>
    public void SetIndoor(bool on)
    {
        int idx = AudioServer.GetBusIndex(SfxBus);
        if (idx >= 0 && AudioServer.GetBusEffectCount(idx) > 0
            && AudioServer.IsBusEffectEnabled(idx, 0) != on)
            AudioServer.SetBusEffectEnabled(idx, 0, on); // FX0 = reverberation
    }

    private readonly List<string> _moods = [];
    private float _eagleTimer = 25f;

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // Ducking falls at 1.5 per second and recovers at 0.4, so a dip comes in fast and eases
        // back out over about 2.5 s.
        _duck = Mathf.MoveToward(_duck, _duckTarget, dt * (_duckTarget < _duck ? 1.5f : 0.4f));
        // Combat lowers the music bed toward 0.6 at 0.25 per second, which takes about 1.6 s; the
        // combat layer itself is scaled only by _duck.
        _combatDuck = Mathf.MoveToward(_combatDuck, _combatOn ? 0.6f : 1f, dt * 0.25f);
        float d = _duck * _combatDuck;
        // Channels are built in _Ready; until then there is nothing to step.
        if (_music[0] is null) return;
        foreach (Channel c in _music) c.Step(dt, d);
        // Ambience ducks only halfway: at _duck 0 the beds still play at 0.5.
        float bed = Mathf.Lerp(0.5f, 1f, _duck);
        float weather = Mathf.Max(_weatherRain, 0.6f * _weatherFog);
        // Heavy rain lowers the base bed by up to 45 percent. Rain 1 gives bed × 0.55.
        foreach (Channel c in _ambient) c.Step(dt, bed * (1f - 0.45f * _weatherRain));
        // The birds and wind layer yields to fog as well as rain. Fog 1 with no rain gives a
        // weather value of 0.6 and a scale of 1 − 0.48 = 0.52.
        foreach (Channel c in _layer) c.Step(dt, bed * (1f - 0.8f * weather));
        _rain.Step(dt, bed);
        _fog.Step(dt, bed);
        // A raptor now and then over the day steppe.
        _eagleTimer -= dt;
        if (_eagleTimer <= 0f)
        {
            // The next eagle check comes 45 to 105 s later, whether or not this one plays.
            _eagleTimer = 45f + (float)System.Random.Shared.NextDouble() * 60f;
            if (Ambient == AmbientMood.SteppeDay && _duck > 0.9f && weather < 0.3f)
                Play(EagleFar, -15f, AmbientBus, 1f, 0.06f);
        }
        _combat.Step(dt, _duck);
    }

    private const string EagleFar = "rec_eagle_far_1|rec_eagle_far_2|rec_eagle_far_3";

    /// <summary>A looping campfire sound as a 3D voice under the parent,
    /// started at a random point of the loop.</summary>
    public static AudioStreamPlayer3D? FireLoop(
        Node3D parent, float volumeDb = -4f, string name = "sfx/rec_campfire",
        float unitSize = 5f, float maxDistance = 38f)
    {
        AudioStream? s = LoopStream(name);
        if (s is null) return null;
        var p = new AudioStreamPlayer3D
        {
            Name = "AtesSesi", Stream = s, Bus = SfxBus, VolumeDb = volumeDb,
            UnitSize = unitSize, MaxDistance = maxDistance,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            AttenuationFilterCutoffHz = 7000f,
        };
        parent.AddChild(p);
        float offset = (float)(System.Random.Shared.NextDouble() * System.Math.Max(0, s.GetLength() - 1));
        // Playing before the node is in the tree does not start it, so the start is deferred until
        // the node enters.
        if (p.IsInsideTree()) p.Play(offset); else p.TreeEntered += () => p.Play(offset);
        return p;
    }

    /// <summary>One faded player: Level moves toward Target at Rate per second.</summary>
    private sealed class Channel
    {
        public readonly AudioStreamPlayer P;
        public float Level;
        public float Target;
        public string? Track;
        public float Rate = 0.5f;
        public float Gain = 1f;

        public Channel(AudioStreamPlayer p, Node owner)
        {
            P = p;
            P.VolumeDb = -80f;
            owner.AddChild(P);
        }

        public void Step(float dt, float scale)
        {
            Level = Mathf.MoveToward(Level, Target, Rate * dt);
            // Once a channel has fully faded out it stops and forgets its track, so the
            // other-channel check in Crossfade cannot bring back a silent player.
            if (Level <= 0.0001f && Target <= 0f)
            {
                if (P.Playing) P.Stop();
                Track = null;
                return;
            }
            // The volume floor is 1e-5 linear, which is -100 dB, so a zero product never reaches
            // LinearToDb.
            P.VolumeDb = Mathf.LinearToDb(Mathf.Max(Level * Gain * scale, 1e-5f));
        }
    }
}
