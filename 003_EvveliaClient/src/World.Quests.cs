using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>The place the player walks around in.</summary>
public partial class World : Node3D, INetHandler
{
    private bool OnQuestMessage(IMessage message)
    {
        switch (message)
        {
            case TimeOfDay tod:
                _dayNight.SetTime(tod.Hour, tod.DayLengthSeconds);
                SmokeLog($"Oyun saati: {Texts.Clock(tod.Hour, tod.Night)} (gün {tod.DayLengthSeconds:0} sn)");
                return true;
            case QuestOffer offer:
                _questUi.ShowOffer(offer);
                SmokeLog($"Görev penceresi: {offer.NpcName}, {offer.Quests.Length} görev ({string.Join(", ", offer.Quests.Select(q => $"{q.Quest.Title}={q.Status}"))})");
                return true;
            case QuestLog log:
            {
                // The ids are taken before SetLog replaces the active list, since comparing
                // against them afterwards is the only way to tell which quests were added or
                // dropped.
                var before = _questUi.Active.Select(a => a.Quest.Id).ToHashSet();
                _questUi.SetLog(log);
                // A newly accepted quest is said in the chat and on the HUD,
                // a dropped one only in the log.
                foreach (var added in log.Active.Where(a => !before.Contains(a.Quest.Id)))
                {
                    // Skipping here rather than before the loop still lets the first log update
                    // the UI; only the announcements and the accepted counter are held back until
                    // one log has been seen.
                    if (!_questLogLoaded) continue; // the world has just loaded: the existing log is not news
                    _questsAccepted++;
                    Chat.System(Texts.QuestAccepted(added.Quest.Title));
                    _hud.Flash(Texts.QuestAccepted(added.Quest.Title), 3d);
                    Sfx.Ui("ui_quest_accept", -5f, 1f);
                    SmokeLog($"Görev alındı: {added.Quest.Title}");
                }
                foreach (var removed in before.Where(b => log.Active.All(a => a.Quest.Id != b)))
                    SmokeLog($"Görev bırakıldı: {removed}");
                // Set after the loops, so the very first QuestLog never counts as newly accepted
                // quests.
                _questLogLoaded = true;
                return true;
            }
            case QuestProgress progress:
            {
                // A quest that became ready to turn in is said in the chat and
                // on the HUD; otherwise every step whose counter moved flashes.
                var parsed = _questUi.ApplyProgress(progress);
                // ApplyProgress yields the entry, its state before this update and its counters
                // before it; when nothing matches, the message is consumed with no flash and no
                // log line.
                if (parsed is var (entry, was, oldCounters))
                {
                    var quest = entry.Quest;
                    // Only the transition into Completed is announced, so a repeated Completed
                    // progress for an already completed quest falls through to the per-step
                    // flashes instead.
                    if (progress.State == QuestState.ReadyToComplete && was != QuestState.ReadyToComplete)
                    {
                        _hud.Flash($"{quest.Title}: Tamamlandı — teslim edilebilir", 4d);
                        Chat.System($"{quest.Title}: Tamamlandı — teslim edilebilir.");
                        Sfx.Ui("ui_quest_accept", -6f, 1.12f);
                    }
                    else
                        for (var i = 0; i < quest.Steps.Length && i < progress.Counters.Length; i++)
                        {
                            // A step the old counters did not reach counts as 0, so a first step
                            // with counter 0 stays quiet and one at 3 flashes.
                            var was2 = i < oldCounters.Length ? oldCounters[i] : 0;
                            if (progress.Counters[i] == was2) continue;
                            var step = quest.Steps[i];
                            _hud.Flash(step.Type is QuestStepType.Kill or QuestStepType.Collect
                                ? $"{step.Text}: {Math.Min(progress.Counters[i], step.Count)}/{step.Count}"
                                : $"{step.Text} — tamam", 2.5);
                        }
                    SmokeLog($"Görev ilerlemesi: {quest.Title} adım {progress.Step} [{string.Join(",", progress.Counters)}] {progress.State}");
                }
                return true;
            }
            case QuestCompleted done:
                _questsCompleted++;
                _questXp += done.Xp;
                _questUi.ShowCompleted(done);
                Chat.System($"{Texts.QuestCompletedTitle(done.Title)} (+{done.Xp} deneyim, +{done.Gold} akçe)");
                Sfx.Ui("ui_quest_complete", -6f, 1f);
                SmokeLog($"Görev tamamlandı: {done.Title} +{done.Xp} deneyim +{done.Gold} akçe, {done.Items.Length} eşya");
                // While the offer window is still open, ask its NPC again so
                // it shows what is left to do.
                if (_questUi.OfferVisible && Find(_questUi.OfferNpcId) is { } npcWasHere)
                    Net.I.Send(new QuestGiverInteract(npcWasHere.EntityId));
                return true;
            case QuestError qe:
                _questErrors++;
                _hud.Error(Texts.QuestError(qe.Code), 3d);
                Chat.System(Texts.QuestError(qe.Code));
                SmokeLog($"Görev hatası: {qe.Code} {qe.QuestId}");
                return true;
            case Evvelia.Shared.Protocol.QuestMarkers mm:
                // Each message carries the full set, so markers missing from it are dropped and
                // their NPCs fall back to the default marker.
                _markers.Clear();
                foreach (var m in mm.Markers)
                    _markers[m.NpcEntityId] = m.Marker;
                foreach (var r in _remotes.Values)
                    if (r.Avatar.Kind is EntityKind.QuestGiver or EntityKind.Npc)
                        r.Avatar.SetQuestMarker(_markers.GetValueOrDefault(r.Avatar.EntityId));
                return true;
            case BossEvent be:
                OnBossEvent(be);
                return true;
        }
        return false;
    }

