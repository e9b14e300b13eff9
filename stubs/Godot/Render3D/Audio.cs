// Stand-in for the Godot engine API (Godot 4 C#): AudioServer (a real bus table with effects),
// audio streams, AudioStreamPlayer/AudioStreamPlayer3D (playing state and clock only; no sound
// is decoded or mixed) and the audio effects the client uses.
namespace Godot;

/// <summary>The bus layout: bus 0 is "Master"; buses have a name, volume, send, mute
/// and an effect list with per-effect enabled flags. Nothing is mixed.</summary>
public static partial class AudioServer
{
    sealed class Bus
    {
        public string Name = "";
        public float VolumeDb;
        public string Send = "Master";
        public bool Mute;
        public readonly List<(AudioEffect Effect, bool Enabled)> Effects = new();
    }

    static readonly List<Bus> Buses = new() { new Bus { Name = "Master", Send = "" } };

    public static float PlaybackSpeedScale { get; set; } = 1;

    /// <summary>Setting the count adds buses named "New Bus", "New Bus 2"... or drops the last ones.</summary>
    public static int BusCount
    {
        get => Buses.Count;
        set
        {
            if (value < 1) { GD.PushError("set_bus_count: there is always at least the Master bus."); return; }
            while (Buses.Count > value) Buses.RemoveAt(Buses.Count - 1);
            while (Buses.Count < value) Buses.Add(new Bus { Name = UniqueName("New Bus") });
        }
    }

    static string UniqueName(string wanted, int except = -1)
    {
        string attempt = wanted;
        for (int n = 2; Buses.Where((b, i) => i != except).Any(b => b.Name == attempt); n++) attempt = wanted + " " + n;
        return attempt;
    }

    static Bus? At(int busIdx, string what)
    {
        if (busIdx >= 0 && busIdx < Buses.Count) return Buses[busIdx];
        GD.PushError($"{what}: bus index {busIdx} out of range ({Buses.Count} buses).");
        return null;
    }

    public static void AddBus(int atPosition = -1)
    {
        if (atPosition >= Buses.Count) atPosition = -1;
        else if (atPosition == 0) atPosition = Buses.Count > 1 ? 1 : -1;
        var bus = new Bus { Name = UniqueName("New Bus") };
        if (atPosition < 0) Buses.Add(bus);
        else Buses.Insert(atPosition, bus);
    }

    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName);

    public static void SetBusName(int busIdx, string name)
    {
        if (At(busIdx, "set_bus_name") is { } bus && bus.Name != name) bus.Name = UniqueName(name, busIdx);
    }

    public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (At(busIdx, "set_bus_volume_db") is { } b) b.VolumeDb = volumeDb; }
    public static float GetBusVolumeDb(int busIdx) => At(busIdx, "get_bus_volume_db")?.VolumeDb ?? 0;
    public static void SetBusSend(int busIdx, StringName send) { if (At(busIdx, "set_bus_send") is { } b) b.Send = send; }
    public static void SetBusMute(int busIdx, bool enable) { if (At(busIdx, "set_bus_mute") is { } b) b.Mute = enable; }

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        if (effect == null) { GD.PushError("add_bus_effect: the effect is null."); return; }
        if (At(busIdx, "add_bus_effect") is not { } bus) return;
        if (atPosition < 0 || atPosition >= bus.Effects.Count) bus.Effects.Add((effect, true));
        else bus.Effects.Insert(atPosition, (effect, true));
    }

    static bool ValidEffect(Bus? bus, int effectIdx, string what)
    {
        if (bus == null) return false;
        if (effectIdx >= 0 && effectIdx < bus.Effects.Count) return true;
        GD.PushError($"{what}: effect index {effectIdx} out of range ({bus.Effects.Count} effects).");
        return false;
    }

    public static int GetBusEffectCount(int busIdx) => At(busIdx, "get_bus_effect_count")?.Effects.Count ?? 0;

    public static AudioEffect? GetBusEffect(int busIdx, int effectIdx)
    {
        var bus = At(busIdx, "get_bus_effect");
        return ValidEffect(bus, effectIdx, "get_bus_effect") ? bus!.Effects[effectIdx].Effect : null;
    }

    public static void SetBusEffectEnabled(int busIdx, int effectIdx, bool enabled)
    {
        var bus = At(busIdx, "set_bus_effect_enabled");
        if (ValidEffect(bus, effectIdx, "set_bus_effect_enabled")) bus!.Effects[effectIdx] = (bus.Effects[effectIdx].Effect, enabled);
    }

    public static bool IsBusEffectEnabled(int busIdx, int effectIdx)
    {
        var bus = At(busIdx, "is_bus_effect_enabled");
        return ValidEffect(bus, effectIdx, "is_bus_effect_enabled") && bus!.Effects[effectIdx].Enabled;
    }
}

public partial class AudioStream : Resource
{
    /// <summary>The stream's length in seconds; 0 when unknown (nothing is decoded).</summary>
    public virtual double GetLength() => 0;
    internal virtual bool Loops => false;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public AudioStreamOggVorbis() { }
    public bool Loop { get; set; }
    internal override bool Loops => Loop;
}

/// <summary>Shared playing state of the stream players: playing only in the tree and with a
/// stream; the clock runs with the pitch, and a non-looping stream of known length finishes.</summary>
internal sealed class AudioPlayback
{
    public bool Playing, Paused;
    public double Position;

    public bool Start(Node owner, AudioStream? stream, float from)
    {
        if (!owner.IsInsideTree()) { GD.PushError("play: playback can only happen when the node is inside the scene tree."); return false; }
        if (stream == null) return false;
        Playing = true;
        Position = Math.Max(0, from);
        return true;
    }

