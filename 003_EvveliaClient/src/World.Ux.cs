/*
 * Handles the World's trade messages, sets up menus, the tutorial and settings, keeps the minimap
 * and compass current each frame, plays combat and aura visual effects, and runs the border-war
 * HUD and the instance panel. The message handlers return true when they consume a message and
 * false otherwise, so other handlers still get the rest; OnBoyWarMessage and HandleBoyWarKey ask
 * the OnBoy handlers first. Cast swirls are kept per caster in _castFx and stopped when that
 * caster's skill fires or a new cast begins. A cast's radius is stored under (caster, skill) in
 * _castRadius and read back when the skill lands.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World
{
    /// <summary>Returns false so the other handlers still see what we declined.</summary>
    private bool OnTradeMessage(IMessage message)
    {
        // Each matched case returns true to mark the message as handled; any other message type
        // falls through to false.
        switch (message)
        {
            case TradeInvite inv:
                _trade.ShowInvite(inv);
                Chat.System(Texts.TradeInviteText(inv.FromName));
                Sfx.Ui("ui_click", volumeDb: -6f, pitch: 1.0f);
                SmokeLog($"Takas isteği geldi: {inv.FromName} ({inv.Seconds:0} sn)");
                return true;

            case TradeState st:
                OnTradeState(st);
                return true;

            case TradeClosed closed:
            {
                // Captured before Close, so the HUD error below fires only when a trade was
                // actually being shown; a close for a trade the client never held goes to chat
                // only.
                var was = _trade.Current;
                _trade.Close();
                _tradesClosed++;
                // Keeps the literal "completed" on success and the server's reason string
                // otherwise.
                _tradeLastClose = closed.Completed ? "completed" : closed.Reason;
                if (closed.Completed)
                {
                    _tradesDone++;
                    Chat.System(Texts.TradeDone);
                    _hud.Flash(Texts.TradeDone, 2.5);
                    PlayEvent("trade_done");
                }
                else
                {
                    Chat.System(Texts.TradeClosedReason(closed.Reason));
                    // A close that is not "cancelled" raises the HUD error only when a trade was
                    // shown; any cancel is reported in chat only.
                    if (was != null && closed.Reason != "cancelled")
                        _hud.Error(Texts.TradeClosedReason(closed.Reason));
                    PlayEvent("trade_cancel");
                }
                SmokeLog("Takas kapandı: " + (closed.Completed ? "tamamlandı" : closed.Reason));
                return true;
            }

            case TradeError err:
                _tradeErrors++;
                _tradeLastError = err.Code;
                Chat.System(Texts.TradeError(err.Code));
                // "stale" errors still go to chat but skip the HUD error banner.
                if (err.Code != "stale") _hud.Error(Texts.TradeError(err.Code));
                SmokeLog("Takas hatası: " + err.Code);
                return true;
        }
        return false;
    }

    private void OnTradeState(TradeState s)
    {
        _tradeStates++;
        var before = _trade.Current;
        // Opening means the new status is anything but Requested and the shown trade is missing,
        // has a different id, or was still Requested. Example: before is null and the new state is
        // past Requested, so it opens; the same id arriving again past Requested does not, and
        // only the lock check runs.
        bool opening = s.Status != TradeStatus.Requested
            && (before == null || before.TradeId != s.TradeId || before.Status == TradeStatus.Requested);

        // The "requested" chat line is posted only when no trade is held yet, so repeated
        // Requested states do not repeat it.
        if (s.Status == TradeStatus.Requested && before == null)
            Chat.System(Texts.TradeRequested(s.PartnerName));

        // SetState's true result is counted as a reset; what counts as one is decided by the trade
        // panel.
        if (_trade.SetState(s)) _tradeResets++;

        if (opening)
        {
            Chat.System(Texts.TradeOpened(s.PartnerName));
            // Opening a trade also shows the inventory when it is hidden.
            if (!_itemsUi.InventoryVisible) _itemsUi.ShowInventory();
            PlayEvent("trade_open");
            SmokeTradeOpened();
        }
        else if (before != null)
        {
            // Either side locking in is the moment to pay attention.
            if ((s.Mine.Locked && !before.Mine.Locked) || (s.Theirs.Locked && !before.Theirs.Locked))
                PlayEvent("trade_lock");
        }
        // Logs status, revision and both offers in the compact form built by OfferText.
        SmokeLog($"Takas durumu: {s.Status} r{s.Revision} ben[{OfferText(s.Mine)}] o[{OfferText(s.Theirs)}]");
    }

    private string OfferText(TradeOffer o)
    {
        // Each item prints as template×quantity, with +upgrade only when the upgrade is above
        // zero; template 12, quantity 3, upgrade 2 gives "12×3+2". Gold follows, then K when
        // locked and O when confirmed.
        string items = string.Join(",", System.Linq.Enumerable.Select(o.Items,
            i => $"{i.TemplateId}×{i.Quantity}{(i.Upgrade > 0 ? $"+{i.Upgrade}" : "")}"));
        return items + $" {o.Gold}ak{(o.Locked ? " K" : "")}{(o.Confirmed ? " O" : "")}";
    }

    private string TradeSummary() =>
        $"Takas: {_tradesDone} tamam, {_tradesClosed} kapandı, {_tradeErrors} ret";

    /// <summary>
    /// A null _menus reads as not blocking.
    /// </summary>
    private bool UiBlocking => _menus is { Blocking: true };

    private void InitUx()
    {
        _menus = new GameMenu { Name = "Menuler" };
        AddChild(_menus);
        // Feedback hooks are attached right after the menus are added and before the HUD events
        // below are wired.
        HookFeedback();
        _menus.LogoutRequested += _hud.RequestLogout;
        _hud.MenuRequested += _menus.ToggleMenu;
        _hud.HelpRequested += _menus.ToggleHelp;

        _hud.Minimap.MySide = _enter.Character.Side;

        // Baselines for the Move and Camera tutorial steps; TutorialSatisfied measures change
        // against these values.
        _tutorialStartPos = _pos;
        _tutorialCamYaw = _camera.Yaw;
        _tutorialCamDist = _camera.Distance;
        // Automated runs get the tutorial only when they shoot its prompt.
        var at = Net.I.AutoTest;
        // && binds tighter than ||: the tutorial is built for normal play, or for automated runs
        // that take screenshots with neither Zone2Mode nor Zone4Mode set.
        if (at is null || at.Screenshots && !at.Zone2Mode && !at.Zone4Mode)
        {
            _tutorial = Tutorial.Create(_enter.Character.Id);
            // Returns the chat's rectangle only while the chat node is valid and visible in the
            // tree, else an empty default rect.
            _tutorial.DockRect = () =>
                GodotObject.IsInstanceValid(_social.Chat) && _social.Chat.IsVisibleInTree()
                    ? _social.Chat.GetGlobalRect() : default;
            // Counts as in combat while auto-attack is on or for 5000 ms after the last combat
            // time.
            _tutorial.InCombat = () => _autoAttack || Time.GetTicksMsec() - _lastCombatMs < 5000;
            _hud.AddChild(_tutorial);
            WindowManager.RegisterTracker(_tutorial);
        }

        AddChild(new WindowInput { Name = "PencereYoneticisi" });

        AddChild(new SettingsWatcher(OnSettingsChanged));
        // Applied once at start; the watcher reapplies on every change.
        GameSettings.ApplyToScene(this);
    }

    private void OnSettingsChanged()
    {
        GameSettings.ApplyToScene(this);
        _hud.RefreshKeys();
        _tutorial?.Refresh();
    }

    private bool HandleUxKey(Key key)
    {
        // Both keys return true so the caller stops looking for other handlers.
        if (Keybinds.Is(GameAction.Help, key)) { _menus.ToggleHelp(); return true; }
        if (Keybinds.Is(GameAction.DebugInfo, key)) { _hud.ToggleDebug(); return true; }
        return false;
    }

    private void OpenGameMenu() => _menus.ToggleMenu();

    private void ProcessUx(double delta)
    {
        // Quest rows and the pinned tracker stack below the top-right panels; track their measured
        // height so a new quest never paints over our own HUD.
        float top = _hud.TopRightBottom + 8f;
        // The 0.5 px tolerance keeps sub-pixel jitter from pushing a new TrackerTop every frame.
        if (Mathf.Abs(top - _trackerTop) > 0.5f)
        {
            _trackerTop = top;
            _questUi.TrackerTop = top;
        }

        var map = _hud.Minimap;
        map.Player = new Vector2(_pos.X, _pos.Z);
        map.PlayerYaw = _player.Rotation.Y;
        var cf = _camera.FlatForward;
        map.CameraForward = new Vector2(cf.X, cf.Z);
        // The camera defines ahead; the minimap and the needle below share the same heading.
        _hud.Compass.Heading = Compass.Bearing(new(cf.X, cf.Z));

        // Marker lists are rebuilt only every 0.1 s, but the map redraws
        // every frame. That way the player arrow and heading stay smooth while the markers lag
        // slightly.
        _mapTimer -= delta;
        // The timer counts down by frame time and is reset to 0.1 on each rebuild; at 60 fps the
        // markers refresh about every sixth frame.
        if (_mapTimer <= 0)
        {
            _mapTimer = 0.1;
            FillMapMarkers(map);
        }
        map.QueueRedraw();
        // The large map window is synced from the same minimap data and the player's side.
        _mapWin.Sync(map, _enter.Character.Side);
        _hud.Compass.QueueRedraw();

        // The tutorial tests its current step against TutorialSatisfied every frame.
        _tutorial?.Check(TutorialSatisfied);
    }

    private void FillMapMarkers(Minimap map)
    {
        // Markers are rebuilt from scratch, so remotes that left drop off the map.
        map.Markers.Clear();
        foreach (var r in _remotes.Values)
        {
            var a = r.Avatar;
            if (a.Dead && a.Kind != EntityKind.Loot) continue; // the dead stay off the map, loot bags excepted
            var p = new Vector2(a.Position.X, a.Position.Z);
            // Null means no marker: depleted resource nodes and any unlisted kind. For players,
            // party membership wins over hostility, which wins over a plain player marker.
            var mark = a.Kind switch
            {
                EntityKind.Monster => a.IsBoss ? MapMarker.Boss : MapMarker.Hostile,
                EntityKind.Npc => MapMarker.Merchant,
                EntityKind.QuestGiver => a.Marker switch
                {
                    QuestMarker.Available => MapMarker.QuestAvailable,
                    QuestMarker.ReadyToTurnIn => MapMarker.QuestReady,
                    _ => MapMarker.QuestGiver,
                },
                EntityKind.Loot => MapMarker.Loot,
                EntityKind.ResourceNode => a.NodeAvailable ? MapMarker.Resource : null,
                EntityKind.Player => a.InMyParty ? MapMarker.Party
                    : IsHostile(a) ? MapMarker.Hostile : MapMarker.Player,
                _ => null as MapMarker?,
            };
            if (mark is { } m) map.Markers.Add((p, m));
        }

        // The nearest target of any active kill step becomes the goal marker and the compass needle.
        Vector2? goal = null;
        foreach (var e in _questUi.Active)
        {
            // Skips quests ready to turn in and step indexes outside Steps, which keeps the array
            // access in range.
            if (e.State == QuestState.ReadyToComplete || e.Step < 0 || e.Step >= e.Quest.Steps.Length)
                continue;
            var step = e.Quest.Steps[e.Step];
            if (step.Type != QuestStepType.Kill) continue;
            foreach (var at in step.Positions)
            {
                var g = new Vector2(at.X, at.Z);
                // Squared distances order the same as true distances without a square root; the
                // first position seeds the goal.
                if (goal is null || g.DistanceSquaredTo(map.Player) < goal.Value.DistanceSquaredTo(map.Player))
                    goal = g;
            }
        }
        // With no kill target found, the compass goal is cleared so the needle disappears.
        if (goal is { } t)
        {
            map.Markers.Add((t, MapMarker.Goal));
            _hud.Compass.Goal = Compass.Bearing(t - map.Player);
        }
        else
        {
            _hud.Compass.Goal = null;
        }
    }

    /// <summary>
    /// Each shot is awaited before the next UI change. Camera distance and pitch are saved and
    /// restored around the minimap shot, help is toggled twice to close it, and the +1 zoom is
    /// undone with -1.
    /// </summary>
    private async Task UxShots(AutoTest at)
    {
        await at.Shot("24_egitim_ipucu", 0.3);
        if (_tutorial is not null) _tutorial.Visible = false;     // hide the prompt for the rest
        _hud.Minimap.Zoom(1); // step 1 zoomed in
        float dist = _camera.Distance;
        float pitch = _camera.Pitch;
        (_camera.Distance, _camera.Pitch) = (11f, 0.5f);
        await at.Shot("23_hud_minimap", 0.6);
        (_camera.Distance, _camera.Pitch) = (dist, pitch);
        _menus.ToggleHelp();
        await at.Shot("25_yardim", 0.4);
        _menus.ToggleHelp();
        _menus.ToggleMenu();
        await at.Shot("26_oyun_menusu", 0.4);
        _menus.CloseMenu();
        _hud.Minimap.Zoom(-1);     // hand the zoom back
        _tutorial?.Refresh();
    }

    /// <summary>
    /// Unlisted steps count as satisfied, so the tutorial cannot stall on them. Camera needs a yaw
    /// change above 0.35 rad, with AngleDifference handling wrap-around, or a distance change above
    /// 1.5.
    /// </summary>
    private bool TutorialSatisfied(TutorialStep s) => s switch
    {
        TutorialStep.Move     => _pos.DistanceTo(_tutorialStartPos) > 4f,
        TutorialStep.Camera   => Mathf.Abs(Mathf.AngleDifference(_camera.Yaw, _tutorialCamYaw)) > 0.35f
                              || Mathf.Abs(_camera.Distance - _tutorialCamDist) > 1.5f,
        TutorialStep.Target   => _targetId != 0 && Find(_targetId) is { } t && IsHostile(t),
        TutorialStep.Attack   => _autoAttack || _hitsDealt > 0,
        TutorialStep.Skill    => _skillsUsed > 0,
        TutorialStep.Loot     => _lootItemsTaken > 0 || _itemsUi.LootId != 0,
        TutorialStep.Quest    => _questUi.Active.Count > 0 || _questUi.Completed.Count > 0,
        TutorialStep.Merchant => _itemsUi.ShopMerchantId != 0,
        _ => true,
    };

    /// <summary>Chest height a hit reads at, clamped for tall characters.</summary>
    private static Vector3 Chest(Avatar a) =>
        a.GlobalPosition + Vector3.Up * Mathf.Min(a.Height * 0.6f, 2.5f);

    /// <summary>
    /// Vfx is initialised with this node before any of the Vfx calls below.
    /// </summary>
    private void InitVfx() => Vfx.Init(this);

    private void StopCastFx(long casterId)
    {
        // Remove yields the handle only when a swirl exists, so stopping a caster without one does
        // nothing.
        if (_castFx.Remove(casterId, out var old)) Vfx.Stop(old);
    }

    private void VfxCastStart(CastStart cs)
    {
        if (Find(cs.CasterId) is not { } a) return;
        // Only positive radii are stored; a zero-radius cast leaves any earlier value for that
        // caster and skill in place.
        if (cs.Radius > 0) _castRadius[(cs.CasterId, cs.SkillId)] = cs.Radius;

        // Only the first of a '|'-separated list of cast cues is used.
        string? cue = SoundMap.Skill(cs.SkillId)?.Cast?.Split('|')[0];

        // Bow draws take the arrow colour; other casts the element of their sound cue, else of the skill.
        Color? color = cue is "bow_draw" or "rec_bow_draw_1" or "rec_eagle_cry" ? Vfx.Arrow
            : Vfx.ElementOf(cue)
              ?? (cs.CastTime > 0
                  ? Vfx.Element(SkillFx.Resolve(cs.SkillId, a, cs.TargetId == 0).El)
                  : null);
        if (color is not { } c) return;

        // Stopping first keeps at most one swirl per caster; the new one lasts the cast time plus
        // 0.2 s.
        StopCastFx(cs.CasterId);
        _castFx[cs.CasterId] = Vfx.CastSwirl(a, a.Height, c, cs.CastTime + 0.2f);
    }

    private void VfxSkillUsed(SkillUsed su)
    {
        // The cast is over once the skill fires.
        StopCastFx(su.CasterId);

        Avatar? a = Find(su.CasterId);
        if (a is null) return;
        var dst = su.TargetId != 0 ? Find(su.TargetId) : null;
        // A ground position with zero X and Z is read as no ground target.
        var ground = (su.GroundPos.X != 0f || su.GroundPos.Z != 0f) ? Ground(su.GroundPos) : (Vector3?)null;
        // Reads the radius stored by VfxCastStart, 0 when none was stored.
        float radius = _castRadius.GetValueOrDefault((su.CasterId, su.SkillId));

        float shake = SkillFx.Play(su.SkillId, a, dst, ground, radius);
        if (shake > 0f && _player is not null)
        {
            // Shake fades with the distance to where the effect lands.
            Vector3 at = ground ?? a.GlobalPosition;
            float d = at.DistanceTo(_player.GlobalPosition);
            // Linear falloff to zero at 18 m. Example: shake 0.3 at 9 m gives 0.3 × 0.5 = 0.15,
            // plus 0.04 when the player cast it.
            if (d < 18f) _camera.Shake(shake * (1f - d / 18f) + (a == _player ? 0.04f : 0f));
        }
    }

    private void VfxCombat(CombatEvent ce, Avatar target)
    {
        if (ce.Kind is CombatEventKind.Dodge or CombatEventKind.CrowdControl) return;

        if (ce.Kind == CombatEventKind.Heal)
        {
            Vfx.Motes(target, target.Height, Vfx.Heal, 12);
            return;
        }

        var src = Find(ce.SourceId);
        bool crit = ce.Kind == CombatEventKind.Crit;
        bool basic = ce.SkillId == "attack";
        // Basic attacks always count as hits; skill hits count only if the same source used that
        // skill within HitWindow of Clock.
        bool hit = basic
                   || (_skillUsedAt.TryGetValue((ce.SourceId, ce.SkillId), out double at)
                       && Clock - at < HitWindow);

        // Basic blows play the attacker's swing.
        if (basic && src is not null && src != target) SkillFx.AutoAttack(src, target);
        if (!hit) return;

        target.HitFlash(crit);
        var dir = src != null ? target.GlobalPosition - src.GlobalPosition : Vector3.Up;
        // Crits, large sources and the listed heavy fx land heavy.
        bool heavy = crit || src is { Height: >= 3.4f } ||
            (!basic && SkillFx.Resolve(ce.SkillId, src, false).Fx is
                "slash_heavy" or "arrow_heavy" or "stomp" or "leap" or "dash");
        target.HitReact(src != null ? dir : target.GlobalBasis.Z, heavy);
        // Hit stop is tied to the camera-shake setting and freezes both sides unless source and
        // target are the same.
        if (heavy && GameSettings.CameraShake)
        {
            target.HitStop(0.05f);
            if (src != null && src != target) src.HitStop(0.05f);
        }

        // Basic blows spark in the attacker's colour; skills spark in their element when melee.
        // Crits always spark in the war colour.
        if (basic)
        {
            // Player attackers spark only as the Alp class or on a crit; the colour is war on
            // crits, blade for players and claw for everyone else.
            if (src is null || src.Kind != EntityKind.Player || src.Class == CharacterClass.Alp || crit)
                Vfx.HitSpark(Chest(target), dir, crit ? Vfx.War
                    : src is { Kind: EntityKind.Player } ? Vfx.Blade : Vfx.Claw, crit);
        }
        else
        {
            var fx = SkillFx.Resolve(ce.SkillId, src, false);
            // Skills spark only for melee fx or crits, and slash_heavy sparks at 1.2 scale.
            if (SkillFx.IsMelee(fx.Fx) || crit)
                Vfx.HitSpark(Chest(target), dir, crit ? Vfx.War : Vfx.Element(fx.El),
                    crit, fx.Fx == "slash_heavy" ? 1.2f : 1f);
        }

        // Being hit shakes harder than landing a crit on someone else; other hits do not shake.
        if (target == _player) _camera.Shake(crit ? 0.26f : 0.16f);
        else if (src == _player && crit) _camera.Shake(0.14f);
    }

    private void VfxAura(AuraApplied aa)
    {
        if (Find(aa.TargetId) is not { } a) return;
        var snd = SoundMap.Skill(aa.SkillId);
        // Durations are clamped to 0.5–4 s, so a 10 s aura shows for 4 s, and stuns are capped
        // again at 3 s.
        float dur = Mathf.Clamp(aa.Duration, 0.5f, 4f);
        switch (aa.AuraType)
        {
            case "shield": Vfx.Shield(a, a.Height, Vfx.ShieldBlue, dur); break;
            case "buff":   Vfx.Motes(a, a.Height, Vfx.War, 10); break;
            case "hot":    Vfx.Motes(a, a.Height, Vfx.Heal, 10); break;
            case "stun":    Vfx.StunOn(a, a.Height, Mathf.Min(dur, 3f)); break;
            // Roots and debuffs linger as a cloud, coloured by the skill's sound cues.
            case "root":   Vfx.SmokeOn(a, a.Height, Vfx.RootSmoke, dur, true); break;
            case "debuff":
            case "dot":
                // Null parts concatenate as empty, so cues is a string even when the skill has no
                // sound entry; unlisted aura types play nothing.
                string cues = snd?.Aura + snd?.Impact + snd?.Hit;
                var col = cues.Contains("poison") ? Vfx.PoisonSmoke
                    : cues.Contains("dark") ? Vfx.DarkSmoke : Vfx.DebuffSmoke;
                Vfx.SmokeOn(a, a.Height, col, dur, false);
                break;
        }
    }

    public static Key ScoreboardKey => Keybinds.Get(GameAction.Scoreboard);

    private void InitBoyWar()
    {
        InitBoy();
        _warHud = new WarHud { Name = "SinirSavasi", MyName = _enter.Character.Name,
            PlayerPosition = () => _pos };
        AddChild(_warHud);
    }

    private bool HandleBoyWarKey(Key key)
    {
        if (HandleBoyKey(key)) return true;
        if (!Keybinds.Is(GameAction.Scoreboard, key)) return false;
        // Only the first press shows the board and requests it; ProcessBoyWar watches for release
        // and keeps the board fresh while held.
        if (!_scoreHeld) { _scoreHeld = true; _warHud.SetScoreboardHeld(true); RequestScoreboard(); }
        return true;
    }

    /// <summary>
    /// Schedules the next refresh one second later while the key stays held.
    /// </summary>
    private void RequestScoreboard() { Net.I.Send(new WarScoreboardRequest()); _scoreRequestIn = 1; }

    private bool OnBoyWarMessage(IMessage message)
    {
        if (OnBoyMessage(message)) return true;
        switch (message)
        {
            case WarState st:
            {
                bool was = _warHud.Active;
                _warHud.SetState(st);
                // Logs only when the HUD's active flag flips.
                if (was != _warHud.Active) SmokeLog($"Sınır savaşı: {st.Phase}");
                return true;
            }

            case WarEvent ev:
            {
                var col = ev.Kind == WarEventKind.WorldBoss ? new Color("ffe9a8") : WarHud.SideColor(ev.Side);
                if (!string.IsNullOrWhiteSpace(ev.Text))
                {
                    // Captures and world-boss events stay up for 6 instead of 4.
                    _warHud.Announce(ev.Text, col, ev.Kind is WarEventKind.PointCaptured or WarEventKind.WorldBoss ? 6 : 4);
                    Chat.Add(ChatChannel.System,
                        $"[color=#{col.ToHtml(false)}][b]Sınır Savaşı:[/b] {ChatUi.Escape(ev.Text)}[/color]");
                }
                if (ev.Kind is WarEventKind.PointCaptured or WarEventKind.WorldBoss) Sfx.Ui(Sfx.WarHorn, -4f);
                else Sfx.Ui("ui_click", -8f);
                SmokeLog($"Savaş olayı: {ev.Kind} {ev.Side} {ev.PointId}");
                return true;
            }

            case WarScoreboard sb:
                // Passes 15 for the final board and 0 otherwise.
                _warHud.ShowScoreboard(sb, sb.Final ? 15 : 0);
                if (sb.Final)
                    Chat.Add(ChatChannel.System,
                        $"[color=#{WarHud.SideColor(sb.Winner).ToHtml(false)}]Sınır Savaşı bitti — {ChatUi.Escape(BoyWarTexts.Winner(sb.Winner))} (Ak {sb.ScoreAk} — {sb.ScoreBozkurt} Bozkurt)[/color]");
                return true;

            case SanUpdate san:
                _itemsUi.SetSan(san.Total);
                Chat.System(Texts.SanChange(san));
                // Spawned above the player's head; losses print an en dash and the absolute
                // amount.
                FloatingText.Spawn(this, _player.GlobalPosition + Vector3.Up * (_player.Height + 1.2f),
                    san.Amount >= 0 ? $"+{san.Amount} Şan" : $"–{-san.Amount} Şan", ItemsUi.SanColor, 40);
                SmokeLog($"Şan {(san.Amount >= 0 ? "+" : "")}{san.Amount} ({san.Reason}) → {san.Total}");
                return true;

            case GmResult gr:
                var c = gr.Ok ? Ui.Ok : Ui.Error;
                Chat.Add(ChatChannel.System, $"[color=#{c.ToHtml(false)}][b]GM:[/b] {ChatUi.Escape(gr.Text)}[/color]");
                SmokeLog("GM sonucu: " + (gr.Ok ? "tamam" : "ret") + " " + gr.Text);
                return true;
        }
        return false;
    }

    private void ProcessBoyWar(double delta)
    {
        if (_scoreHeld)
        {
            // Releasing the key, or typing in a LineEdit, ends the hold.
            bool held = Input.IsPhysicalKeyPressed(ScoreboardKey) && GetViewport().GuiGetFocusOwner() is not LineEdit;
            if (!held) { _scoreHeld = false; _warHud.SetScoreboardHeld(false); }
            else if ((_scoreRequestIn -= delta) <= 0) RequestScoreboard();
        }
        float top = _warHud.TopHeight;
        var bar = _questUi.EventBar;
        // Elements stack downward from the war HUD: each visible one is placed at least 12 px from
        // the top and moves top below itself, then the HUD inset takes the final value.
        if (bar.Visible) { bar.SetTop(Mathf.Max(12f, top)); top = bar.Position.Y + bar.Size.Y - 12f + 8f; }
        if (_eventBanner.Showing) { _eventBanner.Top = Mathf.Max(12f, top + (top > 0 ? 12 : 0)); top = _eventBanner.Bottom - 12f + 8f; }
        _hud.SetTopInset(top);
    }

    /// <summary>The instance this client is in, null outside one.</summary>
    public InstanceInfo? Instance => _instance;

    private void InitZones()
    {
        // A pending zone change is reported as a chat line.
        var change = Net.I.LastZoneChange;
        // A pending zone change posts the zone title and the loading text with its trailing
        // ellipsis replaced by a full stop.
        if (change is not null)
            Chat.System(Texts.ZoneTitle(_enter.ZoneId) + " — " + Texts.ZoneLoading(change.ZoneName).TrimEnd('…') + ".");

        // The instance panel is built only inside an instance.
        if (!Net.I.InInstance) return;

        _instancePanel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop,
            CustomMinimumSize = new Vector2(196, 0) };
        _instancePanel.AddThemeStyleboxOverride("panel", Ui.HudPanel(10, 8));
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 4);
        _instancePanel.AddChild(col);

        _instanceTitle = Ui.Title(GameConstants.ZoneName(_enter.ZoneId), 18, new Color("d9a6ff"));
        col.AddChild(_instanceTitle);
        _encounterList = new VBoxContainer();
        _encounterList.AddThemeConstantOverride("separation", 2);
        col.AddChild(_encounterList);
        _instanceFooter = Ui.Label("", 12, Ui.Muted);
        _instanceFooter.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_instanceFooter);

        var leave = new Button { Text = Texts.InstanceLeaveButton, FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Zindandan Erlik'in Eşiği'ne, kapının önüne dön." };
        // Leaving only sends the request; nothing changes locally until the server answers.
        leave.Pressed += () => Net.I.Send(new InstanceLeave());
        col.AddChild(leave);

        _hud.RightColumn.AddChild(_instancePanel);
    }
}