    /// <summary>A quest-giving NPC arrived near the player. It picks up the
    /// marker already known for it, and an NPC that is a ward on the
    /// player's side is shown as friendly.</summary>
    private void OnQuestGiverSpawned(Avatar a)
    {
        if (a.Kind is EntityKind.QuestGiver or EntityKind.Npc)
            a.SetQuestMarker(_markers.GetValueOrDefault(a.EntityId));
        if (a.Kind == EntityKind.Npc && _wardIds.Contains(a.EntityId))
            a.Friendly = true;
    }

    /// <summary>Talking to a quest giver: only from close by, otherwise the
    /// player is told to walk closer.</summary>
    private void InteractQuestGiver(Avatar npc)
    {
        // Only the horizontal distance counts, so height differences on slopes or stairs do not
        // block talking.
        if (FlatDistance.FlatDistanceTo(npc.Position, _pos) > 5.5f)
        {
            _hud.Error("Görev verene yaklaş.", 2d);
            return;
        }
        Net.I.Send(new QuestGiverInteract(npc.EntityId));
    }

    private bool HandleQuestKey(Key key)
    {
        // Escape returns whether any quest window was closed, so an unhandled Escape can still go
        // elsewhere.
        if (key == Key.Escape)
            return _questUi.CloseAll();
        if (!Keybinds.Is(GameAction.Quests, key)) return false;
        _questUi.ToggleLog();
        return true;
    }

    /// <summary>Every frame while in the world: advance the day clock, and
    /// close the offer window once its NPC is gone or the player walked
    /// away from it.</summary>
    private void ProcessQuests(double delta)
    {
        _dayNight.Update(delta, _pos);
        _hud.SetClock(Texts.Clock(_dayNight.Hour, _dayNight.Night));
        // 7.5 is wider than the 5.5 needed to open the window, so a player standing near the edge
        // does not see it open and shut at once.
        if (_questUi.OfferVisible && (Find(_questUi.OfferNpcId) is not { } npc
            || FlatDistance.FlatDistanceTo(npc.Position, _pos) > 7.5f))
            _questUi.CloseOffer();
    }

    /// <summary>One line: quests taken versus quests turned in, and the
    /// game's clock and day phase.</summary>
    private string QuestSummary()
        => $"Görev: {_questUi.Active.Count} alınmış, {_questUi.Completed.Count} teslim · {Texts.Clock(_dayNight.Hour, _dayNight.Night)}";

    private void HookFeedback()
    {
        _menus.Feedback.Submitted += (kind, text) =>
            Net.I.Send(new FeedbackSubmit(kind, text, "protokol 24", Chat.RecentPlain(20)));
    }

    /// <summary>The named NPCs known right now that carry a quest marker,
    /// with their flat distance from the player.</summary>
    private IEnumerable<(string Name, QuestMarker Marker, float Distance)> NearbyGivers()
        => _remotes.Values.Select(r => r.Avatar)
            .Where(a => a.Kind == EntityKind.QuestGiver && a.Marker != QuestMarker.None)
            .Select(a => (a.DisplayName, a.Marker,
                Dist: new Vector2(a.Position.X - _pos.X, a.Position.Z - _pos.Z).Length()));

