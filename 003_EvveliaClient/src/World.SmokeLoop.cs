/*
 * Runs a scripted self-test of the client, one frame at a time. SmokeStep advances the shared
 * smoke clock and walked distance, then dispatches on _smokePhase to a phase handler; any non-zero
 * move it returns is passed through SmokeRoute so that, on map 1, the walk goes through a camp
 * gate instead of across the fence. The Social phase steps a counter through chat, party and
 * screenshot actions, then picks the next phase from the AutoTest mode flags. The Fight phase
 * chases and attacks the nearest live wolf, and a kill switches to Loot, which opens and empties
 * the nearest loot entity before moving on to Shop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Returns an XZ offset from _pos, not a unit vector, toward goal or toward a gate waypoint.
    /// Only the first fence in the list that separates _pos from goal is handled, because the loop
    /// returns from inside.
    /// </summary>
    Vector3 SmokeRoute(Vector3 goal)
    {
        // Drops the height so that every fence and gate distance is measured on the ground plane.
        static Vector3 Flat(Vector3 t) => new(t.X, 0, t.Z);
        Vector3 direct = goal - _pos;
        direct.Y = 0;
        if (Net.I.MapId != 1)
            return direct;
        foreach (Vector3 center in new[] { new Vector3(64, 0, 64), new Vector3(448, 0, 448) })
        {
            bool inside = Flat(_pos - center).Length() < CampFenceRadius;
            // A fence matters only when exactly one of _pos and goal lies within CampFenceRadius
            // of its centre.
            if (inside == (Flat(goal - center).Length() < CampFenceRadius)) continue;
            float best = 0;
            float bestLength = float.MaxValue;
            // Picks the gate angle with the shortest path from _pos to the gate point on the fence
            // and then to goal. If CampGates has no entries, best stays at angle 0.
            foreach (float angle in CampGates)
            {
                Vector3 n0 = new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                float total = Flat(center + n0 * CampFenceRadius - _pos).Length() +
                              Flat(goal - (center + n0 * CampFenceRadius)).Length();
                if (total < bestLength) { best = angle; bestLength = total; }
            }
            Vector3 n = new(Mathf.Cos(best), 0, Mathf.Sin(best));
            // The waypoints sit 2.5 units outside and 2.5 units inside the fence, along the gate
            // direction.
            Vector3 outside = center + n * (CampFenceRadius + 2.5f);
            Vector3 inward = center + n * (CampFenceRadius - 2.5f);
            Vector3 fromCenter = Flat(_pos - center);
            float loadAngle = Mathf.Atan2(fromCenter.Z, fromCenter.X);
            // Counts as on the gate when within 0.12 rad of the gate angle and within 2.8 units of
            // the fence radius. For example, standing on the outside waypoint is 2.5 units off the
            // radius, so it passes the radius check.
            bool onGate = Mathf.Abs(Mathf.AngleDifference(loadAngle, best)) < 0.12f &&
                          Mathf.Abs(fromCenter.Length() - CampFenceRadius) < 2.8f;
            // On the gate, head for the waypoint on the far side; off it, first reach the waypoint
            // on the near side.
            Vector3 wp = onGate ? (inside ? outside : inward)
                                : (inside ? inward : outside);
            // Within 0.6 units of the near waypoint but failing the angle check, skip straight to
            // the far waypoint so the walk does not stall there.
            if (!onGate && Flat(wp - _pos).Length() < 0.6f)
                wp = inside ? outside : inward;
            return Flat(wp - _pos);
        }
        return direct;
    }

    /// <summary>
    /// Returns null, meaning no steering, when there is no AutoTest or it is Done.
    /// </summary>
    Vector3? SmokeStep(double delta)
    {
        var at = Net.I.AutoTest;
        if (at is not { Done: false }) return null;

        // Time and distance accumulate before the death and stats check, so they keep counting
        // while dead.
        _smokeTime += delta;
        _smokeWalked += _pos.DistanceTo(_smokeLastPos);
        _smokeLastPos = _pos;

        if (_dead || _stats is null) return null;

        // Shop and any phase not listed fall through to SmokeShop.
        Vector3? move = _smokePhase switch
        {
            SmokePhase.Social => SmokeSocial(at),
            SmokePhase.Fight => SmokeFight(at),
            SmokePhase.Loot => SmokeLoot(at),
            SmokePhase.Quest => SmokeQuest(at),
            SmokePhase.Goto => SmokeGoto(at),
            SmokePhase.Upgrade => SmokeUpgrade(at),
            SmokePhase.Craft => SmokeCraft(at),
            SmokePhase.Mount => SmokeMount(at),
            SmokePhase.Paths => SmokePaths(at),
            SmokePhase.Mail => SmokeMail(at),
            SmokePhase.Destan => SmokeDestan(at),
            SmokePhase.BoyBank => SmokeBoyBank(at),
            SmokePhase.Lfg => SmokeLfg(at),
            SmokePhase.Jump => SmokeJump(at),
            SmokePhase.Trade => SmokeTrade(at),
            SmokePhase.Visual => SmokeVisual(at),
            _ => SmokeShop(at),
        };
        // Only a non-zero move is rerouted. SmokeRoute takes an absolute goal, so the offset is
        // added back onto _pos first.
        return move is { } d && d != Vector3.Zero ? SmokeRoute(_pos + d) : move;
    }

    /// <summary>
    /// A step machine on _smokeSocialStep. _smokeSocialNext throttles the steps, and elapsed counts
    /// from _smokePhaseStart, which step 1 resets.
    /// </summary>
    Vector3? SmokeSocial(AutoTest at)
    {
        double elapsed = _smokeTime - _smokePhaseStart;
        if (_smokeTime < _smokeSocialNext) return null;
        string? partner = at.PartyWith;
        switch (_smokeSocialStep)
        {
            case 0:
                SubmitChat("Selam Ötüken! (duman testi)");
                at.Log("Sohbet: Söz kanalına yazıldı");
                _smokeSocialStep++;
                break;
            case 1:
                if (_chatOwnSayEchoes > 0)
                {
                    at.Log($"Sohbet yankısı geldi ({elapsed:0.0} sn)");
                    // With a partner go to the party step, otherwise to the screenshot walk (20)
                    // or to 99, which reaches the default branch.
                    _smokeSocialStep = partner != null ? 2 : at.Screenshots ? 20 : 99;
                    _smokePhaseStart = _smokeTime;
                }
                else if (elapsed > SmokeChatSeconds)
                {
                    at.Log("Sohbet yankısı gelmedi");
                    _smokeSocialStep = 99;
                }
                break;
            case 2:
                // A party with at least two members counts as formed.
                if (_social.Party?.Members is { Length: >= 2 })
                {
                    at.Log("Parti kuruldu: " + string.Join(", ", _social.Party.Members.Select(m => m.Name)));
                    _smokeSocialStep = 3;
                    _camera.Distance = 7.5f;
                    _camera.Pitch = 0.3f;
                }
                else if (elapsed > SmokePartySeconds)
                {
                    at.Log(partner + " ile parti kurulamadı");
                    _smokeSocialStep = 99;
                }
                else if (_smokeTime - _smokeInviteAt > 4)
                {
                    SubmitChat("/davet " + partner);
                    _smokeInviteAt = _smokeTime;
                }
                break;
            // Steps 3 to 8 send the six lines in order, 1.6 s apart, one per step. For example,
            // step 5 sends lines[2].
            case >= 3 and < 9:
                string[] lines =
                {
                    "/p Kurt sürüsü doğuda, toplanın!",
                    "Yurdun ocağı yanıyor, gelin ısının.",
                    "/f " + partner + " Arkamda kal, ben öne atılırım.",
                    "/h Ötüken'in kurtları uyansın!",
                    "/arkadaş " + partner,
                    "/t Ak Boylar, akşam yurtta toplanalım.",
                };
                SubmitChat(lines[_smokeSocialStep - 3]);
                _smokeSocialStep++;
                _smokeSocialNext = _smokeTime + 1.6;
                break;
            case 9:
                _smokeSocialStep++;
                _smokeSocialNext = _smokeTime + 1.5;
                // The screenshot task is not awaited, so the step machine keeps running while it
                // finishes.
                if (at.Screenshots) _ = SocialShots(at);
                break;
            case 10:
                if (_smokeTime - _smokeSocialNext < 6) break;
                if (_social.Party is not null) SubmitChat("/ayrıl");
                _smokeSocialStep = 99;
                break;
            case 20:
                // Walks toward a point offset by (2.5, 0, -2.5) from _smokeStart, but only in the
                // first 3 s of the phase and until within 0.3 units.
                Vector3 d = _smokeStart + new Vector3(2.5f, 0, -2.5f) - _pos;
                d.Y = 0;
                if (d.Length() > 0.3f && elapsed < 3) return d;
                if (elapsed > SmokeLingerSeconds) _smokeSocialStep = 99;
                break;
            default:
                // The first true flag in this order wins, and Fight is the fallback.
                if (at.QuestMode) SmokeEnter(SmokePhase.Quest, "görev");
                else if (at.UpgradeMode) SmokeEnter(SmokePhase.Upgrade, "demirci");
                else if (at.CraftMode) SmokeEnter(SmokePhase.Craft, "zanaat");
                else if (at.MountMode) SmokeEnter(SmokePhase.Mount, "binek");
                else if (at.PathsMode) SmokeEnter(SmokePhase.Paths, "yol");
                else if (at.MailMode) SmokeEnter(SmokePhase.Mail, "ulak");
                else if (at.DestanMode) SmokeEnter(SmokePhase.Destan, "destan");
                else if (at.BoyBankMode) SmokeEnter(SmokePhase.BoyBank, "boy ambarı");
                else if (at.LfgMode) SmokeEnter(SmokePhase.Lfg, "kurultay");
                else if (at.JumpMode) SmokeEnter(SmokePhase.Jump, "zıplama");
                else if (at.TradeMode) SmokeEnter(SmokePhase.Trade, "takas");
                else if (at.VisualMode) SmokeEnter(SmokePhase.Visual, "görsel");
                else SmokeEnter(SmokePhase.Fight, "savaş");
                break;
        }
        return null;
    }

    /// <summary>
    /// Puts back the camera distance and pitch that step 2 changed once the shots are done.
    /// </summary>
    async Task SocialShots(AutoTest at)
    {
        await at.Shot("09_sohbet", 0.4);
        _social.ToggleFriends();
        await at.Shot("10_parti", 0.6);
        _social.CloseFriends();
        _camera.Distance = 9f;
        _camera.Pitch = 0.4f;
    }

    Vector3? SmokeFight(AutoTest at)
    {
        // Any kill ends the fight. The target is cleared before looting.
        if (_kills > 0) // ganimet düştü
        {
            SelectTarget(0);
            SmokeEnter(SmokePhase.Loot, "ganimet");
            return null;
        }
        // Once a target has been picked, the fight gets SmokeFightSeconds. Before that, finding
        // one gets SmokeFindSeconds from the phase start.
        if (_smokeFightStart >= 0 && _smokeTime - _smokeFightStart > SmokeFightSeconds)
        {
            SmokeFinish(at, $"{SmokeFightSeconds} sn içinde kurt öldürülemedi");
            return null;
        }
        if (_smokeFightStart < 0 && _smokeTime - _smokePhaseStart > SmokeFindSeconds)
        {
            at.Finish(false, $"{SmokeFindSeconds} sn içinde Kara Kurt bulunamadı (görünen varlık: {_remotes.Count})");
            return null;
        }
        return FightNearestWolf(at);
    }

    Vector3? FightNearestWolf(AutoTest at)
    {
        var target = Find(_targetId);
        // Keeps the current target while it is a live kara_kurt. Otherwise it takes the nearest
        // live one among the remote avatars.
        if (target is null || target.Dead || target.TemplateId != "kara_kurt")
        {
            var alive = _remotes.Values.Select(r => r.Avatar)
                .Where(a => a.Kind == EntityKind.Monster && a.TemplateId == "kara_kurt" && !a.Dead)
                .OrderBy(a => a.Position.DistanceTo(_pos))
                .FirstOrDefault();
            if (alive is not null)
            {
                SelectTarget(alive.EntityId);
                if (_smokeFightStart < 0) _smokeFightStart = _smokeTime;
                at.Log($"Hedef: {alive.DisplayName} Sv {alive.Level} #{alive.EntityId}, uzaklık {alive.Position.DistanceTo(_pos):0.0} m");
                target = alive;
            }
        }
        // With no target, walks toward a field point chosen by the player's side.
        Vector3 fieldGoal = MySide == Side.BozkurtBoylari ? new Vector3(397, 0, 420)
                                                   : new Vector3(115, 0, 92);
        Vector3 goal = target?.Position ?? fieldGoal;
        // With a target, stops at the smaller of the attack range and the yildirim range, minus 1
        // and at least 1.5. For example, ranges 3 and 2 give 2 - 1 = 1, which is raised to 1.5.
        float stop = 2.0f;
        if (target is not null)
        {
            stop = _stats.AttackRange;
            var melee = _stats.Skills.FirstOrDefault(s => s.Id == "yildirim");
            if (melee is not null) stop = Math.Min(stop, melee.Range);
            stop = Math.Max(1.5f, stop - 1f);
        }
        Vector3 d = goal - _pos;
        d.Y = 0;
        if (d.Length() > stop) return d;
        if (target is null) return null;

        // Turns to face the target, taking Godot's forward as -Z.
        _yaw = Mathf.Atan2(-d.X, -d.Z);
        if (!_autoAttack) SetAutoAttack(true);
        double now = Clock;
        // Casts at most once per 0.6 s of smoke time, and only when no cast is running and the
        // global cooldown has passed.
        if (_smokeTime >= _smokeNextSkill && _castSkill is null &&
            now >= _gcdUntil && _stats.Skills.Length > 0)
        {
            float dist = d.Length();
            // Checks up to the first 10 skills. Skills with a non-zero QueueRanks entry come
            // first, and a missing entry reads as 0, so that skill sorts as unranked.
            foreach (int i in Enumerable.Range(0, Math.Min(_stats.Skills.Length, 10))
                         .OrderBy(i => _stats.QueueRanks.ElementAtOrDefault(i) is 0 ? 1 : 0))
            {
                var s = _stats.Skills[i];
                if (s.Locked || now < _cooldownUntil.GetValueOrDefault(s.Id)) continue;
                if (_mp < s.ManaCost) continue;
                // A Self skill fits only in icon-shot mode, and only if all its effects are
                // buff_damage.
                bool fits = s.Target switch
                {
                    SkillTarget.Enemy or SkillTarget.Ground => dist <= s.Range,
                    SkillTarget.Self => at.IconShots && s.Effects.All(e => e.Type == "buff_damage"),
                    _ => false,
                };
                if (!fits) continue;
                // Ground skills are aimed straight at the target's position; the others go through
                // their bar slot.
                if (s.Target == SkillTarget.Ground) SendSkill(s, 0, ToNet(target.Position));
                else UseSkillSlot(i);
                at.Log($"Yetenek: {s.Name}");
                // Takes the combat HUD shots on the second offensive cast and the skill-bar shots
                // on the third self cast.
                if (at.IconShots && s.Target != SkillTarget.Self && ++_smokeCombatCasts == 2)
                {
                    at.ShotOnce("80_hud_savas", 0.7);
                    at.UiShot("120_cubuk_savas", 0.35);
                }
                if (at.IconShots && s.Target == SkillTarget.Self && ++_smokeSelfCasts == 3)
                {
                    _tutorial?.QueueFree(); _tutorial = null;
                    at.ShotOnce("34_yetenek_cubugu", 0.9);
                    at.ShotOnce("81_yetenek_cubugu_bekleme", 0.5);
                    at.UiShot("120_cubuk_savas", 0.45);
                }
                // The break limits each attempt to one cast.
                _smokeNextSkill = _smokeTime + 0.6;
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// The whole loot phase shares one SmokeStepSeconds timeout counted from the phase start.
    /// </summary>
    Vector3? SmokeLoot(AutoTest at)
    {
        if (_smokeTime - _smokePhaseStart > SmokeStepSeconds)
        {
            SmokeFinish(at, "ganimet alınamadı (zaman aşımı)");
            return null;
        }
        // Locks onto the nearest loot entity once and waits while none is visible.
        if (_smokeLootId == 0)
        {
            var crate = _remotes.Values.Select(r => r.Avatar)
                .Where(a => a.Kind == EntityKind.Loot).OrderBy(a => a.Position.DistanceTo(_pos)).FirstOrDefault();
            if (crate is null) return null;
            _smokeLootId = crate.EntityId;
            at.Log($"Ganimet görüldü: #{crate.EntityId}, uzaklık {crate.Position.DistanceTo(_pos):0.0} m");
        }
        var lootAvatar = Find(_smokeLootId);
        // The locked loot entity disappearing is taken as a completed pickup, and the phase moves
        // on to Shop.
        if (lootAvatar is null)
        {
            at.Log($"Ganimet alındı: {_lootItemsTaken} eşya, +{_goldLooted} akçe");
            SmokeEnter(SmokePhase.Shop, "tüccar");
            return null;
        }
        Vector3 d = lootAvatar.Position - _pos;
        d.Y = 0;
        if (d.Length() > 2.0f) return d;
        // In screenshot mode the far shot comes first. The busy flag stops it from being started
        // again on every frame.
        if (at.Screenshots && !_smokeLootFarDone)
        {
            if (!_smokeLootFarBusy) SmokeLootFar(at, lootAvatar);
            return null;
        }
        if (!_smokeLootOpened)
        {
            OpenLoot(lootAvatar);
            _smokeLootOpened = true;
            at.ShotOnce("05_ganimet", 0.12);
            return null;
        }
        // Takes everything only once the open loot window shows this entity, and sends the take
        // only once.
        if (!_smokeTakeSent && _itemsUi.LootId == _smokeLootId)
        {
            at.Log($"Ganimet içeriği: {_itemsUi.Loot.Gold} akçe, " +
                   $"{string.Join(", ", _itemsUi.Loot.Items.Select(i => $"{_items.Template(i.TemplateId)?.Name ?? i.TemplateId}×{i.Quantity}"))}");
            _itemsUi.TakeAllLoot();
            _smokeTakeSent = true;
        }
        return null;
    }
}
