/*
 * Handles the client side of combat. OnCombatMessage sorts each incoming combat message by type
 * and updates the local player's stats, casts, cooldowns, auras, targets, deaths and respawns. It
 * also forwards visuals to whichever avatar Find returns for an entity id. Attack and skill
 * animations report an impact delay, and AtImpact holds back hit reactions, sounds, effects and
 * floating numbers until that moment. Every frame, ProcessCombat reads the shared dictionaries
 * (_casts, _auras, _targetOf, _cooldownUntil, _skillIndex) and the _gcdUntil time to redraw the
 * ground cursor, target frame, action bar and aura icons. The action bar is drawn only after a
 * PlayerStats message has set _stats and built _skillIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
	/// <summary>
	/// Requires _enter to be set. Local-player messages are recognised by comparing their ids with
	/// myId, and message types not listed here do nothing.
	/// </summary>
	private void OnCombatMessage(IMessage message)
	{
		var myId = _enter!.EntityId;
		switch (message)
		{
			case PlayerStats ps:
				// The previous stats are kept so the new skill list can be compared with the old
				// one, both to rebuild the book and to spot newly unlocked skills.
				var old = _stats;
				_stats = ps;
				_level = ps.Level; _xp = ps.Xp; _xpToNext = ps.XpToNext;
				(_hp, _maxHp, _mp, _maxMp) = (ps.Hp, ps.MaxHp, ps.Mp, ps.MaxMp);
				_player!.SetLevel(ps.Level);
				_player.SetHp(ps.Hp, ps.MaxHp);
				_skillIndex.Clear();
				// The index is rebuilt from scratch, so ids missing from the new list disappear.
				// If an id appears twice, its last position wins.
				for (var i = 0; i < ps.Skills.Length; i++) _skillIndex[ps.Skills[i].Id] = i;
				_hud!.Bar.PlayerLevel = ps.Level;
				_skillBook.SetLevel(ps.Level);
				_pathWindow!.SetLevel(ps.Level);
				_hud.SetSkills(ps.Skills);
				// Liste değiştiyse (ya da ilk yüklemeyse) yetenek kitabı yeniden kurulur.
				var book = old == null || old.Skills.Length != ps.Skills.Length
					|| old.Skills.Where((s, i) => s.Id != ps.Skills[i].Id || s.Locked != ps.Skills[i].Locked).Any();
				if (book) _skillBook.SetSkills(ps.Skills);
				if (old != null)
					for (var i = 0; i < ps.Skills.Length; i++)
					{
						// Skills are matched by id, not by slot, so an unlock is still caught if
						// the skill changed position. A skill that was not in the old list gives
						// null and is not counted as learned.
						var was = old.Skills.FirstOrDefault(s => s.Id == ps.Skills[i].Id);
						// Kilidi yeni açılan yetenek.
						if (was is { Locked: true } && !ps.Skills[i].Locked)
						{
							_hud.SkillLearned(ps.Skills[i].Id, ps.Skills[i].Name);
							_skillsLearned++;
							SmokeLog($"Yetenek açıldı: {ps.Skills[i].Name} (yuva {i + 1})");
						}
					}
				break;

			case Blink bl:
				OnBlink(bl);
				break;

			case VitalsUpdate vu:
				// Only the local player's vitals feed the HUD fields. Any entity's avatar that is
				// present gets its health bar updated.
				if (vu.EntityId == myId) (_hp, _maxHp, _mp, _maxMp) = (vu.Hp, vu.MaxHp, vu.Mp, vu.MaxMp);
				Find(vu.EntityId)?.SetHp(vu.Hp, vu.MaxHp);
				break;

			case CombatEvent ce:
				OnCombatEvent(ce);
				break;

			case CastStart cs:
				if (cs.CasterId == myId)
				{
					_castSkill = cs.SkillId;
					// The global cooldown starts when the cast begins, one second after the
					// current Clock.
					_gcdUntil = Clock + 1.0;
					_hud!.StartCast(SkillName(cs.SkillId), cs.CastTime);
				}
				Find(cs.CasterId)?.StartCast(SkillName(cs.SkillId) + (cs.Interruptible ? " — kesilebilir!" : ""), cs.CastTime, cs.SkillId);
				// The record holds the skill name, start time, duration and interruptible flag, so
				// a caster selected mid-cast can still show its remaining cast time.
				_casts[cs.CasterId] = (SkillName(cs.SkillId), Clock, cs.CastTime, cs.Interruptible);
				// Setting -1 makes UpdateTargetFrame see a mismatch on the next frame and redraw
				// the target's cast bar from _casts.
				if (cs.CasterId == _targetId) _castShownFor = -1;
				OnTelegraphCast(cs);
				AudioCastStart(cs);
				VfxCastStart(cs);
				if (cs.Interruptible) OnInterruptibleCast(cs);
				break;

			case CastInterrupted ci:
				Find(ci.CasterId)?.StopCast();
				Find(ci.CasterId)?.InterruptCastClip();   // faz 31: gövde kesilmiş hamleyi toparlar
				// Removing the record means no later refresh can bring this cast back onto the
				// target frame.
				_casts.Remove(ci.CasterId);
				// Kesilince hedef çubuğu kesilmiş büyüyü göstersin; yenileme onu
				// geri getirmesin.
				if (ci.CasterId == _targetId && ci.CasterId != myId)
				{
					_hud!.TargetCastInterrupted("Kesildi — " + Texts.SkillError(ci.Reason).TrimEnd('.'));
					_castShownFor = ci.CasterId;
				}
				EndTelegraph(ci.CasterId, 0.15);
				StopCastFx(ci.CasterId);
				// Only the reason "interrupt" counts as a kick; other reasons just end the cast.
				if (ci.Reason == "interrupt") OnCastKicked(ci);
				// Everything below this point resets the local player's own cast state.
				if (ci.CasterId != myId) break;
				_castSkill = null;
				_hud!.InterruptCast(Texts.SkillError(ci.Reason).TrimEnd('.'));
				break;

			case SkillUsed su:
				Find(su.CasterId)?.StopCast();
				// savurma animasyonun kendi hamlesi (faz 30/31: 'attack' gerçek
				// savurma); diğerleri yetenek animasyonu — vuruş anı karşı tarafla
				// aynı saatte
				var lead = su.SkillId == "attack"
					? 0f
					: Find(su.CasterId)?.PlaySkill(su.SkillId) ?? 0f;
				// Remove returns true only when a cast was recorded, so the target cast bar is
				// refreshed only if it might have been showing one.
				if (_casts.Remove(su.CasterId) && su.CasterId == _targetId) _castShownFor = -1;
				EndTelegraph(su.CasterId, 0.45, su.SkillId);
				AudioSkillUsed(su);
				// lead is 0 for "attack" or when the caster has no avatar, so in those cases the
				// effect fires at once.
				AtImpact(lead, () => VfxSkillUsed(su));
				if (su.CasterId != myId) break;
				if (_castSkill == su.SkillId) { _castSkill = null; _hud!.EndCast(); }
				else _gcdUntil = Clock + 1.0;   // anlık büyü GCD'yi başlatır
				var skill = _stats?.Skills.FirstOrDefault(s => s.Id == su.SkillId);
				// The cooldown is stored as an absolute Clock time: with Clock at 100 and a
				// cooldown of 8, the skill is ready at 108. Skills with zero cooldown, or missing
				// from _stats, get no entry.
				if (skill is { Cooldown: > 0 }) _cooldownUntil[su.SkillId] = Clock + skill.Cooldown;
				break;

			case Death d:
				OnDeath(d);
				break;

			case Respawn rs:
				OnRespawn(rs);
				break;

			case SkillError se:
				_skillErrors++;
				// GetValueOrDefault returns 0 the first time a code appears, so the count starts
				// at 1.
				_errorCodes[se.Code] = _errorCodes.GetValueOrDefault(se.Code) + 1;
				_hud!.Error(Texts.SkillError(se.Code));
				// A failed basic attack switches auto-attack off so it does not keep failing.
				if (se.SkillId == "attack") SetAutoAttack(false);
				// An invalid_target error with an empty skill id drops the current selection and
				// removes its highlight.
				if (se.SkillId == "" && se.Code == "invalid_target") { Find(_targetId)?.SetTargeted(false, false); _targetId = 0; }
				SmokeLog($"Yetenek hatası: '{se.SkillId}' {se.Code}");
				break;

			case XpGain xp:
				// Xp and XpToNext are absolute totals. Amount is only added to the session counter
				// and shown as floating text above the player.
				_xp = xp.Xp;
				_xpToNext = xp.XpToNext;
				_xpGained += xp.Amount;
				FloatingText.Spawn(this, _player!.GlobalPosition + Vector3.Up * (_player.Height + 0.9f),
					$"+{xp.Amount} deneyim", FloatKind.Xp);
				break;

			case LevelUp lu:
				Find(lu.EntityId)?.SetLevel(lu.Level);
				// Other entities only get their level label updated.
				if (lu.EntityId != myId) break;
				_level = lu.Level;
				_hud!.LevelUp(lu.Level);
				Sfx.Ui("ui_levelup", -5f, 1f);
				SmokeLog($"Seviye atlandı: {lu.Level}");
				break;

			case TargetUpdate tu:
				AudioTargetUpdate(tu);
				// _targetOf maps each entity to the entity it is targeting; a target id of 0 means
				// none and removes the entry.
				if (tu.TargetId == 0) _targetOf.Remove(tu.EntityId);
				else _targetOf[tu.EntityId] = tu.TargetId;
				break;

			case AuraApplied ap:
				// Auras are kept per target entity, and the list is created the first time it is
				// needed.
				if (!_auras.TryGetValue(ap.TargetId, out var list)) _auras[ap.TargetId] = list = new List<AuraState>();
				// A new aura replaces any existing aura of the same type on that target, whatever
				// its source. Its expiry is stored as Clock plus the duration.
				list.RemoveAll(a => a.Type == ap.AuraType);
				list.Add(new AuraState(ap.SourceId, ap.SkillId, ap.AuraType, Clock + ap.Duration, ap.Duration));
				AudioAura(ap);
				VfxAura(ap);
				// Zeroing the timer makes ProcessCombat rebuild the aura icons on the next frame
				// instead of waiting up to 0.25 s.
				_auraRefresh = 0;
				break;

			case AuraRemoved ar:
				// Removal goes by skill id, so every aura that skill placed on the target is
				// dropped.
				if (_auras.TryGetValue(ar.TargetId, out var half)) half.RemoveAll(a => a.SkillId == ar.SkillId);
				_auraRefresh = 0;
				break;
		}
	}

	/// <summary>
	/// Counts the event and updates the local player's health. It closes the source's telegraph for
	/// skill hits and plays the attacker's swing. The target's health bar drops at once, while its
	/// reaction, sound, effect and number wait for the impact delay.
	/// </summary>
	private void OnCombatEvent(CombatEvent ce)
	{
		var myId = _enter!.EntityId;
		_combatEvents++;
		if (ce.SourceId == myId && ce.Kind is CombatEventKind.Hit or CombatEventKind.Crit)
			_hitsDealt++;
		if (ce.TargetId == myId) _hp = ce.TargetHp;
		// Yetenek vurunca uyarı alanı kapansın.
		if (ce.SkillId != "attack")
			EndTelegraph(ce.SourceId, 0.45, ce.SkillId);

		// Saldıran kendi vuruşunu oynatır; kendine vuruş yok.
		var src = Find(ce.SourceId);
		var lead = 0f;
		// Self-targeted events and dodges play no attacker swing, so lead stays 0. The heal flag
		// picks the heal version of the animation.
		if (src != null && ce.SourceId != ce.TargetId
			&& ce.Kind != CombatEventKind.Dodge)
			lead = src.PlayAttack(ce.Kind == CombatEventKind.Heal);

		var target = Find(ce.TargetId);
		// If the target has no avatar, the event is still counted, but no visuals, test callback
		// or combat timestamp follow.
		if (target == null) return;
		// Can çubuğu hemen iner; beden tepkisi animasyonun vuruşunda.
		target.SetHp(ce.TargetHp);
		AtImpact(lead, () =>
		{
			// The timer can fire after the target node has been freed, so the callback checks it
			// first.
			if (!IsInstanceValid(target)) return;             // hâlâ gerçek nesne mi
			// The hit reaction plays only if the target survived; lethal hits leave the body to
			// the death handling.
			if (ce.Kind is CombatEventKind.Hit or CombatEventKind.Crit
				&& ce.TargetHp > 0)
				target.PlayHit();
			else if (ce.Kind == CombatEventKind.Dodge)
				target.PlayDodge();
			CombatSound(ce, target);
			VfxCombat(ce, target);
			CombatNumber(ce, target);
		});
		if (ce.SourceId == myId || ce.TargetId == myId) Net.I.AutoTest?.OnCombat(this);
		// Any non-heal event involving the local player, in either direction, stamps _lastCombatMs
		// with the engine tick count.
		if ((ce.SourceId == myId || ce.TargetId == myId)
			&& ce.Kind != CombatEventKind.Heal)
		{
			_lastCombatMs = Godot.Time.GetTicksMsec();
			if (_tutorial?.Visible == true && Net.I.AutoTest?.Screenshots == true)
				Net.I.AutoTest!.UiShot("154_egitim_karti_savas", 1.2);
		}
	}

	/// <summary>
	/// Runs act immediately when lead is under 0.02 s; otherwise it runs on a one-shot SceneTree
	/// timer, e.g. 0.35 s later for a lead of 0.35. The callback checks that World is still valid,
	/// because the timer can outlive it.
	/// </summary>
	private void AtImpact(float lead, Action act)
	{
		if (lead < 0.02f)
		{
			act();
			return;
		}
		GetTree().CreateTimer(lead).Timeout += () =>
		{
			if (IsInstanceValid(this)) act();
		};
	}

	private void CombatNumber(CombatEvent ce, Avatar target)
	{
		var a = _enter!.EntityId;
		// The text appears 1.15 units above the top of the target. Events involving the local
		// player are drawn full size, all others at 0.75.
		var at = target.GlobalPosition + Vector3.Up * (target.Height + 1.15f);
		var scale = ce.SourceId == a || ce.TargetId == a ? 1f : 0.75f;
		if (!GameSettings.DamageNumbers) return;
		switch (ce.Kind)
		{
			case CombatEventKind.Hit:
				// Damage taken by the local player uses a separate style from damage dealt.
				FloatingText.Spawn(this, at, ce.Amount.ToString(), ce.TargetId == a ? FloatKind.DamageTaken : FloatKind.Damage, scale);
				break;
			case CombatEventKind.Crit:
				FloatingText.Spawn(this, at, $"{ce.Amount}!", FloatKind.Crit, scale);
				break;
			case CombatEventKind.Heal:
				// Heals of zero show nothing.
				if (ce.Amount > 0) FloatingText.Spawn(this, at, $"+{ce.Amount}", FloatKind.Heal, scale);
				break;
			case CombatEventKind.Miss:
				FloatingText.Spawn(this, at, "Iska", FloatKind.Miss, scale);
				break;
			case CombatEventKind.Dodge:
				FloatingText.Spawn(this, at, "Sıyrıldı", FloatKind.Miss, scale);
				break;
		}
	}

	private void OnDeath(Death d)
	{
		var myId = _enter!.EntityId;
		// Sends no network message; it only tears down the dead entity's client-side state and
		// updates counters.
		var deadNode = Find(d.EntityId);
		StopCastFx(d.EntityId);
		// Dust and flash play only for a monster not already marked dead, so a repeated Death
		// message does not replay them.
		if (deadNode is { Dead: false } && deadNode.Kind == EntityKind.Monster)
		{
			deadNode.HitFlash(false);
			Vfx.DeathDust(deadNode.GlobalPosition, deadNode.Height, deadNode.BodyRadius, false);
		}
		deadNode?.SetDead(true);
		AudioDeath(d, deadNode);
		_auras.Remove(d.EntityId);
		if (_casts.Remove(d.EntityId) && d.EntityId == _targetId) _castShownFor = -1;   // öldü, iptal değil
		EndTelegraph(d.EntityId, 0.15);
		_targetOf.Remove(d.EntityId);
		// Otomatik saldırı ölen hedefe gitmesin.
		if (d.EntityId == _targetId && _autoAttack) SetAutoAttack(false);
		// Kills are counted only when the victim is a monster whose avatar is present.
		if (d.KillerId == myId && deadNode is { Kind: EntityKind.Monster })
		{
			_kills++;
			SmokeLog($"{deadNode.DisplayName} (Sv {deadNode.Level}) öldürüldü");
		}
		// The rest applies only when the local player died.
		if (d.EntityId != myId) return;

		_dead = true;
		_deaths++;
		_hp = 0;
		_castSkill = null;                                    // ölürken büyü bitsin
		SetAutoAttack(false);
		CancelGround();
		_hud!.ShowDeath(5.0);
		SmokeLog($"Öldün (öldüren #{d.KillerId})");
	}

	/// <summary>
	/// Only the local player's blink moves anything. The clamped server position replaces the
	/// predicted one.
	/// </summary>
	private void OnBlink(Blink bl)
	{
		if (bl.EntityId != _enter!.EntityId) return;   // başkasının ışınlanması
		_pos = Clamp(ToGodot(bl.Position));
		_yaw = bl.Rotation;
		_player!.Position = _pos;
		_player.Rotation = new Vector3(0, _yaw, 0);
		_pendingCorrection = Vector3.Zero;              // eski sekme izi sayılmasın
		// Pending correction, send history and last sent position are all reset together, so later
		// server corrections are not measured against pre-teleport positions.
		_sentHistory.Clear();
		_lastSentPos = _pos;
		_camera!.Follow(_pos);
		_blinks++;
		OnFireBlink();
		SmokeLog($"Atılma/sıçrama: {SkillName(bl.SkillId)} → ({_pos.X:0} / {_pos.Z:0})");
	}

	private void OnRespawn(Respawn rs)
	{
		// Without an avatar nothing happens, not even for the local player.
		var node = Find(rs.EntityId);
		if (node == null) return;
		AudioRespawn(rs.EntityId);
		if (rs.EntityId != _enter!.EntityId)   // başkasının dirilişi
		{
			if (_remotes.TryGetValue(rs.EntityId, out var remote))
				remote.Snap(ToGodot(rs.Position), rs.Rotation);
			node.SetDead(false);
			node.SetHp(rs.Hp, rs.MaxHp);
			return;
		}
		_dead = false;
		(_hp, _maxHp, _mp, _maxMp) = (rs.Hp, rs.MaxHp, rs.Mp, rs.MaxMp);
		_pos = Clamp(ToGodot(rs.Position));
		_yaw = rs.Rotation;
		_player!.Position = _pos;
		_player.Rotation = new Vector3(0, _yaw, 0);
		node.SetDead(false);
		node.SetHp(rs.Hp, rs.MaxHp);
		_pendingCorrection = Vector3.Zero;              // dirilişten sonra geçmiş düzeltmesi gelmesin
		_sentHistory.Clear();
		_lastSentPos = _pos;
		_camera!.Follow(_pos);
		// The local player's target is cleared on respawn.
		if (_targetId != 0) SelectTarget(0);
		_hud!.HideDeath();
		_hud.Flash("Yeniden doğdun.", 2f);
		SmokeLog($"Dirildi: ({_pos.X:0} / {_pos.Z:0})");
	}

	// Her karede: zemin imleci, oyuncu/hedef çerçeveleri, eylem çubuğu ve aura simgeleri.
	private void ProcessCombat(double delta)
	{
		var now = Clock;
		// While a ground skill is waiting for a spot, the circle follows the mouse. It turns blue
		// within the skill range plus a 1-unit tolerance and red beyond it: with range 30, a point
		// 30.8 away is still blue.
		if (_groundSkill is { } gs && MouseGround() is { } point)
		{
			_groundPoint = point;
			_groundCircle!.Position = point + new Vector3(0, 0.08f, 0);
			var inRange = FlatDistance.FlatDistanceTo(point, _pos) <= gs.Range + 1f;
			_groundMat!.SetShaderParameter("color", inRange
				? new Color(0.4f, 0.75f, 1f, 0.55f)
				: new Color(1f, 0.3f, 0.25f, 0.55f));
		}
		_hud!.SetPlayer(_enter!.Character.Name, _level, _hp, _maxHp, _mp, _maxMp, _xp, _xpToNext);
		UpdateTargetFrame(now);
		if (_stats != null) UpdateActionBar(now);
		// Aura icons are rebuilt every 0.25 s, or sooner when an aura message has zeroed the
		// timer.
		_auraRefresh -= delta;
		if (_auraRefresh <= 0)
		{
			_auraRefresh = 0.25;
			_hud.SetAuras(false, AuraViews(_enter.EntityId, now));
			// The target aura row stays empty when there is no target or when the target is the
			// local player, whose auras are already shown.
			_hud.SetAuras(true, _targetId == 0 || _targetId == _enter.EntityId
				? Array.Empty<AuraView>()
				: AuraViews(_targetId, now));
			// The party aura callback is created once, cached in _partyAuraFn, and reads Clock
			// each time it is called.
			_social!.SetPartyAuras(_partyAuraFn ??= id => AuraViews(id, Clock));
		}
	}

	// Hedef çerçevesi ve hedefin hedefi (zincir) tek yerde kurulur.
	private void UpdateTargetFrame(double now)
	{
		// The HUD target frame is rebuilt only when the tuple key of everything it shows changes.
		var t = Find(_targetId);
		var chainTarget = 0L; var chainHp = -1;
		if (t != null && _targetOf.TryGetValue(t.EntityId, out var ct))
		{
			chainTarget = ct;
			var o = Find(ct);
			// The chain target's health is stored in thousandths: Hp 450 of MaxHp 1200 gives 375,
			// later shown as 0.375. A value of -1 means unknown.
			chainHp = o is { MaxHp: > 0 } ? (int)(1000L * o.Hp / o.MaxHp) : -1;
		}
		// For resource nodes the frame counter changes twice a second, which forces a rebuild at
		// that rate.
		var frame = t == null ? 0 : t.Kind == EntityKind.ResourceNode ? (int)(now * 2) : 0;   // seçiliyken titre
		var key = t == null ? default
			: (t.EntityId, t.Hp, t.MaxHp, t.Dead, t.Level, chainTarget, chainHp, t.IsBoss && _hud!.BossVisible, frame);
		if (key != _targetKey)
		{
			_targetKey = key;
			if (t == null) _hud!.SetTarget(null);
			else if (t.IsBoss && _hud!.BossVisible)
				// Tepe çubuğu açıkken aynı patron hedef çerçevesinde ikinci kez
				// gösterilmez.
				_hud!.SetTarget(null);
			else
			{
				var sub = t.Kind switch
				{
					EntityKind.Monster => t.IsBoss ? $"Patron · Sv {t.Level}" : $"Sv {t.Level}",
					EntityKind.Npc => "Görev veren",
					EntityKind.Merchant => "Tüccar",
					EntityKind.ResourceNode => NodeTargetSub(t),
					_ => $"{Texts.ClassName(t.Class)} · Sv {t.Level}",
				};
				var chainNode = chainTarget == 0 ? null : Find(chainTarget);
				var chain = chainTarget == 0 ? null : chainTarget == _enter!.EntityId ? "sen" : chainNode?.DisplayName;
				_hud!.SetTarget(t.Kind == EntityKind.ResourceNode
					? new TargetView(t.DisplayName, sub, 0, 1, false, false, null, NodeTarget(t))
					: new TargetView(t.DisplayName, sub, t.Hp, t.MaxHp,
						IsHostile(t), t.Dead, chain, null, chainHp >= 0 ? chainHp / 1000f : -1,
						chainNode != null && chainNode != _player && IsHostile(chainNode)));
			}
		}
		// Yayın çubuğu (faz 8): seçili hedefin süren yayını.
		if (_castShownFor != _targetId)
		{
			// The cast bar is redrawn only when _castShownFor differs from _targetId. It shows the
			// recorded cast with its elapsed time if the cast is still running.
			_castShownFor = _targetId;
			if (_targetId != 0 && _targetId != _enter!.EntityId && _casts.TryGetValue(_targetId, out var c)
				&& now - c.Start < c.Total)
				_hud!.SetTargetCast(c.Skill, c.Total, now - c.Start, c.Interruptible);
			else _hud!.SetTargetCast(null, 0, 0, false);
		}
	}

	// Eylem çubuğu: sıradaki yetenek, iksir ve yuvaların bekleme/kilit durumları.
	private void UpdateActionBar(double now)
	{
		var gcd = (float)System.Math.Max(0, _gcdUntil - now);
		var target = Find(_targetId);
		var hasHostile = target != null && IsHostile(target) && !target.Dead;
		var dist = target == null ? 0 : FlatDistance.FlatDistanceTo(target.Position, _pos);

		var layout = _hud!.Bar.Layout;
		// A queued slot fires once the global cooldown ends. The queue is cleared first, so a
		// failed use is not retried, and the slot must still hold a skill that exists in
		// _skillIndex.
		if (_queuedSlot >= 0 && now >= _gcdUntil)
		{
			var slot = _queuedSlot;
			_queuedSlot = -1;
			_hud.Bar.Slot(slot).SetQueued(false);
			if (!layout[slot].IsEmpty && layout[slot].Kind == ActionKind.Skill
				&& _skillIndex.TryGetValue(layout[slot].Id, out var qi))
				UseSkillSlot(qi);
		}

		for (var i = 0; i < 2; i++)
		{
			var cell = _hud.Bar.Potion(i == 0);
			if (cell.Ref.IsEmpty) continue;
			var cd = _items.CooldownUntil.TryGetValue(cell.Ref.Id, out var pc)
				? (float)System.Math.Max(0, pc - now) : 0f;
			// The total is the larger of the template cooldown and the time remaining, so the fill
			// fraction never goes above 1.
			cell.SetState(cd, System.Math.Max(_items.Template(cell.Ref.Id)?.Use?.Cooldown ?? 0, cd), 0,
				false, false, false, false);
		}
		// Walks all 20 bar slots and skips the empty ones.
		for (var i = 0; i < 20; i++)
		{
			var r = layout[i];
			if (r.IsEmpty) continue;
			var cell = _hud.Bar.Slot(i);
			if (r.Kind == ActionKind.Skill)
			{
				// A skill that is no longer in the current stats is shown as unusable.
				if (!_skillIndex.TryGetValue(r.Id, out var idx))
				{
					cell.SetState(0, 0, 0, false, false, false, unusable: true);
					continue;
				}
				var s = _stats!.Skills[idx];
				var cd = (float)System.Math.Max(0, _cooldownUntil.GetValueOrDefault(s.Id) - now);
				// Mana kilidi seçimden bağımsız (s.99/114).
				var noMana = _mp < s.ManaCost;
				var targeted = s.Target == SkillTarget.Enemy;
				// Range uses a 1-unit tolerance, and a minimum range applies only when it is above
				// 0; both are checked only against a live hostile target. With range 5, a distance
				// of 5.8 passes and 6.2 is too far.
				var targetTooFar = targeted && hasHostile && (dist > s.Range + 1f || s.MinRange > 0 && dist < s.MinRange);
				var noTarget = targeted && !hasHostile;
				cell.SetState(cd, s.Cooldown, gcd, noMana, targetTooFar, noTarget);
			}
			else if (r.Kind == ActionKind.General)
				cell.SetState(0, 0, 0, false, unusable: GeneralUnusable(r.Id));
			else
			{
				var cd = _items.CooldownUntil.TryGetValue(r.Id, out var iu) ? (float)System.Math.Max(0, iu - now) : 0f;
				cell.SetState(cd, System.Math.Max(_items.Template(r.Id)?.Use?.Cooldown ?? 0, cd), 0,
					false, false, false, unusable: BagSlotOf(r.Id) < 0);
			}
		}
	}

	/// <summary>
	/// Reuses one list per entity from _auraViewBuf, so the returned list is overwritten the next
	/// time the same entity is asked for.
	/// </summary>
	private IReadOnlyList<AuraView> AuraViews(long entityId, double now)
	{
		if (!_auras.TryGetValue(entityId, out var list)) return System.Array.Empty<AuraView>();
		var view = _auraViewBuf.GetValueOrDefault(entityId);
		if (view == null) _auraViewBuf[entityId] = view = new List<AuraView>();
		else view.Clear();
		// Süresi dolmuş ama AuraRemoved gelmemiş kayıtlar (≈1 sn tampon).
		for (var i = list.Count - 1; i >= 0; i--) if (list[i].ExpiresAt < now - 1) list.RemoveAt(i);
		foreach (var a in list)
		{
			var rem = (float)System.Math.Max(0, a.ExpiresAt - now);
			var stacked = false;
			// Aynı büyü ve türdeki auralar tek simgede yığılır.
			for (var i = 0; i < view.Count; i++)
				if (view[i].SkillId == a.SkillId && view[i].Type == a.Type)
				{
					// Merged entries keep the largest remaining time and the largest total
					// duration.
					view[i] = view[i] with
					{
						Stacks = view[i].Stacks + 1,
						Remaining = System.Math.Max(view[i].Remaining, rem),
						Total = System.Math.Max(view[i].Total, a.Duration),
					};
					stacked = true;
					break;
				}
			if (!stacked)
			{
				// Aura source names are looked up once per skill id and then cached in _auraNames.
				if (!_auraNames.TryGetValue(a.SkillId, out var aname)) _auraNames[a.SkillId] = aname = AuraSourceName(a.SkillId);
				view.Add(new AuraView(aname, a.Type, rem, a.SkillId, a.Duration));
			}
		}
		return view;
	}

	/// <summary>
	/// Builds a one-line summary of the session combat counters.
	/// </summary>
	private string CombatSummary() => $"Savaş: {_combatEvents} olay, {_hitsDealt} vuruş, {_kills} öldürme, {_deaths} ölüm, +{_xpGained} deneyim";
}
