/*
 * Runs a staged smoke test: travel from map 1 through the "gok_yolu" portal to map 4, kill one
 * "kar_kurdu", optionally take screenshots of landmarks and the "yalmavuz_han" avatar, then return
 * through "otukene_donus" and confirm arrival back on map 1. Each call of Zone4Step handles only
 * the stage stored in at.Zone4Stage, so that counter is the state shared between calls and must be
 * advanced before a portal is used. Movement is done with "/gm ışınla" commands and then polling
 * _pos, and failures end the run either by throwing or by the trailing watchdog.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;


public partial class World
{
    /// <summary>
    /// Stage 0 and stage 1 end in a portal interaction and leave the next stage to a later call;
    /// stage 2 finishes the run and returns before the watchdog.
    /// </summary>
    async Task Zone4Step(AutoTest at)
    {
        // Gives the newly loaded scene two seconds to settle before map, layout and position are
        // read.
        await Wait(2.0);
        int map = Net.I.MapId;
        at.Phase = $"zone4:{at.Zone4Stage}:{map}";
        at.Log($"zone4 aşama {at.Zone4Stage}: {GameConstants.ZoneName(_enter.ZoneId)} (bölge {_enter.ZoneId}, harita {map}, tema {WorldBuilder.Layout.Theme}), konum {_pos}");
        switch (at.Zone4Stage)
        {
            case 0:
            {
                // Breaking here leaves the stage at 0, so the watchdog below fails the run unless
                // the stage moves on during its wait.
                if (map != 1) { Gm("/gm ışınla 66 70 1"); break; } // haritasına gelunmediyse işinlan

                // The player is levelled to 25 before the trip; the later wait for level 20 only
                // gives that change time to arrive and its result is ignored.
                Gm($"/gm seviye {_enter.Character.Name} 25");
                Gm("/gm ışınla 256 259");
                // Arrival counts as being within 3 m on the flat plane; the portal lookup is
                // repeated once the wait succeeds because WaitFor returns only a bool.
                bool arrived = await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(256, 0, 259)) < 3f, 8);
                var portal = await WaitFor(() => FindPortal("gok_yolu") != null, 6) ? FindPortal("gok_yolu") : null;
                if (!arrived || portal == null)
                    throw new InvalidOperationException("Gök Yolu geçidine varılamadı");
                await WaitFor(() => (_stats?.Level ?? 0) >= 20, 4);
                _camera.Yaw = 0f;
                _camera.Distance = 12f;
                _camera.Pitch = 0.3f;
                await at.Shot("78_gok_yolu", 1.5);
                // The stage is advanced before the portal is used so that whichever call runs on
                // the new map sees stage 1.
                at.Zone4Stage = 1;
                InteractPortal(portal);
                break;
            }
            case 1:
            {
                if (map != 4 || WorldBuilder.Layout.Theme != "gok")
                    throw new InvalidOperationException($"Bay Terek Yaylası bekleniyordu (harita {map}, tema {WorldBuilder.Layout.Theme})");
                // The landmark is accepted either at its fixed scene path or anywhere below this
                // node by name.
                if (GetNodeOrNull("Dunya/Engeller/BayTerek") == null && FindChild("BayTerek", true, false) == null)
                    throw new InvalidOperationException("Bay Terek kurulmadı");
                if (!await WaitFor(() => FindPortal("otukene_donus") != null, 8))
                    throw new InvalidOperationException("dönüş geçidi görülmedi");
                _camera.Yaw = 0.08f;
                _camera.Distance = 11f;
                _camera.Pitch = 0.18f;
                await at.Shot("75_yayla_gun", 2.5);

                // Kills are counted relative to this baseline, so kills made before this stage do
                // not count.
                int killsBefore = _kills;
                // Two kite points; kiteIndex toggles between 0 and 1 so a ranged character
                // teleports back and forth between them.
                var kite = new[] { new Vector3(96, 0, 176), new Vector3(96, 0, 202) };
                int kiteIndex = 0;
                Gm("/gm ışınla 96 176");
                await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, kite[0]) < 3f, 8);

                double deadline = Clock + 150;
                bool killed = false;
                bool shotTaken = false;
                // lastJump below zero means no jump has been made yet; it is reset on death so the
                // first jump after respawn is the long one again.
                double nextSkill = 0, nextLog = 0, nextHeal = 0, lastJump = -99;
                int misses = 0;
                // Melee is decided once for the whole fight: an AttackRange under 8, or 2 when
                // stats are missing.
                bool melee = (_stats?.AttackRange ?? 2f) < 8f;
                while (Clock < deadline && !killed)
                {
                    if (_kills > killsBefore) { killed = true; break; }
                    if (_dead)
                    {
                        lastJump = -99;
                        await Wait(0.5);
                        continue;
                    }
                    // A melee character below half health is healed by re-issuing the level
                    // command, at most once per second.
                    if (melee && _hp < _maxHp / 2 && Clock >= nextHeal)
                    {
                        nextHeal = Clock + 1;
                        Gm($"/gm seviye {_enter.Character.Name} 25");
                    }

                    var target = Find(_targetId);
                    // A new target is picked when there is no selection, it is dead, or it is not
                    // a "kar_kurdu"; the nearest live one wins.
                    if (target == null || target.Dead || target.TemplateId != "kar_kurdu")
                    {
                        target = _remotes.Values.Select(r => r.Avatar)
                            .Where(a => a.TemplateId == "kar_kurdu" && !a.Dead)
                            .OrderBy(a => FlatDistance.FlatDistanceTo(a.Position, _pos))
                            .FirstOrDefault();
                        if (target == null)
                        {
                            // After 10 consecutive empty searches, roughly 5 seconds at 0.5 s
                            // each, the kite pair switches side: points at X 96 move to X 160 and
                            // the reverse.
                            if (++misses == 10)
                            {
                                bool east = kite[0].X < 128f;
                                kite = east
                                    ? new[] { new Vector3(160, 0, 176), new Vector3(160, 0, 202) }
                                    : new[] { new Vector3(96, 0, 176), new Vector3(96, 0, 202) };
                                at.Log($"Sürü görünmüyor, {(east ? "doğu" : "batı")} sürüsüne geçiliyor");
                                Gm(east ? "/gm ışınla 160 176" : "/gm ışınla 96 176");
                                misses = 0;
                            }
                            await Wait(0.5);
                            continue;
                        }
                        misses = 0;
                        SelectTarget(target.EntityId);
                        at.Log($"Hedef: {target.DisplayName} Sv {target.Level} #{target.EntityId}, uzaklık {FlatDistance.FlatDistanceTo(target.Position, _pos):0.0} m");
                    }

                    float dist = FlatDistance.FlatDistanceTo(target.Position, _pos);
                    float range = _stats?.AttackRange ?? 2f;
                    // A melee character that is out of reach switches to any other live wolf
                    // already within range minus 0.5 m.
                    if (melee && dist > range - 0.5f)
                    {
                        var closer = _remotes.Values.Select(r => r.Avatar)
                            .Where(a => a.TemplateId == "kar_kurdu" && !a.Dead && FlatDistance.FlatDistanceTo(a.Position, _pos) <= range - 0.5f)
                            .OrderBy(a => FlatDistance.FlatDistanceTo(a.Position, _pos))
                            .FirstOrDefault();
                        if (closer != null)
                        {
                            target = closer;
                            dist = FlatDistance.FlatDistanceTo(target.Position, _pos);
                            SelectTarget(target.EntityId);
                        }
                    }
                    if (Clock >= nextLog)
                    {
                        nextLog = Clock + 3;
                        at.Log($"dövüş: can {_hp}/{_maxHp}, kurt {target.Hp}/{target.MaxHp} {dist:0.0} m, yakın kurt {_remotes.Values.Count(r => r.Avatar.TemplateId == "kar_kurdu" && !r.Avatar.Dead && FlatDistance.FlatDistanceTo(r.Avatar.Position, _pos) < 12f)}, menzil {range:0}");
                    }

                    // Distance to the nearest live wolf, or 99 when none is known, so an empty
                    // list never triggers kiting.
                    float nearest = _remotes.Values
                        .Where(r => r.Avatar.TemplateId == "kar_kurdu" && !r.Avatar.Dead)
                        .Select(r => FlatDistance.FlatDistanceTo(r.Avatar.Position, _pos))
                        .DefaultIfEmpty(99f)
                        .Min();
                    // A ranged character that has a wolf closer than 7 m teleports to the other
                    // kite point instead of attacking.
                    if (!melee && nearest < 7f)
                    {
                        kiteIndex = 1 - kiteIndex;
                        Gm(string.Create(CultureInfo.InvariantCulture, $"/gm ışınla {kite[kiteIndex].X:0} {kite[kiteIndex].Z:0}"));
                        await Wait(0.4);
                        continue;
                    }
                    if (melee && dist > range - 0.5f)
                    {
                        // Jumps are throttled: the first lands 10 m from the target on the
                        // player's side and starts a 6 s wait. Later jumps land at range minus 1.5
                        // m and set lastJump to Clock minus 3, so the next one comes after 3 s.
                        // Example: with range 2 the later jumps put the player 0.5 m from the
                        // target.
                        if (Clock - lastJump > 6)
                        {
                            var away = _pos - target.Position;
                            away.Y = 0f;
                            // If the player stands almost exactly on the target, an arbitrary
                            // direction is used so Normalized is not called on a zero vector.
                            var dir = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Right;
                            var dest = lastJump < 0
                                ? target.Position + dir * 10f
                                : target.Position + dir * (range - 1.5f);
                            Gm(string.Create(CultureInfo.InvariantCulture, $"/gm ışınla {dest.X:0.0} {dest.Z:0.0}"));
                            lastJump = lastJump < 0 ? Clock : Clock - 3;
                        }
                        await Wait(0.4);
                        continue;
                    }
                    // Repositions to range minus 3 m from the target when just out of reach; with
                    // range 10, a distance of 9.5 m moves the player to 7 m.
                    if (dist > range - 1f)
                    {
                        var dest = target.Position + (_pos - target.Position).Normalized() * (range - 3f);
                        Gm(string.Create(CultureInfo.InvariantCulture, $"/gm ışınla {dest.X:0.0} {dest.Z:0.0}"));
                        await Wait(0.5);
                        continue;
                    }

                    var toTarget = target.Position - _pos;
                    // Faces the target, with yaw 0 looking down negative Z, before auto-attack
                    // runs.
                    _yaw = Mathf.Atan2(-toTarget.X, -toTarget.Z);
                    if (!_autoAttack) SetAutoAttack(true, true);
                    double now = Clock;
                    // Skills are tried only when the 0.6 s skill throttle, any current cast and
                    // the global cooldown all allow it.
                    if (now >= nextSkill && _castSkill == null && now >= _gcdUntil && _stats is { } stats)
                    {
                        // Scans at most the first 10 slots and uses the first unlocked enemy skill
                        // that is in range, off cooldown and affordable.
                        for (int slot = 0; slot < Math.Min(stats.Skills.Length, 10); slot++)
                        {
                            var skill = stats.Skills[slot];
                            if (!skill.Locked && skill.Target == SkillTarget.Enemy && dist <= skill.Range
                                && now >= _cooldownUntil.GetValueOrDefault(skill.Id) && _mp >= skill.ManaCost)
                            {
                                UseSkillSlot(slot);
                                nextSkill = now + 0.6;
                                break;
                            }
                        }
                    }
                    // The combat screenshot is taken once, at the first moment the target is seen
                    // below full health.
                    if (!shotTaken && target.Hp < target.MaxHp)
                    {
                        shotTaken = true;
                        _camera.Distance = 10f;
                        _camera.Pitch = 0.3f;
                        at.ShotOnce("79_yayla_savas", 0.8);
                    }
                    await Wait(0.25);
                }

                // Auto-attack and the selection are cleared whether or not the kill happened,
                // before the failure is thrown.
                SetAutoAttack(false, true);
                SelectTarget(0L);
                at.Log($"Kar Kurdu {(killed ? "öldürüldü" : "ÖLDÜRÜLEMEDİ")}: öldürme {_kills - killsBefore}, ölüm {_deaths}");
                if (!killed)
                    throw new InvalidOperationException("150 sn içinde Kar Kurdu öldürülemedi");
                at.Zone4Kills = _kills - killsBefore;
                await Wait(1.0);

                // The landmark and boss screenshots are taken only when screenshots are enabled;
                // the boss not being found is logged, not treated as a failure.
                if (at.Screenshots)
                {
                    Gm("/gm ışınla 146 86");
                    await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(146, 0, 86)) < 3f, 8);
                    var toTree = new Vector3(128, 0, 52) - _pos;
                    _camera.Yaw = Mathf.Atan2(-toTree.X, -toTree.Z) + 0.2f;
                    _camera.Distance = 14f;
                    _camera.Pitch = 0.12f;
                    await at.Shot("76_bay_terek", 2.5);

                    Gm("/gm ışınla 108 46");
                    await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(108, 0, 46)) < 3f, 8);
                    var boss = await WaitFor(() => _remotes.Values.Any(r => r.Avatar.TemplateId == "yalmavuz_han"), 8)
                        ? _remotes.Values.Select(r => r.Avatar).First(a => a.TemplateId == "yalmavuz_han")
                        : null;
                    at.Log("Yedi Başlı Yalmavuz " + (boss == null ? "GÖRÜLMEDİ" : $"görüldü: Sv {boss.Level}, {boss.Position}"));
                    if (boss != null)
                    {
                        var toBoss = boss.Position - _pos;
                        _camera.Yaw = Mathf.Atan2(-toBoss.X, -toBoss.Z);
                        _camera.Distance = 9f;
                        _camera.Pitch = 0.1f;
                        await at.Shot("77_yalmavuz", 2.5);
                    }
                }

                // The stage is set to 2 before any return attempt, so that the call running after
                // the zone change does the final check.
                at.Zone4Stage = 2;
                // Waits for a respawn first, because teleports and the portal are used next.
                await WaitFor(() => !_dead, SmokeChatSeconds);
                // Up to three teleports to the return portal's area, each followed by up to 6 s of
                // waiting for arrival.
                for (int tries = 0; tries < 3 && FlatDistance.FlatDistanceTo(_pos, new Vector3(128, 0, 243)) >= 3f; tries++)
                {
                    Gm("/gm ışınla 128 243");
                    await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(128, 0, 243)) < 3f, 6);
                }
                var back = FindPortal("otukene_donus");
                if (back == null)
                    throw new InvalidOperationException("dönüş geçidi yok");
                // The portal is retried up to 8 times, 3 s apart, and the loop stops once this
                // node has left the tree or the test has finished.
                for (int tries = 0; tries < 8 && IsInstanceValid(this) && IsInsideTree() && !at.Done; tries++)
                {
                    InteractPortal(back);
                    await Wait(3.0);
                }
                break;
            }
            case 2:
            {
                if (map != 1) throw new InvalidOperationException($"Ötüken Eteği'ne dönülmeliydi (harita {map})");
                at.Finish(true, $"zone4 bölge_değişimi={Net.I.ZoneChanges} kar_kurdu={at.Zone4Kills} geçit_hatası={_instanceErrors}");
                return;
            }
        }

        // Watchdog: the run fails if, after SmokeStepSeconds, the stage has not moved on and the
        // test is still running on a live node.
        int stage = at.Zone4Stage;
        await Wait(SmokeStepSeconds);
        if (IsInstanceValid(this) && IsInsideTree() && at.Zone4Stage == stage && !at.Done)
            at.Finish(false, $"zone4: bölge değişmedi (aşama {stage})");
    }
}
