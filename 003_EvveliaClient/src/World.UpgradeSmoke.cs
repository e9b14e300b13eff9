/*
 * Runs scripted smoke checks for the world scene. SmokeUpgrade and SmokeVisual are per-tick
 * steppers driven by _smokeUpStep and _visStep. Each returns a walk direction or null, and uses
 * _smokeTime against stored wait and ask timestamps for pacing and timeouts. The upgrade tour gets
 * akçe and Şan through GM chat, upgrades the equipped weapon at the smith up to twice, then buys
 * and uses a cape dye and reports through SmokeUpgradeFinish. The visual tour checks name plates,
 * hover hints, far plate scaling, a minimap crop and combat text, then hands off to the fight
 * phase. Zone2Smoke turns any exception into a failed run, and Wait, WaitFor and Gm serve async
 * steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>Duman turu: Demirci'de kuşanılı silahı iki kez yükseltir, ardından Şan Ağası'ndan pelerin boyası alıp kullanır.</summary>
    /// <returns>Yürünecek yön; yoksa null.</returns>
    private Vector3? SmokeUpgrade(AutoTest at)
    {
        // The whole-phase limit is counted from _smokePhaseStart, so a stuck run ends and reports
        // the step it stalled on.
        if (_smokeTime - _smokePhaseStart > SmokeUpgradeSeconds) { SmokeUpgradeFinish(at, $"{SmokeUpgradeSeconds} sn içinde bitmedi (adım {_smokeUpStep})"); return null; }
        // Steps push _smokeUpWait forward by a delay, so server replies can arrive before the next
        // action is taken.
        if (_smokeTime < _smokeUpWait) return null;
        var rules = _items.Upgrades;
        // Without these rules the run can compute neither the material list nor the top level.
        if (rules is null) { SmokeUpgradeFinish(at, "ItemCatalog'da Demirci kuralları yok"); return null; }
        switch (_smokeUpStep)
        {
            case 0: // kaynak yoksa GM ile iste
                // The thresholds are 2500 akçe and 70 Şan, and the GM grants 3000 and 200, so one
                // grant clears each threshold.
                if (_items.Gold >= 2500 && _items.San >= 70) { _smokeUpStep = 1; return null; }
                // The GM request is sent only once; if resources are still short 8 seconds later,
                // the run fails with a hint about GM rights.
                if (!_smokeUpGmSent)
                {
                    var me = _enter.Character.Name;
                    if (_items.Gold < 2500) SubmitChat($"/gm akçe {me} 3000");
                    if (_items.San < 70) SubmitChat($"/gm şan {me} 200");
                    _smokeUpGmSent = true; _smokeUpAskAt = _smokeTime;
                    at.Log($"GM ile akçe/Şan isteniyor (akçe {_items.Gold}, Şan {_items.San})");
                }
                else if (_smokeTime - _smokeUpAskAt > 8) SmokeUpgradeFinish(at, "akçe/Şan gelmedi: hesap GM mi? (dotnet run --project src/Evvelia.Server -- gm grant KULLANICI)");
                return null;
            case 1: // Demirci
                var smith = SmokeNpc(a => a.IsSmith);
                // While the smith is more than 3 units away the direction is returned for the
                // caller to walk, so the rest of this step runs only after arrival.
                if (WalkTo(smith, SmithHint, 3f) is { } gs) return gs;
                if (_autoAttack) SetAutoAttack(false, true);
                if (_itemsUi.SmithOpenNow) { at.Log($"Demirci açıldı: {smith.DisplayName}"); _smokeUpStep = 2; _smokeUpWait = _smokeTime + 0.4; return null; }
                // The interaction is retried every 3 seconds until the smith window reports open,
                // with _smokeUpAskAt serving as the retry clock.
                if (_smokeTime - _smokeUpAskAt > 3) { InteractMerchant(smith); _smokeUpAskAt = _smokeTime; }
                return null;
            case 2: // kuşanılı silah için eksik malzemeyi al
            case 5: // ikinci deneme
                // Steps 2 and 5 share this code, and the increment at the end turns 2 into 3 and 5
                // into 6.
                var weapon = _items.Equipment[(int)EquipSlot.Weapon];
                if (weapon is not { } target) { SmokeUpgradeFinish(at, "takılı silah yok"); return null; }
                _itemsUi.SetSmithItem(ItemContainer.Equipment, (int)EquipSlot.Weapon);
                // Upgrade indexes the rule for the next level; once it equals Levels.Length no
                // rule remains. For example, five levels and a +5 weapon skip straight to step 8.
                if (target.Upgrade >= rules!.Levels.Length) { _itemsUi.CloseShop(); _smokeUpStep = 8; return null; } // son kademede: Şan Ağası'na geç
                foreach (var m in rules.Levels[target.Upgrade].Materials)
                {
                    // Only the shortfall is bought: 3 required and 1 already in the bag buys 2.
                    var need = m.Count - _items.BagCount(m.TemplateId);
                    if (need <= 0) continue;
                    // The comparison with true also fails when no shop is open at all.
                    if (_itemsUi.Shop?.Items.Any(i => i.TemplateId == m.TemplateId) != true)
                    { SmokeUpgradeFinish(at, $"{m.TemplateId} eksik ve Demirci satmıyor"); return null; }
                    at.Log($"Al: {_items.Template(m.TemplateId)?.Name ?? m.TemplateId} ×{need}");
                    _itemsUi.Buy(m.TemplateId, need);
                }
                _smokeUpStep++; _smokeUpWait = _smokeTime + 1; return null;
            case 3: // Yükselt
            case 6:
                // The 6-second limit is counted from the _smokeUpWait set by the material step.
                if (!_itemsUi.SmithReady) { if (_smokeTime - _smokeUpWait > 6) SmokeUpgradeFinish(at, "Yükselt düğmesi açılmadı (akçe/malzeme?)"); return null; }
                // The attempt counter is saved before sending, so the result step can spot a new
                // result by the counter growing past this value.
                _smokeUpAttempts = _upgradeAttempts; _itemsUi.Upgrade();
                at.Log("Yükselt");
                _smokeUpStep++; _smokeUpAskAt = _smokeTime; return null;
            case 4: // sonucu oku
            case 7:
                // Until _upgradeAttempts grows, a reply is still pending; after 6 seconds without
                // one the run fails.
                if (_upgradeAttempts <= _smokeUpAttempts) { if (_smokeTime - _smokeUpAskAt > 6) SmokeUpgradeFinish(at, "UpgradeResult gelmedi"); return null; }
                // Each result is appended as "+From>+To:Outcome", comma-separated, so two attempts
                // give a line like "+0>+1:…,+1>+2:…".
                if (_itemsUi.LastUpgrade is { } lu) { _smokeUpLog += $"{(_smokeUpLog.Length > 0 ? "," : "")}+{lu.From}>+{lu.To}:{lu.Outcome}"; at.Log($"Sonuç: {Texts.UpgradeOutcome(lu, _items.Template(lu.TemplateId)?.Name ?? lu.TemplateId)}"); }
                // After the first result the run goes back to step 5 for a second round. When it
                // is already at step 7, it closes the shop and sets _smokeUpAskAt to -10, so step
                // 8 interacts at once.
                if (_smokeUpStep == 4) { at.ShotOnce("31_demirci", 0.12); _smokeUpStep = 5; _smokeUpWait = _smokeTime + (at.Screenshots ? 1.6 : 0.5); }
                // ikinci denemeden sonra Şan Ağası'na geç
                else { _itemsUi.CloseShop(); _smokeUpStep = 8; _smokeUpAskAt = -10; }
                return null;
            case 8: // Şan Ağası: Şan dükkânı
                var agasi = SmokeNpc(a => a.IsSanAgasi);
                if (WalkTo(agasi, SanAgasiHint, 3f) is { } gt) return gt;
                // The open shop must be priced in Şan, so a different shop left open does not
                // count.
                if (_itemsUi.ShopOpenNow && _itemsUi.Shop?.Currency == ShopCurrency.San)
                {
                    at.Log($"Şan dükkânı açıldı: {agasi.DisplayName}, {_itemsUi.Shop.Items.Length} eşya, Şan {_items.San}");
                    at.ShotOnce("30_san_dukkani", 0.4);    // pencere açıkken
                    _smokeUpStep = 9; _smokeUpWait = _smokeTime + (at.Screenshots ? 1.2 : 0.4);
                    return null;
                }
                if (_smokeTime - _smokeUpAskAt > 3) { InteractMerchant(agasi); _smokeUpAskAt = _smokeTime; }
                return null;
            case 9: // pelerin boyası al
                // The dye is bought only if it is listed and affordable; otherwise the run still
                // moves on, and the final cape check reflects the outcome.
                if (_itemsUi.Shop?.Items.FirstOrDefault(i => i.TemplateId == "al_pelerin_boyasi") is { } pi && pi.TemplateId is { Length: > 0 } && _items.San >= pi.Price)
                {
                    at.Log($"Al (Şan): Al Pelerin Boyası ({pi.Price} Şan)");
                    _itemsUi.Buy(pi.TemplateId, 1);
                }
                _smokeUpStep = 10; _smokeUpWait = _smokeTime + 1; return null;
            case 10: // boyayı çantadan kullan
                // If the dye is not in the bag the index is -1, and using it is skipped.
                var di = Array.FindIndex(_items.Bag, s => s?.TemplateId == "al_pelerin_boyasi");
                if (di >= 0) { _itemsUi.CloseShop(); _itemsUi.Use(di); }
                _smokeUpStep = 11; _smokeUpWait = _smokeTime + 1.2; return null;
            default: // pelerin görünüyor mu
                // The cape check is taken here, after the use step's 1.2-second wait.
                _smokeUpCape = _player.Cape is not null;
                if (at.Screenshots)
                {
                    _itemsUi.CloseAll();
                    // Sets a fixed close camera so the cape is in frame for the screenshot.
                    _camera.Yaw = _yaw; _camera.Distance = 4.2f; _camera.Pitch = 0.25f;
                    at.ShotOnce("32_pelerin", 1);
                }
                // A null failure passes, unless no upgrade attempt was made.
                SmokeUpgradeFinish(at, null);
                return null;
        }
    }

    /// <summary>
    /// Builds one summary line of counters, weapon, currencies, cape and character. A null failure
    /// means pass, and any failure text is appended after " | ".
    /// </summary>
    private void SmokeUpgradeFinish(AutoTest at, string failure)
    {
        // Hiç yükseltme denemesi yoksa tur başarısız sayılır.
        if (failure == null && _upgradeAttempts < 1) failure = "hiç yükseltme denemesi yapılmadı";
        // The weapon shows as name+level, or "-" when the weapon slot is empty.
        var weapon = _items.Equipment[(int)EquipSlot.Weapon];
        at.Finish(failure == null, $"upgrade={_upgradeAttempts} success={_upgradeSuccesses} results={_smokeUpLog} "
              + $"weapon={(weapon is { } w ? $"{_items.Template(w.TemplateId)?.Name}+{w.Upgrade}" : "-")} gold={_items.Gold} san={_items.San} "
              + $"cape={_player.Cape ?? "-"} cape_seen={_smokeUpCape} item_errors={_itemErrors} chat={_chatOwnSayEchoes} "
              + $"karakter={_enter.Character.Name} sınıf={Texts.ClassName(_enter.Character.Class)} taraf={Texts.SideName(_enter.Character.Side)} süre={_smokeTime:0.0}sn"
              + (failure == null ? "" : " | " + failure));
    }

    /// <returns>Yürünecek yön; yoksa null.</returns>
    private Vector3? SmokeVisual(AutoTest at)
    {
        // The visual tour has a fixed 150-second cap, counted from the phase start.
        if (_smokeTime - _smokePhaseStart > 150) { SmokeFinish(at, $"görsel adımı tamamlanmadı (adım {_visStep})"); return null; }
        // Picks the nearest merchant that has none of the smith, Şan Ağası, banker or post roles.
        var near = _remotes.Values.Select(r => r.Avatar)
            .Where(a => a.Kind == EntityKind.Merchant && !a.IsSmith && !a.IsSanAgasi && !a.IsBanker && !a.IsPost)
            .OrderBy(a => a.Position.DistanceTo(_pos)).FirstOrDefault();
        // When no such merchant is known, the run walks toward a fixed spot that depends on the
        // player's side.
        var move = MySide == Side.BozkurtBoylari
            ? new Vector3(440, 0, 454)
            : new Vector3(72, 0, 58);
        // During steps 0–3 the player keeps walking until within 4.2 units. Y is zeroed so the
        // direction stays flat, and the steps below run only once near is non-null.
        if (_visStep < 4)
        {
            var to = (near?.Position ?? move) - _pos; to.Y = 0;
            if (near is null || to.Length() > 4.2f) return to;
        }
        if (_smokeTime < _visNext) return null;
        switch (_visStep)
        {
            case 0:    // ad levhası: yakın bakış + fare üstündeyken
                var to0 = near.Position - _pos;
                // Atan2 of the negated offset turns the player to face the merchant.
                _yaw = Mathf.Atan2(-to0.X, -to0.Z);
                _camera.Yaw = _yaw + 0.5f; _camera.Distance = 3.6f; _camera.Pitch = 0.16f;
                // ForcedHover acts as if the mouse were over the merchant, so the plate should
                // show the right-click hint.
                ForcedHover = near;
                _tutorial?.QueueFree(); _tutorial = null;       // ipucu şeridi o sıra görüntüyü örtmesin
                _visStep = 1; _visNext = _smokeTime + 1.4; break;
            case 1:
                bool hint = near.PlateSubText.Contains("sağ tık", StringComparison.Ordinal);
                at.Log($"[görsel] yakın levha: ölçek {near.PlateScale:0.00}, alt satır \"{near.PlateSubText}\", ipucu {(hint ? "var" : "YOK")}, halka {(near.Hovered ? "soluk" : "yok")}");
                if (!hint) at.Log("[görsel] HATA: fare üstündeyken ipucu görünmedi");
                at.UiShot("260_ad_levhasi_yakin", 0);
                _visStep = 2; _visNext = _smokeTime + 0.6; break;
            case 2:
                // Hover is cleared here, and step 3 then checks that the hint has gone.
                ForcedHover = null; _visStep = 3; _visNext = _smokeTime + 0.3; break;
            case 3:
                bool hint2 = near.PlateSubText.Contains("sağ tık", StringComparison.Ordinal);
                at.Log($"[görsel] fare çekilince alt satır \"{near.PlateSubText}\", ipucu {(hint2 ? "HÂLÂ VAR (hata)" : "gizli")}");
                _camera.Distance = 24; _camera.Pitch = 0.42f;
                _visStep = 4; _visNext = _smokeTime + 1.2; break;
            case 4:    // uzak bakış: levha ölçek sınırları
                // Escorts are excluded, and the 1.01 and 0.99 bounds leave a small tolerance
                // around unscaled plates.
                var list = _remotes.Values.Select(r => r.Avatar).Where(a => a.Kind != EntityKind.Escort).ToList();
                int big = list.Count(a => a.PlateScale > 1.01f), small = list.Count(a => a.PlateScale < 0.99f);
                at.Log($"[görsel] uzak bakış: {list.Count} varlık, alt sınırla büyütülen {big}, üst sınırla küçültülen {small}");
                at.UiShot("261_levhalar_uzak", 0);
                // The crop is started without being awaited, so it saves after the next drawn
                // frame while stepping goes on.
                MinimapCrop(at, "263_mini_harita");
                _visStep = 5; _visNext = _smokeTime + 0.8; break;
            case 5:
                // After the first kill the combat stats are logged, and control passes to the
                // fight phase.
                if (_kills > 0)
                {
                    at.Log($"[görsel] savaş: en çok {_visMaxFloating} yüzen yazı, en kötü örtüşme %{_visWorstOverlap * 100:0}, hayalet şerit {(_visGhostSeen ? "görüldü" : "GÖRÜLMEDİ")}");
                    _camera.Distance = 9; _camera.Pitch = 0.4f;
                    SmokeEnter(World.SmokePhase.Fight, "savaş"); return null;
                }
                if (_camera.Distance > 10) { _camera.Distance = 6.5f; _camera.Pitch = 0.32f; }
                var target = FightNearestWolf(at);
                _visMaxFloating = Math.Max(_visMaxFloating, FloatingText.ActiveCount);
                // Overlap is measured only when at least two floating texts exist.
                if (FloatingText.ActiveCount >= 2) _visWorstOverlap = Mathf.Max(_visWorstOverlap, FloatingText.WorstOverlap(GetViewport()));
                if (Find(_targetId) is { } tA)
                {
                    // A ghost trail counts as seen when BarTrail lags above BarShown by more than
                    // 0.01.
                    if (tA.BarTrail > tA.BarShown + 0.01f) _visGhostSeen = true;
                    // Takes a single combat screenshot, only when there are at least two hits, two
                    // floating texts and a visible trail.
                    if (!_visCombatShot && _hitsDealt >= 2 && FloatingText.ActiveCount >= 2 && tA.BarTrail > tA.BarShown + 0.01f)
                    {
                        _visCombatShot = true;
                        var to2 = tA.Position - _pos;
                        _camera.Yaw = Mathf.Atan2(-to2.X, -to2.Z) + 0.6f;
                        at.UiShot("262_savas_halka_sayilar", 0.05);
                    }
                }
                return target;
        }
        return null;
    }

    // Mini haritanın bulunduğu kareyi ayrı dosyaya kaydeder.
    private async Task MinimapCrop(AutoTest at, string name)
    {
        // Does nothing without screenshots, an output folder or a minimap.
        if (!at.Screenshots || at.ScreenshotDir is null || _hud.Minimap is not { } map) return;
        // Waits for FramePostDraw so the viewport texture holds a fully drawn frame.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var img = GetViewport().GetTexture().GetImage();
        // Converts window units to image pixels: a 2560-pixel image of a 1280-wide visible rect
        // gives 2.
        float px = img.GetWidth() / GetViewport().GetVisibleRect().Size.X;    // görüntü pikseli / pencere birimi
        var rect = map.GetGlobalRect();
        // Adds a 14-unit margin around the minimap, scaled to pixels.
        var win = new Rect2(rect.Position * px, rect.Size * px).Grow(14f * px);
        // The intersection clamps the crop to the image bounds.
        var crop = new Rect2I((int)win.Position.X, (int)win.Position.Y, (int)win.Size.X, (int)win.Size.Y).Intersection(new Rect2I(0, 0, img.GetWidth(), img.GetHeight()));
        at.Log($"[görsel] mini harita: {crop} (görüntü {img.GetWidth()}×{img.GetHeight()})");
        var region = img.GetRegion(crop);
        // Doubles the crop with Lanczos filtering to make it easier to read.
        region.Resize(crop.Size.X * 2, crop.Size.Y * 2, Image.Interpolation.Lanczos);
        DirAccess.MakeDirRecursiveAbsolute(at.ScreenshotDir);
        string full = Path.Combine(at.ScreenshotDir, name + ".jpg");
        // Logs the file path together with the error code returned by SaveJpg.
        at.Log($"Ekran görüntüsü: {full} {region.SaveJpg(full, 0.92f)}");
    }

    /// <summary>Zone2 duman turu; hata olursa turu başarısız bitirir.</summary>
    private async void Zone2Smoke(AutoTest at)
    {
        // Any exception from the step sequence ends the run as failed, with the exception type and
        // message.
        try { await Zone2Step(at); }
        catch (Exception e) { at.Finish(false, $"zone2: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// The timer keeps running while the tree is paused, ticks in process frames and follows time
    /// scale.
    /// </summary>
    private async Task Wait(double seconds)
        => await ToSignal(GetTree().CreateTimer(seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
    /// <summary>
    /// Polls every 0.2 seconds, and returns false on timeout or once the node is freed or leaves
    /// the tree.
    /// </summary>
    private async Task<bool> WaitFor(Func<bool> condition, double timeout)
    {
        var until = Clock + timeout;
        while (!condition())
        {
            if (Clock > until || !GodotObject.IsInstanceValid(this) || !IsInsideTree()) return false;
            await Wait(0.2);
        }
        return true;
    }

    private void Gm(string command)
    {
        // GM komutu günlüğe de yazılır.
        Net.I.AutoTest?.Log("GM: " + command);
        // Sent reliable and ordered, so GM commands reach the server in the order they were
        // issued.
        Net.I.Send(new GmCommand(command), DeliveryMethod.ReliableOrdered);
    }
}
