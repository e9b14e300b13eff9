using System;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Diğer oyuncuların yumuşak (interpolasyonlu) vekilleri. Vekil, iki sunucu
/// örneği arasında enterpolasyonla çizilir; son örnekten sonra kısa bir süre
/// son hızla kestirilir, sonrası dondurulur.
/// </summary>
public sealed class RemoteEntity
{
    /// <summary>En uzun kestirim süresi. Sonrası uydurma değil dondurmadır.</summary>
    public const float MaxExtrapolate = 0.05f;

    // Vekil gösterilen yönünü sunucunun yönüne yumuşakça çeker.
    public const float TurnRate = 32f;
    /// <summary>
    /// Samples stay in strictly rising time order, and only the newest 64 are kept.
    /// </summary>
    private readonly List<(double Time, Vector3 Pos, float Yaw, MoveState State)> _samples = new();
    private double _lastRender = double.NaN;
    /// <summary>
    /// NaN means no frame has been drawn yet, so the first Apply takes the target yaw directly.
    /// </summary>
    private float _shownYaw = float.NaN;
    private Vector3 _velocity;

    public RemoteEntity(EntityInfo info, Avatar avatar)
    {
        Avatar = avatar;
        Avatar.Position = World.ToGodot(info.Position);
        Avatar.Rotation = new Vector3(0f, info.Rotation, 0f);
        _shownYaw = info.Rotation;
        State = info.State;
    }

    public Avatar Avatar { get; }
    public MoveState State { get; private set; }

    /// <summary>Sunucu tick'i geldiğinde çağrılır.</summary>
    public void AddSample(double time, Vector3 pos, float yaw, MoveState state, double tickLength)
    {
        if (_samples.Count > 0)
        {
            var last = _samples[^1];
            // Equal or older times are dropped so that time order stays strict and t1 - t0 never
            // becomes negative.
            if (time <= last.Time) return; // sıra dışı

            // Uzun bir boşluktan sonra son konum bir tick öncesine kadar korunur,
            // böylece vekil boşluk boyunca kaymaz.
            double fillGap = time - last.Time;
            // With tickLength 0.05, any gap over 0.125 adds a hold sample at time - 0.05 that
            // repeats the last pose.
            if (fillGap > tickLength * 2.5)
                _samples.Add((time - tickLength, last.Pos, last.Yaw, last.State));
        }
        else
        {
            // For the first sample, the current avatar pose is placed one tick earlier so the
            // proxy glides in instead of jumping.
            _samples.Add((time - tickLength, Avatar.Position, Avatar.Rotation.Y, State));
        }
        _samples.Add((time, pos, yaw, state));
        if (_samples.Count > 64) _samples.RemoveRange(0, _samples.Count - 64);
    }

    /// <summary>Her karede çağrılır: render anını örneklere göre kurar.</summary>
    public void Update(double renderTime)
    {
        if (_samples.Count == 0) return;
        // The first frame gets dt 0; the cap of 0.25 keeps a long stall from finishing a turn in
        // one step.
        float dt = double.IsNaN(_lastRender) ? 0f : (float)Math.Clamp(renderTime - _lastRender, 0.0, 0.25);
        _lastRender = renderTime;
        // renderTime'ın gerisinde kalan kesimleri at.
        while (_samples.Count >= 2 && _samples[1].Time <= renderTime) _samples.RemoveAt(0);
        var (t0, p0, y0, s0) = _samples[0];
        if (_samples.Count == 1 || renderTime <= t0)
        {
            // Extrapolation goes at most 0.05 s past the last sample; when renderTime is before t0
            // it is 0.
            float back = (float)Math.Clamp(renderTime - t0, 0.0, MaxExtrapolate);
            var extrap = (s0 != MoveState.Idle && _samples.Count == 1) ? p0 + _velocity * back : p0;
            Apply(extrap, y0, s0, dt);
            return;
        }
        var (t1, p1, y1, s1) = _samples[1];
        // Kestirim için yatay hız, son iki örnekten.
        if (t1 > t0)
            _velocity = (p1 - p0) / (float)(t1 - t0);
        // Only horizontal speed is extrapolated, so height never drifts.
        _velocity.Y = 0f;
        // The move state switches halfway between the two samples.
        float t = (float)Math.Clamp((renderTime - t0) / (t1 - t0), 0.0, 1.0);
        Apply(p0.Lerp(p1, t),
              Mathf.LerpAngle(y0, y1, t),
              t < 0.5f ? s0 : s1,
              dt);
    }

    /// <summary>
    /// History is cleared, so the next AddSample restarts from this pose one tick earlier.
    /// </summary>
    public void Snap(Vector3 pos, float yaw)
    {
        _samples.Clear();
        _velocity = Vector3.Zero;
        _shownYaw = yaw;
        Apply(pos, yaw, MoveState.Idle, 0f);
    }

    /// <summary>Hedef yöne, dt ile sınırlı üstel dönüş.</summary>
    public static float TurnToward(float current, float target, float dt)
    {
        if (dt <= 0f) return current;
        // At dt 1/60, 1 - e^(-32/60) is about 0.41 of the remaining angle per frame, whatever the
        // frame rate.
        return Mathf.LerpAngle(current, target, 1f - Mathf.Exp(-dt * TurnRate));
    }

    private void Apply(Vector3 pos, float yaw, MoveState state, float dt)
    {
        // Yakın zamanda zıplamışsa vekil zemine oturtulur.
        if (Avatar.JumpRecent)
        {
            pos.Y = WorldBuilder.HeightAt(pos.X, pos.Z);
        }
        Avatar.Position = pos;
        _shownYaw = float.IsNaN(_shownYaw) ? yaw : TurnToward(_shownYaw, yaw, dt);
        Avatar.Rotation = new Vector3(0f, _shownYaw, 0f);
        Avatar.SetMoveState(state);
        State = state;
    }
}
