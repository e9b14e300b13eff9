/*
 * Drives the gather-and-craft leg of an automated smoke run, a series of UI screenshots, and a
 * check that the settings layout survives a save and reload. SmokeCraft is polled repeatedly and
 * moves a numbered step counter through these stages: gather herbs, reach the quest giver, open
 * the crafting window, press craft, and confirm the bag grew. On each call it returns a flat
 * direction to walk, Vector3.Zero to hold position, or null for no movement. SmokeDefend runs
 * ahead of those steps, so a nearby monster targeting the player is fought first. UiShotStep is a
 * separate step counter that returns the seconds to wait before its next step. StartSmoke requires
 * the layout round trip to pass before it enters the first phase.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

// The gather/craft SmokeLoop path: gathering, crafting, UI screenshot steps and the layout round trip.
public partial class World
{
    /// <summary>
    /// Step state lives in _smokeCraftStep and _smokeCraftWait, so each call resumes where the
    /// previous one stopped. A null return means this call asks for no movement.
    /// </summary>
    private Vector3? SmokeCraft(AutoTest at)
    {
        // Elapsed time counts from the start of the current phase, so time spent in earlier phases
        // does not count against SmokeCraftSeconds.
        var elapsed = _smokeTime - _smokePhaseStart;
        if (elapsed > SmokeCraftSeconds)
        {
            SmokeCraftFinish(at, $"{SmokeCraftSeconds} sn içinde bitmedi (adım {_smokeCraftStep})");
            return null;
        }
        // Without the crafting catalog nothing below can run. The phase waits up to 10 seconds for
        // it and then fails; the overall timeout above still applies.
        if (_craft.Catalog is null)
        {
            if (elapsed > 10)
            {
                SmokeCraftFinish(at, "CraftingCatalog gelmedi (sunucu protokol 11 mi?)");
            }
            return null;
        }
        // A negative value means the herb count has not been recorded yet. It is taken once, on
        // the first call that has a catalog.
        if (_smokeHerbsBefore < 0)
        {
            _smokeHerbsBefore = _items.BagCount(SmokeHerb);
        }
        // Defence runs before the wait gate and the step switch, so an attack is answered even
        // during a screenshot pause.
        var defend = SmokeDefend(at);
        if (defend.HasValue)
        {
            return defend.Value;
        }
        // _smokeCraftWait holds the steps back until that smoke time, which gives screenshots and
        // window changes time to settle.
        if (_smokeTime < _smokeCraftWait)
        {
            return null;
        }
        switch (_smokeCraftStep)
        {
            // Step 0 gathers herbs until the bag holds SmokeHerbsNeeded and no gather is under
            // way.
            case 0:
            {
                // A nonzero _gatherNode means a gather is in progress, so the step only advances
                // once that gather has ended.
                if (_items.BagCount(SmokeHerb) >= SmokeHerbsNeeded && _gatherNode == 0)
                {
                    at.Log($"Yeterli ot: {_items.BagCount(SmokeHerb)} (toplama {_gatherDone}, kesilme {_gatherInterrupts}, hata {_gatherErrors})");
                    _smokeCraftStep = 1;
                    return null;
                }
                if (_gatherNode != 0)
                {
                    return null;
                }
                // The current node is kept while it is present, available and not marked bad.
                // Otherwise the nearest available herb node whose bad mark has expired is chosen.
                Avatar? node = Find(_smokeNode);
                if (node is null || !node.NodeAvailable || _smokeBadNodes.ContainsKey(_smokeNode))
                {
                    // _smokeBadNodes maps a node id to the smoke time until which it is skipped.
                    // For example, a node marked at 100 with +120 becomes eligible again after
                    // 220.
                    node = _remotes.Values.Select(r => r.Avatar)
                        .Where(a => a is not null && a.Kind == EntityKind.ResourceNode && a.NodeAvailable && a.TemplateId == SmokeHerb
                            && (!_smokeBadNodes.TryGetValue(a.EntityId, out var until) || _smokeTime > until))
                        .OrderBy(a => FlatDistance.FlatDistanceTo(a.Position, _pos))
                        .FirstOrDefault();
                    // _smokeNodeSince restarts only when the chosen node changes, so the 60-second
                    // approach limit below counts from the moment that node was first chosen.
                    if (node is not null && node.EntityId != _smokeNode)
                    {
                        _smokeNode = node.EntityId;
                        _smokeNodeSince = _smokeTime;
                        at.Log($"Düğüm: {node.DisplayName} #{node.EntityId}, {FlatDistance.FlatDistanceTo(node.Position, _pos):0.0} m");
                    }
                }
                // With no herb node in view, the walk cycles through HerbHints. Within 4 m of a
                // hint the index moves on, and the modulo wraps it back to the first hint.
                if (node is null)
                {
                    var toHint = HerbHints[_smokeHerbHint % HerbHints.Length] - _pos;
                    toHint.Y = 0;
                    if (toHint.Length() < 4)
                    {
                        _smokeHerbHint++;
                    }
                    return toHint;
                }
                var toNode = node.Position - _pos;
                toNode.Y = 0;
                // 2.8 m flat distance is the reach needed to gather. A node still out of reach
                // after 60 s is marked bad for 120 s, so a later call picks another one.
                if (toNode.Length() > 2.8f)
                {
                    if (_smokeTime - _smokeNodeSince > 60)
                    {
                        _smokeBadNodes[node.EntityId] = _smokeTime + 120;
                    }
                    return toNode;
                }
                // SmokeDefend turns auto-attack on during fights, so it is switched off here once
                // the player is at the node.
                if (_autoAttack)
                {
                    SetAutoAttack(false, true);
                }
                // Takes a one-time node screenshot. The camera is pulled in if it is farther than
                // 8, the node is targeted, and the steps pause for 1.3 s around the shot.
                if (at.Screenshots && !_smokeNodeShot)
                {
                    _smokeNodeShot = true;
                    if (_camera!.Distance > 8)
                    {
                        _camera.Distance = 6.5f;
                        _camera.Pitch = 0.35f;
                    }
                    SelectTarget(node.EntityId);
                    at.ShotOnce("41_dugum_hedefi", 0.6);
                    _smokeCraftWait = _smokeTime + 1.3;
                    return null;
                }
                // Gather requests are sent at most once every 1.5 s while the player stands at the
                // node.
                if (_smokeTime - _smokeGatherAskAt > 1.5)
                {
                    _smokeGatherAskAt = _smokeTime;
                    if (_camera!.Distance > 8)
                    {
                        _camera.Distance = 6.5f;
                        _camera.Pitch = 0.35f;
                    }
                    TryGather(node);
                }
                return null;
            }
            // Step 1 walks to the quest giver with KamTemplate, opens its offer, and opens
            // crafting from that offer.
            case 1:
            {
                Avatar? kam = _remotes.Values.Select(r => r.Avatar).FirstOrDefault(a => a.Kind == EntityKind.QuestGiver && a.TemplateId == KamTemplate);
                var toKam = (kam?.Position ?? KamHint) - _pos;
                toKam.Y = 0;
                // While the NPC is not in view the walk aims at KamHint; arrival only counts
                // within 3 m of the real NPC.
                if (kam is null || toKam.Length() > 3)
                {
                    return toKam;
                }
                // Once this NPC's offer is showing, the ZanaatAc button is pressed if it exists;
                // otherwise the crafting window opens directly on SmokeStation. In both cases the
                // offer is closed and a 0.4 s wait follows.
                if (_questUi!.OfferVisible && _questUi.OfferNpcId == kam.EntityId)
                {
                    if (_questUi.FindChild("ZanaatAc", true, false) is Button craftButton)
                    {
                        craftButton.EmitSignal(BaseButton.SignalName.Pressed);
                    }
                    else
                    {
                        at.Log("Görev penceresinde Zanaat düğmesi yok; K ile açılıyor");
                        _craftUi!.Open(SmokeStation);
                    }
                    _questUi.CloseOffer();
                    _smokeCraftStep = 2;
                    _smokeCraftWait = _smokeTime + 0.4;
                    return null;
                }
                // Interaction is retried at most every 3 s until the offer appears.
                if (_smokeTime - _smokeCraftAskAt > 3)
                {
                    _smokeCraftAskAt = _smokeTime;
                    InteractQuestGiver(kam);
                    at.Log("Kam'la konuş: " + kam.DisplayName);
                }
                return null;
            }
            // Step 2 checks the window is open, selects the recipe, requires the station to be
            // near, and waits for the craft button to become usable.
            case 2:
            {
                if (!_craftUi!.IsOpen)
                {
                    SmokeCraftFinish(at, "Zanaat penceresi açılmadı");
                    return null;
                }
                if (_craftUi.Selected != SmokeRecipe)
                {
                    _craftUi.Select(SmokeRecipe);
                }
                var station = _craft.Station(SmokeStation);
                // Near of StationStatus is treated as the station being usable. If it is missing
                // or unusable, the run fails at once instead of waiting.
                if (station is null || !StationStatus(station).Near)
                {
                    SmokeCraftFinish(at, "Kam Kazanı ustası yakında görünmüyor");
                    return null;
                }
                if (!_craftUi.CanCraftNow)
                {
                    // The craft button has until 355 s into the phase; before that the step simply
                    // waits.
                    if (elapsed > 355)
                    {
                        SmokeCraftFinish(at, "Üret düğmesi açılmadı");
                    }
                    return null;
                }
                // The recipe count taken here is compared in step 4. The step moves to 3 before
                // the shot task starts, so later calls do not start a second press.
                _smokeMerhemBefore = _items.BagCount(SmokeRecipe);
                _smokeCraftStep = 3;
                CraftShotThenPress(at);
                return null;
            }
            // Step 3 waits for a craft result for this recipe. Any craft error count above zero
            // ends the run.
            case 3:
                if (_lastCraft?.RecipeId == SmokeRecipe)
                {
                    _smokeCraftStep = 4;
                    _smokeCraftWait = _smokeTime + 0.5;
                }
                else if (_craftErrors > 0)
                {
                    SmokeCraftFinish(at, "CraftError geldi");
                }
                return null;
            // Step 4 requires the bag count to exceed the count taken in step 2. For example, 0
            // before and 1 after passes; 1 and 1 fails.
            case 4:
                if (_items.BagCount(SmokeRecipe) <= _smokeMerhemBefore)
                {
                    SmokeCraftFinish(at, $"çantada Ot Merhemi artmadı ({_smokeMerhemBefore} → {_items.BagCount(SmokeRecipe)})");
                    return null;
                }
                _smokeCraftStep = 5;
                // Step 5 has no case, so later calls fall to the default and return null while the
                // daily screenshot and finish run.
                DailyShotThenFinish(at);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Picks the nearest living monster within 25 m whose recorded target is the player's entity.
    /// It targets that monster, keeps auto-attack on, and uses skill slot 0 at most every 1.6 s. It
    /// returns null when no such monster exists.
    /// </summary>
    private Vector3? SmokeDefend(AutoTest at)
    {
        Avatar? hostile = _remotes.Values.Select(r => r.Avatar).Where(a => a.Kind == EntityKind.Monster && !a.Dead && _targetOf.TryGetValue(a.EntityId, out var t) && t == _enter!.EntityId && FlatDistance.FlatDistanceTo(a.Position, _pos) < 25).OrderBy(a => FlatDistance.FlatDistanceTo(a.Position, _pos)).FirstOrDefault();
        if (hostile is null)
        {
            // With no attacker, auto-attack is dropped only if the current target is a monster;
            // auto-attack on other targets is left alone.
            if (_autoAttack && Find(_targetId) is { Kind: EntityKind.Monster })
            {
                SetAutoAttack(false, true);
            }
            return null;
        }
        if (_targetId != hostile.EntityId)
        {
            at.Log($"Saldırı altında: {hostile.DisplayName}, karşılık veriliyor");
            SelectTarget(hostile.EntityId);
        }
        if (!_autoAttack)
        {
            SetAutoAttack(true, true);
        }
        if (_smokeTime > _smokeNextSkill)
        {
            UseSkillSlot(0);
            _smokeNextSkill = _smokeTime + 1.6;
        }
        var toT = hostile.Position - _pos;
        toT.Y = 0;
        // Approach distance is the first skill's range minus 0.6, but never under 1.6. For
        // example, range 2.5 gives 1.9, and range 2.0 gives 1.4, which is raised to 1.6.
        var range = _stats?.Skills.FirstOrDefault()?.Range ?? 2.5f;
        var inRange = range - 0.6f;
        return toT.Length() > Math.Max(1.6f, inRange) ? toT : Vector3.Zero;
    }

    /// <summary>
    /// The screenshot is awaited before the press, so the shot shows the window before crafting
    /// changes it.
    /// </summary>
    private async Task CraftShotThenPress(AutoTest at)
    {
        await at.Shot("39_zanaat_penceresi", 0.6);
        at.Log(_craftUi!.PressCraft(SmokeRecipe, 1) ? "Üret basıldı: Ot Merhemi ×1" : "Üret basılamadı");
    }

    /// <summary>
    /// Shows the daily with the highest progress ratio; Math.Max keeps a Count of 0 from dividing
    /// by zero. For example, 3/4 (0.75) beats 1/2 (0.5). Finishing with a null failure lets
    /// SmokeCraftFinish decide from the counters.
    /// </summary>
    private async Task DailyShotThenFinish(AutoTest at)
    {
        _craftUi!.Close();
        if (_craft.Dailies.Length != 0)
        {
            var daily = _craft.Dailies.OrderByDescending(d => (double)d.Progress / Math.Max(1, d.Count)).First();
            _questUi!.ShowDaily(daily.Index);
            await at.Shot("40_gunluk_isler", 0.6);
            _questUi.CloseAll();
        }
        SmokeCraftFinish(at, null);
    }

    /// <summary>
    /// The gathering shot is taken once per run, with a delay of 55% of the gather duration and at
    /// least 0.3. For example, a 2 s gather gives 1.1.
    /// </summary>
    private void SmokeGatherShot(AutoTest at, float duration)
    {
        if (_smokeGatherShot || !at.Screenshots)
        {
            return;
        }
        _smokeGatherShot = true;
        at.ShotOnce("38_toplama", Math.Max(0.3, duration * 0.55));
    }

    /// <summary>
    /// Only acts in smoke craft mode. Codes for temporary player states delay the steps by 2 s
    /// without blaming the node. Other codes mark the current node bad, for 3 s on "moved" and 60 s
    /// otherwise.
    /// </summary>
    private void SmokeNodeFailed(string code)
    {
        if (!_smoke || Net.I.AutoTest is not { CraftMode: true })
        {
            return;
        }
        if (code is "in_combat" or "damaged" or "casting" or "busy")
        {
            _smokeCraftWait = _smokeTime + 2;
            return;
        }
        if (_smokeNode != 0)
        {
            _smokeBadNodes[_smokeNode] = _smokeTime + (code == "moved" ? 3 : 60);
        }
    }

    /// <summary>
    /// Success needs no failure, at least one craft and at least one gathered item. A null failure
    /// with zero counters becomes a message chosen by whether anything was gathered.
    /// </summary>
    private void SmokeCraftFinish(AutoTest at, string? failure)
    {
        var ok = failure is null && _crafts > 0 && _gatheredItems > 0;
        if (failure is null && !ok)
        {
            failure = _gatheredItems == 0 ? "hiç toplanamadı" : "üretilemedi";
        }
        var character = _enter!.Character;
        var stops = string.Join(",", _gatherStops.Select(kv => $"{kv.Key}x{kv.Value}"));
        var dailies = string.Join(",", _craft.Dailies.Select(d => $"{d.TaskId}:{d.Progress}/{d.Count}"));
        var skills = string.Join(",", _craft.Skills.Values.Select(s => $"{s.ProfessionId}:{s.Level}/{s.Xp}"));
        // The summary is key=value pairs. Stop reasons appear in parentheses after interrupts only
        // when there are any.
        var summary = $"craft={_crafts} gathered={_gatheredItems} gathers={_gatherDone} gather_starts={_gatherStarts} interrupts={_gatherInterrupts}{(stops.Length > 0 ? "(" + stops + ")" : "")} gather_errors={_gatherErrors} craft_errors={_craftErrors} "
            + $"herbs={_items.BagCount(SmokeHerb)} merhem={_items.BagCount(SmokeRecipe)} "
            + $"skills={skills} "
            + $"dailies={dailies} kills={_kills} deaths={_deaths} chat={_chatOwnSayEchoes} gold={_items.Gold} "
            + $"karakter={character.Name} sınıf={Texts.ClassName(character.Class)} taraf={Texts.SideName(character.Side)} seviye={_level} süre={_smokeTime:0.0}sn";
        // IconCoverage is appended after the summary, and any failure text follows a " | "
        // separator.
        at.Finish(ok, summary + IconCoverage(at) + (failure is null ? "" : " | " + failure));
    }

    /// <summary>
    /// Each call runs the step named by _smokeUiStep, then increments it, and returns the seconds
    /// to wait before the next call. Every call past step 12 repeats the default log.
    /// </summary>
    private double UiShotStep(AutoTest at)
    {
        switch (_smokeUiStep++)
        {
            case 0:
                UiShotPrepare();
                _skillBook!.Open();
                at.UiShot("121_yetenek_kitabi", 0.7);
                return 1.4;
            case 1:
                _skillBook!.Close();
                _itemsUi!.ShowInventory();
                _itemsUi.SetFilter(ItemsUi.BagFilter.Gear);
                at.UiShot("122_canta_suzgec", 0.6);
                // Deferred so the count runs after the filter change has been applied.
                Callable.From(AfterBagFilterShot).CallDeferred();
                return 1.2;
            case 2:
                _itemsUi!.SetFilter(ItemsUi.BagFilter.All);
                _itemsUi.CloseShop();
                if (!_itemsUi.CharacterVisible)
                {
                    _itemsUi.ToggleCharacter();
                }
                at.UiShot("123_karakter_bebek", 1.4);
                return 2;
            case 3:
            {
                // Prefers a visible bag weapon or armor that has an equipped counterpart, so the
                // tooltip shows a comparison; otherwise any such item is used. With none, it waits
                // only 0.1 s.
                var gear = _itemsUi!.FindChildren("*", "PanelContainer", true, false).OfType<ItemSlotControl>()
                    .Where(c => c.IsBag && c.IsVisibleInTree() && c.Template?.Type is ItemType.Weapon or ItemType.Armor)
                    .ToList();
                var slot = gear.FirstOrDefault(IsComparableGear) ?? gear.FirstOrDefault();
                if (slot is null)
                {
                    return 0.1;
                }
                HoverAt(slot.GetGlobalRect().GetCenter());
                at.Log("İpucu (M23): " + slot.Template.Name);
                at.UiShot("124_ipucu_karsilastirma", 1.6);
                return 2.4;
            }
            case 4:
            {
                var cls = _enter!.Character.Class;
                var unusable = _itemsUi!.FindChildren("*", "PanelContainer", true, false).OfType<ItemSlotControl>()
                    .FirstOrDefault(c => UnusableByClass(c, cls));
                if (unusable is null)
                {
                    at.Log("İpucu (M23-16): kullanılamaz eşya yok");
                    return 0.1;
                }
                // The pointer moves to the corner first, so the previous tooltip closes before the
                // new slot is hovered.
                HoverAt(new Vector2(4, 4));
                HoverAt(unusable.GetGlobalRect().GetCenter());
                at.Log("İpucu (M23-16): kullanılamaz " + unusable.Template.Name + " → " + ItemTooltip.ActionHint(unusable.Template, _itemsUi.TipContext(unusable.Template, 1, 0, true, false)).Text);
                at.UiShot("157_ipucu_kullanilamaz", 1.6);
                return 2.4;
            }
            // Clears the hover, hides the character panel and reopens the nearest merchant; the
            // merchant shot is taken on the next call after 1.2 s.
            case 5:
                HoverAt(new Vector2(4, 4));
                if (_itemsUi!.CharacterVisible)
                {
                    _itemsUi.ToggleCharacter();
                }
                InteractMerchantAgain();
                return 1.2;
            case 6:
                at.UiShot("125_tuccar", 0.3);
                return 1;
            case 7:
                _itemsUi!.ShowShopBuyback();
                at.Log($"Geri al listesi: {_itemsUi.Buyback?.Items.Length ?? 0} eşya");
                at.UiShot("127_geri_al", 0.4);
                return 1;
            // Stores in _smokeBankWalk a point 2 m from the nearest banker on the player's side,
            // then allows 3 s.
            case 8:
            {
                Avatar? banker = _remotes.Values.Select(r => r.Avatar).Where(a => a.IsBanker).OrderBy(BankerDistance).FirstOrDefault();
                if (banker is not null)
                {
                    _smokeBankWalk = banker.Position + (_pos - banker.Position).Normalized() * 2;
                }
                return 3;
            }
            case 9:
            {
                Avatar? banker = _remotes.Values.Select(r => r.Avatar).Where(a => a.IsBanker).OrderBy(BankerDistance).FirstOrDefault();
                at.Log($"Ambarcı: {banker?.DisplayName ?? "-"}, uzaklık {(banker is not null ? FlatDistance.FlatDistanceTo(banker.Position, _pos) : -1f):0.0} m");
                if (banker is not null)
                {
                    InteractMerchant(banker);
                }
                return 1.2;
            }
            // With the bank open, right-clicks the first consumable in the bag before the shot.
            // With it closed, the step is skipped after 0.1 s.
            case 10:
            {
                if (!_itemsUi!.BankOpenNow)
                {
                    at.Log("Ambar açılmadı (Ambarcı uzak ya da yok)");
                    return 0.1;
                }
                var deposit = _itemsUi.FindChildren("*", "PanelContainer", true, false).OfType<ItemSlotControl>()
                    .FirstOrDefault(c => c.IsBag && c.Template?.Type == ItemType.Consumable);
                if (deposit is not null)
                {
                    _itemsUi.OnSlotRightClick(deposit);
                }
                at.UiShot("126_ambar", 0.9);
                return 1.6;
            }
            case 11:
            {
                _itemsUi!.CloseBank();
                // Capacity is recorded before the pouch is right-clicked, and the default step
                // logs the before and after values.
                _smokeBagBefore = _items.BagCapacity;
                var pouch = _itemsUi.FindChildren("*", "PanelContainer", true, false).OfType<ItemSlotControl>()
                    .FirstOrDefault(c => c.IsBag && c.Template?.Type == ItemType.Pouch);
                if (pouch is not null)
                {
                    _itemsUi.OnSlotRightClick(pouch);
                }
                else
                {
                    at.Log("Çantada torba yok");
                }
                return 1.2;
            }
            case 12:
                if (!_itemsUi!.InventoryVisible)
                {
                    _itemsUi.ShowInventory();
                }
                at.UiShot("156_canta_torba", 0.6);
                return 1.2;
            default:
            {
                // Reports the change in bag capacity, whether the inventory window overlaps the
                // HUD, and whether the bag scrolls.
                var overlap = !_itemsUi!.InventoryVisible ? "kapalı" : WindowManager.HudOverlap(_itemsUi.InventoryWindow) ?? "çakışma yok";
                at.Log($"Torba: çanta {_smokeBagBefore} → {_items.BagCapacity} yuva; çanta HUD: {overlap}, kaydırma={(_itemsUi.BagScrolls ? "var" : "yok")}");
                return 0.2;
            }
        }
    }

    /// <summary>Before the UI shot series: item windows closed, the pointer off every slot and
    /// the tutorial strip removed, so each shot shows only its own window.</summary>
    private void UiShotPrepare()
    {
        _itemsUi!.CloseAll();
        HoverAt(new Vector2(4, 4));
        _tutorial?.QueueFree(); _tutorial = null;
    }

    /// <summary>Runs once the filter has been applied: logs how many bag stacks it keeps lit.</summary>
    private void AfterBagFilterShot()
    {
        var filter = _itemsUi!.Filter;
        // Counts occupied bag slots whose template type passes the current filter.
        int kept = _items.Bag.Count(s => s.HasValue && _items.Template(s.Value.TemplateId) is { } t && ItemsUi.Matches(filter, t.Type));
        Net.I.AutoTest?.Log($"Çanta süzgeci {filter}: {kept}/{_items.BagItemCount} eşya seçili");
    }

    /// <summary>A bag item whose slot is already worn, so its tooltip shows the comparison.</summary>
    private bool IsComparableGear(ItemSlotControl c) => c.Template is { } t && _items.EquippedFor(t) is not null;

    /// <summary>An item the given class may not use (its class list leaves the class out).</summary>
    private static bool UnusableByClass(ItemSlotControl c, CharacterClass cls) =>
        c.IsVisibleInTree() && c.Template is { } t && t.Classes.Length > 0 && !t.Classes.Contains(cls);

    /// <summary>Moves the pointer to a screen point with a real motion event, so hover tooltips open
    /// and close as they would under the mouse.</summary>
    private void HoverAt(Vector2 at) =>
        GetViewport().PushInput(new InputEventMouseMotion { Position = at, GlobalPosition = at }, false);

    private float BankerDistance(Avatar a) => FlatDistance.FlatDistanceTo(a.Position, _pos);

    private void InteractMerchantAgain()
    {
        // Picks the nearest Npc that is not a smith, IsSanAgasi or a banker. It uses full 3D
        // distance, unlike the flat distance used elsewhere.
        Avatar? merchant = _remotes.Values.Select(r => r.Avatar)
            .Where(a => a.Kind == EntityKind.Npc && !a.IsSmith && !a.IsSanAgasi && !a.IsBanker)
            .OrderBy(a => a.Position.DistanceTo(_pos))
            .FirstOrDefault();
        if (merchant is not null)
        {
            InteractMerchant(merchant);
        }
    }

    /// <summary>
    /// Loads the saved layout into a fresh instance and compares every slot with the live bar. It
    /// returns false when nothing was loaded.
    /// </summary>
    private bool BarSavedMatches()
    {
        var probe = new ActionBarLayout();
        probe.Load(_enter!.Character.Id);
        return probe.Loaded && Enumerable.Range(0, ActionBarLayout.Total).All(i => probe[i] == _hud!.Bar.Layout[i]);
    }

    /// <summary>
    /// With IconShots on, GM commands set the character to level 15 and give 4000 akçe. The layout
    /// round trip must pass before any phase starts; goto points come first, otherwise the social
    /// phase.
    /// </summary>
    private void StartSmoke()
    {
        _smoke = true;
        _smokeStart = _pos;
        _smokeLastPos = _pos;
        if (Net.I.AutoTest!.IconShots)
        {
            Gm("/gm seviye " + _enter!.Character.Name + " 15");
            Gm("/gm akçe " + _enter.Character.Name + " 4000");
        }
        if (!SmokeLayoutRoundTrip(out var detail))
        {
            Net.I.AutoTest.Finish(false, "arayüz yerleşimi kaydedilmedi: " + detail);
            return;
        }
        SmokeLog("Arayüz yerleşimi: " + detail);
        if (Net.I.AutoTest.GotoPoints.Count > 0)
        {
            SmokeEnter(SmokePhase.Goto, "git");
            return;
        }
        SmokeEnter(SmokePhase.Social, "sohbet");
    }

    private bool SmokeLayoutRoundTrip(out string detail)
    {
        // The current values are captured, and the finally block restores and saves them, so the
        // probe values never remain as the player's layout, even if something throws.
        var saved = (GameSettings.ChatRect, GameSettings.ChatFilter, GameSettings.MinimapZoom);
        var probe = new Rect2(40, 60, 380, 270);
        try
        {
            GameSettings.ChatRect = probe;
            GameSettings.ChatFilter = 3;
            GameSettings.MinimapZoom = 4;
            GameSettings.SaveLayout();
            // Fields are reset to different values before Load, so the check proves the values
            // came back from saved storage and not from memory.
            GameSettings.ChatRect = default;
            GameSettings.ChatFilter = 0;
            GameSettings.MinimapZoom = 2;
            GameSettings.Load();
            Chat.ApplyLayout();
            var loaded = (GameSettings.ChatRect, GameSettings.ChatFilter, GameSettings.MinimapZoom);
            var window = Chat.LayoutRect;
            detail = $"kayıt {loaded.ChatRect} süzgeç {loaded.ChatFilter} harita {loaded.MinimapZoom}, pencere {window}";
            // The window size is compared approximately because it is floating point; the window's
            // position is not compared.
            return loaded.ChatRect == probe && loaded.ChatFilter == 3 && loaded.MinimapZoom == 4 && window.Size.IsEqualApprox(probe.Size);
        }
        finally
        {
            GameSettings.ChatRect = saved.ChatRect;
            GameSettings.ChatFilter = saved.ChatFilter;
            GameSettings.MinimapZoom = saved.MinimapZoom;
            GameSettings.SaveLayout();
            Chat.ApplyLayout();
        }
    }

    private void SmokeLog(string text)
    {
        if (_smoke)
        {
            Net.I.AutoTest?.Log(text);
        }
    }

    /// <summary>
    /// Resets the phase start, so SmokeCraft's elapsed time counts from this call.
    /// </summary>
    private void SmokeEnter(SmokePhase phase, string name)
    {
        _smokePhase = phase;
        _smokePhaseStart = _smokeTime;
        Net.I.AutoTest!.Phase = name;
        SmokeLog("Aşama: " + name);
    }
}
