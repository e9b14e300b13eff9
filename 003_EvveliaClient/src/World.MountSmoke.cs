/*
 * Runs scripted smoke-test phases on the World node: a mount scenario, a far-loot screenshot
 * comparison, a quest scenario that first checks the feedback form, and a walk along goto points.
 * The per-frame phase methods keep their progress in shared _smoke* fields that persist between
 * calls, and they advance a step counter on each call. They return the offset from the player to
 * where it should head, or null. Timing compares _smokeTime against a phase start, a per-step
 * start and a wait-until value. Each scenario ends through its Finish method, which keeps the
 * first failing check and reports one summary line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using LiteNetLib.Utils;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Mount scenario state machine. Step 0 obtains a mount, 1 equips it from the bag, 2 takes a
    /// screenshot and unequips it, 3 mounts, 4 rides and measures, and 5 dismounts. Only step 4
    /// returns a movement offset; every other path returns null.
    /// </summary>
    private Vector3? SmokeMount(AutoTest at)
    {
        // The phase-wide timeout is checked before anything else, so a stuck step still ends the
        // test, and the message names that step.
        if (_smokeTime - _smokePhaseStart > SmokeMountSeconds)
        {
            SmokeMountFinish(at, $"{SmokeMountSeconds} sn içinde bitmedi (adım {_smokeMountStep})");
            return null;
        }

        // Steps 2 and 5 push _smokeMountWait forward to idle the machine for a while without
        // changing steps.
        if (_smokeTime < _smokeMountWait)
            return null;

        // On the first active call, anchor the step timer so stepAge counts from here and not from
        // the phase start.
        if (!_smokeMountInit)
        {
            _smokeMountInit = true;
            _smokeMountStepAt = _smokeTime;
        }

        double stepAge = _smokeTime - _smokeMountStepAt;
        // bagMount is the first bag index whose template type is Mount. The default is -1 because
        // 0 is a valid index.
        ItemSlotInfo? mount = _items.Equipment[(byte)EquipSlot.Mount];
        int bagMount = Enumerable.Range(0, _items.Bag.Length).FirstOrDefault(i =>
            _items.Bag[i] is { } slot && _items.Template(slot.TemplateId)?.Type == ItemType.Mount, -1);

        // Once returns true only on its first call within a step, so each step's action is sent a
        // single time. Later calls fall through to the wait or timeout branches until MountNext
        // clears the flag.
        bool Once()
        {
            if (_smokeMountSent)
                return false;
            _smokeMountSent = true;
            return true;
        }

        // Moving to a step clears the once-flag and restarts stepAge.
        void MountNext(int step)
        {
            _smokeMountSent = false;
            _smokeMountStep = step;
            _smokeMountStepAt = _smokeTime;
        }

        switch (_smokeMountStep)
        {
            // An equipped mount goes straight to the unequip test in step 2, and a bagged one goes
            // to step 1. With neither, the GM command is sent once, and the test gives up after
            // SmokeChatSeconds.
            case 0:
                if (mount != null || bagMount >= 0)
                {
                    at.Log("Binek var: " + (mount != null ? "yuvada " + mount.Value.TemplateId : "çantada " + _items.Bag[bagMount].Value.TemplateId));
                    MountNext(mount != null ? 2 : 1);
                }
                else if (Once())
                    Gm("/gm binek " + _enter.Character.Name + " boz_at");
                else if (stepAge > SmokeChatSeconds)
                    SmokeMountFinish(at, "binek gelmedi (hesap GM mi? /gm binek)");
                break;

            // Equipping succeeds when the equipment slot fills. If the tries counter was zero, go
            // to step 2 to test unequipping. Step 2 sets the counter to 1, so the next equip moves
            // on to step 3 and leaves the counter at 2.
            case 1: // çantadaki binek yuvaya takılıyor
                if (mount != null)
                {
                    at.Log($"Takıldı: {_items.Template(mount.Value.TemplateId)?.Name} (hız +%{(_items.Template(mount.Value.TemplateId)?.MountSpeed ?? 0f) * 100:0})");
                    MountNext(_smokeMountTries++ == 0 ? 2 : 3);
                    break;
                }

                // A negative bagMount or an unbuilt slot control gives null, which leaves only the
                // 6 s timeout branch.
                ItemSlotControl? bagControl = BagSlotControl(bagMount);
                if (bagControl != null && Once())
                    _itemsUi.OnSlotRightClick(bagControl);
                else if (stepAge > 6)
                    SmokeMountFinish(at, "binek yuvasına takılamadı");
                break;

            case 2:
                // The optional character-window screenshot is taken once per run, guarded by
                // _smokeSlotShot. The timer reads the item UI's gear preview 0.7 s later.
                if (at.Screenshots && !_smokeSlotShot)
                {
                    _smokeSlotShot = true; // karakter menüsü
                    if (!_itemsUi.CharacterVisible)
                        _itemsUi.ToggleCharacter();
                    at.ShotOnce("145_karakter_silah_binek", 0.8);

                    SceneTreeTimer until = GetTree().CreateTimer(0.7);
                    until.Timeout += () => _smokePreviewGear = _itemsUi.PreviewGearPieces;

                    // Both the wait and the step start move 1.4 s ahead, so the machine idles and
                    // stepAge then restarts from the end of that wait.
                    _smokeMountWait = _smokeMountStepAt = _smokeTime + 1.4;
                    break;
                }

                // Right-click the equipped mount slot, found by its node name, once. When the slot
                // empties, the counter is forced to 1 and step 1 re-equips the mount, after which
                // it continues to step 3.
                if (Once())
                {
                    if (_itemsUi.FindChild($"Ekipman_{EquipSlot.Mount}", true, false) is ItemSlotControl mountSlot)
                        _itemsUi.OnSlotRightClick(mountSlot);
                }
                else if (mount == null)
                {
                    at.Log("Binek yuvadan çıkarıldı");
                    _smokeMountTries = 1;
                    MountNext(1);
                }
                else if (stepAge > 6)
                    SmokeMountFinish(at, "binek yuvadan çıkarılamadı");
                break;

            // Mounting step. The character window is closed first.
            case 3:
                if (_itemsUi.CharacterVisible)
                    _itemsUi.ToggleCharacter();
                // This setup runs while no bar slot is recorded and no mount event has been
                // counted. It places the general mount action in the first empty bar slot and
                // records the returned index.
                if (_smokeMountBarSlot < 0 && _mountUps == 0)
                {
                    _skillBook.Open();
                    _skillBook.SelectTab(2);
                    _smokeMountBarSlot = _hud.Bar.PlaceInFirstEmpty(new ActionRef(ActionKind.General, "binek"));
                    _skillBook.RefreshChips();
                    at.Log($"Binek eylemi çubukta: yuva {_smokeMountBarSlot + 1}");
                    if (at.Screenshots)
                    {
                        _tutorial?.QueueFree();
                        _tutorial = null;
                        at.ShotOnce("144_yetenek_binek", 0.5);
                    }

                    // The step start moves into the future so stepAge stays below zero while the
                    // screenshot settles. The delay is 1.2 s with screenshots and 0.2 s without.
                    _smokeMountStepAt = _smokeTime + (at.Screenshots ? 1.2 : 0.2);
                    break;
                }

                // Once mounted, the start position, walked total and time are recorded so that
                // step 4 can measure the ride.
                if (_player.Mounted)
                {
                    at.Log($"At sırtında: hız ×{_speedMultiplier:0.00}, at klibi {_player.HorseClip}");
                    if (_skillBook.WindowVisible)
                        _skillBook.Close();
                    _smokeRideFrom = _pos;
                    _smokeRideWalked = _smokeWalked;
                    _smokeRideStart = _smokeTime;
                    MountNext(4);
                    break;
                }

                // The first attempt fires at once. Each retry waits for no channel to be running,
                // for 4 s to have passed, and for the tries counter to still be below 4. The
                // recorded bar slot is used while it still holds a General action, so the bar use
                // is counted; otherwise the toggle is called directly.
                if (Once() || (!_mountChanneling && stepAge > 4 && _smokeMountTries++ < 4))
                {
                    if (_smokeMountBarSlot >= 0 && _hud.Bar.Layout[_smokeMountBarSlot].Kind == ActionKind.General)
                        UseBarSlot(_smokeMountBarSlot);
                    else
                        ToggleMount();
                    // Resetting the step start makes the next retry wait another 4 s, and it also
                    // restarts the give-up timer below.
                    _smokeMountStepAt = _smokeTime;
                    break;
                }

                if (stepAge > SmokeChatSeconds)
                    SmokeMountFinish(at, "binilemedi");
                break;

            // Ride for 6.5 s while sampling speed, animation clip and hoof sound.
            case 4: // sürüş ölçümü: 75 m uzaktaki hedefe doğru
                {
                    double ride = _smokeTime - _smokeRideStart;
                    if (!_player.Mounted)
                    {
                        SmokeMountFinish(at, "sürerken attan inildi");
                        break;
                    }

                    if (ride > 1.5)
                    {
                        // Samples start after 1.5 s. The highest multiplier is kept, and the clip
                        // becomes "Gallop" once it is seen, otherwise the first non-empty clip.
                        // The last non-empty hoof sound is kept.
                        _smokeRideMultiplier = Mathf.Max(_smokeRideMultiplier, _speedMultiplier);
                        if (_player.HorseClip == "Gallop")
                            _smokeRideClip = "Gallop"; // gözlenen en yüksek
                        else if (_smokeRideClip.Length == 0)
                            _smokeRideClip = _player.HorseClip;
                        if (_player.HoofPlaying.Length > 0)
                            _smokeRideHoof = _player.HoofPlaying;
                    }

                    // A single side-angle screenshot is taken after 4.2 s, with the tutorial panel
                    // removed first.
                    if (ride > 4.2 && at.Screenshots && !_smokeMountShot)
                    {
                        _smokeMountShot = true;
                        _tutorial?.QueueFree();
                        _tutorial = null;
                        _camera.Yaw = _player.Rotation.Y + 2.2f;
                        _camera.Distance = 5.5f;
                        _camera.Pitch = 0.12f;
                        at.ShotOnce("44_binek", 0.25);
                    }

                    if (ride <= 6.5)
                    {
                        // The target lies 75 m from the side's base point along an angle in
                        // radians. For the other side, cos 0.785 ≈ sin 0.785 ≈ 0.707, which gives
                        // a target of about (117, 0, 117).
                        float angle = MySide == Side.BozkurtBoylari ? 3.927f : 0.785f;
                        return (MySide == Side.BozkurtBoylari ? new Vector3(448, 0, 448) : new Vector3(64, 0, 64))
                            + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 75f - _pos;
                    }

                    // The speed is the path walked since mounting divided by the ride time, which
                    // is already above 6.5 s here. For example, 48 m over 6.6 s gives about 7.3
                    // m/s.
                    float ridden = _smokeWalked - _smokeRideWalked;
                    _smokeRideSpeed = ridden / (float)ride;
                    at.Log($"Sürüldü: {ridden:0.0} m yol ({FlatDistance.FlatDistanceTo(_smokeRideFrom, _pos):0.0} m kuş uçuşu) / {ride:0.0} sn = {_smokeRideSpeed:0.0} m/sn, çarpan ×{_smokeRideMultiplier:0.00}, klip {_smokeRideClip}, nal {(_smokeRideHoof.Length > 0 ? _smokeRideHoof : "-")}");
                    MountNext(5);
                    break;
                }

            // Dismounting is sent once. It is accepted once the player is no longer mounted and
            // 0.3 s have passed. A 1 s wait then comes before the final checks read
            // _speedMultiplier.
            case 5:
                if (!_player.Mounted && stepAge > 0.3)
                {
                    at.Log($"İnildi: hız ×{_speedMultiplier:0.00}");
                    MountNext(6);
                    _smokeMountWait = _smokeTime + 1.0;
                }
                else if (Once())
                    ToggleMount();
                else if (stepAge > 6)
                    SmokeMountFinish(at, "inilemedi");
                break;

            default:
                // Any step past 5 finishes without a failure of its own, and SmokeMountFinish then
                // applies its checks.
                SmokeMountFinish(at, null);
                break;
        }

        return null;
    }

    /// <summary>
    /// Searches every PanelContainer under the items UI for the bag slot with this index. A
    /// negative index returns null without searching.
    /// </summary>
    private ItemSlotControl? BagSlotControl(int index)
        => index >= 0
            ? _itemsUi.FindChildren("*", "PanelContainer", true, false).OfType<ItemSlotControl>()
                .FirstOrDefault(c => c.IsBag && c.Index == index)
            : null;

    /// <summary>
    /// A failure passed in takes precedence. Otherwise the checks run in order and only the first
    /// failing one is kept. The bonus comes from the equipped mount's template, or from
    /// SmokeMountId's template when the slot is empty.
    /// </summary>
    private void SmokeMountFinish(AutoTest at, string? failure)
    {
        ItemTemplateInfo? bonusTemplate = _items.Template(_items.Equipment[(byte)EquipSlot.Mount]?.TemplateId ?? SmokeMountId);
        float bonus = bonusTemplate?.MountSpeed ?? 0f;

        if (failure == null && _mountUps == 0) failure = "EntityMount (binme) gelmedi";
        // The check allows 10% slack on the bonus. A bonus of 0.5 needs a multiplier of at least
        // 1.45.
        if (failure == null && _smokeRideMultiplier < 1f + bonus * 0.9f)
            failure = $"binekte hız çarpanı düşük (×{_smokeRideMultiplier:0.00}, beklenen ×{1f + bonus:0.00})";
        if (failure == null && _smokeRideSpeed < 6.8999996f)
            failure = $"binekte ölçülen hız düşük ({_smokeRideSpeed:0.0} m/sn)";
        if (failure == null && _player.Mounted) failure = "inilemedi";
        // After dismounting, the multiplier must be within 0.05 of 1.
        if (failure == null && Mathf.Abs(_speedMultiplier - 1f) > 0.05f)
            failure = $"inince hız yaya hızına dönmedi (×{_speedMultiplier:0.00})";
        if (failure == null && _autoAttack) failure = "otomatik saldırı açık kaldı";
        if (failure == null && _smokeMountBarSlot < 0) failure = "Bin / in eylemi çubuğa konamadı";
        if (failure == null && _generalUses == 0) failure = "çubuktaki Bin / in yuvası kullanılmadı";

        // mount=1 appears only when every check passed, and the failure text is appended after " |
        // ".
        at.Finish(failure == null,
            $"mount={(failure == null ? 1 : 0)} binek={SmokeMountId} bonus=+%{bonus * 100:0} hız={_smokeRideSpeed:0.0}m/sn çarpan=×{_smokeRideMultiplier:0.00} " +
            $"klip={(_smokeRideClip.Length > 0 ? _smokeRideClip : "-")} nal={(_smokeRideHoof.Length > 0 ? _smokeRideHoof : "-")} {MountStatus()} " +
            $"çubuk_yuvası={_smokeMountBarSlot + 1} genel={_generalUses} önizleme_silah={_smokePreviewGear} karakter={_enter.Character.Name} " +
            $"yürünen={_smokeWalked:0.0}m düzeltme={_corrections} süre={_smokeTime:0.0}sn" +
            (failure == null ? "" : " | " + failure));
    }

    /// <summary>
    /// Luma-weighted gray. The weights sum to 1, so channels in the 0..1 range give a value in
    /// 0..1.
    /// </summary>
    private static float LootGray(Color c) => 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;

    /// <summary>
    /// Pulls the camera back, takes one frame with the loot visible and one with it hidden, and
    /// logs how many pixels changed inside a screen box around the loot. The busy flag covers the
    /// whole await chain, and the done flag is set only at the end.
    /// </summary>
    private async Task SmokeLootFar(AutoTest at, Avatar loot)
    {
        _smokeLootFarBusy = true;
        float oldDist = _camera.Distance, oldPitch = _camera.Pitch;
        _camera.Distance = 15f;
        _camera.Pitch = 0.45f; // uzaktan
        await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        await at.Shot("ganimet_15m", 0);
        // Waiting for FramePostDraw makes the viewport texture hold a finished frame before
        // GetImage reads it.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image with = GetViewport().GetTexture().GetImage();

        loot.Visible = false;
        // Three process frames let the hidden state reach a drawn frame before the second capture.
        for (int i = 0; i < 3; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image without = GetViewport().GetTexture().GetImage();
        loot.Visible = true;

        Vector3 p = loot.GlobalPosition;
        // The height in metres of the box above the loot grows with rarity.
        float span = loot.LootRarity switch
        {
            ItemRarity.Legendary => 5.0f,
            ItemRarity.Epic => 3.8f,
            ItemRarity.Rare => 2.9f,
            _ => 0.7f
        };
        // The feet, top and points 0.9 m to either side along the camera's right axis are
        // projected to the screen. The box spans from left to right, and from the top (or 6 px
        // above the feet, whichever is higher) to 10 px below the feet.
        Vector2 feetS = _camera.UnprojectPosition(p);
        Vector2 topS = _camera.UnprojectPosition(p + Vector3.Up * span);
        Vector2 leftS = _camera.UnprojectPosition(p - _camera.GlobalTransform.Basis.X * 0.9f);
        Vector2 rightS = _camera.UnprojectPosition(p + _camera.GlobalTransform.Basis.X * 0.9f);
        int xLo = (int)Mathf.Min(leftS.X, rightS.X), xHi = (int)Mathf.Max(leftS.X, rightS.X);
        int yLo = (int)Mathf.Min(topS.Y, feetS.Y - 6f), yHi = (int)(feetS.Y + 10f);
        List<float> diffs = new();
        // The box is clamped to the image, and only pixels whose gray level changed by more than
        // 0.02 are kept.
        for (int y = Math.Max(0, yLo); y < Math.Min(with.GetHeight(), yHi); y++)
            for (int x = Math.Max(0, xLo); x < Math.Min(with.GetWidth(), xHi); x++)
            {
                float d = Mathf.Abs(LootGray(with.GetPixel(x, y)) - LootGray(without.GetPixel(x, y)));
                if (d > 0.02f)
                    diffs.Add(d);
            }
        // Sorting lets diffs[Count / 2] serve as the median. With 5 values it is index 2, and an
        // empty list logs 0.
        diffs.Sort();
        // The pixels-per-metre value at 0.5 m above the loot converts the pillar and halo widths
        // to pixels, and the out depth is logged as the distance.
        float ppm = WorldText.PixelsPerMeter(GetViewport(), p + Vector3.Up * 0.5f, out float depth);
        at.Log(string.Format(CultureInfo.InvariantCulture,
            "[ganimet_uzak] "
            + "mesafe={0:F1} m nadirlik={1} degisen_px={2} "
            + "gri_fark_ortanca={3:F3} "
            + "sutun_px={4:F1} hale_px={5:F1} "
            + "kutu={6}x{7}",
            depth, loot.LootRarity, diffs.Count,
            diffs.Count == 0 ? 0f : diffs[diffs.Count / 2],
            loot.LootPillarDiameter * ppm, loot.LootHaloWidth * ppm,
            xHi - xLo, yHi - yLo));

        // The saved camera distance and pitch are restored before the flags flip.
        _camera.Distance = oldDist;
        _camera.Pitch = oldPitch;
        _smokeLootFarDone = true;
        _smokeLootFarBusy = false;
    }

    /// <summary>
    /// Fallback walking target for each side, used while the giver avatar is not among the remotes.
    /// </summary>
    private Vector3 QuestGiverHint => MySide == Side.BozkurtBoylari
        ? new Vector3(455, 0, 441) : new Vector3(57, 0, 71);
    private string QuestGiverTemplate => MySide == Side.BozkurtBoylari ? "boz_kara_boke" : "ak_ayaz_ata";

    /// <summary>
    /// Returns the first remote avatar that is a quest giver with this side's template, or null.
    /// </summary>
    private Avatar? SmokeGiver()
        => _remotes.Values.Select(r => r.Avatar).Where(a => a.Kind == EntityKind.QuestGiver && a.TemplateId == QuestGiverTemplate)
            .FirstOrDefault();

    // Görev senaryosu:
    //  0 görev verene git, konuş
    //  1 teklifi kabul et
    //  2 kurt avla
    //  3 görev verene geri dön
    //  4 görevi teslim et
    //  5 bir stat puanı dağıt (puan varsa)
    private Vector3? SmokeQuest(AutoTest at)
    {
        // The phase timeout comes first and names the step that stalled.
        if (_smokeTime - _smokePhaseStart > SmokeQuestSeconds)
        {
            SmokeQuestFinish(at, $"görev {SmokeQuestSeconds} sn içinde bitmedi (adım {_smokeQuestStep})");
            return null;
        }

        if (_smokeTime < _smokeQuestWait)
            return null;

        // The quest entry is looked up again on every call, and stays null until an id is chosen
        // and the quest appears in the log.
        QuestLogEntry? active = _smokeQuestId == null
            ? null
            : _questUi.Active.FirstOrDefault(a => a.Quest.Id == _smokeQuestId);

        // While the feedback form is pending, no quest step runs.
        if (SmokeFeedback(at))
            return null;

        switch (_smokeQuestStep)
        {
            // Steps 0 and 3 both walk to the giver until it is known and within 3 m. The offer
            // window for this giver then advances the step, from 0 to 1 or from 3 to 4. Otherwise
            // the giver is asked again no more than every 3 s.
            case 0:
            case 3:
                Avatar? giver = SmokeGiver();
                Vector3 toGiver = (giver?.Position ?? QuestGiverHint) - _pos;
                toGiver.Y = 0;
                if (giver == null || toGiver.Length() > 3f)
                    return toGiver;
                if (_autoAttack)
                    SetAutoAttack(false, true);
                if (_questUi.OfferVisible && _questUi.OfferNpcId == giver.EntityId)
                {
                    _smokeQuestStep++;
                    _smokeQuestWait = _smokeTime + (at.Screenshots ? 1.2 : 0.3);
                    // The offer window is shot only on the first visit.
                    if (_smokeQuestStep == 1)
                        at.ShotOnce("11_gorev_penceresi", 0.5);
                }
                else if (_smokeTime - _smokeQuestAskAt > 3)
                {
                    InteractQuestGiver(giver);
                    _smokeQuestAskAt = _smokeTime;
                    at.Log($"Görev verenle konuş: {giver.DisplayName} (işaret {giver.Marker})");
                }
                break;

            case 1:
                if (_smokeQuestId == null)
                {
                    // The first available offer must include a kill step for "kara_kurt". Setting
                    // _smokeQuestId stops the accept from being sent again.
                    QuestOfferEntry? entry = _questUi.Offer?.Quests.FirstOrDefault(q => q.Status == QuestOfferStatus.Available);
                    if (entry == null)
                    {
                        SmokeQuestFinish(at, "görev verende alınabilir görev yok");
                        break;
                    }

                    if (entry.Quest.Steps.All(s => s.Type != QuestStepType.Kill || s.TargetId != "kara_kurt"))
                    {
                        SmokeQuestFinish(at, $"ilk görevde Kara Kurt öldürme adımı yok ({entry.Quest.Id})");
                        break;
                    }

                    _smokeQuestId = entry.Quest.Id;
                    _questUi.PressAccept(entry.Quest.Id);
                    at.Log($"Kabul: {entry.Quest.Title} — " + string.Join("; ", entry.Quest.Steps.Select(s => $"{s.Text} {s.Count}")));
                }

                // The offer closes only once the accepted quest shows up in the log.
                if (active != null)
                {
                    _questUi.CloseOffer();
                    _smokeQuestStep = 2;
                    SmokeLog("Görev günlükte; avlanmaya");
                }
                break;

            case 2:
                if (active == null)
                {
                    SmokeQuestFinish(at, "görev günlükten düştü");
                    break;
                }

                // The tracker and log screenshots are taken once, after the first kill counter
                // reaches 1.
                if (!_smokeQuestTrackerShot && active.Counters.Length > 0 && active.Counters[0] >= 1 && at.Screenshots)
                {
                    _smokeQuestTrackerShot = true;
                    TrackerShot(at);
                }

                // When the quest is ready to complete, the target is cleared with SelectTarget(0)
                // and the next step walks back to the giver.
                if (active.State == QuestState.ReadyToComplete)
                {
                    at.Log($"Görev hazır: {active.Quest.Title} [{string.Join(",", active.Counters)}]");
                    SelectTarget(0);
                    _smokeQuestStep = 3;
                    break;
                }

                // Until the quest is ready, the movement offset comes from fighting the nearest
                // wolf.
                return FightNearestWolf(at);

            case 4:
                // A completed-quest count above zero confirms the turn-in, and the 1.5 s wait
                // follows it.
                if (_questsCompleted > 0)
                {
                    _smokeQuestStep = 5;
                    _smokeQuestWait = _smokeTime + 1.5;
                    break;
                }

                if (_smokeTime - _smokeQuestAskAt > 3)
                {
                    // When turning in fails, the offer is reopened through the giver. Either way,
                    // the next attempt waits 3 s.
                    if (!_questUi.PressTurnIn(_smokeQuestId!))
                        InteractQuestGiver(SmokeGiver()); // teklif kapandı; tekrar aç
                    else
                        at.Log("Teslim et");
                    _smokeQuestAskAt = _smokeTime;
                }
                break;

            case 5:
                // One point goes to the main stat, and the point total and stats message count are
                // recorded first so step 6 can compare against them.
                if (_itemsUi.FreePoints > 0)
                {
                    _smokeFreeBefore = _itemsUi.FreePoints;
                    _smokeQuestStatsBefore = _statsCount;
                    _itemsUi.AllocateStat(_itemsUi.MainStat);
                    at.Log($"Stat puanı: {Texts.StatName(_itemsUi.MainStat)} +1 ({_smokeFreeBefore} puan vardı)");
                    _smokeQuestStep = 6;
                    _smokeQuestAskAt = _smokeTime;
                }
                else
                    _smokeQuestStep = 7; // puansız hesap; hata değil
                break;

            case 6:
                // Both conditions must hold: a new stats message arrived and free points fell by
                // exactly one, for example from 3 to 2. Otherwise the step gives up after 5 s.
                if (_statsCount > _smokeQuestStatsBefore && _itemsUi.FreePoints == _smokeFreeBefore - 1)
                {
                    _smokeStatAllocated = true;
                    _smokeQuestStep = 7;
                }
                else if (_smokeTime - _smokeQuestAskAt > 5)
                    SmokeQuestFinish(at, "stat puanı dağıtılamadı");
                break;

            default:
                // Past step 6, the scenario finishes and SmokeQuestFinish applies its checks.
                SmokeQuestFinish(at, null);
                break;
        }

        return null;
    }

    // Geri bildirim formu: görev adımlarından önce menüden aç, doldur, gönder;
    // kapanışı sunucu sonucunu bekler. false ise script devam eder.
    private bool SmokeFeedback(AutoTest at)
    {
        // The first call opens and fills the form and records which control has focus first.
        if (!_smokeFeedbackSent)
        {
            _smokeFeedbackSent = true;
            _smokeFeedbackAt = _smokeTime;
            _menus.OpenFeedback();
            _menus.Feedback.Fill(FeedbackKind.Request, "Duman testi (--quest): geri bildirim formu menüden gönderildi.");
            _smokeFeedbackFocus = _menus.Feedback.FocusName; // ilk odak
            at.UiShot("155_geri_bildirim_tema", 0.05);
            return true;
        }

        // After submitting, later calls skip both blocks and go to the visibility check.
        if (!_smokeFeedbackSubmitted)
        {
            // ekran görüntüsü çekiliyorken doldurma görülsün diye kısa bekleme
            if (_smokeTime - _smokeFeedbackAt < (at.Screenshots ? 0.6 : 0))
                return true;
            _smokeFeedbackSubmitted = true;
            _smokeFeedbackAt = _smokeTime;
            _menus.Feedback.Send();
            return true;
        }

        // Once the form is hidden, every later call returns false immediately.
        if (!_menus.Feedback.Visible)
            return false;

        // Sonuç en çok 8 sn beklenir; sonuç gelince kısa süre ekran görüntüsü için açık kalır.
        double waited = _smokeTime - _smokeFeedbackAt;
        // Waits up to 8 s for a result, measured from the moment of sending.
        if (_feedbackResults == 0 && waited < 8)
            return true;

        // With screenshots on, a returned result stays on screen until 1.5 s after sending so that
        // it can be captured.
        if (_feedbackResults > 0 && at.Screenshots && waited < 1.5)
        {
            at.ShotOnce("150_geri_bildirim", 0.2);
            return true;
        }

        // Hiding the form here makes the next call return false through the visibility check.
        at.Log("Geri bildirim: " + _menus.Feedback.StatusText);
        _menus.Feedback.Visible = false;
        return false;
    }

    // Görev takibi ve görev günlüğü ekran görüntüleri
    private async Task TrackerShot(AutoTest at)
    {
        // The log window is toggled twice, so it ends in the state it started in.
        await at.Shot("12_gorev_takip", 0.3);
        _questUi.ToggleLog();
        await at.Shot("12b_gorev_gunlugu", 0.5);
        // günlük penceresinin HUD ile örtüşmesi
        _smokeLogHud = WindowManager.HudOverlap(_questUi.LogWindow) ?? "yok";
        at.UiShot("153_gorev_gunlugu_hedef", 0.05);
        await at.Shot("148_gorev_gunlugu_isaretler", 0.1);
        _questUi.ToggleLog();
    }

    private void SmokeQuestFinish(AutoTest at, string? failure)
    {
        // The checks run in order and only the first failure is kept. The feedback check requires
        // at least one result and LastOk being exactly true.
        if (failure == null && _questsCompleted <= 0) failure = "görev teslim edilmedi";
        if (failure == null && _questsCompleted > 0 && (_feedbackResults <= 0 || _menus.Feedback.LastOk != true))
            failure = "geri bildirim formu: sonuç " + (_feedbackResults == 0 ? "gelmedi" : _menus.Feedback.StatusText);
        // İlk odak Gonder düğmesinde olmalı.
        if (failure == null && _smokeFeedbackFocus != "Gonder")
            failure = "geri bildirim formunda odak \"" + _smokeFeedbackFocus + "\" (beklenen Gonder)";
        // The summary is assembled from the session counters, with the icon coverage text appended
        // before any failure.
        CharacterSummary c = _enter.Character;
        at.Finish(failure == null,
            $"quest={_questsCompleted} quest_xp={_questXp} xp={_xpGained} accepted={_questsAccepted} quest_errors={_questErrors} " +
            $"odak={_smokeFeedbackFocus} günlük_hud={_smokeLogHud} düzeltme={_corrections} " +
            $"kills={_kills} deaths={_deaths} chat={_chatOwnSayEchoes} gold={_items.Gold} completed_ids={string.Join(",", _questUi.Completed)} " +
            $"karakter={c.Name} sınıf={Texts.ClassName(c.Class)} taraf={Texts.SideName(c.Side)} seviye={_level} " +
            $"stat_allocated={_smokeStatAllocated} skills_learned={_skillsLearned} geri_bildirim={(_menus.Feedback.LastOk == true ? 1 : 0)} " +
            $"saat={Texts.Clock(_dayNight.Hour, _dayNight.Night)} süre={_smokeTime:0.0}sn" +
            IconCoverage(at) +
            (failure == null ? "" : " | " + failure));
    }

    // --goto yol noktalarına yürü; varışta tek ekran görüntüsü
    private Vector3? SmokeGoto(AutoTest at)
    {
        // The done flag turns every later call into a no-op.
        if (_smokeGotoDone) return null;
        // The GM level command is sent at most once, and only when GmLevel is positive.
        if (at.GmLevel > 0 && !_smokeGotoLevelSent)
        {
            _smokeGotoLevelSent = true; // GmLevel=0 hesaplarda komut atılmaz
            Gm($"/gm seviye {_enter.Character.Name} {at.GmLevel}");
        }

        // With WaitCast on, and once two points have been reached, the shot is taken early when an
        // open telegraph (EndAt < 0) has run 80% of its duration. A 2 s telegraph, for example,
        // triggers it after 1.6 s.
        if (at.WaitCast && _smokeGotoIndex >= 2)
        {
            // süren bir telegraf %80 dolunca ekran görüntüsü alınır
            bool open = _telegraphs.Any(t => t.EndAt < 0 && Clock - t.Start >= 0.8 * t.Duration);
            if (open)
            {
                _smokeGotoDone = true;
                GotoShot(at);
                return null;
            }
        }

        // Walks to each point in turn, and advances to the next one within 1.2 m.
        if (_smokeGotoIndex < at.GotoPoints.Count)
        {
            Vector2 p = at.GotoPoints[_smokeGotoIndex];
            Vector3 hint = new Vector3(p.X, 0f, p.Y) - _pos;
            hint.Y = 0;
            if (hint.Length() > 1.2f)
                return hint;
            _smokeGotoIndex++;
            at.Log($"Varıldı: ({p.X:0}, {p.Y:0})");
            return null;
        }

        // After the last point, the arrival screenshot is taken once.
        _smokeGotoDone = true;
        GotoShot(at);
        return null;
    }
}
