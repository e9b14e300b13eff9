/*
 * Handles the client side of mail, travel fires, mounts, path trees and the quest corner for the
 * world scene. OnMailMessage, OnMountMessage and OnPathMessage each return true when they have
 * consumed a message and false so the caller can offer it to another handler. They push results
 * into the post, fire and path windows and the HUD. Mount key handlers send MountUp or Dismount,
 * and the server answers with channel, mount or error messages that update _mountChanneling and
 * the counters MountStatus reports. SmokePaths drives a timed, step-by-step self-test of the path
 * flow and always ends through SmokePathsFinish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// 3B dünya sahnesi (ADR 0035).
/// </summary>
public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Each matched case returns true, including fire channel messages for other entities, which
    /// are swallowed without any effect; only unmatched types return false.
    /// </summary>
    private bool OnMailMessage(IMessage message)
    {
        // The smoke observer sees every message passed here, including fire and non-mail ones,
        // before dispatch.
        SmokeMailObserve(message);
        switch (message)
        {
            case MailOpen open: _postWindow.Open(open); UlakIcons.PlayEvent("mail_open"); return true;
            case MailUpdate update: _postWindow.Apply(update); return true;
            case MailStatus status:
            {
                // The unread count is read before SetStatus replaces it so a rise can be detected:
                // before=2 and Unread=3 with no NewFrom flashes the unread notice, while a drop to
                // 1 flashes nothing.
                var before = _postWindow.Unread;
                _postWindow.SetStatus(status);
                // A named new sender takes priority, so the unread-count flash is skipped whenever
                // NewFrom is set.
                var from = status.NewFrom;
                if (from != null)
                    _hud.Flash($"Ulak: {from} sana mektup gönderdi.", 3);
                else if (status.Unread > before)
                    _hud.Flash($"Ulak: {status.Unread} okunmamış mektubun var.", 3);
                return true;
            }
            case MailSent sent:
                _postWindow.Sent(sent); UlakIcons.PlayEvent("mail_send");
                _hud.Flash($"Mektup yola çıktı: {sent.To} (posta {sent.Postage} akçe).", 3);
                return true;
            // Unknown codes still produce text, because MailError falls back to the raw code with
            // a prefix.
            case MailError err: _hud.Error(MailError(err.Code), 2.5); return true;
            case FireList list:
                // The world beacons are synced before the window list is replaced.
                SyncBeacons(list);
                _fireWindow.SetList(list);
                return true;
            case FireDiscovered d:
                OnFireDiscovered(d);
                _hud.Flash($"Yol ateşi keşfedildi: {d.Name} ({Keybinds.Label(GameAction.Fires)})", 3);
                return true;
            case FireChannel ch:
                // Channel messages for other entities are ignored here but still count as handled.
                if (ch.EntityId != _enter.EntityId) return true;
                _fireWindow.OnChannel(ch);
                OnFireChannelStart(ch);
                return true;
            case FireChannelStop stop:
                if (stop.EntityId != _enter.EntityId) return true;
                _fireWindow.OnChannelStop();
                OnFireChannelEnd(stop.Reason);
                // An empty Reason ends the channel silently; any other reason is turned into text
                // by FireError, whose unknown-code fallback is the code itself.
                if (stop.Reason.Length > 0) _hud.Error("Yolculuk kesildi: " + FireError(stop.Reason), 2);
                return true;
            case FireError ferr: _hud.Error(FireError(ferr.Code), 2); return true;
        }
        return false;
    }

    /// <summary>Ulak hatası → HUD duyurusu.</summary>
    private static string MailError(string code) => code switch
    {
        "too_far" => "Ulağa yaklaş.",
        "not_post" => "Bu bir Ulak değil.",
        "not_found" => "Böyle bir karakter ya da mektup yok.",
        "self" => "Kendine mektup gönderemezsin.",
        "wrong_side" => "Ulak karşı boya mektup götürmez.",
        "inbox_full" => "Alıcının mektup kutusu dolu.",
        "no_gold" => "Akçen yetmiyor (posta ücreti dahil).",
        "not_mailable" => "Görev eşyası, binek ve Şan eşyası gönderilemez.",
        "empty_slot" => "Eklenen yuva boş.",
        "too_many" => "En çok 4 eşya eklenebilir.",
        "too_long" => "Konu ya da metin çok uzun.",
        "rate_limited" => "Ulak yorgun: biraz bekle.",
        "in_trade" => "Takas sürerken posta gönderilemez.",
        "dead" => "Ölüyken olmaz.",
        "empty" => "Mektup boş.",
        "bag_full" => "Çantanda yer yok.",
        "not_empty" => "Önce eşyaları ve akçeyi al.",
        "nothing" => "Alınacak bir şey yok.",
        _ => "Ulak: " + code,
    };

    /// <summary>Yol ateşi hatası (ADR 0079) → HUD duyurusu; karşı boyun hatası tam cümle gelir.</summary>
    private static string FireError(string code) => code switch
    {
        "not_near" => "Keşfettiğin bir Yol ateşinin yanında olmalısın.",
        "unknown" => "Bu ateş burada değil.",
        "not_discovered" => "O ateşi henüz keşfetmedin.",
        "same" => "Zaten oradasın.",
        "no_gold" => "Akçen yetmiyor.",
        "cooldown" => "Ateşler dinleniyor: biraz bekle.",
        "in_combat" => "savaştasın",
        "busy" => "Başka bir işle meşgulsün.",
        "dead" => "Ölüyken olmaz.",
        "casting" => "yetenek kullandın",
        "zone" => "Burada yolculuk yapılamaz.",
        "wrong_side" => "Karşı boyun yurt ateşi.",
        "moved" => "yürüdün",
        "damaged" => "hasar aldın",
        "cancelled" => "vazgeçtin",
        _ => code,
    };

    /// <summary>Binek eşyasının adı; şablon yoksa kimliğin kendisi.</summary>
    private string MountName(string id)
    {
        // A null id yields an empty name rather than a template lookup.
        if (id == null) return "";
        // When no item template matches, the raw id is shown instead.
        return _items.Template(id)?.Name ?? id;
    }

    /// <summary>
    /// Messages about the local player change mount state, counters and the HUD; messages about
    /// others only drive that avatar's cast bar.
    /// </summary>
    private bool OnMountMessage(IMessage message)
    {
        var self = _enter.EntityId;
        switch (message)
        {
            case MountChannel ch:
                if (ch.EntityId == self)
                {
                    // This flag is what makes the mount key and Esc send Dismount while the
                    // channel is still running.
                    _mountChanneling = true;
                    _mountChannels++;
                    if (_autoAttack) SetAutoAttack(false, false);
                    _hud.StartCast(Texts.MountChannelLabel(MountName(ch.MountId)), ch.Duration, MountBarColor);
                    SmokeLog($"Binme kanalı: {ch.MountId} ({ch.Duration:0.0} sn)");
                }
                else
                {
                    // Find can return null for an entity that is not known locally, and the
                    // null-conditional call then skips the cast bar.
                    Find(ch.EntityId)?.StartCast(Texts.MountChannelOther(MountName(ch.MountId)), ch.Duration, "");
                }
                return true;
            case MountChannelStop cs:
                if (cs.EntityId == self)
                {
                    _mountChanneling = false;
                    // GetValueOrDefault yields 0 for a reason not seen before, so the first
                    // "moved" stop stores 1 and the second stores 2.
                    _mountReasons[cs.Reason] = _mountReasons.GetValueOrDefault(cs.Reason) + 1;
                    _hud.InterruptCast(Texts.MountStopShort(cs.Reason));
                    // A cancel only interrupts the bar; every other reason also raises an error
                    // line.
                    if (cs.Reason != "cancelled") _hud.Error(Texts.MountError(cs.Reason), 2.5);
                    SmokeLog("Binme kesildi: " + cs.Reason);
                }
                else
                {
                    Find(cs.EntityId)?.StopCast();
                }
                return true;
            case EntityMount em:
                OnEntityMount(em, self);
                return true;
            case MountError me:
                // Error codes share _mountReasons with stop reasons, so a code that appears in
                // both places adds up in a single entry.
                _mountErrors++;
                _mountReasons[me.Code] = _mountReasons.GetValueOrDefault(me.Code) + 1;
                _hud.Error(Texts.MountError(me.Code), 2.5);
                SmokeLog("Binek hatası: " + me.Code);
                return true;
        }
        return false;
    }

    /// <summary>
    /// A null MountId means the avatar is now on foot. The local player takes the longer branch
    /// that also updates the camera, the counters and the HUD.
    /// </summary>
    private void OnEntityMount(EntityMount em, long self)
    {
        // The local player is held in _player, so it is not looked up among the remote avatars.
        var av = em.EntityId == self ? _player : Find(em.EntityId);
        if (av == null) return;
        // This is read before SetMount so that a real dismount can be told apart from an on-foot
        // avatar receiving another on-foot state.
        var wasMounted = av.Mounted;
        if (em.EntityId != self) av.StopCast();           // binme bitti: kanal çubuğu kapanır
        av.SetMount(em.MountId);
        // Mounting always cues mount_up. Dismount is cued only if the avatar was mounted before,
        // so a null MountId for an avatar already on foot plays nothing.
        var cue = em.MountId != null ? "mount_up" : wasMounted ? "dismount" : null;
        if (em.EntityId != self)
        {
            // Remote cues are placed one unit above the avatar, while the player's own cue below
            // is played without a position.
            if (cue != null) PlayEvent(cue, av.Position + Vector3.Up);
            SmokeLog($"{av.DisplayName} " + (em.MountId == null
                ? "indi" : $"bindi: {em.MountId} (at {(av.HasHorse ? "çizildi" : "yok")})"));
            return;
        }
        // Any EntityMount for the player ends the channel state, whether it reports mounting,
        // dismounting or a failure.
        _mountChanneling = false;
        // The camera follows av.Mounted as it stands after SetMount, not em.MountId directly.
        _camera.Mounted = av.Mounted;
        if (cue != null) PlayEvent(cue);
        if (em.MountId != null)
        {
            _mountUps++;
            _hud.EndCast();                     // binme kanalının çubuğu kapansın
            if (_autoAttack) SetAutoAttack(false, false);   // atla dövüşülmez
            _hud.Flash(Texts.Mounted(MountName(em.MountId)), 2);
            SmokeLog("Bindin: " + em.MountId);
        }
        else if (wasMounted)
        {
            _dismounts++;
            // Dismount reasons are stored with an "in:" prefix so they never merge with stop or
            // error codes; an own dismount is counted under "in:".
            _mountReasons["in:" + em.Reason] = _mountReasons.GetValueOrDefault("in:" + em.Reason) + 1;
            if (em.Reason.Length > 0) _hud.Error(Texts.DismountReason(em.Reason), 2.5);
            else _hud.Flash("Attan indin.", 1.5);           // kendi inişin
            SmokeLog("İndin: " + (em.Reason.Length == 0 ? "kendin" : em.Reason));
        }
        else if (em.Reason.Length > 0)
        {
            // The player was on foot and still is, but a reason came with it, so the stored mount
            // could not be applied; this is only logged.
            SmokeLog("Kayıtlı binek kullanılamadı: " + em.Reason);
        }
    }

    /// <summary>Atta ya da kanaldayken in/iptal et, yoksa binmeyi başlat (ADR 0070).</summary>
    private void ToggleMount()
    {
        // While mounted or channelling, the same key sends Dismount, which covers both getting off
        // and cancelling the channel.
        if (_player.Mounted || _mountChanneling)
        {
            Net.I.Send(new Dismount());
            return;
        }
        // Ölüyken ya da binek kuşanılmamışken yerelde uyar.
        if (_dead) { _hud.Error(Texts.MountError("dead"), 2); return; }
        // These local checks only give an early warning; when they pass, the server may still
        // answer with a MountError.
        if (_items.Equipment[(int)EquipSlot.Mount] == null)
        {
            _hud.Error(Texts.MountError("no_mount"), 3);
            return;
        }
        Net.I.Send(new MountUp());
    }

    /// <summary>Binek tuşu: binme/inme; kanal sürerken Esc binmeyi iptal eder.</summary>
    private bool HandleMountKey(Key key)
    {
        // Kanal sürerken Esc: binmeyi iptal et.
        if (key == Key.Escape && _mountChanneling)
        {
            Net.I.Send(new Dismount());
            return true;
        }
        // Esc is handled first, so while a channel runs it cancels the mount before any key
        // binding is consulted.
        if (!Keybinds.Is(GameAction.Mount, key)) return false;
        ToggleMount(); return true;
    }

    /// <summary>
    /// For example, two channels, one mount-up and reasons {moved:1} give "binek_kanal=2 binme=1
    /// inme=0 binek_hata=0(movedx1)", with no space before the parenthesis.
    /// </summary>
    private string MountStatus() =>
        $"binek_kanal={_mountChannels} binme={_mountUps} inme={_dismounts} binek_hata={_mountErrors}" +
        (_mountReasons.Count > 0
            ? "(" + string.Join(",", _mountReasons.Select(kv => $"{kv.Key}x{kv.Value}")) + ")"
            : "");

    // --------------------------------------------- Yol Dalları (ADR 0074)

    /// <summary>Yol penceresi: HUD rozeti, HUD düğmesi ve duyurular.</summary>
    private void InitPaths()
    {
        // ResetNpc and Gold are delegates, so the window reads the current position and gold each
        // time it asks.
        _pathWindow = new PathWindow { Name = "YolDallari", ResetNpc = NearestResetNpc, Gold = () => _items.Gold };
        AddChild(_pathWindow);
        // The HUD path button badge follows the window's free-point count.
        _pathWindow.FreePointsChanged += free => _hud.PathButton.SetFree(free);
        _hud.PathsRequested += _pathWindow.Toggle;
        _pathWindow.Notice += (text, error) =>
        {
            if (error) _hud.Error(text, 2); else _hud.Flash(text, 2);
            // Every notice goes to the HUD, and it is repeated in the window footer only while the
            // window is visible.
            if (_pathWindow.WindowVisible) _pathWindow.ShowNotice(text, error);   // duyuru alt şeritte de görünsün
        };
    }

    /// <summary>En yakın Reset hakimi (ADR 0077): 5 m içinde, yoksa yok.</summary>
    private (long Id, string Name) NearestResetNpc()
    {
        (long Id, string Name) best = default;
        // Distances are compared squared on the horizontal X/Z plane only, so 25 is the square of
        // the 5 m limit and height differences are ignored.
        var bestSq = 25f;                 // 5 m
        foreach (var r in _remotes.Values)
        {
            var av = r.Avatar;
            // Only the Npc and Merchant kinds are considered; no other property of the avatar is
            // checked.
            if (av.Kind is not (EntityKind.Npc or EntityKind.Merchant)) continue;
            var sq = new Vector2(av.Position.X - _pos.X, av.Position.Z - _pos.Z).LengthSquared();
            // Because only a strictly greater distance is skipped, a later candidate at exactly
            // the same distance replaces the earlier one.
            if (sq > bestSq) continue;
            bestSq = sq;
            best = (av.EntityId, av.DisplayName);
        }
        // With no candidate in range, the result is default, meaning id 0 and a null name.
        return best;
    }

    /// <summary>Yol tuşu: pencereyi aç/kapa.</summary>
    private bool HandlePathKey(Key key)
    {
        if (!Keybinds.Is(GameAction.Paths, key)) return false;
        _pathWindow.Toggle(); return true;
    }

    /// <summary>Yol ağacı ağ iletisi (ADR 0074).</summary>
    private bool OnPathMessage(IMessage message)
    {
        switch (message)
        {
            case PathCatalog cat:
                _pathWindow.SetCatalog(cat);
                return true;
            case PathState st:
                // The previous state is kept so transitions can be detected; on the very first
                // PathState, prev is null and no sound or flash plays.
                var prev = _pathWindow.State;
                _pathWindow.SetState(st);
                _player.SetPath(st.PathId);
                // Going from no path to a path plays path_choose; otherwise a higher rank total
                // plays path_spend, for example ranks summing 1 and then 2.
                if (prev != null && prev.PathId == null && st.PathId != null) PlayStepEvent("path_choose");
                else if (prev != null && prev.PathId != null
                         && st.Ranks.Sum(r => r.Rank) > prev.Ranks.Sum(r => r.Rank)) PlayStepEvent("path_spend");
                // The name is looked up in the catalog; if the catalog or the path is missing, the
                // flash shows only the prefix.
                if (prev != null && prev.PathId == null && st.PathId != null)
                    _hud.Flash("Yol seçildi: " + _pathWindow.Catalog?.Paths.FirstOrDefault(p => p.Id == st.PathId)?.Name, 2);
                else if (prev != null && st.Points > prev.Points && st.FreePoints > 0)
                    _hud.Flash("Yeni Yol puanı (N)", 2);
                return true;
            case PathError err:
                // The error count and last code feed SmokePaths step 4 and the final report.
                _pathErrors++;
                _lastPathError = err.Code;
                _hud.Error(PathTexts.Error(err.Code), 2);
                if (_pathWindow.WindowVisible) _pathWindow.ShowNotice(PathTexts.Error(err.Code), true);   // ret alt şeritte de görünsün
                return true;
        }
        return false;
    }

    /// <summary>
    /// Yol akışı otomatik testi (ADR 0074): seviye 12 → seçim penceresi → onay → kilitli halka reddi (alt şerit)
    /// → puan harca → pencere ölçümü.
    /// </summary>
    private Vector3? SmokePaths(AutoTest at)
    {
        // The whole test is limited to SmokePathsSeconds from the phase start, and a timeout
        // reports the step that was stuck.
        if (_smokeTime - _smokePhaseStart > SmokePathsSeconds)
        {
            SmokePathsFinish(at, $"{SmokePathsSeconds:0.#} sn içinde bitmedi (adım {_smokePathStep})");
            return null;
        }
        // A value of -1 means the step has no start time yet; the first tick of each step stamps
        // it, so stepAge counts from when that step began.
        if (_smokePathStepAt < 0) _smokePathStepAt = _smokeTime;
        var stepAge = _smokeTime - _smokePathStepAt;
        // NextStep advances the step and clears the stamp so the next step's timeouts start from
        // zero.
        void NextStep() { _smokePathStep++; _smokePathStepAt = -1; }
        var catalog = _pathWindow.Catalog;
        var state = _pathWindow.State;
        switch (_smokePathStep)
        {
            case 0:                               // Path iletilerinin tamamı gerekir.
                // The test requires exactly two catalog paths, a received state, and a character
                // with no path chosen yet.
                if (catalog != null && catalog.Paths?.Length == 2 && state != null)
                {
                    if (state.PathId != null)
                        SmokePathsFinish(at, $"karakterin Yolu zaten seçili ({state.PathId}); yeni karakterle dene");
                    else { Gm($"/gm seviye {_enter.Character.Name} 12"); NextStep(); }
                }
                else if (stepAge > 5) SmokePathsFinish(at, $"PathCatalog/PathState gelmedi");
                break;
            case 1:                               // Seviye 12 ve 3 puan: seçim penceresi açılır.
                // Level 12 is expected to give 3 points, all still free.
                if (state != null && state.Points == 3 && state.FreePoints == 3
                    && _pathWindow.PlayerLevel == 12)
                {
                    _pathWindow.Open();
                    at.UiShot("141_yol_secimi", 0.5);
                    NextStep();
                }
                else if (stepAge > 8) SmokePathsFinish(at, $"seviye 12 olmadı (hesap GM mi?) puan={state?.Points}");
                break;
            case 2:                               // Önce onay paneli (ekran görüntüsü), sonra seçimi onayla.
                // At 1.2 s into the step, RequestChoose must open the confirmation panel, which is
                // then captured; from 2.4 s, Choose sends the actual choice.
                if (stepAge >= 1.2)
                {
                    if (!_pathWindow.ConfirmVisible)
                    {
                        _pathWindow.RequestChoose(catalog.Paths[0].Id);
                        if (!_pathWindow.ConfirmVisible) SmokePathsFinish(at, "seçim onayı açılmadı");
                        else at.UiShot("142_yol_onay", 0.4);
                    }
                    else if (stepAge >= 2.4)
                    {
                        _pathWindow.Choose(catalog.Paths[0].Id);
                        NextStep();
                    }
                }
                break;
            case 3:                               // Kilitli 2. halkaya harca: tier_locked reddi beklenir.
                // The test waits until the server state reports the chosen path before spending.
                if (state?.PathId == catalog.Paths[0].Id)
                {
                    // Spending on a tier-2 node while tier 1 has no rank should be rejected with
                    // tier_locked, which step 4 waits for.
                    _pathWindow.Spend(catalog.Paths[0].Nodes.First(n => n.Tier == 2).Id);
                    NextStep();
                }
                else if (stepAge > 5) SmokePathsFinish(at, "Yol seçilmedi");
                break;
            case 4:                               // Ret alt şeritte görünmeli; sonra 1. halkaya iki puan.
                if (_lastPathError == "tier_locked")
                {
                    // The rejection must also have reached the window footer, which is recognised
                    // by its leading ✕.
                    if (!_pathWindow.FooterText.StartsWith('✕'))
                        SmokePathsFinish(at, $"ret pencerenin alt şeridine yazılmadı: \"{_pathWindow.FooterText}\"");
                    else
                    {
                        at.UiShot("151_yol_ret_duyuru", 0.15);   // alt şeritte ret duyurusu
                        var id = catalog.Paths[0].Nodes[0].Id;          // 1. halka düğümü
                        // Two ranks on the first node take the 3 free points down to 1, which is
                        // exactly what step 5 checks.
                        _pathWindow.Spend(id);                            // rütbe 1
                        _pathWindow.Spend(id);                            // rütbe 2
                        NextStep();
                    }
                }
                else if (stepAge > 5) SmokePathsFinish(at, "tier_locked reddi gelmedi");
                break;
            case 5:
                if (state != null && state.FreePoints == 1
                    && state.Ranks.Any(r => r.Rank >= 1))
                {
                    _pathWindow.Select(catalog.Paths[0].Nodes[0].Id);
                    at.UiShot("143_yol_agaci", 0.6);                 // düğüm seçili ağaç
                    at.UiShot("152_yol_agaci_sigar", 0.9);           // pencere ekrana sığıyor mu
                    NextStep();
                }
                else if (stepAge > 5)
                    SmokePathsFinish(at, $"puan harcanmadı (boşta {state?.FreePoints})");
                break;
            case 6:                                           // Ölçüm: pencere boyu, HUD çakışması, HUD rozeti
                if (stepAge > 1.2)
                {
                    var win = _pathWindow.Window;
                    // The window size is recorded scaled by 1.5, together with any HUD overlap,
                    // for the final report.
                    _smokePathFit = $"{win.Size.X * 1.5f:0}×{win.Size.Y * 1.5f:0}px@1080 hud={WindowManager.HudOverlap(win) ?? "yok"}";
                    // The test passes only if the badge shows 1, the window is no taller than
                    // WindowSize.Y plus one, and there is no HUD overlap; the first failing check
                    // gives the message.
                    SmokePathsFinish(at, _hud.PathButton.FreePoints == 1
                        ? win.Size.Y > PathWindow.WindowSize.Y + 1
                            ? $"Yol penceresi çok uzun ({_smokePathFit})"
                            : WindowManager.HudOverlap(win) is { } overlap ? "Yol penceresi HUD ile çakışıyor: " + overlap : null
                        : $"HUD Yol rozeti {_hud.PathButton.FreePoints} (beklenen 1)");
                }
                break;
        }
        // Every path through this method returns null, so it never supplies a position.
        return null;
    }

    /// <summary>
    /// A null failure means success, and any failure text is appended after a separator.
    /// </summary>
    private void SmokePathsFinish(AutoTest at, string failure)
    {
        var state = _pathWindow.State;
        // When state is null, the rank list is empty and the path, points and free points show "-"
        // and 0.
        at.Finish(failure == null, $"paths={(failure == null ? 1 : 0)} yol={state?.PathId ?? "-"} puan={state?.Points ?? 0} boşta={state?.FreePoints ?? 0} " +
            $"rozet={_hud.PathButton.FreePoints} pencere={_smokePathFit} rütbe={string.Join(",", state?.Ranks.Select(r => $"{r.NodeId}:{r.Rank}") ?? Array.Empty<string>())} " +
            $"ret={_pathErrors} seviye={_level} yetenek={_stats?.Skills.Length ?? 0} karakter={_enter.Character.Name} süre={_smokeTime:0.0}sn"
            + (failure == null ? "" : " | " + failure));
    }

    // Görev köşesi (ADR 0078).
    private void InitQuests()
    {
        // PlayerLevel, View and NearbyGivers are delegates, so the quest corner reads the live
        // level, position and camera axes.
        _questUi = new QuestUi { Name = "Gorevler", Items = _items, PlayerLevel = () => _level, View = () => (_pos, _camera.FlatForward, _camera.FlatRight), NearbyGivers = NearbyGivers };
        // The quest UI events are forwarded straight to the server as requests, without any local
        // check here.
        _questUi.AcceptRequested += (id, npc) => Net.I.Send(new QuestAccept(id, npc));
        _questUi.CompleteRequested += (id, npc, choice) => Net.I.Send(new QuestComplete(id, npc, choice));
        _questUi.AbandonRequested += id => Net.I.Send(new QuestAbandon(id));
        AddChild(_questUi);
    }
}
