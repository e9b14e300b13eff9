using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// Meşalelerin çıtırtısı.
///
/// Bu düğüm sahnedeki FlickerLight ışıklarını tarıyor. Kameraya 15 m içindeki
/// en yakın 3 tanesine birer döngüsel çıtırtı sesi iliştiriyor. Sesin şiddeti
/// ışığın parıltı zarfını takip ediyor.
/// Enerji düştükten sonra yeniden yükselince bir fitil patlaması çalınıyor.
/// Aynı ses için bir sonraki patlamaya kadar 3 sn'lik bir soğuma var.
public partial class TorchCrackle : Node
{
    /// <summary>
    /// Three voices at most: _players, _bound, _dipped and _popAt are parallel arrays indexed by
    /// voice slot, and a null _bound entry marks a free slot.
    /// </summary>
    private const int Voices = 3;
    private const float Range = 15f;
    private const float BaseDb = -12f;

    private readonly List<FlickerLight> _lights = new();
    private readonly AudioStreamPlayer3D[] _players = new AudioStreamPlayer3D[Voices];
    private readonly FlickerLight?[] _bound = new FlickerLight?[Voices];
    private readonly bool[] _dipped = new bool[Voices];
    private readonly double[] _popAt = new double[Voices];
    private double _scan = 0.5, _match, _level, _t;
    private bool _logged;

    public int Active => _bound.Count(l => l != null);
    public int LightCount => _lights.Count;
    public int Pops { get; private set; }

    /// Testin ölçeceği şey: dB ve enerji oranı — aynı zarf
    /// yanlış yere bağlanırsa ikisi birlikte çıkar.
    public (float Db, float Ratio)? Sample
    {
        get
        {
            // Only slot 0 is sampled, so Sample is null until that slot is bound even if other
            // slots play.
            var l = _bound[0];
            if (l == null || _players[0] is not { } p) return null;
            // The same ratio as in _Process, with the base clamped to 0.01 so a zero base energy
            // cannot divide by zero.
            return (p.VolumeDb, l.LightEnergy / Mathf.Max(l.BaseEnergy, 0.01f));
        }
    }

    public override void _Ready()
    {
        if (!ResourceLoader.Exists("res://assets/audio/sfx/torch_crackle.ogg"))
        {
            SetProcess(false);
            return;
        }
        for (var i = 0; i < Voices; i++)
        {
            var stream = Audio.Stream("torch_crackle");
            // If the stream fails on any voice, processing stops for good and the players already
            // added stay silent.
            if (stream == null) { SetProcess(false); return; }
            if (stream is AudioStreamOggVorbis v) v.Loop = true;
            var p = new AudioStreamPlayer3D
            {
                Name = $"Citirti_{i}",
                Stream = stream,
                Bus = "SFX",
                VolumeDb = -80,
                UnitSize = 3f,
                MaxDistance = 24f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                // Çıtırtı yüksek frekanslı — uzaktayken tizleri kısılıyor.
                AttenuationFilterCutoffHz = 8000f,
            };
            AddChild(p);
            _players[i] = p;
        }
    }

    public override void _Process(double delta)
    {
        _t += delta;
        if (!_logged && _t > 6 && Net.I.AutoTest is { } at && Active > 0)
        {
            _logged = true;
            var s = Sample;
            at.Log($"Meşale çıtırtısı: {LightCount} ışık, {Active} bağlı, ilk: " +
                $"{s?.Db:0.0} dB / enerji oranı {s?.Ratio:0.00}");
        }
        // Oyun başlarken meşaleler henüz sahneye inmeyebilir — bir kez taramak
        // sonsuza dek "ışık yok" demekti. Elimizde ışık yokken (0.5 sn) sık
        // tara; ışıklar bulununca seyrek tara (20 sn).
        if ((_scan -= delta) <= 0)
        {
            // The interval is chosen from the previous scan's count, so after lights first appear
            // one more 0.5 s scan runs before the 20 s rhythm starts.
            _scan = _lights.Count == 0 ? 0.5 : 20;
            _lights.Clear();
            foreach (var n in GetTree().Root.FindChildren("*", "OmniLight3D", true))
                if (n is FlickerLight l && GodotObject.IsInstanceValid(l) && l.IsInsideTree())
                    _lights.Add(l);
        }
        if (_lights.Count == 0) return;
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return;

        if ((_match -= delta) <= 0)
        {
            _match = 0.4;
            Match(cam.GlobalPosition);
        }
        // Ses zarfı her karede değil, 50 ms'de bir güncelleniyor.
        if ((_level -= delta) > 0) return;
        _level = 0.05;

        for (var i = 0; i < Voices; i++)
        {
            if (_bound[i] is not { } l || _players[i] is not { } p) continue;
            if (!GodotObject.IsInstanceValid(l) || !l.IsInsideTree()) { Unbind(i); continue; }
            var ratio = l.LightEnergy / Mathf.Max(l.BaseEnergy, 0.01f);
            // Oran → dB: eşlemeyi tek yerde tutuyorum.
            p.VolumeDb = BaseDb + 24f * Mathf.Log(Mathf.Clamp(ratio, 0.25f, 1.5f)) / 2.302585f;
            // Çatır anında perde hafif yükselsin — fitil sıçraması kulağa,
            // sesin kendisine eklenmiş ayrı bir tiz yerine bu geliyor
            p.PitchScale = 0.97f + 0.06f * Mathf.Clamp(ratio - 0.6f, 0f, 0.6f);
            // Between 0.72 and 0.9 the dip flag is kept, so a slow rise still pops once it crosses
            // 0.9.
            if (ratio < 0.72f) _dipped[i] = true;
            // Patlama: enerji düştükten sonra 0.9'un üstüne çıkarken, son patlamadan 3 sn geçtiyse
            else if (_dipped[i] && ratio > 0.9f && _t > _popAt[i])
            {
                _dipped[i] = false;
                // The cooldown starts even when PlayAt fails, so Pops counts only pops that
                // actually played.
                _popAt[i] = _t + 3;
                if (Audio.I?.PlayAt(l.GlobalPosition, "torch_pop_1|torch_pop_2", -14f, 1f, 0.1f) == true) Pops++;
            }
        }
    }

    private void Match(Vector3 at)
    {
        var near = _lights
            .Where(l => GodotObject.IsInstanceValid(l) && l.IsInsideTree())
            .Where(l => l.GlobalPosition.DistanceTo(at) < Range)
            .OrderBy(l => l.GlobalPosition.DistanceSquaredTo(at))
            .Take(Voices)
            .ToList();
        for (var i = 0; i < Voices; i++)
            if (_bound[i] is { } l && !near.Contains(l)) Unbind(i);
        foreach (var l in near)
        {
            // Lights already bound keep their slot and playback position, which avoids restarting
            // their loop every 0.4 s.
            if (_bound.Contains(l)) continue;
            int i = Array.IndexOf(_bound, null);
            if (i < 0) break;
            if (_players[i] is not { } p) return;
            _bound[i] = l;
            _dipped[i] = false;
            p.GlobalPosition = l.GlobalPosition;
            p.VolumeDb = BaseDb;
            // A random start offset keeps several torches from crackling in lockstep; the offset
            // is at least 0.1 s even for very short streams.
            if (p.IsInsideTree()) p.Play((float)(Random.Shared.NextDouble() * Math.Max(0.1, p.Stream.GetLength() - 0.2)));
        }
    }

    private void Unbind(int i)
    {
        _bound[i] = null;
        if (_players[i] is not { } p) return;
        p.Stop();
        p.VolumeDb = -80;
    }
}
