/*
 * Crafting, gathering and daily-task handling for the world scene, plus the scene's startup.
 * InitCrafting wires the crafting, quest and shop windows so that their requests are sent to the
 * server. OnCraftMessage applies the server's replies to the _craft state, refreshes the windows
 * and gives feedback. TryGather checks the chosen resource node and then sends GatherStart, or
 * defers it through _pendingGather until the player has stood still for 0.35 s. OnGatherChannel
 * and OnGatherStop keep the _gathers table of active gather channels, which ProcessCrafting reads
 * each frame to play bursts and sounds and to drop stale entries. _Ready builds the player, camera
 * and HUD, calls every Init method in a fixed order and then registers the scene for network
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using System.Linq;
using Evvelia.Shared;
using Evvelia.Shared.Collision;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Oyun sahnesi: zemin + nesneler + kendi karakterin + uzak varlıklar.</summary>
public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Builds the crafting window and hooks it to the server, the quest offer window and the shop.
    /// It subscribes to _questUi and _itemsUi, so those must already be assigned; _Ready calls
    /// InitItems and InitQuests before this.
    /// </summary>
    private void InitCrafting()
    {
        // StationStatus is passed as a delegate, so the window can ask for station proximity
        // whenever it needs it.
        _craftUi = new CraftUi
        {
            Name = "Zanaat",
            Craft = _craft,
            Items = _items,
            StationStatus = StationStatus,
        };
        // Only the request is sent here; no local state changes until a CraftResult or CraftError
        // arrives in OnCraftMessage.
        _craftUi.CraftRequested += (id, count) =>
        {
            Net.I.Send(new CraftItem(id, count), DeliveryMethod.ReliableOrdered);
            SmokeLog($"Üret: {id} ×{count}");
        };
        AddChild(_craftUi);

        // The answer comes back as DailyClaimed or DailyError.
        _questUi.DailyClaimRequested += i => Net.I.Send(new DailyClaim(i), DeliveryMethod.ReliableOrdered);
        // Adds a crafting button to an NPC's offer only when that NPC's template maps to a
        // station; returning null means no button is shown.
        _questUi.OfferExtra = o =>
        {
            var npc = Find(o.NpcEntityId);
            var station = npc == null ? null : _craft.StationOfNpc(npc.TemplateId);
            if (station == null) return null;
            var b = new Button { Text = $"Zanaat ({Keybinds.Label(GameAction.Crafting)})", FocusMode = Control.FocusModeEnum.None, Name = "ZanaatAc" };
            b.TooltipText = station.Name;
            // Closes the offer before opening the crafting window on that station, so the two
            // windows are not open at once.
            b.Pressed += () =>
            {
                _questUi.CloseOffer();
                _craftUi.Open(station.Id);
            };
            return b;
        };
        // The shop's craft button opens the crafting window on the smith's station, or with a null
        // station when the smith entity is not found or has no station.
        _itemsUi.CraftRequested += () =>
        {
            var npc = Find(_itemsUi.SmithId);
            _itemsUi.CloseShop();
            _craftUi.Open(npc == null ? null : _craft.StationOfNpc(npc.TemplateId)?.Id);
        };
    }

    /// <summary>İstasyonun ustası 6 m içinde mi; en yakın ustanın adı.</summary>
    private (bool Near, string? Name) StationStatus(StationInfo s)
    {
        // Finds the nearest remote avatar whose TemplateId is in s.NpcIds. Near is true only when
        // that avatar is within 6. With masters at 4 and 9 the result is (true, name of the one at
        // 4); with a single master at 8 it is (false, name). With none, the result is (false,
        // null).
        Avatar? npc = null;
        var best = float.MaxValue;
        foreach (var r in _remotes.Values)
        {
            var a = r.Avatar;
            if (!s.NpcIds.Contains(a.TemplateId)) continue;
            var d = a.Position.FlatDistanceTo(_pos);
            if (d < best) { best = d; npc = a; }
        }
        return (npc != null && best <= 6f, npc?.DisplayName);
    }

    // ---- meslekler, toplama, üretim ve günlük işler ----

    /// <summary>Zanaat iletileri: katalog, meslekler, düğüm durumu, topla/üret karşılıkları ve günlük işler.</summary>
    private bool OnCraftMessage(IMessage message)
    {
        // The local entity id, used to tell this client's own gather messages from other players'.
        var self = _enter.EntityId;
        // Returns true for each handled message type and false for any other type.
        switch (message)
        {
            case CraftingCatalog cat:
                // Each state message updates _craft first and then refreshes the window, so the
                // window always redraws from the new data.
                _craft.SetCatalog(cat);
                _craftUi.Refresh();
                SmokeLog($"Zanaat kataloğu: {cat.Professions.Length} meslek, {cat.Resources.Length} kaynak, {cat.Stations.Length} üretim yeri, {cat.Recipes.Length} tarif");
                return true;

            case ProfessionList skills:
                _craft.SetSkills(skills);
                _craftUi.Refresh();
                SmokeLog("Meslekler: " + string.Join(", ", skills.Skills.Select(s => $"{s.ProfessionId} {s.Level} ({s.Xp}/{s.XpToNext})")));
                return true;

            case ProfessionUpdate upd:
                _craft.ApplySkill(upd.Skill);
                _craftUi.Refresh();
                var profName = _craft.Profession(upd.Skill.ProfessionId)?.Name ?? upd.Skill.ProfessionId;
                // Floating text appears only when experience was actually gained; level-ups are
                // announced separately below.
                if (upd.Gained > 0)
                    FloatingText.Spawn(this, _player.GlobalPosition + Godot.Vector3.Up * (_player.Height + 0.7f),
                        $"+{upd.Gained} {profName}", new Color("b8a0ff"), 30, 1.6f);
                if (upd.LevelUp)
                {
                    _hud.Flash(Texts.ProfessionLevelUp(profName, upd.Skill.Level), 4);
                    Chat.System(Texts.ProfessionLevelUp(profName, upd.Skill.Level));
                    PlayEvent("profession_level");
                }
                SmokeLog($"Meslek: {profName} {upd.Skill.Level} ({upd.Skill.Xp}/{upd.Skill.XpToNext}) +{upd.Gained}{(upd.LevelUp ? " SEVİYE" : "")}");
                return true;

            case NodeState st:
                // Only resource-node entities take the availability flag; unknown ids and other
                // entity kinds are ignored.
                if (Find(st.EntityId) is { Kind: EntityKind.ResourceNode } node) node.SetNodeAvailable(st.Available);
                return true;

            case GatherChannel gc:
                OnGatherChannel(gc, self);
                return true;

            case GatherStop stop:
                OnGatherStop(stop, self);
                return true;

            case GatherResult g:
                // These counters feed CraftSummary and the smoke-test log.
                _gatheredItems += g.Quantity;
                string gathName = _items.Template(g.ItemId)?.Name ?? g.ItemId;
                FloatingText.Spawn(this, _player.GlobalPosition + Godot.Vector3.Up * (_player.Height + 1.1f),
                    $"+{g.Quantity} {gathName}", new Color("9fe07a"), 38, 1.9f);
                Chat.System($"Topladın: {gathName} ×{g.Quantity}");
                PlayEvent("gather_success");
                SmokeLog($"Toplandı: {gathName} ×{g.Quantity} (düğüm #{g.NodeEntityId})");
                return true;

            case GatherError gerr:
                _gatherErrors++;
                // Clearing _gatherNode means TryGather no longer treats a node as in progress, and
                // Esc no longer sends GatherCancel.
                _gatherNode = 0;
                _hud.Error(Texts.CraftError(gerr.Code), 2.5);
                SmokeLog("Toplama hatası: " + gerr.Code);
                SmokeNodeFailed(gerr.Code);
                return true;

            case CraftResult cr:
                // _crafts counts crafts (Crafted), while the floating text shows output items
                // (Quantity); one craft may yield several items.
                _crafts += cr.Crafted;
                _lastCraft = cr;
                _craftUi.OnResult(cr);
                string craftName = _items.Template(cr.ItemId)?.Name ?? cr.ItemId;
                FloatingText.Spawn(this, _player.GlobalPosition + Godot.Vector3.Up * (_player.Height + 1.2f),
                    $"+{cr.Quantity} {craftName}", new Color("ffd36b"), 40, 2.2f);
                _hud.Flash(Texts.CraftDone(craftName, cr.Quantity), 3);
                Chat.System($"{Texts.CraftDone(craftName, cr.Quantity)} (ustalık payı {cr.Gold} akçe)");
                PlayEvent("craft_success");
                SmokeLog($"Üretildi: {cr.RecipeId} ×{cr.Crafted} → {craftName} ×{cr.Quantity}, −{cr.Gold} akçe");
                return true;

            case CraftError cerr:
                _craftErrors++;
                _craftUi.OnError(cerr.Code);
                _hud.Error(Texts.CraftError(cerr.Code), 3);
                SmokeLog($"Üretim hatası: {cerr.RecipeId} {cerr.Code}");
                return true;

            case DailyTaskList dl:
                _craft.SetDailies(dl);
                _questUi.SetDailies(_craft.Dailies, _craft.DailyResetAt);
                SmokeLog("Günlük işler: " + string.Join(", ", dl.Tasks.Select(t => $"{t.Title} {t.Progress}/{t.Count}{(t.Claimed ? " alındı" : "")}")));
                return true;

            case DailyProgress prg:
                // ApplyDailyProgress returns the before/after pair, or null when nothing applies,
                // in which case nothing is shown.
                if (_craft.ApplyDailyProgress(prg) is { } change)
                {
                    _questUi.SetDailies(_craft.Dailies, _craft.DailyResetAt);
                    var t = change.Now;
                    // Completion is announced only on the transition from not done to done, so
                    // repeated progress on a finished task does not announce it again.
                    if (CraftState.DailyDone(t) && !CraftState.DailyDone(change.Was))
                    {
                        _hud.Flash(Texts.DailyDone(t.Title), 5);
                        Chat.System(Texts.DailyDone(t.Title));
                        PlayEvent("daily_done");
                    }
                    else if (t.Progress != change.Was.Progress)
                        _hud.Flash($"{t.Title}: {Math.Min(t.Progress, t.Count)}/{t.Count}", 2.5);
                    SmokeLog($"Günlük iş ilerlemesi: {t.Title} {t.Progress}/{t.Count}");
                }
                return true;

            case DailyClaimed dc:
                _dailyClaims++;
                // Falls back to "#index" when the task is not in the current list.
                string taskTitle = _craft.Dailies.FirstOrDefault(t => t.Index == dc.Index)?.Title ?? $"#{dc.Index}";
                _questUi.ShowDailyClaimed(taskTitle, dc);
                Chat.System($"Günlük iş ödülü: {taskTitle} (+{dc.Gold} akçe, +{dc.Xp} deneyim)");
                PlayEvent("daily_claim");
                SmokeLog($"Günlük iş ödülü alındı: {taskTitle} +{dc.Gold} akçe +{dc.Xp} deneyim, {dc.Items.Length} eşya");
                return true;

            case DailyError de:
                _dailyErrors++;
                _hud.Error(Texts.CraftError(de.Code), 3);
                // The list is redrawn after an error, so the window shows the current state again.
                _questUi.RefreshDailies();
                SmokeLog("Günlük iş hatası: " + de.Code);
                return true;
        }
        return false;
    }

    /// <summary>Topla kanalı: animasyon ve (isteyen sensek) ilerleme çubuğu. Arkadaşınınkinde çubuk yok.</summary>
    private void OnGatherChannel(GatherChannel gc, long self)
    {
        var node = Find(gc.NodeEntityId);
        var templateId = node?.TemplateId ?? "";
        var name = node?.DisplayName ?? _craft.Resource(templateId)?.Name ?? "";
        // Records the channel for ProcessCrafting. With Clock 100 and Duration 3, EndsAt is 103
        // and the first burst is due at 100.45.
        _gathers[gc.EntityId] = (gc.NodeEntityId, templateId, Clock + gc.Duration, Clock + 0.45);
        // Only the local player gets the cast bar, counters, facing and start sound; others get a
        // text label on their avatar.
        if (gc.EntityId == self)
        {
            _gatherStarts++;
            _gatherNode = gc.NodeEntityId;
            _hud.StartCast(Texts.GatherVerb(templateId) + ": " + name, gc.Duration, new Color("6fbf5a"));
            _player.StartGather("", gc.Duration, templateId);
            if (node != null) FaceTowards(node.Position);      // düğüme bakarak topla
            PlayEvent("gather_start");
            SmokeLog($"Toplama başladı: {name} ({gc.Duration:0.0} sn)");
            if (_smoke && Net.I.AutoTest is { CraftMode: true } at) SmokeGatherShot(at, gc.Duration);
        }
        else
            Find(gc.EntityId)?.StartGather(Texts.GatherOther(name), gc.Duration, templateId);
    }

    /// <summary>Topla kanalı bitti: tamam, iptal ya da kaynak tükendi.</summary>
    private void OnGatherStop(GatherStop gs, long self)
    {
        // The entry is removed for every entity first, so ProcessCrafting stops its bursts
        // whatever the reason.
        _gathers.Remove(gs.EntityId);
        var who = gs.EntityId == self ? _player : Find(gs.EntityId);
        who?.StopGather();
        // An empty Reason means the gather completed; only then does the node play its burst, for
        // anyone's gather.
        if (gs.Reason.Length == 0)
            Find(gs.NodeEntityId)?.GatherBurst();               // kaynaktan toz/parıltı
        // The remaining bookkeeping applies to the local player only.
        if (gs.EntityId != self) return;
        _gatherNode = 0;
        if (gs.Reason.Length == 0)
        {
            _gatherDone++;
            _hud.EndCast();
        }
        else
        {
            _gatherInterrupts++;
            // Interruptions are counted per reason code.
            _gatherStops[gs.Reason] = _gatherStops.GetValueOrDefault(gs.Reason) + 1;
            // The trailing period is trimmed so the text fits the interrupted cast bar.
            _hud.InterruptCast(Texts.CraftError(gs.Reason).TrimEnd('.'));
            SmokeNodeFailed(gs.Reason);
        }
        SmokeLog("Toplama bitti: " + (gs.Reason.Length == 0 ? "tamam" : gs.Reason));
    }

    /// <summary>Hedef kartı alt yazısı: düğümün mesleği ve türü.</summary>
    private string NodeTargetSub(Avatar node)
    {
        // Shows "Kaynak" when either the resource template or its profession is unknown.
        var tpl = _craft.Resource(node.TemplateId);
        var prof = tpl == null ? null : _craft.Profession(tpl.ProfessionId);
        return prof == null ? "Kaynak" : prof.Name + " · " + Texts.ProfessionKindName(prof.Kind);
    }

    /// <summary>Seçili düğüm için hedef kartı içeriği: durum, verim, gerek.</summary>
    private NodeTargetView NodeTarget(Avatar node)
    {
        var tpl = _craft.Resource(node.TemplateId);
        var key = Keybinds.Label(GameAction.Interact);
        var busy = false;
        // The node counts as busy when another entity's channel targets it; the local channel is
        // excluded because _gatherNode covers it.
        foreach (var (actId, act) in _gathers)
            if (act.Node == node.EntityId && actId != _enter.EntityId) { busy = true; break; }
        string status;
        Color color;
        // Priority: depleted, then gathering by self, then by someone else, then gatherable.
        if (!node.NodeAvailable)
        {
            status = Texts.NodeDepleted;
            color = Ui.Muted;
        }
        else if (_gatherNode == node.EntityId) (status, color) = (Texts.NodeGatheringSelf, Ui.Ok);
        else if (busy) (status, color) = (Texts.NodeGatheringOther(key), Ui.HpLowColor);
        else (status, color) = (Texts.NodeGatherable(key), Ui.Ok);
        // Without a template only the status line can be shown.
        if (tpl == null) return new NodeTargetView(status, color, "", null);
        var item = _items.Template(tpl.ItemId)?.Name ?? tpl.ItemId;
        var profName = _craft.Profession(tpl.ProfessionId)?.Name ?? tpl.ProfessionId;
        var level = _craft.Level(tpl.ProfessionId);
        var yield = Texts.NodeYield(item, tpl.Min, tpl.Max);
        var gate = Texts.NodeRequirement(profName, tpl.MinSkill, level);
        // The warning line is set only when the profession level is below the node's MinSkill.
        return new NodeTargetView(status, color, $"{yield}\n{gate}", level < tpl.MinSkill ? Texts.CraftError("skill_too_low") : null);
    }

    /// <summary>Oyuncuyu verilen noktaya çevirir. (-Z ileri, y dönüşü)</summary>
    private void FaceTowards(Godot.Vector3 p)
    {
        var d = p - _pos;
        // Skips targets closer than 0.1 (squared 0.01), where the direction would be unstable.
        if (d.LengthSquared() < 0.01f) return;
        // Yaw is chosen so that -Z points at the target: d = (0,0,-1) gives 0, and d = (1,0,0)
        // gives -π/2. Only _yaw is set; the avatar turns elsewhere.
        _yaw = Mathf.Atan2(-d.X, -d.Z);
    }

    /// <summary>Topla: seçili ya da en yakın kaynak düğümünde toplamayı başlatır.</summary>
    private bool TryGather(Avatar? node = null)
    {
        // Node choice order: the argument, then the current target if it is an available resource
        // node, then the nearest available node within 4.4.
        if (_dead) return false;
        node ??= Find(_targetId) is { Kind: EntityKind.ResourceNode, NodeAvailable: true } sel ? sel : null;
        node ??= NearestNode(4.4f);
        if (node == null)
        {
            // When nothing is in reach, a wider 30 search lets the error name the closest node as
            // too far.
            var near = NearestNode(30f);
            _hud.Error(near == null ? Texts.NoNodeNear : near.DisplayName + ": " + Texts.CraftError("too_far"), 2);
            return false;
        }
        // A node passed in explicitly can still be depleted or out of range, so both are checked
        // again.
        if (!node.NodeAvailable)
        {
            _hud.Error(node.DisplayName + ": " + Texts.CraftError("depleted"), 2);
            return false;
        }
        if (node.Position.FlatDistanceTo(_pos) > 4.4f)
        {
            _hud.Error(node.DisplayName + ": " + Texts.CraftError("too_far"), 2);
            return false;
        }
        // Already gathering this node, or a request within the last 0.3 s, counts as success
        // without sending again, which debounces repeated key presses.
        if (_gatherNode == node.EntityId || Clock - _gatherAskedAt < 0.3) return true;
        // Cancels a gather on a different node before asking for the new one.
        if (_gatherNode != 0) Net.I.Send(new GatherCancel(), DeliveryMethod.ReliableOrdered);
        _gatherAskedAt = Clock;
        if (_targetId != node.EntityId) SelectTarget(node.EntityId);
        // If the player moved within the last 0.35 s, the start is deferred to _pendingGather and
        // ProcessCrafting sends it once the player is still.
        if (Clock - _lastMoveAt < 0.35)
            _pendingGather = node.EntityId;
        else
            Net.I.Send(new GatherStart(node.EntityId), DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>Menzil içindeki en yakın, toplanabilir kaynak düğümü.</summary>
    private Avatar? NearestNode(float range) => _remotes.Values.Select(r => r.Avatar)
        .Where(a => a is { Kind: EntityKind.ResourceNode, NodeAvailable: true } && a.Position.FlatDistanceTo(_pos) <= range)
        .OrderBy(a => a.Position.FlatDistanceTo(_pos)).FirstOrDefault();

    /// <summary>Zanaat tuşları: Esc pencereyi kapatır ya da toplamayı keser, zanaat ve etkileşim tuşları.</summary>
    private bool HandleCraftKey(Key key)
    {
        // Esc first closes the crafting window; if that closed nothing, it cancels an active
        // gather; otherwise it stays unhandled here.
        if (key == Key.Escape)
        {
            if (_craftUi.Close()) return true;
            if (_gatherNode == 0) return false;
            Net.I.Send(new GatherCancel(), DeliveryMethod.ReliableOrdered);
            return true;
        }
        if (Keybinds.Is(GameAction.Crafting, key))
        {
            _craftUi.Toggle();
            return true;
        }
        if (Keybinds.Is(GameAction.Interact, key))
        {
            Interact();
            return true;
        }
        return false;
    }

    /// <summary>Olay sesini çalar; konum verilirse orada, yoksa arayüz sesi olarak.</summary>
    private void PlayEvent(string key, Godot.Vector3? at = null)
    {
        // Unknown event keys play nothing.
        var ev = SoundMap.Event(key);
        if (ev == null) return;
        // With a position the sound is placed in the world; without one it plays on the "SFX" bus.
        if (at is { } p)
        {
            Audio.I?.PlayAt(p, ev.Sound, ev.Vol, ev.Pitch, 0.05f);
            return;
        }
        Audio.I?.Play(ev.Sound, ev.Vol, "SFX", ev.Pitch, 0.04f);
    }

    /// <summary>Bekleyen toplamayı durunca başlatır; toplama kanallarında toz ve ses verir, bayatlamışları siler.</summary>
    private void ProcessCrafting()
    {
        // A deferred gather is sent only after 0.35 s without movement, and only while Idle and
        // alive; it is cleared either way, so dying or moving drops it.
        if (_pendingGather != 0 && Clock - _lastMoveAt >= 0.35)
        {
            if (_state == MoveState.Idle && !_dead)
                Net.I.Send(new GatherStart(_pendingGather), DeliveryMethod.ReliableOrdered);
            _pendingGather = 0;
        }
        if (_gathers.Count == 0) return;
        var now = Clock;
        // Iterates over a copy because entries are removed or replaced inside the loop.
        foreach (var (id, g) in _gathers.ToList())
        {
            // Entries are dropped 1.5 s past their end even without a GatherStop, and also when
            // another entity's avatar no longer exists.
            if (now > g.EndsAt + 1.5 || id != _enter.EntityId && Find(id) == null)
            {
                _gathers.Remove(id);
                Find(id)?.StopGather();
            }
            else if (now >= g.Show && now <= g.EndsAt)
            {
                // The entry is a value copy, so the advanced Show must be written back. From
                // 100.45 with EndsAt 103, bursts fall near 100.45, 101.35 and 102.25, and the next
                // time, 103.15, is past the end.
                var next = g;
                next.Show = now + 0.9;
                _gathers[id] = next;
                var node = Find(g.Node);
                node?.GatherBurst();
                // The tick sound key is built from the node's template id.
                var sound = "gather_tick." + g.Item;
                if (id == _enter.EntityId)
                    PlayEvent(sound);
                else if (node != null)
                    PlayEvent(sound, node.Position + Godot.Vector3.Up * 0.5f);
            }
        }
    }

    /// <summary>
    /// One-line crafting summary built from the counters kept in OnCraftMessage and OnGatherStop.
    /// </summary>
    private string CraftSummary() =>
        $"Zanaat: {_gatherDone} toplama (+{_gatheredItems}), {_crafts} üretim, günlük {_craft.Dailies.Count(d => CraftState.DailyDone(d))}/{_craft.Dailies.Length}";

    /// <summary>
    /// Engine uptime in seconds, from microsecond ticks.
    /// </summary>
    private static double Now => Godot.Time.GetTicksUsec() / 1e6;

    public override void _Ready()
    {
        // Without world entry data there is nothing to build, so the scene returns to login.
        var e = Net.I.Entered;
        if (e == null) { Net.I.ReturnToLogin("Dünya bilgisi yok, yeniden giriş yap.", true); return; }
        _enter = e;
        // Falls back to 20 when the server sent no positive tick rate.
        _tickRate = e.TickRate > 0 ? e.TickRate : 20;
        // Offset between local time and server time. Now 50, ServerTick 400 and rate 20 give 20 s
        // of server time, so the offset is 30.
        _clockOffset = Now - e.ServerTick / (double)_tickRate;
        HookUiOpened();
        WorldBuilder.Use(Net.I.MapId);
        _dayNight = WorldBuilder.Build(this);

        var c = e.Character;
        // Başlangıç konumu Godot koordinatlarına, harita sınırında tut.
        _pos = Clamp(ToGodot(e.Position));
        _yaw = e.Rotation;
        // The last sent pose starts equal to the spawn pose.
        _lastSentPos = _pos;
        _lastSentYaw = _yaw;
        _player = Avatar.CreateLocal(e.EntityId, c);
        _player.Position = _pos;
        _player.Rotation = new Godot.Vector3(0, _yaw, 0);
        AddChild(_player);

        _camera = new OrbitCamera();
        // Characters of side BozkurtBoylari start with the camera turned by π/4.
        if (c.Side == Side.BozkurtBoylari) _camera.Yaw = Mathf.Pi / 4;
        AddChild(_camera);
        _camera.MakeCurrent();
        _camera.SettleAt(_pos);

        _hud = new Hud();
        AddChild(_hud);
        _hud.SetCharacter($"{c.Name} — {Texts.ClassName(c.Class)} · {Texts.SideName(c.Side)}");
        _hud.LogoutRequested += () => Net.I.ReturnToLogin("Oturum kapatıldı.");
        _hud.Flash(Texts.ZoneTitle(e.ZoneId), 3);
        // Init order matters: InitCrafting uses _questUi and _itemsUi, and InitVfx runs last,
        // after the other systems.
        InitCombat();
        InitItems();
        InitSocial();
        InitTrade();
        InitQuests();
        InitCrafting();
        InitUx();
        InitBoyWar();
        InitZones();
        InitAudio();
        InitVfx();         // tüm sistemler hazır olunca

        // Registration comes after every Init, so message handlers find their windows assigned.
        Net.I.Register(this);
        if (Net.I.AutoTest is { } at)
        {
            at.Phase = "dünya";
            at.Log($"Dünyaya girildi: {c.Name} ({Texts.ClassName(c.Class)}, {Texts.BodyName(c.BodyType)}, {Texts.SideName(c.Side)}), varlık #{e.EntityId}, konum {_pos}");
            CheckEntryCamera(at);
            CheckHudOverlap(at);
            // If the ratio was never lowered from MaxValue the card was never seen, and the check
            // passes with a note; otherwise it passes only at 0.8 or more.
            at.FinishCheck = () => _tutorialMinRatio == float.MaxValue
                ? (true, "eğitim_kartı_solma: kart görünmedi")
                : (_tutorialMinRatio >= 0.8f, $"eğitim_kartı_solma: en düşük zemin/yazı oranı {_tutorialMinRatio:0.00} (≥ 0,80)");
            // The test modes are checked in this order, and the first that matches runs alone.
            if (at.UiScreens) { ShowUiScreens(at); return; }
            if (at.Zone2Mode) { Zone2Smoke(at); return; }
            if (at.Zone4Mode) { Zone4Smoke(at); return; }
            if (at.Screenshots) { WorldShotThenSmoke(at); } else { StartSmoke(); }
        }
    }

    /// <summary>
    /// Pairs with the Register call in _Ready.
    /// </summary>
    public override void _ExitTree() => Net.I.Unregister(this);

    /// <summary>
    /// Takes the entry, close-up and wide screenshots, restores the camera between them, then
    /// starts the smoke run.
    /// </summary>
    private async Task WorldShotThenSmoke(AutoTest at)
    {
        // Giriş kamerası da doğru olmalı.
        await at.Shot("03b_giris_kamerasi", 1.2);
        CheckShotCamera(at, "03b");

        // Önce yurt uzak planı, sonra yakın planda arkadan görüş.
        _camera.Distance = 13f;
        _camera.Pitch = 0.32f;
        // The saved values include the 13 and 0.32 just set, so restoring returns to the wide view
        // for the next shot.
        var (yaw2, dist2, pitch2) = (_camera.Yaw, _camera.Distance, _camera.Pitch);
        // Adding π puts the camera behind the character.
        _camera.Yaw = _yaw + Mathf.Pi;
        _camera.Distance = 3.6f;
        _camera.Pitch = 0.08f;
        await at.Shot("03a_karakter_yakin", 2.5);
        CheckShotCamera(at, "03a");
        (_camera.Yaw, _camera.Distance, _camera.Pitch) = (yaw2, dist2, pitch2);

        await at.Shot("03_dunya_yurt", 1.5);
        await UxShots(at);

        // Sets the camera framing used during the smoke run.
        _camera.Distance = 9f; _camera.Pitch = 0.4f;
        StartSmoke();
    }
}