    /// <summary>A world panel's window id as the UiOpened message's panel -
    /// null for the windows the message does not cover.</summary>
    private static UiPanel? PanelOf(string windowId) => windowId switch
    {
        "canta" => UiPanel.Bag,
        "karakter" => UiPanel.Character,
        "yetenek_kitabi" => UiPanel.SkillBook,
        "gorev_gunlugu" => UiPanel.QuestLog,
        "zanaat" => UiPanel.Crafting,
        _ => null,
    };

    /// <summary>Tells the server which panel was opened, once in the
    /// world.</summary>
    private void HookUiOpened()
    {
        WindowManager.Opened = id =>
        {
            // Nothing is sent before the player has entered the world, and windows PanelOf maps to
            // null are never reported.
            if (PanelOf(id) is { } panel && Net.I.Entered != null)
                Net.I.Send(new UiOpened(panel));
        };
    }

    /// <summary>Plays the sound mapped to a quest event key: at the given
    /// avatar when there is one, otherwise on the UI bus. Unmapped keys
    /// stay silent.</summary>
    private void PlayStepEvent(string key, Avatar at = null)
    {
        // The empty key is what the event-kind switch yields for kinds without a sound; it and
        // unmapped keys return before any audio is touched.
        if (key.Length == 0 || SoundMap.Event(key) is not { } e) return;
        // The sound is raised 0.8 above the avatar's origin.
        if (at != null) Audio.I?.PlayAt(at.GlobalPosition + Vector3.Up * 0.8f,
            e.Sound, e.Vol, e.Pitch, 0.05f); // a use sits on the spot
        else Audio.I?.Play(e.Sound, e.Vol, "UI", e.Pitch, 0.03f); // no place to play it at: on the HUD
    }

    private bool OnQuestStepMessage(IMessage message)
    {
        switch (message)
        {
            case ObjectChannel oc:
                // Your own use: the casting bar, named for the object.
                // Anyone else's: the cast on their avatar, the sound at the object.
                if (oc.EntityId == _player.EntityId)
                {
                    // An unknown object still starts the bar, with an empty name.
                    var used = Find(oc.ObjectEntityId)?.DisplayName ?? "";
                    _hud.StartCast("Kullanılıyor: " + used, oc.Duration, ObjectChannelColor);
                    _objectChannels++;
                    PlayStepEvent("object_channel");
                }
                else
                {
                    Find(oc.EntityId)?.StartCast("Kullanıyor: " + Find(oc.ObjectEntityId)?.DisplayName, oc.Duration, "");
                    PlayStepEvent("object_channel", Find(oc.ObjectEntityId));
                }
                return true;
            case ObjectStop os:
                // An empty reason means the use finished; otherwise the
                // reason is shown localized.
                if (os.EntityId == _player.EntityId && os.Reason.Length > 0)
                    _hud.Error(Texts.QuestError(os.Reason), 2.5);
                if (os.EntityId == _player.EntityId)
                {
                    if (os.Reason.Length == 0)
                        _hud.EndCast();
                    else
                        _hud.InterruptCast(Texts.QuestError(os.Reason));
                }
                else
                    Find(os.EntityId)?.StopCast();
                if (os.EntityId == _player.EntityId) PlayStepEvent(os.Reason.Length == 0 ? "object_done" : "object_fail");
                else if (os.Reason.Length == 0) PlayStepEvent("object_done", Find(os.ObjectEntityId));
                return true;
            case QuestStepEvent ev:
            {
                // A ward on your side: friendly in the world too, until the step ends or fails.
                if (ev.Kind == QuestEventKind.FloorDefenceStarted) { _wardIds.Add(ev.WardEntityId); if (Find(ev.WardEntityId) is { } announced) announced.Friendly = true; }
                // Removing the id keeps later spawns of that entity from being marked friendly.
                if (ev.Kind is QuestEventKind.QuestCompleted or QuestEventKind.FloorDefenceEliminated) _wardIds.Remove(ev.WardEntityId);
                // The step's own sounds, by event kind.
                PlayStepEvent(ev.Kind switch
                {
                    QuestEventKind.StepBegan => "quest_start",
                    QuestEventKind.WaveBegan => "quest_wave",
                    QuestEventKind.QuestCompleted => "quest_success",
                    QuestEventKind.FloorDefenceEliminated => "quest_fail",
                    _ => "",
                });
                // A failed step also shows its reason on the HUD.
                if (ev.Kind == QuestEventKind.FloorDefenceEliminated) _hud.Error(ev.Text, 4d);
                // The ward bar reads the ward entity's own hp.
                var hotWardId = ev.WardEntityId;
                // The bar gets a lookup rather than a snapshot so it can read the ward's hp each
                // time it asks; the id is copied into a local so the closure keeps this event's
                // ward, and it yields null while that entity is not known.
                _questUi.StepEvent(ev, () => Find(hotWardId) is { } w ? (w.Hp, w.MaxHp, w.DisplayName) : null);
                Chat.System(ev.Text);
                SmokeLog($"Görev olayı: {ev.QuestId} adım {ev.Step} {ev.Kind} dalga {ev.Wave}/{ev.Waves} kalan {ev.SecondsLeft:0}");
                return true;
            }
            case FeedbackResult fr:
                _menus.Feedback.ShowResult(fr);
                _feedbackResults++;
                Chat.System(fr.Ok
                    ? $"Geri bildirimin kaydedildi (#{fr.Id}). Sağ ol!"
                    : fr.Code switch { "rate_limited" => "Biraz bekle: geri bildirim 30 saniyede bir (saatte 10) gönderilebilir.", "too_long" => "Geri bildirim en fazla 500 karakter.", "empty" => "Geri bildirim boş olamaz.", _ => "Geri bildirim kaydedilemedi." });
                return true;
        }
        return false;
    }

