/*
 * Handles the client's combat and boy (guild-like group) behaviour: mouse and keyboard input for
 * targeting, auto-attack, action-bar slots and ground-aimed skills, plus the boss HUD panel and
 * incoming boy messages. Input arrives in _UnhandledInput and is resolved through PickEntity or a
 * ground raycast. It then flows into SelectTarget, SetAutoAttack, UseBarSlot and SendSkill, which
 * send the matching requests through Net.I. These methods share _targetId, _autoAttack,
 * _groundSkill, _queuedSlot and _stats. InitBoy and InitCombat create _boyWin, _skillBook and
 * _groundCircle, which the later handlers dereference without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using NetDelivery = LiteNetLib.DeliveryMethod;

namespace Evvelia.Client;

/// <summary>
/// Game world scene: terrain, entities, camera, HUD, input.
/// </summary>
public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Own stats snapshot; while null, skill-name lookups fall through to the shared catalogue and
    /// UseSkillSlot does nothing.
    /// </summary>
    private PlayerStats? _stats;

    /// <summary>
    /// Refreshes the boss panel each call. If no boss is tracked, it adopts the current target when
    /// that target is a boss. On adoption it guesses a starting phase from health: with MaxHp 1000,
    /// Hp 400 is under 500 but not under 250, so phase 1 and enraged; Hp 200 gives phase 2.
    /// </summary>
    private void ProcessBoss()
    {
        Avatar? b = _bossId != 0 ? Find(_bossId) : null;
        if (b == null) // no tracked boss: adopt the current target if it is a boss
        {
            Avatar? f = Find(_targetId);
            if (f is { IsBoss: true })
            {
                b = f;
                _bossId = f.EntityId;
                // -1 disables the hide timer, so a freshly adopted boss stays shown.
                _bossHideAt = -1;
                if (_bossPhase == 0 && f.MaxHp > 0 && f.Hp < f.MaxHp / 2 && !f.Dead)
                {
                    _bossPhase = f.Hp < f.MaxHp / 4 ? 2 : 1;
                    _bossEnraged = true;
                    f.SetEnraged(true);
                }
            }
        }
        // The panel hides when the boss avatar is gone, or when the hide time has passed and the
        // boss is no longer our target.
        if (b == null || (_bossHideAt >= 0 && Clock > _bossHideAt && _targetId != _bossId))
        {
            if (_hud.BossVisible) _hud.SetBoss(null, 0, 0, 0, 0, false, false);
            // _bossId is reset only when the avatar is gone, so a boss that is hidden but still
            // alive keeps being tracked and reappears once it is targeted again.
            if (b == null) _bossId = 0;
            return;
        }
        _hud.SetBoss(b.DisplayName, b.Level, b.Hp, b.MaxHp, _bossPhase, _bossEnraged, b.Dead);
    }

    // ---------------------------------------------------------------- Boy
    /// <summary>The boy panel + invite flow: window toggle, notices, whispers and the right-click
    /// invite wiring.</summary>
    private void InitBoy()
    {
        // The lambda reads _boyWin when the event fires, not when it is subscribed, so assigning
        // the window on the next line is enough.
        _itemsUi.BoyWindowRequested += () => _boyWin.Toggle();
        _boyWin = new BoyWindow { Name = "Boy", MyCharacterId = _enter.Character.Id };
        AddChild(_boyWin);
        _boyWin.Notice += text => Chat.System(text);
        _boyWin.WhisperRequested += StartWhisper;
        // The social menu calls back here to decide per name whether to offer the invite entry.
        _social.CanInviteToBoy = CanInviteToBoy;
        _social.BoyInviteRequested += name => _boyWin.Invite(name);
    }

    /// <summary>Right-click "Boyuna davet et" is offered only while our boy rank may invite and the
    /// target isn't in our boy already.</summary>
    private bool CanInviteToBoy(string name)
    {
        BoyInfo? boy = _boyWin.Boy;
        // Relies on the enum order of BoyRank: only ranks from Han through Bey inclusive may
        // invite, and with no boy the result is false.
        bool rank = boy != null && _boyWin.MyRank is >= BoyRank.Han and <= BoyRank.Bey;
        // The null-forgiving access is reached only when rank is true, which already implies boy
        // is not null.
        return rank && !boy!.Members.Any(m => SocialUi.NameEquals(m.Name, name));
    }

    private bool HandleBoyKey(Key key)
    {
        if (Keybinds.Is(GameAction.Boy, key)) { _boyWin.Toggle(); return true; }
        // Escape counts as handled only when Close reports that the window was actually open.
        return key == Key.Escape && _boyWin.Close();
    }

    /// <summary>Boy messages: the snapshot, the personal exit, errors, invites, and other members'
    /// marker fields.</summary>
    private bool OnBoyMessage(IMessage message)
    {
        // Returns true when the message was a boy message, so the caller can stop dispatching it.
        switch (message)
        {
            case BoyInfo info: OnBoyInfo(info); return true;
            case BoyLeft left:
                // Clears both the window's snapshot and our own overhead marker.
                _boyWin.SetBoy(null);
                _player.SetBoy(null, 0);
                Chat.System(BoyWarTexts.BoyLeft(left.Reason));
                // The boy chat channel no longer has a target, so chat falls back to Say.
                if (_chatChannel == ChatChannel.Boy)
                    SetChatChannel(ChatChannel.Say, null);
                SmokeLog($"Boydan çıkıldı: {left.Reason}");
                return true;
            case BoyError err:
                Chat.System(BoyWarTexts.BoyError(err.Code));
                // Declines/expiries stay in chat; everything else also rides the HUD toast.
                if (err.Code is not ("invite_declined" or "invite_expired"))
                    _hud.Error(BoyWarTexts.BoyError(err.Code), 2.5);
                SmokeLog($"Boy hatası: {err.Code}");
                return true;
            case BoyInviteReceived invite:
                _boyWin.ShowInvite(invite);
                Chat.System(BoyWarTexts.InviteText(invite));
                Sfx.Play(this, "ui_click", -6f, 0.05f, "SFX");
                return true;
            case EntityBoy mark:
                // Updates another entity's marker; ids with no known avatar are ignored.
                Find(mark.EntityId)?.SetBoy(mark.BoyName, mark.Tamga);
                return true;
        }
        return false;
    }

    /// <summary>A fresh boy snapshot: adopt it, announce joins, leaves, rank and tamga changes, and
    /// mirror it onto our own marker.</summary>
    private void OnBoyInfo(BoyInfo bi)
    {
        // The previous snapshot is captured before SetBoy replaces it. "now" is read back from the
        // window, so the announcements reflect what the window actually holds, which may be null.
        BoyInfo? old = _boyWin.Boy;
        _boyWin.SetBoy(bi);
        BoyInfo? now = _boyWin.Boy;
        _player.SetBoy(now?.Name, now?.Tamga ?? 0);
        if (now == null)
        {
            if (old != null)
            {
                Chat.System(BoyWarTexts.BoyLeft(null));
                if (_chatChannel == ChatChannel.Boy)
                    SetChatChannel(ChatChannel.Say, null);
            }
            return;
        }
        // A first snapshot or a different BoyId means we joined a boy: one summary line is posted
        // and the per-member diff is skipped.
        if (old == null || old.BoyId != now.BoyId)
        {
            Chat.System($"\"{now.Name}\" boyundasın ({now.Members.Length} üye). Boy sohbeti: /b, boy penceresi: G.");
            SmokeLog($"Boy: {now.Name}, {now.Members.Length} üye");
            return;
        }
        // Joins and leaves are found by CharacterId set difference between the old and new member
        // lists.
        foreach (BoyMemberInfo m in now.Members.Where(m => old.Members.All(o => o.CharacterId != m.CharacterId)))
            Chat.System($"{m.Name} boya katıldı.");
        foreach (BoyMemberInfo m in old.Members.Where(o => now.Members.All(m => m.CharacterId != o.CharacterId)))
            Chat.System($"{m.Name} boydan ayrıldı.");
        foreach (BoyMemberInfo m in now.Members)
        {
            // A member with no earlier entry yields a default with a null Name and is skipped,
            // because the join loop already announced them.
            BoyMemberInfo prev = old.Members.FirstOrDefault(o => o.CharacterId == m.CharacterId);
            // Our own rank change is worded in the second person; other members' changes are
            // announced by name.
            if (prev.Name != null && prev.Rank != m.Rank)
                Chat.System(m.CharacterId == _enter.Character.Id
                    ? $"Rütben artık {BoyWarTexts.RankName(m.Rank)}."
                    : $"{m.Name} artık {BoyWarTexts.RankName(m.Rank)}.");
        }
        // The tamga change is announced using the new tamga's display name.
        if (old.Tamga != now.Tamga)
            Chat.System($"Boyun tamgası değişti: {TamgaDraw.Name(now.Tamga)}.");
    }

    private void InitCombat()
    {
        // The starting level is taken from the character sent on world entry.
        _level = _enter.Character.Level;
        _hud.SkillPressed += UseBarSlot;
        _hud.SetClass(_enter.Character.Class);
        // These delegates let the action bar resolve item icons and counts lazily. BagTemplate
        // returns null for out-of-range slots and for empty bag slots.
        _hud.Bar.ItemTemplate = id => _items.Template(id);
        _hud.Bar.ItemCount = id => _items.BagCount(id);
        _hud.Bar.BagTemplate = slot => slot >= 0 && slot < _items.Bag.Length ? _items.Template(_items.Bag[slot]?.TemplateId) : null;
        _hud.Bar.PotionTemplate = hp => _items.PotionTemplate(hp);
        _hud.PotionPressed += hp => UseQuickPotion(hp);
        _hud.Bar.LoadFor(_enter.Character.Id);
        // The bar starts with no skills until a stats snapshot supplies them.
        _hud.SetSkills(Array.Empty<SkillInfo>());
        // The skill book shares the HUD bar, so drags into it edit the same layout that UseBarSlot
        // reads.
        _skillBook = new SkillBook { Name = "YetenekKitabi", Bar = _hud.Bar };
        AddChild(_skillBook);
        _skillBook.Notice += (text, error) =>
        {
            if (error) _hud.Error(text); else _hud.Flash(text);
        };
        // The other World subsystems are initialised here, after the HUD bar is configured.
        InitPaths();
        InitMail();
        InitAchievements();
        InitKurultay();
        InitWorldMap();
        InitGeneral();
        // Area-skill preview decal: one reusable translucent disc laid on the terrain, shown
        // only while an "Alan" skill is being aimed (left click casts it, right click cancels).
        _groundMat = GroundDecal.Material(new Color(0.4f, 0.75f, 1f, 0.55f), transparent: true);
        _groundCircle = new MeshInstance3D
        {
            Mesh = GroundDecal.Grid(12f),
            MaterialOverride = _groundMat,
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 16f
        };
        AddChild(_groundCircle);
    }

    /// <summary>
    /// Seconds since engine start. Every timing field here (_gcdUntil, _cooldownUntil, item
    /// cooldowns, _bossHideAt) is compared against this clock.
    /// </summary>
    private static double Clock => Time.GetTicksMsec() / 1000.0;
    private Side MySide => _enter.Character.Side;

    private Avatar? Find(long id)
    {
        // Our own entity id maps to the local player; other ids come from _remotes, and unknown
        // ids give null.
        if (id == _enter.EntityId) return _player;
        return _remotes.TryGetValue(id, out RemoteEntity? r) ? r.Avatar : null;
    }

    /// <summary>
    /// The local player is never hostile, whatever its side says.
    /// </summary>
    private bool IsHostile(Avatar a) => a != _player && a.IsHostileTo(MySide);

    /// <summary>Display name of an aura's source (or any skill/item id) for the status rows.</summary>
    private string AuraSourceName(string id)
        => _stats?.Skills.FirstOrDefault(s => s.Id == id)?.Name ?? _items.Template(id)?.Name ?? Texts.SkillName(id);

    /// <summary>Display name of a skill id — own skills first, then the shared catalogue.</summary>
    private string SkillName(string id)
        => _stats?.Skills.FirstOrDefault(s => s.Id == id)?.Name ?? Texts.SkillName(id);

    /// <summary>
    /// Mouse buttons are handled first, then key presses. Dead players can neither select, cast nor
    /// right-click interact, but Escape still works.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (_player == null || _hud == null) return;

        // Mouse: left = select target / cast on a ground spot; right = interact or attack (click).
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
        {
            // A left click in the world ends any chat typing without sending it.
            if (Chat.Typing) Chat.Close(false);
            if (_dead) return;
            // Ground-aiming takes precedence over picking. Loot under the cursor opens. Any other
            // picked avatar becomes the target, friendly or not.
            if (_groundSkill != null) CastGround();
            else if (PickEntity(mb.Position) is { Kind: EntityKind.Loot } loot) OpenLoot(loot);
            else if (PickEntity(mb.Position) is { } a) SelectTarget(a.EntityId);
            // The left press is consumed even when nothing was picked.
            GetViewport().SetInputAsHandled();
        }
        else if (e is InputEventMouseButton rb && rb.ButtonIndex == MouseButton.Right)
        {
            // The press position is recorded; on release, movement of 6 pixels or less counts as a
            // click, and anything further is treated as a drag and does nothing here.
            if (rb.Pressed) { _rightDown = true; _rightDownAt = rb.Position; }
            else if (_rightDown)
            {
                _rightDown = false;
                if (rb.Position.DistanceTo(_rightDownAt) <= 6f && !_dead) // click, not drag
                {
                    if (_groundSkill != null)
                        CancelGround();
                    // Toplanacak şifalı ot / maden: strike it instead of walking onto it.
                    else if (PickEntity(rb.Position) is { Kind: EntityKind.ResourceNode } plant) TryGather(plant);
                    // Overland object: right-click "Kullan" uses it from range.
                    else if (PickEntity(rb.Position) is { Kind: EntityKind.WorldObject } obj)
                        Net.I.Send(new ObjectUse(obj.EntityId), NetDelivery.ReliableOrdered);
                    // Right-click on NPC/loot/portal opens its menu instead of walking.
                    else if (PickEntity(rb.Position) is { Kind: EntityKind.Merchant or EntityKind.Loot
                                 or EntityKind.QuestGiver or EntityKind.Portal } npc)
                    {
                        if (npc.Kind == EntityKind.Merchant) InteractMerchant(npc);
                        else if (npc.Kind == EntityKind.QuestGiver) InteractQuestGiver(npc);
                        else if (npc.Kind == EntityKind.Portal) InteractPortal(npc);
                        else OpenLoot(npc);
                    }
                    // Another player: the person menu.
                    else if (PickEntity(rb.Position) is { } person && TryPlayerMenu(person, rb.Position)) { }
                    // Right-click an enemy: select it and start auto-attack, or toggle it if already targeted.
                    else if (PickEntity(rb.Position) is { } foe && IsHostile(foe) && !foe.Dead)
                    {
                        // Right-clicking a new foe targets it and starts auto-attack;
                        // right-clicking the current target toggles auto-attack instead.
                        if (foe.EntityId != _targetId) { SelectTarget(foe.EntityId); SetAutoAttack(true); }
                        else SetAutoAttack(!_autoAttack);
                    }
                }
            }
        }

        // Only fresh key presses are processed: no releases and no auto-repeat echoes. Nothing is
        // processed while a text field has focus or a blocking UI is up.
        if (e is not InputEventKey k || !k.Pressed) return;
        if (k.Echo) return;
        if (GetViewport().GuiGetFocusOwner() is LineEdit || UiBlocking) return;
        // Keybinds are configurable (see Keybinds.cs).
        Key key = k.PhysicalKeycode;
        // Each subsystem handler is tried in order, and the first one that returns true consumes
        // the key.
        if (HandlePathKey(key) || HandleFireKey(key) || HandleAchievementKey(key)
            || HandleKurultayKey(key) || HandleMapKey(key)
            || HandleUxKey(key) || HandleSocialKey(k) || HandleQuestKey(key)
            || HandleItemKey(key) || HandleCraftKey(key) || HandleMountKey(key) || HandleJumpKey(key)
            || HandleBoyWarKey(key))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (key == Key.Escape)
        {
            // Close the frontmost window / dialogue first; only then cancel targeting.
            if (!_skillBook.Close() && !_pathWindow.Close() && !_postWindow.Close()
                && !_fireWindow.Close()
                && !_achWindow.Close() && !_kurultay.Close()
                && !_mapWin.Close())
            {
                // With no window open, Escape cancels ground-aiming first, then clears the target,
                // then opens the game menu.
                if (_groundSkill != null) CancelGround();
                else if (_targetId != 0) SelectTarget(0);
                else OpenGameMenu();
            }
        }
        else
        {
            if (_dead) return;
            if (Keybinds.Is(GameAction.TargetNext, key)) CycleTarget();
            else if (Keybinds.Is(GameAction.AutoAttack, key)) SetAutoAttack(!_autoAttack);
            else if (Keybinds.Is(GameAction.SkillBook, key)) _skillBook.Toggle();
            else
            {
                // Returns the slot index 0–9 for a skill key, or -1 otherwise. Holding Ctrl with
                // the second bar enabled shifts to slot 10–19, so the key for slot 3 becomes slot
                // 13.
                int barSlot = Keybinds.SkillSlot(key, 10);
                if (barSlot >= 0)
                    UseBarSlot(k.CtrlPressed && GameSettings.SecondActionBar ? barSlot + 10 : barSlot);
                else return;
            }
        }
        // Reached only when a key action ran; unmatched keys returned earlier.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Casts a 250-unit ray from the camera on the avatar pick layer. It then walks up from the hit
    /// collider through its parents, so a hit on a child shape resolves to the owning Avatar.
    /// </summary>
    private Avatar? PickEntity(Vector2 screen)
    {
        Vector3 from = _camera.ProjectRayOrigin(screen);
        Vector3 to = from + _camera.ProjectRayNormal(screen) * 250f;
        var q = PhysicsRayQueryParameters3D.Create(from, to, Avatar.PickLayer);
        Godot.Collections.Dictionary hit = GetWorld3D().DirectSpaceState.IntersectRay(q);
        if (hit.Count == 0) return null;
        var col = hit["collider"].AsGodotObject() as Node;
        while (col != null)
        {
            if (col is Avatar av) return av;
            col = col.GetParent();
        }
        return null;
    }

    /// <summary>
    /// Ground point under the mouse within 300 units, passed through Clamp; null when the ray
    /// misses the terrain.
    /// </summary>
    private Vector3? MouseGround()
    {
        Vector2 m = GetViewport().GetMousePosition();
        Vector3? g = WorldBuilder.RaycastGround(_camera.ProjectRayOrigin(m), _camera.ProjectRayNormal(m), 300f);
        return g == null ? null : Clamp(g.Value);
    }

    // ---------------------------------------------------------------- targeting & skills

    private void SelectTarget(long id)
    {
        // Reselecting the current target is a no-op and sends nothing.
        if (id == _targetId) return;
        // The old target's highlight is cleared before the new one is set.
        Find(_targetId)?.SetTargeted(false, false);
        _targetId = id;
        Avatar? a = Find(id);
        if (a != null) a.SetTargeted(true, IsHostile(a));
        Net.I.Send(new SetTarget(id), NetDelivery.ReliableOrdered);
        // Clearing the target always turns auto-attack off, but only notifies the server if it was
        // on.
        if (id == 0) SetAutoAttack(false, send: _autoAttack);
    }

    private void CycleTarget()
    {
        // Candidates are hostile, alive, within TabRange on the flat plane, and on screen (tested
        // one unit above their feet). They are sorted nearest first.
        var opts = _remotes.Values.Select(r => r.Avatar)
            .Where(a => IsHostile(a) && !a.Dead && _pos.FlatDistanceTo(a.Position) <= TabRange
                        && _camera.IsPositionInFrustum(a.Position + Vector3.Up)).OrderBy(a => _pos.FlatDistanceTo(a.Position)).ToList();
        if (opts.Count == 0) { _hud.Error("Yakında düşman yok.", 1.5); return; }
        int i = opts.FindIndex(a => a.EntityId == _targetId);
        // FindIndex gives -1 when the current target is not a candidate, so the nearest is picked.
        // Otherwise it advances with wrap-around: with 3 candidates and the target at index 2,
        // index 0 is chosen.
        SelectTarget(opts[(i + 1) % opts.Count].EntityId);
    }

    /// <summary>Basic ability toggle.</summary>
    private void SetAutoAttack(bool on, bool send = true)
    {
        // Turning auto-attack on requires a hostile target; turning it off is always allowed.
        if (on)
        {
            Avatar? t = Find(_targetId);
            if (t == null || !IsHostile(t)) { _hud.Error(Texts.SkillError("no_target"), 1.5); return; }
        }
        _autoAttack = on;
        if (send) Net.I.Send(new AutoAttack(on), NetDelivery.ReliableOrdered);
        _hud.SetAutoAttack(on);
    }

    /// <summary>Use the action in a bar slot — skill, general action or item.</summary>
    private void UseBarSlot(int barSlot)
    {
        ActionRef action = _hud.Bar.Layout[barSlot];
        if (action.IsEmpty) return;
        // The slot flashes on every non-empty press, even if the action then fails.
        _hud.Bar.Slot(barSlot).Flash();
        switch (action.Kind)
        {
            case ActionKind.Skill:
                // Skill ids absent from _skillIndex are silently ignored.
                if (!_skillIndex.TryGetValue(action.Id, out int idx)) return;
                SkillInfo sk = _stats!.Skills[idx];
                // A ready skill pressed during the GCD (and not while casting) is queued.
                if (!_dead && !sk.Locked && Clock < _gcdUntil && _castSkill == null
                    && Clock >= _cooldownUntil.GetValueOrDefault(sk.Id) && sk.Target != SkillTarget.Ground)
                {
                    if (_queuedSlot >= 0) _hud.Bar.Slot(_queuedSlot).SetQueued(false);
                    _queuedSlot = barSlot;
                    _hud.Bar.Slot(barSlot).SetQueued(true);
                }
                else UseSkillSlot(idx);
                break;
            case ActionKind.General:
                UseGeneral(action.Id);
                break;
            default: // item
                if (_dead) { _hud.Error(Texts.SkillError("dead")); return; }
                // Item cooldowns are tracked per template id.
                if (_items.CooldownUntil.TryGetValue(action.Id, out double cd) && Clock < cd)
                { _hud.Error(Texts.ItemOnCooldown); return; }
                // The first bag slot holding that template is used; when none is left, the error
                // names the item.
                int bagSlot = BagSlotOf(action.Id);
                if (bagSlot >= 0) _itemsUi.Use(bagSlot);
                else _hud.Error(Texts.ItemNoneLeft(_items.Template(action.Id)?.Name ?? action.Id));
                break;
        }
    }

    /// <summary>The first bag slot holding an item of this template, or -1.</summary>
    private int BagSlotOf(string templateId)
    {
        // Scans in bag order, so with duplicate stacks the lowest slot index wins.
        for (int i = 0; i < _items.Bag.Length; i++)
            if (_items.Bag[i] is { } it && it.TemplateId == templateId) return i;
        return -1;
    }

    private void UseSkillSlot(int slot)
    {
        if (_dead) { _hud.Error(Texts.SkillError("dead")); return; }
        if (_stats == null || slot < 0 || slot >= _stats.Skills.Length) return;
        SkillInfo s = _stats.Skills[slot];
        // Locked skills report their unlock level.
        if (s.Locked) { _hud.Error($"{Texts.SkillError("locked")} ({s.UnlockLevel}. seviye)"); return; }
        switch (s.Target)
        {
            case SkillTarget.Ground:
                // Pressing the armed ground skill again disarms it; a different ground skill
                // simply replaces it.
                if (_groundSkill?.Id == s.Id) { CancelGround(); break; } // retoggle cancels
                BeginGround(s);
                break;
            case SkillTarget.Enemy:
                if (_targetId == 0) { _hud.Error(Texts.SkillError("no_target")); break; }
                SendSkill(s, _targetId, default);
                break;
            case SkillTarget.Ally:
                Avatar? t = Find(_targetId);
                // Ally skills go to the current target only if it is a friendly, living player;
                // otherwise they go to ourselves.
                long ally = t != null && !IsHostile(t) && t.Kind == EntityKind.Player && !t.Dead ? t.EntityId : _enter.EntityId;
                SendSkill(s, ally, default);
                break;
            default:
                // Other target kinds are sent with no target id and no ground point.
                SendSkill(s, 0, default);
                break;
        }
    }

    private void SendSkill(SkillInfo s, long targetId, Vec3 ground)
    {
        Net.I.Send(new UseSkill(s.Id, targetId, ground), NetDelivery.ReliableOrdered);
        // Counts requests sent, not casts the server accepted.
        _skillsUsed++;
    }

    /// <summary>Armed via skill slot: sol tık casts at the point, sağ tık/Esc cancels.</summary>
    private void BeginGround(SkillInfo s)
    {
        _groundSkill = s;
        // The preview is clamped to a minimum scale of 0.5: radius 0 shows at 0.5, radius 4 at 4.
        float r = Mathf.Max(0.5f, s.Radius);
        _groundCircle.Scale = new Vector3(r, 1f, r);
        WorldBuilder.BindTerrain(_groundMat);
        _groundCircle.Visible = true;
        _hud.SetMode(s.Name + ": sol tık ile yeri seç · sağ tık/Esc: vazgeç");
    }

    /// <summary>Leave ground-aiming mode (circle hidden, mode line cleared).</summary>
    private void CancelGround()
    {
        _groundSkill = null;
        _groundCircle.Visible = false;
        _hud.SetMode(null);
    }

    /// <summary>Left click in ground mode: cast the armed skill at the terrain spot under the cursor.</summary>
    private void CastGround()
    {
        SkillInfo? s = _groundSkill;
        if (s == null) return;
        // Clicking where no terrain is hit leaves the skill armed.
        Vector3? g = MouseGround();
        if (g == null) return;
        // Allows one unit of slack: with Range 10, a spot 10.8 away is sent and one 11.5 away is
        // rejected while the skill stays armed.
        if (_pos.FlatDistanceTo(g.Value) > s.Range + 1f) { _hud.Error(Texts.SkillError("out_of_range")); return; }
        SendSkill(s, 0, ToNet(g.Value));
        // The skill is disarmed only after a request was sent.
        CancelGround();
    }
}
