/*
 * Routes item, jump, Kurultay-board and boy-bank network messages into the item state (`_items`),
 * the item windows (`_itemsUi`) and the HUD. It also runs per-frame checks for open panels, jumps,
 * hover and the player's own bar. The message handlers return true when they consumed a message.
 * Loot, shop and bank panels are opened by server messages or by clicking an NPC; ProcessItems or
 * OnEntityLeftItems closes them once the entity is gone or too far away. Jumps are predicted
 * locally in TryJump, then either confirmed by an `EntityJump` echo in OnJumpMessage or given up
 * on by ProcessJump after a timeout. Counters kept along the way feed the ItemSummary and
 * JumpStatus strings and the smoke log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Dispatches on the message type and returns true for every case it handles. `PlayerStats` is
    /// the exception: it updates the stats panel but still returns false, the same result as an
    /// unrecognised message.
    /// </summary>
    private bool OnItemMessage(IMessage message)
    {
        switch (message)
        {
            case ItemCatalog catalog:
                _items.SetCatalog(catalog);
                return true;
            case InventoryFull full:
                // The whole inventory is replaced first, because the windows, the action bar and
                // the gear refresh that follow all read from `_items`.
                _items.SetFull(full);
                _itemsUi.Refresh();
                _hud.Bar.RefreshItems();
                _player.SetCosmetic(full.Cape, full.Title);
                RefreshGear();
                SmokeLog($"Envanter: {full.Bag.Length} çanta yuvası dolu, {full.Equipment.Length} takılı, {full.Gold} akçe, {full.San} Şan");
                return true;
            case UpgradeResult result:
                OnUpgradeResult(result);
                return true;
            case EntityCosmetic cos:
            {
                // Kozmetik kendimize geldiyse eşya durumuna da yazılır; başkasınınki yalnızca avatarına.
                if (cos.EntityId == _enter.EntityId)
                {
                    // Cape and title are stored in the item state as well as on the avatar, so
                    // that later reads of our own cosmetics see the new values.
                    _items.Cape = cos.Cape;
                    _items.Title = cos.Title;
                    _player.SetCosmetic(cos.Cape, cos.Title);
                    Sfx.Play(this, Sfx.Coins, -6, 0.05f, Sfx.SfxBus);
                }
                else
                {
                    Find(cos.EntityId)?.SetCosmetic(cos.Cape, cos.Title);
                }
                SmokeLog($"Kozmetik: #{cos.EntityId} pelerin={cos.Cape ?? "-"} unvan={cos.Title ?? "-"}");
                return true;
            }
            case EntityAppearance look:
            {
                // Kendi görünümümüz takılı eşyalardan geliyor; yalnızca başkalarınınki uygulanır.
                if (look.EntityId != _enter.EntityId) Find(look.EntityId)?.SetAppearance(look.Look);
                // The armor piece is worked out only for the log. For our own entity, the log also
                // compares it with the piece derived from equipped items, which shows whether the
                // server look and the local gear agree.
                var piece = Armor.FromLook(look.Look);
                SmokeLog($"Görünüm: #{look.EntityId} zırh={piece?.ToString() ?? "-"} yol={Armor.PathOf(look.Look) ?? "-"}" +
                    (look.EntityId == _enter.EntityId ? $" eşleşme={piece == Armor.FromItems(_items)}" : ""));
                return true;
            }
            case BankOpen open:
                _itemsUi.ShowBank(open);
                SmokeLog($"Ambar açıldı: {open.BankerName}, {open.Slots.Length}/{open.Capacity} dolu");
                return true;
            case BankUpdate update:
                _itemsUi.OnBankUpdate(update);
                return true;
            case BuybackList buyback:
                _itemsUi.SetBuyback(buyback);
                return true;
            case BagCapacity cap:
                _items.BagCapacity = cap.Slots;
                _itemsUi.Refresh();
                return true;
            case InventoryUpdate update:
                // Must run before Apply: it compares each incoming quantity with what the bag held
                // before. After Apply, the old and new quantities would be equal and nothing would
                // be counted.
                CountLootTaken(update);
                _items.Apply(update.Slots);
                // Gear is rebuilt only when at least one changed slot belongs to the equipment
                // container.
                if (update.Slots.Any(x => x.Container == ItemContainer.Equipment)) RefreshGear();
                _itemsUi.Refresh();
                _hud.Bar.RefreshItems();
                _postWindow.OnBagChanged();
                return true;
            case GoldUpdate update:
            {
                _items.Gold = update.Gold;
                // A zero delta plays no sound. A positive delta plays the coin sound and a
                // negative one plays the other clip.
                if (update.Delta != 0)
                    Sfx.Play(this, update.Delta > 0 ? Sfx.Coins : "handleCoins2", -9, 0.05f, Sfx.SfxBus);
                _itemsUi.Refresh();
                // Only the "loot" reason adds to the looted total. A "sell" update counts as one
                // sale per message, whatever the amount.
                if (update.Reason == "loot") _goldLooted += update.Delta;
                if (update.Reason == "sell") _itemsSold++;
                // Text example: a delta of 15 shows "+15 akçe" and -20 shows "-20 akçe", where the
                // minus comes from the number itself; a delta of 0 shows "+0 akçe".
                FloatingText.Spawn(this, _player.GlobalPosition + Vector3.Up * (_player.Height + 1.2f), $"{(update.Delta >= 0 ? "+" : "")}{update.Delta} {"akçe"}", FloatKind.Gold);
                SmokeLog($"Akçe {(update.Delta >= 0 ? "+" : "")}{update.Delta} ({Texts.GoldReason(update.Reason)}) → {update.Gold}");
                return true;
            }
            case Shared.Protocol.ItemUsed used:
                // The expiry is stored as an absolute Clock time keyed by template id, so every
                // item of that template shares it. For example, Clock 100 with Cooldown 30 stores
                // 130. A cooldown of 0 or less leaves any stored entry unchanged.
                if (used.Cooldown > 0) _items.CooldownUntil[used.TemplateId] = Clock + used.Cooldown;
                SmokeLog("Kullanıldı: " + (_items.Template(used.TemplateId)?.Name ?? used.TemplateId));
                _smokeUsedItem = true;
                return true;
            case LootContents loot:
            {
                _itemsUi.ShowLoot(loot);
                var avatar = Find(loot.LootId);
                // Only avatars of the loot kind get a rarity tint.
                if (avatar != null && avatar.Kind == EntityKind.Loot)
                    avatar.SetLootRarity(loot.Items.Select(i => _items.Template(i.TemplateId)?.Rarity ?? ItemRarity.Common).DefaultIfEmpty(ItemRarity.Common).Max());
                return true;
            }
            case ShopOpen shop:
                _itemsUi.ShowShop(shop);
                SmokeLog($"Dükkân açıldı: {shop.MerchantName}, {shop.Items.Length} eşya");
                return true;
            case ItemError err:
                // The error is counted and the smith UI is told, then the HUD shows the localized
                // text.
                _itemErrors++;
                _itemsUi.OnSmithError();
                _hud.Error(Texts.ItemError(err.Code));
                SmokeLog("Eşya hatası: " + err.Code);
                return true;
            case PlayerStats stats:
                _statsCount++;
                _itemsUi.SetStats(stats);
                return false;
            case StatError serr:
                _hud.Error(Texts.StatError(serr.Code));
                SmokeLog("Stat hatası: " + serr.Code);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Ganimet paneli açıkken çantaya giren eşya adedini sayar (özet için). Yığılan slotta
    /// yalnızca önceki adetten fazlası sayılır.
    /// </summary>
    private void CountLootTaken(InventoryUpdate u)
    {
        // A LootId of 0 means no loot panel is open, so bag changes made while not looting are
        // never counted.
        if (_itemsUi.LootId == 0) return;
        foreach (var s in u.Slots)
        {
            // The previous quantity counts only when the slot already held the same template;
            // otherwise the slot is treated as empty. Example: slot 3 holds 5 arrows and the
            // update brings 8 arrows, so 3 are counted. If the slot held a sword and the update
            // puts 2 potions there, 2 are counted.
            var before = _items.Bag[s.Slot] is { } b && b.TemplateId == s.TemplateId ? b.Quantity : 0;
            // Only bag slots whose quantity grew are counted; equipment changes and decreases are
            // ignored.
            if (s.Container == ItemContainer.Bag && s.Quantity > before)
            {
                _lootItemsTaken += s.Quantity - before;
                // One pickup sound plays per slot that grew, not per item.
                Sfx.Ui("loot_pickup", -6);
            }
        }
    }

    private void OnEntityLeftItems(long id)
    {
        // Panels tied to an entity close as soon as that entity leaves.
        if (id == _itemsUi.LootId) _itemsUi.CloseLoot();
        if (id == _itemsUi.ShopMerchantId) _itemsUi.CloseShop();
    }

    /// <summary>
    /// Returns true when the key was consumed. Esc passes on the result of CloseAll, so it falls
    /// through when no item window was open.
    /// </summary>
    private bool HandleItemKey(Key key)
    {
        // Esc açık eşya pencerelerini kapatır; kapatacak bir şey yoksa tuş sahneye kalır.
        if (key == Key.Escape) return _itemsUi.CloseAll();
        if (Keybinds.Is(GameAction.Inventory, key)) _itemsUi.ToggleInventory();
        else if (Keybinds.Is(GameAction.Character, key)) _itemsUi.ToggleCharacter();
        else if (Keybinds.Is(GameAction.PotionHp, key)) UseQuickPotion(hp: true);
        else if (Keybinds.Is(GameAction.PotionMp, key)) UseQuickPotion(hp: false);
        else return false;
        return true;
    }

    /// <summary>Hızlı iksir tuşu (HP / MP): çantadaki uygun ve beklemede olmayan iksir slotunu
    /// eşya durumundan alıp kullanır; yoksa hata gösterir.</summary>
    private bool UseQuickPotion(bool hp)
    {
        // A negative slot means no suitable potion is available.
        var slot = _items.QuickPotionSlot(hp, Clock);
        if (slot < 0)
        {
            _hud.Error(hp ? "Can iksiri yok (ya da beklemede)." : "Mana iksiri yok (ya da beklemede).");
            return false;
        }
        _itemsUi.Use(slot);
        return true;
    }

    private void OpenLoot(Avatar loot)
    {
        // The opening range (4.5) is tighter than the range at which ProcessItems closes the loot
        // panel (6), so small moves right after opening do not close it at once. Merchants use 5.5
        // to open and 7 to close in the same way.
        if (_pos.FlatDistanceTo(loot.Position) > 4.5f) { _hud.Error("Ganimete yaklaş."); return; }
        Net.I.Send(new LootOpen(loot.EntityId), DeliveryMethod.ReliableOrdered);
    }

    private void InteractMerchant(Avatar merchant)
    {
        if (_pos.FlatDistanceTo(merchant.Position) > 5.5f) { _hud.Error("Tüccara yaklaş."); return; }
        Net.I.Send(new NpcInteract(merchant.EntityId), DeliveryMethod.ReliableOrdered);
    }

    private void ProcessItems()
    {
        // Cooldown displays are redrawn on each call against the current Clock.
        _itemsUi.UpdateCooldowns(Clock);
        // Uzaklaşınca ya da loot yok olunca panel kapansın.
        if (_itemsUi.LootId != 0)
        {
            var loot = Find(_itemsUi.LootId);
            // The panel closes when the loot entity can no longer be found or the player is more
            // than 6 units away.
            if (loot == null || _pos.FlatDistanceTo(loot.Position) > 6f) _itemsUi.CloseLoot();
        }
        if (_itemsUi.ShopMerchantId != 0)
        {
            var merchant = Find(_itemsUi.ShopMerchantId);
            if (merchant == null || _pos.FlatDistanceTo(merchant.Position) > 7f) _itemsUi.CloseShop();
        }
        if (_itemsUi.BankerId != 0)
        {
            var banker = Find(_itemsUi.BankerId);
            if (banker == null || _pos.FlatDistanceTo(banker.Position) > 7f) _itemsUi.CloseBank();
        }
    }

    private void OnUpgradeResult(UpgradeResult r)
    {
        // Attempts and successes are tallied separately.
        _upgradeAttempts++;
        if (r.Outcome == UpgradeOutcome.Success) _upgradeSuccesses++;
        _itemsUi.OnUpgradeResult(r);
        var name = _items.Template(r.TemplateId)?.Name ?? r.TemplateId;
        var success = r.Outcome == UpgradeOutcome.Success;
        // Başarı ve başarısızlık ayrı ses ve metin alır.
        Sfx.Ui(success ? Sfx.UpgradeSuccess : Sfx.UpgradeFail, success ? -3 : -6);
        var at = _player.GlobalPosition + Vector3.Up * (_player.Height + 1.2f);
        // Example texts: a success from +6 to +7 shows "+7" followed by the item name. A downgrade
        // to +5 shows "+5…". Any other outcome shows "Olmadı…".
        FloatingText.Spawn(this, at,
            success ? $"+{r.To} {name}" : r.Outcome == UpgradeOutcome.Downgraded ? $"+{r.To}…" : "Olmadı…",
            success ? new Color("ffd36b") : Ui.Error, 40, 2.2f);
        if (success) _hud.Flash(Texts.UpgradeOutcome(r, name), 3); else _hud.Error(Texts.UpgradeOutcome(r, name), 3);
        // Chance is a fraction: 0.35 prints as "%35".
        SmokeLog($"Yükseltme: {name} +{r.From} → +{r.To} ({r.Outcome}, olasılık %{r.Chance * 100:0})");
    }

    private string ItemSummary() =>
        $"Eşya: {_items.BagItemCount} çantada, {_items.Gold} akçe, ganimetten {_lootItemsTaken} eşya +{_goldLooted} akçe";

    // ----------------------------------------------------------------- jump

    private string JumpBlockReason()
    {
        // A zone change blocks jumping before any other check. The method returns null when
        // nothing blocks, which TryJump relies on.
        if (Net.I.ChangingZone) return "zone";
        var now = Clock;
        var auras = _auras.GetValueOrDefault(_enter.EntityId);
        // Converts the time since the last local jump into server ticks, minus a 50 ms margin.
        // Example: tickRate 20 and 1.05 s elapsed give floor(1.0 × 20) = 20 ticks. Before the
        // first jump `_jumpAt` is negative infinity, so a large sentinel well below
        // `long.MaxValue` stands in.
        var server = double.IsNegativeInfinity(_jumpAt) ? long.MaxValue / 2 : (long)Math.Floor((Now - _jumpAt - 0.05) * _tickRate);
        // Stun and root block the jump only while their latest expiry lies ahead of the current
        // Clock.
        return Formulas.JumpBlockedReason(_dead, _player.Jumping, server, _tickRate, _castSkill != null,
            Aura(auras, "stun") > now, Aura(auras, "root") > now);
    }

    /// <summary>When the latest aura of this type runs out (Clock time); 0 when there is none.</summary>
    private static double Aura(List<AuraState>? auras, string type) =>
        auras?.Where(a => a.Type == type).Select(a => a.ExpiresAt).DefaultIfEmpty(0).Max() ?? 0;

    private bool TryJump()
    {
        var blocked = JumpBlockReason();
        if (blocked != null)
        {
            _jumpBlocked++;
            // Blocks are tallied per reason for JumpStatus.
            _jumpBlockReasons[blocked] = _jumpBlockReasons.GetValueOrDefault(blocked) + 1;
            // A reason with no text blocks silently.
            if (Texts.JumpBlocked(blocked) is { } why) _hud.Error(why, 1.5);
            return false;
        }
        // The jump request goes out before the local animation starts. `_jumpAt` and
        // `_jumpAwaiting` then let OnJumpMessage measure confirmation latency and let ProcessJump
        // time out.
        Net.I.Send(new Shared.Protocol.Jump(), DeliveryMethod.ReliableOrdered);
        _jumpsSent++;
        _jumpAt = Now;
        _jumpAwaiting = true;
        var mounted = _player.Mounted;
        _player.StartJump(_jumpAt, mounted, OnLocalLand);
        PlayEvent(mounted ? "horse_jump" : "jump");
        SmokeLog("Zıplandı (" + (mounted ? "at sırtında" : "yaya") + ")");
        return true;
    }

    private void OnLocalLand(bool mounted)
    {
        _landings++;
        PlayEvent(mounted ? "horse_land" : "land");
    }

    private bool OnJumpMessage(IMessage message)
    {
        if (message is not EntityJump jump) return false;
        if (jump.EntityId == _enter.EntityId)
        {
            // This is the echo of a jump we predicted: it only confirms it and logs the round-trip
            // time.
            if (_jumpAwaiting)
            {
                _jumpAwaiting = false;
                _jumpConfirms++;
                SmokeLog($"Zıplama onaylandı ({(Now - _jumpAt) * 1000:0} ms)");
            }
            else if (!_player.Jumping)
            {
                // Yerelde başlatılmamış bir zıplamayı sunucu bildirdi: sunucunun başlangıç
                // tikinden (şimdiden ileri olmamak üzere) oynatılır.
                _jumpServerOnly++;
                // The server tick is converted to local time. Example: StartTick 2000 at 20
                // ticks/s is 100 s; add an offset of 3.2 to get 103.2. If Now is 103.0, the jump
                // starts at 103.0, because the start is capped at the present.
                _jumpAt = Math.Min(Now, (double)jump.StartTick / _tickRate + _clockOffset);
                _player.StartJump(_jumpAt, jump.Mounted, OnLocalLand);
            }
        }
        else
        {
            var avatar = Find(jump.EntityId);
            // A jump for an unknown entity is still consumed.
            if (avatar == null) return true;
            _jumpRemote++;
            // InterpolationDelay is added so the jump lines up with the delayed, interpolated
            // position at which other entities are drawn.
            var localStart = (double)jump.StartTick / _tickRate + _clockOffset + InterpolationDelay;
            // The takeoff sound uses the feet position at the time of the message. The landing
            // callback reads the avatar's position again when it lands.
            var feet = avatar.Position;
            avatar.StartJump(localStart, jump.Mounted, m => PlayEvent(m ? "horse_land" : "land", avatar.Position + Vector3.Up * 0.2f));
            PlayEvent(jump.Mounted ? "horse_jump" : "jump", feet + Vector3.Up);
        }
        return true;
    }

    /// <summary>Ölümde havadaki zıplamayı keser; süresi içinde sunucudan onay gelmeyen
    /// zıplamayı onaysız sayar.</summary>
    private void ProcessJump()
    {
        // A player who dies mid-air has the jump cut off.
        if (_dead && _player.Jumping) _player.CancelJump();
        // The timeout is twice the ping plus 0.4 s, but never under 1 s. Ping is in milliseconds:
        // 400 ms gives 1.2 s, and 100 ms gives 0.6 s, raised to 1.0 s.
        if (_jumpAwaiting && Now - _jumpAt > Math.Max(1.0, Net.I.Ping * 2 / 1000.0 + 0.4))
        {
            _jumpAwaiting = false;
            _jumpUnconfirmed++;
            SmokeLog("Zıplama sunucudan onay almadı");
        }
    }

    private bool HandleJumpKey(Key key)
    {
        if (!Keybinds.Is(GameAction.Jump, key)) return false;
        TryJump();
        return true;
    }

    /// <summary>
    /// The camera rises with the current jump height scaled by JumpCameraFollow. A smoke focus
    /// point, when set, replaces the player position.
    /// </summary>
    private Vector3 CameraFocus =>
        (_smokeCamFocus ?? _pos) + Vector3.Up * (_player.JumpHeightNow * JumpCameraFollow);

    /// <summary>
    /// Block reasons print as, for example, "(zonex2)". The server-only count appears only when
    /// nonzero.
    /// </summary>
    private string JumpStatus() =>
        $"zıplama={_jumpsSent} onay={_jumpConfirms} onaysız={_jumpUnconfirmed} iniş={_landings} engel={_jumpBlocked}" +
        (_jumpBlockReasons.Count > 0 ? $"({string.Join(",", _jumpBlockReasons.Select(kv => $"{kv.Key}x{kv.Value}"))})" : "") +
        $" başkası={_jumpRemote}" + (_jumpServerOnly > 0 ? $" tahminsiz={_jumpServerOnly}" : "");

    // ------------------------------------------------------------- kurultay

    private void InitKurultay()
    {
        // Level and party size are callbacks, so the window reads current values each time. Party
        // size is at least 1, even with no party.
        _kurultay = new KurultayWindow
        {
            Name = "KurultayTasi",
            Level = () => _itemsUi.Level,
            MyPartySize = () => Math.Max(1, _social.Party?.Members.Length ?? 1),
        };
        _kurultay.WhisperRequested += StartWhisper;
        AddChild(_kurultay);
    }

    private bool HandleKurultayKey(Key key)
    {
        if (!Keybinds.Is(GameAction.Kurultay, key)) return false;
        _kurultay.Toggle();
        return true;
    }

    private void InitWorldMap()
    {
        _mapWin = new WorldMapWindow { Name = "DunyaHaritasiKatmani" };
        AddChild(_mapWin);
        // Clicking the minimap toggles the same window as the map key.
        _hud.Minimap.Clicked += _mapWin.Toggle;
    }

    private bool HandleMapKey(Key key)
    {
        if (!Keybinds.Is(GameAction.Map, key)) return false;
        _mapWin.Toggle();
        return true;
    }

    /// <summary>Kurultay'a ait ağ mesajları: ilanlar, boy ambarı.</summary>
    private bool OnKurultayMessage(IMessage message)
    {
        switch (message)
        {
            case BoyBankOpen open:
                _itemsUi.OnBoyBankOpen(open);
                SmokeLog($"Boy ambarı açıldı: {open.BoyName}, {open.Slots.Length} dolu, {open.Gold} akçe, rütbe {open.Rank}");
                return true;
            case BoyBankUpdate update:
                _itemsUi.OnBoyBankUpdate(update);
                return true;
            case BoyBankLog log:
                _itemsUi.OnBoyBankLog(log);
                return true;
            case BoyBankError err:
                SmokeBoyObserve(err.Code);
                // The HUD shows the error only when the boy-bank window did not handle it.
                if (!_itemsUi.OnBoyBankError(err.Code))
                    _hud.Error(ItemsUi.BoyBankErrorText(err.Code), 2.5);
                SmokeLog("Boy ambarı hatası: " + err.Code);
                return true;
            case LfgList listMsg:
                SmokeLfgSeen(listMsg);
                _kurultay.SetList(listMsg);
                SmokeLog($"Kurultay Taşı: {listMsg.Listings.Length} ilan");
                return true;
            case LfgError lerr:
                // LFG error codes get an "lfg:" prefix so they stay distinct from bank codes in
                // the smoke observations.
                SmokeBoyObserve("lfg:" + lerr.Code);
                _kurultay.ShowError(KurultayWindow.ErrorText(lerr.Code));
                _hud.Error(KurultayWindow.ErrorText(lerr.Code), 2.5);
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- hover

    /// <summary>
    /// Smoke'un doğru entiteyi hedeflemesi için: ayarlıyken fareyle seçim yerine bu avatar kullanılır.
    /// </summary>
    internal Avatar ForcedHover { get; set; }

    // ------------------------------------------------------------ hover bar

    private void ProcessHover(double delta)
    {
        // The countdown throttles hover picking and the own-bar check.
        _hoverPoll -= delta;
        if (_hoverPoll > 0) return;
        _hoverPoll = 0.05; // 20 Hz

        // Own-bar yielding is recomputed on the same throttle.
        ProcessOwnBar();

        var target = ForcedHover;
        // Mouse picking is skipped in smoke mode, while UI blocks the world, while the cursor is
        // over a control, or while the right button is held. A forced hover overrides all of
        // these.
        if (target == null && !_smoke && !UiBlocking && GetViewport().GuiGetHoveredControl() == null && !Input.IsMouseButtonPressed(MouseButton.Right))
            target = PickEntity(GetViewport().GetMousePosition());
        // The player's own avatar is never hovered.
        if (target == _player) target = null;

        // Nothing changes when the hovered avatar is the same as last time.
        if (target == _hoverAvatar) return;
        // The previous avatar may have been freed since the last poll, so it is checked before
        // being un-hovered.
        if (_hoverAvatar != null && GodotObject.IsInstanceValid(_hoverAvatar)) _hoverAvatar.SetHovered(false);
        _hoverAvatar = target;
        target?.SetHovered(true);
    }

    // ---------------------------------------------------------- own bar yield

    /// <summary>
    /// Kendi çubuğumuz, seçili hedefin plakasına ekranda çok yakınsa ya da başka plakalarla
    /// örtüşüyorsa geri çekilir; aynı yerde iki plaka üst üste binmesin.
    /// </summary>
    private void ProcessOwnBar()
    {
        if (_player == null || !GodotObject.IsInstanceValid(_player)) return;
        var yield = false;
        // Only a selected target other than ourselves can push our bar aside.
        if (_targetId != 0 && _targetId != _enter.EntityId)
        {
            var target = Find(_targetId);
            if (target != null && _camera is { } cam && _player.BarVisible)
            {
                // Plakaların ekrandaki piksel mesafesi — çözünürlüğe göre ölçeklenir.
                var mine = _player.BarWorldPosition;
                var theirs = target.PlateWorldPosition;
                // The comparison is skipped when either plate is behind the camera, since its
                // projection would not be meaningful.
                if (!cam.IsPositionBehind(mine) && !cam.IsPositionBehind(theirs))
                {
                    // Pixel limits are scaled to a 1080-pixel-high reference. At 720 pixels the
                    // factor is 0.667, so the horizontal limit becomes 120.
                    var zoom = GetViewport().GetVisibleRect().Size.Y / 1080f;
                    var d = cam.UnprojectPosition(mine) - cam.UnprojectPosition(theirs);
                    // The difference is ours minus theirs, so a positive Y means our bar sits
                    // below theirs. The bar yields within ±180 px horizontally and from 60 px
                    // above to 55 px below, before scaling.
                    yield = Mathf.Abs(d.X) < 180 * zoom && d.Y > -60 * zoom && d.Y < 55 * zoom;
                }
            }
        }
        // The overlap test runs only if the target check did not already yield. The rectangle is
        // grown by 2 px and our own avatar is excluded.
        if (!yield && _camera is { } camera)
        {
            // Barın ekrandaki dörtgeni başka plakalarla örtüşüyorsa bar susar.
            var mine = _player.BarScreenRect(camera);
            if (mine is { } r) yield = Avatar.OverlapsPlates(r.Grow(2), _player);
        }
        _player.SetBarYield(yield);
    }

    private void InitMail()
    {
        // Contacts is given as a method, so the suggestion list is rebuilt on each enumeration.
        _postWindow = new PostWindow { Name = "Ulak", Items = _items, Contacts = MailContacts };
        AddChild(_postWindow);
        _fireWindow = new FireWindow
        {
            Name = "YolAtesleri",
            Gold = () => _items.Gold,
            PlayerPos = () => new Vector2(_pos.X, _pos.Z),
        };
        AddChild(_fireWindow);
        _postWindow.UnreadChanged += _hud.MailButton.SetUnread;
        // The press shows a hint that depends on whether unread mail is waiting.
        _hud.MailButton.Pressed += () => _hud.Flash(_postWindow.Unread > 0
            ? $"Ulak: {_postWindow.Unread} mektubun bekliyor. Kampındaki Ulağa (ya da Kurultay Düzü'ndekine) sağ tıkla."
            : "Mektup yazmak ya da almak için bir Ulağa sağ tıkla.", 3);
    }

    /// <summary>Mektup alıcısı için öneri listesi: önce aynı taraftaki arkadaşlar, sonra parti,
    /// sonra boy üyeleri; aynı ad iki kez gelmez, kendi adımız hiç gelmez.</summary>
    private System.Collections.Generic.IEnumerable<(string name, string badge, bool online)> MailContacts()
    {
        var me = _enter.Character;
        // The set is case-insensitive and starts with our own name, so our name never appears and
        // names differing only in case appear once. The first source to add a name decides its
        // badge.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { me.Name };
        foreach (var f in _social.Friends)
            if (f.Side == me.Side && seen.Add(f.Name)) yield return (f.Name, "Arkadaş", f.Online);
        foreach (var m in _social.Party?.Members ?? System.Array.Empty<PartyMemberInfo>())
            if (seen.Add(m.Name)) yield return (m.Name, "Parti", true);
        // A missing party or boy is treated as an empty member list.
        foreach (var m in _boyWin.Boy?.Members ?? System.Array.Empty<BoyMemberInfo>())
            if (seen.Add(m.Name)) yield return (m.Name, "Boy", m.Online);
    }

    private bool HandleFireKey(Key key)
    {
        if (!Keybinds.Is(GameAction.Fires, key)) return false;
        _fireWindow.Toggle();
        return true;
    }
}