    public void Stop() { Playing = false; Position = 0; }

    /// <summary>Advances the clock; true when a non-looping stream just reached its end.</summary>
    public bool Advance(AudioStream? stream, double delta, float pitch)
    {
        if (!Playing || Paused || stream == null) return false;
        Position += delta * Math.Max(0, pitch) * AudioServer.PlaybackSpeedScale;
        // For the stream classes here GetLength gives 0, so this returns false every time.
        // Playback then runs until it is stopped, and Finished is never emitted. Godot instead
        // ends a non-looping stream at its real length and emits finished.
        double len = stream.GetLength();
        if (len <= 0) return false;
        if (stream.Loops) { Position %= len; return false; }
        if (Position < len) return false;
        Playing = false;
        Position = 0;
        return true;
    }
}

public partial class AudioStreamPlayer : Node
{
    public event Action? Finished;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Finished = "Finished";
    }

    readonly AudioPlayback _playback = new();

    public AudioStreamPlayer() { }

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    /// <summary>
    /// This stub's setter takes any value, while Godot refuses a pitch scale of zero or less with
    /// an error. Advance clamps a negative pitch to 0, so with such a value the clock here simply
    /// stops.
    /// </summary>
    public float PitchScale { get; set; } = 1;
    public bool Autoplay { get; set; }
    /// <summary>
    /// The getter here returns whatever was stored. Godot's getter returns "Master" when the stored
    /// name matches no bus in AudioServer.
    /// </summary>
    public StringName Bus { get; set; } = "Master";

    public bool Playing
    {
        get => _playback.Playing;
        set { if (value) Play(); else Stop(); }
    }

    /// <summary>Starts playing (only inside the tree and with a stream, as in Godot).</summary>
    public void Play(float fromPosition = 0) => _playback.Start(this, Stream, fromPosition);
    public void Stop() => _playback.Stop();
    public void Seek(float toPosition) { if (_playback.Playing) _playback.Position = Math.Max(0, toPosition); }

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        if (Autoplay) Play();
    }

    private protected override void OnExitTree()
    {
        _playback.Stop();
        base.OnExitTree();
    }

    internal override void EngineProcess(double delta)
    {
        base.EngineProcess(delta);
        if (_playback.Advance(Stream, delta, PitchScale)) EmitSignal(nameof(Finished));
    }
}

public partial class AudioStreamPlayer3D : Node3D
{
    public enum AttenuationModelEnum : long { InverseDistance = 0, InverseSquareDistance = 1, Logarithmic = 2, Disabled = 3 }
    public enum DopplerTrackingEnum : long { Disabled = 0, IdleStep = 1, PhysicsStep = 2 }

    public event Action? Finished;

    public new class SignalName : Node3D.SignalName
    {
        public static readonly StringName Finished = "Finished";
    }

    readonly AudioPlayback _playback = new();

    public AudioStreamPlayer3D() { }

    public AudioStream? Stream { get; set; }
    public AttenuationModelEnum AttenuationModel { get; set; }
    public float VolumeDb { get; set; }
    public float UnitSize { get; set; } = 10;
    public float MaxDb { get; set; } = 3;
    /// <summary>
    /// As with AudioStreamPlayer, any value is stored here, whereas Godot rejects a pitch scale of
    /// zero or less.
    /// </summary>
    public float PitchScale { get; set; } = 1;
    public bool Autoplay { get; set; }
    public float MaxDistance { get; set; }
    public float PanningStrength { get; set; } = 1;
    public StringName Bus { get; set; } = "Master";
    public float AttenuationFilterCutoffHz { get; set; } = 5000;
    public float AttenuationFilterDb { get; set; } = -24;
    public DopplerTrackingEnum DopplerTracking { get; set; }

    public bool Playing
    {
        get => _playback.Playing;
        set { if (value) Play(); else Stop(); }
    }

    /// <summary>Starts playing (only inside the tree and with a stream, as in Godot).</summary>
    public void Play(float fromPosition = 0) => _playback.Start(this, Stream, fromPosition);
    public void Stop() => _playback.Stop();
    public void Seek(float toPosition) { if (_playback.Playing) _playback.Position = Math.Max(0, toPosition); }

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        if (Autoplay) Play();
    }

    private protected override void OnExitTree()
    {
        _playback.Stop();
        base.OnExitTree();
    }

    internal override void EngineProcess(double delta)
    {
        base.EngineProcess(delta);
        if (_playback.Advance(Stream, delta, PitchScale)) EmitSignal(nameof(Finished));
    }
}

public partial class AudioEffect : Resource { }

public partial class AudioEffectFilter : AudioEffect
{
    public enum FilterDB : long { Filter6Db = 0, Filter12Db = 1, Filter18Db = 2, Filter24Db = 3 }

    public AudioEffectFilter() { }
    public float CutoffHz { get; set; } = 2000;
    public float Resonance { get; set; } = 0.5f;
    public float Gain { get; set; } = 1;
    public FilterDB Db { get; set; }
}

public partial class AudioEffectLowPassFilter : AudioEffectFilter
{
    public AudioEffectLowPassFilter() { }
}

public partial class AudioEffectReverb : AudioEffect
{
    public AudioEffectReverb() { }
    public float PredelayMsec { get; set; } = 150;
    public float RoomSize { get; set; } = 0.8f;
    public float Damping { get; set; } = 0.5f;
    public float Spread { get; set; } = 1;
    public float Dry { get; set; } = 1;
    public float Wet { get; set; } = 0.5f;
}
