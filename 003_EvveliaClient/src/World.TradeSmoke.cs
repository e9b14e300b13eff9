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
    /// Go-to screenshot run: face an optional world point, target the nearest foe, aim at whatever is in
    /// the frame, wait for area warnings if asked, take the screenshot (and an untargeted one) and report.
    /// </summary>
    private async System.Threading.Tasks.Task GotoShot(AutoTest at)
    {
        if (at.LookAt is { } look)
        {
            // Face a world point and open the camera up to a steep overview, for showing a
            // terrain feature (e.g. a sea cave) from above.
            Vector3 d = new Vector3(look.X, 0f, look.Y) - _pos;
            // The yaw points the camera's -Z view axis along d.
            _yaw = Mathf.Atan2(-d.X, -d.Z);
            _camera.Yaw = Mathf.Atan2(-d.X, -d.Z);
            (_camera.Distance, _camera.Pitch) = at.Camera;
        }
        // The timer runs with processAlways, so the half-second settle also passes while the tree
        // is paused.
        await ToSignal(GetTree().CreateTimer(0.5, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        // ui_11 — pick the nearest monster and paint its target frame, so the cast bar in the
        // portrait has a foe whose HP / SP / reaction the screenshot records (the Tabibe is
        // targetable too: zone 4's frame reads "Sağlık", its gauge out of her maximum).
        string? tpl = at.TargetTemplate;
        if (tpl is not null)
        {
            // The template string only switches this on; the foe chosen is the nearest monster or
            // NPC of any template.
            Avatar? foe = _remotes.Values.Select(r => r.Avatar)
                .Where(a => a.Kind == EntityKind.Monster || a.Kind == EntityKind.Npc)
                .OrderBy(a => a.GlobalPosition.DistanceTo(_pos)).FirstOrDefault();
            if (foe is not null) { SelectTarget(foe.EntityId); at.Log($"Hedef: {foe.DisplayName} Sv {foe.Level}, {FlatDistance.FlatDistanceTo(foe.Position, _pos):0.0} m"); }
        }
        // Aim at the middle of whatever is in view, so the shot shows the encounter, not empty
        // grass.
        List<Avatar> visible = at.Frame.Select(FollowedAvatar).Where(a => a is not null).ToList()!;
        if (visible.Count > 0)
        {
            // The mean position of the framed avatars, relative to the player. Example: avatars at
            // x=10 and x=20 with the player at 0 give mid (15,0,0) and yaw = Atan2(-15, 0) = -π/2.
            Godot.Vector3 mid = visible.Aggregate(Godot.Vector3.Zero, (s, a) => s + a.GlobalPosition) / visible.Count - _pos;
            _yaw = Godot.Mathf.Atan2(-mid.X, -mid.Z);
            _camera.Yaw = _yaw;
        }
        string seen = string.Join(",", _remotes.Values.Select(r => r.Avatar).Where(a => at.Frame.Contains(WireName(a)))
            .GroupBy(a => a.Kind).Select(g => $"{g.Key}:{g.Count()}"));
        if (at.WaitCast)
        {
            // Wait up to 400 × 0.1 s = 40 s for an area warning from a skill other than the basic
            // attack.
            for (int i = 0; i < 400 && !_telegraphs.Any(t => t.Skill != SkillIds.BasicAttack); i++)
                await ToSignal(GetTree().CreateTimer(0.1, processAlways: true), SceneTreeTimer.SignalName.Timeout);
            at.Log($"Alan uyarısı sayısı: {_telegraphs.Count(t => t.Skill != SkillIds.BasicAttack)}");
        }

        await at.Shot(at.ShotName, at.ShotDelay);
        // untarget shot — the same moment once more with the target frame hidden.
        if (at.UntargetShot)
        {
            string? utpl = at.TargetTemplate;
            if (utpl is not null)
            {
                // Here the avatar is matched by template name, so it may not be the nearest foe
                // targeted above.
                Avatar? tgt = _remotes.Values.Select(r => r.Avatar).FirstOrDefault(a => Presentation.WorldMeta(a.MonsterTemplate)?.Name == utpl);
                if (tgt is not null)
                {
                    Camera3D cam = GetViewport().GetCamera3D();
                    if (cam is not null)
                    {
                        var sp = cam.UnprojectPosition(tgt.GlobalPosition);
                        // Projecting a point 0.9 m above the avatar gives its on-screen height in
                        // pixels.
                        var ht = cam.UnprojectPosition(tgt.GlobalPosition + Vector3.Up * 0.9f);
                        at.Log($"Hedef ekranda: x={sp.X:0} y={sp.Y:0} boy={Mathf.Abs(sp.Y - ht.Y):0} px");
                    }
                    // Hide the target frame only for this shot, then restore it.
                    tgt.SetTargeted(false, false);
                    await at.Shot(at.ShotName + "_hedefsiz", 0.12);
                    tgt.SetTargeted(true, true);
                }
            }
        }
        CharacterSummary chLast = _enter.Character;
        at.Finish(true, $"goto=({_pos.X:0},{_pos.Z:0}) shot={at.ShotName} görünen={seen} deaths={_deaths} " +
            $"saat={Texts.Clock(_dayNight.Hour, _dayNight.Night)} gece={_dayNight.NightFactor:0.00} mağara={_dayNight.CaveFactor:0.00} " +
            $"karakter={chLast.Name} süre={_smokeTime:0.0}sn");
    }

    /// <summary>The name an avatar goes by in --frame and --target: its template id, or for
    /// players (who have none) the name the server sent.</summary>
    private static string WireName(Avatar a) => a.TemplateId.Length > 0 ? a.TemplateId : a.DisplayName;

    /// <summary>The nearest known avatar with this wire name; null when none is in view.</summary>
    private Avatar? FollowedAvatar(string name) =>
        _remotes.Values.Select(r => r.Avatar).Where(a => WireName(a) == name)
            .OrderBy(a => a.GlobalPosition.DistanceTo(_pos)).FirstOrDefault();

    /// <summary>The bag's contents, summed per template id.</summary>
    private Dictionary<string, int> SmokeBagCounts() =>
        _items.Bag.Where(s => s.HasValue).GroupBy(s => s!.Value.TemplateId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s!.Value.Quantity));

    /// <summary>A trade opened: remember the gold and bag contents before the exchange.</summary>
    private void SmokeTradeOpened()
    {
        // This runs only in smoke runs in trade mode.
        if (!_smoke || Net.I.AutoTest is not { TradeMode: true }) return;
        _smokeTradeGold0 = _items.Gold;
        _smokeTradeBag0 = SmokeBagCounts();
        // Math.Max keeps the step from going backwards if the open event fires again after the
        // exchange has moved on.
        _smokeTradeStep = Math.Max(_smokeTradeStep, 1);
        Net.I.AutoTest.Log($"Takas açıldı: akçe {_smokeTradeGold0}, çanta {string.Join(", ", _smokeTradeBag0.Select(kv => $"{kv.Key}×{kv.Value}"))}");
    }

    private Vector3? SmokeTrade(AutoTest at)
    {
        // Phase timeout — a stuck exchange fails its transcript line.
        if (_smokeTime - _smokePhaseStart > SmokeTradeSeconds)
        {
            SmokeTradeFinish(at, $"{SmokeTradeSeconds} sn içinde bitmedi (adım {_smokeTradeStep}, son hata {_tradeLastError}, son kapanış {_tradeLastClose})");
            return null;
        }
        TradeState? s = _trade.Current;
        // Keep the last non-idle state, because after the close the current state is idle or gone
        // and SmokeTradeVerify needs the final offers.
        if (s is not null && s.Status != TradeStatus.Cancelled) _smokeTradeLast = s;
        bool requester = at.TradeWith is not null;
        // A close before the exchange completed means a stale id or a cancel: fail the transcript line
        // the moment the exchange is gone.
        if (_tradesClosed > 0 && _smokeTradeStep < 9)
        {
            if (_tradesDone == 0)
            {
                SmokeTradeFinish(at, $"takas tamamlanmadan kapandı ({_tradeLastClose})");
                return null;
            }
            _smokeTradeStep = 9;
            _smokeTradeDoneAt = _smokeTime;
        }
        switch (_smokeTradeStep)
        {
            case 0:
                if (!requester)
                {
                    // _smokeTradeNext stops a new accept timer from being scheduled on every frame
                    // while the invite is shown. It allows one every 0.8 s.
                    if (_trade.InviteVisible && _smokeTime >= _smokeTradeNext)
                    {
                        at.Log("Takas isteği → kabul (pencerenin Kabul düğmesi)");
                        _smokeTradeNext = _smokeTime + 0.8;
                        GetTree().CreateTimer(0.8).Timeout += _trade.AcceptInvite;
                    }
                    return null;
                }
                Avatar? partner = _remotes.Values.Select(r => r.Avatar).FirstOrDefault(
                    a => a.Kind == EntityKind.Player && SocialUi.NameEquals(a.DisplayName, at.TradeWith));
                if (partner is null) return null;                        // B not visible yet
                Vector3 to = partner.GlobalPosition - _pos; to.Y = 0;
                // Return the flat direction to walk in until the partner is within 3.5 m.
                if (to.Length() > 3.5f) return to;
                if (_smokeTime >= _smokeTradeNext && _trade.Current is null)
                {
                    _social.ShowPlayerMenu(partner.DisplayName, partner.EntityId, GetViewport().GetVisibleRect().Size / 2);
                    bool sent = _social.PressMenu("Takas teklif et");
                    at.Log($"Sağ tık menüsü: {string.Join(" / ", _social.MenuLabels)} → {(sent ? "takas istendi" : "seçenek yok")}");
                    // If the trade has not opened, the menu request is sent again every 5 s.
                    _smokeTradeNext = _smokeTime + 5;   // re-ask until it answers
                }
                return null;
            case 1:
                TradeState? o = _trade.Current;
                if (o is null || o.Status == TradeStatus.Cancelled || _smokeTime < _smokeTradeNext) return null;
                if (requester)
                {
                    // Order matters: the item is offered first and the 4 gold after it. Each
                    // change waits for a fresh state before the next one.
                    if (o.Mine.Items.Length == 0)        // the item goes in first, the gold after it
                    {
                        if (_smokeTradeItemSent) return null;   // awaiting the fresh state
                        int bi = Enumerable.Range(0, _items.Bag.Length)
                            .FirstOrDefault(i => _items.Bag[i] is { } b && TradeUi.Tradeable(_items.Template(b.TemplateId)), -1);
                        ItemSlotControl? bagSlot = BagSlotControl(bi);
                        if (bagSlot is null) { SmokeTradeFinish(at, $"çantada takas edilebilir eşya yok"); return null; }
                        at.Log($"Teklife konuyor (sağ tık): yuva {bi} {_items.Bag[bi]!.Value.TemplateId}×{_items.Bag[bi]!.Value.Quantity}");
                        _itemsUi.OnSlotRightClick(bagSlot);
                        // Without this flag the same item would be offered again on every tick
                        // until the server's new state shows it.
                        _smokeTradeItemSent = true;
                        SmokeTradeWait(0.5);
                        return null;
                    }
                    // The requester offers exactly 4 gold and keeps resending it until the state
                    // shows that amount.
                    if (o.Mine.Gold != SmokeTradeGiveGold)
                    {
                        _trade.SetGold(SmokeTradeGiveGold);
                        SmokeTradeWait(0.5);
                        return null;
                    }
                    // the first server reset shows the 'değişti — onaylar sıfırlandı' border; take the
                    // screenshot while it is still set, and remove the tutorial the same moment.
                    if (_trade.ResetFlashes > 0 && at.Screenshots && !_smokeTradeShot)
                    {
                        _smokeTradeShot = true;
                        _tutorial?.QueueFree();
                        _tutorial = null;
                        at.ShotOnce("149_takas_seritleri", 0.25);
                        // keep the warning state up: hold the re-lock back until the screenshot fired
                        _smokeTradeLockHold = _smokeTime + 1.6;
                    }
                    // The requester locks only after the partner has put in gold, and not before
                    // the screenshot hold runs out. Otherwise its lock would clear the warning
                    // border too soon.
                    if (o.Status == TradeStatus.Open && !o.Mine.Locked && o.Theirs.Gold > 0
                        && _smokeTime >= _smokeTradeLockHold)
                    {
                        at.Log($"Kilitle (r{o.Revision})");
                        _trade.Lock();
                        SmokeTradeWait(1.0);
                        return null;
                    }
                }
                else
                {
                    // Accepter side: once the requester locks, raise the gold from 2 to 3 a single
                    // time. The change clears both locks on the server and lights the reset
                    // border.
                    if (o.Theirs.Locked && !_smokeTradeBumped && o.Mine.Gold == SmokeTradeTakeGold1)
                    {
                        _smokeTradeBumped = true;            // the re-lock after the bump shows the
                        at.Log($"Karşı taraf kilitledi: akçe {SmokeTradeTakeGold1} → {SmokeTradeTakeGold2} (kilitler sıfırlanmalı)");
                        _trade.SetGold(SmokeTradeTakeGold2);                   // "değişti — onaylar sıfırlandı" border
                        SmokeTradeWait(0.6);
                        return null;
                    }
                    // Until the bump the accepter's gold must be 2, and 3 after it.
                    long want = _smokeTradeBumped ? SmokeTradeTakeGold2 : SmokeTradeTakeGold1;
                    if (o.Mine.Gold != want) { _trade.SetGold(want); SmokeTradeWait(0.5); return null; }
                    if (_smokeTradeBumped && o.Status == TradeStatus.Open && !o.Mine.Locked && o.Theirs.Items.Length > 0)
                    { at.Log($"Kilitle (r{o.Revision})"); _trade.Lock(); SmokeTradeWait(1.0); return null; }
                }
                // Both roles confirm once the trade reaches Confirming, once per second at most.
                if (o.Status == TradeStatus.Locked && !o.Mine.Confirmed)
                {
                    at.Log($"Onayla (r{o.Revision})");
                    _trade.Confirm();
                    SmokeTradeWait(1.0);
                }
                return null;
            case 9:                                  // settle: trade.done arrives right after traded
                // Give the inventory 1.5 s after the close to settle before it is compared.
                if (_smokeTime - _smokeTradeDoneAt > 1.5) SmokeTradeFinish(at, SmokeTradeVerify());
                return null;
        }
        return null;
    }

    private void SmokeTradeWait(double seconds) => _smokeTradeNext = _smokeTime + seconds;

    /// <summary>Reconcile the final inventory with the last snapshot: gold delta, and the bag contents
    /// equal minus offered minus received, per template id.</summary>
    private string? SmokeTradeVerify()
    {
        TradeState? t = _smokeTradeLast;
        if (t is null) return "son takas durumu yok";
        // Example: 100 gold before, 4 offered, 3 received gives 100 - 4 + 3 = 99 expected.
        long wantGold = _smokeTradeGold0 - t.Mine.Gold + t.Theirs.Gold;
        if (_items.Gold != wantGold) return $"akçe {_items.Gold}, beklenen {wantGold}";
        var want = new Dictionary<string, int>(_smokeTradeBag0);
        // Start from the counts taken when the trade opened, subtract what was offered and add
        // what was received, per template id. Example: 5 of an item before, 1 offered, gives 4
        // expected.
        foreach (TradeItemInfo i in t.Mine.Items) want[i.TemplateId] = want.GetValueOrDefault(i.TemplateId) - i.Quantity;
        foreach (TradeItemInfo i in t.Theirs.Items) want[i.TemplateId] = want.GetValueOrDefault(i.TemplateId) + i.Quantity;
        var got = SmokeBagCounts();
        foreach (var (id, n) in want) if (got.GetValueOrDefault(id) != n) return $"çantada {id} {got.GetValueOrDefault(id)}, beklenen {n}";
        // A template in the bag that neither the snapshot nor the offers explain also fails.
        foreach (var (id, n) in got) if (!want.ContainsKey(id)) return $"çantada beklenmeyen {id}×{n}";
        var ids = t.Mine.Items.Select(i => i.ItemId).ToHashSet();        // the offered instances are gone
        if (_items.Bag.Any(b => b.HasValue && ids.Contains(b.Value.ItemId))) return "verilen eşya örneği hâlâ çantada";
        foreach (TradeItemInfo i in t.Theirs.Items)                      // the received ones arrived (with their upgrade)
            if (!_items.Bag.Any(b => b.HasValue && b.Value.ItemId == i.ItemId && b.Value.Upgrade == i.Upgrade))
                return $"alınan eşya örneği ({i.TemplateId}) çantada yok";
        // The run must have passed through at least one lock reset; the accepter's 2 → 3 gold bump
        // is what causes it.
        if (_trade.ResetFlashes == 0) return "'değişti — onaylar sıfırlandı' hiç yanmadı";
        if (_itemsUi.TradeTint?.Invoke(0) is { } t0 && t0 != Godot.Colors.White) return "takas bitti ama çanta hâlâ sönük";
        return null;
    }

    /// <summary>End one exchange's transcript verdict. <paramref name="failure"/> null = passed.</summary>
    private void SmokeTradeFinish(AutoTest at, string? failure)
    {
        TradeState? f = _smokeTradeLast;
        at.Finish(failure is null, $"trade={(failure is null ? 1 : 0)} rol={(at.TradeWith is not null ? "isteyen" : "kabul_eden")} " +
            $"verilen=[{(f is null ? "-" : OfferText(f.Mine))}] alınan=[{(f is null ? "-" : OfferText(f.Theirs))}] " +
            $"akçe={_smokeTradeGold0}→{_items.Gold} durum={_tradeStates} sıfırlama={_trade.ResetFlashes} ret={_tradeErrors} " +
            $"karakter={_enter.Character.Name} süre={_smokeTime:0.0}sn" + (failure is null ? "" : $" | {failure}"));
    }

    /// <summary>The world-map window, and a switch that opens or closes it to the wanted state.</summary>
    private Godot.Control? MapWindowRoot => _mapWin.Window;
    /// <summary>
    /// Toggle only when the state differs, so asking for the current state leaves the window alone.
    /// </summary>
    private void SetMapWindow(bool on) { if (_mapWin.WindowVisible != on) _mapWin.Toggle(); }

    /// <summary>Drives every in-game screen on demand (the minimap, the world-map window, the quest
    /// log, the character window and the inventory), takes a screenshot of each, audits the text sizes on
    /// them, and ends with the cross-screen overlap probe.</summary>
    private async void ShowUiScreens(AutoTest at)
    {
        // The async void entry catches every exception and turns it into a failed test, so nothing
        // escapes the caller.
        try { await ShowUiScreensRun(at); }
        catch (Exception ex) { at.Finish(false, "m29ui: " + ex.Message); }
    }
    private async System.Threading.Tasks.Task ShowUiScreensRun(AutoTest at)
    {
        // The default shot name "goto" is replaced with the m29ui prefix.
        string prefix = at.ShotName == "goto" ? "m29ui" : at.ShotName;
        string name = _enter.Character.Name;
        // A level bump and some gold, so the character window has stats to show.
        Gm($"/gm seviye {name} 12");
        Gm($"/gm akçe {name} 600");
        // Give the side's opening quest, then hide the tutorial banner so it does not cover the screens.
        Gm($"/gm görev {name} {(_enter.Character.Side == Side.AkBoylar ? "ak_kurt_sinamasi" : "bozkurt_kurt_sinamasi")}");
        // Six seconds lets the quest welcome and the mail arrive before the first screenshot.
        await Wait(6.0);                       // quest welcome + the mail arriving
        if (_tutorial is not null) _tutorial.Visible = false;
        _camera.Distance = 11f; _camera.Pitch = 0.5f;
        await Wait(1.0);
        await at.Shot(prefix + "_hud.jpg", 0.2);
        await MinimapCrop(at, prefix + "_mini_harita");

        at.Log($"harita_cakisan={_hud.Minimap.OverlapCount}, rozet_cakisan={_hud.Minimap.BadgeOverlapCount} " +
               $"({_hud.Minimap.ClusterStats.Item1} simge, {_hud.Minimap.HiddenCount} gizli)");

        // World-map window: open, shoot, close again.
        SetMapWindow(true);
        await Wait(0.6);
        await at.Shot(prefix + "_dunya_haritasi.jpg", 0.3);
        SetMapWindow(false);

        _questUi.ToggleLog();
        await Wait(0.5);
        await at.Shot(prefix + "_gorev_gunlugu.jpg", 0.3);
        TextAudit(at, "görev günlüğü");
        _questUi.ToggleLog();

        _itemsUi.ToggleCharacter();
        await Wait(0.8);
        await at.Shot(prefix + "_karakter.jpg", 0.3);
        TextAudit(at, "karakter");
        _itemsUi.ToggleCharacter();

        _itemsUi.ShowInventory();
        await Wait(0.5);
        await at.Shot(prefix + "_canta.jpg", 0.3);
        TextAudit(at, "çanta");
        // Reopen the log and the character window, which were closed above, so all three screens
        // are up together.
        _questUi.ToggleLog();           // every screen visible: the probe's hardest case
        _itemsUi.ToggleCharacter();
        _itemsUi.ShowInventory();
        await Wait(1.0);
        await at.Shot(prefix + "_hepsi_acik.jpg", 0.3);
        TextAudit(at, "hepsi açık");
        var hudOv = HudOverlaps(out int hudBoxes);
        var winOv = new List<string>();
        foreach (var w in new Godot.Control?[] { _questUi.LogWindow, _itemsUi.InventoryWindow, _itemsUi.CharacterWindow })
            if (w is not null && w.Visible && WindowManager.HudOverlap(w) is { } issue) winOv.Add($"{w.Name}: {issue}");
        at.Log($"hud_cakisan={hudOv.Count} (hepsi açık, {hudBoxes} kutu){(hudOv.Count > 0 ? ": " + string.Join("; ", hudOv) : "")}; " +
               $"pencere/HUD: {(winOv.Count == 0 ? "çakışma yok" : string.Join("; ", winOv))}");
        await Wait(0.5);
        at.Finish(true, "m29ui tamam");
    }

    /// <summary>Floor-level text audit on whatever is open right now: count every visible Label /
    /// Button / RichTextLabel under the screens with non-empty text, record the smallest font size and the
    /// names of anything below the 13 px floor.</summary>
    private void TextAudit(AutoTest at, string what)
    {
        var small = new Dictionary<string, int>(); int count = 0; int min = int.MaxValue;
        void Audit(Godot.Node n)
        {
            // A hidden CanvasItem cuts off its whole subtree.
            if (n is Godot.CanvasItem ci && !ci.Visible) return;
            if (n is Godot.Control c && c.IsVisibleInTree())
            {
                string? text = n switch { Godot.Label l => l.Text, Godot.Button b => b.Text, Godot.RichTextLabel r => r.GetParsedText(), _ => null };
                // Controls 4 px wide or narrower are skipped, so collapsed ones do not count.
                if (!string.IsNullOrWhiteSpace(text) && c.GetGlobalRect().Size.X > 4f)
                {
                    int px = c.GetThemeFontSize("font_size");
                    count++; min = Math.Min(min, px);
                    // The key is the name plus up to 18 characters of text. The same key seen
                    // twice keeps the last size.
                    if (px < 13) small[$"{c.Name}:{(text.Length > 18 ? text[..18] : text)}"] = px;
                }
            }
            foreach (Godot.Node child in n.GetChildren()) Audit(child);
        }
        // When there is no map window, the audit walks from this node instead.
        foreach (Godot.Node root in new Godot.Node[] { _questUi, _itemsUi, MapWindowRoot ?? (Godot.Node)this })
            Audit(root);
        // A count of 0 reports 0 rather than int.MaxValue, and at most 12 small entries are
        // listed.
        at.Log($"yazi_en_kucuk[{what}]={(count == 0 ? 0 : min)} ({count} yazı){(small.Count > 0 ? ", <13: " + string.Join("; ", small.Take(12).Select(kv => $"{kv.Key}={kv.Value}")) : "")}");
    }

    /// <summary>Where the smith stands on this side's map, for walking there before it is in view.</summary>
    private Vector3 SmithHint => MySide != Side.BozkurtBoylari ? new Vector3(58f, 0f, 54f) : new Vector3(454f, 0f, 458f);

    /// <summary>Where the san ağası stands on this side's map.</summary>
    private Vector3 SanAgasiHint => MySide != Side.BozkurtBoylari ? new Vector3(80f, 0f, 72f) : new Vector3(432f, 0f, 440f);

    private Avatar? SmokeNpc(Func<Avatar, bool> which) =>
        _remotes.Values.Select(r => r.Avatar).Where(which).OrderBy(a => a.Position.DistanceTo(_pos)).FirstOrDefault();

    /// <summary>Flat direction towards the NPC (or the hint while it is not in view); null once within
    /// <paramref name="near"/> of it.</summary>
    private Vector3? WalkTo(Avatar? npc, Vector3 hint, float near = 3f)
    {
        Vector3 to = (npc?.Position ?? hint) - _pos;
        to.Y = 0f;
        // Returns null only when a visible NPC is within near. With only the hint it always
        // returns a direction.
        if (npc is not null && !(to.Length() > near)) return null;
        return to;
    }
}