    /// <summary>Gives the test character gold for the armor once.</summary>
    private void SmokeArmorGold()
    {
        // The flag makes the gold command go out only once per run however often the scene calls
        // this.
        if (_smokeArmorGold) return;
        _smokeArmorGold = true;
        Gm("/gm akçe " + _enter.Character.Name + " 500");
    }

    /// <summary>Buys every requested armor piece the open shop offers and the
    /// character can afford.</summary>
    private void SmokeArmorBuy(AutoTest at)
    {
        foreach (var id in at.ArmorPick ?? SmokeArmorIds)
        {
            // A template the shop does not offer, or no open shop, gives price 0 and is logged as
            // not bought.
            var price = _itemsUi.Shop?.Items.FirstOrDefault(i => i.TemplateId == id).Price ?? 0;
            // Gold is checked against each price on its own; it is not reduced here, so several
            // pieces may pass even if together they cost more.
            if (price > 0 && _items.Gold >= price)
            {
                at.Log($"Al: {_items.Template(id)?.Name ?? id} ({price} akçe)");
                _itemsUi.Buy(id, 1);
            }
            else at.Log($"Zırh alınamadı: {id} (akçe {_items.Gold}, fiyat {price}; hesap GM mi?)");
        }
    }

    /// <summary>The armor test scene: equips the bought pieces, takes
    /// screenshots in the world and with the character window open, checks
    /// that the pieces show, and with --seeother also checks what another
    /// nearby player's character wears.</summary>
    private bool SmokeArmorEquip(AutoTest at)
    {
        var step = _smokeArmorStep;
        switch (step)
        {
            case 0: // equip every requested piece found in the bag
                {
                    _itemsUi.CloseShop();
                    var bag = _items.Bag;
                    // The bag slot index is what EquipItem sends, so the loop walks slots by
                    // index.
                    for (var i = 0; i < bag.Length; i++)
                        if (bag[i] is { } fit && (at.ArmorPick ?? SmokeArmorIds).Contains(fit.TemplateId))
                        {
                            at.Log($"Zırh tak: {_items.Template(fit.TemplateId)?.Name}");
                            Net.I.Send(new EquipItem(i));
                        }
                }
                _smokeArmorStep = 1;
                // Each step sets a wait so the server's replies and rendering catch up before the
                // next step runs; this one waits 1.5 seconds for the equips.
                _smokeWaitUntil = _smokeTime + 1.5;
                return false;
            case 1: // screenshot the armor in the world
                if (at.Screenshots)
                    at.ShotOnce("166_zirh_oyunda", 0.2);
                _smokeArmorStep = 2;
                _smokeWaitUntil = _smokeTime + 1d;
                return false;
            case 2: // open the character window and screenshot it
                if (!_itemsUi.CharacterVisible)
                    _itemsUi.ToggleCharacter();
                if (at.Screenshots)
                    at.ShotOnce("167_zirh_karakter_penceresi", 0.9);
                _smokeArmorStep = 3;
                _smokeWaitUntil = _smokeTime + 1.4;
                return false;
            default:
                // The default case handles step 3; afterwards a test without --seeother returns
                // true and ends here.
                _smokeArmorLog = $"{_player.CurrentArmor?.ToString() ?? "-"}/parça={_player.ArmorPieces}/önizleme={_itemsUi.PreviewArmorPieces}";
                at.Log($"Zırh: {_smokeArmorLog}");
                if (_itemsUi.CharacterVisible) _itemsUi.ToggleCharacter();
                // Both the worn avatar and the character window preview must show pieces,
                // otherwise the run fails.
                if (_player.ArmorPieces == 0 || _itemsUi.PreviewArmorPieces == 0)
                {
                    SmokeFinish(at, "zırh takıldı ama parça yok (" + _smokeArmorLog + ")");
                    return false;
                }
                if (!at.SeeOther) return true;
                _smokeArmorStep = 4;
                // The time is stored to measure the 45 second wait for another player.
                _smokeArmorSeeAt = _smokeTime;
                return false;
            case 4: // --seeother: find another player nearby, stand next to it,
                    // then record the armor it shows
                {
                    var other = _remotes.Values.FirstOrDefault(r => r.Avatar.Kind == EntityKind.Player
                        && r.Avatar.Position.DistanceTo(_player.Position) < 30f);
                    if (other == null)
                    {
                        // Up to 45 seconds for it to become visible.
                        if (_smokeTime - _smokeArmorSeeAt > 45d)
                        {
                            SmokeFinish(at, "yakında başka oyuncu yok (--seeother için ikinci istemci gerekir)");
                            return false;
                        }
                        return false;
                    }
                    // An unarmored other player is waited on for up to 45 seconds; after that its
                    // state is recorded as it is.
                    if (other.Avatar.ArmorPieces == 0 && _smokeTime - _smokeArmorSeeAt < 45d)
                        return false; // wait until its armor has arrived
                    var d = other.Avatar.Position - _player.Position;
                    if (at.SeeOtherMove && !_smokeArmorMoved)
                    {
                        if (_smokeTime - _smokeArmorSeeAt < 6d) return false; // let it arrive before teleporting away
                        _smokeArmorMoved = true;
                        // The teleport target is 6 units along X from the other player, the same
                        // offset the non-moving check expects.
                        Gm($"/gm ışınla {(int)(other.Avatar.Position.X + 6f)} {(int)other.Avatar.Position.Z}");
                        _smokeArmorSeeAt = _smokeTime;
                        return false;
                    }
                    // Without teleporting, the run waits until the other player stands 4.5 to 7.5
                    // units along X and within 2 along Z.
                    if (!at.SeeOtherMove && !(d.X > 4.5f && d.X < 7.5f && Mathf.Abs(d.Z) < 2f))
                        return false;
                    // After a teleport, 3 seconds pass before looking, so the position settles.
                    if (at.SeeOtherMove && _smokeTime - _smokeArmorSeeAt < 3d) return false;
                    SmokeLookAt(other.Avatar.Position + Vector3.Up * 0.9f, 3f, 0.1f, 0f);
                    _smokeArmorOther = $"{other.Avatar.DisplayName}:{other.Avatar.CurrentArmor?.ToString() ?? "-"}/parça={other.Avatar.ArmorPieces}";
                    _smokeArmorLog += $"/öteki={_smokeArmorOther}";
                    at.Log($"Öteki oyuncu: {_smokeArmorOther}");
                    if (at.Screenshots) at.UiShot(at.ShotName, 1d);
                    _smokeArmorStep = 5;
                    _smokeWaitUntil = _smokeTime + 2d; // let the shot render before leaving the scene
                    _smokeArmorSeeAt = _smokeTime;
                    return false;
                }
            case 5: // stay a while before finishing so the other side can look too
                // With a teleport the run stays 10 seconds, otherwise 40, counted from the moment
                // the other player was recorded.
                if (_smokeTime - _smokeArmorSeeAt < (at.SeeOtherMove ? 10 : 40)) return false;
                return true;
        }
    }

    /// <summary>Notes a server refusal code during a test run; codes prefixed
    /// "lfg:" are kept apart.</summary>
    private void SmokeBoyObserve(string code)
    {
        if (!_smoke) return;
        // For "lfg:busy" the stored value is "busy"; such codes do not overwrite the general
        // error.
        if (code.StartsWith("lfg:", StringComparison.Ordinal)) { _sbLfgError = code[4..]; return; }
        _sbError = code;
    }

    /// <summary>The item count for the tested template from the open window;
    /// 0 while it is not open.</summary>
    private int BoyItemCount() => _itemsUi.BoyOpen != null
        ? _itemsUi.BoyItemTotal(_sbTemplate)
        : 0;
}
